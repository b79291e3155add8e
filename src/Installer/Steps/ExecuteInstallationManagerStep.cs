/*
 * Runs the installation manager executable as a hidden child process to install a package, and
 * turns its standard output into status updates and a final result. InstallerStatusProtocol parses
 * each output line. Status lines go straight to the callback, and result lines are kept in
 * _installResult. To cancel, the step writes to a temporary cancel file named on the child's
 * command line, then keeps waiting until the child exits.
 */
using System;
using System.Diagnostics;
using System.Threading;
using RangerInstaller.Installer.Tools;
using System.IO;

namespace RangerInstaller.Installer.Steps
{
    public class ExecuteInstallationManagerStep : IInstallStep, IInstallResultProvider
    {
        private string _installationManagerPath;

        private string _zipPath;
        private double _amountOfWork;
        private string _appDir;
        private CancellationToken _cancelToken;
        private InstallResult _installResult;
        /// <summary>
        /// Output is split on both characters, so "\r\n" endings also produce empty pieces, which
        /// go through the same parse.
        /// </summary>
        private char[] _lineEndChars = new char[] {'\r', '\n'};

        public ExecuteInstallationManagerStep(string installationManagerPath, string zipPath, double amountOfWork,
            string appDir, CancellationToken cancelToken)
        {
            _installationManagerPath = installationManagerPath;
            _zipPath = zipPath;
            _amountOfWork = amountOfWork;
            _appDir = appDir;
            _cancelToken = cancelToken;
        }

        public void Init()
        {
        }

        public double GetTotalAmountOfWork()
        {
            return _amountOfWork;
        }

        /// <summary>
        /// Each piece is parsed on its own and its exceptions are dropped, so one unreadable line
        /// does not stop the lines after it. A later result line replaces an earlier one.
        /// </summary>
        void HandleStatusData(string oneOrMoreLines, Action<InstallStatus> statusCallback)
        {
            var lines = oneOrMoreLines.Split(_lineEndChars);
            foreach (var line in lines)
            {
                try
                {
                    var result = InstallerStatusProtocol.TryParseLine(line);
                    var newStatusMaybe = result as InstallStatus;
                    if (newStatusMaybe != null)
                    {
                        statusCallback(newStatusMaybe);
                    }
                    else
                    {
                        if (result is InstallResult resultMaybe)
                        {
                            _installResult = resultMaybe;
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        public InstallResult GetSuccessInstallResult()
        {
            return _installResult;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Executing sub-installer");
            // The cancel file is created before the child starts and is deleted in finally,
            // whether the child succeeded, failed or was cancelled.
            var cancelFilePath = FileTools.MakeTempFile(".tmp");
            try
            {
                // Paths are wrapped in double quotes so that paths with spaces stay single
                // arguments. The app dir argument is added only when one was given.
                string arguments = InstallerMain.NoUiSwitch + " " + InstallerMain.UsageTermsAcceptedSwitch + " " +
                                   InstallerMain.PackageArg + " " + '\"' + _zipPath + '\"' + " " +
                                   InstallerMain.CancelFileArg + " " + '\"' + cancelFilePath + '\"';
                if (_appDir != null)
                {
                    arguments = arguments + " " + InstallerMain.AppDirArg + " " + '\"' + _appDir + '\"';
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = _installationManagerPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError =
                        false, // We have a potential deadlock if we redirect both stdout and stderr. In that case we need to read both asynchronously.
                    CreateNoWindow = true
                };

                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            HandleStatusData(e.Data, statusCallback);
                        }
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    bool requestedCancel = false;
                    // Polls every 500 ms. The cancel file is written once, at the first poll that
                    // sees cancellation, and the loop still waits for the child to exit on its
                    // own.
                    while (!process.WaitForExit(500))
                    {
                        if (requestedCancel)
                            continue;
                        if (_cancelToken.IsCancellationRequested)
                        {
                            File.WriteAllText(cancelFilePath, "1");
                            requestedCancel = true;
                        }
                    }
                    // Only the overload without timeout waits until the asynchronous output
                    // handlers have seen all of standard output.
                    process.WaitForExit();

                    // A missing result is replaced by a failure result naming the exit code, and
                    // so is a non-zero exit whose result has no error message. For example, exit
                    // code 5 gives the localized text with {ErrorCode} replaced by 5.
                    if (_installResult == null || ((process.ExitCode != 0) && (_installResult.LocalizedErrorMessage == null)))
                    {
                        _installResult = new InstallResult(
                            LocalizedStrings.ProcessFailedWithErrorCode.Replace("{ErrorCode}",
                                process.ExitCode.ToString()), false, _appDir, null);
                    }
                }
            }
            finally
            {
                File.Delete(cancelFilePath);
            }
        }

        public bool NeedReboot()
        {
            // If there is no result yet, no reboot is reported.
            return _installResult?.NeedReboot ?? false;
        }
    }
}
