using System.Windows;
using System.Windows.Controls;

namespace WellaRio.App;

/// <summary>TreeView.SelectedItem ist schreibgeschützt. Attached Property macht es (OneWayToSource/TwoWay) bindbar.</summary>
public static class TreeSelection {
    /// <summary>
    /// The default is an object no bound value equals, so the first bound value, null included, hooks the tree.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.RegisterAttached(
        "SelectedItem",typeof(object),typeof(TreeSelection),
        new FrameworkPropertyMetadata(new object(),FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,Changed));
    public static object GetSelectedItem(DependencyObject d)=>d.GetValue(SelectedItemProperty);
    public static void SetSelectedItem(DependencyObject d,object value)=>d.SetValue(SelectedItemProperty,value);
    private static void Changed(DependencyObject d,DependencyPropertyChangedEventArgs e) {
        // Remove-then-add keeps exactly one handler however often the value changes; setting from
        // the source does not select the item in the tree.
        if(d is TreeView t) {t.SelectedItemChanged-=OnChange;t.SelectedItemChanged+=OnChange;}
    }
    /// <summary>
    /// Pushes the tree's selection into the property, which the two-way binding carries to the
    /// source.
    /// </summary>
    private static void OnChange(object sender,RoutedPropertyChangedEventArgs<object> e)=>SetSelectedItem((TreeView)sender,e.NewValue);
}
