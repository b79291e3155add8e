using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RangerInstaller.Installer;
using RangerInstaller.Installer.Steps;
using RangerInstaller.Installer.Tools;
using RangerInstaller.Stubs;
using Xunit;

namespace RangerInstaller.Tests
{
    /// <summary>
    /// Install by download, against the release-server stand-in on a free loopback port.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        private readonly TestPackages _packages = new TestPackages();
        private readonly StringWriter _serverLog = new StringWriter();
        private readonly ReleaseServer _server;
        private readonly AppInfo _appInfo = TestPackages.LoadAppInfo();
        private readonly string _previousBaseUrl = Environment.GetEnvironmentVariable("RANGER_BASE_URL");

        public DownloadTests()
        {
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            _server = new ReleaseServer(Path.Combine(_packages.Root, "server"), port, _serverLog);
            Environment.SetEnvironmentVariable("RANGER_BASE_URL", $"http://127.0.0.1:{port}");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("RANGER_BASE_URL", _previousBaseUrl);
            _server.Dispose();
            _packages.Dispose();
        }

        private string PublishVersion(string arch, string version, int size)
        {
            var dir = Path.Combine(_packages.Root, "server", _appInfo.OrganizationId, _appInfo.ProductId, "windows", arch, version);
            Directory.CreateDirectory(dir);
            var random = new Random(size);
            var package = new byte[size];
            random.NextBytes(package);
            File.WriteAllBytes(Path.Combine(dir, "package.zip"), package);
            File.WriteAllBytes(Path.Combine(dir, "InstallationManager.exe"), package.Reverse().ToArray());
            return dir;
        }

        [Fact]
        public void DownloadFetchesBothFilesOfTheLatestVersionWithProgress()
        {
            PublishVersion(SystemTools.GetOsArch(), "1.9", 1000);
            var latest = PublishVersion(SystemTools.GetOsArch(), "1.10", 300000);
            var packagePath = Path.Combine(_packages.Root, "package.zip");
            var managerPath = Path.Combine(_packages.Root, "manager.exe");
            var step = new DownloadLatestProductVersionStep(_appInfo, packagePath, managerPath, 1, CancellationToken.None,
                InstallCommand.Update);
            var progresses = new List<double>();

            step.Install(status => progresses.Add(status.Progress));

            Assert.Equal("1.10", step.GetDownloadedAppVersion());
            Assert.Equal(File.ReadAllBytes(Path.Combine(latest, "package.zip")), File.ReadAllBytes(packagePath));
            Assert.Equal(File.ReadAllBytes(Path.Combine(latest, "InstallationManager.exe")), File.ReadAllBytes(managerPath));
            Assert.Equal(1, progresses.Last());
            Assert.Contains("?context=update", _serverLog.ToString());
        }

        [Fact]
        public void AnArchTheServerLacksIsReportedAsNotSupported()
        {
            PublishVersion("some-other-arch", "1.0", 10);
            var step = new DownloadLatestProductVersionStep(_appInfo, Path.Combine(_packages.Root, "p.zip"),
                Path.Combine(_packages.Root, "m.exe"), 1, CancellationToken.None, InstallCommand.Install);

            var e = Assert.Throws<Exception>(() => step.Install(status => { }));

            Assert.Equal(LocalizedStrings.ArchitectureNotSupported.Replace("{ARCH}", SystemTools.GetOsArch())
                .Replace("{PRODUCT_NAME}", _appInfo.ProductName), e.Message);
        }

        [Fact]
        public void CancelledDownloadReleasesTheFilesItWrote()
        {
            PublishVersion(SystemTools.GetOsArch(), "1.0", 1000);
            var packagePath = Path.Combine(_packages.Root, "p.zip");
            var managerPath = Path.Combine(_packages.Root, "m.exe");
            var step = new DownloadLatestProductVersionStep(_appInfo, packagePath, managerPath, 1,
                new CancellationToken(true), InstallCommand.Install);

            Assert.Throws<OperationCanceledException>(() => step.Install(status => { }));

            new FileStream(packagePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            new FileStream(managerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        private string WriteManagerScript(string script)
        {
            var path = Path.Combine(_packages.Root, "manager.sh");
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        [Fact]
        public void ExecutedManagerReportsStatusesAndResultThroughStandardOutput()
        {
            var lines = new[]
            {
                InstallerStatusProtocol.FormatStatus(new InstallStatus("Installing\nfiles", 0.5)),
                "not a protocol line",
                InstallerStatusProtocol.FormatResult(new InstallResult(null, true, "/apps/x", "/apps/x/x.exe"))
            };
            var manager = WriteManagerScript("printf '%s\\n' " + string.Join(" ", lines.Select(l => "'" + l + "'")));
            var step = new ExecuteInstallationManagerStep(manager, "package.zip", 1, "/apps/x", CancellationToken.None);
            var statuses = new List<InstallStatus>();

            step.Install(statuses.Add);

            Assert.Equal("Installing\nfiles", statuses.Single().LocalizedMessage);
            Assert.Equal(0.5, statuses.Single().Progress);
            var result = step.GetSuccessInstallResult();
            Assert.Null(result.LocalizedErrorMessage);
            Assert.True(step.NeedReboot());
            Assert.Equal("/apps/x/x.exe", result.MainExePath);
        }

        [Fact]
        public void ManagerFailingWithoutResultGivesItsExitCode()
        {
            var step = new ExecuteInstallationManagerStep(WriteManagerScript("exit 7"), "package.zip", 1, null, CancellationToken.None);

            step.Install(status => { });

            Assert.Equal(LocalizedStrings.ProcessFailedWithErrorCode.Replace("{ErrorCode}", "7"),
                step.GetSuccessInstallResult().LocalizedErrorMessage);
        }
    }
}
