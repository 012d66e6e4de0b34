/*
 * Appends timestamped exception or message lines to error_launcher.log in the current directory, a
 * name also in DeviceLogReporter's upload list. Both overloads take the same lock so lines written
 * from different threads of this process don't interleave, and any write failure is swallowed.
 */
using System;
using System.IO;

namespace Signage_Launcher_PrisaNex
{
    public static class ErrorLogger
    {
        private static readonly string logPath = "error_launcher.log";
        private static readonly object logLock = new object();

        public static void Log(Exception ex, string category = "GENERAL", string level = "ERROR")
        {
            lock (logLock)
            {
                try { File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][{level}][{category}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n\n"); }
                catch { /* ignore */ }
            }
        }

        public static void Log(string message, string category = "GENERAL", string level = "INFO")
        {
            lock (logLock)
            {
                try { File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][{level}][{category}] {message}\n"); }
                catch { /* ignore */ }
            }
        }
    }
}
