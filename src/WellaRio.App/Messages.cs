namespace WellaRio.App;

/// <summary>
/// The texts the application class writes to the log and shows at startup and exit.
/// </summary>
public static class Messages
{
    public const string FolderCreateFailed = "Could not create the data folders.";
    public const string UnhandledException = "Unhandled exception.";
    public const string UnobservedTaskException = "Unobserved task exception.";

    /// <summary>User-Agent product token; the version follows the slash.</summary>
    public const string UserAgentPrefix = "WellaRio/";

    /// <summary>Ends a sentence and joins an owner to a table name.</summary>
    public const string Separator = ".";

    public const string LicenseActivated = "License activated from the command line: ";
    public const string LicenseActivationFailed = "License activation from the command line failed: ";
    public const string LicenseFileReadFailed = "Could not read the license file given on the command line.";
    public const string LicenseRevalidationFailed = "Online license check failed.";
    public const string LicenseNoticeTitle = "License";
    public const string SettingsProblemTitle = "Settings";
    public const string UpdateCheckFailed = "Update check failed.";

    /// <summary>Parts of the LOB viewer title: OWNER.TABLE · row N · column C.</summary>
    public const string LobTitleRow = " · row ";
    public const string LobTitleColumn = " · column ";

    /// <summary>Base file name the LOB viewer offers when saving.</summary>
    public const string LobViewerSource = "lob";

    public const string SessionEndedCleanly = "Session ended cleanly.";
}
