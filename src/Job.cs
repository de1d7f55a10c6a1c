/*
 * Process-wide mutable state shared by every launcher class: port and baud defaults, firmware
 * path, working folder, the child's pid and progress flags.
 */
namespace BrineDor.Launcher {
    internal static class Job {
        public static string Port = "3";
        public static string Baud = "115200";
        public static string Firmware = "";
        public static string Dir;
        public static uint ChildPid;
        public static bool PortReady;
        public static bool FirmwareReady;
        public static bool FirmwareFatal;
        public static bool Started;
    }
}
