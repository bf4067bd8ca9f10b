/*
 * Presents a summary of the workspace's current database session, a list of environment checks and
 * the latest jobs for a dashboard view. The summary properties are computed from the session each
 * time they are read, so RunChecks raises change notifications for them by name instead of storing
 * values. RunChecks also rebuilds the status list and then calls RefreshJobs. The constructor runs
 * the checks once, and runs them again through _app.Dispatch whenever the workspace changes. A job
 * change refreshes only the job section.
 */
using System.Collections.ObjectModel;
using WellaRio.Core.Jobs;
using WellaRio.Services;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Placeholder that the summary properties return when there is no session or no value to show.
    /// </summary>
    public const string NotAvailable = "—";

    private readonly AppServices _app;

    private readonly RelayCommand _refresh, _open;

    public DashboardViewModel(AppServices app)
    {
        _app = app;
        _refresh = new RelayCommand(RunChecks);
        // The command does nothing until some owner assigns Navigate.
        _open = new RelayCommand(() => Navigate?.Invoke(ViewNames.Database));

        _app.Workspace.Changed += () => _app.Dispatch(RunChecks);
        _app.JobChanged += _ => RefreshJobs();
        // Fills every section once, so the view has values before any event fires.
        RunChecks();
    }

    public string Title => DashboardExportStrings.Dashboard;
    public Action<string>? Navigate { get; set; }
    public RelayCommand RefreshCommand => _refresh;
    public RelayCommand OpenCommand => _open;

    public ObservableCollection<StatusCheck> SystemStatus { get; } = [];
    public ObservableCollection<JobRow> RecentJobs { get; } = [];

    // ----- Session summary -----

    private DatabaseSession? Session => _app.Workspace.Current;

    /// <summary>
    /// A session in the Closed state counts as absent for Tables, DictionaryState, DamagedBlocks
    /// and HasDamage. Database, Files, Size and Version still read it.
    /// </summary>
    private bool HasSession => Session is not null && Session.State != SessionState.Closed;

    public string Database => Session?.Name ?? DashboardExportStrings.NoDatabase;

    /// <summary>
    /// Has three cases. A non-dump session shows its file count, so three files give "3" followed
    /// by the DataFile text. A dump shows the dump text, and no session shows the placeholder.
    /// </summary>
    public string Files => Session is { IsDump: false }
        ? $"{Session.Db.Files.Count:N0}{DashboardExportStrings.DataFile}"
        : Session is null ? NotAvailable : DashboardExportStrings.DumpFiles;

    public string Size => Session is null ? NotAvailable : ByteSize.Format(Session.TotalBytes);

    /// <summary>
    /// A null session also takes the first branch, and the ?? then turns its null into the
    /// placeholder. Otherwise this shows the first non-null header version in file order. Dumps
    /// always show the fixed dump label.
    /// </summary>
    public string Version => Session is not { IsDump: true }
        ? Session?.Db.Files.Select(f => f.Header?.Version).FirstOrDefault(v => v is not null) ?? NotAvailable
        : DashboardExportStrings.OracleDump;

    /// <summary>
    /// A null charset name and an empty one both give the placeholder.
    /// </summary>
    public string Charset => Session?.CharsetName is { Length: > 0 } c ? c : NotAvailable;

    public string Tables => HasSession ? Session!.Tables.Count.ToString("N0") : NotAvailable;

    public string DictionaryState => HasSession
        ? (Session!.HasDictionary ? DashboardExportStrings.Present : DashboardExportStrings.Absent)
        : NotAvailable;

    public string DamagedBlocks
    {
        get
        {
            if (!HasSession)
                return NotAvailable;
            // FileConditions is read once, so both sums come from the same list. For example, 5
            // damaged out of 2000 blocks gives "5" and 0.25. Math.Max keeps a total of 0 from
            // dividing by zero.
            var conditions = Session!.FileConditions();
            var damaged = conditions.Sum(f => f.Damaged);
            var total = conditions.Sum(f => f.Blocks);
            return damaged == 0
                ? DashboardExportStrings.NoAnomaly
                : $"{damaged:N0}{DashboardExportStrings.OpenParen}{100.0 * damaged / Math.Max(1, total):0.##}{DashboardExportStrings.OfBlocks}";
        }
    }

    public bool HasDamage => HasSession && Session!.FileConditions().Any(f => f.Damaged > 0);

    /// <summary>
    /// No session gives NotConfigured, a closed session gives NotScanned, and an open one gives
    /// ReadyToExport.
    /// </summary>
    public string State => Session is null
        ? DashboardExportStrings.NotConfigured
        : (HasSession ? DashboardExportStrings.ReadyToExport : DashboardExportStrings.NotScanned);

    public string CurrentJob { get; private set; } = DashboardExportStrings.None;
    public double JobProgress { get; private set; }
    public bool HasJob { get; private set; }

    public void RunChecks()
    {
        // The names are raised even when nothing changed. A new computed summary property must be
        // added to this list, or the view will not update it.
        foreach (var name in new[]
        {
            nameof(HasSession), nameof(Database), nameof(Files), nameof(Size), nameof(Version), nameof(Charset),
            nameof(Tables), nameof(DictionaryState), nameof(DamagedBlocks), nameof(HasDamage), nameof(State)
        })
            OnPropertyChanged(name);

        // The list is rebuilt each time in a fixed order: output folder, workspace, license,
        // memory, private mode.
        SystemStatus.Clear();
        SystemStatus.Add(Check(DashboardExportStrings.OutputFolder, _app.Settings.General.OutputDirectory));
        SystemStatus.Add(Check(DashboardExportStrings.Workspace, _app.Settings.Recovery.WorkspaceDirectory));

        var license = _app.LicenseStatus;
        // A non-empty license message takes precedence over the state text.
        SystemStatus.Add(new StatusCheck(DashboardExportStrings.License,
            license.IsLicensed ? CheckState.Ok : CheckState.Info,
            license.Message.Length > 0 ? license.Message : license.StateText));

        SystemStatus.Add(new StatusCheck(DashboardExportStrings.Memory, CheckState.Info,
            $"{ByteSize.Format(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes)}{DashboardExportStrings.AvailableSlash}{Environment.ProcessorCount}{DashboardExportStrings.ProcessorCores}"));
        SystemStatus.Add(new StatusCheck(DashboardExportStrings.PrivateMode, CheckState.Ok,
            DashboardExportStrings.PrivateModeOn));

        RefreshJobs();
    }

    /// <summary>
    /// A blank path is a Problem. Otherwise the method creates the directory if missing and reads
    /// the free space of its drive root. Less than 1 GiB, including 0 when there is no root, gives
    /// a Warning. Only the four caught exception types become Problem rows; any other exception
    /// propagates to the caller.
    /// </summary>
    private static StatusCheck Check(string label, string? directory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directory))
                return new StatusCheck(label, CheckState.Problem, DashboardExportStrings.Unset);

            Directory.CreateDirectory(directory);
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            long free = root is null ? 0 : new DriveInfo(root).AvailableFreeSpace;
            return new StatusCheck(label, free < 1024L * 1024 * 1024 ? CheckState.Warning : CheckState.Ok,
                $"{directory}{DashboardExportStrings.FreeSpaceSeparator}{ByteSize.Format(free)}{DashboardExportStrings.Free}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new StatusCheck(label, CheckState.Problem, $"{directory} — {ex.Message}");
        }
    }

    private void RefreshJobs()
    {
        var all = _app.Jobs.Jobs;
        // The current job is the last unfinished entry in list order. Its progress is clamped at 0
        // and scaled to a percentage, so 0.42 becomes 42.
        var current = all.LastOrDefault(j => !j.Status.IsFinished());
        HasJob = current is not null;
        CurrentJob = current is null ? DashboardExportStrings.None : $"{current.Title}{DashboardExportStrings.Separator}{current.Message}";
        JobProgress = current is null ? 0 : Math.Max(0, current.Progress) * 100;
        OnPropertyChanged(nameof(HasJob));
        OnPropertyChanged(nameof(CurrentJob));
        OnPropertyChanged(nameof(JobProgress));

        RecentJobs.Clear();
        // Shows at most the last six entries, last first, as new JobRow objects on each refresh.
        foreach (var job in all.Reverse().Take(6))
            RecentJobs.Add(new JobRow(job));
    }
}
