namespace WellaRio.Core.Jobs;

/// <summary>Where a queued job stands.</summary>
public enum JobStatus
{
    Pending,
    Running,
    Succeeded,
    FinishedWithWarnings,
    Failed,
    Cancelled,
}

public static class JobStatusExtensions
{
    /// <summary>True once the job will not run any more.</summary>
    public static bool IsFinished(this JobStatus status) => status is JobStatus.Succeeded or JobStatus.FinishedWithWarnings or JobStatus.Failed or JobStatus.Cancelled;

    /// <summary>The status as the jobs list shows it.</summary>
    public static string Display(this JobStatus status) => status switch
    {
        JobStatus.Pending => "Pending",
        JobStatus.Running => "Running",
        JobStatus.Succeeded => "Succeeded",
        JobStatus.FinishedWithWarnings => "Finished with warnings",
        JobStatus.Failed => "Failed",
        _ => "Cancelled",
    };
}
