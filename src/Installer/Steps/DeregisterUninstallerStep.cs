/*
 * Step that removes the application's uninstall registration from the current user's registry
 * hive. It builds the key paths with the same RegisterUninstallerStep helpers used to write the
 * registration, so it deletes that same key.
 */
using System;
using Microsoft.Win32;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class DeregisterUninstallerStep : IInstallStep
    {
        private PackageInfo _packageInfo;

        public DeregisterUninstallerStep(PackageInfo packageInfo)
        {
            _packageInfo = packageInfo;
        }

        public void Init() {}

        public double GetTotalAmountOfWork()
        {
            return 1;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Deregistering Uninstaller");

            string statusMsg = LocalizedStrings.StatusDeregisteringApp;
            statusCallback(new InstallStatus(statusMsg, 0));

            string appUninstallKeyPath = RegisterUninstallerStep.GetAppUninstallKeyPath(_packageInfo);
            // If the app's key is absent, nothing is touched, so a repeated uninstall still
            // succeeds.
            if (RegistryTools.KeyExists(Registry.CurrentUser, appUninstallKeyPath))
            {
                string baseUninstallKeyPath = RegisterUninstallerStep.GetBaseUninstallKeyPath();
                string appUninstallSubKeyName = RegisterUninstallerStep.GetAppUninstallSubKeyName(_packageInfo);
                // CreateSubKey opens the parent uninstall key with write access, which
                // DeleteSubKeyTree needs. The key already exists here because the app key beneath
                // it was found.
                using (RegistryKey baseUninstallKey = Registry.CurrentUser.CreateSubKey(baseUninstallKeyPath))
                {
                    // Deletes the app's subkey together with all its values and child keys.
                    baseUninstallKey?.DeleteSubKeyTree(appUninstallSubKeyName);
                }
            }

            statusCallback(new InstallStatus(statusMsg, 1));
        }

        public bool NeedReboot()
        {
            return false;
        }
    }
}
