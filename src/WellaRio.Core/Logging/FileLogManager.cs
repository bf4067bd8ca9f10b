using System.Globalization;
using System.Text;
using WellaRio.Core.Logging;

namespace WellaRio.Logging;

/// <summary>
/// The program's log: one text file that is rotated when it passes its size limit
/// (wellario.log, then wellario.1.log the newest archived, up to the number of files kept).
/// </summary>
public sealed class FileLogManager : IAppLog
{
    /// <summary>The file written now; the first entry of <see cref="LogFiles"/>.</summary>
    public const string CurrentLog = "wellario.log";

    private readonly object _gate = new();
    private readonly long _maxBytes;
    private readonly int _filesKept;

    public FileLogManager(string folder, LogLevel minimumLevel, long maxBytes, int filesKept)
    {
        Folder = folder;
        MinimumLevel = minimumLevel;
        _maxBytes = maxBytes;
        _filesKept = Math.Max(1, filesKept);
        LogFiles = Enumerable.Range(0, _filesKept).Select(NameOf).ToArray();
    }

    public string Folder { get; }

    public LogLevel MinimumLevel { get; set; }

    /// <summary>The names of the log files, the current one first, as <see cref="ReadLog"/> takes them.</summary>
    public static IReadOnlyList<string> LogFiles { get; private set; } = new[] { CurrentLog };

    public void Info(LogChannel channel, string message) => Write(channel, LogLevel.Info, message);

    public void Warn(LogChannel channel, string message) => Write(channel, LogLevel.Warning, message);

    public void Error(LogChannel channel, string message, Exception? error) => Write(channel, LogLevel.Error, message, error);

    /// <summary>Appends one line (and the exception, if any) when the level is at least <see cref="MinimumLevel"/>.</summary>
    public void Write(LogChannel channel, LogLevel level, string message, Exception? error = null)
    {
        if (level < MinimumLevel)
            return;
        var line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant(),-7}] [{channel}] {message}")
            + (error == null ? string.Empty : Environment.NewLine + error) + Environment.NewLine;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var current = Path.Combine(Folder, CurrentLog);
                var info = new FileInfo(current);
                if (info.Exists && info.Length + Encoding.UTF8.GetByteCount(line) > _maxBytes)
                    Rotate();
                File.AppendAllText(current, line, Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must not stop the work it describes.
            }
        }
    }

    /// <summary>The end of the named log file, at most <paramref name="maxChars"/> characters; empty when it does not exist.</summary>
    public string ReadLog(string name, int maxChars)
    {
        var path = Path.Combine(Folder, Path.GetFileName(name));
        lock (_gate)
        {
            if (!File.Exists(path))
                return string.Empty;
            var text = File.ReadAllText(path);
            return text.Length <= maxChars ? text : text[^maxChars..];
        }
    }

    /// <summary>Writes all log files, oldest first, into one file.</summary>
    public void Export(string destination)
    {
        lock (_gate)
        {
            using var output = new StreamWriter(destination, false, Encoding.UTF8);
            foreach (var name in LogFiles.Reverse())
            {
                var path = Path.Combine(Folder, name);
                if (File.Exists(path))
                    output.Write(File.ReadAllText(path));
            }
        }
    }

    /// <summary>Deletes the archived log files and returns how many there were; the current one stays.</summary>
    public int Clear()
    {
        lock (_gate)
        {
            int removed = 0;
            for (int i = 1; i < _filesKept; i++)
            {
                var path = Path.Combine(Folder, NameOf(i));
                if (!File.Exists(path)) continue;
                File.Delete(path);
                removed++;
            }
            return removed;
        }
    }

    private void Rotate()
    {
        File.Delete(Path.Combine(Folder, NameOf(_filesKept - 1)));
        for (int i = _filesKept - 2; i >= 0; i--)
        {
            var from = Path.Combine(Folder, NameOf(i));
            if (File.Exists(from))
                File.Move(from, Path.Combine(Folder, NameOf(i + 1)));
        }
    }

    private static string NameOf(int index) => index == 0 ? CurrentLog : $"wellario.{index}.log";
}
