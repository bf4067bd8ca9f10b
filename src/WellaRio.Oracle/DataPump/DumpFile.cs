using System.IO;
using System.Text;
using System.Xml;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Recovery;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.DataPump;

/// <summary>
/// Standard 4 KiB dump-file container (DBMS_DATAPUMP): XML object descriptions, each followed by a
/// stream of variable-length rows terminated by a 0x00 0x00 marker.
/// </summary>
public sealed class DumpFile : IDisposable
{
    public const int BlockSize = 4096;

    private static readonly byte[] RowStart = "<?xml version=\"1.0\"?><ROWSET><ROW>"u8.ToArray();
    private static readonly byte[] RowsetEnd = "</ROWSET>"u8.ToArray();

    private readonly IByteSource src;
    /// <summary>The export job's master table, when one was found.</summary>
    public DumpTable MasterTable { get; private set; }
    public bool HeaderIntact { get; private set; }

    /// <summary>
    /// End of the unreadable head of the file when the file header is damaged; 0 otherwise.
    /// <see cref="LostHeadRowsBefore"/> is the master table's row count for the recovered head
    /// stream, or -1 when it is unknown.
    /// </summary>
    public long DamagedHeadEnd { get; private set; }
    public long LostHeadRowsBefore { get; private set; } = -1;

    public DumpFile(IByteSource source) { src = source; }
    public static DumpFile Open(string path) => new(new FileByteSource(path));

    /// <summary>Bytes after the last full 4 KiB block.</summary>
    public int TrailerBytes => (int)(Length % BlockSize);

    public string Path => src.Name;
    public long Length => src.Length;
    /// <summary>Tables in file order (master table excluded).</summary>
    public List<DumpTable> Tables { get; } = [];

    public Encoding Charset { get; private set; } = OraCharset.Utf8;
    public Encoding NationalCharset { get; private set; } = OraCharset.Utf16Be;
    public string CharsetName { get; private set; } = string.Empty;
    public List<string> Warnings { get; } = [];
    public IReadOnlyList<long> HeaderOffsets { get; private set; } = Array.Empty<long>();

    #region Scanning

    /// <summary>
    /// Tells whether a source looks like a dump file: an intact file header, or a table header found
    /// on a 4 KiB boundary while searching backwards from the end of the file.
    /// </summary>
    public static bool LooksLikeDump(IByteSource source, bool deepSearch = false)
    {
        var head = new byte[BlockSize];
        // A source shorter than one block is never a dump.
        if (source.Read(0, head) < BlockSize) return false;
        if (LooksLikeHeader(head)) return true;
        // 7A 7B 7C 7D at offset 28 (either byte order) marks a different file type.
        if (head[28] == 0x7D && head[29] == 0x7C && head[30] == 0x7B && head[31] == 0x7A
            || head[28] == 0x7A && head[29] == 0x7B && head[30] == 0x7C && head[31] == 0x7D)
            return false;

        // The backward search starts at the last full block so every read offset stays
        // block-aligned.
        var pos = source.Length - source.Length % BlockSize;
        // 8 GiB with a deep search, otherwise 256 MiB from the end.
        var limit = deepSearch ? 8L << 30 : 256L << 20;
        var buf = new byte[16 << 20];
        long searched = 0;
        while (pos > 0 && searched < limit)
        {
            var count = (int)Math.Min(pos, buf.Length);
            var got = source.Read(pos - count, buf.AsSpan(0, count));
            // Each 16 MiB chunk is checked only at 4 KiB offsets, with the description expected 2
            // bytes into the block.
            for (var i = 0; i + 2 + RowStart.Length <= got; i += BlockSize)
                if (buf.AsSpan(i + 2, RowStart.Length).SequenceEqual(RowStart)) return true;
            pos -= count;
            searched += count;
        }
        return false;
    }

    /// <summary>An intact file header carries a quoted, dotted name starting at offset 67.</summary>
    private static bool LooksLikeHeader(ReadOnlySpan<byte> head) =>
        head.Length >= 512 && head[67] == (byte)'"' && head.Slice(67, 192).IndexOf("\".\""u8) > 0;

    /// <summary>
    /// Looks for table headers (an XML description at offset +2 of a 4 KiB block), reads each one
    /// and closes data ranges between consecutive headers.
    /// </summary>
    public void Scan(Action<double, string> progress = null, CancellationToken cancel = default,
                     IReadOnlyList<long> knownHeaders = null)
    {
        Tables.Clear();
        MasterTable = null;
        Warnings.Clear();
        var head = new byte[BlockSize];
        src.Read(0, head);
        HeaderIntact = LooksLikeHeader(head);

        var buf = new byte[32 << 20];
        var dataEnd = Length - TrailerBytes;

        // With known header offsets the scan below is skipped.
        if (knownHeaders != null)
            foreach (var off in knownHeaders)
            {
                var t = ParseTable(off);
                if (t != null) Tables.Add(t);
            }

        // Reads are 32 MiB chunks whose size is a multiple of 4 KiB, so every block boundary stays
        // aligned to i.
        for (long chunk = 0; knownHeaders == null && chunk < dataEnd; chunk += buf.Length)
        {
            cancel.ThrowIfCancellationRequested();
            var got = src.Read(chunk, buf.AsSpan(0, (int)Math.Min(buf.Length, dataEnd - chunk)));

            for (var i = 0; i + 2 + RowStart.Length <= got; i += BlockSize)
            {
                if (buf[i + 2] != (byte)'<') continue;
                if (!buf.AsSpan(i + 2, RowStart.Length).SequenceEqual(RowStart)) continue;
                if (ParseTable(chunk + i) is { } t) Tables.Add(t);
            }

            // Scanning reports up to 97%; the rest is left for the catalogue and head recovery.
            progress?.Invoke(0.97 * Math.Min(dataEnd, chunk + got) / Math.Max(1, dataEnd),
                $"Scanning {System.IO.Path.GetFileName(Path)}… {Tables.Count} tables found");
        }

        // Headers from the chunked scan or from the caller may be out of order; each table's range
        // ends at the next header, so sorting must come first.
        Tables.Sort((a, b) => a.HeaderOffset.CompareTo(b.HeaderOffset));
        HeaderOffsets = Tables.Select(t => t.HeaderOffset).ToList();
        for (var i = 0; i < Tables.Count; i++)
            Tables[i].EndOffset = i + 1 < Tables.Count ? Tables[i + 1].HeaderOffset : dataEnd;

        if (Tables.Count > 0)
        {
            CharsetName = Tables[0].CharsetName;
            if (OraCharset.Find(CharsetName) is { } cs) Charset = cs;
            else Warnings.Add($"Character set {CharsetName} is not supported; text decoded as UTF‑8");
            if (OraCharset.Find(Tables[0].NationalCharsetName) is { } nc) NationalCharset = nc;
        }

        // The last matching table is taken, so a later master table wins over an earlier one.
        MasterTable = Tables.LastOrDefault(t => t.Table.Name.StartsWith("SYS_EXPORT_", StringComparison.Ordinal)
                                             || t.Table.Name.StartsWith("ET$", StringComparison.Ordinal));
        if (MasterTable != null)
        {
            // The master table is removed before the catalogue is read, so it is never matched
            // against itself.
            Tables.Remove(MasterTable);
            progress?.Invoke(0.98, "Reading master table…");
            ReadCatalogue(cancel);
        }
        else Warnings.Add("SYS_EXPORT_*_nn master table not found; only header-confirmed tables are listed");

        // Runs after the catalogue so a single unmatched entry can name the recovered head.
        DetectDamagedHead(cancel);
        progress?.Invoke(1, $"{Tables.Count} tables found");
    }

    private DumpTable ParseTable(long offset)
    {
        // The XML description can be large: read in growing chunks until the terminator appears
        // or the limit is reached.
        const int limit = 64 << 20;
        int size = 256 << 10, i;
        byte[] head;
        while (true)
        {
            head = new byte[size];
            var got = src.Read(offset + 2, head);
            i = head.AsSpan(0, got).IndexOf(RowsetEnd);
            // Stops on the terminator, on end of data, or at 64 MiB; the size grows 256 KiB, 1
            // MiB, 4 MiB, 16 MiB, 64 MiB.
            if (i >= 0 || got < size || size >= limit) break;
            size *= 4;
        }

        // A header without its terminator within the limit is not taken as a table.
        if (i < 0) return null;
        var xmlLen = i + RowsetEnd.Length;
        try
        {
            // DTDs and external resolution are off so the embedded description cannot pull in
            // outside content.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
            using var r = XmlReader.Create(new MemoryStream(head, 0, xmlLen), settings);
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(r);
            var meta = doc.SelectSingleNode(@"//ROW[O_DESCRIPTION]/O_DESCRIPTION");
            if (meta is null) return null;

            var table = new OraTable
            {
                ObjNo = Long(meta, "OBJ_NUM"),
                Owner = NodeText(meta, "OWNER_NAME") ?? "",
                Name = NodeText(meta, "NAME") ?? "",
                Property = Long(meta, "PROPERTY"),
            };

            var cols = meta.SelectNodes(@"COL_LIST/COL_LIST_ITEM")!.Cast<XmlNode>()
                .Where(n => Long(n, "OBJ_TYPE") != 0 || (Long(n, "PROPERTY") & 0x08) == 0)   // PROPERTY & PROPERTY_HIDDEN
                .ToList();
            var nonPseudo = cols.Count(c => !IsPseudoColumn((int)Long(c, "TYPE_NUM")));
            var seg = 0;
            // Pseudo columns are numbered after all regular ones: with 3 regular and 1 LOB column
            // the LOB gets segment column 4.
            var internal_ = nonPseudo;
            foreach (var c in cols)
            {
                var pseudo = IsPseudoColumn((int)Long(c, "TYPE_NUM"));
                var segCol = pseudo ? ++internal_ : ++seg;
                table.Columns.Add(new OraColumn
                {
                    Name = NodeText(c, "NAME") ?? "GCS$COLUMN_" + segCol, ColNo = (int)Long(c, "COL_NUM"), SegCol = segCol,
                    IntCol = (int)Long(c, "INT_COL_NUM"), Type = (int)Long(c, "TYPE_NUM"), Length = (int)Long(c, "LENGTH"),
                    Precision = (int?)LongOrNull(c, "PRECISION"), Scale = (int?)LongOrNull(c, "SCALE"), NotNull = Long(c, "NULL_FLAG") != 0,
                    Property = Long(c, "PROPERTY"), CharsetForm = (int)Long(c, "TYPE_CHARSET_FORM"),
                    CharLength = (int)Long(c, "TYPE_CHAR_LEN"),
                });
            }

            // A description with no visible columns yields no table.
            if (table.Columns.Count == 0) return null;
            return new DumpTable
            {
                HeaderOffset = offset, DataOffset = offset + 2 + xmlLen, Table = table,
                CharsetName = NodeText(meta, "CSID") ?? "",
                NationalCharsetName = NodeText(meta, "NCSID") ?? "",
            };
        }
        catch (XmlException) { return null; }
    }

    private static string NodeText(XmlNode n, string name) => n.SelectSingleNode(name)?.InnerText;

    /// <summary>LONG, LONG RAW and LOB columns are numbered after the regular columns.</summary>
    private static bool IsPseudoColumn(int type) =>
        type is OraType.Long or OraType.LongRaw or OraType.Clob or OraType.Blob;
    private static long Long(XmlNode n, string name) => long.TryParse(NodeText(n, name)?.Trim(), out var v) ? v : 0;
    private static long? LongOrNull(XmlNode n, string name) => long.TryParse(NodeText(n, name)?.Trim(), out var v) ? v : null;

    private static long Num(OraRow row, int col) => (col >= 0 && !row.IsNull(col) ? OraNumber.ToInt64(row[col], -1) : -1);

    /// <summary>One table-data row of the master table: owner, name, partition, row count and size.</summary>
    public sealed record CatalogueEntry(string Schema, string Name, string Partition, long Rows, long Length)
    {
        public string Label => Schema + '.' + Name + (Partition == null ? "" : "·" + Partition);
    }
    private readonly List<CatalogueEntry> catalogue = [];
    private readonly List<CatalogueEntry> missingStreams = [];
    public IReadOnlyList<CatalogueEntry> MissingStreams => missingStreams;
    public int CatalogueEntries => catalogue.Count;

    /// <summary>
    /// Reads the master table and matches its table-data rows to the scanned tables by schema and
    /// name, restoring partition names and expected row counts. Rows with data that no table
    /// takes are kept in <see cref="MissingStreams"/>.
    /// </summary>
    private void ReadCatalogue(CancellationToken cancel)
    {
        catalogue.Clear();
        missingStreams.Clear();
        var m = MasterTable!;
        var mc = m.Table.Physical;
        int C(string n) => Array.FindIndex(mc, c => c.Name == n);
        int type = C("PROCESSING_OBJECT_TYPE"), schema = C("OBJECT_SCHEMA"), name = C("OBJECT_NAME");
        int olTable = C("OBJECT_LONG_TABLE"), partition = C("PARTITION_NAME");
        int size = C("OBJECT_SIZE"), rows = C("ROW_COUNT"), len = C("LENGTH_BYTES");

        if (type < 0 || name < 0 || schema < 0)
        {
            Warnings.Add("Master table layout not recognized; row counts and schema names are unavailable");
            return;
        }

        string Text(OraRow row, int col) => col >= 0 && !row.IsNull(col) ? Charset.GetString(row[col]) : null;

        try
        {
            Read(m, row =>
            {
                // Only table-data rows with a positive byte length and a name enter the catalogue.
                if (Text(row, type) != "TABLE_DATA" || Num(row, len) <= 0 || row.IsNull(name)) return;
                catalogue.Add(new CatalogueEntry(Text(row, schema) ?? "", Text(row, name) ?? "",
                    Text(row, partition) ?? Text(row, olTable), Num(row, rows), Num(row, size)));
            }, cancel);
        }
        catch (InvalidDataException)
        {
            Warnings.Add("Master table is damaged; row counts are incomplete");
        }

        int ambiguous = 0;
        foreach (var group in catalogue.GroupBy(e => (e.Schema, e.Name)))
        {
            var candidates = Tables.Where(t => t.Table.Owner == group.Key.Schema && t.Table.Name == group.Key.Name).ToList();
            var rest = group.ToList();
            // One table and at most one non-empty entry: the non-empty entry, or else the first,
            // is taken directly.
            if (candidates.Count == 1 && rest.Count(e => e.Rows != 0) <= 1)
            {
                var only = rest.FirstOrDefault(e => e.Rows != 0) ?? rest[0];
                candidates[0].Partition = only.Partition; candidates[0].ExpectedRows = only.Rows;
                rest.Remove(only);
            }
            else
            {
                // Several tables share the name: an entry belongs to a table when its byte length
                // matches the length of that table's stream.
                var byLength = candidates.ToDictionary(t => t, t =>
                {
                    var streamLength = StreamLength(t);
                    return rest.Where(e => e.Length >= 0 && Math.Abs(e.Length - streamLength) <= 32).ToList();
                });
                int ordinal = 0;
                foreach (var t in candidates)
                {
                    ordinal++;
                    var same = byLength[t];
                    // An entry is assigned only when it fits this one table and no other table.
                    if (same.Count == 1 && byLength.Values.Count(l => l.Contains(same[0])) == 1)
                    {
                        t.Partition = same[0].Partition; t.ExpectedRows = same[0].Rows;
                        rest.Remove(same[0]);
                        continue;
                    }
                    // Tables left without a unique entry get a running part number so same-named
                    // tables stay apart.
                    t.Part = ordinal;
                    if (same.Count > 0)
                    {
                        ambiguous++;
                        // An expected row count is set only when every candidate entry agrees on
                        // it.
                        if (same.All(e => e.Rows == same[0].Rows)) t.ExpectedRows = same[0].Rows;
                    }
                }
                // Entries matching several tables are accounted for, even though none owns them.
                foreach (var e in byLength.Values.Where(l => l.Count > 1).SelectMany(l => l).Distinct().ToList())
                    rest.Remove(e);
            }
            // Entries with zero rows are dropped, since an empty stream is not missed.
            missingStreams.AddRange(rest.Where(e => e.Rows != 0));
        }

        if (ambiguous > 0)
            Warnings.Add($"{ambiguous} tables are unique-key segments shared by several tables whose rows Data Pump " +
                         "moved together; they are recovered once, per partition, without a table attribution");
    }

    /// <summary>
    /// When the file header is damaged, finds the first block before the first table header whose
    /// bytes look like row data, then recovers the rows from the block before it as a table of its
    /// own, with column types inferred from a sample of up to 5000 rows.
    /// </summary>
    private void DetectDamagedHead(CancellationToken cancel)
    {
        DamagedHeadEnd = 0;
        if (HeaderIntact) return;
        var first = Tables.Count > 0 ? Tables.Min(t => t.HeaderOffset) : Length - TrailerBytes;
        var block = new byte[BlockSize];
        var seen = new bool[256];
        long lostEnd = -1;
        for (long off = 0; off < first; off += BlockSize)
        {
            cancel.ThrowIfCancellationRequested();
            if (src.Read(off, block) < BlockSize) break;
            Array.Clear(seen);
            int distinct = 0;
            foreach (var b in block) if (!seen[b]) { seen[b] = true; distinct++; }
            // A block with fewer than 200 distinct byte values is taken as structured row data
            // rather than damaged bytes.
            if (distinct < 200) { lostEnd = off; break; }
        }
        // With no data-like block the whole head up to the first table is given up.
        if (lostEnd < 0) { DamagedHeadEnd = first; Warnings.Add($"Table head before {first} is unreadable: no intact data block found"); return; }
        // The stream is read from the block before the first data-like block, since rows may start
        // there; clamped at 0.
        DamagedHeadEnd = Math.Max(0, lostEnd - BlockSize);

        var streamStart = DamagedHeadEnd;
        var head = new DumpTable { DataOffset = streamStart, EndOffset = first, HeaderLost = true,
            Table = new OraTable { Owner = "RECOVERED", Name = "TABLE_HEAD", DefinitionLost = true }, CharsetName = CharsetName };

        var sample = new ObjectSample();
        var probe = new StructureProbe(null, Charset);
        try { Read(head, row => probe.Observe(sample, row), cancel, 5000); }
        catch (InvalidDataException) { /* the probe keeps what it has seen */ }
        if (sample.SampledRows == 0)
        {
            Warnings.Add($"Table head before {first} is unreadable: neither dictionary-specific nor local encoding");
            DamagedHeadEnd = first; return;
        }
        var inferred = StructureProbe.Synthesize(sample, "RECOVERED");
        head.Table.Columns.AddRange(inferred.Columns);
        head.Table.ColumnsChanged();
        // A single unmatched catalogue entry names the recovered stream.
        if (MissingStreams.Count == 1)
        {
            var m = MissingStreams[0];
            head.Table.Owner = m.Schema; head.Table.Name = m.Name; head.Partition = m.Partition; head.ExpectedRows = m.Rows;
            // The catalogue row count is kept so callers can compare it with what was recovered.
            LostHeadRowsBefore = m.Rows;
        }
        // Inserted first because its data precedes every scanned header.
        Tables.Insert(0, head);
        Warnings.Add($"Table head before {DamagedHeadEnd} is unreadable (dictionary-specific encoding); " +
                     $"rows of {head.Table.Owner}.{head.Table.Name} are recovered from the tail" +
                     " with inferred column types (values approximate).");
    }

    #endregion
    #region Reading

    public DumpReadStats Read(DumpTable table, Action<OraRow> onRow, CancellationToken cancel = default, long maxRows = long.MaxValue)
    {
        var stats = new DumpReadStats();
        var buf = new ByteWindow(src, table.DataOffset, table.EndOffset);
        var row = new OraRow();
        var expected = Math.Max(table.Table.Physical.Length, 1);
        // An intact header leaves up to 64 zero bytes of padding before the first record; a lost
        // header needs a resync to find any record boundary.
        if (!table.HeaderLost) buf.SkipZeros(64);   // leading zero padding
        else if (!Resync(buf, stats)) return stats;
        var continuation = false;

        while (stats.Rows < maxRows)
        {
            // Cancellation is checked every 1024 rows to keep the check cheap.
            if ((stats.Rows & 1023) == 0) cancel.ThrowIfCancellationRequested();
            if (!buf.Fill(2)) break;
            byte flags = buf[0];

            // 00 00 outside a continuation ends the stream.
            if (flags == 0 && buf[1] == 0 && !continuation) { stats.CleanEnd = true; break; }

            var rowStart = buf.Position();
            // With a lost header the column count is unknown, so any count up to a block size is
            // allowed.
            if (!TryReadRow(buf, row, flags, ref continuation, out var isNewRow, table.HeaderLost ? BlockSize : expected))
            {
                continuation = false;
                row.Reset();
                // Resync starts one byte past the failed record so the same false start is not
                // found again.
                buf.Seek(rowStart + 1);
                stats.Resyncs++;
                var before = buf.Position();
                if (!Resync(buf, stats)) break;
                // The extra byte counts the one skipped before Resync began.
                stats.SkippedBytes += buf.Position() - before + 1;
                continue;
            }

            if (isNewRow)
            {
                stats.Rows++;
                onRow(row);
                row.Reset();
            }
        }
        return stats;
    }

    /// <summary>Decodes one row record; returns false when the bytes are not a legal record.</summary>
    private static bool TryReadRow(ByteWindow buf, OraRow row, byte flags, ref bool continuation,
                                   out bool isNewRow, int expectedColumns)
    {
        isNewRow = false;
        if ((flags & 0xC0) != 0) return false;
        bool continued = (flags & 8) != 0;
        // A continuation flag (0x08) is legal only right after a record that was not last (0x04
        // clear), and a fresh record only when no row is open; either mismatch means the bytes are
        // not a record boundary.
        if (continued == continuation) return false;

        int validation = -1, cols;
        int pos;
        if ((flags & 0x10) != 0)
        {
            if (!buf.Fill(4)) return false;
            validation = (buf[1] << 8 | buf[2]);
            cols = buf[3];
            pos = 4;
            if (validation < 4) return false;
        }
        else
        {
            cols = buf[1];
            pos = 2;
        }
        if (cols == 0) return false;
        if (continued) row.Reset();
        // One column above the table's width is tolerated; more means the bytes are misread.
        if (row.Count + cols > expectedColumns + 1) return false;

        bool first = (flags & 2) != 0;
        // A record flagged 0x02 continues the first column of a row already open, so it cannot
        // start an empty row.
        if (first && row.Count == 0) return false;
        for (var i = 0; i < cols; i++)
        {
            if (!buf.Fill(pos + 1)) return false;
            int len = buf[pos++];
            // 0xFF is a null column; as the first column of a continuing record it adds nothing,
            // since the open column goes on.
            if (len == 0xFF) { if (!(i == 0 && first)) row.AppendNull(); }
            else
            {
                // 0xFE introduces a two-byte big-endian length, e.g. FE 01 2C gives 300 bytes.
                if (len == 0xFE)
                {
                    if (!buf.Fill(pos + 2)) return false;
                    len = buf[pos] << 8 | buf[pos + 1];
                    pos += 2;
                }
                if (!buf.Fill(pos + len)) return false;
                var value = buf.Bytes(pos, len);
                if (i == 0 && first) row.AppendToLast(value);
                else row.AppendValue(value);
                pos += len;
            }
        }

        // With an explicit length (flag 0x10) the decoded record must end exactly at that length,
        // counted from the flags byte; any other end rejects the record.
        if (validation >= 0 && pos != validation) return false;
        buf.Advance(pos);

        // Flag 0x04 marks the last record of a row; without it the next record must carry the
        // continuation flag.
        continuation = (flags & 4) == 0;    // "not last"
        isNewRow = !continuation;
        return true;
    }

    /// <summary>
    /// Finds the next position where consecutive records decode cleanly - protection against
    /// coincidental byte patterns inside column data.
    /// </summary>
    private static bool Resync(ByteWindow buf, DumpReadStats stats)
    {
        var probe = new OraRow();
        while (buf.Fill(8))
        {
            long start = buf.Position();
            byte flags = buf[0];
            // Only a record with the continuation flag is a candidate start; a continuation flag
            // with no row open is then rejected by TryReadRow, so probing begins at the next fresh
            // record.
            if ((flags & 0xC0) == 0 && (flags & 8) != 0)
            {
                bool ok = true;
                int rows = 0;
                bool cont = false;
                int rowsWithHeader = 0;
                bool explicitCount = (flags & 0x10) != 0;
                // At most 64 records are tried, and probing stops after six whole rows.
                for (var n = 0; n < 64 && rows < 6; n++)
                {
                    if (!buf.Fill(2)) break;
                    byte f2 = buf[0];
                    if (f2 == 0 && buf[1] == 0 && !cont) break;
                    if (!TryReadRow(buf, probe, f2, ref cont, out var newRow, BlockSize)) { ok = false; break; }
                    if ((f2 & 0x10) != 0) rowsWithHeader++;
                    if (newRow) rows++;
                }
                // The probe never consumes bytes; the caller reads again from the accepted start.
                buf.Seek(start);
                // Accept six rows, or at least two when every one carries an explicit length.
                if (ok && (explicitCount || rowsWithHeader == 0) && (rows >= 6 || (rows >= 2 && rowsWithHeader >= rows))) return true;
            }
            buf.Seek(start + 1);
        }
        return false;
    }

    #endregion
    #region Stream length

    /// <summary>
    /// Byte length of a table's stream measured from its header: the data end is found from the
    /// last 12 KiB (an FF FF '$' '$' block or the end of the range, minus trailing zeros), then
    /// rounded up to 8 bytes and one block added.
    /// </summary>
    private long StreamLength(DumpTable t)
    {
        const int trailerSize = 12 * 1024;
        var buf = new byte[trailerSize];
        // Only the last 12 KiB of the range are read, but never bytes before the table's data.
        var readAt = Math.Max(t.DataOffset, t.EndOffset - trailerSize);
        var got = src.Read(readAt, buf.AsSpan(0, (int)Math.Min(buf.Length, t.EndOffset - readAt)));
        var end = got;
        // Start the marker search on the last 4 KiB boundary.
        var boundaryBack = (int)((readAt + got) % BlockSize == 0 ? BlockSize : (readAt + got) % BlockSize);
        for (var i = got - boundaryBack; i >= 0; i -= BlockSize)
            if (i + 4 <= got && buf[i] == 0xFF && buf[i + 1] == 0xFF && buf[i + 2] == '$' && buf[i + 3] == '$') { end = i; break; }

        while (end > 0 && buf[end - 1] == 0) end--;
        // Example: data ending 10,001 bytes after the header gives 10,008 plus 4,096, which is
        // 14,104.
        return Align8(readAt + end - t.HeaderOffset) + BlockSize;
    }
    private static long Align8(long v) => (v + 7) / 8 * 8;

    #endregion

    public void Dispose() => src.Dispose();

    /// <summary>Buffered forward reader over a byte range of the source.</summary>
    private sealed class ByteWindow
    {
        private readonly IByteSource source;
        private readonly long end;
        private long bufferStart;
        private int filled;
        private int pos;
        private byte[] data = new byte[4 << 20];

        public ByteWindow(IByteSource source, long start, long end)
        {
            this.source = source;
            this.end = end;
            bufferStart = start;
        }

        public long Position() => bufferStart + pos;

        public void Seek(long offset)
        {
            // A seek within the loaded bytes only moves the position; any other drops the buffer
            // and reloads on the next Fill.
            if (offset >= bufferStart && offset <= bufferStart + filled)
            {
                pos = (int)(offset - bufferStart);
                return;
            }
            bufferStart = offset;
            filled = 0;
            pos = 0;
        }

        public void Advance(int count) => pos += count;

        public byte this[int index] => data[pos + index];

        public ReadOnlySpan<byte> Bytes(int offset, int count) => data.AsSpan(pos + offset, count);

        /// <summary>Makes <paramref name="count"/> bytes available from the current position.</summary>
        public bool Fill(int count)
        {
            if (pos + count <= filled) return true;
            // Fails when the request would pass the range end, even if the source has more bytes.
            if (Position() + count > end) return false;
            if (count > data.Length) Array.Resize(ref data, Math.Max(count, data.Length * 2));
            var left = filled - pos;
            // Unread bytes move to the buffer start so the window slides forward without rereading
            // them.
            if (left > 0 && pos > 0) Buffer.BlockCopy(data, pos, data, 0, left);
            bufferStart += pos;
            pos = 0;
            filled = Math.Max(0, left);
            var want = (int)Math.Min(data.Length - filled, end - (bufferStart + filled));
            if (want > 0) filled += source.Read(bufferStart + filled, data.AsSpan(filled, want));
            // A short read from the source makes this false even inside the range.
            return count <= filled;
        }

        public void SkipZeros(int max)
        {
            for (var i = 0; i < max && Fill(1) && this[0] == 0; i++) Advance(1);
        }
    }
}
