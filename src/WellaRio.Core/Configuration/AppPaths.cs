namespace WellaRio.Configuration;

/// <summary>Where the program keeps its own files: settings, logs, licence and working folders.</summary>
public sealed class AppPaths
{
    /// <param name="dataRoot">The folder for everything the program writes; null or blank for the user's local application data.</param>
    public AppPaths(string? dataRoot)
    {
        Root = string.IsNullOrWhiteSpace(dataRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WellaRio")
            : Path.GetFullPath(dataRoot);
    }

    public string Root { get; }
    public string Logs => Path.Combine(Root, "logs");
    public string LicenseFolder => Path.Combine(Root, "license");
    public string SettingsFile => Path.Combine(Root, "settings.json");
}
