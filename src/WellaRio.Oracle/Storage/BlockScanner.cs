using System.Buffers;
using System.Buffers.Binary;
using WellaRio.Oracle.Blocks;

namespace WellaRio.Oracle.Storage;

public readonly record struct ScanProgress(long BytesDone, long BytesTotal, string CurrentFile);

public static class BlockScanner
{
    /// <summary>
    /// Reads every block of every file and works out what it is. A block is counted
    /// once whatever its state, so the totals always add up to the size of the data
    /// files however much of the database is wiped out - that is the result.
    ///
    /// parallelFiles is how many files are read and checked at once, so spinning
    /// disks are not made to swap between two files all day. readBytes is how much
    /// is asked of the operating system at a time.
    /// </summary>
    public static BlockMap Scan(IReadOnlyList<OraDataFile> files, IProgress<ScanProgress>? progress = null,
        CancellationToken cancel = default, int parallelFiles = 2, int readBytes = 4 * 1024 * 1024)
    {
        var result = new BlockMap(files.Count);
        var total = files.Sum(f => f.Length);
        long done = 0;
        var reportLock = new object();

        // If cancelled, Parallel.For throws and the partly filled result is not returned.
        Parallel.For(0, files.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelFiles), CancellationToken = cancel }, i =>
        {
            // Each file is scanned into its own map, without locks, and merged in at
            // the end - so threads only ever share the counter for progress.
            var mine = new BlockMap(files.Count);
            // The read size is clamped to between 64 KiB and 256 MiB whatever the caller passes.
            ScanFile(files[i], i, mine, Math.Clamp(readBytes, 65536, 256 * 1024 * 1024), delta =>
            {
                var now = Interlocked.Add(ref done, delta);
                progress?.Report(new ScanProgress(now, total, files[i].Path));
            }, cancel);
            // Merge mutates shared lists, so only one file may merge at a time; the lock also
            // covers writing its slot in Files.
            lock (reportLock)
            {
                result.Merge(mine);
                // The scanned file's counts replace the empty placeholder made by the result's
                // constructor.
                result.Files[i] = mine.Files[i];
            }
        });
        return result;
    }

    private static void ScanFile(OraDataFile file, int index, BlockMap result, int readBytes,
        Action<long> progress, CancellationToken cancel)
    {
        var bs = file.BlockSize;
        // At least one block per read even when a block is larger than readBytes. With 8 KiB
        // blocks and 4 MiB reads this is 512 blocks.
        var perRead = Math.Max(1, readBytes / bs);
        var buf = new byte[perRead * bs];
        var r = result.Files[index];
        var isBig = file.BigEndian;

        for (long block = 0; block < file.BlockCount;)
        {
            cancel.ThrowIfCancellationRequested();
            var read = file.ReadBlocks(block, perRead, buf);
            // A short read advances only past the blocks it read, so the loop ends on a read of
            // zero or at BlockCount.
            if (read == 0) break; // the file ran out of blocks

            for (var k = 0; k < read; k++)
            {
                var n = block + k;
                var h = buf.AsSpan(k * bs, bs);
                if (n == 0)
                {
                    // Block 0 is the file header - it has no checksum or body cache.
                    r.Add(BlockHeader.IsAllZero(h) ? BlockState.Empty
                        : Sane(h) ? BlockState.Good : BlockState.NotOracle, 0);
                    continue;
                }
                var state = BlockHeader.Check(h, isBig, n, file.BigFile);
                r.Add(state, (uint)n);
                // Only good blocks are typed and mapped; a damaged block's first byte is not
                // trusted.
                if (state != BlockState.Good) continue;
                var type = h[0];
                r.TypeCounts[type]++;
                if (type == BlockHeader.TypeData)
                {
                    var (objd, ktbType) = DataBlock.Peek(h, isBig);
                    // Type 6 blocks go to the table or index map by the value Peek returns; other
                    // values are counted by type but not mapped.
                    if (ktbType == 1) result.Add(objd, index, (uint)n);
                    else if (ktbType == 2) result.AddIndex(objd, index, (uint)n);
                }
                else if (type != BlockHeader.TypeUndo && type != BlockHeader.TypeBitmapL1)
                {
                    result.AddType(type, index, (uint)n);
                }
            }
            // Progress counts only the bytes actually read, so a short file finishes below the
            // total.
            progress((long)read * bs);
            block += read;
        }
    }

    /// <summary>The file header carries these two marker bytes, in either order.</summary>
    private static bool Sane(ReadOnlySpan<byte> h) =>
        (h[28] == 0x7D && h[31] == 0x7A) || (h[28] == 0x7A && h[31] == 0x7D);
}
