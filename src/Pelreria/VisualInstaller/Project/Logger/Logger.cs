/*
 * Appends timestamped, level-tagged lines to one log file under the user's local application data
 * folder; the three public methods differ only in the level they pass to Write.
 */
using System;
using System.IO;

namespace Pelreria.VisualInstaller.Project.Logger
{
    public static class Logger
    {
        public static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pelreria", "VisualInstaller", "VisualInstaller.log");

        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void WriteWarn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        // A message without arguments is written as it is, braces and all.
        private static void Write(string level, string format, object[] args)
        {
            var message = args.Length == 0 ? format : String.Format(format, args);
            // Creating the folder on each write lets a write succeed when the folder does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            // Each entry is one line: local time to the second, then the level, then the message.
            File.AppendAllText(LogFile, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
        }
    }
}
