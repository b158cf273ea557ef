/*
 * Shared builders for the symbology dialog's UI. FormRow, Button and the Dialog*Style methods put
 * a uniform 28-pixel height and 11.5 font size on top of the UiKit base styles, and EditableGrid
 * plus TextColumn build grids whose cells write back when they lose focus. Type switches turn
 * renderer and layer definitions into display labels, with a catch-all arm for types not listed.
 * Small records carry combo-box choices whose ToString supplies the shown text, and LegendClassRow
 * passes edits on through optional callbacks supplied by the caller.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    /// <summary>
    /// The first column is fixed at 124 wide and the second takes the rest under default star
    /// sizing, so callers put their editor in the second column.
    /// </summary>
    private static Grid FormRow(string title)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(Label(title));
        return row;
    }

    /// <summary>
    /// The left parameter only sets the left margin, so buttons placed side by side in a panel can
    /// be spaced apart.
    /// </summary>
    private static Button Button(string text, RoutedEventHandler click, double left = 0)
    {
        var button = new Button
        {
            Content = text,
            Style = DialogButtonStyle(),
            MinWidth = 82,
            Margin = new Thickness(left, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        button.Click += click;
        return button;
    }

    private static FrameworkElement EmptyWorkspace(string title)
    {
        return new Border
        {
            Background = Theme.SurfaceSubtle,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = new TextBlock { Text = title, Foreground = Theme.TextSecondary, FontSize = 13 }
        };
    }

    /// <summary>
    /// Graduated color and graduated symbol share one label, as do unclassed color and proportional
    /// symbol; any other type gets the final generic label.
    /// </summary>
    private static string RendererTitle(PrestyleRendererDefinition renderer) => renderer switch
    {
        SingleSymbolRendererDefinition => "单一符号",
        UniqueValueRendererDefinition => "类别符号",
        GraduatedColorRendererDefinition => "分级符号",
        BivariateColorRendererDefinition => "矩阵符号",
        UnclassedColorRendererDefinition => "基本符号",
        GraduatedSymbolRendererDefinition => "分级符号",
        ProportionalSymbolRendererDefinition => "基本符号",
        ChartRendererDefinition => "图表预览",
        DictionaryRendererDefinition => "规则符号",
        _ => "符号"
    };

    /// <summary>
    /// Each call creates a fresh Style based on UiKit's, so these setters override the base only
    /// for this dialog's combo boxes.
    /// </summary>
    private static Style DialogComboBoxStyle()
    {
        var style = new Style(typeof(ComboBox), UiKit.ComboBoxStyle());
        style.Setters.Add(new Setter(HeightProperty, 28.0));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 11.5));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 2, 26, 2)));
        return style;
    }

    private static Style DialogTextBoxStyle()
    {
        var style = new Style(typeof(TextBox), UiKit.TextBoxStyle());
        style.Setters.Add(new Setter(HeightProperty, 28.0));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 11.5));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 2, 8, 2)));
        return style;
    }

    private static Style DialogButtonStyle()
    {
        var style = new Style(typeof(Button), UiKit.ButtonStyle());
        style.Setters.Add(new Setter(HeightProperty, 28.0));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 11.5));
        return style;
    }

    /// <summary>
    /// Because it is based on DialogButtonStyle, it keeps the 11.5 font size but replaces the 28
    /// height with 36 and adds padding.
    /// </summary>
    private static Style DialogColorButtonStyle()
    {
        var style = new Style(typeof(Button), DialogButtonStyle());
        style.Setters.Add(new Setter(HeightProperty, 36.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 4, 10, 4)));
        return style;
    }

    /// <summary>
    /// Users can edit cells but cannot add or delete rows, so the list changes only through code.
    /// Height is clamped between 110 and 230, so long lists scroll inside the grid. Columns must be
    /// added by the caller because auto-generation is off.
    /// </summary>
    private static DataGrid EditableGrid(IEnumerable<object> items)
    {
        var grid = new DataGrid { ItemsSource = items, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 110, MaxHeight = 230, RowHeight = 34, BorderBrush = Theme.Divider, BorderThickness = new Thickness(1), Background = Theme.Surface, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = Theme.Divider, ColumnHeaderStyle = UiKit.ColumnHeaderStyle(false), RowStyle = UiKit.RowStyle(), CellStyle = UiKit.CellStyle(false, false, false) };
        return grid;
    }

    /// <summary>
    /// Cast&lt;object&gt; lets typed sequences reach the object-based builder.
    /// </summary>
    private static DataGrid EditableGrid<T>(IEnumerable<T> items) => EditableGrid(items.Cast<object>());

    private static DataGridTextColumn TextColumn(string title, string property, double width)
    {
        // With the LostFocus trigger, the bound property setter runs only when the cell loses
        // focus, and for LegendClassRow that setter also fires its callback.
        return new DataGridTextColumn { Header = title, Binding = new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = width };
    }

    internal static string LayerKindName(SymbolLayerDefinition layer) => layer switch
    {
        SolidFillLayerDefinition or HatchFillLayerDefinition or GradientFillLayerDefinition => "填充",
        SolidStrokeLayerDefinition => "笔划",
        ShapeMarkerLayerDefinition => "标记",
        _ => "图层"
    };

    /// <summary>
    /// Anything that is not a hatch or gradient layer gets the solid fill label, including layers
    /// that are not fills.
    /// </summary>
    internal static string FillTypeName(SymbolLayerDefinition layer) => layer switch
    {
        HatchFillLayerDefinition => "影线填充",
        GradientFillLayerDefinition => "渐变填充",
        _ => "实心填充"
    };

    /// <summary>
    /// An empty DashArray selects the solid label; any entries select the dashed one.
    /// </summary>
    internal static string StrokeTypeName(SolidStrokeLayerDefinition layer) => layer.DashArray.Count == 0 ? "实线笔划" : "虚线笔划";

    /// <summary>
    /// The symbol's shape follows _context.Geometry before the primary color is applied; callers
    /// that omit color get #2F80ED.
    /// </summary>
    private SymbolDefinition CreateDefaultSymbol(string color = "#2F80ED")
    {
        var symbol = SymbolDefinition.CreateDefault(_context.Geometry);
        symbol.ApplyPrimaryColor(color);
        return symbol;
    }

    /// <summary>
    /// ToString returns Text, so combo boxes show it without a display member path; Enabled travels
    /// with the choice for callers to check.
    /// </summary>
    private sealed record RendererChoice(SymbologyRendererKind Kind, string Text, bool Enabled)
    {
        public override string ToString() => Text;
    }

    private sealed record SchemeChoice(SymbologyColorSchemeDefinition Definition, string Text, Brush Preview)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Editor is a factory, so the editing panel is built only when invoked; Key exposes the
    /// layer's id for matching entries.
    /// </summary>
    private sealed record SymbolLayerEntry(SymbolLayerDefinition Layer, string Name, string Type, Func<FrameworkElement> Editor)
    {
        internal string Key => Layer.LayerId;
    }

    /// <summary>
    /// The class captures the setValue and setLabel constructor parameters; when one is null, its
    /// CanEdit flag is false and edits stay local to the row.
    /// </summary>
    private sealed class LegendClassRow(SymbolDefinition? symbol, string value, string label, Action<string>? setValue = null, Action<string>? setLabel = null, string? color = null)
    {
        internal SymbolDefinition? Symbol { get; } = symbol;
        internal string? Color { get; set; } = color;
        private string _value = value;
        private string _label = label;
        internal bool CanEditValue => setValue is not null;
        internal bool CanEditLabel => setLabel is not null;

        /// <summary>用当前类别的真实符号渲染图例预览。</summary>
        public ImageSource Preview => Symbol is null ? SymbologySystem.CreateLegendColorBitmap(Color ?? "#9AA4AE") : SymbologySystem.CreateLegendBitmap(Symbol);
        /// <summary>
        /// Each read builds a new frozen brush. Without a symbol it uses Color or the gray
        /// fallback; otherwise it uses the resolved symbol's Main paint.
        /// </summary>
        public Brush Swatch
        {
            get
            {
                var paint = Symbol is null ? RasterPaint.FromHex(Color ?? "#9AA4AE", 1) : Symbol.Resolve().Main;
                var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(paint.A, paint.R, paint.G, paint.B));
                brush.Freeze();
                return brush;
            }
        }
        /// <summary>
        /// The stored field changes before the callback runs, so a callback that throws still
        /// leaves the row holding the new value.
        /// </summary>
        public string Value { get => _value; set { _value = value; setValue?.Invoke(value); } }
        public string Label { get => _label; set { _label = value; setLabel?.Invoke(value); } }
    }

    private sealed record FieldChoice(string Name, string Display)
    {
        public override string ToString() => Display;
    }

    private sealed record EnumOption<T>(T Value, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// This is a depth-first, pre-order walk of the logical tree: a matching child is yielded
    /// before its own descendants. Children that are not DependencyObjects, such as plain strings,
    /// are skipped, and visual-only template parts never appear.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var nested in Descendants<T>(child))
            {
                yield return nested;
            }
        }
    }
}
