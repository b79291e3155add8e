using System;
using System.IO;

namespace RangerInstaller.Installer.Tools
{
    /// <summary>
    /// Appends timestamped lines to a log file in the temp folder. Never writes to standard
    /// output, which carries the status protocol, and never throws.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "RangerInstaller.log");

        public static void Log(string message)
        {
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{System.Diagnostics.Process.GetCurrentProcess().Id}] {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // logging must never break the installer
            }
        }
    }
}
