/*
 * Uninstalls the app by chaining five child steps: close the app, delete its files, delete links,
 * remove the uninstall entry, and a final delay. Init picks the app dir, either the override or
 * the folder of the running executable, and reads PackageInfo from it before base.Init runs.
 * CreateSteps then reads both.
 */
using System.Collections.Generic;
using System.IO;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class UninstallAppStep : ContainerStep, IInstallResultProvider
    {
        private PackageInfo _packageInfo;
        private string _overrideAppDir;
        private string _appDir;
        private System.Threading.CancellationToken _cancelToken;

        public UninstallAppStep(System.Threading.CancellationToken cancelToken, string overrideAppDir = null)
        {
            _overrideAppDir = overrideAppDir;
            _cancelToken = cancelToken;
        }

        public override void Init()
        {
            _appDir = _overrideAppDir ?? GetDefaultAppDir();
            _packageInfo = PackageInfo.ReadFromAppDir(_appDir);

            base.Init();
        }

        public static string GetDefaultAppDir()
        {
            // When the program runs as the InstallationManager.exe copied into the app dir, as the
            // uninstall entry launches it, this is the app dir itself.
            return Path.GetDirectoryName(ProcessTools.GetOwnExecutablePath());
        }

        public InstallResult GetSuccessInstallResult()
        {
            return new InstallResult(null, NeedReboot(), _appDir, null);
        }

        protected override List<IInstallStep> CreateSteps()
        {
            int hangingDelayMillis = 500 * 3;
            // A delay of 1500 ms gives a work weight of 1500 / 1000.0 * 100 * 2.5 = 375.
            double totalHangingDelay = hangingDelayMillis / 1000.0 * 100 * 2.5;

            return new List<IInstallStep>
            {
                new CloseAppStep(_appDir, 1, _cancelToken),
                new UninstallFilesStep(_appDir, _cancelToken),
                new DeleteLinksStep(_packageInfo),
                new DeregisterUninstallerStep(_packageInfo),
                new UninstallDelayStep(hangingDelayMillis, totalHangingDelay)
            };
        }
    }
}
