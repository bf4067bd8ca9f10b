using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace WellaRio.Services;

/// <summary>
/// Looks at a LOB's bytes to decide how the viewer shows them: json, csv, xml, html or plain
/// text, binary when they are no text at all; a gzip payload is also offered unpacked.
/// </summary>
public static class LobInspector
{
    /// <summary>Text beyond this many characters is cut from the display (the bytes stay whole).</summary>
    private const int MaxTextChars = 2_000_000;

    public static LobView Inspect(byte[] bytes)
    {
        byte[]? unpacked = null;
        string? unpackedExtension = "";
        // A gzip stream (1F 8B) is unpacked and its content is what gets shown.
        var content = bytes;
        if (bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B && TryGunzip(bytes) is { } inner)
        {
            unpacked = content = inner;
        }

        var text = Decode(content, out var note);
        var (kind, extension) = text is null ? ("binary", ".bin") : Sniff(text);
        if (unpacked != null)
        {
            unpackedExtension = extension;
            note = "gzip-compressed; shown unpacked. " + note;
            extension = ".gz";
        }

        if (text is { Length: > MaxTextChars })
        {
            text = text[..MaxTextChars];
            note += $"Only the first {MaxTextChars:N0} characters are shown. ";
        }

        return new LobView
        {
            Bytes = bytes,
            Kind = kind,
            Text = text,
            TextNote = note.Trim(),
            Extension = extension,
            Unpacked = unpacked,
            UnpackedExtension = unpackedExtension,
        };
    }

    /// <summary>
    /// The classic dump: offset, 16 bytes in hex, the printable ASCII; at most
    /// <paramref name="maxBytes"/> bytes, with a closing line saying how many were left out.
    /// </summary>
    public static string HexDump(byte[] bytes, int maxBytes)
    {
        var count = Math.Min(bytes.Length, Math.Max(0, maxBytes));
        var sb = new StringBuilder(count / 16 * 78 + 80);
        for (var offset = 0; offset < count; offset += 16)
        {
            var n = Math.Min(16, count - offset);
            sb.Append(offset.ToString("X8", CultureInfo.InvariantCulture)).Append("  ");
            for (var i = 0; i < 16; i++)
            {
                sb.Append(i < n ? bytes[offset + i].ToString("X2", CultureInfo.InvariantCulture) + " " : "   ");
                if (i == 7) sb.Append(' ');
            }

            sb.Append(" |");
            for (var i = 0; i < n; i++)
            {
                var b = bytes[offset + i];
                sb.Append(b is >= 0x20 and < 0x7F ? (char)b : '.');
            }

            sb.Append('|').Append('\n');
        }

        if (bytes.Length > count)
            sb.Append($"… {bytes.Length - count:N0} more bytes not shown").Append('\n');
        return sb.ToString();
    }

    private static byte[]? TryGunzip(byte[] bytes)
    {
        try
        {
            using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var output = new MemoryStream();
            gz.CopyTo(output);
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// The bytes as text: a byte order mark decides the encoding, else strict UTF-8, else
    /// Latin-1 when the bytes hold no control characters; null when they are binary.
    /// </summary>
    private static string? Decode(byte[] bytes, out string note)
    {
        note = "";
        if (bytes.Length == 0) return "";
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        if (bytes is [0xFF, 0xFE, ..])
        {
            note = "UTF-16 (little-endian). ";
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }
        if (bytes is [0xFE, 0xFF, ..])
        {
            note = "UTF-16 (big-endian). ";
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        }

        // NUL and most other control bytes do not occur in text.
        var controls = bytes.Count(b => b < 0x20 && b is not (0x09 or 0x0A or 0x0D or 0x0C));
        if (controls > 0) return null;
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            note = "Not valid UTF-8; shown as Latin-1. ";
            return Encoding.Latin1.GetString(bytes);
        }
    }

    private static (string Kind, string Extension) Sniff(string text)
    {
        var t = text.TrimStart();
        if (t.StartsWith('{') || t.StartsWith('['))
        {
            try
            {
                using var _ = JsonDocument.Parse(text);
                return ("json", ".json");
            }
            catch (JsonException)
            {
                // Not JSON after all: fall through to the other checks.
            }
        }

        if (t.StartsWith('<'))
        {
            var head = t.Length > 1024 ? t[..1024] : t;
            return head.Contains("<html", StringComparison.OrdinalIgnoreCase)
                || head.Contains("<!doctype html", StringComparison.OrdinalIgnoreCase)
                ? ("html", ".html")
                : ("xml", ".xml");
        }

        return LooksLikeCsv(text) ? ("csv", ".csv") : ("text", ".txt");
    }

    /// <summary>
    /// At least two lines, and the first lines agree on a non-zero count of one separator
    /// (comma, semicolon or tab).
    /// </summary>
    private static bool LooksLikeCsv(string text)
    {
        var lines = text.Split('\n', 12).Take(10).Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        if (lines.Count < 2) return false;
        foreach (var sep in new[] { ',', ';', '\t' })
        {
            var first = lines[0].Count(c => c == sep);
            if (first > 0 && lines.All(l => l.Count(c => c == sep) == first)) return true;
        }

        return false;
    }
}
