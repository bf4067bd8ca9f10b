namespace WellaRio.UI.ViewModels.IO;

/// <summary>The words of the Dashboard, the job rows and the export options.</summary>
public static class OraStrings
{
    // ----- Dashboard

    public const string Dashboard = "Dashboard";
    public const string NoDatabase = "No database open";
    public const string DataFile = " data files";
    public const string Untreated = "— (dump)";
    public const string OracleDump = "Oracle Data Pump dump";
    public const string CoherenceChecked = "present";
    public const string Absent = "absent";
    public const string NoAnomaly = "none";
    public const string OfBlocks = "% of the blocks)";
    public const string NotConfigured = "No database open";
    public const string ReadyToExport = "Ready to export";
    public const string Safe = "Opened, not scanned yet";
    public const string None = "none";
    public const string Separator = " — ";
    public const string Workspace = "Workspace";
    public const string License = "Licence";
    public const string Memory = "Memory";
    public const string DisponiblesSlashP = " available / ";
    public const string WorkersLocalCores = " processor cores";
    public const string PrivateMode = "Private mode";
    public const string ActifNotesSurThePCNothingSent = "On: everything stays on this PC, nothing is sent";
    public const string Unset = "not set";
    public const string SLibresSlash = " — ";
    public const string Free = " free";

    // ----- Jobs

    public const string Cancelled = "Cancelled";
    public const string HhmmssTruss = "HH:mm:ss";

    // ----- Export options

    public const string CSV = "CSV";
    public const string UnFichierParTableAvecEntetesEtDelimiteurs = "One file per table, with a header line and delimiters";
    public const string LinesNDJSON = "JSON lines (NDJSON)";
    public const string OneJSONObjectPerLineSDataframeable = "One JSON object per line; loads straight into data frames";
    public const string Parquet = "Parquet";
    public const string AnalyticColumnStoreWithRichTypes = "Column store for analytics, with rich types";
    public const string DirectLoad = "Direct load";
    public const string DirectPathInThePDBViaTheOracle = "Straight into an Oracle database through the Oracle client";
    public const string Test = "Testing the connection…";
    public const string Connected = "Connected: ";
    public const string Refused = "Refused: ";
    public const string Nothing = "Nothing selected";
    public const string SelectAnItemFirst = "Select at least one item first.";
    public const string OutputFolder = "Output folder";
    public const string DirectLoadTarget = "Direct-load target";
    public const string DefaultFileName = "database";
    public const string SExportSlash = "_export_";
    public const string DdMmYyyyHhmmss = "yyyyMMdd_HHmmss";
    public const string Export = "Export ";
    public const string Paren = " (";
    public const string Paren2 = ")";
    public const string ChooseOutputFolder = "Choose the output folder";
}
