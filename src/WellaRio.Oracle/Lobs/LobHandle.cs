using WellaRio.Oracle.Dictionary;

namespace WellaRio.Oracle.Lobs;

/// <summary>
/// Describes one LOB as opened from a row locator. Only a handle with Status Ok is read; when
/// Inline is set, it is the whole value and Extents is ignored.
/// </summary>
public sealed class LobHandle
{
    public LobStatus Status { get; init; }
    public long Length { get; init; }
    /// <summary>SecureFile versus BasicFile locator.</summary>
    public bool SecureFile { get; init; }
    /// <summary>
    /// Holds the complete value when the data lives in the locator or the chunk-0 index entry.
    /// </summary>
    public byte[]? Inline { get; init; }
    /// <summary>(relative dba, block count) tuples (tsn-local).</summary>
    public List<(uint RelDba, int Blocks)> Extents { get; } = new();
    /// <summary>Tablespaces to try when resolving a block address.</summary>
    public List<int> TsNos { get; init; } = new();
    /// <summary>The 10-byte LOB id — the LOB index key and the id checked
    /// in every data block.</summary>
    public byte[] LobId { get; init; } = Array.Empty<byte>();
    /// <summary>Chunk size in blocks; defaults to 1.</summary>
    internal int ChunkBlocks { get; init; } = 1;
    /// <summary>The dictionary definition, when the object is known.
    /// Carries the index objects scanned for extended extents.</summary>
    internal OraLob? Meta { get; init; }
    /// <summary>Number of extents listed in the locator itself.</summary>
    internal uint ExtentsUsed { get; init; }
}
