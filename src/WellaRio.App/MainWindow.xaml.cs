/*
 * Routes hyperlink clicks to the shell's UI services and can capture every navigation page, plus
 * one settings tab, as PNG files. RenderAllPages selects each shell item in turn, waits for the
 * dispatcher to go idle, then renders the whole window at the screen's DPI.
 */
using System.IO;using System.Linq;using System.Windows;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Navigation;using WellaRio.UI.ViewModels;
namespace WellaRio.App;
public partial class MainWindow:Window
{public MainWindow(){InitializeComponent();}
 /// <summary>
 /// The event is marked handled even when no shell is bound, so no other handler acts on the link.
 /// </summary>
 private void Open_Url(object sender,RequestNavigateEventArgs e){if(DataContext is ShellViewModel shell)shell.App.Ui.OpenUrl(e.Uri.AbsoluteUri);e.Handled=true;}
/// <summary>QA-Hilfsfunktion: rendert jede Seite der NavRail und einen Einstellungs-Reiter als PNG.</summary>
public void RenderAllPages(string folder)
{Directory.CreateDirectory(folder);if(DataContext is not ShellViewModel shell)return;var targets=shell.Items.Select((n,i)=>(n,i,n.Title,-1)).ToList();targets.Add((shell.Items.First(n=>n.Title==Loc.Navigation.Settings),shell.Items.Count,"Settings Scanning",4));
// The empty ApplicationIdle Invoke lets binding and layout for the new page finish before capture.
// The bitmap is sized in device pixels, so a 1000-wide window at scale 1.5 gives 1500 pixels.
// Files are named by two-digit index and title, with invalid characters removed and spaces turned
// into underscores, for example "03_Scan_Results.png". A tab of -1 leaves the settings tab
// unchanged.
foreach(var(item,idx,file,tab) in targets){shell.SelectedItem=item;if(tab>=0&&shell.CurrentPage is SettingsViewModel sv)sv.SelectedTab=tab;Dispatcher.Invoke(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);UpdateLayout();var dpi=VisualTreeHelper.GetDpi(this);var bmp=new RenderTargetBitmap((int)(ActualWidth*dpi.DpiScaleX),(int)(ActualHeight*dpi.DpiScaleY),dpi.PixelsPerInchX,dpi.PixelsPerInchY,PixelFormats.Pbgra32);bmp.Render(this);var enc=new PngBitmapEncoder();enc.Frames.Add(BitmapFrame.Create(bmp));var safe=string.Concat(file.Split(Path.GetInvalidFileNameChars())).Replace(' ','_');using var fs=File.Create(Path.Combine(folder,$"{idx:00}_{safe}.png"));enc.Save(fs);}}
}
