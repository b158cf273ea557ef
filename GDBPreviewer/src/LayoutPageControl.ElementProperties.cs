/*
 * Fills the page view's side property panel from the layout item that is currently selected, and
 * keeps the panel's sections in step with the section tabs. RefreshElementProperties resolves the
 * selected item's key to its bounds and its layout model element. It then picks the empty,
 * single-item or multi-selection panel and copies the name, transform, fill, border and
 * kind-specific settings into the controls. Each editor is enabled only when CanMutateElement
 * allows changes. The whole fill runs with _suppressChanges raised, and both the refresh and the
 * tab handler finish through ApplyElementPropertySectionVisibility.
 */
using System;
using System.Linq;
using System.Windows;

namespace GdbSchemaParser
{
    /// <summary>
    /// Class LayoutPageControl.
    /// Implements <see cref="System.Windows.Controls.UserControl" />
    /// Implements <see cref="System.Windows.Markup.IComponentConnector" />
    /// Implements <see cref="System.Windows.Markup.IStyleConnector" />
    /// </summary>
    /// <seealso cref="System.Windows.Controls.UserControl" />
    /// <seealso cref="System.Windows.Markup.IComponentConnector" />
    /// <seealso cref="System.Windows.Markup.IStyleConnector" />
    public sealed partial class LayoutPageControl : global::System.Windows.Controls.UserControl, global::System.Windows.Markup.IComponentConnector, global::System.Windows.Markup.IStyleConnector
    {

    /// <summary>
    /// Rebuilds every editor in the panel from the current selection, so it can be called again
    /// after any change to the selection or the model without leaving stale values behind.
    /// </summary>
    private void RefreshElementProperties()
    {
      // The earlier flag value is saved and restored in finally rather than reset to false, so a
      // call made while the flag is already set leaves it set, and the early return below also
      // restores it.
      bool suppressChanges = _suppressChanges;
      _suppressChanges = true;
      try
      {
        // The selection's Tag string is the element key; the same key is later compared with
        // "map", "legend", "scale" and "north" to choose the kind-specific sections.
        var element = _selectedElement?.Tag?.ToString();
        LayoutElementBoundsV1 bounds = element is null ? null : GetElementBounds(element);
        var layoutV2Element = element is not null ? FindV2Element(element) : null;
        // A single item is edited only when the key, its bounds and its model element all resolve;
        // if any of them is missing, the panel falls back to the empty or multi-selection state.
        var hasFreeObject = element is not null && bounds is not null && layoutV2Element is not null;
        // Multi-selection is shown only when no single item resolved and more than one layer key
        // is selected, so one resolved item always wins over a list of keys.
        bool multiSelected = !hasFreeObject && _selectedLayoutLayerKeys.Count > 1;
        ElementPropertiesEmpty.Visibility = hasFreeObject || multiSelected ? Visibility.Collapsed : Visibility.Visible;
        ElementPropertiesPanel.Visibility = hasFreeObject ? Visibility.Visible : Visibility.Collapsed;
        MultiSelectionPropertiesPanel.Visibility = multiSelected ? Visibility.Visible : Visibility.Collapsed;
        ElementPropertySectionTabs.Visibility = hasFreeObject ? Visibility.Visible : Visibility.Collapsed;
        if (multiSelected)
        {
          PopulateMultiSelectionProperties();
        }

        // When nothing resolves, the placeholder text is set and the method returns; the rest of
        // the method can therefore treat element and layoutV2Element as non-null.
        if (!hasFreeObject)
        {
          ElementPropertiesEmpty.Text = "未选择元素";
          return;
        }

        ConfigureElementPropertyCategories(layoutV2Element!);
        SelectedElementName.Text = GetElementDisplayName(element!);
        ElementNameTextBox.Text = layoutV2Element!.Name;
        ElementVisibleCheckBox.IsChecked = layoutV2Element.Visible;
        ElementLockedCheckBox.IsChecked = layoutV2Element.Locked;
        // Opacity is stored as a fraction and shown as a percentage, so a stored 0.35 appears as
        // 35 in both the text box and the slider.
        ElementOpacityTextBox.Text = FormatNumber(layoutV2Element.Opacity * 100.0);
        ElementOpacitySlider.Value = layoutV2Element.Opacity * 100.0;
        ElementXTextBox.Text = FormatNumber(layoutV2Element.BoundsMm.X);
        ElementYTextBox.Text = FormatNumber(layoutV2Element.BoundsMm.Y);
        ElementWidthTextBox.Text = FormatNumber(layoutV2Element.BoundsMm.Width);
        ElementHeightTextBox.Text = FormatNumber(layoutV2Element.BoundsMm.Height);
        ElementRotationTextBox.Text = FormatNumber(layoutV2Element.Transform.RotationDegrees);
        // The combo item whose Tag equals the anchor string (compared ordinally) is selected; if
        // no Tag matches, FirstOrDefault returns null and the combo ends up with no selection.
        ElementAnchorCombo.SelectedItem = ElementAnchorCombo.Items
          .OfType<global::System.Windows.Controls.ComboBoxItem>()
          .FirstOrDefault(item => string.Equals(item.Tag as string, layoutV2Element.Transform.Anchor, StringComparison.Ordinal));
        ElementAspectLockCheckBox.IsChecked = layoutV2Element.Transform.LockAspectRatio;
        ElementFlipHorizontalCheckBox.IsChecked = layoutV2Element.Transform.FlipHorizontal;
        ElementFlipVerticalCheckBox.IsChecked = layoutV2Element.Transform.FlipVertical;
        // When the item is a shape, the shape's fill and stroke values replace the generic
        // appearance values in the shared appearance cards below.
        var shapeProps = layoutV2Element.Shape;
        bool isLinearShape = shapeProps?.ShapeType == "Line"
          || shapeProps?.ShapeType == "Arrow";
        // For shapes, the background box follows FillEnabled but is always unchecked for Line and
        // Arrow, because a linear shape has no fill area.
        ElementBackgroundEnabledCheckBox.IsChecked = shapeProps is null ? layoutV2Element.Appearance.BackgroundEnabled : shapeProps.FillEnabled && !isLinearShape;
        ElementBackgroundColorTextBox.Text = shapeProps?.FillColor ?? layoutV2Element.Appearance.BackgroundColor;
        SetColorButtonBackground(ElementBackgroundColorButton, shapeProps?.FillColor ?? layoutV2Element.Appearance.BackgroundColor, shapeProps?.FillOpacity ?? layoutV2Element.Appearance.BackgroundOpacity);
        ElementBackgroundOpacityTextBox.Text = FormatNumber((shapeProps?.FillOpacity ?? layoutV2Element.Appearance.BackgroundOpacity) * 100.0);
        ElementBorderEnabledCheckBox.IsChecked = shapeProps?.StrokeEnabled ?? layoutV2Element.Appearance.BorderEnabled;
        ElementBorderColorTextBox.Text = shapeProps?.StrokeColor ?? layoutV2Element.Appearance.BorderColor;
        SetColorButtonBackground(ElementBorderColorButton, shapeProps?.StrokeColor ?? layoutV2Element.Appearance.BorderColor, 1.0);
        ElementBorderWidthTextBox.Text = FormatNumber(shapeProps?.StrokeWidthMm ?? layoutV2Element.Appearance.BorderWidthMm);
        ElementCornerRadiusTextBox.Text = FormatNumber(shapeProps?.CornerRadiusMm ?? layoutV2Element.Appearance.CornerRadiusMm);
        // Shapes have no padding, so 0 is shown and the padding row is hidden further down.
        ElementPaddingTextBox.Text = FormatNumber(shapeProps is null ? layoutV2Element.Appearance.PaddingMm : 0);
        // For Line and Arrow the background card is hidden, and the border card fills a single
        // column without its left margin.
        ElementBackgroundCard.Visibility = isLinearShape ? Visibility.Collapsed : Visibility.Visible;
        ElementBorderCard.Margin = isLinearShape ? new Thickness(0) : new Thickness(5, 0, 0, 0);
        ElementAppearanceCards.Columns = isLinearShape ? 1 : 2;
        ElementPaddingRow.Visibility = shapeProps is null ? Visibility.Visible : Visibility.Collapsed;
        // The corner radius row is shown for non-shape items and for rectangles, and hidden for
        // every other shape type.
        ElementCornerRadiusRow.Visibility = shapeProps?.ShapeType != "Rectangle" && shapeProps is not null
          ? Visibility.Collapsed
          : Visibility.Visible;
        var canMutateElement = CanMutateElement(element!);
        ElementNameTextBox.IsEnabled = canMutateElement;
        ElementOpacityTextBox.IsEnabled = canMutateElement;
        ElementOpacitySlider.IsEnabled = canMutateElement;
        ElementXTextBox.IsEnabled = canMutateElement;
        ElementYTextBox.IsEnabled = canMutateElement;
        ElementWidthTextBox.IsEnabled = canMutateElement;
        // A legend with AutoHeight computes its own height, so the height box stays disabled even
        // when the item can otherwise be changed.
        ElementHeightTextBox.IsEnabled = canMutateElement && !(element == "legend" && (layoutV2Element.Legend?.AutoHeight ?? false));
        ElementRotationTextBox.IsEnabled = canMutateElement;
        ElementAnchorCombo.IsEnabled = canMutateElement;
        ElementAspectLockCheckBox.IsEnabled = canMutateElement;
        ElementFlipHorizontalCheckBox.IsEnabled = canMutateElement;
        ElementFlipVerticalCheckBox.IsEnabled = canMutateElement;
        ElementBackgroundEnabledCheckBox.IsEnabled = canMutateElement;
        ElementBackgroundColorButton.IsEnabled = canMutateElement;
        ElementBackgroundColorTextBox.IsEnabled = canMutateElement;
        ElementBackgroundOpacityTextBox.IsEnabled = canMutateElement;
        ElementBorderEnabledCheckBox.IsEnabled = canMutateElement;
        ElementBorderColorButton.IsEnabled = canMutateElement;
        ElementBorderColorTextBox.IsEnabled = canMutateElement;
        ElementBorderWidthTextBox.IsEnabled = canMutateElement;
        ElementCornerRadiusTextBox.IsEnabled = canMutateElement;
        ElementPaddingTextBox.IsEnabled = canMutateElement;

        if (element == "map" && layoutV2Element.Map is not null)
        {
          // The record manager's source path takes precedence, and the document's own path is used
          // only when there is no record manager.
          var actualMapDocumentPath = _recordManager?.SourcePath ?? _document.SourcePath;
          MapSourceTextBox.Text = actualMapDocumentPath;
          // Counts layers with distinct SourceReferenceId strings (compared ordinally); three
          // layers where two share a source give 2, and a missing map reference gives 0.
          MapLayerCountTextBox.Text = (_document.MapReference?.Layers ?? new()).DistinctBy(layer => layer.SourceReferenceId, StringComparer.Ordinal).Count().ToString(global::System.Globalization.CultureInfo.InvariantCulture);
          // The cache time is converted from UTC to local time and formatted in the current
          // culture; when there is no cache time, the box is blank.
          MapLastSyncTextBox.Text = _document.MapReference?.CacheGeneratedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", global::System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
          MapFitCombo.SelectedItem = MapFitCombo.Items.OfType<global::System.Windows.Controls.ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag as string, layoutV2Element.Map.Fit, StringComparison.Ordinal));
          MapRotationTextBox.Text = FormatNumber(layoutV2Element.Map.MapRotationDegrees);
          MapContentOpacityTextBox.Text = FormatNumber(layoutV2Element.Map.ContentOpacity * 100.0);
          MapContentOpacitySlider.Value = layoutV2Element.Map.ContentOpacity * 100.0;
          MapClipShapeCombo.SelectedItem = MapClipShapeCombo.Items.OfType<global::System.Windows.Controls.ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag as string, layoutV2Element.Map.ClipShape, StringComparison.Ordinal));
          MapScaleModeCombo.SelectedItem = MapScaleModeCombo.Items.OfType<global::System.Windows.Controls.ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag as string, layoutV2Element.Map.ScaleMode, StringComparison.Ordinal));
          // A denominator of zero or less is shown as an empty box rather than as a number.
          MapManualScaleTextBox.Text = layoutV2Element.Map.ManualScaleDenominator <= 0 ? string.Empty : layoutV2Element.Map.ManualScaleDenominator.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
          MapExtentLockedCheckBox.IsChecked = layoutV2Element.Map.ExtentLocked;
          MapFitCombo.IsEnabled = canMutateElement;
          MapRotationTextBox.IsEnabled = canMutateElement;
          MapContentOpacityTextBox.IsEnabled = canMutateElement;
          MapContentOpacitySlider.IsEnabled = canMutateElement;
          MapClipShapeCombo.IsEnabled = canMutateElement;
          // Switching scale mode needs a defined viewport with positive map units per metre and a
          // positive scale denominator, on top of the item being changeable.
          MapScaleModeCombo.IsEnabled = canMutateElement && layoutV2Element.Map.Viewport.IsDefined && layoutV2Element.Map.Viewport.MapUnitsPerMeter > 0 && layoutV2Element.Map.Viewport.ScaleDenominator > 0;
          // The manual scale box accepts input only while the scale mode is "Manual" and the
          // viewport has a usable unit conversion.
          MapManualScaleTextBox.IsEnabled = canMutateElement && layoutV2Element.Map.Viewport.IsDefined && layoutV2Element.Map.Viewport.MapUnitsPerMeter > 0 && layoutV2Element.Map.ScaleMode == "Manual";
          MapExtentLockedCheckBox.IsEnabled = canMutateElement && layoutV2Element.Map.Viewport.IsDefined;
        }
        MapElementProperties.Visibility = element == "map"
          ? Visibility.Visible
          : Visibility.Collapsed;

        // Text settings apply only to Title or Text items that carry a text model; other items
        // with text do not get the title section.
        bool isTextElement = layoutV2Element.Text is not null && layoutV2Element.Kind is "Title" or "Text";
        TitleElementProperties.Visibility = isTextElement ? Visibility.Visible : Visibility.Collapsed;
        LegendElementProperties.Visibility = element == "legend"
          ? Visibility.Visible : Visibility.Collapsed;
        ScaleElementProperties.Visibility = element == "scale"
          ? Visibility.Visible : Visibility.Collapsed;
        NorthElementProperties.Visibility = element == "north"
          ? Visibility.Visible : Visibility.Collapsed;
        var customEl = FindCustomElement(element);
        // Both custom sections start collapsed on every refresh; only the marker section is made
        // visible again, and only when the custom element's Kind is "Marker".
        CustomElementCommonProperties.Visibility = Visibility.Collapsed;
        CustomTextElementProperties.Visibility = Visibility.Collapsed;
        CustomMarkerElementProperties.Visibility = customEl?.Kind == "Marker"
          ? Visibility.Visible : Visibility.Collapsed;
        ShapeElementProperties.Visibility = layoutV2Element.Shape is not null ? Visibility.Visible : Visibility.Collapsed;
        MapElementProperties.IsEnabled = canMutateElement;
        TitleElementProperties.IsEnabled = canMutateElement;
        LegendElementProperties.IsEnabled = canMutateElement;
        ScaleElementProperties.IsEnabled = canMutateElement;
        NorthElementProperties.IsEnabled = canMutateElement;
        CustomTextElementProperties.IsEnabled = canMutateElement;
        CustomMarkerElementProperties.IsEnabled = canMutateElement;
        ShapeElementProperties.IsEnabled = canMutateElement;

        // Non-text items still get the title boxes filled from the document, with the stored size
        // scaled by 72/96, so a stored 32 shows as 24.
        if (isTextElement)
        {
          PopulateTextProperties(layoutV2Element, canMutateElement);
        }
        else
        {
          TitleTextBox.Text = _document.Title;
          TitleFontSizeTextBox.Text = FormatNumber(_document.TitleFontSize * 72.0 / 96.0);
        }


        if (layoutV2Element.Legend is not null)
        {
          PopulateLegendProperties(layoutV2Element.Legend);
        }

        if (layoutV2Element.ScaleBar is not null)
        {
          PopulateScaleBarProperties(layoutV2Element.ScaleBar, canMutateElement);
        }

        if (layoutV2Element.NorthArrow is not null)
        {
          PopulateNorthArrowProperties(layoutV2Element.NorthArrow, canMutateElement);
        }
        // When the marker model is missing, fixed defaults are shown: size 8, rotation 0, full
        // opacity, outline width 0.25, Solid outline and Center alignment. The custom element's
        // colour and marker shape stand in for the marker's own values.
        if (customEl is not null)
        {
          CustomElementNameTextBox.Text = customEl.Name;
          CustomTextContentTextBox.Text = customEl.Text;
          CustomTextFontSizeTextBox.Text = FormatNumber(customEl.FontSize);
          CustomTextColorTextBox.Text = customEl.Color;
          var marker = layoutV2Element.Marker;
          CustomMarkerSizeTextBox.Text = FormatNumber(marker?.SymbolSizeMm ?? 8);
          CustomMarkerRotationTextBox.Text = FormatNumber(marker?.SymbolRotationDegrees ?? 0);
          CustomMarkerColorTextBox.Text = marker?.FillColor ?? customEl.Color;
          CustomMarkerOpacityTextBox.Text = FormatNumber((marker?.FillOpacity ?? 1.0) * 100.0);
          CustomMarkerOpacitySlider.Value = (marker?.FillOpacity ?? 1.0) * 100.0;
          CustomMarkerOutlineColorTextBox.Text = marker?.OutlineColor ?? "#101828";
          CustomMarkerOutlineWidthTextBox.Text = FormatNumber(marker?.OutlineWidthMm ?? 0.25);
          SelectComboTag(CustomMarkerShapeCombo, marker?.Shape ?? customEl.MarkerShape);
          SelectComboTag(CustomMarkerOutlineStyleCombo, marker?.OutlineStyle ?? "Solid");
          SelectComboTag(CustomMarkerAlignmentCombo, marker?.ContentAlignment ?? "Center");
          SetColorButtonBackground(CustomTextColorButton, customEl.Color, 1.0);
          SetColorButtonBackground(CustomMarkerColorButton, marker?.FillColor ?? customEl.Color, marker?.FillOpacity ?? 1.0);
          SetColorButtonBackground(CustomMarkerOutlineColorButton, marker?.OutlineColor ?? "#101828", 1.0);
        }

        // Shape-specific controls repeat the fill and stroke values already shown in the
        // appearance cards; the fill row is hidden for Line and Arrow, matching the background
        // card.
        if (shapeProps is not null)
        {
          ShapeFillEnabledCheckBox.IsChecked = shapeProps.FillEnabled;
          ShapeFillColorTextBox.Text = shapeProps.FillColor;
          ShapeFillOpacityTextBox.Text = FormatNumber(shapeProps.FillOpacity * 100.0);
          ShapeFillOpacitySlider.Value = shapeProps.FillOpacity * 100.0;
          ShapeStrokeColorTextBox.Text = shapeProps.StrokeColor;
          ShapeStrokeEnabledCheckBox.IsChecked = shapeProps.StrokeEnabled;
          ShapeStrokeWidthTextBox.Text = FormatNumber(shapeProps.StrokeWidthMm);
          SelectComboTag(ShapeStrokeStyleCombo, shapeProps.StrokeStyle);
          SetColorButtonBackground(ShapeFillColorButton, shapeProps.FillColor, shapeProps.FillOpacity);
          SetColorButtonBackground(ShapeStrokeColorButton, shapeProps.StrokeColor, 1.0);
          ShapeFillRow.Visibility = shapeProps.ShapeType == "Line"
            || shapeProps.ShapeType == "Arrow"
            ? Visibility.Collapsed : Visibility.Visible;
        }

        // The text colour swatch is painted for any item that has a text model, even when the
        // title section itself stays hidden.
        if (layoutV2Element.Text is not null)
        {
          SetColorButtonBackground(TextColorButton, layoutV2Element.Text.Color, 1.0);
        }

        if (layoutV2Element.Legend is not null)
        {
          SetColorButtonBackground(LegendTitleColorButton, layoutV2Element.Legend.TitleStyle.Color, 1.0);
          SetColorButtonBackground(LegendItemColorButton, layoutV2Element.Legend.ItemStyle.Color, 1.0);
        }

        // Runs last so that the tab selection is applied after all section visibilities above have
        // been set.
        ApplyElementPropertySectionVisibility();
      }
      finally
      {
        _suppressChanges = suppressChanges;
      }
    }

    /// <summary>
    /// Fires when a section tab is picked, and only reapplies section visibility without refilling
    /// any values.
    /// </summary>
    private void ElementPropertySectionTabs_SelectionChanged(object sender, global::System.Windows.Controls.SelectionChangedEventArgs e)
    {
      // Nothing is done before the control has loaded or when no item is selected, so tab changes
      // made while the panel is being set up are ignored.
      if (!IsLoaded || _selectedElement is null) return;
      ApplyElementPropertySectionVisibility();
    }
  }
}
