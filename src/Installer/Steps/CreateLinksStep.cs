/*
 * Step that creates a Start Menu shortcut named after the product, pointing at the main executable
 * inside the application directory, and reports progress 0 before and 1 after.
 */
using System;
using System.IO;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class CreateLinksStep : IInstallStep
    {
        private PackageInfo _packageInfo;
        private string _appDir;

        public CreateLinksStep(PackageInfo packageInfo, string appDir)
        {
            _packageInfo = packageInfo;
            _appDir = appDir;
        }

        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            // Fixed weight of 102400; it only matters relative to the work of sibling steps in a
            // ContainerStep.
            return 100 * 1024;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Creating links");

            string statusMsg = LocalizedStrings.StatusRegisteringApp;
            statusCallback(new InstallStatus(statusMsg, 0));

            // MainExePath is relative to the application directory, so it is joined to _appDir to
            // form the shortcut target.
            string mainExeFullPath = Path.Combine(_appDir, _packageInfo.MainExePath);
            ShortcutTools.CreateShortcut(ShortcutTools.GetAppStartMenuShortcutPath(_packageInfo.ProductName), _packageInfo.ProductName, mainExeFullPath);

            statusCallback(new InstallStatus(statusMsg, 1));
        }

        public bool NeedReboot()
        {
            return false;
        }
    }
}
