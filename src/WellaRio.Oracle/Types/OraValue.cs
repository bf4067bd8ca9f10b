/*
 * Turns the raw bytes of one Oracle column value into text, picking a decoder by the column's type
 * code and appending the result to a caller-supplied StringBuilder. Format is the single entry
 * point, and the ValueKind it returns tells the caller how to treat the text. Dates, timestamps,
 * intervals and ROWIDs share the helpers DateTime7, Pad and WriteBase64. Every decoder in this
 * class either validates before appending or cuts the builder back to where it started, so a value
 * reported as Invalid leaves the builder unchanged.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace WellaRio.Oracle.Types;

public static class OraValue
{
    /// <summary>Follows a TIMESTAMP WITH TIME ZONE value whose region is not decoded; the time is UTC.</summary>
    public const string RegionMarker = " [region]";

    /// <summary>The value text with a region marker as +00:00, the offset of its UTC time, so a load can parse it.</summary>
    public static string RegionAsUtc(string text) => text.Replace(RegionMarker, " +00:00");

    /// <summary>
    /// Formats a column value of the given Oracle type code into the builder.
    /// </summary>
    public static ValueKind Format(int type, ReadOnlySpan<byte> v, Encoding charset, StringBuilder sb)
    {
        switch (type)
        {
            case 1: case 8: case 96:    // VARCHAR2 / LONG / CHAR
                sb.Append(charset.GetString(v));
                return ValueKind.Text;
            case 2:                     // NUMBER
                return OraNumber.TryFormat(v, sb) ? ValueKind.Number : ValueKind.Invalid;
            case 12:                    // DATE
                // DATE must be exactly 7 bytes. TIMESTAMP accepts 7 or 11 bytes, so its length
                // check lives in FormatTimestamp.
                return v.Length == 7 && DateTime7(v, sb) ? ValueKind.Date : ValueKind.Invalid;
            case 180: case 231:         // TIMESTAMP / TIMESTAMP(9)
                return FormatTimestamp(v, sb) ? ValueKind.Timestamp : ValueKind.Invalid;
            case 181:                   // TIMESTAMP WITH TIME ZONE
                return FormatTimestampTz(v, sb) ? ValueKind.Timestamp : ValueKind.Invalid;
            case 100:                   // BINARY_FLOAT
                if (v.Length != 4) return ValueKind.Invalid;
                // The "R" format gives text that parses back to the same float value.
                sb.Append(BinaryFloat(v).ToString("R", CultureInfo.InvariantCulture));
                return ValueKind.Number;
            case 101:                   // BINARY_DOUBLE
                if (v.Length != 8) return ValueKind.Invalid;
                sb.Append(BinaryDouble(v).ToString("R", CultureInfo.InvariantCulture));
                return ValueKind.Number;
            case 182:                   // INTERVAL YEAR TO MONTH
                return FormatIntervalYearMonth(v, sb) ? ValueKind.Interval : ValueKind.Invalid;
            case 183:                   // INTERVAL DAY TO SECOND
                return FormatIntervalDaySecond(v, sb) ? ValueKind.Interval : ValueKind.Invalid;
            case 69:                    // ROWID
                return FormatRowid(v, sb) ? ValueKind.Rowid : ValueKind.Invalid;
            // Any type code not listed here becomes hex, so an unknown type is never reported as
            // Invalid, and an empty value gives empty text.
            default:
                Hex(v, sb);
                return ValueKind.Binary;
        }
    }

    public static void Hex(ReadOnlySpan<byte> v, StringBuilder sb)
    {
        // Each byte becomes two uppercase digits, high nibble first, so 0xAF appends "AF".
        sb.EnsureCapacity(sb.Length + v.Length * 2);
        foreach (byte x in v)
        {
            sb.Append(HexDigits[x >> 4]);
            sb.Append(HexDigits[x & 15]);
        }
    }

    private const string HexDigits = "0123456789ABCDEF";

    public static bool DateTime7(ReadOnlySpan<byte> v, StringBuilder sb)
    {
        // Both bytes are stored with a bias of 100, so bytes 115 and 107 give 15*100+7 = 1507.
        int century = (v[0] - 100) * 100 + (v[1] - 100);
        int month = v[2], day = v[3];
        int hh = v[4] - 1, mi = v[5] - 1, ss = v[6] - 1;   // stored +1
        // All checks run before anything is appended, so a false result leaves the builder
        // untouched; FormatTimestamp depends on this.
        if (century < -4712 || century > 9999 || month is < 1 or > 12 || day is < 1 or > 31
            || hh is < 0 or > 23 || mi is < 0 or > 59 || ss is < 0 or > 59)
            return false;
        // A negative year is padded as a positive number after its minus sign, so -44 is written
        // as -0044.
        if (century < 0) { sb.Append('-'); century = -century; }
        Pad(sb, century, 4);
        sb.Append('-'); Pad(sb, month, 2);
        sb.Append('-'); Pad(sb, day, 2);
        sb.Append(' ');  Pad(sb, hh, 2);
        sb.Append(':');  Pad(sb, mi, 2);
        sb.Append(':');  Pad(sb, ss, 2);
        return true;
    }

    private static bool FormatTimestamp(ReadOnlySpan<byte> c, StringBuilder sb)
    {
        if (c.Length != 7 && c.Length != 11) return false;
        int mark = sb.Length;
        if (!DateTime7(c, sb)) return false;
        if (c.Length == 11)
        {
            // The four big-endian bytes after the date part hold nanoseconds; 120_000_000 prints
            // as ".12" once trailing zeros are trimmed.
            uint frac = BinaryPrimitives.ReadUInt32BigEndian(c[7..]);
            // The date text is already in the builder, so it is truncated back to mark before
            // returning false.
            if (frac > 999_999_999) { sb.Length = mark; return false; }
            if (frac != 0)
            {
                sb.Append('.');
                string digits = frac.ToString("D9", CultureInfo.InvariantCulture).TrimEnd('0');
                sb.Append(digits);
            }
        }
        return true;
    }

    /// <summary> TSTZ 13-byte = DATETIME(11) + tz hour/min offset byte pair. </summary>
    private static bool FormatTimestampTz(ReadOnlySpan<byte> c, StringBuilder sb)
    {
        if (c.Length != 13) return false;
        int mark = sb.Length;
        // When the high bit of the first offset byte is set, the two bytes are a region rather
        // than an hour/minute offset, and the text carries the UTC time plus RegionMarker.
        if ((c[11] & 0x80) != 0)        // region ID
        {
            // region is not decoded; format the date/time part and append a marker
            if (!FormatTimestamp(c[..11], sb)) return false;
            sb.Append(RegionMarker);
            return true;
        }
        // Example: bytes 25 and 90 give +5 hours 30 minutes, so a stored UTC time of 10:00 prints
        // as 15:30 with " +05:30".
        int tzh = c[11] - 20, tzm = c[12] - 60;     // 0x14, 0x3c bias
        if (tzh is < -15 or > 15 || tzm is < -59 or > 59) return false;
        // stored value is UTC; shift it to the local time that goes with the offset text
        int Y = (c[0] - 100) * 100 + (c[1] - 100);
        // Hour, minute and second are stored plus one, so their bytes range over 1..24 and 1..60
        // before the subtraction below.
        if (Y is < 1 or > 9999 || c[2] is < 1 or > 12 || c[3] is < 1 or > 31
            || c[4] is < 1 or > 24 || c[5] is < 1 or > 60 || c[6] is < 1 or > 60)
            return false;
        DateTime utc;
        // The constructor rejects a day past the end of its month, and AddMinutes throws when the
        // shift leaves the DateTime range; both cases become Invalid.
        try
        {
            utc = new DateTime(Y, c[2], c[3], c[4] - 1, c[5] - 1, c[6] - 1, DateTimeKind.Unspecified)
                .AddMinutes(tzh * 60 + tzm);
        }
        catch (ArgumentOutOfRangeException) { return false; }
        sb.Append(utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        uint frac = BinaryPrimitives.ReadUInt32BigEndian(c[7..]);
        // The shifted time is already appended, so the builder is cut back to mark.
        if (frac > 999_999_999) { sb.Length = mark; return false; }
        if (frac != 0) sb.Append('.').Append(frac.ToString("D9", CultureInfo.InvariantCulture).TrimEnd('0'));
        // The sign comes from either part, so an offset of 0 hours and -30 minutes prints as
        // "-00:30".
        bool neg = tzh < 0 || tzm < 0;
        sb.Append(' ').Append(neg ? '-' : '+');
        Pad(sb, Math.Abs(tzh), 2); sb.Append(':'); Pad(sb, Math.Abs(tzm), 2);
        return true;
    }

    /// <summary> BINARY_FLOAT: IEEE754 single, order-preserving (sign flip / invert). </summary>
    public static float BinaryFloat(ReadOnlySpan<byte> v)
    {
        // Positive values are stored with the sign bit set and negatives with every bit inverted.
        // Stored 0xBF800000 clears to 0x3F800000, which is 1.0.
        uint bits = BinaryPrimitives.ReadUInt32BigEndian(v);
        bits = (bits & 0x80000000) != 0 ? bits & 0x7FFFFFFF : ~bits;
        return BitConverter.UInt32BitsToSingle(bits);
    }

    public static double BinaryDouble(ReadOnlySpan<byte> v)
    {
        ulong bits = BinaryPrimitives.ReadUInt64BigEndian(v);
        bits = (bits & 0x8000000000000000) != 0 ? bits & 0x7FFFFFFFFFFFFFFF : ~bits;
        return BitConverter.UInt64BitsToDouble(bits);
    }

    /// <summary> INTERVAL YEAR TO MONTH(5): 4-byte years (excess-2^31) + 1-byte month (excess-60). </summary>
    private static bool FormatIntervalYearMonth(ReadOnlySpan<byte> c, StringBuilder sb)
    {
        if (c.Length != 5) return false;
        // Subtracting in long keeps the excess-2^31 years from wrapping. Years 0x80000001 with
        // month byte 62 print as "+1-02".
        long years = BinaryPrimitives.ReadUInt32BigEndian(c) - (long)0x80000000;
        int mon = c[4] - 60;
        if (Math.Abs(mon) > 11) return false;
        bool neg = years < 0 || mon < 0;
        sb.Append(neg ? '-' : '+').Append(Math.Abs(years).ToString(CultureInfo.InvariantCulture))
          .Append('-'); Pad(sb, Math.Abs(mon), 2);
        return true;
    }

    /// <summary> INTERVAL DAY TO SECOND(11): 4-byte days + h/m/s + 4-byte fsec, each excess. </summary>
    private static bool FormatIntervalDaySecond(ReadOnlySpan<byte> c, StringBuilder sb)
    {
        if (c.Length != 11) return false;
        // Days and fractional seconds use excess 2^31, and hours, minutes and seconds use excess
        // 60. A fraction of 500_000_000 prints as ".5".
        long d = BinaryPrimitives.ReadUInt32BigEndian(c) - (long)0x80000000;
        int h = c[4] - 60, m = c[5] - 60, s = c[6] - 60;
        long f = BinaryPrimitives.ReadUInt32BigEndian(c[7..]) - (long)0x80000000;
        if (Math.Abs(h) > 23 || Math.Abs(m) > 59 || Math.Abs(s) > 59 || Math.Abs(f) > 999_999_999) return false;
        bool neg = d < 0 || h < 0 || m < 0 || s < 0 || f < 0;
        sb.Append(neg ? '-' : '+').Append(Math.Abs(d).ToString(CultureInfo.InvariantCulture)).Append(' ');
        Pad(sb, Math.Abs(h), 2); sb.Append(':'); Pad(sb, Math.Abs(m), 2); sb.Append(':'); Pad(sb, Math.Abs(s), 2);
        if (f != 0) sb.Append('.').Append(Math.Abs(f).ToString("D9", CultureInfo.InvariantCulture).TrimEnd('0'));
        return true;
    }

    /// <summary> ROWID: objd(4) + file/block packed(4) + slot(2) → extended base-64 text. </summary>
    private static bool FormatRowid(ReadOnlySpan<byte> c, StringBuilder sb)
    {
        if (c.Length != 10) return false;
        uint objd = BinaryPrimitives.ReadUInt32BigEndian(c);
        uint rest = BinaryPrimitives.ReadUInt32BigEndian(c[4..]);
        int slot = BinaryPrimitives.ReadUInt16BigEndian(c[8..]);
        // The top 10 bits of the packed word are the relative file, and the low 22 bits are the
        // block.
        uint rfile = rest >> 22, block = rest & 0x3FFFFF;
        sb.Append(RowidText(objd, rfile, block, slot));
        return true;
    }

    /// <summary> Oracle ROWID / UROWID text: 18 chars, 6-bit alphabet, objd(6)+rel(3)+blk(6)+slot(3). </summary>
    public static string RowidText(uint objd, uint relFile, uint block, int slot)
    {
        // Positions 0-5 hold objd, 6-8 the relative file, 9-14 the block and 15-17 the slot.
        Span<char> q = stackalloc char[18];
        WriteBase64(objd, q.Slice(0, 6));
        WriteBase64(relFile, q.Slice(6, 3));
        WriteBase64(block, q.Slice(9, 6));
        WriteBase64((uint)slot, q.Slice(15, 3));
        return new string(q);
    }

    private static void WriteBase64(uint x, Span<char> d)
    {
        // Digits are written from the right, six bits each, so the highest digit comes first; slot
        // 65 (1*64+1) becomes "ABB".
        for (int i = d.Length - 1; i >= 0; i--) { d[i] = Base64Digits[(int)(x & 63)]; x >>= 6; }
    }

    private const string Base64Digits = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    private static void Pad(StringBuilder sb, int n, int width)
    {
        string digits = n.ToString(CultureInfo.InvariantCulture);
        // Pads with leading zeros and never truncates, so Pad(7, 2) gives "07" and Pad(12345, 4)
        // gives "12345".
        sb.Append('0', Math.Max(0, width - digits.Length)).Append(digits);
    }
}
