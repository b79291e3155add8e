/*
 * Step that starts a system reboot, reporting progress 0 before the request and 1 after it.
 */
using System;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class RebootStep : IInstallStep, IInstallResultProvider
    {
        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            return 1;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Initiating system reboot");

            string statusMsg = LocalizedStrings.StatusCleaningUp;
            statusCallback(new InstallStatus(statusMsg, 0));

            SystemTools.InitiateSystemReboot();

            statusCallback(new InstallStatus(statusMsg, 1));
        }

        public bool NeedReboot()
        {
            // Always true, so any ContainerStep that holds this step reports that a reboot is
            // needed.
            return true;
        }

        public InstallResult GetSuccessInstallResult()
        {
            // A new result whose second argument is true and the rest null, the same shape
            // ScheduleForRebootStep returns.
            return new InstallResult(null, true, null, null);
        }
    }
}
