namespace WellaRio.Core.Safety;

/// <summary>Keeps what the program writes away from the files it recovers from.</summary>
public static class PathSafety
{
    /// <summary>
    /// Returns why <paramref name="folder"/> may not take output, or null when it may: it must be
    /// given, and it must not be, or lie inside, the folder of a source file.
    /// </summary>
    public static string? ValidateOutputFolder(string folder, IEnumerable<string> sources)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return "Choose an output folder.";
        string output;
        try { output = Full(folder); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return $"The output folder \"{folder}\" is not a valid path.";
        }
        foreach (var source in sources)
        {
            var sourceFolder = Path.GetDirectoryName(Path.GetFullPath(source));
            if (sourceFolder != null && output.StartsWith(Full(sourceFolder), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return $"The output folder \"{folder}\" is the folder of the source file \"{source}\" or lies inside it. Write the output to another folder so the source files stay untouched.";
        }
        return null;
    }

    /// <summary>The name with the characters a file name cannot hold replaced; <paramref name="fallback"/> when nothing is left.</summary>
    public static string SanitizeFileName(string? name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name))
            return fallback;
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var clean = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return clean.Length == 0 ? fallback : clean;
    }

    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
}
