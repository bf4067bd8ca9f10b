using System.Buffers.Binary;
using System.Text;

namespace WellaRio.Oracle.Storage;

/// <summary>
/// An Oracle datafile, read block by block. Block size and byte order come from the
/// file-header magic, or are probed from block self-consistency when it is missing.
/// </summary>
public sealed class OraDataFile : IDisposable
{
    public string   Path        => Source.Name;
    public long     Length      => Source.Length;
    public int      BlockSize   { get; }
    public bool     BigEndian   { get; }
    public long     BlockCount  { get; }
    public FileHeaderInfo? Header { get; private set; }

    /// <summary>The file header was missing or unreadable.</summary>
    public bool HeaderDamaged { get; private set; }

    /// <summary>Relative file number — the high 10 bits of every DBA in the file.</summary>
    public int RelFileNo { get; private set; }

    /// <summary>A bigfile tablespace's file: the whole DBA is the block number.</summary>
    public bool BigFile { get; private set; }

    /// <summary>The tablespace this file belongs to, or -1 if unknown.</summary>
    public int  TsNo { get; set; } = -1;
    public string TsName { get; set; } = "";

    private readonly IByteSource Source;

    private OraDataFile(IByteSource source, int blockSize, bool big)
    {
        Source = source;
        BlockSize = blockSize;
        BigEndian = big;
        BlockCount = source.Length / blockSize;
    }

    public static OraDataFile Open(string path) => Open(new FileByteSource(path));

    public static OraDataFile Open(IByteSource source)
    {
        try
        {
            var h = new byte[32];
            source.Read(0, h);

            OraDataFile? file = null;

            // The file-header magic at bytes 28-31 fixes the byte order; the block size
            // then sits at byte 20.
            if (h[28] == 0x7d && h[29] == 0x7c && h[30] == 0x7b && h[31] == 0x7a)
                file = Open(source, Endian.U32(h, 20, false), false);
            else if (h[28] == 0x7a && h[29] == 0x7b && h[30] == 0x7c && h[31] == 0x7d)
                file = Open(source, Endian.U32(h, 20, true), true);

            // With neither magic matching, or a header block size outside BlockSizes, the file is
            // probed instead; throwing here reaches the catch, which disposes the source.
            file ??= Probe(source) ?? throw new InvalidDataException("不是 Oracle 数据文件");
            file.FinishOpen();
            return file;
        }
        catch
        {
            // The source is owned by the file once opened, so on any failure it is disposed here
            // before rethrowing.
            source.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Probe tries sizes in this order and keeps only a strictly higher score, so on a tie the
    /// earlier size wins, 8192 first.
    /// </summary>
    private static readonly int[] BlockSizes = { 8192, 16384, 4096, 32768, 2048 };

    /// <summary>
    /// A block size not in BlockSizes yields null, sending the caller to Probe rather than trusting
    /// a damaged header.
    /// </summary>
    private static OraDataFile? Open(IByteSource source, uint headerSize, bool big) =>
        Array.IndexOf(BlockSizes, (int)headerSize) < 0 ? null : new OraDataFile(source, (int)headerSize, big);

    /// <summary>
    /// Without the header magic, block size and byte order are probed: the candidate
    /// whose sampled blocks most often carry their own block number wins.
    /// </summary>
    private static OraDataFile? Probe(IByteSource source)
    {
        var buf = new byte[32 * 1024];

        (int Size, bool Big, int Score) best = default;
        foreach (var size in BlockSizes)
        {
            var blocks = source.Length / size;
            if (blocks < 2) continue;
            foreach (var big in new[] { false, true })
            {
                var score = 0;

                // 64 probes spread across the file, 32 more stepping 37 blocks from block 128.
                for (var i = 0; i < 96; i++)
                {
                    // The first 64 probes spread over blocks 1 to blocks-2; with 1000 blocks,
                    // probe 32 reads block 1 + 998*32/64 = 500. The rest read 128, 165, 202 and so
                    // on, capped at the last block.
                    var block = i < 64
                        ? 1 + (blocks - 2) * i / 64
                        : Math.Min(blocks - 1, 128 + (i - 64) * 37);
                    var span = buf.AsSpan(0, size);
                    // A short read, such as a truncated tail, simply casts no vote.
                    if (source.Read(block * size, span) != size) continue;
                    if (BlockHeader.Check(span, big) != BlockState.Good) continue;
                    var h = BlockHeader.Read(span, big);
                    // A block counts whether its own block number or its whole DBA equals its
                    // position, so bigfile layouts score as well.
                    if (h.BlockNo == (uint)block || h.Rdba == (uint)block)
                        score++;
                }
                if (score > best.Score) best = (size, big, score);
            }
        }
        // Fewer than three matching blocks is taken as noise, and the file is rejected.
        if (best.Score < 3) return null;

        return new OraDataFile(source, best.Size, best.Big) { HeaderDamaged = true };
    }

    /// <summary>Read one block at its physical offset. Returns false at end of file.</summary>
    public bool ReadBlock(long blockNo, Span<byte> buffer)
    {
        if (blockNo < 0 || blockNo >= BlockCount) return false;
        // Only a full block counts as read; a short read at the end of the file returns false.
        return Source.Read(blockNo * BlockSize, buffer[..BlockSize]) == BlockSize;
    }

    /// <summary>
    /// Read up to <paramref name="count"/> contiguous blocks as one I/O.
    /// Returns the number of blocks actually read.
    /// </summary>
    public int ReadBlocks(long firstBlock, int count, Span<byte> buffer)
    {
        if (firstBlock < 0 || firstBlock >= BlockCount) return 0;
        // The count is clamped so the read never runs past the last whole block.
        count = (int)Math.Min(count, BlockCount - firstBlock);
        var got = Source.Read(firstBlock * BlockSize, buffer[..(count * BlockSize)]);
        // A partial final block is dropped by the integer division.
        return got / BlockSize;
    }

    /// <summary>The DBA a block of this file carries.</summary>
    public uint DbaOf(long blockNo) =>
        BigFile ? (uint)blockNo : ((uint)RelFileNo << 22) | (uint)blockNo;

    // -- internals --

    private void FinishOpen()
    {
        var buf = new byte[BlockSize];
        // Block 1 holds the file header; it must carry type 0x0b and a sound header, though a bad
        // checksum alone is tolerated.
        if (!ReadBlock(1, buf) || buf[0] != BlockHeader.TypeFileHeader
            || BlockHeader.Check(buf, BigEndian) is not (BlockState.Good or BlockState.ChecksumMismatch))
        {
            HeaderDamaged = true;
            // The buffer is reused as scratch space; its contents from the failed read are
            // overwritten.
            DeriveRelFileNo(buf);
            return;
        }

        var be = BigEndian;
        // The misc length is capped at 30 so the ASCII slice starting at 338 stays within its
        // field.
        var miscLen = Math.Min((int)Endian.U16(buf, 336, be), 30);
        Header = new FileHeaderInfo(
            Endian.U32(buf,  28, be),
            Ascii(buf.AsSpan(32, 8)),
            Endian.U32(buf,  24, be),
            Endian.U16(buf,  52, be),
            (int)Endian.U32(buf, 368, be),
            (int)Endian.U32(buf, 332, be),
            Ascii(buf.AsSpan(338, miscLen)),
            Endian.U32(buf,  44, be),
            Endian.U32(buf,  96, be),
            (long)Endian.U64(buf, 484, be) & 0x7FFF_FFFF_FFFF,
            Endian.U32(buf, 468, be),
            Endian.U32(buf, 456, be));

        RelFileNo = Header.RelFileNo;
        // A header file number of 1024 marks a bigfile file, where DbaOf uses the raw block
        // number.
        BigFile = RelFileNo == 1024;
        TsNo = Header.TsNo;
        TsName = Header.TsName;
    }

    /// <summary>
    /// With no readable file header, the file number is voted on by intact blocks whose
    /// DBA matches their position. Blocks numbered beyond the 22-bit cap, or carrying
    /// file number 0, vote for a bigfile file.
    /// </summary>
    private void DeriveRelFileNo(byte[] buf)
    {
        var votes = new Dictionary<int, int>();
        var bigVotes = 0;

        // About 512 evenly spaced samples, and sampling stops after 64 votes, so large files cost
        // no more than small ones.
        var stride = Math.Max(1, BlockCount / 512);
        for (var block = 2L; block < BlockCount && votes.Values.Sum() + bigVotes < 64; block += stride)
        {
            // Only blocks whose header checks fully good vote; a checksum mismatch is skipped
            // here.
            if (!ReadBlock(block, buf) || BlockHeader.Check(buf, BigEndian) != BlockState.Good) continue;

            var h = BlockHeader.Read(buf, BigEndian);
            if (h.Rdba == (uint)block && block >= 1 << 22 ||
                h.Rdba == (uint)block && h.RelFile == 0)
                bigVotes++;
            else if (h.BlockNo == (uint)block)
                votes[h.RelFile] = votes.GetValueOrDefault(h.RelFile) + 1;
        }

        // With no votes, DefaultIfEmpty yields a zero value, so any bigfile vote wins.
        if (bigVotes > votes.DefaultIfEmpty().Max(v => v.Value))
        {
            BigFile = true;
            RelFileNo = 1024;
            return;
        }

        // With no votes at all, RelFileNo stays 0.
        if (votes.Count > 0)
            RelFileNo = votes.MaxBy(v => v.Value).Key;
    }

    private static string Ascii(ReadOnlySpan<byte> b)
    {
        var i = b.IndexOf((byte)0);
        return Encoding.ASCII.GetString(i < 0 ? b : b[..i]).TrimEnd();
    }

    public void Dispose() => Source.Dispose();
}
