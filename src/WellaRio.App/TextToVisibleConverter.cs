/*
 * Shows an element only for a non-empty string; null, empty or non-string values collapse it, and
 * back conversion throws.
 */
using System.Windows;
using System.Windows.Data;
using System.Globalization;
namespace WellaRio.App;
public sealed class TextToVisibleConverter:IValueConverter{public object Convert(object value,Type targetType,object parameter,CultureInfo culture)=>value is string s&&s.Length>0?Visibility.Visible:Visibility.Collapsed;public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
