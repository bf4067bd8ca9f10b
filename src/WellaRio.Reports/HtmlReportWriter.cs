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
    /// A null input encodes the table's empty entry instead, so callers may pass nullable fields
    /// such as versions or overflow notes directly.
    /// </summary>
    private static string Encode(string? s) => WebUtility.HtmlEncode(s ?? StringTable.GetString0());

    /// <summary>
    /// UTF-8 without a byte-order mark; the page text is written as-is and any existing file at the
    /// path is overwritten.
    /// </summary>
    public static void Save(ReportDocument report, string path)
            => File.WriteAllText(path, Render(report), new UTF8Encoding(false));

    /// <summary>
    /// Every piece of report text goes through Encode before being appended; only table entries
    /// from the string table and base64 logo data are inserted raw.
    /// </summary>
    public static string Render(ReportDocument r)
    {
        // Starts with a 16 KB buffer so typical reports avoid repeated growth.
        var h = new StringBuilder(16 * 1024);
        h.Append(StringTable.GetString1());
        h.Append(StringTable.GetString2());
        h.Append(StringTable.GetString3());
        h.Append(StringTable.GetString4()).Append(Encode(StringTable.GetString5())).Append(StringTable.GetString6())
         .Append(Encode(r.Title)).Append(StringTable.GetString7());
        h.Append(StringTable.GetString8());
        h.Append(StringTable.GetString9());
        h.Append(StringTable.GetString10());
        h.Append(StringTable.GetString11());
        h.Append(StringTable.GetString12());
        h.Append(StringTable.GetString13());
        h.Append(StringTable.GetString14());
        h.Append(StringTable.GetString15());
        h.Append(StringTable.GetString16());
        h.Append(StringTable.GetString17());
        h.Append(StringTable.GetString18());
        // The logo is optional; when the resource is absent the page is written without an image
        // rather than failing.
        var logo = ReportAssets.LogoBytes();
        if (logo != null)
            h.Append(StringTable.GetString19()).Append(Convert.ToBase64String(logo))
             .Append(StringTable.GetString20());
        h.Append(StringTable.GetString21()).Append(Encode(StringTable.GetString22())).Append(StringTable.GetString23());
        h.Append(StringTable.GetString24()).Append(Encode(StringTable.GetString5())).Append(StringTable.GetString25())
         .Append(Encode(r.Title)).Append(StringTable.GetString23());
        h.Append(StringTable.GetString26()).Append(Encode(ReportDocument.Date(r.Generated)))
         .Append(StringTable.GetString27()).Append(Encode(r.SoftwareVersion)).Append(StringTable.GetString28())
         .Append(Encode(r.LicenseEdition)).Append(StringTable.GetString29());
        foreach (var sec in r.AllSections())
        {
            h.Append(StringTable.GetString30()).Append(Encode(sec.Title)).Append(StringTable.GetString31());
            foreach (ReportBlock block in sec.Blocks)
                switch (block)
                {
                    case ReportParagraph p:
                        // A paragraph kind is spliced into the markup unencoded, so kinds must be
                        // plain identifier text.
                        h.Append(p.Kind.Length > 0 ? StringTable.GetString33() + p.Kind + StringTable.GetString34() : StringTable.GetString32())
                         .Append(Encode(p.Text)).Append(StringTable.GetString29());
                        break;
                    case ReportKeyValues kv:
                        h.Append(StringTable.GetString35());
                        foreach (var (k, v) in kv.Rows)
                            h.Append(StringTable.GetString36()).Append(Encode(k))
                             .Append(StringTable.GetString37()).Append(Encode(v)).Append(StringTable.GetString38());
                        h.Append(StringTable.GetString39());
                        break;
                    case ReportTable t:
                        // The status column is found by exact header match; a table without that
                        // header gets index -1, which no column matches, so no severity styling is
                        // applied.
                        int statusCol = Array.IndexOf(t.Headers, StringTable.GetString40());
                        h.Append(StringTable.GetString41());
                        for (int i = 0; i < t.Headers.Length; i++)
                            h.Append(t.Numeric[i] ? StringTable.GetString43() : StringTable.GetString42())
                             .Append(Encode(t.Headers[i])).Append(StringTable.GetString44());
                        h.Append(StringTable.GetString45());
                        foreach (var row in t.Rows)
                        {
                            h.Append(StringTable.GetString46());
                            // Extra cells beyond the header count are dropped, and short rows
                            // simply emit fewer cells.
                            for (int i = 0; i < row.Length && i < t.Headers.Length; i++)
                            {
                                // Numeric styling wins over status styling for the same column.
                                string style = t.Numeric[i]
                                    ? StringTable.GetString47()
                                    : (i == statusCol ? PdfReportWriter.LocalizeSeverity(row[i]) : StringTable.GetString0());
                                // An empty style emits the plain cell opening instead of an empty
                                // attribute.
                                h.Append(style.Length > 0 ? StringTable.GetString49() + style + StringTable.GetString34() : StringTable.GetString48())
                                 .Append(Encode(row[i])).Append(StringTable.GetString50());
                            }
                            h.Append(StringTable.GetString45());
                        }
                        h.Append(StringTable.GetString39());
                        // The overflow note follows its table only when set.
                        if (t.Overflow != null)
                            h.Append(StringTable.GetString51()).Append(Encode(t.Overflow)).Append(StringTable.GetString29());
                        break;
                }
        }
        h.Append(StringTable.GetString52()).Append(Encode(StringTable.GetString53())).Append(StringTable.GetString28())
         .Append(Encode(StringTable.GetString54()))
         .Append(StringTable.GetString28()).Append(Encode(StringTable.GetString55())).Append(StringTable.GetString56());
        return h.ToString();
    }
}
