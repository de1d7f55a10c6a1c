/*
 * Attaches to the console of the process in Job.ChildPid and opens CONOUT$, which then names that
 * console's active screen buffer. Any failed step returns "" and any exception is swallowed, while
 * the finally blocks close the handle before detaching again.
 */
using System;
using System.Collections.Generic;

namespace BrineDor.Launcher {
    // Reads QFlash's console: its screen buffer from the top to the cursor's row, the last 40 non-empty rows.
    internal static class ConsoleDump {
        private const uint GenericReadWrite = 0xC0000000, ShareReadWrite = 3, OpenExisting = 3;

        public static string Read() {
            if (Job.ChildPid == 0) return "";
            try {
                if (!Native.AttachConsole(Job.ChildPid)) return "";
                try {
                    IntPtr h = Native.CreateFile("CONOUT$", GenericReadWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                    if (h == new IntPtr(-1)) return "";
                    try {
                        Native.CONSOLE_SCREEN_BUFFER_INFO info;
                        if (!Native.GetConsoleScreenBufferInfo(h, out info)) return "";
                        int width = info.dwSize.X;
                        // One cell per column for each row down to the cursor's row: a width of 80
                        // with the cursor on row 2 asks for 240 characters, read from the default
                        // COORD, the buffer's origin.
                        char[] buf = new char[width * (info.dwCursorPosition.Y + 1)];
                        uint read;
                        if (!Native.ReadConsoleOutputCharacter(h, buf, (uint)buf.Length, new Native.COORD(), out read)) return "";
                        var rows = new List<string>();
                        for (int at = 0; at < read; at += width) {
                            // The last slice is short when fewer characters came back than asked;
                            // TrimEnd strips the padding spaces, so blank rows end up empty and
                            // are dropped.
                            string row = new string(buf, at, Math.Min(width, (int)read - at)).TrimEnd();
                            if (row.Length > 0) rows.Add(row);
                        }
                        // Dropping from the front keeps the rows nearest the cursor.
                        if (rows.Count > 40) rows.RemoveRange(0, rows.Count - 40);
                        return string.Join("\r\n", rows);
                    } finally { Native.CloseHandle(h); }
                } finally { Native.FreeConsole(); }
            } catch { return ""; }
        }
    }
}
