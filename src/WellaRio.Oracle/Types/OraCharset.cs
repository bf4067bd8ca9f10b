using System.Text;

namespace WellaRio.Oracle.Types;

/// <summary>
/// Oracle NLS character set names mapped to .NET encodings.
/// </summary>
public static class OraCharset
{
    /// <summary>CHARSETFORM of a column in the database character set.</summary>
    public const int FormImplicit = 1;
    /// <summary>CHARSETFORM of a column in the national character set (NCHAR, NVARCHAR2, NCLOB).</summary>
    public const int FormNChar = 2;

    /// <summary>Name prefix of tables and columns rebuilt from blocks alone, whose names are lost.</summary>
    public const string UnrecoverablePrefix = "UNKNOWN_";

    public static readonly Encoding Utf8 = new UTF8Encoding(false);
    public static readonly Encoding Utf16Be = new UnicodeEncoding(bigEndian: true, byteOrderMark: false);

    // NLS name -> Windows code page.
    private static readonly Dictionary<string, int> CodePages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US7ASCII"] = 20127, ["WE8ISO8859P1"] = 28591, ["WE8ISO8859P15"] = 28605,
        ["EE8ISO8859P2"] = 28592, ["CL8ISO8859P5"] = 28595, ["EL8ISO8859P7"] = 28597,
        ["WE8MSWIN1252"] = 1252, ["EE8MSWIN1250"] = 1250, ["CL8MSWIN1251"] = 1251,
        ["EL8MSWIN1253"] = 1253, ["TR8MSWIN1254"] = 1254, ["IW8MSWIN1255"] = 1255,
        ["AR8MSWIN1256"] = 1256, ["BLT8MSWIN1257"] = 1257, ["VN8MSWIN1258"] = 1258,
        ["TH8TISASCII"] = 874, ["JA16SJIS"] = 932, ["JA16SJISTILDE"] = 932, ["JA16EUC"] = 51932,
        ["ZHS16GBK"] = 936, ["ZHS32GB18030"] = 54936, ["ZHT16BIG5"] = 950, ["ZHT16MSWIN950"] = 950,
        ["KO16MSWIN949"] = 949, ["KO16KSC5601"] = 949, ["WE8PC850"] = 850, ["US8PC437"] = 437,
    };

    /// <summary>
    /// The encoding for an NLS character set name, or null when the name is unknown.
    /// </summary>
    public static Encoding? Find(string? name)
    {
        switch (name?.Trim().ToUpperInvariant())
        {
            case null or "": return null;
            case "AL32UTF8" or "UTF8": return Utf8;
            case "AL16UTF16" or "UTF16": return Utf16Be;
            case "AL16UTF16LE": return Encoding.Unicode;
        }
        if (!CodePages.TryGetValue(name.Trim(), out int cp)) return null;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(cp);
    }

    /// <summary>
    /// True for a character set whose characters can take more than one byte;
    /// Oracle stores CLOBs of such a database as UTF-16.
    /// </summary>
    public static bool IsMultiByte(Encoding encoding) => !encoding.IsSingleByte;
}
