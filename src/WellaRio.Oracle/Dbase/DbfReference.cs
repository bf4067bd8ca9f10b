using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WellaRio.Oracle.Storage;

namespace WellaRio.Oracle.Dbase;

/// <summary>
/// Reference-file ingest. A reference is either a structure, read from a file's
/// header or from a structure CSV, or a data CSV (a header row plus data rows).
/// A data CSV can be matched against a table's fixed-width records to lay out
/// the table's fields. If too few rows can be proven, the reason is put in the
/// note and no structure is returned.
/// </summary>
public static class DbfReference
{
    public sealed class Loaded
    {
        public string Path { get; init; } = "";
        public string Name { get; init; } = "";
        // Either Structure, or Header together with Rows, is set.
        public DbfStructure? Structure { get; init; }
        public string[]? Header { get; init; }
        public List<string[]>? Rows { get; init; }
    }

    public static Loaded? Load(string path, List<string> notes)
    {
        try
        {
            if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                && !path.Contains("STRUCTURE", StringComparison.OrdinalIgnoreCase)
                && !path.Contains("GENERIC", StringComparison.OrdinalIgnoreCase))
            {
                var stream = new FileByteSource(path);
                try
                {
                    var structure = DbfStructure.ReadHeader(stream, strict: false);
                    if (structure is null)
                    {
                        notes.Add($"{System.IO.Path.GetFileName(path)}: structure CSV has no header comment — skipped.");
                        return null;
                    }
                    return new Loaded { Path = path, Name = structure.Name, Structure = structure };
                }
                finally { stream.Dispose(); }
            }
            var rows = ReadCsv(path);
            if (rows.Count < 2)
            {
                notes.Add($"{System.IO.Path.GetFileName(path)}: empty CSV — skipped.");
                return null;
            }
            var viaStructure = DbfStructure.FromStructureCsv(path, rows);
            if (viaStructure is not null)
                return new Loaded { Path = path, Name = viaStructure.Name, Structure = viaStructure };
            return new Loaded
            {
                Path = path,
                Name = DbfTable.TableName(path),
                Header = rows[0],
                Rows = rows.Skip(1).ToList()
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            notes.Add($"{Path.GetFileName(path)}: unreadable ({e.Message}) — skipped.");
            return null;
        }
    }

    /// <summary>
    /// RFC-4180 split with a delimiter decided per file (comma / semicolon / tab):
    /// count over the header row, quote state per char; embedded newlines inside a
    /// quoted field stay in that field.
    /// </summary>
    public static List<string[]> ReadCsv(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string text;
        // Strict UTF-8 first; any invalid byte sequence sends the whole file through code page
        // 1252 instead.
        try { text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(1252).GetString(bytes); }
        text = text.TrimStart('\uFEFF');
        var firstLine = text.Split('\n', 2)[0];
        // The delimiter is whichever of comma, semicolon or tab occurs most in the first line; on
        // a tie the comma wins, since OrderByDescending keeps the original order.
        var delim = new[] { ',', ';', '\t' }.OrderByDescending(d => firstLine.Count(c => c == d)).First();
        var rows = new List<string[]>();
        var field = new StringBuilder();
        var row = new List<string>();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
                continue;
            }
            // A quote opens a quoted field only at the start of a field; elsewhere it is kept as a
            // literal character.
            if (c == '"' && field.Length == 0) { quoted = true; continue; }
            if (c == delim) { row.Add(field.ToString()); field.Clear(); continue; }
            if (c == '\n')
            {
                row.Add(field.ToString().TrimEnd('\r'));
                field.Clear();
                // Blank lines, meaning a single empty field, are dropped.
                if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
                row = [];
                continue;
            }
            field.Append(c);
        }
        // A last line with no trailing newline is still kept.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString().TrimEnd('\r')); rows.Add(row.ToArray()); }
        return rows;
    }

    // ---- type inference ----

    private enum VType { None, Char, Numeric, Date }

    private static VType Classify(string raw, out decimal number, out string isoDate)
    {
        number = 0;
        isoDate = "";
        var t = raw.Trim();
        if (t.Length == 0) return VType.None;
        if (decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out number))
        {
            // Bare run of exactly 8 digits = the dbf Date pack convention (YYYYMMDD).
            if (t.Length == 8 && DbfTable.TryUnpackDate(Encoding.ASCII.GetBytes(t), out _))
                return VType.Date;
            return VType.Numeric;
        }
        // Only the part before a space or 'T' is tested, so a date-time keeps just its date.
        var leadDate = t.Split(' ', 'T')[0];
        string[] dateFormats = ["yyyy-MM-dd", "dd.MM.yyyy", "dd/MM/yyyy", "d.M.yyyy", "yyyy/MM/dd", "MM/dd/yyyy", "d/M/yyyy", "M/d/yyyy"];
        foreach (var f in dateFormats)
        {
            if (DateTime.TryParseExact(leadDate, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                isoDate = d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                return VType.Date;
            }
        }
        return VType.Char;
    }

    /// <summary>
    /// Lay out the FIXED-WIDTH table record from a data CSV: each row is pinned to a
    /// record by its rarest token, its values are located left to right, and each
    /// column's usual position gives its field. Returns null, with the reason in
    /// <paramref name="note"/>, when fewer than three rows can be proven.
    /// </summary>
    public static DbfStructure? MatchRows(DbfTable table, Loaded csv, IReadOnlyList<DbfField> inferred, out string note)
    {
        note = "";
        var headers = csv.Header!;
        var n = headers.Length;
        var recLen = table.RecordLength;

        // Index every whitespace token (3+ chars, numbers normalized) of every record.
        var records = new List<string>();
        var latin1 = Encoding.Latin1;
        table.ForEachRecordText(b => records.Add(latin1.GetString(b)), 200000);
        var tokenIndex = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var r = 0; r < records.Count; r++)
            foreach (var tok in records[r].Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length >= 3).Select(t => NumberToken(t) ?? t).Distinct())
            {
                if (!tokenIndex.TryGetValue(tok, out var list)) tokenIndex[tok] = list = [];
                // Each token's record list stops at 1000 entries; MatchRows skips tokens that
                // reach the cap.
                if (list.Count < 1000) list.Add(r); // a token reappearing thousands of times identifies nothing
            }
        var occ = new List<int>[n];
        var ends = new List<int>[n];
        var scales = new List<int>[n];
        var classFreq = new int[n, 4];
        for (var c = 0; c < n; c++) { occ[c] = []; ends[c] = []; scales[c] = []; }

        const int sample = 200000;
        var prove = 0;
        var anchor = new bool[n];
        foreach (var row in csv.Rows!.Take(sample))
            for (var c = 0; c < n && c < row.Length; c++)
                if (row[c].Trim().Length > 0) anchor[c] = true;
        foreach (var row in csv.Rows!.Take(sample))
        {
            if (prove >= 400 && (prove >= 5000 || Enumerable.Range(0, n).All(c => !anchor[c] || occ[c].Count >= 20))) break;
            // Match by the rarest of the row's text and number tokens, not the first.
            List<int>? cand = null;
            foreach (var tok in row.Where(v => Classify(v, out _, out _) is VType.Char or VType.Numeric)
                         .SelectMany(v => v.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                         .Where(t => t.Length >= 3).Select(t => NumberToken(t) ?? t))
                if (tokenIndex.TryGetValue(tok, out var list) && (cand is null || list.Count < cand.Count)) cand = list;
            // A row with no indexed token, or whose rarest token hit the 1000 cap, is skipped; its
            // candidate list would be truncated and could miss the real record.
            if (cand is null || cand.Count >= 1000) continue;
            foreach (var ri in cand)
            {
                var cells = MatchRow(records[ri], row, n);
                if (cells is null) continue;
                prove++;
                for (var c = 0; c < n; c++)
                {
                    var v = c < row.Length ? row[c] : "";
                    var vt = Classify(v, out _, out _);
                    classFreq[c, (int)vt]++;
                    if (cells[c] is not { } cell) continue;
                    var (s, e) = cell;
                    occ[c].Add(s);
                    ends[c].Add(e);
                    var text = records[ri].Substring(s, e - s + 1);
                    var dot = text.IndexOf('.');
                    scales[c].Add(dot < 0 ? 0 : text.Length - dot - 1);
                }
                // Only the first candidate record that matches is counted, so one CSV row proves
                // at most one record.
                break;
            }
        }

        if (prove < 3)
        {
            note = $"{Path.GetFileName(csv.Path)}: too few rows provable against table '{table.Name}' (need ≥3, got {prove}) — skipped.";
            return null;
        }

        // Per column: mostly numeric or not, and its usual end (numeric) or start offset.
        var numeric = new bool[n];
        var start = new int[n];
        for (var c = 0; c < n; c++)
        {
            start[c] = -1;
            // A column counts as numeric only when numeric values outnumber text and dates
            // together; a tie falls to non-numeric.
            numeric[c] = classFreq[c, (int)VType.Numeric] > classFreq[c, (int)VType.Char] + classFreq[c, (int)VType.Date];
            // Numbers are right-aligned in fixed-width records, so a numeric column is pinned by
            // its usual end offset and a text column by its usual start.
            var known = numeric[c] ? ends[c] : occ[c];
            if (known.Count >= 3)
            {
                var mode = known.GroupBy(w => w).OrderByDescending(g => g.Count()).First();
                // The most common offset must cover at least 60% of placements; with 10
                // placements, 6 must agree, or the column stays unplaced.
                if (mode.Count() >= known.Count * 0.6) start[c] = mode.Key;
            }
        }
        var last = 0;
        // Placed offsets must strictly increase in column order; a column whose offset is at or
        // before an earlier one is dropped back to unplaced.
        for (var c = 0; c < n; c++)
            if (start[c] >= 0 && start[c] <= last) start[c] = -1; else if (start[c] >= 0) last = start[c];

        var fields = new List<DbfField>();
        var runStart = 1;
        var i = 0;
        while (i < n)
        {
            var j = i;
            while (j < n && start[j] < 0) j++;
            var cols = Enumerable.Range(i, j - i).ToList();
            int hi;
            // For a numeric column, start[j] is its end offset, so the run of unplaced columns
            // before it cannot end at start[j] - 1; it is first taken as empty and then widened by
            // EndInGap below.
            if (j < n) hi = numeric[j] ? runStart - 1 : start[j] - 1;
            else hi = recLen - 1;
            if (j < n && numeric[j] && cols.Count > 0) hi = EndInGap(inferred, start[j], runStart);
            AddRun(fields, cols, headers, inferred, runStart, hi);
            runStart = Math.Max(runStart, hi + 1);
            if (j >= n) break;
            int mStart, mEnd;
            char type;
            // A numeric field spans from the end of the previous field up to its pinned end
            // offset, taking the leading padding with it.
            if (numeric[j]) { mStart = runStart; mEnd = start[j]; }
            else
            {
                mStart = start[j];
                var k = j + 1;
                while (k < n && start[k] < 0) k++;
                // A text field ends just before the next placed column, at the record end when
                // none follows, or, before a numeric column, where EndBefore says.
                mEnd = k >= n ? recLen - 1 : numeric[k] ? EndBefore(inferred, mStart, ends[j].DefaultIfEmpty(mStart).Max(), start[k]) : start[k] - 1;
                // When unplaced columns follow this one, the field is limited to its widest seen
                // value or the inferred field at its start, leaving room for them.
                if (k > j + 1) mEnd = Math.Min(mEnd, Math.Max(ends[j].DefaultIfEmpty(mStart).Max(), FieldEndAt(inferred, mStart)));
            }
            if (mEnd < mStart) { note = $"{Path.GetFileName(csv.Path)}: table '{table.Name}' had no free span — structure taken as-is."; return null; }
            // Date needs more date than text values and exactly 8 bytes, the packed YYYYMMDD
            // width.
            type = numeric[j] ? 'N'
                : classFreq[j, (int)VType.Date] > classFreq[j, (int)VType.Char] && mEnd - mStart + 1 == 8 ? 'D'
                : 'C';
            // Decimals is the most common count of digits after the dot among the matched texts; a
            // tie goes to whichever count was seen first.
            var decimals = type == 'N' && scales[j].Count > 0
                ? scales[j].GroupBy(w => w).OrderByDescending(g => g.Count()).First().Key : 0;
            fields.Add(new DbfField { Name = CleanName(headers[j], j), Type = type, Offset = mStart, Length = mEnd - mStart + 1, Decimals = decimals });
            runStart = mEnd + 1;
            i = j + 1;
        }
        if (runStart < recLen)
            AddRun(fields, runStart, recLen - 1);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in fields)
        {
            var a = 2;
            // Duplicate names get a suffix: a second NAME becomes NAME_2, a third NAME_3, with
            // earlier digits and underscores trimmed first.
            while (!seen.Add(f.Name)) { f.Name = f.Name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '_') + "_" + a; a++; }
        }
        note = $"{Path.GetFileName(csv.Path)}: {prove:N0} row(s) matched against '{table.Name}' "
             + $"({start.Count(p => p >= 0)} of {n} columns placed).";
        var structure = new DbfStructure
        {
            Version = inferred.Any(f => f.Type is 'B' or 'I' or 'T' or 'Y') ? (byte)0x30 : (byte)0x03,
            RecordLength = recLen, Fields = fields, Source = csv.Path,
            Kind = "dbv csv-matched", Name = csv.Name, CodePage = 3
        };
        return structure;
    }

    /// <summary>Index key for a numeric token: dividing by 1.000… drops trailing zeros,
    /// so "49.90" and "49.9" give the same key.</summary>
    private static string? NumberToken(string raw)
    {
        if (!raw.Any(char.IsAsciiDigit) || !decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value)) return null;
        // Dividing by 1 with 28 zero decimals normalizes the scale, so "49.90" and "49.9" both
        // become "#49.9".
        return "#" + (value / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
    }

    private static string CleanName(string raw, int index)
    {
        var sb = new StringBuilder();
        var u = raw.Trim().ToUpperInvariant();
        foreach (var c in u) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        // A header that is empty after trimming becomes C plus its column number: column index 0
        // gives C01.
        return sb.Length == 0 ? "C" + (index + 1).ToString("00") : sb.ToString();
    }

    /// <summary>Last offset of a run that ends before the inferred field covering
    /// <paramref name="lowestNextPreserved"/>; never below <paramref name="fallback"/> - 1.</summary>
    private static int EndInGap(IReadOnlyList<DbfField> inferred, int lowestNextPreserved, int fallback)
    {
        var next = inferred.FirstOrDefault(f => f.Offset <= lowestNextPreserved && lowestNextPreserved < f.Offset + f.Length);
        // The run never ends before fallback - 1, so at worst it is empty.
        return next is null ? fallback - 1 : Math.Max(fallback - 1, next.Offset - 1);
    }

    /// <summary>Last offset of the inferred field covering <paramref name="offset"/>,
    /// or the offset itself when no inferred field covers it.</summary>
    private static int FieldEndAt(IReadOnlyList<DbfField> inferred, int offset)
    {
        var covering = inferred.FirstOrDefault(f => f.Offset <= offset && offset < f.Offset + f.Length);
        return covering is null ? offset : covering.Offset + covering.Length - 1;
    }

    /// <summary>End of a column: just before the inferred numeric field covering
    /// <paramref name="nextStart"/> when that field begins after <paramref name="end"/>,
    /// else <paramref name="end"/>.</summary>
    private static int EndBefore(IReadOnlyList<DbfField> inferred, int start, int end, int nextStart)
    {
        var next = inferred.FirstOrDefault(f => f.Offset <= nextStart && nextStart < f.Offset + f.Length && f.Type == 'N');
        return next is not null && next.Offset > end ? next.Offset - 1 : end;
    }

    /// <summary>A run of record bytes [lo,hi] without a column: widens a directly
    /// preceding Character filler, else adds a new Character filler.</summary>
    private static void AddRun(List<DbfField> fields, int lo, int hi)
    {
        if (fields.Count > 0 && fields[^1].Type == 'C'
            && fields[^1].Offset + fields[^1].Length == lo)
        {
            var prev = fields[^1];
            fields[^1] = new DbfField { Name = prev.Name, Type = 'C', Offset = prev.Offset,
                                        Length = hi - prev.Offset + 1 };
            return;
        }
        fields.Add(new DbfField { Name = "C" + lo.ToString(), Type = 'C',
                                  Offset = lo, Length = hi - lo + 1 });
    }

    private static void AddRun(List<DbfField> fields, List<int> cols, string[] headers,
        IReadOnlyList<DbfField> inferred, int lo, int hi)
    {
        // An empty range adds nothing.
        if (hi < lo) return;
        if (cols.Count == 0) { AddRun(fields, lo, hi); return; }
        var overlap = inferred.Where(f => f.Offset >= lo && f.Offset + f.Length - 1 <= hi)
            .OrderBy(f => f.Offset).ToList();
        if (overlap.Count == cols.Count && overlap.Count > 0)
        {
            // The inference already pins one field per column, in the same order.
            for (var k = 0; k < cols.Count; k++)
            {
                var f = overlap[k];
                var a = k == 0 ? lo : f.Offset;
                // Each field stretches to just before the next inferred field, and the outer two
                // reach the run's bounds, so the run is covered with no gaps.
                var b = k == cols.Count - 1 ? hi : overlap[k + 1].Offset - 1;
                fields.Add(new DbfField { Name = CleanName(headers[cols[k]], cols[k]), Type = f.Type, Offset = a, Length = b - a + 1, Decimals = f.Decimals });
            }
            return;
        }
        var name = string.Join("_", cols.Select(c => CleanName(headers[c], c)));
        // The inferred type is kept only when a single non-numeric inferred field fills the run
        // exactly; otherwise the joined run is Character.
        var type = overlap.Count == 1 && overlap[0].Type != 'N' && overlap[0].Offset == lo
            && overlap[0].Length == hi - lo + 1 ? overlap[0].Type : 'C';
        fields.Add(new DbfField { Name = name, Type = type, Offset = lo, Length = hi - lo + 1 });
    }

    /// <summary>
    /// Walk the values of one CSV row through the table's fixed-width record,
    /// left to right, matching each value's emitted text at-or-after the cursor.
    /// </summary>
    private static (int Start, int End)?[]? MatchRow(string record, string[] row, int n)
    {
        var cells = new (int, int)?[n];
        // The cursor starts at 1, which skips offset 0 of the record text.
        var cursor = 1;
        var tried = 0;
        var found = 0;
        for (var c = 0; c < n && c < row.Length; c++)
        {
            var v = row[c].Trim();
            var kind = Classify(v, out var number, out var iso);
            if (kind == VType.None) continue;
            tried++;
            var s = -1;
            var e = -1;
            switch (kind)
            {
                case VType.Char:
                    s = record.IndexOf(v, cursor, StringComparison.Ordinal);
                    if (s >= 0) e = s + v.Length - 1;
                    break;
                case VType.Date:
                    var posted = iso.Length > 0 ? iso : v;
                    s = record.IndexOf(posted, cursor, StringComparison.Ordinal);
                    // A packed date always takes 8 bytes.
                    if (s >= 0) e = s + 7;
                    break;
                case VType.Numeric:
                    (s, e) = FitNumber(record, cursor, number);
                    break;
            }
            if (s < 0) continue;
            cells[c] = (s, e);
            // Each later value must be found after this one, which keeps columns in order inside
            // the record.
            cursor = e + 1;
            found++;
        }
        // At least 60% of non-empty values, and never fewer than 2, must be found: 5 values need
        // 3, and 3 values need 2.
        return tried > 0 && found >= Math.Max(2, tried * .6) ? cells : null;
    }

    private static (int Start, int End) FitNumber(string record, int from, decimal value)
    {
        for (var start = from; start < record.Length; start++)
        {
            var ch = record[start];
            if (char.IsAsciiDigit(ch) || ch == '-' || ch == '.')
            {
                // Starting inside a digit run is skipped so "123" is never matched within "4123".
                if (start > 0 && (char.IsAsciiDigit(record[start - 1]) || record[start - 1] == '.'))
                    continue; // inside a longer numeric run
                var end = start;
                while (end < record.Length && (char.IsAsciiDigit(record[end]) || record[end] == '-' || record[end] == '.')) end++;
                // Longest prefix first, so "12.50" matches the value 12.5 over its full width
                // before any shorter "12.5".
                for (var e = end; e > start; e--)
                {
                    if (decimal.TryParse(record.AsSpan(start, e - start), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture, out var v) && v == value)
                        return (start, e - 1);
                }
                start = end; // this digit run is not the value
            }
        }
        return (-1, -1);
    }
}
