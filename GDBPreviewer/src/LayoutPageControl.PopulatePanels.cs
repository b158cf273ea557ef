/*
 * Fills the WPF property panels for scale bars, north arrows and text elements from the layout
 * model, and sends edits made in those panels back into it. Each Populate method copies model
 * values into controls, then enables or disables editors from the canMutate flag and from model
 * state such as the scale source, the style or the content source. Edits come back through event
 * handlers that call the matching Commit method. The text content handler instead writes straight
 * into the V2 model, rebuilds the V1 document and saves on every change. The font menu and the
 * colour picker first write into a target text box and then commit the panel that box belongs to.
 * The handlers do nothing while _suppressChanges is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UserControl = System.Windows.Controls.UserControl;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    #region Properties Panels

    /// <summary>
    /// Fills the scale bar panel. When ScaleSource is "Manual", the denominator box shows
    /// ManualScaleDenominator and is editable if canMutate is true. For any other source it shows
    /// the resolved effective denominator and stays disabled. For example, Manual with 50000 shows
    /// "50000" in an enabled box.
    /// </summary>
    private void PopulateScaleBarProperties(LayoutScaleBarPropertiesV2 scaleBar, bool canMutate)
    {
        SelectComboTag(ScaleMapFrameCombo, scaleBar.MapFrameId);
        SelectComboTag(ScaleSourceCombo, scaleBar.ScaleSource);
        // Resolved once and reused for the render metrics below, so the segment ground length is
        // computed at the same scale that the denominator box shows.
        var effectiveDenominator = ResolveEffectiveScaleDenominator(scaleBar);
        var manual = scaleBar.ScaleSource is "Manual";
        ScaleDenominatorLabel.Text = manual ? "手动比例分母" : "自动比例分母";
        ScaleDenominatorTextBox.Text = (manual
            ? scaleBar.ManualScaleDenominator
            : effectiveDenominator).ToString(CultureInfo.InvariantCulture);
        SelectComboTag(ScaleUnitCombo, scaleBar.Unit);
        SelectComboTag(ScaleStyleCombo, scaleBar.Style);
        ScaleStyleGallery.SelectedItem = LayoutStyleCatalog.ScaleBars.FirstOrDefault(item => item.Id == scaleBar.Style);
        ScaleStylePickerButton.Content = CreateStylePickerContent(
            LayoutStyleCatalog.ScaleBars.FirstOrDefault(item => item.Id == scaleBar.Style),
            "选择样式");
        // The sizing mode is always shown as PhysicalLength, whatever the model holds. The width
        // box then shows TotalLengthMm.
        SelectComboTag(ScaleSizingModeCombo, "PhysicalLength");
        ScaleBarWidthTextBox.Text = FormatNumber(scaleBar.TotalLengthMm);
        var render = ResolveScaleBarRenderMetrics(scaleBar, effectiveDenominator);
        // The "0.######" format shows up to six decimals and drops trailing zeros, so 1250.5 shows
        // as "1250.5" and 1000 as "1000". The value is derived, so its box is disabled below.
        ScaleSegmentValueTextBox.Text = render.SegmentGroundMeters.ToString("0.######", CultureInfo.InvariantCulture);
        ScaleMainDivisionsTextBox.Text = scaleBar.MainDivisions.ToString(CultureInfo.InvariantCulture);
        ScaleSubDivisionsTextBox.Text = scaleBar.SubDivisions.ToString(CultureInfo.InvariantCulture);
        ScaleBarHeightTextBox.Text = FormatNumber(scaleBar.BarHeightMm);
        ScaleLineWidthTextBox.Text = FormatNumber(scaleBar.LineWidthMm);
        ScalePrimaryColorTextBox.Text = scaleBar.PrimaryColor;
        ScaleSecondaryColorTextBox.Text = scaleBar.SecondaryColor;
        ScaleLineColorTextBox.Text = scaleBar.LineColor;
        SetColorButtonBackground(ScalePrimaryColorButton, scaleBar.PrimaryColor);
        SetColorButtonBackground(ScaleSecondaryColorButton, scaleBar.SecondaryColor);
        SetColorButtonBackground(ScaleLineColorButton, scaleBar.LineColor);
        // The ratio check box is always cleared and does not come from the scale bar.
        ScaleShowRatioCheckBox.IsChecked = false;
        ScaleShowLabelsCheckBox.IsChecked = scaleBar.ShowLabels;
        ScaleThousandsCheckBox.IsChecked = scaleBar.ThousandsSeparator;
        SelectComboTag(ScaleLabelPositionCombo, scaleBar.LabelPosition);
        ScaleLabelFrequencyTextBox.Text = scaleBar.LabelFrequency.ToString(CultureInfo.InvariantCulture);
        ScaleDecimalPlacesTextBox.Text = scaleBar.DecimalPlaces.ToString(CultureInfo.InvariantCulture);
        ScaleLabelFontFamilyTextBox.Text = scaleBar.LabelStyle.FontFamily;
        ScaleLabelFontSizeTextBox.Text = FormatNumber(scaleBar.LabelStyle.FontSizePt);
        SelectComboTag(ScaleLabelFontWeightCombo, scaleBar.LabelStyle.FontWeight);
        ScaleLabelItalicCheckBox.IsChecked = scaleBar.LabelStyle.Italic;
        ScaleLabelUnderlineCheckBox.IsChecked = scaleBar.LabelStyle.Underline;
        ScaleLabelColorTextBox.Text = scaleBar.LabelStyle.Color;
        SetColorButtonBackground(ScaleLabelColorButton, scaleBar.LabelStyle.Color);
        ScaleLabelCharacterSpacingTextBox.Text = FormatNumber(scaleBar.LabelStyle.CharacterSpacingPt);
        ScaleLabelLineSpacingTextBox.Text = FormatNumber(scaleBar.LabelStyle.LineSpacing);
        ScaleDenominatorTextBox.IsEnabled = canMutate && scaleBar.ScaleSource is "Manual";
        ScaleBarWidthTextBox.IsEnabled = canMutate;
        ScaleSegmentValueTextBox.IsEnabled = false;
        // Only these six styles enable the primary and secondary colour editors. Every other style
        // leaves them disabled, though their text boxes still show the stored colours.
        var doubleBand = scaleBar.Style is "Alternating" or "AlternatingReverse" or "DualBand"
            or "HollowBlocks" or "SolidBlocks" or "CenterBlocks";
        ScaleSecondaryColorTextBox.IsEnabled = canMutate && doubleBand;
        ScalePrimaryColorTextBox.IsEnabled = canMutate && doubleBand;
        ScalePrimaryColorButton.IsEnabled = canMutate && doubleBand;
        ScaleSecondaryColorButton.IsEnabled = canMutate && doubleBand;
        // Based on the ShowLabels value stored in the model, not on the check box's current state.
        // The label options therefore match the model as it was when the panel was filled.
        var labelOptionsEnabled = canMutate && scaleBar.ShowLabels;
        ScaleLabelPositionCombo.IsEnabled = labelOptionsEnabled;
        ScaleLabelFrequencyTextBox.IsEnabled = labelOptionsEnabled;
        ScaleDecimalPlacesTextBox.IsEnabled = labelOptionsEnabled;
        ScaleThousandsCheckBox.IsEnabled = labelOptionsEnabled;
    }

    /// <summary>
    /// Fills the north arrow panel. The direction type is derived from FollowMapRotation: true
    /// selects "TrueNorth" and false selects "Manual". The manual rotation box is the only control
    /// whose enabled state is set here, and it is editable only when the arrow does not follow map
    /// rotation.
    /// </summary>
    private void PopulateNorthArrowProperties(LayoutNorthArrowPropertiesV2 north, bool canMutate)
    {
        SelectComboTag(NorthMapFrameCombo, north.MapFrameId);
        SelectComboTag(NorthStyleCombo, north.Style);
        NorthStyleGallery.SelectedItem = LayoutStyleCatalog.NorthArrows.FirstOrDefault(item => item.Id == north.Style);
        NorthStylePickerButton.Content = CreateStylePickerContent(
            LayoutStyleCatalog.NorthArrows.FirstOrDefault(item => item.Id == north.Style),
            "选择样式");
        SelectComboTag(NorthDirectionTypeCombo, north.FollowMapRotation ? "TrueNorth" : "Manual");
        SelectComboTag(NorthAlignmentCombo, north.ContentAlignment);
        NorthFollowRotationCheckBox.IsChecked = north.FollowMapRotation;
        NorthShowLabelCheckBox.IsChecked = north.ShowLabel;
        NorthRotationTextBox.Text = FormatNumber(north.ManualRotationDegrees);
        NorthCalibrationTextBox.Text = FormatNumber(north.CalibrationDegrees);
        // Shows the resolved rotation angle, not a stored value, so this box reflects the current
        // result of the rotation and calibration settings.
        NorthComputedAngleTextBox.Text = FormatNumber(ResolveNorthArrowRotation(north));
        NorthRotationTextBox.IsEnabled = canMutate && !north.FollowMapRotation;
        NorthSizeTextBox.Text = FormatNumber(north.SymbolSizeMm);
        NorthLabelTextBox.Text = north.Label;
        NorthLabelFontFamilyTextBox.Text = north.LabelStyle.FontFamily;
        NorthLabelFontSizeTextBox.Text = FormatNumber(north.LabelStyle.FontSizePt);
        SelectComboTag(NorthLabelFontWeightCombo, north.LabelStyle.FontWeight);
        NorthLabelItalicCheckBox.IsChecked = north.LabelStyle.Italic;
        NorthLabelUnderlineCheckBox.IsChecked = north.LabelStyle.Underline;
        NorthLabelColorTextBox.Text = north.LabelStyle.Color;
        NorthLabelCharacterSpacingTextBox.Text = FormatNumber(north.LabelStyle.CharacterSpacingPt);
        NorthLabelLineSpacingTextBox.Text = FormatNumber(north.LabelStyle.LineSpacing);
        NorthPrimaryColorTextBox.Text = north.PrimaryColor;
        NorthSecondaryColorTextBox.Text = north.SecondaryColor;
        NorthOutlineColorTextBox.Text = north.OutlineColor;
        NorthOutlineWidthTextBox.Text = FormatNumber(north.OutlineWidthMm);
        SetColorButtonBackground(NorthLabelColorButton, north.LabelStyle.Color);
        SetColorButtonBackground(NorthPrimaryColorButton, north.PrimaryColor);
        SetColorButtonBackground(NorthSecondaryColorButton, north.SecondaryColor);
        SetColorButtonBackground(NorthOutlineColorButton, north.OutlineColor);
    }

    /// <summary>
    /// Leaving a bounds box commits every pending edit in the shared element editors, not just the
    /// bounds.
    /// </summary>
    private void ElementBoundsTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitPendingCommonPropertyEditors();
    }
    #endregion

    #region Text Property Editors

    /// <summary>
    /// Fills the text panel. The content-source and source-layer controls are shown only for
    /// elements whose Kind is "Title". The source layer picker appears only when the content source
    /// is "LayerName".
    /// </summary>
    private void PopulateTextProperties(LayoutElementV2 element, bool canMutate)
    {
        var text = element.Text;
        var isTitle = string.Equals(element.Kind, "Title", StringComparison.Ordinal);
        var customContent = string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal);
        TitleContentSourcePanel.Visibility = isTitle ? Visibility.Visible : Visibility.Collapsed;
        // Matches the combo item whose Tag equals the stored value, using ordinal comparison. If
        // nothing matches, SelectedItem becomes null and the combo shows no selection. The same
        // pattern is used for the weight, alignment and overflow combos below.
        TitleContentSourceCombo.SelectedItem = TitleContentSourceCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), text.ContentSource, StringComparison.Ordinal));
        var layerItems = (_documentV2.MapReference?.Layers ?? new List<LayoutMapLayerReferenceV1>())
            .Where(item => !string.IsNullOrWhiteSpace(item.SourceReferenceId)
                           && !string.IsNullOrWhiteSpace(item.StableLayerId))
            .DistinctBy(item => item.SourceReferenceId + "\u001F" + item.StableLayerId, StringComparer.Ordinal)
            .Select(item => new TitleSourceLayerItem(
                string.IsNullOrWhiteSpace(item.LayerName) ? item.StableLayerId : item.LayerName,
                item.SourceReferenceId,
                item.StableLayerId))
            .ToList();
        TitleSourceLayerCombo.ItemsSource = layerItems;
        TitleSourceLayerCombo.DisplayMemberPath = nameof(TitleSourceLayerItem.DisplayName);
        // Both ids must match. If the stored layer is no longer in the list, no layer is selected.
        TitleSourceLayerCombo.SelectedItem = layerItems.FirstOrDefault(item =>
            string.Equals(item.SourceReferenceId, text.SourceReferenceId, StringComparison.Ordinal)
            && string.Equals(item.StableLayerId, text.SourceStableLayerId, StringComparison.Ordinal));
        var layerName = string.Equals(text.ContentSource, "LayerName", StringComparison.Ordinal);
        TitleSourceLayerPanel.Visibility = isTitle && layerName ? Visibility.Visible : Visibility.Collapsed;
        TitleAutoUpdateCheckBox.IsChecked = text.AutoUpdateSource;
        // Auto-update is editable only for title elements whose content is not "Custom", because
        // custom text has no source to follow.
        TitleAutoUpdateCheckBox.IsEnabled = canMutate && isTitle && !customContent;
        TitleContentSourceCombo.IsEnabled = canMutate && isTitle;
        TitleSourceLayerCombo.IsEnabled = canMutate && isTitle && layerName;
        // Text can be typed only for custom content, and never for the element whose id is
        // "scale-text". For example, a custom-content "scale-text" element is still read-only.
        TitleTextBox.IsReadOnly = !customContent || element.Id == "scale-text";
        // Custom content shows the raw Content. Any other source shows the resolved text from
        // EffectiveTextContent.
        TitleTextBox.Text = customContent ? text.Content : LayoutDocumentV2.EffectiveTextContent(text);
        TextFontFamilyTextBox.Text = text.FontFamily;
        TitleFontSizeTextBox.Text = FormatNumber(text.FontSizePt);
        TextFontWeightCombo.SelectedItem = TextFontWeightCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), text.FontWeight, StringComparison.Ordinal));
        TextItalicCheckBox.IsChecked = text.Italic;
        TextUnderlineCheckBox.IsChecked = text.Underline;
        TextColorTextBox.Text = text.Color;
        TextCharacterSpacingTextBox.Text = FormatNumber(text.CharacterSpacingPt);
        TextLineSpacingTextBox.Text = FormatNumber(text.LineSpacing);
        TextHorizontalAlignmentCombo.SelectedItem = TextHorizontalAlignmentCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), text.HorizontalAlignment, StringComparison.Ordinal));
        TextVerticalAlignmentCombo.SelectedItem = TextVerticalAlignmentCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), text.VerticalAlignment, StringComparison.Ordinal));
        TextWrapCheckBox.IsChecked = text.Wrap;
        TextAutoHeightCheckBox.IsChecked = text.AutoHeight;
        TextMaxLinesTextBox.Text = text.MaxLines.ToString(CultureInfo.InvariantCulture);
        TextOverflowCombo.SelectedItem = TextOverflowCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), text.Overflow, StringComparison.Ordinal));
    }

    /// <summary>
    /// Saves typed text live. It ignores changes while _suppressChanges is set, when no element is
    /// selected, when the element has no Text, when it cannot be mutated, or when its content
    /// source is not "Custom".
    /// </summary>
    private void TextContentTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressChanges || _selectedElement?.Tag is not string elementId)
        {
            return;
        }

        var element = FindV2Element(elementId);
        if (element?.Text is not { } text
            || !CanMutateElement(elementId)
            || !string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal))
        {
            return;
        }

        // Called while text.Content still holds the previous text, before the new text is assigned
        // on the next line.
        ReconcileTextRunsAfterEdit(text, TitleTextBox.Text);
        text.Content = TitleTextBox.Text;
        ApplyTextSpecificState(elementId, true);
        // With AutoHeight the element's height can follow its content, so the selection adorner is
        // refreshed to match.
        if (text.AutoHeight)
        {
            UpdateSelectionAdorner();
        }
        // The V1 document is rebuilt from the V2 model before saving, so the saved document
        // includes this edit. This runs on every keystroke.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Committing when focus leaves a text box, as the combo and toggle handlers below also do,
    /// writes the whole text panel back at once.
    /// </summary>
    private void TextPropertyTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitTextProperties();
    }

    private void TextPropertyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CommitTextProperties();
    }

    private void TextPropertyToggle_Click(object sender, RoutedEventArgs e)
    {
        CommitTextProperties();
    }

    /// <summary>
    /// A left click on an enabled font box opens the font menu below it instead of placing the
    /// caret. Setting Handled stops the text box from also processing the click.
    /// </summary>
    private void FontFamilyTextBox_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox || !textBox.IsEnabled)
        {
            return;
        }

        var menu = BuildFontFamilyMenu(textBox);
        menu.PlacementTarget = textBox;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Lists the preferred fonts that are installed, in the order given. A separator is added only
    /// if at least one of them was found. After that comes a submenu with every installed family,
    /// sorted. For example, if only Arial and Calibri of the preferred list are installed, the menu
    /// shows Arial, Calibri, a separator, then the submenu.
    /// </summary>
    private ContextMenu BuildFontFamilyMenu(TextBox target)
    {
        var menu = CreateLayoutMenu();
        string[] preferred =
        {
            "Microsoft YaHei UI",
            "Microsoft YaHei",
            "SimSun",
            "SimHei",
            "KaiTi",
            "Arial",
            "Calibri",
            "Times New Roman"
        };
        // Family names are compared case-insensitively under the current culture, so names that
        // differ only in case become one entry. The preferred-list lookup uses the same rule.
        var installed = Fonts.SystemFontFamilies
            .Select(font => font.Source)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        foreach (var family in preferred.Where(installed.Contains))
        {
            menu.Items.Add(CreateFontFamilyMenuItem(target, family));
        }

        if (menu.Items.Count > 0)
        {
            menu.Items.Add(UiKit.MenuSeparator());
        }

        var all = CreateLayoutMenuItem("本机字体", "A");
        foreach (var family in installed.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase))
        {
            all.Items.Add(CreateFontFamilyMenuItem(target, family));
        }

        menu.Items.Add(all);
        return menu;
    }

    /// <summary>
    /// Each item is drawn in its own font and is checked when the target's text already names that
    /// family, ignoring case. A click writes the family into the target and commits the panel that
    /// owns it. If the target is none of the listed boxes, only its text changes.
    /// </summary>
    private MenuItem CreateFontFamilyMenuItem(TextBox target, string family)
    {
        var item = CreateLayoutMenuItem(family, string.Empty);
        item.FontFamily = new FontFamily(family);
        item.IsCheckable = true;
        item.IsChecked = string.Equals(target.Text, family, StringComparison.CurrentCultureIgnoreCase);
        item.Click += (_, _) =>
        {
            target.Text = family;
            if (ReferenceEquals(target, TextFontFamilyTextBox))
            {
                CommitTextProperties();
            }
            else if (ReferenceEquals(target, LegendTitleFontFamilyTextBox)
                     || ReferenceEquals(target, LegendItemFontFamilyTextBox))
            {
                CommitLegendProperties(true);
            }
            else if (ReferenceEquals(target, ScaleLabelFontFamilyTextBox))
            {
                CommitScaleBarProperties(true);
            }
            else if (ReferenceEquals(target, NorthLabelFontFamilyTextBox))
            {
                CommitNorthProperties(true);
            }
        };
        return item;
    }

    /// <summary>
    /// Opens the colour dialog for the editor named by the button's Tag. Unknown tags do nothing.
    /// Only "ElementBackground" allows alpha. Its starting opacity is read from the opacity box as
    /// a percent, so "40" becomes 0.4, "150" is clamped to 1, and unparsable text gives 1.
    /// </summary>
    private void LayoutColorPicker_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressChanges || sender is not Button button || button.Tag is not string tag)
        {
            return;
        }

        var textBox = tag switch
        {
            "ElementBackground" => ElementBackgroundColorTextBox,
            "ElementBorder" => ElementBorderColorTextBox,
            "Text" => TextColorTextBox,
            "LegendTitle" => LegendTitleColorTextBox,
            "LegendItem" => LegendItemColorTextBox,
            "CustomText" => CustomTextColorTextBox,
            _ => null
        };
        if (textBox is null)
        {
            return;
        }

        var allowAlpha = tag == "ElementBackground";
        var opacity = allowAlpha && TryParseNumber(ElementBackgroundOpacityTextBox.Text, out var opacityPercent)
            ? Math.Clamp(opacityPercent / 100, 0, 1)
            : 1;
        if (!TryPickLayoutColor(textBox, button, opacity, allowAlpha, out var selectedOpacity))
        {
            return;
        }

        switch (tag)
        {
            case "ElementBackground":
                // Writes the chosen opacity back as a percent, so 0.25 becomes "25", before
                // committing the shared editors.
                ElementBackgroundOpacityTextBox.Text = FormatNumber(selectedOpacity * 100);
                CommitPendingCommonPropertyEditors();
                break;
            case "ElementBorder":
                CommitPendingCommonPropertyEditors();
                break;
            case "Text":
                CommitTextProperties();
                break;
            case "LegendTitle":
            case "LegendItem":
                CommitLegendProperties(true);
                break;
            case "CustomText":
                // Calls the custom element lost-focus handler directly, with the colour text box
                // as the sender, so the same commit path runs as when focus leaves that box.
                CustomElementProperties_LostFocus(CustomTextColorTextBox, new RoutedEventArgs());
                break;
        }
    }

    /// <summary>
    /// Sets selectedOpacity to the incoming value first, so a cancelled dialog returns false with
    /// the opacity unchanged. The dialog is owned by the window that holds this control. On OK it
    /// writes the hex value into the text box and repaints the swatch. The swatch uses the selected
    /// opacity only when alpha is allowed.
    /// </summary>
    private bool TryPickLayoutColor(
        TextBox textBox,
        Button button,
        double opacity,
        bool allowAlpha,
        out double selectedOpacity)
    {
        selectedOpacity = opacity;
        var dialog = new SymbologyColorDialog(textBox.Text, opacity, null, allowAlpha)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        textBox.Text = dialog.SelectedHex;
        selectedOpacity = dialog.SelectedOpacity;
        SetColorButtonBackground(button, dialog.SelectedHex, allowAlpha ? selectedOpacity : 1);
        return true;
    }

    /// <summary>
    /// Opacity is clamped to the range 0 to 1. The foreground is made transparent so that any
    /// button content is hidden and only the colour swatch shows.
    /// </summary>
    private static void SetColorButtonBackground(Button button, string color, double opacity = 1)
    {
        button.Background = new SolidColorBrush(ParseColor(color)) { Opacity = Math.Clamp(opacity, 0, 1) };
        button.Foreground = Brushes.Transparent;
    }
    #endregion
}
