using System.Collections.ObjectModel;
using WellaRio.Core.Safety;
using WellaRio.License;
using WellaRio.Oracle.Query;
using WellaRio.Services;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// The SQL-query screen. The user types a <c>SELECT</c> and it runs in the background against the opened
/// database, with commands to cancel the run, clear the editor and save the result as CSV.
/// </summary>
public sealed class SqlQueryViewModel : ObservableObject
{
    /// <summary>Row limits for licensed and unlicensed runs.</summary>
    private const int LicensedResultCap = 1000, LicensedRowCap = 100_000, UnlicensedRowCap = 200;

    /// <summary>
    /// The examples are comment lines only, so a run of the untouched hint is refused as empty
    /// before any query is sent.
    /// </summary>
    public const string Hint = "-- Type a SELECT statement and press F5. Examples:\r\n" +
        "--   SELECT * FROM SCHEMA.TABLE LIMIT 100;\r\n" +
        "--   SELECT COL1, COUNT(*) FROM SCHEMA.TABLE WHERE COL2 LIKE 'A%' GROUP BY COL1 ORDER BY 2 DESC;\r\n" +
        "--   SELECT NVL(COL, '<null>'), TO_CHAR(D, 'YYYY-MM') FROM SCHEMA.TABLE WHERE N BETWEEN 10 AND 20;\r\n";

    private readonly AppServices app;
    private DatabaseSession? session;
    private List<string> tableNames = new(); // every table in the database, so clicking one fills in the FROM
    private string sql = Hint;
    private string find = "";
    private string status = "";
    private TablePreview? result;       // null until a query has run
    private bool running;
    private string? selectedTable;      // echoes the Tables list; assigning it writes a starter into the editor
    private CancellationTokenSource? cancellation; // non-null only while a query is in flight

    public SqlQueryViewModel(AppServices app)
    {
        this.app = app;
        Tables = new ObservableCollection<string>();
        // Running blocks a second start; the session must be open because a closed workspace
        // session is dropped to null in Reload.
        ExecuteCommand = new AsyncRelayCommand(ExecuteAsync, () => session is not null && !running);
        CancelCommand = new RelayCommand(() => cancellation?.Cancel(), () => running);
        ClearCommand = new RelayCommand(() => { Sql = ""; Result = null; Status = ""; });
        SaveCommand = new RelayCommand(SaveCsv, () => result is { Rows.Count: > 0 } && !running);
        // Workspace changes may be raised off the UI thread, so Reload is marshalled through the
        // dispatcher before it touches Tables.
        app.Workspace.Changed += () => app.Dispatch.Invoke(Reload);
        Reload();
    }

    public string Title => Strings.SqlTitle;
    public ObservableCollection<string> Tables { get; }  // the table list below the editor
    public AsyncRelayCommand ExecuteCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand SaveCommand { get; }
    public bool HasDatabase => session is not null;
    public bool NoDatabase => session is null;

    public string Sql { get => sql; set => Set(ref sql, value, nameof(Sql)); }

    public string Find
    {
        get => find;
        set { if (Set(ref find, value, nameof(Find))) ApplyFilter(); }
    }

    public string Status { get => status; private set => Set(ref status, value); }

    public TablePreview? Result
    {
        get => result;
        private set { if (Set(ref result, value)) SaveCommand.Refresh(); }
    }

    public bool Running
    {
        get => running;
        private set
        {
            if (!Set(ref running, value)) return;
            ExecuteCommand.Refresh();
            CancelCommand.Refresh();
            SaveCommand.Refresh();
        }
    }

    /// <summary>
    /// Only assigns when the editor is blank or still the starter - a click must never wipe a query
    /// someone has typed.
    /// </summary>
    public string? SelectedTable
    {
        get => selectedTable;
        set
        {
            // Clearing the selection, or picking the same table again, leaves the editor alone.
            if (!Set(ref selectedTable, value) || value is null) return;

            string current = Sql.Trim();
            // A lone "SELECT * FROM x;" on a listed table counts as a previous starter, so clicking
            // another table replaces it, while any edited query survives.
            if (current.Length == 0 || Sql == Hint || (current.StartsWith("SELECT * FROM ", StringComparison.Ordinal) &&
                                                       current.EndsWith(";", StringComparison.Ordinal) &&
                                                       tableNames.Contains(current["SELECT * FROM ".Length..^1])))
                Sql = "SELECT * FROM " + value + ";";
        }
    }

    public void Reload()
    {
        // A closed session is treated as no database, which disables Execute and shows the
        // empty-state view.
        session = app.Workspace.Current is { State: not SessionState.Closed } s ? s : null;
        // Distinct matters because the same owner and name can appear more than once; ordinal
        // sorting keeps quoted names in a stable order.
        tableNames = session is null
            ? new List<string>()
            : session.Tables.Select(t => Quote(t.Owner) + "." + Quote(t.Name)).Distinct(StringComparer.Ordinal)
                     .Order(StringComparer.Ordinal).ToList();
        ApplyFilter();
        OnPropertyChanged(nameof(HasDatabase));
        OnPropertyChanged(nameof(NoDatabase));
        ExecuteCommand.Refresh();
    }

    /// <summary>
    /// Quotes an identifier Oracle would otherwise fold or reject, so the generated query finds the
    /// table under its exact name.
    /// </summary>
    private static string Quote(string name)
    {
        // A name must start with a letter or underscore and use only upper-case letters, digits, #,
        // $ or _ to stay bare; "my table" becomes "\"my table\"", and an empty name is quoted as "\"\"".
        bool plain = name.Length > 0 &&
                     (char.IsLetter(name[0]) || name[0] == '_') &&
                     name.All(c => char.IsLetterOrDigit(c) && !char.IsLower(c) || c is '#' or '$' or '_');
        return plain ? name : "\"" + name + "\"";
    }

    /// <summary>Fills the picker from the Find box.</summary>
    private void ApplyFilter()
    {
        Tables.Clear();
        foreach (string table in tableNames)
            if (find.Length == 0 || table.Contains(find, StringComparison.OrdinalIgnoreCase)) Tables.Add(table);
    }

    public async Task ExecuteAsync()
    {
        DatabaseSession? current = session;
        // Both guards are repeated here because the command can also be invoked directly,
        // bypassing CanExecute.
        if (current is null || running) return;
        string text = Sql;
        // Only blank lines and comments: there is nothing to run.
        if (text.Split('\n').All(l => l.Trim().Length == 0 || l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
        { Status = Strings.SqlEmpty; return; }

        // The licence is read once so the caps and the truncation note agree even if the status
        // changes mid-run.
        bool licensed = app.LicenseStatus.IsLicensed;
        var cancel = new CancellationTokenSource();
        // The field is set before Running so that Cancel, enabled by Running, always finds a
        // source to cancel.
        cancellation = cancel;
        Running = true;
        Status = Strings.SqlRunning;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Unlicensed runs use 200 for both caps; licensed runs use 1000 for the first and
            // 100,000 for the second.
            TablePreview preview = await Task.Run(() => SessionQuery.Run(current, text,
                licensed ? LicensedResultCap : UnlicensedRowCap, licensed ? LicensedRowCap : UnlicensedRowCap,
                cancel.Token, rows => app.Dispatch.Invoke(() =>
                {
                    // Progress callbacks can arrive after the run ends, and this check keeps them
                    // from overwriting the final status.
                    if (running) Status = Strings.Fmt(Strings.SqlScanning, rows);
                })), cancel.Token);
            Result = preview;
            string note = preview.Truncated
                ? (licensed ? Strings.SqlTruncatedLicensed : Strings.Fmt(Strings.SqlTruncatedUnlicensed, UnlicensedRowCap))
                : "";
            // The displayed count can differ from RowsRead; a Problem is appended as a
            // partial-result note instead of being thrown away.
            Status = $"{Strings.Fmt(Strings.SqlRows, preview.Rows.Count, preview.RowsRead, clock.Elapsed.TotalSeconds)}{note}" +
                     (preview.Problem is { } p ? Strings.Fmt(Strings.SqlPartial, p) : "");
        }
        catch (SqlQueryException error) { Status = error.Message; }
        catch (OperationCanceledException) { Status = Strings.SqlStopped; }
        finally
        {
            Running = false;
            // The field is cleared before disposal so a late Cancel click never reaches a disposed
            // source.
            cancellation = null;
            cancel.Dispose();
        }
    }

    /// <summary>Saves the current result as CSV to a file the user picks.</summary>
    private void SaveCsv()
    {
        if (result is null || session is null) return;
        // Both the export feature and the database size must pass the licence checks before the
        // file dialog is shown.
        if (!app.Require(Feature.SaveRecoveredData) || !app.RequireSize(session.TotalBytes)) return;
        string? target = app.Ui.PickSaveFile(Strings.SaveCsvTitle, Strings.CsvDefaultName, Strings.CsvFilter);
        if (target is null) return;

        // A target folder that clashes with the session's source paths is refused, and the reason
        // is shown instead of writing.
        string? blocked = PathSafety.ValidateOutputFolder(Path.GetDirectoryName(target) ?? "", session.SourcePaths);
        if (blocked is not null) { app.Ui.ShowInfo(Strings.NotSaved, blocked); return; }

        try
        {
            SessionQuery.SaveCsv(result, target);
            Status = Strings.Fmt(Strings.Saved, result.Rows.Count, target);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            app.Ui.ShowInfo(Strings.SaveCsvTitle, Strings.SaveCsvFailed + error.Message);
        }
    }
}
