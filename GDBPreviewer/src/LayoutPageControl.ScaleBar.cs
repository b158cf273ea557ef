/*
 * Renders the layout page's legend and scale bar from the layout document's element properties
 * into WPF grids and canvases. RefreshLegend turns each selected layer into one entry per class by
 * decoding the layer's stored symbology, then lays the entries out in equal columns. When the
 * legend has a fixed height with ellipsis overflow, it first measures every row to keep only what
 * fits, plus an ellipsis cell. RefreshScaleBar gets lengths and ground distances from
 * ResolveScaleBarRenderMetrics, draws blocks or line work, ticks and subdivision ticks, then
 * places distance labels and drops interior ones that would collide. Both methods clear their
 * target panels before rebuilding, so they can be called again after any property change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : System.Windows.Controls.UserControl
{
    // Legend and scale rendering methods

    private void RefreshLegend()
    {
        // Only a legend element that carries legend properties is rendered; otherwise the method
        // returns before clearing anything, so the existing children stay as they were.
        var legend = FindV2Element("legend");
        var properties = legend?.Legend;
        if (properties is null)
        {
            return;
        }

        legend!.Legend = properties;
        // A null item list is replaced with an empty one, so the expansion below never enumerates
        // null.
        properties.Items ??= [];
        LayoutLegendTitleText.Text = properties.Title;
        ApplyLegendTextStyle(LayoutLegendTitleText, properties.TitleStyle);
        LayoutLegendTitleText.Visibility = properties.ShowTitle ? Visibility.Visible : Visibility.Collapsed;
        // The title's bottom margin reuses the item spacing, so the gap under the title matches
        // the gap between entries; with the title hidden it is reset to zero.
        LayoutLegendTitleText.Margin = properties.ShowTitle
            ? new Thickness(0, 0, 0, properties.ItemSpacingMm * MmToDip)
            : new Thickness(0);
        // The grid is rebuilt from scratch on every refresh; row and column definitions are
        // cleared with the children so stale tracks do not remain.
        LegendItemsPanel.Children.Clear();
        LegendItemsPanel.RowDefinitions.Clear();
        LegendItemsPanel.ColumnDefinitions.Clear();
        // Visibility is filtered after expansion, and expanded class entries inherit their layer's
        // Visible flag.
        var allRenderableItems = ExpandLegendRenderItems(properties.Items).Where(item => item.Visible).ToArray();
        // Columns are clamped between 1 and the item count, so five items with Columns = 8 give 5
        // columns, and an empty legend still gets one column.
        var columns = Math.Clamp(properties.Columns, 1, Math.Max(1, allRenderableItems.Length));
        var truncated = false;
        var renderableItems = allRenderableItems;
        // Truncation applies only when the height is fixed, overflow is "Ellipsis" and the element
        // already has a finite positive height to measure against.
        if (!properties.AutoHeight
            && properties.Overflow == "Ellipsis"
            && double.IsFinite(LayoutLegendElement.Height)
            && LayoutLegendElement.Height > 0)
        {
            // Space for content excludes padding and border on both sides; width is kept at least
            // 1 so measuring never uses zero width, while height may fall to 0.
            var availableWidth = Math.Max(
                1,
                LayoutLegendElement.Width
                    - LayoutLegendElement.Padding.Left - LayoutLegendElement.Padding.Right
                    - LayoutLegendElement.BorderThickness.Left - LayoutLegendElement.BorderThickness.Right);
            var availableHeight = Math.Max(
                0,
                LayoutLegendElement.Height
                    - LayoutLegendElement.Padding.Top - LayoutLegendElement.Padding.Bottom
                    - LayoutLegendElement.BorderThickness.Top - LayoutLegendElement.BorderThickness.Bottom);
            if (properties.ShowTitle)
            {
                // The title is measured at the real width so that its wrapped height, plus its
                // bottom margin, is subtracted from the space left for items.
                LayoutLegendTitleText.Measure(new Size(availableWidth, double.PositiveInfinity));
                availableHeight -= LayoutLegendTitleText.DesiredSize.Height + LayoutLegendTitleText.Margin.Bottom;
            }

            // Each column's width is the inner width minus the gaps between columns, divided
            // evenly; for example, 200 DIP with 3 columns and 4 DIP gaps gives (200 - 8) / 3 = 64
            // DIP.
            var columnWidth = Math.Max(1, ((availableWidth - Math.Max(0, columns - 1) * properties.ColumnSpacingMm * MmToDip) / columns));
            var measuredRows = allRenderableItems.Length == 0
                ? 0
                : (int)Math.Ceiling(allRenderableItems.Length / (double)columns);
            // Every row is measured with all items in place and takes the height of its tallest
            // cell, because row heights decide how many whole rows fit.
            var rowHeights = new double[measuredRows];
            for (var index = 0; index < allRenderableItems.Length; index++)
            {
                var row = index / columns;
                // Measurement cells come from the same helper with the same row count as the real
                // cells so their heights match, but they are never added to the panel.
                var measuredItem = CreateLegendItemRow(allRenderableItems[index], properties, MmToDip, row, index % columns, columns, measuredRows);
                measuredItem.Measure(new Size(columnWidth, double.PositiveInfinity));
                rowHeights[row] = Math.Max(rowHeights[row], measuredItem.DesiredSize.Height);
            }

            var visibleRows = 0;
            double usedHeight = 0;
            foreach (var rowHeight in rowHeights)
            {
                // Rows are accepted from the top until one would exceed the remaining height, with
                // a 0.01 DIP tolerance for rounding; a zero-height row also stops the count.
                if (rowHeight <= 0 || usedHeight + rowHeight > availableHeight + 0.01)
                {
                    break;
                }

                usedHeight += rowHeight;
                visibleRows++;
            }

            // When fewer items fit than exist, the last visible slot goes to the ellipsis: with 3
            // columns and 2 fitting rows, 6 slots give 5 items plus the ellipsis. If no row fits,
            // nothing is kept and no ellipsis is shown.
            var visibleItemCount = visibleRows * columns;
            if (visibleItemCount < allRenderableItems.Length)
            {
                truncated = visibleItemCount > 0;
                var reservedEllipsisSlot = Math.Max(0, visibleItemCount - 1);
                renderableItems = allRenderableItems.Take(reservedEllipsisSlot).ToArray();
            }
        }

        // Columns share the width equally as star tracks, while rows size to their content.
        for (var column = 0; column < columns; column++)
        {
            LegendItemsPanel.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        }

        // The row count includes the ellipsis cell; after truncation it equals the number of rows
        // that fit, because the ellipsis takes the last slot.
        var visualItemCount = renderableItems.Length + (truncated ? 1 : 0);
        var rows = visualItemCount == 0 ? 0 : (int)Math.Ceiling(visualItemCount / (double)columns);
        for (var row = 0; row < rows; row++)
        {
            LegendItemsPanel.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
        }

        for (var index = 0; index < renderableItems.Length; index++)
        {
            var item = renderableItems[index];
            var row = index / columns;
            var column = index % columns;
            // Items fill the grid row by row, so index 4 in 3 columns lands at row 1, column 1.
            var itemGrid = CreateLegendItemRow(item, properties, MmToDip, row, column, columns, rows);
            LegendItemsPanel.Children.Add(itemGrid);
        }

        if (truncated)
        {
            var index = renderableItems.Length;
            // The ellipsis goes in the cell after the last kept item and uses the item text style,
            // with wrapping and trimming off so the single character is never cut.
            var ellipsis = new LayoutTextBlock
            {
                Text = "…",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaximumLines = 1,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.None
            };
            ApplyLegendTextStyle(ellipsis, properties.ItemStyle);
            Grid.SetRow(ellipsis, index / columns);
            Grid.SetColumn(ellipsis, index % columns);
            LegendItemsPanel.Children.Add(ellipsis);
        }

        // With auto height, the element is resized to its content, measured at the current inner
        // width with unbounded height.
        if (properties.AutoHeight && double.IsFinite(LayoutLegendElement.Width) && LayoutLegendElement.Width > 0)
        {
            var innerWidth = Math.Max(
                1,
                LayoutLegendElement.Width
                    - LayoutLegendElement.Padding.Left - LayoutLegendElement.Padding.Right
                    - LayoutLegendElement.BorderThickness.Left - LayoutLegendElement.BorderThickness.Right);
            // Both grids are invalidated first because their children changed, and a cached
            // measure could still report the old size.
            LegendItemsPanel.InvalidateMeasure();
            LegendContentGrid.InvalidateMeasure();
            LegendContentGrid.Measure(new Size(innerWidth, double.PositiveInfinity));
            // The element is never made shorter than the minimum size reported for legends.
            var minimumHeight = GetMinimumElementSize("legend").Item2;
            var outerHeight = Math.Max(minimumHeight, LegendContentGrid.DesiredSize.Height
                + LayoutLegendElement.Padding.Top + LayoutLegendElement.Padding.Bottom
                + LayoutLegendElement.BorderThickness.Top + LayoutLegendElement.BorderThickness.Bottom);
            // The new height is written to the view, to the element bounds in millimetres and to
            // _document's legend element so the three agree.
            LayoutLegendElement.Height = outerHeight;
            legend.BoundsMm.Height = outerHeight / MmToDip;
            _document.LegendElement.Height = outerHeight;
        }
    }

    /// <summary>
    /// Lazily expands each selected layer into one entry per symbology class. The selected entry
    /// itself is passed through when the layer is not in the map reference, has no stored
    /// symbology, fails to decode or yields no classes.
    /// </summary>
    private IEnumerable<LayoutLegendItemV2> ExpandLegendRenderItems(IEnumerable<LayoutLegendItemV2> selectedLayers)
    {
        foreach (var selected in selectedLayers)
        {
            // A layer matches on source reference id and stable layer id together, compared
            // ordinally; if several match, the first wins.
            var referenceLayer = _documentV2.MapReference.Layers.FirstOrDefault(candidate =>
                string.Equals(candidate.SourceReferenceId, selected.SourceReferenceId, StringComparison.Ordinal)
                && string.Equals(candidate.StableLayerId, selected.StableLayerId, StringComparison.Ordinal));
            if (referenceLayer is null || string.IsNullOrWhiteSpace(referenceLayer.SymbologyJsonBase64))
            {
                yield return selected;
                continue;
            }

            if (!TryDecodeLayerSymbology(referenceLayer, out var document))
            {
                yield return selected;
                continue;
            }

            var classes = ExtractLegendClasses(document.Renderer);
            if (classes.Count == 0)
            {
                yield return selected;
                continue;
            }

            foreach (var renderItem in classes)
            {
                // Generated entries keep the layer's ids and visibility. Their name is the class
                // label, or the layer's cached name for unlabeled classes such as a single symbol,
                // and they add the symbol's primary colour and a rendered legend bitmap.
                yield return new LayoutLegendItemV2
                {
                    SourceReferenceId = selected.SourceReferenceId,
                    StableLayerId = selected.StableLayerId,
                    Visible = selected.Visible,
                    CachedName = string.IsNullOrWhiteSpace(renderItem.Label) ? selected.CachedName : renderItem.Label,
                    CachedColor = renderItem.Symbol.PrimaryColor(),
                    CachedSymbolPngBase64 = SymbologySystem.CreateLegendBitmapBase64(renderItem.Symbol)
                };
            }
        }
    }

    /// <summary>
    /// Symbology is stored as Base64-encoded serialized bytes. Any failure, whether bad Base64 or
    /// deserialization, is logged with the layer name and returned as false instead of thrown.
    /// </summary>
    private static bool TryDecodeLayerSymbology(LayoutMapLayerReferenceV1 layer, out PrestyleDocument document)
    {
        try
        {
            document = PrestyleSerializer.Deserialize(Convert.FromBase64String(layer.SymbologyJsonBase64));
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"布局图例分类展开失败：layer={layer.LayerName}，{ex.Message}");
            // On failure the out value is null and must not be used.
            document = null!;
            return false;
        }
    }

    /// <summary>
    /// Maps each renderer kind to ordered label and symbol pairs. A single symbol gives one
    /// unlabeled entry. Unique values use the label or else the raw value, then an optional
    /// fallback symbol under a fixed label. Classified ranges use the label or else "lower – upper"
    /// in general format, such as 0 – 100. Dictionary rules use their labels, plus an optional
    /// default symbol. Unknown renderers yield nothing, so the caller keeps the plain layer entry.
    /// </summary>
    private static IReadOnlyList<(string Label, SymbolDefinition Symbol)> ExtractLegendClasses(PrestyleRendererDefinition renderer)
    {
        return renderer switch
        {
            SingleSymbolRendererDefinition single => [(string.Empty, single.Symbol)],
            UniqueValueRendererDefinition unique => unique.Items
                .Select(item => (string.IsNullOrWhiteSpace(item.Label) ? string.Join(unique.FieldSeparator, item.Values.Select(v => v ?? "<空值>")) : item.Label, item.Symbol))
                .Concat(unique.OtherSymbol is null ? [] : [("其他值", unique.OtherSymbol)])
                .ToArray(),
            ClassifiedRendererDefinition classified => classified.Classes
                .Select(item => ($"{(string.IsNullOrWhiteSpace(item.Label) ? $"{item.LowerBound:G} – {item.UpperBound:G}" : item.Label)}", item.Symbol))
                .ToArray(),
            DictionaryRendererDefinition dictionary => dictionary.Rules
                .Select(rule => (rule.Label, rule.Symbol))
                .Concat(dictionary.DefaultSymbol is null ? [] : [("默认", dictionary.DefaultSymbol)])
                .ToArray(),
            _ => []
        };
    }

    private void RefreshScaleBar()
    {
        var scaleBar = FindV2Element("scale");
        var properties = scaleBar?.ScaleBar;
        if (scaleBar is null || properties is null) return;

        // The effective denominator drives both the ratio text and the metrics. Zero or less means
        // no usable scale, which skips drawing but still refreshes the texts and bounds.
        var denominator = ResolveEffectiveScaleDenominator(properties);

        int divisions = Math.Max(1, properties.MainDivisions);
        // The metrics fix the rendered bar length in millimetres and the ground distance it stands
        // for; every x position below comes from totalMm, so the bar, ticks and labels stay
        // aligned.
        var metrics = ResolveScaleBarRenderMetrics(properties, denominator);
        var realWorldTotalMeters = metrics.TotalGroundMeters;
        var totalMm = metrics.RenderedLengthMm;
        var segmentWidth = totalMm * MmToDip / divisions;
        // Bar height is floored at 0.1 mm so shapes never get zero height.
        var barHeight = Math.Max(0.1, properties.BarHeightMm) * MmToDip;
        LayoutScaleBar.Width = totalMm * MmToDip;
        LayoutScaleBar.Height = barHeight;
        LayoutScaleLabelsAbove.Width = totalMm * MmToDip;
        LayoutScaleLabelsBelow.Width = totalMm * MmToDip;

        // Point size converts to DIP at 96/72, so 9 pt becomes 12 DIP. The label strip height adds
        // 4 DIP to the line height and is never below 14 DIP, so a line spacing of 1.2 gives 18.4.
        var labelFontSizeDip = properties.LabelStyle.FontSizePt * 96 / 72;
        const double labelGapDip = 4;

        var labelHeight = Math.Max(14, labelFontSizeDip * properties.LabelStyle.LineSpacing + 4);
        LayoutScaleLabelsAbove.Height = labelHeight;
        LayoutScaleLabelsBelow.Height = labelHeight;
        LayoutScaleBar.Children.Clear();
        LayoutScaleLabelsAbove.Children.Clear();
        LayoutScaleLabelsBelow.Children.Clear();
        ApplyLegendTextStyle(LayoutScaleText, properties.LabelStyle);
        LayoutScaleText.Text = denominator > 0 ? $"1 : {denominator:N0}" : "1 : —";
        LayoutScaleText.Visibility = properties.ShowRatioText ? Visibility.Visible : Visibility.Collapsed;
        RefreshNumericScale(denominator);
        // Only one label strip is shown, chosen by LabelPosition; any other value hides both.
        LayoutScaleLabelsAbove.Visibility = properties.ShowLabels && properties.LabelPosition == "Above" ? Visibility.Visible : Visibility.Collapsed;
        LayoutScaleLabelsBelow.Visibility = properties.ShowLabels && properties.LabelPosition == "Below" ? Visibility.Visible : Visibility.Collapsed;
        // Without a scale or a ground length nothing is drawn, but the bounds are still updated
        // after the canvases were cleared.
        if (denominator <= 0 || realWorldTotalMeters <= 0) { EnsureScaleBarBounds(scaleBar); return; }
        var primary = new SolidColorBrush(ParseColor(properties.PrimaryColor));
        var secondary = new SolidColorBrush(ParseColor(properties.SecondaryColor));
        var line = new SolidColorBrush(ParseColor(properties.LineColor));
        var lineThickness = Math.Max(0, properties.LineWidthMm * MmToDip);
        var divisionWidthPoint = totalMm * MmToDip / divisions;
        var subDivisions = Math.Max(1, properties.SubDivisions);

        // Block styles draw one rectangle per division and skip the main ticks later; all other
        // styles draw line work.
        bool isBlockStyle = properties.Style is "Alternating" or "AlternatingReverse" or "DualBand" or "HollowBlocks" or "SolidBlocks" or "CenterBlocks";
        if (isBlockStyle)
        {
            for (var i = 0; i < divisions; i++)
            {
                // Even divisions take the primary fill and odd ones the secondary, swapped for
                // AlternatingReverse. SolidBlocks fills all with primary, HollowBlocks leaves even
                // ones transparent, and CenterBlocks uses a half-height band offset by a quarter
                // of the bar height.
                var isEvenSegment = i % 2 == 0;
                if (properties.Style == "AlternatingReverse") isEvenSegment = !isEvenSegment;

                double yOffset = properties.Style == "CenterBlocks" ? barHeight * 0.25 : 0;
                double rectHeight = properties.Style == "CenterBlocks" ? barHeight * 0.5 : barHeight;

                var rect = new Rectangle
                {
                    Width = divisionWidthPoint,
                    Height = rectHeight,
                    Fill = properties.Style == "SolidBlocks" ? primary :
                        (properties.Style == "HollowBlocks" ? (isEvenSegment ? Brushes.Transparent : secondary) :
                        (isEvenSegment ? primary : secondary)),
                    Stroke = line,
                    StrokeThickness = lineThickness
                };

                Canvas.SetLeft(rect, i * divisionWidthPoint);
                Canvas.SetTop(rect, yOffset);
                LayoutScaleBar.Children.Add(rect);

                // DualBand shrinks the first rectangle to the top half and adds a bottom-half
                // rectangle with the opposite fill, giving a checkerboard across two bands.
                if (properties.Style == "DualBand")
                {
                    rect.Height = barHeight / 2;
                    var hit = new Rectangle
                    {
                        Width = divisionWidthPoint,
                        Height = barHeight / 2,
                        Fill = isEvenSegment ? secondary : primary,
                        Stroke = line,
                        StrokeThickness = lineThickness
                    };
                    Canvas.SetLeft(hit, i * divisionWidthPoint);
                    Canvas.SetTop(hit, barHeight / 2);
                    LayoutScaleBar.Children.Add(hit);
                }
            }
        }
        else
        {
            // 绘制水平的参考线基底
            double lineY = properties.Style is "DoubleLineTicks" or "Railroad" or "Ladder" ? lineThickness / 2 : (properties.Style == "OffsetTicks" ? barHeight * 0.35 : barHeight / 2);
            // The baseline sits at the top edge for double-line styles, inset by half the stroke
            // so it is not clipped. It sits at 35% of the height for OffsetTicks and at mid-height
            // otherwise; double-line styles also get a matching line at the bottom edge.
            AddScaleLine(0, lineY, totalMm * MmToDip, lineY, line, lineThickness);
            if (properties.Style is "DoubleLineTicks" or "Railroad" or "Ladder")
            {
                AddScaleLine(0, barHeight - lineThickness / 2, totalMm * MmToDip, barHeight - lineThickness / 2, line, lineThickness);
            }
            if (properties.Style == "RatioRail")
            {
                for (var i = 0; i <= divisions; i++)
                {
                    // RatioRail adds a dot at every division boundary, divisions + 1 in total, at
                    // least 3 DIP wide and centred on the baseline.
                    var dot = new Ellipse { Width = Math.Max(lineThickness * 3, 3), Height = Math.Max(lineThickness * 3, 3), Fill = primary };
                    Canvas.SetLeft(dot, i * divisionWidthPoint - dot.Width / 2);
                    Canvas.SetTop(dot, lineY - dot.Height / 2);
                    LayoutScaleBar.Children.Add(dot);
                }
            }
            if (properties.Style == "SteppedLine")
            {
                for (int i = 0; i < divisions; i++)
                {
                    // SteppedLine alternates segments between a quarter and three quarters of the
                    // bar height.
                    double stepY = i % 2 == 0 ? barHeight * 0.25 : barHeight * 0.75;
                    AddScaleLine(i * divisionWidthPoint, stepY, (i + 1) * divisionWidthPoint, stepY, line, lineThickness);
                }
            }
        }

        // Runs divisions + 1 times so both ends get a tick; subdivision ticks are added only
        // within the first divisions segments.
        for (var i = 0; i <= divisions; i++)
        {
            var x = i * divisionWidthPoint;

            if (!isBlockStyle)
            {
                // Where a tick starts depends on the style. End ticks of Bracket, EndCaps and
                // MinimalHairline reach higher than interior ones, OffsetTicks alternate full and
                // half ticks, and styles not listed span the full height. SplitZero shortens every
                // tick after the first so it ends at three quarters of the height.
                double tickY1 = properties.Style switch
                {
                    "Bracket" when i == 0 || i == divisions => barHeight * 0.15,
                    "Bracket" => barHeight * 0.5,
                    "EndCaps" when i == 0 || i == divisions => 0,
                    "EndCaps" => barHeight * 0.35,
                    "MinimalHairline" when i == 0 || i == divisions => barHeight * 0.2,
                    "MinimalHairline" => barHeight * 0.5,
                    "OffsetTicks" when i % 2 == 0 => 0,
                    "OffsetTicks" => barHeight * 0.5,
                    "MetricCompact" => barHeight * 0.25,
                    _ => 0
                };

                double tickY2 = properties.Style == "SplitZero" && i > 0 ? barHeight * 0.75 : barHeight;
                AddScaleLine(x, tickY1, x, tickY2, line, lineThickness);
            }

            // Subdivision ticks split each division into SubDivisions parts, so 4 gives ticks at
            // 1/4, 2/4 and 3/4 of the width, drawn at three-quarter stroke. They start at
            // mid-height for the lighter styles and at the top otherwise, and block styles get
            // them too.
            if (i < divisions && properties.SubDivisions > 1)
            {
                for (var j = 1; j < subDivisions; j++)
                {
                    var subX = x + divisionWidthPoint * j / subDivisions;
                    double subY1 = properties.Style is "SingleLineTicks" or "MetricCompact" or "MinimalHairline" or "SplitZero" ? barHeight / 2 : 0;
                    AddScaleLine(subX, subY1, subX, barHeight, line, lineThickness * 0.75);
                }
            }

        }

        var targetLabels = properties.LabelPosition == "Below" ? LayoutScaleLabelsBelow : LayoutScaleLabelsAbove;

        if (properties.ShowLabels)
        {
            var unitMeters = metrics.UnitMeters;
            var unitLabel = metrics.UnitLabel;
            var segmentGroundMeters = metrics.SegmentGroundMeters;

            var candidates = new List<(int Index, LayoutTextBlock Label, double LeftDip, double RightDip)>();
            for (var i = 0; i <= divisions; i++)
            {
                // Labels go at both ends and at every LabelFrequency-th boundary.
                if (i == 0 || i == divisions || i % properties.LabelFrequency == 0)
                {
                    // Each value is the ground distance at that boundary in display units, so with
                    // 500 m segments and a km unit, boundary 3 shows 1.5. Only the last label
                    // carries the unit text.
                    var labelValue = segmentGroundMeters * i / unitMeters;
                    // The format is N for grouped thousands or F otherwise, with the clamped
                    // decimal count, and it is applied in the current culture.
                    var format = (properties.ThousandsSeparator ? "N" : "F") + metrics.DecimalPlaces.ToString(CultureInfo.InvariantCulture);
                    var labelText = labelValue.ToString(format, CultureInfo.CurrentCulture);
                    if (i == divisions)
                        labelText += " " + unitLabel;

                    var text = new LayoutTextBlock { Text = labelText };
                    ApplyLegendTextStyle(text, properties.LabelStyle);
                    text.Measure(new Size(double.PositiveInfinity, labelHeight));
                    // Each label is centred on its boundary, then clamped into the bar's width so
                    // end labels do not hang past either edge; a label wider than the bar is
                    // pinned at 0.
                    var rawLeft = i * segmentWidth - text.DesiredSize.Width / 2;
                    var left = Math.Clamp(rawLeft, 0, Math.Max(
                        0,
                        totalMm * MmToDip - text.DesiredSize.Width));
                    candidates.Add((i, text, left, left + text.DesiredSize.Width));
                }
            }

            if (candidates.Count > 0)
            {
                // This holds the left edge of the final label, so an interior label must end at
                // least labelGapDip before it.
                var lastRight = candidates[^1].LeftDip;
                double previousRight = double.NegativeInfinity;
                // 首尾标签始终保留，其余标签避免区间重叠或相交。
                foreach (var candidate in candidates)
                {
                    // Candidates are in boundary order, so one greedy pass keeps an interior label
                    // only if it starts the gap past the previously kept label's right edge. Every
                    // kept label, the end labels included, moves that edge forward.
                    var mandatory = candidate.Index == 0 || candidate.Index == divisions;
                    var insideBody = mandatory || candidate.RightDip + labelGapDip <= lastRight;
                    var separated = mandatory || candidate.LeftDip >= previousRight + labelGapDip;
                    if (!mandatory && (!insideBody || !separated))
                    {
                        continue;
                    }

                    Canvas.SetLeft(candidate.Label, candidate.LeftDip);
                    Canvas.SetTop(candidate.Label, 0);
                    targetLabels.Children.Add(candidate.Label);
                    previousRight = candidate.RightDip;
                }
            }
        }

        // Bounds are refreshed after all drawing, on this path as on the early exit, so they
        // reflect the new bar and label sizes.
        EnsureScaleBarBounds(scaleBar);

        // Every line goes onto the bar canvas with device pixel snapping, which keeps thin strokes
        // crisp.
        void AddScaleLine(double x1, double y1, double x2, double y2, Brush stroke, double thickness)
        {
            LayoutScaleBar.Children.Add(new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = stroke,
                StrokeThickness = thickness,
                SnapsToDevicePixels = true
            });
        }
    }

    /// <summary>
    /// Copies the ratio text to the scale-text element in up to three places: the element model's
    /// content, a custom element with the same id if one exists, and its displayed text block if a
    /// view is registered for that id.
    /// </summary>
    private void RefreshNumericScale(long denominator)
    {
        var text = FindV2Element("scale-text");
        if (text?.Text is null)
        {
            return;
        }
        var value = denominator > 0 ? $"1 : {denominator:N0}" : "1 : —";
        text.Text.Content = value;
        text.Text.ResolvedContent = string.Empty;
        var legacy = FindCustomElement("scale-text");
        if (legacy is not null)
        {
            legacy.Text = value;
        }
        if (_customElementViews.TryGetValue("scale-text", out var border)
            && border.Child is LayoutTextBlock textBlock)
        {
            textBlock.Text = value;
            ApplyLegendTextStyle(textBlock, text.Text);
        }
    }

    /// <summary>
    /// Computes the bar's rendered length, ground distances, display unit and decimal count from
    /// the scale bar properties and scale; the configured length is first clamped to 0.1–10,000 mm.
    /// </summary>
    private static ScaleBarRenderMetrics ResolveScaleBarRenderMetrics(
        LayoutScaleBarPropertiesV2 scaleBar,
        long denominator)
    {
        var divisions = Math.Max(1, scaleBar.MainDivisions);
        var configuredLengthMm = Math.Clamp(scaleBar.TotalLengthMm, 0.1, 10_000);
        // Without a usable scale, it returns the configured length with zero ground distances,
        // metres as the unit and a non-negative decimal count.
        if (denominator <= 0)
        {
            return new ScaleBarRenderMetrics(configuredLengthMm, 0, 0, 1, "m", Math.Max(0, scaleBar.DecimalPlaces));
        }

        // In SegmentValue mode, a positive finite value is taken as metres per division. Otherwise
        // the configured length's ground distance is split evenly, so 100 mm at 1:25,000 over 4
        // divisions gives 100 × 25000 / 1000 / 4 = 625 m per division.
        var segmentGroundMeters = string.Equals(scaleBar.SizingMode, "SegmentValue", StringComparison.Ordinal)
            && double.IsFinite(scaleBar.SegmentValue)
            && scaleBar.SegmentValue > 0
                ? scaleBar.SegmentValue
                : configuredLengthMm * denominator / 1000d / divisions;
        var totalGroundMeters = segmentGroundMeters * divisions;
        var physicalLength = string.Equals(scaleBar.SizingMode, "PhysicalLength", StringComparison.Ordinal);
        // A ground distance that needs more than the configured length at this scale has its
        // segment value rounded down to fit.
        if (!physicalLength && totalGroundMeters * 1000d / denominator > configuredLengthMm)
        {
            segmentGroundMeters = NiceScaleValueFloor(configuredLengthMm * denominator / 1000d / divisions);
            totalGroundMeters = segmentGroundMeters * divisions;
        }
        // PhysicalLength keeps the configured length. Other modes draw the length the ground
        // distance needs at this scale, clamped between 0.1 mm and the configured length, so 4
        // segments of 500 m at 1:25,000 give 80 mm.
        var renderedLengthMm = physicalLength
            ? configuredLengthMm
            : Math.Clamp(totalGroundMeters * 1000d / denominator, 0.1, configuredLengthMm);
        // The label is "km" only when the resolved unit is exactly 1000 m, and "m" otherwise;
        // decimals are clamped to 0–6.
        var unitMeters = ResolveScaleUnitMeters(scaleBar.Unit, totalGroundMeters);
        return new ScaleBarRenderMetrics(
            renderedLengthMm,
            segmentGroundMeters,
            totalGroundMeters,
            unitMeters,
            unitMeters == 1000d ? "km" : "m",
            Math.Clamp(scaleBar.DecimalPlaces, 0, 6));
    }

    /// <summary>
    /// Rounds a positive value down to 1, 2, 2.5 or 5 times a power of ten. For 3700 the power is
    /// 1000 and the fraction 3.7, which gives 2500; non-finite or non-positive input gives 0.
    /// </summary>
    private static double NiceScaleValueFloor(double value)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            return 0;
        }

        var power = Math.Pow(10, Math.Floor(Math.Log10(value)));
        var fraction = value / power;
        var nice = fraction >= 5 ? 5
            : fraction >= 2.5 ? 2.5
            : fraction >= 2 ? 2
            : 1;
        return nice * power;
    }

    /// <summary>
    /// Measures each label at unbounded size, sorts by left edge and compares each label only with
    /// the one before it. It returns false if a label starts more than 0.1 DIP before its neighbour
    /// ends, so touching labels pass.
    /// </summary>
    private static bool ScaleLabelsDoNotOverlap(Canvas labels)
    {
        var items = labels.Children
            .OfType<LayoutTextBlock>()
            .Select(label =>
            {
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var left = Canvas.GetLeft(label);
                return (Left: left, Right: left + label.DesiredSize.Width);
            })
            .OrderBy(item => item.Left)
            .ToArray();
        for (var index = 1; index < items.Length; index++)
        {
            if (items[index].Left < items[index - 1].Right - 0.1)
            {
                return false;
            }
        }

        return true;
    }
}
