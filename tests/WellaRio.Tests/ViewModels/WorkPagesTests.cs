/*
 * Drives the work pages (lost data, damage, jobs, reports, settings with licence and updates, and
 * about) through the same ViewModelHost as the shell tests. Most tests open the test data first,
 * navigate to a page, run its commands and wait for the job queue. They then check the page state,
 * the files written and the calls recorded by TestUi. The licence and update tests start local
 * python3 servers through LocalServer, so the network paths run against 127.0.0.1.
 */
using WellaRio.Configuration;
using WellaRio.Core;
using WellaRio.Core.Jobs;
using WellaRio.Core.Logging;
using WellaRio.License;
using WellaRio.Oracle.Recovery;
using WellaRio.Services;
using WellaRio.UI.ViewModels;
using Xunit;
using F = WellaRio.Tests.TestData.OracleTestFiles;

namespace WellaRio.Tests.ViewModels;

/// <summary>The pages Lost data, Damage, Jobs, Reports, Settings (with Licence and Updates) and About.</summary>
public sealed class WorkPagesTests
{
    [Fact]
    public async Task LostDataFindsTheTruncatedTablePreviewsAndExportsIt()
    {
        using var host = new ViewModelHost(licensed: true);
        await host.OpenAsync();
        var lost = host.Page<LostDataViewModel>(Loc.Navigation.LostData);

        await lost.SearchAsync();
        var finding = Assert.Single(lost.Findings);
        // The search finds the truncated table alone, with its old data object and evidence that
        // it sits in the same segment.
        Assert.Equal((F.TruncatedTable, F.TruncatedOldDataObj, LostDataEvidence.SameSegment), (finding.Data.Table.Name, finding.Data.DataObj, finding.Data.Evidence));
        lost.Selected = finding;
        await lost.LoadPreviewAsync();
        // The recovered preview rows must equal the rows the table held before truncation.
        Assert.Equal(F.TruncatedRows, lost.Preview!.Rows);

        finding.IsChecked = true;
        lost.ExportCommand.Execute(null);
        await host.App.Jobs.WhenIdle();
        var job = host.App.Jobs.Jobs[^1];
        Assert.True(job.Status is JobStatus.Succeeded or JobStatus.FinishedWithWarnings, job.Message);
        // Queuing the export moves the shell to the Jobs page.
        Assert.Equal(Loc.Navigation.Jobs, host.Shell.SelectedItem.Title);
        // The CSV file name contains the table name only once and does not contain the other
        // owner's name.
        var file = Path.GetFileName(Assert.Single(Directory.GetFiles(job.OutputFolder, F.TruncatedTable + "*.csv", SearchOption.AllDirectories)));
        Assert.DoesNotContain(F.TruncatedTable + F.TruncatedTable, file);
        Assert.DoesNotContain(F.OtherOwner, file);

        // The workspace switches while a search runs: its findings are the old session's.
        var dump = DatabaseSession.Open([host.Data.DumpFile], host.Root.File("dump-cache"));
        // The search task is kept but not awaited until after the switch.
        var stale = lost.SearchAsync();
        host.App.Workspace.Current = dump;
        await stale;
        Assert.Empty(lost.Findings);
    }

    [Fact]
    public async Task DamageListsTheDamagedRunAndSavesItsReport()
    {
        using var host = new ViewModelHost();
        await host.OpenAsync();
        var damage = host.Page<DamageViewModel>(Loc.Navigation.Damage);

        var file = Assert.Single(damage.Files);
        // One damaged block, in the SYSTEM tablespace, with verdict Damaged and the test data's
        // block size.
        Assert.Equal(("1", "SYSTEM", "Damaged", F.BlockSize), (file.Damaged, file.Tablespace, file.Verdict, file.File.BlockSize));
        // A run whose range text starts with the damaged block number followed by a space.
        Assert.Contains(damage.Runs, r => r.Range.StartsWith(F.DamagedBlock + " "));

        // PickFolder returns FolderAnswer, so the report is written there.
        host.Ui.FolderAnswer = host.Root.File("damage");
        damage.SaveReportCommand.Execute(null);
        var html = Assert.Single(Directory.GetFiles(host.Ui.FolderAnswer, "*.html"));
        Assert.Single(Directory.GetFiles(host.Ui.FolderAnswer, "*.pdf"));
        // The HTML report is opened once it is written.
        Assert.Contains("open:" + html, host.Ui.Calls);
    }

    [Fact]
    public async Task JobsFollowTheQueueCancelShowTheLogAndOpenFolderAndReport()
    {
        using var host = new ViewModelHost(licensed: true);
        // The Jobs page is created before any job exists, so the next check shows it picking up
        // jobs queued later.
        var jobs = host.Page<JobsViewModel>(Loc.Navigation.Jobs);
        await host.OpenAsync();
        var tables = host.Page<TablesViewModel>(Loc.Navigation.Tables);
        tables.Owner = F.Owner;
        Assert.Single(tables.Tables, t => t.Name == F.Table).IsChecked = true;
        tables.ExportCommand.Execute(null);
        await host.App.Jobs.WhenIdle();
        // The rows list the jobs newest first, the reverse of the queue order.
        Assert.Equal(host.App.Jobs.Jobs.Reverse(), jobs.Rows.Select(r => r.Job));

        var export = jobs.Rows[0];
        // The newest job is selected, and its log mentions the exported table.
        Assert.Same(export, jobs.Selected);
        Assert.Contains(F.Table, jobs.Log);
        jobs.OpenReportCommand.Execute(null);
        jobs.OpenFolderCommand.Execute(null);
        Assert.Contains("open:" + export.Job.ReportPath, host.Ui.Calls);
        Assert.Contains("open-folder:" + export.Job.OutputFolder, host.Ui.Calls);

        using var started = new ManualResetEventSlim();
        // This job signals that it has started, then waits on its cancellation token for up to ten
        // seconds and throws once cancelled, which gives the Cancelled status.
        var waiting = host.App.Jobs.Enqueue("Wait", "test", context =>
        {
            started.Set();
            context.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
            context.Token.ThrowIfCancellationRequested();
        });
        // The test waits until the job is running, so Cancel hits a running job.
        Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
        // The new running job becomes the selection.
        Assert.Same(waiting, jobs.Selected!.Job);
        Assert.True(jobs.CancelCommand.CanExecute(null));
        jobs.CancelCommand.Execute(null);
        await host.App.Jobs.WhenIdle();
        Assert.Equal(JobStatus.Cancelled, waiting.Status);
        Assert.Equal(DashboardExportStrings.Cancelled, jobs.Rows[0].StatusText);
    }

    [Fact]
    public async Task ReportsTakeTheCaseAndWriteTheHtmlAndPdfCaseReport()
    {
        using var host = new ViewModelHost();
        await host.OpenAsync();
        var reports = host.Page<ReportsViewModel>(Loc.Navigation.Reports);

        reports.CustomerName = "ACME Ltd";
        reports.CaseNumber = "C-7";
        reports.OutputFolder = host.Root.File("case");
        // Generate writes HTML then PDF into Written and returns the HTML path.
        var html = reports.Generate();

        // The customer name and case number are pushed into the workspace case.
        Assert.Equal("ACME Ltd", host.App.Workspace.Case.CustomerName);
        Assert.Equal("C-7", host.App.Workspace.Case.CaseNumber);
        Assert.Equal(html, reports.Written[0]);
        Assert.Contains("ACME Ltd", File.ReadAllText(html!));
        Assert.EndsWith(".pdf", reports.Written[1]);
        Assert.True(new FileInfo(reports.Written[1]).Length > 0);
    }

    [Fact]
    public void SettingsValidateSaveApplyResetAndHandleTheLogs()
    {
        using var host = new ViewModelHost();
        var settings = host.Page<SettingsViewModel>(Loc.Navigation.Settings);

        settings.OutputDirectory = "relative-folder";
        // A relative output folder is refused, and the validation error names it.
        Assert.False(settings.Save());
        Assert.Contains(settings.ValidationErrors, e => e.Contains("relative-folder"));

        var output = host.Root.File("out2");
        settings.OutputDirectory = output;
        settings.LogLevel = LogLevel.Debug;
        Assert.True(settings.Save());
        // Saving writes to disk and updates the live settings, creates the folder and applies the
        // log level.
        Assert.Equal(output, new SettingsStore(host.App.Paths).Load().General.OutputDirectory);
        Assert.Equal(output, host.App.Settings.General.OutputDirectory);
        Assert.True(Directory.Exists(output));
        Assert.Equal(LogLevel.Debug, host.App.Log.MinimumLevel);

        // TestUi confirms by default, so the reset goes ahead.
        settings.ResetCommand.Execute(null);
        Assert.Contains($"confirm:{SettingsStrings.SettingsResetTitle}|{SettingsStrings.SettingsResetConfirm}", host.Ui.Calls);
        Assert.Equal(AppSettings.CreateDefault(host.App.Paths).General.OutputDirectory, settings.OutputDirectory);

        settings.ViewLog.Execute(null);
        // The earlier save logged SettingsSaved, so both the viewed log and the exported log
        // contain it.
        Assert.Contains(SettingsStrings.SettingsSaved, settings.LogText);
        host.Ui.SaveAnswer = host.Root.File("exported.log");
        settings.ExportLogs.Execute(null);
        Assert.Contains(SettingsStrings.SettingsSaved, File.ReadAllText(host.Ui.SaveAnswer));
        settings.ClearLogs.Execute(null);
        Assert.Contains($"confirm:{SettingsStrings.SettingsLogClear}|{SettingsStrings.SettingsLogClearConfirm}", host.Ui.Calls);
        Assert.Equal("0 log files cleared.", settings.Status);
    }

    [Fact]
    public async Task LicenceTabWithoutAKeyTheProgramCanVerify()
    {
        // With ownKey false the manager verifies the program's own key, so the test's key cannot
        // be verified.
        using var host = new ViewModelHost(ownKey: false);
        var settings = host.Page<SettingsViewModel>(Loc.Navigation.Settings);
        var licence = settings.License;

        Assert.Equal(LicenseState.Free, host.App.LicenseStatus.State);
        Assert.Equal(host.App.LicenseStatus.Message, host.Shell.Banner);
        Assert.True(host.Shell.HasBanner);

        licence.KeyText = host.Key();
        licence.ActivateCommand.Execute(null);
        // The page shows whatever Activate returns; the host constructor expects null from a
        // successful activation.
        Assert.Equal(host.App.License.Activate(host.Key()), licence.Message);
        Assert.False(host.App.LicenseStatus.IsLicensed);

        // The doubled braces leave a literal {0}, into which LocalServer puts its port. The stub
        // licence server script is found above the test binaries.
        using var server = new LocalServer($"\"{LocalServer.RepoFile("stubs/license_server.py")}\" {{0}}");
        settings.ActivationUrl = server.Url();
        Assert.True(settings.Save());
        licence.PurchaseCode = "CODE-1";
        // The stub server refuses the purchase code, and the licence stays free.
        await licence.OnlineCommand.ExecuteAsync();
        Assert.Contains("refuses", licence.Message);
        Assert.False(host.App.LicenseStatus.IsLicensed);

        licence.CopyMachineIdCommand.Execute(null);
        Assert.Contains("copy:" + host.App.License.MachineId, host.Ui.Calls);
    }

    [Fact]
    public async Task LicenceActivatedBehindTheCheckChangesTheShellAndCanBeRemoved()
    {
        // The default host verifies the test's own key but activates none.
        using var host = new ViewModelHost();
        var licence = host.Page<SettingsViewModel>(Loc.Navigation.Settings).License;
        var title = host.Shell.WindowTitle;
        var announced = new List<string?>();
        host.Shell.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        licence.KeyText = host.Key();
        licence.ActivateCommand.Execute(null);

        Assert.True(host.App.LicenseStatus.IsLicensed, licence.Message);
        // Activation must announce the banner, edition text and window title.
        Assert.Subset(announced.ToHashSet(), new HashSet<string?> { nameof(host.Shell.Banner), nameof(host.Shell.EditionText), nameof(host.Shell.WindowTitle) });
        Assert.False(host.Shell.HasBanner);
        Assert.Equal(Loc.Edition.Pro, host.Shell.EditionText);
        Assert.NotEqual(title, host.Shell.WindowTitle);

        // Removing the key returns the licence to Free and brings the banner back.
        await licence.RemoveCommand.ExecuteAsync();
        Assert.Equal(LicenseState.Free, host.App.LicenseStatus.State);
        Assert.True(host.Shell.HasBanner);
    }

    [Theory]
    [InlineData("9.0.0", true)]
    [InlineData(Branding.Version, false)]
    public async Task UpdateCheckReadsTheFeed(string offered, bool newer)
    {
        using var host = new ViewModelHost();
        // The $$ raw string keeps the single braces as JSON while {{offered}} is interpolated.
        File.WriteAllText(host.Root.File("feed.json"), $$"""{ "latestVersion": "{{offered}}", "releaseNotes": "Faster scans." }""");
        // python's http.server serves the temp root, so feed.json is reachable at the server URL.
        using var server = new LocalServer($"-m http.server --bind 127.0.0.1 --directory \"{host.Root.Path}\" {{0}}");
        var settings = host.Page<SettingsViewModel>(Loc.Navigation.Settings);
        settings.UpdateUrl = server.Url("feed.json");
        Assert.True(settings.Save());

        // The background check sets the shell notice, and the page command sets UpdateStatus.
        await host.Shell.CheckForUpdatesInBackgroundAsync();
        await settings.CheckUpdates.ExecuteAsync();

        Assert.Equal(newer, host.Shell.HasUpdateNotice);
        Assert.StartsWith(newer ? SettingsStrings.SettingsUpdateAvailablePrefix + offered : SettingsStrings.SettingsUpdateAlready + Branding.Version, settings.UpdateStatus);
    }

    [Fact]
    public async Task UnreachableUpdateHostGivesTheProblemText()
    {
        using var host = new ViewModelHost();
        var settings = host.Page<SettingsViewModel>(Loc.Navigation.Settings);
        // The server is disposed as soon as its URL is taken, so nothing listens on that port when
        // the check runs.
        using (var server = new LocalServer("-m http.server --bind 127.0.0.1 {0}"))
            settings.UpdateUrl = server.Url("feed.json");
        Assert.True(settings.Save());

        await host.Shell.CheckForUpdatesInBackgroundAsync();
        await settings.CheckUpdates.ExecuteAsync();

        Assert.False(host.Shell.HasUpdateNotice);
        Assert.StartsWith("The update check failed", settings.UpdateStatus);
    }

    [Fact]
    public void AboutShowsProductVersionAndCompany()
    {
        using var host = new ViewModelHost();
        var about = host.Page<AboutViewModel>(Loc.Navigation.About);

        // Product, version and company come from Branding and Loc.
        Assert.Equal((Branding.ProductName, Branding.Version, Loc.Company.Name), (about.Product, about.Version, about.Company));
        about.OpenWebsiteCommand.Execute(null);
        // The website command opens the company URL.
        Assert.Contains("url:" + Branding.Urls.Company, host.Ui.Calls);
    }
}
