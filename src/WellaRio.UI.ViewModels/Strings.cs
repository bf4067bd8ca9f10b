/*
 * Gathers the fixed English text of the open, tables, LOB, lost-data and SQL pages, along with
 * small methods that build counted messages. Constants with numbered placeholders such as {0:N0}
 * are templates for Fmt, while the methods use interpolation. Both format numbers with the current
 * culture, so N0 adds that culture's group separators. A leading or trailing space on entries such
 * as SelectionTail, SqlTruncatedLicensed or LobSaveFailed lets them join other text without extra
 * spacing.
 */
using System.Globalization;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// The words of the Tables, Lost data, SQL and LOB pages. Declared in this namespace so the view
/// models find it before the Bridge's global <c>Strings</c> namespace.
/// </summary>
public static class Strings
{
    /// <summary>Fills a composite format with the current culture.</summary>
    public static string Fmt(string format, params object?[] args) => string.Format(CultureInfo.CurrentCulture, format, args);

    // ----- Open

    public const string OpenPick = "Choose data files (.dbf) or a Data Pump dump (.dmp), or a folder that holds them.";
    public const string OpenFilesTitle = "Open data files or a dump";
    /// <summary>
    /// Uses the file-dialog filter form, which is label and pattern list pairs joined by bars. The
    /// first pair offers the four data and dump extensions together, and the second offers every
    /// file.
    /// </summary>
    public const string OpenFilesFilter = "Oracle data files and dumps (*.dbf;*.ora;*.dat;*.dmp)|*.dbf;*.ora;*.dat;*.dmp|All files|*.*";
    public const string OpenFolderTitle = "Open a folder of data files";
    public const string OpenJobTitle = "Open ";

    /// <summary>
    /// With en-US as the current culture, OpenChosen(1234, "2 GB") gives "1,234 files chosen (2
    /// GB). Press Scan to open them."; the size arrives already formatted.
    /// </summary>
    public static string OpenChosen(int files, string size) => $"{files:N0} files chosen ({size}). Press Scan to open them.";
    public static string OpenNoDataFiles(string folder) => $"No data files or dumps in {folder}.";
    public static string OpenDone(string name, int tables) => $"{name} opened: {tables:N0} tables.";

    // ----- Tables

    public const string TablesTitle = "Tables";
    /// <summary>
    /// A const can only copy another const, so Loc.Navigation.Jobs is a compile-time constant as
    /// well.
    /// </summary>
    public const string NavJobs = Loc.Navigation.Jobs;
    public const string ConnectFirst = "Open a database first (Open database).";
    public const string RowsAll = "All rows";
    public const string RowsCurrent = "Current rows only";
    public const string RowsDeleted = "Deleted rows only";
    public const string PreviewTitle = "Preview";
    public const string PreviewLoading = "Loading the preview…";
    public const string PreviewNoCurrent = "The table has no current rows.";
    public const string PreviewNoRows = "No rows found.";
    public const string SelectionEmpty = "No table checked.";
    public const string SelectionTail = " checked for export";
    public const string Plain = "Table";
    public const string CurrentSuffix = "_current";
    public const string CurrentLabel = "Current rows";
    public const string DeletedSuffix = "_deleted";
    public const string DeletedLabel = "Deleted rows";
    public const string ObjectsCountSuffix = " tables";
    public const string OneObject = "1 table";
    public const string ActionRefused = "Refused";
    public const string Database = "database";
    public const string Schema = "schema";
    public const string Structure = "ddl";
    public const string JobSchemaDdl = "Schema DDL of ";
    public const string WritingStructure = "Writing the DDL…";

    public const string KindDefinitionLost = "Definition lost";
    public const string KindRecyclebin = "Recycle bin";
    public const string KindIot = "Index-organized";
    public const string KindClustered = "Clustered";
    /// <summary>
    /// The {0} placeholder is filled through Fmt, not by interpolation, so callers have to pass
    /// exactly one argument that way.
    /// </summary>
    public const string KindPartitioned = "Partitioned ({0})";
    public const string KindDropped = "Dropped";
    public const string KindHeap = "Table";

    public static string TableNoteHeaderLost() => "Segment, header lost";
    public static string TableNotePartition() => "Partition";
    public static string TableNotePartOfTable() => "Part of a table";
    public static string TableNotePartLabel(string label) => $" ({label})";

    /// <summary>
    /// Returns the singular noun only when one is true; every other case takes the plural.
    /// </summary>
    public static string SelectionObjects(bool one) => one ? "table" : "tables";
    public static string PreviewFirstRows(int rows) => $"Preview (first {rows:N0} rows)";
    public static string PreviewLoaded(int rows, string owner, string name) => $"First {rows:N0} rows of {owner}.{name}.";
    public static string PreviewLoadedAll(int rows, string owner, string name) => $"All {rows:N0} rows of {owner}.{name}.";
    public static string TablesFromDefinitions(int tables) => $"{tables:N0} tables, rebuilt from the segments: no dictionary was found.";
    /// <summary>
    /// The note is appended right after the full stop with no space, so a non-empty note has to
    /// start with its own space.
    /// </summary>
    public static string TablesFound(int tables, int owners, string note) => $"{tables:N0} tables in {owners:N0} schemas.{note}";
    public static string TablesFoundInDump(int tables, int owners, string note) => $"{tables:N0} tables in {owners:N0} schemas of the dump.{note}";
    public static string Scheduled(string id) => $"Export queued as job {id}.";
    public static string JobStarted(string id) => $"Job {id} started.";
    public static string DdlDump(int files) => $"{files:N0} DDL files written.";
    /// <summary>
    /// Each of the seven counts is formatted with N0, so 1234 indexes reads "1,234 indexes" under
    /// en-US. All the parameters are int, so swapping two arguments swaps the numbers without any
    /// compile error.
    /// </summary>
    public static string Ddl(int tables, int indexes, int constraints, int views, int sequences, int sourceUnits, int triggers) =>
        $"DDL written: {tables:N0} tables, {indexes:N0} indexes, {constraints:N0} constraints, {views:N0} views, " +
        $"{sequences:N0} sequences, {sourceUnits:N0} source units, {triggers:N0} triggers.";

    // ----- LOBs

    public const string LobOpening = "Reading the LOB…";
    public const string LobOpenFailedTitle = "LOB not readable";
    public const string LobOpenFailedText = "The LOB could not be read.";
    public const string LobFileFallback = "lob";
    public const string LobRow = "row";
    public const string BlobSaveTitle = "Save the LOB";
    public const string UnpackedSaveTitle = "Save the unpacked content";
    public const string LobSaveFailed = "The file could not be written: ";

    public static string LobOpened(int row, string column) => $"Row {row:N0}, {column}: LOB opened.";

    // ----- Lost data

    public const string LostData = "Lost data";
    public const string LostNoDatabase = "Open a database first.";
    public const string LostDumpUnsupported = "A dump holds no truncated or dropped tables: the search works on data files.";
    public const string LostNotSearched = "Press Search to look for truncated and dropped tables.";
    public const string LostSearching = "Searching the data files…";
    public const string LostNone = "No truncated or dropped tables found.";
    /// <summary>
    /// Holds {0:N0}, so it goes through Fmt with the count: Fmt(LostFound, 1500) gives "1,500
    /// tables found whose data is still in the files." under en-US.
    /// </summary>
    public const string LostFound = "{0:N0} tables found whose data is still in the files.";
    public const string LostError = "The search stopped: ";
    public const string LostKindTruncated = "Truncated";
    public const string LostKindPartition = "Truncated partition";
    public const string LostKindDropped = "Dropped";
    public const string LostKindAmbiguous = "Dropped (uncertain)";
    public const string LostEvidenceId = "Same segment (object number)";
    public const string LostEvidenceProbe = "Structure only";
    public const string LostEvidenceName = "Dictionary record";
    public const string LostPreviewLoading = "Loading the preview…";
    public const string NRows = "{0:N0} rows.";
    public const string NRowsTruncated = "First {0:N0} rows.";

    // ----- SQL

    public const string SqlTitle = "SQL query";
    public const string SqlEmpty = "Nothing to run: type a SELECT statement.";
    public const string SqlRunning = "Running…";
    public const string SqlScanning = "{0:N0} rows read…";
    /// <summary>
    /// Takes three arguments in order: rows shown, rows read and seconds. Fmt(SqlRows, 12, 3000,
    /// 2.5) gives "12 rows shown, 3,000 rows read in 2.5 s." under en-US, and the 0.0 pattern keeps
    /// exactly one decimal.
    /// </summary>
    public const string SqlRows = "{0:N0} rows shown, {1:N0} rows read in {2:0.0} s.";
    /// <summary>
    /// Starts with a space, like SqlTruncatedUnlicensed and SqlPartial, so it can follow the
    /// SqlRows sentence directly.
    /// </summary>
    public const string SqlTruncatedLicensed = " The result stops at the row limit.";
    /// <summary>
    /// Its {0:N0} takes the unlicensed row ceiling, so this text also has to pass through Fmt.
    /// </summary>
    public const string SqlTruncatedUnlicensed = " Without a licence the result stops at {0:N0} rows.";
    public const string SqlPartial = " Partial result: {0}";
    public const string SqlStopped = "Stopped.";
    public const string SaveCsvTitle = "Save the result as CSV";
    public const string SaveCsvFailed = "The CSV file could not be written: ";
    public const string CsvFilter = "CSV file (*.csv)|*.csv";
    public const string CsvDefaultName = "query.csv";
    public const string NotSaved = "Not saved";
    /// <summary>
    /// Takes the row count and then the path: Fmt(Saved, 2000, "q.csv") gives "2,000 rows saved to
    /// q.csv." under en-US.
    /// </summary>
    public const string Saved = "{0:N0} rows saved to {1}.";
}
