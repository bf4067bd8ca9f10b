/*
 * Lists truncated and dropped tables whose blocks remain in the current database session, and
 * previews or exports the ones the user picks. LostDataRow wraps one LostData finding with display
 * strings and a check box. LostDataViewModel follows the workspace: Reload resets the page
 * whenever the live, non-dump session changes. Search and preview each capture the session before
 * awaiting background work, and drop their results if the session switched meanwhile. Toggling a
 * row's check box raises PropertyChanged, which refreshes ExportCommand. Export then builds one
 * ExportItem per checked row.
 */
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Recovery;
using WellaRio.Services;
using WellaRio.Utilities;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WellaRio.UI.ViewModels;

/// <summary>One finding: a truncated or dropped table whose data is still in the file.</summary>
public sealed class LostDataRow : ObservableObject
{
    private bool isChecked;

    public LostDataRow(LostData data, string kind, int blockSize)
    {
        Data = data;
        Kind = kind;
        // For example, 128 blocks with an 8192-byte block size give 1048576 bytes before
        // formatting.
        Size = ByteSize.Format(data.Blocks * blockSize);
    }

    public LostData Data { get; }
    public string Kind { get; }
    /// <summary>
    /// For example, owner "HR", name "ORDERS" and partition "P1" give "HR.ORDERS PARTITION P1".
    /// </summary>
    public string Table => Data.Table.Owner + "." + Data.Table.DisplayName + (Data.Partition == null ? "" : $" PARTITION {Data.Partition}");
    public string Size { get; }
    /// <summary>
    /// The visible columns are counted again on every read.
    /// </summary>
    public int Columns => Data.Table.Visible.Count();

    /// <summary>
    /// Any evidence other than SameSegment or StructureOnly shows the name-based text.
    /// </summary>
    public string Evidence => Data.Evidence switch
    {
        LostDataEvidence.SameSegment => Strings.LostEvidenceId,
        LostDataEvidence.StructureOnly => Strings.LostEvidenceProbe,
        _ => Strings.LostEvidenceName,
    };

    public bool IsChecked
    {
        get => isChecked;
        // Set raises PropertyChanged. SearchAsync subscribes to it so that checking a row
        // re-evaluates ExportCommand.
        set => Set(ref isChecked, value);
    }
}

/// <summary>
/// Found lost data — tables that were TRUNCATEd or DROPped. Their data blocks are still in the file and
/// get recovered exactly like data rows.
/// </summary>
public sealed class LostDataViewModel : ObservableObject
{
    private readonly AppServices app;
    /// <summary>
    /// Null when the workspace has no open, non-dump session. Both commands test it in their
    /// can-execute.
    /// </summary>
    private DatabaseSession? session;
    private LostDataRow? selected;
    private TablePreview? preview;
    private string status = "";
    private string previewStatus = "";
    /// <summary>
    /// While true, SearchCommand is disabled so that two searches cannot overlap.
    /// </summary>
    private bool searching;
    private bool includeSystem;
    /// <summary>
    /// Belongs to the newest preview. Starting another preview cancels it, so a slow earlier load
    /// cannot overwrite a newer one.
    /// </summary>
    private CancellationTokenSource? previewCts;

    public LostDataViewModel(AppServices app)
    {
        this.app = app;
        Export = new ExportOptionsViewModel(app);
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => session != null && !searching);
        ExportCommand = new RelayCommand(StartExport, () => session != null && Findings.Any(d => d.IsChecked));
        // The handler runs Reload through app.Dispatch.Invoke.
        app.Workspace.Changed += () => app.Dispatch.Invoke(Reload);
        Reload();
    }

    public string Title => Strings.LostData;
    public Action<string>? Navigate { get; set; }
    public ObservableCollection<LostDataRow> Findings { get; } = [];
    public ExportOptionsViewModel Export { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand ExportCommand { get; }

    public bool HasDatabase => session != null;
    public bool NoDatabase => session == null;

    public bool IncludeSystem
    {
        get => includeSystem;
        set => Set(ref includeSystem, value);
    }

    /// <summary>The finding shown in the preview.</summary>
    public LostDataRow? Selected
    {
        get => selected;
        set
        {
            if (Set(ref selected, value))
            {
                // The preview is started without awaiting. The cancellation in LoadPreviewAsync
                // handles rapid selection changes.
                _ = LoadPreviewAsync();
            }
        }
    }

    public TablePreview? Preview
    {
        get => preview;
        private set => Set(ref preview, value);
    }

    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    public string PreviewStatus
    {
        get => previewStatus;
        private set => Set(ref previewStatus, value);
    }

    public void Reload()
    {
        // A session counts only while it is not closed and is not a dump. Otherwise the page has
        // none.
        DatabaseSession? fresh = app.Workspace.Current is { State: not SessionState.Closed, IsDump: false } current ? current : null;
        // If the same live session is still current, the existing findings are kept. With no
        // session, both sides are null and the page still resets.
        if (ReferenceEquals(fresh, session) && fresh != null)
        {
            return;
        }

        session = fresh;
        Findings.Clear();
        Preview = null;
        PreviewStatus = "";
        OnPropertyChanged(nameof(HasDatabase));
        OnPropertyChanged(nameof(NoDatabase));
        // A dump gets the unsupported message, no session gets the no-database message, and a
        // fresh session gets the not-searched message.
        Status = app.Workspace.Current is { IsDump: true } ? Strings.LostDumpUnsupported : fresh == null ? Strings.LostNoDatabase : Strings.LostNotSearched;
        SearchCommand.Refresh();
        ExportCommand.Refresh();
    }

    /// <summary>Search the data file for truncated and dropped tables and list them.</summary>
    public async Task SearchAsync()
    {
        DatabaseSession? target = session;
        if (target == null)
        {
            return;
        }
        searching = true;
        SearchCommand.Refresh();
        Status = Strings.LostSearching;
        Findings.Clear();
        Preview = null;
        try
        {
            // The check box value is read before the await, so toggling it during the search does
            // not change this run's filter.
            bool withSystem = includeSystem;
            (List<LostData> truncated, List<LostData> dropped) = await Task.Run(() =>
            {
                // Both scans run on a thread pool thread.
                LostDataFinder finder = target.Finder;
                return (finder.FindAllTruncated(), finder.FindDropped());
            });
            // A session switched away during the search (closed, or no longer the page's) leaves
            // these findings to the old session.
            if (Switched())
            {
                return;
            }
            int blockSize = target.BlockSize;
            // The system-owner filter applies only to truncated findings. Dropped findings are all
            // listed.
            foreach (LostData data in truncated.Where(d => withSystem || !TablesViewModel.IsSystemOwner(d.Table.Owner)))
            {
                var row = new LostDataRow(data, data.Partition == null ? Strings.LostKindTruncated : Strings.LostKindPartition, blockSize);
                row.PropertyChanged += (_, _) => ExportCommand.Refresh();
                Findings.Add(row);
            }
            foreach (LostData data in dropped)
            {
                // Findings backed only by structure are labelled as ambiguous rather than dropped.
                var row = new LostDataRow(data, data.Evidence == LostDataEvidence.StructureOnly ? Strings.LostKindAmbiguous : Strings.LostKindDropped, blockSize);
                row.PropertyChanged += (_, _) => ExportCommand.Refresh();
                Findings.Add(row);
            }
            Status = Findings.Count == 0 ? Strings.LostNone : string.Format(Strings.LostFound, Findings.Count);
        }
        catch (Exception) when (Switched())
        {
            // The switch closed the old session under the search; the page follows the new one.
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // Reading or decoding errors leave the message in Status. Other exceptions, when the
            // session did not switch, propagate.
            Status = Strings.LostError + ex.Message;
        }
        finally
        {
            // This also runs after the early return for a switched session, so the command is
            // always re-enabled.
            searching = false;
            SearchCommand.Refresh();
        }

        // True when the captured session closed or is no longer the page's session.
        bool Switched() => target.State == SessionState.Closed || !ReferenceEquals(target, session);
    }

    public async Task LoadPreviewAsync()
    {
        // The previous load is cancelled before any check, so clearing the selection also stops
        // it.
        previewCts?.Cancel();
        DatabaseSession? target = session;
        LostDataRow? finding = selected;
        if (target == null || finding == null)
        {
            Preview = null;
            PreviewStatus = "";
            return;
        }
        var cts = previewCts = new CancellationTokenSource();
        PreviewStatus = Strings.LostPreviewLoading;
        try
        {
            // Same decoder the normal table preview uses — but against the row sources the
            // truncated table still owns, which is what makes it work.
            TablePreview result = await Task.Run(() => target.Preview(finding.Data.Table, 200, RowFilter.All, [finding.Data.Source], cts.Token), cts.Token);
            // A load that completes after a newer one started is discarded rather than shown.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            Preview = result;
            // A reported problem takes priority. Otherwise the row count is shown, in the
            // truncated wording when the preview was cut short.
            PreviewStatus = result.Problem ?? (result.Truncated ? string.Format(Strings.NRowsTruncated, result.Rows.Count) : string.Format(Strings.NRows, result.Rows.Count));
        }
        catch (OperationCanceledException)
        {
            // ignore — a newer selection superseded this one.
        }
    }

    private void StartExport()
    {
        DatabaseSession? target = session;
        if (target == null)
        {
            return;
        }
        // Only SameSegment findings get the key string. With partition "P1" and DataObj 51234 it
        // is "#P1#51234", without a partition "#51234". All other findings pass null.
        List<ExportItem> items = Findings.Where(d => d.IsChecked).Select(d => new ExportItem(
            d.Data.Table,
            RowFilter.All,
            [d.Data.Source],
            d.Data.Evidence == LostDataEvidence.SameSegment ? (d.Data.Partition == null ? "" : "#" + d.Data.Partition) + "#" + d.Data.DataObj : null,
            d.Kind)).ToList();
        // The job label reads "1 table" for one item, or for example "3 table(s)".
        Job? job = Export.Start(target, items, items.Count == 1 ? "1 table" : $"{items.Count:N0} table(s)");
        // A null job means the export did not start. The status and page are then left unchanged.
        if (job != null)
        {
            Status = Strings.JobStarted(job.Id);
            Navigate?.Invoke(Loc.Navigation.Jobs);
        }
    }
}
