/*
 * Shows an element only when the value is the int 0; any other number, type or null collapses it,
 * and back conversion throws.
 */
using System.Windows;
using System.Windows.Data;
using System.Globalization;
namespace WellaRio.App;
public sealed class ZeroToVisibleConverter:IValueConverter{public object Convert(object value,Type targetType,object parameter,CultureInfo culture)=>value is int i&&i==0?Visibility.Visible:Visibility.Collapsed;public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
