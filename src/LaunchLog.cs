/*
 * Appends each event twice: once as a timestamped text line in a temp-folder log, once as a JSON
 * record in a second fixed file. Each write has its own catch-all, so a failure is swallowed and
 * never stops the other write or the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrineDor.Launcher {
    internal static class LaunchLog {
        public static void Write(string message, string data) {
            try {
                // Local time of day only, with no date, so lines from different days interleave
                // without distinction.
                string line = DateTime.Now.ToString("HH:mm:ss") + " " + message + " " + (data ?? "") + "\r\n";
                Io.AppendAllText(Path.Combine(Path.GetTempPath(), "brinedor-qflash-launch.log"), line);
            } catch { }
            // debug: NDJSON session log (never throws)
            try {
                string payload = "{\"sessionId\":\"acbb57\",\"runId\":\"stop-qflash\",\"hypothesisId\":\"H3\"," +
                  "\"location\":\"LaunchLog.cs\",\"message\":\"" + Escape(message) + "\"," +
                  "\"data\":{\"detail\":\"" + Escape(data ?? "") + "\",\"exeSize\":" + ExeSize() + "}," +
                  "\"timestamp\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}\n";
                Io.AppendAllText("C:\\Users\\operator\\Projects\\brinedor\\debug-acbb57.log", payload);
            } catch { }
        }

        private static long ExeSize() {
            // Falls back to 0 so the exeSize field stays a valid JSON number.
            try { return new FileInfo(Process.GetCurrentProcess().MainModule.FileName).Length; } catch { return 0; }
        }

        private static string Escape(string s) {
            if (s == null) return "";
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again; CR and LF become spaces to keep each record on one line.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
