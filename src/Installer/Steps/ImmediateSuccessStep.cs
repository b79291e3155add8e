/*
 * Step that does no installation work and only records a result pointing at an existing
 * application directory.
 */
using System;
using System.IO;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    /// <summary>
    /// Step that reports success immediately.
    /// </summary>
    public class ImmediateSuccessStep : IInstallStep, IInstallResultProvider
    {
        private string _appDir;
        private InstallResult _installResult;

        public ImmediateSuccessStep(string appDir)
        {
            _appDir = appDir;
        }

        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            // Zero work gives this step a progress factor of 0 in a ContainerStep.
            return 0;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Immediate success");

            string mainExeFullPath = null;
            if (_appDir != null)
            {
                // The main executable path is read from the package info stored in the app dir;
                // with no app dir, the result holds a null path.
                mainExeFullPath = Path.Combine(_appDir, PackageInfo.ReadFromAppDir(_appDir).MainExePath);
            }
            // The result stays null until Install runs, and no status callbacks are sent.
            _installResult = new InstallResult(null, false, _appDir, mainExeFullPath);
        }

        public bool NeedReboot()
        {
            return false;
        }

        public InstallResult GetSuccessInstallResult()
        {
            return _installResult;
        }
    }
}
