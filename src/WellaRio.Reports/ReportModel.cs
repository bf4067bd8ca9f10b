/*
 * Defines the report block records. ReportParagraph's Kind defaults to empty, which
 * HtmlReportWriter renders with no class attribute.
 */
using System.Collections.Generic;

namespace WellaRio.Reports;

/// <summary>كتل مستند التقرير: فقرة، وأزواج مفتاح-قيمة.</summary>
public abstract record ReportBlock;
public sealed record ReportParagraph(string Text, string Kind = "") : ReportBlock;
public sealed record ReportKeyValues(IReadOnlyList<(string Key, string Value)> Rows) : ReportBlock;
