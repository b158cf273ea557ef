/*
 * Handles the inspector's edits to the selected element's common settings and to the scale bar,
 * and each accepted edit ends in an automatic save. Visibility and lock are written straight into
 * the V2 element, and other common edits go to CommitPendingCommonPropertyEditors. Every scale-bar
 * handler funnels into CommitScaleBarProperties, which rereads all scale controls, so one change
 * re-commits the whole set. After a V2 change the code validates, rebuilds the V1 _document and
 * only then refreshes the canvas, panels and adorner, which read that copy.
 */
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    private void CommonElementTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter commits, and marking it handled keeps the key from being processed further.
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        CommitPendingCommonPropertyEditors();
        e.Handled = true;
    }

    private void CommonElementVisual_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressChanges)
        {
            return;
        }
        CommitPendingCommonPropertyEditors();
    }

    private void ElementOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged before this text box field is assigned, for example
        // while its initial value is applied, so a missing box means there is nothing to mirror
        // yet.
        if (ElementOpacityTextBox is null)
        {
            return;
        }
        // The box mirrors the slider even when changes are suppressed, so programmatic slider
        // moves stay in sync, but a commit happens only for unsuppressed changes.
        ElementOpacityTextBox.Text = FormatNumber(e.NewValue);
        if (!_suppressChanges)
        {
            CommitPendingCommonPropertyEditors();
        }
    }

    private void CommonElementToggle_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected FrameworkElement whose Tag is a string id that resolves to a V2
        // element; anything else ends the handler.
        if (_suppressChanges || (_selectedElement is not FrameworkElement selectedElement ||
                                 selectedElement.Tag is not string elementId ||
                                 FindV2Element(elementId) is not { } element))
        {
            return;
        }

        // Both flags are read together, so either toggle rewrites both; an indeterminate check box
        // counts as false.
        element.Visible = ElementVisibleCheckBox.IsChecked == true;
        element.Locked = ElementLockedCheckBox.IsChecked == true;
        // Validate before rebuilding _document, because the refreshes below read the V1 copy
        // rather than the V2 element just changed.
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyCommonElementState(elementId);
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }
    private void ElementSpecificTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppressChanges)
        {
            return;
        }
        // Only the title font-size box is handled here. The value is clamped to 8..96, so 120
        // becomes 96, and it is written to the V1 document, the V2 title element that the V1 copy
        // is rebuilt from, and the visible title. Other senders, and text that fails to parse,
        // still refresh the inspector and save.
        if (ReferenceEquals(sender, TitleFontSizeTextBox) &&
            CanMutateElement("title") &&
            TryParseNumber(TitleFontSizeTextBox.Text, out var fontSize))
        {
            _document.TitleFontSize = Math.Clamp(fontSize, 8, 96);
            if (FindV2Element("title")?.Text is { } titleText) titleText.FontSizePt = _document.TitleFontSize * 72 / 96;
            LayoutTitleText.FontSize = _document.TitleFontSize;
        }
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }

    private void ScalePropertyTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitScaleBarProperties();
    }

    private void ScaleNumericBox_ValueStepped(object sender, EventArgs e)
    {
        CommitScaleBarProperties();
    }

    private void ScalePropertyTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        CommitScaleBarProperties();
        // Enter commits, then removes keyboard focus from the box and marks the key handled.
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void ScalePropertyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CommitScaleBarProperties();
    }

    private void ScaleStyleGallery_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressChanges || ScaleStyleGallery.SelectedItem is not LayoutStyleOption option)
        {
            return;
        }
        // The gallery choice is copied into ScaleStyleCombo because CommitScaleBarProperties reads
        // the style only from that combo's tag.
        SelectComboTag(ScaleStyleCombo, option.Id);
        CommitScaleBarProperties();
    }

    private void ScaleStylePickerButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens on the combo's current style tag, or on Alternating when nothing is
        // selected.
        var selected = (ScaleStyleCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Alternating";
        var dialog = new LayoutStylePickerDialog("比例尺样式", LayoutStyleCatalog.ScaleBars, selected)
        {
            Owner = Window.GetWindow(this)
        };
        // Cancelling, or closing without a choice, leaves the combo, gallery, button and element
        // untouched.
        if (dialog.ShowDialog() != true || dialog.SelectedOption is null)
        {
            return;
        }
        SelectComboTag(ScaleStyleCombo, dialog.SelectedOption.Id);
        ScaleStyleGallery.SelectedItem = dialog.SelectedOption;
        ScaleStylePickerButton.Content = CreateStylePickerContent(dialog.SelectedOption, "选择样式");
        CommitScaleBarProperties();
    }

    private void ScalePropertyVisual_Changed(object sender, RoutedEventArgs e)
    {
        CommitScaleBarProperties();
    }

    private void ScaleColorPicker_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressChanges ||
            sender is not System.Windows.Controls.Button { Tag: string tag } ||
            !CanMutateElement("scale"))
        {
            return;
        }
        // Primary, Secondary and Line pick their own text boxes; any other tag targets the label
        // colour box.
        var textBox = tag switch
        {
            "Primary" => ScalePrimaryColorTextBox,
            "Secondary" => ScaleSecondaryColorTextBox,
            "Line" => ScaleLineColorTextBox,
            _ => ScaleLabelColorTextBox
        };
        // When TryPickLayoutColor returns false nothing is committed; otherwise the commit rereads
        // every scale control, including the colour text boxes.
        if (!TryPickLayoutColor(textBox, (System.Windows.Controls.Button)sender, 1d, false, out _))
        {
            return;
        }
        CommitScaleBarProperties();
    }

    /// <summary>
    /// Copies every scale-bar control into the V2 scale element in one pass, then rebuilds the V1
    /// document, redraws and saves. Numbers are clamped, and a box that fails to parse keeps its
    /// previous value. Passing false for refreshInspector skips only the inspector refresh; the
    /// save still happens.
    /// </summary>
    private void CommitScaleBarProperties(bool refreshInspector = true)
    {
        if (_suppressChanges || !CanMutateElement("scale"))
        {
            return;
        }

        // Returns without change when there is no scale element or it carries no scale-bar
        // properties.
        var element = FindV2Element("scale");
        var properties = element?.ScaleBar;
        if (element is null || properties is null)
        {
            return;
        }
        // Combos overwrite a property only when an item is selected, and an item without a tag
        // falls back to the default shown.
        if (ScaleMapFrameCombo.SelectedItem is ComboBoxItem frameItem)
        {
            properties.MapFrameId = frameItem.Tag?.ToString() ?? "map";
        }
        if (ScaleSourceCombo.SelectedItem is ComboBoxItem sourceItem)
        {
            properties.ScaleSource = sourceItem.Tag?.ToString() ?? "MapFrame";
        }
        // The denominator is read only in Manual mode. Commas are stripped first, so 1,250,000
        // parses as 1250000, and the result is clamped to 0..10000000000. Text that does not parse
        // keeps the previous denominator.
        if (properties.ScaleSource == "Manual" &&
            long.TryParse(
                ScaleDenominatorTextBox.Text.Replace(",", string.Empty, StringComparison.Ordinal),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var denominator))
        {
            properties.ManualScaleDenominator = Math.Clamp(denominator, 0L, 10000000000L);
        }
        if (ScaleUnitCombo.SelectedItem is ComboBoxItem unitItem)
        {
            properties.Unit = unitItem.Tag?.ToString() ?? "Auto";
        }
        if (ScaleStyleCombo.SelectedItem is ComboBoxItem styleItem)
        {
            properties.Style = styleItem.Tag?.ToString() ?? "Alternating";
        }

        // The bar keeps its physical length; padding and border widen the element around it.
        properties.SizingMode = "PhysicalLength";
        if (TryParseNumber(ScaleBarWidthTextBox.Text, out var width))
        {
            properties.TotalLengthMm = Math.Clamp(width, 0.1, 10000);
        }
        // The width is the bar length plus padding and border on both sides: length 100 mm,
        // padding 2 mm and an enabled 0.5 mm border give 100 + 4 + 1 = 105 mm.
        var frameChrome = element.Appearance.PaddingMm * 2 +
                          (element.Appearance.BorderEnabled ? element.Appearance.BorderWidthMm * 2 : 0);
        element.BoundsMm.Width = Math.Max(0.1, properties.TotalLengthMm + frameChrome);
        // SegmentValue is reset to 0 on every commit, whatever it held before.
        properties.SegmentValue = 0;
        // Divisions, bar height and line width are clamped to fixed ranges, so 25 main divisions
        // become 20. Text that does not parse as an invariant integer or number leaves the old
        // value.
        if (int.TryParse(ScaleMainDivisionsTextBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var main)) properties.MainDivisions = Math.Clamp(main, 1, 20);
        if (int.TryParse(ScaleSubDivisionsTextBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sub)) properties.SubDivisions = Math.Clamp(sub, 0, 10);
        if (TryParseNumber(ScaleBarHeightTextBox.Text, out var barHeight)) properties.BarHeightMm = Math.Clamp(barHeight, 0.1, 100);
        if (TryParseNumber(ScaleLineWidthTextBox.Text, out var lineWidth)) properties.LineWidthMm = Math.Clamp(lineWidth, 0, 20);
        // Each colour is normalized with the element's current colour passed as the fallback.
        properties.PrimaryColor = NormalizeHexColor(ScalePrimaryColorTextBox.Text, properties.PrimaryColor);
        properties.SecondaryColor = NormalizeHexColor(ScaleSecondaryColorTextBox.Text, properties.SecondaryColor);
        properties.LineColor = NormalizeHexColor(ScaleLineColorTextBox.Text, properties.LineColor);

        // The scale bar already communicates scale visually, so the ratio caption is always hidden.
        properties.ShowRatioText = false;
        properties.ShowLabels = ScaleShowLabelsCheckBox.IsChecked == true;
        properties.ThousandsSeparator = ScaleThousandsCheckBox.IsChecked == true;
        if (ScaleLabelPositionCombo.SelectedItem is ComboBoxItem positionItem)
        {
            properties.LabelPosition = positionItem.Tag?.ToString() ?? "Above";
        }
        if (int.TryParse(ScaleLabelFrequencyTextBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var frequency)) properties.LabelFrequency = Math.Clamp(frequency, 1, 20);
        if (int.TryParse(ScaleDecimalPlacesTextBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var decimals)) properties.DecimalPlaces = Math.Clamp(decimals, 0, 6);

        var labelStyle = properties.LabelStyle;
        // The label font family is normalized with a fallback family and a 120-character limit.
        labelStyle.FontFamily = NormalizeUiText(ScaleLabelFontFamilyTextBox.Text, "Microsoft YaHei UI", 120);
        if (TryParseNumber(ScaleLabelFontSizeTextBox.Text, out var fontSizePt)) labelStyle.FontSizePt = Math.Clamp(fontSizePt, 1, 400);
        if (ScaleLabelFontWeightCombo.SelectedItem is ComboBoxItem weightItem) labelStyle.FontWeight = weightItem.Tag?.ToString() ?? "Normal";
        labelStyle.Italic = ScaleLabelItalicCheckBox.IsChecked == true;
        labelStyle.Underline = ScaleLabelUnderlineCheckBox.IsChecked == true;
        labelStyle.Color = NormalizeHexColor(ScaleLabelColorTextBox.Text, labelStyle.Color);
        if (TryParseNumber(ScaleLabelCharacterSpacingTextBox.Text, out var spacing)) labelStyle.CharacterSpacingPt = Math.Clamp(spacing, -20, 100);
        if (TryParseNumber(ScaleLabelLineSpacingTextBox.Text, out var lineSpacing)) labelStyle.LineSpacing = Math.Clamp(lineSpacing, 0.5, 5);
        // Scale labels are forced to a single unwrapped line, whatever the style held before.
        labelStyle.Wrap = false;
        labelStyle.MaxLines = 1;
        // Validation and the V1 rebuild must come before ApplyBounds, which takes the scale
        // bounds, including the width set above, from the rebuilt _document.
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);

        ApplyBounds(
            LayoutScaleElement,
            _document.ScaleElement,
            LayoutPageCanvas.Width,
            LayoutPageCanvas.Height);
        ApplyCommonElementState("scale");
        RefreshScaleBar();
        UpdateSelectionAdorner();
        RefreshLayersPanel();
        if (refreshInspector)
        {
            RefreshElementProperties();
        }
        SaveDocument("已自动保存");
    }
}
