/*
 * Builds one self-contained HTML page from a ReportDocument. The page has a head with inline CSS,
 * an optional logo inlined as base64, a brand line, heading, title and metadata, then each
 * section's blocks in order, then a footer. Save writes that string as UTF-8 with no byte-order
 * mark. Report text goes through Encode before it is appended, and markup fragments come from
 * StringTable. Status cells use PdfReportWriter.SeverityClass, so the HTML and PDF outputs put a
 * given status in the same class.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Strings;

namespace WellaRio.Reports;

/// <summary>تقرير HTML مستقل.</summary>
public static class HtmlReportWriter
{
    /// <summary>
    /// A null input is replaced with StringTable.EmptyText() before HTML-encoding, so the encoder
    /// always receives a string.
    /// </summary>
    private static string Encode(string? s) => WebUtility.HtmlEncode(s ?? StringTable.EmptyText());

    /// <summary>
    /// UTF8Encoding(false) leaves out the byte-order mark, and WriteAllText creates or overwrites
    /// the file at path.
    /// </summary>
    public static void Save(ReportDocument report, string path)
            => File.WriteAllText(path, Render(report), new UTF8Encoding(false));

    public static string Render(ReportDocument r)
    {
        // The builder starts with room for 16 K characters and grows past that as needed.
        var h = new StringBuilder(16 * 1024);
        h.Append(StringTable.HtmlDoctype());
        h.Append(StringTable.HtmlHeadStart());
        h.Append(StringTable.HtmlViewportMeta());
        h.Append(StringTable.HtmlTitleOpen()).Append(Encode(StringTable.ReportHeading())).Append(StringTable.TitleSeparator())
         .Append(Encode(r.Title)).Append(StringTable.HtmlTitleClose());
        h.Append(StringTable.HtmlStyleOpen());
        h.Append(StringTable.CssBody());
        h.Append(StringTable.CssLogo());
        h.Append(StringTable.CssBrand());
        h.Append(StringTable.CssTitles());
        h.Append(StringTable.CssMeta());
        h.Append(StringTable.CssSectionHeading());
        h.Append(StringTable.CssTables());
        h.Append(StringTable.CssCellClasses());
        h.Append(StringTable.CssNotesAndFooter());
        h.Append(StringTable.HtmlHeadEnd());
        // If the embedded logo resource is missing, no image tag is written. Otherwise the bytes
        // are inlined as base64, so the saved file needs no separate image.
        var logo = ReportAssets.LogoBytes();
        if (logo != null)
            h.Append(StringTable.HtmlLogoImageOpen()).Append(Convert.ToBase64String(logo))
             .Append(StringTable.HtmlLogoImageClose());
        h.Append(StringTable.HtmlBrandOpen()).Append(Encode(StringTable.ProductName())).Append(StringTable.HtmlDivClose());
        h.Append(StringTable.HtmlH1Open()).Append(Encode(StringTable.ReportHeading())).Append(StringTable.HtmlH1CloseSubtitleOpen())
         .Append(Encode(r.Title)).Append(StringTable.HtmlDivClose());
        h.Append(StringTable.HtmlMetaOpen()).Append(Encode(ReportDocument.Date(r.Generated)))
         .Append(StringTable.VersionSeparator()).Append(Encode(r.SoftwareVersion)).Append(StringTable.ItemSeparator())
         .Append(Encode(r.LicenseEdition)).Append(StringTable.HtmlParagraphClose());
        foreach (var sec in r.AllSections())
        {
            h.Append(StringTable.HtmlH2Open()).Append(Encode(sec.Title)).Append(StringTable.HtmlH2Close());
            foreach (ReportBlock block in sec.Blocks)
                switch (block)
                {
                    case ReportParagraph p:
                        // A non-empty Kind becomes the paragraph's class attribute. An empty Kind,
                        // which is the record's default, produces a bare paragraph tag.
                        h.Append(p.Kind.Length > 0 ? StringTable.HtmlParagraphClassOpen() + p.Kind + StringTable.HtmlClassClose() : StringTable.HtmlParagraphOpen())
                         .Append(Encode(p.Text)).Append(StringTable.HtmlParagraphClose());
                        break;
                    case ReportKeyValues kv:
                        h.Append(StringTable.HtmlKeyValueTableOpen());
                        foreach (var (k, v) in kv.Rows)
                            h.Append(StringTable.HtmlKeyValueRowOpen()).Append(Encode(k))
                             .Append(StringTable.HtmlKeyToValueCell()).Append(Encode(v)).Append(StringTable.HtmlKeyValueRowClose());
                        h.Append(StringTable.HtmlTableClose());
                        break;
                    case ReportTable t:
                        // This is -1 when no header equals the status header, and then no cell
                        // index can match it.
                        int statusCol = Array.IndexOf(t.Headers, StringTable.StatusHeader());
                        h.Append(StringTable.HtmlTableOpen());
                        // Numeric is indexed by header position, so it needs at least as many
                        // entries as Headers.
                        for (int i = 0; i < t.Headers.Length; i++)
                            h.Append(t.Numeric[i] ? StringTable.HtmlNumericHeaderCellOpen() : StringTable.HtmlHeaderCellOpen())
                             .Append(Encode(t.Headers[i])).Append(StringTable.HtmlHeaderCellClose());
                        h.Append(StringTable.HtmlRowClose());
                        foreach (var row in t.Rows)
                        {
                            h.Append(StringTable.HtmlRowOpen());
                            // Cells beyond the header count are dropped, and a short row just
                            // emits fewer cells, so no row gets more columns than the header.
                            for (int i = 0; i < row.Length && i < t.Headers.Length; i++)
                            {
                                // A numeric column takes the numeric class even if it is also the
                                // status column. The status column otherwise gets its severity
                                // class, and other cells get empty text, which the next step turns
                                // into a plain cell tag.
                                string style = t.Numeric[i]
                                    ? StringTable.NumericClass()
                                    : (i == statusCol ? PdfReportWriter.SeverityClass(row[i]) : StringTable.EmptyText());
                                h.Append(style.Length > 0 ? StringTable.HtmlCellClassOpen() + style + StringTable.HtmlClassClose() : StringTable.HtmlCellOpen())
                                 .Append(Encode(row[i])).Append(StringTable.HtmlCellClose());
                            }
                            h.Append(StringTable.HtmlRowClose());
                        }
                        h.Append(StringTable.HtmlTableClose());
                        // The optional overflow note is written after the table only when it is
                        // non-null.
                        if (t.Overflow != null)
                            h.Append(StringTable.HtmlNoteOpen()).Append(Encode(t.Overflow)).Append(StringTable.HtmlParagraphClose());
                        break;
                }
        }
        h.Append(StringTable.HtmlFooterOpen()).Append(Encode(StringTable.GeneratedBy())).Append(StringTable.ItemSeparator())
         .Append(Encode(StringTable.ReadOnlyNotice()))
         .Append(StringTable.ItemSeparator()).Append(Encode(StringTable.Confidential())).Append(StringTable.HtmlFooterEnd());
        return h.ToString();
    }
}
