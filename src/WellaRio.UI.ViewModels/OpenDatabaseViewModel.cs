using System.Collections.ObjectModel;
using WellaRio.Services;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// The Open page: the data files (or the dump) the user picks, scanned by a queued job into the
/// workspace's current session.
/// </summary>
public sealed class OpenDatabaseViewModel : ObservableObject
{
    /// <summary>What a folder is searched for: data files and Data Pump dumps.</summary>
    private static readonly string[] DataFileExtensions = [".dbf", ".ora", ".dat", ".dmp"];

    private readonly AppServices _app;
    private string _status = Strings.OpenPick;

    public OpenDatabaseViewModel(AppServices app)
    {
        _app = app;
        BrowseFilesCommand = new RelayCommand(BrowseFiles);
        BrowseFolderCommand = new RelayCommand(BrowseFolder);
        ScanCommand = new RelayCommand(Scan, () => Paths.Count > 0);
    }

    public string Title => Loc.Navigation.OpenDatabase;
    public Action<string>? Navigate { get; set; }

    /// <summary>The files the next scan opens.</summary>
    public ObservableCollection<string> Paths { get; } = [];

    public string Status { get => _status; private set => Set(ref _status, value); }

    public RelayCommand BrowseFilesCommand { get; }
    public RelayCommand BrowseFolderCommand { get; }
    public RelayCommand ScanCommand { get; }

    /// <summary>The data files and dumps directly in <paramref name="folder"/>, by name.</summary>
    public static string[] DataFilesIn(string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(p => DataFileExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>Makes <paramref name="paths"/> the files the next scan opens.</summary>
    public void OpenPaths(IEnumerable<string> paths)
    {
        Paths.Clear();
        foreach (var path in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
            Paths.Add(path);
        Status = Paths.Count == 0 ? Strings.OpenPick : Strings.OpenChosen(Paths.Count, ByteSize.Format(SizeOf(Paths)));
        ScanCommand.Refresh();
    }

    private static long SizeOf(IEnumerable<string> paths) =>
        paths.Select(p => new FileInfo(p)).Where(f => f.Exists).Sum(f => f.Length);

    private void BrowseFiles()
    {
        var files = _app.Ui.PickOpenFiles(Strings.OpenFilesTitle, Strings.OpenFilesFilter);
        if (files.Count > 0)
            OpenPaths(files);
    }

    private void BrowseFolder()
    {
        var folder = _app.Ui.PickFolder(Strings.OpenFolderTitle, Paths.Count > 0 ? Path.GetDirectoryName(Paths[0]) ?? "" : "");
        if (folder is null)
            return;
        OpenPaths(DataFilesIn(folder));
        if (Paths.Count == 0)
            Status = Strings.OpenNoDataFiles(folder);
    }

    /// <summary>
    /// Queues the scan; the job opens the files through <see cref="DatabaseSession.Open"/> and makes
    /// the result the workspace's current session.
    /// </summary>
    private void Scan()
    {
        var paths = Paths.ToList();
        if (paths.Count == 0)
            return;

        var name = paths.Count == 1 ? Path.GetFileName(paths[0]) : Path.GetFileName(Path.GetDirectoryName(paths[0])) ?? "";
        var job = _app.Jobs.Enqueue(Strings.OpenJobTitle + name, name, context =>
        {
            DatabaseSession session;
            try
            {
                session = DatabaseSession.Open(paths, _app.ScanCacheFolder, context.Report, context.Token);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                _app.Dispatch(() => Status = ex.Message);
                throw;
            }

            // Files left out (no data file, another database) are reported as the job's warnings
            // and on this page.
            foreach (var warning in session.Warnings)
                context.Warn(warning);
            _app.Workspace.Current = session;
            var outcome = context.Job.Outcome = Strings.OpenDone(session.Name, session.Tables.Count);
            _app.Dispatch(() => Status = string.Join(Environment.NewLine, session.Warnings.Take(3).Prepend(outcome)));
        });
        Status = Strings.JobStarted(job.Id);
        Navigate?.Invoke(Loc.Navigation.Jobs);
    }
}
