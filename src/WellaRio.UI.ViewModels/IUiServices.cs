using WellaRio.Core.Errors;

namespace WellaRio.UI.ViewModels;

/// <summary>Native Windows dialogs the ViewModels ask the shell for — keeps
/// the ViewModel layer free of WPF dependencies and unit-testable.</summary>
public interface IUiServices
{
    /// <summary>Pick a folder (FolderBrowserDialog); returns null when cancelled.</summary>
    string? PickFolder(string title, string initial);

    /// <summary>Pick where to save a file (SaveFileDialog); returns null when cancelled.</summary>
    string? PickSaveFile(string title, string defaultName, string filter);

    /// <summary>Pick one existing file (OpenFileDialog); returns null when cancelled.</summary>
    string? PickOpenFile(string title, string filter);

    /// <summary>Pick any number of existing files (OpenFileDialog multi-select);
    /// returns an empty list when cancelled. Used by the provenance attach
    /// area so a server can attach several evidence files in one pass.</summary>
    IReadOnlyList<string> PickOpenFiles(string title, string filter);

    /// <summary>Open a folder in Explorer.</summary>
    void OpenFolder(string path);

    /// <summary>Open a URL in the default browser.</summary>
    void OpenUrl(string url);

    /// <summary>Open a file with the default host application (e.g. Excel for .xlsx).</summary>
    void OpenDocument(string path);

    /// <summary>Copy text to the Windows clipboard.</summary>
    void CopyText(string text);

    /// <summary>Show an error card message when an operation fails.</summary>
    void ShowError(UserFacingError error);

    /// <summary>Show an informational message.</summary>
    void ShowInfo(string title, string message);

    /// <summary>Show an explicitly-initiated LOB peek. The VM built it
    /// preview-only from its own proven accessor — never a new connection.</summary>
    void ShowLob(LobViewerViewModel viewer);

    /// <summary>Ask a yes/no question; returns true if confirmed.</summary>
    bool Confirm(string title, string message);
}
