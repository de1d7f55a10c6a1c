/*
 * A stop request is the mere presence of a file with a fixed name in the temp folder or in the
 * working folder. Clear deletes both, IsRequested polls for either, and KillChildAndOrig ends the
 * child process, then its whole process tree by the saved pid.
 */
using System.Diagnostics;
using System.IO;

namespace BrineDor.Launcher {
    internal static class StopFlag {
        // Well-known stop request file in the temp folder.
        public static string Path {
            get {
                return System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "brinedor-qflash-stop");
            }
        }
        private static string QFlashDirPath {
            get {
                // Empty while Job.Dir is unset, so Clear and IsRequested check only the temp
                // location.
                if (string.IsNullOrEmpty(Job.Dir)) return "";
                return System.IO.Path.Combine(Job.Dir, "brinedor-qflash-stop");
            }
        }
        public static void Clear() {
            try { File.Delete(Path); } catch { }
            try { string p = QFlashDirPath; if (p.Length > 0) File.Delete(p); } catch { }
        }
        public static bool IsRequested() {
            try {
                if (File.Exists(Path)) return true;
                string pp = QFlashDirPath;
                return pp.Length > 0 && File.Exists(pp);
            }
            catch { return false; }
        }
        public static void KillChildAndOrig(Process child) {
            try {
                if (child != null && !child.HasExited) {
                    try { child.Kill(); } catch { }
                    // Waits at most 2 s; a timeout does not stop the next step.
                    try { child.WaitForExit(2000); } catch { }
                }
            }
            catch { }
            // taskkill with /T /F forcibly ends the pid and its descendants, reaching processes
            // the child started; it runs even after a successful Kill and waits at most 4 s.
            if (Job.ChildPid != 0) {
                try {
                    Process k = Process.Start(new ProcessStartInfo() { FileName = "taskkill",
                        Arguments = "/PID " + Job.ChildPid + " /T /F", UseShellExecute = false, CreateNoWindow = true });
                    if (k != null) k.WaitForExit(4000);
                }
                catch { }
            }
        }
    }
}
