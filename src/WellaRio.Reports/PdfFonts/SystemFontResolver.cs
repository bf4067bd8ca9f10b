using PdfSharpCore.Fonts;

namespace PdfFonts;

/// <summary>
/// Font resolution for the PDF path. Every family maps to one set of faces
/// read from the machine's font folder (Arial, else DejaVu Sans).
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static bool registered;
    // Off Windows SpecialFolder.Fonts is empty; Debian's fonts-dejavu-core puts DejaVu Sans here.
    private static readonly string fontFolder = OperatingSystem.IsWindows()
        ? Environment.GetFolderPath(Environment.SpecialFolder.Fonts) : "/usr/share/fonts/truetype/dejavu";

    public string DefaultFontName => "Arial";

    public static void Register()
    {
        lock (syncRoot)
        {
            // The flag keeps a second call from doing anything. The getter never returns null (it
            // installs PdfSharpCore's own resolver), so ours is set outright.
            if (registered) return;
            GlobalFontSettings.FontResolver = new SystemFontResolver();
            registered = true;
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var face = bold
            ? (italic ? "BoldItalic" : "Bold")
            : (italic ? "Italic" : "Regular");
        // The family name is ignored: any family maps to the same four faces, chosen only by bold
        // and italic.
        return new FontResolverInfo("Local#" + face);
    }

    public byte[]? GetFont(string faceName)
    {
        var key = faceName.StartsWith("Local#", StringComparison.Ordinal) ? faceName[6..] : "Regular";
        // Candidates are tried in order, the requested face's Arial then DejaVu file, then the
        // Regular files, so a missing bold face falls back to regular glyphs.
        foreach (var file in faceFiles.GetValueOrDefault(key, faceFiles["Regular"]).Concat(faceFiles["Regular"]))
        {
            var p = Path.Combine(fontFolder, file);
            if (File.Exists(p)) return File.ReadAllBytes(p);
        }
        // Null here means neither Arial nor DejaVu Sans exists in the font folder.
        return null;
    }

    private static readonly Dictionary<string, string[]> faceFiles = new(StringComparer.Ordinal)
    {
        ["Regular"] = ["arial.ttf", "DejaVuSans.ttf"],
        ["Bold"] = ["arialbd.ttf", "DejaVuSans-Bold.ttf"],
        ["Italic"] = ["ariali.ttf", "DejaVuSans-Oblique.ttf"],
        ["BoldItalic"] = ["arialbi.ttf", "DejaVuSans-BoldOblique.ttf"],
    };

    private static readonly object syncRoot = new();
}
