using WellaRio.Oracle.Blocks;

namespace WellaRio.Oracle.Storage;

/// <summary>
/// What we counted in one file, in file order.
/// </summary>
public sealed class FileScanResult
{
    /// <summary>
    /// The six counts are disjoint, so Total is every block seen once and Damaged is Total less
    /// Good and Empty.
    /// </summary>
    public long Good { get; internal set; }
    public long Empty { get; internal set; }
    public long ChecksumMismatch { get; internal set; }
    public long Misplaced { get; internal set; }
    public long Fractured { get; internal set; }
    public long NotOracle { get; internal set; }
    public long Total => Good + Empty + ChecksumMismatch + Misplaced + Fractured + NotOracle;
    public long Damaged => ChecksumMismatch + Misplaced + Fractured + NotOracle;

    /// <summary>
    /// The bad or unreadable blocks in file order - empty blocks aside, these are
    /// the ones the technician wants to see. A broken file has a lot of them, so
    /// consecutive bad blocks of the same kind are merged into one range rather
    /// than a block each.
    /// </summary>
    public List<DamageRun> DamageRuns => damageRuns;

    /// <summary>The cap was reached and later damage is not listed.</summary>
    public bool DamageRunsTruncated { get; internal set; }

    /// <summary>Block counts by the first byte of the block, for the summary.</summary>
    public long[] TypeCounts => typeCounts;

    /// <summary>
    /// Good and Empty only bump a count; every other state also extends or opens a damage run.
    /// Blocks must arrive in rising order or runs will not merge.
    /// </summary>
    internal void Add(BlockState state, uint number)
    {
        switch (state)
        {
            case BlockState.Good: Good++; return;
            case BlockState.Empty: Empty++; return;
            case BlockState.ChecksumMismatch: ChecksumMismatch++; break;
            case BlockState.Misplaced: Misplaced++; break;
            case BlockState.Fractured: Fractured++; break;
            default: NotOracle++; break;
        }
        if (damageRuns.Count > 0)
        {
            var last = damageRuns[^1];
            // A run grows only when the state matches and the block directly follows it, so blocks
            // 10, 11, 12 all Fractured become one run of Start 10, Count 3.
            if (last.State == state && last.Start + last.Count == number)
            {
                damageRuns[^1] = last with { Count = last.Count + 1 };
                return;
            }
        }
        // The cap counts runs, not blocks, and growing the last run is still allowed once it is
        // reached; only new runs are dropped.
        if (damageRuns.Count >= MaxDamageRuns) { DamageRunsTruncated = true; return; }
        damageRuns.Add(new DamageRun(number, 1, state));
    }

    private readonly List<DamageRun> damageRuns = new();
    private readonly long[] typeCounts = new long[256];

    /// <summary>
    /// More than this many bad blocks in one file and the list stops growing -
    /// memory beats completeness for a file that is already past saving.
    /// </summary>
    public const int MaxDamageRuns = 100_000;
}
