/*
 * Win32 helpers built on Native calls to find the child program's main window, locate controls by
 * dialog id, read their text and fake user actions by sending window messages. FindAfx accepts a
 * top-level window only when its owning pid passes IsQFlashPid and its class name starts with
 * "Afx"; the other helpers take that window or its children. SelectCombo tries several ways to
 * pick a combo item and uses TextMatches to decide what counts as the wanted value.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrineDor.Launcher {
    internal static class Win {
        /// <summary>
        /// Fixed buffers: class names past 256 and titles past 512 characters come back cut off.
        /// </summary>
        public static string ClassName(IntPtr h) { var sb = new StringBuilder(256); Native.GetClassName(h, sb, 256); return sb.ToString(); }
        public static string Title(IntPtr h) { var sb = new StringBuilder(512); Native.GetWindowText(h, sb, 512); return sb.ToString().Trim(); }
        public static string CtrlText(IntPtr h) {
            if (h == IntPtr.Zero) return "";
            int n = Native.SendMessage(h, Native.WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero).ToInt32();
            // The buffer is the reported length plus slack, at least 64 characters, and WM_GETTEXT
            // is given that capacity as its limit.
            var sb = new StringBuilder(Math.Max(n + 8, 64));
            Native.SendMessage(h, Native.WM_GETTEXT, (IntPtr)sb.Capacity, sb);
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Pid 0 never matches. Once Job.ChildPid is known only that pid matches; before that, any
        /// process whose name contains the fixed substring does, and a process that has already
        /// gone counts as no match.
        /// </summary>
        public static bool IsQFlashPid(uint pid) {
            if (pid == 0) return false;
            if (pid == Job.ChildPid) return true;
            if (Job.ChildPid != 0) return false;
            try { var p = Process.GetProcessById((int)pid); return p.ProcessName.IndexOf("QFlash", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }
        public static IntPtr FindAfx() {
            IntPtr found = IntPtr.Zero;
            // Returning false stops EnumWindows, so the first qualifying window in enumeration
            // order wins; zero means none was found.
            Native.EnumWindows((h, l) => { uint p; Native.GetWindowThreadProcessId(h, out p);
                if (!IsQFlashPid(p)) return true; if (!ClassName(h).StartsWith("Afx")) return true; found = h; return false; }, IntPtr.Zero);
            return found;
        }
        public static IntPtr ChildById(IntPtr parent, int id) {
            IntPtr found = IntPtr.Zero;
            if (parent == IntPtr.Zero) return found;
            // EnumChildWindows also visits nested descendants, so the first window anywhere below
            // the parent with this id is used.
            Native.EnumChildWindows(parent, (ch, l) => { if (Native.GetDlgCtrlID(ch) == id) { found = ch; return false; } return true; }, IntPtr.Zero);
            return found;
        }
        public static void ShowAfx() {
            // 5 and 9 are SW_SHOW and SW_RESTORE: show the window, then bring it back from
            // minimized or maximized.
            IntPtr m = FindAfx(); if (m == IntPtr.Zero) return; Native.ShowWindow(m, 5); Native.ShowWindow(m, 9); }
        public static void Click(IntPtr btn, int id) {
            // Clears the button's pushed look, then sends the parent the WM_COMMAND a real click
            // produces: notification code in the high word, control id in the low word, button
            // handle as lParam. Send waits for the handler to finish.
            if (btn == IntPtr.Zero) return; Native.SendMessage(btn, Native.BM_SETSTATE, IntPtr.Zero, IntPtr.Zero);
            IntPtr par = Native.GetParent(btn); if (par != IntPtr.Zero) Native.SendMessage(par, Native.WM_COMMAND, (IntPtr)((Native.BN_CLICKED << 16) | (id & 0xFFFF)), btn); }
        /// <summary>
        /// Same as Click but posted, so it returns before the dialog handles the click.
        /// </summary>
        public static void PostClick(IntPtr btn, int id) {
            if (btn == IntPtr.Zero) return; Native.PostMessage(btn, Native.BM_SETSTATE, IntPtr.Zero, IntPtr.Zero);
            IntPtr par = Native.GetParent(btn); if (par != IntPtr.Zero) Native.PostMessage(par, Native.WM_COMMAND, (IntPtr)((Native.BN_CLICKED << 16) | (id & 0xFFFF)), btn); }
        /// <summary>
        /// Selections changed by message do not tell the dialog on their own, so this sends
        /// CBN_SELCHANGE so its handler runs as after a user pick; e.g. id 1048 (0x418) gives
        /// wParam 0x00010418.
        /// </summary>
        public static void NotifyCombo(IntPtr combo) {
            try {
                int id = Native.GetDlgCtrlID(combo);
                IntPtr par = Native.GetParent(combo);
                if (par == IntPtr.Zero) return;
                const int CBN_SELCHANGE = 1;
                IntPtr msg = (IntPtr)((CBN_SELCHANGE << 16) | (id & 0xFFFF));
                Native.SendMessage(par, Native.WM_COMMAND, msg, combo);
            } catch { }
        }
        // Match: equal, or the current text contains a wanted string, not as part of a longer number (case-insensitive).
        public static bool TextMatches(string cur, params string[] wants) {
            // E.g. text "COM13" with wants "3" and "COM3": not equal, and a digit sits before the
            // "3" and before "COM3"'s position, so no match; "USB (COM3)" matches "COM3". Empty or
            // null text never matches.
            string a = (cur ?? "").Trim();
            if (a.Length == 0) return false;
            foreach (string w in wants) {
                // Blank wants are skipped, so they never match.
                if (string.IsNullOrWhiteSpace(w)) continue;
                if (string.Equals(a, w, StringComparison.OrdinalIgnoreCase)) return true;
                if (Regex.IsMatch(a, @"(?<!\d)" + Regex.Escape(w) + @"(?!\d)", RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
        // Select a combo item: keep a matching current text, else select by string,
        // else match list items by hand, else set the text directly.
        public static bool SelectCombo(IntPtr combo, params string[] wants) {
            if (combo == IntPtr.Zero) return false;
            string cur = CtrlText(combo);
            // Already showing a wanted value still sends the change notice, so the dialog acts on
            // the value it shows.
            if (TextMatches(cur, wants)) {
                NotifyCombo(combo);
                return true;
            }

            // Open the dropdown first.
            Native.SendMessage(combo, Native.CB_SHOWDROPDOWN, (IntPtr)1, IntPtr.Zero);
            Thread.Sleep(60);

            // Pass 1: CB_SELECTSTRING over the whole list.
            foreach (string w in wants) {
                if (string.IsNullOrWhiteSpace(w)) continue;
                // A start index of -1 searches the whole list; a negative result means no item was
                // selected.
                int idx = Native.SendMessage(combo, Native.CB_SELECTSTRING, (IntPtr)(-1), w);
                if (idx >= 0) {
                    Native.SendMessage(combo, Native.CB_SHOWDROPDOWN, IntPtr.Zero, IntPtr.Zero);
                    NotifyCombo(combo);
                    return true;
                }
            }

            // Pass 2: enumerate the dropdown items and match by hand.
            int count = Native.SendMessage(combo, Native.CB_GETCOUNT, IntPtr.Zero, IntPtr.Zero).ToInt32();
            for (int i = 0; i < count; i++) {
                StringBuilder sb = new StringBuilder(256);
                // Item text is read into a 256-character buffer.
                Native.SendMessage(combo, Native.CB_GETLBTEXT, (IntPtr)i, sb);
                string item = sb.ToString().Trim();
                if (!TextMatches(item, wants)) continue;
                Native.SendMessage(combo, Native.CB_SETCURSEL, (IntPtr)i, IntPtr.Zero);
                Native.SendMessage(combo, Native.CB_SHOWDROPDOWN, IntPtr.Zero, IntPtr.Zero);
                NotifyCombo(combo);
                return true;
            }

            // Pass 3: set text directly and force edit text so the combo shows what user wants.
            Native.SendMessage(combo, Native.CB_SHOWDROPDOWN, IntPtr.Zero, IntPtr.Zero);
            string typed = "";
            // The first non-blank want is typed; for the port call that is the bare number, e.g.
            // "3" rather than "COM3".
            foreach (string w in wants) if (!string.IsNullOrWhiteSpace(w)) { typed = w; break; }
            if (string.IsNullOrWhiteSpace(typed)) return false;
            Native.SendMessage(combo, Native.WM_SETTEXT, IntPtr.Zero, typed);
            // Also push edit text on the combo's child edit if any.
            Native.EnumChildWindows(combo, (ch, l) => {
                // Only the first child of class Edit gets the text, and the enumeration then
                // stops.
                if (ClassName(ch) == "Edit") { Native.SetWindowText(ch, typed); return false; }
                return true;
            }, IntPtr.Zero);
            NotifyCombo(combo);
            // Success here is judged by reading the combo text back, so a combo that keeps its old
            // text still returns false.
            return TextMatches(CtrlText(combo), wants);
        }
    }
}
