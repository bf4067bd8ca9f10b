using System.Text;

namespace WellaRio.Oracle.Types;

/// <summary>
/// Oracle NUMBER: an exponent byte (base 100, excess 65, sign in the top bit)
/// followed by up to 20 base-100 digits stored plus one; negative numbers store
/// the complement (101 minus the digit) and end in byte 102 when shorter than 21 bytes.
/// </summary>
public static class OraNumber
{
    /// <summary>Appends the value as plain decimal text; false (nothing appended) when the bytes are no NUMBER.</summary>
    public static bool TryFormat(ReadOnlySpan<byte> v, StringBuilder sb)
    {
        if (!TryDigits(v, out bool negative, out int exp, out Span<byte> digits, stackalloc byte[21])) return false;
        if (digits.Length == 0)
        {
            // 0x80 is zero; 0xFF 0x65 and 0x00 are the infinities, shown as SQL*Plus shows them.
            sb.Append(v[0] == 0x80 ? "0" : negative ? "-~" : "~");
            return true;
        }
        if (negative) sb.Append('-');
        // Each base-100 digit is two decimal digits; pairs 0..exp stand before the point.
        if (exp < 0) sb.Append('0');
        for (int i = 0; i <= exp; i++)
        {
            int d = i < digits.Length ? digits[i] : 0;
            if (i == 0) sb.Append(d.ToString(System.Globalization.CultureInfo.InvariantCulture));
            else sb.Append((char)('0' + d / 10)).Append((char)('0' + d % 10));
        }
        if (digits.Length - 1 > exp)
        {
            sb.Append('.');
            for (int i = exp + 1; i < 0; i++) sb.Append("00");
            for (int i = Math.Max(exp + 1, 0); i < digits.Length; i++)
            {
                int d = digits[i];
                sb.Append((char)('0' + d / 10));
                // The last digit is never zero, so only its second half can be a trailing zero.
                if (i < digits.Length - 1 || d % 10 != 0) sb.Append((char)('0' + d % 10));
            }
        }
        return true;
    }

    /// <summary>The value as text, or null when the bytes are no NUMBER.</summary>
    public static string? ToText(ReadOnlySpan<byte> v)
    {
        var sb = new StringBuilder();
        return TryFormat(v, sb) ? sb.ToString() : null;
    }

    /// <summary>The value as Int64; false for bytes that are no NUMBER, a fraction or out of range.</summary>
    public static bool TryToInt64(ReadOnlySpan<byte> v, out long value)
    {
        value = 0;
        if (!TryDigits(v, out bool negative, out int exp, out Span<byte> digits, stackalloc byte[21])) return false;
        if (digits.Length == 0) return v[0] == 0x80;
        if (exp < digits.Length - 1 || exp > 9) return false;
        decimal x = 0;
        for (int i = 0; i <= exp; i++) x = x * 100 + (i < digits.Length ? digits[i] : 0);
        if (negative) x = -x;
        if (x < long.MinValue || x > long.MaxValue) return false;
        value = (long)x;
        return true;
    }

    /// <summary>The value as Int64, or <paramref name="fallback"/> when it is not one.</summary>
    public static long ToInt64(ReadOnlySpan<byte> v, long fallback) => TryToInt64(v, out long x) ? x : fallback;

    /// <summary>
    /// Checks the bytes and yields the sign, the base-100 exponent of the first digit and the
    /// digits (0..99). No digits: zero or an infinity.
    /// </summary>
    private static bool TryDigits(ReadOnlySpan<byte> v, out bool negative, out int exp, out Span<byte> digits, Span<byte> buffer)
    {
        negative = false; exp = 0; digits = default;
        if (v.Length is 0 or > 22) return false;
        byte e = v[0];
        if (e == 0x80) return v.Length == 1;
        if (e == 0xFF && v.Length == 2 && v[1] == 101) return true;
        if (e == 0x00 && v.Length == 1) return negative = true;
        var m = v[1..];
        negative = (e & 0x80) == 0;
        if (negative)
        {
            if (m.Length > 0 && m[^1] == 102) m = m[..^1];
            exp = 0x3E - e;
        }
        else exp = e - 0xC1;
        if (m.Length is 0 or > 20) return false;
        for (int i = 0; i < m.Length; i++)
        {
            int d = negative ? 101 - m[i] : m[i] - 1;
            if (d is < 0 or > 99) return false;
            buffer[i] = (byte)d;
        }
        // Oracle strips trailing zero digits, so a stored zero digit at the end is not a NUMBER.
        if (buffer[m.Length - 1] == 0) return false;
        digits = buffer[..m.Length];
        return true;
    }
}
