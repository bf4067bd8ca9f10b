using System.Windows;
using System.Windows.Controls;

namespace WellaRio.App;

/// <summary>PasswordBox.Password ist kein bindbares Property — klassisches Attached-Property.</summary>
public static class PasswordBinding {
    /// <summary>
    /// Two-way by default, so box edits flow back to the bound source without setting Mode.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(PasswordBinding),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Changed));
    /// <summary>
    /// Flags a box whose PasswordChanged handler is already hooked, so repeated value changes never
    /// add a second handler.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty = DependencyProperty.RegisterAttached("Attached", typeof(bool), typeof(PasswordBinding), new PropertyMetadata(false));
    public static string GetText(DependencyObject o)=>(string)o.GetValue(TextProperty);
    public static void SetText(DependencyObject o,string value)=>o.SetValue(TextProperty,value);
    private static void Changed(DependencyObject d,DependencyPropertyChangedEventArgs e) {
        if(d is not PasswordBox box) return;
        // The handler is hooked on the first value change; the null default differs from any bound
        // text, so the first bound value hooks the box. Writing back only on a difference stops
        // the two handlers from feeding each other.
        if(!(bool)box.GetValue(AttachedProperty)) {box.SetValue(AttachedProperty,true);box.PasswordChanged+=(_,_)=>{if(GetText(box)!=box.Password)SetText(box,box.Password);};}
        var newV=e.NewValue as string??"";
        // Setting Password moves the caret, so it is assigned only when the text actually differs.
        if(box.Password!=newV)box.Password=newV;
    }
}
