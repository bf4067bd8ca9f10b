/*
 * Collects one result object per scanned data file, plus three lookups that map a table object, an
 * index object or a block type byte to runs of consecutive blocks. Maps built separately are
 * combined with Merge. Write and Read move the three lookups through a binary stream in a fixed
 * order; the per file results are not part of that stream.
 */
namespace WellaRio.Oracle.Storage;

/// <summary>
/// Per file results plus, across all files, the blocks that belong to each table
/// and index.
/// </summary>
public sealed class BlockMap
{
    private readonly FileScanResult[] files;
    /// <summary>
    /// Table, index and type lookups share one shape: each key maps to its block runs in the order
    /// they were added.
    /// </summary>
    private readonly Dictionary<uint, List<BlockRun>> tableBlocks = new();
    private readonly Dictionary<uint, List<BlockRun>> indexBlocks = new();
    private readonly Dictionary<byte, List<BlockRun>> blocksByType = new();

    public BlockMap(int fileCount)
    {
        files = new FileScanResult[fileCount];
        for (var i = 0; i < fileCount; i++) files[i] = new FileScanResult();
    }

    public FileScanResult[] Files => files;
    public IReadOnlyCollection<uint> TableObjects => tableBlocks.Keys;
    public IReadOnlyCollection<uint> IndexObjects => indexBlocks.Keys;

    /// <summary>Blocks in file order - scanning along these reads each file mostly forwards.</summary>
    public IReadOnlyList<BlockRun> TableBlocks(uint objd) =>
        tableBlocks.TryGetValue(objd, out var runs) ? runs : Array.Empty<BlockRun>();

    public IReadOnlyList<BlockRun> IndexBlocks(uint objd) =>
        indexBlocks.TryGetValue(objd, out var runs) ? runs : Array.Empty<BlockRun>();

    /// <summary>All blocks of one type, across every file.</summary>
    public IReadOnlyList<BlockRun> BlocksOfType(byte type) =>
        blocksByType.TryGetValue(type, out var runs) ? runs : Array.Empty<BlockRun>();

    /// <summary>
    /// Counts blocks, not runs, so runs of 3 and 1 give 4; index runs are left out and an unknown
    /// object gives 0.
    /// </summary>
    public long BlockCount(uint objd) => TableBlocks(objd).Sum(r => r.Count);

    internal void Add(uint objd, int file, uint number)
        => Add(tableBlocks, objd, file, number);

    internal void AddIndex(uint objd, int file, uint number)
        => Add(indexBlocks, objd, file, number);

    internal void AddType(byte type, int file, uint number)
        => Add(blocksByType, type, file, number);

    /// <summary>
    /// Extends the key's last run when the block is the next number in the same file, and otherwise
    /// starts a run of one. For example, blocks 10, 11 and 12 of file 0 give one run of 3 from 10,
    /// and block 14 then opens a second run. Blocks that come out of order or repeat are neither
    /// merged nor rejected.
    /// </summary>
    private static void Add<T>(Dictionary<T, List<BlockRun>> map, T key, int file, uint number) where T : notnull
    {
        if (!map.TryGetValue(key, out var runs)) map[key] = runs = new List<BlockRun>(1);
        if (runs.Count > 0)
        {
            var last = runs[^1];
            if (last.File == file && last.Start + last.Count == number)
            {
                runs[^1] = last with { Count = last.Count + 1 };
                return;
            }
        }
        runs.Add(new BlockRun(file, number, 1));
    }

    internal void Write(BinaryWriter w)
    {
        Write(w, tableBlocks, static (w, k) => w.Write(k));
        Write(w, indexBlocks, static (w, k) => w.Write(k));
        Write(w, blocksByType, static (w, k) => w.Write(k));
    }

    /// <summary>
    /// Must read the three maps in the order Write wrote them; a key that is already present is
    /// replaced.
    /// </summary>
    internal void Read(BinaryReader r)
    {
        Read(r, tableBlocks, static r => r.ReadUInt32());
        Read(r, indexBlocks, static r => r.ReadUInt32());
        Read(r, blocksByType, static r => r.ReadByte());
    }

    private static void Write<T>(BinaryWriter w, Dictionary<T, List<BlockRun>> map,
        Action<BinaryWriter, T> writeKey) where T : notnull
    {
        // Each map is written as its key count, then for each key the key, its run count and each
        // run as file, start and count.
        w.Write(map.Count);
        foreach (var (key, runs) in map)
        {
            writeKey(w, key);
            w.Write(runs.Count);
            foreach (var run in runs) { w.Write(run.File); w.Write(run.Start); w.Write(run.Count); }
        }
    }

    private static void Read<T>(BinaryReader r, Dictionary<T, List<BlockRun>> map,
        Func<BinaryReader, T> readKey) where T : notnull
    {
        var n = r.ReadInt32();
        for (var i = 0; i < n; i++)
        {
            var key = readKey(r);
            var m = r.ReadInt32();
            var runs = new List<BlockRun>(m);
            for (var j = 0; j < m; j++) runs.Add(new BlockRun(r.ReadInt32(), r.ReadUInt32(), r.ReadUInt32()));
            map[key] = runs;
        }
    }

    /// <summary>
    /// Runs are appended after the existing runs of the same key without being joined, so adjacent
    /// runs coming from two maps stay separate.
    /// </summary>
    internal void Merge(BlockMap other)
    {
        Merge(tableBlocks, other.tableBlocks);
        Merge(indexBlocks, other.indexBlocks);
        Merge(blocksByType, other.blocksByType);
    }

    private static void Merge<T>(Dictionary<T, List<BlockRun>> into, Dictionary<T, List<BlockRun>> from) where T : notnull
    {
        foreach (var (key, runs) in from)
        {
            // A key that is new here takes the other map's list instance itself, so a later change
            // to that list shows in both maps.
            if (into.TryGetValue(key, out var existing)) existing.AddRange(runs);
            else into[key] = runs;
        }
    }
}
