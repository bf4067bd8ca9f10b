namespace WellaRio.Oracle.Storage;

/// <summary>
/// Words added to the names of grouped databases.
/// </summary>
public static class UiStrings
{
    /// <summary>Suffix of a container database's root (CON_ID 1).</summary>
    public const string SuffixRootCdb = " [CDB root]";
    /// <summary>Suffix of the seed PDB (CON_ID 2).</summary>
    public const string SuffixSeedPdb = " [PDB seed]";
    /// <summary>Group key of files without a folder.</summary>
    public const string NoFolderGroupKey = "";
    /// <summary>Name of a database that only a folder-less group makes up.</summary>
    public const string DefaultDatabaseName = "Database";
}
