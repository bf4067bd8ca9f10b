namespace WellaRio.Oracle.Dictionary;

/// <summary>Texts the dictionary tables use.</summary>
internal static class DictionaryText
{
    /// <summary>Separator between owner and object name.</summary>
    public static string OwnerSeparator() => ".";

    /// <summary>Text for a number that is null or cannot be read.</summary>
    public static string UnreadableNumber() => "NULL";
}
