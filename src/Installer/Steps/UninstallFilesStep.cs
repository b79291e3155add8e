/*
 * Deletes the app dir and reports one progress unit per deleted entry. The dir is first moved to a
 * ".old<random>" sibling, which frees the original path at once. If that move fails, the whole dir
 * is scheduled for deletion on reboot. Anything that cannot be deleted after the move is scheduled
 * as well, and the result of committing those actions becomes NeedReboot.
 */
using System;
using System.IO;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class UninstallFilesStep : IInstallStep
    {
        private string _appDir;
        private bool _needReboot = false;
        private long _totalDirEntryCount;
        private System.Threading.CancellationToken _cancelToken;

        private readonly Random _random = new Random();

        public UninstallFilesStep(string appDir, System.Threading.CancellationToken cancelToken)
        {
            _appDir = appDir;
            _cancelToken = cancelToken;
        }

        public void Init()
        {
            // For example, a dir with 9 entries gives a total of 10, so after 5 deletions the
            // ratio is 0.5.
            _totalDirEntryCount = FileTools.CountDirEntriesInDir(_appDir) + 1; // one more for Installation Manager itself
        }

        public double GetTotalAmountOfWork()
        {
            return _totalDirEntryCount;
        }

        public void Install(Action<InstallStatus> statusListener)
        {
            Logger.Log("Uninstalling files");

            // A missing dir means there is nothing to do, and no reboot is needed.
            if (!Directory.Exists(_appDir))
                return;

            var rebootActions = new RebootActions();
            DoUninstall(statusListener, rebootActions);
            _needReboot = GeneralTools.CommitRebootActionsWithAutoElevation(rebootActions);
        }

        private void DoUninstall(Action<InstallStatus> statusListener, RebootActions rebootActions)
        {
            string loadingLabel = LocalizedStrings.StatusWaitingForFileUnlock + "\n\n" +
                                  LocalizedStrings.PleaseBePatient;
            statusListener(new InstallStatus(loadingLabel, -1));

            string oldAppDir;
            try
            {
                oldAppDir = FileTools.MakeSiblingPathWithSuffix(_appDir, ".old" + _random.Next());
                FileTools.MoveDirectoryWithRetryIfLocked(_appDir, oldAppDir, _cancelToken);
            }
            catch (Exception)
            {
                FileTools.ScheduleDeleteDirAndContentsOnReboot(rebootActions, _appDir);
                return;
            }

            statusListener(new InstallStatus(LocalizedStrings.StatusDeletingFiles, 0));
            long totalDone = 0;
            Action<FileSystemInfo> updateProgress = (deletedInfo) =>
            {
                double ratio = (double)(++totalDone) / _totalDirEntryCount;
                statusListener(new InstallStatus(LocalizedStrings.StatusDeletingFiles, ratio));
            };

            try
            {
                FileTools.DeleteDirectoryWithContentsIgnoreErrors(oldAppDir, updateProgress);
            }
            catch (Exception)
            {
                // ignore
            }

            if (Directory.Exists(oldAppDir))
            {
                // The same progress callback is passed on, so entries handled here can also
                // advance the ratio.
                FileTools.ScheduleDeleteDirAndContentsOnReboot(rebootActions, oldAppDir, updateProgress);
            }

            statusListener(new InstallStatus(LocalizedStrings.StatusDeletingFiles, 1));
        }

        public bool NeedReboot()
        {
            return _needReboot;
        }
    }
}
