using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RangerInstaller.Installer;
using RangerInstaller.Installer.Steps;
using RangerInstaller.Installer.Tools;
using Xunit;

namespace RangerInstaller.Tests
{
    /// <summary>
    /// These tests install into a temp folder but write the start menu shortcut and the uninstall
    /// entry under the current user. Each product name is made unique so that runs do not collide.
    /// </summary>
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

            // A silent install needs both --no-ui and --usage-terms-accepted. Dropping the second
            // makes command line parsing throw, as the last test shows.
            var result = TestPackages.RunCommandLine("--no-ui", "--usage-terms-accepted", "--package", zip, "--app-dir", appDir);

            Assert.Null(result.LocalizedErrorMessage);
            var mainExePath = Path.Combine(appDir, packageInfo.MainExePath);
            Assert.Equal(mainExePath, result.MainExePath);
            Assert.Equal("app", File.ReadAllText(mainExePath));
            Assert.Equal("readme", File.ReadAllText(Path.Combine(appDir, "data", "readme.txt")));
            // The app folder holds more than the package files: the package info and the
            // installation manager are placed beside them.
            Assert.True(File.Exists(Path.Combine(appDir, "package-info.json")));
            Assert.True(File.Exists(Path.Combine(appDir, "InstallationManager.exe")));

            var shortcutPath = ShortcutTools.GetAppStartMenuShortcutPath(packageInfo.ProductName);
            // The shortcut is read as text lines, and one of them must point at the installed main
            // executable.
            Assert.Contains("TargetPath=" + mainExePath, File.ReadAllLines(shortcutPath));

            using var uninstallKey = Registry.CurrentUser.OpenSubKey(RegisterUninstallerStep.GetAppUninstallKeyPath(packageInfo));
            Assert.Equal(packageInfo.ProductName, uninstallKey.GetValue("DisplayName"));
            Assert.Equal("1.2.3", uninstallKey.GetValue("DisplayVersion"));
            // The uninstall entry must run the same uninstall command that the uninstall test
            // passes by hand.
            Assert.Contains("--command uninstall", (string)uninstallKey.GetValue("UninstallString"));
        }

        private static string Install(TestPackages packages, PackageInfo packageInfo, string appDir, params string[] files)
        {
            // Every file's content is the product version, so reading the main executable
            // afterwards shows which version is in place.
            var zip = packages.MakePackage(packageInfo, files.Append("bin/TestApp.exe").ToDictionary(f => f, f => packageInfo.ProductVersion));
            var result = TestPackages.RunCommandLine("--no-ui", "--usage-terms-accepted", "--package", zip, "--app-dir", appDir);
            Assert.Null(result.LocalizedErrorMessage);
            return zip;
        }

        [Fact]
        public void SilentUpdateReplacesTheInstalledVersionThroughStaging()
        {
            using var packages = new TestPackages();
            var packageInfo = TestPackages.MakePackageInfo("1.0");
            var appDir = Path.Combine(packages.Root, "app");
            Install(packages, packageInfo, appDir, "old.txt");
            // Only the version changes. The product id stays the same, so the second install
            // counts as an update of the same uninstall entry.
            packageInfo.ProductVersion = "2.0";

            Install(packages, packageInfo, appDir, "new.txt");

            Assert.Equal("2.0", File.ReadAllText(Path.Combine(appDir, packageInfo.MainExePath)));
            Assert.True(File.Exists(Path.Combine(appDir, "new.txt")));
            // A file from the old version must not survive, so the update replaces the folder
            // rather than merging into it.
            Assert.False(File.Exists(Path.Combine(appDir, "old.txt")));
            // Root still holds the package zips, but they are files. No folder other than the app
            // folder may remain, so any folder used along the way must be gone.
            Assert.Equal(new[] { appDir }, Directory.GetDirectories(packages.Root));
            using var uninstallKey = Registry.CurrentUser.OpenSubKey(RegisterUninstallerStep.GetAppUninstallKeyPath(packageInfo));
            Assert.Equal("2.0", uninstallKey.GetValue("DisplayVersion"));
        }

        [Fact]
        public void UninstallRemovesFolderShortcutAndUninstallEntry()
        {
            using var packages = new TestPackages();
            var packageInfo = TestPackages.MakePackageInfo("1.0");
            var appDir = Path.Combine(packages.Root, "app");
            Install(packages, packageInfo, appDir);

            var result = TestPackages.RunCommandLine("--command", "uninstall", "--app-dir", appDir, "--no-ui");

            Assert.Null(result.LocalizedErrorMessage);
            Assert.False(result.NeedReboot);
            Assert.False(Directory.Exists(appDir));
            // The uninstall must leave no folder behind, not even an empty one.
            Assert.Empty(Directory.GetDirectories(packages.Root));
            // The product's start menu folder must be removed along with the shortcut file inside
            // it.
            Assert.False(Directory.Exists(Path.GetDirectoryName(ShortcutTools.GetAppStartMenuShortcutPath(packageInfo.ProductName))));
            Assert.False(RegistryTools.KeyExists(Registry.CurrentUser, RegisterUninstallerStep.GetAppUninstallKeyPath(packageInfo)));
        }

        [Fact]
        public void CancelFileHoldingOneStopsTheInstall()
        {
            using var packages = new TestPackages();
            var zip = packages.MakePackage(TestPackages.MakePackageInfo("1.0"), new Dictionary<string, string> { { "bin/TestApp.exe", "app" } });
            var appDir = Path.Combine(packages.Root, "app");
            var cancelFile = Path.Combine(packages.Root, "cancel");
            // The cancel file already holds "1" before the run starts, so the install has to stop
            // before it creates the app folder.
            File.WriteAllText(cancelFile, "1");

            var result = TestPackages.RunCommandLine("--no-ui", "--usage-terms-accepted", "--package", zip, "--app-dir", appDir,
                "--cancel-file", cancelFile);

            Assert.Equal(LocalizedStrings.ProcessWasCancelled, result.LocalizedErrorMessage);
            Assert.False(Directory.Exists(appDir));
        }

        [Fact]
        public void SuccessScreenAfterRebootGivesTheInstalledMainExecutable()
        {
            using var packages = new TestPackages();
            var packageInfo = TestPackages.MakePackageInfo("1.0");
            var appDir = Path.Combine(packages.Root, "app");
            Install(packages, packageInfo, appDir);

            // Only the app folder is given here, yet the result must still name the installed main
            // executable.
            var result = TestPackages.RunCommandLine("--command", "install-success", "--app-dir", appDir, "--no-ui");

            Assert.Null(result.LocalizedErrorMessage);
            Assert.Equal(Path.Combine(appDir, packageInfo.MainExePath), result.MainExePath);
        }

        [Fact]
        public void ParseCommandLineRejectsWhatTheProgramCannotRun()
        {
            Assert.Throws<Exception>(() => TestPackages.RunCommandLine("--bogus"));
            // --package is given with no value after it.
            Assert.Throws<Exception>(() => TestPackages.RunCommandLine("--no-ui", "--usage-terms-accepted", "--package"));
            Assert.Throws<Exception>(() => TestPackages.RunCommandLine("--command", "explode"));
            // This is a working silent install except that --usage-terms-accepted is left out.
            Assert.Throws<Exception>(() => TestPackages.RunCommandLine("--no-ui", "--package", "package.zip"));
        }
    }
}
