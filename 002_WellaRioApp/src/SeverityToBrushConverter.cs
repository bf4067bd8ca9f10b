using System.Windows.Data;
using System.Globalization;
namespace WellaRio.App;
/// <summary>
/// Only the back conversion is shown here; it always throws, so bindings must stay one-way.
/// </summary>
public sealed class SeverityToBrushConverter:IValueConverter{public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
