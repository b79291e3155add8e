/*
 * Builds package zips under a temporary folder unique to each instance, and runs the installer
 * through its command-line path. A test makes a PackageInfo, zips it with its files through
 * MakePackage, then passes the zip path to RunCommandLine. Dispose deletes the folder and
 * everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using RangerInstaller.Installer;

namespace RangerInstaller.Tests
{
    /// <summary>
    /// Package zips and folders made by the tests, in a temp folder removed on Dispose.
    /// </summary>
    public class TestPackages : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps separate test fixtures from sharing or deleting each
        /// other's files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ranger-tests-" + Guid.NewGuid().ToString("N"));

        public TestPackages()
        {
            Directory.CreateDirectory(Root);
        }

        public static AppInfo LoadAppInfo()
        {
            // Reads the AppInfo.json resource embedded in the assembly that holds
            // LocalizedStrings.
            using var stream = typeof(LocalizedStrings).Assembly.GetManifestResourceStream("RangerInstaller.AppInfo.json");
            return AppInfo.ReadFromStream(stream);
        }

        public static PackageInfo MakePackageInfo(string version)
        {
            // A fresh product id on each call keeps packages from different tests from clashing on
            // product identity.
            var id = Guid.NewGuid().ToString("N");
            return new PackageInfo
            {
                OrganizationId = "test-org",
                ProductId = id,
                ProductName = "Test Product " + id,
                OrganizationName = "Test Org",
                ProductVersion = version,
                MainExePath = "bin\\TestApp.exe".Replace('\\', Path.DirectorySeparatorChar)
            };
        }

        /// <summary>
        /// A package zip with the package info and the given files (relative path to content).
        /// </summary>
        public string MakePackage(PackageInfo packageInfo, Dictionary<string, string> files)
        {
            var zipPath = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // The package info is serialized as JSON into its own entry before any of the
                // caller's files.
                using (var stream = archive.CreateEntry(PackageInfo.FileNameInAppDir).Open())
                {
                    new DataContractJsonSerializer(typeof(PackageInfo)).WriteObject(stream, packageInfo);
                }
                foreach (var file in files)
                {
                    using var writer = new StreamWriter(archive.CreateEntry(file.Key).Open());
                    writer.Write(file.Value);
                }
            }
            return zipPath;
        }

        public static InstallResult RunCommandLine(params string[] args)
        {
            var installerMain = new InstallerMain(LoadAppInfo());
            installerMain.ParseCommandLine(args);
            return installerMain.Run(null);
        }

        public void Dispose()
        {
            try
            {
                // An IOException here is swallowed, so the folder may be left behind; other
                // exceptions still propagate.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
