using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WellaRio.Oracle.Query;

/// <summary>
/// The SELECT that the SQL page answers on recovered rows: a select list of columns, <c>*</c>,
/// <c>COUNT(*)</c>, <c>NVL</c> and <c>TO_CHAR</c> with a date mask; WHERE with comparisons, LIKE,
/// BETWEEN, AND/OR/NOT and IS NULL; GROUP BY; ORDER BY a column or position, ASC/DESC; LIMIT; an
/// optional trailing semicolon. <c>--</c> comments are skipped. Parse reads the statement; Bind
/// resolves it against one table's columns and gives the <see cref="Runner"/> the rows are fed to.
/// </summary>
public sealed class SqlQuery
{
    private static readonly string[] Reserved =
        { "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "BY", "LIMIT", "AND", "OR", "NOT", "LIKE", "BETWEEN", "IS", "NULL", "ASC", "DESC" };

    /// <summary>Oracle date mask elements and their .NET equivalents, longest first.</summary>
    private static readonly (string Oracle, string Net)[] Masks =
        { ("YYYY", "yyyy"), ("HH24", "HH"), ("YY", "yy"), ("MM", "MM"), ("DD", "dd"), ("HH", "hh"), ("MI", "mm"), ("SS", "ss") };

    private readonly string _sql;
    private readonly List<Token> _tokens;

    private SqlQuery(string sql) { _sql = sql; _tokens = Tokenize(sql); }

    /// <summary>The table after FROM.</summary>
    public string Table { get; private set; } = "";
    /// <summary>The schema the table is qualified with, or null when unqualified.</summary>
    public string? Owner { get; private set; }
    /// <summary>The LIMIT, or -1 when there is none.</summary>
    public long Limit { get; private set; } = -1;

    /// <summary>Reads the statement; a statement that is not a SELECT or not well formed throws.</summary>
    public static SqlQuery Parse(string sql)
    {
        var q = new SqlQuery(sql);
        new Parser(q, null, null).Statement();
        return q;
    }

    /// <summary>
    /// Resolves the names against the table's columns. <paramref name="isNumeric"/> says which
    /// columns compare as numbers. At most <paramref name="maxRows"/> rows are returned, fewer
    /// when the LIMIT asks for fewer.
    /// </summary>
    public Runner Bind(IReadOnlyList<string> columnNames, IReadOnlyList<bool> isNumeric, long maxRows)
    {
        return new Runner(this, columnNames, isNumeric, Limit < 0 ? maxRows : Math.Min(Limit, maxRows), Limit < 0 || Limit > maxRows);
    }

    private enum Kind { Word, Name, Text, Number, Symbol, End }

    private readonly record struct Token(Kind Kind, string Text, int Start, int End);

    /// <summary>A value in the statement: Get reads it from a row and, for COUNT(*), the group's count.</summary>
    private sealed record Expr(Func<string?[], long, string?> Get, bool Numeric, bool Aggregate, int[] Columns, string Header);

    private sealed record Entry(string?[] Out, string?[] Keys, long Seq);

    private static List<Token> Tokenize(string sql)
    {
        var list = new List<Token>();
        for (int i = 0; ;)
        {
            while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
            if (i + 1 < sql.Length && sql[i] == '-' && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }
            int start = i;
            if (i >= sql.Length) { list.Add(new Token(Kind.End, "", i, i)); return list; }
            char c = sql[i];
            if (char.IsLetter(c) || c == '_')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '$' or '#')) i++;
                list.Add(new Token(Kind.Word, sql[start..i], start, i));
            }
            else if (char.IsDigit(c) || c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1]))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                list.Add(new Token(Kind.Number, sql[start..i], start, i));
            }
            else if (c is '\'' or '"')
            {
                // A doubled quote stands for one quote inside the text or name.
                var sb = new StringBuilder();
                while (true)
                {
                    if (++i >= sql.Length)
                        throw new SqlQueryException($"Syntax error: the {(c == '"' ? "quoted name" : "text")} at character {start + 1} is not closed.");
                    if (sql[i] == c && !(i + 1 < sql.Length && sql[i + 1] == c)) break;
                    if (sql[i] == c) i++;
                    sb.Append(sql[i]);
                }
                list.Add(new Token(c == '"' ? Kind.Name : Kind.Text, sb.ToString(), start, ++i));
            }
            else
            {
                i += i + 1 < sql.Length && sql.Substring(i, 2) is "<=" or ">=" or "<>" or "!=" ? 2 : 1;
                list.Add(new Token(Kind.Symbol, sql[start..i], start, i));
            }
        }
    }

    /// <summary>
    /// Compares two values, as numbers when <paramref name="numeric"/> (a value that does not read
    /// as a number then comes after the numbers), else as text; null when either is null.
    /// </summary>
    private static int? Compare(string? x, string? y, bool numeric)
    {
        if (x == null || y == null) return null;
        const NumberStyles n = NumberStyles.Float;
        var inv = CultureInfo.InvariantCulture;
        if (numeric && decimal.TryParse(x, n, inv, out var a) && decimal.TryParse(y, n, inv, out var b)) return a.CompareTo(b);
        double dx = 0, dy = 0;
        bool nx = numeric && double.TryParse(x, n, inv, out dx), ny = numeric && double.TryParse(y, n, inv, out dy);
        if (nx || ny) return nx && ny ? dx.CompareTo(dy) : nx ? -1 : 1;
        return Math.Sign(string.CompareOrdinal(x, y));
    }

    /// <summary>TO_CHAR of a date ("yyyy-MM-dd HH:mm:ss…" as the rows give it); other values pass unchanged.</summary>
    private static string? ToChar(string? v, string? mask)
    {
        if (v == null || mask == null || v.Length < 19 ||
            !DateTime.TryParseExact(v[..19], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return v;
        var sb = new StringBuilder();
        for (int i = 0; i < mask.Length;)
        {
            var m = Masks.FirstOrDefault(m => string.Compare(mask, i, m.Oracle, 0, m.Oracle.Length, StringComparison.OrdinalIgnoreCase) == 0);
            if (m.Oracle == null) sb.Append(mask[i++]);
            else { sb.Append(d.ToString(m.Net, CultureInfo.InvariantCulture)); i += m.Oracle.Length; }
        }
        return sb.ToString();
    }

    /// <summary>
    /// One pass over the tokens. Without names (Parse) it checks the syntax and reads Table, Owner
    /// and Limit; with names (Bind) it also resolves the columns into the parts the Runner uses.
    /// </summary>
    private sealed class Parser
    {
        private readonly SqlQuery _q;
        private readonly IReadOnlyList<string>? _names;
        private readonly IReadOnlyList<bool>? _numeric;
        private int _at;
        private string? _noCount; // the clause being read, when COUNT(*) may not appear in it

        public readonly List<Expr> Select = new(), GroupBy = new();
        public readonly List<(Expr Key, bool Desc)> OrderBy = new();
        public readonly SortedSet<int> Needed = new();
        public Func<string?[], bool?>? Where;

        public Parser(SqlQuery q, IReadOnlyList<string>? names, IReadOnlyList<bool>? numeric)
        {
            _q = q; _names = names; _numeric = numeric;
        }

        private Token Peek => _q._tokens[_at];
        private Token Next() => _q._tokens[_at++];
        private bool IsWord(string w) => Peek.Kind == Kind.Word && Peek.Text.Equals(w, StringComparison.OrdinalIgnoreCase);
        private bool AcceptWord(string w) { if (!IsWord(w)) return false; _at++; return true; }
        private bool Accept(string symbol) { if (Peek.Kind != Kind.Symbol || Peek.Text != symbol) return false; _at++; return true; }
        private void ExpectWord(string w) { if (!AcceptWord(w)) throw Syntax(Peek); }
        private void Expect(string symbol) { if (!Accept(symbol)) throw Syntax(Peek); }

        private static SqlQueryException Syntax(Token t) => new(t.Kind == Kind.End
            ? "Syntax error: the statement ends too early."
            : $"Syntax error near '{t.Text}' (character {t.Start + 1}).");

        public void Statement()
        {
            if (!AcceptWord("SELECT")) throw new SqlQueryException("Only SELECT statements can be run here.");
            if (Accept("*"))
            {
                for (int i = 0; _names != null && i < _names.Count; i++) Select.Add(Column(i));
            }
            else
                do Select.Add(Value()); while (Accept(","));
            ExpectWord("FROM");
            string first = Identifier();
            if (Accept(".")) { _q.Owner = first; _q.Table = Identifier(); }
            else _q.Table = first;

            _noCount = "WHERE";
            if (AcceptWord("WHERE")) Where = Or();
            _noCount = "GROUP BY";
            if (AcceptWord("GROUP"))
            {
                ExpectWord("BY");
                do GroupBy.Add(Value()); while (Accept(","));
            }
            _noCount = null;
            if (AcceptWord("ORDER"))
            {
                ExpectWord("BY");
                do OrderBy.Add((Peek.Kind == Kind.Number ? Position() : Value(), Descending()));
                while (Accept(","));
            }
            if (AcceptWord("LIMIT"))
            {
                var n = Next();
                if (n.Kind != Kind.Number || !long.TryParse(n.Text, NumberStyles.None, CultureInfo.InvariantCulture, out long limit)) throw Syntax(n);
                _q.Limit = limit;
            }
            Accept(";");
            if (Peek.Kind != Kind.End) throw Syntax(Peek);

            // In a grouped query every value outside COUNT(*) must come from the grouped columns.
            if (_names == null || GroupBy.Count == 0 && !Select.Any(e => e.Aggregate)) return;
            var grouped = GroupBy.SelectMany(g => g.Columns).ToHashSet();
            foreach (var e in Select.Concat(OrderBy.Select(o => o.Key)))
                if (!e.Aggregate && !e.Columns.All(grouped.Contains))
                    throw new SqlQueryException($"{e.Header} must be in the GROUP BY.");
        }

        private bool Descending()
        {
            if (AcceptWord("DESC")) return true;
            AcceptWord("ASC");
            return false;
        }

        /// <summary>ORDER BY n: the n-th item of the select list.</summary>
        private Expr Position()
        {
            var t = Next();
            if (!int.TryParse(t.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) throw Syntax(t);
            if (_names == null && Select.Count == 0) return Column(-1); // SELECT * before Bind
            if (n < 1 || n > Select.Count)
                throw new SqlQueryException($"ORDER BY {n}: the select list has {Select.Count} columns.");
            return Select[n - 1];
        }

        private string Identifier()
        {
            var t = Next();
            if (t.Kind == Kind.Name || t.Kind == Kind.Word && !Reserved.Contains(t.Text.ToUpperInvariant())) return t.Text;
            throw Syntax(t);
        }

        private Expr Column(int ordinal)
        {
            if (ordinal >= 0) Needed.Add(ordinal);
            return new Expr((row, _) => row[ordinal], ordinal >= 0 && _numeric![ordinal], false, new[] { ordinal },
                            ordinal >= 0 ? _names![ordinal] : "");
        }

        private Expr Value()
        {
            int from = _at;
            var t = Next();
            int start = t.Start;
            string Header() => _q._sql[start.._q._tokens[_at - 1].End];
            if (t.Kind == Kind.Text) return new Expr((_, _) => t.Text, false, false, Array.Empty<int>(), Header());
            if (t.Kind == Kind.Symbol && t.Text == "-" && Peek.Kind == Kind.Number) { var n = Next(); t = n with { Text = "-" + n.Text }; }
            if (t.Kind == Kind.Number)
                return decimal.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    ? new Expr((_, _) => t.Text, true, false, Array.Empty<int>(), Header())
                    : throw Syntax(t);
            if (t.Kind == Kind.Word && Peek.Kind == Kind.Symbol && Peek.Text == "(")
            {
                _at++;
                switch (t.Text.ToUpperInvariant())
                {
                    case "COUNT":
                        Expect("*"); Expect(")");
                        if (_noCount != null) throw new SqlQueryException($"COUNT(*) cannot be used in {_noCount}.");
                        return new Expr((_, n) => n.ToString(CultureInfo.InvariantCulture), true, true, Array.Empty<int>(), Header());
                    case "NVL":
                        var a = Value(); Expect(","); var b = Value(); Expect(")");
                        return new Expr((r, n) => a.Get(r, n) ?? b.Get(r, n), a.Numeric, a.Aggregate || b.Aggregate,
                                        a.Columns.Concat(b.Columns).ToArray(), Header());
                    case "TO_CHAR":
                        var v = Value();
                        string? mask = null;
                        if (Accept(","))
                        {
                            var m = Next();
                            if (m.Kind != Kind.Text) throw Syntax(m);
                            mask = m.Text;
                        }
                        Expect(")");
                        return new Expr((r, n) => ToChar(v.Get(r, n), mask), false, v.Aggregate, v.Columns, Header());
                    default:
                        throw new SqlQueryException($"{t.Text} is not supported; the functions are COUNT(*), NVL and TO_CHAR.");
                }
            }
            _at = from;
            string name = Identifier();
            if (_names == null) return Column(-1);
            // A bare name matches whatever its case, a quoted one exactly.
            var how = t.Kind == Kind.Name ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int i = 0; i < _names.Count; i++)
                if (_names[i].Equals(name, how)) return Column(i);
            throw new SqlQueryException($"No column called {name} in {_q.Table}.");
        }

        // Conditions are three-valued: null (unknown) when a compared value is null, as in Oracle.
        private Func<string?[], bool?> Or()
        {
            var c = And();
            while (AcceptWord("OR")) { var l = c; var r = And(); c = row => l(row) | r(row); }
            return c;
        }

        private Func<string?[], bool?> And()
        {
            var c = Not();
            while (AcceptWord("AND")) { var l = c; var r = Not(); c = row => l(row) & r(row); }
            return c;
        }

        private Func<string?[], bool?> Not()
        {
            if (AcceptWord("NOT")) { var c = Not(); return row => !c(row); }
            if (!Accept("(")) return Predicate();
            var inner = Or();
            Expect(")");
            return inner;
        }

        private Func<string?[], bool?> Predicate()
        {
            var a = Value();
            if (AcceptWord("IS"))
            {
                bool isNot = AcceptWord("NOT");
                ExpectWord("NULL");
                return row => a.Get(row, 0) == null != isNot;
            }
            bool not = AcceptWord("NOT");
            if (AcceptWord("LIKE"))
            {
                var p = Value();
                string? last = null;
                Regex? like = null;
                return row =>
                {
                    string? v = a.Get(row, 0), pattern = p.Get(row, 0);
                    if (v == null || pattern == null) return null;
                    // % is any run of characters, _ any one character.
                    if (pattern != last)
                        like = new Regex(@"\A" + string.Concat(pattern.Select(ch => ch == '%' ? ".*" : ch == '_' ? "." : Regex.Escape(ch.ToString()))) + @"\z",
                                         RegexOptions.Singleline | RegexOptions.CultureInvariant);
                    last = pattern;
                    return like!.IsMatch(v) != not;
                };
            }
            if (AcceptWord("BETWEEN"))
            {
                var lo = Value();
                ExpectWord("AND");
                var hi = Value();
                return row =>
                {
                    string? v = a.Get(row, 0);
                    int? l = Compare(v, lo.Get(row, 0), a.Numeric || lo.Numeric), h = Compare(v, hi.Get(row, 0), a.Numeric || hi.Numeric);
                    bool? inside = (l is int x ? x >= 0 : null) & (h is int y ? y <= 0 : null);
                    return not ? !inside : inside;
                };
            }
            if (not) throw Syntax(Peek);
            var op = Next();
            if (op.Kind != Kind.Symbol || op.Text is not ("=" or "<>" or "!=" or "<" or ">" or "<=" or ">=")) throw Syntax(op);
            var b = Value();
            bool numeric = a.Numeric || b.Numeric;
            return row => Compare(a.Get(row, 0), b.Get(row, 0), numeric) is int c
                ? op.Text switch { "=" => c == 0, "<>" or "!=" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 }
                : null;
        }
    }

    /// <summary>
    /// Takes a table's rows one at a time: Set the Needed columns, then Offer the row. Finish
    /// gives the result rows.
    /// </summary>
    public sealed class Runner
    {
        private readonly Parser _p;
        private readonly string?[] _row;
        private readonly int _cap;        // the most rows returned
        private readonly bool _capped;    // the cap is maxRows rather than the LIMIT, so passing it truncates
        private readonly bool _grouped;
        private readonly List<Entry> _rows = new();
        private readonly Dictionary<string, Group> _groups = new();
        private long _matched;

        internal Runner(SqlQuery q, IReadOnlyList<string> names, IReadOnlyList<bool> numeric, long cap, bool capped)
        {
            _p = new Parser(q, names, numeric);
            _p.Statement();
            _row = new string?[names.Count];
            _cap = (int)Math.Min(cap, int.MaxValue);
            _capped = capped;
            _grouped = _p.GroupBy.Count > 0 || _p.Select.Any(e => e.Aggregate);
            ColumnNames = _p.Select.Select(e => e.Header).ToArray();
            Needed = _p.Needed.ToArray();
        }

        /// <summary>The result's column headings.</summary>
        public string[] ColumnNames { get; }
        /// <summary>The ordinals of the columns the query reads; only these need Set.</summary>
        public int[] Needed { get; }
        /// <summary>True when more rows matched than the row ceiling let through.</summary>
        public bool Truncated { get; private set; }
        /// <summary>The rows offered so far.</summary>
        public long RowsRead { get; private set; }

        /// <summary>Sets a column of the current row; null is SQL NULL.</summary>
        public void Set(int ordinal, string? text) => _row[ordinal] = text;

        /// <summary>Takes the current row; false once no more rows are wanted.</summary>
        public bool Offer()
        {
            RowsRead++;
            if (_p.Where != null && _p.Where(_row) != true) return true;
            _matched++;
            if (_grouped)
            {
                string key = string.Join("\u0001", _p.GroupBy.Select(g => g.Get(_row, 0) is { } v ? "=" + v : "\u0002"));
                if (!_groups.TryGetValue(key, out var g)) _groups.Add(key, g = new Group((string?[])_row.Clone()));
                g.Count++;
                return true;
            }
            if (_p.OrderBy.Count > 0)
            {
                // Sorting waits for the last row; meanwhile only the leading rows are kept.
                _rows.Add(Project(_row, 0, _matched));
                if (_rows.Count >= 2L * _cap + 1000) Trim();
                return true;
            }
            if (_rows.Count >= _cap) { Truncated = _capped; return false; }
            _rows.Add(Project(_row, 0, _matched));
            return _capped || _rows.Count < _cap;
        }

        /// <summary>The result rows, sorted and cut to the row ceiling.</summary>
        public IEnumerable<string?[]> Finish()
        {
            if (_grouped)
            {
                // COUNT(*) without GROUP BY gives one row even when nothing matched.
                if (_groups.Count == 0 && _p.GroupBy.Count == 0) _groups.Add("", new Group(new string?[_row.Length]));
                long seq = 0;
                foreach (var g in _groups.Values) _rows.Add(Project(g.Row, g.Count, seq++));
                _matched = _rows.Count;
            }
            if (_grouped || _p.OrderBy.Count > 0)
            {
                Trim();
                Truncated = _capped && _matched > _cap;
            }
            return _rows.Select(r => r.Out);
        }

        private Entry Project(string?[] row, long count, long seq) =>
            new(_p.Select.Select(e => e.Get(row, count)).ToArray(), _p.OrderBy.Select(o => o.Key.Get(row, count)).ToArray(), seq);

        /// <summary>Sorts the kept rows (nulls last ascending, first descending, as in Oracle) and drops those past the cap.</summary>
        private void Trim()
        {
            _rows.Sort((a, b) =>
            {
                for (int k = 0; k < _p.OrderBy.Count; k++)
                {
                    string? x = a.Keys[k], y = b.Keys[k];
                    int c = x == null ? (y == null ? 0 : 1) : y == null ? -1 : Compare(x, y, _p.OrderBy[k].Key.Numeric)!.Value;
                    if (c != 0) return _p.OrderBy[k].Desc ? -c : c;
                }
                return a.Seq.CompareTo(b.Seq);
            });
            if (_rows.Count > _cap) _rows.RemoveRange(_cap, _rows.Count - _cap);
        }

        /// <summary>One GROUP BY group: its first row, for the grouped values, and its row count.</summary>
        private sealed class Group(string?[] row)
        {
            public readonly string?[] Row = row;
            public long Count;
        }
    }
}
