/*
 * Drives the shell and its pages the way the App does, through a ViewModelHost that builds the
 * real services over a temp folder and the test data files. Each test opens data through the Open
 * page, which runs the scan job and waits for the job queue to go idle. It then navigates to a
 * page by title, sets that page's properties, runs its commands and checks the page state, the job
 * list, the files written and the dialog calls recorded by TestUi. EmpAsync is shared setup: it
 * opens the data, picks the owner, a row limit and the test table, and loads that table's preview.
 */
using WellaRio.Core.Jobs;
using WellaRio.UI.ViewModels;
using Xunit;
using S = WellaRio.UI.ViewModels.Strings;
using F = WellaRio.Tests.TestData.OracleTestFiles;

namespace WellaRio.Tests.ViewModels;

/// <summary>The shell and the pages Open, Dashboard, Tables, LOB viewer and SQL, driven as the App drives them.</summary>
public sealed class ShellPagesTests
{
    [Fact]
    public async Task OpenScansTheFilesIntoTheWorkspaceAndReportsAFileThatIsNoDataFile()
    {
        using var host = new ViewModelHost();
        // The folder holds the dump file and then the data file, in that order, and this is
        // checked before the junk .dbf is written.
        Assert.Equal([host.Data.DumpFile, host.Data.DataFile], OpenDatabaseViewModel.DataFilesIn(host.Data.Folder));
        var junk = host.Root.File("notes.dbf");
        File.WriteAllText(junk, "not an Oracle data file");

        // A real data file is opened together with one that is not a data file. The session is
        // still built, but the job ends with warnings and the status names the bad file.
        var open = await host.OpenAsync(host.Data.DataFile, junk);

        var session = host.App.Workspace.Current;
        Assert.NotNull(session);
        Assert.Contains(session.Tables, t => t.Owner == F.Owner && t.Name == F.Table);
        Assert.Contains("notes.dbf", open.Status);
        // The scan is the only job so far.
        var job = Assert.Single(host.App.Jobs.Jobs);
        Assert.Equal(JobStatus.FinishedWithWarnings, job.Status);
        Assert.Equal(Loc.Navigation.Jobs, host.Shell.SelectedItem.Title);
    }

    [Fact]
    public async Task DashboardChecksTheOpenDatabase()
    {
        using var host = new ViewModelHost();
        await host.OpenAsync();
        var dashboard = host.Page<DashboardViewModel>(Loc.Navigation.Dashboard);
        // Property-change names are recorded so the test can check that HasDamage was announced,
        // not only set.
        var announced = new List<string?>();
        dashboard.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        dashboard.RefreshCommand.Execute(null);

        Assert.Equal(F.DbName, dashboard.Database);
        // The table count is formatted with "N0", so 1234 tables shows as "1,234" in an English
        // culture.
        Assert.Equal(host.App.Workspace.Current!.Tables.Count.ToString("N0"), dashboard.Tables);
        Assert.True(dashboard.HasDamage);
        Assert.Contains(nameof(dashboard.HasDamage), announced);
        // The text starts with the damaged-block count, which is 1 for the test data, followed by
        // a parenthesised part.
        Assert.StartsWith("1 (", dashboard.DamagedBlocks);
        // The host is unlicensed, so the licence line is Info rather than a problem.
        Assert.Contains(dashboard.SystemStatus, c => c.Name == DashboardExportStrings.License && c.State == CheckState.Info);
        Assert.Contains(dashboard.SystemStatus, c => c.Name == DashboardExportStrings.OutputFolder && c.State != CheckState.Problem);
    }

    /// <summary>
    /// rowsChoice indexes RowChoices. The default 0 takes the first choice, and the LOB test passes
    /// 1. Assert.Single requires exactly one table with the test name under the owner.
    /// </summary>
    private static async Task<(TablesViewModel Tables, TableRow Emp)> EmpAsync(ViewModelHost host, int rowsChoice = 0)
    {
        await host.OpenAsync();
        var tables = host.Page<TablesViewModel>(Loc.Navigation.Tables);
        tables.Owner = F.Owner;
        tables.Rows = tables.RowChoices[rowsChoice];
        tables.Selected = Assert.Single(tables.Tables, t => t.Name == F.Table);
        await tables.LoadPreviewAsync();
        return (tables, tables.Selected);
    }

    [Fact]
    public async Task TablesListsPreviewsAndExportsTheCheckedTablesAndTheirDdl()
    {
        using var host = new ViewModelHost(licensed: true);
        var ddlAnnounced = false;
        // The handler is attached before opening. Because pages are created up front, this is the
        // same instance EmpAsync gets, and it catches a CanExecuteChanged raised while the data
        // opens and the table is selected.
        host.Page<TablesViewModel>(Loc.Navigation.Tables).ExportDdlCommand.CanExecuteChanged += (_, _) => ddlAnnounced = true;
        var (tables, emp) = await EmpAsync(host);

        Assert.True(ddlAnnounced);
        Assert.Contains(F.OtherOwner, tables.Owners);
        // The preview holds every live row plus one more, and the next line shows that this extra
        // row is the deleted row, matched on column 1.
        Assert.Equal(F.LiveRows.Length + 1, tables.Preview!.Rows.Count);
        Assert.Contains(tables.Preview.Rows, r => r[1] == F.DeletedRow[1]);

        emp.IsChecked = true;
        tables.ExportCommand.Execute(null);
        // The command only queues the export. WhenIdle waits for it to finish, and Jobs[^1] is the
        // newest job.
        await host.App.Jobs.WhenIdle();
        var export = host.App.Jobs.Jobs[^1];
        // The job message is passed as the failure text, so a failed export shows why.
        Assert.True(export.Status is JobStatus.Succeeded or JobStatus.FinishedWithWarnings, export.Message);
        Assert.Single(Directory.GetFiles(export.OutputFolder, F.Table + ".csv", SearchOption.AllDirectories));

        host.Shell.Navigate(Loc.Navigation.Tables);
        tables.ExportDdlCommand.Execute(null);
        await host.App.Jobs.WhenIdle();
        var ddl = host.App.Jobs.Jobs[^1];
        Assert.Equal(JobStatus.Succeeded, ddl.Status);
        Assert.Contains(Directory.GetFiles(ddl.OutputFolder, "*", SearchOption.AllDirectories),
            f => File.ReadAllText(f).Contains("CREATE TABLE", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task ExportWithoutLicenceIsRefusedWithTheLicenceMessage()
    {
        using var host = new ViewModelHost();
        var (tables, emp) = await EmpAsync(host);

        emp.IsChecked = true;
        tables.ExportCommand.Execute(null);

        // With no licence, the export shows an info dialog titled "License required" carrying the
        // licence check message for saving recovered data.
        Assert.Contains(host.Ui.Calls, c => c.StartsWith("info:License required|" + host.App.License.Check(WellaRio.License.Feature.SaveRecoveredData).Message));
        // Only the scan job exists, so no export job was queued.
        Assert.Single(host.App.Jobs.Jobs);
    }

    [Fact]
    public async Task LobViewerShowsTheClobAndSavesItsBytes()
    {
        using var host = new ViewModelHost(licensed: true);
        var (tables, _) = await EmpAsync(host, rowsChoice: 1);
        // The first live row is found by its column 1 value, and the NOTES column by its name.
        var row = tables.Preview!.Rows.FindIndex(r => r[1] == F.LiveRows[0][1]);

        await tables.OpenLobAsync(row, Array.IndexOf(tables.Preview.Columns, "NOTES"));

        // TestUi.ShowLob records each viewer, so exactly one viewer was shown.
        var lob = Assert.Single(host.Ui.Lobs);
        Assert.Equal(F.ClobText, lob.Text);
        host.Ui.SaveAnswer = host.Root.File("notes.txt");
        lob.SaveCommand.Execute(null);
        // The suggested file name ends in "-1.txt" and contains no "..".
        Assert.Contains(host.Ui.Calls, c => c.StartsWith("save:") && c.Contains("-1.txt|") && !c.Contains(".."));
        // The saved file holds the UTF-8 bytes of the CLOB text.
        Assert.Equal(System.Text.Encoding.UTF8.GetBytes(F.ClobText), File.ReadAllBytes(host.Ui.SaveAnswer));
    }

    [Fact]
    public async Task SqlRunsASelectReportsAnUnknownTableAndSavesTheCsv()
    {
        using var host = new ViewModelHost(licensed: true);
        await host.OpenAsync();
        var sql = host.Page<SqlQueryViewModel>(Loc.Navigation.SqlQuery);

        // A click fills in a starter, and replaces only a starter, never a typed query.
        sql.SelectedTable = sql.Tables[0];
        var typed = $"SELECT * FROM {sql.Tables[0]} WHERE ID > 1;";
        sql.Sql = typed;
        sql.SelectedTable = sql.Tables[1];
        Assert.Equal(typed, sql.Sql);

        // The filter plus LIMIT 1 gives a single row, which must be LiveRows[1], projected to its
        // name and salary columns (1 and 3).
        sql.Sql = $"SELECT ENAME, SAL FROM {F.Owner}.{F.Table} WHERE SAL > 1000 LIMIT 1";
        await sql.ExecuteAsync();
        Assert.Equal([F.LiveRows[1][1], F.LiveRows[1][3]], Assert.Single(sql.Result!.Rows));

        host.Ui.SaveAnswer = host.Root.File("query.csv");
        sql.SaveCommand.Execute(null);
        // The save dialog is opened with the CSV title, default name and filter.
        Assert.Contains($"save:{S.SaveCsvTitle}|{S.CsvDefaultName}|{S.CsvFilter}", host.Ui.Calls);
        Assert.Contains(F.LiveRows[1][1], File.ReadAllText(host.Ui.SaveAnswer));

        // An unknown table ends up as status text rather than an exception.
        sql.Sql = $"SELECT * FROM {F.Owner}.NO_SUCH_TABLE";
        await sql.ExecuteAsync();
        Assert.Contains("No table called", sql.Status);
    }
}
