/*
 * Builds a throwaway folder pair under the system temp path for one test, copies the built
 * launcher and the executable from stubs into it, and starts the launcher with environment
 * variables that send its temp files to Tmp and its native calls to libraries in stubs/bin. The
 * read helpers give "" for absent files and the polling stops after 30 seconds, so a failed
 * expectation ends in an assertion rather than an exception or a hang.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BrineDor.Launcher.Tests {
    // A QFlash folder of its own: the built launcher beside the stand-in QFlash, run under mono
    // with a TMPDIR of its own and the Windows stand-ins of stubs/bin.
    internal sealed class QFlashFolder {
        /// <summary>
        /// Walks up from the test binaries' folder until it reaches one that holds a stubs
        /// directory.
        /// </summary>
        private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Dir, Tmp;
        private Process launcher;

        public QFlashFolder() {
            // A GUID per instance keeps tests from sharing files.
            string top = Path.Combine(Path.GetTempPath(), "brinedor-test-" + Guid.NewGuid().ToString("N"));
            Dir = Path.Combine(top, "qflash");
            Tmp = Path.Combine(top, "tmp");
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(Tmp);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QFlash_V4.16.exe"), Path.Combine(Dir, "QFlash_V4.16.exe"));
            File.Copy(Path.Combine(Stubs, "QFlash_V4.16.orig.exe"), Path.Combine(Dir, "QFlash_V4.16.orig.exe"));
        }

        // A base firmware pack: a scatter file and two .bin files; returns its folder.
        public string Pack() {
            // The pack sits beside Dir, not inside it, so staging has to copy it; calling Pack
            // again rewrites the same three files.
            string pack = Path.Combine(Path.GetDirectoryName(Dir), "pack");
            Directory.CreateDirectory(pack);
            File.WriteAllText(Path.Combine(pack, "MC60_scat.txt"), "scatter\n");
            File.WriteAllText(Path.Combine(pack, "ROM.bin"), new string('r', 3000));
            File.WriteAllText(Path.Combine(pack, "APP.bin"), new string('a', 5000));
            return pack;
        }

        public void Start(string args) { Run("mono", "QFlash_V4.16.exe " + args); }

        public void StartThroughNode(string args) {
            // spawnSync returns the child's status and process.exit hands it back, so ExitCode
            // sees mono's exit code.
            Run("node", "-e \"process.exit(require('child_process').spawnSync('mono', process.argv.slice(1)).status)\" QFlash_V4.16.exe " + args);
        }

        private void Run(string file, string args) {
            var psi = new ProcessStartInfo(file, args) { WorkingDirectory = Dir, UseShellExecute = false };
            psi.EnvironmentVariables["TMPDIR"] = Tmp;
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "bin");
            // MONO_IOMAP=all lets mono resolve Windows-style paths, with backslashes and differing
            // case, on the host file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            launcher = Process.Start(psi);
        }

        public int ExitCode() {
            // A launcher still running after 60 seconds fails the test instead of blocking it.
            Assert.True(launcher.WaitForExit(60000), "launcher still running");
            return launcher.ExitCode;
        }

        public string Text(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        public string DirFile(string name) { return Text(Path.Combine(Dir, name)); }
        public string TmpFile(string name) { return Text(Path.Combine(Tmp, name)); }

        // The stand-in QFlash's window folder, once it shows its window.
        public string Window() {
            string windows = Path.Combine(Tmp, "win32-stand-in");
            string found = null;
            // The assignment inside the condition keeps the matching folder; a window folder
            // counts once its class file exists, and its name is the process id that Pid parses.
            WaitFor(() => Directory.Exists(windows) && (found = Array.Find(Directory.GetDirectories(windows),
                w => File.Exists(Path.Combine(w, "class")))) != null);
            return found;
        }

        public static int Pid(string window) { return int.Parse(Path.GetFileName(window)); }

        public static void WaitFor(Func<bool> done) {
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (!done()) {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }

        private static string FindStubs(string dir) {
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }
    }
}
