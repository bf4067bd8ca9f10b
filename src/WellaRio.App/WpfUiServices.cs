/*
 * Implements the view models' UI-service interface with WPF windows, common file dialogs, message
 * boxes and shell launches. Owner is set from outside and parents every dialog and message box
 * shown here. The pickers return null, or an empty list, when the user cancels. The shell launches
 * first check that the folder or file exists, or that the URL scheme or file extension is allowed,
 * and silently do nothing otherwise.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using WellaRio.Core.Errors;
using WellaRio.UI.ViewModels;
using Microsoft.Win32;

namespace WellaRio.App;

public sealed class WpfUiServices : IUiServices {
    public Window? Owner { get; set; }
    /// <summary>
    /// ShowDialog blocks until the viewer window closes.
    /// </summary>
    public void ShowLob(LobViewerViewModel viewer) { new LobViewerWindow{DataContext=viewer,Owner=Owner}.ShowDialog(); }
    public string? PickFolder(string title,string? initial) {
        // The initial folder is used only when it is non-blank and exists; otherwise the dialog
        // picks its own start folder.
        var dlg=new OpenFolderDialog{Title=title}; if(!string.IsNullOrWhiteSpace(initial)&&System.IO.Directory.Exists(initial)) dlg.InitialDirectory=initial;
        return dlg.ShowDialog(Owner)==true?dlg.FolderName:null;
    }
    public string? PickSaveFile(string title,string defaultName,string filter) {
        var dlg=new SaveFileDialog{Title=title,FileName=defaultName,Filter=filter,OverwritePrompt=true};
        return dlg.ShowDialog(Owner)==true?dlg.FileName:null;
    }
    public string? PickOpenFile(string title,string filter) {
        var dlg=new OpenFileDialog{Title=title,Filter=filter,CheckFileExists=true,Multiselect=false};
        return dlg.ShowDialog(Owner)==true?dlg.FileName:null;
    }
    public IReadOnlyList<string> PickOpenFiles(string title,string filter) {
        var dlg=new OpenFileDialog{Title=title,Filter=filter,CheckFileExists=true,Multiselect=true};
        // Cancelling yields an empty list rather than null.
        return dlg.ShowDialog(Owner)==true?dlg.FileNames:[];
    }
    /// <summary>
    /// Quoting keeps a path that contains spaces as a single argument to explorer.
    /// </summary>
    public void OpenFolder(string path) { if(System.IO.Directory.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe",$"\"{path}\"") {UseShellExecute=true}); }
    /// <summary>
    /// Only absolute https URLs are opened; http, file or relative strings are dropped without
    /// notice.
    /// </summary>
    public void OpenUrl(string url) { if(Uri.TryCreate(url,UriKind.Absolute,out var u)&&u.Scheme==Uri.UriSchemeHttps) Process.Start(new ProcessStartInfo(u.AbsoluteUri) {UseShellExecute=true}); }
    public void OpenDocument(string path) {
        var ext=Path.GetExtension(path).ToLowerInvariant();
        // Only existing HTML, PDF or Markdown files are handed to the shell, compared
        // case-insensitively.
        if((ext==".html"||ext==".htm"||ext==".pdf"||ext==".md"||ext==".markdown")&&System.IO.File.Exists(path))
            Process.Start(new ProcessStartInfo(Path.GetFullPath(path)) {UseShellExecute=true});
    }
    public void CopyText(string text)=>Clipboard.SetText(text);
    /// <summary>
    /// Every error appears under the fixed title "Export error" with a warning icon, showing the
    /// error's ToString text.
    /// </summary>
    public void ShowError(UserFacingError error)=>MessageBox.Show(Owner,error.ToString(),"Export error",MessageBoxButton.OK,MessageBoxImage.Warning);
    public void ShowInfo(string title,string message)=>MessageBox.Show(Owner,message,title,MessageBoxButton.OK,MessageBoxImage.Information);
    /// <summary>
    /// Only Yes returns true, so No or closing the box counts as a refusal.
    /// </summary>
    public bool Confirm(string title,string message)=>MessageBox.Show(Owner,message,title,MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;
}
