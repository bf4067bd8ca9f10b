/*
 * Runs short jobs on a JobQueue writing logs under a temp folder. The tests check that jobs run
 * one at a time in queue order. They also check that a warning becomes FinishedWithWarnings and
 * how an exception turns into the job's error text.
 */
using WellaRio.Core.Jobs;
using WellaRio.Core.Logging;
using WellaRio.Logging;
using WellaRio.Services;
using Xunit;

namespace WellaRio.Tests.Services;

/// <summary>The job queue every long operation runs on.</summary>
public sealed class JobQueueTests : IDisposable
{
    private readonly TempFolder _work = new();
    private readonly JobQueue _queue;

    public JobQueueTests() =>
        _queue = new JobQueue(new FileLogManager(_work.File("logs"), LogLevel.Info, 1 << 20, 2), () => _work.Path);

    public void Dispose()
    {
        _queue.Dispose();
        _work.Dispose();
    }

    [Fact]
    public async Task JobsRunOneAfterAnotherInOrderAndWhenIdleWaitsForTheLast()
    {
        var ran = new List<int>();
        // Each job sleeps 20 ms. If jobs ran side by side, their order in ran could change.
        var jobs = Enumerable.Range(1, 3).Select(n => _queue.Enqueue($"job {n}", "test", ctx =>
        {
            Thread.Sleep(20);
            lock (ran) ran.Add(n);
            if (n == 2) ctx.Warn("something was odd");
        })).ToList();

        await _queue.WhenIdle();

        Assert.Equal([1, 2, 3], ran);
        // Only job 2 warned, so only it ends with warnings.
        Assert.Equal([JobStatus.Succeeded, JobStatus.FinishedWithWarnings, JobStatus.Succeeded], jobs.Select(j => j.Status));
        Assert.Contains("something was odd", Assert.Single(jobs[1].Warnings));
        // Every job gets its own log file.
        Assert.True(File.Exists(jobs[0].LogPath));
    }

    [Theory]
    [InlineData(true, "disk full")]
    [InlineData(false, "The job failed unexpectedly")]
    public async Task AFailingJobIsFailedWithItsMessage(bool expected, string error)
    {
        // An IOException keeps its own message. Any other exception is reported with a generic
        // text.
        var job = _queue.Enqueue("failing", "test", _ =>
            throw (expected ? new IOException("disk full") : new NullReferenceException()));

        await _queue.WhenIdle();

        Assert.Equal((JobStatus.Failed, error), (job.Status, job.Error));
    }
}
