using System.Text;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Lobs;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Turns a raw row (column-ordinal → stored bytes) into typed,
/// displayable values.  Two modes:
///
/// - Dictionary-backed: full layout, internal→visible mapping, LOB
///   locators resolved through the LOB index and segment extents.
/// - Dictionary-free (<paramref name="table"/> only): plausibility-
///   inferred layout, LOB locators rendered as raw hex.  Still fully
///   functional for recovery scenarios.
/// </summary>
public sealed class RowDecoder : IDisposable
{
    private readonly OraDictionary? dictionary;
    private readonly Encoding charset, nationalCharset;
    private readonly bool dictionaryFree;
    private readonly OraTable table;
    /// <summary>
    /// Parallel to columns: entry i is the index of visible column i in table.Physical, found by
    /// reference identity, so -1 means the column object is not in the physical list.
    /// </summary>
    private readonly int[] ordinals;        // per visible column → column ordinal (-1 = missing)
    /// <summary>
    /// Index of the physical column flagged IsGuard, or -1; always -1 in dictionary-free mode, so
    /// IsGuarded is then always false.
    /// </summary>
    private readonly int guardOrdinal;
    private readonly LobReader? lobReader;
    private readonly LobOptions lobOptions;
    /// <summary>
    /// Shared by both external-file paths and only ever incremented, so names stay distinct for the
    /// life of this decoder.
    /// </summary>
    private long lobSequence;               // file name sequence for LOBs
    /// <summary>
    /// Keyed by visible-column index; streams stay open across rows so each column's values append
    /// to one file, and are closed only by Dispose.
    /// </summary>
    private readonly Dictionary<int, FileStream> packedStreams = new();
    private readonly OraColumn[] columns;

    /// <summary>Dictionary-free mode: plausibility-inferred layout, LOBs shown as hex.</summary>
    public RowDecoder(Encoding charset, Encoding nationalCharset, OraTable table, LobOptions? lobOptions = null)
    {
        this.charset = charset;
        this.nationalCharset = nationalCharset;
        dictionaryFree = true;
        this.table = table;
        this.lobOptions = lobOptions ?? new LobOptions();
        // Unused columns are dropped here, so Columns, ordinals and RowValues arrays all share
        // this filtered length and order.
        columns = table.Visible.Where(c => !c.Unused).ToArray();
        OraColumn[] phys = table.Physical;
        ordinals = columns.Select(c => Array.IndexOf(phys, c)).ToArray();
        guardOrdinal = -1;
    }

    public RowDecoder(OraDictionary dict, OraTable table, LobReader? lobs = null, LobOptions? lobOptions = null)
    {
        dictionary = dict;
        charset = dict.Charset;
        nationalCharset = dict.NationalCharset;
        this.table = table;
        lobReader = lobs;
        this.lobOptions = lobOptions ?? new LobOptions();

        columns = table.Visible.Where(c => !c.Unused).ToArray();
        var phys = table.Physical;
        ordinals = columns.Select(c => Array.IndexOf(phys, c)).ToArray();
        // Guard lookup is by physical position, matching how the row's cells are indexed in
        // Decode.
        guardOrdinal = Array.FindIndex(phys, c => c.IsGuard);
    }

    public OraColumn[] Columns => columns;

    /// <summary>Number of values that failed type conversion (corruption / dead rows).</summary>
    public long InvalidValues { get; private set; }

    /// <summary>Number of LOB values fetched successfully.</summary>
    public long LobsRead { get; private set; }

    /// <summary>Number of LOB values that could not be resolved.</summary>
    public long LobsFailed { get; private set; }

    /// <summary>
    /// Values created here match this decoder's column count; reuse one per decoder across rows,
    /// since Decode clears it first.
    /// </summary>
    public RowValues CreateValues() => new(Columns);

    /// <summary>
    /// Decode one row into <paramref name="values"/>.
    /// Columns beyond what the row physically contains (metadata still
    /// holds columns a later ALTER TABLE ADD did NOT touch) are Null.
    /// </summary>
    public void Decode(OraRow row, RowValues values, uint dataObj = 0)
    {
        // Must run first: Decode only writes the columns it decodes, so stale text, kinds and LOB
        // file names from the previous row would otherwise leak through.
        values.Clear();
        values.Deleted = row.Deleted;
        values.Partial = !row.Complete;

        for (int i = 0; i < Columns.Length; i++)
        {
            int ordinal = ordinals[i];
            OraColumn col = Columns[i];

            // A missing mapping, a row shorter than the column ordinal, and a stored NULL all take
            // this path.
            if (ordinal < 0 || ordinal >= row.Count || row.IsNull(ordinal))
            {
                // The "&&" on Folder binds before "||", so packing applies to LOB types and to
                // types 8 and 24 alike, matching the packed checks further down.
                bool packLob = lobOptions.Packed && lobOptions.Folder != null
                               && (OraType.IsLob(col.Type) || col.Type is OraType.Long or OraType.LongRaw);
                // Every absent value still writes one record so the packed file keeps one entry
                // per row; ten ASCII zeros read back as a length of zero.
                if (packLob) PackedStream(i, col).Write([.. "0000000000"u8]);   // Lens:0

                // Columns added by ALTER with DEFAULT are NOT written to
                // existing rows — Oracle reads them below the row's column
                // count as the metadata default.  Decode the recorded
                // default bytes through the normal decoder so the value is
                // identical to what an Oracle client returns.  A row whose
                // column is absent and which has no recorded default is
                // corruption or a dead row — that is NULL.
                if (ordinal >= 0 && col.HasAddedDefault && !IsGuarded(row, col))
                {
                    // The stored default goes through Fill, so it is formatted, counted and
                    // hex-dumped on failure exactly as cell bytes would be.
                    if (col.AddedDefault is { } dflt)
                        Fill(col, dflt, values, i);
                    else
                    {
                        values.Kind[i] = ValueKind.Invalid;
                        values.Text[i].Append("<default unavailable>");
                        values.Partial = true;
                        InvalidValues++;
                    }
                }
                continue;
            }

            ReadOnlySpan<byte> raw = row[ordinal];
            if (OraType.IsLob(col.Type))
            {
                WriteLob(col, raw, values, i);
                continue;
            }

            // LONG and LONG RAW cells arrive whole in the row, so packed mode copies them straight
            // to the stream without a LOB reader.
            bool packRaw = lobOptions.Packed && lobOptions.Folder != null && col.Type is OraType.Long or OraType.LongRaw;
            if (packRaw) WriteRawPacked(col, raw, values, i);
            else Fill(col, raw, values, i);
        }
    }

    /// <summary>
    /// Was a guard-bit column physically written in this row?  A value
    /// stored as NULL is typically written WITHOUT its bytes and flags
    /// NULL; the guard bit is what records it.  Columns added by ALTER
    /// with DEFAULT are never written, so their guard bit stays clear.
    /// </summary>
    private bool IsGuarded(OraRow row, OraColumn col)
        => col.GuardBit >= 0 && guardOrdinal >= 0 && guardOrdinal < row.Count
           && !row.IsNull(guardOrdinal) && col.GuardBit / 8 < row[guardOrdinal].Length
           && (row[guardOrdinal][col.GuardBit / 8] & (1 << col.GuardBit % 8)) != 0;

    private void Fill(OraColumn col, ReadOnlySpan<byte> stored, RowValues values, int i)
    {
        Encoding enc = col.National ? nationalCharset : charset;
        ValueKind kind = OraValue.Format(col.Type, stored, enc, values.Text[i]);
        // Invalid keeps the formatter's text and then appends the stored bytes as hex, so the raw
        // value is never lost from the output.
        if (kind == ValueKind.Invalid)
        {
            InvalidValues++;
            values.Partial = true;
            OraValue.Hex(stored, values.Text[i]);
        }
        values.Kind[i] = kind;
    }

    private void WriteLob(OraColumn col, ReadOnlySpan<byte> locator, RowValues values, int i)
    {
        bool isClob = col.Type == OraType.Clob;

        if (dictionaryFree)
        {
            // dictionary-free: render whatever the locator carries (e.g. the inline value)
            WriteLobRaw(col, locator, values, i, isClob);
            return;
        }

        // Without a reader the locator cannot be resolved; the value stays empty and counts as a
        // failed LOB.
        if (lobReader == null)
        {
            values.Kind[i] = ValueKind.Invalid;
            values.Partial = true;
            LobsFailed++;
            return;
        }

        LobHandle h = lobReader.Open(locator, dictionary?.Lob(table.ObjNo, col.IntCol), table.TsNo);
        if (h.Status == LobStatus.Null)
        {
            // NULL LOB → packed stream "Lens:0"; inline stays empty,
            // exactly like an Oracle client
            if (lobOptions.Packed && lobOptions.Folder != null) PackedStream(i, col).Write([.. "0000000000"u8]);
            return;
        }

        if (lobOptions.Packed && lobOptions.Folder != null)
        {
            // The whole LOB is buffered first because each packed record starts with its byte
            // length as ASCII digits, followed by the data.
            using var ms = new MemoryStream();
            bool complete = isClob ? lobReader.CopyText(h, col.National, ms) : lobReader.CopyTo(h, ms);
            FileStream s = PackedStream(i, col);
            s.Write([.. Encoding.ASCII.GetBytes(ms.Length.ToString("D10", System.Globalization.CultureInfo.InvariantCulture))]);
            ms.Position = 0;
            ms.CopyTo(s);
            // The packed file name depends only on table and column, so every row of this column
            // points at the same file.
            values.Kind[i] = isClob ? ValueKind.TextFile : ValueKind.BinaryFile;
            values.LobFile[i] = lobOptions.RelativePrefix + PackedName(col);
            Tally(complete, values);
            return;
        }

        // Only values longer than InlineLimit go to their own file; shorter ones fall through and
        // are shown inline.
        if (lobOptions.Folder != null && h.Length > lobOptions.InlineLimit)
        {
            // External binary/text file
            string name = TableExporter.SafeName(table.Name + "-" + col.Name) + $"-{++lobSequence}{(isClob ? ".txt" : ".dat")}";
            string path = Path.Combine(lobOptions.Folder, name);
            Directory.CreateDirectory(lobOptions.Folder);
            bool complete;
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16))
                complete = isClob ? lobReader.CopyText(h, col.National, fs) : lobReader.CopyTo(h, fs);
            values.Kind[i] = isClob ? ValueKind.TextFile : ValueKind.BinaryFile;
            values.LobFile[i] = lobOptions.RelativePrefix + name;
            Tally(complete, values);
            return;
        }

        // large but no output folder -> preview only, never the whole LOB
        if (h.Length > lobOptions.MemoryLimit && lobOptions.PreviewOnly && h.Status == LobStatus.Ok)
        {
            values.Kind[i] = ValueKind.Text;
            values.Text[i].Append(isClob ? "<CLOB " : "<BLOB ").Append(h.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" bytes (preview only)>");
            return;
        }

        if (h.Length > lobOptions.MemoryLimit)
        {
            values.Kind[i] = ValueKind.Invalid;
            values.Text[i].Append("<LOB of ").Append(h.Length).Append(" bytes exceeds memory limit — set an output folder>");
            values.Partial = true;
            LobsFailed++;
            return;
        }

        // Starts at the LOB length, capped at half of int.MaxValue, to avoid regrowing the buffer;
        // GetBuffer then reads it without a copy.
        using var ms2 = new MemoryStream((int)Math.Min(h.Length, int.MaxValue / 2));
        bool ok = lobReader.CopyTo(h, ms2);
        ReadOnlySpan<byte> all = ms2.GetBuffer().AsSpan(0, (int)ms2.Length);
        if (isClob)
        {
            // The text encoding comes from the handle, not the column charset, because the stored
            // LOB may use its own encoding.
            values.Text[i].Append(lobReader.TextEncoding(h, col.National).GetString(all));
            values.Kind[i] = ValueKind.Text;
        }
        else
        {
            OraValue.Hex(all, values.Text[i]);
            values.Kind[i] = ValueKind.Binary;
        }
        Tally(ok, values);
    }

    /// <summary>Dictionary-free LOB handling — the locator carries the value (inline LOBs).</summary>
    private void WriteLobRaw(OraColumn col, ReadOnlySpan<byte> stored, RowValues values, int i, bool isClob)
    {
        Encoding enc = col.National ? nationalCharset : charset;
        // Multi-byte character sets are read here as big-endian UTF-16 instead of the charset
        // itself.
        Encoding effective = OraCharset.IsMultiByte(enc) ? OraCharset.Utf16Be : enc;

        if (lobOptions.Packed && lobOptions.Folder != null)
        {
            // CLOB text is re-encoded to UTF-8 so packed text records share one encoding; BLOB
            // bytes are copied unchanged.
            byte[] bytes = isClob ? Encoding.UTF8.GetBytes(effective.GetString(stored)) : stored.ToArray();
            FileStream s = PackedStream(i, col);
            s.Write([.. Encoding.ASCII.GetBytes(bytes.Length.ToString("D10", System.Globalization.CultureInfo.InvariantCulture))]);
            s.Write(bytes);
            values.Kind[i] = isClob ? ValueKind.TextFile : ValueKind.BinaryFile;
            values.LobFile[i] = lobOptions.RelativePrefix + PackedName(col);
            // No reader is involved here, so each value counts as read and LobsFailed never moves
            // in this mode.
            LobsRead++;
            return;
        }

        if (lobOptions.Folder != null && stored.Length > lobOptions.InlineLimit)
        {
            string name = TableExporter.SafeName(table.Name + "-" + col.Name) + $"-{++lobSequence}{(isClob ? ".txt" : ".dat")}";
            Directory.CreateDirectory(lobOptions.Folder);
            using (var fs = new FileStream(Path.Combine(lobOptions.Folder, name), FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16))
            {
                if (isClob)
                    fs.Write(Encoding.UTF8.GetBytes(effective.GetString(stored)));
                else
                    fs.Write(stored);
            }
            values.Kind[i] = isClob ? ValueKind.TextFile : ValueKind.BinaryFile;
            values.LobFile[i] = lobOptions.RelativePrefix + name;
            LobsRead++;
            return;
        }

        // preview-only mode (folder export, but dictionary-free = no LOB read
        // path): announce instead of blowing memory
        if (lobOptions.PreviewOnly && stored.Length > lobOptions.MemoryLimit)
        {
            values.Kind[i] = ValueKind.Text;
            values.Text[i].Append(isClob ? "<CLOB " : "<BLOB ").Append(stored.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" bytes (preview only)>");
            return;
        }

        if (isClob)
        {
            values.Text[i].Append(effective.GetString(stored));
            values.Kind[i] = ValueKind.Text;
        }
        else
        {
            OraValue.Hex(stored, values.Text[i]);
            values.Kind[i] = ValueKind.Binary;
        }
        LobsRead++;
    }

    /// <summary>
    /// LONG/LONG RAW packed mode: the raw cell bytes go straight to the
    /// packed stream.  LONG is NLS-encoded, so it is converted to UTF-8;
    /// LONG RAW stays raw.
    /// </summary>
    private void WriteRawPacked(OraColumn col, ReadOnlySpan<byte> stored, RowValues values, int i)
    {
        // Type 8 is the NLS-encoded LONG and uses the database charset, never the national one;
        // type 24 stays raw.
        byte[] bytes = col.Type == OraType.Long
            ? Encoding.UTF8.GetBytes(charset.GetString(stored))
            : stored.ToArray();
        FileStream s = PackedStream(i, col);
        s.Write([.. Encoding.ASCII.GetBytes(bytes.Length.ToString("D10", System.Globalization.CultureInfo.InvariantCulture))]);
        s.Write(bytes);
        values.Kind[i] = col.Type == OraType.Long ? ValueKind.TextFile : ValueKind.BinaryFile;
        values.LobFile[i] = lobOptions.RelativePrefix + PackedName(col);
    }

    /// <summary>Lazily opened per-column packed stream.</summary>
    private FileStream PackedStream(int column, OraColumn col)
    {
        // The file is created, truncating any earlier one, on first use per column, so one decoder
        // must produce all of that column's records.
        if (!packedStreams.TryGetValue(column, out FileStream? s))
        {
            Directory.CreateDirectory(lobOptions.Folder!);
            packedStreams[column] = s = new FileStream(
                Path.Combine(lobOptions.Folder!, PackedName(col)), FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
        }
        return s;
    }

    private string PackedName(OraColumn col)
        => TableExporter.SafeName(table.DisplayName + "-" + col.Name) + ".pack";

    public void Dispose()
    {
        // Flushes and closes every packed file; clearing the map means a later write would create
        // the file again and overwrite it.
        foreach (FileStream s in packedStreams.Values) s.Dispose();
        packedStreams.Clear();
    }

    private void Tally(bool complete, RowValues values)
    {
        // An incomplete copy still keeps its file or text but marks the row Partial and counts as
        // failed.
        if (complete) LobsRead++;
        else
        {
            LobsFailed++;
            values.Partial = true;
        }
    }
}

/// <summary>Mutable, reusable holder of the decoded values of one row.</summary>
public sealed class RowValues
{
    private readonly IReadOnlyList<OraColumn> columns;

    public RowValues(IReadOnlyList<OraColumn> columns)
    {
        this.columns = columns;
        Kind = new ValueKind[columns.Count];
        Text = new StringBuilder[columns.Count];
        LobFile = new string?[columns.Count];
        for (int i = 0; i < Text.Length; i++) Text[i] = new StringBuilder();
    }

    public IReadOnlyList<OraColumn> Columns => columns;
    public ValueKind[] Kind { get; }
    public StringBuilder[] Text { get; }
    public string?[] LobFile { get; }
    public string? Rowid { get; set; }
    public bool Deleted { get; set; }

    /// <summary>Row was decoded but some values are invalid / incomplete.</summary>
    public bool Partial { get; set; }

    /// <summary>
    /// Only per-row state is reset; the arrays and StringBuilders are reused, so a RowValues is
    /// tied to one column count.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < Kind.Length; i++)
        {
            Kind[i] = ValueKind.Null;
            Text[i].Clear();
            LobFile[i] = null;
        }
        Rowid = null;
        Deleted = false;
        Partial = false;
    }
}
