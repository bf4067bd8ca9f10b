/*
 * Turns a ReportDocument into a MigraDoc document tree and renders it to PDF with PdfSharp. Save
 * registers the font resolver, calls Build, renders, fills in the PDF metadata and writes the
 * file. Build sets the styles, creates one A4 section with a running header and a page-numbered
 * footer, writes the cover block, and then adds each report section, passing key-value blocks to
 * AddKeyValues and tables to AddTable. Long cell text goes through Wrap to gain break points.
 * Status cells are coloured from SeverityClass, which HtmlReportWriter also calls. The colour
 * fields are a shared read-only palette.
 */
using System;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfFonts;
using Strings;

namespace WellaRio.Reports;

/// <summary>بناء التقرير (MigraDoc) وعرضه PDF (PdfSharp).</summary>
public static class PdfReportWriter
{
    // نظام اللون: أزرق #0078D4، أخضر #107C41، برتقالي #B45F06، أحمر #C42B1C.
    private static readonly Color Accent = new(0x00, 0x78, 0xD4);
    /// <summary>
    /// Body text colour, also used for status cells whose text matches no severity.
    /// </summary>
    private static readonly Color InkText = new(0x11, 0x13, 0x18);
    private static readonly Color Muted = new(0x5F, 0x66, 0x70);
    /// <summary>
    /// Hairline colour for row separators and the underline below section headings.
    /// </summary>
    private static readonly Color Rule = new(0xD5, 0xD9, 0xDF);
    /// <summary>
    /// Shading for table header rows.
    /// </summary>
    private static readonly Color Head = new(0xF3, 0xF4, 0xF6);
    /// <summary>
    /// Used both as the decision paragraph's shading and as its border colour, so the padded border
    /// blends into the background.
    /// </summary>
    private static readonly Color AccentSoft = new(0xE5, 0xF1, 0xFB);
    /// <summary>
    /// One of these three status colours is chosen in AddTable from the class SeverityClass
    /// returns.
    /// </summary>
    private static readonly Color StGood = new(0x10, 0x7C, 0x41);
    private static readonly Color StFail = new(0xC4, 0x2B, 0x1C);
    private static readonly Color StWarn = new(0xB4, 0x5F, 0x06);

    public static void Save(ReportDocument report, string path)
    {
        // Called before rendering so that fonts can be resolved when the document is laid out.
        SystemFontResolver.Register();
        // The true argument turns on MigraDoc's Unicode text output.
        var renderer = new PdfDocumentRenderer(true) { Document = Build(report) };
        renderer.RenderDocument();
        // Metadata is set after RenderDocument, because that call creates the PdfDocument being
        // written.
        renderer.PdfDocument.Info.Title = StringTable.PdfTitlePrefix() + report.Title;
        renderer.PdfDocument.Info.Author = StringTable.ProductName();
        renderer.PdfDocument.Info.Creator = StringTable.PdfCreatorPrefix() + report.SoftwareVersion;
        // Uses the case number when there is a case whose number is non-empty. A null Case, or a
        // null or empty number, falls back to the report title.
        renderer.PdfDocument.Info.Subject = report.Case?.CaseNumber is { Length: > 0 } cn
            ? StringTable.PdfSubjectCasePrefix() + cn : report.Title;
        // FileMode.Create overwrites any existing file. closeStream: false leaves closing the
        // stream to the using declaration.
        using var s = new FileStream(path, FileMode.Create, FileAccess.Write);
        renderer.PdfDocument.Save(s, closeStream: false);
    }

    /// <summary>يبني شجرة التقرير قبل دفعها لمحرّك MigraDoc.</summary>
    public static Document Build(ReportDocument r)
    {
        var doc = new Document { Info = { Title = r.Title } };
        // Changing the built-in normal style makes these font settings the default for every
        // paragraph that does not override them.
        var normal = doc.Styles[StringTable.NormalStyle()];
        normal.Font.Name = StringTable.BodyFontName();
        normal.Font.Size = 9;
        normal.Font.Color = InkText;

        var heading = doc.Styles[StringTable.Heading1Style()];
        heading.Font.Size = 12;
        heading.Font.Bold = true;
        heading.ParagraphFormat.SpaceBefore = "14pt";
        heading.ParagraphFormat.SpaceAfter = "5pt";
        // KeepWithNext stops a section heading from being stranded at the bottom of a page.
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.Borders.Bottom.Width = 0.5;
        heading.ParagraphFormat.Borders.Bottom.Color = Rule;
        heading.ParagraphFormat.Borders.DistanceFromBottom = "2pt";

        var section = doc.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = "2.2cm";
        section.PageSetup.BottomMargin = "2cm";
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = "1.8cm";
        section.PageSetup.HeaderDistance = "0.9cm";
        section.PageSetup.FooterDistance = "0.8cm";
        // 21.0 cm minus 1.8 cm on each side leaves 17.4 cm, about 493 points. Column widths are
        // fractions of this value, so it must change whenever the margins do.
        double contentPts = Unit.FromCentimeter(17.4).Point;   // A4 عرض 21.0 سم − الهوامش

        var header = section.Headers.Primary.AddParagraph($"{StringTable.ProductName()}{StringTable.ItemSeparator()}{StringTable.ReportHeading()}{StringTable.ItemSeparator()}{r.Title}");
        header.Format.Font.Size = 7.5;
        header.Format.Font.Color = Muted;
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Font.Size = 7.5;
        footer.Format.Font.Color = Muted;
        // The page field and the total-pages field are both filled in by the renderer at layout
        // time, between the StringTable labels.
        footer.AddText(StringTable.PageLabel());
        footer.AddPageField();
        footer.AddText(StringTable.PageOfLabel());
        footer.AddNumPagesField();

        var logo = ReportAssets.LogoBytes();
        if (logo != null)
        {
            // The logo is passed as an in-memory image source, so no temporary file is needed.
            ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            // The lambda hands back the cached byte array. Width is fixed at 3.4 cm, and
            // LockAspectRatio makes the height follow.
            var img = section.AddImage(ImageSource.FromBinary(StringTable.LogoImageName(), () => logo));
            img.Width = "3.4cm";
            img.LockAspectRatio = true;
        }
        var brandParagraph = section.AddParagraph(StringTable.ProductName());
        brandParagraph.Format.Font.Color = Accent;
        brandParagraph.Format.Font.Bold = true;
        brandParagraph.Format.Font.Size = 10;
        brandParagraph.Format.SpaceBefore = "10pt";
        var title = section.AddParagraph(StringTable.ReportHeading());
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        section.AddParagraph(r.Title).Format.Font.Size = 13;
        var meta = section.AddParagraph($"{StringTable.GeneratedLabel()}{ReportDocument.Date(r.Generated)}{StringTable.VersionSeparator()}{r.SoftwareVersion}{StringTable.ItemSeparator()}{r.LicenseEdition}");
        meta.Format.Font.Color = Muted;
        meta.Format.SpaceAfter = "4pt";
        meta.Format.Borders.Bottom.Width = 2;
        meta.Format.Borders.Bottom.Color = Accent;
        meta.Format.Borders.DistanceFromBottom = "6pt";

        foreach (var sec in r.AllSections())
        {
            section.AddParagraph(sec.Title, StringTable.Heading1Style());
            foreach (var block in sec.Blocks)
            {
                switch (block)
                {
                    // This guarded case must come before the general ReportParagraph case, or
                    // decision paragraphs would match the plain case first and lose their shaded
                    // styling.
                    case ReportParagraph pDec when pDec.Kind == StringTable.DecisionKind():
                        var dec = section.AddParagraph(pDec.Text);
                        dec.Format.Shading.Color = AccentSoft;
                        dec.Format.Borders.Distance = 5;
                        dec.Format.Borders.Color = AccentSoft;
                        dec.Format.Font.Size = 10;
                        dec.Format.SpaceAfter = "4pt";
                        break;
                    case ReportParagraph pa:
                        var para = section.AddParagraph(pa.Text);
                        // The muted kind gets smaller grey text. Any other Kind, including empty,
                        // keeps the normal style.
                        if (pa.Kind == StringTable.MutedKind()) { para.Format.Font.Color = Muted; para.Format.Font.Size = 8; }
                        para.Format.SpaceAfter = "2pt";
                        break;
                    case ReportKeyValues kv:
                        AddKeyValues(section, kv, contentPts);
                        break;
                    case ReportTable t:
                        AddTable(section, t, contentPts);
                        if (t.Overflow != null)
                        {
                            var note = section.AddParagraph(t.Overflow);
                            note.Format.Font.Color = Muted; note.Format.Font.Size = 8;
                        }
                        break;
                }
            }
        }
        return doc;
    }

    /// <summary>
    /// Makes a borderless two-column table of about 148 and 345 points at the 493-point content
    /// width. Keys are muted, and values pass through Wrap so long values can break.
    /// </summary>
    private static void AddKeyValues(Section section, ReportKeyValues kv, double contentPts)
    {
        var table = section.AddTable();
        // The table-level bottom border is zeroed, and each row draws its own hairline below
        // itself instead.
        table.Borders.Bottom.Width = 0;
        table.AddColumn(Unit.FromPoint(contentPts * 0.30));
        table.AddColumn(Unit.FromPoint(contentPts * 0.70));
        foreach (var (k, v) in kv.Rows)
        {
            var row = table.AddRow();
            row.Borders.Bottom.Width = 0.25;
            row.Borders.Bottom.Color = Rule;
            row.TopPadding = row.BottomPadding = 1.5;
            row.Cells[0].AddParagraph(k).Format.Font.Color = Muted;
            row.Cells[1].AddParagraph(Wrap(v));
        }
    }

    /// <summary>يحوّل نص الحالة إلى رمز فئتها اللونية (نجاح/إخفاق/تحذير)، أو نص فارغ.</summary>
    internal static string SeverityClass(string status)
    {
        // Because the status is upper-cased first, statuses that differ only in letter case get
        // the same class. The groups are checked in order, and text that matches none of them,
        // including empty text, returns EmptyText.
        string upper = status.ToUpperInvariant();
        if (upper == StringTable.StatusOk() || upper == StringTable.StatusClean() || upper == StringTable.StatusSucceeded()
            || upper == StringTable.StatusGood() || upper == StringTable.StatusIntact())
            return StringTable.SeverityOkClass();
        if (upper == StringTable.StatusFailed() || upper == StringTable.StatusCorrupt() || upper == StringTable.StatusDamaged()
            || upper == StringTable.StatusError() || upper == StringTable.StatusUnreadable())
            return StringTable.SeverityBadClass();
        if (upper == StringTable.StatusWarning() || upper == StringTable.StatusPartial() || upper == StringTable.StatusWithWarnings()
            || upper == StringTable.StatusCancelled())
            return StringTable.SeverityWarnClass();
        return StringTable.EmptyText();
    }

    private static void AddTable(Section section, ReportTable t, double contentPts)
    {
        var table = section.AddTable();
        // Widths are relative weights, not points: column i gets contentPts × Widths[i] / sum. For
        // example, weights 1, 2, 1 give about 123, 247 and 123 points. Widths and Numeric both
        // need at least Headers.Length entries.
        double totalWeight = t.Widths.Sum();
        for (int i = 0; i < t.Headers.Length; i++)
        {
            var col = table.AddColumn(Unit.FromPoint(contentPts * t.Widths[i] / totalWeight));
            col.Format.Alignment = t.Numeric[i] ? ParagraphAlignment.Right : ParagraphAlignment.Left;
        }
        var head = table.AddRow();
        // HeadingFormat makes MigraDoc repeat this row at the top of every page the table spans.
        head.HeadingFormat = true;
        head.Shading.Color = Head;
        head.Format.Font.Bold = true;
        head.Format.Font.Size = 8;
        head.TopPadding = head.BottomPadding = 2;
        for (int i = 0; i < t.Headers.Length; i++)
            head.Cells[i].AddParagraph(t.Headers[i]);

        // This is -1 when no header matches, and then no cell is bolded or coloured.
        int statusCol = Array.IndexOf(t.Headers, StringTable.StatusHeader());
        foreach (var r in t.Rows)
        {
            var row = table.AddRow();
            row.Format.Font.Size = 8;
            row.Borders.Bottom.Width = 0.25;
            row.Borders.Bottom.Color = Rule;
            row.TopPadding = row.BottomPadding = 1.5;
            // Cells past the header count are dropped, and a short row leaves its trailing cells
            // empty.
            for (int i = 0; i < r.Length && i < t.Headers.Length; i++)
            {
                var cell = row.Cells[i].AddParagraph(Wrap(r[i]));
                if (i == statusCol)                                        // ترفيعة الحالة تُلوَّن باللون الدلالي
                {
                    cell.Format.Font.Bold = true;
                    string severity = SeverityClass(r[i]);
                    // Colour is picked by comparing against the same class values SeverityClass
                    // returns, so the two must stay in sync.
                    cell.Format.Font.Color = severity == StringTable.SeverityOkClass() ? StGood
                        : severity == StringTable.SeverityBadClass() ? StFail
                        : severity == StringTable.SeverityWarnClass() ? StWarn
                        : InkText;
                }
            }
        }
    }

    /// <summary>اللفّ الحتمي: للنصوص من 24 حرفًا فأكثر يدرج U+200B (مسافة صفرية العرض) بعد الفواصل
    /// ($ - . / \ _) وبعد كل 28 حرفًا متصلًا دون مسافة، فتحصل الجداول على نقاط التفاف محددة الموضع.</summary>
    private static string Wrap(string value)
    {
        // Values under 24 characters come back unchanged. For longer ones the builder reserves 16
        // extra characters for inserted breaks and grows if it needs more.
        if (value.Length < 24) return value;
        var sb = new System.Text.StringBuilder(value.Length + 16);
        int run = 0;   // الأحرف منذ آخر فاصلة
        foreach (char c in value)
        {
            sb.Append(c);
            // A space resets the run because the line can already break there. Every other
            // character, separators included, adds to it.
            run = c == ' ' ? 0 : run + 1;
            // Trace: 30 characters with no spaces or separators get one U+200B after the 28th,
            // then a new run for the last two. Each separator is followed by a break, so the
            // separator stays at the end of its line.
            if (c is '-' or '.' or '/' or '\\' or '_' or '$' || run >= 28)
            {
                sb.Append('\u200B');
                run = 0;
            }
        }
        return sb.ToString();
    }
}
