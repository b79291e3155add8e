/*
 * File-system helpers for the installer: temp files and folders, path building, a folder move that
 * retries while the folder is in use, and deletes that log errors instead of throwing. The
 * immediate delete and the reboot-time delete share one order, deepest entries first and the
 * folder itself last, so each folder is already empty when its turn comes. Their optional callback
 * is handed each entry after it is handled, whether or not that worked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace RangerInstaller.Installer.Tools
{
    public static class FileTools
    {
        /// <summary>
        /// How long a move keeps retrying while the folder is in use.
        /// </summary>
        private static readonly int MoveRetryTimeoutMillis = 30000;
        private static readonly int MoveRetryIntervalMillis = 500;

        public static string MakeTempDirectory()
        {
            // A fresh random name in the temp folder; CreateDirectory also succeeds if the folder
            // already exists.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Creates an empty file with a new name and the given extension in the temp folder.
        /// </summary>
        public static string MakeTempFile(string extension)
        {
            // The GUID in "N" form, 32 hex digits without hyphens, makes the name unique, and
            // writing zero bytes creates the file so the name is taken.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, new byte[0]);
            return path;
        }

        /// <summary>
        /// The per-user programs folder, %LOCALAPPDATA%\Programs.
        /// </summary>
        public static string GetUserProgramFilesPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        }

        public static string SanitizeFilename(string filename)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Each invalid character becomes '_' one for one, so the length stays the same: a:b
            // becomes a_b.
            return new string(filename.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        }

        public static long CountDirEntriesInDir(string dir)
        {
            // Counts files and folders at every depth but not dir itself; throws when dir does not
            // exist.
            return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).LongLength;
        }

        public static string MakeSiblingPathWithSuffix(string path, string suffix)
        {
            // Trailing separators are cut first so the suffix joins the last name: C:\App\ with
            // .old gives C:\App.old, a sibling, not C:\App\.old.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + suffix;
        }

        /// <summary>
        /// Retries while the folder is in use. Throws OperationCanceledException once the token is
        /// cancelled, and the last error once the retry time is up.
        /// </summary>
        public static void MoveDirectoryWithRetryIfLocked(string sourceDir, string destDir, CancellationToken cancelToken)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                cancelToken.ThrowIfCancellationRequested();
                try
                {
                    // Only IO and access errors within 30 seconds are retried;
                    // DirectoryNotFoundException, itself an IOException, fails at once, as does
                    // any error after the time is up.
                    Directory.Move(sourceDir, destDir);
                    return;
                }
                catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) &&
                                          !(e is DirectoryNotFoundException) &&
                                          stopwatch.ElapsedMilliseconds < MoveRetryTimeoutMillis)
                {
                    Logger.Log($"Moving {sourceDir} to {destDir} failed, retrying: {e.Message}");
                    // Waiting on the token's handle ends early on cancel, and the next pass then
                    // throws OperationCanceledException.
                    cancelToken.WaitHandle.WaitOne(MoveRetryIntervalMillis);
                }
            }
        }

        /// <summary>
        /// Entries of the folder, deepest first, then the folder itself.
        /// </summary>
        private static string[] GetEntriesDeepestFirstAndSelf(string dir)
        {
            // Longest paths first puts every child before its parent, because a child's path
            // extends its parent's; the folder itself is added last.
            return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories)
                .OrderByDescending(s => s.Length).Concat(new[] { dir }).ToArray();
        }

        private static FileSystemInfo GetInfo(string path)
        {
            // A path that no longer exists yields a FileInfo, so an entry already gone is handled
            // as a file.
            return Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        }

        public static void DeleteDirectoryWithContentsIgnoreErrors(string dir, Action<FileSystemInfo> entryCallback = null)
        {
            string[] entries;
            try
            {
                entries = GetEntriesDeepestFirstAndSelf(dir);
            }
            catch (Exception)
            {
                // A missing or unlistable folder means nothing is deleted and the callback is
                // never called.
                return;
            }

            foreach (var entry in entries)
            {
                var info = GetInfo(entry);
                try
                {
                    // Deletes are non-recursive: a folder whose child could not be removed fails
                    // too, its error is logged, and the loop goes on.
                    if (info is DirectoryInfo)
                        Directory.Delete(entry, false);
                    else
                        File.Delete(entry);
                }
                catch (Exception e)
                {
                    Logger.Log($"Ignored error deleting {entry}: {e.Message}");
                }
                entryCallback?.Invoke(info);
            }
        }

        public static void ScheduleDeleteDirAndContentsOnReboot(RebootActions rebootActions, string dir,
            Action<FileSystemInfo> entryCallback = null)
        {
            // Unlike the immediate delete, listing errors propagate here; each entry becomes one
            // delete action, children before their folders.
            foreach (var entry in GetEntriesDeepestFirstAndSelf(dir))
            {
                rebootActions.ScheduleDeleteFileOrEmptyDir(entry);
                entryCallback?.Invoke(GetInfo(entry));
            }
        }

        public static void DeleteFileIfExistsAndIgnoreErrors(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.Log($"Ignored error deleting {path}: {e.Message}");
            }
        }

        public static void DeleteEmptyDirectoryIfExistsAndIgnoreErrors(string dir)
        {
            try
            {
                // Only an empty folder is removed; a non-empty one throws, and that error is only
                // logged.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, false);
            }
            catch (Exception e)
            {
                Logger.Log($"Ignored error deleting {dir}: {e.Message}");
            }
        }
    }
}
