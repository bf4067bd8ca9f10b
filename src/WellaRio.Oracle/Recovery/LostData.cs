using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Storage;

namespace WellaRio.Oracle.Recovery;

/// <summary>A table whose data segment the dictionary has forgotten, and what survives of it.</summary>
public sealed class LostData
{
    public required OraTable Table { get; init; }

    /// <summary>The orphaned data_object_id; partitions have their own.</summary>
    public required uint DataObj { get; init; }

    /// <summary>The partition this data belongs to, or null for a non-partitioned table.</summary>
    public string? Partition { get; init; }

    public long Blocks { get; init; }
    public LostDataEvidence Evidence { get; init; }

    /// <summary>Fraction of sampled rows that coerce cleanly into the table's columns.</summary>
    public double Fit { get; init; }

    /// <summary>Other definitions the rows may belong to.</summary>
    public List<OraTable> Alternatives { get; } = new();

    /// <summary>The row source for the orphaned object id.</summary>
    public RowSource Source => new(DataObj, -1, 0, false, 0);
}

/// <summary>
/// Finds the data the dictionary has lost: which data_object_ids carry rows, which table
/// each one matches, and which partition it is.
/// </summary>
public sealed class LostDataFinder
{
    private readonly OraDatabase Db;
    private readonly OraDictionary Dict;
    private readonly StructureProbe Probe;
    private readonly Dictionary<uint, ObjectSample> Samples = new();
    private List<uint>? orphans;

    public LostDataFinder(OraDatabase db, OraDictionary dict)
    {
        Db = db;
        Dict = dict;
        Probe = new StructureProbe(db, dict.Charset);
    }

    /// <summary>Data_object_ids backed by blocks but owned by no table the dictionary is aware of.</summary>
    public IReadOnlyList<uint> Orphans
    {
        get
        {
            if (orphans != null) return orphans;
            var owned = Dict.OwnedDataObjects();
            return orphans = Db.Map.TableObjects
                .Where(o => !owned.Contains(o))
                .OrderBy(o => o)
                .ToList();
        }
    }

    public ObjectSample Sample(uint dataObj)
    {
        if (!Samples.TryGetValue(dataObj, out var s))
            Samples[dataObj] = s = Probe.Sample(dataObj, 2000);
        return s;
    }

    // Segment header blocks per (tablespace, file), sorted; built on first use.
    private Dictionary<(int Ts, uint File), uint[]>? SegmentHeaderBlocks;

    private bool InTableSegment(uint dataObj, int ts, uint file, uint block)
    {
        // Block 0 never holds a segment header, so a zero header address never matches.
        if (block == 0) return false;
        SegmentHeaderBlocks ??= Dict.SegmentHeaders(default)
            .GroupBy(h => (h.TsNo, h.File))
            .ToDictionary(g => g.Key, g => g.Select(h => h.Block).Distinct().OrderBy(b => b).ToArray());
        return SegmentHeaderBlocks.TryGetValue((ts, file), out var starts)
               // The run must start after a segment header of this file, within 2048 blocks.
               && Db.Map.TableBlocks(dataObj).Any(r =>
                   {
                       var f = Db.Files[r.File];
                       // A file of unknown tablespace (-1) is not excluded by tablespace; it must
                       // still match the file number unless it is bigfile.
                       if ((f.TsNo >= 0 && f.TsNo != ts) || !(f.BigFile || f.RelFileNo == file)) return false;
                       if (r.Start + r.Count <= block) return false;   // its extent ends before the header
                       var from = Math.Max(r.Start, block + 1);
                       var i = Array.BinarySearch(starts, from);
                       // The complement of a miss gives the insertion point; one less is the
                       // nearest header at or before the run start.
                       if (i < 0) i = ~i - 1;                          // the last header starting at or before it
                       // The nearest header before the run must be this table's own, so a header
                       // of another segment in between rejects the match.
                       return i >= 0 && starts[i] == block && from - block <= 2048;
                   });
    }

    /// <summary>
    /// Orphans that were once this table's data: they fit the table's columns and lie
    /// behind one of its segment headers.
    /// </summary>
    public List<LostData> FindTruncated(OraTable table)
    {
        var results = new List<LostData>();
        if (table.IsClustered || table.IsIot) return results;

        var parts = table.Partitions.Count > 0
            ? table.Partitions.Select(p => (p.DataObj, p.TsNo, p.HeaderFile, p.HeaderBlock, p.Name)).ToList()
            : new List<(uint DataObj, int TsNo, uint HeaderFile, uint HeaderBlock, string? Name)> { (table.DataObj, table.TsNo, table.HeaderFile, table.HeaderBlock, null) };

        foreach (var o in Orphans)
        {
            var s = Sample(o);
            if (s.SampledRows == 0) continue;
            if (Probe.Fit(table, s) < 0.98) continue;
            // An orphan id must be lower than the current data_object_id, since truncation assigns
            // a new, higher one.
            var part = parts.FirstOrDefault(p => o < p.DataObj && InTableSegment(o, p.TsNo, p.HeaderFile, p.HeaderBlock));
            // A default tuple has DataObj 0, meaning no partition matched.
            if (part.DataObj == 0) continue;
            results.Add(new LostData
            {
                Table = table,
                DataObj = o,
                Partition = part.Name,
                Blocks = s.Blocks,
                Evidence = LostDataEvidence.SameSegment,
                Fit = Probe.Fit(table, s),
            });
        }
        return results;
    }

    /// <summary>TRUNCATE survivors for every table in the dictionary.</summary>
    public List<LostData> FindAllTruncated(CancellationToken cancel = default)
    {
        var results = new List<LostData>();
        if (Orphans.Count == 0) return results;
        // Only tables with the table or a partition in a tablespace holding orphans are checked.
        var orphanTs = Orphans.Select(o => Sample(o).TsNo).ToHashSet();
        foreach (var table in Dict.Tables)
        {
            cancel.ThrowIfCancellationRequested();
            if (table.Partitions.Count > 0
                ? !table.Partitions.Any(p => orphanTs.Contains(p.TsNo))
                : !orphanTs.Contains(table.TsNo)) continue;
            results.AddRange(FindTruncated(table));
        }
        return results;
    }

    /// <summary>
    /// Dropped tables whose data is still an orphan, then every remaining orphan with a
    /// structure synthesized from its blocks.
    /// </summary>
    public List<LostData> FindDropped(CancellationToken cancel = default)
    {
        var results = new List<LostData>();
        // Truncated matches are claimed first, so a dropped table or synthesized structure never
        // reports the same data again.
        var done = FindAllTruncated(cancel).Select(r => r.DataObj).ToHashSet();
        var orphans = Orphans.ToHashSet();

        foreach (var table in Dict.FindDroppedTables(cancel))
        {
            // done.Add also stops two dropped-table records sharing one data_object_id from both
            // being reported.
            if (table.DataObj == 0 || !orphans.Contains(table.DataObj) || !done.Add(table.DataObj)) continue;
            var s = Sample(table.DataObj);
            results.Add(new LostData
            {
                Table = table,
                DataObj = table.DataObj,
                Blocks = s.Blocks,
                Evidence = LostDataEvidence.DictionaryRecord,
                Fit = Probe.Fit(table, s),
            });
        }

        foreach (var o in Orphans)
        {
            cancel.ThrowIfCancellationRequested();
            if (done.Contains(o)) continue;

            var s = Sample(o);
            // Orphans with no sampled rows or no columns are skipped, since no structure can be
            // inferred from them.
            if (s.SampledRows == 0 || s.MaxColumns == 0) continue;
            results.Add(new LostData
            {
                Table = StructureProbe.Synthesize(s, "ORPHAN"),
                DataObj = o,
                Blocks = s.Blocks,
                Evidence = LostDataEvidence.StructureOnly,
                Fit = 1,
            });
        }

        return results;
    }
}
