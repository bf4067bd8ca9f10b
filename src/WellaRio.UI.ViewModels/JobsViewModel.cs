/*
 * Mirrors the app's job list into a newest-first row collection for the view and keeps the
 * selected job's log, warning count and command states current. A dictionary maps each job to its
 * row, so a JobChanged event either refreshes the existing row or adds a new row and selects it.
 * Whenever the selection changes, or the selected job reports a change, RefreshLog rebuilds the
 * log text, re-raises Warnings and re-evaluates all three commands. Every command acts on the
 * selected row's job.
 */
using System.Collections.ObjectModel;
using WellaRio.Core.Jobs;
using WellaRio.Services;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// Hintergrundaufträge.
/// </summary>
public sealed class JobsViewModel : ObservableObject
{
    private readonly AppServices _app;
    /// <summary>
    /// Lets JobChanged find the row already built for a job instead of adding a second one.
    /// </summary>
    private readonly Dictionary<Job, JobRow> _rows = new();
    private JobRow? _selected;
    private string _log = JobsReportsLicenseStrings.Empty;

    public JobsViewModel(AppServices app)
    {
        _app = app;
        // Each command pairs an action with an enable predicate; RefreshLog re-evaluates all
        // three, so their enabled state follows the selection.
        CancelCommand = new RelayCommand(Cancel, CanCancel);
        OpenFolderCommand = new RelayCommand(OpenFolder, CanOpenFolder);
        OpenReportCommand = new RelayCommand(OpenReport, CanOpenReport);

        // Vorhandene Aufträge einlesen …
        foreach (var job in app.Jobs.Jobs)
        {
            // Rows are inserted at index 0 one by one, so the last job in the service's list ends
            // up on top.
            AddRow(job);
        }

        // … und neue direkt annehmen.
        app.JobChanged += job =>
        {
            // An unknown job was started after construction; it is added and selected, and the
            // Selected setter already rebuilds the log for it.
            if (!_rows.TryGetValue(job, out var row))
            {
                row = AddRow(job);
                Selected = row;
            }

            row.Refresh();
            // Changes to other jobs only refresh their own row; the log is rebuilt only for the
            // selected job.
            if (ReferenceEquals(row, _selected))
            {
                RefreshLog();
            }
        };
    }

    public string Title => JobsReportsLicenseStrings.JobsTitle;

    public ObservableCollection<JobRow> Rows { get; } = new();

    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand OpenReportCommand { get; }

    /// <summary>
    /// Raised by hand from AddRow, because changes to Rows alone do not notify this property.
    /// </summary>
    public bool NoJobs => Rows.Count == 0;

    public JobRow? Selected
    {
        get => _selected;
        set
        {
            // The log is rebuilt only when Set reports a change, so reassigning the same row does
            // nothing.
            if (Set(ref _selected, value))
            {
                RefreshLog();
            }
        }
    }

    public string Log
    {
        get => _log;
        private set => Set(ref _log, value);
    }

    public string Warnings
    {
        get
        {
            var job = Selected?.Job;
            // Empty without a selection or without warnings; with 3 warnings it yields "3"
            // followed by the suffix.
            return job is { Warnings.Count: > 0 }
                ? $"{job.Warnings.Count}{JobsReportsLicenseStrings.JobsWarningsSuffix}"
                : string.Empty;
        }
    }

    private JobRow AddRow(Job job)
    {
        var row = new JobRow(job);
        _rows[job] = row;
        Rows.Insert(0, row);
        OnPropertyChanged(nameof(NoJobs));
        return row;
    }

    private void RefreshLog()
    {
        // With no selection the log becomes empty.
        var lines = _selected?.Job.LogLines ?? Array.Empty<string>();

        // Meldungen sammeln sich; nur die letzten anzeigen, der Rest liegt im Protokoll.
        Log = lines.Count <= 2000
            ? string.Join(Environment.NewLine, lines)
            : $"{JobsReportsLicenseStrings.JobsLogCutPrefix}{lines.Count - 2000}{JobsReportsLicenseStrings.JobsLogCutMiddle}{_selected!.Job.LogPath}{Environment.NewLine}"
                + string.Join(Environment.NewLine, lines.Skip(lines.Count - 2000));

        // Warnings and the command predicates all depend on the selected job, so they are
        // refreshed together with the log.
        OnPropertyChanged(nameof(Warnings));
        CancelCommand.Refresh();
        OpenFolderCommand.Refresh();
        OpenReportCommand.Refresh();
    }

    private void Cancel() => Selected?.Job.Cancel();
    private bool CanCancel() => Selected is { } r && !r.Job.Status.IsFinished();

    private void OpenFolder() => _app.Ui.OpenFolder(Selected!.Job.OutputFolder);
    /// <summary>
    /// The folder is checked on disk only when the commands are refreshed, not continuously.
    /// </summary>
    private bool CanOpenFolder() => Selected is { } r && Directory.Exists(r.Job.OutputFolder);

    private void OpenReport() => _app.Ui.OpenDocument(Selected!.Job.ReportPath!);
    private bool CanOpenReport() => Selected?.Job.ReportPath is { } p && File.Exists(p);
}
