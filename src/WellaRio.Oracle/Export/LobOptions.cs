namespace WellaRio.Oracle.Export;

/// <summary>
/// How LOB values are delivered to the writer.
/// </summary>
public sealed class LobOptions
{
    /// <summary>Where the per-value LOB files are written.</summary>
    public string? Folder { get; init; }

    /// <summary>Values up to this many bytes stay inline, above it they keep their own file.</summary>
    public long InlineLimit { get; init; } = 32 * 1024;

    /// <summary>Size in bytes from which a LOB value is not held in memory as a whole.</summary>
    public long MemoryLimit { get; init; } = 256L * 1024 * 1024;

    /// <summary>On: no LOB files are written.</summary>
    public bool PreviewOnly { get; init; }

    /// <summary>
    /// What a LOB file is called inside the table's folder, relative because the
    /// folder moves with the table.
    /// </summary>
    public string RelativePrefix { get; init; } = "";

    /// <summary>
    /// Nothing in this class reads Packed; its effect lies with the code that uses these options.
    /// </summary>
    public bool Packed { get; init; }
}
