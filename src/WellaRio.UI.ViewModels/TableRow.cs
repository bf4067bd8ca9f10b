using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// One candidate in the table picker. Every change of its check box is reported to the owning view model.
/// </summary>
public sealed class TableRow : ObservableObject
{
    private readonly Action<TableRow> checkedChanged;
    private bool check;
    private readonly OraTable table;
    private readonly string? kindLabel, suffix;
    private readonly long blockCount;
    private readonly string size;

    public TableRow(OraTable table, long blocks, int blockSize, Action<TableRow> checkedChanged, string? kind = null, string? nameSuffix = null)
    {
        this.kindLabel = kind;
        this.suffix = nameSuffix;
        this.table = table;
        this.blockCount = blocks;
        // A zero block count shows a blank size instead of "0 B"; blocks times blockSize is
        // computed as long, so large tables do not overflow.
        size = blocks == 0 ? "" : ByteSize.Format(blocks * blockSize);
        this.checkedChanged = checkedChanged;
    }

    public OraTable Table => table;
    public string Owner => Table.Owner;
    /// <summary>
    /// With a null suffix this concatenation yields the display name alone.
    /// </summary>
    public string Name => Table.DisplayName + suffix;
    public long Blocks => blockCount;
    public string Size => size;
    /// <summary>
    /// Columns marked unused are left out of the count even when listed as visible.
    /// </summary>
    public int Columns => Table.Visible.Count(c => !c.Unused);
    /// <summary>
    /// A negative StatRows means no statistics, shown as blank.
    /// </summary>
    public string StatRows => Table.StatRows < 0 ? "" : Table.StatRows.ToString("N0");

    /// <summary>
    /// An explicit kind label wins; otherwise the first matching flag in this order decides, so a
    /// dropped partitioned table reads as partitioned.
    /// </summary>
    public string Kind => kindLabel ??
        (Table.DefinitionLost ? Strings.KindDefinitionLost
         : Table.OriginalName is not null ? Strings.KindRecyclebin
         : Table.IsIot ? Strings.KindIot
         : Table.IsClustered ? Strings.KindClustered
         : Table.Partitions.Count > 0 ? Strings.Fmt(Strings.KindPartitioned, Table.Partitions.Count)
         : Table.Dropped ? Strings.KindDropped
         : Strings.KindHeap);

    /// <summary>Setting it notifies the owner when the value changes.</summary>
    public bool IsChecked
    {
        get => check;
        // The owner is called only on a real change, so reassigning the same value is silent.
        set { if (Set(ref check, value)) checkedChanged(this); }
    }

    /// <summary>Sets the check box without notifying the owner.</summary>
    internal void SetChecked(bool v)
    {
        if (check == v) return;
        check = v;
        // The UI is still notified so the check box redraws, but checkedChanged is skipped, which
        // lets the owner set many rows without feedback loops.
        OnPropertyChanged(nameof(IsChecked));
    }
}

/// <summary>A row filter offered in a picker, shown by its title.</summary>
public sealed record RowsChoice(RowFilter Filter, string Title)
{
    public override string ToString() => Title;
}
