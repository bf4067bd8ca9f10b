using System.Diagnostics;
using System.Globalization;
using WellaRio.Core.Jobs;
using WellaRio.Core.Logging;

namespace WellaRio.Services;

/// <summary>One queued or running job, shown in the Jobs pane.</summary>
public sealed class Job
{
    private readonly object _gate = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly List<string> _warnings = [];
    private readonly List<string> _logLines = [];
    private readonly CancellationTokenSource _cancellation = new();
    private readonly IAppLog _log;
    private long _lastProgressTicks;
    private Action<Job>? _changed;

    internal Job(string id, string title, string source, string outputFolder, Action<JobContext> work, IAppLog log)
    {
        Id = id;
        Title = title;
        Source = source;
        OutputFolder = outputFolder;
        Work = work;
        _log = log;
        Queued = DateTime.Now;
    }

    /// <summary>Raised (on the job's own thread) when anything observable changes.</summary>
    public event Action<Job>? Changed
    {
        add => _changed += value;
        remove => _changed -= value;
    }

    public string Id { get; }

    public string Title { get; }

    public string Source { get; }

    public string OutputFolder { get; }

    internal Action<JobContext> Work { get; }

    public DateTime Queued { get; }

    public DateTime? Started { get; private set; }

    public DateTime? Finished { get; private set; }

    public TimeSpan Elapsed => _stopwatch.Elapsed;

    public JobStatus Status { get; private set; }

    /// <summary>0..1 while running; negative when the job has no measurable progress.</summary>
    public double Progress { get; private set; } = -1;

    public string Message { get; private set; } = "";

    public string? Error { get; private set; }

    /// <summary>A job-specific summary for the finished history row.</summary>
    public string? Outcome { get; set; }

    /// <summary>The written report file, once there is one.</summary>
    public string? ReportPath { get; set; }

    public IReadOnlyList<string> Warnings
    {
        get
        {
            lock (_gate)
            {
                return _warnings.ToArray();
            }
        }
    }

    public IReadOnlyList<string> LogLines
    {
        get
        {
            lock (_gate)
            {
                return _logLines.ToArray();
            }
        }
    }

    /// <summary>The in-memory log mirrored to disk.</summary>
    public string LogPath => Path.Combine(OutputFolder, "jobs.log");

    /// <summary>Requests cancellation; the next checkpoint stops the job.</summary>
    public void Cancel()
    {
        // A finished job ignores Cancel, so cancelling everything, as Dispose does, leaves
        // completed history untouched.
        if (!Status.IsFinished())
        {
            _cancellation.Cancel();
        }
    }

    internal void AppendLog(string line)
    {
        var entry = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + line;
        // The file append stays inside the lock so that lines from concurrent callers reach the
        // disk in the same order as the in-memory list.
        lock (_gate)
        {
            _logLines.Add(entry);
            try
            {
                Directory.CreateDirectory(OutputFolder);
                File.AppendAllText(LogPath, entry + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The in-memory copy still serves the UI; the disk mirror is best-effort.
            }
        }

        _log.Info(LogChannel.Ui, $"[{Id}] {line}");
    }

    internal void AppendWarning(string message)
    {
        lock (_gate)
        {
            _warnings.Add(message);
        }

        AppendLog($"warning: {message}");
    }

    internal void Report(double progress, string message)
    {
        Progress = progress;
        Message = message;

        var now = Environment.TickCount64;
        // At most one Changed event per 150 ms; Progress and Message are still updated on every
        // call, so the next event or a later read shows the latest values.
        if (now - Interlocked.Read(ref _lastProgressTicks) < 150)
        {
            return; // Throttle: progress events are far more frequent than the screen needs.
        }

        Interlocked.Exchange(ref _lastProgressTicks, now);
        _changed?.Invoke(this);
    }

    internal void Run()
    {
        Started = DateTime.Now;
        Status = JobStatus.Running;
        Message = "Running…";
        _stopwatch.Start();
        _changed?.Invoke(this);
        AppendLog($"{Title} — started: {Source}");

        try
        {
            Work(new JobContext(this, _cancellation.Token));
            // Any warning recorded during the work changes the status from Succeeded to
            // FinishedWithWarnings.
            Status = Warnings.Count > 0 ? JobStatus.FinishedWithWarnings : JobStatus.Succeeded;
            Progress = 1;
            // Outcome, when the work sets one, replaces the generic finish message shown in the
            // pane.
            Message = Outcome ?? "Finished";
        }
        catch (OperationCanceledException)
        {
            Status = JobStatus.Cancelled;
            Message = "Cancelled";
            AppendLog("— cancelled");
        }
        catch (Exception e)
        {
            Status = JobStatus.Failed;
            // Expected operational failures carry a user-readable message; anything else is an
            // unanticipated error and gets a generic one — the log keeps the full exception.
            Error = e is IOException or UnauthorizedAccessException or InvalidDataException
                ? e.Message
                : "The job failed unexpectedly";
            Message = Error;
            AppendLog($"job failed: {e.Message}");
            _log.Error(LogChannel.Ui, $"Job {Id} failed", e);
        }

        _stopwatch.Stop();
        Finished = DateTime.Now;
        // This line is written for every ending, including cancellation and failure; the elapsed
        // time is formatted as minutes and seconds, e.g. 02:07.
        AppendLog($"{Status.Display()} in {Elapsed:mm\\:ss} — {Outcome}");
        _changed?.Invoke(this);
    }
}

/// <summary>
/// Runs jobs one at a time, in submission order, on a background thread.
///
/// One-at-a-time is deliberate: the operations queue to avoid write bursts on the source and
/// exhausting the connection pool.
/// </summary>
public sealed class JobQueue : IDisposable
{
    private readonly object _gate = new();
    private readonly List<Job> _jobs = [];
    private readonly Queue<Job> _pending = new();
    private readonly IAppLog _log;
    private readonly Func<string> _workspaceFolder;
    private bool _running;
    private bool _disposed;
    /// <summary>
    /// The idle source starts already completed so that WhenIdle on a queue that never received a
    /// job returns at once instead of waiting forever.
    /// </summary>
    private TaskCompletionSource<bool> _idle = CompletedIdle();
    private int _sequence;
    private Action<Job>? _jobChanged;

    public JobQueue(IAppLog log, Func<string> workspaceFolder)
    {
        _log = log;
        _workspaceFolder = workspaceFolder;
    }

    /// <summary>Raised whenever any job's state changes — drives the Jobs pane.</summary>
    public event Action<Job>? JobChanged
    {
        add => _jobChanged += value;
        remove => _jobChanged -= value;
    }

    public IReadOnlyList<Job> Jobs
    {
        get
        {
            lock (_gate)
            {
                return _jobs.ToArray();
            }
        }
    }

    private static TaskCompletionSource<bool> CompletedIdle()
    {
        var completed = new TaskCompletionSource<bool>();
        completed.SetResult(true);
        return completed;
    }

    /// <summary>Completes when the queue has drained.</summary>
    public Task WhenIdle()
    {
        lock (_gate)
        {
            return _idle.Task;
        }
    }

    /// <summary>
    /// Adds a job and starts the runner if it is idle. <paramref name="outputFolder"/> defaults
    /// to a job-named folder under the workspace.
    /// </summary>
    public Job Enqueue(string title, string source, Action<JobContext> work, string? outputFolder = null)
    {
        Job job;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // The sequence suffix keeps ids unique when two jobs are queued within the same
            // second, e.g. "…-120301-4" and "…-120301-5".
            var id = $"{DateTime.Now:yyyyMMdd-HHmmss}-{++_sequence}";
            job = new Job(
                id,
                title,
                source,
                outputFolder ?? Path.Combine(_workspaceFolder(), "jobs", id),
                work,
                _log);
            job.Changed += Relay;

            _jobs.Add(job);
            _pending.Enqueue(job);

            if (!_running)
            {
                _running = true;
                // A fresh source is created only when the runner starts, so callers that took the
                // old task before this point are not held by the new batch; continuations run
                // asynchronously so that awaiting code does not resume on the drain thread while
                // the lock is held.
                _idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // LongRunning gives the drain loop its own thread, because jobs block for their
                // whole duration and would otherwise tie up a pool thread.
                Task.Factory.StartNew(Drain, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        // Raised outside the lock so a handler that reads Jobs or enqueues again cannot deadlock.
        _jobChanged?.Invoke(job);
        return job;
    }

    private void Drain()
    {
        while (true)
        {
            Job job;
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    // Clearing the flag and completing the idle task under the same lock as
                    // Enqueue means a job added at this moment either is seen by this loop or
                    // starts a new runner, never neither.
                    _running = false;
                    _idle.TrySetResult(true);
                    return;
                }

                job = _pending.Dequeue();
            }

            // Run is called outside the lock so Enqueue, Jobs and Dispose stay responsive while a
            // job works.
            job.Run();
        }
    }

    private void Relay(Job job) => _jobChanged?.Invoke(job);

    public void Dispose()
    {
        Job[] snapshot;
        lock (_gate)
        {
            // Once disposed, Enqueue throws; jobs already queued are only cancelled, and each one
            // still runs until its first checkpoint.
            _disposed = true;
            snapshot = _jobs.ToArray();
        }

        foreach (var job in snapshot)
        {
            job.Cancel();
        }
    }
}
