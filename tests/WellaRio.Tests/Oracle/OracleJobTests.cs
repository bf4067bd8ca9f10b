using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.DataPump;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;
using WellaRio.Oracle.Recovery;
using WellaRio.Oracle.Storage;
using WellaRio.Tests.TestData;
using Xunit;
using F = WellaRio.Tests.TestData.OracleTestFiles;

namespace WellaRio.Tests.Oracle;

/// <summary>The Oracle part's jobs, run on the data file and dump the tests make.</summary>
public sealed class OracleJobTests(OracleTestFiles files) : IClassFixture<OracleTestFiles>
{
    private (OraDatabase Db, OraDictionary Dict, OraTable Emp) Open()
    {
        var db = Assert.Single(OraDatabase.OpenGrouped([files.DataFile]));
        db.Scan();
        var dict = OraDictionary.Load(db);
        return (db, dict, dict.Table(F.Owner, F.Table)!);
    }

    private static List<string[]> Rows(TableExporter exporter, OraTable table, RowFilter filter, IEnumerable<RowSource>? sources = null)
    {
        var rows = new List<string[]>();
        exporter.Read(table, filter, v => rows.Add([.. v.Text.Select(t => t.ToString())]), sources: sources);
        return rows;
    }

    [Fact]
    public void OpenAndScanCountBlockStatesWithTheDamagedBlockAndReuseTheScanCache()
    {
        var junk = Path.Combine(Directory.CreateDirectory(Path.Combine(files.Folder, "junk")).FullName, "readme.txt");
        File.WriteAllText(junk, "not a data file");
        var cache = Path.Combine(files.Folder, "scan-cache");
        var rejected = new List<(string Path, string Reason)>();

        using (var db = Assert.Single(OraDatabase.OpenGrouped([files.DataFile, junk], rejected)))
        {
            Assert.Equal(F.DbName, db.Name);
            Assert.Equal(junk, Assert.Single(rejected).Path);
            Assert.False(db.ScanCached(cache));
            AssertMap(db.Map!);
        }
        using (var again = Assert.Single(OraDatabase.OpenGrouped([files.DataFile])))
        {
            Assert.True(again.ScanCached(cache));
            AssertMap(again.Map!);
        }

        static void AssertMap(BlockMap map)
        {
            var f = Assert.Single(map.Files);
            Assert.Equal((F.GoodBlocks, F.EmptyBlocks, 1L, F.BlockCount), (f.Good, f.Empty, f.ChecksumMismatch, f.Total));
            Assert.Equal(new DamageRun(F.DamagedBlock, 1, BlockState.ChecksumMismatch), Assert.Single(f.DamageRuns));
            Assert.Equal(new BlockRun(0, 11, 1), Assert.Single(map.TableBlocks((uint)F.TableObj)));
        }
    }

    [Fact]
    public void DictionaryGivesOwnersTablesColumnsAndTypes()
    {
        var (db, dict, emp) = Open();
        using (db)
        {
            Assert.Equal(["HR", "SCOTT", "SYS"], dict.Users.Values.Order());
            Assert.Equal(F.Columns, emp.Columns.Select(c => c.Name));
            Assert.Equal(F.SqlTypes, emp.Columns.Select(c => c.SqlType()));
            var truncated = dict.Table(F.OtherOwner, F.TruncatedTable)!;
            Assert.Equal(F.TruncatedDataObj, truncated.DataObj);
            Assert.Equal("AL32UTF8", dict.CharsetName);
        }
    }

    [Fact]
    public void DictionaryLoadFailsClearlyWhenTheBootstrapIsGone()
    {
        var bytes = File.ReadAllBytes(files.DataFile);
        Array.Clear(bytes, 3 * F.BlockSize, F.BlockSize);
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(files.Folder, "noboot")).FullName, "system01.dbf");
        File.WriteAllBytes(path, bytes);
        using var db = Assert.Single(OraDatabase.OpenGrouped([path]));
        db.Scan();
        Assert.Throws<InvalidDataException>(() => OraDictionary.Load(db));
    }

    [Fact]
    public void RowsAreReadAsTextByFilterWithTheClobFromItsOwnBlock()
    {
        var (db, dict, emp) = Open();
        using (db)
        {
            var exporter = new TableExporter(db, dict);
            Assert.Equal(F.LiveRows, Rows(exporter, emp, RowFilter.Live));
            Assert.Equal([F.DeletedRow], Rows(exporter, emp, RowFilter.Deleted));
            Assert.Equal(4, Rows(exporter, emp, RowFilter.All).Count);
        }
    }

    [Fact]
    public void LostDataFindsTheTruncatedTablesOldSegment()
    {
        var (db, dict, _) = Open();
        using (db)
        {
            var finder = new LostDataFinder(db, dict);
            Assert.Equal([F.TruncatedOldDataObj], finder.Orphans);
            var lost = Assert.Single(finder.FindAllTruncated());
            Assert.Equal((F.OtherOwner, F.TruncatedTable, F.TruncatedOldDataObj, LostDataEvidence.SameSegment),
                (lost.Table.Owner, lost.Table.Name, lost.DataObj, lost.Evidence));
            Assert.Equal(F.TruncatedRows, Rows(new TableExporter(db, dict), lost.Table, RowFilter.Live, [lost.Source]));
        }
    }

    [Fact]
    public void CsvExportWritesTheTablesRows()
    {
        var (db, dict, emp) = Open();
        using (db)
        {
            var folder = Path.Combine(files.Folder, "csv");
            var result = new TableExporter(db, dict).Export(emp, ExportFormat.Csv, folder);

            Assert.Null(result.Error);
            Assert.Equal(Path.Combine(folder, F.Owner, F.Table + ".csv"), result.OutputFile);
            Assert.Equal("EMPNO,ENAME,HIREDATE,SAL,NOTES\r\n"
                + "7369,SMITH,1980-12-17 00:00:00,800,\"" + F.ClobText + "\"\r\n"
                + "7499,ALLEN,1981-02-20 00:00:00,1600.5,\r\n"
                + "7521,WARD,1981-02-22 13:45:10,1250.25,\r\n", File.ReadAllText(result.OutputFile!));
        }
    }

    [Fact]
    public void SchemaDdlWritesTheOwnersTables()
    {
        var (db, dict, _) = Open();
        using (db)
        {
            var result = new SchemaDdl(dict).Write(F.Owner, Path.Combine(files.Folder, "ddl"));

            var file = Assert.Single(result.Files);
            Assert.Equal("01_tables.sql", Path.GetFileName(file));
            var n = Environment.NewLine;
            Assert.Equal("-- schema DDL export" + n + "ALTER SESSION SET CURRENT_SCHEMA = \"SCOTT\";" + n + n
                + "CREATE TABLE \"SCOTT\".\"EMP\" (" + n
                + "    \"EMPNO\" NUMBER(4) NOT NULL," + n + "    \"ENAME\" VARCHAR2(10)," + n + "    \"HIREDATE\" DATE," + n
                + "    \"SAL\" NUMBER(7,2)," + n + "    \"NOTES\" CLOB" + n + ")" + n + n, File.ReadAllText(file));
        }
    }

    [Fact]
    public void DumpListsItsTableWithTheMastersRowCountAndReadsItsRows()
    {
        using var dump = DumpFile.Open(files.DumpFile);
        dump.Scan();

        var table = Assert.Single(dump.Tables);
        Assert.Equal((F.Owner, F.DumpTable, (long)F.DumpRows.Length), (table.Table.Owner, table.Table.Name, table.ExpectedRows));
        Assert.Equal(F.DumpColumns, table.Table.Columns.Select(c => c.Name));
        var rows = new List<string[]>();
        var result = new DumpExporter(dump).Read(table, v => rows.Add([.. v.Text.Select(t => t.ToString())]));
        Assert.Equal(F.DumpRows, rows);
        Assert.True(result.Clean);
    }
}
