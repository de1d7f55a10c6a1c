/*
 * Drives the child program's main window through fixed dialog control ids: it picks the port and
 * baud combos, reads the log edit box and progress bar, and clicks Start. Each call finds the main
 * window again with Win.FindAfx, so a missing window or control gives false, empty text or no
 * action rather than an exception. Results land in the shared Job flags PortReady and Started, and
 * WaitReady repeats ApplyPortBaud until it succeeds or time runs out.
 */
using System;

namespace BrineDor.Launcher {
    internal static class Gui {
        private const int IdComboCom = 1048;
        private const int IdComboBaud = 1049;
        private const int IdEditLog = 1027;
        private const int IdProgress = 1051;
        private const int IdBtnStart = 1052;

        public static bool ApplyPortBaud() {
            IntPtr main = Win.FindAfx();
            if (main == IntPtr.Zero) return false;
            Win.ShowAfx();
            IntPtr comCombo = Win.ChildById(main, IdComboCom);
            // The port is offered bare and prefixed, e.g. Port "3" tries "3" then "COM3", so
            // either form of list item matches.
            bool comOk = Win.SelectCombo(comCombo, Job.Port, "COM" + Job.Port);
            IntPtr brCombo = Win.ChildById(main, IdComboBaud);
            bool brOk = Win.SelectCombo(brCombo, Job.Baud);
            // Readiness depends only on the port; the baud result is logged but never blocks.
            Job.PortReady = comOk || PortAlreadySelected();
            LaunchLog.Write("gui port/baud", "com=" + comOk + " baud=" + brOk + " ready=" + Job.PortReady);
            return Job.PortReady;
        }

        public static bool PortAlreadySelected() {
            IntPtr main = Win.FindAfx();
            string com = Win.CtrlText(Win.ChildById(main, IdComboCom));
            return Win.TextMatches(com, Job.Port, "COM" + Job.Port);
        }

        public static string ReadLog() {
            IntPtr main = Win.FindAfx();
            string log = Win.CtrlText(Win.ChildById(main, IdEditLog));
            IntPtr prog = Win.ChildById(main, IdProgress);
            int pos = 0;
            if (prog != IntPtr.Zero) pos = Native.SendMessage(prog, Native.PBM_GETPOS, IntPtr.Zero, IntPtr.Zero).ToInt32();
            // Progress is added only for 1..100 and only when the log holds no percent sign yet;
            // e.g. pos 40 on an empty log gives "Progress: 40%" once Trim drops the leading line
            // break.
            if (pos > 0 && pos <= 100 && log.IndexOf("%", StringComparison.Ordinal) < 0) {
                log = (log + "\r\nProgress: " + pos + "%").Trim();
            }
            return log;
        }

        public static void ClickStart() {
            IntPtr main = Win.FindAfx();
            Win.Click(Win.ChildById(main, IdBtnStart), IdBtnStart);
            // Started is set even when the button was not found, so the caller's loop stops trying
            // to start.
            Job.Started = true;
            LaunchLog.Write("clicked start", "fw=" + Job.Firmware);
        }

        public static bool WaitReady(int timeoutMs) {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until) {
                Win.ShowAfx();
                if (ApplyPortBaud()) return true;
                System.Threading.Thread.Sleep(250);
            }
            // A zero or negative timeout skips the loop and leaves only this final attempt.
            return ApplyPortBaud() || PortAlreadySelected();
        }
    }
}
