using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace RangerInstaller.Installer.Tools
{
    public static class ProcessTools
    {
        private static readonly int PollIntervalMillis = 250;

        /// <summary>
        /// The program file of the installer's own assembly, which stays right when another
        /// process, such as a test runner, hosts it.
        /// </summary>
        public static string GetOwnExecutablePath()
        {
            return typeof(ProcessTools).Assembly.Location;
        }

        /// <summary>
        /// Other processes whose program file lies inside the folder.
        /// </summary>
        private static Process[] GetProcessesFromDir(string dir)
        {
            string dirWithSeparator = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int ownId = Process.GetCurrentProcess().Id;
            return Process.GetProcesses().Where(process =>
            {
                try
                {
                    return process.Id != ownId &&
                           process.MainModule.FileName.StartsWith(dirWithSeparator, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    // processes of other users or already gone
                    return false;
                }
            }).ToArray();
        }

        /// <summary>
        /// Asks every other process running from the folder to close its main window, then waits
        /// until none is left, the timeout passes or the token is cancelled. True when none is
        /// left.
        /// </summary>
        public static bool CloseAllProcessesFromDirAndWait(string dir, int timeoutMillis, CancellationToken cancelToken)
        {
            foreach (var process in GetProcessesFromDir(dir))
            {
                Logger.Log($"Asking process {process.Id} ({process.ProcessName}) to close");
                process.CloseMainWindow();
            }

            var stopwatch = Stopwatch.StartNew();
            while (GetProcessesFromDir(dir).Length > 0)
            {
                if (stopwatch.ElapsedMilliseconds >= timeoutMillis || cancelToken.WaitHandle.WaitOne(PollIntervalMillis))
                    return false;
            }
            return true;
        }
    }
}
