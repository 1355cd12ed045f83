/*
 * Appends timestamped lines to log files in the data folder's Logs folder, one file per logger:
 * main.log, ia.log and tracking.log. All writes go through Append under a single lock, so lines
 * from different threads do not interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using Setup;

namespace Util
{
    public static class Logger
    {
        static readonly object LockWrite = new object();

        /// <summary>
        /// The log folder of the data folder, created when missing.
        /// </summary>
        public static string LogFolder => Directory.CreateDirectory(Path.Combine(Helper.DocumentsFolder, "Logs")).FullName;

        public static void Write(string source, string message)
        {
            // The source is joined to the message with no separator, so callers supply their own.
            Append("main.log", source + message);
        }

        internal static void Append(string fileName, string message)
        {
            lock (LockWrite)
            {
                // Each line is local time with milliseconds, a space, then the message. LogFolder
                // is read again on each call, so a deleted Logs folder is recreated.
                File.AppendAllText(Path.Combine(LogFolder, fileName), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
    }

    public static class LoggerIa
    {
        public static void Write(string message)
        {
            Logger.Append("ia.log", message);
        }

        public static void Write(string message, int code, string stackTrace, string error)
        {
            Logger.Append("ia.log", $"{message} ({code}) {error} {stackTrace}");
        }
    }

    public static class LoggerTracking
    {
        public static void Write(string message)
        {
            Logger.Append("tracking.log", message);
        }
    }

    /// <summary>
    /// Opens the log folder with the system's shell: Explorer on Windows, xdg-open elsewhere.
    /// </summary>
    public class HelperLogging
    {
        public HelperLogging()
        {
            Process.Start(OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open", Logger.LogFolder);
        }
    }
}
