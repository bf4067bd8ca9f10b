/*
 * Parses a SELECT, resolves its table against the session's tables, and streams that table's rows
 * through the query runner, which decides which rows to keep. The kept rows are then copied into a
 * preview, with long text shortened. Emit is the per-row callback: it fills only the columns the
 * query needs and offers the row. When the runner refuses a row, Emit throws the private Done
 * exception so reading stops early; Run catches Done as a normal finish. SaveCsv writes a preview
 * out as CSV.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Export;
using WellaRio.Oracle.Query;
using WellaRio.Oracle.Types;

namespace WellaRio.Services;

/// <summary>
/// Runs a SELECT against the open file or dump, streaming the rows rather than loading the table
/// into memory. Only the columns in the select list are passed on and only the limited rows are kept.
/// </summary>
public static class SessionQuery
{
    /// <param name="progress">rows read so far, reported every 50,000 rows.</param>
    public static TablePreview Run(DatabaseSession session, string sql, long defaultRows, long maxRows,
        CancellationToken cancel = default, Action<long>? progress = null)
    {
        var parsed = SqlQuery.Parse(sql);

        // Name and owner compare case-insensitively, and an unqualified name matches the table in
        // any schema.
        var matches = session.Tables.Where(t =>
            t.Name.Equals(parsed.Table, StringComparison.OrdinalIgnoreCase) &&
            (parsed.Owner == null || t.Owner.Equals(parsed.Owner, StringComparison.OrdinalIgnoreCase))).ToList();

        if (matches.Count == 0)
        {
            // Suggests up to six distinct owner-qualified names that contain the requested name.
            var close = session.Tables.Where(t => t.Name.Contains(parsed.Table, StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Owner + "." + t.Name).Distinct().Take(6).ToList();
            throw new SqlQueryException("No table called " +
                (parsed.Owner == null ? "" : parsed.Owner + ".") + parsed.Table + "." +
                (close.Count > 0 ? " Close matches: " + string.Join(", ", close) + "." : ""));
        }

        // An unqualified name found under more than one owner is rejected rather than guessed.
        var distinct = matches.Select(t => t.Owner).Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count > 1)
            throw new SqlQueryException($"{parsed.Table} exists in several schemas ({string.Join(", ", distinct.Take(8))}) — qualify it as <schema>.{parsed.Table}.");

        // For a live file only the first match is read. For a dump every match is streamed in
        // turn, and their rows are combined.
        if (!session.IsDump)
            matches.RemoveRange(1, matches.Count - 1);

        // Columns come from the first match's visible, non-unused columns, flagged when numeric.
        // With no LIMIT in the SQL (Limit < 0), the smaller of defaultRows and maxRows is passed;
        // for example, 1,000 and 100,000 give 1,000.
        var selected = matches[0].Visible.Where(c => !c.Unused).ToList();
        var q = parsed.Bind(selected.Select(c => c.Name).ToList(), selected.Select(c => c.Type is OraType.Number or OraType.Float4 or OraType.Float8).ToList(),
                            parsed.Limit < 0 ? Math.Min(defaultRows, maxRows) : maxRows);

        var result = new TablePreview { Columns = q.ColumnNames };
        var lob = new LobOptions { MemoryLimit = 64 * 1024, PreviewOnly = true };

        try
        {
            foreach (var t in matches)
            {
                cancel.ThrowIfCancellationRequested();
                if (session.IsDump)
                {
                    // A dump table with no stream is skipped without a message.
                    var stream = session.StreamOf(t);
                    if (stream != null)
                        session.DumpExporter.Read(stream, row => Emit(row, q, progress), lob, cancel, long.MaxValue);
                }
                else
                    session.Exporter.Read(t, RowFilter.All, row => Emit(row, q, progress), lob, cancel, null);
            }
        }
        catch (Done) { }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            // On I/O or data-format errors the rows gathered so far are kept and the message is
            // recorded. Other exceptions, including cancellation, propagate.
            result.Problem = e.Message;
        }

        foreach (var r in q.Finish())
        {
            // Cuts values over 4000 characters and appends the full length, so a 5000-character
            // value ends in "…[5,000 characters]".
            for (int i = 0; i < r.Length; i++)
                if (r[i] != null && r[i].Length > 4000) r[i] = r[i][..4000] + $"…[{r[i].Length:N0} characters]";

            result.Rows.Add(r);
            result.RowNotes.Add("");
        }

        result.Truncated = q.Truncated;
        result.RowsRead = q.RowsRead;
        return result;
    }

    static void Emit(RowValues v, SqlQuery.Runner q, Action<long>? progress)
    {
        void Put(int ordinal)
        {
            // Ordinals beyond the row's Kind array and SQL nulls both become null. Column-kind
            // values and LOB files get placeholder text instead of their content.
            q.Set(ordinal, ordinal >= v.Kind.Length ? null
                : v.Kind[ordinal] == Oracle.Types.ValueKind.Null ? null
                : v.Kind[ordinal] == Oracle.Types.ValueKind.Column ? "(column)"
                : v.LobFile[ordinal] != null ? "(LOB)"
                : v.Text[ordinal].ToString());
        }
        foreach (int i in q.Needed) Put(i);

        // A false return means the runner wants no more rows. Done then unwinds out of the
        // exporter's Read back to Run.
        if (!q.Offer()) throw new Done();

        if (q.RowsRead % 50000 == 0) progress?.Invoke(q.RowsRead);
    }

    /// <summary>Saving what is on screen, in the shape this project gives every export.</summary>
    public static void SaveCsv(TablePreview result, string path)
    {
        // Overwrites the file and writes a UTF-8 byte-order mark first.
        using var w = new StreamWriter(path, false, new UTF8Encoding(true));
        // Null becomes an empty cell. A value containing a comma, quote or line break, or one with
        // a leading or trailing space, is quoted with inner quotes doubled, so a"b becomes "a""b".
        static string Cell(string? v) =>
            v is not { } s ? ""
            : s.AsSpan().IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 || s.StartsWith(' ') || s.EndsWith(' ')
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        w.WriteLine(string.Join(',', result.Columns.Select(Cell)));
        foreach (var row in result.Rows)
            w.WriteLine(string.Join(',', row.Select(Cell)));
    }

    /// <summary>
    /// Serves only as a stop signal from Emit to Run.
    /// </summary>
    sealed class Done : Exception { }
}
