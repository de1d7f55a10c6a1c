/*
 * Sorts a firmware path into a base pack or an app image, copies it into <dir>\firmware and
 * returns the scatter file path there, or "" when the path is missing. A pack replaces that folder
 * outright, while an app image is copied over it and refused, with Job.FirmwareFatal set, when no
 * scatter file is staged yet. EnsureLoaded falls back to the scatter path saved in MainConfig.ini,
 * and IsLoaded records in Job whether the chosen firmware file exists.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BrineDor.Launcher {
    // A base firmware pack is a folder holding a scatter file; it is staged into <QFlash>\firmware.
    // An app image (any other file) goes over a base pack staged before.
    internal static class Firmware {
        public static string StageBesideQFlash(string dir, string firmware) {
            string staged = Path.Combine(dir, "firmware");
            if (string.IsNullOrWhiteSpace(firmware)) {
                LaunchLog.Write("fw none given", "staged=" + Scatter(staged));
                return Scatter(staged);
            }
            bool isDir = Directory.Exists(firmware);
            if (!isDir && !File.Exists(firmware)) {
                LaunchLog.Write("fw missing", firmware);
                StatusFile.Write("Firmware path missing: " + firmware);
                return "";
            }
            string[] files = isDir ? Directory.GetFiles(firmware) : new[] { firmware };
            // A folder counts as a pack only if it holds a scatter file; a folder without one is
            // copied like an app image.
            bool pack = isDir ? Scatter(firmware).Length > 0 : IsScatter(firmware);
            if (pack) {
                string folder = Path.GetFullPath(isDir ? firmware : Path.GetDirectoryName(Path.GetFullPath(firmware)));
                // Handing in the staged folder itself, or its scatter file, returns at once, so
                // the folder is not deleted before it is copied from.
                if (folder.TrimEnd('\\', '/') == Path.GetFullPath(staged)) return Scatter(staged);
                if (Directory.Exists(staged)) Directory.Delete(staged, true);
                // Naming just the scatter file still stages every file in its folder.
                files = Directory.GetFiles(folder);
            } else if (Scatter(staged).Length == 0) {
                Job.FirmwareFatal = true;
                LaunchLog.Write("fw app image without base pack", firmware);
                return firmware;
            }
            Directory.CreateDirectory(staged);
            foreach (string f in files) File.Copy(f, Path.Combine(staged, Path.GetFileName(f)), true);
            LaunchLog.Write(pack ? "fw pack staged" : "fw app image staged", firmware + " -> " + Scatter(staged));
            return Scatter(staged);
        }

        public static bool IsLoaded() {
            Job.FirmwareReady = !string.IsNullOrEmpty(Job.Firmware) && File.Exists(Job.Firmware);
            return Job.FirmwareReady;
        }

        // QFlash saves the firmware that its user picks in its own dialog as Scat_Cfg_File_Path.
        public static void EnsureLoaded() {
            if (IsLoaded()) return;
            string picked = "";
            try {
                Match m = Regex.Match(Io.ReadAllText(Path.Combine(Job.Dir, "MainConfig.ini")),
                    @"^\s*Scat_Cfg_File_Path\s*=(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                if (m.Success) picked = m.Groups[1].Value.Trim();
            } catch (IOException) { }
            if (picked.Length > 0 && File.Exists(picked)) {
                Job.Firmware = picked;
                IsLoaded();
                LaunchLog.Write("fw picked in QFlash", picked);
            } else {
                StatusFile.Write("Waiting to load firmware");
            }
        }

        private static bool IsScatter(string path) {
            // Any name holding "scat" in any case counts, such as MC60_scat.txt.
            return Path.GetFileName(path).IndexOf("scat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The scatter file in a folder, or "".
        private static string Scatter(string folder) {
            if (!Directory.Exists(folder)) return "";
            return Array.Find(Directory.GetFiles(folder), IsScatter) ?? "";
        }
    }
}
