/*
 * Holds the fixed English text of the Settings page as compile-time constants, grouped by the
 * page's sections: general, logging, updates, logs and licence. Every member is a const, so the
 * one taken from the logging library must also be a constant there, and each use is copied into
 * the calling code when it is compiled.
 */
using WellaRio.Logging;

namespace WellaRio.UI.ViewModels;

/// <summary>The words of the Settings page.</summary>
public static class SettingsStrings
{
    public const string SettingsTitle = "Settings";
    public const string SettingsSectionGeneral = "General";
    public const string SettingsSectionLogging = "Logging";
    public const string SettingsSectionUpdates = "Updates";
    public const string SettingsSectionLogs = "Logs";
    public const string SettingsSectionAbout = "About";
    public const string SettingsSectionActivation = "Licence";
    public const string SettingsLanguageEnglish = "English";
    public const string SettingsResultBrowse = "Choose the output folder";
    public const string SettingsRecoveryBrowse = "Choose a working folder";
    /// <summary>
    /// Ends on an open parenthesis and a space, so the caller has to add the core count and the
    /// closing parenthesis itself.
    /// </summary>
    public const string SettingsProcessors = "(processor cores on this PC: ";

    public const string SettingsInvalid = "Not saved: correct the settings listed.";
    public const string SettingsSaved = "Settings saved.";
    public const string ErrSettingsSaveTitle = "Settings not saved";
    public const string ErrSettingsSaveSummary = "The settings file could not be written.";
    public const string ErrSettingsSaveAdvice = "Check that the program's data folder exists and can be written, then save again.";
    public const string SettingsResetTitle = "Reset settings";
    public const string SettingsResetConfirm = "Put every setting back to its default? Nothing is kept until you press Save.";
    public const string SettingsResetDone = "Defaults restored; press Save to keep them.";

    /// <summary>
    /// Takes the logging library's own name for the current log, so the label on the page matches
    /// the name the log manager uses for that file.
    /// </summary>
    public const string SettingsLogCurrent = FileLogManager.CurrentLog;
    public const string SettingsLogExport = "Export the logs";
    public const string SettingsLogExportDone = "Logs exported to ";
    public const string ErrLogExportTitle = "Logs not exported";
    public const string ErrLogExportSummary = "The log file could not be written.";
    public const string ErrLogExportAdvice = "Choose another folder and try again.";
    public const string SettingsLogClear = "Clear logs";
    public const string SettingsLogClearConfirm = "Delete the archived log files? The current log stays.";

    public const string SettingsUpdateChecking = "Checking for updates…";
    /// <summary>
    /// Like SettingsLogExportDone and SettingsUpdateAlready, this ends with a space so that a
    /// version or a path can follow it directly.
    /// </summary>
    public const string SettingsUpdateAvailablePrefix = "A newer version is available: ";
    public const string SettingsUpdateAlready = "You are already up to date: version ";
}
