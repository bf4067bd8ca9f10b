using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Parquet;
using Parquet.Schema;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Apache Parquet through Parquet.Net, with each column typed from its Oracle column: NUMBER with a
/// declared precision of 1 to 28 (and a scale from 0 to that precision) is a decimal of that
/// precision and scale, any other NUMBER and BINARY_DOUBLE a double, BINARY_FLOAT a float, DATE and
/// TIMESTAMP a date-time (microseconds, no zone), RAW bytes. Every other column is a nullable UTF-8
/// string holding the text the CSV writer writes (LOBs kept in their own file as <c>file:</c> and
/// the file's name; binary as hex; an invalid value as <c>#</c> and its text). NULL is a Parquet
/// null, and so is, in a typed column, a value that is invalid or whose text does not parse for the
/// column's type. Rows are buffered and written in row groups of <see cref="RowGroupRows"/>.
/// </summary>
public sealed class ParquetRowWriter : IRowWriter
{
    public const int RowGroupRows = 100_000;

    private readonly FileStream OutputStream;
    private ParquetWriter? writer;
    private Column[] columns = [];
    private int bufferedRows;

    public ParquetRowWriter(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        OutputStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 64 * 1024);
    }

    public void Begin(OraTable table, IReadOnlyList<OraColumn> columns)
    {
        this.columns = new Column[columns.Count];
        for (int i = 0; i < this.columns.Length; i++) this.columns[i] = ColumnFor(columns[i]);
        var fields = Array.ConvertAll(this.columns, c => (Field)c.Field);
        writer = ParquetWriter.CreateAsync(new ParquetSchema(fields), OutputStream).GetAwaiter().GetResult();
    }

    /// <summary>The Parquet column for an Oracle column, as the class summary maps them.</summary>
    private static Column ColumnFor(OraColumn c) => c.Type switch
    {
        OraType.Number when c.Precision is int p and >= 1 and <= 28 && c.Scale is int s && s >= 0 && s <= p
            => new Typed<decimal>(new DecimalDataField(c.Name, p, s, isNullable: true),
                // A value past the declared precision (a damaged cell) would make Parquet.Net refuse the column.
                (string t, out decimal v) => decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && Math.Abs(v) < (decimal)Math.Pow(10, p - s)),
        OraType.Number or OraType.Float8 => new Typed<double>(new DataField<double?>(c.Name),
            (string t, out double v) => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)),
        OraType.Float4 => new Typed<float>(new DataField<float?>(c.Name),
            (string t, out float v) => float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)),
        OraType.Date or OraType.Timestamp => new Typed<DateTime>(
            new DateTimeDataField(c.Name, DateTimeFormat.Timestamp, isAdjustedToUTC: false, unit: DateTimeTimeUnit.Micros, isNullable: true),
            (string t, out DateTime v) => DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out v)),
        OraType.Raw => new Bytes(new DataField<byte[]>(c.Name, true)),
        _ => new Text(new DataField<string>(c.Name, true)),
    };

    public void Write(RowValues row)
    {
        for (int i = 0; i < row.Kind.Length; i++)
        {
            columns[i].Add(row.Kind[i] switch
            {
                ValueKind.Null => null,
                ValueKind.Invalid => columns[i] is Text ? "#" + row.Text[i] : null,
                _ => row.LobFile[i] is { } file ? "file:" + file : row.Text[i].ToString(),
            });
        }
        if (++bufferedRows >= RowGroupRows) Flush();
    }

    /// <summary>Writes the buffered rows as one row group; nothing when none are buffered.</summary>
    private void Flush()
    {
        if (writer == null || bufferedRows == 0) return;
        using (var group = writer.CreateRowGroup())
        {
            foreach (var column in columns) column.WriteAsync(group).GetAwaiter().GetResult();
            group.CompleteValidate();
        }
        bufferedRows = 0;
    }

    /// <summary>Writes the last row group and the file footer.</summary>
    public void End(long rows)
    {
        Flush();
        writer?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        writer = null;
        OutputStream.Flush();
    }

    public void Dispose()
    {
        writer?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        writer = null;
        OutputStream.Dispose();
    }

    /// <summary>One column's field and its buffered values; <see cref="Add"/> takes a cell's text, or null.</summary>
    private abstract class Column(DataField field)
    {
        public DataField Field { get; } = field;
        public abstract void Add(string? text);
        /// <summary>Writes the buffered values to the row group and empties the buffer.</summary>
        public abstract Task WriteAsync(ParquetRowGroupWriter group);
    }

    private delegate bool TryParse<T>(string text, out T value);

    /// <summary>A column of a value type; text that does not parse is null.</summary>
    private sealed class Typed<T>(DataField field, TryParse<T> parse) : Column(field) where T : struct
    {
        private readonly List<T?> values = new();

        public override void Add(string? text) => values.Add(text != null && parse(text, out T v) ? v : null);

        public override async Task WriteAsync(ParquetRowGroupWriter group)
        {
            await group.WriteAsync<T>(Field, values.ToArray());
            values.Clear();
        }
    }

    private sealed class Text(DataField field) : Column(field)
    {
        private readonly List<string?> values = new();

        public override void Add(string? text) => values.Add(text);

        public override async Task WriteAsync(ParquetRowGroupWriter group)
        {
            await group.WriteAsync(Field, values);
            values.Clear();
        }
    }

    /// <summary>RAW: the hex text back to its bytes; text that is no hex is null.</summary>
    private sealed class Bytes(DataField field) : Column(field)
    {
        private readonly List<byte[]?> values = new();

        public override void Add(string? text)
        {
            byte[] bytes = new byte[(text?.Length ?? 0) / 2];
            values.Add(text != null && Convert.FromHexString(text, bytes, out _, out _) == OperationStatus.Done ? bytes : null);
        }

        public override async Task WriteAsync(ParquetRowGroupWriter group)
        {
            await group.WriteAsync(Field, values);
            values.Clear();
        }
    }
}
