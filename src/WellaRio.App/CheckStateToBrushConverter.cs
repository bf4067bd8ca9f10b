namespace WellaRio.App;

public sealed partial class CheckStateToBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Traffic-light colour of a prerequisite row: green for Ok, amber for Warning, red for Problem,
    /// grey for Info and anything else.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value switch
        {
            WellaRio.UI.ViewModels.CheckState.Ok => System.Windows.Media.Brushes.SeaGreen,
            WellaRio.UI.ViewModels.CheckState.Warning => System.Windows.Media.Brushes.DarkOrange,
            WellaRio.UI.ViewModels.CheckState.Problem => System.Windows.Media.Brushes.Firebrick,
            _ => System.Windows.Media.Brushes.Gray,
        };

    /// <summary>
    /// The converter is one-way; a binding that writes back through it throws.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}
