using System.Buffers;

namespace WellaRio.Oracle.Blocks;

/// <summary>
/// One logical row assembled from a head piece plus any continuation
/// pieces, with a growable flat buffer for zero-copy column access.
/// Do not retain references to <see cref="this[int]"/> spans beyond the
/// next <see cref="Reset"/> call — copy with <c>.ToArray()</c> if needed.
/// </summary>
public sealed class OraRow
{
    private byte[] _buf = new byte[4096];
    private int[] _offs = new int[64];
    private int[] _lens = new int[64];
    private int _len;
    private bool _complete = true;

    public int Count { get; private set; }
    public byte Flags { get; internal set; }
    public bool Deleted => (Flags & RowFlag.Deleted) != 0;

    /// <summary>Block address and directory slot of the row's head piece,
    /// and the index of the file it was read from.</summary>
    public uint Dba { get; internal set; }
    public int Slot { get; internal set; }
    public int FileIndex { get; internal set; }

    /// <summary>False when a continuation piece was unreachable, so some
    /// of the row's columns were never supplied.</summary>
    public bool Complete
    {
        get => _complete;
        internal set => _complete = value;
    }

    /// <summary>Leading columns of a clustered row that belong to the
    /// cluster key. Cleared by <see cref="Reset"/>.</summary>
    public int KeyColumns
    {
        get => _keyColumns;
        internal set => _keyColumns = value;
    }
    private int _keyColumns;

    /// <summary>
    /// Length -1 marks NULL. Length 0 is a present but empty value, which the indexer still returns
    /// as an empty span.
    /// </summary>
    public bool IsNull(int column) => column >= Count || _lens[column] < 0;

    public ReadOnlySpan<byte> this[int column] => column < Count && _lens[column] > 0
        ? _buf.AsSpan(_offs[column], _lens[column])
        : default;

    /// <summary>-1 = NULL or beyond the row's columns.</summary>
    public int Length(int column) => column < Count ? _lens[column] : -1;

    /// <summary>
    /// Keeps the buffers for reuse, so spans handed out earlier will see bytes from the next row.
    /// </summary>
    internal void Reset()
    {
        Count = 0;
        _len = 0;
        _complete = true;
        _keyColumns = 0;
    }

    internal void AppendNull()
    {
        EnsureColSlot();
        _offs[Count] = _len;
        _lens[Count++] = -1;
    }

    internal void AppendValue(ReadOnlySpan<byte> v)
    {
        EnsureColSlot();
        EnsureBuf(v.Length);
        v.CopyTo(_buf.AsSpan(_len));
        _offs[Count] = _len;
        _lens[Count++] = v.Length;
        _len += v.Length;
    }

    /// <summary>First column of a piece that continues the previous row
    /// piece: appended to the last column.</summary>
    internal void AppendToLast(ReadOnlySpan<byte> v)
    {
        if (Count == 0) { AppendValue(v); return; }
        var last = Count - 1;
        // A NULL last column that receives continuation bytes becomes a value starting at the
        // current buffer end.
        if (_lens[last] < 0) { _offs[last] = _len; _lens[last] = 0; }
        EnsureBuf(v.Length);
        v.CopyTo(_buf.AsSpan(_len));
        _lens[last] += v.Length;
        _len += v.Length;
    }

    /// <summary>Reorders the columns from <paramref name="start"/> on:
    /// column start + c takes the value of column start + src[c]. The row
    /// is left untouched when an entry of <paramref name="src"/> is out of
    /// range.</summary>
    internal void PrependFrom(ReadOnlySpan<byte> src, int start)
    {
        var count = src.Length;
        if (count == 0 || Count < start + count) return;
        // Small reorders use the stack; counts above 256 allocate on the heap.
        Span<int> offs = count <= 256 ? stackalloc int[count] : new int[count];
        Span<int> lens = count <= 256 ? stackalloc int[count] : new int[count];
        for (var c = 0; c < count; c++)
        {
            var k = start + src[c];
            // This check runs before _offs[k] is read. An out-of-range entry returns before
            // anything is written, so the row stays unchanged.
            if (src[c] >= count) return; // malformed — leave row untouched
            offs[c] = _offs[k]; lens[c] = _lens[k];
        }
        // Only offsets and lengths are permuted. The value bytes stay where they are in _buf.
        offs.CopyTo(_offs.AsSpan(start));
        lens.CopyTo(_lens.AsSpan(start));
    }

    private void EnsureColSlot()
    {
        if (Count < _offs.Length) return;
        // Doubles capacity. Count is never zero here because the arrays start with 64 slots.
        Array.Resize(ref _offs, Count * 2);
        Array.Resize(ref _lens, Count * 2);
    }

    private void EnsureBuf(int more)
    {
        if (_len + more <= _buf.Length) return;
        // Grows to at least double the size, or exactly enough when one value is larger than that.
        Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + more));
    }
}
