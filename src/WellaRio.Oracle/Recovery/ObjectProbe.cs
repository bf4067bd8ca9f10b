using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Recovery;

/// <summary>
/// What an orphaned segment holds, reconstructed from its blocks alone: the column
/// counts seen in its rows and a type guess per column position.
/// </summary>
public sealed class ObjectSample
{
    public uint DataObj { get; init; }
    public long Blocks { get; init; }
    public long SampledRows { get; set; }
    public long SampledDeleted { get; set; }
    public int MaxColumns { get; set; }
    public int TsNo { get; init; } = -1;       // tablespace of the sampled blocks

    /// <summary>One guess per column position, up to the widest row seen.</summary>
    public List<ColumnGuess> Columns { get; } = new();

    /// <summary>Rows having each column count, for spotting truncation.</summary>
    public Dictionary<int, long> ColumnCounts { get; } = new();

    /// <summary>The column count most rows agree on.</summary>
    public int LikelyColumns =>
        Math.Min(ColumnCounts.Where(c => c.Value >= Math.Max(2, SampledRows / 500))
                             .Select(c => c.Key)
                             .DefaultIfEmpty(MaxColumns)
                             .Max(), MaxColumns);
}

public sealed class ColumnGuess
{
    public long Values, Nulls;
    public long ValidNumber, ValidDate, ValidTimestamp, Printable, LobLocator;
    public long Utf16;              // NCHAR/NVARCHAR2
    public long ZeroByte;           // NUL inside text ⇒ not a character string
    public int MaxLength;

    public const int NationalText = -1;       // internal sentinel, rendered as NCHAR/NVARCHAR2

    /// <summary>The type consistent with every value sampled.</summary>
    public int GuessType()
    {
        // A column that was null in every sampled row gives nothing to test against, so Varchar2
        // is returned.
        if (Values == 0)                      return OraType.Varchar2; // all-null: the safe bet
        if (LobLocator == Values)             return OraType.Blob;
        if (ValidDate == Values)              return OraType.Date;
        if (ValidTimestamp == Values)         return OraType.Timestamp;
        // UTF-16 before the numeric and printable tests.
        if (Utf16 == Values && MaxLength >= 2) return NationalText;
        // Bytes that decode as numbers but are not all printable, or contain a NUL, are taken as
        // Number; bytes that are both printable and numeric fall through to Varchar2.
        if (ValidNumber == Values && (Printable < Values || ZeroByte > 0))
            return OraType.Number;
        if (Printable == Values)              return OraType.Varchar2;
        if (ValidNumber == Values)            return OraType.Number;
        return OraType.Raw;
    }
}
