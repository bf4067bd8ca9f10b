namespace WellaRio.UI.ViewModels;

/// <summary>
/// The words the shell shows on its own — tab labels and notices.
/// </summary>
public static class Wording
{
    /// <summary>
    /// A always returns its second argument and ignores the first, so every caption below shows
    /// only its second wording. Editing only the first string changes nothing on screen.
    /// </summary>
    private static string A(string windows, string linux) { return linux; }

    /// <summary>The dictionary brand.</summary>
    public static string ProductName { get { return "vADataStudio"; } }

    /// <summary>The Dashboard's one job.</summary>
    public static string DashboardEmpty
    {
        // The product name here is spelled out, so this sentence does not follow ProductName.
        // Renaming the product means editing each string that names it.
        get { return A("Choose a folder of .DBF files and vADataStudio lists its tables.", "Choose a folder of .DBF files and WellaRio lists its tables."); }
    }

    /// <summary>A tab title.</summary>
    public static string FilesCaption { get { return A("Files", "Files"); } }

    /// <summary>A tab title.</summary>
    public static string VersionCaption { get { return A("Version", "Version"); } }

    /// <summary>A tab title.</summary>
    public static string DictionaryCaption { get { return A("Dictionary", "Dictionary"); } }

    /// <summary>The Open button.</summary>
    public static string OpenTitle { get { return A("Open a VAData data dictionary", "Open an Advantage data dictionary"); } }

    /// <summary>What Open says about itself.</summary>
    public static string OpenIntro
    {
        get { return A("Point this at a source folder and vADataStudio reads the .DBF tables in it.", "Point this at a source folder and WellaRio reads the .DBF tables in it."); }
    }

    /// <summary>The file list.</summary>
    public static string FilesTitle
    {
        get { return A("The tables vADataStudio has read", "The tables WellaRio has read"); }
    }

    /// <summary>A column heading.</summary>
    public static string GroupColumn { get { return A("Group", "Group"); } }

    /// <summary>A column heading.</summary>
    public static string BlockColumn { get { return A("Block", "Block"); } }

    /// <summary>What Damage says about itself.</summary>
    public static string DamageIntro
    {
        get { return A("How much of each table of an opened dictionary is damaged.", "How much of each table of an opened dictionary is damaged."); }
    }

    /// <summary>What Reports says about itself.</summary>
    public static string ReportsIntro
    {
        get { return A("Everything vADataStudio can work out about an opened dictionary.", "Everything WellaRio can work out about an opened dictionary."); }
    }

    /// <summary>True where the product opens dBase sources.</summary>
    public static bool ShowReference { get { return WellaRio.Core.ProductIdentity.OpensDbase; } }

    /// <summary>True where the product opens Oracle sources.</summary>
    public static bool ShowReports { get { return WellaRio.Core.ProductIdentity.OpensOracle; } }

    /// <summary>True where the product opens Oracle sources.</summary>
    public static bool ShowDamage { get { return WellaRio.Core.ProductIdentity.OpensOracle; } }

    /// <summary>Open's hint.</summary>
    public static string OpenHint
    {
        get { return A("Opening reads the folder; it makes nothing in it.", "Opening reads the folder; it makes nothing in it."); }
    }

    /// <summary>The folder-browse dialog's title.</summary>
    public static string PickFolderTitle
    {
        get { return A("Open a folder of .DBF tables", "Open a folder of .DBF tables"); }
    }

    /// <summary>The file-browse dialog's title.</summary>
    public static string PickFilesTitle
    {
        get { return A("Open data dictionaries", "Open data dictionaries"); }
    }

    /// <summary>The file-browse dialog's filter.</summary>
    public static string PickFilesFilter
    {
        // The filter uses the dialog convention of label|patterns pairs, with patterns split by
        // semicolons. Both spellings of the extension are listed so a case-sensitive file system
        // still matches either form. Removing a bar shifts every later label and pattern out of
        // place.
        get { return A("Data dictionaries (*.data)|*.data;*.Data|All files|*.*", "Data dictionaries (*.data)|*.data;*.Data|All files|*.*"); }
    }

    /// <summary>What a dictionary shows when its table listing found nothing.</summary>
    public static string NothingFound
    {
        // The wording covers two cases, a dictionary with no tables and one whose tables are all
        // unreadable, because the listing shows this one notice for both.
        get { return A("An opened dictionary with no tables, or none of which vADataStudio can read at this stage.", "An opened dictionary with no tables, or none of which WellaRio can read at this stage."); }
    }

    /// <summary>What the dictionary page says before there is one.</summary>
    public static string NoneOpened
    {
        get { return A("This is vADataStudio's view of an opened data dictionary. Open one under Files.", "This is WellaRio's view of an opened data dictionary. Open one under Files."); }
    }

    /// <summary>What the Dashboard shows before a run.</summary>
    public static string DashboardIntro
    {
        get { return A("This is vADataStudio's view of the folder you open: which .DBF tables it holds, and what the dictionary knows about them. Scan one to see its tables.", "This is WellaRio's view of the folder you open: which .DBF tables it holds, and what the dictionary knows about them. Scan one to see its tables."); }
    }

    /// <summary>A drop-down's caption.</summary>
    public static string SourceCaption { get { return A("Source", "Files"); } }

    /// <summary>The Scan button.</summary>
    public static string ScanButton { get { return A("Scan", "Scan"); } }

    /// <summary>The list of opened dictionaries.</summary>
    public static string SourcesTitle { get { return A("Dictionaries opened", "Dictionaries opened"); } }

    /// <summary>A column heading.</summary>
    public static string Opened { get { return A("Opened", "Opened"); } }
}
