/*
 * Starts the WPF application and keeps it running. Startup creates the named mutexes, loads paths,
 * logging and settings, hooks the global exception handlers and builds one `AppServices` that the
 * shell and its pages share. It can also activate a license from a file given on the command line,
 * then shows the main window. With the render-pages argument it skips the interactive steps and
 * instead drives the pages from further arguments. It then writes captures into the given folder
 * and shuts down. `OnExit` later disposes the job runner and the mutexes that startup stored in
 * fields.
 */
using System.Net.Http;
using System.Windows;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WellaRio.Configuration;
using WellaRio.Logging;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Export;
using WellaRio.Services;
using WellaRio.UI.ViewModels;
using WellaRio.Updates;
using WellaRio.Core;
using WellaRio.Core.Errors;
using WellaRio.Core.Logging;

namespace WellaRio.App;

public partial class App : System.Windows.Application
{
    // A single process-wide client (per the .NET docs guidance for HttpClient).
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// These fields are null until `OnStartup` assigns them, so the handlers and `OnExit` check for
    /// null before using them.
    /// </summary>
    private FileLogManager? _log;
    /// <summary>
    /// Both mutexes are created without taking ownership. Holding the handle keeps each named mutex
    /// in existence until `OnExit` disposes it.
    /// </summary>
    private Mutex? _instanceMutex;
    private Mutex? _runMutex;
    private AppServices? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _instanceMutex = new Mutex(false, EnvKeys.InstanceMutexName);
        // The constructor throws `UnauthorizedAccessException` when a mutex of that name exists
        // with access rules that deny this user. `_runMutex` then stays null and startup carries
        // on.
        try
        {
            _runMutex = new Mutex(false, EnvKeys.RunMutexName);
        }
        catch (UnauthorizedAccessException)
        {
        }

        // The variable may be unset, in which case null is passed.
        var paths = new AppPaths(Environment.GetEnvironmentVariable(EnvKeys.DataRoot));

        // Info level, 10 MB per file, 5 files kept.
        _log = new FileLogManager(paths.Logs, LogLevel.Info, 10 * 1024 * 1024, 5);

        var store = new SettingsStore(paths);
        var settings = store.Load();
        // The logger is built before settings are read so it exists from the start. Its level is
        // then replaced by the configured one, which also filters the starting line below.
        _log.MinimumLevel = settings.Logging.Level;
        _log.Info(LogChannel.App, $"{Branding.ProductName} {Branding.Version} starting on {Environment.OSVersion}");
        // The load problem is always logged here, but it is shown to the user only in an
        // interactive run, further down.
        if (store.LoadProblem is { } loadProblem)
            _log.Warn(LogChannel.App, loadProblem);

        try { SettingsStore.EnsureFolders(settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A broken or read-only data folder must not stop the app opening.
            _log.Error(LogChannel.App, Messages.FolderCreateFailed, ex);
        }

        // These handlers are registered only after `_log` exists. The task handler marks each
        // exception observed once it is logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _log?.Error(LogChannel.App, Messages.UnhandledException, args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _log?.Error(LogChannel.App, Messages.UnobservedTaskException, args.Exception);
            args.SetObserved();
        };

        // `ParseAdd` appends to the default headers of the shared static client, which `OnStartup`
        // does once per process.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(Messages.UserAgentPrefix + Branding.Version);
        var ui = new WpfUiServices();
        // The factory builds an update service for a given host over the shared client. The action
        // delegate posts work to the UI dispatcher without waiting for it.
        var services = new AppServices(
            paths,
            store,
            settings,
            _log,
            ui,
            host => new HttpsUpdateService(Http, host, Branding.Version),
            action => Dispatcher.BeginInvoke(action),
            null,
            null);
        _services = services;

        // The flag counts only when a value follows it. With args of length 2 and the flag at
        // index 0, the path is at index 1; a flag in last place is ignored.
        var licenseIndex = Array.IndexOf(e.Args, StartupArgs.LicenseFile);
        if (licenseIndex >= 0 && licenseIndex + 1 < e.Args.Length)
        {
            try
            {
                // The key is the last non-blank line of the file. For a file holding "header",
                // "KEY1" and an empty line, the key is "KEY1"; with no non-blank line,
                // `NoLicenseKey` is used.
                var key = File.ReadAllLines(e.Args[licenseIndex + 1]).LastOrDefault(line => line.Trim().Length > 0)
                    ?? StartupArgs.NoLicenseKey;
                // `Activate` returns null on success or an error text. The license status is
                // refreshed either way before the outcome is logged.
                var activationError = services.License.Activate(key);
                services.RefreshLicense();
                if (activationError == null)
                    _log.Info(LogChannel.App, Messages.LicenseActivated + services.LicenseStatus.LicenseId + Messages.Separator);
                else
                    _log.Warn(LogChannel.App, Messages.LicenseActivationFailed + activationError);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only read errors are caught, so startup continues without a license. Other
                // exceptions propagate.
                _log.Error(LogChannel.App, Messages.LicenseFileReadFailed, ex);
            }
        }

        // Pages are created and `ui.Owner` is set before `Show`, so dialogs raised later have an
        // owner window.
        var shell = new ShellViewModel(services);
        shell.CreateAllPages();
        var window = new MainWindow { DataContext = shell };
        ui.Owner = window;
        MainWindow = window;
        window.Show();

        var renderIndex = Array.IndexOf(e.Args, StartupArgs.RenderPages);
        if (renderIndex >= 0 && renderIndex + 1 < e.Args.Length)
        {
            // Capture runs at ApplicationIdle so the window has finished its first layout and
            // render before any page is driven or drawn.
            // A step that throws is logged and still ends the run, so capture never hangs.
            window.Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try { await CapturePagesAsync(); }
                catch (Exception ex) { _log?.Error(LogChannel.App, Messages.UnhandledException, ex); Shutdown(1); }
            }), DispatcherPriority.ApplicationIdle);
            // Returning here skips the settings dialog, license revalidation and update check, so
            // no dialog is raised during capture.
            return;
        }

        if (store.LoadProblem is { } settingsProblem)
            ui.ShowInfo(Messages.SettingsProblemTitle, settingsProblem);

        // The continuation is not tied to the UI thread, so the notice is posted through the
        // dispatcher. A fault is logged and shows nothing; a null result shows nothing.
        services.RevalidateLicenseAsync(default).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                _log?.Error(LogChannel.App, Messages.LicenseRevalidationFailed, t.Exception);
                return;
            }
            var notice = t.Result;
            if (notice != null)
                Dispatcher.BeginInvoke(new Action(() => ui.ShowInfo(Messages.LicenseNoticeTitle, notice)));
        });
        // Only a faulted check is logged; success and cancellation do nothing here.
        shell.CheckForUpdatesInBackgroundAsync(default).ContinueWith(
            t => _log?.Error(LogChannel.App, Messages.UpdateCheckFailed, t.Exception),
            TaskContinuationOptions.OnlyOnFaulted);

        // Returns the argument after the first exact, case-sensitive match of `name`. It returns
        // null when the name is absent or last.
        string? ArgValue(string name)
        {
            var index = Array.IndexOf(e.Args, name);
            if (index < 0 || index + 1 >= e.Args.Length) return null;
            return e.Args[index + 1];
        }

        // Every scripted step hangs off the open argument; without it only the final page render
        // runs. Each step that starts jobs waits for the job runner to go idle, then pauses a
        // further fixed delay.
        async Task CapturePagesAsync()
        {
            var openPath = ArgValue(StartupArgs.Open);
            if (openPath != null)
            {
                shell.Navigate(PageKeys.OpenDatabase);
                var open = (OpenDatabaseViewModel)shell.CurrentPage;
                // A directory is expanded to the data files found in it; any other path is opened
                // as given.
                open.OpenPaths(!Directory.Exists(openPath)
                    ? new[] { openPath }
                    : OpenDatabaseViewModel.DataFilesIn(openPath));
                open.ScanCommand.Execute(null);
                await services.Jobs.WhenIdle();
                await Task.Delay(400);

                shell.Navigate(PageKeys.Tables);
                var tables = (TablesViewModel)shell.CurrentPage;
                var tableArg = ArgValue(StartupArgs.Table);
                if (tableArg != null)
                {
                    // The value is split at the first dot only. "SCOTT.EMP" picks owner SCOTT and
                    // a table named EMP, or one starting with EMP plus the suffix, ignoring case.
                    // An unknown owner keeps the current one. Without a dot no table matches and
                    // `Selected` becomes null.
                    var parts = tableArg.Split('.', 2);
                    tables.Owner = tables.Owners.FirstOrDefault(o => o.Equals(parts[0], StringComparison.OrdinalIgnoreCase)) ?? tables.Owner;
                    tables.Selected = tables.Tables.FirstOrDefault(t => parts.Length > 1
                        && (t.Name.Equals(parts[1], StringComparison.OrdinalIgnoreCase)
                            || t.Name.StartsWith(parts[1] + StartupArgs.TableNameSuffix, StringComparison.OrdinalIgnoreCase)));
                    // The preview is loaded even when nothing is selected. A found row is then
                    // checked so later exports include it.
                    await tables.LoadPreviewAsync();
                    if (tables.Selected is { } selected)
                        selected.IsChecked = true;
                }

                var formatArg = ArgValue(StartupArgs.ExportFormat);
                // The format name is parsed ignoring case.
                if (formatArg != null && Enum.TryParse<ExportFormat>(formatArg, true, out var format))
                {
                    tables.Export.Format = tables.Export.Formats.First(f => f.Format == format);
                    var target = ArgValue(StartupArgs.ExportTarget)?.Split(',');
                    // Exactly six comma-separated fields are needed: host, port, service, user,
                    // password and target owner. For example "h,1521,svc,u,p,o" fills all six; any
                    // other count keeps the current values.
                    if (target != null && target.Length == 6)
                    {
                        (tables.Export.Host, tables.Export.Port, tables.Export.Service) = (target[0], target[1], target[2]);
                        (tables.Export.User, tables.Export.Password, tables.Export.TargetOwner) = (target[3], target[4], target[5]);
                    }
                    if (tables.ExportCommand.CanExecute(null))
                        tables.ExportCommand.Execute(null);
                    await services.Jobs.WhenIdle();
                    await Task.Delay(400);
                }

                // After the DDL export the Tables page is shown again, so later steps find it
                // current.
                if (Array.IndexOf(e.Args, StartupArgs.ExportDdl) >= 0 && tables.ExportDdlCommand.CanExecute(null))
                {
                    tables.ExportDdlCommand.Execute(null);
                    await services.Jobs.WhenIdle();
                    await Task.Delay(400);
                    shell.Navigate(PageKeys.Tables);
                }

                // The value is "row,column" with a 1-based row. "3,PHOTO" reads preview row index
                // 2 and the column whose name matches PHOTO ignoring case. It needs a selected
                // table and a loaded preview.
                var lob = ArgValue(StartupArgs.Lob)?.Split(',');
                if (lob != null && lob.Length == 2
                    && tables.Selected is { } row
                    && tables.Preview is { } preview
                    && int.TryParse(lob[0], out var rowNumber))
                {
                    var column = Array.FindIndex(preview.Columns, c => c.Equals(lob[1], StringComparison.OrdinalIgnoreCase));
                    if (column >= 0)
                    {
                        var session = services.Workspace.Current;
                        // A null result means nothing was read, and no viewer is opened.
                        var bytes = session.ReadLob(row.Table, rowNumber - 1, column, out _, RowFilter.All, null, default);
                        if (bytes != null)
                        {
                            var viewer = new LobViewerWindow
                            {
                                DataContext = new LobViewerViewModel(
                                    services,
                                    session.SourcePaths,
                                    $"{row.Table.Owner}{Messages.Separator}{row.Table.Name}{Messages.LobTitleRow}{rowNumber}{Messages.LobTitleColumn}{lob[1]}",
                                    Messages.LobViewerSource,
                                    LobInspector.Inspect(bytes)),
                                Owner = window,
                            };
                            viewer.Show();
                            await Task.Delay(600);
                            if (viewer.Content is FrameworkElement content)
                            {
                                // The bitmap is the content size plus a 32 by 28 pixel margin at
                                // 96 DPI. 800 by 600 content gives an 832 by 628 image.
                                var bitmap = new RenderTargetBitmap((int)content.ActualWidth + 32, (int)content.ActualHeight + 28, 96, 96, PixelFormats.Pbgra32);
                                bitmap.Render(content);
                                var encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                                // The output folder is created before the file is written, since
                                // it may not exist yet.
                                Directory.CreateDirectory(e.Args[renderIndex + 1]);
                                using (var stream = File.Create(Path.Combine(e.Args[renderIndex + 1], StartupArgs.LobScreenshotFile)))
                                    encoder.Save(stream);
                            }
                            viewer.Close();
                        }
                    }
                }

                var sql = ArgValue(StartupArgs.Sql);
                if (sql != null)
                {
                    shell.Navigate(PageKeys.SqlQuery);
                    var query = (SqlQueryViewModel)shell.CurrentPage;
                    query.Sql = sql;
                    await query.ExecuteAsync();
                }

                // With no findings, `Selected` is set to null before the preview is loaded.
                if (Array.IndexOf(e.Args, StartupArgs.LostData) >= 0)
                {
                    shell.Navigate(PageKeys.LostData);
                    var lost = (LostDataViewModel)shell.CurrentPage;
                    await lost.SearchAsync();
                    lost.Selected = lost.Findings.FirstOrDefault();
                    await lost.LoadPreviewAsync();
                }

                if (Array.IndexOf(e.Args, StartupArgs.Report) >= 0)
                {
                    shell.Navigate(PageKeys.Reports);
                    var reports = (ReportsViewModel)shell.CurrentPage;
                    // The report is filled with fixed demo values from `StartupArgs`.
                    reports.CustomerName = StartupArgs.DemoCustomerName;
                    reports.CaseNumber = StartupArgs.DemoCaseNumber;
                    reports.Technician = StartupArgs.DemoTechnician;
                    reports.Generate();
                }

                // The run ends on the Jobs page with its first row selected, if any, before every
                // page is rendered.
                shell.Navigate(PageKeys.Jobs);
                var jobs = (JobsViewModel)shell.CurrentPage;
                jobs.Selected = jobs.Rows.FirstOrDefault();
            }

            window.RenderAllPages(e.Args[renderIndex + 1]);
            // A normal run exits with the default code; the failure path in the dispatched wrapper
            // exits with 1.
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Jobs are disposed first, then the clean-end line is logged, then the mutex handles are
        // released.
        _services?.Jobs.Dispose();
        if (_log is not null) _log.Info(LogChannel.App, Messages.SessionEndedCleanly);
        _instanceMutex?.Dispose();
        _runMutex?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The exception is wrapped by `ErrorCatalog`. Its message is logged with the exception and
        // its text is shown in a box owned by the main window. Setting `Handled` keeps the
        // application running.
        var error = ErrorCatalog.Unexpected(e.Exception);
        _log?.Error(LogChannel.App, error.Message, e.Exception);
        MessageBox.Show(MainWindow, error.ToString(), Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
