/*
 * Turns the latest log snapshot into one JSON status object and overwrites it in the working
 * folder and in the temp folder. Checks run in a fixed priority: firmware-path problems, then
 * pass, then the newest download phase found (Bin before Pre-Format before DA), then the power-on
 * wait and DL INIT; with no match it reports phase "wait" at 18%. The last non-blank log line goes
 * along as "line".
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BrineDor.Launcher {
    internal static class StatusFile {
        // Parse QFlash UART log into percent/phase for the plugin progress bar.
        public static void Write(string text) {
            string phase = "wait";
            string msg = "Waiting for QFlash";
            int pct = 18;
            bool waitingPower = false;
            bool pass = false;
            string t = text ?? "";
            // Firmware path problem (bat firmware=<folder> / dialog open).
            if (Regex.IsMatch(t, @"Firmware path missing|Waiting to load firmware|App image needs the base", RegexOptions.IgnoreCase)) {
                phase = "fw"; msg = t; pct = 14;
            } else if (Regex.IsMatch(t, @"Please choose download firmware", RegexOptions.IgnoreCase)) {
                phase = "fw"; msg = "Please choose download firmware."; pct = 16;
            }
            else if (Regex.IsMatch(t,
                         @"Download\s+Pass|FW (upgrade|download) success|(?:^|\n)\s*PASS\s*$",
                         RegexOptions.IgnoreCase | RegexOptions.Multiline)) {
                phase = "pass"; msg = "PASS"; pct = 100; pass = true;
            } else {
                // All three are scanned, but only the last match of the chosen one counts, so the
                // newest percent wins.
                MatchCollection bm = Regex.Matches(t, @"Download Bin:\s*(\d+)\s*%", RegexOptions.IgnoreCase);
                MatchCollection dm = Regex.Matches(t, @"Download DA:\s*(\d+)\s*%", RegexOptions.IgnoreCase);
                MatchCollection pre = Regex.Matches(t, @"Pre-Format:\s*(\d+)\s*%", RegexOptions.IgnoreCase);
                if (bm.Count > 0) {
                    int n = int.Parse(bm[bm.Count - 1].Groups[1].Value);
                    // Bin maps 0..100 onto 65..95, e.g. 50% gives 65 + 15 = 80.
                    phase = "bin"; msg = "Download Bin " + n + "%"; pct = 65 + (int)(n * 0.30);
                } else if (pre.Count > 0) {
                    int n = int.Parse(pre[pre.Count - 1].Groups[1].Value);
                    // Pre-Format maps onto 55..65, e.g. 50% gives 60.
                    phase = "format"; msg = "Pre-Format " + n + "%"; pct = 55 + (int)(n * 0.10);
                } else if (dm.Count > 0) {
                    int n = int.Parse(dm[dm.Count - 1].Groups[1].Value);
                    // DA maps onto 25..55, e.g. 100% gives 55.
                    phase = "da"; msg = "Download DA " + n + "%"; pct = 25 + (int)(n * 0.30);
                } else if (Regex.IsMatch(t, @"Waiting\(Module Power On or Reset\)", RegexOptions.IgnoreCase)) {
                    phase = "power"; msg = "Waiting(Module Power On or Reset)"; pct = 22; waitingPower = true;
                } else if (Regex.IsMatch(t, @"DL INIT Pass", RegexOptions.IgnoreCase)) {
                    phase = "init"; msg = "DL INIT Pass"; pct = 20;
                }
            }
            // Caps a logged value over 100, e.g. Bin 400% gives 185, stored as 100; the patterns
            // admit no sign, so there is no lower bound to check.
            if (pct > 100) pct = 100;
            string tail = "";
            // Walks backward to the last line with non-space text; all-blank text leaves tail
            // empty.
            string[] parts = t.Replace("\r", "").Split('\n');
            for (int i = parts.Length - 1; i >= 0; i--) {
                if (parts[i].Trim().Length > 0) { tail = parts[i].Trim(); break; }
            }
            // Keep status.json JSON-only.
            string jsonLine = "{\"ts\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                ",\"percent\":" + pct + ",\"phase\":\"" + Escape(phase) + "\",\"message\":\"" + Escape(msg) +
                "\",\"line\":\"" + Escape(tail) + "\",\"waitingPower\":" + (waitingPower ? "true" : "false") +
                ",\"pass\":" + (pass ? "true" : "false") + "}";
            // The working-folder copy is skipped while Job.Dir is unset; write failures are
            // ignored in both places.
            try { if (!string.IsNullOrEmpty(Job.Dir)) Io.WriteAllText(Path.Combine(Job.Dir, "brinedor-qflash-status.json"), jsonLine); } catch { }
            try { Io.WriteAllText(Path.Combine(Path.GetTempPath(), "brinedor-qflash-status.json"), jsonLine); } catch { }
        }

        // Escape for JSON string values embedded in status.json.
        public static string Escape(string s) {
            if (s == null) return "";
            return Regex.Replace(s.Replace("\\", "\\\\").Replace("\"", "\\\""), @"[\x00-\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
        }
    }
}
