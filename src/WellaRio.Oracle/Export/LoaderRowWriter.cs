using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Writes the SQL*Loader control file and the data file beside it.
/// </summary>
public sealed class LoaderRowWriter : IRowWriter
{
    // Unit and record separators, which do not occur in ordinary text.
    private const char FieldSep  = '\u001F';
    /// <summary>
    /// Each record ends with the record separator and a newline, matching no value text.
    /// </summary>
    private const string Eor = "\u001E\n";

    private readonly string path, tableName, owner;
    private readonly StreamWriter OutputStream;

    public LoaderRowWriter(string dataPath, string? owner = null, string? tableName = null)
    {
        // A null owner or table name falls back to the table passed to Begin.
        this.owner = owner; this.tableName = tableName; path = dataPath;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dataPath))!);

        // Without a BOM, so the first field of the data file does not start with one.
        OutputStream = new StreamWriter(new FileStream(dataPath, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024),
                                   new UTF8Encoding(false), 64 * 1024);
    }

    /// <summary>
    /// Name of the file that holds a LOB column's values: the packed file RowDecoder writes into
    /// the <c>{data}_lob</c> folder beside the data file.
    /// </summary>
    private string LobFileFor(OraTable t, OraColumn c) => Path.GetFileNameWithoutExtension(path)
                                               + "_lob/"
                                               + TableExporter.SafeName(t.DisplayName + "-" + c.Name)
                                               + ".pack";

    public void Begin(OraTable table, IReadOnlyList<OraColumn> columns)
    {
        var sctl = new StringBuilder();
        sctl.AppendLine("-- WellaRio load control file: " + Path.GetFileNameWithoutExtension(path) + ".ctl");
        sctl.AppendLine("-- Load it only onto an empty table. If Oracle")
          .AppendLine("-- disagrees with any of the column spellings here, the dictionary");
        sctl.AppendLine("-- is what is wrong, and the object will say why then.");
        // Names the data file only, so the control file must sit in the same folder. Records end
        // with Eor, so a newline inside a value stays in its field.
        sctl.Append("LOAD DATA INFILE '").Append(Path.GetFileName(path)).AppendLine("' \"STR X'1E0A'\"");
        sctl.AppendLine("INTO TABLE " + DdlBuilder.Quote(owner ?? table.Owner) + "." + DdlBuilder.Quote(tableName ?? table.DisplayName));
        // REPLACE deletes the table's existing rows before loading. TRAILING NULLCOLS lets empty
        // trailing fields load as null.
        sctl.AppendLine("REPLACE FIELDS TERMINATED BY X'1F' TRAILING NULLCOLS");
        sctl.AppendLine("(");

        for (int i = 0; i < columns.Count; i++)
        {
            OraColumn c = columns[i];
            string name = DdlBuilder.Quote(c.Name);

            // How a SQL expression refers to the field: bare when the name is plain
            // uppercase, quoted otherwise.
            string target = c.Name.Length > 0 && char.IsAsciiLetterUpper(c.Name[0])
                              && c.Name.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch) || ch == '_')
                          ? ":" + c.Name
                          : ":\"" + c.Name.Replace("\"", "") + "\"";

            // Each field's order must match the order Write emits values, one per column.
            string field = c.Type switch
            {
                // LONG and LOB values come from their own file; the record holds only a flag.
                OraType.Long or OraType.Clob =>
                    $"LOB_{i} FILLER CHAR(1),{Environment.NewLine}    {name} LOBFILE(CONSTANT '{LobFileFor(table, c)}') CHARACTERSET AL32UTF8 NULLIF LOB_{i} = 'Y'",

                OraType.LongRaw or OraType.Blob =>
                    $"LOB_{i} FILLER CHAR(1),{Environment.NewLine}    {name} LOBFILE(CONSTANT '{LobFileFor(table, c)}') RAW NULLIF LOB_{i} = 'Y'",

                OraType.Date => name + " DATE \"YYYY-MM-DD HH24:MI:SS\"",
                OraType.Timestamp => name + " TIMESTAMP \"YYYY-MM-DD HH24:MI:SS.FF9\"",
                OraType.TimestampLtz => name + " CHAR(64) \"CAST(TO_TIMESTAMP_TZ(" + target + ", 'YYYY-MM-DD HH24:MI:SS.FF9 TZH:TZM') AS TIMESTAMP WITH LOCAL TIME ZONE)\"",
                OraType.TimestampTz => name + " TIMESTAMP WITH TIME ZONE \"YYYY-MM-DD HH24:MI:SS.FF9 TZH:TZM\"",
                OraType.IntervalYm => name + " CHAR(64) \"TO_YMINTERVAL(" + target + ")\"",
                OraType.IntervalDs => name + " CHAR(64) \"TO_DSINTERVAL(" + target + ")\"",
                OraType.Float4 => name + " CHAR(64) \"TO_BINARY_FLOAT(" + target + ")\"",
                OraType.Float8 => name + " CHAR(64) \"TO_BINARY_DOUBLE(" + target + ")\"",
                OraType.Raw => name + " CHAR(4000) \"HEXTORAW(" + target + ")\"",
                OraType.RowId => name + " CHAR(64) \"CHARTOROWID(" + target + ")\"",
                OraType.Number => name + " CHAR(64)",
                _  => $"{name} CHAR({Math.Max(1, c.Length) * 4})",
            };

            // No comma after the last field, so the list closes cleanly.
            sctl.Append("    ").Append(field).AppendLine(i < columns.Count - 1 ? "," : "");
        }
        sctl.AppendLine(")");

        // The control file shares the data file's name with the extension .ctl, and is
        // overwritten.
        File.WriteAllText(Path.ChangeExtension(path, ".ctl"), sctl.ToString(), new UTF8Encoding(false));
    }

    public void Write(RowValues row)
    {
        for (int i = 0; i < row.Kind.Length; i++)
        {
            if (i > 0) OutputStream.Write(FieldSep);

            OraColumn col = row.Columns[i];

            // LOB and LONG columns carry only a flag: 'N' when the value has its own
            // file, 'Y' when it has none.
            if (OraType.IsLob(col.Type) || col.Type is OraType.Long or OraType.LongRaw)
            {
                // The flag sits in the LOB_i filler field; NULLIF LOB_i = 'Y' loads a null when no
                // file exists.
                OutputStream.Write(row.LobFile[i] != null ? 'N' : 'Y');
            }
            else if (row.Kind[i] is ValueKind.Null or ValueKind.Invalid)
            {
                // Nulls and invalid values are written as empty fields.
                continue;
            }
            else if (row.Kind[i] == ValueKind.Number && col.Type is OraType.Float4 or OraType.Float8)
            {
                string ns = row.Text[i].ToString();
                // Infinities become the spellings the float conversions in the control file
                // accept.
                OutputStream.Write(ns == "-Infinity" ? "-Inf" : ns == "Infinity" ? "Inf" : ns);
            }
            else if (col.Type == OraType.TimestampTz)
            {
                OutputStream.Write(OraValue.RegionAsUtc(row.Text[i].ToString()));
            }
            else
            {
                // A separator inside a value would shift every field after it, so it
                // becomes a space.
                foreach (ReadOnlyMemory<char> chunk in row.Text[i].GetChunks())
                {
                    ReadOnlySpan<char> s = chunk.Span;
                    // The record separator is replaced too, so a value cannot end a record early.
                    for (int j = 0; j < s.Length; j++) OutputStream.Write((s[j] is FieldSep or '\u001E') ? ' ' : s[j]);
                }
            }
        }

        // Write adds no field for columns beyond row.Kind's length, so Kind and Columns must line
        // up.
        OutputStream.Write(Eor);
    }

    public void End(long rows) => OutputStream.Flush();
    public void Dispose() => OutputStream.Dispose();
}
