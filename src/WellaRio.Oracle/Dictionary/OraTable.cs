/*
 * OraTable holds the dictionary metadata for one table: Property bit tests classify it, and
 * Sources decides which segments a scan reads. DictRow lets dictionary loaders read row values by
 * column name, returning a fallback or null when a column is absent or null. The Physical column
 * array is cached, so callers must call ColumnsChanged after editing Columns.
 */
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Dictionary;

/// <summary>Streaming-metadata record for one scanned table.</summary>
public sealed class OraTable
{
    /// <summary>
    /// Backing cache for Physical. It stays null until first read and is reset by ColumnsChanged.
    /// </summary>
    private OraColumn[]? _physical;

    public long ObjNo { get; init; }
    public uint DataObj { get; init; }
    public string Owner { get; set; } = "?";
    public string Name { get; set; } = "?";
    public int TsNo { get; init; }
    public uint HeaderFile { get; init; }
    public uint HeaderBlock { get; init; }
    public long ClusterObj { get; init; }
    public int ClusterTab { get; init; }
    public long Property { get; init; }
    public long Flags { get; init; }
    public long StatRows { get; init; } = -1;

    public bool Dropped { get; init; }
    public bool DefinitionLost { get; init; }

    public string? OriginalName { get; set; }
    /// <summary>
    /// Uses OriginalName whenever it is set, otherwise Name.
    /// </summary>
    public string DisplayName => OriginalName ?? Name;

    public List<OraColumn> Columns { get; } = [];
    public List<OraPartition> Partitions { get; } = [];

    public bool IsPartitioned => (Property & 0x20L) != 0;
    public bool IsIot => (Property & 0x40L) != 0;
    public bool IsNested => (Property & 0x2000L) != 0;
    public bool IsTemporary => (Property & 0x400000L) != 0 || (Property & 0x800000L) != 0;
    public bool IsExternal => (Property & 0x80000000L) != 0;
    /// <summary>
    /// The 0x400 bit alone is not enough; ClusterObj must also be non-zero.
    /// </summary>
    public bool IsClustered => ClusterObj != 0 && (Property & 0x400L) != 0;
    public bool IsIotOverflow => (Property & 0x200L) != 0;

    /// <summary>IOT_INDEX (primary-key) segment DATAOBJ.</summary>
    public uint IotIndexDataObj { get; set; }
    public int IotIndexTsNo { get; set; } = -1;
    /// <summary>IOT_DATA (overflow) segment DATAOBJ.</summary>
    public uint IotOverflowDataObj { get; set; }

    public string FullName => Owner + DictionaryText.OwnerSeparator() + Name;

    /// <summary>
    /// Keeps only columns with SegCol above zero, sorted by SegCol, and builds the array once. For
    /// example, SegCols 3, 0 and 1 give [1, 3]. Columns edited after the first read stay invisible
    /// here until ColumnsChanged runs.
    /// </summary>
    public OraColumn[] Physical => _physical ??= Columns
        .Where(static c => c.SegCol > 0)
        .OrderBy(static c => c.SegCol)
        .ToArray();

    /// <summary>
    /// Not cached: it is re-filtered and re-sorted on each enumeration, dropping ColNo 0 and hidden
    /// columns.
    /// </summary>
    public IEnumerable<OraColumn> Visible => Columns
        .Where(static c => c.ColNo > 0 && !c.Hidden)
        .OrderBy(static c => c.ColNo);

    /// <summary>
    /// Call this after adding or removing columns so Physical is rebuilt on its next read.
    /// </summary>
    public void ColumnsChanged() => _physical = null;

    /// <summary>Segments worth scanning: the data segment (or each partition), or, for IOT, the primary-key
    /// index segment + the overflow segment; for a clustered table, the cluster.
    /// Yields the row source and, for a partition, its name.</summary>
    public IEnumerable<(RowSource Source, string? PartitionName)> Sources(uint clusterDataObj = 0)
    {
        // The checks take precedence in this order: clustered, then IOT, then partitioned, then
        // plain. A clustered table scans the caller's clusterDataObj, filtered by ClusterTab.
        if (IsClustered)
        {
            yield return (new RowSource(clusterDataObj, TsNo, ClusterTab), null);
            yield break;
        }
        if (IsIot)
        {
            // An IOT without an index DATAOBJ yields nothing. The overflow segment travels inside
            // the index source rather than as a separate source.
            if (IotIndexDataObj != 0)
                yield return (new RowSource(IotIndexDataObj, IotIndexTsNo, 0, Iot: true, OverflowObj: IotOverflowDataObj), null);
            yield break;
        }
        if (Partitions.Count > 0)
        {
            // Partitions with DataObj 0 are skipped, and the rest are yielded in Position order.
            foreach (var p in Partitions.Where(static c => c.DataObj != 0).OrderBy(static c => c.Position))
                yield return (new RowSource(p.DataObj, p.TsNo), p.Name);
            yield break;
        }
        if (DataObj != 0) yield return (new RowSource(DataObj, TsNo), null);
    }
}

/// <summary>Named-column view over a row for the dictionary loaders: maps a column name to
/// an ordinal and reads values with the core's codecs.</summary>
public readonly ref struct DictRow
{
    private readonly OraRow _row;
    private readonly System.Collections.Generic.Dictionary<string, int> _ordinals;

    /// <summary>
    /// As a ref struct it cannot be stored on the heap, so it lives only for the loader's current
    /// row.
    /// </summary>
    internal DictRow(OraRow row, System.Collections.Generic.Dictionary<string, int> ordinals) { _row = row; _ordinals = ordinals; }

    public OraRow Row => _row;

    /// <summary>
    /// A column name absent from the ordinals counts as null.
    /// </summary>
    public bool IsNull(string column) => !_ordinals.TryGetValue(column, out var i) || _row.IsNull(i);

    public long Long(string column, long fallback = 0) =>
        _ordinals.TryGetValue(column, out var i) && !_row.IsNull(i) ? OraNumber.ToInt64(_row[i], fallback) : fallback;

    /// <summary>
    /// Also returns null when the number does not fit in or convert to Int64.
    /// </summary>
    public long? NullableLong(string column) =>
        _ordinals.TryGetValue(column, out var i) && !_row.IsNull(i) && OraNumber.TryToInt64(_row[i], out var v) ? v : null;

    /// <summary>
    /// Substitutes the unreadable-number text when the column is missing or null, or when ToText
    /// yields null.
    /// </summary>
    public string Number(string column) =>
        _ordinals.TryGetValue(column, out var i) && !_row.IsNull(i) ? OraNumber.ToText(_row[i]) ?? DictionaryText.UnreadableNumber() : DictionaryText.UnreadableNumber();

    /// <summary>
    /// Latin1 maps each byte to one char, so every byte value is kept.
    /// </summary>
    public string? Raw(string column) =>
        _ordinals.TryGetValue(column, out var i) && !_row.IsNull(i) ? System.Text.Encoding.Latin1.GetString(_row[i]) : null;

    public string? Text(string column, System.Text.Encoding charset) =>
        _ordinals.TryGetValue(column, out var i) && !_row.IsNull(i) ? charset.GetString(_row[i]) : null;

    public string? Date(string column)
    {
        // Any value that is not exactly 7 bytes returns null, and so does a failed decode.
        if (!_ordinals.TryGetValue(column, out var i) || _row.IsNull(i) || _row[i].Length != 7) return null;
        System.Text.StringBuilder sb = new(19);
        return OraValue.DateTime7(_row[i], sb) ? sb.ToString() : null;
    }
}
