/*
 * Checks the HTML and PDF report writers and the row cap of ReportDocument.Table on one small
 * sample document. Sample builds that document with text that needs encoding and a table of any
 * length. The HTML test reads the saved page back and checks that tags are balanced, that values
 * are encoded and that each status gets its class. The PDF test reopens the file with PdfSharpCore
 * and checks its page count and metadata.
 */
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf.IO;
using WellaRio.Reports;
using Xunit;

namespace WellaRio.Tests.Reports;

public class ReportWriterTests
{
    /// <summary>
    /// The title and the paragraph carry &lt;, &gt; and &amp; so that encoding shows in the output.
    /// The row index picks the status with i % 4, so Sample(4) holds each of the four statuses
    /// exactly once. The third column is the one flagged true, which is why its cells are expected
    /// to get class "num".
    /// </summary>
    static ReportDocument Sample(int tableRows) => new()
    {
        Title = "Recovery of <ORCL> & co",
        Generated = new DateTime(2024, 5, 6, 7, 8, 9),
        Case = new CaseInfo { CustomerName = "Łódź Ltd", CaseNumber = "C-17" },
        Sections =
        {
            new ReportSection("Summary", new ReportBlock[]
            {
                new ReportParagraph("3 tables <exported>"),
                new ReportParagraph("Nothing was changed.", "muted"),
                new ReportKeyValues(new[] { ("Folder", "/tmp/out & more"), ("Format", "CSV") }),
            }),
            new ReportSection("Tables", new ReportBlock[]
            {
                new ReportTable(["Table", "Status", "Rows"], [3, 1, 1], [false, false, true],
                    Enumerable.Range(0, tableRows).Select(i => new[]
                    {
                        $"HR.T{i}", (i % 4) switch { 0 => "Clean", 1 => "FAILED", 2 => "with warnings", _ => "Skipped" }, $"{i}"
                    }).ToList(), "More in summary.csv"),
            }),
        },
    };

    [Fact]
    public void HtmlReportIsAWholePageWithEverySectionEncodedValuesAndSeverityClasses()
    {
        using var temp = new TempFolder();
        HtmlReportWriter.Save(Sample(4), temp.File("r.html"));
        var html = File.ReadAllText(temp.File("r.html"));

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<style>", html);
        // Every opened element is closed, in order (void elements aside).
        var open = new Stack<string>();
        // Group 1 is the closing slash and group 2 is the tag name. The DOCTYPE line never matches
        // because "!" is not in the name class.
        foreach (Match m in Regex.Matches(html, @"<(/?)([a-zA-Z0-9]+)[^>]*>"))
        {
            string tag = m.Groups[2].Value.ToLowerInvariant();
            // Void elements have no closing tag, so pushing them would leave the stack unbalanced.
            if (tag is "meta" or "img" or "br") continue;
            if (m.Groups[1].Value == "") open.Push(tag);
            else Assert.Equal(open.Pop(), tag);
        }
        Assert.Empty(open);

        foreach (var text in new[] { "<h2>Case / Evidence</h2>", "<h2>Summary</h2>", "<h2>Tables</h2>", "Ltd", "C-17",
                     "Recovery of &lt;ORCL&gt; &amp; co", "3 tables &lt;exported&gt;", "<p class=\"muted\">Nothing was changed.</p>",
                     "<td>/tmp/out &amp; more</td>", "2024-05-06 07:08:09", "More in summary.csv" })
            Assert.Contains(text, html);
        // The raw title must appear only in its encoded form.
        Assert.DoesNotContain("<ORCL>", html);

        // Clean maps to ok, FAILED to bad and warnings to warn. Skipped gets no class at all.
        Assert.Contains("<td class=\"ok\">Clean</td>", html);
        Assert.Contains("<td class=\"bad\">FAILED</td>", html);
        Assert.Contains("<td class=\"warn\">with warnings</td>", html);
        Assert.Contains("<td>Skipped</td>", html);
        Assert.Contains("<td class=\"num\">1</td>", html);
    }

    [Fact]
    public void PdfReportOpensAgainWithItsPagesAndTitle()
    {
        using var temp = new TempFolder();
        PdfReportWriter.Save(Sample(150), temp.File("r.pdf"));

        using var pdf = PdfReader.Open(temp.File("r.pdf"), PdfDocumentOpenMode.ReadOnly);
        // 150 rows must need at least three pages, which shows that the table breaks across pages.
        Assert.True(pdf.PageCount >= 3, $"{pdf.PageCount} page(s)");
        // The title is stored raw, not encoded, and may carry a prefix.
        Assert.EndsWith("Recovery of <ORCL> & co", pdf.Info.Title);
        Assert.Equal("Case C-17", pdf.Info.Subject);
    }

    [Theory]
    [InlineData(1000, 1000, null)]
    [InlineData(2500, 1000, "Showing the first 1,000 of 2,500 — see rows.csv")]
    public void TableKeepsAtMostAThousandRowsAndSaysSo(int given, int kept, string? note)
    {
        var rows = Enumerable.Range(0, given).Select(i => new[] { $"{i}" }).ToList();
        var table = ReportDocument.Table(["N"], [1], [true], rows, "see rows.csv");
        Assert.Equal(kept, table.Rows.Count);
        // With 2,500 rows the last kept value is "999", so the first 1,000 rows are kept. Exactly
        // 1,000 rows give no overflow note.
        Assert.Equal("999", table.Rows[^1][0]);
        Assert.Equal(note, table.Overflow);
    }
}
