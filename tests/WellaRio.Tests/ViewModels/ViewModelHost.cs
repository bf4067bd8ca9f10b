using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using WellaRio.Configuration;
using WellaRio.Core;
using WellaRio.Core.Errors;
using WellaRio.Core.Logging;
using WellaRio.License;
using WellaRio.Logging;
using WellaRio.UI.ViewModels;
using WellaRio.Tests.TestData;
using WellaRio.Updates;
using Xunit;

namespace WellaRio.Tests.ViewModels;

/// <summary>
/// The program as the App joins it: a real <see cref="AppServices"/> and <see cref="ShellViewModel"/>
/// over a temp data root, the tests' data files, and <see cref="TestUi"/> answering the dialogs.
/// With <c>ownKey</c> the licence manager verifies the test's own key pair (with <c>licensed</c> a key
/// of it is activated); without, it is the program's own. Every page is created up front, as the App
/// does, so pages follow the workspace. Dispatched actions run one at a time, as on a UI thread.
/// </summary>
public sealed class ViewModelHost : IDisposable
{
    public static readonly string Machine = MachineId.Format("view-model-tests");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly object _dispatchGate = new();

    public ViewModelHost(bool licensed = false, bool ownKey = true)
    {
        var paths = new AppPaths(Root.Path);
        var store = new SettingsStore(paths);
        var settings = store.Load();
        SettingsStore.EnsureFolders(settings);
        var license = ownKey ? new LicenseManager(new LicenseStore(paths.LicenseFolder), _signer.ExportSubjectPublicKeyInfo(), null, Machine) : null;
        App = new AppServices(paths, store, settings, new FileLogManager(paths.Logs, LogLevel.Info, 1 << 20, 3), Ui,
            url => new HttpsUpdateService(Http, url, Branding.Version), action => { lock (_dispatchGate) action(); }, license);
        if (licensed)
        {
            Assert.Null(App.License.Activate(Key()));
            App.RefreshLicense();
        }
        Shell = new ShellViewModel(App);
        Shell.CreateAllPages();
    }

    public TempFolder Root { get; } = new();
    public OracleTestFiles Data { get; } = new();
    public TestUi Ui { get; } = new();
    public AppServices App { get; }
    public ShellViewModel Shell { get; }

    /// <summary>A Pro key for this machine, signed with the test's key pair.</summary>
    public string Key() => LicenseKey.Sign(new LicensePayload
    {
        LicenseId = "VM-1",
        Name = "Ada",
        Expires = DateTime.Today.AddDays(365).ToString("yyyy-MM-dd"),
        Machines = [Machine],
    }, _signer);

    public T Page<T>(string title)
    {
        Shell.Navigate(title);
        return (T)Shell.CurrentPage;
    }

    /// <summary>Opens the paths on the Open page and waits for the scan job.</summary>
    public async Task<OpenDatabaseViewModel> OpenAsync(params string[] paths)
    {
        var open = Page<OpenDatabaseViewModel>(Loc.Navigation.OpenDatabase);
        open.OpenPaths(paths.Length == 0 ? [Data.DataFile] : paths);
        // Run as the UI thread runs it: what the job dispatches waits until the command is done.
        lock (_dispatchGate) open.ScanCommand.Execute(null);
        await App.Jobs.WhenIdle();
        return open;
    }

    public void Dispose()
    {
        App.Jobs.Dispose();
        App.Workspace.Current = null;
        _signer.Dispose();
        Data.Dispose();
        Root.Dispose();
    }
}

/// <summary>The dialogs, answered by the test and recorded.</summary>
public sealed class TestUi : IUiServices
{
    public string? SaveAnswer, FolderAnswer;
    public bool ConfirmAnswer = true;
    public readonly List<string> Calls = [];
    public readonly List<LobViewerViewModel> Lobs = [];

    public string? PickFolder(string title, string initial) { Calls.Add($"folder:{title}"); return FolderAnswer; }
    public string? PickSaveFile(string title, string defaultName, string filter) { Calls.Add($"save:{title}|{defaultName}|{filter}"); return SaveAnswer; }
    public string? PickOpenFile(string title, string filter) => null;
    public IReadOnlyList<string> PickOpenFiles(string title, string filter) => [];
    public void OpenFolder(string path) => Calls.Add($"open-folder:{path}");
    public void OpenUrl(string url) => Calls.Add($"url:{url}");
    public void OpenDocument(string path) => Calls.Add($"open:{path}");
    public void CopyText(string text) => Calls.Add($"copy:{text}");
    public void ShowError(UserFacingError error) => Calls.Add($"error:{error.Message}");
    public void ShowInfo(string title, string message) => Calls.Add($"info:{title}|{message}");
    public void ShowLob(LobViewerViewModel viewer) => Lobs.Add(viewer);
    public bool Confirm(string title, string message) { Calls.Add($"confirm:{title}|{message}"); return ConfirmAnswer; }
}

/// <summary>A python3 process serving on a free 127.0.0.1 port; killed on Dispose.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly Process _process;

    /// <summary><paramref name="arguments"/> gets the port through {0}.</summary>
    public LocalServer(string arguments)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("python3", string.Format(arguments, Port))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { }
        }
        throw new TimeoutException("python3 " + arguments + " did not start listening");
    }

    public int Port { get; }
    public string Url(string path = "") => $"http://127.0.0.1:{Port}/{path}";

    /// <summary>The repository's file at <paramref name="relative"/>, found above the test binaries.</summary>
    public static string RepoFile(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new FileNotFoundException(relative);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}
