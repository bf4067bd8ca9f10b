/*
 * Builds a read-only inspection view of one LOB from a LobView. The constructor computes the
 * title, kind-and-size line, text, note and hex dump once. Three commands act on that data: save
 * the raw bytes, save the unpacked bytes, and copy the text. Both save commands go through Save.
 * Save checks the licence feature and a size limit, asks for a target path, rejects folders that
 * PathSafety flags against the source paths, then writes the file and reports the result in
 * Status.
 */
using System.IO;
using WellaRio.Core.Safety;
using WellaRio.Services;
using WellaRio.Utilities;

namespace WellaRio.UI.ViewModels;

/// <summary>LOB inspection: detected type, text preview, hex dump, unpack, save.</summary>
public sealed class LobViewerViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly IEnumerable<string> sourcePaths;
    private readonly LobView view;
    private readonly string baseName;
    private string status = "";

    public LobViewerViewModel(AppServices app, IEnumerable<string> sourcePaths, string where, string baseName, LobView view)
    {
        this.app = app;
        this.sourcePaths = sourcePaths;
        this.view = view;
        this.baseName = baseName;
        Title = $"LOB {where}";
        Detected = $"{view.Kind} · {view.Bytes.Length:N0} B";
        // A placeholder stands in when there is no text rendering. CopyCommand tests view.Text
        // itself, so the placeholder is never copied.
        Text = view.Text ?? "(binary — no text rendering)";
        TextNote = view.TextNote;
        Hex = LobInspector.HexDump(view.Bytes, 262144);

        SaveCommand = new RelayCommand(() => Save(view.Bytes, view.Extension, Strings.BlobSaveTitle));
        // The can-execute guard keeps the null-forgiving read of Unpacked from running when there
        // is no unpacked payload.
        SaveUnpackedCommand = new RelayCommand(() => Save(view.Unpacked!, view.UnpackedExtension, Strings.UnpackedSaveTitle), () => view.Unpacked != null);
        CopyCommand = new RelayCommand(() => app.Ui.CopyText(view.Text ?? ""), () => !string.IsNullOrEmpty(view.Text));
    }

    public string Title { get; }
    public string Detected { get; }
    public string Text { get; }
    public string TextNote { get; }
    public bool HasTextNote => TextNote.Length > 0;
    public string Hex { get; }
    public bool HasUnpacked => view.Unpacked != null;

    public RelayCommand SaveCommand { get; }
    public RelayCommand SaveUnpackedCommand { get; }
    public RelayCommand CopyCommand { get; }

    public string Status { get => status; private set => Set(ref status, value); }

    private void Save(byte[] data, string extension, string title)
    {
        // The size check uses the whole current session's TotalBytes, not this LOB's length. With
        // no session it checks 0.
        if (!app.Require(License.Feature.SaveRecoveredData) || !app.RequireSize(app.Workspace.Current?.TotalBytes ?? 0))
        {
            return;
        }
        // For example, baseName "blob" and extension ".pdf" give the default name "blob.pdf" and
        // the filter "PDF file (*.pdf)|*.pdf".
        string? path = app.Ui.PickSaveFile(title, $"{baseName}{extension}", $"{extension.ToUpperInvariant()} file (*{extension})|*{extension}");
        // A null path means the dialog was dismissed, and nothing is written.
        if (path == null)
        {
            return;
        }
        // The chosen file's directory is checked against sourcePaths. Any non-null message aborts
        // the save and is shown under BlobSaveTitle, whichever save command ran.
        string? problem = PathSafety.ValidateOutputFolder(Path.GetDirectoryName(path) ?? "", sourcePaths);
        if (problem != null)
        {
            app.Ui.ShowInfo(Strings.BlobSaveTitle, problem);
            return;
        }
        try
        {
            File.WriteAllBytes(path, data);
            Status = $"{data.Length:N0} B → {path}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported here. Any other exception propagates out of
            // the command.
            app.Ui.ShowInfo(title, Strings.LobSaveFailed + ex.Message);
        }
    }
}
