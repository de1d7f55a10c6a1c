/*
 * Rewrites the settings file under each of both names in the given folder. For each it reads the
 * current text, keeps [Main] key/value pairs in a case-insensitive dictionary and copies lines of
 * other sections verbatim, then overrides the port, baud index, command flag and, when set, the
 * firmware path from Job. The output is a fresh [Main] block followed by the other sections,
 * written without a BOM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BrineDor.Launcher {
    // BR_Main stores the INDEX into the baud rate array (9600..921600), not the raw baud
    // number. We map baud -> index here.
    internal static class MainIni {
        /// <summary>
        /// Both names are written every time; a failure on one is logged and the next is still
        /// tried.
        /// </summary>
        private static readonly string[] Names = { "MainConfig.ini", "MainConfing.ini" };

        // Baud rate array = 9600,19200,38400,57600,115200,230400,460800,921600
        private static int BaudIndex(string baud) {
            int[] arr = new int[]{9600,19200,38400,57600,115200,230400,460800,921600};
            int n = 0; int.TryParse(baud, out n);
            int idx = Array.IndexOf(arr, n);
            // E.g. "115200" gives 4 and "921600" gives 7, while "14400" or "abc" (TryParse leaves
            // 0) are not in the table and also give 4.
            return idx >= 0 ? idx : 4; // default 115200
        }

        public static void Write(string dir) {
            foreach (var name in Names) {
                try { WriteOne(Path.Combine(dir, name)); }
                catch (Exception ex) { LaunchLog.Write("ini fail", name + " " + ex.Message); }
            }
            LaunchLog.Write("ini", "Com_Main=" + Job.Port + " BR=" + Job.Baud + " fw=" + Job.Firmware);
        }

        private static void WriteOne(string ini) {
            // A missing file starts from a bare [Main] header, so the forced keys are still
            // written.
            string cur = File.Exists(ini) ? Io.ReadAllText(ini) : "[Main]\r\n";
            var keep = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var misc = new StringBuilder();
            string sec = "";
            // Dropping CR before splitting on LF handles both CRLF and LF files.
            foreach (string raw in cur.Replace("\r", "").Split('\n')) {
                // The BOM is stripped so a header on the first line still matches.
                string line = raw.Trim().TrimStart('\uFEFF');
                Match m = Regex.Match(line, @"^\[(.+)\]$");
                if (m.Success) {
                    // Section names are compared lowercased, so [MAIN] counts; repeated [Main]
                    // sections merge, a later duplicate key winning.
                    sec = m.Groups[1].Value.ToLowerInvariant();
                    // Lines before any header have an empty section name, so they go to misc and
                    // end up after the new [Main] block.
                    if (sec != "main") misc.Append(raw).Append("\r\n");
                    continue;
                }
                Match km = Regex.Match(line, @"^([^=]+)=(.*)$");
                // Only key=value lines survive inside [Main]; the key is the text before the first
                // "=", trimmed, and blank or other lines there are dropped.
                if (sec == "main" && km.Success) keep[km.Groups[1].Value.Trim()] = km.Groups[2].Value.Trim();
                else if (sec != "main") misc.Append(raw).Append("\r\n");
            }
            keep["QFLASH_CMD"] = "0";
            keep["Com_Main"] = Job.Port ?? "3";
            keep["BR_Main"] = BaudIndex(Job.Baud).ToString(); // INDEX into baud rate array, not raw baud
            // With no firmware given, an existing Scat_Cfg_File_Path value is kept as it was.
            if (!string.IsNullOrWhiteSpace(Job.Firmware)) keep["Scat_Cfg_File_Path"] = Job.Firmware;
            var outp = new StringBuilder();
            outp.Append("[Main]\r\n");
            foreach (KeyValuePair<string, string> kv in keep) outp.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            outp.Append(misc.ToString());
            Io.WriteAllText(ini, outp.ToString());
        }
    }
}
