/*
 * Thin file helpers that write text as UTF-8 without a byte order mark, turning null text into an
 * empty file or an empty append, and read files back as UTF-8.
 */
using System.IO;
using System.Text;

namespace BrineDor.Launcher {
    internal static class Io {
        public static readonly Encoding NoBom = new UTF8Encoding(false);

        public static void WriteAllText(string path, string text) {
            File.WriteAllText(path, text ?? "", NoBom);
        }

        public static void AppendAllText(string path, string text) {
            File.AppendAllText(path, text ?? "", NoBom);
        }

        public static string ReadAllText(string path) {
            return File.ReadAllText(path, Encoding.UTF8);
        }
    }
}
