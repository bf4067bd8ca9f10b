using System.Buffers.Binary;

namespace WellaRio.Oracle.Storage;

/// <summary>
/// Random access reads from a file, without going through the stream machinery
/// for every block.
/// </summary>
public sealed class FileByteSource : IByteSource
{
    /// <summary>
    /// Reads go straight to the handle by offset, so one source can serve several positions without
    /// a shared file pointer.
    /// </summary>
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle handle;

    public FileByteSource(string path)
    {
        Name = path;
        // FileShareRead|Write|Delete: these are damaged copies being worked on while
        // Windows may also have them open - this must not be the thing that stops us.
        handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess, 0);
        Length = RandomAccess.GetLength(handle);
    }

    public string Name { get; }
    public long Length { get; }

    public int Read(long position, Span<byte> buffer)
    {
        var total = 0;
        // RandomAccess.Read may return fewer bytes than asked, so reading repeats until the buffer
        // is full or the file ends.
        while (total < buffer.Length)
        {
            var n = RandomAccess.Read(handle, buffer[total..], position + total);
            // Zero means end of file; the count so far is returned and the rest of the buffer is
            // left as it was.
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    public void Dispose() => handle.Dispose();
}

/// <summary>Reads from an in-memory image of a file.</summary>
public sealed class MemoryByteSource : IByteSource
{
    private readonly byte[] data;
    public MemoryByteSource(string name, byte[] data) { Name = name; this.data = data; }
    public string Name { get; }
    public long Length => data.Length;
    public int Read(long position, Span<byte> buffer)
    {
        // A position outside the data reads nothing rather than throwing, as a file read past its
        // end would.
        if (position < 0 || position >= data.Length) return 0;
        // At most what is left after position is copied, so the last read may be short.
        var n = (int)Math.Min(buffer.Length, data.Length - position);
        data.AsSpan((int)position, n).CopyTo(buffer);
        return n;
    }
    public void Dispose() { }
}

/// <summary>Little-endian is the common case, but use what the file says.</summary>
public static class Endian
{
    public static ushort U16(ReadOnlySpan<byte> b, int o, bool big) =>
        big ? BinaryPrimitives.ReadUInt16BigEndian(b[o..]) : BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);
    /// <summary>
    /// The bits are reinterpreted as signed, so 0xFFFF reads as -1.
    /// </summary>
    public static short I16(ReadOnlySpan<byte> b, int o, bool big) => (short)U16(b, o, big);
    public static uint U32(ReadOnlySpan<byte> b, int o, bool big) =>
        big ? BinaryPrimitives.ReadUInt32BigEndian(b[o..]) : BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    public static ulong U64(ReadOnlySpan<byte> b, int o, bool big) =>
        big ? BinaryPrimitives.ReadUInt64BigEndian(b[o..]) : BinaryPrimitives.ReadUInt64LittleEndian(b[o..]);
}
