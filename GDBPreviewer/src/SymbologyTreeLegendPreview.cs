/*
 * Draws legend thumbnails for two-field and continuous color renderers into frozen bitmaps. Each
 * public method opens a DrawingVisual and places labels with DrawText and color ramps with
 * DrawGradient at fixed pixel positions. It then hands the visual to Render, which rasterizes it
 * at 96 DPI. The bivariate grid reads its symbols from one flat, row-major list, and AxisColors
 * builds the axis ramps from the first row and first column of that list. Colors come from the
 * shared Theme brushes and from the renderers' symbol definitions.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

internal static class SymbologyTreeLegendPreview
{
    internal static BitmapSource CreateBivariate(BivariateColorRendererDefinition renderer)
    {
        // Each axis has one class more than it has breaks, and never fewer than one. The height
        // covers the grid start at 48 px, 20 px per row and a margin: 2 Y breaks give 3 rows and a
        // height of 58 + 60 + 8 = 126.
        int columns = Math.Max(1, renderer.XBreaks.Count + 1), rows = Math.Max(1, renderer.YBreaks.Count + 1), height = 58 + rows * 20 + 8;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            DrawText(drawing, "字段 1", 0, 0, FontWeights.Normal, Theme.TextSecondary); DrawGradient(drawing, AxisColors(renderer, true), new Rect(46, 2, 76, 13), true); DrawText(drawing, renderer.XField.Name, 132, 0, FontWeights.SemiBold, Theme.TextPrimary);
            DrawText(drawing, "字段 2", 0, 22, FontWeights.Normal, Theme.TextSecondary); DrawGradient(drawing, AxisColors(renderer, false), new Rect(46, 24, 76, 13), true); DrawText(drawing, renderer.YField.Name, 132, 22, FontWeights.SemiBold, Theme.TextPrimary);
            var border = new Pen(Theme.Surface, 2);
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Symbol row 0 is the lowest Y class, so screen rows are flipped to put it at
                    // the bottom. With 3 rows and 3 columns, screen row 0, column 1 reads index
                    // (3-0-1)*3+1 = 7.
                    int index = (rows - row - 1) * columns + column;
                    // When the symbol list is shorter than the grid, the missing cells are left
                    // blank instead of throwing.
                    if (index >= renderer.Symbols.Count) continue;
                    SolidColorBrush brush = SymbolBrush(renderer.Symbols[index]);
                    // Cells are 28 by 20 px and start below the axis labels at x 46, y 48. The
                    // Surface-colored outline keeps neighboring cells visually apart.
                    Rect rect = new(46 + column * 28, 48 + row * 20, 28, 20);
                    drawing.DrawRectangle(brush, border, rect);
                }
            }
        }
        // The width is fixed at 260 px, so more than seven columns, or a long field name starting
        // at x 132, is cut off.
        return Render(visual, 260, height);
    }

    internal static BitmapSource CreateUnclassed(UnclassedColorRendererDefinition renderer)
    {
        const int width = 180, height = 148;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            DrawText(drawing, renderer.Field.Name, 0, 0, FontWeights.SemiBold, Theme.TextPrimary);
            // The minimum sits at the top next to the start of the ramp and the maximum near the
            // bottom, matching the top-to-bottom vertical gradient.
            DrawText(drawing, renderer.Minimum.ToString("G6", CultureInfo.CurrentCulture), 0, 23, FontWeights.Normal, Theme.TextSecondary);
            DrawText(drawing, renderer.Maximum.ToString("G6", CultureInfo.CurrentCulture), 0, 122, FontWeights.Normal, Theme.TextSecondary);
            // The ramp takes its opacity from the base symbol's primary color layer. If that layer
            // is not found, the ramp is fully opaque.
            var primaryLayer = renderer.BaseSymbol.FindLayer(renderer.BaseSymbol.Bindings.PrimaryColorLayerId);
            DrawGradient(drawing, renderer.Colors, new Rect(40, 24, 28, 112), false, primaryLayer?.OpacityValue() ?? 1);
        }
        return Render(visual, width, height);
    }

    private static IReadOnlyList<string> AxisColors(BivariateColorRendererDefinition renderer, bool horizontal)
    {
        int columns = Math.Max(1, renderer.XBreaks.Count + 1), rows = Math.Max(1, renderer.YBreaks.Count + 1);
        // With no symbols at all, a fixed two-color ramp is returned.
        if (renderer.Symbols.Count == 0) return ["#E8E8E8", "#3B4994"];
        // The horizontal axis reads indices 0 to columns-1 (the first row), and the vertical axis
        // reads 0, columns, 2*columns and so on (the first column). Indices past the end of the
        // list are skipped.
        return horizontal
            ? [.. Enumerable.Range(0, columns).Where(index => index < renderer.Symbols.Count).Select(index => renderer.Symbols[index].PrimaryColor())]
            : [.. Enumerable.Range(0, rows).Select(row => row * columns).Where(index => index < renderer.Symbols.Count).Select(index => renderer.Symbols[index].PrimaryColor())];
    }

    private static void DrawGradient(DrawingContext drawing, IReadOnlyList<string> colors, Rect rect, bool horizontal, double opacity = 1)
    {
        // An empty color list falls back to a fixed two-color ramp.
        var palette = colors.Count == 0 ? new[] { "#EFF6FF", "#174A8B" } : colors.ToArray();
        opacity = Math.Clamp(opacity, 0, 1);
        // A checkerboard is drawn under translucent ramps so that their transparency shows.
        if (opacity < 1) DrawCheckerboard(drawing, rect);
        var brush = new LinearGradientBrush
        {
            StartPoint = horizontal ? new Point(0, .5) : new Point(.5, 0),
            EndPoint = horizontal ? new Point(1, .5) : new Point(.5, 1)
        };
        for (int index = 0; index < palette.Length; index++)
        {
            Color color = ParseColor(palette[index]);
            // Any alpha in the parsed color is replaced by the opacity: 0.5 becomes 128.
            color.A = (byte)Math.Round(opacity * 255);
            // Stops are spread evenly from 0 to 1, so three colors land at 0, 0.5 and 1. A single
            // color sits at 0 and fills the whole ramp.
            brush.GradientStops.Add(new GradientStop(color, palette.Length == 1 ? 0 : index / (double)(palette.Length - 1)));
        }
        brush.Freeze();
        drawing.DrawRectangle(brush, new Pen(Theme.Divider, 1), rect);
    }

    private static void DrawCheckerboard(DrawingContext drawing, Rect rect)
    {
        const double size = 6;
        for (double y = rect.Y; y < rect.Bottom; y += size)
            for (double x = rect.X; x < rect.Right; x += size)
            {
                // Light and dark squares alternate by cell index counted from the rect's origin,
                // so the top-left square is always light.
                bool light = ((int)((x - rect.X) / size) + (int)((y - rect.Y) / size)) % 2 == 0;
                // Squares at the right and bottom edges are trimmed so the pattern never extends
                // past the rect.
                drawing.DrawRectangle(light ? Brushes.White : Theme.Divider, null, new Rect(x, y, Math.Min(size, rect.Right - x), Math.Min(size, rect.Bottom - y)));
            }
    }

    private static void DrawText(DrawingContext drawing, string text, double x, double y, FontWeight weight, Brush brush)
    {
        // Text is set at size 11 in the theme font with one pixel per DIP, and a null string draws
        // as empty.
        var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Theme.FontFamily, FontStyles.Normal, weight, FontStretches.Normal), 11, brush, 1.0);
        drawing.DrawText(formatted, new Point(x, y));
    }

    private static SolidColorBrush SymbolBrush(SymbolDefinition symbol)
    {
        // Grid cells use the resolved main paint, including its alpha, whereas the axis ramps use
        // each symbol's PrimaryColor string.
        RasterPaint paint = symbol.Resolve().Main;
        var brush = new SolidColorBrush(Color.FromArgb(paint.A, paint.R, paint.G, paint.B));
        brush.Freeze();
        return brush;
    }

    private static Color ParseColor(string value) => (Color)ColorConverter.ConvertFromString(SymbolDefinition.NormalizeHex(value));

    private static BitmapSource Render(DrawingVisual visual, int width, int height)
    {
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
