using System;
using System.Collections.Generic;
using System.IO;
using Parquet;
using Parquet.Schema;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Apache Parquet through Parquet.Net. Every column is a nullable UTF-8 string holding the text the
/// CSV writer writes (numbers exactly as stored, so none is rounded; LOBs kept in their own file as
/// <c>file:</c> and the file's name; binary as hex; an invalid value as <c>#</c> and its text); NULL
/// is a Parquet null. Rows are buffered and written in row groups of <see cref="RowGroupRows"/>.
/// </summary>
public sealed class ParquetRowWriter : IRowWriter
{
    public const int RowGroupRows = 100_000;

    private readonly FileStream OutputStream;
    private ParquetWriter? writer;
    private DataField<string>[] fields = [];
    private List<string?>[] buffered = [];

    public ParquetRowWriter(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        OutputStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 64 * 1024);
    }

    public void Begin(OraTable table, IReadOnlyList<OraColumn> columns)
    {
        fields = new DataField<string>[columns.Count];
        buffered = new List<string?>[columns.Count];
        for (int i = 0; i < fields.Length; i++)
        {
            fields[i] = new DataField<string>(columns[i].Name, true);
            buffered[i] = new List<string?>();
        }
        writer = ParquetWriter.CreateAsync(new ParquetSchema(fields), OutputStream).GetAwaiter().GetResult();
    }

    public void Write(RowValues row)
    {
        for (int i = 0; i < row.Kind.Length; i++)
        {
            buffered[i].Add(row.Kind[i] switch
            {
                ValueKind.Null => null,
                ValueKind.Invalid => "#" + row.Text[i],
                _ => row.LobFile[i] is { } file ? "file:" + file : row.Text[i].ToString(),
            });
        }
        if (buffered.Length > 0 && buffered[0].Count >= RowGroupRows) Flush();
    }

    /// <summary>Writes the buffered rows as one row group; nothing when none are buffered.</summary>
    private void Flush()
    {
        if (writer == null || buffered.Length == 0 || buffered[0].Count == 0) return;
        using (var group = writer.CreateRowGroup())
        {
            for (int i = 0; i < fields.Length; i++)
            {
                group.WriteAsync(fields[i], buffered[i]).GetAwaiter().GetResult();
                buffered[i].Clear();
            }
            group.CompleteValidate();
        }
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
}
