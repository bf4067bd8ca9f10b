/*
 * Turns a row's LOB locator into a LobHandle and then streams the LOB's bytes out of the data
 * files. Open checks the locator and passes it to OpenBasic or OpenSecure, which read either
 * inline bytes or a list of block extents and a total length. CopyTo writes inline bytes directly;
 * otherwise WriteBlocks walks the extents, fetching each block through TryGetBlock and copying its
 * payload until the length is used up. For BasicFile LOBs longer than the locator's extents,
 * BuildIndirectIndex scans the LOB index once per dictionary object and caches the extra chunk
 * addresses. TryGetBlock always reads into the shared Block buffer, so each span it returns is
 * only valid until its next call.
 */
using System.Buffers.Binary;
using System.Text;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Lobs;

/// <summary>
/// Reads LOBs from the data files by their locators. Supports BasicFile
/// LOBs (inline data or extent lists, extended through the LOB index) and
/// SecureFile LOBs with inline data or an extent list in the locator.
/// </summary>
public sealed class LobReader
{
    /// <summary>
    /// BasicFile payload starts at byte 56 and a block loses 60 bytes in total, so an 8192-byte
    /// block carries 8132 LOB bytes.
    /// </summary>
    private const int HdrSizeClassic = 56;
    private const int DataSizeClassic = 60;
    /// <summary>
    /// Per-block overhead assumed for SecureFile blocks when sizing the extent check in OpenSecure
    /// and the zero fill for unreadable blocks.
    /// </summary>
    private const int DataSizeSecure = 132;
    private const int SecureMinKey = 44;
    private const int SecureEntry = 24;
    private const int SecureHdrOff = 36;
    private const int SecureLevelOff = 20;

    private readonly OraDatabase Db;
    private readonly OraDictionary? Dict;
    /// <summary>
    /// Cache from dictionary object to every LOB index entry, keyed by LOB id; filled lazily by
    /// IndirectIndex.
    /// </summary>
    private readonly Dictionary<OraLob, Dictionary<IndexKey, List<IndirectHit>>> _indirect = new();
    /// <summary>
    /// One reusable read buffer, grown to the largest block size seen and never shrunk.
    /// </summary>
    private byte[] Block = Array.Empty<byte>();

    public LobReader(OraDatabase db, OraDictionary? dict)
    {
        Db = db; Dict = dict;
    }

    /// <summary>
    /// Falls back to UTF-16BE for the national set and UTF-8 otherwise when no dictionary is
    /// present; any multibyte character set is decoded as UTF-16BE instead.
    /// </summary>
    public Encoding TextEncoding(LobHandle lob, bool national)
    {
        var enc = national
            ? (Dict?.NationalCharset ?? OraCharset.Utf16Be)
            : (Dict?.Charset ?? OraCharset.Utf8);
        return OraCharset.IsMultiByte(enc)
            ? OraCharset.Utf16Be
            : enc;
    }

    /// <summary>
    /// Buffers the whole LOB in memory, decodes it and re-encodes it as UTF-8; the text is written
    /// even when the copy was incomplete, and only the return value reports that.
    /// </summary>
    public bool CopyText(LobHandle lob, bool national, Stream output)
    {
        using var ms = new MemoryStream();
        bool ok = CopyTo(lob, ms);
        // GetBuffer avoids a copy, and the explicit length keeps the unused tail of the buffer out
        // of the decode.
        var text = TextEncoding(lob, national).GetString(ms.GetBuffer(), 0, (int)ms.Length);
        var bytes = Encoding.UTF8.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
        return ok;
    }

    /// <summary>
    /// Returns true only when every block was found and exactly Length bytes were produced; null,
    /// damaged or unsupported handles write nothing.
    /// </summary>
    public bool CopyTo(LobHandle lob, Stream output)
    {
        if (lob.Status != LobStatus.Ok)
        {
            return false;
        }

        if (lob.Inline is not null)
        {
            output.Write(lob.Inline, 0, lob.Inline.Length);
            return true;
        }

        // Remaining counts down to zero and caps the last block, so padding in the final block is
        // never written.
        long remaining = lob.Length;
        bool ok = true;
        foreach (var (dba, count) in lob.Extents)
        {
            if (remaining <= 0)
            {
                break;
            }

            ok &= WriteBlocks(lob, dba, count, output, ref remaining);
        }

        // Extents beyond those in the locator (BasicFile only) live in LOB
        // index entries keyed by the 10-byte LobId.
        if (remaining > 0 && !lob.SecureFile)
        {
            // Index chunks must continue right after the locator's extents with no gap; 12 locator
            // extents mean the first usable entry has chunk number 12.
            uint nextChunk = lob.ExtentsUsed;
            // Chunk 0's entry holds the inode that OpenBasic uses when the locator has none, not
            // data addresses, so it is filtered out here.
            var rows = (IndirectIndex(lob.Meta, lob.LobId) ?? [])
                .Where(p => p.BlockNo >= lob.ExtentsUsed && p.BlockNo != 0)
                .OrderBy(p => p.BlockNo);
            foreach (var entry in rows)
            {
                // A missing chunk number ends the walk, and the shortfall then shows up as
                // remaining > 0 in the result.
                if (entry.BlockNo != nextChunk)
                {
                    break;
                }

                // Each 32-byte entry holds up to eight addresses, each starting one chunk; an
                // entry for chunk 12 with eight addresses advances nextChunk to 20, which the next
                // entry must carry.
                for (int o = 0; o + 4 <= entry.Indirect.Length && remaining > 0; o += 4)
                {
                    uint dba = BinaryPrimitives.ReadUInt32BigEndian(entry.Indirect.AsSpan(o));
                    if (dba == 0)
                    {
                        break;
                    }
                    ok &= WriteBlocks(lob, dba, lob.ChunkBlocks, output, ref remaining);
                    nextChunk++;
                }
            }
        }
        return ok && remaining == 0;
    }

    /// <summary>
    /// Copies up to count consecutive block addresses starting at firstDba and returns false if any
    /// block could not be fetched.
    /// </summary>
    private bool WriteBlocks(LobHandle lob, uint firstDba, int count, Stream output, ref long remaining)
    {
        bool ok = true;
        for (int i = 0; i < count && remaining > 0; i++)
        {
            if (!TryGetBlock(lob, firstDba + (uint)i, out var buf, out bool big))
            {
                // Unreachable block: emit zeros (size-safe).
                int miss = (int)Math.Min(remaining,
                    (buf.Length > 0 ? buf.Length : 8192) - (lob.SecureFile ? DataSizeSecure : DataSizeClassic));
                output.Write(new byte[miss], 0, miss);
                remaining -= miss;
                ok = false;
                continue;
            }
            // A SecureFile header grows with the entry count byte at offset 36: 44 + 24·n + 60,
            // which is 128 for one entry.
            int hdr = lob.SecureFile
                ? SecureMinKey + SecureEntry * buf[SecureHdrOff] + 60
                : HdrSizeClassic;
            int len;
            if (lob.SecureFile)
            {
                // The payload length word sits just before the payload; TryGetBlock already
                // required hdr + 4 below the block length, so the cap stays positive.
                int size = hdr - 4;
                len = (int)Math.Min(Endian.U32(buf, size, big), (uint)(buf.Length - hdr - 4));
            }
            else
            {
                len = buf.Length - DataSizeClassic;
            }
            len = (int)Math.Min(len, remaining);
            output.Write(buf.Slice(hdr, len));
            remaining -= len;
        }
        return ok;
    }

    /// <summary>
    /// Tries the LOB's tablespaces in order and takes the first where the address resolves, the
    /// block reads, its header is good or only fails the checksum, and it carries this LOB's id.
    /// </summary>
    private bool TryGetBlock(LobHandle lob, uint dba, out Span<byte> buf, out bool big)
    {
        buf = default;
        big = false;
        foreach (int ts in lob.TsNos)
        {
            if (!Db.Resolve(ts, dba, out int fi, out long offset))
            {
                continue;
            }
            var df = Db.Files[fi];
            if (Block.Length < df.BlockSize)
            {
                Block = new byte[df.BlockSize];
            }
            buf = Block.AsSpan(0, df.BlockSize);
            big = df.BigEndian;
            if (!df.ReadBlock(offset, buf))
            {
                continue;
            }
            var st = BlockHeader.Check(buf, big, offset, df.BigFile);
            if (st is not (BlockState.Good or BlockState.ChecksumMismatch))
            {
                continue;
            }
            if (lob.SecureFile)
            {
                // SecureFile data blocks are type 6 with 5 at offset 20; the
                // LobId sits 44 bytes before the payload length word.
                int size = SecureMinKey + SecureEntry * buf[SecureHdrOff] + 60;
                // For SecureFile the id is compared at the header size minus 44, using the same
                // header size formula as WriteBlocks.
                if (buf[0] == BlockHeader.TypeData && buf[SecureLevelOff] == 5 &&
                    size + 4 < buf.Length &&
                    buf.Slice(size - SecureMinKey, 10).SequenceEqual(lob.LobId))
                {
                    return true;
                }
                continue;
            }
            // BasicFile data blocks carry the 10-byte LOB id at offset 24.
            if (buf[0] == BlockHeader.TypeLobData && buf.Slice(24, 10).SequenceEqual(lob.LobId))
            {
                return true;
            }
        }
        return false;
    }

    private int ClassicDataSize(List<int> tsNos)
    {
        return BlockSize(tsNos) - DataSizeClassic;
    }

    private int SecureDataSize(List<int> tsNos)
    {
        return BlockSize(tsNos) - DataSizeSecure;
    }

    /// <summary>
    /// Uses the first data file found for the first listed tablespace that has one; 0 when none
    /// match, which both Open paths report as Damaged.
    /// </summary>
    private int BlockSize(List<int> tsNos)
    {
        foreach (int ts in tsNos)
        {
            foreach (var f in Db.Files)
            {
                if (f.TsNo == ts)
                {
                    return f.BlockSize;
                }
            }
        }
        return 0;
    }

    /// <summary>Extended classic extents: the full index scan is decoded
    /// once per object and cached.</summary>
    private List<IndirectHit>? IndirectIndex(OraLob? info, byte[] id)
    {
        // Null when there is no dictionary definition or no block map; otherwise the object is
        // scanned on first use and later lookups only hit the cache.
        if (info is null || Db.Map is null)
        {
            return null;
        }
        if (!_indirect.TryGetValue(info, out var idx))
        {
            _indirect[info] = idx = BuildIndirectIndex(info);
        }
        // Null when the index holds no entry for this LOB id.
        return idx.GetValueOrDefault(IndexKey.FromLob(id));
    }

    /// <summary>
    /// Reads every block of each index data object and keeps only leaf blocks of that object with
    /// 32-byte entry data.
    /// </summary>
    private Dictionary<IndexKey, List<IndirectHit>> BuildIndirectIndex(OraLob lob)
    {
        var idx = new Dictionary<IndexKey, List<IndirectHit>>();
        foreach (uint objd in lob.IndexDataObjs)
        {
            foreach (var run in Db.Map!.IndexBlocks(objd))
            {
                var df = Db.Files[run.File];
                var buf = new byte[df.BlockSize];
                for (uint i = 0; i < run.Count; i++)
                {
                    if (!df.ReadBlock(run.Start + i, buf) ||
                        !IndexLeaf.TryParse(buf, df.BigEndian, out var leaf) || !leaf.IsLeaf ||
                        leaf.DataSize != 32 || leaf.ObjD != objd)
                    {
                        continue;
                    }
                    for (int k = 0; k < leaf.EntryCount; k++)
                    {
                        int o = leaf.EntryOffset(buf, df.BigEndian, k);
                        // The entry must end at least 4 bytes before the end of the block; entries
                        // with the low bit of their first byte set are skipped.
                        if (o < 0 || o + 2 + 32 + 16 > buf.Length - 4 ||
                            (buf[o] & 1) != 0 || buf[o + 34] != 0x0a || buf[o + 45] != 4)
                        {
                            continue;
                        }
                        var key = IndexKey.FromLob(buf.AsSpan(o + 35, 10));
                        if (!idx.TryGetValue(key, out var list))
                        {
                            // One LOB has one entry per chunk group, so hits are appended in scan
                            // order; CopyTo sorts them by chunk number.
                            idx[key] = list = new List<IndirectHit>(1);
                        }
                        list.Add(new IndirectHit(BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(o + 46)),
                            buf.AsSpan(o + 2, 32).ToArray()));
                    }
                }
            }
        }
        return idx;
    }

    /// <summary>
    /// Packs the 10-byte id into a ulong and a ushort so keys compare by value; byte array keys
    /// would compare by reference.
    /// </summary>
    private readonly record struct IndexKey(ulong B, ushort I)
    {
        public static IndexKey FromLob(ReadOnlySpan<byte> id) =>
            new(BinaryPrimitives.ReadUInt64BigEndian(id), BinaryPrimitives.ReadUInt16BigEndian(id[8..]));
    }

    private sealed record IndirectHit(uint BlockNo, byte[] Indirect);

    /// <summary>Opens a LOB from the locator stored in the row.</summary>
    public LobHandle Open(ReadOnlySpan<byte> locator, OraLob? info, int tableTsNo)
    {
        // An empty locator means a NULL LOB; a locator too short to hold the id is Damaged.
        if (locator.Length == 0)
        {
            return new LobHandle { Status = LobStatus.Null };
        }
        if (locator.Length < 20)
        {
            return new LobHandle { Status = LobStatus.Damaged };
        }

        // The top bit of byte 7 selects SecureFile, and bytes 10 to 19 are the LOB id used for
        // index lookups and block checks.
        bool secure = (locator[7] & 0x80) != 0;
        var id = locator.Slice(10, 10).ToArray();
        // Falls back to the table's tablespace when the dictionary lists none.
        var tsNos = info is { TsNos.Count: > 0 }
            ? info.TsNos : new List<int> { tableTsNo };

        return !secure
            ? OpenBasic(locator.Length > 20 ? locator.Slice(20) : default, id, info, tsNos)
            : OpenSecure(locator, id, info, tsNos);
    }

    private LobHandle OpenBasic(ReadOnlySpan<byte> inode, byte[] id, OraLob? info, List<int> tsNos)
    {
        var extents = new List<uint>();
        uint used = 0;
        if (inode.Length == 0)
        {
            // No inode in the locator: take it from the LOB index entry
            // for chunk 0.
            var entry = IndirectIndex(info, id)?.FirstOrDefault(p => p.BlockNo == 0);
            if (entry?.Indirect is null)
            {
                // Unreadable when no dictionary definition exists; Missing when there is one but
                // no chunk 0 entry or no block map.
                return new LobHandle { Status = info is null ? LobStatus.Unreadable : LobStatus.Missing, LobId = id };
            }
            inode = entry.Indirect;
        }
        if (inode.Length < 16)
        {
            return new LobHandle { Status = LobStatus.Damaged, LobId = id };
        }
        // Inode layout: flag at byte 2, a 32-bit full-block count at 4, a 16-bit trailing byte
        // count at 8, addresses from 16.
        byte flag = inode[2];
        ulong bytes = BinaryPrimitives.ReadUInt32BigEndian(inode[4..]);
        int inline = BinaryPrimitives.ReadUInt16BigEndian(inode[8..]);
        var rest = inode[16..];

        if ((flag & 0x08) != 0)
        {
            // Flag 0x08 marks inline data, valid only with a zero block count and enough bytes to
            // hold the trailing count.
            return bytes == 0 && inline <= rest.Length
                ? new LobHandle { Status = LobStatus.Ok, Length = inline, Inline = rest[..inline].ToArray(), LobId = id }
                : new LobHandle { Status = LobStatus.Damaged, LobId = id };
        }

        // Addresses run until a zero word or the end of the inode; their count becomes
        // ExtentsUsed, where CopyTo resumes in the index.
        for (int o = 0; o + 4 <= rest.Length; o += 4)
        {
            uint dba = BinaryPrimitives.ReadUInt32BigEndian(rest[o..]);
            if (dba == 0)
            {
                break;
            }
            extents.Add(dba);
            used++;
        }
        int bs = ClassicDataSize(tsNos);
        if (bs <= 0)
        {
            return new LobHandle { Status = LobStatus.Damaged, LobId = id };
        }
        // Length is full blocks times payload per block plus the trailing bytes: 3 blocks of 8132
        // and 100 bytes give 24496.
        var handle = new LobHandle
        {
            Status = LobStatus.Ok, Length = (long)bytes * bs + inline,
            LobId = id, TsNos = tsNos, ChunkBlocks = info?.ChunkBlocks ?? 1,
            Meta = info, ExtentsUsed = used
        };
        foreach (var e in extents)
        {
            handle.Extents.Add((e, handle.ChunkBlocks));
        }
        return handle;
    }

    private LobHandle OpenSecure(ReadOnlySpan<byte> locator, byte[] id, OraLob? info, List<int> tsNos)
    {
        var damaged = new LobHandle { Status = LobStatus.Damaged, LobId = id, SecureFile = true };
        if (locator.Length < 28)
        {
            return damaged;
        }

        // The low nibble plus 2 gives the width of the big-endian length (2 to 17, over 8 is
        // rejected); the high nibble selects the layout.
        byte b = locator[26];
        int sizeW = (b & 0x0f) + 2;
        int o = 27;
        if (sizeW > 8 || o + sizeW + 1 > locator.Length)
        {
            return damaged;
        }
        long length = 0;
        for (int i = 0; i < sizeW; i++)
        {
            length = length << 8 | locator[o + i];
        }
        // Eight bytes with the top bit set read as a negative length, which no LOB has.
        if (length < 0)
        {
            return damaged;
        }
        o += sizeW;

        switch (b & 0xf0)
        {
            case 0x00:  // securefile inline data
                // One byte after the length is skipped; with b = 0x01 the length is bytes 27 to 29
                // and data starts at 31.
                o++;
                return o + length > locator.Length ? damaged : new LobHandle
                {
                    Status = LobStatus.Ok, Length = length, SecureFile = true,
                    LobId = id, Inline = locator.Slice(o, (int)length).ToArray()
                };
            case 0x20:  // securefile extent list
                if (o + 2 > locator.Length)
                {
                    return damaged;
                }
                // The byte after the length is skipped and the next one holds the extent count
                // minus one.
                int count = locator[o + 1] + 1;
                o += 2;
                var h = new LobHandle { Status = LobStatus.Ok, Length = length, SecureFile = true, LobId = id, TsNos = tsNos, Meta = info };
                long extLen = 0;
                for (int i = 0; i < count; i++)
                {
                    if (o + 6 > locator.Length)
                        return damaged;
                    // flag byte, dba, then a block count whose width follows
                    // from the flag's high nibble
                    byte extHi = locator[o];
                    uint dba = BinaryPrimitives.ReadUInt32BigEndian(locator.Slice(o + 1));
                    // A flag of 0x20 gives a 2-byte block count and 0x00 gives 1 byte.
                    int nc = 1 + ((extHi >> 4) & 0x0f) / 2;
                    if (o + 5 + nc > locator.Length)
                        return damaged;
                    int cnt = 0;
                    for (int j = 0; j < nc; j++)
                    {
                        cnt = (cnt << 8) | locator[o + 5 + j];
                    }
                    if (cnt <= 0)
                    {
                        return damaged;
                    }
                    h.Extents.Add((dba, cnt));
                    extLen += cnt;
                    o += 5 + nc;
                }
                int bs = SecureDataSize(tsNos);
                // The extents must hold at least Length payload bytes, otherwise the locator is
                // Damaged.
                return bs > 0 && extLen * bs >= length ? h : damaged;
            default: // other layouts are not supported
                // Length is kept so callers can still report the LOB's size.
                return new LobHandle { Status = LobStatus.Unsupported, Length = length, SecureFile = true, LobId = id };
        }
    }
}
