using System.Text;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Lobs;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Dictionary;

/// <summary>
/// The data dictionary as recorded in the datafiles, read through the bootstrap with
/// <see cref="TableReader"/>: users, objects, tables and their columns, the charset from the
/// database properties, tablespaces, partitions, lob locators, IOT indexes and original
/// table names.
///
/// <para>Fails soft. When the bootstrap cannot be read, <see cref="Unavailable"/> keeps what
/// the file headers gave for the charset, and <see cref="Available"/> says so.</para>
/// </summary>
public sealed class OraDictionary
{
    private readonly OraDatabase _db;
    private readonly TableReader  _reader;
    private readonly Dictionary<long, OraTable> _tablesByObj = new();
    private readonly Dictionary<(long Owner, string Name), OraTable> _tablesByName = new();
    private readonly Dictionary<long, string>    _users = new();
    private readonly Dictionary<long, OraObject> _objects = new();
    private readonly List<OraTable>              _tables = [];
    private readonly Dictionary<int, (string Name, int DbBlocks)> _tablespaces = new();
    private readonly Dictionary<string, string> _properties = new(StringComparer.OrdinalIgnoreCase);

    private string     _charsetName = "";
    private string     _nationalCharsetName = "";
    private Encoding   _charset = OraCharset.Utf8;
    private Encoding   _nationalCharset = OraCharset.Utf16Be;
    private readonly List<string> _warnings = [];

    // LOB locators by (table, internal column) - rows carry the id, this turns it into what
    // stores it.
    private readonly Dictionary<(long TableObj, int IntCol), OraLob> _lobs = new();

    private OraDictionary(OraDatabase db, Bootstrap? boot)
    {
        _db = db;
        _reader = new TableReader(db);
        Boot = boot;
    }

    /// <summary>
    /// The bootstrap the dictionary is read from.
    /// </summary>
    public Bootstrap? Boot { get; }

    /// <summary>False when the dictionary could not be read.</summary>
    public bool Available => Boot != null;

    // ---- the no-dictionary fallback ----

    /// <summary>
    /// No dictionary could be read. <paramref name="charset"/> comes from the file headers.
    /// </summary>
    public static OraDictionary Unavailable(OraDatabase db, Encoding charset,
        Encoding? nationalCharset = null)
    {
        var d = new OraDictionary(db, null)
        {
            Charset = charset, CharsetName = charset.WebName,
        };
        // Without a national charset, the UTF-16BE default stays.
        if (nationalCharset != null)
        {
            d.NationalCharset = nationalCharset;
        }

        return d;
    }

    public Dictionary<long, string>              Users       => _users;
    public Dictionary<long, OraObject>           Objects     => _objects;
    public List<OraTable>                        Tables      => _tables;
    public Dictionary<int, (string Name, int DbBlocks)> Tablespaces => _tablespaces;
    public Dictionary<string, string>            Properties  => _properties;
    public string   CharsetName        {get => _charsetName; private set => _charsetName = value;}
    public string   NationalCharsetName {get => _nationalCharsetName; private set => _nationalCharsetName = value;}
    public Encoding Charset            {get => _charset; private set => _charset = value;}
    public Encoding NationalCharset    {get => _nationalCharset; private set => _nationalCharset = value;}
    public List<string> Warnings       => _warnings;

    /// <summary>The locator for one column, from LOB$ - rows do not carry which table or column
    /// they belong to, so queries that need that go through here.</summary>
    public OraLob? Lob(long tableObj, int intCol) =>
        _lobs.GetValueOrDefault((tableObj, intCol));

    public IReadOnlyCollection<OraLob> Lobs => _lobs.Values;

    public OraTable? Table(long objNo) => _tablesByObj.GetValueOrDefault(objNo);

    /// <summary>By owner (matched case-insensitively on account name) and bare table name.
    /// Null when no such table exists.</summary>
    public OraTable? Table(string owner, string name)
    {
        // If several accounts differ only by case, the first one enumerated is used.
        var u = Users.FirstOrDefault(kv => string.Equals(kv.Value, owner,
            StringComparison.OrdinalIgnoreCase));
        // When no user matches, FirstOrDefault returns the default pair, whose Value is null.
        return u.Value == null ? null : _tablesByName.GetValueOrDefault((u.Key, name));
    }

    /// <summary>
    /// The data object of the cluster a clustered table's rows live in; 0 for an unclustered
    /// table or an unknown cluster.
    /// </summary>
    public uint ClusterDataObj(OraTable table)
    {
        if (!table.IsClustered || !Objects.TryGetValue(table.ClusterObj, out var cluster))
        {
            return 0;
        }

        return cluster.DataObj;
    }

    /// <summary>
    /// Every (row source, location) from <see cref="OraTable.Sources"/>, keyed by the cluster
    /// where the table has one.
    /// </summary>
    public IEnumerable<(RowSource Source, string Location)> Sources(OraTable table) =>
        table.Sources(ClusterDataObj(table));

    // ---- loading ----

    /// <summary>
    /// Opens the dictionary through the bootstrap of the system-tablespace file.
    /// </summary>
    public static OraDictionary Load(OraDatabase db, CancellationToken cancel = default)
    {
        if (db.Map == null)
        {
            // Precondition: Map must be built, and the definition-lost pass below also reads
            // through it.
            throw new InvalidOperationException("Build the GRAND map first - the dictionary is located through the first bootstrap block.");
        }

        var file0 = db.SystemFile ?? throw new InvalidDataException("No system-tablespace file - the bootstrap may be lost; try an earlier backup set.");
        // This is the position of the system file in Files, which is what Bootstrap.Load takes.
        var file0Index = db.Files.ToList().IndexOf(file0);

        var boot = Bootstrap.Load(db, file0Index)
            ?? throw new InvalidDataException("The callable-statement bootstrap is unrecoverable (the copies disagree on the chain and/or their payloads are lost). No dictionary for this file; header-only analysis applies (earlier backup set may help).");

        var dict = new OraDictionary(db, boot);
        // Order matters. ReadTables fills _tablesByName, which every ReadSys lookup needs, so it
        // must come first.
        dict.ReadTables(cancel);
        // This runs after ReadTables so FixName can re-decode the user, object, table and column
        // names already read, once the charset is known.
        dict.ReadEnvironment(cancel);
        dict.ReadTablespaces(cancel);
        dict.ReadPartitions(cancel);
        // ReadLobs must precede ReadAddedDefaults, which resolves the ECOL$ value column through
        // Lob().
        dict.ReadLobs(cancel);
        dict.ReadAddedDefaults(cancel);
        dict.ReadIots(cancel);
        // This runs after ReadEnvironment, so FixName here already uses the database charset.
        dict.ReadOriginalNames(cancel);
        return dict;
    }

    /// <summary>
    /// The row source for one bootstrap object record: unclustered objects are their own data,
    /// clustered ones read through the cluster with TAB# keeping the table apart.
    /// </summary>
    private RowSource SourceOf(BootObject o)
    {
        if (o.Cluster == null)
        {
            // An unclustered object is read by its own object number, with no table number.
            return new RowSource((uint)o.ObjNo, 0, 0, false, 0);
        }

        // Boot is non-null here because SourceOf is reached only through Read(name), which already
        // found the object in Boot.
        var cluster = Boot!.Find(o.Cluster)
            ?? throw new InvalidDataException($"Cluster {o.Cluster} is missing from the callable-statement bootstrap.");
        // Rows are read from the cluster's object number, and TabNo keeps only this table's rows.
        return new RowSource((uint)cluster.ObjNo, 0, o.TabNo, false, 0);
    }

    private void Read(string name, DictRowHandler handler, CancellationToken cancel,
        RowFilter filter = RowFilter.Live)
    {
        var obj = Boot?.Find(name)
            ?? throw new InvalidDataException($"Dictionary cluster {name} is missing from the callable-statement bootstrap.");
        Read(SourceOf(obj), obj.PhysicalOrder(), handler, cancel, filter);
    }

    private ReadStats Read(RowSource source, string[] names, DictRowHandler handler,
        CancellationToken cancel, RowFilter filter = RowFilter.Live)
    {
        // Index by name - by position breaks the moment the dictionary's own version orders a
        // cluster differently from what this code assumed.
        Dictionary<string, int> index = new(names.Length, StringComparer.Ordinal);
        for (var i = 0; i < names.Length; i++)
        {
            index[names[i]] = i;
        }

        void OnRow(OraRow row) =>
            handler(new DictRow(row, index));

        return _reader.Read(source, filter, OnRow, cancel);
    }

    /// <summary>
    /// Reads a SYS-owned table found through the loaded dictionary, in its physical column
    /// order. False when there is no such table.
    /// </summary>
    public bool ReadSys(string name, DictRowHandler handler,
        CancellationToken cancel = default, RowFilter filter = RowFilter.Live)
    {
        // A query such as "SELECT * FROM SYS.IND$" names the table in its last word.
        name = name[(name.LastIndexOfAny([' ', '.']) + 1)..];
        // SYS is looked up as owner number 0.
        if (!_tablesByName.TryGetValue((0, name), out var table))
        {
            return false;
        }

        // Rows are decoded by name against the table's physical column order, not declaration
        // order.
        var names = table.Physical.Select(c => c.Name).ToArray();
        foreach (var (source, location) in Sources(table))
        {
            Read(source, names, handler, cancel, filter);
        }

        return true;
    }

    private void ReadTables(CancellationToken cancel)
    {
        Read("USER$", new DictRowHandler(r =>
        {
            if (r.Raw("NAME") is {} name)
            {
                // A row without USER# lands under key -1.
                Users[r.Long("USER#", -1)] = name;
            }
        }), cancel);

        Read("OBJ$", new DictRowHandler(r =>
        {
            var objNo = r.Long("OBJ#", -1);
            if (objNo < 0)
            {
                return;
            }

            Objects[objNo] = new OraObject
            {
                ObjNo    = objNo,
                DataObj  = (uint)r.Long("DATAOBJ#", 0),
                Owner    = r.Long("OWNER#", -1),
                Name     = r.Raw("NAME") ?? "",
                SubName  = r.Raw("SUBNAME"),
                Type     = (int)r.Long("TYPE#", 0),
                Created  = r.Date("CTIME"),
                Modified = r.Date("MTIME"),
            };
        }), cancel);

        Read("TAB$", new DictRowHandler(r =>
        {
            var objNo = r.Long("OBJ#", -1);
            // TAB$ rows without a matching OBJ$ entry are skipped, since name and owner come from
            // there.
            if (objNo < 0 || !Objects.TryGetValue(objNo, out var obj))
            {
                return;
            }

            var table = new OraTable
            {
                ObjNo       = objNo,
                DataObj     = (uint)r.Long("DATAOBJ#", 0),
                Owner       = Users.GetValueOrDefault(obj.Owner, $"USER#{obj.Owner}"),
                Name        = obj.Name,
                TsNo        = (int)r.Long("TS#", 0),
                HeaderFile  = (uint)r.Long("FILE#", 0),
                HeaderBlock = (uint)r.Long("BLOCK#", 0),
                ClusterObj  = r.Long("BOBJ#", 0),
                ClusterTab  = (int)r.Long("TAB#", 0),
                Property    = r.Long("PROPERTY", 0),
                Flags       = r.Long("FLAGS", 0),
                // Sentinel -1 = statistics never gathered, shown as an absence, never as 0 rows.
                StatRows    = r.NullableLong("ROWCNT") ?? -1,
            };
            Tables.Add(table);
            _tablesByObj[objNo] = table;
            // A duplicate (owner, name) replaces the earlier entry in the name index, but both
            // stay in Tables.
            _tablesByName[(obj.Owner, obj.Name)] = table;
        }), cancel,
       filter: RowFilter.Live);

        // Tables whose definition is gone but whose segment is still mapped: table objects
        // with a data object of their own that no cluster shares.
        var clusterDataObjs = new HashSet<uint>(Objects.Values
            .Where(o => o.Type == ObjType.Cluster && o.DataObj != 0)
            .Select(o => o.DataObj));
        // Objects with Type 2 and a data object of their own get a table here only if TAB$ gave
        // none and no Type 3 object shares that data object.
        foreach (var obj in Objects.Values
                     .Where(o => o.Type == ObjType.Table && o.DataObj != 0 && !_tablesByObj.ContainsKey(o.ObjNo)
                                 && !clusterDataObjs.Contains(o.DataObj))
                     .ToList())
        {
            // Without mapped blocks there is nothing to read, so no table is made.
            var runs = _db.Map!.TableBlocks(obj.DataObj);
            if (runs.Count == 0)
            {
                continue;
            }

            var table = new OraTable
            {
                ObjNo          = obj.ObjNo,
                DataObj        = obj.DataObj,
                Owner          = Users.GetValueOrDefault(obj.Owner, $"USER#{obj.Owner}"),
                Name           = obj.Name,
                TsNo           = _db.Files[runs[0].File].TsNo,
                DefinitionLost = true,
            };
            Tables.Add(table);
            _tablesByObj[obj.ObjNo] = table;
            _tablesByName[(obj.Owner, obj.Name)] = table;
        }

        Read("COL$", new DictRowHandler(r =>
        {
            // Columns of unknown tables are dropped. This includes the definition-lost tables
            // added above, so those keep an empty column list.
            if (!_tablesByObj.TryGetValue(r.Long("OBJ#", -1), out var table))
            {
                return;
            }

            var cols = table.Columns;

            var c = new OraColumn
            {
                Name         = r.Raw("NAME") ?? "",
                ColNo        = (int)r.Long("COL#", 0),
                SegCol       = (int)r.Long("SEGCOL#", 0),
                IntCol       = (int)r.Long("INTCOL#", 0),
                Type         = (int)r.Long("TYPE#", 0),
                Length       = (int)r.Long("LENGTH", 0),
                Precision    = r.NullableLong("PRECISION#") is {} p ? (int)p : null,
                Scale        = r.NullableLong("SCALE") is {} s ? (int)s : null,
                NotNull      = r.Long("NULL$", 0) != 0,
                Property     = r.Long("PROPERTY", 0),
                CharsetForm  = (int)r.Long("CHARSETFORM", 0),
                CharLength   = (int)r.Long("CHARLENGTH", 0),
                Default      = r.Raw("DEFAULT$")
            };

            cols.Add(c);
        }), cancel);

        // Heap order is not declaration order - sort by internal column number.
        foreach (var table in Tables)
        {
            table.Columns.Sort(static (a, b) => a.IntCol.CompareTo(b.IntCol));
            // This is called after the sort so anything derived from Columns sees the final order.
            table.ColumnsChanged();
        }

        // This check runs after the definition-lost pass, so tables known only from the map also
        // count as found.
        if (Tables.Count == 0)
        {
            throw new InvalidDataException("The dictionary decoded to zero user tables - the rows have drifted from the fields this explorer reads (an Oracle upgrade or build drift), or there really are none.");
        }
    }

    private void ReadEnvironment(CancellationToken cancel)
    {
        ReadSys("PROPS$", new DictRowHandler(r =>
        {
            if (r.Raw("NAME") is {} name)
            {
                Properties[name] = r.Raw("VALUE$") ?? "";
            }
        }), cancel);
        // A missing property reads as an empty name, which OraCharset.Find then does not match.
        CharsetName         = Properties.GetValueOrDefault("NLS_CHARACTERSET", "");
        NationalCharsetName = Properties.GetValueOrDefault("NLS_NCHAR_CHARACTERSET", "");

        var cs = OraCharset.Find(CharsetName);
        if (cs != null)
        {
            // Otherwise Charset keeps its UTF-8 default.
            Charset = cs;
        }
        else
        {
            Warnings.Add(CharsetName.Length > 0
                ? $"Unknown NLS_CHARACTERSET '{CharsetName}' - keeping UTF-8 for objects named before the charset was known."
                : "NLS_CHARACTERSET is not recorded in props$ - names written as UTF-8.");
        }

        var ncs = OraCharset.Find(NationalCharsetName);
        if (ncs != null)
        {
            // An unmatched national charset keeps its UTF-16BE default, and no warning is added.
            NationalCharset = ncs;
        }

        // Names read so far were decoded before the charset was known.
        foreach (var userNo in Users.Keys.ToList())
        {
            Users[userNo] = FixName(Users[userNo]);
        }

        foreach (var obj in Objects.Values)
        {
            obj.Name = FixName(obj.Name);
            if (obj.SubName != null)
            {
                obj.SubName = FixName(obj.SubName);
            }
        }

        foreach (var table in Tables)
        {
            table.Owner = FixName(table.Owner);
            table.Name  = FixName(table.Name);
            foreach (var column in table.Columns)
            {
                column.Name = FixName(column.Name);
                if (column.Default != null)
                {
                    column.Default = FixName(column.Default);
                }
            }
        }

        // The name index is keyed by the names as first read, so re-decoded names are re-keyed.
        foreach (var (key, table) in _tablesByName.ToList())
        {
            if (key.Name != table.Name)
            {
                _tablesByName.Remove(key);
                _tablesByName[(key.Owner, table.Name)] = table;
            }
        }
    }

    /// <summary>
    /// A name holding characters beyond 7-bit ASCII was decoded as Latin-1 - re-decode its
    /// octets in the database charset.
    /// </summary>
    private string FixName(string name)
    {
        for (var i = 0; i < name.Length; i++)
        {
            if (name[i] > '\x7F')
            {
                // Latin-1 maps each char 0-255 to exactly one byte, so this recovers the original
                // octets unchanged. For example, "Ã©" gives C3 A9, which decodes as "é" when the
                // charset is UTF-8.
                return Charset.GetString(Encoding.Latin1.GetBytes(name));
            }
        }

        return name;
    }

    private void ReadTablespaces(CancellationToken cancel)
    {
        ReadSys("TS$", new DictRowHandler(r =>
        {
            if (r.Raw("NAME") is {} name)
            {
                // Charset is already known here, so the name is decoded once in the right charset.
                // A missing TS# files the entry under 0.
                Tablespaces[(int)r.Long("TS#", 0)] = (FixName(name), (int)r.Long("BLOCKSIZE", 0));
            }
        }), cancel);

        // Tablespace numbers per relative file number, for files whose header gave none.
        Dictionary<int, List<int>> segs = new();
        ReadSys("SEG$", new DictRowHandler(r =>
                {
                    var seg  = (int)r.Long("FILE#", 0);
                    if (!segs.TryGetValue(seg, out var owners))
                    {
                        segs[seg] = owners = [];
                    }

                    owners.Add((int)r.Long("TS#", 0));
                }),
                cancel);

        foreach (var file in _db.Files)
        {
            // A tablespace is assigned only when SEG$ lists exactly one for the file. When
            // several are listed, the file is left as it was.
            if (file.TsNo < 0 && segs.TryGetValue(file.RelFileNo, out var ts) && ts.Count == 1)
            {
                file.TsNo = ts[0];
            }

            // This runs after the assignment above, so a file that just got its TsNo also gets its
            // name.
            if (file.TsNo >= 0 && file.TsName.Length == 0 &&
                Tablespaces.TryGetValue(file.TsNo, out var tablespace))
            {
                file.TsName = tablespace.Name;
            }
        }
    }

    /// <summary>
    /// Partitions of every known table: plain partitions directly, composite ones through
    /// their parent partition.
    /// </summary>
    private void ReadPartitions(CancellationToken cancel)
    {
        string PartitionName(long objNo) =>
            Objects.TryGetValue(objNo, out var o) ? o.SubName ?? o.Name : $"obj#{objNo}";

        ReadSys("TABPARTV$", new DictRowHandler(r =>
        {
            if (!_tablesByObj.TryGetValue(r.Long("BO#", -1), out var table))
            {
                return;
            }

            table.Partitions.Add(new OraPartition(
                ObjNo:   r.Long("OBJ#", 0),
                DataObj: (uint)r.Long("DATAOBJ#", 0),
                Name:    PartitionName(r.Long("OBJ#", 0)),
                TsNo:    (int)r.Long("TS#", 0),
                Position: (int)r.Long("FRAGNO#", 0) * 100000,
                HeaderFile:  (uint)r.Long("FILE#", 0),
                HeaderBlock: (uint)r.Long("BLOCK#", 0)));
        }), cancel);

        Dictionary<long, (OraTable Table, int FragNo)> open = new();
        ReadSys("TABPART$", new DictRowHandler(r =>
        {
            if (!_tablesByObj.TryGetValue(r.Long("BO#", -1), out var table))
            {
                return;
            }

            open[r.Long("OBJ#", 0)] = (table, (int)r.Long("FRAGNO#", 0));
        }), cancel);

        // Without any parent partitions there is nothing to match subpartitions against.
        if (open.Count > 0)
        {
            ReadSys("TABPARTFRAG$", new DictRowHandler(r =>
            {
                if (!open.TryGetValue(r.Long("POBJ#", -1), out var o))
                {
                    return;
                }

                o.Table.Partitions.Add(new OraPartition(
                    ObjNo:   r.Long("OBJ#", 0),
                    DataObj: (uint)r.Long("DATAOBJ#", 0),
                    Name:    PartitionName(r.Long("OBJ#", 0)),
                    TsNo:    (int)r.Long("TS#", 0),
                    Position: o.FragNo * 100000 + (int)r.Long("F#", 0),
                    HeaderFile:  (uint)r.Long("FILE#", 0),
                    HeaderBlock: (uint)r.Long("BLOCK#", 0)));
            }), cancel);
        }
    }

    private void ReadLobs(CancellationToken cancel)
    {
        // Lobs by the object numbers that refer to them - the lob itself, then its partitions
        // and fragments.
        Dictionary<long, OraLob> lobs = new();
        ReadSys("LOB$", new DictRowHandler(r =>
        {
            var lob = new OraLob
            {
                TableObj    = r.Long("OBJ#", 0),
                IntCol      = (int)r.Long("INTCOL#", 0),
                LobObj      = r.Long("LOBJ#", 0),
                ChunkBlocks = (int)Math.Max(1, r.Long("CHUNK", 1)),
                Property    = r.Long("PROPERTY", 0),
            };
            lob.TsNos.Add((int)r.Long("TS#", 0));

            if (Objects.TryGetValue(r.Long("INDEXOBJ#", 0), out var idx) && idx.DataObj != 0)
            {
                lob.IndexDataObjs.Add(idx.DataObj);
            }

            if (Objects.TryGetValue(lob.LobObj, out var seg) && seg.DataObj != 0)
            {
                lob.SegmentDataObjs.Add(seg.DataObj);
            }

            _lobs[(lob.TableObj, lob.IntCol)] = lob;
            // The second index is keyed by the lob's own object number, which is what partition
            // and fragment rows refer to.
            lobs[lob.LobObj] = lob;
        }), cancel);

        // With no LOB$ rows, no partition or fragment row could match, so those reads are skipped.
        if (lobs.Count == 0)
        {
            return;
        }

        ReadSys("LOBCOMPPART$", new DictRowHandler(r =>
        {
            if (lobs.TryGetValue(r.Long("LOBJ#", -1), out var lob))
            {
                // A partition's object number points at the same OraLob. That way LOBFRAG$ rows
                // whose parent is a partition rather than the lob itself still resolve, which is
                // why LOBCOMPPART$ has to be read before LOBFRAG$.
                lobs[r.Long("PARTOBJ#", 0)] = lob;
            }
        }), cancel);

        ReadSys("LOBFRAG$", new DictRowHandler(r =>
        {
            if (!lobs.TryGetValue(r.Long("PARENTOBJ#", -1), out var lob))
            {
                return;
            }

            // Tablespace per fragment - a lob split across tablespaces lists each of them.
            var ts = (int)r.Long("TS#", 0);
            // A tablespace shared by several fragments is listed once.
            if (!lob.TsNos.Contains(ts))
            {
                lob.TsNos.Add(ts);
            }

            if (Objects.TryGetValue(r.Long("INDOBJ#", 0), out var fi) && fi.DataObj != 0)
            {
                lob.IndexDataObjs.Add(fi.DataObj);
            }

            if (Objects.TryGetValue(r.Long("FRAGOBJ#", 0), out var fd) && fd.DataObj != 0)
            {
                lob.SegmentDataObjs.Add(fd.DataObj);
            }
        }), cancel);
    }

    /// <summary>
    /// Defaults of columns added after their table's rows were written, stored as lobs -
    /// older rows lack the column and take this value.
    /// </summary>
    private void ReadAddedDefaults(CancellationToken cancel)
    {
        // Without ECOL$ in the dictionary, no added column gets a stored default.
        if (!_tablesByName.TryGetValue((0, "ECOL$"), out var ecol))
        {
            return;
        }

        var lobReader = new LobReader(_db, this);
        var valueLob = Lob(ecol.ObjNo,
            ecol.Columns.FirstOrDefault(c => c.Name == "BINARYDEFVAL")?.IntCol ?? 3);
        ReadSys("ECOL$", new DictRowHandler(r =>
        {
            if (!_tablesByObj.TryGetValue(r.Long("TABOBJ#", -1), out var table))
            {
                return;
            }

            var intCol = (int)r.Long("COLNUM", -1);
            var column = table.Columns.FirstOrDefault(c => c.IntCol == intCol);
            // This is the position in the physical row, which is what r.Row is indexed by.
            var valueIndex = Array.FindIndex(ecol.Physical, c => c.Name == "BINARYDEFVAL");
            // Unknown tables, unknown columns and null values leave AddedDefault unset.
            if (column == null || valueIndex < 0 || r.Row.IsNull(valueIndex))
            {
                return;
            }

            // The value lob is opened in ECOL$'s own tablespace.
            var handle = lobReader.Open(r.Row[valueIndex], valueLob, ecol.TsNo);
            using var value = new MemoryStream();
            if (handle.Status != LobStatus.Ok || !lobReader.CopyTo(handle, value))
            {
                Warnings.Add($"Default of added column {table.FullName}.{column.Name} could not be read - rows written before the column was added show it as null.");
                return;
            }

            column.AddedDefault = value.ToArray();
            // GuardBit is -1 when GUARD_ID is null.
            column.GuardBit = (int)(r.NullableLong("GUARD_ID") ?? -1);
        }), cancel);
    }

    /// <summary>
    /// Index-organized tables: the index segment that holds their rows, and the overflow
    /// segment linked to its top table.
    /// </summary>
    private void ReadIots(CancellationToken cancel)
    {
        // IND$ is scanned only when at least one loaded table is index-organized.
        if (!Tables.Any(t => t.IsIot))
        {
            return;
        }

        Read("IND$", new DictRowHandler(r =>
        {
            // Only TYPE# 4 index rows whose base object is a known index-organized table are used.
            if (r.Long("TYPE#", 0) != 4 ||
                !_tablesByObj.TryGetValue(r.Long("BO#", -1), out var table) || !table.IsIot)
            {
                return;
            }

            table.IotIndexDataObj = (uint)r.Long("DATAOBJ#", 0);
            table.IotIndexTsNo    = (int)r.Long("TS#", 0);
        }), cancel);

        // An overflow table's ClusterObj holds its top table's object number, and the link is made
        // only when that table is loaded.
        foreach (var overflow in Tables.Where(t => t.IsIotOverflow && t.ClusterObj != 0))
        {
            if (_tablesByObj.TryGetValue(overflow.ClusterObj, out var top))
            {
                top.IotOverflowDataObj = overflow.DataObj;
            }
        }
    }

    private void ReadOriginalNames(CancellationToken cancel)
    {
        ReadSys("RECYCLEBIN$", new DictRowHandler(r =>
        {
            if (_tablesByObj.TryGetValue(r.Long("OBJ#", -1), out var table) &&
                r.Raw("ORIGINAL_NAME") is {} original)
            {
                table.OriginalName = FixName(original);
            }
        }), cancel);
    }

    /// <summary>
    /// Every data object the dictionary accounts for: objects, tables, partitions and the
    /// bootstrap's own.
    /// </summary>
    public HashSet<uint> OwnedDataObjects()
    {
        HashSet<uint> owned = [];
        foreach (var obj in Objects.Values)
        {
            if (obj.DataObj != 0)
            {
                owned.Add(obj.DataObj);
            }
        }

        foreach (var table in Tables)
        {
            if (table.DataObj != 0)
            {
                owned.Add(table.DataObj);
            }

            foreach (var partition in table.Partitions)
            {
                if (partition.DataObj != 0)
                {
                    owned.Add(partition.DataObj);
                }
            }
        }

        if (Boot != null)
        {
            foreach (var bootObj in Boot.Objects.Values)
            {
                // Bootstrap objects add their object number, not a data object number.
                owned.Add((uint)bootObj.ObjNo);
            }

            owned.Add(Boot.DataObj);
        }

        return owned;
    }

    /// <summary>
    /// Tables whose dictionary rows were deleted but are still readable in the blocks, with
    /// their columns, ordered by full name.
    /// </summary>
    public List<OraTable> FindDroppedTables(CancellationToken cancel = default)
    {
        // Without the bootstrap, OBJ$ and TAB$ cannot be located, so nothing can be found.
        if (Boot == null)
        {
            return [];
        }

        Dictionary<long, (string Name, long Owner)> names = new();
        Read("OBJ$", new DictRowHandler(r =>
        {
            var n = r.Long("OBJ#", -1);
            // Only names of objects missing from the live OBJ$ are kept, since live ones are not
            // dropped.
            if (n >= 0 && !Objects.ContainsKey(n))
            {
                if (r.Raw("NAME") is {} name)
                {
                    names[n] = (FixName(name), r.Long("OWNER#", -1));
                }
            }
        }), cancel, RowFilter.Deleted);
        Dictionary<long, OraTable> seen = new();
        Read("TAB$", new DictRowHandler(r =>
        {
            var n = r.Long("OBJ#", -1);
            // Live tables, live objects and repeated deleted rows are skipped, so the first
            // deleted row seen for an object wins.
            if (n < 0 || _tablesByObj.ContainsKey(n) || Objects.ContainsKey(n) || seen.ContainsKey(n))
            {
                return;
            }

            // If no deleted OBJ$ row named it, named stays default with a null Name, which leads
            // to the placeholders below.
            names.TryGetValue(n, out var named);

            seen[n] = new OraTable
            {
                ObjNo       = n, DataObj = (uint)r.Long("DATAOBJ#", 0),
                Owner       = named.Name == null ? "(dropped)" : Users.GetValueOrDefault(named.Owner, $"USER#{named.Owner}"),
                Name        = named.Name ?? $"dropped-table-{n}",
                TsNo        = (int)r.Long("TS#", 0),
                HeaderFile  = (uint)r.Long("FILE#", 0), HeaderBlock = (uint)r.Long("BLOCK#", 0),
                ClusterObj  = r.Long("BOBJ#", 0), ClusterTab = (int)r.Long("TAB#", 0),
                Property    = r.Long("PROPERTY", 0), Dropped = true,
            };
        }), cancel, RowFilter.Deleted);

        if (seen.Count == 0)
        {
            return [];
        }

        Read("COL$", new DictRowHandler(r =>
        {
            if (!seen.TryGetValue(r.Long("OBJ#", -1), out var t))
            {
                return;
            }

            var ic = (int)r.Long("INTCOL#", 0);
            // A repeated internal column from an older deleted row is ignored, and the first one
            // read stays.
            if (t.Columns.Any(c => c.IntCol == ic))
            {
                return;
            }

            t.Columns.Add(new OraColumn
            {
                Name        = FixName(r.Raw("NAME") ?? $"SYS_C{ic}"),
                ColNo       = (int)r.Long("COL#", 0),
                SegCol      = (int)r.Long("SEGCOL#", 0),
                IntCol      = ic,
                Type        = (int)r.Long("TYPE#", 0),
                Length      = (int)r.Long("LENGTH", 0),
                Precision   = r.NullableLong("PRECISION#") is {} p ? (int)p : null,
                Scale       = r.NullableLong("SCALE") is {} s ? (int)s : null,
                NotNull     = r.Long("NULL$", 0) != 0,
                Property    = r.Long("PROPERTY", 0),
                CharsetForm = (int)r.Long("CHARSETFORM", 0),
                CharLength  = (int)r.Long("CHARLENGTH", 0)
            });
        }), cancel, RowFilter.Deleted);
        foreach (var t in seen.Values)
        {
            t.Columns.Sort(static (a, b) => a.IntCol.CompareTo(b.IntCol));
            t.ColumnsChanged();
        }

        // Tables with no recovered columns, and overflow segments, are left out because they
        // cannot be shown as tables.
        return seen.Values.Where(t => t.Columns.Count > 0 && !t.IsIotOverflow).OrderBy(t => t.FullName).ToList();
    }

    /// <summary>
    /// Segment headers as SEG$ records them: tablespace, file and block of each.
    /// </summary>
    public List<(int TsNo, uint File, uint Block)> SegmentHeaders(CancellationToken cancel = default)
    {
        List<(int, uint, uint)> all = [];
        // This returns an empty list when SEG$ is not in the dictionary.
        ReadSys("SEG$", new DictRowHandler(r =>
                all.Add(((int)r.Long("TS#", 0), (uint)r.Long("FILE#", 0),
                    (uint)r.Long("BLOCK#", 0)))),
            cancel);

        return all;
    }
}
