using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace WellaRio.Oracle.Storage;

/// <summary>
/// A *database*: one or more <see cref="OraDataFile"/>s that all carry the
/// same (DBID, container-DBID, con_id) header stamp, together with the
/// block map built across those files.
/// </summary>
public sealed class OraDatabase : IDisposable {
    public IReadOnlyList<OraDataFile> Files => _files;
    public BlockMap? Map { get; private set; }

    /// <summary>Files that could not be opened (skipped, with the reason).</summary>
    public List<(string Path, string Reason)> Rejected { get; } = [];

    private readonly List<OraDataFile> _files = [];
    private string _name = "database";

    public static OraDatabase Open(IEnumerable<string> paths) {
        var db = new OraDatabase();
        foreach (var p in paths) {
            // Only I/O, format and access errors reject a file; any other exception ends the whole
            // open.
            try { db._files.Add(OraDataFile.Open(p)); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { db.Rejected.Add((p, ex.Message)); }
        }
        return db;
    }

    /// <summary>A display label for the database.</summary>
    public string Name { get => _name; set => _name = value; }

    /// <summary>
    /// Opens a set of datafiles and splits them into the databases they
    /// actually belong to (by header identity), each with its own block map.
    /// Files whose headers cannot be read are grouped by their folder and
    /// added to the database holding the most files from that folder, or
    /// to a new database named after the folder when there is none.
    /// </summary>
    public static List<OraDatabase> OpenGrouped(IEnumerable<string> paths, List<(string Path, string Reason)>? rejected = null) {
        var opened = Open(paths);
        rejected?.AddRange(opened.Rejected);

        var groups = new Dictionary<(uint, uint, uint), OraDatabase>();
        var unknown = new List<OraDataFile>();
        foreach (var f in opened.Files) {
            var h = f.Header;
            if (h is null) { unknown.Add(f); continue; }
            var key = (h.DbId, h.ContainerDbId, h.ContainerId);
            if (!groups.TryGetValue(key, out var db)) {
                groups[key] = db = new OraDatabase {
                    Name = h.ContainerId switch {
                        0 => h.DbName,
                        1 => h.DbName + UiStrings.SuffixRootCdb,
                        2 => h.DbName + UiStrings.SuffixSeedPdb,
                        _ => $"{h.DbName} [PDB {h.ContainerId} · {Path.GetFileName(Path.GetDirectoryName(f.Path))}]",
                    },
                };
            }
            db._files.Add(f);
        }
        if (unknown.Count > 0) {
            // Files with no readable header are grouped by folder, ignoring case; a file with no
            // folder falls into a shared fallback group.
            foreach (var g in unknown.GroupBy(c => Path.GetDirectoryName(c.Path) ?? UiStrings.NoFolderGroupKey, StringComparer.OrdinalIgnoreCase)) {
                // Bucket by the folder they came from rather than one bucket for everything.
                var bucket = groups.Values
                    .Select(b => (Db: b, Match: b._files.Count(c => string.Equals(Path.GetDirectoryName(c.Path), g.Key, StringComparison.OrdinalIgnoreCase))))
                    .Where(x => x.Match > 0)
                    .OrderByDescending(x => x.Match)
                    .Select(x => x.Db)
                    .FirstOrDefault();
                if (bucket is null) {
                    bucket = new OraDatabase { Name = Path.GetFileName(g.Key) is { Length: > 0 } n ? n : UiStrings.DefaultDatabaseName };
                    // Folder-only groups get keys with DBID 0 and the top bit of con_id set, so
                    // they never collide with a real header stamp or with each other.
                    groups[(0, 0, 0x80000000u + (uint)groups.Count)] = bucket;
                }
                bucket._files.AddRange(g);
            }
        }
        // The files now belong to the grouped databases; clearing the list keeps a later Dispose
        // of the temporary database from closing them.
        opened._files.Clear();
        return [.. groups.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Adding a file makes the current block map stale, so it is dropped and must be rebuilt.
    /// </summary>
    public void Add(OraDataFile file) { _files.Add(file); Map = null; }

    /// <summary>
    /// The SYSTEM datafile of this database. Prefers the SYSTEM file with
    /// relative file number 1, then any file of the SYSTEM tablespace, then
    /// a file with a damaged header whose relative file number is 1.
    /// </summary>
    public OraDataFile? SystemFile =>
        _files.FirstOrDefault(c => c.TsNo == 0 && c.RelFileNo == 1)
        ?? _files.FirstOrDefault(c => c.TsNo == 0)
        ?? _files.FirstOrDefault(c => c.HeaderDamaged && c.RelFileNo == 1);

    public BlockMap Scan(IProgress<ScanProgress>? progress = null, CancellationToken cancel = default,
        int parallelFiles = 2, int readBytes = 4 << 20) {
        Map = BlockScanner.Scan(_files, progress, cancel, parallelFiles, readBytes);
        return Map;
    }

    /// <summary>
    /// Restores a previously-written map when the datafile set still matches
    /// one; otherwise scans and (re)writes the cache. Returns true on a cache
    /// hit.
    /// </summary>
    public bool ScanCached(string cacheFolder, IProgress<ScanProgress>? progress = null,
        CancellationToken cancel = default, int parallelFiles = 2, int readBytes = 4 << 20) {
        string cacheFile = Path.Combine(cacheFolder, BlockMapCache.KeyFor(_files));
        // The cache key is derived from the file set and the file count is checked on load, so a
        // changed set of files misses the cache and is scanned again.
        var cached = BlockMapCache.Load(cacheFile, _files.Count);
        if (cached is not null) { Map = cached; return true; }
        Scan(progress, cancel, parallelFiles, readBytes);
        Directory.CreateDirectory(cacheFolder);
        // Map is never null here because Scan has just assigned it.
        BlockMapCache.Save(Map!, cacheFile);
        return false;
    }

    /// <summary>
    /// Resolves a dba to a file index and block number. A bigfile tablespace
    /// matches by tablespace number and uses the whole dba as block number.
    /// Otherwise a file matching both the relative file number and the
    /// tablespace wins; a relative file number matched by exactly one file
    /// is the weak case.
    /// </summary>
    public bool Resolve(int tsNo, uint dba, out int fileIndex, out long blockNo) {
        fileIndex = -1; blockNo = 0;
        // The top 10 bits of a dba are the relative file number and the low 22 bits the block
        // number, so 0x00C00005 gives file 3, block 5.
        int absRfn = (int)(dba >> 22);
        int weakIdx = -1, weakHits = 0;
        for (int i = 0; i < _files.Count; i++) {
            var f = _files[i];
            if (f.BigFile) {
                // A bigfile tablespace has one file, so the whole 32-bit dba is the block number;
                // a block past the file's end still sets the index but returns false.
                if (tsNo >= 0 && f.TsNo == tsNo) { fileIndex = i; blockNo = dba; return blockNo < f.BlockCount; }
                continue;
            }
            if (f.RelFileNo != absRfn) continue;
            if (tsNo >= 0 && f.TsNo == tsNo) { fileIndex = i; blockNo = dba & 0x3FFFFF; return blockNo < f.BlockCount; }
            // A file with the right relative file number but another tablespace is only a
            // candidate; it is used later only when no other file shares that number.
            weakIdx = i; ++weakHits;
        }
        // Two or more weak candidates are ambiguous, so nothing is resolved rather than picking
        // one at random.
        if (weakHits == 1) { fileIndex = weakIdx; blockNo = dba & 0x3FFFFF; return blockNo < _files[weakIdx].BlockCount; }
        return false;
    }

    public void Dispose() { foreach (var f in _files) f.Dispose(); _files.Clear(); }
}
