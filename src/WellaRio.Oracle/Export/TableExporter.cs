/*
 * Turns a table's stored rows into export output. Read walks each row source (the dictionary's
 * sources for the table unless the caller passes its own), decodes each raw row into one reused
 * value object, stamps a rowid on it and hands it to a callback. It then adds the per-source read
 * statistics and the decoder's counters into one result. ExportTo and Export wrap Read around an
 * IRowWriter: they call Begin with the decoder's columns, Write once per row, then End with the
 * row count. Export also picks the output path, extension, writer and LOB placement from the
 * format. In both wrappers, IOException and UnauthorizedAccessException become the result's Error
 * text instead of propagating.
 */
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Lobs;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

using System.Diagnostics;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Reads rows from a table and exports them.
/// </summary>
public sealed class TableExporter(OraDatabase db, OraDictionary dict)
{
    private readonly OraDatabase _db = db;
    private readonly OraDictionary _dict = dict;
    private readonly TableReader _reader = new(db);
    private readonly LobReader _lobs = new(db, dict);

    /// <summary>
    /// Maps any character other than a letter, digit, underscore, hyphen, dollar or hash to an
    /// underscore, so "my table" becomes "my_table". An empty name yields "exp", and anything
    /// longer than 120 characters is cut to its first 120.
    /// </summary>
    public static string SafeName(string name)
    {
        var clean = new string([.. name.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '$' or '#' ? c : '_')]).TrimEnd('.', ' ');
        return clean.Length == 0 ? "exp" : clean.Length > 120 ? clean[..120] : clean;
    }

    /// <summary>Reads every row; <paramref name="onRow"/> is called with a reused object.</summary>
    public TableExportResult Read(OraTable table, RowFilter filter, Action<RowValues> onRow, LobOptions? lobOptions = null, CancellationToken cancel = default, IEnumerable<RowSource>? sources = null)
    {
        var result = new TableExportResult { Table = table };
        var sw = Stopwatch.StartNew();
        // One value object is created and refilled for every row, so an onRow callback must copy
        // anything it keeps past the call.
        using var decoder = new RowDecoder(_dict, table, _lobs, lobOptions);
        var values = decoder.CreateValues();
        foreach (var s in sources ?? _dict.Sources(table).Select(s => s.Source))
        {
            var stats = _reader.Read(s, filter, row =>
            {
                decoder.Decode(row, values, s.DataObj);
                // The block address is split into its high bits (shifted right by 22) and its low
                // 22 bits. For example, 0x00C00005 gives 3 and 5.
                values.Rowid = OraValue.RowidText(s.DataObj, row.Dba >> 22, row.Dba & 0x3FFFFF, row.Slot);
                if (values.Partial) result.PartialRows++;
                onRow(values);
            }, cancel);
            result.Rows += stats.Rows;
            result.DeletedRows += stats.DeletedRows;
            result.Blocks += stats.Blocks;
            result.UnreadableBlocks += stats.UnreadableBlocks;
            result.CompressedBlocksSkipped += stats.CompressedBlocks;
            result.BadRowSlots += stats.BadRows;
        }
        // The decoder's counters are read only after every source is done, so they cover the whole
        // table.
        result.InvalidValues = decoder.InvalidValues;
        result.LobsRead = decoder.LobsRead;
        result.LobsFailed = decoder.LobsFailed;
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Streams every row into an <see cref="IRowWriter"/>. Read errors propagate; I/O
    /// errors become the result's Error field, matching <see cref="Export"/>.
    /// </summary>
    public TableExportResult ExportTo(OraTable table, IRowWriter writer, RowFilter filter = RowFilter.Live, CancellationToken cancel = default, IEnumerable<RowSource>? sources = null)
    {
        try
        {
            // This decoder only supplies the column list for Begin; Read builds its own decoder
            // with the LOB options.
            using var decoder = new RowDecoder(_dict, table);
            writer.Begin(table, decoder.Columns);
            long n = 0;
            // n counts the rows actually written, and End receives that count.
            var result = Read(table, filter, v => { writer.Write(v); n++; }, new LobOptions(), cancel, sources);
            writer.End(n);
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TableExportResult { Table = table, Error = ex.Message };
        }
    }

    /// <summary>
    /// Exports to <c>{folder}/{owner}/{table}.{ext}</c>. LOBs go to a sibling folder named
    /// <c>{table}_lob</c>. <see cref="ExportFormat.DirectLoad"/> is handled by
    /// <see cref="DirectLoadExporter"/>; whole-instance export passes the source tablespace as
    /// <paramref name="nameSuffix"/> so names stay unique after the merge.
    /// </summary>
    public TableExportResult Export(OraTable table, ExportFormat format, string folder, RowFilter filter = RowFilter.Live, CancellationToken cancel = default, IEnumerable<RowSource>? sources = null, string? nameSuffix = null, string? targetOwner = null)
    {
        var owner = targetOwner ?? table.Owner;
        var dir = Path.Combine(folder, SafeName(owner));
        var baseName = SafeName(table.DisplayName) + nameSuffix;
        // The check runs before any writer exists, so no output file is created for DirectLoad.
        if (format == ExportFormat.DirectLoad) throw new NotSupportedException("Direct-load export writes its own datafiles: use DirectLoadExporter.");
        var ext = format switch { ExportFormat.Csv => ".csv", ExportFormat.SqlInsert => ".sql", ExportFormat.Json => ".ndjson", ExportFormat.Parquet => ".parquet", _ => ".dat" };
        var outputFile = Path.Combine(dir, baseName + ext);
        var lobs = new LobOptions
        {
            Folder = Path.Combine(dir, baseName + "_lob"),
            RelativePrefix = baseName + "_lob" + Path.DirectorySeparatorChar,
            Packed = format == ExportFormat.SqlLoader,
            InlineLimit = format == ExportFormat.SqlInsert ? long.MaxValue : format == ExportFormat.SqlLoader ? -1 : 32_768,
        };
        try
        {
            using var decoder = new RowDecoder(_dict, table);
            // The DDL feeds the SqlInsert writer and the SqlLoader format's .ddl.sql file.
            var ddl = DdlBuilder.CreateTable(table, owner, table.DisplayName);
            var writer = format switch
            {
                ExportFormat.Csv => (IRowWriter)new CsvRowWriter(outputFile, false),
                ExportFormat.SqlInsert => new SqlRowWriter(outputFile, ddl, 1000, owner, table.DisplayName),
                ExportFormat.Json => new JsonRowWriter(outputFile),
                ExportFormat.Parquet => new ParquetRowWriter(outputFile),
                _ => new LoaderRowWriter(outputFile, owner, table.DisplayName),
            };
            // Disposing through using closes the writer even when Read throws partway through the
            // rows.
            using (writer)
            {
                if (format == ExportFormat.SqlLoader)
                    File.WriteAllText(Path.Combine(dir, baseName + ".ddl.sql"), ddl + Environment.NewLine);
                writer.Begin(table, decoder.Columns);
                long n = 0;
                var result = Read(table, filter, v => { writer.Write(v); n++; }, lobs, cancel, sources);
                writer.End(n);
                result.OutputFile = outputFile;
                return result;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The error result still carries the target path so the caller can tell which file
            // failed.
            return new TableExportResult { Table = table, Error = ex.Message, OutputFile = outputFile };
        }
    }
}
