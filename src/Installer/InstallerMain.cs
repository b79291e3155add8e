/*
 * Parses the installer's command line into a command, switches and paths, then runs one install
 * step for that command and turns its outcome into an InstallResult. ParseCommandLine must run
 * first, since HandleIfWeAreInAppDir and Run both read the fields it sets. Run builds the step
 * through CreateStep, so the parsed command and paths decide which step runs and what it gets.
 * Cancel and a polled cancel file both trip one shared CancellationTokenSource, and every step
 * receives its token. Without UI, Run also writes each status and the final result to standard
 * output for a parent process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RangerInstaller.Installer.Steps;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// Reads the command line and runs the step for the requested command, with or without UI.
    /// </summary>
    public class InstallerMain
    {
        /// <summary>
        /// ParseCommandLine matches these exactly and case-sensitively; GeneralTools reuses
        /// CommandArg, DataFileArg and NoUiSwitch to build the arguments for an elevated run of
        /// this program.
        /// </summary>
        public static readonly string NoUiSwitch = "--no-ui";
        public static readonly string UsageTermsAcceptedSwitch = "--usage-terms-accepted";
        public static readonly string PackageArg = "--package";
        public static readonly string AppDirArg = "--app-dir";
        public static readonly string CancelFileArg = "--cancel-file";
        public static readonly string CommandArg = "--command";
        public static readonly string DataFileArg = "--data-file";

        /// <summary>
        /// Values accepted after --command; the dictionary below uses the default case-sensitive
        /// comparer, so "Install" is rejected as unknown.
        /// </summary>
        public static readonly string CommandValueInstall = "install";
        public static readonly string CommandValueUninstall = "uninstall";
        public static readonly string CommandValueUpdate = "update";
        public static readonly string CommandValueInstallSuccess = "install-success";
        public static readonly string CommandValueScheduleForReboot = "schedule-for-reboot";
        public static readonly string CommandValueReboot = "reboot";

        private static readonly Dictionary<string, InstallCommand> CommandValues = new Dictionary<string, InstallCommand>
        {
            { CommandValueInstall, InstallCommand.Install },
            { CommandValueUninstall, InstallCommand.Uninstall },
            { CommandValueUpdate, InstallCommand.Update },
            { CommandValueInstallSuccess, InstallCommand.InstallSuccess },
            { CommandValueScheduleForReboot, InstallCommand.ScheduleForReboot },
            { CommandValueReboot, InstallCommand.Reboot }
        };

        /// <summary>
        /// The cancel file is read once before the step starts and then every 500 ms by the timer
        /// in Run.
        /// </summary>
        private static readonly int CancelFilePollIntervalMillis = 500;

        private readonly AppInfo _appInfo;
        /// <summary>
        /// Shared by Cancel, the timer thread that polls the cancel file and every step built by
        /// CreateStep; once cancelled it stays cancelled for this instance.
        /// </summary>
        private readonly CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Kept so HandleIfWeAreInAppDir can pass the same arguments on to the copy; stays empty
        /// until ParseCommandLine runs.
        /// </summary>
        private string[] _args = new string[0];
        private bool _usageTermsAccepted;
        private string _packagePath;
        /// <summary>
        /// Null unless --app-dir was given; HandleIfWeAreInAppDir takes a set value to mean no
        /// handover is needed.
        /// </summary>
        private string _appDir;
        private string _cancelFilePath;
        private string _dataFilePath;

        public InstallerMain(AppInfo appInfo)
        {
            _appInfo = appInfo;
        }

        /// <summary>
        /// Install when no --command is given; when several are given, the last one wins.
        /// </summary>
        public InstallCommand Command { get; private set; } = InstallCommand.Install;

        public bool UiEnabled { get; private set; } = true;

        /// <summary>
        /// Install and uninstall wait for the user's start; the other commands have no start
        /// button and begin at once.
        /// </summary>
        public bool AutoStartProcess => Command != InstallCommand.Install && Command != InstallCommand.Uninstall;

        /// <summary>
        /// Throws with a message for an unknown switch, a switch without its value, an unknown
        /// command, and a silent install whose usage terms were not accepted.
        /// </summary>
        public void ParseCommandLine(string[] args)
        {
            _args = args;
            // A switch that takes a value moves i forward inside GetValue, so its value is not
            // read again as a switch: for --package a.zip --no-ui, GetValue moves i from 0 to 1
            // and the loop's i++ lands on 2.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == NoUiSwitch)
                    UiEnabled = false;
                else if (arg == UsageTermsAcceptedSwitch)
                    _usageTermsAccepted = true;
                else if (arg == CommandArg)
                {
                    string value = GetValue(args, ref i);
                    if (!CommandValues.TryGetValue(value, out var command))
                        throw new Exception($"Unknown command: {value}");
                    Command = command;
                }
                else if (arg == PackageArg)
                    _packagePath = GetValue(args, ref i);
                else if (arg == AppDirArg)
                    _appDir = GetValue(args, ref i);
                else if (arg == CancelFileArg)
                    _cancelFilePath = GetValue(args, ref i);
                else if (arg == DataFileArg)
                    _dataFilePath = GetValue(args, ref i);
                else
                    throw new Exception($"Unknown command line argument: {arg}");
            }

            // Checked after the loop so switches may come in any order; only Install is gated, so
            // a silent Update or Uninstall needs no terms switch.
            if (!UiEnabled && Command == InstallCommand.Install && !_usageTermsAccepted)
                throw new Exception($"A silent install needs the usage terms to be accepted with {UsageTermsAcceptedSwitch}.");
        }

        private static string GetValue(string[] args, ref int i)
        {
            // For args {"--package"}, i is 0 and 0 + 1 >= 1, so the switch has no value and
            // parsing stops with an error.
            if (i + 1 >= args.Length)
                throw new Exception($"Missing value for command line argument: {args[i]}");
            // The pre-increment leaves i on the value, so the caller's loop continues after it.
            return args[++i];
        }

        /// <summary>
        /// When started from an installed app dir without --app-dir, this program would lock the
        /// files it must replace or remove: it starts a copy of itself from a temp folder with the
        /// same arguments plus --app-dir and returns false. Else true.
        /// </summary>
        public bool HandleIfWeAreInAppDir()
        {
            // With an explicit app dir no copy is started, so the copy, which gets --app-dir,
            // never hands over a second time.
            if (_appDir != null)
                return true;
            string ownPath = ProcessTools.GetOwnExecutablePath();
            string ownDir = Path.GetDirectoryName(ownPath);
            // The package info file marks an installed app dir; without it the program is not
            // running from one and carries on in place.
            if (!File.Exists(Path.Combine(ownDir, PackageInfo.FileNameInAppDir)))
                return true;

            // The copy goes into a new random temp folder under the same file name, so File.Copy
            // never meets an existing file.
            string copyPath = Path.Combine(FileTools.MakeTempDirectory(), Path.GetFileName(ownPath));
            File.Copy(ownPath, copyPath);
            // Every argument is wrapped in double quotes so paths with spaces stay whole: args
            // {"--command","uninstall"} and dir C:\App give "--command" "uninstall" "--app-dir"
            // "C:\App".
            string arguments = string.Join(" ", _args.Concat(new[] { AppDirArg, ownDir }).Select(a => "\"" + a + "\""));
            Logger.Log($"Handing over to {copyPath} {arguments}");
            // The copy is not waited for; the false return tells the caller to stop this process's
            // work.
            Process.Start(new ProcessStartInfo(copyPath, arguments) { UseShellExecute = false });
            return false;
        }

        public void Cancel()
        {
            Logger.Log("Cancel requested");
            // May be called from the UI or from the cancel-file timer thread; steps notice it
            // through the token they got in CreateStep.
            _cancelTokenSource.Cancel();
        }

        private IInstallStep CreateStep()
        {
            // Every step gets the same token, so one Cancel reaches whichever step is running.
            var cancelToken = _cancelTokenSource.Token;
            switch (Command)
            {
                case InstallCommand.Install:
                case InstallCommand.Update:
                    // A local zip given with --package is installed directly; without one,
                    // DownloadPackageAndExecuteInstallerStep gets the app info and the command
                    // instead.
                    if (_packagePath != null)
                        return new InstallAppFromZipStep(_packagePath, cancelToken, _appDir);
                    return new DownloadPackageAndExecuteInstallerStep(_appInfo, _appDir, cancelToken, Command);
                case InstallCommand.Uninstall:
                    return new UninstallAppStep(cancelToken, _appDir);
                case InstallCommand.InstallSuccess:
                    return new ImmediateSuccessStep(_appDir);
                case InstallCommand.ScheduleForReboot:
                    return new ScheduleForRebootStep(_dataFilePath);
                // Reboot, the one value in CommandValues without a case of its own, ends up here.
                default:
                    return new RebootStep();
            }
        }

        /// <summary>
        /// Cancels once the cancel file holds "1", as a parent process writes it.
        /// </summary>
        private void CheckCancelFile()
        {
            try
            {
                // The flag check stops repeated Cancel calls and log lines; File.Exists(null) is
                // false, so Run's first call does nothing without a cancel file, and Trim accepts
                // a trailing line break.
                if (!_cancelTokenSource.IsCancellationRequested && File.Exists(_cancelFilePath) &&
                    File.ReadAllText(_cancelFilePath).Trim() == "1")
                    Cancel();
            }
            catch (Exception e)
            {
                // A read error is only logged; the next timer tick reads the file again.
                Logger.Log($"Could not read cancel file: {e.Message}");
            }
        }

        /// <summary>
        /// Runs the command. Without UI, each status and the result are also written to standard
        /// output through InstallerStatusProtocol. statusCallback may be null.
        /// </summary>
        public InstallResult Run(Action<InstallStatus> statusCallback)
        {
            // Sends every status both to the optional callback and, without UI, to standard output
            // in protocol form.
            Action<InstallStatus> reportStatus = status =>
            {
                statusCallback?.Invoke(status);
                if (!UiEnabled)
                    Console.WriteLine(InstallerStatusProtocol.FormatStatus(status));
            };

            InstallResult result;
            // Read once before the timer starts, so a file that already holds 1 is seen at once
            // instead of after the first 500 ms.
            CheckCancelFile();
            // A using on a null value disposes nothing, so no timer exists without --cancel-file;
            // disposing the timer after the step ends the polling.
            using (_cancelFilePath == null ? null : new Timer(_ => CheckCancelFile(), null, CancelFilePollIntervalMillis,
                       CancelFilePollIntervalMillis))
            {
                IInstallStep step = null;
                try
                {
                    // Reported before the step exists, with progress -1 for unknown, so the user
                    // sees something while CreateStep and Init run.
                    reportStatus(new InstallStatus(LocalizedStrings.StatusPreparingToInstall, -1));
                    step = CreateStep();
                    step.Init();
                    step.Install(reportStatus);
                    // The cast throws InvalidCastException for a step without
                    // IInstallResultProvider, and the general catch below turns that into an error
                    // result.
                    result = ((IInstallResultProvider)step).GetSuccessInstallResult();
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("Process was cancelled");
                    // Cancellation gives a localized message instead of the exception text and
                    // never asks for a reboot.
                    result = new InstallResult(LocalizedStrings.ProcessWasCancelled, false, _appDir, null);
                }
                catch (Exception e)
                {
                    Logger.Log($"Process failed: {e}");
                    // Any other failure shows the exception's own message as the error text; the
                    // full exception with its stack goes only to the log.
                    result = new InstallResult(e.Message, false, _appDir, null);
                }
                finally
                {
                    // Dispose errors are swallowed so they cannot replace the result already set
                    // by the try block or a catch.
                    try
                    {
                        (step as IDisposable)?.Dispose();
                    }
                    catch (Exception e)
                    {
                        // a step whose Init failed may not be able to dispose itself
                        Logger.Log($"Ignored exception while disposing step: {e}");
                    }
                }
            }

            // Written after the timer is disposed, as the last protocol line of the run.
            if (!UiEnabled)
                Console.WriteLine(InstallerStatusProtocol.FormatResult(result));
            return result;
        }
    }
}
