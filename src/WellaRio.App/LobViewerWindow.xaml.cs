using System.Windows;
namespace WellaRio.App;
public partial class LobViewerWindow:Window
{public LobViewerWindow(){InitializeComponent();}private void Close_Click(object s,RoutedEventArgs e)=>Close();}
