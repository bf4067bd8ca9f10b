/*
 * Holds every text of the export run and its report as parameterless methods that return string
 * literals, grouped by where they appear: table status, problem phrases, run progress, file names,
 * and the report's summary, output, tables and source sections. Many return only a fragment that
 * has a leading or trailing space or a lone bracket, so a sentence is built by joining several of
 * them with counts and names in between. The class keeps no state, and each call returns the same
 * literal.
 */
namespace WellaRio.Services;

/// <summary>
/// The texts of the export run and its report (<see cref="WellaRio.Services.ExportService"/>):
/// status words, problem phrases, file names, report headings and the source description.
/// </summary>
internal static class ExportTexts
{
    // ----- shared pieces -----
    internal static string Empty() => "";
    /// <summary>
    /// The shared pieces carry their own spacing. Of has a space on each side and Semicolon has a
    /// trailing one. Comma has none, matching the bare commas of SummaryCsvHeader.
    /// </summary>
    internal static string Dot() => ".";
    internal static string Of() => " of ";
    internal static string CloseParen() => ")";
    internal static string Semicolon() => "; ";
    internal static string Comma() => ",";

    // ----- a table's status -----
    internal static string StatusFailed() => "Failed";
    internal static string StatusClean() => "Clean";
    internal static string StatusWithProblems() => "With problems";

    // ----- why a table is short of clean -----
    internal static string UnreadableBlocks() => " unreadable blocks";
    internal static string CompressedBlocksSkipped() => " compressed blocks skipped";
    internal static string BadRowSlots() => " bad row slots";
    internal static string PartialRows() => " partial rows";
    internal static string LobsNotRead() => " LOBs not read";
    internal static string InvalidValues() => " invalid values";
    /// <summary>
    /// Takes a count on each side: 4096, then this, then 2 and Resyncs gives "4096 bytes skipped in
    /// 2 resyncs".
    /// </summary>
    internal static string BytesSkippedIn() => " bytes skipped in ";
    internal static string Resyncs() => " resyncs";
    /// <summary>
    /// Expected and RowsRead frame two counts: "expected " + 100 + " rows, read " + 98 reads
    /// "expected 100 rows, read 98".
    /// </summary>
    internal static string Expected() => "expected ";
    internal static string RowsRead() => " rows, read ";
    internal static string RowCountEnd() => "";
    /// <summary>
    /// Ends with an open parenthesis that CloseParen closes around the target's reason, as in "5
    /// rows rejected by the target (reason)".
    /// </summary>
    internal static string RowsRejectedByTarget() => " rows rejected by the target (";

    // ----- the run -----
    internal static string TableCounter() => " (table ";
    internal static string DirectLoadNeedsTarget() => "A direct load needs a target database.";
    internal static string TargetRefused() => "The target database refused: ";
    internal static string TableNoStream() => "The dump holds no data stream for this table.";
    /// <summary>
    /// Adds a space after the colon for a label followed by text, unlike the bare Colon of the
    /// output section.
    /// </summary>
    internal static string ColonSpace() => ": ";
    internal static string RowsExported() => " rows exported";
    internal static string RowsExportedWithProblems() => " rows exported, with problems: ";
    internal static string WritingReports() => "Writing the reports…";
    internal static string SummaryCsvFileName() => "summary.csv";
    internal static string HtmlReportFileName() => "report.html";
    internal static string PdfReportFileName() => "report.pdf";
    /// <summary>
    /// PdfNotWritten opens a parenthesis and HtmlHoldsSameContent starts by closing it, so the
    /// reason goes between them: "The PDF report could not be written (" + reason + "); the HTML
    /// report holds the same content."
    /// </summary>
    internal static string PdfNotWritten() => "The PDF report could not be written (";
    internal static string HtmlHoldsSameContent() => "); the HTML report holds the same content.";
    internal static string RowsFrom() => " rows from ";
    internal static string WithProblems() => " with problems";
    /// <summary>
    /// The singular is a whole phrase, while the plural needs a count in front: one table gives "1
    /// table", and 12 with Tables gives "12 tables".
    /// </summary>
    internal static string OneTable() => "1 table";
    internal static string Tables() => " tables";
    /// <summary>
    /// Holds thirteen comma-separated column names with no quoting, so none of them may contain a
    /// comma. Each data row needs the same thirteen fields in this order to line up under them.
    /// </summary>
    internal static string SummaryCsvHeader() => "Owner,Table,Kind,Status,Rows,Deleted rows,Partial rows,Unreadable blocks,Bad row slots,LOBs not read,Invalid values,Output file,Problems";

    // ----- the report: summary -----
    internal static string ReportTitle() => "WellaRio Export Report";
    /// <summary>
    /// Starts with a space so a count phrase comes first, as in "12 tables exported; every table
    /// was read cleanly."
    /// </summary>
    internal static string AllTablesClean() => " exported; every table was read cleanly.";
    /// <summary>
    /// With Clean, CommaSpace and WithProblemsSeeTables this builds "12 tables exported: 10 clean,
    /// 2 with problems (see Tables below)."
    /// </summary>
    internal static string Exported() => " exported: ";
    internal static string Clean() => " clean";
    internal static string CommaSpace() => ", ";
    internal static string WithProblemsSeeTables() => " with problems (see Tables below).";
    internal static string SummaryHeading() => "Summary";
    internal static string DecisionKind() => "decision";

    // ----- the report: output -----
    internal static string FormatSqlInsert() => "SQL INSERT script";
    internal static string FormatCsv() => "CSV";
    /// <summary>
    /// Colon and Slash carry no spaces, so the parts they join read as one token. As has a space on
    /// each side.
    /// </summary>
    internal static string FormatDirectLoad() => "Direct load into Oracle at ";
    internal static string Colon() => ":";
    internal static string Slash() => "/";
    internal static string As() => " as ";
    internal static string FormatSqlLoader() => "SQL*Loader data and control files";
    internal static string FormatJson() => "NDJSON (one JSON object per line)";
    internal static string FormatParquet() => "Parquet";
    internal static string OutputHeading() => "Output";
    internal static string Format() => "Format";
    internal static string LogFolder() => "Log folder";
    internal static string Folder() => "Folder";
    internal static string TargetSchema() => "Target schema";
    internal static string AsInSource() => "as in the source";
    internal static string ExportTime() => "Export time";
    /// <summary>
    /// In .NET TimeSpan custom formats a colon must be escaped, which the backslashes do here. An
    /// elapsed time of 1 hour, 2 minutes and 5 seconds prints as 01:02:05.
    /// </summary>
    internal static string ElapsedFormat() => @"hh\:mm\:ss";

    // ----- the report: tables -----
    internal static string TablesHeading() => "Tables";
    internal static string Table() => "Table";
    internal static string Kind() => "Kind";
    internal static string Status() => "Status";
    internal static string Rows() => "Rows";
    internal static string Problems() => "Problems";
    /// <summary>
    /// Names the same summary.csv as SummaryCsvFileName and RowCountsNote. If that file is renamed,
    /// all three texts must change together.
    /// </summary>
    internal static string FullListInSummaryCsv() => "the full list is in summary.csv";
    internal static string RowCountsNote() => "Row counts include deleted rows where the export read them. Every table's counts are in summary.csv next to this report.";
    internal static string MutedKind() => "muted";

    // ----- the report: source, a dump -----
    internal static string DumpFile() => "Dump file";
    internal static string DataPumpDump() => "Oracle Data Pump dump";
    internal static string Size() => "Size";
    internal static string CharacterSet() => "Character set";
    internal static string FileHeader() => "File header";
    internal static string HeaderIntact() => "intact";
    internal static string HeaderDamaged() => "damaged";
    internal static string DamagedHead() => "Damaged head";
    internal static string None() => "none";
    /// <summary>
    /// The parenthesis it opens is closed by CloseParen around a second value that follows the byte
    /// count.
    /// </summary>
    internal static string BytesParen() => " bytes (";
    internal static string Trailer() => "Trailer";
    /// <summary>
    /// Starts with a space to follow a byte count: 512 gives "512 bytes after the last full block".
    /// </summary>
    internal static string BytesAfterLastBlock() => " bytes after the last full block";
    internal static string MasterTable() => "Master table";
    internal static string NotFound() => "not found";
    /// <summary>
    /// Ends with a comma and a space so a count and CatalogueEntries can follow: "found, 250
    /// catalogue entries".
    /// </summary>
    internal static string Found() => "found, ";
    internal static string CatalogueEntries() => " catalogue entries";
    internal static string Access() => "Access";
    internal static string DumpReadOnly() => "Read-only, straight from the dump file; nothing was changed.";

    // ----- the report: source, data files -----
    internal static string Database() => "Database";
    internal static string OracleVersion() => "Oracle version";
    internal static string Unknown() => "unknown";
    internal static string UnknownNoDictionary() => "unknown (no dictionary)";
    internal static string Dictionary() => "Dictionary";
    internal static string ReadFromDataFiles() => "read from the data files";
    /// <summary>
    /// Ends with a colon and a space so the reason can follow it.
    /// </summary>
    internal static string NotAvailable() => "not available: ";
    internal static string DataFiles() => "Data files";
    /// <summary>
    /// Sits between a file count and more text: 4 gives "4 files, " followed by the rest.
    /// </summary>
    internal static string Files() => " files, ";
    internal static string DataFilesReadOnly() => "Read-only, straight from the data files; nothing was changed.";

    // ----- the report: file conditions -----
    internal static string Ok() => "OK";
    /// <summary>
    /// A custom numeric format with one decimal, so 12.34 prints as 12.3. The sign is kept as the
    /// separate Percent piece because a % inside a .NET custom numeric format would multiply the
    /// value by 100.
    /// </summary>
    internal static string PercentFormat() => "0.0";
    internal static string Percent() => "%";
    internal static string File() => "File";
    internal static string Tablespace() => "Tablespace";
    internal static string Blocks() => "Blocks";
    internal static string Damaged() => "Damaged";
    internal static string DamagedPercent() => "Damaged %";
    internal static string SourceHeading() => "Source";
}
