namespace WellaRio.Services;

/// <summary>
/// A character LOB materialised for the in-place viewer: the text for display and search plus
/// the payload bytes for save/copy.
/// </summary>
public sealed class LobView
{
    public required byte[] Bytes { get; init; }

    /// <summary>Sniffed display kind: json, csv, xml, html or text.</summary>
    public string Kind { get; init; } = "text";

    public string? Text { get; init; }

    public string? TextNote { get; init; } = "";

    public string Extension { get; init; } = ".txt";

    /// <summary>
    /// Unpacked holds a second form of the payload for saving, with UnpackedExtension as its file
    /// suffix; null when there is none.
    /// </summary>
    public byte[]? Unpacked { get; init; }

    public string? UnpackedExtension { get; init; } = "";
}
