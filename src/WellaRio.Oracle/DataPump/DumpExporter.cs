using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;

namespace WellaRio.Oracle.DataPump;

/// <summary>
/// Exports/reads a Data Pump dump as if it were a database: enumerates the
/// tables, produces CSV/SQL*Loader/SQL output, and recreates table structure
/// as DDL, all read from the dump itself.
/// </summary>
public sealed class DumpExporter
{
    private readonly DumpFile _dump;

    public DumpExporter(DumpFile dump)
    {
        _dump = dump;
    }

    /// <summary>Streams every row of the table through the decoder.</summary>
    public TableExportResult Read(DumpTable table, Action<RowValues> onRow,
        LobOptions? lobOptions = null, CancellationToken cancel = default,
        long maxRows = long.MaxValue)
    {
        var et = new TableExportResult { Table = table.Table };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var decoder = new RowDecoder(_dump.Charset, _dump.NationalCharset,
            table.Table, lobOptions);
        var reusable = decoder.CreateValues();
        var writerCols = table.Table.Physical.Length;

        var stats = _dump.Read(table, r =>
        {
            // The same RowValues instance is refilled for every row, so onRow must copy anything
            // it keeps past its own call.
            decoder.Decode(r, reusable);
            // A row carrying more fields than the table has physical columns is flagged partial
            // even when decoding succeeded.
            if (r.Count > writerCols) reusable.Partial = true;
            if (reusable.Partial) et.PartialRows++;
            onRow(reusable);
        }, cancel, maxRows);

        et.Rows = stats.Rows;
        et.SkippedBytes = stats.SkippedBytes;
        et.Resyncs = stats.Resyncs;
        et.InvalidValues = decoder.InvalidValues;
        et.LobsRead = decoder.LobsRead;
        et.LobsFailed = decoder.LobsFailed;
        et.ExpectedRows = table.ExpectedRows;
        if (table.HeaderLost)
            et.Caveat = "The table headers were clipped off the front of the dump (usually the dump first file was missing/renamed); the column metadata was recovered from the dump LOB directory and constraints/indexes couldn't be found.";
        et.Elapsed = sw.Elapsed;
        return et;
    }

    /// <summary>
    /// File base name, with the partition or part label appended so segments of one table don't
    /// overwrite each other, e.g. "T_P2".
    /// </summary>
    private static string Base(DumpTable t) =>
        TableExporter.SafeName(t.Table.DisplayName)
        + (t.PartLabel == null ? "" : "_" + TableExporter.SafeName(t.PartLabel));

    /// <summary>Exports one table to CSV / SQL*Loader / SQL, decoded straight
    /// from the dump. <paramref name="targetOwner"/> redirects the object into
    /// another schema (the "remap_schema" operation).</summary>
    public TableExportResult Export(DumpTable table, ExportFormat format,
        string folder, CancellationToken cancel = default,
        string? targetOwner = null)
    {
        if (format == ExportFormat.DirectLoad)
            throw new NotSupportedException("The dump viewer can't produce a Direct-Load table-exchange archive (that needs the full dictionary - database constraints/triggers/indexes and referenced lookup tables - which a dump doesn't carry). Use the SQL*Loader export.");
        string owner = targetOwner ?? table.Table.Owner;
        var ownerDir = Path.Combine(folder, TableExporter.SafeName(owner));
        var b = Base(table);
        string file = format switch
        {
            ExportFormat.Csv => b + ".csv",
            ExportFormat.SqlInsert => b + ".sql",
            ExportFormat.Json => b + ".ndjson",
            ExportFormat.Parquet => b + ".parquet",
            _ => b + ".txt"
        };
        string output = Path.Combine(ownerDir, file);
        var lobOptions = new LobOptions
        {
            Folder = Path.Combine(ownerDir, b + "_lob"),
            RelativePrefix = b + "_lob/",
            Packed = format == ExportFormat.SqlLoader,
            InlineLimit = format == ExportFormat.SqlInsert ? long.MaxValue
                        : format == ExportFormat.SqlLoader ? -1 : 32768
        };

        try
        {
            using var decoder = new RowDecoder(_dump.Charset, _dump.NationalCharset, table.Table);
            string tableDdl = DdlBuilder.CreateTable(table.Table, owner, table.Table.DisplayName);
            using IRowWriter writer = format switch
            {
                ExportFormat.Csv => new CsvRowWriter(output),
                ExportFormat.SqlInsert => new SqlRowWriter(output, tableDdl, 1000, owner, table.Table.DisplayName),
                ExportFormat.Json => new JsonRowWriter(output),
                ExportFormat.Parquet => new ParquetRowWriter(output),
                _ => new LoaderRowWriter(output, owner, table.Table.DisplayName)
            };
            // The DDL file is written only after the writer exists, so the data file is opened
            // first; its content is the table DDL built above (the writer's .ctl is the control file).
            if (format == ExportFormat.SqlLoader)
                File.WriteAllText(Path.Combine(ownerDir, b + ".ddl.sql"),
                    tableDdl + Environment.NewLine);

            writer.Begin(table.Table, decoder.Columns);
            long n = 0;
            var r = Read(table, v =>
            {
                writer.Write(v);
                n++;
            }, lobOptions, cancel);
            // n counts rows handed to the writer, which is what End receives; the returned result
            // carries the reader's own row count.
            writer.End(n);
            r.OutputFile = output;
            return r;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TableExportResult { Table = table.Table, Error = ex.Message, OutputFile = output };
        }
    }

    /// <summary>
    /// Recreates the DDL for every table of the owner in the dump from the
    /// embedded dictionary.
    /// <paramref name="targetOwner"/> redirects the schema (remap_schema).
    /// </summary>
    public int WriteTableDdl(string owner, string folder, string? targetOwner,
        List<string> notes)
    {
        var sb = new System.Text.StringBuilder();
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in _dump.Tables
                     .Where(t => t.Table.Owner == owner)
                     .OrderBy(t => t.Table.Name, StringComparer.Ordinal))
        {
            // Segments are ordered by name, so the partitions of one table arrive together and
            // only the first emits DDL.
            if (!done.Add(t.Table.Name)) continue;   // partitioned: one export table, many segments
            if (t.HeaderLost)
            {
                sb.AppendLine("-- DDL for " + t.Table.Name
                    + " is best-effort: the dump's table headers were clipped off");
                sb.AppendLine("-- (usually the dump's first file was missing/renamed), so the column metadata"
                    + Environment.NewLine + "-- below was recovered from the dump file's own LOB directory. Constraints,"
                    + Environment.NewLine + "-- storage and indexes can't be reconstructed without a full dictionary.");
                notes.Add(owner + "." + t.Table.Name + ": headers were clipped off the front of the dump - DDL above is a best-effort recovery from the LOB directory");
            }
            // A null targetOwner is passed straight through to the builder, unlike Export, which
            // falls back to the table's owner.
            sb.AppendLine(DdlBuilder.CreateTable(t.Table, targetOwner, null));
            sb.AppendLine();
        }
        // When the owner has no tables nothing is written and no folder is created.
        if (done.Count == 0) return 0;
        Directory.CreateDirectory(folder);
        // UTF-8 without a byte order mark, so the script starts with plain text.
        File.WriteAllText(Path.Combine(folder, "ddl_tables.sql"), sb.ToString(),
            new System.Text.UTF8Encoding(false));
        notes.Add("ddl_tables.sql: recreated table DDL from the dump (run this before importing the data)");
        return done.Count;
    }

    /// <summary>Streams the table straight into an arbitrary writer (used by the
    /// in-app viewer, which renders rows without producing a file).</summary>
    public TableExportResult ExportTo(DumpTable table, IRowWriter writer,
        CancellationToken cancel = default)
    {
        try
        {
            using var decoder = new RowDecoder(_dump.Charset, _dump.NationalCharset, table.Table);
            writer.Begin(table.Table, decoder.Columns);
            long n = 0;
            var r = Read(table, v =>
            {
                writer.Write(v);
                n++;
            }, new LobOptions(), cancel);
            writer.End(n);
            return r;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TableExportResult { Table = table.Table, Error = ex.Message };
        }
    }
}

/// <summary>An exportable table inside a dump (a partitioned table has
/// several, all mapping to one export table).</summary>
public sealed class DumpTable
{
    /// <summary>Byte offset of the table's descriptor header.</summary>
    public long HeaderOffset { get; init; } = -1;

    /// <summary>Byte offset where the encoded rows start.</summary>
    public long DataOffset { get; init; }

    /// <summary>Exclusive end of the data region.</summary>
    public long EndOffset { get; set; }

    public required OraTable Table { get; init; }

    /// <summary>Character set of this dump part.</summary>
    public string CharsetName { get; init; } = "";

    public string NationalCharsetName { get; init; } = "";

    /// <summary>Partition name, null for a whole table.</summary>
    public string? Partition { get; set; }

    /// <summary>1-based part number, 0 when not split.</summary>
    public int Part { get; set; }

    /// <summary>
    /// An explicit partition name wins; otherwise split parts get "P" plus their number, and an
    /// unsplit table gets null.
    /// </summary>
    public string? PartLabel => Partition
        ?? (Part > 0 ? "P" + Part : null);

    /// <summary>Rows expected for this table; -1 when unknown.</summary>
    public long ExpectedRows { get; set; } = -1;

    /// <summary>True when the dump's own table descriptors were clipped off
    /// the front and the column metadata had to be recovered.</summary>
    public bool HeaderLost { get; init; }

    /// <summary>
    /// Clamped at zero so an end offset not yet set, or lying before the data start, never reports
    /// negative size.
    /// </summary>
    public long Bytes => Math.Max(0, EndOffset - DataOffset);
}

/// <summary>
/// Totals for one pass over a table's data region.
/// </summary>
public sealed class DumpReadStats
{
    public long Rows;
    /// <summary>Bytes skipped to re-sync with a real row inside a table's
    /// data region.</summary>
    public long SkippedBytes;
    /// <summary>
    /// Number of times the reader lost its place and searched forward for the next real row.
    /// </summary>
    public long Resyncs;
    public bool CleanEnd;
}
