using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrineDor.Launcher {
    // Original QFlash exe untouched. Firmware must be STAGED BEFORE QFlash starts,
    // otherwise QFlash pops a native Open Folder dialog.
    internal static class Program {
        /// <summary>
        /// Expected in the launcher's own folder. Without it the launcher exits with code 2.
        /// </summary>
        const string Orig = "QFlash_V4.16.orig.exe";

        [STAThread]
        static void Main() {
            Job.Dir = AppDomain.CurrentDomain.BaseDirectory;
            string orig = Path.Combine(Job.Dir, Orig);
            // Exit codes: 2 exe missing, 3 start threw, 4 no process, 5 fatal firmware, 6 user
            // stop, 0 pass. Otherwise the child's exit code, or 1 while it is still running.
            if (!File.Exists(orig)) {
                MessageBox.Show("QFlash_V4.16.orig.exe not found", "BrineDor");
                Environment.Exit(2);
                return;
            }

            // Removes a leftover stop file so an earlier stop request does not end this run on the
            // first loop pass.
            StopFlag.Clear();
            FlashCmd.ReadIntoJob();
            // Stage the firmware; when that is fatal, report the error and stop
            // instead of running a stale bin.
            Job.Firmware = Firmware.StageBesideQFlash(Job.Dir, Job.Firmware);
            if (Job.FirmwareFatal) {
                LaunchLog.Write("abort fatal", Job.Firmware ?? "");
                StatusFile.Write("App image needs the base firmware pack (QUECTEL scatter) staged first.");
                Environment.Exit(5);
                return;
            }
            // Written after staging, so Scat_Cfg_File_Path holds the staged firmware path before
            // the process starts.
            MainIni.Write(Job.Dir);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = orig;
            psi.WorkingDirectory = Job.Dir;
            // Process.Start then returns the QFlash process itself, so its Id and ExitCode belong
            // to QFlash.
            psi.UseShellExecute = false;  // direct child

            Process child;
            try { child = Process.Start(psi); }
            catch (Exception ex) { LaunchLog.Write("start failed", ex.Message); Environment.Exit(3); return; }
            if (child == null) { Environment.Exit(4); return; }
            // Lets Win.FindAfx pick only this child's windows once several QFlash processes may
            // exist.
            Job.ChildPid = (uint)child.Id;

            // When started by node or cmd, drive the QFlash GUI right away.
            bool automate = ParentIsNodeOrCmd();
            if (automate) {
                Gui.WaitReady(15000);
                // Load firmware BEFORE clicking Start.
                Firmware.EnsureLoaded();
                // Firmware is mandatory. Only click Start when port and firmware are confirmed.
                if (!Job.FirmwareFatal && (Job.PortReady || Gui.PortAlreadySelected()) && Firmware.IsLoaded()) {
                    Gui.ClickStart();
                }
            }

            string consoleFile = Path.Combine(Job.Dir, "brinedor-console.txt");
            bool passed = false;
            string last = "";
            // Hard cap of 8 minutes. After that the loop ends without a pass, and the exit code
            // comes from the child or is 1.
            DateTime deadline = DateTime.UtcNow.AddMinutes(8);
            // Earliest time of the next firmware load attempt.
            DateTime lastFwTry = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline) {
                // Checked first on each pass (about every 400 ms), so a stop request wins over a
                // pass in the same snapshot.
                if (StopFlag.IsRequested()) {
                    LaunchLog.Write("stop flag", "user stop childPid=" + Job.ChildPid);
                    try {
                        string payload = "{\"sessionId\":\"acbb57\",\"runId\":\"stop-qflash\",\"hypothesisId\":\"H3\"," +
                          "\"location\":\"Program.cs:stop-flag\",\"message\":\"launcher saw stop flag\"," +
                          "\"data\":{\"childPid\":" + Job.ChildPid + "},\"timestamp\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}\n";
                        Io.AppendAllText("C:\\Users\\operator\\Projects\\brinedor\\debug-acbb57.log", payload);
                    } catch { }
                    StatusFile.Write("Stopped by user");
                    // The flag is cleared only after the kill, so a retry sees a fresh state.
                    StopFlag.KillChildAndOrig(child);
                    StopFlag.Clear();
                    Environment.Exit(6);
                    return;
                }
                if (child.HasExited) break;

                Win.ShowAfx();
                // This block runs even when the parent was not node or cmd, so Start is still
                // clicked here once the port and firmware are confirmed.
                if (!Job.Started && !Job.FirmwareFatal) {
                    if (!Job.PortReady) Gui.ApplyPortBaud();
                    // Re-probe firmware until staged, but at most every ~3s.
                    if (!Job.FirmwareReady && !Firmware.IsLoaded() && DateTime.UtcNow >= lastFwTry) {
                        Firmware.EnsureLoaded();
                        lastFwTry = DateTime.UtcNow.AddSeconds(3);
                    }
                    if ((Job.PortReady || Gui.PortAlreadySelected()) && Firmware.IsLoaded()) {
                        Gui.ClickStart();
                    }
                }

                string cur = ConsoleDump.Read();
                string gui = Gui.ReadLog();
                // GUI text goes before the console dump in the combined snapshot.
                if (!string.IsNullOrEmpty(gui)) cur = string.IsNullOrEmpty(cur) ? gui : (gui + "\r\n" + cur);
                // keep the latest non-empty snapshot so the status always has text to parse.
                if (!string.IsNullOrEmpty(cur)) last = cur;
                // The same pattern as StatusFile.Write. Keep both in step, or the status file and
                // the exit code disagree about a pass.
                bool isPass = Regex.IsMatch(last,
                    @"Download\s+Pass|FW (upgrade|download) success|(?:^|\n)\s*PASS\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                StatusFile.Write(last);
                // One copy beside QFlash and one in the temp folder. Either write may fail without
                // stopping the loop.
                try { Io.WriteAllText(consoleFile, last); } catch { }
                try { Io.WriteAllText(Path.Combine(Path.GetTempPath(), "brinedor-console.txt"), last); } catch { }

                // Only PASS (or hard exit) ends the run. Never kill on failure/error.
                if (isPass) {
                    passed = true;
                    // Give QFlash 1.5s to flush the final Download Pass line, then close it.
                    try { File.WriteAllText(Path.Combine(Job.Dir, "message.txt"),
                          "FW upgrade success.\r\nFW download success.\r\nDownload Pass\r\n", Encoding.ASCII); }
                    catch { }
                    Thread.Sleep(1500);
                    try { if (!child.HasExited) child.Kill(); } catch { }
                    break;
                }
                Thread.Sleep(400);
            }

            // After a kill or a deadline, waits up to 3 s so HasExited and ExitCode below reflect
            // the end state.
            try { if (!child.HasExited) child.WaitForExit(3000); } catch { }
            StatusFile.Write(last);
            LaunchLog.Write("orig done", "passed=" + passed);
            // Exit with the child's code when it did not pass.
            Environment.Exit(passed ? 0 : (child.HasExited ? child.ExitCode : 1));
        }

        /// <summary>
        /// Any failure, such as a parent that already exited, returns false and disables the early
        /// GUI automation.
        /// </summary>
        static bool ParentIsNodeOrCmd() {
            try {
                Native.PROCESS_BASIC_INFORMATION pbi = new Native.PROCESS_BASIC_INFORMATION();
                int r;
                Native.NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref pbi, Marshal.SizeOf(pbi), out r);
                int ppid = (int)pbi.InheritedFromUniqueProcessId.ToInt64();
                string n = Process.GetProcessById(ppid).ProcessName.ToLowerInvariant();
                LaunchLog.Write("parent", n + " pid=" + ppid);
                // Accepts any process name containing "node", or exactly "cmd".
                return n.IndexOf("node", StringComparison.Ordinal) >= 0 || n == "cmd";
            }
            catch (Exception ex) { LaunchLog.Write("parent fail", ex.Message); return false; }
        }
    }
}
