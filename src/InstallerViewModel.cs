/*
 * Acts as the binding source for the installer window. It holds the run state (chosen command,
 * started, finished, succeeded, reboot needed, progress) and derives labels, texts and Visibility
 * values from it on every read. Each state setter raises PropertyChanged for itself and for the
 * derived properties that read that state, so the bindings refresh. The exit button style is
 * swapped directly in the main window's resources whenever the reboot or start-app button may
 * change. Localized labels containing markers are split into pieces, so the view can place a link
 * or the company name between them.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using RangerInstaller.Installer;

namespace RangerInstaller;

public class InstallerViewModel : INotifyPropertyChanged
{
    private static readonly string CompanyNamePlaceholder = "{CompanyName}";
    private static readonly string LinkBegin = "[l]";
    private static readonly string LinkEnd = "[/l]";

    private bool _usageTermsAccepted;
    private bool _processStarted;
    private bool _processFinished;
    /// <summary>
    /// Starts as true, so until a run reports failure, the success-dependent visibilities hinge
    /// only on the finish flag, the command and the reboot flag.
    /// </summary>
    private bool _processSuccessful = true;
    private bool _acceptTermsHighlighted;
    private bool _createDesktopShortcut;
    private string _statusText = "";
    private InstallCommand _command;
    /// <summary>
    /// A value of -1 marks unknown progress; see ProgressValue.
    /// </summary>
    private int _progressValue;
    private bool _needReboot;
    /// <summary>
    /// AppInfo must be set before any AppInfo-derived property is read, since those getters
    /// dereference this field.
    /// </summary>
    private AppInfo _appInfo;

    /// <summary>
    /// Setting AppInfo re-notifies every property computed from it, so the window refreshes URLs,
    /// names and labels in one go.
    /// </summary>
    public AppInfo AppInfo
    {
        get => _appInfo;
        set
        {
            _appInfo = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UsageTermsUrl));
            OnPropertyChanged(nameof(WebsiteUri));
            OnPropertyChanged(nameof(OrganizationName));
            OnPropertyChanged(nameof(ProductName));
            OnPropertyChanged(nameof(StartAppButtonLabel));
            OnPropertyChanged(nameof(MadeWithLoveVisibility));
        }
    }

    /// <summary>
    /// The terms and homepage URLs are looked up in RangerBase by organization id on every read.
    /// </summary>
    public string UsageTermsUrl => RangerBase.GetTermsUrl(_appInfo.OrganizationId);
    public string WebsiteUri => RangerBase.GetOrganizationHomepageUrl(_appInfo.OrganizationId);
    public string OrganizationName => _appInfo.OrganizationName;
    public string ProductName => _appInfo.ProductName;

    public string StatusText
    {
        get => _statusText;
        set
        {
            _statusText = value;
            OnPropertyChanged();
        }
    }

    public int ProgressValue
    {
        // A value of -1 is a sentinel: the getter reports 0 while ProgressIsUnknown becomes true.
        // For example, setting -1 gives ProgressValue 0 and ProgressIsUnknown true, while setting
        // 40 gives 40 and false.
        get => _progressValue != -1 ? _progressValue : 0;
        set
        {
            _progressValue = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ProgressIsUnknown));
        }
    }

    public bool ProgressIsUnknown => _progressValue == -1;

    public bool NeedReboot
    {
        get => _needReboot;
        set
        {
            _needReboot = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RebootNowButtonVisibility));
            OnPropertyChanged(nameof(StartAppButtonVisibility));
            // The exit button style depends on the reboot and start-app visibilities, so it is
            // recomputed whenever one of their inputs changes.
            UpdateExitButtonStyle();
        }
    }

    public bool UsageTermsAccepted
    {
        get => _usageTermsAccepted;
        set
        {
            _usageTermsAccepted = value;
            OnPropertyChanged();
            // Accepting clears the highlight that PreCheckStartProcess sets; unchecking leaves the
            // highlight as it is.
            if (_usageTermsAccepted)
                AcceptTermsHighlighted = false;
        }
    }

    public bool AcceptTermsHighlighted
    {
        get => _acceptTermsHighlighted;
        set
        {
            _acceptTermsHighlighted = value;
            OnPropertyChanged();
        }
    }

    public bool CreateDesktopShortcut
    {
        get => _createDesktopShortcut;
        set
        {
            _createDesktopShortcut = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The shortcut option appears only after a finished, successful Install run. An Uninstall run,
    /// a failed run or one still in progress keeps it collapsed.
    /// </summary>
    public Visibility CreateDesktopShortcutVisibility =>
        _processFinished && _processSuccessful && _command == InstallCommand.Install
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool ProcessStarted
    {
        get => _processStarted;
        set
        {
            _processStarted = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ProgressBarVisibility));
            OnPropertyChanged(nameof(PreinstallControlVisibility));
            OnPropertyChanged(nameof(UsageTermsVisibility));
            OnPropertyChanged(nameof(StatusTextVisibility));
            OnPropertyChanged(nameof(ExitButtonVisibility));
            OnPropertyChanged(nameof(CancelButtonVisibility));
            OnPropertyChanged(nameof(StartAppButtonVisibility));
            OnPropertyChanged(nameof(StartProcessButtonEnabled));
        }
    }

    public InstallCommand Command
    {
        get => _command;
        set
        {
            _command = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UsageTermsVisibility));
            OnPropertyChanged(nameof(InfoText));
            OnPropertyChanged(nameof(StartProcessButtonLabel));
            OnPropertyChanged(nameof(StartAppButtonVisibility));
            OnPropertyChanged(nameof(CreateDesktopShortcutVisibility));
            UpdateExitButtonStyle();
        }
    }

    public bool ProcessFinished
    {
        get => _processFinished;
        set
        {
            _processFinished = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ProgressBarVisibility));
            OnPropertyChanged(nameof(PreinstallControlVisibility));
            OnPropertyChanged(nameof(UsageTermsVisibility));
            OnPropertyChanged(nameof(StatusTextVisibility));
            OnPropertyChanged(nameof(ExitButtonVisibility));
            OnPropertyChanged(nameof(RebootNowButtonVisibility));
            OnPropertyChanged(nameof(StartAppButtonVisibility));
            OnPropertyChanged(nameof(CancelButtonVisibility));
            OnPropertyChanged(nameof(StatusTextAlignment));
            OnPropertyChanged(nameof(CreateDesktopShortcutVisibility));
            UpdateExitButtonStyle();
        }
    }

    public bool ProcessSuccessful
    {
        get => _processSuccessful;
        set
        {
            _processSuccessful = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StartAppButtonVisibility));
            OnPropertyChanged(nameof(CreateDesktopShortcutVisibility));
            UpdateExitButtonStyle();
        }
    }

    /// <summary>
    /// Uses the secondary style when a reboot or start-app button is visible, otherwise the plain
    /// one, and writes it under ExitButtonStyle in the main window's resources. With no current
    /// application or main window the call does nothing, so the style only changes on a later state
    /// change.
    /// </summary>
    private void UpdateExitButtonStyle()
    {
        var brightButton = RebootNowButtonVisibility == Visibility.Visible ||
                           StartAppButtonVisibility == Visibility.Visible;
        var key = brightButton ? "ModernSecondaryButtonStyle" : "ModernButtonStyle";
        var resources = Application.Current?.MainWindow?.Resources;
        if (resources != null)
            resources["ExitButtonStyle"] = (Style)resources[key];
    }

    public bool StartProcessButtonEnabled => !_processStarted;

    public string InfoText
    {
        get
        {
            // Commands other than Install and Uninstall, such as InstallSuccess or Update, give an
            // empty text; the same holds for StartProcessButtonLabel.
            return _command switch
            {
                InstallCommand.Install => LocalizedStrings.PleaseAcceptTerms,
                InstallCommand.Uninstall => LocalizedStrings.UninstallInfo,
                _ => ""
            };
        }
    }

    public string StartProcessButtonLabel
    {
        get
        {
            return _command switch
            {
                InstallCommand.Install => LocalizedStrings.InstallButtonLabel,
                InstallCommand.Uninstall => LocalizedStrings.UninstallButtonLabel,
                _ => ""
            };
        }
    }

    /// <summary>
    /// Splits MadeWithLoveBy around {CompanyName}, so "Made with love by {CompanyName}!" yields
    /// "Made with love by " and "!". Without the placeholder both parts are empty, so the prefix
    /// and suffix show nothing.
    /// </summary>
    private Tuple<string, string> SplitMadeWithLove()
    {
        var label = LocalizedStrings.MadeWithLoveBy;
        var begin = label.IndexOf(CompanyNamePlaceholder, StringComparison.Ordinal);
        if (begin == -1)
            return new Tuple<string, string>("", "");
        return new Tuple<string, string>(
            label.Substring(0, begin),
            label.Substring(begin + CompanyNamePlaceholder.Length));
    }

    /// <summary>
    /// Each read re-splits the label; the source strings are fixed once LocalizedStrings has
    /// loaded.
    /// </summary>
    public string MadeWithLovePrefix => SplitMadeWithLove().Item1;
    public string MadeWithLoveSuffix => SplitMadeWithLove().Item2;

    private Tuple<string, string, string> SplitAcceptTermsCheckboxLabel()
    {
        var label = LocalizedStrings.AcceptTermsCheckboxLabel;
        var begin = label.IndexOf(LinkBegin, StringComparison.Ordinal);
        var end = label.IndexOf(LinkEnd, StringComparison.Ordinal);
        if (begin == -1 || end == -1)
            return new Tuple<string, string, string>("", label, "");
        return new Tuple<string, string, string>(
            label.Substring(0, begin),
            label.Substring(begin + LinkBegin.Length, end - (begin + LinkBegin.Length)),
            label.Substring(end + LinkEnd.Length));
    }

    public string AcceptTermsCheckboxLabelPrefix => SplitAcceptTermsCheckboxLabel().Item1;
    public string AcceptTermsCheckboxLabelTerms => SplitAcceptTermsCheckboxLabel().Item2;
    public string AcceptTermsCheckboxLabelSuffix => SplitAcceptTermsCheckboxLabel().Item3;
    /// <summary>
    /// Replace leaves the label unchanged when it has no {ProductName} placeholder.
    /// </summary>
    public string StartAppButtonLabel => LocalizedStrings.StartAppButtonLabel.Replace("{ProductName}", _appInfo.ProductName);

    /// <summary>
    /// The pre-install controls show only before a run starts and are hidden both during and after
    /// it.
    /// </summary>
    public Visibility PreinstallControlVisibility =>
        _processStarted || _processFinished ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// MadeWithLoveVisibility is taken directly from the product info flag.
    /// </summary>
    public Visibility MadeWithLoveVisibility => _appInfo.ShowMadeWithLove ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The terms block is shown only for Install, and only before the run starts.
    /// </summary>
    public Visibility UsageTermsVisibility =>
        _command == InstallCommand.Install && !_processStarted && !_processFinished
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility CancelButtonVisibility => _processStarted && !_processFinished
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility ExitButtonVisibility => _processFinished ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The start-app button needs an install-type command (Install, InstallSuccess or Update) that
    /// finished successfully with no reboot pending. For example, a successful Update with
    /// NeedReboot true shows the reboot button instead.
    /// </summary>
    public Visibility StartAppButtonVisibility => (_command == InstallCommand.Install ||
                                                   _command == InstallCommand.InstallSuccess ||
                                                   _command == InstallCommand.Update) &&
                                                  _processFinished && !_needReboot && _processSuccessful
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility RebootNowButtonVisibility =>
        _processFinished && _needReboot ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StatusTextVisibility => _processStarted || _processFinished ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The status text is centered once the run has finished and left-aligned while it runs.
    /// </summary>
    public HorizontalAlignment StatusTextAlignment =>
        _processFinished ? HorizontalAlignment.Center : HorizontalAlignment.Left;

    public Visibility ProgressBarVisibility => _processStarted && !_processFinished
        ? Visibility.Visible
        : Visibility.Collapsed;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// With CallerMemberName, a setter calling this without arguments raises the event for its own
    /// property name.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Called before starting a run. For Install without accepted terms, it highlights the terms
    /// checkbox and returns false, so the run is not started. Every other command passes.
    /// </summary>
    public bool PreCheckStartProcess()
    {
        if (_command == InstallCommand.Install && !_usageTermsAccepted)
        {
            AcceptTermsHighlighted = true;
            return false;
        }

        return true;
    }
}
