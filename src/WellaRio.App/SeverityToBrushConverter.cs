using System.Windows.Data;
using System.Globalization;
namespace WellaRio.App;
/// <summary>
/// Colours a severity ordinal: 0 green, 1 amber, 2 red, anything else grey. The back conversion
/// always throws, so bindings must stay one-way.
/// </summary>
public sealed class SeverityToBrushConverter:IValueConverter{public object Convert(object value,Type targetType,object parameter,CultureInfo culture)=>value switch{0=>System.Windows.Media.Brushes.SeaGreen,1=>System.Windows.Media.Brushes.DarkOrange,2=>System.Windows.Media.Brushes.Firebrick,_=>System.Windows.Media.Brushes.Gray};public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
