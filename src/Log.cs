/*
 * Appends timestamped lines to log.txt in an EmailTree folder under the user's application-data
 * directory. One lock serializes all writers, and any failure to create the folder or write the
 * file is swallowed.
 */
using System;
using System.IO;

namespace Syderio
{
    public static class Log
    {
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EmailTree");
        private static readonly object lk = new object();

        public static void W(string m)
        {
            try
            {
                lock (lk)
                {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path.Combine(Dir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + m + "\r\n");
                }
            }
            catch { }
        }
    }
}
