/*
 * Loads the UI strings once, in the static constructor, from an embedded resource chosen by the
 * current UI culture, and exposes them as read-only fields. LoadStrings builds an ordered list of
 * culture names from most to least specific, ending with en-US. The first name whose resource
 * exists supplies the whole table, and strings are not merged across languages. A key missing from
 * that table throws in the static constructor, which leaves LocalizedStrings unusable for the rest
 * of the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace RangerInstaller;

public static class LocalizedStrings
{
    public static readonly string AcceptTermsCheckboxLabel;
    public static readonly string ArchitectureNotSupported;
    public static readonly string ExitButtonLabel;
    public static readonly string CancelButtonLabel;
    public static readonly string ProcessWasCancelled;
    public static readonly string RebootNowButtonLabel;
    public static readonly string StartAppButtonLabel;
    public static readonly string InstallButtonLabel;
    public static readonly string UninstallButtonLabel;
    public static readonly string MadeWithLoveBy;
    public static readonly string PleaseAcceptTerms;
    public static readonly string UninstallInfo;
    public static readonly string CreateDesktopShortcutCheckboxLabel;
    public static readonly string StatusDownloading;
    public static readonly string StatusInstallationFailed;
    public static readonly string StatusInstallationSuccessful;
    public static readonly string StatusInstallationSuccessfulNeedReboot;
    public static readonly string StatusUninstallationFailed;
    public static readonly string StatusUninstallationSuccessful;
    public static readonly string StatusUninstallationSuccessfulNeedReboot;
    public static readonly string StatusInstallingFiles;
    public static readonly string StatusUnexpectedError;
    public static readonly string StatusRegisteringApp;
    public static readonly string StatusDeregisteringApp;
    public static readonly string StatusWaitingForAppToClose;
    public static readonly string StatusWaitingForFileUnlock;
    public static readonly string StatusPreparingToInstall;
    public static readonly string StatusDeletingFiles;
    public static readonly string StatusUninstalling;
    public static readonly string StatusCleaningUp;
    public static readonly string ProcessFailedWithErrorCode;
    public static readonly string PleaseBePatient;
    public static readonly string ReallyCancel;

    /// <summary>
    /// Runs once, on first use of the class. Every field comes from the same dictionary, so all
    /// strings share one language file.
    /// </summary>
    static LocalizedStrings()
    {
        var strings = LoadStrings();
        AcceptTermsCheckboxLabel = strings["AcceptTermsCheckboxLabel"];
        ArchitectureNotSupported = strings["ArchitectureNotSupported"];
        ExitButtonLabel = strings["ExitButtonLabel"];
        CancelButtonLabel = strings["CancelButtonLabel"];
        ProcessWasCancelled = strings["ProcessWasCancelled"];
        RebootNowButtonLabel = strings["RebootNowButtonLabel"];
        StartAppButtonLabel = strings["StartAppButtonLabel"];
        InstallButtonLabel = strings["InstallButtonLabel"];
        UninstallButtonLabel = strings["UninstallButtonLabel"];
        MadeWithLoveBy = strings["MadeWithLoveBy"];
        PleaseAcceptTerms = strings["PleaseAcceptTerms"];
        CreateDesktopShortcutCheckboxLabel = strings["CreateDesktopShortcutCheckboxLabel"];
        UninstallInfo = strings["UninstallInfo"];
        StatusDownloading = strings["StatusDownloading"];
        StatusInstallationFailed = strings["StatusInstallationFailed"];
        StatusInstallationSuccessful = strings["StatusInstallationSuccessful"];
        StatusInstallationSuccessfulNeedReboot = strings["StatusInstallationSuccessfulNeedReboot"];
        StatusUninstallationFailed = strings["StatusUninstallationFailed"];
        StatusUninstallationSuccessful = strings["StatusUninstallationSuccessful"];
        StatusUninstallationSuccessfulNeedReboot = strings["StatusUninstallationSuccessfulNeedReboot"];
        StatusInstallingFiles = strings["StatusInstallingFiles"];
        StatusUnexpectedError = strings["StatusUnexpectedError"];
        StatusRegisteringApp = strings["StatusRegisteringApp"];
        StatusDeregisteringApp = strings["StatusDeregisteringApp"];
        StatusWaitingForAppToClose = strings["StatusWaitingForAppToClose"];
        StatusWaitingForFileUnlock = strings["StatusWaitingForFileUnlock"];
        StatusPreparingToInstall = strings["StatusPreparingToInstall"];
        StatusDeletingFiles = strings["StatusDeletingFiles"];
        StatusUninstalling = strings["StatusUninstalling"];
        StatusCleaningUp = strings["StatusCleaningUp"];
        ProcessFailedWithErrorCode = strings["ProcessFailedWithErrorCode"];
        PleaseBePatient = strings["PleaseBePatient"];
        ReallyCancel = strings["ReallyCancel"];
    }

    /// <summary>
    /// Returns null when no resource with that name is embedded, which lets LoadStrings move on to
    /// its next candidate. Every entry's key and value are cast to string, so a non-string value
    /// throws. A repeated key keeps the last value.
    /// </summary>
    private static Dictionary<string, string> TryLoadStringDict(string langCode)
    {
        var thisAssembly = typeof(LocalizedStrings).Assembly;
        var resourceName = $"RangerInstaller.Localization.strings-{langCode}.resx";
        using var stream = thisAssembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return null;
        using var resourceReader = new ResourceReader(stream);
        var dict = new Dictionary<string, string>();
        foreach (DictionaryEntry entry in resourceReader)
            dict[(string)entry.Key] = (string)entry.Value;
        return dict;
    }

    private static Dictionary<string, string> LoadStrings()
    {
        // CurrentUICulture, not CurrentCulture, chooses the language, so the choice follows the
        // display language rather than number and date formatting.
        var cultureInfo = CultureInfo.CurrentUICulture;
        var cultureName = cultureInfo.Name;

        // Try to get the strings matching the current culture:
        var tries = new List<string>();
        // The exact culture name is tried first. For sr-Latn-RS, the next step adds sr-RS,
        // dropping the script part. For de-AT it adds de-AT again, which only repeats a lookup.
        tries.Add(cultureName);
        // RegionInfo needs a specific culture; a neutral one such as "de" has no region to add.
        if (!String.IsNullOrEmpty(cultureName) && !cultureInfo.IsNeutralCulture)
        {
            var regionInfo = new RegionInfo(cultureName);
            var twoLetterCountryCode = regionInfo.TwoLetterISORegionName;
            var twoLetterCultureName = cultureInfo.TwoLetterISOLanguageName + "-" + twoLetterCountryCode;
            // Fully specified (ie "de-DE")
            tries.Add(twoLetterCultureName);
        }

        // Next comes the language alone, such as "de".
        tries.Add(cultureInfo.TwoLetterISOLanguageName);
        // A specified sibling - pick an arbitrary one (ie: if current culture was "en-GB" we'd pick "en-US")
        var specific = CultureInfo.CreateSpecificCulture(cultureInfo.TwoLetterISOLanguageName).Name;
        // For "de" this is usually de-DE, so an Austrian UI culture can still fall back to the
        // German-German file before English.
        tries.Add(specific);
        // Fallback
        tries.Add("en-US");

        // Only whether the resource exists decides; the first dictionary found is returned even if
        // it lacks keys that the static constructor needs.
        foreach (var langCode in tries)
        {
            var dict = TryLoadStringDict(langCode);
            if (dict != null)
                return dict;
        }

        // Reached only if even the en-US resource is missing. Because it is thrown during type
        // initialization, the first access to any LocalizedStrings field fails.
        throw new Exception("Error loading translations.");
    }
}
