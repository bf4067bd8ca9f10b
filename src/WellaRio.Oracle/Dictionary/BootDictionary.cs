namespace WellaRio.Oracle.Dictionary;

/// <summary>One column of a bootstrap table: its name and type id.</summary>
public sealed record BootColumn(string Name, int Type);

/// <summary>One table or cluster, for data recovery only.</summary>
public sealed class BootObject
{
    public required string Name { get; init; }
    public required bool IsCluster { get; init; }
    public required long ObjNo { get; init; }
    public required IReadOnlyList<BootColumn> Columns { get; init; }
    /// <summary>Parent cluster name.</summary>
    public string Cluster { get; init; }
    /// <summary>Cluster key position: <c>key_no</c> for a cluster-key column, <c>tabkey_no</c>
    /// for a plain cluster table, <c>CLUSTERNO+1</c> for a hash table, 0 for a heap.</summary>
    public int TabNo { get; init; }
    /// <summary>
    /// An empty key list leaves PhysicalOrder in plain declared order.
    /// </summary>
    public IReadOnlyList<string> ClusterKey { get; init; } = [];

    /// <summary>
    /// Column order as Oracle stores fetched rows: cluster-key columns in key order,
    /// then the rest in declared order.
    /// </summary>
    public string[] PhysicalOrder()
    {
        // Ordinal comparison means key names must match column names exactly, including case.
        var key = new HashSet<string>(ClusterKey, StringComparer.Ordinal);
        // A key column is listed only once: it is dropped from the declared part, so {A,B,C} with
        // key [C] gives C, A, B.
        return [.. ClusterKey, .. Columns.Select(c => c.Name).Where(n => !key.Contains(n))];
    }
}
