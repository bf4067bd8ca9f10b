using WellaRio.Oracle.Storage;

namespace WellaRio.Services;

/// <summary>
/// One data file as the scan found it: the block counts of its <see cref="FileScanResult"/> with
/// the facts its header gave.
/// </summary>
public sealed class FileCondition
{
    public required string Path { get; init; }

    public required FileScanResult Scan { get; init; }

    /// <summary>The file header, or null when it could not be read.</summary>
    public FileHeaderInfo? Header { get; init; }

    /// <summary>Empty when the tablespace is unknown.</summary>
    public string Tablespace { get; init; } = "";

    public int BlockSize { get; init; }

    public bool HeaderDamaged { get; init; }

    public long Blocks => Scan.Total;

    public long Good => Scan.Good;

    public long Empty => Scan.Empty;

    public long Damaged => Scan.Damaged;

    /// <summary>Damaged blocks as a share of all blocks, 0..1; 0 for a file with no blocks.</summary>
    public double DamagedShare => Blocks == 0 ? 0 : (double)Damaged / Blocks;

    public IReadOnlyList<DamageRun> DamageRuns => Scan.DamageRuns;

    /// <summary>The one-word judgement the grids and reports show.</summary>
    public string Verdict =>
        Damaged == 0 ? (HeaderDamaged ? "Header damaged" : "OK")
        : Good == 0 ? "Unreadable"
        : "Damaged";
}
