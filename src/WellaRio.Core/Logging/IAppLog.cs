namespace WellaRio.Core.Logging;

/// <summary>Where the services write what they do.</summary>
public interface IAppLog
{
    void Info(LogChannel channel, string message);

    void Error(LogChannel channel, string message, Exception? error);
}

/// <summary>The part of the program a log line comes from.</summary>
public enum LogChannel
{
    App,
    Application = App,
    Ui,
    Updates,
}

/// <summary>How much a log line matters; lines below the log's minimum level are not written.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
