using WellaRio.Oracle.Storage;

namespace WellaRio.Oracle.Blocks;

/// <summary>
/// One row piece located through a block's row directory. A logical row
/// is one head piece plus zero or more continuation pieces reachable
/// through NextDba/NextSlot; <see cref="OraRow"/> is the assembled row.
/// </summary>
public readonly record struct RowPiece(
    byte Flags, byte Lock, int ColumnCount, int DataOffset,
    int ClusterKeyIndex, uint NextDba, int NextSlot, bool HasNext)
{
    public bool IsHead => (Flags & RowFlag.Head) != 0;
    public bool IsDeleted => (Flags & RowFlag.Deleted) != 0;
    public bool IsFirst => (Flags & RowFlag.First) != 0;
    public bool IsLast => (Flags & RowFlag.Last) != 0;
    public bool IsClusterKey => (Flags & RowFlag.ClusterKey) != 0;

    public static bool TryRead(ReadOnlySpan<byte> block, bool big, int offset, out RowPiece piece)
    {
        piece = default;
        var limit = block.Length - 4; // block checksum
        if (offset < 0 || offset + 3 > limit) return false;
        var flags = block[offset];
        var lock_ = block[offset + 1];
        var cols = block[offset + 2];
        var p = offset + 3;
        var clusterIdx = -1;
        uint nextDba = 0;
        var nextSlot = 0;
        var hasNext = false;

        if ((flags & RowFlag.ClusterKey) != 0)
        {
            // Cluster key pieces have a fixed 16-byte header and no next-piece pointer, so HasNext
            // stays false.
            p += 16;                 // cluster key header
        }
        else
        {
            if ((flags & RowFlag.ClusterMember) != 0)
                clusterIdx = block[p++];                        // cluster table index
            // A piece that is not a head but has the first flag carries 6 extra header bytes,
            // which are skipped.
            if ((flags & RowFlag.Head) == 0 && (flags & RowFlag.First) != 0)
                p += 6;
            // A piece without the last flag is continued elsewhere, so a 6-byte next-piece address
            // follows.
            if ((flags & RowFlag.Last) == 0)
            {
                if (p + 6 > limit) return false;
                nextDba = Endian.U32(block, p, big: true);       // next piece address: always big-endian
                nextSlot = Endian.U16(block, p + 4, big: true);
                hasNext = true;
                p += 6;
            }
        }
        // DataOffset may equal limit. Columns are bounds-checked again as they are read.
        if (p > limit) return false;

        piece = new RowPiece(flags, lock_, cols, p, clusterIdx, nextDba, nextSlot, hasNext);
        return true;
    }

    /// <summary>Reads the columns of a piece of a compressed block.
    /// Markers below 200 reference an entry of the block's symbol table
    /// (the first table of the block), whose columns are read in turn;
    /// 250 is followed by a two-byte length and the value, 255 is NULL,
    /// and any other marker from 200 on is followed by a value of
    /// marker - 200 bytes.</summary>
    public bool ReadCompressed(ReadOnlySpan<byte> block, bool big, DataBlock layout, OraRow row)
        => ReadCompressedColumns(block, big, layout, row, DataOffset, ColumnCount, 0) >= 0;

    private static int ReadCompressedColumns(ReadOnlySpan<byte> block, bool big,
        DataBlock layout, OraRow row, int p, int columns, int depth)
    {
        var limit = block.Length - 4;
        // Symbol-table entries can reference further entries; depth beyond 8 is treated as
        // malformed, which bounds recursion on cyclic references.
        if (depth > 8) return -1;
        for (var i = 0; i < columns; i++)
        {
            if (p >= limit) return -1;
            var marker = block[p++];
            if (marker == 255)
            {
                row.AppendNull();
            }
            else if (marker >= 200)
            {
                var len = marker - 200;
                if (marker == 250)
                {
                    if (p + 2 > limit) return -1;
                    len = Endian.U16(block, p, big);
                    p += 2;
                }
                if (p + len > limit) return -1;
                row.AppendValue(block.Slice(p, len));
                p += len;
            }
            else
            {
                // Symbol-table entries are rows of table 0; marker indexes within that table's
                // slot range.
                var (columnStart, columnCount) = layout.Table(block, big, 0);
                if (marker >= columnCount) return -1;
                var columnPointer = layout.RowOffset(block, big, columnStart + marker);
                if (columnPointer < 0 || columnPointer + 3 > limit) return -1;

                // Skips 2 bytes of the symbol entry header. Multi-column entries then store their
                // own column count in the next byte.
                var rowPointer = columnPointer + 2;
                var referencedColumns = marker >= layout.MultiColumnTokens(block, big)
                    ? 1 : block[rowPointer++];
                if (ReadCompressedColumns(block, big, layout, row,
                    rowPointer, referencedColumns, depth + 1) < 0)
                    return -1;
            }
        }
        // Returns the position after the last column. Negative means malformed, and row may
        // already hold some appended columns.
        return p;
    }

    /// <summary>Reads the columns of an uncompressed piece: each column is
    /// a length byte followed by its data, where 255 is NULL and 254 means
    /// a two-byte length follows. With <paramref name="preferContinuation"/>
    /// the first column continues the last column of the row.</summary>
    public bool ReadColumns(ReadOnlySpan<byte> block, bool big, OraRow row, bool preferContinuation)
    {
        var limit = block.Length - 4;
        var p = DataOffset;
        for (var i = 0; i < ColumnCount; i++)
        {
            if (p >= limit) return false;
            int marker = block[p++];
            // For the continuing first column, NULL adds nothing, so the previous piece's last
            // column keeps its value.
            if (marker == 255)        { if (i != 0 | !preferContinuation) row.AppendNull(); continue; }
            if (marker == 254)  // length in the next 2 bytes
            {
                if (p + 2 > limit) return false;
                marker = Endian.U16(block, p, big); p += 2;
            }
            if (p + marker > limit) return false;
            var value = block.Slice(p, marker);
            if (i == 0 & preferContinuation) row.AppendToLast(value);
            else row.AppendValue(value);
            p += marker;
        }
        return true;
    }
}
