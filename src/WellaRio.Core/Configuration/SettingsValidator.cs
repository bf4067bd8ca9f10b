namespace WellaRio.Configuration;

/// <summary>Checks the settings before they are saved.</summary>
public static class SettingsValidator
{
    /// <summary>What is wrong with the settings, one sentence each; empty when they can be saved.</summary>
    public static IEnumerable<string> Validate(AppSettings settings)
    {
        // This is a lazy iterator, so nothing is checked until the result is enumerated, and each
        // enumeration checks again.
        foreach (var (name, folder) in new[]
        {
            ("output folder", settings.General.OutputDirectory),
            ("workspace folder", settings.Recovery.WorkspaceDirectory),
            ("temporary folder", settings.Recovery.TemporaryDirectory),
        })
        {
            // Example: "output" and "C:output" are rejected as not fully qualified, while
            // "C:\output" passes.
            if (string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(folder))
                yield return $"The {name} \"{folder}\" is not a full folder path.";
        }
        // Both bounds are inclusive here and for the buffer below, so 1 and 64 pass.
        if (settings.Performance.MaxWorkerThreads < 1 || settings.Performance.MaxWorkerThreads > 64)
            yield return "Worker threads must be between 1 and 64.";
        if (settings.Performance.IoBufferKiB < 4 || settings.Performance.IoBufferKiB > 65536)
            yield return "The I/O buffer must be between 4 and 65536 KiB.";
        foreach (var (name, url) in new[] { ("update address", settings.Updates.UpdateUrl), ("activation address", settings.License.ActivationUrl) })
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                yield return $"The {name} \"{url}\" is not a web address.";
        }
    }
}
