/*
 * Appends timestamped lines to one text file per day. Every public method adds a level tag and
 * calls Write, which builds the line and then, under one shared lock, creates the folder and
 * appends to the file, so lines from threads of this process do not interleave. Init can set the
 * application name before the first line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Sofa.Core.Settings;

namespace Sofa.Core.Logging
{
    /// <summary>
    /// Plain text log, one file per day under %APPDATA%\&lt;appName&gt;\logs. Never throws: a line that
    /// cannot be written is dropped.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Names both the folder under roaming data and the file prefix; Folder reads it again on
        /// every write.
        /// </summary>
        private static string _appName = "Sofa";

        /// <summary>Names the application whose log folder the lines go to.</summary>
        public static void Init(string appName)
        {
            if (!string.IsNullOrWhiteSpace(appName)) _appName = appName;
            Info(_appName + " started");
        }

        private static string Folder =>
            Path.Combine(AppPaths.RoamingData, _appName, "logs");

        public static void Info(string message) { Write("INFO ", message); }

        public static void Warn(string message) { Write("WARN ", message); }

        public static void Error(string message) { Write("ERROR", message); }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);
        }

        private static void Write(string level, string message)
        {
            try
            {
                var now = DateTime.Now;
                // Level tags are five characters wide so messages line up, and the thread id tells
                // concurrent callers apart.
                string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level
                              + " [" + Thread.CurrentThread.ManagedThreadId + "] " + message + Environment.NewLine;
                lock (Sync)
                {
                    string folder = Folder;
                    Directory.CreateDirectory(folder);
                    // The file name and the timestamp come from the same now, so a line always
                    // lands in the file of the day its timestamp shows.
                    File.AppendAllText(Path.Combine(folder, _appName + "-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"), line);
                }
            }
            catch (Exception)
            {
                // Logging must never break the caller.
            }
        }
    }
}
