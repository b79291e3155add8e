using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RangerInstaller.Installer;
using Xunit;

namespace RangerInstaller.Tests
{
    public class RebootTests
    {
        private const string SessionManagerKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string PendingOperationsValueName = "PendingFileRenameOperations";

        private static string[] ReadPendingOperations()
        {
            // The result is null when the key or the value does not exist; the caller treats that
            // as an empty list.
            using var key = Registry.LocalMachine.OpenSubKey(SessionManagerKeyPath);
            // Mono's registry gives back the empty strings of a multi-string value as null.
            return (key?.GetValue(PendingOperationsValueName) as string[])?.Select(s => s ?? "").ToArray();
        }

        [Fact]
        public void ScheduleForRebootRecordsTheSavedActionsInOrderForTheNextStart()
        {
            using var packages = new TestPackages();
            var actions = new RebootActions();
            actions.ScheduleMove(Path.Combine(packages.Root, "app.new"), Path.Combine(packages.Root, "app"));
            actions.ScheduleDeleteFileOrEmptyDir(Path.Combine(packages.Root, "app.old"));
            var dataFile = Path.Combine(packages.Root, "actions.json");
            using (var stream = File.Create(dataFile))
                actions.Save(stream);
            // Operations already pending on this machine must stay in front of the new ones and be
            // put back afterwards.
            var before = ReadPendingOperations() ?? new string[0];
            try
            {
                var result = TestPackages.RunCommandLine("--command", "schedule-for-reboot", "--data-file", dataFile, "--no-ui");

                Assert.Null(result.LocalizedErrorMessage);
                Assert.True(result.NeedReboot);
                var after = ReadPendingOperations();
                // The entries come in pairs of source and target, each with the \??\ prefix. A
                // delete is written as its path followed by an empty target.
                Assert.Equal(before.Concat(new[]
                {
                    @"\??\" + Path.Combine(packages.Root, "app.new"), @"\??\" + Path.Combine(packages.Root, "app"),
                    @"\??\" + Path.Combine(packages.Root, "app.old"), ""
                }), after);
            }
            finally
            {
                // This restores the value read before the run, so other pending operations on the
                // machine are neither lost nor extended.
                using var key = Registry.LocalMachine.CreateSubKey(SessionManagerKeyPath);
                key.SetValue(PendingOperationsValueName, before, RegistryValueKind.MultiString);
            }

            // A missing data file is reported in the result rather than thrown.
            var missing = TestPackages.RunCommandLine("--command", "schedule-for-reboot", "--data-file", dataFile + ".missing", "--no-ui");
            Assert.NotNull(missing.LocalizedErrorMessage);
        }

        [Fact]
        public void RebootCommandCallsShutdownToRestart()
        {
            using var packages = new TestPackages();
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until it reaches the folder that contains
            // "stubs".
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs);
            var shutdownLog = Path.Combine(packages.Root, "shutdown.log");
            var path = Environment.GetEnvironmentVariable("PATH");
            // Putting the stubs folder first on PATH makes the shutdown found there win over the
            // system one. Its arguments are expected in the file named by RANGER_SHUTDOWN_LOG.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("RANGER_SHUTDOWN_LOG", shutdownLog);
            try
            {
                var result = TestPackages.RunCommandLine("--command", "reboot", "--no-ui");

                Assert.Null(result.LocalizedErrorMessage);
                Assert.True(result.NeedReboot);
                // "/r" asks shutdown to restart.
                Assert.StartsWith("/r", File.ReadAllText(shutdownLog));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("RANGER_SHUTDOWN_LOG", null);
            }
        }
    }
}
