namespace WellaRio.Core.Errors;

/// <summary>The errors that have one wording wherever they happen.</summary>
public static class ErrorCatalog
{
    /// <summary>An exception nothing else handled.</summary>
    public static UserFacingError Unexpected(Exception error) => new(
        "Unexpected error",
        "Something went wrong: " + error.Message,
        "The program keeps running. If it happens again, restart it and send the log files (Settings > Logs) to support.",
        error.ToString());
}
