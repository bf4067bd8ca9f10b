using WellaRio.Oracle.Storage;

namespace WellaRio.Oracle.Blocks;

/// <summary>
/// Parsed view over a b-tree index block. Leaf blocks are chained through
/// <see cref="NextLeaf"/>; their entries are reached through the slot
/// array that follows the leaf header.
/// </summary>
public readonly struct IndexLeaf
{
    /// <summary>Size of the index block header.</summary>
    const int KdxbhSize = 16;
    /// <summary>Size of the leaf header that precedes the slot array.</summary>
    const int KdxlfSize = 20;

    public uint ObjD { get; private init; }
    /// <summary>Offset of the index block header.</summary>
    public int Base { get; private init; }
    /// <summary>Block level; leaf blocks are level 0.</summary>
    public int Level { get; private init; }
    /// <summary>Index block flags; see <see cref="IsIot"/>.</summary>
    public byte OpCode { get; private init; }
    /// <summary>Number of key columns the entries declare.</summary>
    public int KeyColumns { get; private init; }
    public int EntryCount { get; private init; }
    /// <summary>Per-entry data size stored in the leaf header (0 on
    /// branch blocks).</summary>
    public int DataSize { get; private init; }
    public uint NextLeaf { get; private init; }
    public bool IsLeaf => Level == 0;
    /// <summary>Index-organized table index.</summary>
    public bool IsIot => (OpCode & 3) != 0 || (OpCode & 0x10) != 0;

    public static bool TryParse(ReadOnlySpan<byte> block, bool big, out IndexLeaf leaf)
    {
        leaf = default;
        if (block.Length < 256
            || block[0] != BlockHeader.TypeData
            || block[20] != 2)
            return false;
        // Same ITL count byte as in data blocks; the index header follows 44 bytes of fixed header
        // plus 24 bytes per ITL entry.
        var itl = block[36];
        if (itl == 0) return false;
        var kdxbhOff = 44 + itl * DataBlock.ItlSize;
        var bcp = (block[38] & 0x30) != 0;
        // As in DataBlock, flag bits 0x30 pick which of the two header positions is tried first.
        return TryAt(block, big, kdxbhOff + (bcp ? 8 : 0), out leaf)
            || TryAt(block, big, kdxbhOff + (bcp ? 0 : 8), out leaf);
    }

    private static bool TryAt(ReadOnlySpan<byte> block, bool big, int kdxbh, out IndexLeaf leaf)
    {
        leaf = default;
        if (kdxbh + KdxbhSize + KdxlfSize > block.Length - 4) return false;
        var level = block[kdxbh];
        var entries = Endian.U16(block, kdxbh + 8, big);
        var firstUsed = Endian.U16(block, kdxbh + 10, big);
        var etbh = Endian.U16(block, kdxbh + 12, big);
        // Level above 24, a header size past the block end, or first used byte beyond header plus
        // 2 with entries present means this is not a valid index header.
        if (level > 24 || kdxbh + etbh > block.Length
            || firstUsed > etbh + 2 && entries > 0)
            return false;
        if (level == 0)
        {
            // The slot array ends at the first used byte.
            if (firstUsed != 36 + 2 * entries && !(entries == 0 && firstUsed == 0 && etbh == 0))
                return false;
        }
        else if (firstUsed < KdxbhSize || entries > block.Length / 4)
            return false;

        leaf = new IndexLeaf
        {
            ObjD = Endian.U32(block, 24, big),
            Base = kdxbh,
            Level = level,
            OpCode = block[kdxbh + 2],
            KeyColumns = block[kdxbh + 3],
            EntryCount = entries,
            DataSize = level == 0 ? block[kdxbh + KdxbhSize + 12] : 0,
            NextLeaf = level == 0 ? Endian.U32(block, kdxbh + KdxbhSize + 4, big) : 0,
        };
        return true;
    }

    /// <summary>Absolute byte offset of the `index`-th entry.</summary>
    public int EntryOffset(ReadOnlySpan<byte> block, bool big, int index)
    {
        if ((uint)index >= (uint)EntryCount) return -1;
        // Slot values are relative to Base, so adding Base gives the absolute entry offset.
        var off = Base + Endian.U16(block, Base + KdxbhSize + KdxlfSize + 2 * index, big);
        // Returns -1 when the entry's first 2 bytes would reach into the checksum.
        return off + 2 <= block.Length - 4 ? off : -1;
    }
}
