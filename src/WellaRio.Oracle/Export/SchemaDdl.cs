/*
 * Exports one schema's DDL from Oracle dictionary tables into numbered .sql files. Index and
 * constraint metadata is read once by LoadExtras and cached on the instance. Write then does the
 * rest: it filters the dictionary's tables by owner and builds tables, keys, checks, foreign keys
 * and indexes from those caches. Sequences, views, synonyms, stored code, triggers and comments
 * are read straight from their system tables and filtered by the owner's user id. Every statement
 * and header names the target owner, so the script can recreate the schema under another name.
 * Each category goes into its own StringBuilder and then its own file.
 */
using System.Text;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Full schema DDL export from dictionary metadata: tables, constraints, indexes,
/// sequences, views, synonyms, stored code, triggers, comments.
/// </summary>
public sealed class SchemaDdl
{
    /// <summary>
    /// Source of the tables, objects, users, charset and the ReadSys row reader used throughout.
    /// </summary>
    private readonly OraDictionary _d;
    public SchemaDdl(OraDictionary dict) { _d = dict; }

    private static string Q(string n) => DdlBuilder.Quote(n);

    /// <summary>
    /// Set only after all five reads in LoadExtras finish.
    /// </summary>
    private bool _extrasLoaded;
    /// <summary>
    /// Maps an index object number to its (position, column number, descending) entries, in read
    /// order; callers sort by position.
    /// </summary>
    private readonly Dictionary<long, List<(int Ord, int Col, bool Desc)>> _cols = new ();
    /// <summary>
    /// Type is kept raw; Write emits only types 1 and 2 and treats 2 as BITMAP, and bit 0 of
    /// Property as UNIQUE.
    /// </summary>
    private sealed record Idx(long Obj, long TabObj, int Type, long Property);
    private readonly List<Idx> _idx = new ();
    private readonly Dictionary<long, (long Owner, string Name)> _conNames = new ();
    /// <summary>
    /// RefCon and RefObj are -1 when the row has no value; Deferred is a bit set read by the
    /// foreign key branch.
    /// </summary>
    private sealed record Con(long Id, long Obj, int Type, long RefCon, long RefObj, int Deferred, string? Search, bool SearchLong);
    private readonly List<Con> _con = new ();
    /// <summary>
    /// Maps a constraint number to its (position, column number) pairs, unsorted.
    /// </summary>
    private readonly Dictionary<long, List<(int Ord, int Col)>> _ccol = new ();

    private void LoadExtras(CancellationToken ct)
    {
        // The dictionary tables are read once per instance, so later Write calls reuse the same
        // cached metadata; a read cut short is started again from empty caches.
        if (_extrasLoaded) return;
        _idx.Clear(); _cols.Clear(); _conNames.Clear(); _con.Clear(); _ccol.Clear();
        _d.ReadSys("SELECT * FROM SYS.IND$", row => _idx.Add(new Idx(row.Long("OBJ#"), row.Long("BO#"), (int)row.Long("TYPE#"), row.Long("PROPERTY"))), ct, RowFilter.Live);
        _d.ReadSys("SELECT * FROM SYS.ICOL$", row => { var o = row.Long("OBJ#");
            // The descending flag is bit 0 of SPARE1, so SPARE1 = 3 gives true and SPARE1 = 2
            // gives false.
            if (!_cols.TryGetValue(o, out var l)) _cols[o] = l = new (); l.Add(((int)row.Long("POS#"), (int)row.Long("COL#"), (row.Long("SPARE1") & 1L) != 0)); }, ct, RowFilter.Live);
        _d.ReadSys("SELECT * FROM SYS.CON$", row => _conNames[row.Long("CON#")] = (row.Long("OWNER#"), row.Text("NAME", _d.Charset) ?? ""), ct, RowFilter.Live);
        _d.ReadSys("SELECT * FROM SYS.CDEF$", row => _con.Add(new Con(row.Long("CON#"), row.Long("OBJ#"), (int)row.Long("TYPE#"), row.Long("RCON#", -1L), row.Long("ROBJ#", -1L), (int)row.Long("DEFERRED"), row.Text("SEARCH_CONDITION_VC", _d.Charset), !row.IsNull("SEARCH_CONDITION"))), ct, RowFilter.Live);
        _d.ReadSys("SELECT * FROM SYS.CCOL$", row => { var c = row.Long("CON#");
            if (!_ccol.TryGetValue(c, out var l)) _ccol[c] = l = new (); l.Add(((int)row.Long("POS#"), (int)row.Long("COL#"))); }, ct, RowFilter.Live);
        _extrasLoaded = true;
    }

    /// <summary>
    /// Finds the user id by a case-insensitive match on the user name; returns -1 when no name
    /// matches, since a default pair has a null Value.
    /// </summary>
    private long UId(string u)
    {
        var kv = _d.Users.FirstOrDefault(x => string.Equals(x.Value, u, StringComparison.OrdinalIgnoreCase));
        return kv.Value == null ? -1 : kv.Key;
    }

    private static string ColList(OraTable t, IEnumerable<int> ids) =>
        string.Join(", ", ids.Select(id => t.Columns.FirstOrDefault(x => x.IntCol == id) is { } c ? Q(c.Name) : "/*?*/"));

    private static string IndexColumn(OraTable t, (int Ord, int Col, bool Desc) x)
    {
        var col = t.Columns.FirstOrDefault(c => c.IntCol == x.Col);
        // A column missing from the table yields the same marker as ColList.
        if (col is null) return "/*?*/";
        // A hidden column in an index is emitted as its default text, which holds the index
        // expression (a descending column is stored this way too).
        var expr = col.Hidden && !string.IsNullOrWhiteSpace(col.Default) ? col.Default.Trim() : Q(col.Name);
        return !x.Desc ? expr : expr + " DESC";
    }

    /// <summary>Write <c><paramref name="owner"/>.</c> schema DDL into <paramref name="folder"/>.</summary>
    public SchemaDdlResult Write(string owner, string folder, string? targetOwner = null, CancellationToken cancel = default)
    {
        // The first call reads the caches; later calls on this instance reuse them.
        LoadExtras(cancel);
        var r = new SchemaDdlResult();
        // The owner filter for sequences, views, synonyms, code and triggers compares object
        // owners with this id.
        var uid = UId(owner);
        var dstOwner = targetOwner ?? owner;                       // recreate as a different schema
        Directory.CreateDirectory(folder);

        // Empty categories produce no file; each written file is overwritten, starts with a
        // CURRENT_SCHEMA switch to the target owner and is UTF-8 without a BOM.
        void Save(string name, StringBuilder sb)
        {
            if (sb.Length == 0) return;
            var path = Path.Combine(folder, name);
            var header = "-- schema DDL export" + Environment.NewLine
                         + "ALTER SESSION SET CURRENT_SCHEMA = " + Q(dstOwner) + ";" + Environment.NewLine + Environment.NewLine;
            File.WriteAllText(path, header + sb.ToString(), new UTF8Encoding(false));
            r.Files.Add(path);
        }

        // ---- tables
        var tabs = _d.Tables.Where(t => t.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase)
                             && !t.IsIotOverflow && !t.IsNested && !t.Name.StartsWith("BIN$", StringComparison.Ordinal))
                            .OrderBy(t => t.Name).ToList();
        // Limits constraints, indexes and comments to exported tables; ToDictionary throws if two
        // tables share an ObjNo.
        var tabById = tabs.ToDictionary(t => t.ObjNo);
        var tab = new StringBuilder();
        foreach (var t in tabs)
        {
            tab.AppendLine(DdlBuilder.CreateTable(t, dstOwner)).AppendLine();
            r.Tables++;
            if (t.IsPartitioned) r.Notes.Add(t.FullName + ": partitioning clause emitted as a comment");
            if (t.IsIot) r.Notes.Add(t.FullName + ": stored IOT (index organized)");
            if (t.IsClustered) r.Notes.Add(t.FullName + ": CLUSTER table (cluster storage clause in comment)");
        }
        Save("01_tables.sql", tab);

        // ---- constraints (PK/UNIQUE/CHECK, FK)
        var keyColumnSets = new HashSet<string>();
        var con = new StringBuilder();
        var fks = new StringBuilder();
        // Only constraints on exported tables are emitted; types other than 1 to 4 fall through
        // the switch without output.
        foreach (var c in _con.Where(c => tabById.ContainsKey(c.Obj)).OrderBy(c => c.Type).ThenBy(c => c.Id))
        {
            var t = tabById[c.Obj];
            var conName = _conNames.TryGetValue(c.Id, out var ctx) ? ctx.Name : "";
            // An empty name or one starting with BEO_ drops the CONSTRAINT clause, so the database
            // names the constraint.
            var cname = conName.Length == 0 || conName.StartsWith("BEO_", StringComparison.Ordinal) ? "" : "CONSTRAINT " + Q(conName) + " ";
            // Columns are sorted by position; a constraint without CCOL$ rows gets an empty list.
            var colIds = _ccol.TryGetValue(c.Id, out var cl) ? cl.OrderBy(x => x.Ord).Select(x => x.Col).ToList() : new List<int>();
            var head = $"ALTER TABLE {Q(dstOwner)}.{Q(t.DisplayName)} ADD {cname}";
            switch (c.Type)
            {
                case 2: case 3:
                    con.AppendLine($"{head}{(c.Type == 2 ? "PRIMARY KEY" : "UNIQUE")} ({ColList(t, colIds)});");
                    keyColumnSets.Add(t.ObjNo + ":" + string.Join(",", colIds));
                    r.Constraints++;
                    break;
                case 1:
                    // A check that is only a single quoted column followed by IS NOT NULL is left
                    // out of this file.
                    if (c.Search is not null && !IsNotNullCheck(c.Search))
                    { con.AppendLine($"{head}CHECK ({c.Search.Trim()});"); r.Constraints++; }
                    break;
                case 4:
                {
                    // The parent key is looked up among all cached constraints, not only exported
                    // ones; an unresolved parent becomes a note.
                    var pk = _con.FirstOrDefault(p => p.Id == c.RefCon);
                    var pt = _d.Table(c.RefObj);
                    if (pk is null || pt is null || !_ccol.TryGetValue(c.RefCon, out var pci)) { r.Notes.Add(t.FullName + ": FK " + conName + " parent not resolved"); break; }
                    // A parent in the exported schema is renamed to the target owner; any other
                    // schema keeps its own name.
                    var pOwner = pt.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase) ? dstOwner : pt.Owner;
                    // Deferred bit 2 wins over bit 1, so Deferred = 3 gives DEFERRABLE INITIALLY
                    // DEFERRED and Deferred = 1 gives DEFERRABLE.
                    fks.AppendLine($"{head}FOREIGN KEY ({ColList(t, colIds)}) REFERENCES {Q(pOwner)}.{Q(pt.DisplayName)} ({ColList(pt, pci.OrderBy(x => x.Ord).Select(x => x.Col))})"
                        + ((c.Deferred & 2) != 0 ? " DEFERRABLE INITIALLY DEFERRED" : (c.Deferred & 1) != 0 ? " DEFERRABLE" : "") + ";");
                    r.Constraints++;
                    break;
                }
            }
        }
        Save("02_constraints.pk_uk_ck.sql", con);
        // Foreign keys get a separate file, so they can be run after all primary and unique keys
        // exist.
        Save("03_constraints.fk.sql", fks);

        // ---- indexes
        var idx = new StringBuilder();
        foreach (var ix in _idx.Where(i => tabById.ContainsKey(i.TabObj) && (i.Type is 1 or 2)).OrderBy(i => i.Obj))
        {
            // Indexes with no object entry or no column rows are skipped silently.
            if (!_d.Objects.TryGetValue(ix.Obj, out var obj) || !_cols.TryGetValue(ix.Obj, out var cl)) continue;
            var t = tabById[ix.TabObj];
            var list = cl.OrderBy(x => x.Ord).ToList();
            // The match is exact and ordered: an index on columns 1,3 is skipped for a key on 1,3
            // but kept for a key on 3,1.
            if (keyColumnSets.Contains(t.ObjNo + ":" + string.Join(",", list.Select(x => x.Col)))) continue;   // PK backing
            var exprs = list.Select(x => IndexColumn(t, x));
            // BITMAP is checked before the unique bit, so a bitmap index never gets UNIQUE.
            var pre = ix.Type == 2 ? "BITMAP " : ((ix.Property & 1L) != 0 ? "UNIQUE " : "");
            idx.AppendLine($"CREATE {pre}INDEX {Q(dstOwner)}.{Q(obj.Name)} ON {Q(dstOwner)}.{Q(t.DisplayName)} ({string.Join(", ", exprs)});");
            r.Indexes++;
        }
        Save("05_indexes.sql", idx);

        // ---- sequences
        var seq = new StringBuilder();
        // START WITH takes HIGHWATER; a CACHE of 20 gives CACHE 20, while 1 or 0 gives NOCACHE.
        _d.ReadSys("SELECT * FROM SYS.SEQ$", row => { if (_d.Objects.TryGetValue(row.Long("OBJ#"), out var o) && o.Owner == uid)
            { seq.Append("CREATE SEQUENCE ").Append(Q(dstOwner)).Append('.').Append(Q(o.Name))
                .Append(" INCREMENT BY ").Append(row.Number("INCREMENT$")).Append(" START WITH ").Append(row.Number("HIGHWATER")).Append(' ')
                .Append("MINVALUE ").Append(row.Number("MINVALUE")).Append(" MAXVALUE ").Append(row.Number("MAXVALUE")).Append(' ')
                .Append(row.Long("CYCLE#") != 0 ? "CYCLE" : "NOCYCLE").Append(row.Long("CACHE") > 1 ? " CACHE " + row.Number("CACHE") : " NOCACHE")
                .Append(row.Long("ORDER$") != 0 ? " ORDER" : "").Append(';').AppendLine(); r.Sequences++; } }, cancel, RowFilter.Live);
        // The file name prefix, not the order of the Save calls, places sequences before indexes.
        Save("04_sequences.sql", seq);

        // ---- views
        var views = new StringBuilder();
        // Views with no text are skipped; trailing semicolons are stripped and exactly one is
        // added.
        _d.ReadSys("SELECT * FROM SYS.VIEW$", row => { if (_d.Objects.TryGetValue(row.Long("OBJ#"), out var o) && o.Owner == uid)
            { var text = row.Text("TEXT", _d.Charset); if (text is null) return;
              views.AppendLine($"CREATE OR REPLACE FORCE VIEW {Q(dstOwner)}.{Q(o.Name)} AS")
                  .AppendLine(text.TrimEnd().TrimEnd(';') + ";").AppendLine(); r.Views++; } }, cancel, RowFilter.Live);
        Save("10_views.sql", views);

        // ---- synonyms
        var syn = new StringBuilder();
        // A target owner equal to the exported schema is renamed; a null owner leaves the target
        // unqualified and a NODE adds @node.
        _d.ReadSys("SELECT * FROM SYS.SYN$", row => { if (_d.Objects.TryGetValue(row.Long("OBJ#"), out var o) && o.Owner == uid)
            { var objOwner = row.Text("OWNER", _d.Charset); var node = row.Text("NODE", _d.Charset); if (objOwner is not null && objOwner.Equals(owner, StringComparison.OrdinalIgnoreCase)) objOwner = dstOwner;
                syn.AppendLine($"CREATE OR REPLACE SYNONYM {Q(dstOwner)}.{Q(o.Name)} FOR " + (objOwner is null ? "" : Q(objOwner) + ".") + Q(row.Text("NAME", _d.Charset) ?? "") + (node is null ? "" : "@" + node) + ";"); r.Synonyms++; } }, cancel, RowFilter.Live);
        Save("15_synonyms.sql", syn);

        // source: keyed by line number so multi-line source is contiguous
        var src = new SortedDictionary<long, SortedDictionary<long, string>>();
        _d.ReadSys("SELECT * FROM SYS.SOURCE$", row => {
            var objNo = row.Long("OBJ#");
            if (!_d.Objects.TryGetValue(objNo, out var o) || o.Owner != uid) return;
            // Lines are sorted by PARSE$LINENO within each object; a repeated line number keeps
            // the last text read.
            if (!src.TryGetValue(objNo, out var l)) src[objNo] = l = new ();
            l[row.Long("PARSE$LINENO")] = row.Text("SQL_TEXT", _d.Charset) ?? ""; }, cancel, RowFilter.Live);
        var code = new StringBuilder();
        // Units are ordered by object type, then object number; the indexer cannot fail because
        // only found objects were added.
        foreach (var (_, lines) in src.OrderBy(x => _d.Objects[x.Key].Type).ThenBy(x => x.Key))
        {
            code.Append("CREATE OR REPLACE\n");
            // Lines are joined with no separator, so each stored line must carry its own line
            // break; trailing NUL characters are removed.
            foreach (var ln in lines.Values) code.Append(ln.TrimEnd('\0'));
            if (code.Length > 0) { if (code[code.Length-1] != '\n') code.AppendLine(); }
            // Every unit ends with a slash line.
            code.AppendLine("/").AppendLine(); r.SourceUnits++;
        }
        Save("30_code.sql", code);

        // ---- triggers
        var trg = new StringBuilder();
        _d.ReadSys("SELECT * FROM SYS.TRIGGER$", row => {
            if (!_d.Objects.TryGetValue(row.Long("OBJ#"), out var o) || o.Owner != uid) return;
            var definition = row.Text("DEFINITION", _d.Charset);
            var action = row.Text("ACTION#", _d.Charset);
            if (definition is null || action is null) { r.Notes.Add("trigger " + o.Name + ": source not available"); return; }
            var when = row.Text("WHENCLAUSE", _d.Charset);
            // Trailing NUL, space and line breaks are stripped, plus leading whitespace, before
            // the name is parsed.
            var def = definition.TrimEnd('\0', ' ', '\n', '\r').TrimStart();
            var end = NameEnd(def);
            // An owner prefix is dropped. For "A"."T1" BEFORE INSERT, end is 3 and def[3] is a
            // dot, so def becomes "T1" BEFORE INSERT and end becomes 4.
            if (end > 0 && end < def.Length && def[end] == '.') { def = def.Substring(end + 1).TrimStart(); end = NameEnd(def); }
            // The text after the stored name follows the new qualified name; when no name end is
            // found, the whole definition is appended after a space.
            trg.Append($"CREATE OR REPLACE TRIGGER {Q(dstOwner)}.{Q(o.Name)}").AppendLine(end > 0 ? def.Substring(end) : " " + def);
            if (!string.IsNullOrWhiteSpace(when)) trg.AppendLine($"WHEN ({when.Trim()})");
            trg.AppendLine(action.TrimEnd('\0', ' ', '\n', '\r')).AppendLine("/").AppendLine();
            r.Triggers++; }, cancel, RowFilter.Live);
        Save("35_triggers.sql", trg);

        // ---- comments
        var com = new StringBuilder();
        _d.ReadSys("SELECT * FROM SYS.COM$", row => {
            // Only comments on exported tables are written.
            if (!tabById.TryGetValue(row.Long("OBJ#"), out var t)) return;
            var text = row.Text("COMMENT$", _d.Charset); if (text is null) return;
            // Single quotes are doubled, so O'Brien becomes 'O''Brien'.
            var lit = "'" + text.Replace("'", "''") + "'";
            // A null COL# marks a table comment; column comments match on ColNo, not on IntCol as
            // keys and indexes do.
            var colNo = row.NullableLong("COL#");
            if (colNo is null)
                com.AppendLine($"COMMENT ON TABLE {Q(dstOwner)}.{Q(t.DisplayName)} IS {lit};");
            else if (t.Columns.FirstOrDefault(x => x.ColNo == colNo) is { } column)
                com.AppendLine($"COMMENT ON COLUMN {Q(dstOwner)}.{Q(t.DisplayName)}.{Q(column.Name)} IS {lit};");
            r.Comments++; }, cancel, RowFilter.Live);
        Save("40_comments.sql", com);
        return r;
    }

    /// <summary>
    /// For an unquoted name, returns the index of the first whitespace or dot, or -1 if there is
    /// none. For a quoted name, returns the index just past the closing quote, or 0 if there is no
    /// closing quote.
    /// </summary>
    private static int NameEnd(string s)
    {
        if (!s.StartsWith('"')) return s.IndexOfAny(new[] { ' ', '\t', '\n', '\r', '.' });
        return s.IndexOf('"', 1) + 1;
    }

    /// <summary>
    /// True only for the form "ID" IS NOT NULL: it starts with a quote and has exactly two quotes,
    /// so "A" IS NOT NULL AND "B" &gt; 0 fails.
    /// </summary>
    private static bool IsNotNullCheck(string s)
    {
        var t = s.Trim();
        return t.EndsWith("\" IS NOT NULL", StringComparison.OrdinalIgnoreCase) && t.Count(c => c == '"') == 2
               && t.StartsWith('"');
    }
}
