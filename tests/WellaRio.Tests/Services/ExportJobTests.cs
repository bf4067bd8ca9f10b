/*
 * Runs ExportService jobs on a JobQueue against the fixture's data file and dump. The tests check
 * the files written, summary.csv, the reports and each job's status, warnings and outcome text.
 * The damage report, the case report and the schema DDL job are exercised on the same files. The
 * fixture's files are shared by every test in the class. Each test instance gets its own work
 * folder and, only if it asks for one, its own queue.
 */
using System.Text;
using System.Text.Json;
using Parquet;
using Parquet.Schema;
using WellaRio.Core.Jobs;
using WellaRio.Core.Logging;
using WellaRio.Logging;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;
using WellaRio.Reports;
using WellaRio.Services;
using WellaRio.Tests.TestData;
using Xunit;
using F = WellaRio.Tests.TestData.OracleTestFiles;

namespace WellaRio.Tests.Services;

/// <summary>The export job, its reports, the DDL job and the damage and case reports, on the tests' own files.</summary>
public sealed class ExportJobTests(OracleTestFiles files) : IClassFixture<OracleTestFiles>, IDisposable
{
    /// <summary>
    /// Holds the scan cache, the logs and every export folder for this test instance.
    /// </summary>
    private readonly TempFolder _work = new();
    private JobQueue? _queue;

    /// <summary>
    /// The queue is created lazily, so tests that never queue a job never start one. For the same
    /// reason Dispose null-checks it.
    /// </summary>
    private JobQueue Queue => _queue ??= new JobQueue(new FileLogManager(_work.File("logs"), LogLevel.Info, 1 << 20, 2), () => _work.Path);

    public void Dispose()
    {
        // The queue goes first so no job can still be writing into the folder while it is deleted.
        _queue?.Dispose();
        _work.Dispose();
    }

    private DatabaseSession Open(string path) => DatabaseSession.Open([path], _work.File("scan-cache"));

    /// <summary>Queues the export the way ExportOptionsViewModel does and waits for it.</summary>
    private Task<(Job Job, string Folder)> Export(DatabaseSession session, ExportFormat format, string folder, params string[] tables) =>
        Export(session, format, folder, tables.Select(name => session.Tables.First(t => t.Name == name)).ToList());

    /// <summary>
    /// Builds one live-rows ExportItem per table and queues the run the same way the UI does. It
    /// then waits for the queue to drain, so the returned job's status is final.
    /// </summary>
    private async Task<(Job Job, string Folder)> Export(DatabaseSession session, ExportFormat format, string folder, List<OraTable> tables)
    {
        var items = tables.Select(table => new ExportItem(table, RowFilter.Live, null, null, "")).ToList();
        var request = new ExportRequest { Session = session, Items = items, Format = format, Folder = folder, Case = new CaseInfo() };
        var job = Queue.Enqueue($"Export {items.Count} table(s) ({format})", session.Name, ctx => ExportService.Run(request, ctx), folder);
        await Queue.WhenIdle();
        return (job, folder);
    }

    [Fact]
    public async Task CsvExportOfTwoTablesWritesTheirFilesTheSummaryAndTheReports()
    {
        using var session = Open(files.DataFile);

        // Writes EMP and the truncated AUDIT_LOG into one folder.
        var (job, folder) = await Export(session, ExportFormat.Csv, _work.File("csv"), F.Table, F.TruncatedTable);

        Assert.Equal(JobStatus.Succeeded, job.Status);
        // Lines end in CRLF and dates are written as yyyy-MM-dd HH:mm:ss. A NULL comes out empty.
        // The CLOB is quoted because its text holds commas. The deleted row is left out under
        // RowFilter.Live.
        Assert.Equal("EMPNO,ENAME,HIREDATE,SAL,NOTES\r\n"
            + "7369,SMITH,1980-12-17 00:00:00,800,\"" + F.ClobText + "\"\r\n"
            + "7499,ALLEN,1981-02-20 00:00:00,1600.5,\r\n"
            + "7521,WARD,1981-02-22 13:45:10,1250.25,\r\n", File.ReadAllText(Path.Combine(folder, F.Owner, F.Table + ".csv")));
        // Only the header line is written, because AUDIT_LOG's old rows carry data object 1004
        // while the dictionary names 1005.
        Assert.Single(File.ReadAllLines(Path.Combine(folder, F.OtherOwner, F.TruncatedTable + ".csv")));
        var summary = File.ReadAllLines(Path.Combine(folder, "summary.csv"));
        // The summary holds a header plus one line per table. EMP's line shows an empty third
        // field, the Clean status, 3 rows and 0.
        Assert.Equal(3, summary.Length);
        Assert.StartsWith($"{F.Owner},{F.Table},,Clean,3,0,", summary[1]);
        Assert.Equal(Path.Combine(folder, "report.html"), job.ReportPath);
        Assert.Contains($"{F.Owner}.{F.Table}", File.ReadAllText(job.ReportPath!));
        // Checks only the "%PDF" magic in the first four bytes.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "report.pdf")).AsSpan(0, 4)));
        // 3 rows come from EMP and 0 from AUDIT_LOG, and both tables are counted.
        Assert.Equal("3 rows from 2 tables", job.Outcome);
    }

    [Fact]
    public async Task NdjsonExportWritesOneTypedObjectPerRow()
    {
        using var session = Open(files.DataFile);

        var (job, folder) = await Export(session, ExportFormat.Json, _work.File("json"), F.Table);

        Assert.Equal(JobStatus.Succeeded, job.Status);
        var lines = File.ReadAllLines(Path.Combine(folder, F.Owner, F.Table + ".ndjson"));
        // There is one line per live row, so 3.
        Assert.Equal(F.LiveRows.Length, lines.Length);
        var rows = lines.Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal(F.Columns, rows[0].EnumerateObject().Select(p => p.Name));
        Assert.Equal((7369m, "SMITH", F.ClobText), (rows[0].GetProperty("EMPNO").GetDecimal(), rows[0].GetProperty("ENAME").GetString(), rows[0].GetProperty("NOTES").GetString()));
        Assert.Equal(1600.5m, rows[1].GetProperty("SAL").GetDecimal());
        // A NULL stays a JSON null here, unlike the empty cell in CSV.
        Assert.Equal(JsonValueKind.Null, rows[1].GetProperty("NOTES").ValueKind);
    }

    [Fact]
    public async Task ParquetExportReadsBackWithParquetNet()
    {
        using var session = Open(files.DataFile);

        var (job, folder) = await Export(session, ExportFormat.Parquet, _work.File("parquet"), F.Table);

        Assert.Equal(JobStatus.Succeeded, job.Status);
        await using var reader = await ParquetReader.CreateAsync(Path.Combine(folder, F.Owner, F.Table + ".parquet"));
        DataField[] fields = reader.Schema.GetDataFields();
        Assert.Equal(F.Columns, fields.Select(f => f.Name));
        // Precision and scale come from the dictionary: NUMBER(4) gives (4,0) and NUMBER(7,2)
        // gives (7,2).
        Assert.Equal((4, 0), (((DecimalDataField)fields[0]).Precision, ((DecimalDataField)fields[0]).Scale));
        Assert.Equal((7, 2), (((DecimalDataField)fields[3]).Precision, ((DecimalDataField)fields[3]).Scale));
        Assert.IsType<DateTimeDataField>(fields[2]);
        Assert.Equal(typeof(ReadOnlyMemory<char>), fields[1].ClrType);   // how Parquet.Net reads a UTF-8 string
        using var group = reader.OpenRowGroupReader(0);
        var (numbers, names, dates, sal) = (new decimal?[group.RowCount], new string[group.RowCount], new DateTime?[group.RowCount], new decimal?[group.RowCount]);
        await group.ReadAsync(fields[0], numbers.AsMemory());
        await group.ReadAsync(fields[1], names.AsMemory());
        await group.ReadAsync(fields[2], dates.AsMemory());
        await group.ReadAsync(fields[3], sal.AsMemory());
        // A DATE with no time reads back as midnight.
        Assert.Equal((7499m, "ALLEN", new DateTime(1981, 2, 20), 1600.5m), (numbers[1], names[1], dates[1], sal[1]));
        Assert.Equal((7521m, "WARD", new DateTime(1981, 2, 22, 13, 45, 10), 1250.25m), (numbers[2], names[2], dates[2], sal[2]));
        // The names buffer is reused for NOTES, and only row 0 has a CLOB.
        await group.ReadAsync(fields[4], names.AsMemory());
        Assert.Equal(F.ClobText, names[0]);
    }

    [Fact]
    public async Task ExportFromADumpWritesItsTableAndFailsATableItHoldsNoStreamFor()
    {
        using var session = Open(files.DumpFile);
        using var other = Open(files.DataFile);

        // EMP is another session's table, as a page may still list it after the workspace switched.
        var (job, folder) = await Export(session, ExportFormat.Csv, _work.File("dump-csv"), [session.Tables[0], other.Tables.First(t => t.Name == F.Table)]);

        // The foreign table only adds a warning; the dump's own table is still written.
        Assert.Equal(JobStatus.FinishedWithWarnings, job.Status);
        // The expected file is the header followed by one comma-joined line per dump row.
        Assert.Equal(F.DumpRows.Select(r => string.Join(',', r)).Prepend(string.Join(',', F.DumpColumns)),
            File.ReadAllLines(Path.Combine(folder, F.Owner, F.DumpTable + ".csv")));
        Assert.Contains("no data stream", Assert.Single(job.Warnings));
    }

    [Fact]
    public async Task ATableWithProblemsIsAWarningWithItsReason()
    {
        // The master table promises three rows of DEPT, the stream holds two.
        var bytes = File.ReadAllBytes(files.DumpFile);
        // The slice starts at the dump's third 4 KiB block, the master table's, so the search
        // never reaches DEPT's rows in block 1. IndexOf takes the first match in that block, and
        // the write goes two bytes past it.
        var master = bytes.AsSpan(2 * 4096);
        var rowCount = master.IndexOf(new byte[] { 2, 0xC1, 0x03 });
        master[rowCount + 2] = 0x04;
        var path = Path.Combine(Directory.CreateDirectory(_work.File("dump3")).FullName, "expdp.dmp");
        File.WriteAllBytes(path, bytes);
        using var session = Open(path);

        var (job, folder) = await Export(session, ExportFormat.Csv, _work.File("short"), F.DumpTable);

        Assert.Equal(JobStatus.FinishedWithWarnings, job.Status);
        // The warning names both the expected and the read row counts.
        Assert.Contains("expected 3 rows, read 2", Assert.Single(job.Warnings));
        Assert.Contains(",With problems,", File.ReadAllLines(Path.Combine(folder, "summary.csv"))[1]);
        // The text uses the singular for one table, and the short table is counted as having
        // problems.
        Assert.Equal("2 rows from 1 table; 1 table with problems", job.Outcome);
    }

    [Fact]
    public async Task ADirectLoadTheTargetRefusesBecomesTheTablesError()
    {
        using var session = Open(files.DataFile);
        // A port on this machine that nothing listens on: the connection is refused at once.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var request = new ExportRequest
        {
            Session = session,
            Items = [new ExportItem(session.Tables.First(t => t.Name == F.Table), RowFilter.Live, null, null, "")],
            Format = ExportFormat.DirectLoad,
            Folder = _work.File("direct"),
            Bridge = new WellaRio.Bridge.BridgeTarget { Host = "127.0.0.1", Port = port, Service = "XEPDB1", User = "scott", Password = "tiger" },
        };

        var job = Queue.Enqueue("Direct load", session.Name, ctx => ExportService.Run(request, ctx), request.Folder);
        await Queue.WhenIdle();

        // A refused load fails only that table, shown as Failed in summary.csv, so the job
        // finishes with warnings rather than failing.
        Assert.Equal(JobStatus.FinishedWithWarnings, job.Status);
        Assert.Contains("The target database refused: ", Assert.Single(job.Warnings));
        Assert.Contains(",Failed,", File.ReadAllLines(Path.Combine(request.Folder, "summary.csv"))[1]);
    }

    [Fact]
    public async Task TheSourceFolderIsRefusedAsOutputBeforeAnythingIsWritten()
    {
        using var session = Open(files.DataFile);

        // The output folder lies inside the folder that holds the data file.
        var (job, folder) = await Export(session, ExportFormat.Csv, Path.Combine(files.Folder, "export"), F.Table);

        Assert.Equal(JobStatus.Failed, job.Status);
        Assert.Contains("source file", job.Error);
        // Neither the summary nor the owner folder exists, so the refusal came before any write.
        Assert.False(File.Exists(Path.Combine(folder, "summary.csv")));
        Assert.False(Directory.Exists(Path.Combine(folder, F.Owner)));
    }

    [Fact]
    public void TheDamageReportListsTheDamagedBlock()
    {
        using var session = Open(files.DataFile);
        var file = _work.File("damage");

        // Built directly, with no job. The fixture has 24 blocks and only block 15 is damaged,
        // hence "1 of 24" and the single-block range "15 – 15".
        var doc = ReportBuilder.DamageReport(session, null);
        HtmlReportWriter.Save(doc, file + ".html");
        PdfReportWriter.Save(doc, file + ".pdf");

        var html = File.ReadAllText(file + ".html");
        Assert.Contains("1 of 24 blocks are corrupt", html);
        Assert.Contains("15 – 15", html);
        Assert.Contains("Corrupt", html);
        Assert.True(new FileInfo(file + ".pdf").Length > 0);
    }

    [Fact]
    public async Task TheCaseReportCarriesTheCaseAndTheFinishedJobs()
    {
        using var session = Open(files.DataFile);
        // Runs an export first so there is a finished job to list.
        var (job, _) = await Export(session, ExportFormat.Csv, _work.File("for-case"), F.Table);
        var caseInfo = new CaseInfo { CustomerName = "Acme Clinic", CaseNumber = "C-2024-117", Technician = "R. Diaz" };
        var file = _work.File("case");

        // Only jobs whose source is this session's name are passed in.
        var doc = ReportBuilder.CaseReport(session, caseInfo, Queue.Jobs.Where(j => j.Source == session.Name).ToList());
        HtmlReportWriter.Save(doc, file + ".html");
        PdfReportWriter.Save(doc, file + ".pdf");

        var html = File.ReadAllText(file + ".html");
        foreach (var text in new[] { "Acme Clinic", "C-2024-117", "R. Diaz", job.Id, "Completed jobs" })
            Assert.Contains(text, html);
        Assert.True(new FileInfo(file + ".pdf").Length > 0);
    }

    [Theory]
    [InlineData(false, F.Owner, "01_tables.sql", "-- schema DDL export\nALTER SESSION SET CURRENT_SCHEMA = \"SCOTT\";\n\nCREATE TABLE \"SCOTT\".\"EMP\" (\n"
        + "    \"EMPNO\" NUMBER(4) NOT NULL,\n    \"ENAME\" VARCHAR2(10),\n    \"HIREDATE\" DATE,\n    \"SAL\" NUMBER(7,2),\n    \"NOTES\" CLOB\n)\n\n")]
    [InlineData(false, F.Owner, "03_constraints.fk.sql", "ALTER TABLE \"SCOTT\".\"EMP\" ADD CONSTRAINT \"FK_EMP_AUDIT\" FOREIGN KEY (\"EMPNO\") "
        + "REFERENCES \"HR\".\"AUDIT_LOG\" (\"ID\") DEFERRABLE INITIALLY DEFERRED;\n")]
    [InlineData(false, F.OtherOwner, "01_tables.sql", "    \"ID\" NUMBER(*,0),\n")]
    [InlineData(true, F.Owner, "ddl_tables.sql", "DEPT")]
    public async Task SchemaDdlJobWritesTheOwnersFiles(bool dump, string owner, string fileName, string expected)
    {
        using var session = Open(dump ? files.DumpFile : files.DataFile);
        var target = _work.File("ddl");

        // Queued as TablesViewModel queues its DDL export.
        var job = Queue.Enqueue("Schema DDL " + owner, session.Name, ctx =>
        {
            // Dump sessions write DDL from their DumpExporter and drop its warnings. Data files go
            // through SchemaDdl on the dictionary, and its notes become job warnings.
            if (session.IsDump)
            {
                var warnings = new List<string>();
                session.DumpExporter!.WriteTableDdl(owner, target, null, warnings);
                return;
            }
            var result = new SchemaDdl(session.Dictionary!).Write(owner, target, null, ctx.Token);
            foreach (var note in result.Notes) ctx.Warn(note);
        }, target);
        await Queue.WhenIdle();

        // Any note from SchemaDdl would turn the status into FinishedWithWarnings, so every case
        // also proves that no note was written.
        Assert.Equal(JobStatus.Succeeded, job.Status);
        // Line endings are normalized so the expected text, which uses \n, matches on every
        // platform.
        Assert.Contains(expected, File.ReadAllText(Path.Combine(target, fileName)).ReplaceLineEndings("\n"));
    }
}
