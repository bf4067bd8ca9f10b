using System.Text.Json;

namespace WellaRio.Configuration;

/// <summary>Reads and writes the settings file under the data root.</summary>
public sealed class SettingsStore
{
    private readonly AppPaths _paths;

    public SettingsStore(AppPaths paths) => _paths = paths;

    /// <summary>Why the last <see cref="Load"/> fell back to the defaults, or null when it did not.</summary>
    public string? LoadProblem { get; private set; }

    /// <summary>The saved settings; the defaults when there is no file, or when it cannot be read (see <see cref="LoadProblem"/>).</summary>
    public AppSettings Load()
    {
        LoadProblem = null;
        var defaults = AppSettings.CreateDefault(_paths);
        if (!File.Exists(_paths.SettingsFile))
            return defaults;
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.SettingsFile), AppSettings.Json)
                ?? throw new JsonException("The file holds no settings.");
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LoadProblem = $"The settings file {_paths.SettingsFile} could not be read ({e.Message}). The default settings are used until you save new ones.";
            return defaults;
        }
    }

    /// <summary>Writes the settings, through a temporary file so a failed write leaves the old file whole.</summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(_paths.Root);
        var temp = _paths.SettingsFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, AppSettings.Json));
        File.Move(temp, _paths.SettingsFile, true);
    }

    /// <summary>Creates the output, workspace and temporary folders the settings name.</summary>
    public static void EnsureFolders(AppSettings settings)
    {
        foreach (var folder in new[] { settings.General.OutputDirectory, settings.Recovery.WorkspaceDirectory, settings.Recovery.TemporaryDirectory })
        {
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);
        }
    }
}
