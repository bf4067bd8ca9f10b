/*
 * Exports each requested table from either a dump file or block-level data files and records how
 * cleanly each one came out. Run checks the output folder, then handles the tables one at a time.
 * For each table it takes one of four routes: a dump stream or the block exporter, each writing
 * either files or straight into a target database. Progress is weighted by each table's block
 * count. Every result goes into an ExportOutcome, which then feeds the CSV summary and the
 * ReportDocument from BuildReport, saved as HTML and then PDF. StatusOf and ProblemOf supply the
 * wording to both the CSV and the report.
 */
using WellaRio.Bridge;
using WellaRio.Core.Safety;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.DataPump;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;
using WellaRio.Oracle.Storage;
using WellaRio.Reports;
using System.Globalization;
using System.IO;
using System.Text;
using WellaRio.Utilities;
using Oracle.ManagedDataAccess.Client;

namespace WellaRio.Services;

/// <summary>
/// Exports the selected tables and writes the run report, reporting progress back through
/// <see cref="JobContext"/>.
/// </summary>
public static class ExportService
{
    /// <summary>Status of one table's result, as the report words it.</summary>
    public static string StatusOf(TableExportResult r)
    {
        // Error takes precedence over Clean, so a result carrying an error reads as failed
        // whatever its Clean flag says.
        if (r.Error != null) return ExportTexts.StatusFailed();
        return r.Clean ? ExportTexts.StatusClean() : ExportTexts.StatusWithProblems();
    }

    /// <summary>Why a table is short of "clean"; empty when it is clean, the error itself when it failed outright.</summary>
    public static string ProblemOf(TableExportResult r)
    {
        // A failed table gets only its error text, without the counters that follow.
        if (r.Error != null) return r.Error;
        var p = new List<string>();
        // Each check adds one phrase only when its counter is above zero; if no check fires, the
        // joined string is empty.
        if (r.UnreadableBlocks > 0) p.Add($"{r.UnreadableBlocks:N0}{ExportTexts.UnreadableBlocks()}");
        if (r.CompressedBlocksSkipped > 0) p.Add($"{r.CompressedBlocksSkipped:N0}{ExportTexts.CompressedBlocksSkipped()}");
        if (r.BadRowSlots > 0) p.Add($"{r.BadRowSlots:N0}{ExportTexts.BadRowSlots()}");
        if (r.PartialRows > 0) p.Add($"{r.PartialRows:N0}{ExportTexts.PartialRows()}");
        if (r.LobsFailed > 0) p.Add($"{r.LobsFailed:N0}{ExportTexts.LobsNotRead()}");
        if (r.InvalidValues > 0) p.Add($"{r.InvalidValues:N0}{ExportTexts.InvalidValues()}");
        if (r.Caveat != null) p.Add(r.Caveat);
        // The skipped-byte count and the resync count share one phrase, so resyncs show only when
        // some bytes were skipped.
        if (r.SkippedBytes > 0) p.Add($"{r.SkippedBytes:N0}{ExportTexts.BytesSkippedIn()}{r.Resyncs:N0}{ExportTexts.Resyncs()}");
        // A negative ExpectedRows means no expected count is known and the comparison is skipped;
        // for example, 1,000 expected against 990 read adds one phrase quoting both numbers.
        if (r.ExpectedRows >= 0 && r.ExpectedRows != r.Rows)
            p.Add($"{ExportTexts.Expected()}{r.ExpectedRows:N0}{ExportTexts.RowsRead()}{r.Rows:N0}{ExportTexts.RowCountEnd()}");
        if (r.RejectedRows > 0)
            p.Add($"{r.RejectedRows:N0}{ExportTexts.RowsRejectedByTarget()}{r.LoadProblems.FirstOrDefault()}{ExportTexts.CloseParen()}");
        return string.Join(ExportTexts.Semicolon(), p);
    }

    /// <summary>
    /// Throws IOException when the folder is refused and OperationCanceledException when cancelled;
    /// a per-table failure becomes an error result instead of stopping the run.
    /// </summary>
    public static ExportOutcome Run(ExportRequest request, JobContext job)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var session = request.Session;
        // The folder is checked against the session's source paths before it is created, so a
        // refused folder leaves nothing on disk.
        if (PathSafety.ValidateOutputFolder(request.Folder, session.SourcePaths) is { } refusal)
            throw new IOException(refusal);
        Directory.CreateDirectory(request.Folder);
        var outcome = new ExportOutcome { Folder = request.Folder };
        // A dump carries its own exporter.
        var exporter = session.IsDump ? null : session.Exporter;

        // The floor of 1 keeps the divisor non-zero when the list is empty or every table counts
        // zero blocks; with tables of 300 and 700 blocks, the second table starts at 300/1000 =
        // 0.3.
        var totalWork = Math.Max(1L, request.Items.Sum(i => StartedWork(session, i)));
        long done = 0;
        for (var n = 0; n < request.Items.Count; n++)
        {
            // Cancellation is checked here only between tables; inside a table it depends on the
            // token passed to the exporter.
            job.Token.ThrowIfCancellationRequested();
            var item = request.Items[n];
            // The fraction covers only the work before this table, and the counter is one-based,
            // so the first of five reads as 1 of 5.
            job.Report((double)done / totalWork, $"{item.Table.Owner}{ExportTexts.Dot()}{item.Table.DisplayName}{ExportTexts.TableCounter()}{n + 1}{ExportTexts.Of()}{request.Items.Count}{ExportTexts.CloseParen()}");

            TableExportResult result;
            // A dump session whose table has no stream has no block exporter either: that table
            // fails on its own.
            if (session.IsDump && session.StreamOf(item.Table) is { } stream)
            {
                if (request.Format == ExportFormat.DirectLoad)
                {
                    // A missing target throws InvalidOperationException, which the OracleException
                    // handler below does not catch, so it ends the whole run rather than failing
                    // one table.
                    var target = request.Bridge ?? throw new InvalidOperationException(ExportTexts.DirectLoadNeedsTarget());
                    try
                    {
                        // The writer is disposed when the try block ends, so an OracleException
                        // raised while writing or while disposing lands in the same handler.
                        using var writer = new BridgeWriter(target);
                        result = session.DumpExporter!.ExportTo(stream, writer, job.Token);
                        // Rows the writer rejected and its problem messages are copied onto the
                        // result so that ProblemOf and the reports show them.
                        result.RejectedRows = writer.RejectedRows;     // could not be written
                        result.LoadProblems.AddRange(writer.Problems);
                    }
                    catch (OracleException ex)       // the target refused outright
                    {
                        // A refusal by the target becomes an error result for this table alone,
                        // and the loop moves on to the next table.
                        result = new TableExportResult { Table = item.Table, Error = ExportTexts.TargetRefused() + ex.Message.Trim() };
                    }
                }
                else
                    result = session.DumpExporter!.Export(stream, request.Format, request.Folder, job.Token, request.TargetOwner);
            }
            else if (exporter is null)
                result = new TableExportResult { Table = item.Table, Error = ExportTexts.TableNoStream() };
            else if (request.Format == ExportFormat.DirectLoad)
            {
                // Same target handling as the dump route, but the block exporter also takes the
                // item's filter and partition sources.
                var target = request.Bridge ?? throw new InvalidOperationException(ExportTexts.DirectLoadNeedsTarget());
                try
                {
                    using var writer = new BridgeWriter(target);
                    // Rejected rows and writer problems are copied here too, after ExportTo
                    // returns and while the writer is still open.
                    result = exporter.ExportTo(item.Table, writer, item.Filter, job.Token, item.Sources);
                    result.RejectedRows = writer.RejectedRows;
                    result.LoadProblems.AddRange(writer.Problems);
                }
                catch (OracleException ex)
                {
                    result = new TableExportResult { Table = item.Table, Error = ExportTexts.TargetRefused() + ex.Message.Trim() };
                }
            }
            else
                result = exporter.Export(item.Table, request.Format, request.Folder,
                    item.Filter, job.Token, item.Sources, item.NameSuffix,
                    request.TargetOwner);
            // Results are kept in request order, and the CSV and report tables list them in that
            // order.
            outcome.Tables.Add((item, result));

            // The increment uses the same estimate that made up totalWork, so after the last table
            // done equals the total, unless the floor of 1 applied.
            done += StartedWork(session, item);
            // A table that could not be exported cleanly is reported as a warning, never as finished.
            long read = result.Rows + result.DeletedRows;
            // The logged count adds deleted rows to live rows, as the report's Rows column does.
            if (result.Clean) job.Log($"{item.Table.Owner}{ExportTexts.Dot()}{item.Table.DisplayName}{ExportTexts.ColonSpace()}{read:N0}{ExportTexts.RowsExported()}");
            else job.Warn($"{item.Table.Owner}{ExportTexts.Dot()}{item.Table.DisplayName}{ExportTexts.ColonSpace()}{read:N0}{ExportTexts.RowsExportedWithProblems()}{ProblemOf(result)}");
        }

        // Elapsed time is taken before any report is written, so it covers only the table exports.
        outcome.Elapsed = timer.Elapsed;
        job.Report(1, ExportTexts.WritingReports());
        outcome.SummaryCsv = Path.Combine(request.Folder, ExportTexts.SummaryCsvFileName());
        // The CSV and HTML writes are not guarded, so a failure in either ends Run; only the PDF
        // below is allowed to fail.
        WriteCsv(outcome, outcome.SummaryCsv);
        var summary = BuildReport(request, outcome);
        outcome.HtmlReport = Path.Combine(request.Folder, ExportTexts.HtmlReportFileName());
        HtmlReportWriter.Save(summary, outcome.HtmlReport);
        try
        {
            outcome.PdfReport = Path.Combine(request.Folder, ExportTexts.PdfReportFileName());
            // The path is set before saving and cleared in the handler, so PdfReport is non-null
            // only when the save returned without one of the caught exceptions.
            PdfReportWriter.Save(summary, outcome.PdfReport);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException)
        {
            // A PDF that cannot be written must never fail the export.
            outcome.PdfReport = null;
            // Only IOException, InvalidOperationException and NotSupportedException are turned
            // into this warning; any other exception still propagates.
            job.Warn(ExportTexts.PdfNotWritten() + ex.Message + ExportTexts.HtmlHoldsSameContent());
        }

        job.Job.ReportPath = outcome.HtmlReport;
        // The problem clause is appended only when at least one table has problems; otherwise an
        // empty text is appended.
        job.Job.Outcome = $"{outcome.Rows:N0}{ExportTexts.RowsFrom()}{Tables(outcome.Tables.Count)}"
            + (outcome.WithProblems > 0 ? ExportTexts.Semicolon() + Tables(outcome.WithProblems) + ExportTexts.WithProblems() : ExportTexts.Empty());
        return outcome;
    }

    /// <summary>
    /// Exactly one table gets the singular wording; zero and every other count use the numbered
    /// plural form.
    /// </summary>
    static string Tables(int n) => n == 1 ? ExportTexts.OneTable() : $"{n:N0}{ExportTexts.Tables()}";

    /// <summary>
    /// How much of this table an export will actually read — what to put in the progress bar.
    /// </summary>
    static long StartedWork(DatabaseSession session, ExportItem item) =>
        item.Sources != null && !session.IsDump   // a partition knows its own source
            ? item.Sources.Sum(s => session.Db.Map.BlockCount(s.DataObj))
            : session.BlocksOf(item.Table);

    /// <summary>
    /// The per-table summary as a CSV file. Shares the report's words for each status, so the two
    /// never disagree.
    /// </summary>
    static void WriteCsv(ExportOutcome outcome, string path)
    {
        // The file is overwritten, not appended to, and starts with a UTF-8 byte order mark.
        using var f = new StreamWriter(path, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        f.WriteLine(ExportTexts.SummaryCsvHeader());
        // Numeric columns use the invariant culture, so the digits carry no locale separators;
        // text columns pass through CsvText.Cell, while the status text is written as it comes.
        foreach (var (item, r) in outcome.Tables)
            f.WriteLine(string.Join(ExportTexts.Comma(),
                CsvText.Cell(item.Table.Owner), CsvText.Cell(item.Table.DisplayName), CsvText.Cell(item.Kind),
                StatusOf(r), r.Rows.ToString(CultureInfo.InvariantCulture), r.DeletedRows.ToString(CultureInfo.InvariantCulture),
                r.PartialRows.ToString(CultureInfo.InvariantCulture), r.UnreadableBlocks.ToString(CultureInfo.InvariantCulture),
                r.BadRowSlots.ToString(CultureInfo.InvariantCulture), r.LobsFailed.ToString(CultureInfo.InvariantCulture),
                r.InvalidValues.ToString(CultureInfo.InvariantCulture),
                CsvText.Cell(r.OutputFile ?? ExportTexts.Empty()), CsvText.Cell(ProblemOf(r))));
    }

    /// <summary>
    /// Builds four sections in order: summary, source, output settings, then the per-table list.
    /// </summary>
    public static ReportDocument BuildReport(ExportRequest request, ExportOutcome outcome)
    {
        var session = request.Session;
        var doc = new ReportDocument { Title = ExportTexts.ReportTitle(), Case = request.Case };

        // The intro has two forms: one saying every table is clean, and one giving clean and
        // problem counts that points to the tables section.
        var intro = outcome.WithProblems == 0
            ? $"{outcome.Rows:N0}{ExportTexts.RowsFrom()}{Tables(outcome.Tables.Count)}" + ExportTexts.AllTablesClean()
            : $"{outcome.Rows:N0}{ExportTexts.RowsFrom()}{Tables(outcome.Tables.Count)}" + $"{ExportTexts.Exported()}{outcome.Clean:N0}" + ExportTexts.Clean()
              + ExportTexts.CommaSpace() + $"{outcome.WithProblems:N0}" + ExportTexts.WithProblemsSeeTables();
        doc.Sections.Add(new ReportSection(ExportTexts.SummaryHeading(),
        [
            new ReportParagraph(intro, ExportTexts.DecisionKind())
        ]));

        doc.Sections.Add(SourceSection(session));

        // Any format not matched here falls back to the SQL*Loader wording; for direct load the
        // target is written as host:port/service plus the user.
        var format = request.Format switch
        {
            ExportFormat.SqlInsert => ExportTexts.FormatSqlInsert(),
            ExportFormat.Csv => ExportTexts.FormatCsv(),
            ExportFormat.Json => ExportTexts.FormatJson(),
            ExportFormat.Parquet => ExportTexts.FormatParquet(),
            ExportFormat.DirectLoad => $"{ExportTexts.FormatDirectLoad()}{request.Bridge?.Host}{ExportTexts.Colon()}{request.Bridge?.Port}{ExportTexts.Slash()}{request.Bridge?.Service}{ExportTexts.As()}{request.Bridge?.User}",
            _ => ExportTexts.FormatSqlLoader()
        };
        // For direct load the folder is labelled as a log folder, and the target schema is the
        // bridge schema when it is non-empty; for file formats the target owner is shown, and a
        // null falls back to "as in source".
        doc.Sections.Add(new ReportSection(ExportTexts.OutputHeading(),
        [
            new ReportKeyValues(
            [
                (ExportTexts.Format(), format),
                (request.Format == ExportFormat.DirectLoad ? ExportTexts.LogFolder() : ExportTexts.Folder(), outcome.Folder),
                (ExportTexts.TargetSchema(), (request.Format == ExportFormat.DirectLoad
                          ? request.Bridge?.Schema is { Length: > 0 } sc ? sc : null : request.TargetOwner) ?? ExportTexts.AsInSource()),
                (ExportTexts.ExportTime(), outcome.Elapsed.ToString(ExportTexts.ElapsedFormat(), CultureInfo.InvariantCulture))
            ])
        ]));

        // The Rows cell counts live plus deleted rows, matching the log line written during Run.
        var rows = outcome.Tables.Select(t => new[]
        {
            $"{t.Item1.Table.Owner}{ExportTexts.Dot()}{t.Item1.Table.DisplayName}",
            t.Item1.Kind,
            StatusOf(t.Item2),
            ReportDocument.Count(t.Item2.Rows + t.Item2.DeletedRows),
            ProblemOf(t.Item2)
        }).ToList();
        // The number array gives relative column widths, and the boolean array marks only the Rows
        // column.
        doc.Sections.Add(new ReportSection(ExportTexts.TablesHeading(),
        [
            ReportDocument.Table([ExportTexts.Table(), ExportTexts.Kind(), ExportTexts.Status(), ExportTexts.Rows(), ExportTexts.Problems()], [4, 1.6, 1.3, 1.3, 4],
                [false, false, false, true, false], rows, ExportTexts.FullListInSummaryCsv()),
            new ReportParagraph(ExportTexts.RowCountsNote(), ExportTexts.MutedKind())
        ]));
        return doc;
    }

    /// <summary>
    /// Where the data in this export came from, and how far to trust it — first as the reader
    /// was told it, then as it looked on disk.
    /// </summary>
    public static ReportSection SourceSection(DatabaseSession session)
    {
        var blocks = new List<WellaRio.Reports.ReportBlock>();
        // A dump session describes the dump file; otherwise the data files and the dictionary are
        // described.
        if (session.Dump is {} d)
        {
            // Zero damaged-head bytes and zero trailer bytes both show as none; a non-zero damaged
            // head is shown both as a byte count and formatted.
            blocks.Add(new ReportKeyValues(
            [
                (ExportTexts.DumpFile(), d.Path),
                (ExportTexts.Kind(), ExportTexts.DataPumpDump()),
                (ExportTexts.Size(), ByteSize.Format(d.Length)),
                (ExportTexts.CharacterSet(), ReportDocument.Dash(d.CharsetName)),
                (ExportTexts.FileHeader(), d.HeaderIntact ? ExportTexts.HeaderIntact() : ExportTexts.HeaderDamaged()),
                (ExportTexts.DamagedHead(), d.DamagedHeadEnd == 0 ? ExportTexts.None() : $"{d.DamagedHeadEnd:N0}{ExportTexts.BytesParen()}{ByteSize.Format(d.DamagedHeadEnd)}{ExportTexts.CloseParen()}"),
                (ExportTexts.Trailer(), d.TrailerBytes == 0 ? ExportTexts.None() : $"{d.TrailerBytes}{ExportTexts.BytesAfterLastBlock()}"),
                (ExportTexts.MasterTable(), d.MasterTable == null ? ExportTexts.NotFound()
                    : $"{ExportTexts.Found()}{d.CatalogueEntries:N0}{ExportTexts.CatalogueEntries()}"),
                (ExportTexts.Access(), ExportTexts.DumpReadOnly())
            ]));
        }
        else blocks.Add(new ReportKeyValues(
        [
            (ExportTexts.Database(), session.Name),
            (ExportTexts.OracleVersion(), session.Db.Files.Select(f => f.Header?.Version).FirstOrDefault(v => v != null) ?? ExportTexts.Unknown()),
            (ExportTexts.CharacterSet(), session.HasDictionary ? session.Dictionary.CharsetName : ExportTexts.UnknownNoDictionary()),
            (ExportTexts.Dictionary(), session.HasDictionary
                ? ExportTexts.ReadFromDataFiles() : ExportTexts.NotAvailable() + session.DictionaryProblem),
            (ExportTexts.DataFiles(), $"{session.Db.Files.Count:N0}{ExportTexts.Files()}{ByteSize.Format(session.TotalBytes)}"),
            (ExportTexts.Access(), ExportTexts.DataFilesReadOnly())
        ]));

        // The verdict is compared upper-cased against the OK text and shown upper-cased; the
        // damaged share is multiplied by 100 to form the percentage.
        var conditions = session.FileConditions()
            .Select(c => new[]
            {
                Path.GetFileName(c.Path),
                ReportDocument.Dash(c.Tablespace),
                c.Verdict.ToUpperInvariant() == ExportTexts.Ok() ? ExportTexts.Ok() : c.Verdict.ToUpperInvariant(),
                ReportDocument.Count(c.Blocks), ReportDocument.Count(c.Damaged),
                (c.DamagedShare * 100).ToString(ExportTexts.PercentFormat(), CultureInfo.InvariantCulture) + ExportTexts.Percent()
            }).ToList();
        // The file-condition table is added only when the session reports at least one condition.
        if (conditions.Count > 0)
            blocks.Add(ReportDocument.Table([ExportTexts.File(), ExportTexts.Tablespace(), ExportTexts.Status(), ExportTexts.Blocks(), ExportTexts.Damaged(), ExportTexts.DamagedPercent()],
                [3.2, 1.8, 2.4, 1.2, 1.4, 1], [false, false, false, true, true, true], conditions,
                ExportTexts.Empty()));

        // The section always holds the key-value block, followed by the condition table when there
        // is one.
        return new ReportSection(ExportTexts.SourceHeading(), blocks);
    }
}
