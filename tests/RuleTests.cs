/*
 * Calls Firmware, StatusFile, MainIni and Win directly against a fresh temp folder set as Job.Dir,
 * checking the status JSON, the written ini and the firmware folder. Job's fields are static and
 * outlive a test, so the constructor and some tests put back the ones they change.
 */
using System;
using System.IO;
using Xunit;

namespace BrineDor.Launcher.Tests {
    // The rules that the jobs rest on, called in this process on a QFlash folder of each test's own.
    public class RuleTests {
        private readonly string pack;

        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own Job.Dir and pack.
        /// </summary>
        public RuleTests() {
            string top = Path.Combine(Path.GetTempPath(), "brinedor-rule-" + Guid.NewGuid().ToString("N"));
            Job.Dir = Path.Combine(top, "qflash");
            pack = Path.Combine(top, "pack");
            Directory.CreateDirectory(Job.Dir);
            Directory.CreateDirectory(pack);
            File.WriteAllText(Path.Combine(pack, "MC60_scat.txt"), "scatter");
            File.WriteAllText(Path.Combine(pack, "ROM.bin"), "rom");
            Job.FirmwareFatal = false;
        }

        private static string Status() { return File.ReadAllText(Path.Combine(Job.Dir, "brinedor-qflash-status.json")); }
        private static string Staged(string name) { return Path.Combine(Job.Dir, "firmware", name); }

        /// <summary>
        /// A line saying firmware is awaited keeps phase fw even when DL INIT Pass follows it;
        /// Download Bin at 100% gives only 95, leaving 100 to a pass; PASS counts only on a line of
        /// its own, so at the end of a Bin line at 40% it leaves phase bin at 77.
        /// </summary>
        [Theory]
        [InlineData("Firmware path missing: C:\\fw", "fw", 14)]
        [InlineData("Waiting to load firmware\r\nDL INIT Pass", "fw", 14)]
        [InlineData("Please choose download firmware", "fw", 16)]
        [InlineData("DL INIT Pass", "init", 20)]
        [InlineData("DL INIT Pass\r\nWaiting(Module Power On or Reset)", "power", 22)]
        [InlineData("Waiting(Module Power On or Reset)\r\nDownload DA: 50%", "da", 40)]
        [InlineData("Download DA: 100%\r\nPre-Format: 50%", "format", 60)]
        [InlineData("Pre-Format: 100%\r\nDownload Bin: 10%\r\nDownload Bin: 100%", "bin", 95)]
        [InlineData("Download Bin: 40%\r\nDownload Pass", "pass", 100)]
        [InlineData("Download Bin: 40%\r\n  PASS  ", "pass", 100)]
        [InlineData("Download Bin: 40% PASS", "bin", 77)]
        public void StatusPhaseAndPercent(string log, string phase, int percent) {
            StatusFile.Write(log);
            Assert.Contains("\"percent\":" + percent + ",\"phase\":\"" + phase + "\"", Status());
            Assert.Contains("\"pass\":" + (phase == "pass" ? "true" : "false"), Status());
            // Line breaks in the log must be escaped in the JSON, never written raw.
            Assert.DoesNotMatch("[\\x00-\\x1f]", Status());
        }

        [Fact]
        public void UnknownBaudGivesIndexFour() {
            Job.Baud = "12345";
            MainIni.Write(Job.Dir);
            Assert.Contains("BR_Main=4\r\n", File.ReadAllText(Path.Combine(Job.Dir, "MainConfig.ini")));
            // Puts the static baud back to 115200 for later tests.
            Job.Baud = "115200";
        }

        /// <summary>
        /// By these rows: COM7 matches a wanted 7, lowercase com7 matches when COM7 is among the
        /// wanted values, COM12 (USB) matches COM12, and COM8 or a blank text matches nothing.
        /// </summary>
        [Theory]
        [InlineData("COM7", true, "7", "COM7")]
        [InlineData("com7", true, "", "COM7")]
        [InlineData("COM12 (USB)", true, "COM12")]
        [InlineData("COM8", false, "7", "COM7")]
        [InlineData("  ", false, "7", "COM7")]
        public void ComboTextMatches(string current, bool matches, params string[] wants) {
            Assert.Equal(matches, Win.TextMatches(current, wants));
        }

        [Fact]
        public void BasePackIsStagedAndReplacesTheOldOne() {
            Directory.CreateDirectory(Path.Combine(Job.Dir, "firmware"));
            File.WriteAllText(Staged("OLD_scat.txt"), "old");
            // The old scatter file must be gone, because a pack deletes the staged folder before
            // copying.
            Assert.Equal(Staged("MC60_scat.txt"), Firmware.StageBesideQFlash(Job.Dir, pack));
            Assert.True(File.Exists(Staged("ROM.bin")));
            Assert.False(File.Exists(Staged("OLD_scat.txt")));
            // Passing the pack's scatter file stages its folder again, and passing an empty path
            // returns what is already staged.
            Assert.Equal(Staged("MC60_scat.txt"), Firmware.StageBesideQFlash(Job.Dir, Path.Combine(pack, "MC60_scat.txt")));
            Assert.Equal(Staged("MC60_scat.txt"), Firmware.StageBesideQFlash(Job.Dir, ""));
            Assert.False(Job.FirmwareFatal);
        }

        [Fact]
        public void AppImageLandsInTheStagedBasePack() {
            Firmware.StageBesideQFlash(Job.Dir, pack);
            // The image sits outside the pack, so this shows an app image is copied alone into the
            // staged folder.
            string image = Path.Combine(Path.GetDirectoryName(pack), "APP.bin");
            File.WriteAllText(image, "app");
            Assert.Equal(Staged("MC60_scat.txt"), Firmware.StageBesideQFlash(Job.Dir, image));
            Assert.Equal("app", File.ReadAllText(Staged("APP.bin")));
            Assert.False(Job.FirmwareFatal);
        }

        [Fact]
        public void AppImageWithNothingStagedIsFatal() {
            // Without its scatter file the pack folder counts as an app image, and with nothing
            // staged yet it is refused before any folder is created.
            File.Delete(Path.Combine(pack, "MC60_scat.txt"));
            Firmware.StageBesideQFlash(Job.Dir, pack);
            Assert.True(Job.FirmwareFatal);
            Assert.False(Directory.Exists(Path.Combine(Job.Dir, "firmware")));
        }

        [Fact]
        public void MissingFirmwarePathIsReported() {
            string missing = Path.Combine(pack, "nothing-here");
            Assert.Equal("", Firmware.StageBesideQFlash(Job.Dir, missing));
            // The status message keeps the missing path exactly as it was given.
            Assert.Contains("\"phase\":\"fw\",\"message\":\"Firmware path missing: " + missing + "\"", Status());
            Assert.False(Job.FirmwareFatal);
        }
    }
}
