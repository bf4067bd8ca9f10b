namespace WellaRio.App;

/// <summary>
/// The command-line options. Each option that takes a value reads the argument after it.
/// <c>--render-pages FOLDER</c> drives the pages from the other options, saves every page as a PNG
/// in FOLDER and exits.
/// </summary>
public static class StartupArgs
{
    /// <summary><c>--license-file PATH</c>: activates the key on the file's last non-blank line.</summary>
    public const string LicenseFile = "--license-file";

    /// <summary>Key tried when the licence file holds only blank lines; it never activates.</summary>
    public const string NoLicenseKey = "";

    /// <summary><c>--render-pages FOLDER</c>: capture mode.</summary>
    public const string RenderPages = "--render-pages";

    /// <summary><c>--open PATH</c>: a data file, a dump or a folder of data files, opened and scanned.</summary>
    public const string Open = "--open";

    /// <summary><c>--table OWNER[.NAME]</c>: the owner to list and the table to preview and check.</summary>
    public const string Table = "--table";

    /// <summary>What follows a table name in a listed name that carries a part label, as in "EMP (P1)".</summary>
    public const string TableNameSuffix = " (";

    /// <summary><c>--export-format Csv|Json|Parquet|DirectLoad</c>: exports the checked table.</summary>
    public const string ExportFormat = "--export-format";

    /// <summary><c>--export-target host,port,service,user,password,owner</c>: the direct-load target.</summary>
    public const string ExportTarget = "--export-target";

    /// <summary><c>--export-ddl</c>: writes the schema DDL of the owner.</summary>
    public const string ExportDdl = "--export-ddl";

    /// <summary><c>--lob ROW,COLUMN</c>: opens the LOB viewer on a cell of the preview (row from 1).</summary>
    public const string Lob = "--lob";

    /// <summary>File name of the LOB viewer's capture.</summary>
    public const string LobScreenshotFile = "lob_viewer.png";

    /// <summary><c>--sql "SELECT ..."</c>: runs the query on the SQL page.</summary>
    public const string Sql = "--sql";

    /// <summary><c>--lost-data</c>: searches for truncated and dropped tables and previews the first.</summary>
    public const string LostData = "--lost-data";

    /// <summary><c>--report</c>: writes the case report with the demo case below.</summary>
    public const string Report = "--report";

    public const string DemoCustomerName = "Demo Customer";
    public const string DemoCaseNumber = "CASE-0001";
    public const string DemoTechnician = "Technician";
}
