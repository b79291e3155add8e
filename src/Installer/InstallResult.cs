/*
 * Holds the outcome of one command run: an error text, or null on success, whether a reboot is
 * needed, and the app dir and main program path.
 */
namespace RangerInstaller.Installer
{
    /// <summary>
    /// Outcome of a command. A null LocalizedErrorMessage means success.
    /// </summary>
    public class InstallResult
    {
        public string LocalizedErrorMessage { get; }
        public bool NeedReboot { get; }
        public string AppDir { get; }
        public string MainExePath { get; }

        public InstallResult(string localizedErrorMessage, bool needReboot, string appDir, string mainExePath)
        {
            LocalizedErrorMessage = localizedErrorMessage;
            NeedReboot = needReboot;
            AppDir = appDir;
            MainExePath = mainExePath;
        }
    }
}
