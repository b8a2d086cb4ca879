using System;
using System.IO;

namespace LanvoFen.Utility.IO
{
    public class Log
    {
        private static readonly object locker = new object();

        /// <summary>
        /// Appends the text, after the time, to the day's log in the "log" folder beside the
        /// program.
        /// </summary>
        public static void WriteTxtLog(string text)
        {
            lock (locker)
            {
                DateTime now = DateTime.Now;
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, now.ToString("yyyy-MM-dd") + ".txt"),
                    now.ToString("yyyy-MM-dd HH:mm:ss") + text + Environment.NewLine);
            }
        }
    }
}
