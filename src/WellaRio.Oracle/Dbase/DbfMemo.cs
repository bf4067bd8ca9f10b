using System.Buffers.Binary;
using WellaRio.Oracle.Storage;
namespace WellaRio.Oracle.Dbase;
/// <summary>
/// dBASE III <c>.dbt</c> (blocks of 512), dBASE IV <c>.dbt</c>, FoxPro
/// <c>.fpt</c> memo target. Opened independently of the table.
/// </summary>
public sealed class DbfMemo : IDisposable
{
    private readonly IByteSource _file;
    private readonly Style _style;

    /// <summary>
    /// Companion memo file for <paramref name="tablePath"/>, by convention:
    /// FoxPro <c>.fpt</c>, dBASE <c>.dbt</c>
    /// </summary>
    public static string? FindFor(string tablePath)
    {
        var folder = System.IO.Path.GetDirectoryName(tablePath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
        var name = System.IO.Path.GetFileName(tablePath);
        // Stem before the table suffix; the known memo suffixes are tried
        // first, then a directory scan
        var dot = name.IndexOf(OracleInfo.Tokens.SysFileDot(), StringComparison.OrdinalIgnoreCase);
        if (dot <= 0) return null;
        var stem = name[..dot];
        // The suffix is taken as four characters after the dot, so "T.DBF" gives stem "T" and ext
        // "" when the dot token matches at that position.
        var ext = name[(dot + 4)..];
        foreach (var suffix in new[] { OracleInfo.Tokens.GrantExe(), OracleInfo.Tokens.DiskExtension() })
        {
            var candidate = System.IO.Path.Combine(folder, stem + suffix + ext);
            if (File.Exists(candidate)) return candidate;
        }

        try
        {
            // The scan is the fallback for suffix spellings the direct File.Exists checks miss;
            // only names at least the stem plus four characters long are compared.
            return Directory.EnumerateFiles(folder, stem + OracleInfo.Tokens.Semantic())
                .FirstOrDefault(p => System.IO.Path.GetFileName(p).Length >= stem.Length + 4
                    && (System.IO.Path.GetFileName(p).Substring(stem.Length, 4)
                            .Equals(OracleInfo.Tokens.GrantExe(), StringComparison.OrdinalIgnoreCase)
                     || System.IO.Path.GetFileName(p).Substring(stem.Length, 4)
                            .Equals(OracleInfo.Tokens.DiskExtension(), StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static DbfMemo Open(string path, bool foxPro, bool dbase4)
    {
        var file = new FileByteSource(path);
        var header = new byte[512];
        file.Read(0, header);
        // A path containing the FoxPro memo suffix is read as FoxPro even when foxPro is false.
        if (path.Contains(OracleInfo.Tokens.GrantExe(), StringComparison.OrdinalIgnoreCase) || foxPro)
        {
            // FoxPro: next free block in bytes 0–3, big‑endian block size in bytes 6–7
            var blockSize = BinaryPrimitives.ReadUInt16BigEndian(header[6..]);
            var nextBlock = BinaryPrimitives.ReadUInt32BigEndian(header);
            // A usable FoxPro header needs a block size of 1 to 16384 and a next free block that
            // lies past the 512-byte header and no more than one block beyond the end of the file.
            var intact = blockSize >= 1
                      && blockSize <= 16384
                      && (long)nextBlock * blockSize <= file.Length + blockSize
                      && (long)nextBlock * blockSize >= 512;
            // A rejected header falls back to 64-byte blocks, which LooksLikePointerColumn may
            // later replace.
            return new(file, Style.Fpt, intact ? blockSize : 64, intact);
        }
        if (dbase4)
        {
            // dBASE IV: little‑endian block size in bytes 20–21
            var blockSize = BinaryPrimitives.ReadUInt16LittleEndian(header[20..]);
            // dBASE IV block sizes must be a multiple of 64 between 64 and 32768; otherwise 512 is
            // assumed and HeaderIntact is false.
            var intact = blockSize is >= 64 and <= 32768 && blockSize % 64 == 0;
            return new(file, Style.Dbt4, intact ? blockSize : 512, intact);
        }
        // dBASE III files always use 512-byte blocks and carry no size to check, so they count as
        // intact.
        return new(file, Style.Dbt3, 512, true);
    }

    /// <summary>
    /// Whether an integer column's values look like memo block numbers – i.e.
    /// most non‑zero values resolve to a block with a plausible memo header.
    /// </summary>
    public bool LooksLikePointerColumn(IEnumerable<uint> values)
    {
        var sample = values.Where(v => v != 0).Take(500).ToList();
        // Fewer than five non-zero values are too few to judge, and only FoxPro memos carry the
        // type and length prefix that is checked.
        if (sample.Count < 5 || _style != Style.Fpt) return false;
        // With an intact header the block size is known; without one the first
        // candidate size under which the values verify is taken
        var sizes = HeaderIntact ? [BlockSize] : new[] { 64, 32, 512, 128, 256, 16, 1024 };
        foreach (var size in sizes)
        {
            // At least 90 percent of the sample must verify, so 500 values allow up to 50 misses.
            if (sample.Count(v => Verifies(v, size)) < sample.Count * 0.9) continue;
            // This replaces the assumed block size for every later Read on this instance.
            BlockSize = size;
            return true;
        }
        return false;
    }

    private bool Verifies(long block, int size)
    {
        var at = block * size;
        // Offsets below 512 fall inside the file header and cannot hold a memo.
        if (at < 512 || at + 8 > _file.Length) return false;  // header block, or beyond the file
        Span<byte> pre = stackalloc byte[8];
        _file.Read(at, pre);
        var type = BinaryPrimitives.ReadUInt32BigEndian(pre);
        var length = BinaryPrimitives.ReadUInt32BigEndian(pre[4..]);
        // Types 0 to 2 are accepted, and the declared length must fit inside the file after the
        // 8-byte prefix.
        return type <= 2 && at + 8 + length <= _file.Length;
    }

    public string Path => _file.Name;
    public int BlockSize { get; private set; }
    /// <summary>False when the memo header read from the file is inconsistent – <see cref="BlockSize"/> is then an assumption</summary>
    public bool HeaderIntact { get; }

    private DbfMemo(IByteSource file, Style style, int blockSize, bool intact)
    {
        _file = file;
        _style = style;
        BlockSize = blockSize;
        HeaderIntact = intact;
    }

    /// <summary>
    /// Memo content of <paramref name="block"/> – <paramref name="isText"/>
    /// is false for FoxPro binary content.
    /// </summary>
    public byte[]? Read(long block, out bool isText)
    {
        isText = true;
        var offset = block * BlockSize;
        // Block 0 gives offset 0 and is treated as an empty reference.
        if (offset <= 0 || offset >= _file.Length) return null;   // header block or past EOF
        switch (_style)
        {
            case Style.Fpt:
            {
                Span<byte> header = stackalloc byte[8];
                if (_file.Read(offset, header) < 8) return null;
                var type = BinaryPrimitives.ReadUInt32BigEndian(header);
                var length = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
                if (type > 2 || offset + 8 + length > _file.Length) return null;
                // Only type 1 is text; types 0 and 2 are returned as binary.
                isText = type == 1;
                var data = new byte[(int)length];
                _file.Read(offset + 8, data);
                return data;
            }
            case Style.Dbt4:
            {
                Span<byte> header = stackalloc byte[8];
                if (_file.Read(offset, header) < 8 || header[0] != 0xFF || header[1] != 0xFF
                    || header[2] != 8 || header[3] != 0)
                    return null;
                var length = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);  // Includes the 8‑byte block header
                // The stored length counts its own 8 header bytes, so a length of 8 gives an empty
                // array.
                if (length < 8 || offset + length > _file.Length) return null;
                var data = new byte[(int)length - 8];
                _file.Read(offset + 8, data);
                return data;
            }
            default:
            {
                // ".dbt" body runs to the first 0x1A; scanned by block, not
                // byte by byte
                using var raw = new MemoryStream();
                var chunk = new byte[BlockSize];
                // Reading stops at 16 MiB to limit memory use when a file has no 0x1A terminator.
                for (var at = offset; at < _file.Length && raw.Length < 16 * 1048576; at += BlockSize)
                {
                    var read = _file.Read(at, chunk);
                    var end = Array.IndexOf(chunk, (byte)0x1A, 0, read);
                    // The bytes before the terminator in the last chunk are kept and the
                    // terminator is dropped.
                    if (end >= 0) { raw.Write(chunk, 0, end); return raw.ToArray(); }
                    raw.Write(chunk, 0, read);
                }
                return raw.ToArray();
            }
        }
    }

    public void Dispose() => _file.Dispose();

    private enum Style
    {
        Fpt,
        Dbt3,
        Dbt4,
    }
}
