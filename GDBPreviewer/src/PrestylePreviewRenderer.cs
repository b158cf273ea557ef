/*
 * Draws a whole style document as a small frozen preview bitmap: a symbol tile for single symbols,
 * labelled swatch cells for unique values, classes and dictionary rules, a colour matrix for
 * bivariate renderers, a ramp strip for unclassed colour, three growing symbols for proportional
 * symbols, and a pie or bar glyph for charts. Sizes are given in device-independent units and the
 * bitmap is rasterised at the requested DPI, so 150×46 at 144 DPI gives 225×69 pixels. Finished
 * bitmaps are kept in a small least-recently-used cache keyed by the document fingerprint, size and
 * DPI, bounded to 128 entries and 64 MiB of pixels. Symbol layers are drawn from the last to the
 * first, so layer 0 ends up on top, with the brushes and pens of SymbolDrawingFactory.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

/// <summary>
/// All cache state (_cache, _order, _cacheBytes) is read and changed only under _gate. Drawing
/// itself runs outside the lock, so two callers asking for the same key can both rasterize it;
/// Remember then keeps whichever result arrived first.
/// </summary>
internal sealed class PrestylePreviewRenderer
{
    private const int MaxCacheEntries = 128;
    /// <summary>
    /// The byte budget is counted at 4 bytes per pixel. A 225×69 preview costs 62,100 bytes, so the
    /// entry limit of 128 is normally reached long before the 64 MiB limit.
    /// </summary>
    private const long MaxCacheBytes = 64L * 1024 * 1024;
    /// <summary>
    /// One lock covers the dictionary, the recency list and the byte total, because all three must
    /// change together to stay consistent.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps each key to its node in _order, so a hit can be moved to the front in constant time
    /// without searching the list. Keys are compared ordinally because they are built with the
    /// invariant culture.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<CacheEntry>> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Most recently used first; eviction takes from the end.
    /// </summary>
    private readonly LinkedList<CacheEntry> _order = new();
    /// <summary>
    /// Always equals the sum of Bytes over the entries in _order. Remember adds to it and subtracts
    /// on eviction, and ClearCache resets it.
    /// </summary>
    private long _cacheBytes;

    internal int CacheEntryCountForSmoke
    {
        get { lock (_gate) return _cache.Count; }
    }

    internal long CacheBytesForSmoke
    {
        get { lock (_gate) return _cacheBytes; }
    }

    /// <summary>
    /// Validates the document first, so a bad document throws InvalidDataException before anything
    /// is drawn. The returned bitmap is frozen and may be shared.
    /// </summary>
    internal BitmapSource Render(PrestyleDocument document, int widthDip, int heightDip, double dpi)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(widthDip);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(heightDip);
        // Infinity, NaN, zero and negative values are rejected here because dpi divides into the
        // scale used for the pixel size.
        if (!double.IsFinite(dpi) || dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi));
        // The "R" format keeps the exact double, so 144 and 144.0000001 give different keys. The
        // invariant culture keeps the decimal separator the same on every machine.
        string key = string.Create(CultureInfo.InvariantCulture,
            $"{document.DocumentFingerprint()}|{widthDip}|{heightDip}|{dpi:R}");
        lock (_gate)
        {
            if (_cache.TryGetValue(key, out var hit))
            {
                // Unlinking and relinking the same node marks it most recently used, which keeps
                // it furthest from eviction.
                _order.Remove(hit);
                _order.AddFirst(hit);
                return hit.Value.Bitmap;
            }
        }

        // Rasterizing happens outside the lock so a slow draw does not hold up cache hits for
        // other callers.
        BitmapSource bitmap = Rasterize(widthDip, heightDip, dpi, (drawing, area, pixelsPerDip) => DrawDocument(drawing, document, area, pixelsPerDip));
        Remember(key, bitmap);
        return bitmap;
    }

    internal void ClearCache()
    {
        lock (_gate)
        {
            // The three collections are cleared together. Bitmaps already handed out stay usable,
            // because they are frozen and held by their callers.
            _cache.Clear();
            _order.Clear();
            _cacheBytes = 0;
        }
    }

    /// <summary>
    /// Draws one symbol filling the given size, without caching; used for legend patches.
    /// </summary>
    internal static BitmapSource RenderSymbol(SymbolDefinition symbol, int widthDip, int heightDip, double dpi)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // The cache is bypassed and the third callback argument, the scale, is ignored, since a
        // bare symbol draws no text.
        return Rasterize(widthDip, heightDip, dpi, (drawing, area, _) => DrawSymbol(drawing, symbol, Inset(area, 1)));
    }

    private void Remember(string key, BitmapSource bitmap)
    {
        // Pbgra32 uses 4 bytes per pixel, so, for example, 225×69×4 = 62,100 bytes.
        long bytes = (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
        // A bitmap larger than the whole budget is handed out but never cached.
        if (bytes > MaxCacheBytes) return;
        lock (_gate)
        {
            // Another caller may have stored the same key while this one was rasterizing outside
            // the lock. The earlier entry is kept unchanged and this bitmap is simply returned
            // uncached.
            if (_cache.ContainsKey(key)) return;
            _cache[key] = _order.AddFirst(new CacheEntry(key, bitmap, bytes));
            _cacheBytes += bytes;
            // The new entry sits at the front and never exceeds the budget on its own, so the loop
            // stops before reaching it. The list is therefore never empty when Last is read here.
            while (_cache.Count > MaxCacheEntries || _cacheBytes > MaxCacheBytes)
            {
                CacheEntry oldest = _order.Last!.Value;
                _order.RemoveLast();
                _cache.Remove(oldest.Key);
                _cacheBytes -= oldest.Bytes;
            }
        }
    }

    private static BitmapSource Rasterize(int widthDip, int heightDip, double dpi, Action<DrawingContext, Rect, double> draw)
    {
        // Example: at 144 DPI the scale is 1.5, so 150 units become 225 pixels. Math.Round rounds
        // halves to even, so 2 units at 120 DPI (2.5 px) give 2 pixels. Math.Max keeps both sides
        // at least 1 pixel.
        double scale = dpi / 96d;
        int pixelWidth = Math.Max(1, (int)Math.Round(widthDip * scale));
        int pixelHeight = Math.Max(1, (int)Math.Round(heightDip * scale));
        var visual = new DrawingVisual();
        using (DrawingContext drawing = visual.RenderOpen())
        {
            // Drawing code works in device-independent units over the unscaled rectangle. The
            // scale is passed on only as pixelsPerDip for text shaping.
            draw(drawing, new Rect(0, 0, widthDip, heightDip), scale);
        }

        // Giving the bitmap the requested DPI makes it map the unit coordinates onto pixels by
        // dpi/96, so no transform is needed on the visual.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only, which lets one cached instance be returned to every
        // caller.
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawDocument(DrawingContext drawing, PrestyleDocument document, Rect area, double pixelsPerDip)
    {
        // The branch is chosen by runtime type. ClassifiedRendererDefinition is the abstract base,
        // so it catches both the graduated colour and graduated symbol renderers. Any other type
        // throws.
        switch (document.Renderer)
        {
            case SingleSymbolRendererDefinition single:
                // The margin is the smaller of 6 and a sixth of the shorter side. At 150×46 that
                // gives 6; at 30×30 it gives 5.
                DrawSymbol(drawing, single.Symbol, Inset(area, Math.Min(6, Math.Min(area.Width, area.Height) / 6)));
                break;
            case UniqueValueRendererDefinition unique:
                // An item with a blank label is shown by its values joined with FieldSeparator,
                // with each null value replaced by the placeholder text. For example, ["A","B"]
                // with "," shows as "A,B".
                var uniqueCells = unique.Items
                    .Select(item => (item.Symbol, string.IsNullOrWhiteSpace(item.Label)
                        ? string.Join(unique.FieldSeparator, item.Values.Select(value => value ?? "空值"))
                        : item.Label))
                    .ToList();
                // The fallback symbol is appended last, so it takes the final cell and is the
                // first to be dropped when rows run out.
                if (unique.OtherSymbol is not null) uniqueCells.Add((unique.OtherSymbol, "其他值"));
                DrawCells(drawing, uniqueCells, area, pixelsPerDip);
                break;
            case ClassifiedRendererDefinition classified:
                DrawCells(drawing, classified.Classes.Select(item => (item.Symbol, item.Label)).ToList(), area, pixelsPerDip);
                break;
            case BivariateColorRendererDefinition bivariate:
                DrawMatrix(drawing, bivariate, area);
                break;
            case UnclassedColorRendererDefinition unclassed:
                DrawRamp(drawing, unclassed, area, pixelsPerDip);
                break;
            case ProportionalSymbolRendererDefinition proportional:
                DrawProportional(drawing, proportional, area);
                break;
            case ChartRendererDefinition chart:
                DrawChart(drawing, chart, area);
                break;
            case DictionaryRendererDefinition dictionary:
                var ruleCells = dictionary.Rules
                    .Select(rule => (rule.Symbol, string.IsNullOrWhiteSpace(rule.Label) ? rule.Id : rule.Label))
                    .ToList();
                if (dictionary.DefaultSymbol is not null) ruleCells.Add((dictionary.DefaultSymbol, "默认"));
                DrawCells(drawing, ruleCells, area, pixelsPerDip);
                break;
            default:
                throw new InvalidDataException("不支持的符号系统类型。");
        }
    }

    /// <summary>
    /// Lays the cells out in as many columns of at least 56 units as fit, each a symbol above a
    /// one-line label. Cells that do not fit the height are left out.
    /// </summary>
    private static void DrawCells(DrawingContext drawing, IReadOnlyList<(SymbolDefinition Symbol, string Label)> cells, Rect area, double pixelsPerDip)
    {
        if (cells.Count == 0) return;
        // Columns are the width divided by 56, clamped between 1 and the cell count. Example:
        // 150×46 with 5 cells gives 2 columns and 3 rows, and each cell is 75 units wide.
        int columns = Math.Clamp((int)(area.Width / 56), 1, cells.Count);
        int rows = (cells.Count + columns - 1) / columns;
        double cellWidth = area.Width / columns;
        // The 28-unit floor keeps symbol and label legible. In the example, 46/3 ≈ 15.3 is raised
        // to 28, so only one row fits and only the first 2 of the 5 cells are drawn.
        double cellHeight = Math.Max(28, area.Height / rows);
        // At least one row is drawn even when the area is shorter than a cell.
        int visibleRows = Math.Max(1, (int)(area.Height / cellHeight));
        for (int index = 0; index < Math.Min(cells.Count, visibleRows * columns); index++)
        {
            var cell = new Rect(area.X + index % columns * cellWidth, area.Y + index / columns * cellHeight, cellWidth, cellHeight);
            // The label takes 40% of the cell, up to 14 units; a 28-unit cell gets an 11.2-unit
            // label.
            double labelHeight = Math.Min(14, cell.Height * 0.4);
            DrawSymbol(drawing, cells[index].Symbol, Inset(new Rect(cell.X, cell.Y, cell.Width, cell.Height - labelHeight), 4));
            DrawText(drawing, cells[index].Label, new Rect(cell.X + 2, cell.Bottom - labelHeight, cell.Width - 4, labelHeight),
                pixelsPerDip, 10, TextAlignment.Center, Theme.TextPrimary);
        }
    }

    /// <summary>
    /// Cells are coloured with each symbol's main paint. Symbol row 0, the lowest Y class, is drawn
    /// at the bottom.
    /// </summary>
    private static void DrawMatrix(DrawingContext drawing, BivariateColorRendererDefinition renderer, Rect area)
    {
        int columns = renderer.XBreaks.Count + 1;
        int rows = renderer.YBreaks.Count + 1;
        // Cells are square, with the side set by the tighter axis after an 8-unit margin. Example:
        // for 150×46 and 3×3 cells, min(142/3, 38/3) ≈ 12.7. The matrix is then centred on both
        // axes.
        double cell = Math.Min((area.Width - 8) / columns, (area.Height - 8) / rows);
        double left = area.X + (area.Width - cell * columns) / 2;
        double top = area.Y + (area.Height - cell * rows) / 2;
        var border = new Pen(Theme.Surface, 1);
        border.Freeze();
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // Screen row 0 is the top, so it reads the last symbol row. With 3 rows of 3,
                // screen row 0 shows symbols 6 to 8.
                int index = (rows - row - 1) * columns + column;
                // A cell with no matching symbol is left blank.
                if (index >= renderer.Symbols.Count) continue;
                drawing.DrawRectangle(SymbolDrawingFactory.SolidBrush(renderer.Symbols[index].Resolve().Main), border,
                    new Rect(left + column * cell, top + row * cell, cell, cell));
            }
        }
    }

    /// <summary>
    /// A horizontal strip of the ramp at the base symbol's opacity, over a checkerboard when it is
    /// translucent, with the minimum and maximum written below its ends.
    /// </summary>
    private static void DrawRamp(DrawingContext drawing, UnclassedColorRendererDefinition renderer, Rect area, double pixelsPerDip)
    {
        // The opacity comes from the base symbol's primary colour layer, falling back to 1 when
        // that layer is not found.
        double opacity = renderer.BaseSymbol.FindLayer(renderer.BaseSymbol.Bindings.PrimaryColorLayerId)?.OpacityValue() ?? 1;
        double labelHeight = Math.Min(16, area.Height * 0.35);
        // The strip keeps a 4-unit margin and leaves room for the labels below it. Math.Max keeps
        // both sides at least 1 unit.
        var strip = new Rect(area.X + 4, area.Y + 4, Math.Max(1, area.Width - 8), Math.Max(1, area.Height - labelHeight - 8));
        // The checkerboard is painted first so it shows through the translucent gradient drawn
        // over it.
        if (opacity < 1) DrawCheckerboard(drawing, strip);
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        for (int index = 0; index < renderer.Colors.Count; index++)
        {
            // Each colour carries the opacity itself, and stops are spaced evenly: the seven
            // default colours sit at 0, 1/6, …, 1. A lone colour is placed at 0 so the offset
            // never divides by zero.
            RasterPaint paint = RasterPaint.FromHex(renderer.Colors[index], opacity);
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(paint.A, paint.R, paint.G, paint.B),
                renderer.Colors.Count == 1 ? 0 : index / (double)(renderer.Colors.Count - 1)));
        }

        brush.Freeze();
        drawing.DrawRectangle(brush, new Pen(Theme.Divider, 1), strip);
        var labels = new Rect(strip.X, strip.Bottom + 2, strip.Width, labelHeight);
        // Both values are formatted with the user's culture and six significant digits (1234567
        // shows as 1.23457E+06). They share one box, aligned to its left and right ends.
        DrawText(drawing, renderer.Minimum.ToString("G6", CultureInfo.CurrentCulture), labels, pixelsPerDip, 10, TextAlignment.Left, Theme.TextSecondary);
        DrawText(drawing, renderer.Maximum.ToString("G6", CultureInfo.CurrentCulture), labels, pixelsPerDip, 10, TextAlignment.Right, Theme.TextSecondary);
    }

    /// <summary>
    /// Shows the base symbol at the minimum, middle and maximum size, left to right. Polygon base
    /// symbols are not sized and are drawn once.
    /// </summary>
    private static void DrawProportional(DrawingContext drawing, ProportionalSymbolRendererDefinition renderer, Rect area)
    {
        if (renderer.BaseSymbol.Geometry == SymbolGeometryKind.Polygon)
        {
            DrawSymbol(drawing, renderer.BaseSymbol, Inset(area, 6));
            return;
        }

        double width = area.Width / 3;
        for (int step = 0; step < 3; step++)
        {
            // The base symbol is cloned so that ApplySizeMetric never alters the renderer's own
            // symbol.
            SymbolDefinition sized = renderer.BaseSymbol.Clone();
            // With the default sizes 4 and 20, the three steps are 4, 12 and 20.
            sized.ApplySizeMetric(renderer.MinimumSize + (renderer.MaximumSize - renderer.MinimumSize) * step / 2d);
            DrawSymbol(drawing, sized, Inset(new Rect(area.X + step * width, area.Y, width, area.Height), 4));
        }
    }

    /// <summary>
    /// One equal slice or one rising bar per chart field, coloured in field order; missing colours
    /// repeat the list.
    /// </summary>
    private static void DrawChart(DrawingContext drawing, ChartRendererDefinition renderer, Rect area)
    {
        // An empty field list is treated as one field, so the slice angle and bar width never
        // divide by zero.
        int count = Math.Max(1, renderer.Fields.Count);
        // Colours wrap around by index, so five fields with two colours use 0, 1, 0, 1, 0.
        Brush ColorAt(int index) => SymbolDrawingFactory.SolidBrush(RasterPaint.FromHex(renderer.Colors[index % renderer.Colors.Count], 1));
        var outline = new Pen(Theme.Surface, 1);
        outline.Freeze();
        // A 6-unit margin on each side: a 150×46 area gives a 34-unit glyph.
        double size = Math.Min(area.Width, area.Height) - 12;
        var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        if (renderer.ChartType == ChartSymbolType.Pie)
        {
            double radius = size / 2;
            // A single field is drawn as a plain circle because an arc whose start and end points
            // coincide draws nothing.
            if (count == 1)
            {
                drawing.DrawEllipse(ColorAt(0), outline, center, radius, radius);
                return;
            }

            for (int index = 0; index < count; index++)
            {
                // Slices start at the top (−π/2) and, with y growing downward, run clockwise. Four
                // fields give quarters starting at 12 o'clock.
                double start = 2 * Math.PI * index / count - Math.PI / 2;
                double end = 2 * Math.PI * (index + 1) / count - Math.PI / 2;
                var slice = new StreamGeometry();
                using (StreamGeometryContext context = slice.Open())
                {
                    context.BeginFigure(center, true, true);
                    context.LineTo(new Point(center.X + radius * Math.Cos(start), center.Y + radius * Math.Sin(start)), true, false);
                    context.ArcTo(new Point(center.X + radius * Math.Cos(end), center.Y + radius * Math.Sin(end)),
                        new Size(radius, radius), 0, end - start > Math.PI, SweepDirection.Clockwise, true, false);
                }

                slice.Freeze();
                drawing.DrawGeometry(ColorAt(index), outline, slice);
            }

            return;
        }

        // Bars share the bottom edge and rise linearly. With size 34 and 4 fields, each bar is 8.5
        // wide and 8.5, 17, 25.5 and 34 tall.
        double barWidth = size / count;
        double baseline = center.Y + size / 2;
        for (int index = 0; index < count; index++)
        {
            double height = size * (index + 1) / count;
            drawing.DrawRectangle(ColorAt(index), outline,
                new Rect(center.X - size / 2 + index * barWidth, baseline - height, barWidth, height));
        }
    }

    /// <summary>
    /// Draws a normalized copy of the symbol's enabled layers into the rectangle: markers at its
    /// centre, lines as a gentle curve across it, and polygons as a rounded patch.
    /// </summary>
    internal static void DrawSymbol(DrawingContext drawing, SymbolDefinition symbol, Rect area)
    {
        // An empty rectangle, such as an Inset of a tiny cell, draws nothing.
        if (area.Width <= 0 || area.Height <= 0) return;
        // Resolving a clone leaves the caller's symbol untouched.
        ResolvedSymbolStyle style = symbol.Clone().Resolve();
        // A stroke is centred on the outline, so half of the widest stroke width is reserved
        // inside the area. DefaultIfEmpty gives 0 when there is no stroke layer.
        double strokeInset = style.Layers.Where(layer => layer.Kind == ResolvedSymbolLayerKind.SolidStroke)
            .Select(layer => layer.Metric / 2d).DefaultIfEmpty(0).Max();
        // The reserve is capped at a quarter of the shorter side: a 12-unit stroke in a 40×20 area
        // insets by 5, not 6.
        Rect shape = Inset(area, Math.Min(strokeInset, Math.Min(area.Width, area.Height) / 4));
        Geometry outline = style.Geometry == SymbolGeometryKind.Line ? LinePath(shape) : PolygonPatch(shape);
        var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        for (int index = style.Layers.Count - 1; index >= 0; index--)
        {
            ResolvedSymbolLayer layer = style.Layers[index];
            switch (layer.Kind)
            {
                case ResolvedSymbolLayerKind.ShapeMarker:
                    // The layer metric is used as the radius, capped at half the shorter side. A
                    // metric of 20 in a 30×20 area draws with radius 10.
                    DrawMarker(drawing, layer, center, Math.Min(layer.Metric, Math.Min(area.Width, area.Height) / 2));
                    break;
                case ResolvedSymbolLayerKind.SolidStroke:
                    // The pen width equals the layer metric, which the stroke inset above allows
                    // for.
                    drawing.DrawGeometry(null, SymbolDrawingFactory.StrokePen(layer, layer.Metric), outline);
                    break;
                default:
                    drawing.DrawGeometry(SymbolDrawingFactory.FillBrush(layer), null, outline);
                    break;
            }
        }
    }

    private static void DrawMarker(DrawingContext drawing, ResolvedSymbolLayer layer, Point center, double radius)
    {
        Brush brush = SymbolDrawingFactory.SolidBrush(layer.Paint);
        switch (layer.Shape)
        {
            case SymbolMarkerShape.Square:
                drawing.DrawRectangle(brush, null, new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2));
                break;
            case SymbolMarkerShape.Triangle:
                drawing.DrawGeometry(brush, null, Polygon(
                    new Point(center.X, center.Y - radius),
                    new Point(center.X + radius, center.Y + radius),
                    new Point(center.X - radius, center.Y + radius)));
                break;
            case SymbolMarkerShape.Diamond:
                drawing.DrawGeometry(brush, null, Polygon(
                    new Point(center.X, center.Y - radius),
                    new Point(center.X + radius, center.Y),
                    new Point(center.X, center.Y + radius),
                    new Point(center.X - radius, center.Y)));
                break;
            // Circles and any shape not listed above are drawn as an ellipse.
            default:
                drawing.DrawEllipse(brush, null, center, radius, radius);
                break;
        }
    }

    private static Geometry LinePath(Rect area)
    {
        var path = new StreamGeometry();
        using (StreamGeometryContext context = path.Open())
        {
            // The curve runs from 70% down the left edge to 30% down the right edge. Its control
            // points sit 10% beyond the top and bottom, which bends it into an S that stays inside
            // them.
            context.BeginFigure(new Point(area.Left, area.Top + area.Height * 0.7), false, false);
            context.BezierTo(
                new Point(area.Left + area.Width * 0.35, area.Top - area.Height * 0.1),
                new Point(area.Left + area.Width * 0.65, area.Bottom + area.Height * 0.1),
                new Point(area.Right, area.Top + area.Height * 0.3), true, true);
        }

        path.Freeze();
        return path;
    }

    private static Geometry PolygonPatch(Rect area)
    {
        // The corner radius is 4 units, or a quarter of the shorter side when that is smaller; a
        // 10-unit patch gets 2.5.
        double corner = Math.Min(4, Math.Min(area.Width, area.Height) / 4);
        var patch = new RectangleGeometry(area, corner, corner);
        patch.Freeze();
        return patch;
    }

    private static Geometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            // The figure is closed and filled, starting at the first point. The callers pass three
            // or four points.
            context.BeginFigure(points[0], true, true);
            context.PolyLineTo(points.Skip(1).ToArray(), true, true);
        }

        geometry.Freeze();
        return geometry;
    }

    private static void DrawCheckerboard(DrawingContext drawing, Rect area)
    {
        const double size = 6;
        for (double y = area.Y; y < area.Bottom; y += size)
        {
            for (double x = area.X; x < area.Right; x += size)
            {
                // The parity of the tile's column plus row picks its colour, so the top-left tile
                // is always white. Tiles at the right and bottom edges are cut to fit.
                bool light = ((int)((x - area.X) / size) + (int)((y - area.Y) / size)) % 2 == 0;
                drawing.DrawRectangle(light ? Brushes.White : Theme.Divider, null,
                    new Rect(x, y, Math.Min(size, area.Right - x), Math.Min(size, area.Bottom - y)));
            }
        }
    }

    private static void DrawText(DrawingContext drawing, string text, Rect box, double pixelsPerDip, double size, TextAlignment alignment, Brush brush)
    {
        // Boxes under 2 units on either side and empty text are skipped.
        if (box.Width < 2 || box.Height < 2 || string.IsNullOrEmpty(text)) return;
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(Theme.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, brush, pixelsPerDip)
        {
            MaxTextWidth = box.Width,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = alignment
        };
        // The text is centred vertically in the box. If it is taller than the box, Math.Max aligns
        // it to the top instead.
        drawing.DrawText(formatted, new Point(box.X, box.Y + Math.Max(0, (box.Height - formatted.Height) / 2)));
    }

    private static Rect Inset(Rect area, double amount)
    {
        // Each axis is inset by at most half its size, so the result never goes negative: a 10×4
        // area inset by 4 becomes 2×0.
        double x = Math.Min(amount, area.Width / 2);
        double y = Math.Min(amount, area.Height / 2);
        return new Rect(area.X + x, area.Y + y, Math.Max(0, area.Width - 2 * x), Math.Max(0, area.Height - 2 * y));
    }

    /// <summary>
    /// Bytes records the amount added to _cacheBytes, so eviction subtracts exactly that much.
    /// </summary>
    private sealed record CacheEntry(string Key, BitmapSource Bitmap, long Bytes);
}
