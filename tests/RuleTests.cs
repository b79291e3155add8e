using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using RangerInstaller.Installer;
using RangerInstaller.Installer.Steps;
using RangerInstaller.Installer.Tools;
using Xunit;

namespace RangerInstaller.Tests
{
    public class RuleTests
    {
        [Fact]
        public void StatusProtocolCarriesStatusesAndResultsAndIgnoresOtherLines()
        {
            // Newlines, a tab, backslashes and a carriage return must survive the round trip, so
            // the format has to escape them to stay on one line.
            var status = (InstallStatus)InstallerStatusProtocol.TryParseLine(
                InstallerStatusProtocol.FormatStatus(new InstallStatus("Waiting\n\nplease\tbe \\patient\r", 0.125)));
            Assert.Equal("Waiting\n\nplease\tbe \\patient\r", status.LocalizedMessage);
            Assert.Equal(0.125, status.Progress);

            var result = (InstallResult)InstallerStatusProtocol.TryParseLine(
                InstallerStatusProtocol.FormatResult(new InstallResult("Failed:\nno space", true, @"C:\Apps\X", @"C:\Apps\X\x.exe")));
            Assert.Equal("Failed:\nno space", result.LocalizedErrorMessage);
            Assert.True(result.NeedReboot);
            Assert.Equal(@"C:\Apps\X", result.AppDir);
            Assert.Equal(@"C:\Apps\X\x.exe", result.MainExePath);

            // A null error and a null app folder must come back as null, and an empty main
            // executable path must come back empty, not null.
            var success = (InstallResult)InstallerStatusProtocol.TryParseLine(
                InstallerStatusProtocol.FormatResult(new InstallResult(null, false, null, "")));
            Assert.Null(success.LocalizedErrorMessage);
            Assert.Null(success.AppDir);
            Assert.Equal("", success.MainExePath);

            // Lines outside the protocol yield null, so other output can share the stream.
            Assert.Null(InstallerStatusProtocol.TryParseLine("Mono: some warning on standard output"));
        }

        [Fact]
        public void StringsLoadUnderALanguageWithoutRegion()
        {
            // A separate AppDomain keeps the culture and any resources loaded under it away from
            // other tests. "en" names a language with no region.
            var domain = AppDomain.CreateDomain("neutral-culture", null, AppDomain.CurrentDomain.SetupInformation);
            var previous = Thread.CurrentThread.CurrentUICulture;
            try
            {
                domain.DoCallBack(() =>
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                    Assert.NotEmpty(LocalizedStrings.ExitButtonLabel);
                });
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
                AppDomain.Unload(domain);
            }
        }

        private static byte[] MakeZip(string entryName, string content)
        {
            using var memory = new MemoryStream();
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            {
                writer.Write(content);
            }
            return memory.ToArray();
        }

        [Fact]
        public void ZipAppendedToAnotherFileExtractsAndEntriesLeavingTheTargetAreRefused()
        {
            using var packages = new TestPackages();
            var executableWithPackage = Path.Combine(packages.Root, "setup.exe");
            var zip = MakeZip("sub/file.txt", "content");
            // 1000 zero bytes go before the zip, so the archive starts at an offset, as it does
            // when appended to an executable.
            File.WriteAllBytes(executableWithPackage, new byte[1000]);
            using (var stream = new FileStream(executableWithPackage, FileMode.Append))
                stream.Write(zip, 0, zip.Length);
            var target = Path.Combine(packages.Root, "target");

            ZipTools.ExtractToDirectoryWithProgress(executableWithPackage, target, (done, total) => { });

            Assert.Equal("content", File.ReadAllText(Path.Combine(target, "sub", "file.txt")));

            var evilZip = Path.Combine(packages.Root, "evil.zip");
            // An entry that climbs out of the target must throw, and nothing may be written
            // outside the target.
            File.WriteAllBytes(evilZip, MakeZip("../evil.txt", "evil"));
            Assert.Throws<InvalidDataException>(() =>
                ZipTools.ExtractToDirectoryWithProgress(evilZip, target, (done, total) => { }));
            Assert.False(File.Exists(Path.Combine(packages.Root, "evil.txt")));
        }

        private class ReportingStep : IInstallStep
        {
            private readonly double _work;
            private readonly double[] _progresses;

            public ReportingStep(double work, params double[] progresses)
            {
                _work = work;
                _progresses = progresses;
            }

            public void Init() { }
            public double GetTotalAmountOfWork() => _work;
            public bool NeedReboot() => false;

            public void Install(Action<InstallStatus> statusCallback)
            {
                foreach (var progress in _progresses)
                    statusCallback(new InstallStatus("step", progress));
            }
        }

        private class TwoSteps : ContainerStep
        {
            /// <summary>
            /// The work adds up to 0.73 + 0.25 = 0.98. A progress of -1 stands for unknown.
            /// </summary>
            protected override List<IInstallStep> CreateSteps() => new List<IInstallStep>
            {
                new ReportingStep(0.73, 0, -1, 1),
                new ReportingStep(0.25, 0.5)
            };
        }

        [Fact]
        public void ContainerStepWeighsChildProgressByWorkAndPassesUnknownThrough()
        {
            var container = new TwoSteps();
            container.Init();
            var progresses = new List<double>();

            container.Install(status => progresses.Add(status.Progress));

            Assert.Equal(0.98, container.GetTotalAmountOfWork(), 10);
            Assert.Equal(4, progresses.Count);
            Assert.Equal(0, progresses[0], 10);
            // Unknown progress is passed on as -1 without scaling.
            Assert.Equal(-1, progresses[1]);
            // The first step finishes at 1 * 0.73 / 0.98, about 0.745.
            Assert.Equal(0.73 / 0.98, progresses[2], 10);
            // Half of the second step adds 0.5 * 0.25 / 0.98, for a total of about 0.872.
            Assert.Equal(0.73 / 0.98 + 0.5 * 0.25 / 0.98, progresses[3], 10);
        }

        [Fact]
        public void CloseAppStepClosesProcessesRunningFromTheAppDir()
        {
            using var packages = new TestPackages();
            var appDir = Path.Combine(packages.Root, "app");
            Directory.CreateDirectory(appDir);
            var program = Path.Combine(appDir, "running-app");
            // A copy of sleep placed inside the app folder gives a process whose executable lies
            // in that folder. This needs /bin/sleep, so it runs only where that exists.
            File.Copy("/bin/sleep", program);
            using var process = Process.Start(program, "60");
            try
            {
                new CloseAppStep(appDir, 1, CancellationToken.None).Install(status => { });

                Assert.True(process.HasExited);
            }
            finally
            {
                // This keeps a failed assertion from leaving sleep running for 60 seconds.
                if (!process.HasExited)
                    process.Kill();
            }
        }
    }
}
