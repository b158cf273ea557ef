/*
 * Rasterizes projected map geometry into a BGRA byte array and then copies that array into a WPF
 * WriteableBitmap. A caller sizes the buffer with EnsureBackBuffer, resets it with Clear or
 * BeginParallelFrame, issues draw calls, and finally calls Present to publish the pixels. Map
 * coordinates become pixels as offX + x*scale and offY - y*scale, so map Y grows upward while
 * pixel Y grows downward. Every colored write ends in SetPixel, which clips to the buffer and
 * alpha-blends. The Band variants also limit their writes to rows [bandY0, bandY1), so several
 * threads can each own one horizontal strip of the same buffer, each with its own scratch arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

/// <summary>
/// High-performance CPU bitmap renderer for map vector drawing.
/// Replaces DrawingVisual + RenderTargetBitmap when geometry complexity
/// makes per-frame vector rendering too slow.
/// Pixel data is 32-bit BGRA; alpha composited manually in C# scanline fill.
/// </summary>
internal sealed class FastBitmapRenderer
{
    // Back-buffer: raw BGRA bytes, copied into the WriteableBitmap on Present().
    private int _width, _height, _stride;
    /// <summary>
    /// Holds _height rows of _stride bytes, with each pixel stored as B, G, R, A. It stays null
    /// until EnsureBackBuffer runs, and every drawing method returns early while it is null.
    /// </summary>
    private byte[]? _back;
    // Pre-rendered background row used to seed each row of _back on Clear(); IO-1.
    private byte[]? _bgRow;

    // Coverage map for disjoint no-antialias fills. Each pixel stores the
    // current frame generation; equality means "already filled this frame".
    private int[]? _coverGen;
    /// <summary>
    /// Incremented by every Clear. Entries left in _coverGen from earlier frames stop matching on
    /// their own, so the coverage array never needs zeroing between frames.
    /// </summary>
    private int _frameGen;

    // Projection and crossing scratch buffers for the serial DrawPolygon path.
    private int[] _px = new int[64];
    private int[] _py = new int[64];
    /// <summary>
    /// Holds the X crossings for one scanline. An n-vertex ring has n edges and each edge crosses a
    /// row at most once, so length n is enough.
    /// </summary>
    private int[] _xbuf = new int[64];

    // Colors (stored as bytes BGRA)
    private byte _fillR = 74, _fillG = 144, _fillB = 217, _fillA = 80;
    /// <summary>
    /// Line, point and fill share one default blue. The fill alpha of 80 out of 255 makes polygons
    /// translucent, so whatever is beneath them shows through.
    /// </summary>
    private byte _lineR = 74, _lineG = 144, _lineB = 217, _lineA = 255;
    private byte _pointR = 74, _pointG = 144, _pointB = 217, _pointA = 255;
    /// <summary>
    /// The background defaults to opaque white. These four bytes seed _bgRow, which Clear
    /// replicates over the whole buffer.
    /// </summary>
    private byte _bgR = 255, _bgG = 255, _bgB = 255, _bgA = 255;

    private WriteableBitmap? _bitmap;

    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// Forces line, point and background to full alpha; only the fill keeps a caller-supplied
    /// alpha. Use SetBackgroundAlpha afterwards to lower the background alpha.
    /// </summary>
    public void SetColors((byte R, byte G, byte B) line,
                          (byte R, byte G, byte B, byte A) fill,
                          (byte R, byte G, byte B) point,
                          (byte R, byte G, byte B) background)
    {
        _lineR = line.R;  _lineG = line.G;  _lineB = line.B;  _lineA = 255;
        _fillR = fill.R;  _fillG = fill.G;  _fillB = fill.B;  _fillA = fill.A;
        _pointR = point.R; _pointG = point.G; _pointB = point.B; _pointA = 255;
        _bgR = background.R; _bgG = background.G; _bgB = background.B; _bgA = 255;
        // Dropping the cached row makes the next Clear rebuild it from the new background bytes.
        // Without this, the old color would keep being stamped.
        _bgRow = null; // IO-1: invalidate cached background row
    }

    public void SetBackgroundAlpha(byte alpha)
    {
        // The cached row is kept when the alpha is unchanged, so calling this repeatedly with the
        // same value costs nothing on the next Clear.
        if (_bgA == alpha) return;
        _bgA = alpha;
        _bgRow = null;
    }

    public void EnsureBackBuffer(int width, int height)
    {
        // Clamping to at least 1x1 means a zero or negative size, such as from a collapsed
        // control, still produces a usable buffer.
        int w = Math.Max(1, width), h = Math.Max(1, height);
        // The buffer is reallocated only when the size changes. A new buffer starts as all zero
        // bytes, which is transparent black, until Clear fills it.
        if (_back != null && _width == w && _height == h) return;

        _width = w;
        _height = h;
        _stride = w * 4;
        // Worked size: 800x600 gives a stride of 3200 bytes and 1,920,000 bytes in all. _coverGen
        // gets one int per pixel, indexed by y*width+x rather than by byte offset.
        _back = new byte[_stride * h];
        _coverGen = new int[w * h];
        _bgRow = null; // IO-1: invalidate cached background row on size change
    }

    public void Clear()
    {
        if (_back == null) return;
        // This increment is what retires all dot coverage from the previous frame. DrawDot and its
        // variants compare _coverGen entries against the new value.
        _frameGen++;
        // The row is rebuilt when it has been invalidated or when its length no longer matches the
        // current stride after a resize.
        if (_bgRow == null || _bgRow.Length != _stride)
        {
            _bgRow = new byte[_stride];
            for (int x = 0; x < _width; x++)
            {
                int p = x * 4;
                _bgRow[p]     = _bgB;
                _bgRow[p + 1] = _bgG;
                _bgRow[p + 2] = _bgR;
                _bgRow[p + 3] = _bgA;
            }
        }
        // Only the first row is copied from the cached row. The loop below fills the rest of the
        // buffer from the buffer itself.
        Buffer.BlockCopy(_bgRow, 0, _back, 0, _stride);
        // Doubling replication: O(log H) BlockCopy instead of O(H) per-row copy.
        for (int filled = 1; filled < _height; )
        {
            // Each pass copies the rows already filled into the next block, so the filled count
            // doubles. For 600 rows the copies are 1, 2, 4, ..., 256 and then a final 88 rows, ten
            // copies in all. The source and destination never overlap, because copyRows never
            // exceeds filled.
            int copyRows = Math.Min(filled, _height - filled);
            Buffer.BlockCopy(_back, 0, _back, filled * _stride, copyRows * _stride);
            filled += copyRows;
        }
    }

    /// <summary>
    /// This serial path projects the ring once into the shared _px/_py buffers, fills it with the
    /// current fill color, and then outlines every edge in the line color, including the closing
    /// edge. Because the scratch arrays are instance fields, two calls running at the same time
    /// would overwrite each other's projection; the Band methods take their own scratch instead.
    /// </summary>
    public void DrawPolygon(IReadOnlyList<PointF> ring,
                             double scale, double offX, double offY)
    {
        int n = ring.Count;
        // Fewer than three vertices enclose no area, so such a ring draws nothing, not even its
        // outline.
        if (n < 3 || _back == null) return;

        // Ensure projected buffer is large enough (IO-3b)
        EnsureProjBuffer(n);

        // Project into integer buffers first (shared by fill + stroke)
        for (int i = 0; i < n; i++)
        {
            // The int cast truncates toward zero, so 10.7 becomes 10 and -0.5 becomes 0. This
            // differs from the rounding used in DrawPolylineBand.
            _px[i] = (int)(offX + ring[i].X * scale);
            // Subtraction flips the axis. With offY 600 and scale 2, map Y 100 lands on pixel row
            // 600 - 200 = 400.
            _py[i] = (int)(offY - ring[i].Y * scale); // Y flipped
        }

        // Scanline fill
        FillPolygonScanline(n);

        // Bresenham outline (uses _px/_py; avoids pointsToIntArr intermediates in DrawLine)
        for (int i = 0; i < n; i++)
        {
            // Wrapping to index 0 on the last vertex draws the closing edge, so the outline
            // matches the closed region that the scanline fill treated as a ring.
            int next = (i + 1 == n) ? 0 : i + 1;
            DrawLineBresenham(_px[i], _py[i], _px[next], _py[next],
                              _lineR, _lineG, _lineB, _lineA);
        }
    }

    public void DrawPolyline(IReadOnlyList<PointF> ring,
                              double scale, double offX, double offY)
    {
        int n = ring.Count;
        if (n < 2 || _back == null) return;

        // Each vertex is projected once and carried forward as the next segment's start, so two
        // segments that share a vertex meet on the same pixel. The last vertex is not joined back
        // to the first.
        int prevX = (int)(offX + ring[0].X * scale);
        int prevY = (int)(offY - ring[0].Y * scale);

        for (int i = 1; i < n; i++)
        {
            int x = (int)(offX + ring[i].X * scale);
            int y = (int)(offY - ring[i].Y * scale);
            DrawLineBresenham(prevX, prevY, x, y, _lineR, _lineG, _lineB, _lineA);
            prevX = x;
            prevY = y;
        }
    }

    /// <summary>
    /// Writes one opaque line-colored pixel and records it in _coverGen. Any later dot on the same
    /// pixel in the same frame returns immediately, which saves repeated identical writes when many
    /// points collapse onto one pixel. The write bypasses SetPixel, so there is no blending.
    /// </summary>
    public void DrawDot(double mapX, double mapY,
                         double scale, double offX, double offY)
    {
        if (_back == null || _coverGen == null) return;
        int x = (int)(offX + mapX * scale);
        int y = (int)(offY - mapY * scale);
        if (x < 0 || x >= _width || y < 0 || y >= _height) return;
        // The coverage index counts pixels (y*width+x), while the back-buffer offset below counts
        // bytes (y*stride+x*4).
        int cover = y * _width + x;
        if (_coverGen[cover] == _frameGen) return;
        _coverGen[cover] = _frameGen;
        int p = y * _stride + x * 4;
        _back[p] = _lineB; _back[p + 1] = _lineG; _back[p + 2] = _lineR; _back[p + 3] = 255;
    }

    /// <summary>
    /// Fills a disc of the given pixel radius around the projected point, with each pixel clipped
    /// by SetPixel. A radius of 2 paints 13 pixels: every (dx,dy) with dx*dx+dy*dy of at most 4. A
    /// radius of zero or less paints only the center pixel.
    /// </summary>
    public void DrawPoint(double mapX, double mapY,
                           double scale, double offX, double offY, int radius)
    {
        if (_back == null) return;
        int cx = (int)(offX + mapX * scale);
        int cy = (int)(offY - mapY * scale);

        if (radius <= 0)
        {
            SetPixel(cx, cy, _pointR, _pointG, _pointB, _pointA);
            return;
        }

        int r2 = radius * radius;
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
                if (dx * dx + dy * dy <= r2)
                    SetPixel(cx + dx, cy + dy, _pointR, _pointG, _pointB, _pointA);
    }

    /// <summary>
    /// Copies the whole back-buffer into the bitmap. The bitmap is reused across frames and
    /// recreated only when its pixel size differs from the buffer. Bgra32 matches the byte order
    /// that SetPixel writes. Drawing done after this call does not appear until Present runs again.
    /// </summary>
    public ImageSource Present()
    {
        if (_back == null) return _bitmap!;

        if (_bitmap == null || _bitmap.PixelWidth != _width || _bitmap.PixelHeight != _height)
            _bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgra32, null);

        _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _back, _stride, 0);
        return _bitmap;
    }

    /// <summary>
    /// Returns the most recently presented bitmap without copying any pixels. It is null until the
    /// first Present.
    /// </summary>
    public ImageSource? GetImage() => _bitmap;

    // ── Parallel-raster-path API (IO-4 Phase 0) ──────────────────────────────
    // Read-only access to internal back-buffer bytes for the dual-path PNG
    // smoke test. Kept internal; not part of the public drawing API.
    internal byte[] CopyBackPixels() => _back is null ? Array.Empty<byte>() : (byte[])_back.Clone();
    /// <summary>
    /// Coordinates outside the buffer, or a missing buffer, return the default tuple of four zero
    /// bytes instead of throwing.
    /// </summary>
    internal (byte B, byte G, byte R, byte A) GetPixelForSmoke(int x, int y)
    {
        if (_back is null || x < 0 || y < 0 || x >= _width || y >= _height) return default;
        int p = y * _stride + x * 4;
        return (_back[p], _back[p + 1], _back[p + 2], _back[p + 3]);
    }
    /// <summary>
    /// Same values as Height and Width.
    /// </summary>
    public int BackHeight => _height;
    public int BackWidth  => _width;

    // ── Band-parallel worker helpers (IO-4 PR-1) ─────────────────────────────
    // DrawBand* variants clip the scanline span to [bandY0, bandY1) so multiple
    // worker threads can render disjoint Y bands against the same _back buffer
    // without write conflicts. Caller decides how to fan out; ParallelRasterPath
    // partitions bands and dispatches tasks. Scratch buffers (px/py/xbuf) are
    // passed in so each thread owns its own — the renderer's own _px/_py/_xbuf
    // back the serial DrawPolygon() path and would race under concurrent access.

    /// <summary>
    /// Per-thread scratch buffers for band rendering. Caller allocates one per
    /// worker thread; renderer ensures capacity on entry but does not own them.
    /// </summary>
    internal sealed class BandScratch
    {
        /// <summary>
        /// Px and Py always hold the same length, because Ensure replaces them together.
        /// </summary>
        public int[] Px = new int[64];
        public int[] Py = new int[64];
        public int[] Xbuf = new int[64];

        /// <summary>
        /// Only ever grows and never shrinks. Old contents are discarded on growth, and every
        /// caller writes all n entries before reading them.
        /// </summary>
        public void Ensure(int n)
        {
            if (Px.Length < n) { Px = new int[n]; Py = new int[n]; }
            if (Xbuf.Length < n) Xbuf = new int[n];
        }
    }

    /// <summary>
    /// Clear writes every byte of the buffer, so this call must finish before any worker begins
    /// drawing its band.
    /// </summary>
    public void BeginParallelFrame()
    {
        // Called once by ParallelRasterPath before fanning out bands. The
        // existing Clear() primitive already resets state for a fresh frame
        // and is safe to invoke from the parallel entry point.
        Clear();
    }

    /// <summary>
    /// Same as DrawPolygon, but it uses caller-owned scratch and only touches rows in [bandY0,
    /// bandY1). Every worker projects the full ring with the same arithmetic, so neighboring bands
    /// compute identical crossings and their strips join on exact rows.
    /// </summary>
    public void DrawPolygonBand(IReadOnlyList<PointF> ring,
                                 double scale, double offX, double offY,
                                 int bandY0, int bandY1, BandScratch s)
    {
        int n = ring.Count;
        if (n < 3 || _back == null) return;
        // Grows the scratch arrays to fit n vertices before they are written.
        s.Ensure(n);
        var px = s.Px; var py = s.Py;
        for (int i = 0; i < n; i++)
        {
            px[i] = (int)(offX + ring[i].X * scale);
            py[i] = (int)(offY - ring[i].Y * scale);
        }
        // Xbuf is sized together with Px by Ensure, so the length check inside FillScanlineBand
        // passes for this ring.
        FillScanlineBand(px, py, s.Xbuf, n, bandY0, bandY1);
        for (int i = 0; i < n; i++)
        {
            int next = (i + 1 == n) ? 0 : i + 1;
            DrawLineBand(px[i], py[i], px[next], py[next],
                         _lineR, _lineG, _lineB, _lineA, bandY0, bandY1);
        }
    }

    /// <summary>
    /// Unlike DrawPolyline, coordinates here are rounded and clamped by ProjectScreenCoordinate
    /// instead of truncated. A vertex at 10.7 lands on pixel 11 here but on pixel 10 in the serial
    /// path.
    /// </summary>
    public void DrawPolylineBand(IReadOnlyList<PointF> ring,
                                  double scale, double offX, double offY,
                                  int bandY0, int bandY1, BandScratch s)
    {
        int n = ring.Count;
        if (n < 2 || _back == null) return;
        int prevX = ProjectScreenCoordinate(offX + ring[0].X * scale);
        int prevY = ProjectScreenCoordinate(offY - ring[0].Y * scale);
        for (int i = 1; i < n; i++)
        {
            int x = ProjectScreenCoordinate(offX + ring[i].X * scale);
            int y = ProjectScreenCoordinate(offY - ring[i].Y * scale);
            DrawLineBand(prevX, prevY, x, y, _lineR, _lineG, _lineB, _lineA, bandY0, bandY1);
            prevX = x; prevY = y;
        }
    }

    /// <summary>
    /// Maps NaN to 0 and clamps to plus or minus 16,777,216, so the int conversion never receives
    /// an out-of-range double. Math.Round uses banker's rounding by default, so 2.5 becomes 2 and
    /// 3.5 becomes 4.
    /// </summary>
    private static int ProjectScreenCoordinate(double value)
    {
        if (double.IsNaN(value)) return 0;
        if (value <= -16777216d) return -16777216;
        if (value >= 16777216d) return 16777216;
        return (int)Math.Round(value);
    }

    /// <summary>
    /// Pre-projected polygon fill (IO-3b): caller has already projected world→
    /// screen once per path into a session buffer. Worker threads only do
    /// scanline math against pre-computed pixel coords. Equivalent to
    /// FillScanlineBand but takes px/py arrays plus a slice (start, len) so
    /// the same buffers can be reused across multiple parts and zoom levels.
    /// </summary>
    public void FillProjectedPolygonBand(int[] px, int[] py, int start, int len,
                                          int[] xbuf, int bandY0, int bandY1)
    {
        // At fill alpha 0 the blend in SetPixel would leave pixels unchanged, so the whole fill is
        // skipped.
        if (_fillA == 0 || _back == null || len < 3) return;
        int minY = int.MaxValue, maxY = int.MinValue;
        for (int i = 0; i < len; i++)
        {
            int y = py[start + i];
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        // Clamping to the band leaves minY greater than maxY when the polygon lies wholly outside
        // the band, so the row loop simply does not run.
        minY = Math.Max(bandY0, minY);
        maxY = Math.Min(bandY1 - 1, maxY);
        // Xbuf needs one slot per edge. If it is too short, the whole fill is skipped rather than
        // writing past its end.
        if (xbuf.Length < len) return;
        for (int y = minY; y <= maxY; y++)
        {
            int cnt = 0;
            for (int i = 0; i < len; i++)
            {
                int next = (i + 1 == len) ? 0 : i + 1;
                int yi = py[start + i], yj = py[start + next];
                // An edge counts for row y only when y is in the half-open range [lower end, upper
                // end). Horizontal edges therefore never count, which also keeps yj - yi from
                // being zero below. A shared vertex is counted consistently, and a closed ring
                // always yields an even number of crossings per row.
                if ((yi <= y && yj > y) || (yj <= y && yi > y))
                {
                    int xi = px[start + i], xj = px[start + next];
                    // The crossing X comes from linear interpolation. The long cast keeps (y -
                    // yi)*(xj - xi) from overflowing int with large projected coordinates, and the
                    // division truncates toward zero. For example, edge (0,0)-(10,4) at y=2 gives
                    // 0 + 2*10/4 = 5.
                    int cross = xi + (int)((long)(y - yi) * (xj - xi) / (yj - yi));
                    xbuf[cnt++] = cross;
                }
            }
            if (cnt < 2) continue;
            // Sorting the crossings and filling between the first and second, the third and
            // fourth, and so on applies the even-odd rule. Self-overlapping regions are therefore
            // left unfilled.
            Array.Sort(xbuf, 0, cnt);
            for (int k = 0; k + 1 < cnt; k += 2)
            {
                // Spans are clipped to the bitmap width and both ends are inclusive, so crossings
                // at 5 and 8 paint four pixels.
                int xa = Math.Max(0, xbuf[k]);
                int xb = Math.Min(_width - 1, xbuf[k + 1]);
                for (int x = xa; x <= xb; x++)
                    SetPixel(x, y, _fillR, _fillG, _fillB, _fillA);
            }
        }
    }

    /// <summary>
    /// Fills several rings as one shape. The rings are picked through groupOrder indices into
    /// partStarts/partLens, and all of their crossings go into one buffer before pairing, so an
    /// inner ring cuts a hole in its outer ring under the even-odd rule. Parts with fewer than
    /// three vertices are skipped both when measuring and when scanning.
    /// </summary>
    public void FillProjectedPolygonGroupBand(
        int[] px, int[] py,
        int[] partStarts, int[] partLens, int[] groupOrder,
        int groupStart, int groupLen,
        int[] xbuf, int bandY0, int bandY1)
    {
        if (_fillA == 0 || _back == null || groupLen <= 0) return;

        int minY = int.MaxValue, maxY = int.MinValue;
        int edgeCount = 0;
        for (int g = 0; g < groupLen; g++)
        {
            int pi = groupOrder[groupStart + g];
            int start = partStarts[pi];
            int len = partLens[pi];
            if (len < 3) continue;
            edgeCount += len;
            for (int i = 0; i < len; i++)
            {
                int y = py[start + i];
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        // Xbuf must hold the combined vertex count of every counted part in the group, not just
        // the largest part.
        if (edgeCount < 3 || xbuf.Length < edgeCount) return;
        minY = Math.Max(bandY0, minY);
        maxY = Math.Min(bandY1 - 1, maxY);

        for (int y = minY; y <= maxY; y++)
        {
            int cnt = 0;
            for (int g = 0; g < groupLen; g++)
            {
                int pi = groupOrder[groupStart + g];
                int start = partStarts[pi];
                int len = partLens[pi];
                if (len < 3) continue;
                for (int i = 0; i < len; i++)
                {
                    int next = (i + 1 == len) ? 0 : i + 1;
                    int yi = py[start + i], yj = py[start + next];
                    if ((yi <= y && yj > y) || (yj <= y && yi > y))
                    {
                        int xi = px[start + i], xj = px[start + next];
                        xbuf[cnt++] = xi + (int)((long)(y - yi) * (xj - xi) / (yj - yi));
                    }
                }
            }
            if (cnt < 2) continue;
            Array.Sort(xbuf, 0, cnt);
            for (int k = 0; k + 1 < cnt; k += 2)
            {
                int xa = Math.Max(0, xbuf[k]);
                int xb = Math.Min(_width - 1, xbuf[k + 1]);
                for (int x = xa; x <= xb; x++)
                    SetPixel(x, y, _fillR, _fillG, _fillB, _fillA);
            }
        }
    }

    /// <summary>
    /// Uses the same group scan as the overload above, but takes its color from the given paint
    /// instead of the renderer's fill color.
    /// </summary>
    public void FillProjectedPolygonGroupBand(
        int[] px, int[] py,
        int[] partStarts, int[] partLens, int[] groupOrder,
        int groupStart, int groupLen,
        int[] xbuf, int bandY0, int bandY1,
        RasterPaint fill)
    {
        if (fill.A == 0 || _back is null || groupLen <= 0) return;
        int minY = int.MaxValue, maxY = int.MinValue;
        int edgeCount = 0;
        for (int g = 0; g < groupLen; g++)
        {
            int pi = groupOrder[groupStart + g];
            int start = partStarts[pi];
            int len = partLens[pi];
            if (len < 3) continue;
            edgeCount += len;
            for (int i = 0; i < len; i++)
            {
                int y = py[start + i];
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        if (edgeCount < 3 || xbuf.Length < edgeCount) return;
        minY = Math.Max(bandY0, minY);
        maxY = Math.Min(bandY1 - 1, maxY);

        for (int y = minY; y <= maxY; y++)
        {
            int cnt = 0;
            for (int g = 0; g < groupLen; g++)
            {
                int pi = groupOrder[groupStart + g];
                int start = partStarts[pi];
                int len = partLens[pi];
                if (len < 3) continue;
                for (int i = 0; i < len; i++)
                {
                    int next = (i + 1 == len) ? 0 : i + 1;
                    int yi = py[start + i], yj = py[start + next];
                    if ((yi <= y && yj > y) || (yj <= y && yi > y))
                    {
                        int xi = px[start + i], xj = px[start + next];
                        xbuf[cnt++] = xi + (int)((long)(y - yi) * (xj - xi) / (yj - yi));
                    }
                }
            }
            if (cnt < 2) continue;
            Array.Sort(xbuf, 0, cnt);
            for (int k = 0; k + 1 < cnt; k += 2)
            {
                int xa = Math.Max(0, xbuf[k]);
                int xb = Math.Min(_width - 1, xbuf[k + 1]);
                for (int x = xa; x <= xb; x++)
                    SetPixel(x, y, fill.R, fill.G, fill.B, fill.A);
            }
        }
    }

    /// <summary>
    /// Uses the same group scan, but asks SampleFill for each pixel's color, so hatches and
    /// gradients vary across the shape. There is no early exit on alpha, because a hatch can be
    /// transparent between its lines and opaque on them. Pixels sampled with alpha 0 are left
    /// untouched.
    /// </summary>
    internal void FillProjectedPolygonGroupBand(
        int[] px, int[] py,
        int[] partStarts, int[] partLens, int[] groupOrder,
        int groupStart, int groupLen,
        int[] xbuf, int bandY0, int bandY1,
        ResolvedFillStyle fill,
        int patternOriginX,
        int patternOriginY)
    {
        if (_back is null || groupLen <= 0) return;

        int minY = int.MaxValue, maxY = int.MinValue;
        // The X extent is gathered only for gradients, which normalize pixel positions to the
        // group's bounding box.
        int minX = int.MaxValue, maxX = int.MinValue;
        int edgeCount = 0;
        for (int g = 0; g < groupLen; g++)
        {
            int pi = groupOrder[groupStart + g];
            int start = partStarts[pi];
            int len = partLens[pi];
            if (len < 3) continue;
            edgeCount += len;
            for (int i = 0; i < len; i++)
            {
                int x = px[start + i];
                int y = py[start + i];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        if (edgeCount < 3 || xbuf.Length < edgeCount) return;

        // Gradients use the unclipped vertical extent, so a shape split across several bands gets
        // one continuous gradient instead of one that restarts in each band.
        int originalMinY = minY;
        int originalMaxY = maxY;
        minY = Math.Max(bandY0, minY);
        maxY = Math.Min(bandY1 - 1, maxY);
        for (int y = minY; y <= maxY; y++)
        {
            int cnt = 0;
            for (int g = 0; g < groupLen; g++)
            {
                int pi = groupOrder[groupStart + g];
                int start = partStarts[pi];
                int len = partLens[pi];
                if (len < 3) continue;
                for (int i = 0; i < len; i++)
                {
                    int next = (i + 1 == len) ? 0 : i + 1;
                    int yi = py[start + i], yj = py[start + next];
                    if ((yi <= y && yj > y) || (yj <= y && yi > y))
                    {
                        int xi = px[start + i], xj = px[start + next];
                        xbuf[cnt++] = xi + (int)((long)(y - yi) * (xj - xi) / (yj - yi));
                    }
                }
            }
            if (cnt < 2) continue;
            Array.Sort(xbuf, 0, cnt);
            for (int k = 0; k + 1 < cnt; k += 2)
            {
                int xa = Math.Max(0, xbuf[k]);
                int xb = Math.Min(_width - 1, xbuf[k + 1]);
                for (int x = xa; x <= xb; x++)
                {
                    // The pattern origin is passed through unchanged, so hatch lines are placed
                    // relative to it rather than to this shape's bounds.
                    RasterPaint paint = SampleFill(fill, x, y, minX, originalMinY, maxX, originalMaxY,
                                                   patternOriginX, patternOriginY);
                    if (paint.A != 0)
                        SetPixel(x, y, paint.R, paint.G, paint.B, paint.A);
                }
            }
        }
    }

    /// <summary>
    /// Strokes a closed ring with one-pixel lines in the current line color, including the edge
    /// from the last vertex back to the first. With exactly two vertices, the segment is drawn
    /// twice, once in each direction.
    /// </summary>
    public void StrokeProjectedPolygonBand(int[] px, int[] py, int start, int len,
                                            int bandY0, int bandY1)
    {
        if (_back == null || len < 2) return;
        for (int i = 0; i < len; i++)
        {
            int next = (i + 1 == len) ? 0 : i + 1;
            DrawLineBand(px[start + i], py[start + i],
                         px[start + next], py[start + next],
                         _lineR, _lineG, _lineB, _lineA, bandY0, bandY1);
        }
    }

    /// <summary>
    /// Same closed ring, but each edge is drawn with the given paint and pixel width through
    /// DrawThickLineBand.
    /// </summary>
    public void StrokeProjectedPolygonBand(int[] px, int[] py, int start, int len,
                                            int bandY0, int bandY1,
                                            RasterPaint paint, int width)
    {
        if (_back is null || len < 2 || paint.A == 0) return;
        for (int i = 0; i < len; i++)
        {
            int next = (i + 1 == len) ? 0 : i + 1;
            DrawThickLineBand(px[start + i], py[start + i],
                              px[start + next], py[start + next],
                              paint, width, bandY0, bandY1);
        }
    }

    /// <summary>
    /// A null or empty dash array means a solid stroke at width Metric. Any other dash array walks
    /// the closed path through DrawDashedPathBand.
    /// </summary>
    internal void StrokeProjectedPolygonBand(int[] px, int[] py, int start, int len,
                                              int bandY0, int bandY1,
                                              ResolvedSymbolLayer stroke)
    {
        IReadOnlyList<double>? dashArray = stroke.DashArray;
        if (dashArray is null || dashArray.Count <= 0)
        {
            StrokeProjectedPolygonBand(px, py, start, len, bandY0, bandY1,
                                       stroke.Paint, stroke.Metric);
            return;
        }

        DrawDashedPathBand(px, py, start, len, closed: true, bandY0, bandY1, stroke);
    }

    /// <summary>
    /// Open path: only consecutive vertex pairs are joined, so len vertices give len - 1 segments
    /// and there is no closing edge.
    /// </summary>
    public void StrokeProjectedPolylineBand(int[] px, int[] py, int start, int len,
                                             int bandY0, int bandY1)
    {
        if (_back == null || len < 2) return;
        for (int i = 0; i + 1 < len; i++)
        {
            DrawLineBand(px[start + i], py[start + i],
                         px[start + i + 1], py[start + i + 1],
                         _lineR, _lineG, _lineB, _lineA, bandY0, bandY1);
        }
    }

    /// <summary>
    /// Open path drawn with the given paint and pixel width for each segment.
    /// </summary>
    public void StrokeProjectedPolylineBand(int[] px, int[] py, int start, int len,
                                             int bandY0, int bandY1,
                                             RasterPaint paint, int width)
    {
        if (_back is null || len < 2 || paint.A == 0) return;
        for (int i = 0; i + 1 < len; i++)
        {
            DrawThickLineBand(px[start + i], py[start + i],
                              px[start + i + 1], py[start + i + 1],
                              paint, width, bandY0, bandY1);
        }
    }

    /// <summary>
    /// Same dispatch as the polygon overload, but with closed set to false, so the dash walk stops
    /// at the last vertex.
    /// </summary>
    internal void StrokeProjectedPolylineBand(int[] px, int[] py, int start, int len,
                                               int bandY0, int bandY1,
                                               ResolvedSymbolLayer stroke)
    {
        IReadOnlyList<double>? dashArray = stroke.DashArray;
        if (dashArray is null || dashArray.Count <= 0)
        {
            StrokeProjectedPolylineBand(px, py, start, len, bandY0, bandY1,
                                        stroke.Paint, stroke.Metric);
            return;
        }

        DrawDashedPathBand(px, py, start, len, closed: false, bandY0, bandY1, stroke);
    }

    /// <summary>
    /// Walks the path edge by edge and carries the travelled distance across edges, so the dash
    /// pattern continues around corners instead of restarting on each edge. Even slots are drawn
    /// and odd slots are gaps. Dash lengths are multiples of the stroke width, at least 1: dash
    /// [2,1] at width 3 gives 6 pixels on, 3 off, and a period of 9.
    /// </summary>
    private void DrawDashedPathBand(
        int[] px, int[] py, int start, int len, bool closed,
        int bandY0, int bandY1,
        ResolvedSymbolLayer stroke)
    {
        if (_back is null || len < 2) return;
        IReadOnlyList<double>? dashArray = stroke.DashArray;
        if (stroke.Paint.A == 0 || dashArray is null || dashArray.Count <= 0) return;

        double width = Math.Max(1, stroke.Metric);
        double[] dash = dashArray.Select(value => value * width).ToArray();
        double pattern = dash.Sum();
        // A pattern whose total length is zero or negative could never advance along the path, so
        // nothing is drawn.
        if (pattern <= 0) return;

        // The offset is scaled by the width as well, which shifts where in the pattern the first
        // edge begins.
        double distance = stroke.DashOffset * width;
        // A closed path has len edges, the last of which runs back to the first vertex. An open
        // path has len - 1 edges.
        int edgeCount = closed ? len : len - 1;
        for (int edge = 0; edge < edgeCount; edge++)
        {
            int next = edge + 1 == len ? 0 : edge + 1;
            double x0 = px[start + edge], y0 = py[start + edge];
            double x1 = px[start + next], y1 = py[start + next];
            double dx = x1 - x0, dy = y1 - y0;
            double segment = Math.Sqrt(dx * dx + dy * dy);
            // Zero-length edges are skipped and add nothing to distance, so repeated vertices do
            // not disturb the pattern.
            if (segment <= 0) continue;

            double consumed = 0;
            while (consumed < segment)
            {
                // Gives the position inside one pattern period; PositiveModulo keeps negative
                // offsets in [0, pattern). With dash [6,3] and p = 7, the loop below steps past
                // slot 0 (p becomes 1) and stops in gap slot 1.
                double p = PositiveModulo(distance + consumed, pattern);
                int slot = 0;
                // The slot + 1 bound leaves the last slot as a catch-all, so floating-point
                // leftovers at the end of a period cannot index past the array.
                while (slot + 1 < dash.Length && p >= dash[slot])
                {
                    p -= dash[slot];
                    slot++;
                }

                // The current piece ends at whichever comes first, the end of the edge or the end
                // of the current slot. In the example above that is at most 3 - 1 = 2 pixels of
                // gap.
                double step = Math.Min(segment - consumed, dash[slot] - p);
                if ((slot & 1) == 0 && step > 0)
                {
                    double t0 = consumed / segment;
                    double t1 = (consumed + step) / segment;
                    double sx0 = x0 + dx * t0, sy0 = y0 + dy * t0;
                    double sx1 = x0 + dx * t1, sy1 = y0 + dy * t1;

                    // Thick pieces are stamped as round brushes of radius (Metric-1)/2, which
                    // extend past both ends. For butt caps each end is pulled in by that radius so
                    // the visible dash stays close to its nominal length. Dashes no longer than
                    // twice the inset are drawn without trimming.
                    if (stroke.DashCap == StrokeDashCap.Butt && stroke.Metric > 1)
                    {
                        double inset = (stroke.Metric - 1) / 2.0;
                        double ux = dx / segment, uy = dy / segment;
                        if (step > inset * 2)
                        {
                            sx0 += ux * inset; sy0 += uy * inset;
                            sx1 -= ux * inset; sy1 -= uy * inset;
                        }
                    }

                    int cx0 = (int)Math.Round(sx0), cy0 = (int)Math.Round(sy0);
                    int cx1 = (int)Math.Round(sx1), cy1 = (int)Math.Round(sy1);
                    DrawThickLineBand(cx0, cy0, cx1, cy1, stroke.Paint,
                                      stroke.Metric, bandY0, bandY1);
                }
                // The minimum advance of 0.0001 guarantees the loop makes progress even when step
                // is zero, such as when a slot has zero length.
                consumed += Math.Max(step, 0.0001);
            }
            distance += segment;
        }
    }

    /// <summary>
    /// The C# % operator keeps the sign of the dividend, so -1 % 5 is -1. Adding the modulus turns
    /// that into 4.
    /// </summary>
    private static double PositiveModulo(double value, double modulus)
    {
        double result = value % modulus;
        return result < 0 ? result + modulus : result;
    }

    private static RasterPaint SampleFill(ResolvedFillStyle fill, int x, int y,
                                          int minX, int minY, int maxX, int maxY,
                                          int patternOriginX, int patternOriginY)
    {
        // A solid fill ignores position entirely and returns the same paint for every pixel.
        if (fill.Kind == ResolvedFillKind.Solid)
            return fill.Primary;
        if (fill.Kind == ResolvedFillKind.Hatch)
        {
            // Spacing is at least 2 and thickness at least 1. A pixel is on a line when its offset
            // from the origin, taken modulo spacing, is below thickness. With spacing 8 and
            // thickness 1, horizontal hatching paints rows 0, 8, 16 and so on relative to the
            // origin.
            int spacing = Math.Max(2, (int)Math.Round(fill.Spacing));
            int thickness = Math.Max(1, (int)Math.Round(fill.StrokeWidth));
            bool NearLine(int value) => PositiveModulo(value, spacing) < thickness;
            int dx = x - patternOriginX;
            int dy = y - patternOriginY;
            // Screen Y grows downward, so dx + dy constant gives lines rising to the right, like
            // '/', and dx - dy constant gives '\'. Cross combines vertical and horizontal, and
            // every other pattern gets both diagonals.
            bool line = fill.HatchPattern switch
            {
                HatchPattern.Horizontal => NearLine(dy),
                HatchPattern.Vertical => NearLine(dx),
                HatchPattern.ForwardDiagonal => NearLine(dx + dy),
                HatchPattern.BackwardDiagonal => NearLine(dx - dy),
                HatchPattern.Cross => NearLine(dx) || NearLine(dy),
                _ => NearLine(dx + dy) || NearLine(dx - dy)
            };
            return line ? fill.Primary : fill.Background;
        }

        // Positions are normalized to the shape's bounding box. Max(1) avoids division by zero for
        // a shape that is one pixel wide or tall.
        double width = Math.Max(1, maxX - minX);
        double height = Math.Max(1, maxY - minY);
        double nx = (x - minX) / width;
        double ny = (y - minY) / height;
        double value;
        if (fill.Kind == ResolvedFillKind.RadialGradient)
        {
            // The distance from the center is measured in normalized box units and divided by the
            // radius, so the value reaches 1 at the radius. A non-square box stretches the rings
            // into ellipses.
            double dx = nx - fill.CenterX, dy = ny - fill.CenterY;
            value = Math.Sqrt(dx * dx + dy * dy) / Math.Max(0.0001, fill.Radius);
        }
        else
        {
            // The angle is in degrees. uy is negated because screen Y points down, so positive
            // angles tilt upward. halfSpan is the largest projection any box corner can reach, so
            // the value runs from 0 to 1 corner to corner: at angle 0 the value equals nx, and at
            // 45 degrees the top-right corner gives exactly 1.
            double angle = fill.Angle * Math.PI / 180.0;
            double ux = Math.Cos(angle), uy = -Math.Sin(angle);
            double projection = (nx - 0.5) * ux + (ny - 0.5) * uy;
            double halfSpan = 0.5 * (Math.Abs(ux) + Math.Abs(uy));
            value = halfSpan <= 0 ? 0.5 : 0.5 + projection / (2 * halfSpan);
        }
        // Clamping keeps radial values beyond the radius at the last stop instead of
        // extrapolating.
        return InterpolateStops(fill.Stops, Math.Clamp(value, 0, 1), fill.Primary);
    }

    /// <summary>
    /// Stops are scanned in list order. Values at or below the first offset take the first paint,
    /// values past every offset take the last, and an empty list returns the fallback. Stops red at
    /// 0 and blue at 1 with value 0.25 mix each channel 25% of the way from red to blue.
    /// </summary>
    private static RasterPaint InterpolateStops(
        IReadOnlyList<ResolvedGradientStop> stops, double value, RasterPaint fallback)
    {
        static byte Mix(byte a, byte b, double t)
            => (byte)Math.Clamp((int)Math.Round(a + (b - a) * t), 0, 255);
        if (stops.Count == 0) return fallback;
        if (value <= stops[0].Offset) return stops[0].Paint;
        for (int i = 1; i < stops.Count; i++)
        {
            if (value > stops[i].Offset) continue;
            var first = stops[i - 1];
            var second = stops[i];
            // The minimum span prevents division by zero when two neighboring stops share an
            // offset.
            double span = Math.Max(0.0001, second.Offset - first.Offset);
            double t = (value - first.Offset) / span;
            return new RasterPaint(
                Mix(first.Paint.R, second.Paint.R, t),
                Mix(first.Paint.G, second.Paint.G, t),
                Mix(first.Paint.B, second.Paint.B, t),
                Mix(first.Paint.A, second.Paint.A, t));
        }
        return stops[^1].Paint;
    }

    /// <summary>
    /// Same dedup as DrawDot, but only rows inside the band are written. Bands cover disjoint rows,
    /// so concurrent workers touch separate _coverGen entries and separate bytes.
    /// </summary>
    public void DrawDotBand(double mapX, double mapY,
                             double scale, double offX, double offY,
                             int bandY0, int bandY1)
    {
        if (_back == null || _coverGen == null) return;
        int x = (int)(offX + mapX * scale);
        int y = (int)(offY - mapY * scale);
        if (x < 0 || x >= _width || y < bandY0 || y >= bandY1) return;
        int cover = y * _width + x;
        if (_coverGen[cover] == _frameGen) return;
        _coverGen[cover] = _frameGen;
        int p = y * _stride + x * 4;
        _back[p] = _lineB; _back[p + 1] = _lineG; _back[p + 2] = _lineR; _back[p + 3] = 255;
    }

    /// <summary>
    /// Same as DrawDot for a point that is already in pixel coordinates.
    /// </summary>
    public void DrawDotPixel(int x, int y)
    {
        if (_back == null || _coverGen == null) return;
        if (x < 0 || x >= _width || y < 0 || y >= _height) return;
        int cover = y * _width + x;
        if (_coverGen[cover] == _frameGen) return;
        _coverGen[cover] = _frameGen;
        int p = y * _stride + x * 4;
        _back[p] = _lineB; _back[p + 1] = _lineG; _back[p + 2] = _lineR; _back[p + 3] = 255;
    }

    /// <summary>
    /// Same disc as DrawPoint for a center that is already projected, in the point color.
    /// </summary>
    public void DrawPointPixel(int cx, int cy, int radius)
    {
        if (_back == null) return;
        if (radius <= 0) { SetPixel(cx, cy, _pointR, _pointG, _pointB, _pointA); return; }
        int r2 = radius * radius;
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
                if (dx * dx + dy * dy <= r2)
                    SetPixel(cx + dx, cy + dy, _pointR, _pointG, _pointB, _pointA);
    }

    public void DrawPointPixel(int cx, int cy, int radius, RasterPaint paint)
    {
        if (_back is null || paint.A == 0) return;
        // A negative radius is treated as 0, so the loop still paints the single center pixel.
        int spot = Math.Max(0, radius);
        int r2 = spot * spot;
        for (int dy = -spot; dy <= spot; dy++)
            for (int dx = -spot; dx <= spot; dx++)
                if (dx * dx + dy * dy <= r2)
                    SetPixel(cx + dx, cy + dy, paint.R, paint.G, paint.B, paint.A);
    }

    /// <summary>
    /// Rows outside the band are skipped before the inner loop, so a disc that straddles two bands
    /// is split between them with no overlap.
    /// </summary>
    public void DrawPointPixelBand(int cx, int cy, int radius, int bandY0, int bandY1,
                                    RasterPaint paint)
    {
        if (_back is null || paint.A == 0) return;
        int spot = Math.Max(0, radius);
        int r2 = spot * spot;
        for (int dy = -spot; dy <= spot; dy++)
        {
            int y = cy + dy;
            if (y < bandY0 || y >= bandY1) continue;
            for (int dx = -spot; dx <= spot; dx++)
            {
                if (dx * dx + dy * dy <= r2)
                    SetPixel(cx + dx, y, paint.R, paint.G, paint.B, paint.A);
            }
        }
    }

    /// <summary>
    /// Square fills the whole (2r+1) box, Diamond keeps |dx|+|dy| &lt;= r, and the default is a
    /// disc. Triangle has its apex on the top row, because negative dy is up on screen, and widens
    /// toward the base. At radius 4 its half-widths are 0 at the apex, 2 on the center row and 4 on
    /// the base row.
    /// </summary>
    internal void DrawMarkerPixelBand(int cx, int cy, int radius, SymbolMarkerShape shape,
                                      int bandY0, int bandY1, RasterPaint paint)
    {
        if (_back is null || paint.A == 0) return;
        int spot = Math.Max(0, radius);
        for (int dy = -spot; dy <= spot; dy++)
        {
            int y = cy + dy;
            if (y < bandY0 || y >= bandY1) continue;
            for (int dx = -spot; dx <= spot; dx++)
            {
                bool inside = shape switch
                {
                    SymbolMarkerShape.Square => true,
                    SymbolMarkerShape.Diamond => Math.Abs(dx) + Math.Abs(dy) <= spot,
                    SymbolMarkerShape.Triangle => dy >= -spot &&
                        Math.Abs(dx) <= (int)Math.Round((dy + spot) * spot / Math.Max(1d, 2d * spot)),
                    _ => dx * dx + dy * dy <= spot * spot
                };
                if (inside)
                    SetPixel(cx + dx, y, paint.R, paint.G, paint.B, paint.A);
            }
        }
    }

    /// <summary>
    /// Slices are sized by each value's share of the positive finite total. Negative or non-finite
    /// values get zero width but keep their index, so colors stay aligned with values. The angle
    /// starts at the left edge and, with screen Y pointing down, sweeps clockwise through the top.
    /// Values [1,3] give boundaries of pi/2 and 2pi, so the first slice is the quarter from left to
    /// top.
    /// </summary>
    internal void DrawPieChart(int cx, int cy, int radius,
                               IReadOnlyList<double> values,
                               IReadOnlyList<RasterPaint> colors)
    {
        if (_back is null || radius < 1 || values.Count == 0 || colors.Count == 0) return;
        double total = values.Where(value => value > 0 && double.IsFinite(value)).Sum();
        if (total <= 0) return;
        var boundaries = new double[values.Count];
        double running = 0;
        for (int i = 0; i < values.Count; i++)
        {
            running += Math.Max(0, double.IsFinite(values[i]) ? values[i] : 0) / total;
            boundaries[i] = running * Math.PI * 2.0;
        }
        int r2 = radius * radius;
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (dx * dx + dy * dy > r2) continue;
                double angle = Math.Atan2(dy, dx) + Math.PI;
                // The slice is the first one whose boundary reaches the angle. If rounding leaves
                // the last cumulative boundary just below 2pi, the fallback assigns the leftover
                // pixels to the final slice.
                int slice = Array.FindIndex(boundaries, boundary => angle <= boundary);
                if (slice < 0) slice = boundaries.Length - 1;
                // When there are fewer colors than values, the last color is reused for the
                // remaining slices.
                RasterPaint paint = colors[Math.Min(slice, colors.Count - 1)];
                SetPixel(cx + dx, cy + dy, paint.R, paint.G, paint.B, paint.A);
            }
        }
    }

    /// <summary>
    /// Draws bars side by side, centered on cx, growing upward from row cy - 1, with heights scaled
    /// so the largest positive value reaches the full height. Width 30 with three values gives
    /// slots of 10 pixels starting at cx - 15. The last column of each slot is left unpainted, so
    /// bar 0 covers cx-15 through cx-7.
    /// </summary>
    internal void DrawBarChart(int cx, int cy, int width, int height,
                               IReadOnlyList<double> values,
                               IReadOnlyList<RasterPaint> colors)
    {
        if (_back is null || width < 1 || height < 1 || values.Count == 0 || colors.Count == 0) return;
        // DefaultIfEmpty(0) keeps Max from throwing when no value is positive and finite. The
        // check below then exits.
        double max = values.Where(value => value > 0 && double.IsFinite(value)).DefaultIfEmpty(0).Max();
        if (max <= 0) return;
        int barWidth = Math.Max(1, width / values.Count);
        int left = cx - barWidth * values.Count / 2;
        for (int i = 0; i < values.Count; i++)
        {
            // Negative values clamp to height 0, so those bars are not painted at all.
            int barHeight = (int)Math.Round(Math.Clamp(values[i] / max, 0, 1) * height);
            RasterPaint paint = colors[Math.Min(i, colors.Count - 1)];
            for (int y = cy - barHeight; y < cy; y++)
                for (int x = left + i * barWidth; x < left + (i + 1) * barWidth - 1; x++)
                    SetPixel(x, y, paint.R, paint.G, paint.B, paint.A);
        }
    }

    /// <summary>
    /// Same disc as DrawPoint, limited to the band's rows. The radius 0 path also checks the band,
    /// because SetPixel alone would let a worker write outside its strip.
    /// </summary>
    public void DrawPointBand(double mapX, double mapY,
                               double scale, double offX, double offY,
                               int radius, int bandY0, int bandY1)
    {
        if (_back == null) return;
        int cx = (int)(offX + mapX * scale);
        int cy = (int)(offY - mapY * scale);

        if (radius <= 0)
        {
            if (cy >= bandY0 && cy < bandY1)
                SetPixel(cx, cy, _pointR, _pointG, _pointB, _pointA);
            return;
        }

        int r2 = radius * radius;
        for (int dy = -radius; dy <= radius; dy++)
        {
            int py = cy + dy;
            if (py < bandY0 || py >= bandY1) continue;
            for (int dx = -radius; dx <= radius; dx++)
                if (dx * dx + dy * dy <= r2)
                    SetPixel(cx + dx, py, _pointR, _pointG, _pointB, _pointA);
        }
    }

    /// <summary>
    /// Uses the given paint instead of the point color. Radius 0 or less paints only the center
    /// pixel, which is also limited to the band.
    /// </summary>
    public void DrawPointBand(double mapX, double mapY,
                              double scale, double offX, double offY,
                              int radius, int bandY0, int bandY1,
                              RasterPaint paint)
    {
        if (_back is null || paint.A == 0) return;
        int cx = (int)(offX + mapX * scale);
        int cy = (int)(offY - mapY * scale);
        int spot = Math.Max(0, radius);
        int r2 = spot * spot;
        for (int dy = -spot; dy <= spot; dy++)
        {
            int py = cy + dy;
            if (py < bandY0 || py >= bandY1) continue;
            for (int dx = -spot; dx <= spot; dx++)
            {
                if (dx * dx + dy * dy <= r2)
                    SetPixel(cx + dx, py, paint.R, paint.G, paint.B, paint.A);
            }
        }
    }

    /// <summary>
    /// Projects with the same truncating cast as DrawPoint and then reuses the pixel-space marker
    /// drawing.
    /// </summary>
    internal void DrawMarkerBand(double mapX, double mapY,
                                 double scale, double offX, double offY,
                                 int radius, SymbolMarkerShape shape,
                                 int bandY0, int bandY1, RasterPaint paint)
    {
        int cx = (int)(offX + mapX * scale);
        int cy = (int)(offY - mapY * scale);
        DrawMarkerPixelBand(cx, cy, radius, shape, bandY0, bandY1, paint);
    }

    /// <summary>
    /// Walks the Bresenham path and gathers, for each row inside the band, the span covered by a
    /// disc of radius half at every step, then paints each pixel of that span once. Horizontal
    /// clipping is left to SetPixel. Widths 1 and 2 give half 0 and use
    /// the clipped one-pixel line instead. Width 5 gives half 2, and width 4 draws the same as
    /// width 3.
    /// </summary>
    private void DrawThickLineBand(int x0, int y0, int x1, int y1,
                                   RasterPaint paint, int width,
                                   int bandY0, int bandY1)
    {
        int half = Math.Max(0, (Math.Max(1, width) - 1) / 2);
        if (half == 0)
        {
            DrawLineBand(x0, y0, x1, y1, paint.R, paint.G, paint.B, paint.A,
                         bandY0, bandY1);
            return;
        }

        int dx = Math.Abs(x1 - x0);
        int dy = Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;
        int top = Math.Max(bandY0, Math.Min(y0, y1) - half);
        int bottom = Math.Min(bandY1 - 1, Math.Max(y0, y1) + half);
        if (top > bottom) return;
        var spanMin = new int[bottom - top + 1];
        var spanMax = new int[bottom - top + 1];
        Array.Fill(spanMin, int.MaxValue);
        Array.Fill(spanMax, int.MinValue);
        while (true)
        {
            for (int ay = -half; ay <= half; ay++)
            {
                int y = y0 + ay;
                if (y < bandY0 || y >= bandY1) continue;
                for (int ax = -half; ax <= half; ax++)
                {
                    if (ax * ax + ay * ay <= half * half)
                    {
                        int x = x0 + ax;
                        if (x < spanMin[y - top]) spanMin[y - top] = x;
                        if (x > spanMax[y - top]) spanMax[y - top] = x;
                    }
                }
            }
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx) { err += dx; y0 += sy; }
        }
        for (int y = top; y <= bottom; y++)
            for (int x = spanMin[y - top]; x <= spanMax[y - top]; x++)
                SetPixel(x, y, paint.R, paint.G, paint.B, paint.A);
    }

    private bool DrawLineBand(int x0, int y0, int x1, int y1,
                              byte r, byte g, byte b, byte a,
                              int bandY0, int bandY1)
    {
        // The segment is first clipped to the full width and the band's rows, so a line reaching
        // far outside the view costs only its visible part. A return value of false means no part
        // of it lies inside.
        if (!ClipLineToRect(ref x0, ref y0, ref x1, ref y1,
                            0, _width - 1, bandY0, bandY1 - 1))
            return false;

        int dx = Math.Abs(x1 - x0);
        int dy = Math.Abs(y1 - y0);
        int sx = (x0 < x1) ? 1 : -1;
        int sy = (y0 < y1) ? 1 : -1;
        int err = dx - dy;

        while (true)
        {
            // This row test stays even after clipping, so no pixel outside the band is ever
            // written.
            if (y0 >= bandY0 && y0 < bandY1)
                SetPixel(x0, y0, r, g, b, a);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx)  { err += dx; y0 += sy; }
        }
        return true;
    }

    /// <summary>
    /// Liang-Barsky clipping. Each ClipTest narrows the parameter range [u1,u2] along the segment
    /// against one edge of the rectangle, and an empty range rejects the segment. The far end is
    /// recomputed first because its formula uses the original x0 and y0; updating x0 first would
    /// shift it.
    /// </summary>
    private static bool ClipLineToRect(ref int x0, ref int y0, ref int x1, ref int y1,
                                       int minX, int maxX, int minY, int maxY)
    {
        // An empty rectangle, such as a band with bandY1 <= bandY0, rejects every segment.
        if (maxX < minX || maxY < minY) return false;

        double dx = x1 - (double)x0;
        double dy = y1 - (double)y0;
        double u1 = 0, u2 = 1;
        if (!ClipTest(-dx, x0 - minX, ref u1, ref u2)) return false;
        if (!ClipTest(dx,  maxX - x0, ref u1, ref u2)) return false;
        if (!ClipTest(-dy, y0 - minY, ref u1, ref u2)) return false;
        if (!ClipTest(dy,  maxY - y0, ref u1, ref u2)) return false;

        if (u2 < 1)
        {
            x1 = (int)Math.Round(x0 + u2 * dx);
            y1 = (int)Math.Round(y0 + u2 * dy);
        }
        if (u1 > 0)
        {
            x0 = (int)Math.Round(x0 + u1 * dx);
            y0 = (int)Math.Round(y0 + u1 * dy);
        }
        return true;
    }

    private static bool ClipTest(double p, double q, ref double u1, ref double u2)
    {
        // p is the segment's movement toward this boundary and q is the start's distance inside
        // it. A p near zero means the segment runs parallel, so it survives only if it starts
        // inside (q >= 0).
        if (Math.Abs(p) <= 1e-12) return q >= 0;
        double r = q / p;
        // A negative p means the segment is entering, which can raise u1; a positive p means it is
        // leaving, which can lower u2. For example, x0=-10, x1=10 against minX 0 gives p=-20,
        // q=-10 and r=0.5, so the clipped start becomes -10 + 0.5*20 = 0.
        if (p < 0)
        {
            if (r > u2) return false;
            if (r > u1) u1 = r;
        }
        else
        {
            if (r < u1) return false;
            if (r < u2) u2 = r;
        }
        return true;
    }

    /// <summary>
    /// Same even-odd scan as FillPolygonScanline, but with caller-owned arrays and with rows
    /// limited to the band instead of the whole bitmap.
    /// </summary>
    private void FillScanlineBand(int[] px, int[] py, int[] xbuf, int n,
                                   int bandY0, int bandY1)
    {
        if (_fillA == 0) return;

        // Find vertical extent
        int minY = int.MaxValue, maxY = int.MinValue;
        for (int i = 0; i < n; i++)
        {
            if (py[i] < minY) minY = py[i];
            if (py[i] > maxY) maxY = py[i];
        }
        // Clip to band
        minY = Math.Max(bandY0, minY);
        maxY = Math.Min(bandY1 - 1, maxY);

        if (xbuf.Length < n) return;
        for (int y = minY; y <= maxY; y++)
        {
            int cnt = 0;
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1 == n) ? 0 : i + 1;
                int yi = py[i], yj = py[next];
                if ((yi <= y && yj > y) || (yj <= y && yi > y))
                {
                    int xi = px[i], xj = px[next];
                    int cross = xi + (int)((long)(y - yi) * (xj - xi) / (yj - yi));
                    xbuf[cnt++] = cross;
                }
            }

            if (cnt < 2) continue;
            Array.Sort(xbuf, 0, cnt);

            for (int k = 0; k + 1 < cnt; k += 2)
            {
                int xa = Math.Max(0, xbuf[k]);
                int xb = Math.Min(_width - 1, xbuf[k + 1]);
                for (int x = xa; x <= xb; x++)
                    SetPixel(x, y, _fillR, _fillG, _fillB, _fillA);
            }
        }
    }

    /// <summary>
    /// Grows the serial scratch arrays to hold n vertices and never shrinks them. _px and _py are
    /// replaced together so they stay the same length.
    /// </summary>
    private void EnsureProjBuffer(int n)
    {
        if (_px.Length < n)
        {
            _px = new int[n];
            _py = new int[n];
        }
        if (_xbuf.Length < n)
            _xbuf = new int[n];
    }

    /// <summary>
    /// Unclipped Bresenham that visits every step and relies on SetPixel to drop pixels off the
    /// bitmap. Both endpoints are inclusive: (0,0) to (4,2) paints (0,0), (1,0), (2,1), (3,1) and
    /// (4,2).
    /// </summary>
    private void DrawLineBresenham(int x0, int y0, int x1, int y1,
                                   byte r, byte g, byte b, byte a)
    {
        int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
        int sx = (x0 < x1) ? 1 : -1;
        int sy = (y0 < y1) ? 1 : -1;
        int err = dx - dy;

        while (true)
        {
            SetPixel(x0, y0, r, g, b, a);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 <  dx) { err += dx; y0 += sy; }
        }
    }

    private void FillPolygonScanline(int n)
    {
        // At fill alpha 0 nothing would change, so the scan is skipped and only the outline drawn
        // by DrawPolygon remains.
        if (_fillA == 0) return;

        // Find vertical extent (IO-3b: lazy stackalloc replaced by cached buffer)
        int minY = int.MaxValue, maxY = int.MinValue;
        for (int i = 0; i < n; i++)
        {
            if (_py[i] < minY) minY = _py[i];
            if (_py[i] > maxY) maxY = _py[i];
        }
        // Rows are clamped to the bitmap, so a polygon far above or below the view scans no rows.
        minY = Math.Max(0, minY);
        maxY = Math.Min(_height - 1, maxY);

        for (int y = minY; y <= maxY; y++)
        {
            // Compute crossings
            int cnt = 0;
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1 == n) ? 0 : i + 1;
                int yi = _py[i], yj = _py[next];
                if ((yi <= y && yj > y) || (yj <= y && yi > y))
                {
                    int xi = _px[i], xj = _px[next];
                    int cross = xi + (int)((long)(y - yi) * (xj - xi) / (yj - yi));
                    _xbuf[cnt++] = cross;
                }
            }

            if (cnt < 2) continue;
            Array.Sort(_xbuf, 0, cnt);

            // Fill pairs
            for (int k = 0; k + 1 < cnt; k += 2)
            {
                int xa = Math.Max(0, _xbuf[k]);
                int xb = Math.Min(_width - 1, _xbuf[k + 1]);
                for (int x = xa; x <= xb; x++)
                    SetPixel(x, y, _fillR, _fillG, _fillB, _fillA);
            }
        }
    }

    /// <summary>
    /// Write pixel with alpha compositing (source-over in BGRA).
    /// </summary>
    private void SetPixel(int x, int y, byte r, byte g, byte b, byte a)
    {
        // The bounds check lets every caller pass coordinates outside the bitmap.
        if (x < 0 || x >= _width || y < 0 || y >= _height || _back == null) return;

        int pos = y * _stride + x * 4;

        // A fully opaque source replaces the destination outright, with no arithmetic.
        if (a >= 255)
        {
            // Opaque — fast path: direct write
            _back[pos]     = b;
            _back[pos + 1] = g;
            _back[pos + 2] = r;
            _back[pos + 3] = 255;
            return;
        }

        // Premultiplied source-over compositing
        int sA = a;
        int dA = _back[pos + 3];
        int invA = 255 - sA;

        // dstA = sA + dstA*(1-sA/255)   (integer approx, ±1)
        int dstA = sA + (dA * invA + 127) / 255;
        // This happens only when both the source and the existing pixel are fully transparent. The
        // pixel is then set to transparent black, and the division by dstA below is never reached.
        if (dstA <= 0)
        {
            _back[pos]     = 0;
            _back[pos + 1] = 0;
            _back[pos + 2] = 0;
            _back[pos + 3] = 0;
            return;
        }

        // Premultiplied source-over:
        // sr/sg/sb are straight RGB; premultiply src by sA and dst by dA*invA/255.
        // result_pre = src_pre + dst_pre*(1-sA/255)
        // straight_channel = premul_channel * 255 / dstA  (integer)
        _back[pos]     = (byte)((b * sA + _back[pos]     * dA * invA / 255) / dstA);
        _back[pos + 1] = (byte)((g * sA + _back[pos + 1] * dA * invA / 255) / dstA);
        _back[pos + 2] = (byte)((r * sA + _back[pos + 2] * dA * invA / 255) / dstA);
        _back[pos + 3] = (byte)dstA;
    }
}
