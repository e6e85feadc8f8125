/*
 * Appends timestamped error lines to BSUtility.log beside the executable. The lock keeps writers
 * in this process from interleaving, and every failure to write is ignored.
 */
using System;
using System.IO;

namespace BSUtility
{
    public static class Log
    {
        public static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BSUtility.log");

        private static readonly object _lockLog = new object();

        public static void WriteErrorLog(string message)
        {
            try
            {
                lock (_lockLog)
                {
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
