/*
 * Step that loads a RebootActions set from a data file and commits it, and always reports that a
 * reboot is needed.
 */
using System;
using System.IO;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class ScheduleForRebootStep : IInstallStep, IInstallResultProvider
    {
        private string _dataFilePath;

        public ScheduleForRebootStep(string dataFilePath)
        {
            _dataFilePath = dataFilePath;
        }

        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            return 1;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Scheduling actions for reboot");

            string statusMsg = LocalizedStrings.StatusCleaningUp;
            statusCallback(new InstallStatus(statusMsg, 0));

            RebootActions rebootActions;
            // The file stream is closed before Commit runs. A missing or unreadable file throws
            // out of Install.
            using (var stream = File.OpenRead(_dataFilePath))
            {
                rebootActions = RebootActions.Load(stream);
            }
            rebootActions.Commit();

            statusCallback(new InstallStatus(statusMsg, 1));
        }

        public bool NeedReboot()
        {
            return true;
        }

        public InstallResult GetSuccessInstallResult()
        {
            // Same result shape as RebootStep: second argument true, the rest null.
            return new InstallResult(null, true, null, null);
        }
    }
}
