/*
 * Lists the tables of the workspace's current database session, filters them by owner, name text
 * and emptiness, keeps running totals of the checked rows, and starts previews and exports for
 * them. Reload rebuilds the cached table list, the owner list and the status from the session, and
 * it runs again on every workspace change. Refresh only re-filters that cache into the bound
 * Tables collection. Choosing a table or a row filter starts a background preview. The shared
 * opening token source cancels that preview when a newer preview or a reload begins. Both export
 * paths hand their work to other services and then call Navigate.
 */
using System.Collections.ObjectModel;
using WellaRio.Core.Safety;
using WellaRio.License;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;
using WellaRio.Services;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

public sealed class TablesViewModel : ObservableObject
{
    /// <summary>
    /// Row cap passed to every preview; for dumps the preview title states it.
    /// </summary>
    private const int PreviewRows = 200;

    private readonly AppServices app;

    /// <summary>
    /// Every table of the session, unfiltered. Tables shows only a filtered subset, and checked
    /// state lives on these rows, so it survives changes to the filters.
    /// </summary>
    private readonly List<TableRow> all = [];
    private DatabaseSession? session;
    private string owner = AllOwners;
    private string search = "";
    private Action<string>? navigate;
    private bool hideEmpty = true;
    private TableRow? selected;
    private TablePreview? preview;
    private RowsChoice rows;
    private string previewStatus = "";
    private string status = "";
    /// <summary>
    /// checkedCount and checkedBlocks are adjusted per row by OnCheckedChanged and recomputed by
    /// SetChecks and Reload.
    /// </summary>
    private int checkedCount;
    private long checkedBlocks;
    /// <summary>
    /// Token source of the preview in flight; a new preview or a reload cancels it.
    /// </summary>
    private CancellationTokenSource? opening;

    public const string AllOwners = "(all owners)";

    public ObservableCollection<string> Owners { get; } = [];
    public ObservableCollection<TableRow> Tables { get; } = [];
    /// <summary>
    /// The first choice (all rows) is the default, and it is the only choice kept for dump
    /// sessions.
    /// </summary>
    public IReadOnlyList<RowsChoice> RowChoices { get; } =
    [
        new(RowFilter.All, Strings.RowsAll),
        new(RowFilter.Live, Strings.RowsCurrent),
        new(RowFilter.Deleted, Strings.RowsDeleted),
    ];

    public TablesViewModel(AppServices app)
    {
        this.app = app;
        rows = RowChoices[0];
        Export = new ExportOptionsViewModel(app);
        // The predicates are only re-read when Refresh is called on a command, so
        // SelectionChanged, Reload and the Owner setter call it after the state they read changes.
        ExportCommand = new RelayCommand(ExportChecked, () => session is not null && checkedCount > 0);
        ExportDdlCommand = new RelayCommand(ExportDdl,
            () => session is { HasDictionary: true } && Owner != AllOwners);
        CheckAllCommand = new RelayCommand(() => SetChecks(true));
        CheckNoneCommand = new RelayCommand(() => SetChecks(false));

        // Reload is routed through the dispatcher so the UI-bound collections are rebuilt there,
        // whatever thread raises Changed.
        app.Workspace.Changed += () => app.Dispatch.Invoke(Reload);
        Reload();
    }

    public string Title => Strings.TablesTitle;

    public Action<string>? Navigate
    {
        get => navigate;
        set => navigate = value;
    }

    /// <summary>
    /// The returned task is discarded, so the caller does not wait for the LOB to open.
    /// </summary>
    public Action<int, int> OpenCell => (row, column) => OpenLobAsync(row, column);

    public async Task OpenLobAsync(int row, int column)
    {
        // The session is captured before any await so the result stays tied to the session that
        // produced it. Nothing happens unless the column belongs to the current preview and is a
        // LOB column.
        var currentSession = session;
        if (currentSession is null || Selected is null
            || Preview is not { } preview || !preview.IsLobColumn(column))
        {
            return;
        }

        var table = Selected.Table;
        var filter = Rows.Filter;

        PreviewStatus = Strings.LobOpening;
        string? problem = null;
        byte[]? content;
        try
        {
            content = await Task.Run(() =>
                currentSession.ReadLob(table, row, column, out problem, filter));
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A problem reported by ReadLob takes precedence; the row index is zero-based, so row 0 is
        // shown as row 1.
        PreviewStatus =
            problem ?? (content is null ? Strings.LobOpenFailedText : Strings.LobOpened(row + 1, preview.Columns[column]));

        if (content is null)
        {
            app.Ui.ShowInfo(Strings.LobOpenFailedTitle, problem ?? Strings.LobOpenFailedText);
        }
        else
        {
            var lob = await Task.Run(() => LobInspector.Inspect(content));
            // The file name joins table, column and one-based row, and the sanitizer falls back to
            // a fixed name when needed.
            var name = PathSafety.SanitizeFileName($"{table.Name}-{preview.Columns[column]}-{row + 1}", Strings.LobFileFallback);
            app.Ui.ShowLob(new LobViewerViewModel(app, currentSession.SourcePaths,
                $"{table.Owner} · {table.Name} · {Strings.LobRow} {row + 1} · {preview.Columns[column]}", name, lob));
        }
    }

    /// <summary>
    /// Dumps only support all rows, so the choice is disabled for them.
    /// </summary>
    public bool RowsChoiceEnabled => session is not { IsDump: true };

    public string PreviewTitle =>
        session is { IsDump: true }
            ? Strings.PreviewFirstRows(PreviewRows)
            : Strings.PreviewTitle;

    public ExportOptionsViewModel Export { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand ExportDdlCommand { get; }
    public RelayCommand CheckAllCommand { get; }
    public RelayCommand CheckNoneCommand { get; }

    public bool HasDatabase => session is not null;
    public bool NoDatabase => session is null;
    public string DatabaseName => session?.Name ?? "";

    public string Owner
    {
        get => owner;
        set
        {
            // Null becomes AllOwners. Work is only done when the value really changed, and the DDL
            // command is refreshed because it depends on the owner.
            if (Set(ref owner, value ?? AllOwners))
            {
                Refresh();
                ExportDdlCommand.Refresh();
            }
        }
    }

    public string Search
    {
        get => search;
        set { if (Set(ref search, value ?? "")) Refresh(); }
    }

    public bool HideEmpty
    {
        get => hideEmpty;
        set { if (Set(ref hideEmpty, value)) Refresh(); }
    }

    public RowsChoice Rows
    {
        get => rows;
        // Changing the filter reloads the preview for the same table.
        set { if (Set(ref rows, value)) _ = LoadPreviewAsync(); }
    }

    public TableRow? Selected
    {
        get => selected;
        set { if (Set(ref selected, value)) _ = LoadPreviewAsync(); }
    }

    public TablePreview? Preview
    {
        get => preview;
        private set => Set(ref preview, value);
    }

    public string PreviewStatus
    {
        get => previewStatus;
        private set => Set(ref previewStatus, value);
    }

    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    /// <summary>
    /// Example: 2 checked tables totalling 10 blocks with an 8192-byte block size give 81920 bytes
    /// to format.
    /// </summary>
    public string SelectionText =>
        checkedCount != 0
            ? $"{checkedCount} {Strings.SelectionObjects(checkedCount == 1)}"
            + $" · {ByteSize.Format(checkedBlocks * BlockSize)}{Strings.SelectionTail}"
            : Strings.SelectionEmpty;

    /// <summary>
    /// 8192 is used when there is no session.
    /// </summary>
    private int BlockSize => session?.BlockSize ?? 8192;

    public void Reload()
    {
        DatabaseSession? current = app.Workspace.Current;
        // A closed session is handled as no session at all.
        session = current is not null && current.State != SessionState.Closed ? current : null;
        // The field is reset directly rather than through the setter, which would start a preview,
        // and the change is announced by hand.
        if (session is { IsDump: true } && Rows != RowChoices[0])
        {
            rows = RowChoices[0];
            OnPropertyChanged(nameof(Rows));
        }

        OnPropertyChanged(nameof(RowsChoiceEnabled));
        OnPropertyChanged(nameof(PreviewTitle));
        all.Clear();
        checkedCount = 0;
        checkedBlocks = 0;

        Owners.Clear();
        Owners.Add(AllOwners);
        if (session is not null)
        {
            var blockSize = BlockSize;
            foreach (var table in session.Tables)
            {
                var stream = session.StreamOf(table);
                // Note precedence: no stream gives no note, then lost header, then partition, then
                // a part number above zero, otherwise plain.
                var note = stream is null ? null
                    : stream.HeaderLost ? Strings.TableNoteHeaderLost()
                    : stream.Partition is not null ? Strings.TableNotePartition()
                    : stream.Part > 0 ? Strings.TableNotePartOfTable()
                    : Strings.Plain;
                all.Add(new TableRow(
                    table, session.BlocksOf(table), blockSize,
                    OnCheckedChanged, note, stream?.PartLabel is { } label ? Strings.TableNotePartLabel(label) : null));
            }

            // System owners get key -1 and so sort after every other owner; the rest go by total
            // blocks, largest first. Example: APP 500, HR 20 and SYS 10000 give APP, HR, SYS.
            var byOwner = all.GroupBy(t => t.Owner)
                .OrderByDescending(g => IsSystemOwner(g.Key) ? -1 : g.Sum(t => t.Blocks))
                .Select(g => g.Key);
            foreach (var name in byOwner)
            {
                Owners.Add(name);
            }

            // Skip(1) passes over the AllOwners entry, so the default is the largest non-system
            // owner, or AllOwners if only system owners exist. The field is set directly because
            // Refresh runs further down.
            owner = Owners.Skip(1).FirstOrDefault(name => !IsSystemOwner(name)) ?? AllOwners;
        }
        else
        {
            owner = AllOwners;
        }

        OnPropertyChanged(nameof(Owner));
        ExportDdlCommand.Refresh();
        OnPropertyChanged(nameof(HasDatabase));
        OnPropertyChanged(nameof(NoDatabase));
        OnPropertyChanged(nameof(DatabaseName));

        // A preview still loading belongs to the old session.
        opening?.Cancel();
        // The old preview is dropped along with the old session.
        Preview = null;
        PreviewStatus = "";
        Refresh();

        // Owners.Count - 1 leaves out the AllOwners entry, and only the first session warning is
        // appended.
        Status = session is null
            ? Strings.ConnectFirst
            : !session.IsDump
                ? !session.HasDictionary
                    ? Strings.TablesFromDefinitions(all.Count)
                    : Strings.TablesFound(all.Count, Owners.Count - 1,
                        session.Warnings.Count > 0 ? " " + session.Warnings[0] : "")
                : Strings.TablesFoundInDump(all.Count, Owners.Count - 1,
                    session.Warnings.Count > 0 ? " " + session.Warnings[0] : "");
        SelectionChanged();
    }

    /// <summary>
    /// Matching is case-insensitive; any owner starting with APEX_ also counts as a system owner.
    /// </summary>
    public static bool IsSystemOwner(string owner)
        => SystemOwners.Contains(owner) || owner.StartsWith("APEX_", StringComparison.OrdinalIgnoreCase);

    private static readonly HashSet<string> SystemOwners = new(StringComparer.OrdinalIgnoreCase)
    {
        "ANONYMOUS", "APPQOSSYS", "AUDSYS", "AWR_STAGE",
        "CTXSYS", "DBSFWUSER", "DBSNMP", "DIP",
        "DVSYS", "EXFSYS", "EXTERNAL_DATA_SERVICES", "GGSYS", "GSMADMIN_INTERNAL",
        "GSMUSER", "LBACSYS",
        "MDDATA", "MDSYS", "OLAPSYS", "ORACLE_OCM",
        "ORDDATA", "ORDSYS", "OUTLN", "PERFSTAT",
        "RDSADMIN", "RMAN", "RMAN_BACKUP",
        "SYS", "SYSTEM", "SYSBACKUP", "SYSDG",
        "SYSKM", "SYSRAC", "SYSRMAN", "SYS$UMF",
        "TSMSYS", "WKSYS", "WKPROXY",
        "WMSYS", "XDB", "XS$NULL",
    };

    private void Refresh()
    {
        Tables.Clear();
        // Tables is rebuilt completely, sorted ordinally by owner and then by name.
        foreach (var row in all.Where(Keep).OrderBy(t => t.Owner, StringComparer.Ordinal)
                     .ThenBy(t => t.Name, StringComparer.Ordinal))
        {
            Tables.Add(row);
        }
    }

    /// <summary>
    /// An empty search matches every name; otherwise the search is a case-insensitive substring
    /// match. HideEmpty drops tables with zero blocks.
    /// </summary>
    private bool Keep(TableRow t) =>
        (Owner == AllOwners || t.Owner == Owner)
        && (!HideEmpty || t.Blocks > 0)
        && (search.Length == 0 || t.Name.Contains(search, StringComparison.OrdinalIgnoreCase));

    private void OnCheckedChanged(TableRow table)
    {
        // Adds or subtracts this row's count and blocks according to its new checked state.
        checkedCount += table.IsChecked ? 1 : -1;
        checkedBlocks += table.IsChecked ? table.Blocks : -table.Blocks;
        SelectionChanged();
    }

    private void SetChecks(bool isChecked)
    {
        // Only the visible rows change, and hidden rows keep their state, so the totals are
        // recounted over all rows instead of being adjusted.
        foreach (var table in Tables)
        {
            table.SetChecked(isChecked);
        }

        checkedCount = all.Count(t => t.IsChecked);
        checkedBlocks = all.Where(t => t.IsChecked).Sum(t => t.Blocks);
        SelectionChanged();
    }

    private void SelectionChanged()
    {
        OnPropertyChanged(nameof(SelectionText));
        ExportCommand.Refresh();
    }

    public async Task LoadPreviewAsync()
    {
        // The cancel comes before the checks, so clearing the selection also stops a running
        // preview.
        opening?.Cancel();

        var current = session;
        var table = Selected;
        if (current is null || table is null)
        {
            Preview = null;
            PreviewStatus = "";
            return;
        }

        // The local copy lets this call tell afterwards whether a newer preview or a reload has
        // replaced it.
        var cancellation = opening = new CancellationTokenSource();
        var filter = Rows.Filter;
        PreviewStatus = Strings.PreviewLoading;

        TablePreview? result;
        try
        {
            result = await Task.Run(
                () => current.Preview(table.Table, PreviewRows, filter, null, cancellation.Token),
                cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The preview may return normally after cancellation; a stale result is thrown away here
        // so it cannot overwrite a newer one.
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        Preview = result;
        // Precedence: the reported problem, then empty results (the live filter has its own
        // message), then complete versus truncated.
        PreviewStatus = result.Problem is not null ? result.Problem
            : result.Rows.Count == 0 ? filter == RowFilter.Live ? Strings.PreviewNoCurrent : Strings.PreviewNoRows
            : !result.Truncated ? Strings.PreviewLoadedAll(result.Rows.Count, table.Owner, table.Name)
            : Strings.PreviewLoaded(result.Rows.Count, table.Owner, table.Name);
    }

    private void ExportChecked()
    {
        var current = session;
        if (current is null)
        {
            return;
        }

        var filter = Rows.Filter;
        // The filter chooses the name suffix and label of each item; all rows get no suffix.
        var (suffix, label) = filter switch
        {
            RowFilter.Live => (Strings.CurrentSuffix, Strings.CurrentLabel),
            RowFilter.Deleted => (Strings.DeletedSuffix, Strings.DeletedLabel),
            _ => (null, Strings.Plain),
        };

        var items = all.Where(t => t.IsChecked)
            .Select(t => new ExportItem(t.Table, filter, null, suffix, label))
            .ToList();

        // The label is "one object" for exactly one item and a count otherwise. If Start returns
        // null, status and navigation are left unchanged.
        var job = Export.Start(current, items,
            items.Count != 1 ? $"{items.Count}{Strings.ObjectsCountSuffix}" : Strings.OneObject);
        if (job is not null)
        {
            Status = Strings.Scheduled(job.Id);
            Navigate?.Invoke(Strings.NavJobs);
        }
    }

    private void ExportDdl()
    {
        var current = session;
        if (current is not { HasDictionary: true } || Owner == AllOwners)
        {
            return;
        }

        // Feature and size checks come before anything is validated or queued.
        if (!app.Require(Feature.SaveRecoveredData) || !app.RequireSize(current.TotalBytes))
        {
            return;
        }

        // The output folder is checked against the session's source paths before the job is
        // queued.
        var problem = PathSafety.ValidateOutputFolder(Export.Folder, current.SourcePaths);
        if (problem is not null)
        {
            app.Ui.ShowInfo(Strings.ActionRefused, problem);
            return;
        }

        var sourceOwner = Owner;
        // A blank target owner becomes null; any other value is trimmed and upper-cased.
        var targetOwner = string.IsNullOrWhiteSpace(Export.TargetOwner)
            ? null : Export.TargetOwner.Trim().ToUpperInvariant();
        // The output name joins the sanitized database name and owner with a local-time timestamp.
        var targetPath = Path.Combine(Export.Folder,
            $"{PathSafety.SanitizeFileName(current.Name, Strings.Database)}-{PathSafety.SanitizeFileName(sourceOwner, Strings.Schema)}-{Strings.Structure}-{DateTime.Now:yyyyMMdd-HHmmss}");

        // Owner, target and path are captured beforehand, so later edits in the UI do not reach
        // the queued job.
        var job = app.Jobs.Enqueue(Strings.JobSchemaDdl + sourceOwner,
            current.Name, jobContext =>
            {
                jobContext.Report(-1, Strings.WritingStructure);
                // Dumps are written by the dump exporter, and its warnings are forwarded to the
                // job. Other sessions use SchemaDdl over the session dictionary.
                if (current.IsDump)
                {
                    var warnings = new List<string>();
                    var files = current.DumpExporter!.WriteTableDdl(
                        sourceOwner, targetPath, targetOwner, warnings);
                    foreach (var warning in warnings)
                    {
                        jobContext.Warn(warning);
                    }
                    jobContext.Job.Outcome = Strings.DdlDump(files);
                    return;
                }

                // The job token is passed so that cancelling the job can stop the write.
                var result = new SchemaDdl(current.Dictionary!).Write(
                    sourceOwner, targetPath, targetOwner, jobContext.Token);
                foreach (var note in result.Notes)
                {
                    jobContext.Warn(note);
                }

                jobContext.Job.Outcome = Strings.Ddl(
                    result.Tables, result.Indexes, result.Constraints,
                    result.Views, result.Sequences, result.SourceUnits, result.Triggers);
            }, targetPath);

        Status = Strings.JobStarted(job.Id);
        Navigate?.Invoke(Strings.NavJobs);
    }

}
