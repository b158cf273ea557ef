/*
 * Shared look of the code-built windows: styles for buttons, text boxes, combo boxes, check boxes,
 * data grids and menus, and small factories for dialog headers, footers, settings sections, menu
 * glyphs and icon labels. Styles only set properties over the controls' default templates, so
 * every template part (for example the editable ComboBox's PART_EditableTextBox) stays in place.
 * Every call returns a new Style, which callers may extend through BasedOn. Colors come from Theme.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace GdbSchemaParser;

internal static class UiKit
{
    /// <summary>
    /// One FontFamily instance shared by every glyph TextBlock built here, so MenuGlyph and
    /// IconLabel always draw glyphs in the same font.
    /// </summary>
    private static readonly FontFamily s_glyphFont = new("Segoe MDL2 Assets");

    /// <summary>
    /// This is the base for PrimaryButtonStyle. The colors and the 1-unit border come from
    /// AddControlSetters. A MinHeight of 28 keeps a button at least that tall even when its content
    /// is a single short word.
    /// </summary>
    internal static Style ButtonStyle()
    {
        var style = new Style(typeof(Button));
        AddControlSetters(style, Theme.Surface, Theme.Border, Theme.TextPrimary);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 28.0));
        return style;
    }

    internal static Style PrimaryButtonStyle()
    {
        // Passing ButtonStyle() as BasedOn keeps its padding, minimum height and border thickness.
        // The setters below override only the colors and the weight, because a derived style's
        // setter wins over the BasedOn setter for the same property.
        var style = new Style(typeof(Button), ButtonStyle());
        style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Accent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Accent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        return style;
    }

    /// <summary>
    /// A smaller variant of ButtonStyle, with 10/3 padding and a MinHeight of 24 instead of 12/4
    /// and 28, for compact toggles.
    /// </summary>
    internal static Style ToggleButtonStyle()
    {
        var style = new Style(typeof(ToggleButton));
        AddControlSetters(style, Theme.Surface, Theme.Border, Theme.TextPrimary);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 3, 10, 3)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 24.0));
        // The trigger fires only when IsChecked is exactly true. Unchecked and indeterminate
        // (null) states both keep the surface colors. While it is active, its setters override the
        // style's own background, border and foreground.
        var isChecked = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        isChecked.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Selection));
        isChecked.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.SelectionBorder));
        isChecked.Setters.Add(new Setter(Control.ForegroundProperty, Theme.AccentText));
        style.Triggers.Add(isChecked);
        return style;
    }

    internal static Style TextBoxStyle()
    {
        var style = new Style(typeof(TextBox));
        AddControlSetters(style, Theme.Surface, Theme.Border, Theme.TextPrimary);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
        // Centering the content matters once the box grows past its 24-unit minimum. Without it,
        // the text would sit at the top of a taller box.
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 24.0));
        return style;
    }

    /// <summary>
    /// Sets the item container style too, because callers clear any local one before applying
    /// this.
    /// </summary>
    internal static Style ComboBoxStyle()
    {
        var style = new Style(typeof(ComboBox));
        AddControlSetters(style, Theme.Surface, Theme.Border, Theme.TextPrimary);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 3, 8, 3)));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 24.0));

        // The item style sets only padding and foreground. Item background is left alone, so the
        // default template still draws the hover and selection highlights.
        var itemStyle = new Style(typeof(ComboBoxItem));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
        // The item style is applied as a style setter, which has lower precedence than a local
        // ItemContainerStyle. A local value left on the ComboBox would therefore win over this
        // one.
        style.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, itemStyle));
        return style;
    }

    internal static Style CheckBoxStyle()
    {
        // Unlike the other control styles, this one skips AddControlSetters, so the check box
        // keeps its default background and border. Only the label color and the 4-unit gap between
        // box and label are set.
        var style = new Style(typeof(CheckBox));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 0, 0, 0)));
        return style;
    }

    /// <summary>
    /// A selected header (a field chosen in the table) gets the selection colors.
    /// </summary>
    internal static Style ColumnHeaderStyle(bool selected)
    {
        var style = new Style(typeof(DataGridColumnHeader));
        style.Setters.Add(new Setter(Control.BackgroundProperty, selected ? Theme.Selection : Theme.SurfaceMuted));
        style.Setters.Add(new Setter(Control.ForegroundProperty, selected ? Theme.AccentText : Theme.TextPrimary));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.GridLine));
        // Only the right and bottom edges are drawn. Neighbouring headers then share a single
        // 1-unit line instead of drawing two touching borders of 1 unit each.
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        return style;
    }

    internal static Style RowHeaderStyle()
    {
        var style = new Style(typeof(DataGridRowHeader));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.SurfaceMuted));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.GridLine));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        // A fixed 16-unit row header is wide enough for a row marker but shows no row numbers or
        // text.
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 16.0));
        return style;
    }

    internal static Style RowStyle()
    {
        var style = new Style(typeof(DataGridRow));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Surface));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
        // The hover background shows through cells because CellStyle paints unselected cells
        // Transparent. In a selected field's column, the cell's own Selection background covers
        // the row hover.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, Theme.SurfaceSubtle));
        style.Triggers.Add(hover);
        return style;
    }

    /// <summary>
    /// selected tints a chosen field's column, numeric right-aligns the text, and cells that are
    /// not editable use the secondary text color. A selected cell gets the selection colors.
    /// </summary>
    internal static Style CellStyle(bool selected, bool numeric, bool editable)
    {
        var style = new Style(typeof(DataGridCell));
        // Unselected columns use Transparent rather than Surface, so the row's background and its
        // hover trigger stay visible through the cell.
        style.Setters.Add(new Setter(Control.BackgroundProperty, selected ? Theme.Selection : Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, editable ? Theme.TextPrimary : Theme.TextSecondary));
        // A transparent 1-unit border reserves the space the selection border later fills.
        // Selecting a cell therefore changes only colors and does not shift its content by a unit.
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        // TextBlock.TextAlignment is an inherited property, so setting it on the cell reaches the
        // TextBlock that displays the cell's value.
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, numeric ? TextAlignment.Right : TextAlignment.Left));
        // A selected cell overrides both earlier choices. A read-only cell in a selected field's
        // column shows SelectionPressed with primary text, not Selection with secondary text.
        var isSelected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        isSelected.Setters.Add(new Setter(Control.BackgroundProperty, Theme.SelectionPressed));
        isSelected.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
        isSelected.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.SelectionBorder));
        style.Triggers.Add(isSelected);
        return style;
    }

    /// <summary>
    /// The TextBox shown while a cell is edited; numbers are typed right-aligned.
    /// </summary>
    internal static Style AttributeCellEditingStyle(bool numeric)
    {
        var style = new Style(typeof(TextBox));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Surface));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Accent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        // Padding of only 2 units horizontally and none vertically keeps the editing box within
        // the cell's height, and the accent border marks which cell is in edit.
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
        style.Setters.Add(new Setter(TextBox.TextAlignmentProperty, numeric ? TextAlignment.Right : TextAlignment.Left));
        return style;
    }

    internal static Style ContextMenuStyle()
    {
        var style = new Style(typeof(ContextMenu));
        AddControlSetters(style, Theme.Surface, Theme.Border, Theme.TextPrimary);
        // The menu border comes from AddControlSetters; the 2-unit padding separates the items
        // from it.
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2)));
        return style;
    }

    internal static Style MenuItemStyle()
    {
        var style = new Style(typeof(MenuItem));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextPrimary));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 12, 4)));
        // While IsEnabled is false, the item's text switches to the tertiary color. Only the
        // foreground changes, so a glyph from MenuGlyph keeps its own secondary color.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextTertiary));
        style.Triggers.Add(disabled);
        return style;
    }

    /// <summary>
    /// A Segoe MDL2 Assets glyph for MenuItem.Icon.
    /// </summary>
    internal static TextBlock MenuGlyph(string glyph) => new()
    {
        Text = glyph,
        FontFamily = s_glyphFont,
        FontSize = 14,
        Foreground = Theme.TextSecondary,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Background colors the separator line itself; the 4-unit side margins keep it from touching
    /// the menu border.
    /// </summary>
    internal static Separator MenuSeparator() => new()
    {
        Margin = new Thickness(4, 2, 4, 2),
        Background = Theme.Divider
    };

    /// <summary>
    /// A glyph followed by text, as button content.
    /// </summary>
    internal static StackPanel IconLabel(string glyph, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // No Foreground is set on either TextBlock, so both inherit the button's foreground, for
        // example white inside a PrimaryButtonStyle button.
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = s_glyphFont,
            FontSize = 13,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The 6-unit right margin on the glyph is the only gap between icon and text.
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Title with an optional description line, over a divider.
    /// </summary>
    internal static Border DialogHeader(string title, string? description = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary,
            TextWrapping = TextWrapping.Wrap
        });
        // A null, empty or whitespace-only description adds no second line, so the title alone
        // sits over the divider.
        if (!string.IsNullOrWhiteSpace(description))
        {
            panel.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 12,
                Foreground = Theme.TextSecondary,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Only the bottom edge is drawn, giving the single divider line beneath the header text.
        return new Border
        {
            Child = panel,
            Padding = new Thickness(18, 14, 18, 12),
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
    }

    /// <summary>
    /// An empty footer bar; the caller sets its Child (usually the dialog buttons).
    /// </summary>
    internal static Border DialogFooter() => new()
    {
        Padding = new Thickness(18, 12, 18, 12),
        Background = Theme.SurfaceSubtle,
        BorderBrush = Theme.Divider,
        BorderThickness = new Thickness(0, 1, 0, 0)
    };

    /// <summary>
    /// An expanded section with a TextBlock header and 28 units of space below it.
    /// </summary>
    internal static Expander SettingsSection(string title, UIElement content) => new()
    {
        Header = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary
        },
        Content = content,
        IsExpanded = true,
        Margin = new Thickness(0, 0, 0, 28)
    };

    /// <summary>
    /// Shared by the Button, ToggleButton, TextBox, ComboBox and ContextMenu styles. The border
    /// thickness is always 1 unit; callers choose only the three brushes.
    /// </summary>
    private static void AddControlSetters(Style style, Brush background, Brush border, Brush foreground)
    {
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
    }
}
