/*
 * Builds the damage view of the active source: a row for each file's condition, totals for the
 * whole source, and the damaged runs of whichever file is selected. Reload rebuilds everything
 * from the current workspace session, both at construction and after every workspace change, and
 * then selects the most damaged file. Setting Selected refills Runs through Changed. SaveReport
 * writes HTML and PDF reports for the same session into a folder the user picks. The save command
 * is enabled only while a session is loaded.
 */
using System.Collections.ObjectModel;
using WellaRio.Core;
using WellaRio.Core.Safety;
using WellaRio.Oracle.DataPump;
using WellaRio.Oracle.Storage;
using WellaRio.Reports;
using WellaRio.Services;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// Per-file condition of the active source — how much of each file is readable —
/// plus the located damaged regions.
/// </summary>
public sealed class DamageViewModel : ObservableObject
{
    private readonly AppServices _app;
    /// <summary>
    /// Null whenever the workspace has no session or its session is closed; every other member
    /// treats null as "no source".
    /// </summary>
    private DatabaseSession? _session;
    private FileConditionRow? _selected;
    private string _summary = "";
    private string _status = "";

    public string Title => "Damage";

    public DamageViewModel(AppServices app)
    {
        _app = app;
        // The can-execute check reads _session, so Reload calls Refresh each time that field may
        // have changed.
        SaveReportCommand = new RelayCommand(SaveReport, () => _session is not null);
        // Follow workspace changes so a re-parse shows up without reopening.
        app.Workspace.Changed += () => app.Dispatch.Invoke(Reload);
        Reload();
    }

    public ObservableCollection<FileConditionRow> Files { get; } = [];
    public ObservableCollection<DamageRunRow> Runs { get; } = [];

    public FileConditionRow? Selected
    {
        get => _selected;
        // Runs is rebuilt only when the selection actually changes; assigning the same row again
        // leaves the list as it is.
        set { if (Set(ref _selected, value)) Changed(); }
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public string TotalGood { get; private set; } = "";
    public string TotalDamaged { get; private set; } = "";
    public string TotalShare { get; private set; } = "";
    public string Dictionary { get; private set; } = "";

    public RelayCommand SaveReportCommand { get; }

    public bool HasDatabase => _session is not null;
    public bool NoDatabase => _session is null;

    public void Reload()
    {
        // A closed session counts the same as no session, so a closed source shows the empty
        // state.
        _session = _app.Workspace.Current is { State: not SessionState.Closed } d ? d : null;
        Files.Clear();
        Runs.Clear();
        // HasDatabase and NoDatabase are computed from _session, so the view only sees the new
        // values through these explicit notices.
        OnPropertyChanged(nameof(HasDatabase));
        OnPropertyChanged(nameof(NoDatabase));
        SaveReportCommand.Refresh();

        if (_session is null)
        {
            Summary = "No source loaded yet.";
            TotalGood = TotalDamaged = TotalShare = Dictionary = "";
            // The totals are plain auto-properties with no notification, so Aggregates must run
            // after each assignment or the view keeps showing old text.
            Aggregates();
            return;
        }

        var conditions = _session.FileConditions();
        foreach (var c in conditions) Files.Add(new FileConditionRow(c));

        var blocks = conditions.Sum(c => c.Blocks);
        var damaged = conditions.Sum(c => c.Damaged);
        var good = conditions.Sum(c => c.Good);
        // Damage is weighted by each file's own block size, e.g. 3 damaged blocks of 8,192 bytes
        // add 24,576 bytes.
        var damagedBytes = conditions.Sum(c => c.Damaged * c.BlockSize);
        TotalGood = good.ToString("N0");
        TotalDamaged = damaged.ToString("N0");
        // For example, 5 damaged blocks out of 200 gives "2.50%". Zero blocks gives an empty
        // string instead of dividing by zero.
        TotalShare = blocks == 0 ? "" : (100.0 * damaged / blocks).ToString("F2",
            System.Globalization.CultureInfo.InvariantCulture) + "%";
        // Dump sources report whether the master table can be located; other sources only report
        // whether a dictionary exists.
        Dictionary = _session.IsDump
            ? _session.Dump!.MasterTable is null
                ? "unknown (trailer count is used as the bound)"
                : "present (master table locatable)"
            : _session.HasDictionary ? "present" : "absent";
        Aggregates();

        var headersLost = conditions.Count(c => c.HeaderDamaged);
        // For a dump, the summary reports only header damage, and Math.Max keeps the percentage
        // defined for a zero-length dump. For other sources it reports block damage across the
        // files.
        Summary = _session.Dump is { } dump
            ? dump.DamagedHeadEnd != 0
                ? $"The dump header is damaged: {dump.DamagedHeadEnd:N0} bytes before offset {ByteSize.Format(dump.DamagedHeadEnd)} are unreadable ({100.0 * dump.DamagedHeadEnd / Math.Max(1, dump.Length):F2}% of the file), " +
                  $"so the table list was cut down to {_session.Tables.Count:N0}. The data body is a different matter." +
                  (dump.TrailerBytes > 0 ? $" {dump.TrailerBytes} bytes of trailer are present." : "")
                : "Dump header is intact."
            : damaged > 0
                ? $"{damaged:N0} damaged blocks ({ByteSize.Format(damagedBytes)}) across {conditions.Count(c => c.Damaged > 0)} of {conditions.Count} files; {good:N0} blocks are readable. " +
                  (headersLost > 0 ? $"{headersLost} file header(s) are damaged too: for those even block 1 cannot be read. " : "") +
                  (_session.HasDictionary ? "" : "Without a dictionary there is no table list and no row counts.")
                : $"All {good:N0} blocks of the {conditions.Count:N0} files are readable.";

        // Select whatever is worst so the run list opens on something informative.
        Selected = Files.OrderByDescending(r => r.File.Damaged).FirstOrDefault();
    }

    private void Aggregates()
    {
        OnPropertyChanged(nameof(TotalGood));
        OnPropertyChanged(nameof(TotalDamaged));
        OnPropertyChanged(nameof(TotalShare));
        OnPropertyChanged(nameof(Dictionary));
    }

    /// <summary>
    /// Turns a run's block state into display wording; states with no case here show their enum
    /// name.
    /// </summary>
    private static string State(BlockState s) => s switch
    {
        BlockState.Empty => "zeroed — already blank",
        BlockState.ChecksumMismatch => "checksum mismatch",
        BlockState.Fractured => "unreadable",
        BlockState.NotOracle => "file missing",
        _ => s.ToString(),
    };

    // The runs of the selected file, capped for the display.
    private void Changed()
    {
        Runs.Clear();
        if (_selected is not { } c) return;
        var size = c.File.BlockSize;
        // Keeps the 500 largest runs and then puts them back in file order, e.g. a run starting at
        // 10 with a count of 3 is shown as "10 – 12" at byte offset 10 × block size.
        foreach (var r in c.File.DamageRuns.OrderByDescending(r => r.Count).Take(500).OrderBy(r => r.Start))
            Runs.Add(new DamageRunRow(
                $"{r.Start:N0} – {r.Start + r.Count - 1:N0}",
                r.Count.ToString("N0"),
                ByteSize.Format(r.Count * size) + " from byte " + ByteSize.Format(r.Start * size),
                State(r.State)));
    }

    private void SaveReport()
    {
        if (_session is not { } s) return;
        var dir = _app.Ui.PickFolder(
            "Folder for the damage report",
            _app.Settings.General.OutputDirectory);
        if (dir is null) return;
        // A non-null result is the reason the folder was rejected; it is checked against the
        // source paths before anything is written.
        if (PathSafety.ValidateOutputFolder(dir, s.SourcePaths) is { } bad)
        {
            _app.Ui.ShowInfo("Invalid output folder", bad);
            return;
        }

        try
        {
            var doc = ReportBuilder.DamageReport(s, _app.Workspace.Case);
            Directory.CreateDirectory(dir);
            // The HTML and PDF files share this base name, which is the sanitized source name plus
            // a local timestamp precise to the second.
            var file = Path.Combine(dir, "Damage assessment — " +
                PathSafety.SanitizeFileName(s.Name, "source") + " " +
                DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
            var html = file + ".html";
            HtmlReportWriter.Save(doc, html);
            PdfReportWriter.Save(doc, file + ".pdf");
            Status = "Report saved: " + html;
            _app.Ui.OpenDocument(html);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status = "Could not save the report: " + ex.Message;
        }
    }
}

/// <summary>
/// Pairs a check's name and state with its detail text.
/// </summary>
public sealed record StatusCheck(string Name, CheckState State, string Detail);
