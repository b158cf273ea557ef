/*
 * Draws a vertical colour ramp for a numeric field, a bar histogram of the field's bin counts to
 * its right, value ticks beside the ramp, and a tooltip for the bar under the mouse. Colours,
 * breaks, fallback range and opacity come from delegates that OnRender calls on every pass, while
 * the distribution is fixed at construction. OnRender rebuilds the list of bar rectangles and
 * tooltip texts, and the mouse handler searches that list, so hover results follow the last drawn
 * layout.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GdbSchemaParser;

internal sealed class SymbologyHistogramPlot : FrameworkElement
{
    /// <summary>
    /// These are delegates, so each render picks up the caller's current colours, breaks and range
    /// rather than values captured at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _colors;
    private readonly Func<IReadOnlyList<double>> _breaks;
    private readonly Func<(double Minimum, double Maximum)> _range;
    /// <summary>
    /// When true, bar placement and tick labels use the range from _range instead of the
    /// distribution's own bounds, and ticks are drawn even without a distribution.
    /// </summary>
    private readonly bool _useFallbackRangeWhenMissing;
    private readonly Func<double> _opacity;
    private readonly bool _showFieldName;
    /// <summary>
    /// Written only by OnRender and read only by ShowBarToolTip; each entry pairs a drawn bar with
    /// its tooltip text.
    /// </summary>
    private readonly List<(Rect Area, string ToolTip)> _barHits = [];

    internal SymbologyHistogramPlot(
        string fieldName,
        SymbologyFieldDistribution? distribution,
        Func<IReadOnlyList<string>> colors,
        Func<IReadOnlyList<double>> breaks,
        Func<(double Minimum, double Maximum)> range,
        bool useFallbackRangeWhenMissing = false,
        Func<double>? opacity = null,
        bool showFieldName = true)
    {
        FieldName = fieldName;
        Distribution = distribution;
        _colors = colors;
        _breaks = breaks;
        _range = range;
        _useFallbackRangeWhenMissing = useFallbackRangeWhenMissing;
        // Without an opacity delegate the ramp is fully opaque.
        _opacity = opacity ?? (() => 1d);
        _showFieldName = showFieldName;
        MinHeight = 300;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        MouseMove += ShowBarToolTip;
        MouseLeave += (_, _) => ToolTip = null;
    }

    internal string FieldName { get; }
    internal SymbologyFieldDistribution? Distribution { get; }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth < 150 || ActualHeight < 120)
        {
            return;
        }

        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The field name takes a 34-unit header, otherwise 12. The ramp is 32 wide at x 64, which
        // leaves the left margin for tick labels. For a 400 by 300 control showing the name, the
        // ramp spans y 34 to 272 (height 238), and bars start at 106 and are up to 282 wide.
        double top = _showFieldName ? 34 : 12;
        double height = Math.Max(80, ActualHeight - top - 28);
        var ramp = new Rect(64, top, 32, height);
        double histogramLeft = ramp.Right + 10;
        double histogramWidth = Math.Max(20, ActualWidth - histogramLeft - 12);
        if (_showFieldName)
        {
            DrawText(drawingContext, FieldName, new Point(64, 8), Theme.TextPrimary, 12, FontWeights.SemiBold, dpi);
        }
        // The checkerboard goes down first so that a semi-transparent gradient drawn over it shows
        // its transparency.
        drawingContext.DrawRectangle(Checkerboard(), null, ramp);
        drawingContext.DrawRectangle(Gradient(_colors(), _opacity()), new Pen(Theme.Border, 1), ramp);

        int[] counts = Distribution?.Bins?.ToArray() ?? [];
        // maximum is positive only when some count is non-zero, which also means Distribution is
        // non-null, so the null-forgiving accesses below hold.
        int maximum = counts.Length == 0 ? 0 : counts.Max();
        _barHits.Clear();
        if (maximum > 0)
        {
            double minimum;
            double valueMaximum;
            if (_useFallbackRangeWhenMissing)
            {
                (minimum, valueMaximum) = _range();
            }
            else
            {
                minimum = Distribution!.Minimum;
                valueMaximum = Distribution.Maximum;
            }

            // Bin edges always split the distribution's own range into equal parts, even when the
            // axis uses the fallback range. For a 0–100 distribution with 5 bins, bin 2 covers 40
            // to 60. With zero span, every bin reports the single value as both edges.
            double span = Distribution!.Maximum - Distribution.Minimum;
            for (int index = 0; index < counts.Length; index++)
            {
                // Bars scale to the largest bin: counts 5 and 20 in a 200-wide area give widths 50
                // and 200. Empty bins get no bar and no hover area.
                double barWidth = histogramWidth * counts[index] / maximum;
                if (barWidth <= 0)
                {
                    continue;
                }

                double lower = span == 0
                    ? Distribution.Minimum
                    : Distribution.Minimum + (span * index / counts.Length);
                double upper = span == 0
                    ? Distribution.Maximum
                    : Distribution.Minimum + (span * (index + 1d) / counts.Length);
                double lowerY = AxisPosition(lower, minimum, valueMaximum);
                double upperY = AxisPosition(upper, minimum, valueMaximum);
                // Axis positions grow downward from the ramp top, so the minimum sits at the top.
                // The bar's top is the smaller of the two positions, and its height is at least
                // one unit, inset by half a unit.
                double y = ramp.Top + Math.Min(lowerY, upperY) * ramp.Height;
                double barHeight = Math.Max(1, Math.Abs(upperY - lowerY) * ramp.Height);

                var bar = new Rect(histogramLeft, y + 0.5, barWidth, Math.Max(1, barHeight - 1));
                drawingContext.DrawRectangle(Theme.Border, null, bar);
                _barHits.Add((bar, $"{lower:G6} – {upper:G6}\n{counts[index]:N0} 个要素"));
            }
        }

        // Without a distribution, ticks are drawn only when the fallback range is in use.
        if (Distribution is null && !_useFallbackRangeWhenMissing)
        {
            return;
        }

        double min;
        double max;
        if (_useFallbackRangeWhenMissing)
        {
            (min, max) = _range();
        }
        else
        {
            min = Distribution!.Minimum;
            max = Distribution.Maximum;
        }

        DrawTick(drawingContext, min, min, max, ramp, dpi);
        // When the range is a single value, only the minimum tick is drawn. Otherwise only breaks
        // strictly inside the range are kept, deduplicated and sorted, and the ends get their own
        // ticks, so a break equal to min or max is not drawn twice.
        if (max != min)
        {
            foreach (double value in _breaks().Where(value => value > min && value < max).Distinct().Order())
            {
                DrawTick(drawingContext, value, min, max, ramp, dpi);
            }

            DrawTick(drawingContext, max, min, max, ramp, dpi);
        }
    }

    private void ShowBarToolTip(object sender, MouseEventArgs e)
    {
        Point point = e.GetPosition(this);
        // When no bar contains the point, FirstOrDefault yields a default tuple whose ToolTip is
        // null, which clears the tooltip.
        string? toolTip = _barHits.FirstOrDefault(hit => hit.Area.Contains(point)).ToolTip;
        ToolTip = string.IsNullOrWhiteSpace(toolTip) ? null : toolTip;
    }

    /// <summary>
    /// Returns the value's clamped 0–1 fraction of the axis: 25 on a 0–100 axis gives 0.25. A
    /// zero-width range maps everything to 0.
    /// </summary>
    private static double AxisPosition(double value, double minimum, double maximum) =>
        maximum == minimum
            ? 0
            : Math.Clamp((value - minimum) / (maximum - minimum), 0, 1);

    private static void DrawTick(DrawingContext dc, double value, double minimum, double maximum, Rect ramp, double dpi)
    {
        double ratio = maximum == minimum ? 0 : Math.Clamp((value - minimum) / (maximum - minimum), 0, 1);
        double tickY = ramp.Top + ratio * ramp.Height;
        dc.DrawLine(new Pen(Theme.TextSecondary, 1), new Point(ramp.Left - 5, tickY), new Point(ramp.Left, tickY));
        FormattedText text = Text(value.ToString("G6", System.Globalization.CultureInfo.CurrentCulture), Theme.TextSecondary, 10, FontWeights.Normal, dpi);
        // The label is right-aligned 8 units left of the ramp and clamped vertically between the
        // control top and the ramp bottom.
        dc.DrawText(text, new Point(Math.Max(0, ramp.Left - text.Width - 8), Math.Clamp(tickY - text.Height / 2, 0, ramp.Bottom - text.Height)));
    }

    private static LinearGradientBrush Gradient(IReadOnlyList<string> colors, double opacity)
    {
        // With no colours, a two-stop default ramp is used.
        string[] stops = colors.Count == 0 ? ["#EFF6FF", "#174A8B"] : colors.ToArray();
        var brush = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
        for (int index = 0; index < stops.Length; index++)
        {
            // Stops are spaced evenly from top to bottom, so three colours land at offsets 0, 0.5
            // and 1.
            double offset = stops.Length == 1 ? 0 : index / (double)(stops.Length - 1);
            var color = Parse(stops[index]);
            // Opacity is clamped to 0–1 and replaces each colour's alpha; 0.5 gives alpha 128.
            brush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), color.R, color.G, color.B), offset));
        }
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds a 10 by 10 tile with grey 5-unit squares in opposite corners and tiles it across the
    /// ramp in absolute units.
    /// </summary>
    private static DrawingBrush Checkerboard()
    {
        var pattern = new DrawingGroup();
        using (DrawingContext context = pattern.Open())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 10, 10));
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(224, 228, 232)), null, new Rect(0, 0, 5, 5));
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(224, 228, 232)), null, new Rect(5, 5, 5, 5));
        }
        pattern.Freeze();
        var brush = new DrawingBrush(pattern)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 10, 10),
            ViewportUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }

    private static Color Parse(string value) => (Color)ColorConverter.ConvertFromString(SymbolDefinition.NormalizeHex(value))!;

    private static void DrawText(DrawingContext dc, string text, Point origin, Brush brush, double size, FontWeight weight, double dpi) =>
        dc.DrawText(Text(text, brush, size, weight, dpi), origin);

    private static FormattedText Text(string text, Brush brush, double size, FontWeight weight, double dpi) =>
        new(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(Theme.FontFamily, FontStyles.Normal, weight, FontStretches.Normal),
            size,
            brush,
            dpi);
}
