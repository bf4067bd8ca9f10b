/*
 * Holds a preview of query results as string rows with column names, per-row notes, truncation and
 * rows-read counts, an optional problem message, and per-column type codes that IsLobColumn
 * checks.
 */
using WellaRio.Oracle.Types;

namespace WellaRio.Services;

public sealed class TablePreview
{
    public required string[] Columns { get; init; }
    public List<string[]> Rows { get; } = new();
    public List<string> RowNotes { get; } = new();
    public bool Truncated { get; set; }
    public int[] ColumnTypes { get; init; } = Array.Empty<int>();

    public bool IsLobColumn(int column)
    {
        // When ColumnTypes is left at its empty default, every index returns false here, so no
        // column counts as a LOB.
        if (column < 0 || column >= ColumnTypes.Length) return false;
        var t = ColumnTypes[column];
        // Oracle internal type codes: LONG, RAW, LONG RAW, CLOB, BLOB.
        return t == OraType.Long
            || t == OraType.Raw
            || t == OraType.LongRaw
            || t == OraType.Clob
            || t == OraType.Blob;
    }

    public long RowsRead { get; set; }

    public string? Problem { get; set; }
}
