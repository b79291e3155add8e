/*
 * Starts the installer by loading the embedded product info, building InstallerMain from it and
 * parsing the arguments. InstallerMain then decides whether a newly started process takes over. If
 * it does not, the app either opens the main window or runs the install synchronously as a
 * command-line tool. Each stage maps its failures to its own process exit code, and a fatal error
 * shows a message box unless the no-UI switch was passed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using RangerInstaller.Installer;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller;

public partial class App : Application
{
    /// <summary>
    /// Exit codes: 0 is success and 1 is any failure while loading app info, constructing
    /// InstallerMain or parsing. 2 is any later failure, including an error result from a
    /// command-line run, and 3 means another process took over.
    /// </summary>
    private static readonly int _exitCodeOk = 0;
    private static readonly int _exitCodeCommandLineError = 1;
    private static readonly int _exitCodeError = 2;
    private static readonly int _exitCodeNewProcessTakesOver = 3;

    private AppInfo _appInfo;
    private InstallerMain _installerMain; // may be null until InstallerMain is needed
    private bool _autoStartProcess;

    /// <summary>
    /// Checks the raw argument array rather than parsed settings, because the first-stage exception
    /// can come before or from parsing, when no parsed state exists.
    /// </summary>
    private static void ShowFatalErrorMessageBoxIfNotSilent(Exception ex,
        string[] commandLineArgs)
    {
        var reallyNoUi = commandLineArgs.Contains(InstallerMain.NoUiSwitch);
        if (!reallyNoUi)
        {
            Logger.Log($"Showing fatal error message box: {ex.Message}");
            MessageBox.Show(ex.Message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Logger.Log("--- RangerInstaller is starting ---");

        // Error during this stage are fatal.
        try
        {
            // AppInfo must be loaded first because InstallerMain is constructed from it.
            _appInfo = LoadAppInfo();
            Logger.Log($@"App: {_appInfo.ProductName}");
            _installerMain = new InstallerMain(_appInfo);
            _installerMain.ParseCommandLine(e.Args);
        }
        catch (Exception ex)
        {
            Logger.Log($@"Top level exception: {ex}");
            ShowFatalErrorMessageBoxIfNotSilent(ex, e.Args);
            Logger.Log($@"Exiting process with exit code {_exitCodeCommandLineError}");
            Shutdown(_exitCodeCommandLineError);
            return;
        }

        // Handle app dir, maybe start a new process which deinstalls or installs
        // Error during this stage are fatal.
        try
        {
            // Cached here so StartUi can read it after this stage.
            _autoStartProcess = _installerMain.AutoStartProcess;
            var shallContinueWithCurrentProcess = _installerMain.HandleIfWeAreInAppDir();
            // A false result means another process was started and continues the work, so this one
            // exits with code 3 without showing any UI.
            if (!shallContinueWithCurrentProcess)
            {
                Logger.Log("Ending initial process because a new one was started.");
                Shutdown(_exitCodeNewProcessTakesOver);
                return;
            }
        }
        catch (Exception ex)
        {
            Logger.Log($@"Top level exception: {ex}");
            ShowFatalErrorMessageBoxIfNotSilent(ex, e.Args);
            Logger.Log($@"Exiting process with exit code {_exitCodeError}");
            Shutdown(_exitCodeError);
            return;
        }

        // In the UI path OnStartup returns without calling Shutdown, so the process keeps running
        // with the window. The CLI path runs to completion here and shuts down with its result.
        if (_installerMain.UiEnabled)
        {
            Logger.Log("Starting UI");
            StartUi();
        }
        else
        {
            // Running without UI
            Logger.Log("Running as CLI tool");
            var exitCode = CommandLineMain();
            Logger.Log($@"Ending process with exit code {exitCode}");
            Shutdown(exitCode);
        }
    }

    private void StartUi()
    {
        var mainWindow = new MainWindow(_appInfo, _installerMain);
        mainWindow.Show();
        // BeginInvoke queues StartProcess on the dispatcher, so it runs after OnStartup returns
        // rather than inside this call.
        if (_autoStartProcess)
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(mainWindow.StartProcess));
    }

    private int CommandLineMain()
    {
        var result = _installerMain.Run(null);
        // Only a null LocalizedErrorMessage counts as success; any non-null message, even an empty
        // one, gives exit code 2.
        return result.LocalizedErrorMessage != null ? _exitCodeError : _exitCodeOk;
    }

    private AppInfo LoadAppInfo()
    {
        // The info is read from a manifest resource of this assembly by its fixed name. A missing
        // resource throws, which OnStartup turns into exit code 1, and the stream is disposed
        // after ReadFromStream has read it.
        var thisAssembly = typeof(LocalizedStrings).Assembly;
        var resourceName = "RangerInstaller.AppInfo.json";
        using var stream = thisAssembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            throw new Exception("AppInfo resource not found");
        return AppInfo.ReadFromStream(stream);
    }
}
