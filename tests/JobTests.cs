/*
 * Each test starts the built launcher as a separate process in a fresh folder and checks only what
 * it leaves behind: exit codes, files in the tool's folder and its temp folder, and per-window
 * folders that record control texts and clicks. The waits and timeouts come from QFlashFolder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BrineDor.Launcher.Tests {
    // One test a job of the launcher, run as a caller runs it, beside the stand-in QFlash.
    public class JobTests {
        private readonly QFlashFolder q = new QFlashFolder();

        [Fact]
        public void FlashPassesWithPortBaudAndFirmwareFromTheCommandLine() {
            // Both ini names get extra sections first, so the checks below can show that existing
            // entries survive the launcher's rewrite.
            foreach (string ini in new[] { "MainConfig.ini", "MainConfing.ini" })
                File.WriteAllText(Path.Combine(q.Dir, ini), "[Main]\r\nLanguage=EN\r\n[Log]\r\nLevel=2\r\n");
            q.Start("port=COM7 baud=921600 firmware=" + q.Pack());
            Assert.Equal(0, q.ExitCode());
            foreach (string ini in new[] { "MainConfig.ini", "MainConfing.ini" }) {
                string text = q.DirFile(ini);
                // COM7 arrives as port 7, and the scatter path must point into the staged firmware
                // folder, not at the pack named on the command line.
                foreach (string line in new[] { "QFLASH_CMD=0", "Com_Main=7", "BR_Main=7", "Language=EN", "[Log]", "Level=2",
                                                "Scat_Cfg_File_Path=" + Path.Combine(q.Dir, "firmware", "MC60_scat.txt") })
                    Assert.Contains(line + "\r\n", text);
            }
            string window = q.Window();
            // Files named by control id hold each control's text.
            Assert.Equal("COM7", q.Text(Path.Combine(window, "1048")));
            Assert.Equal("921600", q.Text(Path.Combine(window, "1049")));
            Assert.Contains("\"percent\":100,\"phase\":\"pass\"", q.DirFile("brinedor-qflash-status.json"));
            Assert.Contains("\"phase\":\"pass\"", q.TmpFile("brinedor-qflash-status.json"));
            Assert.Contains("Download Pass", q.DirFile("message.txt"));
            Assert.Contains("Download Bin: 100%", q.DirFile("brinedor-console.txt"));
            Assert.Contains("clicked start", q.TmpFile("brinedor-qflash-launch.log"));
        }

        [Fact]
        public void AppImageWithoutBasePackIsRefused() {
            string image = Path.Combine(q.Pack(), "APP.bin");
            q.Start("firmware=" + image);
            Assert.Equal(5, q.ExitCode());
            Assert.Contains("\"message\":\"App image needs the base firmware pack (QUECTEL scatter) staged first.\"",
                q.DirFile("brinedor-qflash-status.json"));
            // With no ini and no window folder, the refusal came before anything was written or
            // started.
            Assert.False(File.Exists(Path.Combine(q.Dir, "MainConfig.ini")));
            Assert.False(Directory.Exists(Path.Combine(q.Tmp, "win32-stand-in")));
        }

        [Fact]
        public void StartWaitsForFirmwarePickedInQFlash() {
            string scatter = Path.Combine(q.Pack(), "MC60_scat.txt");
            q.Start("port=5");
            string clicks = Path.Combine(q.Window(), "clicks");
            QFlashFolder.WaitFor(() => q.DirFile("brinedor-qflash-status.json").Contains("Please choose download firmware"));
            Assert.Equal("", q.Text(clicks));
            string ini = Path.Combine(q.Dir, "MainConfig.ini");
            // Inserting the entry right after [Main] relies on the ini the launcher wrote holding
            // that header followed by \r\n.
            File.WriteAllText(ini, q.Text(ini).Replace("[Main]\r\n", "[Main]\r\nScat_Cfg_File_Path=" + scatter + "\r\n"));
            Assert.Equal(0, q.ExitCode());
            // Exactly one click, on control 1052, once the firmware path appears.
            Assert.Equal("1052\n", q.Text(clicks));
        }

        [Fact]
        public void StopFlagKillsQFlash() {
            q.Start("firmware=" + q.Pack());
            int pid = QFlashFolder.Pid(q.Window());
            string flag = Path.Combine(q.Dir, "brinedor-qflash-stop");
            File.WriteAllText(flag, "");
            Assert.Equal(6, q.ExitCode());
            Assert.Contains("\"line\":\"Stopped by user\"", q.DirFile("brinedor-qflash-status.json"));
            // GetProcessById throws ArgumentException when no process has that id, so this shows
            // the child is gone.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
            Assert.False(File.Exists(flag));
        }

        [Fact]
        public void QFlashEndingWithoutPassGivesItsExitCode() {
            q.Start("firmware=" + q.Pack());
            Process.Start("kill", "-TERM " + QFlashFolder.Pid(q.Window())).WaitForExit();
            // 143 is 128 plus SIGTERM's 15, the code reported for a process ended by that signal;
            // the launcher must pass it on unchanged.
            Assert.Equal(143, q.ExitCode());
        }

        [Fact]
        public void StartedByNodeDrivesQFlashRightAway() {
            q.StartThroughNode("firmware=" + q.Pack());
            Assert.Equal(0, q.ExitCode());
            // With node spawning mono, the launcher's parent process is node, and the log must say
            // it saw that.
            Assert.Contains(" parent node ", q.TmpFile("brinedor-qflash-launch.log"));
        }
    }
}
