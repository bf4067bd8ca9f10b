namespace WellaRio.Oracle.Types;

/// <summary>
/// Oracle internal datatype codes, as the dictionary (COL$.TYPE#) and the
/// row formats store them.
/// </summary>
public static class OraType
{
    public const int Varchar2 = 1, Number = 2, Long = 8, Date = 12, Raw = 23, LongRaw = 24,
        RowId = 69, Char = 96, Float4 = 100, Float8 = 101, Clob = 112, Blob = 113,
        Timestamp = 180, TimestampTz = 181, IntervalYm = 182, IntervalDs = 183, TimestampLtz = 231;

    /// <summary>CLOB/NCLOB and BLOB: the row holds a locator, not the value.</summary>
    public static bool IsLob(int type) => type is Clob or Blob;
}
