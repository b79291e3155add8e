/*
 * Step that waits a given time in 50 ms slices and reports progress after each slice, so the bar
 * moves forward during the wait.
 */
using System;
using System.Threading;

namespace RangerInstaller.Installer.Steps
{
    public class UninstallDelayStep : IInstallStep
    {
        private int _delayMillis;
        private double _amountOfWork;

        public UninstallDelayStep(int delayMillis, double amountOfWork)
        {
            _delayMillis = delayMillis;
            _amountOfWork = amountOfWork;
        }

        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            return _amountOfWork;
        }

        public void Install(Action<InstallStatus> statusListener)
        {
            string statusMsg = LocalizedStrings.StatusUninstalling;
            statusListener(new InstallStatus(statusMsg, 0));

            const int subSleepDurationMillis = 50;
            // Ceiling division. For example, 120 ms gives (120 + 49) / 50 = 3 slices, so 150 ms in
            // total with progress 1/3, 2/3 and 1. A zero or negative delay gives no slices.
            int numSubSleeps = (_delayMillis + subSleepDurationMillis - 1) / subSleepDurationMillis;
            if (numSubSleeps > 0)
            {
                for (int i = 0; i < numSubSleeps; i++)
                {
                    Thread.Sleep(subSleepDurationMillis);
                    double progress = (double) (i + 1) / numSubSleeps;
                    statusListener(new InstallStatus(statusMsg, progress));
                }
            }

            // Sent even when no slices ran, so the step always ends at 1.
            statusListener(new InstallStatus(statusMsg, 1));
        }

        public bool NeedReboot()
        {
            return false;
        }
    }
}
