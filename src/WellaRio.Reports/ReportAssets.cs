/*
 * Loads the embedded logo resource once and caches its bytes. A missing resource returns null, and
 * since nothing is cached, every later call looks for it again.
 */
using System.IO;
using Strings;

namespace WellaRio.Reports;

/// <summary>أصول التقرير المضمّنة (الشعار).</summary>
public static class ReportAssets
{
    private static byte[]? logo;
    public static byte[]? LogoBytes()
    {
        if (logo != null) return logo;
        using var s = typeof(ReportAssets).Assembly.GetManifestResourceStream(StringTable.LogoResourceName());
        if (s is null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return logo = ms.ToArray();
    }
}
