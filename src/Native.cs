/*
 * Declares the user32, kernel32 and ntdll entry points, message constants and structures used to
 * find and drive windows by message and to read a console. CharSet.Unicode binds the
 * wide-character functions, so strings cross as UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrineDor.Launcher {
    // Win32 declarations that Win, Gui, Program and ConsoleDump call.
    internal static class Native {
        /// <summary>
        /// Standard Win32 message and notification values; they must equal the Windows headers'
        /// values, since the receiving window reads them as raw numbers.
        /// </summary>
        public const int WM_SETTEXT = 0x000C;
        public const int WM_GETTEXT = 0x000D;
        public const int WM_GETTEXTLENGTH = 0x000E;
        public const int WM_COMMAND = 0x0111;
        public const int BM_SETSTATE = 0x00F3;
        /// <summary>
        /// BN_CLICKED goes in the high word of a WM_COMMAND wParam, with the control id in the low
        /// word.
        /// </summary>
        public const int BN_CLICKED = 0;
        public const int CB_GETCOUNT = 0x0146;
        public const int CB_GETLBTEXT = 0x0148;
        public const int CB_SELECTSTRING = 0x014D;
        public const int CB_SETCURSEL = 0x014E;
        public const int CB_SHOWDROPDOWN = 0x014F;
        public const int PBM_GETPOS = 0x0408;

        /// <summary>
        /// Returning false from the callback stops EnumWindows or EnumChildWindows early; returning
        /// true continues.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder name, int maxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetDlgCtrlID(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string text);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// This overload lets the target fill a StringBuilder sized by the caller, as WM_GETTEXT
        /// and CB_GETLBTEXT need; the string overload below only sends text in.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, StringBuilder lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Sequential layout with two shorts matches the native COORD; its default value is the
        /// origin, column 0 and row 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COORD { public short X; public short Y; }
        [StructLayout(LayoutKind.Sequential)]
        public struct SMALL_RECT { public short Left; public short Top; public short Right; public short Bottom; }
        /// <summary>
        /// Field order and widths must mirror the native structure exactly, or every field after a
        /// mismatch is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CONSOLE_SCREEN_BUFFER_INFO {
            public COORD dwSize;
            public COORD dwCursorPosition;
            public short wAttributes;
            public SMALL_RECT srWindow;
            public COORD dwMaximumWindowSize;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool AttachConsole(uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool FreeConsole();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetConsoleScreenBufferInfo(IntPtr console, out CONSOLE_SCREEN_BUFFER_INFO info);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool ReadConsoleOutputCharacter(IntPtr console, [Out] char[] buffer, uint length, COORD readCoord, out uint read);

        /// <summary>
        /// All six fields are pointer-sized, so the length passed with it differs between 32-bit
        /// and 64-bit processes; InheritedFromUniqueProcessId holds the parent's process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_BASIC_INFORMATION {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Returns an NTSTATUS, zero on success, rather than a bool.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(IntPtr process, int infoClass, ref PROCESS_BASIC_INFORMATION info, int length, out int returnLength);
    }
}
