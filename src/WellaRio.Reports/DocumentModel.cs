namespace WellaRio.Reports;

using System.Globalization;
using System.Runtime.CompilerServices;
using WellaRio.Core;

/// <summary>
/// One bordered cell-grid.
/// </summary>
/// <param name="Numeric">Right-align flags, parallel to <paramref name="Headers"/>.</param>
public sealed record ReportTable(
    string[] Headers,
    double[] Widths,
    bool[] Numeric,
    IReadOnlyList<string[]> Rows,
    string? Overflow = null) : ReportBlock;

/// <summary>A titled group of <see cref="ReportBlock"/>s — one document chapter.</summary>
public sealed record ReportSection(string Title, IReadOnlyList<ReportBlock> Blocks);

public sealed class CaseInfo
{
    /// <summary>
    /// Concatenating the fields means the case counts as empty only when all seven are blank or
    /// whitespace; one filled field is enough to show the section.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(CustomerName + Company + CaseNumber + Email + Phone + Technician + Notes);
    public string CustomerName { get; set; } = "";
    public string Company { get; set; } = "";
    public string CaseNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Technician { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>
/// The Report Document, built through a Document Model:
/// <br/>
/// - <b>This type is pure.</b> It holds resolved data and nothing else: no
///   <c>Dispatcher</c>, no PDF/HTML/Markdown, no file or print dialogs.
/// </summary>
public sealed class ReportDocument
{
    public required string Title { get; init; }
    /// <summary>
    /// Defaults are read when the object is created, so a document built ahead of export carries
    /// its build time and the edition current at that moment.
    /// </summary>
    public DateTime Generated { get; init; } = DateTime.Now;
    public string SoftwareVersion { get; init; } = Branding.Version;
    public string? LicenseEdition { get; init; } = ReportContext.LicenseEdition;

    /// <summary>
    /// The real identity of the case. Empty parts read as "—" in the finished
    /// document: an empty value would leave a hole where forensic metadata is
    /// expected.
    /// </summary>
    public CaseInfo? Case { get; init; }

    public List<ReportSection> Sections { get; } = [];

    public IEnumerable<ReportSection> AllSections()
    {
        // The generated section comes first, ahead of Sections, and is left out entirely when
        // every field is blank, so an empty CaseInfo adds no page of dashes.
        if (Case is { IsEmpty: false } c)
            yield return new ReportSection("Case / Evidence", new ReportBlock[]
            {
                new ReportKeyValues(new[]
                {
                    ("Customer", Dash(c.CustomerName)),
                    ("Company", Dash(c.Company)),
                    ("Case / Job No.", Dash(c.CaseNumber)),
                    ("E-mail", Dash(c.Email)),
                    ("Phone", Dash(c.Phone)),
                    ("Technician", Dash(c.Technician)),
                    ("Notes", Dash(c.Notes)),
                }),
            });
        foreach (var s in Sections) yield return s;
    }

    /// <summary>Locale-stable timestamp string.</summary>
    public static string Date(DateTime? d) =>
        d?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Null, empty and whitespace-only values all print as the same dash.
    /// </summary>
    public static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
    public static string Count(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Bounded table construction: an unbounded table would make export/print
    /// memory and time unbounded too. The bound and the fact of truncation are
    /// both visible (the hint goes into <see cref="ReportTable.Overflow"/>), never
    /// silent.
    /// </summary>
    public const int MaxTableRows = 1000;

    /// <summary>
    /// Rows up to MaxTableRows pass through as given with no Overflow; above it, 2500 rows become
    /// the first 1000 and the note reads "Showing the first 1,000 of 2,500 — " followed by the
    /// hint.
    /// </summary>
    public static ReportTable Table(string[] headers, double[] widths, bool[] numeric,
                                    IReadOnlyList<string[]> rows, string fullListHint) =>
        rows.Count <= MaxTableRows
            ? new ReportTable(headers, widths, numeric, rows)
            : new ReportTable(headers, widths, numeric,
                rows.Take(MaxTableRows).ToList(),
                $"Showing the first {Count(MaxTableRows)} of {Count(rows.Count)} — {fullListHint}");
}
