using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace WellaRio.Oracle.Storage;

/// <summary>Typed view over the first 20 bytes of every database block. Only header logic lives here.</summary>
public readonly record struct BlockHeader(
    byte Type, byte Format, uint Rdba, uint ScnBase, ushort ScnWrap, byte Seq, byte Flags, ushort Checksum, uint Tail)
{
    public const int Size = 20;

    public const byte TypeUndoHeader = 1, TypeUndo = 2, TypeData = 6, TypeFileHeader = 11, TypeSegHeaderUnlimited = 16,
        TypeSegHeaderFreelistGroups = 17, TypeExtentMap = 18, TypeBitmapL1 = 32, TypeBitmapL2 = 33, TypeBitmapL3 = 34,
        TypeSegHeaderAssm = 35, TypeSegHeaderAssmBig = 36, TypeLobSegHeader = 63, TypeLobData = 40;

    /// <summary>
    /// The unsigned shift keeps the file number non-negative even when the top bit is set.
    /// </summary>
    public int RelFile => (int)Rdba >>> 22;          // relative file no in the high 10 bits (small files)
    public uint BlockNo => Rdba & 0x3FFFFF;

    /// <summary>SCN as a 48-bit int: wrap(16) : base(32).</summary>
    public long Scn => ((long)ScnWrap << 32) | ScnBase;

    public static BlockHeader Read(ReadOnlySpan<byte> block, bool big) => new(
        Type: block[0],
        Format: block[1],
        Rdba: Endian.U32(block, 4, big),
        ScnBase: Endian.U32(block, 8, big),
        ScnWrap: Endian.U16(block, 12, big),
        Seq: block[14],
        Flags: block[15],
        Checksum: Endian.U16(block, 16, big),
        Tail: Endian.U32(block, block.Length - 4, big));

    /// <summary>Expected 4-byte tail: low SCN-base word : type : sequence (same endianness as the block).</summary>
    public uint ExpectedTail => ((ScnBase & 0xFFFF) << 16) | ((uint)Type << 8) | Seq;

    /// <summary>Classify a block.</summary>
    public static BlockState Check(ReadOnlySpan<byte> block, bool big, long expectedBlockNo = -1, bool bigFile = false)
    {
        // Zero blocks are checked first, so they are never reported as damaged.
        if (IsAllZero(block)) return BlockState.Empty;
        var h = Read(block, big);
        if ((h.Format & 0x7) != 2 || h.Type > 128) return BlockState.NotOracle;
        // Type 0 is accepted only when the tail matches and the body between header and tail is
        // all zero.
        if (h.Type == 0)   // allocated in intended run but never formatted: must be entirely zero
            return h.Tail == h.ExpectedTail && IsAllZero(block[Size..^4]) ? BlockState.Empty : BlockState.NotOracle;
        // The tail is checked before the address, so a torn write is reported as Fractured rather
        // than Misplaced.
        if (h.Tail != h.ExpectedTail)
            return LooksLikeNoise(block) ? BlockState.NotOracle : BlockState.Fractured;
        // A negative expectedBlockNo skips the placement check. Big files compare the whole Rdba,
        // and file headers are exempt.
        if (expectedBlockNo >= 0
            && (bigFile ? h.Rdba : h.BlockNo) != (uint)expectedBlockNo
            && h.Type != TypeFileHeader)   // small file: relative file# is in the top 10 bits
            return BlockState.Misplaced;
        // The checksum is verified only when flag 0x04 says one was stored.
        if ((h.Flags & 0x04) != 0 && Xor16(block) != 0) return BlockState.ChecksumMismatch;
        return BlockState.Good;
    }

    /// <summary>
    /// XOR of the block as 64-bit words, folded to 16 bits; zero for a block whose checksum is valid.
    /// </summary>
    public static ushort Xor16(ReadOnlySpan<byte> block)
    {
        ulong acc = 0;
        // Whole 8-byte words only; any trailing bytes beyond a multiple of 8 are not included.
        var words = MemoryMarshal.Cast<byte, ulong>(block);
        for (int i = 0; i < words.Length; i++) acc ^= words[i];
        // Folds 64 bits to 16 so every word's bits contribute to the result.
        acc ^= acc >> 32;
        acc ^= acc >> 16;
        return (ushort)acc;
    }

    public static bool IsAllZero(ReadOnlySpan<byte> block) => block.IndexOfAnyExcept((byte)0x00) < 0;

    /// <summary>True when the first 512 bytes hold more than 200 distinct byte values, i.e. the block looks like random noise.</summary>
    private static bool LooksLikeNoise(ReadOnlySpan<byte> block)
    {
        Span<bool> seen = stackalloc bool[256];
        int distinct = 0;
        // Only the first 512 bytes are sampled, which keeps the cost fixed per block.
        var span = block[..Math.Min(512, block.Length)];
        foreach (byte b in span)
        {
            if (!seen[b]) { seen[b] = true; distinct++; }
        }
        return distinct > 200;
    }
}
