/*
 * Holds the output options shared by exports and turns them into a queued export job. The initial
 * format follows the settings' default: Json and Parquet map to their entries, and anything else
 * maps to CSV. Host, Port, Service, User and Password write straight into one BridgeTarget, which
 * TestAsync probes. Start checks the request in a fixed order and refuses at the first failure. It
 * then copies that target into a new BridgeTarget for the request, so later edits in the view do
 * not reach a queued job.
 */
using WellaRio.Bridge;
using WellaRio.Configuration;
using WellaRio.Core.Safety;
using WellaRio.License;
using WellaRio.Oracle.Export;
using WellaRio.Services;

namespace WellaRio.UI.ViewModels;

/// <summary>One choosable output format. Also the row shown in the Formats list.</summary>
public sealed record FormatChoice(ExportFormat Format, string Title, string Description)
{
    /// <summary>
    /// Returns Title, so any control that displays the record as a string shows its title.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>
/// Shared output options for every export: format, destination folder, the direct-load target and a
/// connection probe. It builds <see cref="ExportRequest"/>s from what the view bound.
/// </summary>
public sealed class ExportOptionsViewModel : ObservableObject
{
    private readonly AppServices _app;

    private FormatChoice _format;
    private readonly IReadOnlyList<FormatChoice> _formats;
    private string _folder;

    /// <summary>
    /// The single connection object behind the Host, Port, Service, User and Password properties.
    /// It is edited in place, not replaced.
    /// </summary>
    private readonly BridgeTarget _target = new();
    private string _targetOwner = "";
    private string _status = "";

    private readonly AsyncRelayCommand _test;
    private readonly RelayCommand _browse;

    public ExportOptionsViewModel(AppServices app)
    {
        _app = app;
        _formats =
        [
            new(ExportFormat.Csv, DashboardExportStrings.CSV, DashboardExportStrings.CsvDescription),
            new(ExportFormat.Json, DashboardExportStrings.LinesNDJSON, DashboardExportStrings.JsonDescription),
            new(ExportFormat.Parquet, DashboardExportStrings.Parquet, DashboardExportStrings.AnalyticColumnStoreWithRichTypes),
            new(ExportFormat.DirectLoad, DashboardExportStrings.DirectLoad, DashboardExportStrings.DirectLoadDescription)
        ];
        // The index depends on the order of _formats above: 1 is Json, 2 is Parquet, and every
        // other setting falls back to 0, CSV.
        _format = _formats[app.Settings.Recovery.DefaultFormat switch
        {
            OutputFormat.Json => 1,
            OutputFormat.Parquet => 2,
            _ => 0
        }];
        _folder = app.Settings.General.OutputDirectory;

        _test = new AsyncRelayCommand(TestAsync);
        _browse = new RelayCommand(Browse);
    }

    // ----- Format -----

    public IReadOnlyList<FormatChoice> Formats => _formats;

    public FormatChoice Format
    {
        get => _format;
        set
        {
            // IsDirectLoad is derived from the format, so it is raised again whenever Set reports
            // a change.
            if (Set(ref _format, value))
                OnPropertyChanged(nameof(IsDirectLoad));
        }
    }

    public bool IsDirectLoad => _format.Format == ExportFormat.DirectLoad;

    // ----- Direct-load target connection -----

    public BridgeTarget Target => _target;

    public string Host
    {
        get => _target.Host;
        set
        {
            // A null from the view is stored as an empty string; the following setters do the
            // same.
            _target.Host = value ?? "";
            OnPropertyChanged();
        }
    }

    public string Port
    {
        get => _target.Port.ToString();
        set
        {
            // Text that does not parse stores port 0, and the getter then shows "0".
            _target.Port = int.TryParse(value, out var v) ? v : 0;
            OnPropertyChanged();
        }
    }

    public string Service
    {
        get => _target.Service;
        set
        {
            _target.Service = value ?? "";
            OnPropertyChanged();
        }
    }

    public string User
    {
        get => _target.User;
        set
        {
            _target.User = value ?? "";
            OnPropertyChanged();
        }
    }

    public string Password
    {
        get => _target.Password;
        set
        {
            _target.Password = value ?? "";
            OnPropertyChanged();
        }
    }

    public string ConnectionStatus
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public AsyncRelayCommand TestCommand => _test;

    private async Task TestAsync()
    {
        // A validation message is shown as the status and no connection is attempted.
        string? invalid = _target.Validate();
        if (invalid is not null)
        {
            ConnectionStatus = invalid;
            return;
        }
        ConnectionStatus = DashboardExportStrings.TestingConnection;
        try
        {
            // The probe runs on the thread pool, and its result string is appended to the
            // Connected text. Only the listed exception types become a Refused status; any other
            // exception escapes the command.
            string result = await Task.Run(_target.Test);
            ConnectionStatus = $"{DashboardExportStrings.Connected}{result}";
        }
        catch (Exception ex) when (ex is global::Oracle.ManagedDataAccess.Client.OracleException
                                      or InvalidOperationException or IOException or System.Net.Sockets.SocketException
                                      or TimeoutException)
        {
            ConnectionStatus = $"{DashboardExportStrings.Refused}{ex.Message.Trim()}";
        }
    }

    public string Folder
    {
        get => _folder;
        set => Set(ref _folder, value);
    }

    public string TargetOwner
    {
        get => _targetOwner;
        set => Set(ref _targetOwner, value);
    }

    public RelayCommand BrowseCommand => _browse;

    // ----- Build & enqueue -----

    /// <summary>Validates the options, builds the request and queues it. Returns the job, or null on a refusal.</summary>
    public Job? Start(DatabaseSession session, IReadOnlyList<ExportItem> items, string what)
    {
        // The checks run in order: empty selection, license feature and data size, output folder
        // against the session's source files, then the direct-load target. The first failure ends
        // the method with null.
        if (items.Count == 0)
        {
            _app.Ui.ShowInfo(DashboardExportStrings.NothingSelected, DashboardExportStrings.SelectAnItemFirst);
            return null;
        }
        if (!_app.Require(Feature.SaveRecoveredData) || !_app.RequireSize(session.TotalBytes))
            return null;

        string? unsafeFolder = PathSafety.ValidateOutputFolder(Folder, session.SourcePaths);
        if (unsafeFolder is not null)
        {
            _app.Ui.ShowInfo(DashboardExportStrings.OutputFolder, unsafeFolder);
            return null;
        }

        if (IsDirectLoad)
        {
            string? invalid = _target.Validate();
            if (invalid is not null)
            {
                _app.Ui.ShowInfo(DashboardExportStrings.DirectLoadTarget, invalid);
                return null;
            }
        }

        // This writes to the shared target even for file formats. A blank owner gives "", and any
        // other owner is trimmed and upper-cased.
        _target.Schema = string.IsNullOrWhiteSpace(TargetOwner) ? "" : TargetOwner.Trim().ToUpperInvariant();

        // Each export gets its own subfolder under Folder, named from the sanitized session name
        // and the local time in the configured format.
        string folder = Path.Combine(Folder,
            $"{PathSafety.SanitizeFileName(session.Name, DashboardExportStrings.DefaultFileName)}{DashboardExportStrings.ExportFolderInfix}{DateTime.Now.ToString(DashboardExportStrings.ExportTimestampFormat)}");

        // A blank owner becomes null here rather than "". The bridge copy sets CreateTables to
        // true and is omitted for file formats.
        var request = new ExportRequest
        {
            Session = session,
            Items = items,
            Format = Format.Format,
            Folder = folder,
            TargetOwner = string.IsNullOrWhiteSpace(TargetOwner) ? null : TargetOwner.Trim().ToUpperInvariant(),
            Case = _app.Workspace.Case,
            Bridge = IsDirectLoad
                ? new BridgeTarget
                {
                    Host = Target.Host,
                    Port = Target.Port,
                    Service = Target.Service,
                    User = Target.User,
                    Password = Target.Password,
                    Schema = Target.Schema,
                    CreateTables = true
                }
                : null
        };
        // The title combines what and the format title. The job body runs ExportService.Run with
        // the request captured above.
        return _app.Jobs.Enqueue($"{DashboardExportStrings.Export}{what}{DashboardExportStrings.OpenParen}{Format.Title}{DashboardExportStrings.CloseParen}",
            session.Name, ctx => ExportService.Run(request, ctx), folder);
    }

    private void Browse()
    {
        // A null result from the picker leaves Folder unchanged.
        string? selected = _app.Ui.PickFolder(DashboardExportStrings.ChooseOutputFolder, Folder);
        if (selected is not null)
            Folder = selected;
    }
}
