using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;

namespace WellaRio.Services;

/// <summary>
/// One table of an export. <paramref name="Sources"/> narrows the read to given segments (lost
/// data), null reads every segment the table has; <paramref name="NameSuffix"/> is appended to
/// the output file name; <paramref name="Kind"/> is how the summary labels the item.
/// </summary>
public sealed record ExportItem(
    OraTable Table,
    RowFilter Filter,
    IReadOnlyList<RowSource>? Sources,
    string? NameSuffix,
    string Kind);
