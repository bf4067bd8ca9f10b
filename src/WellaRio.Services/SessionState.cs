namespace WellaRio.Services;

/// <summary>
/// Represents the lifecycle state of a database session.
/// </summary>
public enum SessionState
{
    /// <summary>
    /// Connection is open; base objects not yet scanned.
    /// </summary>
    Opened,

    /// <summary>
    /// All base objects scanned and column metadata enriched.
    /// </summary>
    Ready,

    /// <summary>
    /// Connection is open; dictionary catalog not found (graceful degradation).
    /// User can still browse and query the database.
    /// </summary>
    ReadyWithoutDictionary,

    /// <summary>
    /// The session was closed and its files released; callers treat it as no database.
    /// </summary>
    Closed
}
