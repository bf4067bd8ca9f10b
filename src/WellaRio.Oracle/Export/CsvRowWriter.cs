using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Export;

/// <summary>
/// RFC 4180 CSV with UTF-8 and BOM, so Excel opens the file with its declared
/// encoding instead of guessing a Windows code page. A value is quoted only when
/// it holds a separator, a quote, a line break or a leading or trailing space.
/// LOBs kept in their own file are written as that file's name.
/// </summary>
public sealed class CsvRowWriter : IRowWriter
{
    /// <summary>
    /// When set, text values that start with <c>=</c>, <c>+</c>, <c>-</c>, <c>@</c>,
    /// a tab or a carriage return are quoted and prefixed with an apostrophe, so a
    /// spreadsheet does not evaluate them as formulas.
    /// </summary>
    public bool GuardFormulas => guard;

    /// <summary>
    /// The writer is owned here and released in Dispose; End only flushes it.
    /// </summary>
    private readonly StreamWriter OutputStream;
    private readonly bool guard;
    public CsvRowWriter(string path, bool guardFormulas = false)
    {
        // GetFullPath first, so a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        OutputStream = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024),
                                   new UTF8Encoding(true), 64 * 1024);

        guard = guardFormulas;
    }

    public void Begin(OraTable table, IReadOnlyList<OraColumn> columns)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            if (i > 0) OutputStream.Write(',');

            // Headers are never formula-guarded, so a column named "=X" stays as it is.
            Field(columns[i].Name.AsSpan(), guard: false);
        }

        // Records end in CRLF, as RFC 4180 asks, whatever the platform's line ending.
        OutputStream.Write("\r\n");
    }

    public void Write(RowValues row)
    {
        for (int i = 0; i < row.Kind.Length; i++)
        {
            if (i > 0) OutputStream.Write(',');

            switch (row.Kind[i])
            {
                // A null is an empty field with nothing between the commas, unlike an empty
                // string.
                case ValueKind.Null:
                    break;

                case ValueKind.Text:
                case ValueKind.TextFile:
                    string? textFile = row.LobFile[i];
                    // The "file:" prefix is written unguarded and unquoted unless the name itself
                    // needs it.
                    if (textFile != null) Field(("file:" + textFile).AsSpan(), guard: false);
                    else if (row.Text[i].Length == 0) OutputStream.Write("\"\"");
                    else Field(row.Text[i], guard: GuardFormulas);
                    break;

                case ValueKind.Binary:
                case ValueKind.BinaryFile:
                    string? binaryFile = row.LobFile[i];
                    if (binaryFile != null) Field(("file:" + binaryFile).AsSpan(), guard: false);
                    else WriteChunks(row.Text[i]);
                    break;


                case ValueKind.Invalid:
                    // An invalid value is marked by a leading '#' inside its field, so quoting
                    // wraps both.
                    Field(("#" + row.Text[i]).AsSpan(), guard: false);
                    break;

                default:
                    // Other kinds are written without quoting, so their text must never hold a
                    // separator or quote.
                    WriteChunks(row.Text[i]);
                    break;
            }
        }

        OutputStream.Write("\r\n");
    }

    private void WriteChunks(StringBuilder value)
    {
        foreach (ReadOnlyMemory<char> chunk in value.GetChunks()) OutputStream.Write(chunk.Span);
    }

    /// <summary>
    /// Writes a field built from chunks and quotes it only when it needs to.
    /// Walking the chunks twice is cheaper than flattening them, and flattening
    /// is what this path exists to avoid.
    /// </summary>
    private void Field(StringBuilder value, bool guard)
    {
        bool mustQuote = false;
        foreach (ReadOnlyMemory<char> chunk in value.GetChunks())
        {
            // Stops at the first chunk that needs quoting; the rest need not be scanned.
            if (chunk.Span.IndexOfAny("\",\r\n") >= 0) { mustQuote = true; break; }
        }

        // Reads value[0] and the last char, so the builder must not be empty; Write sends empty
        // text elsewhere.
        char start = value[0];
        bool sensitive = guard && (start is '=' or '+' or '-' or '@' or '\t' or '\r');

        // Leading or trailing spaces are quoted so readers that trim fields keep them.
        if (start == ' ' || value[value.Length - 1] == ' ') mustQuote = true;

        // A guarded value is always quoted, even with nothing else to escape.
        if (!mustQuote && !sensitive)
        {
            foreach (ReadOnlyMemory<char> chunk in value.GetChunks()) OutputStream.Write(chunk.Span);
            return;
        }

        OutputStream.Write('"');
        // The apostrophe goes inside the quotes, before the first char: "=1" becomes "'=1".
        if (sensitive) OutputStream.Write('\'');
        foreach (ReadOnlyMemory<char> chunk in value.GetChunks()) Quote(chunk.Span);
        OutputStream.Write('"');
    }

    /// <summary>
    /// The guard argument is ignored here; this overload never prefixes an apostrophe.
    /// </summary>
    private void Field(ReadOnlySpan<char> value, bool guard)
    {
        bool mustQuote = value.IndexOfAny("\",\r\n") >= 0;
        // An empty span is neither quoted nor padded, so it writes nothing.
        bool pad       = value.Length > 0 && (value[0] == ' ' || value[value.Length - 1] == ' ');

        if (!mustQuote && !pad)
        {
            OutputStream.Write(value);
            return;
        }

        OutputStream.Write('"');
        Quote(value);
        OutputStream.Write('"');
    }

    private void Quote(ReadOnlySpan<char> remaining)
    {
        while (true)
        {
            int at = remaining.IndexOf('"');
            if (at < 0)
            {
                OutputStream.Write(remaining);
                return;
            }
            // Writes up to and including the quote, then a second one: a"b becomes a""b.
            OutputStream.Write(remaining.Slice(0, at + 1));
            OutputStream.Write('"');
            remaining = remaining.Slice(at + 1);
        }
    }

    public void End(long rows) => OutputStream.Flush();

    public void Dispose() => OutputStream.Dispose();
}
