/*
 * Builds a CREATE TABLE statement from a table's dictionary entry, with one line per visible
 * column not marked unused. The caller can override owner and name, and LONG and LONG RAW columns
 * are declared as CLOB and BLOB.
 */
using System;
using System.Linq;
using System.Text;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Builds the CREATE TABLE statement for a table.
/// </summary>
public static class DdlBuilder
{
    /// <summary>
    /// Embedded double quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Unused columns are left out, and virtual columns get no DEFAULT clause.
    /// </summary>
    public static string CreateTable(OraTable table, string? owner = null, string? name = null)
    {
        var sql = new StringBuilder("CREATE TABLE ");
        sql.Append(Quote(owner ?? table.Owner)).Append('.');
        sql.Append(Quote(name ?? table.DisplayName)).AppendLine(" (");

        bool first = true;
        foreach (var c in table.Visible.Where(c => !c.Unused))
        {
            // The comma goes before every column but the first, so none trails before the closing
            // parenthesis.
            if (!first) sql.AppendLine(",");
            first = false;

            string type = c.Type == OraType.Long    ? "CLOB"
                       : c.Type == OraType.LongRaw ? "BLOB"
                       : c.SqlType();

            sql.Append("    ").Append(Quote(c.Name)).Append(' ').Append(type);
            // A blank or whitespace-only default is left out, and any other is trimmed.
            if (!string.IsNullOrWhiteSpace(c.Default) && !c.Virtual)
                sql.Append(" DEFAULT ").Append(c.Default.Trim());
            if (c.NotNull) sql.Append(" NOT NULL");
        }

        sql.AppendLine().Append(")");
        return sql.ToString();
    }
}
