/*
 * Installs a product from a package zip by chaining four child steps: close the running app,
 * extract the files, create links and register the uninstaller. Init reads the package's
 * PackageInfo JSON from inside the zip and picks the app dir. That is the override if one is
 * given, or else a folder under the user's program files named after the product.
 */
using System.Collections.Generic;
using System.IO;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    // Steps to extract files from a program zip into an app dir
    public class InstallAppFromZipStep : ContainerStep, IInstallResultProvider
    {
        private string _zipPath;
        private string _overrideAppDir;
        private PackageInfo _packageInfo;
        private string _appDir;
        private System.Threading.CancellationToken _cancelToken;

        public InstallAppFromZipStep(string zipPath, System.Threading.CancellationToken cancelToken,
            string overrideAppDir = null)
        {
            _overrideAppDir = overrideAppDir;
            _zipPath = zipPath;
            _cancelToken = cancelToken;
        }

        public override void Init()
        {
            _packageInfo = ZipTools.LoadJsonFileFromZip<PackageInfo>(_zipPath, PackageInfo.FileNameInAppDir);
            _appDir = _overrideAppDir ?? GetDefaultAppDir(_packageInfo.ProductName);

            // _packageInfo and _appDir are set before base.Init runs, and CreateSteps reads both.
            base.Init();
        }

        protected override List<IInstallStep> CreateSteps()
        {
            return new List<IInstallStep>
            {
                new CloseAppStep(_appDir, 1024 * 100, _cancelToken),
                new InstallFilesStep(_zipPath, _appDir, _cancelToken),
                new CreateLinksStep(_packageInfo, _appDir),
                new RegisterUninstallerStep(_packageInfo, _appDir)
            };
        }

        public InstallResult GetSuccessInstallResult()
        {
            // The main executable path joins the app dir with MainExePath from the package info.
            return new InstallResult(null, NeedReboot(), _appDir, Path.Combine(_appDir, _packageInfo.MainExePath));
        }

        public static string GetDefaultAppDir(string productName)
        {
            var appRootPath = FileTools.GetUserProgramFilesPath();
            // The product name is sanitized so it can serve as a folder name.
            var appDirName = FileTools.SanitizeFilename(productName);
            return Path.Combine(appRootPath, appDirName);
        }
    }
}
