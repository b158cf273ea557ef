/*
 * Builds the segmented property tabs for the selected layout element, then shows or collapses the
 * property panels according to the tag of the selected tab. ConfigureElementPropertyCategories
 * sets up the tabs. ApplyElementPropertySectionVisibility reads the tab tag it leaves selected, so
 * the tabs must be configured before visibility is applied. SelectElementPropertyCategory switches
 * tabs by tag, and the smoke check rebuilds the tabs and checks their tags and segment styles.
 * PopulateLegendProperties copies a legend model into its editors and lists the map layers the
 * legend does not yet hold. CreateStylePickerContent builds a two-column row for style pickers.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    private void ConfigureElementPropertyCategories(LayoutElementV2 element)
    {
        // Fixed ids are matched first, so "map", "scale", "legend" and "north" ignore Text, Marker
        // and Shape. Other elements are tested in the order Text, Marker, Shape: an element with
        // both Text and Marker set gets the Text tabs. Item1 is the tag that the visibility and
        // selection code compare against, and Item2 is the header shown on the tab.
        var categories = element.Id switch
        {
            "map" => new[]
            {
                ("Common", "通用"),
                ("Display", "显示"),
                ("Placement", "放置")
            },
            "scale" => new[]
            {
                ("Common", "通用"),
                ("Ticks", "刻度"),
                ("Values", "数值")
            },
            "legend" => new[]
            {
                ("Common", "通用"),
                ("Items", "图例项"),
                ("Layout", "排列"),
                ("Typography", "文字"),
                ("Format", "格式")
            },
            "north" => new[]
            {
                ("Common", "通用"),
                ("North", "指北针")
            },
            _ when element.Text != null => new[]
            {
                ("Common", "通用"),
                ("Text", "文字"),
                ("Format", "格式")
            },
            _ when element.Marker != null => new[]
            {
                ("Common", "通用"),
                ("Marker", "标记")
            },
            _ when element.Shape != null => new[]
            {
                ("Common", "通用"),
                ("Shape", "样式")
            },
            _ => new[]
            {
                ("Common", "通用")
            }
        };

        // If the existing tags already match the new list in order, the tabs are left alone, so
        // the current selection survives. For example, moving from one text element to another
        // keeps its "Format" tab selected instead of jumping back to "Common". A tab with no Tag
        // counts as an empty string here.
        if (ElementPropertySectionTabs.Items.OfType<TabItem>()
            .Select(item => item.Tag?.ToString() ?? string.Empty)
            .ToArray()
            .SequenceEqual(categories.Select(item => item.Item1)))
        {
            return;
        }

        // FindResource throws when a key is missing, so these three segment styles must exist in
        // the resources before any element is selected.
        var first = (Style)FindResource("UiKit.HeaderSegmentLeftTabItem");
        var middle = (Style)FindResource("UiKit.HeaderSegmentMiddleTabItem");
        var last = (Style)FindResource("UiKit.HeaderSegmentRightTabItem");
        ElementPropertySectionTabs.Items.Clear();
        for (var index = 0; index < categories.Length; index++)
        {
            var (tag, header) = categories[index];
            ElementPropertySectionTabs.Items.Add(new TabItem
            {
                Header = header,
                Tag = tag,
                Style = index == 0 ? first : index == categories.Length - 1 ? last : middle
            });
        }

        // A rebuild always returns to the first tab, which is "Common" in every list above.
        ElementPropertySectionTabs.SelectedIndex = 0;
    }

    private void ApplyElementPropertySectionVisibility()
    {
        // With nothing selected, or an id that no longer resolves, the method returns and leaves
        // every panel as it was.
        var selectedId = _selectedElement?.Tag?.ToString();
        var selectedElement = selectedId is null ? null : FindV2Element(selectedId);
        if (selectedId is null || selectedElement is null)
        {
            return;
        }

        // When no tab is selected, the category falls back to "Common".
        var category = (ElementPropertySectionTabs.SelectedItem as TabItem)?.Tag?.ToString() ?? "Common";
        ElementPropertiesPanel.Visibility = Visibility.Visible;
        CommonElementPropertiesSection.Visibility = category == "Common" ? Visibility.Visible : Visibility.Collapsed;

        // Each outer panel is gated by element id, while its inner sections depend only on the
        // category. An inner section can therefore be set visible and still not show, because its
        // parent is collapsed for other elements.
        MapElementProperties.Visibility =
            selectedId == "map" && (category == "Display" || category == "Placement")
                ? Visibility.Visible
                : Visibility.Collapsed;
        MapDisplayPropertiesSection.Visibility = category == "Display" ? Visibility.Visible : Visibility.Collapsed;
        MapPlacementPropertiesSection.Visibility = category == "Placement" ? Visibility.Visible : Visibility.Collapsed;

        // "Format" is shared by text and legend elements, so both format sections turn visible
        // together. Only the parent whose own condition holds (Text present and Kind "Title" or
        // "Text", or id "legend") actually shows them.
        TitleElementProperties.Visibility =
            (category == "Text" || category == "Format") &&
            selectedElement.Text is not null &&
            selectedElement.Kind is "Title" or "Text"
                ? Visibility.Visible
                : Visibility.Collapsed;
        // The "scale-text" element gets the typography section under "Text" but not the content
        // section.
        TextContentPropertiesSection.Visibility =
            category == "Text" && selectedId != "scale-text" ? Visibility.Visible : Visibility.Collapsed;
        TextTypographyPropertiesSection.Visibility = category == "Text" ? Visibility.Visible : Visibility.Collapsed;
        TextFormatPropertiesSection.Visibility = category == "Format" ? Visibility.Visible : Visibility.Collapsed;

        LegendElementProperties.Visibility =
            selectedId == "legend" &&
            (category == "Items" || category == "Layout" || category == "Typography" || category == "Format")
                ? Visibility.Visible
                : Visibility.Collapsed;
        LegendItemsPropertiesSection.Visibility = category == "Items" ? Visibility.Visible : Visibility.Collapsed;
        LegendLayoutPropertiesSection.Visibility = category == "Layout" ? Visibility.Visible : Visibility.Collapsed;
        LegendLayoutContinuationPropertiesSection.Visibility = category == "Layout" ? Visibility.Visible : Visibility.Collapsed;
        LegendTextPropertiesSection.Visibility = category == "Typography" ? Visibility.Visible : Visibility.Collapsed;
        LegendFormatPropertiesSection.Visibility = category == "Format" ? Visibility.Visible : Visibility.Collapsed;
        LegendPatchFormatPropertiesSection.Visibility = category == "Format" ? Visibility.Visible : Visibility.Collapsed;

        ScaleElementProperties.Visibility =
            selectedId == "scale" && (category == "Ticks" || category == "Values")
                ? Visibility.Visible
                : Visibility.Collapsed;
        ScaleTicksPropertiesSection.Visibility = category == "Ticks" ? Visibility.Visible : Visibility.Collapsed;
        ScaleValuesPropertiesSection.Visibility = category == "Values" ? Visibility.Visible : Visibility.Collapsed;

        NorthElementProperties.Visibility =
            selectedId == "north" && category == "North" ? Visibility.Visible : Visibility.Collapsed;
        NorthNeedlePropertiesSection.Visibility = category == "North" ? Visibility.Visible : Visibility.Collapsed;

        // The custom common and custom text panels are always collapsed by this method.
        CustomElementCommonProperties.Visibility = Visibility.Collapsed;
        CustomTextElementProperties.Visibility = Visibility.Collapsed;
        // The early return proves selectedId is not null here. The marker panel checks Kind from
        // FindCustomElement, not selectedElement.Marker.
        CustomMarkerElementProperties.Visibility =
            category == "Marker" && FindCustomElement(selectedId!)?.Kind == "Marker"
                ? Visibility.Visible
                : Visibility.Collapsed;
        ShapeElementProperties.Visibility =
            category == "Shape" && selectedElement.Shape is not null
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Tags are matched ordinally and case-sensitively. With no matching tab, the current selection
    /// stays as it is.
    /// </summary>
    private void SelectElementPropertyCategory(string category)
    {
        if (ElementPropertySectionTabs.Items.OfType<TabItem>()
            .FirstOrDefault(candidate => string.Equals(candidate.Tag?.ToString(), category, StringComparison.Ordinal)) is { } target)
        {
            ElementPropertySectionTabs.SelectedItem = target;
        }
    }

    /// <summary>
    /// Rebuilds the live tabs as a side effect. It returns true only when the tag order equals
    /// expectedIds and the first, last and inner tabs hold the left, right and middle style
    /// instances.
    /// </summary>
    private bool HasElementPropertyCategoriesForSmoke(string elementId, params string[] expectedIds)
    {
        var element = FindV2Element(elementId);
        ConfigureElementPropertyCategories(element);
        var actual = ElementPropertySectionTabs.Items.OfType<TabItem>().ToArray();
        if (!actual.Select(item => item.Tag?.ToString()).SequenceEqual(expectedIds))
        {
            return false;
        }

        var first = (Style)FindResource("UiKit.HeaderSegmentLeftTabItem");
        var middle = (Style)FindResource("UiKit.HeaderSegmentMiddleTabItem");
        var last = (Style)FindResource("UiKit.HeaderSegmentRightTabItem");
        // Skip(1).SkipLast(1) leaves the inner tabs: with three tabs only index 1 must use the
        // middle style.
        return actual.Length == expectedIds.Length &&
               ReferenceEquals(actual[0].Style, first) &&
               ReferenceEquals(actual[^1].Style, last) &&
               actual.Skip(1).SkipLast(1).All(item => ReferenceEquals(item.Style, middle));
    }

    /// <summary>
    /// The title and item text styles fill two parallel sets of editors, field by field.
    /// </summary>
    private void PopulateLegendProperties(LayoutLegendPropertiesV2 legend)
    {
        LegendShowTitleCheckBox.IsChecked = legend.ShowTitle;
        LegendTitleTextBox.Text = legend.Title;
        LegendTitleFontFamilyTextBox.Text = legend.TitleStyle.FontFamily;
        LegendTitleFontSizeTextBox.Text = FormatNumber(legend.TitleStyle.FontSizePt);
        LegendTitleColorTextBox.Text = legend.TitleStyle.Color;
        LegendTitleItalicCheckBox.IsChecked = legend.TitleStyle.Italic;
        LegendTitleUnderlineCheckBox.IsChecked = legend.TitleStyle.Underline;
        LegendTitleCharacterSpacingTextBox.Text = FormatNumber(legend.TitleStyle.CharacterSpacingPt);
        LegendTitleLineSpacingTextBox.Text = FormatNumber(legend.TitleStyle.LineSpacing);
        LegendTitleWrapCheckBox.IsChecked = legend.TitleStyle.Wrap;
        SelectComboTag(LegendTitleFontWeightCombo, legend.TitleStyle.FontWeight);
        SelectComboTag(LegendTitleAlignmentCombo, legend.TitleStyle.HorizontalAlignment);

        LegendItemFontFamilyTextBox.Text = legend.ItemStyle.FontFamily;
        LegendItemFontSizeTextBox.Text = FormatNumber(legend.ItemStyle.FontSizePt);
        LegendItemColorTextBox.Text = legend.ItemStyle.Color;
        LegendItemItalicCheckBox.IsChecked = legend.ItemStyle.Italic;
        LegendItemUnderlineCheckBox.IsChecked = legend.ItemStyle.Underline;
        LegendItemCharacterSpacingTextBox.Text = FormatNumber(legend.ItemStyle.CharacterSpacingPt);
        LegendItemLineSpacingTextBox.Text = FormatNumber(legend.ItemStyle.LineSpacing);
        LegendItemWrapCheckBox.IsChecked = legend.ItemStyle.Wrap;
        SelectComboTag(LegendItemFontWeightCombo, legend.ItemStyle.FontWeight);
        SelectComboTag(LegendItemAlignmentCombo, legend.ItemStyle.HorizontalAlignment);

        // The column count is written with the invariant culture, so it has no culture-specific
        // grouping.
        LegendColumnsTextBox.Text = legend.Columns.ToString(CultureInfo.InvariantCulture);
        LegendColumnSpacingTextBox.Text = FormatNumber(legend.ColumnSpacingMm);
        LegendItemSpacingTextBox.Text = FormatNumber(legend.ItemSpacingMm);
        LegendPatchWidthTextBox.Text = FormatNumber(legend.PatchWidthMm);
        LegendPatchHeightTextBox.Text = FormatNumber(legend.PatchHeightMm);
        LegendPatchTextSpacingTextBox.Text = FormatNumber(legend.PatchTextSpacingMm);
        LegendAutoHeightCheckBox.IsChecked = legend.AutoHeight;
        SelectComboTag(LegendOverflowCombo, legend.Overflow);
        LegendItemsList.ItemsSource = null;
        // Each legend item is wrapped in a LegendItemEditor, and the list is rebuilt on every
        // call.
        LegendItemsList.ItemsSource = legend.Items.Select(item => new LegendItemEditor(item)).ToList();
        // A map layer is offered only when no legend item matches both its SourceReferenceId and
        // its StableLayerId, compared ordinally. A layer that shares a StableLayerId but has a
        // different SourceReferenceId is still offered. With no map reference the list is empty,
        // and blank layer names get a placeholder label.
        var availableLayers = (_document.MapReference?.Layers ?? new())
            .Where(layer => !legend.Items.Any(item =>
                string.Equals(item.SourceReferenceId, layer.SourceReferenceId, StringComparison.Ordinal) &&
                string.Equals(item.StableLayerId, layer.StableLayerId, StringComparison.Ordinal)))
            .Select(layer => new LegendAvailableLayerItem(
                layer,
                string.IsNullOrWhiteSpace(layer.LayerName) ? "未命名图层" : layer.LayerName))
            .ToList();
        LegendAvailableLayerCombo.ItemsSource = availableLayers;
        // The first free layer is preselected, or nothing (-1) when none is left.
        LegendAvailableLayerCombo.SelectedIndex = availableLayers.Count > 0 ? 0 : -1;
        // The add button needs both a free layer and CanMutateElement("legend") returning true.
        BtnAddLegendItem.IsEnabled = availableLayers.Count > 0 && CanMutateElement("legend");
    }

    /// <summary>
    /// A missing value or a Tag that does not match sets SelectedItem to null, which clears the
    /// combo rather than keeping the old choice.
    /// </summary>
    private static void SelectComboTag(ComboBox combo, string value)
    {
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), value, StringComparison.Ordinal));
    }

    /// <summary>
    /// A null option returns the fallback string itself as the content. Otherwise column 0 is a
    /// fixed 88-unit preview slot and column 1 sizes to the name.
    /// </summary>
    private static object CreateStylePickerContent(LayoutStyleOption option, string fallback)
    {
        if (option == null)
        {
            return fallback;
        }
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A non-blank NorthArrowStyleId picks a 54×42 arrow preview, and otherwise the glyph is
        // drawn as 20-point Consolas text. The cast gives both branches of the conditional the
        // common type FrameworkElement.
        var preview = !string.IsNullOrWhiteSpace(option.NorthArrowStyleId)
            ? new NorthArrowStylePreview
            {
                StyleId = option.NorthArrowStyleId,
                Width = 54,
                Height = 42,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
            : (FrameworkElement)new TextBlock
            {
                Text = option.PreviewGlyph,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 20,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        var text = new TextBlock
        {
            Text = option.Name,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // The preview keeps the default column 0, so only the name needs an explicit column.
        Grid.SetColumn(text, 1);
        grid.Children.Add(preview);
        grid.Children.Add(text);
        return grid;
    }
}
