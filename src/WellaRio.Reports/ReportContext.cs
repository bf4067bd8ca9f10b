/*
 * Holds one process-wide license edition name, set from StringTable.DefaultEdition() and
 * replaceable through the property.
 */
using Strings;

namespace WellaRio.Reports;

/// <summary>سياق التقارير: اسم إصدار الترخيص.</summary>
public static class ReportContext
{
    private static string edition = StringTable.DefaultEdition();
    public static string LicenseEdition { get => edition; set => edition = value; }
}
