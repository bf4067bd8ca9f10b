/*
 * Holds the Dashboard, job-row and export-option texts as public const strings, so their values
 * are fixed into any code that uses them when it is compiled. Several are fragments with padding
 * or a lone bracket that sit between counts, sizes and names, and some pairs share the same text
 * under different names.
 */
namespace WellaRio.UI.ViewModels;

/// <summary>The words of the Dashboard, the job rows and the export options.</summary>
public static class DashboardExportStrings
{
    // ----- Dashboard

    public const string Dashboard = "Dashboard";
    public const string NoDatabase = "No database open";
    /// <summary>
    /// Has a leading space so it follows a count: "4 data files".
    /// </summary>
    public const string DataFile = " data files";
    public const string DumpFiles = "— (dump)";
    public const string OracleDump = "Oracle Data Pump dump";
    public const string Present = "present";
    public const string Absent = "absent";
    public const string NoAnomaly = "none";
    /// <summary>
    /// Closes a parenthesis opened by earlier text and follows a percentage: "3.5" + this gives
    /// "3.5% of the blocks)".
    /// </summary>
    public const string OfBlocks = "% of the blocks)";
    /// <summary>
    /// Same text as NoDatabase, but each can be changed without touching the other.
    /// </summary>
    public const string NotConfigured = "No database open";
    public const string ReadyToExport = "Ready to export";
    public const string NotScanned = "Opened, not scanned yet";
    public const string None = "none";
    /// <summary>
    /// Same text as FreeSpaceSeparator, kept apart so each can change on its own.
    /// </summary>
    public const string Separator = " — ";
    public const string Workspace = "Workspace";
    public const string License = "Licence";
    public const string Memory = "Memory";
    /// <summary>
    /// Sits between two sizes: "12 GB" + this + "32 GB" reads "12 GB available / 32 GB".
    /// </summary>
    public const string AvailableSlash = " available / ";
    public const string ProcessorCores = " processor cores";
    public const string PrivateMode = "Private mode";
    public const string PrivateModeOn = "On: everything stays on this PC, nothing is sent";
    public const string Unset = "not set";
    public const string FreeSpaceSeparator = " — ";
    /// <summary>
    /// Has a leading space so it follows a size: "40 GB free".
    /// </summary>
    public const string Free = " free";

    // ----- Jobs

    public const string Cancelled = "Cancelled";
    /// <summary>
    /// A custom date-time format in which HH is the 24-hour clock, so 14:05:09 shows as is rather
    /// than as 02:05:09.
    /// </summary>
    public const string TimeOfDayFormat = "HH:mm:ss";

    // ----- Export options

    public const string CSV = "CSV";
    public const string CsvDescription = "One file per table, with a header line and delimiters";
    public const string LinesNDJSON = "JSON lines (NDJSON)";
    public const string JsonDescription = "One JSON object per line; loads straight into data frames";
    public const string Parquet = "Parquet";
    public const string AnalyticColumnStoreWithRichTypes = "Column store for analytics, with rich types";
    public const string DirectLoad = "Direct load";
    public const string DirectLoadDescription = "Straight into an Oracle database through the Oracle client";
    public const string TestingConnection = "Testing the connection…";
    public const string Connected = "Connected: ";
    public const string Refused = "Refused: ";
    public const string NothingSelected = "Nothing selected";
    public const string SelectAnItemFirst = "Select at least one item first.";
    public const string OutputFolder = "Output folder";
    public const string DirectLoadTarget = "Direct-load target";
    public const string DefaultFileName = "database";
    /// <summary>
    /// The underscores on both sides let it join a name such as DefaultFileName to a stamp in
    /// ExportTimestampFormat without any other separator.
    /// </summary>
    public const string ExportFolderInfix = "_export_";
    /// <summary>
    /// Fixed-width digits run from the year down to the second, so names carrying the stamp sort by
    /// time. It holds no colons or slashes, which file names cannot contain.
    /// </summary>
    public const string ExportTimestampFormat = "yyyyMMdd_HHmmss";
    public const string Export = "Export ";
    /// <summary>
    /// OpenParen and CloseParen wrap a detail after a name: "Export " + name + " (" + detail + ")".
    /// </summary>
    public const string OpenParen = " (";
    public const string CloseParen = ")";
    public const string ChooseOutputFolder = "Choose the output folder";
}
