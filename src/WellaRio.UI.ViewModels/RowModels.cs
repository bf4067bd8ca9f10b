using WellaRio.Services;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

/// <summary>One scanned data file — the datafile grid's row.</summary>
public sealed record FileConditionRow(FileCondition File)
{
    public string Name => Path.GetFileName(File.Path);

    /// <summary>
    /// An empty tablespace shows a dash instead of a blank cell.
    /// </summary>
    public string Tablespace => File.Tablespace.Length == 0 ? "—" : File.Tablespace;

    /// <summary>
    /// The byte count is the block count times the block size, e.g. 1,280 blocks of 8,192 bytes
    /// give 10,485,760 bytes.
    /// </summary>
    public string Size => ByteSize.Format(File.Blocks * File.BlockSize);

    public string Good => File.Good.ToString("N0"); 

    public string Empty => File.Empty.ToString("N0");

    public string Damaged => File.Damaged.ToString("N0");

    /// <summary>One decimal and invariant — `39.3%`, never `39,2576034483384115 357%'.</summary>
    public string DamagedShare => (File.DamagedShare * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    public string Verdict => File.Verdict;

    /// <summary>
    /// How bad, as an ordinal — red for damaged, amber for header trouble, green for
    /// good.
    /// </summary>
    public int Severity => File.Damaged > 0 ? (File.Good > 0 ? 1 : 2) : (File.HeaderDamaged ? 1 : 0);
}

/// <summary>One run of damaged blocks — a row of the detail grid beneath the datafiles.</summary>
public sealed record DamageRunRow(string Range, string Blocks, string Size, string What);
