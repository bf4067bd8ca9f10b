/*
 * Holds one table column's dictionary attributes and renders them as an SQL type declaration. The
 * flag properties each test one bit of Property, and Virtual is also true when SegCol is zero.
 * SqlType switches on the numeric Type code. It fills in Precision, Scale or Length where the type
 * takes them, substitutes defaults when those are null, and calls LengthLimit for character types.
 * Name, Default, AddedDefault and GuardBit can be set after construction, while the other values
 * are fixed at initialization.
 */
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Dictionary;

public sealed class OraColumn
{
    /// <summary>
    /// Initialized with default! so callers must assign a name before reading it.
    /// </summary>
    public string Name { get; set;  } = default!;

    public int ColNo { get; init; }
    public int SegCol { get; init; }
    public int IntCol { get; init; }
    public int Type { get; init; }
    public Int32 Length { get; init; }
    public Int32? Precision { get; init; }
    public Int32? Scale { get; init; }
    public Boolean NotNull { get; init; }
    public Int64 Property { get; init; }
    public Int32 CharsetForm { get; init; }
    public Int32 CharLength { get; init; }
    public String? Default { get; set; } = null;
    public Byte[]? AddedDefault { get; set; } = null;
    /// <summary>
    /// Stays -1 until a caller assigns a value.
    /// </summary>
    public int GuardBit { get; set; } = -1;

    public Boolean HasAddedDefault => (Property & 0x40000000) != 0;
    public Boolean IsGuard => (Property & 0x8000000000) != 0;
    public Boolean Hidden => (Property & 0x20) != 0;
    public Boolean Virtual => (Property & 0x8) != 0 || SegCol == 0;
    public Boolean Unused => (Property & 0x8000) != 0;
    public Boolean National => CharsetForm == OraCharset.FormNChar;

    public String SqlType()
    {
        switch (Type)
        {
            case 1:
                return (National ? "NVARCHAR2" : "VARCHAR2") + $"({LengthLimit()})";
            case 96:
                return (National ? "NCHAR" : "CHAR") + $"({LengthLimit()})";
            // Worked cases: precision 10 with scale 2 gives NUMBER(10,2), precision 10 with scale
            // 0 gives NUMBER(10), and precision 126 with scale -127 gives FLOAT(126).
            case 2:
                // Branch order matters: a null precision with a scale other than -127 gives
                // NUMBER(*,scale), while a null precision with scale -127 gives plain FLOAT.
                if (Precision == null && Scale == null)
                    return "NUMBER";
                else if (Precision == null && Scale != -127)
                    return $"NUMBER(*,{Scale})";
                else if (Precision == null)
                    return "FLOAT";
                else if (Scale == null || Scale == -127)
                    return $"FLOAT({Precision})";
                else if (Scale != 0)
                    return $"NUMBER({Precision},{Scale})";
                else
                    return $"NUMBER({Precision})";
            case 12:
                return "DATE";
            case 8:
                return "LONG";
            case 23:
                return $"RAW({Length})";
            case 24:
                return "LONG RAW";
            case 69:
                return "ROWID";
            case 208:
                return $"UROWID({Length})";
            case 100:
                return "BINARY_FLOAT";
            case 101:
                return "BINARY_DOUBLE";
            case 112:
                if (!National) return "CLOB";
                else          return "NCLOB";
            case 113:
                return "BLOB";
            case 114:
                return "BFILE";
            case 180:
                // A null Scale falls back to 6, so a null scale yields TIMESTAMP(6).
                return $"TIMESTAMP({Scale ?? 6})";
            case 181:
                return $"TIMESTAMP({Scale ?? 6}) WITH TIME ZONE";
            case 231:
                return $"TIMESTAMP({Scale ?? 6}) WITH LOCAL TIME ZONE";
            case 182:
                return $"INTERVAL YEAR({Precision ?? 2}) TO MONTH";
            case 183:
                // With both values null this yields INTERVAL DAY(2) TO SECOND(6).
                return $"INTERVAL DAY({Precision ?? 2}) TO SECOND({Scale ?? 6})";
            case 119:
                return "JSON";
            case 252:
                return "BOOLEAN";
            default:
                return $"RAW({Math.Max(1, Length)})/*type={Type}*/";
        }
    }

    /// <summary>
    /// For national columns, a positive CharLength is used, otherwise half the byte Length, so
    /// Length 40 gives "20". Other columns show "n CHAR" only when CharLength is positive and
    /// differs from Length, otherwise the byte Length.
    /// </summary>
    private String LengthLimit()
    {
        if (National)
        {
            return (CharLength > 0 ? CharLength : (Length / 2)).ToString();
        }
        else
        {
            if (CharLength > 0 && CharLength != Length)
                return $"{CharLength} CHAR";
            else
                return Length.ToString();
        }
    }
}
