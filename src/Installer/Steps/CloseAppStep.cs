/*
 * Installation step that asks every process running from the application directory to close, then
 * waits up to 60 seconds for them to exit before the install goes on. It reports an indeterminate
 * status while waiting and full progress when done. It never fails: a timeout is only logged, and
 * any exception is logged and swallowed, so later steps still run. Its weight in a parent step is
 * the amountOfWork passed in, and it never asks for a reboot.
 */
using System;
using System.Threading;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class CloseAppStep : IInstallStep
    {
        private string _appDir;
        private double _amountOfWork;
        private CancellationToken _cancelToken;

        public CloseAppStep(string appDir, double amountOfWork, CancellationToken cancelToken)
        {
            _appDir = appDir;
            _amountOfWork = amountOfWork;
            _cancelToken = cancelToken;
        }

        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            return _amountOfWork;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            // Progress -1 marks the status as indeterminate; ContainerStep passes -1 through
            // unchanged instead of scaling it.
            statusCallback(new InstallStatus(LocalizedStrings.StatusWaitingForAppToClose, -1));

            try
            {
                Logger.Log("Checking if processes run in the destination dir and asking them to close.");
                // 60000 ms is the wait limit, and the cancel token is handed on so the wait can
                // end early.
                if (ProcessTools.CloseAllProcessesFromDirAndWait(_appDir, 60000, _cancelToken))
                {
                    Logger.Log("No more processes running in destination dir.");
                }
                else
                {
                    Logger.Log("There are still processes running in dest dir after timeout. Continuing nevertheless.");
                }
            }
            catch (Exception exception)
            {
                Logger.Log($"Ignored exception while trying to close processes running in the destination directory (file installation may need to be scheduled for reboot if anything is running in the dest dir): {exception}");
            }

            statusCallback(new InstallStatus(LocalizedStrings.StatusWaitingForAppToClose, 1));
        }

        public bool NeedReboot()
        {
            return false;
        }
    }
}
