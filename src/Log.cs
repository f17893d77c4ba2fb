/*
 * Appends one timestamped line per Info or Error call to launcher.log in the home folder's logs
 * directory. Write serializes writers with a lock, creates the folder as needed and swallows any
 * failure.
 */
using System;
using System.IO;

namespace ProtocolRiftLauncher
{
    // The launcher's log: one file under the home folder, a line per event. Logging never throws.
    public static class Log
    {
        public static readonly string Folder = Path.Combine(App.Home, "logs");
        internal static readonly string FileName = Path.Combine(Folder, "launcher.log");
        static readonly object Gate = new object();

        public static void Info(string Text) => Write("INFO", Text);

        /// <summary>
        /// The exception's ToString follows the label, so its stack trace lands in the same entry.
        /// </summary>
        public static void Error(string What, Exception Ex) => Write("ERROR", What + ": " + Ex);

        static void Write(string Level, string Text)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(FileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Level} {Text}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
