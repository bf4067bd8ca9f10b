/*
 * Loads extracted Oracle rows into a destination Oracle database. The constructor opens a
 * connection from the target settings and proves a scratch table can be created and dropped. Begin
 * optionally creates the destination table and prepares a positional INSERT whose parameters are
 * array-bound. Write fills per-column arrays and sends each full batch, and End flushes the
 * remainder. Begin must run before Write. A batch error that names no row aborts the load with an
 * IOException, while errors that name rows are counted as rejections.
 */
using System.Globalization;
using System.Text;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;
using WellaRio.Oracle.Types;
using Oracle.ManagedDataAccess.Client;
using Strings;

namespace WellaRio.Bridge;

/// <summary>Creates the table on the destination and array-binds the extracted rows into it.</summary>
public sealed class BridgeWriter : IRowWriter, IDisposable
{
    readonly OracleConnection _connection;
    readonly BridgeTarget _target;
    OracleCommand? _command;
    IReadOnlyList<OraColumn> _columns = Array.Empty<OraColumn>();
    /// <summary>
    /// Column-major batch buffer, indexed [column][row within batch], so each column's array
    /// becomes one parameter value.
    /// </summary>
    object[][] _arrays = Array.Empty<object[]>();
    /// <summary>
    /// _batch is the row capacity of every array; _pending counts rows filled since the last send.
    /// </summary>
    int _batch = 500,
        _pending;
    string _table = "";
    public long RejectedRows { get; private set; }
    public long LoadedRows { get; private set; }
    public List<string> Problems { get; } = new();
    public bool TableCreated { get; private set; }

    public BridgeWriter(BridgeTarget target)
    {
        _target = target;
        _connection = new OracleConnection(target.ConnectionString);
        _connection.Open();

        // Runs once per writer on the freshly opened connection. Any error here escapes the
        // constructor after the opened connection is disposed.
        try
        {
            Execute("CREATE TABLE wellario_check_tmp (c NUMBER)");
            Execute("DROP TABLE wellario_check_tmp PURGE");
        }
        catch
        {
            _connection.Dispose();
            throw;
        }
    }

    void Execute(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>LONG columns load as CLOB and LONG RAW columns as BLOB.</summary>
    static int BindType(OraColumn column) =>
        column.Type switch
        {
            OraType.Long => OraType.Clob,
            OraType.LongRaw => OraType.Blob,
            _ => column.Type,
        };

    /// <summary>
    /// ORA-00955 (name already in use) is swallowed so rows load into the existing table, leaving
    /// TableCreated false. Any other creation error escapes.
    /// </summary>
    public void Begin(OraTable table, IReadOnlyList<OraColumn> columns)
    {
        _columns = columns;
        // A configured schema wins, upper-cased; otherwise the source table's owner is reused.
        string schema = string.IsNullOrWhiteSpace(_target.Schema) ? table.Owner : _target.Schema.Trim().ToUpperInvariant();
        _table = $"{DdlBuilder.Quote(schema)}.{DdlBuilder.Quote(table.DisplayName)}";
        if (_target.CreateTables)
        {
            try
            {
                // Trailing whitespace and semicolons are stripped before the DDL is executed as a
                // single command.
                Execute(DdlBuilder.CreateTable(table, schema, table.DisplayName).TrimEnd().TrimEnd(';'));
                TableCreated = true;
            }
            catch (OracleException ex) when (ex.Number == 955) // name in use: load into the existing table
            {
            }
        }

        // Columns are IN-bound as native arrays so one round trip carries the whole batch.
        var sql = new StringBuilder("INSERT INTO ").Append(_table).Append(" (");
        sql.Append(string.Join(", ", columns.Select(c => DdlBuilder.Quote(c.Name))));
        sql.Append(") VALUES (");
        _command = _connection.CreateCommand();
        // Parameters are matched by position, so they must be added in the same order as the
        // placeholders.
        _command.BindByName = false;
        bool large = false;
        for (int i = 0; i < columns.Count; i++)
        {
            OraColumn column = columns[i];
            // Placeholders are numbered from 1; the third column, for example, binds as ":3".
            string parameter = ":" + (i + 1).ToString(CultureInfo.InvariantCulture);
            if (i > 0) sql.Append(", ");
            // Each branch appends the column's placeholder expression and returns the driver type
            // for its parameter. Unlisted types bind as RAW.
            OracleDbType dbType = BindType(column) switch
            {
                OraType.Number => Append(sql, $"TO_NUMBER({parameter})"),
                OraType.Date => Append(sql, $"TO_DATE({parameter}, 'YYYY-MM-DD HH24:MI:SS')"),
                OraType.Timestamp => Append(sql, $"TO_TIMESTAMP({parameter}, 'YYYY-MM-DD HH24:MI:SS.FF')"),
                OraType.TimestampLtz => Append(sql, $"CAST(TO_TIMESTAMP_TZ({parameter}, 'YYYY-MM-DD HH24:MI:SS.FF TZH:TZM') AS TIMESTAMP)"),
                OraType.TimestampTz => Append(sql, $"TO_TIMESTAMP_TZ({parameter}, 'YYYY-MM-DD HH24:MI:SS.FF TZH:TZM')"),
                OraType.IntervalYm => Append(sql, $"TO_YMINTERVAL({parameter})"),
                OraType.IntervalDs => Append(sql, $"TO_DSINTERVAL({parameter})"),
                OraType.RowId => Append(sql, StringTable.LookupString28() + parameter + ")"),
                OraType.Float4 => AppendAs(sql, parameter, OracleDbType.BinaryFloat),
                OraType.Float8 => AppendAs(sql, parameter, OracleDbType.BinaryDouble),
                OraType.Raw => AppendAsRaw(sql, parameter),
                OraType.Blob => Lob(sql, parameter, OracleDbType.Blob, ref large),
                OraType.Clob => Lob(sql, parameter, column.National ? OracleDbType.NClob : OracleDbType.Clob, ref large),
                OraType.Varchar2 => AppendAs(sql, parameter, column.National ? OracleDbType.NVarchar2 : OracleDbType.Varchar2),
                OraType.Char => AppendAs(sql, parameter, column.National ? OracleDbType.NChar : OracleDbType.Char),
                _ => AppendAsRaw(sql, parameter),
            };
            _command.Parameters.Add(new OracleParameter { OracleDbType = dbType });
        }
        _command.CommandText = sql.Append(')').ToString();

        // LOB values can be large, so keep their batches small.
        _batch = large ? 50 : 500;
        // Arrays are sized to the batch before any row arrives, so Write never grows them.
        _arrays = new object[columns.Count][];
        for (int i = 0; i < _arrays.Length; i++) _arrays[i] = new object[_batch];
    }

    static OracleDbType Append(StringBuilder sql, string expression)
    {
        // TO_* parameters bind as strings; Oracle converts them during the insert.
        sql.Append(expression);
        return OracleDbType.Varchar2;
    }

    static OracleDbType Lob(StringBuilder sql, string expression, OracleDbType kind, ref bool large)
    {
        // One LOB column is enough to drop the whole command to the smaller batch size.
        large = true;
        return AppendAs(sql, expression, kind);
    }

    static OracleDbType AppendAs(StringBuilder sql, string expression, OracleDbType kind)
    {
        sql.Append(expression);
        return kind;
    }

    static OracleDbType AppendAsRaw(StringBuilder sql, string expression)
    {
        sql.Append(expression);
        return OracleDbType.Raw;
    }

    public void Write(RowValues row)
    {
        for (int c = 0; c < _columns.Count; c++)
        {
            OraColumn column = _columns[c];
            // The kind and text arrays are read at the same index as the column list given to
            // Begin.
            ValueKind kind = row.Kind[c];
            // Null and invalid cells both bind as null.
            object? value = kind == ValueKind.Null || kind == ValueKind.Invalid
                ? null
                : ConvertCell(column, row, c, kind);
            // A null stored here stays null in the bound array.
            _arrays[c][_pending] = value!;
        }

        // With a batch of 500, the 500th row triggers Send and the next row starts again at slot
        // 0.
        if (++_pending == _batch) Send();
    }

    static object? ConvertCell(OraColumn column, RowValues row, int col, ValueKind kind)
    {
        // Number, date and interval columns keep their text, because the INSERT converts them with
        // TO_* functions.
        string text = row.Text[col].ToString();
        int type = BindType(column);
        // Empty text becomes null except for CLOB columns. Binary-kind cells of other types are
        // decoded from hex.
        return type switch
        {
            OraType.Float4 => float.Parse(text, CultureInfo.InvariantCulture),
            OraType.Float8 => double.Parse(text, CultureInfo.InvariantCulture),
            OraType.Raw or OraType.Blob => Convert.FromHexString(text),
            OraType.TimestampTz => OraValue.RegionAsUtc(text),
            _ => kind == ValueKind.Binary ? Convert.FromHexString(text)
            : type == OraType.Clob ? text
            : text.Length == 0 ? null : text,
        };
    }

    void Send()
    {
        if (_pending == 0 || _command is null) return;
        for (int i = 0; i < _arrays.Length; i++)
        {
            object[] array = _arrays[i];
            // A partial final batch is copied down to _pending elements so that every array's
            // length matches ArrayBindCount.
            if (_pending < array.Length) array = array.AsSpan(0, _pending).ToArray();
            _command.Parameters[i].Value = array;
        }
        _command.ArrayBindCount = _pending;
        try
        {
            _command.ExecuteNonQuery();
            LoadedRows += _pending;
        }
        catch (OracleException oex) when (oex.Errors.Count > 0)
        {
            // Batched errors carry the 0-based array position of each rejected row.
            var bad = new HashSet<int>();
            // One error is read per failing row; only the first twenty messages are kept across
            // the whole writer.
            foreach (OracleError error in oex.Errors)
            {
                if (error.ArrayBindIndex >= 0) bad.Add(error.ArrayBindIndex);
                if (Problems.Count < 20) Problems.Add($"{_table}: {error.Message.Trim()}");
            }
            // For example, with 500 pending rows and errors at positions 3, 3 and 17, two distinct
            // rows are rejected and 498 counted as loaded.
            int rejected = bad.Count > 0 ? bad.Count : _pending;
            RejectedRows += rejected;
            LoadedRows += _pending - rejected;
            if (bad.Count == 0)
            {
                // The counter is cleared before throwing so that a later End does not resend the
                // failed batch.
                _pending = 0;
                throw new IOException($"Load into {_table} failed: {oex.Errors[0].Message.Trim()}");
            }
        }
        _pending = 0;
    }

    /// <summary>
    /// The row count is not used; End only flushes what is still pending.
    /// </summary>
    public void End(long rows) => Send();

    public void Dispose()
    {
        // The command exists only after Begin, hence the null check.
        _command?.Dispose();
        _connection.Dispose();
    }
}
