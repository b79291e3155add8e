/*
 * Adds the app to the current user's list of installed programs by writing an entry under
 * HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall. The key is named
 * "<OrganizationId>.<ProductId>", and the static helpers build that path from a PackageInfo alone.
 * Both uninstall commands run InstallationManager.exe from the app dir with the uninstall command,
 * and the quiet one adds the no-UI switch.
 */
using System;
using RangerInstaller.Installer.Tools;
using Microsoft.Win32;
using System.IO;

namespace RangerInstaller.Installer.Steps
{
    public class RegisterUninstallerStep : IInstallStep
    {
        private PackageInfo _packageInfo;
        private string _appDir;

        public RegisterUninstallerStep(PackageInfo packageInfo, string appDir)
        {
            _packageInfo = packageInfo;
            _appDir = appDir;
        }

        public void Init()
        {
        }

        public double GetTotalAmountOfWork()
        {
            // A fixed weight of 102400 work units, no matter how much is written.
            return 1024 * 100;
        }

        public static string GetBaseUninstallKeyPath()
        {
            return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        }

        public static string GetAppUninstallSubKeyName(PackageInfo packageInfo)
        {
            return packageInfo.OrganizationId + @"." + packageInfo.ProductId;
        }

        public static string GetAppUninstallKeyPath(PackageInfo packageInfo)
        {
            return GetBaseUninstallKeyPath() + @"\" + GetAppUninstallSubKeyName(packageInfo);
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Registering uninstaller");

            string label = LocalizedStrings.StatusRegisteringApp;
            statusCallback(new InstallStatus(label, 0));

            string installationManagerPath = Path.Combine(_appDir, "InstallationManager.exe");
            // The exe path is quoted so that an app dir containing spaces still forms a single
            // argument.
            string uninstallString =
                "\"" + installationManagerPath + "\"" + " " + InstallerMain.CommandArg + " " + InstallerMain.CommandValueUninstall;
            string quietUninstallString = "\"" + installationManagerPath + "\"" + " " + InstallerMain.CommandArg + " " +
                                          InstallerMain.CommandValueUninstall + " " + InstallerMain.NoUiSwitch;

            var keyPath = GetAppUninstallKeyPath(_packageInfo);
            // CreateSubKey opens the key if it already exists, so a reinstall overwrites the same
            // values instead of adding a second entry.
            using (var uninstallKey = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                if (uninstallKey == null)
                {
                    throw new Exception("Unable to create uninstall key");
                }

                uninstallKey.SetValue("DisplayName", _packageInfo.ProductName);
                uninstallKey.SetValue("Publisher", _packageInfo.OrganizationName);
                uninstallKey.SetValue("DisplayVersion", _packageInfo.ProductVersion);
                uninstallKey.SetValue("DisplayIcon", installationManagerPath);
                uninstallKey.SetValue("InstallLocation", _appDir);
                uninstallKey.SetValue("UninstallString", uninstallString);
                uninstallKey.SetValue("QuietUninstallString", quietUninstallString);
                // Setting both DWORDs to 1 tells Windows to offer no modify or repair option for
                // this entry.
                uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            statusCallback(new InstallStatus(label, 1));
        }

        public bool NeedReboot()
        {
            return false;
        }
    }
}
