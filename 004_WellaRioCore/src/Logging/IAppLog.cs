namespace WellaRio.Core.Logging;

/// <summary>Where the services write what they do.</summary>
public interface IAppLog
{
    void Info(LogChannel channel, string message);

    void Error(LogChannel channel, string message, Exception? error = null);
}

/// <summary>The part of the program a log line comes from.</summary>
public enum LogChannel
{
    App,
    Application = App,
    Ui,
    Updates,
}

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
