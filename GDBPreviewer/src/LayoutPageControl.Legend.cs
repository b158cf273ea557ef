/*
 * Edits the legend's title, text styles, layout numbers and layer entries in the V2 legend
 * properties, then saves automatically. Most edits go through CommitLegendProperties, which
 * rereads every legend control. It then validates, rebuilds the V1 _document, refreshes the legend
 * and rebuilds V1 again before saving. A snapshot catalog, keyed by source reference and stable
 * layer id, keeps copies of legend names, colours and symbol images. A newly added entry can reuse
 * them, or recover a symbol from the layer's stored symbology.
 */
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    private void LegendTitleTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressChanges || !CanMutateElement("legend"))
        {
            return;
        }
        var properties = FindV2Element("legend")?.Legend;
        if (properties is null)
        {
            return;
        }
        // A blank title falls back to the default title; otherwise it is trimmed, so " Roads "
        // becomes "Roads".
        properties.Title = string.IsNullOrWhiteSpace(LegendTitleTextBox.Text)
            ? "图例" : LegendTitleTextBox.Text.Trim();
        // The V1 title and the visible title text are updated at once, before the rebuild from V2
        // replaces _document.
        _document.LegendTitle = properties.Title;
        LayoutLegendTitleText.Text = properties.Title;
        _documentV2.Validate();
        // _document is rebuilt before RefreshLegend and again after it, so the saved V1 copy
        // matches the V2 document as it stands after the refresh.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshLegend();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        SaveDocument("已自动保存");
    }

    private void LegendPropertyTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitLegendProperties();
    }

    private void LegendPropertyVisual_Changed(object sender, RoutedEventArgs e)
    {
        CommitLegendProperties();
    }

    private void LegendPropertyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CommitLegendProperties();
    }

    private void CommitLegendProperties(bool refreshInspector = true)
    {
        if (_suppressChanges || !CanMutateElement("legend"))
        {
            return;
        }
        var properties = FindV2Element("legend")?.Legend;
        if (properties is null)
        {
            return;
        }
        properties.ShowTitle = LegendShowTitleCheckBox.IsChecked == true;
        // Here the title goes through NormalizeUiText with the default title as fallback and a
        // 160-character limit.
        properties.Title = NormalizeUiText(LegendTitleTextBox.Text, "图例", 160);
        // Title and item text share one helper, and each call passes its own set of controls.
        CommitLegendTextStyle(
            properties.TitleStyle,
            LegendTitleFontFamilyTextBox,
            LegendTitleFontSizeTextBox,
            LegendTitleFontWeightCombo,
            LegendTitleItalicCheckBox,
            LegendTitleUnderlineCheckBox,
            LegendTitleColorTextBox,
            LegendTitleCharacterSpacingTextBox,
            LegendTitleLineSpacingTextBox,
            LegendTitleAlignmentCombo,
            LegendTitleWrapCheckBox);
        CommitLegendTextStyle(
            properties.ItemStyle,
            LegendItemFontFamilyTextBox,
            LegendItemFontSizeTextBox,
            LegendItemFontWeightCombo,
            LegendItemItalicCheckBox,
            LegendItemUnderlineCheckBox,
            LegendItemColorTextBox,
            LegendItemCharacterSpacingTextBox,
            LegendItemLineSpacingTextBox,
            LegendItemAlignmentCombo,
            LegendItemWrapCheckBox);
        // Each number is clamped (columns 1..8, spacings 0..100 mm, patch sizes 0.1..100 mm), so
        // 12 columns become 8. Text that fails to parse keeps the previous value.
        if (int.TryParse(LegendColumnsTextBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var columns))
            properties.Columns = Math.Clamp(columns, 1, 8);
        if (TryParseNumber(LegendColumnSpacingTextBox.Text, out var columnSpacing))
            properties.ColumnSpacingMm = Math.Clamp(columnSpacing, 0, 100);
        if (TryParseNumber(LegendItemSpacingTextBox.Text, out var itemSpacing))
            properties.ItemSpacingMm = Math.Clamp(itemSpacing, 0, 100);
        if (TryParseNumber(LegendPatchWidthTextBox.Text, out var width))
            properties.PatchWidthMm = Math.Clamp(width, 0.1, 100);
        if (TryParseNumber(LegendPatchHeightTextBox.Text, out var height))
            properties.PatchHeightMm = Math.Clamp(height, 0.1, 100);
        if (TryParseNumber(LegendPatchTextSpacingTextBox.Text, out var patchSpacing))
            properties.PatchTextSpacingMm = Math.Clamp(patchSpacing, 0, 100);
        properties.AutoHeight = LegendAutoHeightCheckBox.IsChecked == true;
        // Overflow changes only when an item is selected, and an untagged item falls back to Clip.
        if (LegendOverflowCombo.SelectedItem is ComboBoxItem overflowItem)
            properties.Overflow = overflowItem.Tag?.ToString() ?? "Clip";
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshLegend();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        UpdateSelectionAdorner();
        if (refreshInspector)
            RefreshElementProperties();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Writes one text style from its controls. The font family is normalized with a fallback and a
    /// 120-character limit. Size is clamped to 1..400 pt, character spacing to -20..100 pt and line
    /// spacing to 0.5..5. Combos change their fields only when an item is selected, and unparseable
    /// numbers keep the old values.
    /// </summary>
    private static void CommitLegendTextStyle(
        LayoutTextPropertiesV2 style,
        System.Windows.Controls.TextBox fontFamilyTextBox,
        System.Windows.Controls.TextBox fontSizeTextBox,
        System.Windows.Controls.ComboBox fontWeightCombo,
        System.Windows.Controls.CheckBox italicCheckBox,
        System.Windows.Controls.CheckBox underlineCheckBox,
        System.Windows.Controls.TextBox colorTextBox,
        System.Windows.Controls.TextBox characterSpacingTextBox,
        System.Windows.Controls.TextBox lineSpacingTextBox,
        System.Windows.Controls.ComboBox alignmentCombo,
        System.Windows.Controls.CheckBox wrapCheckBox)
    {
        style.FontFamily = NormalizeUiText(fontFamilyTextBox.Text, "Microsoft YaHei UI", 120);
        if (TryParseNumber(fontSizeTextBox.Text, out var size))
            style.FontSizePt = Math.Clamp(size, 1, 400);
        if (fontWeightCombo.SelectedItem is System.Windows.Controls.ComboBoxItem weightItem)
            style.FontWeight = weightItem.Tag?.ToString() ?? "Normal";
        style.Italic = italicCheckBox.IsChecked == true;
        style.Underline = underlineCheckBox.IsChecked == true;
        style.Color = NormalizeHexColor(colorTextBox.Text, style.Color);
        if (TryParseNumber(characterSpacingTextBox.Text, out var characterSpacing))
            style.CharacterSpacingPt = Math.Clamp(characterSpacing, -20, 100);
        if (TryParseNumber(lineSpacingTextBox.Text, out var lineSpacing))
            style.LineSpacing = Math.Clamp(lineSpacing, 0.5, 5);
        if (alignmentCombo.SelectedItem is System.Windows.Controls.ComboBoxItem alignmentItem)
            style.HorizontalAlignment = alignmentItem.Tag?.ToString() ?? "Left";
        // Wrap and MaxLines are kept consistent. Turning wrap on changes a MaxLines of 1 to 0,
        // turning it off changes 0 to 1, and any other value, such as 3, is kept.
        var wrap = wrapCheckBox.IsChecked == true;
        if (wrap && style.MaxLines == 1)
            style.MaxLines = 0;
        else if (!wrap && style.MaxLines == 0)
            style.MaxLines = 1;
        style.Wrap = wrap;
    }

    private void LegendItemVisibility_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressChanges ||
            sender is not System.Windows.Controls.CheckBox { Tag: LayoutLegendItemV2 item } ||
            !CanMutateElement("legend"))
        {
            return;
        }
        // The check box's Tag holds the V2 legend entry itself, so the entry is changed in place
        // before the full commit.
        item.Visible = ((System.Windows.Controls.CheckBox)sender).IsChecked == true;
        CommitLegendProperties();
        e.Handled = true;
    }

    private void RefreshLegendSnapshotCatalog()
    {
        // The catalog is rebuilt from scratch out of the current V1 legend items, dropping
        // snapshots of entries no longer present.
        _legendSnapshotCatalog.Clear();
        RefreshLegendSnapshotCatalog(_document.LegendItems);
    }

    private void RefreshLegendSnapshotCatalog(IEnumerable<LayoutLegendItemV1> items)
    {
        foreach (var item in items)
        {
            // Items sharing a key overwrite earlier ones, so the last wins. Each entry is a new
            // object holding only the name, colour, ids and symbol image.
            var key = MakeLegendLayerKey(item.SourceReferenceId, item.StableLayerId);
            _legendSnapshotCatalog[key] = new LayoutLegendItemV1
            {
                Name = item.Name,
                Color = item.Color,
                SourceReferenceId = item.SourceReferenceId,
                StableLayerId = item.StableLayerId,
                SymbolPngBase64 = item.SymbolPngBase64
            };
        }
    }

    /// <summary>
    /// Joins the two ids with U+001F; a null id counts as empty, so (null, x) and (empty, x) give
    /// the same key.
    /// </summary>
    private static string MakeLegendLayerKey(string sourceReferenceId, string stableLayerId)
        => (sourceReferenceId ?? string.Empty) + "\u001F" + (stableLayerId ?? string.Empty);

    /// <summary>
    /// Looks up a snapshot in three steps: first the exact key, then the first catalog entry with
    /// the same non-blank stable layer id, then a legend bitmap built from the layer's Base64
    /// symbology JSON. Returns null when no step applies or recovery throws.
    /// </summary>
    private LayoutLegendItemV1? FindLegendSnapshot(LayoutMapLayerReferenceV1 layer)
    {
        if (_legendSnapshotCatalog.TryGetValue(MakeLegendLayerKey(layer.SourceReferenceId, layer.StableLayerId), out var exact))
        {
            return exact;
        }
        var stableMatch = _legendSnapshotCatalog.Values.FirstOrDefault(item =>
            !string.IsNullOrWhiteSpace(layer.StableLayerId) &&
            string.Equals(item.StableLayerId, layer.StableLayerId, StringComparison.Ordinal));
        if (stableMatch is not null)
        {
            return stableMatch;
        }

        // Without stored symbology there is nothing to render, so no snapshot is returned.
        if (string.IsNullOrWhiteSpace(layer.SymbologyJsonBase64))
        {
            return null;
        }
        try
        {
            var document = PrestyleSerializer.Deserialize(Convert.FromBase64String(layer.SymbologyJsonBase64));
            // A recovered entry gets the layer name, or a default name when that is blank, and a
            // fixed default colour.
            var recovered = new LayoutLegendItemV1
            {
                Name = string.IsNullOrWhiteSpace(layer.LayerName) ? "图层" : layer.LayerName,
                Color = "#2F80ED",
                SourceReferenceId = layer.SourceReferenceId,
                StableLayerId = layer.StableLayerId,
                SymbolPngBase64 = SymbologySystem.CreateLegendBitmapBase64(document)
            };
            // Caching the recovered entry under the exact key lets the next lookup for this layer
            // succeed at the first step without rendering again.
            _legendSnapshotCatalog[MakeLegendLayerKey(layer.SourceReferenceId, layer.StableLayerId)] = recovered;
            return recovered;
        }
        catch (Exception ex)
        {
            // Invalid Base64, a deserialization error or a rendering failure is logged with the
            // layer name and returns null instead of throwing.
            DiagnosticsLog.Error($"布局图例符号预览恢复失败：layer={layer.LayerName}，{ex.Message}");
            return null;
        }
    }

    private void LegendItemAdd_Click(object sender, RoutedEventArgs e)
    {
        // Adding needs a layer selected in the available-layers combo and a legend element that
        // has properties.
        if (_suppressChanges ||
            !CanMutateElement("legend") ||
            LegendAvailableLayerCombo.SelectedItem is not LegendAvailableLayerItem available ||
            FindV2Element("legend")?.Legend is not { } properties)
        {
            return;
        }
        // Cached fields come from the snapshot when one is found; otherwise the combo's display
        // name, the default colour and an empty symbol image are used.
        var snapshot = FindLegendSnapshot(available.Layer);
        properties.Items.Add(new LayoutLegendItemV2
        {
            SourceReferenceId = available.Layer.SourceReferenceId,
            StableLayerId = available.Layer.StableLayerId,
            Visible = true,
            CachedName = snapshot?.Name ?? available.DisplayName,
            CachedColor = snapshot?.Color ?? "#2F80ED",
            CachedSymbolPngBase64 = snapshot?.SymbolPngBase64 ?? string.Empty
        });
        CommitLegendProperties();
    }

    private void LegendItemDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressChanges ||
            !CanMutateElement("legend") ||
            sender is not System.Windows.Controls.Button { Tag: LayoutLegendItemV2 item } ||
            FindV2Element("legend")?.Legend is not { } properties)
        {
            return;
        }
        // Removal uses the entry held in the button's Tag. If that entry is no longer in the list
        // nothing is removed, but the commit and save still run.
        properties.Items.Remove(item);
        CommitLegendProperties();
        e.Handled = true;
    }
}
