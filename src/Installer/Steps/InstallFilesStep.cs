/*
 * Extracts the package zip into the app dir, replacing any existing install. A missing dir is
 * created and filled directly, then removed again if extraction fails. An existing dir is replaced
 * through sibling dirs: the zip goes into a ".new<random>" staging dir, the current dir moves to
 * ".old<random>", the staging dir moves into place and the old dir is deleted. Moves that fail on
 * locked files become moves and deletions scheduled in a RebootActions list. Install commits that
 * list at the end, and NeedReboot reports the result. Init must run before Install, because
 * progress is bytes extracted over the total that Init reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class InstallFilesStep : IInstallStep
    {
        private string _zipPath;
        private string _appDir;
        private bool _needReboot = false;
        private CancellationToken _cancelToken;
        private Action<InstallStatus> _statusListener;
        private readonly Random _random = new Random();
        private long _totalSize = -1;

        public InstallFilesStep(string zipPath, string appDir, CancellationToken cancelToken)
        {
            _zipPath = zipPath;
            _appDir = appDir;
            _cancelToken = cancelToken;
        }

        public void Init()
        {
            _totalSize = ZipTools.GetTotalExtractedSize(_zipPath);
        }

        public double GetTotalAmountOfWork()
        {
            return _totalSize;
        }

        public void Install(Action<InstallStatus> statusListener)
        {
            Logger.Log("Installing files");
            _statusListener = statusListener;

            var rebootActions = new RebootActions();
            InstallToDirectory(_appDir, rebootActions);
            _needReboot = GeneralTools.CommitRebootActionsWithAutoElevation(rebootActions);
        }

        /// <summary>
        /// Schedules deletion of a directory that another scheduled action will move. It lists what
        /// currDirPath holds now and maps each entry onto dirPathOnReboot, where that entry will be
        /// after the move.
        /// </summary>
        private void ScheduleMovedDirForDeletionOnReboot(string currDirPath, string dirPathOnReboot, RebootActions rebootActions)
        {
            currDirPath = Path.GetFullPath(currDirPath);
            dirPathOnReboot = Path.GetFullPath(dirPathOnReboot);

            // delete all child dirs/files (make sure deepest ones are deleted first)
            string currDirPathSep = currDirPath;
            // With the trailing separator, the relative paths start without one; a leading
            // separator would make Path.Combine drop dirPathOnReboot.
            if (!currDirPathSep.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                currDirPathSep = currDirPathSep + Path.DirectorySeparatorChar;
            }

            // A child's full path is always longer than its parent's, so sorting by length
            // descending puts contents before the dirs that hold them. For example, bin\a.dll
            // comes before bin.
            var descendentPaths =
                Directory.GetFileSystemEntries(currDirPath, "*", SearchOption.AllDirectories)
                    .OrderByDescending(s => s.Length).ToArray();
            var descendentRelPaths = new List<string>();
            foreach (var currChild in descendentPaths)
            {
                if (!currChild.StartsWith(currDirPathSep))
                {
                    throw new Exception("Expected enumerated child path '" + currChild + "' to start with '" +
                                        currDirPathSep + "' - but it does not.");
                }

                string currRelPath = currChild.Substring(currDirPathSep.Length);
                descendentRelPaths.Add(currRelPath);
            }

            foreach (var currRelPath in descendentRelPaths)
            {
                string newPath = Path.Combine(dirPathOnReboot, currRelPath);
                rebootActions.ScheduleDeleteFileOrEmptyDir(newPath);
            }

            // The root is scheduled last, after all its contents.
            rebootActions.ScheduleDeleteFileOrEmptyDir(dirPathOnReboot);
        }

        public void InstallToDirectory(string destDir, RebootActions rebootActions)
        {
            if (Directory.Exists(destDir))
            {
                InstallToDirectoryWithStaging(destDir, rebootActions);
            }
            else
            {
                InstallDirectlyToNonExistingDirectory(destDir);
            }
        }

        /// <summary>
        /// zipTotal is not used; the ratio uses the size from Init. For example, 26214400 of
        /// 104857600 bytes gives 0.25. On cancellation this throws OperationCanceledException from
        /// inside the extraction.
        /// </summary>
        private void ExtractProgressListener(long done, long zipTotal)
        {
            _cancelToken.ThrowIfCancellationRequested();

            double doneDouble = done;
            double doneRatio = doneDouble / _totalSize;
            _statusListener(new InstallStatus(LocalizedStrings.StatusInstallingFiles, doneRatio));
        }

        private void InstallDirectlyToNonExistingDirectory(string destDir)
        {
            Logger.Log("Installing directly to destination directory because it does not yet exist (not using staging): " +
                       destDir);
            Directory.CreateDirectory(destDir);
            try
            {
                ZipTools.ExtractToDirectoryWithProgress(_zipPath, destDir, ExtractProgressListener);
                CopyInstallationManagerIfNotExist(destDir);
            }
            catch (Exception)
            {
                // Tries to remove the directory this call created before rethrowing.
                FileTools.DeleteDirectoryWithContentsIgnoreErrors(destDir);
                throw;
            }
            _statusListener(new InstallStatus(LocalizedStrings.StatusInstallingFiles, 1));
        }

        private void CopyInstallationManagerIfNotExist(string targetDir)
        {
            // The package may carry its own InstallationManager.exe. Only when it does not is the
            // running executable copied in under that name, and the uninstall entry points at that
            // file.
            string destExePath = Path.Combine(targetDir, "InstallationManager.exe");
            if (!File.Exists(destExePath))
            {
                File.Copy(ProcessTools.GetOwnExecutablePath(), destExePath);
            }
        }

        private void InstallToDirectoryWithStaging(string destDir, RebootActions rebootActions)
        {
            string stageDir = FileTools.MakeSiblingPathWithSuffix(destDir, ".new" + _random.Next());
            Directory.CreateDirectory(stageDir);
            Logger.Log("Installing to directory " + destDir + " with staging in " + stageDir);
            try
            {
                ZipTools.ExtractToDirectoryWithProgress(_zipPath, stageDir,
                    ExtractProgressListener);
                CopyInstallationManagerIfNotExist(stageDir);

                _statusListener(new InstallStatus(LocalizedStrings.StatusInstallingFiles, 1.0));

                // Note that we still may have processes that are terminating while we're trying this.
                // We use longer timeout for this case.

                string loadingLabel = LocalizedStrings.StatusWaitingForFileUnlock + "\n\n" +
                                      LocalizedStrings.PleaseBePatient;
                // The -1 ratio goes with the waiting label while the directory moves retry on
                // locked files.
                _statusListener(new InstallStatus(loadingLabel, -1));

                string oldAppDir = null;
                if (Directory.Exists(destDir))
                {
                    oldAppDir = FileTools.MakeSiblingPathWithSuffix(destDir, ".old" + _random.Next());
                    try
                    {
                        // Cancellation is rethrown so the outer catch removes the staging dir.
                        // Other failures fall back to reboot actions.
                        FileTools.MoveDirectoryWithRetryIfLocked(destDir, oldAppDir, _cancelToken);
                    }
                    catch (Exception e)
                    {
                        if (e is OperationCanceledException)
                        {
                            throw;
                        }

                        // The current dir could not be moved, so the whole swap is scheduled for
                        // reboot: current to old, staging to current, then deletion of the old
                        // contents as they are listed now. The return skips the final status call,
                        // since 100% was already sent after extraction.
                        if (Directory.Exists(destDir))
                        {
                            // we can try to setup a reboot move
                            rebootActions.ScheduleMove(destDir, oldAppDir);
                            rebootActions.ScheduleMove(stageDir, destDir);
                            ScheduleMovedDirForDeletionOnReboot(destDir, oldAppDir, rebootActions);
                            return;
                        }
                        else
                        {
                            // weird situation?
                            oldAppDir = null;
                        }
                    }
                }

                try
                {
                    FileTools.MoveDirectoryWithRetryIfLocked(stageDir, destDir, _cancelToken);
                }
                catch (Exception e)
                {
                    if (e is OperationCanceledException)
                    {
                        // On cancellation the old install is moved back with a token that cannot
                        // be cancelled, and then the outer catch removes the staging dir.
                        FileTools.MoveDirectoryWithRetryIfLocked(oldAppDir, destDir, CancellationToken.None);
                        throw;
                    }

                    // Any other failure first tries to move the old dir back into destDir right
                    // away. If that works, the old dir is also scheduled to move out again at
                    // reboot, ahead of the staging move.
                    bool movedOldDirToDest = false;
                    if (oldAppDir != null)
                    {
                        try
                        {
                            Directory.Move(oldAppDir, destDir);
                            rebootActions.ScheduleMove(destDir, oldAppDir);
                            movedOldDirToDest = true;
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }

                    rebootActions.ScheduleMove(stageDir, destDir);
                    if (oldAppDir != null)
                    {
                        // If the old dir is back in destDir, its deletion is mapped from there.
                        // Otherwise it is still at oldAppDir and is scheduled as it stands.
                        if (movedOldDirToDest)
                        {
                            ScheduleMovedDirForDeletionOnReboot(destDir, oldAppDir, rebootActions);
                        }
                        else
                        {
                            FileTools.ScheduleDeleteDirAndContentsOnReboot(rebootActions, oldAppDir);
                        }
                    }

                    return;
                }

                // Both moves succeeded, so the old dir is deleted now, and anything still locked
                // is scheduled for reboot.
                if (oldAppDir != null)
                {
                    CleanupDirectory(rebootActions, oldAppDir);
                }
            }
            catch (Exception)
            {
                // Any failure, cancellation included, removes the staging dir before rethrowing.
                // The return statements above leave the try normally and never reach this catch.
                CleanupDirectory(rebootActions, stageDir);
                throw;
            }

            _statusListener(new InstallStatus(LocalizedStrings.StatusInstallingFiles, 1));
        }

        private void CleanupDirectory(RebootActions rebootActions, string dir)
        {
            // Null or empty means there is nothing to clean, as for a missing old dir.
            if (String.IsNullOrEmpty(dir))
                return;
            if (Directory.Exists(dir))
            {
                FileTools.DeleteDirectoryWithContentsIgnoreErrors(dir);
                if (Directory.Exists(dir))
                {
                    FileTools.ScheduleDeleteDirAndContentsOnReboot(rebootActions, dir);
                }
            }
        }

        public bool NeedReboot()
        {
            return _needReboot;
        }
    }
}
