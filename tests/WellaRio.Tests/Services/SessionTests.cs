/*
 * Opens the fixture's data file, a damaged copy of it, the dump and folders holding no data file
 * through DatabaseSession.Open. The tests check the session's state, tables and warnings, and the
 * previews, LOB reads and block counts it offers. Each test gets a temp folder for the scan cache
 * and for altered copies of the files. Opening an empty folder goes through a JobQueue to check
 * the failed job's message.
 */
using System.Text;
using WellaRio.Core.Jobs;
using WellaRio.Core.Logging;
using WellaRio.Logging;
using WellaRio.Oracle.Blocks;
using WellaRio.Services;
using WellaRio.Tests.TestData;
using Xunit;
using F = WellaRio.Tests.TestData.OracleTestFiles;

namespace WellaRio.Tests.Services;

/// <summary>Opening data files and a dump through DatabaseSession, and what it then offers.</summary>
public sealed class SessionTests(OracleTestFiles files) : IClassFixture<OracleTestFiles>, IDisposable
{
    private readonly TempFolder _work = new();

    public void Dispose() => _work.Dispose();

    private string Cache => _work.File("scan-cache");

    private DatabaseSession OpenDataFile() => DatabaseSession.Open([files.DataFile], Cache);

    [Fact]
    public void OpeningDataFilesGivesTablesAndDictionaryAndWarnsOfTheRejectedFile()
    {
        var junk = _work.File("notes.txt");
        File.WriteAllText(junk, "not a data file");
        var progress = new List<double>();

        // The text file sits beside the real data file: it is rejected with a warning and does not
        // stop the open. The callback records each progress fraction.
        using var session = DatabaseSession.Open([files.DataFile, junk], Cache, (f, _) => progress.Add(f));

        Assert.Equal((F.DbName, false, SessionState.Ready, true, "AL32UTF8"),
            (session.Name, session.IsDump, session.State, session.HasDictionary, session.CharsetName));
        Assert.Null(session.DictionaryProblem);
        Assert.Contains(session.Tables, t => (t.Owner, t.Name) == (F.Owner, F.Table));
        Assert.Contains(session.Tables, t => (t.Owner, t.Name) == (F.OtherOwner, F.TruncatedTable));
        Assert.Contains(session.Warnings, w => w.StartsWith("notes.txt", StringComparison.Ordinal));
        // The count is 1 even though block 15, the one with the bad checksum, also carries EMP
        // rows.
        Assert.Equal(1, session.BlocksOf(session.Tables.First(t => t.Name == F.Table)));
        // The last progress report is 1.
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public void WithoutABootstrapTheSessionGoesOnWithTablesGuessedFromTheirBlocks()
    {
        var bytes = File.ReadAllBytes(files.DataFile);
        // Zeroes block 3, the bootstrap, so the dictionary cannot be read.
        Array.Clear(bytes, 3 * F.BlockSize, F.BlockSize);
        var path = Path.Combine(Directory.CreateDirectory(_work.File("noboot")).FullName, "system01.dbf");
        File.WriteAllBytes(path, bytes);

        using var session = DatabaseSession.Open([path], Cache);

        Assert.Equal((SessionState.ReadyWithoutDictionary, false), (session.State, session.HasDictionary));
        Assert.NotNull(session.DictionaryProblem);
        // With no dictionary, names are unknown, so EMP is found by its data object number.
        var emp = Assert.Single(session.Tables, t => t.DataObj == (uint)F.TableObj);
        var preview = session.Preview(emp, 10, RowFilter.Live);
        // Only column 1, ENAME, is compared.
        Assert.Equal(F.LiveRows.Select(r => r[1]), preview.Rows.Select(r => r[1]));
    }

    [Fact]
    public void OpeningADumpListsItsTableAndPreviewsItsRows()
    {
        using var session = DatabaseSession.Open([files.DumpFile], Cache);

        Assert.Equal(("expdp.dmp", true, SessionState.Ready, true), (session.Name, session.IsDump, session.State, session.HasDictionary));
        var dept = Assert.Single(session.Tables);
        Assert.Equal((F.Owner, F.DumpTable), (dept.Owner, dept.Name));
        Assert.NotNull(session.StreamOf(dept));
        // The dump reports no file conditions.
        Assert.Empty(session.FileConditions());
        var preview = session.Preview(dept, 200, RowFilter.All);
        Assert.Equal(F.DumpColumns, preview.Columns);
        Assert.Equal(F.DumpRows, preview.Rows);
    }

    [Fact]
    public void PreviewShowsLiveAndDeletedRowsAndStopsAtItsLimit()
    {
        using var session = OpenDataFile();
        var emp = session.Tables.First(t => t.Name == F.Table);

        var all = session.Preview(emp, 200, RowFilter.All);
        Assert.Equal(F.Columns, all.Columns);
        // Both sides are sorted because the row order is not asserted. RowFilter.All adds the
        // deleted row to the three live ones.
        Assert.Equal(F.LiveRows.Select(r => r[0]).Append(F.DeletedRow[0]).Order(), all.Rows.Select(r => r[0]).Order());
        // RowNotes runs parallel to Rows, and it marks the deleted row.
        Assert.Equal("deleted", all.RowNotes[all.Rows.FindIndex(r => r[0] == F.DeletedRow[0])]);
        Assert.False(all.Truncated);
        Assert.True(all.IsLobColumn(4));
        Assert.Equal([F.DeletedRow[0]], session.Preview(emp, 200, RowFilter.Deleted).Rows.Select(r => r[0]));

        // A limit of 2 against three live rows sets Truncated.
        var two = session.Preview(emp, 2, RowFilter.Live);
        Assert.Equal(2, two.Rows.Count);
        Assert.True(two.Truncated);
    }

    [Fact]
    public void ReadLobGivesTheClobWholeAndSaysWhyANullCellHasNone()
    {
        using var session = OpenDataFile();
        var emp = session.Tables.First(t => t.Name == F.Table);

        // Reads row 0, column 4: the CLOB, whose text decodes as UTF-8.
        var clob = session.ReadLob(emp, 0, 4, out var problem, RowFilter.Live);
        Assert.Null(problem);
        Assert.Equal(F.ClobText, Encoding.UTF8.GetString(clob!));
        Assert.Equal("text", LobInspector.Inspect(clob!).Kind);

        // Row 1's NOTES is NULL, so nothing is returned and problem explains why.
        Assert.Null(session.ReadLob(emp, 1, 4, out problem, RowFilter.Live));
        Assert.Equal("The value is NULL.", problem);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task OpeningAFolderWithNoDataFileFailsTheJobWithAClearProblem(bool withTextFile)
    {
        // The folder is either empty or holds one text file.
        var folder = Directory.CreateDirectory(_work.File("nothing-here")).FullName;
        if (withTextFile) File.WriteAllText(Path.Combine(folder, "readme.txt"), "hello");
        // The class has no queue of its own, so this test makes one.
        using var queue = new JobQueue(new FileLogManager(_work.File("logs"), LogLevel.Info, 1 << 20, 2), () => _work.Path);

        var job = queue.Enqueue("Open", folder,
            ctx => DatabaseSession.Open(Directory.GetFiles(folder), Cache, ctx.Report, ctx.Token));
        await queue.WhenIdle();

        Assert.Equal(JobStatus.Failed, job.Status);
        // When a file is present, the error names it. With no files, a generic message is given.
        Assert.Contains(withTextFile ? "readme.txt" : "No Oracle data file", job.Error);
    }
}
