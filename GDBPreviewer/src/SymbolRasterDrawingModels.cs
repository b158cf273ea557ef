/*
 * Turns resolved symbol styles into frozen WPF brushes and pens. ResolvedFillStyle carries every
 * fill parameter in one record, and its Solid and Hatch factories fill the fields they don't use
 * with fixed defaults. FillBrush takes a layer's fill style, or a solid fill of the layer paint
 * when there is none, and branches on kind to a solid brush, a tiled hatch DrawingBrush, or a
 * radial or linear gradient. StrokePen builds the outline pen from the same layer's paint and dash
 * settings. Every brush and pen is frozen before it is returned.
 */
namespace GdbSchemaParser;

/// <summary>
/// 表示一个已经解析好的渐变颜色停靠点：统一偏移量与最终绘制颜色。
/// </summary>
internal readonly record struct ResolvedGradientStop(double Offset, RasterPaint Paint);

/// <summary>
/// 表示符号层填充阶段需要的统一样式模型，避免绘制层反复判断字段组合。
/// </summary>
internal sealed record ResolvedFillStyle(
    ResolvedFillKind Kind,
    RasterPaint Primary,
    RasterPaint Background,
    HatchPattern HatchPattern,
    double Spacing,
    double StrokeWidth,
    IReadOnlyList<ResolvedGradientStop> Stops,
    double Angle,
    double CenterX,
    double CenterY,
    double Radius)
{
    /// <summary>
    /// 生成一个等价的纯色样式，供空填充或兼容旧模型时直接落到期望分支。
    /// </summary>
    internal static ResolvedFillStyle Solid(RasterPaint paint)
    {
        // The background is fully transparent, and the hatch, gradient and radial fields are
        // placeholders that FillBrush never reads on the Solid branch. A centre of 0.5, 0.5 with
        // radius 0.5 is the middle of the bounding box.
        return new ResolvedFillStyle(ResolvedFillKind.Solid, paint, new RasterPaint(0, 0, 0, 0), HatchPattern.Horizontal, 8, 1, Array.Empty<ResolvedGradientStop>(), 0, 0.5, 0.5, 0.5);
    }

    /// <summary>
    /// 生成一个等价的填充样式，保持与解析模型一致的默认值。
    /// </summary>
    internal static ResolvedFillStyle Hatch(RasterPaint foreground, RasterPaint background, HatchPattern pattern, double spacing, double strokeWidth)
    {
        // Stops stay empty and the gradient fields keep the same placeholders as Solid, because
        // HatchBrush reads only colours, pattern, spacing and stroke width.
        return new ResolvedFillStyle(ResolvedFillKind.Hatch, foreground, background, pattern, spacing, strokeWidth, Array.Empty<ResolvedGradientStop>(), 0, 0.5, 0.5, 0.5);
    }
}

/// <summary>
/// 组装 WPF DrawingContext 可直接使用的冻结笔刷、画笔与组合图形。
/// </summary>
internal static class SymbolDrawingFactory
{
    /// <summary>
    /// 创建 WPF SolidColorBrush。
    /// </summary>
    internal static System.Windows.Media.SolidColorBrush SolidBrush(RasterPaint paint)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(paint.A, paint.R, paint.G, paint.B));
        // Freezing makes the brush unmodifiable, which lets WPF share it across threads without
        // change tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// 为翻译后的 fill 图层创建纯色、线性渐变、径向渐变或符号化 hatch 笔刷。
    /// </summary>
    internal static System.Windows.Media.Brush FillBrush(ResolvedSymbolLayer layer)
    {
        // A layer without a FillStyle paints as a plain fill of its own Paint.
        var fill = layer.FillStyle ?? ResolvedFillStyle.Solid(layer.Paint);
        if (fill.Kind == ResolvedFillKind.Solid)
        {
            return SolidBrush(fill.Primary);
        }

        if (fill.Kind == ResolvedFillKind.Hatch)
        {
            return HatchBrush(fill);
        }

        // Stop offsets are passed through as given, so they are read in WPF's 0 to 1 gradient
        // range.
        var stops = new System.Windows.Media.GradientStopCollection(fill.Stops.Select(stop =>
            new System.Windows.Media.GradientStop(
                System.Windows.Media.Color.FromArgb(stop.Paint.A, stop.Paint.R, stop.Paint.G, stop.Paint.B),
                stop.Offset)));
        System.Windows.Media.Brush brush;
        // Only RadialGradient takes this branch. Every other non-solid, non-hatch kind is drawn as
        // a linear gradient.
        if (fill.Kind == ResolvedFillKind.RadialGradient)
        {
            var radial = new System.Windows.Media.RadialGradientBrush(stops)
            {
                MappingMode = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox,
                Center = new System.Windows.Point(fill.CenterX, fill.CenterY),
                GradientOrigin = new System.Windows.Point(fill.CenterX, fill.CenterY),
                RadiusX = fill.Radius,
                RadiusY = fill.Radius
            };
            brush = radial;
        }
        else
        {
            // The angle is in degrees, and the start and end points sit symmetrically around the
            // box centre. For example, 0° gives dx 0.5 and dy 0, so the gradient runs from (0,
            // 0.5) to (1, 0.5), left to right.
            var angle = fill.Angle * Math.PI / 180;
            var dx = Math.Cos(angle) * 0.5;
            // Sine is negated because WPF's y axis points down, so positive angles turn
            // counter-clockwise on screen. For example, 90° runs from (0.5, 1) at the bottom to
            // (0.5, 0) at the top.
            var dy = -Math.Sin(angle) * 0.5;
            var linear = new System.Windows.Media.LinearGradientBrush(
                stops,
                new System.Windows.Point(0.5 - dx, 0.5 - dy),
                new System.Windows.Point(0.5 + dx, 0.5 + dy))
            {
                MappingMode = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox
            };
            brush = linear;
        }
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// 创建 WPF Pen 并把 dash 参数完整复制到绘制笔。
    /// </summary>
    internal static System.Windows.Media.Pen StrokePen(ResolvedSymbolLayer layer, double width)
    {
        // All three caps use the same mapping: Round maps to Round and every other DashCap value
        // maps to Flat. Joins are always round.
        var pen = new System.Windows.Media.Pen(SolidBrush(layer.Paint), width)
        {
            StartLineCap = layer.DashCap == StrokeDashCap.Round ? System.Windows.Media.PenLineCap.Round : System.Windows.Media.PenLineCap.Flat,
            EndLineCap = layer.DashCap == StrokeDashCap.Round ? System.Windows.Media.PenLineCap.Round : System.Windows.Media.PenLineCap.Flat,
            DashCap = layer.DashCap == StrokeDashCap.Round ? System.Windows.Media.PenLineCap.Round : System.Windows.Media.PenLineCap.Flat,
            LineJoin = System.Windows.Media.PenLineJoin.Round
        };
        // When DashArray is null or empty, no DashStyle is set and the pen draws a solid line.
        if (layer.DashArray is { Count: > 0 })
        {
            // WPF reads dash lengths and the offset as multiples of the pen width, so a dash array
            // of 2, 1 at width 3 draws 6-unit dashes with 3-unit gaps.
            pen.DashStyle = new System.Windows.Media.DashStyle(layer.DashArray, layer.DashOffset);
        }

        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// 把业务层的 hatch pattern 映射成可平铺的 WPF 组合图形笔刷。
    /// </summary>
    private static System.Windows.Media.Brush HatchBrush(ResolvedFillStyle fill)
    {
        // The tile is a spacing-by-spacing square, with a floor of 2 so that a zero or negative
        // spacing still gives a drawable tile.
        var spacing = Math.Max(2, fill.Spacing);
        var group = new System.Windows.Media.DrawingGroup();
        // The background rectangle fills the whole tile, so the gaps between hatch lines show the
        // background colour, which may be transparent.
        group.Children.Add(new System.Windows.Media.GeometryDrawing(
            SolidBrush(fill.Background),
            null,
            new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, spacing, spacing))));

        // The stroke width has a floor of 0.5, so a zero width still draws visible lines.
        var pen = new System.Windows.Media.Pen(SolidBrush(fill.Primary), Math.Max(0.5, fill.StrokeWidth));

        // Each call adds another stroked line to the same tile group, on top of the background and
        // of earlier lines.
        void Line(System.Windows.Point a, System.Windows.Point b)
        {
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                null,
                pen,
                new System.Windows.Media.LineGeometry(a, b)));
        }

        // Lines are drawn along the tile's top and left edges or through its corners, so repeating
        // the tile makes them continuous. For example, spacing 8 gives a horizontal line every 8
        // units.
        switch (fill.HatchPattern)
        {
            case HatchPattern.Horizontal:
                Line(new System.Windows.Point(0, 0), new System.Windows.Point(spacing, 0));
                break;
            case HatchPattern.Vertical:
                Line(new System.Windows.Point(0, 0), new System.Windows.Point(0, spacing));
                break;
            case HatchPattern.ForwardDiagonal:
                // The first line passes through the top-left corner, covering the stroke where
                // tiles meet there. The second is the tile's own bottom-left to top-right
                // diagonal.
                Line(new System.Windows.Point(-spacing, spacing), new System.Windows.Point(spacing, -spacing));
                Line(new System.Windows.Point(0, spacing), new System.Windows.Point(spacing, 0));
                break;
            case HatchPattern.BackwardDiagonal:
                // The first line passes through the bottom-left corner, covering the stroke where
                // tiles meet there. The second is the tile's own top-left to bottom-right
                // diagonal.
                Line(new System.Windows.Point(-spacing, 0), new System.Windows.Point(spacing, spacing * 2));
                Line(new System.Windows.Point(0, 0), new System.Windows.Point(spacing, spacing));
                break;
            // The horizontal line on the top edge and the vertical line on the left edge tile into
            // a square grid.
            case HatchPattern.Cross:
                Line(new System.Windows.Point(0, 0), new System.Windows.Point(spacing, 0));
                Line(new System.Windows.Point(0, 0), new System.Windows.Point(0, spacing));
                break;
            // Any other pattern value draws both diagonal sets, which tile into a diagonal
            // cross-hatch.
            default:
                Line(new System.Windows.Point(-spacing, spacing), new System.Windows.Point(spacing, -spacing));
                Line(new System.Windows.Point(0, spacing), new System.Windows.Point(spacing, 0));
                Line(new System.Windows.Point(-spacing, 0), new System.Windows.Point(spacing, spacing * 2));
                Line(new System.Windows.Point(0, 0), new System.Windows.Point(spacing, spacing));
                break;
        }

        // Viewport and Viewbox are the same absolute square with Stretch None, so one drawing unit
        // is one device-independent pixel and the tile repeats every spacing units whatever the
        // size of the filled shape.
        var hatch = new System.Windows.Media.DrawingBrush(group)
        {
            TileMode = System.Windows.Media.TileMode.Tile,
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewport = new System.Windows.Rect(0, 0, spacing, spacing),
            Viewbox = new System.Windows.Rect(0, 0, spacing, spacing),
            Stretch = System.Windows.Media.Stretch.None
        };
        hatch.Freeze();
        return hatch;
    }
}
