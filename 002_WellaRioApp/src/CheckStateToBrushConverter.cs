namespace WellaRio.App;

public sealed partial class CheckStateToBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// The converter is one-way; a binding that writes back through it throws.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}
