using System.Threading;

namespace WellaRio.Services;

/// <summary>The worker's view of a job: where to put progress and what to check for cancellation.</summary>
public sealed class JobContext
{
    readonly Job job;
    readonly CancellationToken token;

    /// <summary>
    /// Only created inside the services assembly, so workers receive a context but never build one.
    /// </summary>
    internal JobContext(Job job, CancellationToken token)
    { this.job = job; this.token = token; }

    public Job Job => job;
    public CancellationToken Token => token;
    /// <summary>
    /// Calls pass straight through to the job; the context adds no state of its own.
    /// </summary>
    public void Log(string message) => job.AppendLog(message);
    public void Warn(string message) => job.AppendWarning(message);
    public void Report(double fraction, string message) => job.Report(fraction, message);
}
