/*
 * Holds record length, byte offsets, counts, a format flag and field list for a table file, set
 * through init accessors.
 */
using System.Collections.Generic;

namespace WellaRio.Oracle.Dbase;

public sealed class DbfLayout
{
    public int RecordLength { get; init; }
    public long FirstRecord { get; init; }
    public long RecordsEnd { get; init; }
    public long TrailerBytes { get; init; }
    public long LostRecordsEstimate { get; init; }
    public bool LooksVisualFoxPro { get; init; }

    /// <summary>
    /// Callers add fields to this list after construction.
    /// </summary>
    public List<DbfField> Fields { get; } = [];
}
