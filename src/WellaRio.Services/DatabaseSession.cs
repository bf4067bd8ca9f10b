using System.Text;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.DataPump;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;
using WellaRio.Oracle.Recovery;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

namespace WellaRio.Services;

/// <summary>
/// One open source: a set of data files read as one database (scanned, with its dictionary when
/// that can be read), or a Data Pump dump. Everything the pages show of the source goes through
/// here: the tables, their previews and LOBs, the condition of the files.
/// </summary>
public sealed class DatabaseSession : IDisposable
{
    private readonly List<OraTable> _tables = [];
    private readonly List<string> _warnings = [];
    private readonly Dictionary<OraTable, DumpTable> _streams = new();
    private List<FileCondition>? _conditions;
    private LostDataFinder? _finder;

    private DatabaseSession(string name, IReadOnlyList<string> sourcePaths)
    {
        Name = name;
        SourcePaths = sourcePaths;
    }

    public string Name { get; }

    public bool IsDump => Dump != null;

    public SessionState State { get; private set; } = SessionState.Opened;

    /// <summary>The database of the data files; null for a dump.</summary>
    public OraDatabase? Db { get; private set; }

    /// <summary>The dump file; null for data files.</summary>
    public DumpFile? Dump { get; private set; }

    /// <summary>Reads and exports the tables of the data files; null for a dump.</summary>
    public TableExporter? Exporter { get; private set; }

    /// <summary>Reads and exports the tables of the dump; null for data files.</summary>
    public DumpExporter? DumpExporter { get; private set; }

    /// <summary>
    /// The dictionary of the data files; when it could not be read, a stand-in that knows only
    /// the character set (see <see cref="DictionaryProblem"/>). Null for a dump.
    /// </summary>
    public OraDictionary? Dictionary { get; private set; }

    /// <summary>True when table definitions are known: a readable dictionary, or a dump, which carries its own.</summary>
    public bool HasDictionary => IsDump || Dictionary is { Available: true };

    /// <summary>Why the dictionary could not be read; null when it was.</summary>
    public string? DictionaryProblem { get; private set; }

    public string CharsetName => (IsDump ? Dump!.CharsetName : Dictionary?.CharsetName) ?? "";

    public long TotalBytes => IsDump ? Dump!.Length : Db!.Files.Sum(f => f.Length);

    public int BlockSize => IsDump ? DumpFile.BlockSize : Db!.Files[0].BlockSize;

    /// <summary>The paths the session was opened from; output must stay away from their folders.</summary>
    public IReadOnlyList<string> SourcePaths { get; }

    public IReadOnlyList<OraTable> Tables => _tables;

    /// <summary>What the open left out or found doubtful, for the status line.</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>Looks for truncated and dropped tables; data files only.</summary>
    public LostDataFinder Finder => _finder ??= new LostDataFinder(Db!, Dictionary!);

    /// <summary>
    /// Opens <paramref name="paths"/>: a single Data Pump dump, or data files grouped into their
    /// database (the largest group is taken), scanned with the block-map cache in
    /// <paramref name="scanCacheFolder"/>. <paramref name="progress"/> gets a fraction 0..1 and
    /// a message.
    /// </summary>
    /// <exception cref="InvalidDataException">Nothing among the paths could be opened.</exception>
    public static DatabaseSession Open(IReadOnlyList<string> paths, string scanCacheFolder,
        Action<double, string>? progress = null, CancellationToken cancel = default)
    {
        if (paths.Count == 0)
            throw new InvalidDataException("No Oracle data file or dump was found among the chosen files.");
        if (paths.Count == 1 && IsDumpFile(paths[0]))
            return OpenDump(paths[0], progress, cancel);
        return OpenFiles(paths, scanCacheFolder, progress, cancel);
    }

    private static bool IsDumpFile(string path)
    {
        using var source = new FileByteSource(path);
        return DumpFile.LooksLikeDump(source);
    }

    private static DatabaseSession OpenDump(string path, Action<double, string>? progress, CancellationToken cancel)
    {
        var dump = DumpFile.Open(path);
        var session = new DatabaseSession(Path.GetFileName(path), [path]) { Dump = dump };
        try
        {
            dump.Scan(progress, cancel);
        }
        catch
        {
            session.Dispose();
            throw;
        }

        session.DumpExporter = new DumpExporter(dump);
        foreach (var t in dump.Tables)
        {
            session._tables.Add(t.Table);
            session._streams.TryAdd(t.Table, t);
        }

        session._warnings.AddRange(dump.Warnings);
        session.State = SessionState.Ready;
        return session;
    }

    private static DatabaseSession OpenFiles(IReadOnlyList<string> paths, string scanCacheFolder,
        Action<double, string>? progress, CancellationToken cancel)
    {
        var rejected = new List<(string Path, string Reason)>();
        var databases = OraDatabase.OpenGrouped(paths, rejected);
        if (databases.Count == 0)
            throw new InvalidDataException(rejected.Count == 0
                ? "No Oracle data file was found among the chosen files."
                : $"None of the chosen files is a readable Oracle data file ({Path.GetFileName(rejected[0].Path)}: {rejected[0].Reason}).");

        var db = databases.MaxBy(d => d.Files.Count)!;
        var session = new DatabaseSession(db.Name, paths) { Db = db };
        foreach (var (path, reason) in rejected)
            session._warnings.Add($"{Path.GetFileName(path)} was left out: {reason}");
        foreach (var other in databases.Where(d => d != db))
        {
            session._warnings.Add($"{other.Files.Count} file(s) of another database ({other.Name}) were left out.");
            other.Dispose();
        }

        try
        {
            progress?.Invoke(0, $"Scanning {db.Files.Count} file(s)…");
            db.ScanCached(scanCacheFolder, new ScanRelay(progress), cancel);
            progress?.Invoke(0.9, "Reading the dictionary…");
            try
            {
                session.Dictionary = OraDictionary.Load(db, cancel);
                session._warnings.AddRange(session.Dictionary.Warnings);
                session._tables.AddRange(session.Dictionary.Tables);
            }
            catch (Exception e) when (e is InvalidDataException or IOException)
            {
                // Without a dictionary the tables are the data objects the scan found, each with a
                // structure guessed from its rows.
                session.DictionaryProblem = e.Message;
                session.Dictionary = OraDictionary.Unavailable(db, OraCharset.Utf8);
                var probe = new StructureProbe(db, session.Dictionary.Charset);
                foreach (var obj in db.Map!.TableObjects.OrderBy(o => o))
                {
                    cancel.ThrowIfCancellationRequested();
                    var sample = probe.Sample(obj, 200);
                    if (sample.SampledRows > 0 && sample.MaxColumns > 0)
                        session._tables.Add(StructureProbe.Synthesize(sample, "RECOVERED"));
                }
            }

            session.Exporter = new TableExporter(db, session.Dictionary);
        }
        catch
        {
            session.Dispose();
            throw;
        }

        session.State = session.Dictionary.Available ? SessionState.Ready : SessionState.ReadyWithoutDictionary;
        progress?.Invoke(1, $"{session._tables.Count:N0} tables found");
        return session;
    }

    /// <summary>Each data file with its scan counts and header facts; empty for a dump.</summary>
    public IReadOnlyList<FileCondition> FileConditions()
    {
        if (Db?.Map is not { } map) return [];
        return _conditions ??= Db.Files.Select((f, i) => new FileCondition
        {
            Path = f.Path,
            Scan = map.Files[i],
            Header = f.Header,
            Tablespace = f.TsName,
            BlockSize = f.BlockSize,
            HeaderDamaged = f.HeaderDamaged,
        }).ToList();
    }

    /// <summary>The blocks the table's rows occupy: its segments' blocks, or a dump stream's 4 KiB blocks.</summary>
    public long BlocksOf(OraTable table)
    {
        if (StreamOf(table) is { } stream)
            return (stream.Bytes + DumpFile.BlockSize - 1) / DumpFile.BlockSize;
        if (Db?.Map is not { } map || Dictionary == null) return 0;
        return Dictionary.Sources(table).Sum(s => map.BlockCount(s.Source.DataObj));
    }

    /// <summary>The dump stream holding the table's rows; null for data files.</summary>
    public DumpTable? StreamOf(OraTable table) => _streams.GetValueOrDefault(table);

    /// <summary>
    /// The first <paramref name="maxRows"/> rows the filter lets through, as text; LOBs only
    /// previewed. A read error keeps the rows so far and becomes the preview's Problem.
    /// </summary>
    public TablePreview Preview(OraTable table, int maxRows, RowFilter filter,
        IEnumerable<RowSource>? sources = null, CancellationToken cancel = default)
    {
        var columns = table.Visible.Where(c => !c.Unused).ToArray();
        var preview = new TablePreview
        {
            Columns = columns.Select(c => c.Name).ToArray(),
            ColumnTypes = columns.Select(c => c.Type).ToArray(),
        };
        try
        {
            ReadRows(table, filter, sources, new LobOptions { MemoryLimit = 64 * 1024, PreviewOnly = true }, cancel, v =>
            {
                if (preview.Rows.Count == maxRows)
                {
                    preview.Truncated = true;
                    return false;
                }

                var cells = new string[v.Kind.Length];
                for (var i = 0; i < cells.Length; i++)
                    cells[i] = v.Kind[i] == ValueKind.Null ? null : v.LobFile[i] ?? v.Text[i].ToString();
                preview.Rows.Add(cells);
                preview.RowNotes.Add(v.Deleted ? "deleted" : v.Partial ? "incomplete" : "");
                preview.RowsRead++;
                return true;
            });
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            preview.Problem = e.Message;
        }

        return preview;
    }

    /// <summary>
    /// Reads one value whole: the cell at <paramref name="column"/> of the
    /// <paramref name="row"/>-th row the filter lets through (as in <see cref="Preview"/>).
    /// Text comes back as UTF-8, binary as its bytes. Null, with the reason in
    /// <paramref name="problem"/>, when there is nothing to show; an incomplete value comes back
    /// with a problem too.
    /// </summary>
    public byte[]? ReadLob(OraTable table, int row, int column, out string? problem,
        RowFilter filter = RowFilter.All, IEnumerable<RowSource>? sources = null, CancellationToken cancel = default)
    {
        byte[]? bytes = null;
        string? why = $"Row {row + 1} was not found again.";
        var seen = 0;
        try
        {
            ReadRows(table, filter, sources, new LobOptions(), cancel, v =>
            {
                if (seen++ < row) return true;
                if (column < 0 || column >= v.Kind.Length)
                {
                    why = $"The table has no column {column + 1}.";
                    return false;
                }

                var text = v.Text[column].ToString();
                why = null;
                switch (v.Kind[column])
                {
                    case ValueKind.Null:
                        why = "The value is NULL.";
                        break;
                    case ValueKind.Invalid:
                        why = "The value could not be read: " + text;
                        break;
                    case ValueKind.Binary:
                        bytes = Convert.FromHexString(text);
                        break;
                    default:
                        bytes = Encoding.UTF8.GetBytes(text);
                        break;
                }

                if (bytes != null && v.Partial)
                    why = "The value is incomplete: part of it could not be read.";
                return false;
            });
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            why = e.Message;
        }

        problem = why;
        return bytes;
    }

    /// <summary>Streams the table's rows to <paramref name="onRow"/> until it returns false.</summary>
    private void ReadRows(OraTable table, RowFilter filter, IEnumerable<RowSource>? sources, LobOptions lobs,
        CancellationToken cancel, Func<RowValues, bool> onRow)
    {
        void Each(RowValues v)
        {
            if (!onRow(v)) throw new Stop();
        }

        try
        {
            if (StreamOf(table) is { } stream)
                DumpExporter!.Read(stream, Each, lobs, cancel);
            else
                Exporter?.Read(table, filter, Each, lobs, cancel, sources);
        }
        catch (Stop)
        {
        }
    }

    public void Dispose()
    {
        State = SessionState.Closed;
        Db?.Dispose();
        Dump?.Dispose();
    }

    /// <summary>Enough reading stops here; thrown out of the row callback.</summary>
    private sealed class Stop : Exception
    {
    }

    /// <summary>Passes scan progress on at once, on the scanning thread, as 0..0.9 of the open.</summary>
    private sealed class ScanRelay(Action<double, string>? progress) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) =>
            progress?.Invoke(0.9 * value.BytesDone / Math.Max(1, value.BytesTotal),
                $"Scanning {Path.GetFileName(value.CurrentFile)}…");
    }
}
