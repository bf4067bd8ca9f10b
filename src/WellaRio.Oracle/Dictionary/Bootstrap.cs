/*
 * Rebuilds dictionary object definitions by finding a table in the system datafile whose rows hold
 * CREATE TABLE or CREATE CLUSTER text, then parsing each statement into a BootObject. Load builds
 * a list of candidate data object numbers and reads each candidate's live rows through
 * TableReader. It passes every third-column value that starts with "CREATE " to Run, which splits
 * the column list and reads the OBJNO, TABNO and CLUSTER clauses from the text after it. The first
 * candidate that defines the Tab, Obj and User objects is returned. ObjType maps type codes to
 * names, and OraObject holds one object row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Dictionary;

/// <summary>
/// Reconstructs the core data dictionary objects from the CREATE TABLE /
/// CREATE CLUSTER statements stored in the bootstrap table: names, column
/// lists, datatypes, owning cluster and cluster key, TABNO and OBJNO.
/// </summary>
public sealed partial class Bootstrap
{
    /// <summary>
    /// Keyed ordinally by object name, so a later statement for the same name replaces the earlier
    /// entry.
    /// </summary>
    private readonly Dictionary<string, BootObject> _objects = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, BootObject> Objects => _objects;

    /// <summary>Data object number of the table the statements were read from.</summary>
    public uint DataObj { get; private set; }
    /// <summary>
    /// Counts every row whose text began with "CREATE ", including statements that Run then rejects
    /// as unparseable.
    /// </summary>
    public int Statements { get; private set; }
    public BootObject? Find(string name) => _objects.GetValueOrDefault(name);

    public static Bootstrap? Load(OraDatabase db, int systemFileIndex)
    {
        var map = db.Map ?? throw new InvalidOperationException("block map required");
        var sys = db.Files[systemFileIndex];
        var reader = new TableReader(db);
        // 1) candidate DataObjs: the first parseable block after the header's
        //    root DBA, then every small table object lying wholly in the
        //    system file.
        var candidates = new List<uint>();
        // The pattern binds root only when Header and RootDba are non-null and RootDba is
        // positive.
        if (sys.Header?.RootDba is > 0 and var root)
        {
            var buf = new byte[sys.BlockSize];
            // Keeps the low 22 bits, so adding b steps through the blocks that directly follow the
            // root.
            var rootDba = root & 0x3FFFFFu;
            // Probes at most eight following blocks, and only the first one that both reads and
            // parses adds its ObjD.
            for (uint b = 1; b <= 8; b++)
                if (sys.ReadBlock(rootDba + b, buf) && DataBlock.TryParse(buf, sys.BigEndian, out var p))
                { candidates.Add(p.ObjD); break; }
        }
        // Adds every table object in the block map that is not already listed, whose runs all lie
        // in the system file and total at most 512 blocks. Ordering by object number makes the
        // search order repeatable.
        candidates.AddRange(map.TableObjects
            .Where(o => !candidates.Contains(o))
            .Select(o => (o, runs: map.TableBlocks(o)))
            .Where(x => x.runs.Count > 0 && x.runs.All(r => r.File == systemFileIndex) && x.runs.Sum(r => r.Count) <= 512)
            .OrderBy(x => x.o)
            .Select(x => x.o));
        foreach (var cand in candidates)
        {
            var boot = new Bootstrap { DataObj = cand };
            // Counts rows that do not look like statements, but only until the first statement
            // arrives.
            int noise = 0;
            try
            {
                reader.Read(new RowSource(cand, sys.TsNo), RowFilter.Live, row =>
                {
                    // A usable row has at least three columns and a non-null third column holding
                    // the statement text. Column 1 supplies the object number that Run uses when
                    // the text has no OBJNO clause.
                    if (row.Count < 3 || row.IsNull(2)) { noise++; return; }
                    var stmt = Encoding.Latin1.GetString(row[2]);
                    if (stmt.StartsWith("CREATE ", StringComparison.Ordinal))
                    { boot.Statements++; boot.Run(stmt, OraNumber.ToInt64(row[1], -1)); }
                    else if (boot.Statements == 0 && !VersionRx().IsMatch(stmt)) noise++;
                    // Throwing Bail from the row callback stops reading this candidate early, and
                    // the catch moves on to the next candidate. For example, five noise rows
                    // before any CREATE make noise 5, which is greater than 4, so the candidate is
                    // dropped.
                    if (noise > 4 && boot.Statements == 0)
                        throw new Bail();
                });
            }
            catch (Bail) { continue; }
            // A candidate that lacks any of the three required objects is skipped. Null means no
            // candidate qualified.
            if (boot.Find(BootTable.Tab) != null && boot.Find(BootTable.Obj) != null && boot.Find(BootTable.User) != null)
                return boot;
        }
        return null;
    }

    private sealed class Bail : Exception { }

    [GeneratedRegex(@"^\d+\.\d+\.\d+")]
    private static partial Regex VersionRx();
    [GeneratedRegex(@"^CREATE (TABLE|CLUSTER) ([A-Z0-9_$#]+)\s*\(")]
    private static partial Regex Defn();
    [GeneratedRegex(@"\bOBJNO (\d+)")]
    private static partial Regex ObjRx();
    [GeneratedRegex(@"\bTABNO (\d+)")]
    private static partial Regex TabRx();
    [GeneratedRegex(@"\bCLUSTER ([A-Z0-9_$#]+)\s*\(([^)]*)\)")]
    private static partial Regex ClRx();
    /// <summary>
    /// Defn's match ends on the opening parenthesis, so Match locates its partner. The whole
    /// statement is dropped if its parentheses never balance, or if a column lacks a space or a
    /// closing quote after its name.
    /// </summary>
    private void Run(string s, long objNo)
    {
        var m = Defn().Match(s);
        if (!m.Success) return;
        int close = Match(s, m.Index + m.Length - 1);
        if (close < 0) return;
        var cols = new List<BootColumn>();
        foreach (var part in Parts(s[(m.Index + m.Length)..close]))
        {
            var c = part.Trim();
            if (c.Length == 0) continue;
            string name, type;
            if (c[0] == '"') { int e = c.IndexOf('"', 1); if (e < 0) return; name = c[1..e]; type = c[(e + 1)..].TrimStart(); }
            else { int e = c.IndexOf(' '); if (e < 0) return; name = c[..e]; type = c[(e + 1)..].TrimStart(); }
            cols.Add(new BootColumn(name, Logical(type)));
        }
        // For "CREATE TABLE X (...) CLUSTER C(A, "B")" the trailer gives Cluster "C" and
        // ClusterKey ["A","B"]. TabNo is 0 when there is no TABNO clause.
        var trailer = s[(close + 1)..];
        var objm = ObjRx().Match(trailer);
        long no = objm.Success ? long.Parse(objm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : objNo;
        var cm = ClRx().Match(trailer);
        var tm = TabRx().Match(trailer);
        _objects[m.Groups[2].Value] = new BootObject
        {
            Name = m.Groups[2].Value,
            IsCluster = m.Groups[1].Value == BootTable.Cluster,
            ObjNo = no,
            Columns = cols, Cluster = cm.Success ? cm.Groups[1].Value : null,
            TabNo = tm.Success ? int.Parse(tm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
            ClusterKey = cm.Success
                ? [.. cm.Groups[2].Value.Split(',').Select(k => k.Trim().Trim('"'))]
                : []
        };
    }
    /// <summary>
    /// Matching by prefix ignores suffixes, so NUMBER(10) and TIMESTAMP(6) WITH TIME ZONE map like
    /// their bare names.
    /// </summary>
    private static int Logical(string t)
    {
        if (t.StartsWith("NUMBER", StringComparison.Ordinal)) return OraType.Number;
        // The NUMBER check must come before FLOAT, and the INTERVAL prefixes must stay distinct,
        // because the first matching prefix wins. FLOAT is stored as NUMBER.
        if (t.StartsWith("FLOAT", StringComparison.Ordinal)) return OraType.Number;
        if (t.StartsWith("BINARY_FLOAT", StringComparison.Ordinal)) return OraType.Float4;
        if (t.StartsWith("BINARY_DOUBLE", StringComparison.Ordinal)) return OraType.Float8;
        if (t.StartsWith("DATE", StringComparison.Ordinal)) return OraType.Date;
        if (t.StartsWith("TIMESTAMP", StringComparison.Ordinal)) return OraType.Timestamp;
        if (t.StartsWith("INTERVAL YEAR", StringComparison.Ordinal)) return OraType.IntervalYm;
        if (t.StartsWith("INTERVAL DAY", StringComparison.Ordinal)) return OraType.IntervalDs;
        if (t.StartsWith("RAW", StringComparison.Ordinal)) return OraType.Raw;
        // Any type that is not recognised, VARCHAR2 among them, is taken as VARCHAR2.
        return OraType.Varchar2;
    }
    /// <summary>
    /// Returns the index of the parenthesis that closes the one at open, skipping quoted text, or
    /// -1 if it never closes. For "(A NUMBER(5), B)" with open 0, depth goes 1, 2, 1, then 0 at the
    /// last character.
    /// </summary>
    private static int Match(string s, int open)
    {
        int depth = 0; bool q = false;
        for (int i = open; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"') { q = !q; continue; }
            if (q) continue;
            if (c == '(') depth++;
            else if (c == ')' && --depth == 0) return i;
        }
        return -1;
    }
    /// <summary>
    /// Splits only on commas that are outside quotes and nested parentheses, so "A NUMBER(5,2), B
    /// DATE" yields "A NUMBER(5,2)" and " B DATE". It always yields at least one piece, which may
    /// be empty, and Run skips empty pieces.
    /// </summary>
    private static IEnumerable<string> Parts(string s)
    {
        int start = 0, depth = 0; bool q = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"') q = !q;
            if (q) continue;
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0) { yield return s[start..i]; start = i + 1; }
        }
        yield return s[start..];
    }
}

/// <summary>
/// Dictionary object type codes and their display names.
/// </summary>
public static class ObjType
{
    public const int Index = 1, Table = 2, Cluster = 3, View = 4, Synonym = 5, Sequence = 6,
        Procedure = 7, Function = 8, Package = 9, PackageBody = 11, Trigger = 12, Type = 13, TypeBody = 14,
        TablePartition = 19, IndexPartition = 20, Lob = 21,
        TableSubpartition = 34, IndexSubpartition = 35, LobPartition = 40, LobSubpartition = 41;
    /// <summary>
    /// Codes not listed here produce UnknownTypePrefix followed by the number, so code 99 gives
    /// that prefix plus "99".
    /// </summary>
    public static string Name(int type) => type switch
    {
        Index => BootTable.Index, Table => BootTable.Table, Cluster => BootTable.Cluster, View => BootTable.View, Synonym => BootTable.Synonym,
        Sequence => BootTable.Sequence, Procedure => BootTable.Procedure, Function => BootTable.Function, Package => BootTable.Package,
        PackageBody => BootTable.PackageBody, Trigger => BootTable.Trigger, Type => BootTable.Type, TypeBody => BootTable.TypeBody,
        TablePartition => BootTable.TablePartition, IndexPartition => BootTable.IndexPartition, Lob => BootTable.Lob,
        TableSubpartition => BootTable.TableSubpartition, IndexSubpartition => BootTable.IndexSubpartition,
        LobPartition => BootTable.LobPartition, LobSubpartition => BootTable.LobSubpartition,
        _ => BootTable.UnknownTypePrefix + type
    };
}

/// <summary>Reconstructed dictionary object row.</summary>
public sealed class OraObject
{
    public long ObjNo { get; init; }
    public uint DataObj { get; init; }
    public long Owner { get; init; }
    /// <summary>
    /// Name starts as UnknownName. Name and SubName remain settable after construction, while the
    /// other members are init-only.
    /// </summary>
    public string Name { get; set; } = BootTable.UnknownName;
    public string? SubName { get; set; }
    public int Type { get; init; }
    public string? Created { get; init; }
    public string? Modified { get; init; }
    public bool Dropped { get; init; }
}
