/*
 * Appends timestamped lines to log.txt in the app data folder; the static constructor deletes the
 * previous file on first use of the class, and all I/O errors are ignored.
 */
using System;
using System.IO;

namespace garteBex
{
    public class Log
    {
        private static string logPath;
        static Log()
        {
            try
            {
                logPath = Path.GetFullPath(Path.Combine(App.appDataFolder, "log.txt"));
                File.Delete(logPath);
            }
            catch
            {
            }
        }

        public static void Write(string text)
        {
            try
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("MM/dd/yyyy H:mm:ss ") + text + "\n");
            }
            catch
            {
            }
        }
    }
}
