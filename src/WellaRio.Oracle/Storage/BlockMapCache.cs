/*
 * Saves a block map together with the per file scan results to a binary file and loads it back.
 * Load returns null whenever the stored header does not match or the file cannot be read, which
 * tells the caller to scan again. A cache file name is derived from the data files' paths, sizes
 * and write times, so any change to those gives a different name.
 */
using System.Security.Cryptography;
using System.Text;

namespace WellaRio.Oracle.Storage;

/// <summary>
/// Remembers a block map and checks it is still valid for these files, which are
/// recovered copies and not touched while the database is open.
/// </summary>
public static class BlockMapCache
{
    private const uint Magic = 0x4D42524F; // "ORBM"
    /// <summary>
    /// Load rejects any file whose stored version differs, so changing the layout Save writes along
    /// with this number makes older cache files read as missing.
    /// </summary>
    private const int Version = 2;
    private const string KeySuffix = ".cache";

    public static string KeyFor(IReadOnlyList<OraDataFile> files)
    {
        var sb = new StringBuilder();
        foreach (var f in files)
        {
            sb.Append(f.Path.ToUpperInvariant()).Append('|').Append(f.Length).Append('|');
            // When a file's write time cannot be read, the key still forms with '?' in its place,
            // but it then no longer changes when that file is written.
            try { sb.Append(File.GetLastWriteTimeUtc(f.Path).Ticks); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { sb.Append('?'); }
            sb.Append('\n');
        }
        // Takes the hex of the first 12 bytes of the SHA-256, which is 24 characters between
        // dump-scan- and .cache; the same files listed in another order give another name.
        return "dump-scan-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())), 0, 12) + KeySuffix;
    }

    public static void Save(BlockMap map, string path)
    {
        // Writing to a side file and then moving it over path means a failure partway through
        // leaves any earlier cache at path untouched.
        var tmp = path + ".tmp";
        using (var w = new BinaryWriter(File.Create(tmp)))
        {
            w.Write(Magic);
            w.Write(Version);
            w.Write(map.Files.Length);
            foreach (var f in map.Files)
            {
                w.Write(f.Good); w.Write(f.Empty); w.Write(f.ChecksumMismatch);
                w.Write(f.Misplaced); w.Write(f.Fractured); w.Write(f.NotOracle);
                w.Write(f.DamageRunsTruncated);
                foreach (var c in f.TypeCounts) w.Write(c);
                w.Write(f.DamageRuns.Count);
                foreach (var d in f.DamageRuns) { w.Write(d.Start); w.Write(d.Count); w.Write((byte)d.State); }
            }
            map.Write(w);
        }
        File.Move(tmp, path, overwrite: true);
    }

    public static BlockMap? Load(string path, int fileCount)
    {
        // A cache that was cut short ends in EndOfStreamException, which is an IOException, so it
        // also yields null.
        try
        {
            if (!File.Exists(path)) return null;
            using var r = new BinaryReader(File.OpenRead(path));
            // Only the header is compared here; the stored counters and runs are not checked
            // against the data files.
            if (r.ReadUInt32() != Magic || r.ReadInt32() != Version || r.ReadInt32() != fileCount) return null;
            var map = new BlockMap(fileCount);
            foreach (var f in map.Files)
            {
                f.Good = r.ReadInt64(); f.Empty = r.ReadInt64(); f.ChecksumMismatch = r.ReadInt64();
                f.Misplaced = r.ReadInt64(); f.Fractured = r.ReadInt64(); f.NotOracle = r.ReadInt64();
                f.DamageRunsTruncated = r.ReadBoolean();
                // Depends on Save having written exactly one count per TypeCounts slot, in the
                // same order.
                for (var i = 0; i < f.TypeCounts.Length; i++) f.TypeCounts[i] = r.ReadInt64();
                var n = r.ReadInt32();
                for (var i = 0; i < n; i++)
                    f.DamageRuns.Add(new DamageRun(r.ReadUInt32(), r.ReadUInt32(), (BlockState)r.ReadByte()));
            }
            map.Read(r);
            return map;
        }
        // A corrupt or unreadable cache is only a cache - these failures mean scan again,
        // and these are the ways a damaged or inaccessible file announces itself.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
