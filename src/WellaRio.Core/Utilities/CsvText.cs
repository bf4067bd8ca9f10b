namespace WellaRio.Utilities;

/// <summary>Text written into CSV files.</summary>
public static class CsvText
{
    /// <summary>One CSV cell: quoted, with quotes doubled, when it holds a comma, a quote or a line break.</summary>
    public static string Cell(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
