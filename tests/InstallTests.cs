using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using RangerInstaller.Installer.Steps;
using RangerInstaller.Installer.Tools;
using Xunit;

namespace RangerInstaller.Tests
{
    public class InstallTests
    {
        [Fact]
        public void SilentInstallOfPackagePutsFilesShortcutAndUninstallEntryInPlace()
        {
            using var packages = new TestPackages();
            var packageInfo = TestPackages.MakePackageInfo("1.2.3");
            var zip = packages.MakePackage(packageInfo, new Dictionary<string, string>
            {
                { "bin/TestApp.exe", "app" },
                { "data/readme.txt", "readme" }
            });
            var appDir = Path.Combine(packages.Root, "app");

            var result = TestPackages.RunCommandLine("--no-ui", "--usage-terms-accepted", "--package", zip, "--app-dir", appDir);

            Assert.Null(result.LocalizedErrorMessage);
            var mainExePath = Path.Combine(appDir, packageInfo.MainExePath);
            Assert.Equal(mainExePath, result.MainExePath);
            Assert.Equal("app", File.ReadAllText(mainExePath));
            Assert.Equal("readme", File.ReadAllText(Path.Combine(appDir, "data", "readme.txt")));
            Assert.True(File.Exists(Path.Combine(appDir, "package-info.json")));
            Assert.True(File.Exists(Path.Combine(appDir, "InstallationManager.exe")));

            var shortcutPath = ShortcutTools.GetAppStartMenuShortcutPath(packageInfo.ProductName);
            Assert.Contains("TargetPath=" + mainExePath, File.ReadAllLines(shortcutPath));

            using var uninstallKey = Registry.CurrentUser.OpenSubKey(RegisterUninstallerStep.GetAppUninstallKeyPath(packageInfo));
            Assert.Equal(packageInfo.ProductName, uninstallKey.GetValue("DisplayName"));
            Assert.Equal("1.2.3", uninstallKey.GetValue("DisplayVersion"));
            Assert.Contains("--command uninstall", (string)uninstallKey.GetValue("UninstallString"));
        }
    }
}
