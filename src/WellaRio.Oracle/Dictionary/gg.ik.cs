namespace gg;

/// <summary>Texts the dictionary tables use.</summary>
internal static class ik
{
    /// <summary>Separator between owner and object name.</summary>
    public static string ax() => ".";

    /// <summary>Text for a number that is null or cannot be read.</summary>
    public static string dH() => "NULL";
}
