/*
 * Sizes and renders the print-layout elements of the page (scale bar, legend rows, markers,
 * shapes, text boxes and north arrow) and switches the map frame between a static image and hosted
 * live content. Geometry is kept in millimetres in the V2 layout document and turned into WPF
 * device-independent pixels through DipPerMm; point sizes use 96/72. The scale-bar and north-arrow
 * helpers resolve their numbers from the V2 map element they reference. The custom-element and
 * map-frame code also refreshes the V1 document derived from V2, the view dictionary, the canvas
 * children and the _mapFrameActive flag that the size-change handlers read.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Shapes;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    /// <summary>
    /// Grows the scale bar's stored height so its content fits, then pushes the new bounds to the
    /// on-canvas view. It never shrinks the element.
    /// </summary>
    private void EnsureScaleBarBounds(LayoutElementV2 element)
    {
        // Drops any cached desired size so the measure below reflects the current content rather
        // than a stale result.
        LayoutScaleContent.InvalidateMeasure();
        // Measuring against infinite space yields the content's natural, unconstrained height.
        LayoutScaleContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Despite its name, horizontalChromeDip sums the top and bottom padding and border, which
        // is the vertical overhead around the content.
        var horizontalChromeDip = LayoutScaleElement.Padding.Top + LayoutScaleElement.Padding.Bottom
            + LayoutScaleElement.BorderThickness.Top + LayoutScaleElement.BorderThickness.Bottom;
        var requiredHeightMm = (LayoutScaleContent.DesiredSize.Height + horizontalChromeDip) / DipPerMm;
        // The 0.001 mm tolerance stops rounding noise from rewriting the document when the height
        // already fits.
        if (element.BoundsMm.Height + 0.001 >= requiredHeightMm)
        {
            return;
        }

        element.BoundsMm.Height = Math.Max(element.BoundsMm.Height, requiredHeightMm);
        // The V1 document is rebuilt from V2 after the change so that ApplyBounds reads the new
        // height from _document.ScaleElement.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2!);
        ApplyBounds(LayoutScaleElement, _document.ScaleElement, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
    }

    /// <summary>
    /// Returns the scale denominator (N in 1:N) for a scale bar, where 0 means unknown. The order
    /// of checks is: manual scale on the bar, a manual scale on the map frame, a value computed
    /// from the viewport, and finally the viewport's stored denominator.
    /// </summary>
    private long ResolveEffectiveScaleDenominator(LayoutScaleBarPropertiesV2 scaleBar)
    {
        if (scaleBar.ScaleSource == "Manual")
        {
            // Negative manual values are treated as 0.
            return Math.Max(0, scaleBar.ManualScaleDenominator);
        }

        // The map frame is matched by both Id and Kind, so an Id that points at a non-map element
        // yields no scale.
        var map = _documentV2!.Elements
            .FirstOrDefault(item => item.Id == scaleBar.MapFrameId && item.Kind == "Map");
        var mapProperties = map?.Map;
        if (mapProperties is null)
        {
            return 0;
        }

        if (mapProperties.ScaleMode == "Manual" && mapProperties.ManualScaleDenominator > 0)
        {
            return mapProperties.ManualScaleDenominator;
        }

        // Worked example: a viewport 5000 map units wide, 1 map unit per metre, and a frame 200 mm
        // wide (0.2 m) give 5000 / 1 / 0.2 = 25000, so the scale is 1:25000.
        var viewportWidth = mapProperties.Viewport.MaxX - mapProperties.Viewport.MinX;
        // BoundsMm is in millimetres, so dividing by 1000 gives the printed frame width in metres.
        var mapWidthMeters = map!.BoundsMm.Width / 1000;
        if (mapProperties.Viewport.IsDefined
            && double.IsFinite(viewportWidth)
            && viewportWidth > 0
            && double.IsFinite(mapProperties.Viewport.MapUnitsPerMeter)
            && mapProperties.Viewport.MapUnitsPerMeter > 0
            && double.IsFinite(mapWidthMeters)
            && mapWidthMeters > 0)
        {
            var groundMetersPerMapMeter = viewportWidth / mapProperties.Viewport.MapUnitsPerMeter / mapWidthMeters;
            if (double.IsFinite(groundMetersPerMapMeter) && groundMetersPerMapMeter > 0)
            {
                // The rounded ratio is clamped to 1..1e10 so that the cast to long cannot overflow
                // and never returns 0 on this path.
                return (long)Math.Clamp(
                    Math.Round(groundMetersPerMapMeter), 1, 1e10);
            }
        }

        // Reached when the viewport is undefined, degenerate or non-finite, or when the computed
        // ratio is unusable.
        return Math.Max(0, mapProperties.Viewport.ScaleDenominator);
    }

    /// <summary>
    /// Picks the length of one scale-bar unit in metres. Any unit other than Kilometer or Meter is
    /// chosen automatically: a total of 2500 ground metres gives 1000, and a total of 800 gives 1.
    /// </summary>
    private static double ResolveScaleUnitMeters(string unit, double totalGroundMeters)
    {
        return unit switch
        {
            "Kilometer" => 1_000,
            "Meter" => 1,
            _ when totalGroundMeters >= 1_000 => 1_000,
            _ => 1,
        };
    }

    /// <summary>
    /// Builds one legend entry as a three-column grid: the patch at its fixed width, a fixed gap,
    /// and the label filling the rest. The caller places it in the legend's row and column.
    /// </summary>
    private static Grid CreateLegendItemRow(
        LayoutLegendItemV2 item,
        LayoutLegendPropertiesV2 legend,
        double dipPerMm,
        int rowIndex,
        int columnIndex,
        int columns,
        int rows)
    {
        // Spacing is added only on the right and bottom, and only when the cell is not in the last
        // column or last row. For example, with 2 columns the item at columnIndex 1 gets no right
        // margin, so the legend has no trailing gap.
        var row = new Grid
        {
            MinHeight = legend.PatchHeightMm * dipPerMm,
            Margin = new Thickness(
                0,
                0,
                columnIndex < columns - 1 ? legend.ColumnSpacingMm * dipPerMm : 0,
                rowIndex < rows - 1 ? legend.ItemSpacingMm * dipPerMm : 0),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(legend.PatchWidthMm * dipPerMm),
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(legend.PatchTextSpacingMm * dipPerMm),
        });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement symbol;
        // The cached PNG is used when it decodes; otherwise the item falls back to a bordered
        // swatch filled with the cached color.
        if (TryDecodeLegendSymbol(item.CachedSymbolPngBase64, out var symbolBitmap))
        {
            symbol = new Image
            {
                Width = legend.PatchWidthMm * dipPerMm,
                Height = legend.PatchHeightMm * dipPerMm,
                Source = symbolBitmap,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        else
        {
            symbol = new Border
            {
                Width = legend.PatchWidthMm * dipPerMm,
                Height = legend.PatchHeightMm * dipPerMm,
                CornerRadius = new CornerRadius(2),
                BorderBrush = new SolidColorBrush(Color.FromRgb(102, 112, 133)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(ParseColor(item.CachedColor)),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        var label = new LayoutTextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.NameOverride) ? item.CachedName : item.NameOverride,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MaximumLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = legend.Overflow == "Ellipsis" ? TextTrimming.CharacterEllipsis : TextTrimming.None,
        };
        // The item style is applied after the initializer and may therefore replace the
        // single-line, no-wrap and trimming settings set above.
        ApplyLegendTextStyle(label, legend.ItemStyle);
        Grid.SetColumn(symbol, 0);
        Grid.SetColumn(label, 2);
        row.Children.Add(symbol);
        row.Children.Add(label);
        Grid.SetRow(row, rowIndex);
        Grid.SetColumn(row, columnIndex);
        return row;
    }

    /// <summary>
    /// Decodes a base64 PNG into a frozen bitmap. It returns false for empty input and for
    /// malformed base64 or image data, without throwing for those cases.
    /// </summary>
    private static bool TryDecodeLegendSymbol(string? base64, out BitmapSource? bitmap)
    {
        bitmap = null;
        if (string.IsNullOrWhiteSpace(base64))
        {
            return false;
        }

        try
        {
            // The stream is disposed when the method returns, which works only because OnLoad
            // makes the decoder read all pixels before that.
            using var stream = new MemoryStream(Convert.FromBase64String(base64), writable: false);
            var decoder = new PngBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // Only the first frame of the image is used.
            bitmap = decoder.Frames[0];
            if (bitmap.CanFreeze)
            {
                // Freezing makes the bitmap immutable, so it can be shared across threads and the
                // framework does not track changes to it.
                bitmap.Freeze();
            }

            return true;
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException or IOException)
        {
            bitmap = null;
            return false;
        }
    }

    /// <summary>
    /// Copies a stored text style onto a text block, converting point values to DIPs (12 pt * 96 /
    /// 72 = 16 DIP). Unknown weight or alignment names fall back to Normal and Left, and a blank
    /// font name falls back to a fixed default family.
    /// </summary>
    private static void ApplyLegendTextStyle(LayoutTextBlock view, LayoutTextPropertiesV2 style)
    {
        view.FontFamily = new FontFamily(string.IsNullOrWhiteSpace(style.FontFamily) ? "Microsoft YaHei UI" : style.FontFamily);
        view.FontSize = style.FontSizePt * 96.0 / 72.0;
        view.FontWeight = style.FontWeight switch
        {
            "Light" => FontWeights.Light,
            "Medium" => FontWeights.Medium,
            "SemiBold" => FontWeights.SemiBold,
            "Bold" => FontWeights.Bold,
            _ => FontWeights.Normal,
        };
        view.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
        view.TextDecorations = style.Underline ? TextDecorations.Underline : null;
        view.Foreground = new SolidColorBrush(ParseColor(style.Color));
        view.CharacterSpacing = style.CharacterSpacingPt * 96.0 / 72.0;
        // Line height is never below half the font size. With a 16 DIP font and a line spacing of
        // 0.2, the result is max(3.2, 8) = 8.
        view.LineHeight = Math.Max(view.FontSize * style.LineSpacing, view.FontSize * 0.5);
        view.TextWrapping = style.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // A negative MaxLines is stored as 0.
        view.MaximumLines = Math.Max(0, style.MaxLines);
        view.TextTrimming = style.Overflow == "Ellipsis" ? TextTrimming.CharacterEllipsis : TextTrimming.None;
        view.TextAlignment = style.HorizontalAlignment switch
        {
            "Right" => TextAlignment.Right,
            "Center" => TextAlignment.Center,
            "Justify" => TextAlignment.Justify,
            _ => TextAlignment.Left,
        };
    }

    /// <summary>
    /// Any conversion failure, including a null, empty or unknown color string, yields a fixed
    /// fallback color instead of an exception.
    /// </summary>
    private static Color ParseColor(string value)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(value);
        }
        catch
        {
            return Color.FromRgb(47, 128, 237);
        }
    }

    /// <summary>
    /// Rebuilds every custom element view from the V1 document. Old views are taken off the canvas
    /// before the dictionary is cleared, so none are left behind without a record.
    /// </summary>
    private void RefreshCustomElementViews()
    {
        foreach (var view in _customElementViews.Values)
        {
            LayoutPageCanvas.Children.Remove(view);
        }

        _customElementViews.Clear();
        // The views are keyed by Id, so a duplicate Id in the document makes Dictionary.Add throw
        // at that element.
        foreach (var custom in _document!.CustomElements)
        {
            var view = new Border
            {
                Tag = custom.Id,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Visibility = custom.Visible ? Visibility.Visible : Visibility.Collapsed,
                ClipToBounds = custom.Kind != "Shape",
            };
            // Each view forwards clicks to the shared element handler, which can identify the
            // element through Tag.
            view.MouseLeftButtonDown += LayoutElement_MouseLeftButtonDown;
            ApplyCustomElementAppearance(custom, view);
            ApplyBounds(view, custom.Bounds, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            _customElementViews.Add(custom.Id, view);
            LayoutPageCanvas.Children.Add(view);
        }
    }

    /// <summary>
    /// Fills a custom element's border with a marker, a shape or a text block. Marker and shape
    /// properties come from the matching V2 element when one exists; otherwise they are rebuilt
    /// from the V1 fields.
    /// </summary>
    private void ApplyCustomElementAppearance(LayoutCustomElementV1 custom, Border view)
    {
        var element = FindV2Element(custom.Id);
        var color = ParseColor(custom.Color);
        if (custom.Kind == "Marker")
        {
            var marker = element?.Marker ?? new LayoutMarkerPropertiesV2
            {
                Shape = custom.MarkerShape,
                SymbolSizeMm = custom.MarkerSize * 25.4 / 96.0,
                FillColor = custom.Color,
            };
            view.Child = CreateMarkerShape(marker);
            return;
        }

        if (custom.Kind == "Shape")
        {
            var shape = element?.Shape ?? new LayoutShapePropertiesV2
            {
                ShapeType = custom.ShapeType,
                Points = custom.ShapePoints.Select(point => point.Clone()).ToList(),
                FillEnabled = custom.ShapeFillEnabled,
                FillColor = custom.ShapeFillColor,
                FillOpacity = custom.ShapeFillOpacity,
                StrokeEnabled = custom.ShapeStrokeEnabled,
                StrokeColor = custom.ShapeStrokeColor,
                StrokeWidthMm = custom.ShapeStrokeWidth * 25.4 / 96.0,
                StrokeStyle = custom.ShapeStrokeStyle,
                CornerRadiusMm = custom.ShapeCornerRadiusMm,
            };
            view.Child = CreateShapeVisual(shape);
            return;
        }

        // Every kind other than Marker or Shape is rendered as centered, wrapping text in the V1
        // color and font size.
        view.Child = new LayoutTextBlock
        {
            Text = custom.Text,
            FontSize = custom.FontSize,
            Foreground = new SolidColorBrush(color),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Builds a marker symbol at its millimetre size, clamped to 0.4..3780 DIP, and wraps it in a
    /// host grid large enough to hold the symbol after rotation. The host is aligned inside the
    /// element by ContentAlignment.
    /// </summary>
    private static FrameworkElement CreateMarkerShape(LayoutMarkerPropertiesV2 marker)
    {
        var fill = CreateColorBrush(marker.FillColor, marker.FillOpacity);
        var outline = CreateColorBrush(marker.OutlineColor, 1);
        var size = Math.Clamp(marker.SymbolSizeMm * DipPerMm, 0.4, 3780);
        // The polygon and path shapes are drawn in a unit square and scaled to size by
        // Stretch.Fill. Unknown shape names become a circle.
        Shape symbol = marker.Shape switch
        {
            "Square" => new Rectangle { RadiusX = 2, RadiusY = 2 },
            "Triangle" => new Polygon
            {
                Points = new PointCollection([new Point(0.5, 0), new Point(1, 1), new Point(0, 1)]),
                Stretch = Stretch.Fill,
            },
            "Diamond" => new Polygon
            {
                Points = new PointCollection([new Point(0.5, 0), new Point(1, 0.5), new Point(0.5, 1), new Point(0, 0.5)]),
                Stretch = Stretch.Fill,
            },
            "Star" => new Polygon
            {
                Points = CreateStarPoints(0.5, 0.5, 0.5, 0.22, 5),
                Stretch = Stretch.Fill,
            },
            "Cross" => new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0.35,0 L 0.65,0 L 0.65,0.35 L 1,0.35 L 1,0.65 L 0.65,0.65 L 0.65,1 L 0.35,1 L 0.35,0.65 L 0,0.65 L 0,0.35 L 0.35,0.35 Z"),
                Stretch = Stretch.Fill,
            },
            "Pin" => new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0.5,1 C 0.42,0.78 0.12,0.55 0.12,0.34 C 0.12,0.12 0.29,0 0.5,0 C 0.71,0 0.88,0.12 0.88,0.34 C 0.88,0.55 0.58,0.78 0.5,1 Z M 0.5,0.18 A 0.16,0.16 0 1 0 0.5,0.5 A 0.16,0.16 0 1 0 0.5,0.18"),
                Stretch = Stretch.Fill,
            },
            _ => new Ellipse(),
        };
        symbol.Width = size;
        symbol.Height = size;
        symbol.Fill = fill;
        symbol.Stroke = outline;
        symbol.StrokeThickness = marker.OutlineWidthMm * DipPerMm;
        // WPF dash arrays are multiples of the stroke thickness, so the dashes scale with the
        // outline width.
        symbol.StrokeDashArray = marker.OutlineStyle switch
        {
            "Dash" => [4, 2],
            "Dot" => [1, 2],
            _ => null,
        };
        symbol.HorizontalAlignment = HorizontalAlignment.Center;
        symbol.VerticalAlignment = VerticalAlignment.Center;
        symbol.RenderTransformOrigin = new Point(0.5, 0.5);
        // The rotation is applied around the center as a render transform, which does not change
        // the layout size; the host below makes room for it instead.
        symbol.RenderTransform = new RotateTransform(marker.SymbolRotationDegrees);

        var rotationRadians = marker.SymbolRotationDegrees * Math.PI / 180;
        // This is the side of the square that bounds a rotated square, plus the outline on both
        // sides. At 45 degrees a 20 DIP symbol needs 20 * 1.414 = 28.3 DIP before the outline is
        // added.
        var layoutSize = size * (Math.Abs(Math.Cos(rotationRadians)) + Math.Abs(Math.Sin(rotationRadians)))
            + marker.OutlineWidthMm * DipPerMm * 2;
        var host = new Grid
        {
            Width = layoutSize,
            Height = layoutSize,
            ClipToBounds = false,
        };
        var (horizontal, vertical) = ResolveContentAlignment(marker.ContentAlignment);
        host.HorizontalAlignment = horizontal;
        host.VerticalAlignment = vertical;
        host.Children.Add(symbol);
        return host;
    }

    private static FrameworkElement CreateShapeVisual(LayoutShapePropertiesV2 shape)
    {
        // Shapes stretch to fill their element and ignore hit testing, so clicks reach the
        // surrounding border's handler.
        return new LayoutShapeVisual(shape)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false,
            ClipToBounds = false,
        };
    }

    /// <summary>
    /// Returns 2 * arms vertices that alternate between the outer and inner radius. They start
    /// straight up (-π/2) and advance π / arms per vertex, so 5 arms step by 36 degrees.
    /// </summary>
    private static PointCollection CreateStarPoints(double centerX, double centerY, double outerRadius, double innerRadius, int arms)
    {
        var points = new PointCollection();
        for (var index = 0; index < arms * 2; index++)
        {
            var radius = index % 2 == 0 ? outerRadius : innerRadius;
            var angle = -Math.PI / 2 + index * Math.PI / arms;
            points.Add(new Point(centerX + Math.Cos(angle) * radius, centerY + Math.Sin(angle) * radius));
        }

        return points;
    }

    /// <summary>
    /// Maps a nine-position alignment name to a WPF alignment pair. Any unrecognised value,
    /// including Center, gives center and center.
    /// </summary>
    private static (HorizontalAlignment Horizontal, VerticalAlignment Vertical) ResolveContentAlignment(string alignment) => alignment switch
    {
        "TopLeft" => (HorizontalAlignment.Left, VerticalAlignment.Top),
        "Top" => (HorizontalAlignment.Center, VerticalAlignment.Top),
        "TopRight" => (HorizontalAlignment.Right, VerticalAlignment.Top),
        "Left" => (HorizontalAlignment.Left, VerticalAlignment.Center),
        "Right" => (HorizontalAlignment.Right, VerticalAlignment.Center),
        "BottomLeft" => (HorizontalAlignment.Left, VerticalAlignment.Bottom),
        "Bottom" => (HorizontalAlignment.Center, VerticalAlignment.Bottom),
        "BottomRight" => (HorizontalAlignment.Right, VerticalAlignment.Bottom),
        _ => (HorizontalAlignment.Center, VerticalAlignment.Center),
    };

    /// <summary>
    /// Redraws the north arrow from the V2 element with Id "north" and does nothing if that element
    /// or its north-arrow properties are absent. It reuses the rotated-bounding-box sizing used for
    /// markers.
    /// </summary>
    private void RefreshNorthArrow()
    {
        var north = FindV2Element("north")?.NorthArrow;
        if (north is null)
        {
            return;
        }

        var size = Math.Clamp(north.SymbolSizeMm * DipPerMm, 0.4, 3780);
        var rotation = ResolveNorthArrowRotation(north);
        var rotationRadians = rotation * Math.PI / 180;
        var layoutSize = size * (Math.Abs(Math.Cos(rotationRadians)) + Math.Abs(Math.Sin(rotationRadians)))
            + north.OutlineWidthMm * DipPerMm * 2;
        LayoutNorthSymbol.Children.Clear();
        LayoutNorthSymbol.Width = layoutSize;
        LayoutNorthSymbol.Height = layoutSize;
        var (horizontal, vertical) = ResolveContentAlignment(north.ContentAlignment);
        LayoutNorthSymbol.HorizontalAlignment = horizontal;
        LayoutNorthSymbol.VerticalAlignment = vertical;
        // The label is hidden rather than cleared, so its text and style are still updated while
        // it is not shown.
        LayoutNorthText.Visibility = north.ShowLabel ? Visibility.Visible : Visibility.Collapsed;
        LayoutNorthText.Text = north.Label;
        LayoutNorthText.FontFamily = new FontFamily(north.LabelStyle.FontFamily);
        LayoutNorthText.FontSize = north.LabelStyle.FontSizePt * 96.0 / 72.0;
        LayoutNorthText.FontWeight = north.LabelStyle.FontWeight switch
        {
            "Light" => FontWeights.Light,
            "Medium" => FontWeights.Medium,
            "SemiBold" => FontWeights.SemiBold,
            "Bold" => FontWeights.Bold,
            _ => FontWeights.Normal,
        };
        LayoutNorthText.FontStyle = north.LabelStyle.Italic ? FontStyles.Italic : FontStyles.Normal;
        LayoutNorthText.TextDecorations = north.LabelStyle.Underline ? TextDecorations.Underline : null;
        LayoutNorthText.Foreground = CreateColorBrush(north.LabelStyle.Color, 1);
        LayoutNorthText.CharacterSpacing = north.LabelStyle.CharacterSpacingPt * 96.0 / 72.0;
        LayoutNorthText.LineHeight = Math.Max(LayoutNorthText.FontSize * north.LabelStyle.LineSpacing, LayoutNorthText.FontSize * 0.5);
        LayoutNorthText.HorizontalAlignment = ResolveContentAlignment(north.ContentAlignment).Horizontal;
        var primaryBrush = CreateColorBrush(north.PrimaryColor, 1);
        var secondaryBrush = CreateColorBrush(north.SecondaryColor, 1);
        var outlineBrush = CreateColorBrush(north.OutlineColor, 1);
        var outlineThickness = north.OutlineWidthMm * DipPerMm;
        // The rotation is passed into the glyph itself, and the symbol host's own transform is
        // reset below.
        var glyph = NorthArrowSvgCatalog.CreateGlyph(
            north.Style,
            size,
            rotation,
            primaryBrush,
            secondaryBrush,
            outlineBrush,
            outlineThickness);
        // Offsetting by half the slack centers the unrotated glyph square within the larger
        // rotation-safe host.
        Canvas.SetLeft(glyph, (layoutSize - size) / 2);
        Canvas.SetTop(glyph, (layoutSize - size) / 2);
        LayoutNorthSymbol.Children.Add(glyph);
        LayoutNorthSymbol.RenderTransform = Transform.Identity;
    }

    /// <summary>
    /// Returns the arrow's rotation in degrees within (-180, 180]. It uses the linked map's
    /// rotation for TrueNorth (0 when no map is found) and the manual angle otherwise, plus the
    /// calibration offset.
    /// </summary>
    private double ResolveNorthArrowRotation(LayoutNorthArrowPropertiesV2 north)
    {
        double rotation;
        if (north.DirectionType == "TrueNorth")
        {
            var map = FindV2Element(north.MapFrameId)?.Map;
            rotation = map?.MapRotationDegrees ?? 0;
        }
        else
        {
            rotation = north.ManualRotationDegrees;
        }

        // In C#, % keeps the sign of the dividend. For example, 350 + 20 gives 10, -190 stays -190
        // and then becomes 170, and 540 becomes 180, which is returned unchanged.
        var normalized = (rotation + north.CalibrationDegrees) % 360;
        if (normalized <= -180)
        {
            return normalized + 360;
        }

        if (normalized > 180)
        {
            return normalized - 360;
        }

        return normalized;
    }
}

public sealed partial class LayoutPageControl
{
    /// <summary>
    /// Asks the host to sync the map with the current view. It is ignored while V2 recovery is
    /// blocked, while the map cannot be edited, or while its extent is locked.
    /// </summary>
    private async void SyncCurrentView_Click(object sender, RoutedEventArgs e)
    {
        if (_store!.IsV2RecoveryBlocked || !CanMutateElement("map") || IsMapExtentLocked)
        {
            return;
        }

        // With an unusable data source, only the status display is refreshed and no sync is
        // requested.
        if (!CanUsePreviewSource(_dataSourcePath))
        {
            UpdateSourceStatus();
            return;
        }

        if (SyncCurrentViewRequested is not null)
        {
            await SyncCurrentViewRequested();
        }
    }

    /// <summary>
    /// Toggles the map frame's live mode by raising MapFrameActivationRequested. The subscriber
    /// decides whether to enter or leave the mode.
    /// </summary>
    private void ActivateMapFrame_Click(object sender, RoutedEventArgs e)
    {
        // When the frame is already active, leaving is requested without any guards, so the user
        // can always exit live mode.
        if (_mapFrameActive)
        {
            MapFrameActivationRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!CanUsePreviewSource(_dataSourcePath)
            || !CanMutateElement("map")
            || IsMapExtentLocked)
        {
            UpdateSourceStatus();
            return;
        }

        MapFrameActivationRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Size changes of the live host are forwarded only in active mode, when hosted live content
    /// needs to follow the frame.
    /// </summary>
    private void LayoutMapLiveHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_mapFrameActive)
        {
            LiveMapFrameSizeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void LayoutMapContentClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyMapSpecificState();
    }

    /// <summary>
    /// Switches the map frame between live mode, where liveContent is hosted and layout editing is
    /// off, and static mode, where the rendered image is shown and editing is back on. Activation
    /// requires non-null liveContent.
    /// </summary>
    internal void SetMapFrameActive(bool active, FrameworkElement? liveContent)
    {
        if (active)
        {
            ArgumentNullException.ThrowIfNull(liveContent);
            // The flag is set before content is added, so size changes of the live host are
            // already forwarded.
            _mapFrameActive = true;
            // Any previous live content is removed, so the host holds only one child.
            LayoutMapLiveHost.Children.Clear();
            LayoutMapLiveHost.Children.Add(liveContent);
            LayoutMapLiveHost.Visibility = Visibility.Visible;
            LayoutMapImage.Visibility = Visibility.Collapsed;
            LayoutMapEmpty.Visibility = Visibility.Collapsed;
            SelectionAdorner.Visibility = Visibility.Collapsed;
            // Both button captions switch to their exit-mode text here and switch back when the
            // frame is deactivated.
            BtnActivateMapFrame.Content = "完成地图框";
            BtnActivateMapView.Content = "退出视图移动";
            // Any render transform on the map frame is reset, so it is shown unrotated and
            // unscaled while live.
            LayoutMapFrameElement.RenderTransform = Transform.Identity;
            LayoutMapFrameElement.RenderTransformOrigin = new Point(0.5, 0.5);
            ApplyMapSpecificState();
            SelectElement(LayoutMapFrameElement);
            SetLayoutEditingEnabled(false);
            return;
        }

        _mapFrameActive = false;
        // The live content is detached from the host when leaving; this method does nothing else
        // with it.
        LayoutMapLiveHost.Children.Clear();
        LayoutMapLiveHost.Visibility = Visibility.Collapsed;
        LayoutMapImage.Visibility = Visibility.Visible;
        BtnActivateMapFrame.Content = "激活地图框";
        BtnActivateMapView.Content = "激活视图移动";
        SetLayoutEditingEnabled(true);
        ApplyCommonElementState("map");
        UpdateSelectionAdorner();
        // The empty placeholder, hidden on activation, is restored through the regular empty-state
        // check rather than shown unconditionally.
        UpdateMapEmptyState();
        RefreshElementProperties();
    }
}
