using WellaRio.Oracle.Storage;

namespace WellaRio.Oracle.Blocks;

/// <summary>
/// Parsed view over an ordinary (uncompressed or compressed) table data
/// block. All offsets are absolute byte offsets into the block buffer.
/// <code>
///   KCBH (20) + KTBBH (24) + ITL[ItlCount] * 24 + KDBH (14) + column
///   directory (if row data is compressed) + table directory + row
///   directory + free space + row data + block checksum (4)
/// </code>
/// Depending on the block format the KDBH may start 8 bytes later; both
/// positions are tried.
/// </summary>
public readonly struct DataBlock
{
    public const int KtbFixed = 24;
    public const int ItlSize = 24;
    public const int KdbhSize = 14;

    public uint ObjD { get; private init; }
    public byte KtbType { get; private init; }
    public int ItlCount { get; private init; }
    public int Kdbh { get; private init; }
    public byte Flag { get; private init; }
    public int TableCount { get; private init; }
    public int RowCount { get; private init; }
    public int FreeSpaceEnd { get; private init; }
    public int TableDir { get; private init; }
    public int RowDir { get; private init; }
    public bool Compressed { get; private init; }
    public bool IsTableData => KtbType == 1;

    /// <summary>Number of leading symbol-table entries of a compressed
    /// block that hold several columns; entries from this index on hold a
    /// single column.</summary>
    public int MultiColumnTokens(ReadOnlySpan<byte> block, bool big)
        => Endian.U16(block, Kdbh + KdbhSize + 2, big);

    /// <summary>Column ordering array stored in the header of a compressed
    /// block. Empty when the block carries none.</summary>
    public ReadOnlySpan<byte> ColumnOrder(ReadOnlySpan<byte> block)
    {
        var cdr = Kdbh + KdbhSize + 6;
        if (!Compressed || cdr + 2 > TableDir) return default;
        var entries = block[cdr];
        // Present only when flag 0x20 is set and the array fits before
        // the table directory.
        if ((block[cdr + 1] & 0x20) == 0 || cdr + 2 + entries > TableDir) return default;
        return block.Slice(cdr + 2, entries);
    }

    /// <summary>KCBH-level type + objd, offset-independent.</summary>
    public static (uint ObjD, byte KtbType) Peek(ReadOnlySpan<byte> block, bool big)
        => (Endian.U32(block, 24, big), block[20]);

    public static bool TryParse(ReadOnlySpan<byte> block, bool big, out DataBlock layout)
    {
        layout = default;
        // Rejects buffers too short to hold the fixed headers or whose first byte is not 6; such
        // blocks are not parsed at all.
        if (block.Length < 128 || block[0] != BlockHeader.TypeData)
            return false;
        if (block[20] != 1) return false; // not a table data block
        var itl = block[36];
        // An ITL count of zero, or one so large that the ITL array, KDBH and checksum cannot fit,
        // means the header bytes are not a data block header.
        if (itl == 0 || 20 + KtbFixed + itl * ItlSize + KdbhSize + 4 > block.Length)
            return false;
        // Flag bits 0x30 decide which of the two KDBH positions is tried first; the other is still
        // tried if the first fails validation.
        var bcp = (block[38] & 0x30) != 0;
        var kdbh = 20 + KtbFixed + itl * ItlSize;
        return TryAt(block, big, kdbh + (bcp ? 8 : 0), itl, out layout)
            || TryAt(block, big, kdbh + (bcp ? 0 : 8), itl, out layout);
    }

    private static bool TryAt(ReadOnlySpan<byte> block, bool big, int kdbh, int itl,
        out DataBlock result)
    {
        result = default;
        // The last 4 bytes are the block checksum, so the fixed KDBH must end before them.
        if (kdbh + KdbhSize > block.Length - 4) return false;
        var flag = block[kdbh];
        var ntab = block[kdbh + 1];
        var nrow = Endian.U16(block, kdbh + 2, big);
        var frSpace = Endian.I16(block, kdbh + 6, big);
        var offTab  = Endian.I16(block, kdbh + 8, big);
        // An empty block has free space starting right after the KDBH, so frSpace must equal the
        // 14-byte header size.
        if (ntab == 0 && nrow == 0) // Empty block
        {
            if (frSpace != KdbhSize || offTab < frSpace || kdbh + offTab > block.Length)
                return false;
        }
        else
        {
            if (ntab == 0 || offTab < 0 || kdbh + offTab > block.Length - 4)
                return false;

            // 4 bytes per table directory entry, then 2 bytes per row
            // directory entry.
            var rowsEnd = KdbhSize + 4 * ntab + 2 * nrow;
            // The directories must end before free space begins, and free space must start inside
            // the block, before the checksum.
            if (frSpace < rowsEnd || kdbh + frSpace > block.Length - 4) return false;
        }

        // Bytes left between the fixed header and the directories hold the
        // column directory of a compressed block, which precedes the table
        // directory.
        var cdr = frSpace - (KdbhSize + 4 * ntab + 2 * nrow);
        // With no compressed column directory cdr is zero; Math.Max keeps a negative value from
        // moving the table directory backwards.
        var rdr = kdbh + KdbhSize + Math.Max(0, cdr);
        var rows = 0;
        for (var i = 0; i < ntab; i++)
        {
            var tabOff = Endian.I16(block, rdr + 4 * i, big);
            var tabSz = Endian.I16(block, rdr + 4 * i + 2, big);
            // Each table's slot range must lie within the row directory; the sizes must also add
            // up to the row count below, so overlapping or missing ranges fail.
            if (tabOff < 0 || tabSz < 0 || tabOff + tabSz > nrow)
                return false;
            rows += tabSz;
        }
        // A mismatch means this KDBH position was wrong, and TryParse falls back to the other one.
        if (rows != nrow) return false;

        result = new DataBlock
        {
            ObjD = Endian.U32(block, 24, big),
            KtbType = block[20],
            ItlCount = itl,
            Kdbh = kdbh,
            Flag = flag,
            TableCount = ntab,
            RowCount = nrow,
            FreeSpaceEnd = offTab,
            TableDir = rdr,
            RowDir = rdr + 4 * ntab,
            Compressed = cdr > 0,
        };
        return true;
    }

    /// <summary>(startSlot, count) for clustered table <paramref name="table"/>.</summary>
    public (int Start, int Count) Table(ReadOnlySpan<byte> block, bool big, int table)
        => (Endian.I16(block, TableDir + 4 * table, big), Endian.I16(block, TableDir + 4 * table + 2, big));

    public int RowOffset(ReadOnlySpan<byte> block, bool big, int slot)
    {
        // The unsigned compare rejects negative slots and slots at or past RowCount with one test.
        if ((uint)slot >= (uint)RowCount) return -1;
        var off = Endian.I16(block, RowDir + 2 * slot, big);
        var abs = Kdbh + off;
        // Row directory offsets are relative to the KDBH; a row must start at or after the free
        // space end and leave room for its 3-byte header before the checksum.
        if (off < FreeSpaceEnd || abs + 3 > block.Length - 4) return -1;
        return abs;
    }
}
