/*
 * Runs a self-test of the scale-bar properties inside the live layout editor and restores the
 * editor afterwards. It snapshots the scale and map elements, then edits values through the real
 * inspector controls, keyboard and wheel events, resize handles and direct model changes. After
 * each change it reads back the model, the drawn WPF shapes, rendered page bitmaps, files saved to
 * disk and a freshly opened second control. Every check goes into a boolean, and one combined test
 * throws with a diagnostic message if any is false. The finally block puts the snapshots back,
 * saves, reloads from disk and throws if the saved scale element differs from its starting state.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    /// <summary>
    /// Returns true only when every check passes; any failed check throws InvalidOperationException
    /// instead. Side effects on the document, selection and saved file are undone in the finally
    /// block, which reloads the store to confirm that the restore was saved.
    /// </summary>
    private bool RunScaleBarPropertiesContractForSmoke()
    {
        // Builds a deep copy of a scale bar, including a new LabelStyle object, so that later
        // edits made through the live element cannot change the snapshot used for restoring.
        LayoutScaleBarPropertiesV2 CopyScaleBar(LayoutScaleBarPropertiesV2 source)
            => new()
            {
                MapFrameId = source.MapFrameId,
                ScaleSource = source.ScaleSource,
                ManualScaleDenominator = source.ManualScaleDenominator,
                Unit = source.Unit,
                Style = source.Style,
                SizingMode = source.SizingMode,
                MainDivisions = source.MainDivisions,
                SubDivisions = source.SubDivisions,
                SegmentValue = source.SegmentValue,
                TotalLengthMm = source.TotalLengthMm,
                BarHeightMm = source.BarHeightMm,
                PrimaryColor = source.PrimaryColor,
                SecondaryColor = source.SecondaryColor,
                LineColor = source.LineColor,
                LineWidthMm = source.LineWidthMm,
                ShowRatioText = source.ShowRatioText,
                ShowLabels = source.ShowLabels,
                LabelFrequency = source.LabelFrequency,
                LabelPosition = source.LabelPosition,
                DecimalPlaces = source.DecimalPlaces,
                ThousandsSeparator = source.ThousandsSeparator,
                LabelStyle = new LayoutTextPropertiesV2
                {
                    FontFamily = source.LabelStyle.FontFamily,
                    FontSizePt = source.LabelStyle.FontSizePt,
                    FontWeight = source.LabelStyle.FontWeight,
                    Italic = source.LabelStyle.Italic,
                    Underline = source.LabelStyle.Underline,
                    Color = source.LabelStyle.Color,
                    CharacterSpacingPt = source.LabelStyle.CharacterSpacingPt,
                    LineSpacing = source.LabelStyle.LineSpacing,
                    HorizontalAlignment = source.LabelStyle.HorizontalAlignment,
                    VerticalAlignment = source.LabelStyle.VerticalAlignment,
                    Wrap = source.LabelStyle.Wrap,
                    AutoHeight = source.LabelStyle.AutoHeight,
                    MaxLines = source.LabelStyle.MaxLines,
                    Overflow = source.LabelStyle.Overflow
                }
            };

        // Deep-copies map properties, including a new Viewport object, because the test later
        // changes viewport extents, scale mode and denominators on the live map in place.
        LayoutMapPropertiesV2 CopyScaleMap(LayoutMapPropertiesV2 source)
            => new()
            {
                Fit = source.Fit,
                ContentOpacity = source.ContentOpacity,
                MapRotationDegrees = source.MapRotationDegrees,
                ClipShape = source.ClipShape,
                ScaleMode = source.ScaleMode,
                ManualScaleDenominator = source.ManualScaleDenominator,
                ExtentLocked = source.ExtentLocked,
                Viewport = new LayoutMapViewportV2
                {
                    IsDefined = source.Viewport.IsDefined,
                    SpatialReferenceId = source.Viewport.SpatialReferenceId,
                    MinX = source.Viewport.MinX,
                    MinY = source.Viewport.MinY,
                    MaxX = source.Viewport.MaxX,
                    MaxY = source.Viewport.MaxY,
                    MapUnitsPerMeter = source.Viewport.MapUnitsPerMeter,
                    ScaleDenominator = source.Viewport.ScaleDenominator
                }
            };

        // Compares every scale-bar field that CopyScaleBar copies. Strings, enums and integers
        // must match exactly, while doubles only need to be within 1e-6, so a value that went
        // through a save and reload still counts as equal.
        bool ScaleBarsEquivalent(LayoutScaleBarPropertiesV2 left, LayoutScaleBarPropertiesV2 right)
            => left.MapFrameId == right.MapFrameId
            && left.ScaleSource == right.ScaleSource
            && left.ManualScaleDenominator == right.ManualScaleDenominator
            && left.Unit == right.Unit
            && left.Style == right.Style
            && left.SizingMode == right.SizingMode
            && left.MainDivisions == right.MainDivisions
            && left.SubDivisions == right.SubDivisions
            && Math.Abs(left.SegmentValue - right.SegmentValue) < 0.000001
            && Math.Abs(left.TotalLengthMm - right.TotalLengthMm) < 0.000001
            && Math.Abs(left.BarHeightMm - right.BarHeightMm) < 0.000001
            && left.PrimaryColor == right.PrimaryColor
            && left.SecondaryColor == right.SecondaryColor
            && left.LineColor == right.LineColor
            && Math.Abs(left.LineWidthMm - right.LineWidthMm) < 0.000001
            && left.ShowRatioText == right.ShowRatioText
            && left.ShowLabels == right.ShowLabels
            && left.LabelFrequency == right.LabelFrequency
            && left.LabelPosition == right.LabelPosition
            && left.DecimalPlaces == right.DecimalPlaces
            && left.ThousandsSeparator == right.ThousandsSeparator
            && left.LabelStyle.FontFamily == right.LabelStyle.FontFamily
            && Math.Abs(left.LabelStyle.FontSizePt - right.LabelStyle.FontSizePt) < 0.000001
            && left.LabelStyle.FontWeight == right.LabelStyle.FontWeight
            && left.LabelStyle.Italic == right.LabelStyle.Italic
            && left.LabelStyle.Underline == right.LabelStyle.Underline
            && left.LabelStyle.Color == right.LabelStyle.Color
            && Math.Abs(left.LabelStyle.CharacterSpacingPt - right.LabelStyle.CharacterSpacingPt) < 0.000001
            && Math.Abs(left.LabelStyle.LineSpacing - right.LabelStyle.LineSpacing) < 0.000001
            && left.LabelStyle.HorizontalAlignment == right.LabelStyle.HorizontalAlignment
            && left.LabelStyle.VerticalAlignment == right.LabelStyle.VerticalAlignment
            && left.LabelStyle.Wrap == right.LabelStyle.Wrap
            && left.LabelStyle.AutoHeight == right.LabelStyle.AutoHeight
            && left.LabelStyle.MaxLines == right.LabelStyle.MaxLines
            && left.LabelStyle.Overflow == right.LabelStyle.Overflow;

        // Both elements must exist; the null-forgiving operators mean a layout without "scale" or
        // "map" ends in a NullReferenceException before the try block starts.
        var scale = FindV2Element("scale")!;
        var map = FindV2Element("map")!;
        var scaleBarSnapshot = CopyScaleBar(scale.ScaleBar!);
        var mapSnapshot = CopyScaleMap(map.Map!);
        // Copies the bounds field by field into a new object, because the finally block assigns
        // this instance back in place of the live bounds.
        var boundsSnapshot = new LayoutBoundsMmV2
        {
            X = scale.BoundsMm.X,
            Y = scale.BoundsMm.Y,
            Width = scale.BoundsMm.Width,
            Height = scale.BoundsMm.Height
        };
        var mapBoundsSnapshot = new LayoutBoundsMmV2
        {
            X = map.BoundsMm.X,
            Y = map.BoundsMm.Y,
            Width = map.BoundsMm.Width,
            Height = map.BoundsMm.Height
        };
        var visibleSnapshot = scale.Visible;
        var selectedBeforeSmoke = _selectedElement;
        // ToArray copies the keys now, since the live set is cleared and refilled during the
        // restore.
        var selectedLayersBeforeSmoke = _selectedLayoutLayerKeys.ToArray();
        try
        {
            // Sets the baseline: a visible bar tied to a map frame with one map unit per metre and
            // a 1:25000 scale. A 40 mm bar then spans 0.04 m × 25000 = 1000 m of ground.
            scale.Visible = true;
            map.Map!.ScaleMode = "MapFrame";
            map.Map.Viewport.IsDefined = true;
            map.Map.Viewport.MapUnitsPerMeter = 1;
            map.Map.Viewport.ScaleDenominator = 25000;
            // Selecting the element and switching to the "Ticks" category loads the scale
            // inspector, so the text boxes and combos below belong to the visible panel.
            SelectElement(LayoutScaleElement);
            RefreshElementProperties();
            SelectElementPropertyCategory("Ticks");
            // The suppression flag is raised while the controls are filled and restored in finally
            // even if a setter throws. One CommitScaleBarProperties call afterwards then applies
            // all the values together.
            var suppressed = _suppressChanges;
            _suppressChanges = true;
            try
            {
                SelectComboTag(ScaleSourceCombo, "MapFrame");
                SelectComboTag(ScaleUnitCombo, "Auto");
                SelectComboTag(ScaleStyleCombo, "Alternating");
                SelectComboTag(ScaleSizingModeCombo, "PhysicalLength");
                ScaleBarWidthTextBox.Text = "40";
                ScaleMainDivisionsTextBox.Text = "4";
                ScaleSubDivisionsTextBox.Text = "2";
                ScaleBarHeightTextBox.Text = "4";
                ScaleLineWidthTextBox.Text = "0.5";
                ScalePrimaryColorTextBox.Text = "#FF0000";
                ScaleSecondaryColorTextBox.Text = "#FFFFFF";
                ScaleLineColorTextBox.Text = "#000000";
                ScaleShowRatioCheckBox.IsChecked = true;
                ScaleShowLabelsCheckBox.IsChecked = true;
                ScaleThousandsCheckBox.IsChecked = true;
                SelectComboTag(ScaleLabelPositionCombo, "Below");
                ScaleLabelFrequencyTextBox.Text = "2";
                ScaleDecimalPlacesTextBox.Text = "1";
                ScaleLabelFontFamilyTextBox.Text = "Microsoft YaHei UI";
                ScaleLabelFontSizeTextBox.Text = "10";
                SelectComboTag(ScaleLabelFontWeightCombo, "Bold");
                ScaleLabelItalicCheckBox.IsChecked = true;
                ScaleLabelUnderlineCheckBox.IsChecked = false;
                ScaleLabelColorTextBox.Text = "#003366";
                ScaleLabelCharacterSpacingTextBox.Text = "0.5";
                ScaleLabelLineSpacingTextBox.Text = "1.3";
            }
            finally { _suppressChanges = suppressed; }
            // Every step that follows reads the element again through FindV2Element, because a
            // commit may replace the stored ScaleBar object.
            CommitScaleBarProperties(true);

            scale = FindV2Element("scale")!;
            var configured = scale.ScaleBar!;
            // Computes the drawing metrics from the configured bar and the resolved denominator,
            // here 25000 from the map viewport. The check below requires a positive ground
            // distance per segment and a drawn length no longer than the 40 mm setting.
            var metrics = ResolveScaleBarRenderMetrics(configured, ResolveEffectiveScaleDenominator(configured));
            // The ratio checkbox was checked, yet this check requires ShowRatioText to be false in
            // the committed model. The drawn width must equal the drawn millimetres at 96/25.4 px
            // per mm, and the Alternating style must draw four rectangles for four main divisions.
            // The last label below the bar must end in " m" or " km".
            var labelIsReadableDistance = configured.ScaleSource == "MapFrame"
                && configured.Unit == "Auto"
                && configured.SizingMode == "PhysicalLength"
                && configured.Style == "Alternating"
                && configured.MainDivisions == 4
                && configured.SubDivisions == 2
                && configured.ShowLabels
                && configured.LabelFrequency == 2
                && configured.LabelPosition == "Below"
                && !configured.ShowRatioText
                && configured.ThousandsSeparator
                && configured.DecimalPlaces == 1
                && Math.Abs(configured.TotalLengthMm - 40) < 0.001
                && Math.Abs(configured.BarHeightMm - 4) < 0.001
                && Math.Abs(configured.LineWidthMm - 0.5) < 0.001
                && configured.PrimaryColor == "#FF0000"
                && configured.SecondaryColor == "#FFFFFF"
                && configured.LineColor == "#000000"
                && configured.LabelStyle.FontFamily == "Microsoft YaHei UI"
                && Math.Abs(configured.LabelStyle.FontSizePt - 10) < 0.001
                && configured.LabelStyle.FontWeight == "Bold"
                && configured.LabelStyle.Italic
                && !configured.LabelStyle.Underline
                && configured.LabelStyle.Color == "#003366"
                && Math.Abs(configured.LabelStyle.CharacterSpacingPt - 0.5) < 0.001
                && Math.Abs(configured.LabelStyle.LineSpacing - 1.3) < 0.001
                && metrics.SegmentGroundMeters > 0
                && metrics.RenderedLengthMm <= 40.001
                && Math.Abs(LayoutScaleBar.Width - (metrics.RenderedLengthMm * 96.0 / 25.4)) < 0.1
                && LayoutScaleBar.Children.OfType<Rectangle>().Count() == 4
                && LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Count() >= 2
                && ScaleLabelsDoNotOverlap(LayoutScaleLabelsBelow)
                && LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Last().Text is { } unitLabel
                && (unitLabel.EndsWith(" m", StringComparison.Ordinal) || unitLabel.EndsWith(" km", StringComparison.Ordinal));
            // Drags the east resize handle 80 px wider. The bar must grow by more than 70 px, and
            // the stored TotalLengthMm must still convert exactly to the drawn width.
            var beforeStepperWidth = LayoutScaleBar.Width;
            ResizeSelectedElement("E", 80, 0);
            var stepperConfigured = FindV2Element("scale")!.ScaleBar!;
            var stepperWorks = LayoutScaleBar.Width > beforeStepperWidth + 70
                && Math.Abs(LayoutScaleBar.Width - (stepperConfigured.TotalLengthMm * 96.0 / 25.4)) < 0.1;

            // Sets the width back to 40 mm before the keyboard and wheel checks, so their expected
            // results of 41 and 40 are fixed numbers.
            ScaleBarWidthTextBox.Text = "40";
            CommitScaleBarProperties(true);
            ScaleBarWidthTextBox.BringIntoView();
            LayoutEditorRoot.UpdateLayout();
            ScaleBarWidthTextBox.Focus();
            Keyboard.Focus(ScaleBarWidthTextBox);
            // Raises PreviewKeyDown for Up directly on the focused width box. The check expects
            // one step of 1 mm committed at once (40 → 41) without any explicit commit call.
            var upKey = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this)!,
                Environment.TickCount, Key.Up) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            ScaleBarWidthTextBox.RaiseEvent(upKey);
            var keyboardPromotesWhileFocused =
                Math.Abs(FindV2Element("scale")!.ScaleBar!.TotalLengthMm - 41) < 0.001
                && LayoutScaleBar.Width <= 41 * 96.0 / 25.4 + 0.1
                && ScaleLabelsDoNotOverlap(LayoutScaleLabelsBelow);
            ScaleBarWidthTextBox.BringIntoView();
            LayoutEditorRoot.UpdateLayout();
            ScaleBarWidthTextBox.Focus();
            Keyboard.Focus(ScaleBarWidthTextBox);
            // A wheel delta of −120 is one notch down, and the check expects the width to step
            // back from 41 to 40 mm. Both the model value and the drawn width are checked, and the
            // labels must still not overlap.
            var mouseDown = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
            {
                RoutedEvent = Mouse.PreviewMouseWheelEvent
            };
            ScaleBarWidthTextBox.RaiseEvent(mouseDown);
            var wheelPromotesWhileFocused =
                Math.Abs(FindV2Element("scale")!.ScaleBar!.TotalLengthMm - 40) < 0.001
                && LayoutScaleBar.Width <= 40 * 96.0 / 25.4 + 0.1
                && ScaleLabelsDoNotOverlap(LayoutScaleLabelsBelow);
            var promotionBehaviorWorks = keyboardPromotesWhileFocused && wheelPromotesWhileFocused;

            // Renders the page at 96 DPI while the bar is still Alternating with a red primary
            // colour. This bitmap is used again later for the pixel and export checks.
            var bitmap = RenderPageBitmap(96, false);
            var rectangles = LayoutScaleBar.Children.OfType<Rectangle>().ToArray();
            var barOrigin = LayoutScaleBar.TranslatePoint(new Point(0, 0), LayoutPageCanvas);
            // Pixel rectangle of the bar on the page canvas: the origin is floored and the size
            // rounded up, and the width and height are at least 1, so an empty bar still gives a
            // region that can be counted.
            var barBounds = new Int32Rect(Math.Max(0, (int)Math.Floor(barOrigin.X)), Math.Max(0, (int)Math.Floor(barOrigin.Y)),
                Math.Max(1, (int)Math.Ceiling(LayoutScaleBar.Width)),
                Math.Max(1, (int)Math.Ceiling(LayoutScaleBar.Height)));
            // With four main divisions, the first quarter of the bar is the first primary (red)
            // segment and the second quarter is the first secondary (white) one. At least 45% of
            // the first quarter must count as red, and at most 8% of the second.
            var firstPrimaryPixels = CountDominantRedPixels(bitmap, new Int32Rect(
                barBounds.X, barBounds.Y, Math.Max(1, barBounds.Width / 4), barBounds.Height));
            var firstSecondaryPixels = CountDominantRedPixels(bitmap, new Int32Rect(
                barBounds.X + (barBounds.Width / 4), barBounds.Y, Math.Max(1, barBounds.Width / 4), barBounds.Height));
            var expectedFirstSegmentPixels = Math.Max(1, (barBounds.Width / 4) * barBounds.Height);
            var redBoundsFound = TryFindDominantRedBounds(bitmap, barBounds, out var redBounds);
            var colorsWork = rectangles.Length == 4
                && ((SolidColorBrush)rectangles[0].Fill).Color == Color.FromRgb(255, 0, 0)
                && ((SolidColorBrush)rectangles[1].Fill).Color == Color.FromRgb(255, 255, 255)
                && redBoundsFound
                && redBounds.X >= barBounds.X
                && redBounds.Y >= barBounds.Y
                && redBounds.X + redBounds.Width <= barBounds.X + barBounds.Width
                && redBounds.Y + redBounds.Height <= barBounds.Y + barBounds.Height
                && firstPrimaryPixels >= expectedFirstSegmentPixels * 0.45
                && firstSecondaryPixels <= expectedFirstSegmentPixels * 0.08;

            // Reads the height from the element fetched after the first commit, then enlarges the
            // width, bar height and label font. The element bounds must then grow to hold the
            // larger content.
            var heightBeforeLabels = scale.BoundsMm.Height;
            ScaleBarWidthTextBox.Text = "90";
            ScaleBarHeightTextBox.Text = "20";
            ScaleLabelFontSizeTextBox.Text = "30";
            CommitScaleBarProperties(true);
            scale = FindV2Element("scale")!;
            var expandedWidthMm = scale.BoundsMm.Width;
            var expandedHeightMm = scale.BoundsMm.Height;
            var expandedScaleBarWidth = LayoutScaleElement.Width;
            var expandedScaleBarHeight = LayoutScaleElement.Height;
            var expandedContentWidth = LayoutScaleContent.DesiredSize.Width;
            var expandedContentHeight = LayoutScaleContent.DesiredSize.Height;
            // Converts the stored width in millimetres to pixels (mm × 96/25.4). The element
            // bounds and the control size must both be at least the content's desired size, with
            // 0.1 px tolerance, and the control must match the V1 document's scale element.
            var expansionWorks = expandedWidthMm * 96.0 / 25.4 + 0.1 >= expandedContentWidth
                && expandedHeightMm > heightBeforeLabels
                && Math.Abs(expandedScaleBarWidth - _document.ScaleElement.Width) < 0.1
                && Math.Abs(expandedScaleBarHeight - _document.ScaleElement.Height) < 0.1
                && expandedScaleBarWidth + 0.1 >= expandedContentWidth
                && expandedScaleBarHeight + 0.1 >= expandedContentHeight;

            // Returns to the baseline sizes before the line-style checks, so the line counts and
            // stroke widths below do not depend on the enlarged layout.
            ScaleBarWidthTextBox.Text = "40";
            ScaleBarHeightTextBox.Text = "4";
            ScaleLabelFontSizeTextBox.Text = "10";
            CommitScaleBarProperties(true);
            SelectComboTag(ScaleStyleCombo, "SingleLineTicks");
            // A line width of 0 must be stored as exactly 0 and give every drawn Line a
            // StrokeThickness of 0.
            ScaleLineWidthTextBox.Text = "0";
            CommitScaleBarProperties(true);
            var zeroStroke = FindV2Element("scale")!.ScaleBar!.LineWidthMm == 0
                && LayoutScaleBar.Children.OfType<System.Windows.Shapes.Line>().All(line => line.StrokeThickness == 0);
            var zeroBitmap = RenderPageBitmap(96, false);
            ScaleLineWidthTextBox.Text = "0.01";
            CommitScaleBarProperties(true);
            // 0.01 mm at 96 DPI is 0.01 × 96 / 25.4 ≈ 0.0378 px. Each line must use either this
            // thickness or 75% of it.
            const double expectedThinStroke = 0.01 * 96.0 / 25.4;
            var thinStroke = LayoutScaleBar.Children.OfType<System.Windows.Shapes.Line>()
                .All(line => Math.Abs(line.StrokeThickness - expectedThinStroke) < 0.0001
                    || Math.Abs(line.StrokeThickness - expectedThinStroke * 0.75) < 0.0001);
            var nearZeroBitmap = RenderPageBitmap(96, false);
            var nearZeroOrigin = LayoutScaleBar.TranslatePoint(new Point(0, 0), LayoutPageCanvas);
            var nearZeroBounds = new Int32Rect(Math.Max(0, (int)Math.Floor(nearZeroOrigin.X)), Math.Max(0, (int)Math.Floor(nearZeroOrigin.Y)),
                Math.Max(1, (int)Math.Ceiling(LayoutScaleBar.Width)),
                Math.Max(1, (int)Math.Ceiling(LayoutScaleBar.Height)));
            // The bar region must differ between the zero-width render and the 0.01 mm render, so
            // even a very thin stroke reaches the bitmap.
            var nearZeroChanges = BitmapRegionsDiffer(zeroBitmap, nearZeroBitmap, nearZeroBounds);
            ScaleLineWidthTextBox.Text = "0.5";
            SelectComboTag(ScaleStyleCombo, "SingleLineTicks");
            CommitScaleBarProperties(true);
            var singleLineCount = LayoutScaleBar.Children.OfType<System.Windows.Shapes.Line>().Count();
            SelectComboTag(ScaleStyleCombo, "DoubleLineTicks");
            CommitScaleBarProperties(true);
            var doubleLineCount = LayoutScaleBar.Children.OfType<System.Windows.Shapes.Line>().Count();
            var doubleBitmap = RenderPageBitmap(96, false);
            // The double-line style must draw exactly one Line more than the single-line style,
            // and the single-line style must draw more than five lines.
            var doubleLineWorks = singleLineCount > 5 && doubleLineCount == singleLineCount + 1;

            // Tick styles have no filled segments, so the primary and secondary colour inputs must
            // be disabled and no Rectangle may be drawn. The picker button must show a Grid
            // preview at least 58 px tall and use the shared inspector colour-button style.
            var stylePickerWorks = doubleLineWorks
                && ScaleStylePickerButton.Content is Grid
                && ScaleStylePickerButton.Height >= 58
                && ReferenceEquals(ScalePrimaryColorButton.Style, FindResource("LayoutInspectorColorButton"))
                && !ScalePrimaryColorTextBox.IsEnabled && !ScaleSecondaryColorTextBox.IsEnabled
                && !ScalePrimaryColorButton.IsEnabled && !ScaleSecondaryColorButton.IsEnabled
                && LayoutScaleBar.Children.OfType<Rectangle>().Count() == 0;

            var renderedStyleHashes = new HashSet<string>(StringComparer.Ordinal);
            // Draws every catalog style by setting Style on the model object directly and
            // refreshing, without a commit. A manual Measure/Arrange at the element's current size
            // runs before each visual hash is taken.
            foreach (var style in LayoutStyleCatalog.ScaleBars)
            {
                configured.Style = style.Id;
                RefreshScaleBar();
                LayoutScaleElement.Measure(new Size(LayoutScaleElement.Width, LayoutScaleElement.Height));
                LayoutScaleElement.Arrange(new Rect(0, 0, LayoutScaleElement.Width, LayoutScaleElement.Height));
                UpdateLayout();
                renderedStyleHashes.Add(RenderVisualHashForSmoke(LayoutScaleElement));
            }
            // The catalog and the gallery must both list 18 styles, and at least 12 of them must
            // give different hashes; styles that look the same in this state may share a hash.
            stylePickerWorks &= LayoutStyleCatalog.ScaleBars.Count == 18
                && ScaleStyleGallery.Items.Count == 18 && renderedStyleHashes.Count >= 12;

            // Unit-threshold setup: a 100 mm map showing 2499.9 m gives a denominator of 2499.9 /
            // 0.1 = 24999. The 40 mm bar then spans 0.04 × 24999 = 999.96 m, just under one
            // kilometre.
            SelectComboTag(ScaleSourceCombo, "MapFrame");
            SelectComboTag(ScaleSizingModeCombo, "PhysicalLength");
            SelectComboTag(ScaleUnitCombo, "Auto");
            CommitScaleBarProperties(true);
            map = FindV2Element("map")!;
            map.Map!.ScaleMode = "MapFrame";
            map.BoundsMm.Width = 100;
            map.Map.Viewport.IsDefined = true;
            map.Map.Viewport.MapUnitsPerMeter = 1;
            map.Map.Viewport.MinX = 0;
            map.Map.Viewport.MaxX = 2499.9;
            RefreshScaleBar();
            var belowKilometerLabel = LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Last().Text;
            // A 2500 m extent gives 1:25000 and exactly 1000 m, which Auto must show as 1.0 km.
            // 2500.1 gives 25001 and 1000.04 m, shown as 1.00004 km formatted to one decimal.
            map.Map.Viewport.MaxX = 2500;
            RefreshScaleBar();
            var exactKilometerLabel = LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Last().Text;
            map.Map.Viewport.MaxX = 2500.1;
            RefreshScaleBar();
            var aboveKilometerLabel = LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Last().Text;
            // Forcing Meter or Kilometer overrides Auto for the same 1000.04 m length. Turning off
            // the thousands separator changes the expected format from N1 to F1.
            SelectComboTag(ScaleUnitCombo, "Meter");
            CommitScaleBarProperties(true);
            var meterLabel = LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Last().Text;
            SelectComboTag(ScaleUnitCombo, "Kilometer");
            CommitScaleBarProperties(true);
            var kilometerLabel = LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Last().Text;
            SelectComboTag(ScaleUnitCombo, "Meter");
            ScaleThousandsCheckBox.IsChecked = false;
            CommitScaleBarProperties(true);
            var plainMeterLabel = LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Last().Text;
            var culture = CultureInfo.CurrentCulture;
            // Expected texts are built with the current culture, so the group and decimal
            // separators follow the machine's settings rather than fixed characters.
            var unitLabelsWork = belowKilometerLabel == 999.96.ToString("N1", culture) + " m"
                && exactKilometerLabel == 1.0.ToString("N1", culture) + " km"
                && aboveKilometerLabel == 1.00004.ToString("N1", culture) + " km"
                && meterLabel == 1000.04.ToString("N1", culture) + " m"
                && kilometerLabel == 1.00004.ToString("N1", culture) + " km"
                && plainMeterLabel == 1000.04.ToString("F1", culture) + " m"
                && ScaleLabelsDoNotOverlap(LayoutScaleLabelsBelow);

            // Auto view scale: 10000 map units at one unit per metre across a 100 mm map is 10000
            // / 0.1 = 100000. Widening the map to 200 mm halves it to 50000.
            ScaleThousandsCheckBox.IsChecked = true;
            map.Map.Viewport.IsDefined = true;
            map.Map.Viewport.MinX = 0;
            map.Map.Viewport.MaxX = 10000;
            map.Map.Viewport.MapUnitsPerMeter = 1;
            map.BoundsMm.Width = 100;
            var narrowMapDenominator = ResolveEffectiveScaleDenominator(configured);
            map.BoundsMm.Width = 200;
            var wideMapDenominator = ResolveEffectiveScaleDenominator(configured);
            // After refresh the inspector must show the derived 50000 in a disabled denominator
            // box, with its label changed to the automatic-denominator caption.
            RefreshElementProperties();
            var autoViewScaleWorks = narrowMapDenominator == 100000
                && wideMapDenominator == 50000
                && ScaleDenominatorLabel.Text == "自动比例分母"
                && ScaleDenominatorTextBox.Text == "50000"
                && !ScaleDenominatorTextBox.IsEnabled;

            SelectComboTag(ScaleLabelPositionCombo, "Above");
            // A frequency of 20 with "Above" must show only the upper label row. The checkbox
            // changes that follow are read back without any commit call, so they must take effect
            // as soon as they are set.
            ScaleLabelFrequencyTextBox.Text = "20";
            CommitScaleBarProperties(true);
            var aboveVisibility = LayoutScaleLabelsAbove.Visibility;
            var belowVisibility = LayoutScaleLabelsBelow.Visibility;
            var aboveLabelCount = LayoutScaleLabelsAbove.Children.Count;
            var aboveLabelsVisible = aboveVisibility == Visibility.Visible
                && aboveLabelCount > 0
                && belowVisibility == Visibility.Collapsed;
            ScaleShowLabelsCheckBox.IsChecked = false;
            var labelsHidden = LayoutScaleLabelsAbove.Visibility == Visibility.Collapsed
                && LayoutScaleLabelsBelow.Visibility == Visibility.Collapsed;
            ScaleShowRatioCheckBox.IsChecked = false;
            var ratioHidden = LayoutScaleText.Visibility == Visibility.Collapsed;
            ScaleShowLabelsCheckBox.IsChecked = true;
            ScaleShowRatioCheckBox.IsChecked = true;
            SelectComboTag(ScaleLabelPositionCombo, "Below");
            ScaleLabelFrequencyTextBox.Text = "2";
            SelectComboTag(ScaleUnitCombo, "Auto");
            CommitScaleBarProperties(true);
            var labelModesWork = aboveLabelsVisible && labelsHidden && ratioHidden;
            // A segment value of 0.000001 is committed under SegmentValue sizing. The check after
            // saving expects the stored bar to be PhysicalLength with a segment value of about 0,
            // and the segment box to be read-only.
            SelectComboTag(ScaleSizingModeCombo, "SegmentValue");
            ScaleSegmentValueTextBox.Text = "0.000001";
            CommitScaleBarProperties(true);

            SaveDocument("已自动保存");
            FlushPendingSave();
            // A separate store opened on the same directory and source reads the file written by
            // FlushPendingSave, so the check tests what reached disk rather than memory.
            var storeAfterSegmentAuthority = new LayoutDocumentStore(
                Path.GetDirectoryName(_store.DocumentPath)!, _document.SourceIdentity, _document.SourcePath);
            storeAfterSegmentAuthority.Load();
            var persistedSegmentAuthority = storeAfterSegmentAuthority.GetActiveV2().Elements
                .Single(item => item.Id == "scale").ScaleBar!;
            RefreshElementProperties();
            var persistedSegmentAuthorityWorks = persistedSegmentAuthority.SizingMode == "PhysicalLength"
                && Math.Abs(persistedSegmentAuthority.SegmentValue) < 0.0000001
                && ScaleSegmentValueTextBox.IsReadOnly;

            // With the bar's source still MapFrame, switching the map to a manual 1:77777 must be
            // picked up by the bar's resolved denominator.
            map = FindV2Element("map")!;
            map.Map!.ScaleMode = "Manual";
            map.Map.ManualScaleDenominator = 77777;
            RefreshScaleBar();
            var manualSwitchingWorks = ResolveEffectiveScaleDenominator(FindV2Element("scale")!.ScaleBar!) == 77777;
            // A manual source at 1:50000 with 500-unit segments must keep its own scale when the
            // map viewport changes to 99999. The expected 151.18 px equals 40 mm × 96/25.4, and
            // the width must not change after the refresh.
            SelectComboTag(ScaleSourceCombo, "Manual");
            ScaleDenominatorTextBox.Text = "50000";
            SelectComboTag(ScaleSizingModeCombo, "SegmentValue");
            ScaleSegmentValueTextBox.Text = "500";
            CommitScaleBarProperties(true);
            configured = FindV2Element("scale")!.ScaleBar!;
            var authoritativeWidth = LayoutScaleBar.Width;
            map = FindV2Element("map")!;
            map.Map!.Viewport.ScaleDenominator = 99999;
            RefreshScaleBar();
            var authoritativeDenominatorWins = ResolveEffectiveScaleDenominator(configured) == 50000
                && Math.Abs(authoritativeWidth - 151.18110236220474) < 0.1
                && Math.Abs(LayoutScaleBar.Width - authoritativeWidth) < 0.1
                && LayoutScaleText.Text.Contains("50,000", StringComparison.Ordinal)
                && manualSwitchingWorks;
            // Expects the ratio to appear as a separate "scale-text" Text element whose content
            // shows the 50,000 denominator and which has its own custom view. The built-in ratio
            // text must stay collapsed while that element exists.
            var scaleViewElement = FindV2Element("scale-text");
            var savedViewIsBoundAndHidden = scaleViewElement is not null
                && scaleViewElement.Kind == "Text"
                && scaleViewElement.Text?.Content.Contains("50,000", StringComparison.Ordinal) == true
                && _customElementViews.ContainsKey("scale-text")
                && LayoutScaleText.Visibility == Visibility.Collapsed;
            // Removes every source of scale: the viewport is undefined and all denominators are
            // zero. The resolved denominator must then be 0, the bar must draw nothing and the
            // ratio text must show the placeholder.
            configured.ScaleSource = "MapFrame";
            map = FindV2Element("map")!;
            var unresolvedMap = map.Map!;
            unresolvedMap.Viewport.IsDefined = false;
            unresolvedMap.Viewport.ScaleDenominator = 0;
            unresolvedMap.ManualScaleDenominator = 0;
            unresolvedMap.ScaleMode = "MapFrame";
            RefreshScaleBar();
            var unresolvedPresentationWorks = ResolveEffectiveScaleDenominator(configured) == 0
                && LayoutScaleBar.Children.Count == 0
                && LayoutScaleText.Text == "1 : —";
            // Only an InvalidDataException sets this flag; if Validate accepts a bar bound to
            // "title" instead of the map, the flag stays false and the combined check fails.
            var missingMapBinding = false;
            try
            {
                // The V2→V1→V2 round trip gives a separate document, so the invalid binding never
                // touches _documentV2.
                var invalidDocument = LayoutDocumentV2Migration.FromV1(LayoutDocumentV2Migration.ToV1(_documentV2));
                invalidDocument.Elements.Single(item => item.Id == "scale").ScaleBar!.MapFrameId = "title";
                invalidDocument.Validate();
            }
            catch (InvalidDataException) { missingMapBinding = true; }
            // Validate must normalise values on this detached copy: the "Line" style becomes
            // "SingleLineTicks" and a label frequency of 99 is capped at 20. A 5 mm total length
            // must come through the merge with a V1 copy unchanged.
            var modelNormalizationDocument = LayoutDocumentV2Migration.FromV1(LayoutDocumentV2Migration.ToV1(_documentV2));
            var modelNormalizationBar = modelNormalizationDocument.Elements.Single(item => item.Id == "scale").ScaleBar!;
            modelNormalizationBar.Style = "Line";
            modelNormalizationBar.TotalLengthMm = 5;
            modelNormalizationBar.LabelFrequency = 99;
            modelNormalizationDocument.Validate();
            var restoredGenericDocument = LayoutDocumentV2Migration.MergeLegacyEdits(
                modelNormalizationDocument, LayoutDocumentV2Migration.ToV1(modelNormalizationDocument), false);
            var restoredGenericBar = restoredGenericDocument.Elements
                .Single(item => item.Id == "scale").ScaleBar!;
            var genericSchemaIsGuarded = modelNormalizationBar.Style == "SingleLineTicks"
                && modelNormalizationBar.LabelFrequency == 20
                && Math.Abs(restoredGenericBar.TotalLengthMm - 5) < 0.001;
            // Sets the state that is saved next: a manual 1:50000 source, a 40 mm physical length
            // and the Alternating style. _document is rebuilt from V2 first so that SaveDocument
            // works from current data.
            map.Map!.Viewport.ScaleDenominator = 25000;
            configured.ScaleSource = "Manual";
            configured.ManualScaleDenominator = 50000;
            configured.SizingMode = "PhysicalLength";
            configured.TotalLengthMm = 40;
            configured.Style = "Alternating";
            RefreshScaleBar();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            SaveDocument("已自动保存");
            FlushPendingSave();
            var storeAfterSave = new LayoutDocumentStore(Path.GetDirectoryName(_store.DocumentPath)!,
                _document.SourceIdentity, _document.SourcePath);
            storeAfterSave.Load();
            var persistedV2 = storeAfterSave.GetActiveV2().Elements.Single(item => item.Id == "scale").ScaleBar!;
            // Besides the values set just before, this check requires the values committed at the
            // start (divisions, colours, label font and format) to survive every later step and
            // the save.
            var persistedMatches = persistedV2.ScaleSource == "Manual"
                && persistedV2.ManualScaleDenominator == 50000
                && persistedV2.Unit == "Auto"
                && persistedV2.Style == "Alternating"
                && persistedV2.SizingMode == "PhysicalLength"
                && persistedV2.ShowLabels && !persistedV2.ShowRatioText && persistedV2.LabelFrequency == 2
                && persistedV2.LabelPosition == "Below"
                && persistedV2.MainDivisions == 4
                && persistedV2.SubDivisions == 2
                && Math.Abs(persistedV2.SegmentValue) < 0.001
                && Math.Abs(persistedV2.BarHeightMm - 4) < 0.001
                && Math.Abs(persistedV2.LineWidthMm - 0.5) < 0.001
                && persistedV2.PrimaryColor == "#FF0000"
                && persistedV2.SecondaryColor == "#FFFFFF"
                && persistedV2.LineColor == "#000000"
                && persistedV2.DecimalPlaces == 1
                && persistedV2.ThousandsSeparator
                && persistedV2.LabelStyle.FontFamily == "Microsoft YaHei UI"
                && Math.Abs(persistedV2.LabelStyle.FontSizePt - 10) < 0.001
                && persistedV2.LabelStyle.FontWeight == "Bold"
                && persistedV2.LabelStyle.Italic
                && persistedV2.LabelStyle.Color == "#003366"
                && Math.Abs(persistedV2.LabelStyle.CharacterSpacingPt - 0.5) < 0.001
                && Math.Abs(persistedV2.LabelStyle.LineSpacing - 1.3) < 0.001
                && Math.Abs(persistedV2.TotalLengthMm - 40) < 0.001;
            // Stays false when _recordManager is null, so the combined check fails in that setup.
            // The second control loads from the same storage root and must rebuild the inspector
            // text and a bar with 4 rectangles and 3 labels (frequency 2 over 4 divisions).
            var reopenedUiWorks = false;
            if (_recordManager is not null)
            {
                var reopened = new LayoutPageControl();
                reopened.UseStorageRootForSmoke(_recordManager.LayoutsRoot, _dataSourcePath, true);
                var reopenedBar = reopened.FindV2Element("scale")?.ScaleBar;
                reopened.SelectElement(reopened.LayoutScaleElement);
                reopened.RefreshElementProperties();
                reopened.RefreshScaleBar();
                reopenedUiWorks = reopenedBar?.ManualScaleDenominator == 50000
                    && reopened.ScaleDenominatorTextBox.Text == "50000"
                    && reopened.ScaleBarWidthTextBox.Text == "40"
                    && reopened.ScaleLabelFrequencyTextBox.Text == "2"
                    && reopened.ScalePrimaryColorTextBox.Text == "#FF0000"
                    && reopened.LayoutScaleBar.Children.OfType<Rectangle>().Count() == 4
                    && reopened.LayoutScaleLabelsBelow.Children.OfType<LayoutTextBlock>().Count() == 3;
            }
            SelectElement(LayoutScaleElement);
            RefreshElementProperties();
            SelectElementPropertyCategory("Ticks");
            // Only Enter is raised, with no explicit commit call, so the new line colour must
            // reach the model from the key handler alone.
            ScaleLineColorTextBox.Text = "#123456";
            var enter = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this)!,
                Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent };
            ScaleLineColorTextBox.RaiseEvent(enter);
            var enterCommitIsLive = FindV2Element("scale")!.ScaleBar!.LineColor == "#123456";
            ScaleBarWidthTextBox.BringIntoView();
            LayoutEditorRoot.UpdateLayout();
            ScaleBarWidthTextBox.Focus();
            Keyboard.Focus(ScaleBarWidthTextBox);
            // Focus is read before the width edit, showing that the text box keeps keyboard focus
            // after the previous commit.
            var focusSurvivesCommit = ScaleBarWidthTextBox.IsKeyboardFocusWithin;
            ScaleBarWidthTextBox.Text = "55";
            // Calls the Unloaded handler to simulate closing. The uncommitted 55 in the focused
            // box must then be saved into _store's active document.
            LayoutPageControl_Unloaded(this, new RoutedEventArgs());
            var persistedFocus = _store.GetActiveV2().Elements.Single(item => item.Id == "scale").ScaleBar!;
            var focusCommitWorks = focusSurvivesCommit && Math.Abs(persistedFocus.TotalLengthMm - 55) < 0.001;

            scale = FindV2Element("scale")!;
            // The third and fourth tuple items are treated as the bitmap's pixel width and height
            // for the whole page. Dividing by the page size in millimetres maps the element's
            // bounds to pixels, with the origin floored and the size rounded up.
            var metricsPage = LayoutDocumentV2Migration.GetPageMetrics(_document.PageSize, _document.Orientation);
            var pageWidthMm = metricsPage.Item1;
            var pageHeightMm = metricsPage.Item2;
            var bitmapScaleX = metricsPage.Item3;
            var bitmapScaleY = metricsPage.Item4;
            var scaleBarPixelBounds = new Int32Rect(
                (int)Math.Floor(scale.BoundsMm.X * bitmapScaleX / pageWidthMm),
                (int)Math.Floor(scale.BoundsMm.Y * bitmapScaleY / pageHeightMm),
                (int)Math.Ceiling(scale.BoundsMm.Width * bitmapScaleX / pageWidthMm),
                (int)Math.Ceiling(scale.BoundsMm.Height * bitmapScaleY / pageHeightMm));
            var exportsWork = true;
            // The reference red count comes from the first Alternating bitmap, not the current
            // state, so every export is compared with that image.
            var bitmapRedPixels = CountDominantRedPixels(bitmap, barBounds);
            foreach (var extension in new[] { ".png", ".jpg", ".tiff", ".bmp" })
            {
                // Each format is encoded, checked against the source pixel size and decoded again.
                // The red area must keep at least 45% of its pixels and its centre must stay
                // within 3 px. Looser difference thresholds are passed for lossy JPEG than for the
                // other formats.
                var package = EncodeLayoutBitmap(bitmap, extension, 92, "Zip");
                ValidateEncodedLayout(package, bitmap.PixelWidth, bitmap.PixelHeight);
                var decoded = DecodeLayoutBitmap(package);
                var exportFoundRed = TryFindDominantRedBounds(decoded, barBounds, out var exportRedBounds);
                var exportRedPixels = CountDominantRedPixels(decoded, barBounds);
                var expectedJpeg = extension == ".jpg";
                exportsWork &= package.Length > 0
                    && exportFoundRed
                    && exportRedPixels >= bitmapRedPixels * 0.45
                    && Math.Abs(exportRedBounds.X + exportRedBounds.Width / 2.0 - (redBounds.X + redBounds.Width / 2.0)) <= 3
                    && Math.Abs(exportRedBounds.Y + exportRedBounds.Height / 2.0 - (redBounds.Y + redBounds.Height / 2.0)) <= 3
                    && BitmapRegionsMostlyNear(
                        bitmap, decoded, barBounds,
                        expectedJpeg ? 28 : 2,
                        expectedJpeg ? 0.18 : 0.001);
            }
            // The first render (Alternating) and the double-line render must differ inside the
            // scale element's page region.
            var bitmapChanged = BitmapRegionsDiffer(bitmap, doubleBitmap, scaleBarPixelBounds);

            // All flags are tested together so the failure message can report each one, along with
            // label texts, sizes, focus and panel state to show which step failed.
            if (!(labelIsReadableDistance && stylePickerWorks && autoViewScaleWorks && authoritativeDenominatorWins && savedViewIsBoundAndHidden
                && unresolvedPresentationWorks && missingMapBinding && genericSchemaIsGuarded && unitLabelsWork && labelModesWork
                && promotionBehaviorWorks && stepperWorks && persistedSegmentAuthorityWorks && colorsWork && expansionWorks
                && zeroStroke && thinStroke && nearZeroChanges && persistedMatches && reopenedUiWorks
                && focusCommitWorks && enterCommitIsLive && exportsWork && bitmapChanged))
                throw new InvalidOperationException(
                    $"scale properties smoke failed: ui={labelIsReadableDistance}, " +
                    $"styles={stylePickerWorks}({singleLineCount}/{doubleLineCount}/{renderedStyleHashes.Count}), " +
                    $"autoViewScale={autoViewScaleWorks}, " +
                    $"authority={authoritativeDenominatorWins}, numericScale={savedViewIsBoundAndHidden}, unresolved={unresolvedPresentationWorks}, " +
                    $"binding={missingMapBinding}, model={genericSchemaIsGuarded}, " +
                    $"unit={unitLabelsWork}[{belowKilometerLabel}|{exactKilometerLabel}|{aboveKilometerLabel}|{meterLabel}|{kilometerLabel}|{plainMeterLabel}], " +
                    $"labels={labelModesWork}({aboveLabelsVisible}/{labelsHidden}/{ratioHidden};" +
                    $"above={aboveVisibility}/{aboveLabelCount}," +
                    $"below={belowVisibility}), " +
                    $"stepper={promotionBehaviorWorks}, resizeWidth={stepperWorks}, minimumSegment={persistedSegmentAuthorityWorks}, " +
                    $"segmentPixels={colorsWork}, bounds={expansionWorks}, " +
                    $"red={redBoundsFound}:{redBounds}, " +
                    $"expanded={expandedWidthMm:0.###}/{expandedHeightMm:0.###}mm " +
                    $"control={expandedScaleBarWidth:0.###}/{expandedScaleBarHeight:0.###} " +
                    $"content={expandedContentWidth:0.###}/{expandedContentHeight:0.###} " +
                    $"bar={LayoutScaleBar.Width:0.###}/{LayoutScaleBar.Height:0.###}, " +
                    $"lineWidth={zeroStroke}/{thinStroke}/{nearZeroChanges}, " +
                    $"persistence={persistedMatches}, " +
                    $"reopenedUi={reopenedUiWorks}, enter={enterCommitIsLive}, " +
                    $"focusClose={focusCommitWorks}, focus={ScaleBarWidthTextBox.IsKeyboardFocusWithin}, " +
                    $"tab={ElementPropertySectionTabs.SelectedIndex}, panel={ScaleElementProperties.Visibility}/{ScaleElementProperties.IsVisible}, " +
                    $"exports={exportsWork}, pixels={bitmapChanged}.");
            return true;
        }
        finally
        {
            // Elements are fetched again because the test changed them through several paths. The
            // snapshot objects themselves become the live values, so the restore needs no copying.
            scale = FindV2Element("scale")!;
            map = FindV2Element("map")!;
            scale.ScaleBar = scaleBarSnapshot;
            scale.BoundsMm = boundsSnapshot;
            scale.Visible = visibleSnapshot;
            map.Map = mapSnapshot;
            map.BoundsMm = mapBoundsSnapshot;
            // The V1 document, element bounds, common state and bar drawing are rebuilt from the
            // restored V2 data before the selection and panels are refreshed.
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyBounds(LayoutScaleElement, _document.ScaleElement,
                LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            ApplyCommonElementState("scale");
            RefreshScaleBar();
            _selectedElement = selectedBeforeSmoke;
            _selectedLayoutLayerKeys.Clear();
            // Refills the original set of selected layer keys, keeping their order from the saved
            // array.
            foreach (var key in selectedLayersBeforeSmoke) _selectedLayoutLayerKeys.Add(key);
            RefreshLayersPanel();
            RefreshElementProperties();
            UpdateSelectionAdorner();
            // The restored state is saved, then read back through a new store and compared field
            // by field with the snapshots, with 0.001 mm tolerance on the bounds.
            SaveDocument("已自动保存");
            FlushPendingSave();
            var reloaded = new LayoutDocumentStore(Path.GetDirectoryName(_store.DocumentPath)!,
                _document.SourceIdentity, _document.SourcePath);
            reloaded.Load();
            var restoredScale = reloaded.GetActiveV2().Elements.Single(item => item.Id == "scale");
            if (!ScaleBarsEquivalent(restoredScale.ScaleBar!, scaleBarSnapshot)
                || restoredScale.Visible != visibleSnapshot
                || Math.Abs(restoredScale.BoundsMm.X - boundsSnapshot.X) > 0.001
                || Math.Abs(restoredScale.BoundsMm.Y - boundsSnapshot.Y) > 0.001
                || Math.Abs(restoredScale.BoundsMm.Width - boundsSnapshot.Width) > 0.001
                || Math.Abs(restoredScale.BoundsMm.Height - boundsSnapshot.Height) > 0.001)
            {
                throw new InvalidOperationException("scale properties smoke failed to restore persisted state.");
            }
        }
    }
}
