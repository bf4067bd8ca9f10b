/*
 * Edits a private copy of the application settings for a settings page and applies it to the
 * shared services only when a save succeeds. The constructor clones the shared settings into _s,
 * and the settings-backed properties read and write that clone, so edits stay local until Save
 * validates, persists and re-clones them. Reset swaps in defaults and re-announces each bound
 * property. Log commands read, export and clear logs through the app's log service, and the update
 * check queries a service built from the edited update URL.
 */
using WellaRio.Configuration;
using WellaRio.Core;
using WellaRio.Core.Errors;
using WellaRio.Core.Logging;
using WellaRio.Updates;
using System.Collections.ObjectModel;

namespace WellaRio.UI.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppServices _app;
    /// <summary>
    /// Working copy behind the settings-backed properties; Reset replaces it, so it cannot be
    /// readonly.
    /// </summary>
    private AppSettings _s;
    private readonly LicenseViewModel _license;

    public SettingsViewModel(AppServices app)
    {
        _app = app;
        // Cloning keeps edits out of app.Settings until Save copies them back.
        _s = app.Settings.Clone();
        SaveCommand = new RelayCommand(() => Save());
        ResetCommand = new RelayCommand(Reset);
        // The browse commands pass the current value as the dialog's starting folder and a setter
        // lambda that goes through the property, so bindings get a change notification.
        BrowseOutput = new RelayCommand(() => BrowseFolder(SettingsStrings.SettingsResultBrowse, p => OutputDirectory = p, OutputDirectory));
        BrowseWorkspace = new RelayCommand(() => BrowseFolder(SettingsStrings.SettingsRecoveryBrowse, p => WorkspaceDirectory = p, WorkspaceDirectory));
        BrowseTemp = new RelayCommand(() => BrowseFolder(SettingsStrings.SettingsRecoveryBrowse, p => TemporaryDirectory = p, TemporaryDirectory));
        OpenLogsFolder = new RelayCommand(() => app.Ui.OpenFolder(app.Log.Folder));
        ViewLog = new RelayCommand(LoadLog);
        ExportLogs = new RelayCommand(Export);
        ClearLogs = new RelayCommand(Clear);
        CheckUpdates = new AsyncRelayCommand(CheckAsync);
        _license = new LicenseViewModel(app);
        // Fills LogText for the initial SelectedLog value before the page is shown.
        LoadLog();
    }

    public string Title => SettingsStrings.SettingsTitle;
    public IReadOnlyList<string> Sections { get; } = new[] { SettingsStrings.SettingsSectionGeneral, SettingsStrings.SettingsSectionLogging, SettingsStrings.SettingsSectionUpdates, SettingsStrings.SettingsSectionLogs, SettingsStrings.SettingsSectionAbout, SettingsStrings.SettingsSectionActivation, "Diagnostics" };
    private string _section = SettingsStrings.SettingsSectionGeneral;
    public string SelectedSection { get => _section; set => Set(ref _section, value); }
    public ObservableCollection<string> ValidationErrors { get; } = new();
    private string _status = string.Empty;
    public string Status { get => _status; private set => Set(ref _status, value); }

    // General
    public IReadOnlyList<string> Languages { get; } = new[] { SettingsStrings.SettingsLanguageEnglish };
    public string Language { get => _s.General.Language; set { _s.General.Language = value; OnPropertyChanged(); } }
    public string OutputDirectory { get => _s.General.OutputDirectory; set { _s.General.OutputDirectory = value; OnPropertyChanged(); } }
    public string WorkspaceDirectory { get => _s.Recovery.WorkspaceDirectory; set { _s.Recovery.WorkspaceDirectory = value; OnPropertyChanged(); } }
    public string TemporaryDirectory { get => _s.Recovery.TemporaryDirectory; set { _s.Recovery.TemporaryDirectory = value; OnPropertyChanged(); } }
    public IReadOnlyList<OutputFormat> OutputFormats { get; } = Enum.GetValues<OutputFormat>();
    public OutputFormat DefaultFormat { get => _s.Recovery.DefaultFormat; set { _s.Recovery.DefaultFormat = value; OnPropertyChanged(); } }
    public int MaxWorkerThreads { get => _s.Performance.MaxWorkerThreads; set { _s.Performance.MaxWorkerThreads = value; OnPropertyChanged(); } }
    public int IoBufferKiB { get => _s.Performance.IoBufferKiB; set { _s.Performance.IoBufferKiB = value; OnPropertyChanged(); } }
    /// <summary>
    /// Appends the processor count and a closing parenthesis to the prefix; with 8 processors the
    /// result is the prefix followed by "8)".
    /// </summary>
    public string ProcessorInfo => SettingsStrings.SettingsProcessors + Environment.ProcessorCount + ")";

    // Logging
    public IReadOnlyList<LogLevel> LogLevels { get; } = Enum.GetValues<LogLevel>();
    public LogLevel LogLevel { get => _s.Logging.Level; set { _s.Logging.Level = value; OnPropertyChanged(); } }
    public string LogFolder => _app.Log.Folder;
    public IReadOnlyList<string> LogFiles => Logging.FileLogManager.LogFiles;
    private string _selectedLog = SettingsStrings.SettingsLogCurrent;
    /// <summary>
    /// Set reports whether the value changed, so the log is reloaded only when a different log is
    /// picked.
    /// </summary>
    public string SelectedLog { get => _selectedLog; set { if (Set(ref _selectedLog, value)) LoadLog(); } }
    private string _logText = string.Empty;
    public string LogText { get => _logText; private set => Set(ref _logText, value); }

    // Updates
    public bool AutomaticallyCheck { get => _s.Updates.AutomaticallyCheck; set { _s.Updates.AutomaticallyCheck = value; OnPropertyChanged(); } }
    public string UpdateUrl { get => _s.Updates.UpdateUrl; set { _s.Updates.UpdateUrl = value; OnPropertyChanged(); } }
    public string InstalledVersion => Branding.Version;
    private string _updateStatus = string.Empty;
    public string UpdateStatus { get => _updateStatus; private set => Set(ref _updateStatus, value); }

    public LicenseViewModel License => _license;

    private int _selectedTab;
    public int SelectedTab { get => _selectedTab; set => Set(ref _selectedTab, value); }

    public string ActivationUrl { get => _s.License.ActivationUrl; set { _s.License.ActivationUrl = value; OnPropertyChanged(); } }

    // Commands
    public RelayCommand SaveCommand { get; }
    public RelayCommand ResetCommand { get; }
    public RelayCommand BrowseOutput { get; }
    public RelayCommand BrowseWorkspace { get; }
    public RelayCommand BrowseTemp { get; }
    public RelayCommand OpenLogsFolder { get; }
    public RelayCommand ViewLog { get; }
    public RelayCommand ExportLogs { get; }
    public RelayCommand ClearLogs { get; }
    public AsyncRelayCommand CheckUpdates { get; }

    /// <summary>
    /// Returns false when validation finds errors or persisting fails; in both cases the shared
    /// settings are left unchanged. Errors from the previous attempt are cleared first so only
    /// current problems are shown.
    /// </summary>
    public bool Save()
    {
        ValidationErrors.Clear();
        foreach (var error in SettingsValidator.Validate(_s))
        {
            ValidationErrors.Add(error);
        }

        if (ValidationErrors.Count > 0)
        {
            Status = SettingsStrings.SettingsInvalid;
            return false;
        }

        try
        {
            // The settings are written before their folders are created. Both calls sit inside the
            // same try, so an I/O or access failure in either is reported and stops the save.
            _app.Store.Save(_s);
            SettingsStore.EnsureFolders(_s);
        }
        catch (IOException error)
        {
            _app.Report(new UserFacingError(SettingsStrings.ErrSettingsSaveTitle, SettingsStrings.ErrSettingsSaveSummary, SettingsStrings.ErrSettingsSaveAdvice, error.ToString()));
            return false;
        }
        catch (UnauthorizedAccessException error)
        {
            _app.Report(new UserFacingError(SettingsStrings.ErrSettingsSaveTitle, SettingsStrings.ErrSettingsSaveSummary, SettingsStrings.ErrSettingsSaveAdvice, error.ToString()));
            return false;
        }

        // A fresh clone is stored so further edits on this page do not leak into the shared
        // settings. The new log level takes effect at once instead of waiting for a restart.
        _app.Settings = _s.Clone();
        _app.Log.MinimumLevel = _s.Logging.Level;
        _app.Log.Info(LogChannel.Application, SettingsStrings.SettingsSaved);
        Status = SettingsStrings.SettingsSaved;
        return true;
    }

    private void Reset()
    {
        if (!_app.Ui.Confirm(SettingsStrings.SettingsResetTitle, SettingsStrings.SettingsResetConfirm))
        {
            return;
        }

        // The defaults are not persisted here; they replace only the working copy until Save is
        // run.
        _s = AppSettings.CreateDefault(_app.Paths);
        // Because _s was replaced, each property that reads through it must raise a notification.
        // A settings-backed property left out of this list would keep showing its old value after
        // a reset.
        foreach (var property in new[] { nameof(Language), nameof(OutputDirectory), nameof(WorkspaceDirectory), nameof(TemporaryDirectory), nameof(DefaultFormat), nameof(MaxWorkerThreads), nameof(IoBufferKiB), nameof(LogLevel), nameof(AutomaticallyCheck), nameof(UpdateUrl), nameof(ActivationUrl) })
        {
            OnPropertyChanged(property);
        }

        Status = SettingsStrings.SettingsResetDone;
    }

    private void BrowseFolder(string title, Action<string> assign, string current)
    {
        // A null or empty result means the dialog was cancelled, and the current value is kept.
        var path = _app.Ui.PickFolder(title, current);
        if (!string.IsNullOrEmpty(path))
        {
            assign(path);
        }
    }

    /// <summary>
    /// Reads the log named by SelectedLog, passing 2000000 as the size limit to ReadLog.
    /// </summary>
    private void LoadLog() => LogText = _app.Log.ReadLog(SelectedLog, 2000000);

    private void Export()
    {
        // The suggested file name embeds the local date, for example
        // ASORACONVERTER_LOGS_20240115.log. A null result means the user cancelled.
        var destination = _app.Ui.PickSaveFile(SettingsStrings.SettingsLogExport, $"ASORACONVERTER_LOGS_{DateTime.Now:yyyyMMdd}.log", "Log|*.log");
        if (destination is null)
        {
            return;
        }

        try
        {
            _app.Log.Export(destination);
            Status = SettingsStrings.SettingsLogExportDone + destination;
        }
        catch (IOException error)
        {
            _app.Report(new UserFacingError(SettingsStrings.ErrLogExportTitle, SettingsStrings.ErrLogExportSummary, SettingsStrings.ErrLogExportAdvice, error.ToString()));
        }
        catch (UnauthorizedAccessException error)
        {
            _app.Report(new UserFacingError(SettingsStrings.ErrLogExportTitle, SettingsStrings.ErrLogExportSummary, SettingsStrings.ErrLogExportAdvice, error.ToString()));
        }
    }

    private void Clear()
    {
        if (!_app.Ui.Confirm(SettingsStrings.SettingsLogClear, SettingsStrings.SettingsLogClearConfirm))
        {
            return;
        }

        // Clear returns the number of files removed. That count is logged and shown, and LogText
        // is reloaded so the view matches what remains.
        var removed = _app.Log.Clear();
        _app.Log.Info(LogChannel.Application, $"Cleared {removed} historical log files from the Settings page.");
        LoadLog();
        Status = $"{removed} log files cleared.";
    }

    private async Task CheckAsync()
    {
        UpdateStatus = SettingsStrings.SettingsUpdateChecking;
        // The check is cancelled after 20 seconds, and the source is disposed when the method
        // ends.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var result = await _app.UpdateServiceFactory(_s.Updates.UpdateUrl).CheckAsync(cts.Token);
        // A non-null Problem takes priority. Otherwise, if an update exists, the text is the
        // prefix, the version and ". ", followed by a new line and the release notes when they are
        // not blank; for version 2.1 with notes "Fixes" this gives the prefix, then "2.1. ", then
        // a line break and "Fixes". If no update exists, the installed version is shown.
        UpdateStatus = result.Problem ?? (result.UpdateAvailable
            ? SettingsStrings.SettingsUpdateAvailablePrefix + result.Latest!.LatestVersion + ". " + (string.IsNullOrWhiteSpace(result.Latest.ReleaseNotes) ? string.Empty : "\r\n" + result.Latest.ReleaseNotes)
            : SettingsStrings.SettingsUpdateAlready + result.InstalledVersion + ".");
    }
}

/// <summary>
/// Navigation entry whose CreatePage factory builds the page object on demand rather than holding
/// one instance.
/// </summary>
public sealed record NavItem(string Title, string Glyph, Func<object> CreatePage);
