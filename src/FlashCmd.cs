/*
 * Parses key=value arguments after the program name, with optional surrounding quotes, into Job
 * and logs the result. Arguments of another shape and unknown keys are skipped, and a repeated key
 * keeps its last value.
 */
using System;
using System.Text.RegularExpressions;

namespace BrineDor.Launcher {
    // Reads port=, baud= and firmware= (as a caller or a .bat passes them) into Job.
    internal static class FlashCmd {
        public static void ReadIntoJob() {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++) {
                Match m = Regex.Match(args[i], @"^(\w+)=""?(.*?)""?$");
                if (!m.Success) continue;
                string key = m.Groups[1].Value.ToLowerInvariant(), val = m.Groups[2].Value.Trim();
                // Both COM7 and com7 are stored as 7.
                if (key == "port") Job.Port = Regex.Replace(val, @"^COM", "", RegexOptions.IgnoreCase);
                else if (key == "baud") Job.Baud = val;
                else if (key == "firmware") Job.Firmware = val;
            }
            LaunchLog.Write("cmd", "port=" + Job.Port + " baud=" + Job.Baud + " fw=" + Job.Firmware);
        }
    }
}
