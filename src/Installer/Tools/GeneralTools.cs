using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace RangerInstaller.Installer.Tools
{
    public static class GeneralTools
    {
        private static bool IsElevated()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Runs this program elevated with the given arguments and waits for it; true when it
        /// succeeded.
        /// </summary>
        private static bool RunOwnProgramElevated(string arguments)
        {
            Logger.Log($"Running elevated: {arguments}");
            var startInfo = new ProcessStartInfo(ProcessTools.GetOwnExecutablePath(), arguments)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// False when there is nothing to commit. Commits directly when elevated, else through an
        /// elevated run of this program with the actions in a data file. True once committed.
        /// </summary>
        public static bool CommitRebootActionsWithAutoElevation(RebootActions rebootActions)
        {
            if (rebootActions.IsEmpty)
                return false;
            if (IsElevated())
            {
                rebootActions.Commit();
                return true;
            }

            var dataFilePath = FileTools.MakeTempFile(".json");
            try
            {
                using (var stream = File.Create(dataFilePath))
                {
                    rebootActions.Save(stream);
                }
                return RunOwnProgramElevated(InstallerMain.CommandArg + " " + InstallerMain.CommandValueScheduleForReboot + " " +
                                             InstallerMain.DataFileArg + " \"" + dataFilePath + "\" " + InstallerMain.NoUiSwitch);
            }
            finally
            {
                FileTools.DeleteFileIfExistsAndIgnoreErrors(dataFilePath);
            }
        }

        public static bool InitiateSystemRebootWithAutoElevation()
        {
            if (IsElevated())
            {
                SystemTools.InitiateSystemReboot();
                return true;
            }
            return RunOwnProgramElevated(InstallerMain.CommandArg + " " + InstallerMain.CommandValueReboot + " " +
                                         InstallerMain.NoUiSwitch);
        }
    }
}
