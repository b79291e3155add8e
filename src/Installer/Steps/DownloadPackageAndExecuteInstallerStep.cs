/*
 * Composite step that downloads the latest product package into a new temp directory, along with a
 * copy of the running installer executable, and then runs that copy against the downloaded ZIP.
 * The temp directory is created in the constructor, not in Init, so Dispose should be called even
 * if Init never runs. Dispose first disposes the children, then deletes both files, then deletes
 * the directory if it is empty. The install result comes from the execute step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class DownloadPackageAndExecuteInstallerStep : ContainerStep, IInstallResultProvider, IDisposable
    {
        private AppInfo _appInfo;
        private readonly string _overrideAppDir;
        private string _zipTempPath;
        private string _installationManagerTempPath;
        private string _tempDir;
        private ExecuteInstallationManagerStep _executeInstallationManagerStep;
        private CancellationToken _cancelToken;
        private InstallCommand _contextCommand;

        public DownloadPackageAndExecuteInstallerStep(AppInfo appInfo, string overrideAppDir, CancellationToken cancelToken, InstallCommand contextCommand)
        {
            _appInfo = appInfo;
            _overrideAppDir = overrideAppDir;
            _tempDir = FileTools.MakeTempDirectory();
            _zipTempPath = Path.Combine(_tempDir, "package.zip");

            // The copy keeps the running executable's file name inside the temp directory.
            var installationManagerPath = ProcessTools.GetOwnExecutablePath();
            string installationManagerFilename = Path.GetFileName(installationManagerPath);
            _installationManagerTempPath = Path.Combine(_tempDir, installationManagerFilename);

            _cancelToken = cancelToken;
            _contextCommand = contextCommand;
        }

        protected override List<IInstallStep> CreateSteps()
        {
            // The weights 0.73 and 0.25 are relative. ContainerStep divides each by their sum,
            // 0.98, so the download covers about 74.5% of the bar and the execution about 25.5%.
            _executeInstallationManagerStep = new ExecuteInstallationManagerStep(_installationManagerTempPath, _zipTempPath, 0.25, _overrideAppDir, _cancelToken);
            return new List<IInstallStep>
            {
                new DownloadLatestProductVersionStep(_appInfo, _zipTempPath, _installationManagerTempPath, 0.73, _cancelToken, _contextCommand),
                _executeInstallationManagerStep
            };
        }

        public InstallResult GetSuccessInstallResult()
        {
            // Null until Init has created the execute step.
            return _executeInstallationManagerStep?.GetSuccessInstallResult();
        }

        /// <summary>
        /// Because the class lists IDisposable again, calls made through IDisposable reach this
        /// method, not the hidden base one.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            FileTools.DeleteFileIfExistsAndIgnoreErrors(_zipTempPath);
            FileTools.DeleteFileIfExistsAndIgnoreErrors(_installationManagerTempPath);
            FileTools.DeleteEmptyDirectoryIfExistsAndIgnoreErrors(_tempDir);
        }
    }
}
