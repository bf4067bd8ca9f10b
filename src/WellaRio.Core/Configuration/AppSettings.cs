using System.Text.Json;
using System.Text.Json.Serialization;
using WellaRio.Core.Logging;

namespace WellaRio.Configuration;

/// <summary>The formats recovered data is saved in by default.</summary>
public enum OutputFormat
{
    Csv,
    Json,
    Parquet,
    DirectLoad,
}

/// <summary>The user's settings, saved as JSON by <see cref="SettingsStore"/>.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Enums are written by name, for example "Csv", so renaming a member breaks existing settings
    /// files but reordering does not.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public GeneralSettings General { get; set; } = new();
    public RecoverySettings Recovery { get; set; } = new();
    public PerformanceSettings Performance { get; set; } = new();
    public LoggingSettings Logging { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    public LicenseSettings License { get; set; } = new();

    /// <summary>
    /// Only the folders depend on the data root. Every other default comes from the property
    /// initializers.
    /// </summary>
    public static AppSettings CreateDefault(AppPaths paths) => new()
    {
        General = { OutputDirectory = Path.Combine(paths.Root, "output") },
        Recovery = { WorkspaceDirectory = Path.Combine(paths.Root, "workspace"), TemporaryDirectory = Path.Combine(paths.Root, "temp") },
    };

    /// <summary>
    /// This is a deep copy through a JSON round trip, so only what the serializer writes and reads
    /// back survives.
    /// </summary>
    public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this, Json), Json)!;
}

public sealed class GeneralSettings
{
    public string Language { get; set; } = "English";
    public string OutputDirectory { get; set; } = string.Empty;
}

public sealed class RecoverySettings
{
    public string WorkspaceDirectory { get; set; } = string.Empty;
    public string TemporaryDirectory { get; set; } = string.Empty;
    public OutputFormat DefaultFormat { get; set; } = OutputFormat.Csv;
}

public sealed class PerformanceSettings
{
    /// <summary>
    /// Example: 8 processors give 4. 1 processor gives 0, which is raised to 1.
    /// </summary>
    public int MaxWorkerThreads { get; set; } = Math.Max(1, Environment.ProcessorCount / 2);
    public int IoBufferKiB { get; set; } = 1024;
}

public sealed class LoggingSettings
{
    public LogLevel Level { get; set; } = LogLevel.Info;
}

public sealed class UpdateSettings
{
    public bool AutomaticallyCheck { get; set; } = true;
    public string UpdateUrl { get; set; } = "https://wellario.example/updates/wellario.json";
}

public sealed class LicenseSettings
{
    public string ActivationUrl { get; set; } = "https://wellario.example/api/license/";
}
