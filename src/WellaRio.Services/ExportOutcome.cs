using WellaRio.Oracle.Export;

namespace WellaRio.Services;

/// <summary>What an export run produced: each table's result and the files written.</summary>
public sealed class ExportOutcome
{
    public required string Folder { get; init; }

    /// <summary>Each item with its result, in export order.</summary>
    public List<(ExportItem, TableExportResult)> Tables { get; } = [];

    public TimeSpan Elapsed { get; set; }

    public string? SummaryCsv { get; set; }

    public string? HtmlReport { get; set; }

    /// <summary>Null when the PDF could not be written.</summary>
    public string? PdfReport { get; set; }

    /// <summary>Rows read over all tables, deleted rows included.</summary>
    public long Rows => Tables.Sum(t => t.Item2.Rows + t.Item2.DeletedRows);

    public int Clean => Tables.Count(t => t.Item2.Clean);

    public int WithProblems => Tables.Count - Clean;
}
