/*
 * Collects the outcome of exporting one table: output file, row, block, LOB and loss counters, an
 * error and a caveat, with Clean derived from them.
 */
using WellaRio.Oracle.Dictionary;

namespace WellaRio.Oracle.Export;

public sealed class TableExportResult
{
    public required OraTable Table { get; init; }
    public string? OutputFile { get; set; }
    public long Rows { get; set; }
    public long DeletedRows { get; set; }
    public long PartialRows { get; set; }
    public long Blocks { get; set; }
    public long UnreadableBlocks { get; set; }
    public long CompressedBlocksSkipped { get; set; }
    public long BadRowSlots { get; set; }
    public long InvalidValues { get; set; }
    public long LobsRead { get; set; }
    public long LobsFailed { get; set; }
    public long RejectedRows { get; set; }
    public List<string> LoadProblems { get; } = [];
    public long SkippedBytes { get; set; }
    public long Resyncs { get; set; }
    /// <summary>
    /// -1 means no expected count, so Clean skips the row comparison; otherwise it must equal Rows,
    /// so 100 expected with 98 read makes Clean false.
    /// </summary>
    public long ExpectedRows { get; set; } = -1;

    public string? Caveat { get; set; }
    public string? Error { get; set; }

    public TimeSpan Elapsed { get; set; }

    /// <summary>
    /// DeletedRows, Blocks, LobsRead, Resyncs and LoadProblems do not affect Clean.
    /// </summary>
    public bool Clean => Error is null && UnreadableBlocks == 0 && CompressedBlocksSkipped == 0
        && PartialRows == 0 && BadRowSlots == 0 && InvalidValues == 0 && LobsFailed == 0
        && RejectedRows == 0 && SkippedBytes == 0 && (ExpectedRows < 0 || ExpectedRows == Rows) && Caveat is null;
}
