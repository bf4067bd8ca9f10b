/*
 * Lists the export formats and a disposable row-writer contract: Begin takes the table and
 * columns, Write takes a row, and End takes a long row count.
 */
using WellaRio.Oracle.Dictionary;

namespace WellaRio.Oracle.Export;

public enum ExportFormat { Csv, SqlInsert, SqlLoader, DirectLoad, Json, Parquet }

public interface IRowWriter : IDisposable
{
    void Begin(OraTable table, IReadOnlyList<OraColumn> columns);
    void Write(RowValues row);
    void End(long rows);
}
