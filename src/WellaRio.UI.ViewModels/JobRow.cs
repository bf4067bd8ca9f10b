/*
 * Wraps a Job for display in a list. Every property reads the live Job each time it is read, so a
 * view only sees changes after Refresh raises notifications for the properties that depend on
 * status, progress or timing.
 */
using WellaRio.Core.Jobs;
using WellaRio.Services;

namespace WellaRio.UI.ViewModels;

/// <summary>One job as shown in a list — a snapshot plus enough behaviour for the progress bar and actions.</summary>
public sealed class JobRow : ObservableObject
{
    public JobRow(Job job) => Job = job;

    public Job Job { get; }

    public string Id => Job.Id;
    public string Operation => Job.Title;
    public string Source => Job.Source;
    /// <summary>
    /// Cancelled gets its own text; every other status uses Display().
    /// </summary>
    public string StatusText => Job.Status == JobStatus.Cancelled ? DashboardExportStrings.Cancelled : Job.Status.Display();

    /// <summary>
    /// A finished job shows 100 whatever its progress, and negative progress shows 0.
    /// </summary>
    public double Percent => Job.Status.IsFinished() ? 100 : Math.Max(0, Job.Progress) * 100;

    /// <summary>
    /// Negative progress on a started, unfinished job means the bar should run indeterminate. A
    /// pending job shows an empty bar instead.
    /// </summary>
    public bool Indeterminate => !Job.Status.IsFinished() && Job.Progress < 0 && Job.Status != JobStatus.Pending;

    public string Message => Job.Message;
    /// <summary>
    /// The text is empty until the job has started. hh is the hours component of the TimeSpan, so
    /// whole days are not shown.
    /// </summary>
    public string Elapsed => Job.Started is null ? string.Empty : Job.Elapsed.ToString(@"hh\:mm\:ss");
    public string Started => Job.Started?.ToString(DashboardExportStrings.TimeOfDayFormat) ?? string.Empty;

    /// <summary>0 ok, 1 problem, 2 needing attention, 3 neutral.</summary>
    public int Severity => Job.Status switch
    {
        JobStatus.Succeeded => 0,
        JobStatus.Failed => 1,
        JobStatus.Cancelled => 2,
        _ => 3
    };

    public void Refresh()
    {
        foreach (var name in new[]
        {
            nameof(StatusText), nameof(Percent), nameof(Indeterminate), nameof(Message), nameof(Elapsed),
            nameof(Started), nameof(Severity)
        })
            OnPropertyChanged(name);
    }
}
