/*
 * Attached properties that show a TablePreview in a DataGrid and can report double-clicked cells
 * as (row, column) calls. Setting Source rebuilds the columns, adding a leading "Row source"
 * column only when some row note is non-empty, and wraps each row in a PreviewLine. Setting
 * CellAction hooks or unhooks the double-click handler, which maps the current cell back to source
 * indices and leaves out that leading column.
 */
using System.Windows;
using System.Windows.Controls;
using WellaRio.Services;

namespace WellaRio.App;

/// <summary>Attached Property: setzt einen TablePreview (Spalten + Zeilen) dynamisch als DataGrid-Inhalt.</summary>
public static class PreviewGrid {
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(TablePreview), typeof(PreviewGrid),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>Optionale Zellenaktion: (Zeilenindex, Spaltenindex ohne Herkunftsspalte) bei Doppelklick.</summary>
    public static readonly DependencyProperty CellActionProperty =
        DependencyProperty.RegisterAttached("CellAction", typeof(Action<int,int>), typeof(PreviewGrid),
            new PropertyMetadata(null, OnActionChanged));

    private static void OnActionChanged(DependencyObject d,DependencyPropertyChangedEventArgs e) {
        if(d is not DataGrid grid) return;
        // Unhooking before hooking keeps at most one handler attached however often the action is
        // set, and a null action leaves none.
        grid.MouseDoubleClick-=Grid_DoubleClick;
        if(e.NewValue is not null) grid.MouseDoubleClick+=Grid_DoubleClick;
    }
    private static void Grid_DoubleClick(object sender,System.Windows.Input.MouseButtonEventArgs e) {
        // Does nothing unless both a cell action and a preview are set on the grid.
        if(sender is not DataGrid grid||GetCellAction(grid) is not {} action||GetSource(grid) is not {} preview) return;
        var col=grid.CurrentCell.Column;if(col is null)return;
        if(grid.CurrentCell.Item is not PreviewLine line)return;
        // Row index comes from the item position in the source list, which a sorted grid view
        // does not change.
        int row=((List<PreviewLine>)grid.ItemsSource).IndexOf(line);
        // With the note column present, a double-click on grid column 1 yields colIndex 0.
        int offset=preview.RowNotes.Any(n=>n.Length>0)?1:0; // Herkunftsspalte nicht mitzählen
        // A click on the note column itself gives -1 and is ignored.
        int colIndex=grid.Columns.IndexOf(col)-offset;if(row>=0&&colIndex>=0)action(row,colIndex);
    }
    public static Action<int,int>? GetCellAction(DependencyObject o)=>(Action<int,int>?)o.GetValue(CellActionProperty);
    public static void SetCellAction(DependencyObject o,Action<int,int>? value)=>o.SetValue(CellActionProperty,value);

    public static TablePreview? GetSource(DependencyObject o)=>(TablePreview?)o.GetValue(SourceProperty);
    public static void SetSource(DependencyObject o, TablePreview? value)=>o.SetValue(SourceProperty,value);

    private static void OnSourceChanged(DependencyObject d,DependencyPropertyChangedEventArgs e) {
        if(d is not DataGrid grid) return;
        grid.ItemsSource=null;grid.Columns.Clear();
        // A null Source leaves the grid empty, with no columns and no items.
        if(e.NewValue is not TablePreview preview) return;
        if(preview.RowNotes.Any(n=>n.Length>0)) {
            // Herkunftsspalte: Notiz, welche Quelle die Zeile lieferte
            grid.Columns.Add(new DataGridTextColumn{Header="Row source",Binding=new System.Windows.Data.Binding(nameof(PreviewLine.Note)){Mode=System.Windows.Data.BindingMode.OneTime},Width=90});
        }
        // Column c binds to Values[c] once, and null cells display as empty text.
        for(int c=0;c<preview.Columns.Length;c++)
            grid.Columns.Add(new DataGridTextColumn{Header=new System.Windows.Controls.TextBlock{Text=preview.Columns[c]},Binding=new System.Windows.Data.Binding($"Values[{c}]"){Mode=System.Windows.Data.BindingMode.OneTime,TargetNullValue="" } ,MaxWidth=420});
        var records=new List<PreviewLine>(preview.Rows.Count);
        // RowNotes is read at every row index, so it needs at least Rows.Count entries.
        for(int i=0;i<preview.Rows.Count;i++) records.Add(new PreviewLine(preview.Rows[i],preview.RowNotes[i]));
        // Grid_DoubleClick casts ItemsSource back to this List<PreviewLine> to find row indices.
        grid.ItemsSource=records;
    }
}
/// <summary>Zeilen-Tupel als Record darzustellen ist nicht DataGrid-tauglich — dieser leichte Wrapper stellt Values sicher als indexierbares Array bereit.</summary>
public sealed record PreviewLine(string[] Values, string Note);
