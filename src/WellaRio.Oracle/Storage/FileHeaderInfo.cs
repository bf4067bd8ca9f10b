namespace WellaRio.Oracle.Storage;

/// <summary>
/// The header identity (DbId, ContainerDbId, ContainerId) decides which database a datafile is
/// grouped into.
/// </summary>
public sealed record FileHeaderInfo(
    uint DbId,
    string DbName,
    uint Compatibility,
    int FileNo,
    int RelFileNo,
    int TsNo,
    string TsName,
    uint HeaderBlocks,
    uint RootDba,
    long CheckpointScn,
    uint ContainerId = 0,
    uint ContainerDbId = 0)
{
    /// <summary>
    /// True when this datafile belongs to a container database (the root,
    /// the seed or a PDB).
    /// </summary>
    public bool InContainerDatabase => ContainerId != 0;

    /// <summary>
    /// Compatibility packs the version as 8 bits major, 4 bits next, then 8 bits: 0x0C200000 reads
    /// as "12.2.0".
    /// </summary>
    public string Version => $"{Compatibility >> 24}.{(Compatibility >> 20) & 0xF}.{(Compatibility >> 12) & 0xFF}";
    public int MajorVersion => (int)(Compatibility >> 24);
}
