/*
 * Renders one preview frame in software. RasterizeFrame queries the visible polygon, polyline and
 * point ids and classifies each part. It lays the usable parts into one shared integer vertex pool
 * by prefix sums, projects them, groups polygon parts by layer id and object id, and draws each
 * symbol pass in horizontal bands. It then draws the aggregated point pixels and the feature
 * charts. The per-part arrays (_poly* and _ln*) are indexed by position in the query buffers and
 * shared between stages, so classification must run before layout, layout before projection, and
 * projection before grouping and drawing. Every pool grows by doubling and is reused across
 * frames, so a frame never shrinks it.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// Packs a colour into one 32-bit value with blue in the low byte and alpha in the high byte,
    /// which is BGRA order in memory on little-endian machines; for example R=0x12, G=0x34, B=0x56,
    /// A=0xFF gives 0xFF123456.
    /// </summary>
    private static uint PackBgra((byte R, byte G, byte B, byte A) color) =>
        color.B | ((uint)color.G << 8) | ((uint)color.R << 16) | ((uint)color.A << 24);

    /// <summary>
    /// Empties the chart overlay and resets it so that the next time it is shown it starts with no
    /// stale children and no leftover pan or zoom transform.
    /// </summary>
    private void HideFeatureOverlay()
    {
        // The overlay may not have been created yet, in which case there is nothing to hide.
        if (_featureOverlay is null)
            return;

        _featureOverlay.Children.Clear();
        _featureOverlay.RenderTransform = Transform.Identity;
        // Collapsed rather than Hidden, so the empty overlay takes no layout space and receives no
        // hit tests.
        _featureOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Grows the shared projected vertex pool by doubling the current length until it reaches need;
    /// for example a length of 1024 and a need of 3000 give 2048 and then 4096. Array.Resize keeps
    /// the existing entries, and both axes always end with the same length.
    /// </summary>
    private void EnsureProjCapacity(int need)
    {
        if (_projX.Length >= need)
            return;

        int cap = _projX.Length;
        while (cap < need)
            cap <<= 1;

        // Resize-only growth replaces both arrays each call (Array.Resize allocates new).
        Array.Resize(ref _projX, cap);
        Array.Resize(ref _projY, cap);
    }

    /// <summary>
    /// Grows five parallel per-part arrays in lockstep, using the length of kind as the measure for
    /// all of them. Every caller must pass arrays that were created and resized together, or the
    /// other four could be shorter than kind.
    /// </summary>
    private static void EnsureSlot(
        ref sbyte[] kind,
        ref int[] a,
        ref int[] b,
        ref int[] c,
        ref int[] d,
        int need)
    {
        // Slots are indexed by position in a query buffer, so need is the buffer count; a larger
        // array from an earlier frame is reused as it is.
        if (kind.Length >= need) return;
        int cap = kind.Length;
        while (cap < need) cap <<= 1;
        Array.Resize(ref kind, cap);
        Array.Resize(ref a, cap);
        Array.Resize(ref b, cap);
        Array.Resize(ref c, cap);
        Array.Resize(ref d, cap);
    }

    /// <summary>
    /// Projects one polygon part (a closed ring) directly into <paramref name="poolX"/>/<paramref name="poolY"/> at
    /// <paramref name="regionStart"/>, with consecutive duplicate snapping. Returns the vertex count.
    /// </summary>
    private static int ProjectPolygonPart(
        List<PointF> ring,
        double scale,
        double offX,
        double offY,
        int[] poolX,
        int[] poolY,
        int regionStart,
        out int topY,
        out int botY)
    {
        int ringCount = ring.Count;
        int cnt = regionStart;
        // Starting from int.MinValue guarantees that the first vertex is written, because
        // ProjectScreenCoordinate clamps to plus or minus 2^24 and never returns int.MinValue.
        int lastPx = int.MinValue, lastPy = int.MinValue;

        for (int k = 0; k < ringCount; k++)
        {
            int px = ProjectScreenCoordinate(offX + ring[k].X * scale);
            // Map Y grows upward while screen rows grow downward, so Y is subtracted from the
            // offset. Only consecutive identical pixels are dropped, so the output never exceeds
            // ring.Count, which is the length the caller reserved at regionStart.
            int py = ProjectScreenCoordinate(offY - ring[k].Y * scale);
            if (px != lastPx || py != lastPy)
            {
                poolX[cnt] = px;
                poolY[cnt] = py;
                cnt++;
                lastPx = px;
                lastPy = py;
            }
        }

        // For an empty ring the loop does not run and the bounds stay inverted (top int.MaxValue,
        // bottom int.MinValue), so the part overlaps no band in the row tests.
        int vertCount = cnt - regionStart;
        int topYv = int.MaxValue;
        int botYv = int.MinValue;
        for (int k = regionStart; k < regionStart + vertCount; k++)
        {
            int y = poolY[k];
            if (y < topYv) topYv = y;
            if (y > botYv) botYv = y;
        }
        topY = topYv;
        botY = botYv;
        return vertCount;
    }

    /// <summary>
    /// Rounds a screen coordinate to an integer pixel. NaN maps to 0 and anything beyond
    /// ±16,777,216 is clamped, so infinities and huge zoom values still yield ints whose
    /// differences cannot overflow; for example 3e9 becomes 16,777,216.
    /// </summary>
    private static int ProjectScreenCoordinate(double value)
    {
        const double bound = 1 << 24;
        if (double.IsNaN(value))
            return 0;
        if (value <= -bound)
            return (int)-bound;
        if (value >= bound)
            return (int)bound;
        // Math.Round uses round-half-to-even by default, so 2.5 becomes 2 and 3.5 becomes 4.
        return (int)Math.Round(value);
    }

    /// <summary>
    /// Same clamp as ProjectScreenCoordinate, but it keeps the fraction for sub-pixel work.
    /// Infinities map to 0 here, whereas the integer version clamps them to the bound.
    /// </summary>
    private static double ProjectScreenCoordinateDouble(double value)
    {
        const double bound = 1 << 24;
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0;
        if (value <= -bound)
            return -bound;
        if (value >= bound)
            return bound;
        return value;
    }

    /// <summary>
    /// Projects a polyline part directly into the pool. Consecutive duplicate projected vertices are
    /// dropped, very short lines are widened to a minimum screen span, and a line that collapses to a
    /// single pixel becomes a 1px stub. Returns the vertex count.
    /// </summary>
    private static int ProjectAndSimplifyPolyline(
        List<PointF> line,
        double scale,
        double offX,
        double offY,
        int[] poolX,
        int[] poolY,
        int regionStart,
        DpScratch scratch,
        double pixelTol,
        out int topY,
        out int botY)
    {
        int lineCount = line.Count;
        // Stage A already gives kind -1 to lines with fewer than two vertices. Returning 0 with
        // inverted bounds keeps any such line out of every band test.
        if (lineCount < 2)
        {
            topY = int.MaxValue;
            botY = int.MinValue;
            return 0;
        }

        // The writes below assume ScreenX and ScreenY hold at least lineCount entries after this
        // call, which includes index 1 for the stub, since lineCount is at least 2 here.
        scratch.EnsureDouble(lineCount);
        double[] sx = scratch.ScreenX;
        double[] sy = scratch.ScreenY;

        // 1. Project all vertices into the scratch doubles, dropping consecutive duplicates.
        int scrCount = 0;
        double prevDx = double.NaN, prevDy = double.NaN;
        for (int k = 0; k < lineCount; k++)
        {
            double dx = ProjectScreenCoordinateDouble(offX + line[k].X * scale);
            double dy = ProjectScreenCoordinateDouble(offY - line[k].Y * scale);
            // The duplicate test uses a 1e-9 pixel tolerance on the unrounded values, so vertices
            // that differ by a fraction of a pixel survive this step and are merged only after
            // rounding in step 2.
            if (scrCount > 0
                && Math.Abs(dx - prevDx) <= 1e-9
                && Math.Abs(dy - prevDy) <= 1e-9)
                continue;
            sx[scrCount] = dx;
            sy[scrCount] = dy;
            scrCount++;
            prevDx = dx;
            prevDy = dy;
        }

        if (scrCount < 2)
        {
            // Single-vertex or zero-length line. Synthesise a 1px stub so it stays visible.
            double sx0 = scrCount == 1 ? sx[0] : ProjectScreenCoordinateDouble(offX + line[0].X * scale);
            double sy0 = scrCount == 1 ? sy[0] : ProjectScreenCoordinateDouble(offY - line[0].Y * scale);
            sx[0] = sx0 - 0.5;
            sy[0] = sy0;
            sx[1] = sx0 + 0.5;
            sy[1] = sy0;
            scrCount = 2;
        }
        // Must run before rounding so that the widened endpoints, and not the original ones,
        // decide the integer pixels and the stub direction below.
        EnsureMinimumPolylineScreenSpan(sx, sy, scrCount);

        // 2. Round to ints and drop consecutive duplicates again.
        int cnt = regionStart;
        int lastPx = int.MinValue, lastPy = int.MinValue;
        // The overall direction is taken from the first and last screen vertices after widening;
        // it is used only if rounding collapses everything into one pixel.
        double dirX = sx[scrCount - 1] - sx[0];
        double dirY = sy[scrCount - 1] - sy[0];
        for (int k = 0; k < scrCount; k++)
        {
            int px = ProjectScreenCoordinate(sx[k]);
            int py = ProjectScreenCoordinate(sy[k]);
            // The cnt <= regionStart clause forces the first vertex into the pool whatever the
            // sentinel values are.
            if (cnt <= regionStart || px != lastPx || py != lastPy)
            {
                poolX[cnt] = px;
                poolY[cnt] = py;
                cnt++;
                lastPx = px;
                lastPy = py;
            }
        }

        int vertCount = cnt - regionStart;
        // Rounding can still merge the widened endpoints into one pixel. The second vertex is then
        // placed one pixel away, so the stroke code always gets a real segment, and it fits
        // because at least two slots are reserved for this line.
        if (vertCount < 2)
        {
            int centerDataX = vertCount == 1 ? poolX[regionStart] : ProjectScreenCoordinate(sx[0]);
            int centerDataY = vertCount == 1 ? poolY[regionStart] : ProjectScreenCoordinate(sy[0]);
            int stubDx;
            int stubDy;
            // The stub follows the dominant axis of the line's direction; for example dirX = -1.2
            // and dirY = 0.5 give a step of (-1, 0), and a tie goes to the horizontal step.
            if (Math.Abs(dirX) >= Math.Abs(dirY))
            {
                stubDx = dirX < 0 ? -1 : 1;
                stubDy = 0;
            }
            else
            {
                stubDx = 0;
                stubDy = dirY < 0 ? -1 : 1;
            }
            poolX[regionStart] = centerDataX;
            poolY[regionStart] = centerDataY;
            poolX[regionStart + 1] = centerDataX + stubDx;
            poolY[regionStart + 1] = centerDataY + stubDy;
            vertCount = 2;
        }

        // The Y extent of the final integer vertices is what the band loop compares against
        // bandMin and bandMax.
        int localTop = int.MaxValue;
        int localBot = int.MinValue;
        for (int k = regionStart; k < regionStart + vertCount; k++)
        {
            int y = poolY[k];
            if (y < localTop) localTop = y;
            if (y > localBot) localBot = y;
        }
        topY = localTop;
        botY = localBot;
        return vertCount;
    }

    /// <summary>
    /// Stretches a line whose first-to-last distance is under 1.35 px to exactly 1.35 px. It moves
    /// only the two endpoints, symmetrically about their midpoint, along their direction. For
    /// example, ends (10,10) and (10.6,10.8) have a length of 1.0 and a midpoint of (10.3,10.4),
    /// and they become (9.895,9.86) and (10.705,10.94). Intermediate vertices are not touched.
    /// </summary>
    private static void EnsureMinimumPolylineScreenSpan(double[] sx, double[] sy, int count)
    {
        if (count < 2)
            return;

        double dirX = sx[count - 1] - sx[0];
        double dirY = sy[count - 1] - sy[0];
        double rawLen = Math.Sqrt(dirX * dirX + dirY * dirY);
        const double minSpan = 1.35;
        if (rawLen >= minSpan)
            return;

        // When the endpoints coincide there is no direction to keep, so the widening is
        // horizontal.
        if (rawLen <= 1e-9)
        {
            dirX = 1;
            dirY = 0;
            rawLen = 1;
        }

        double centerX = (sx[0] + sx[count - 1]) * 0.5;
        double centerY = (sy[0] + sy[count - 1]) * 0.5;
        double nx = dirX / rawLen;
        double ny = dirY / rawLen;
        double half = minSpan / 2.0;
        sx[0] = centerX - nx * half;
        sy[0] = centerY - ny * half;
        sx[count - 1] = centerX + nx * half;
        sy[count - 1] = centerY + ny * half;
    }

    /// <summary>
    /// Ramer-Douglas-Peucker in place over the projected screen vertices over
    /// <c>poolX/poolY[start..start+cnt)</c>. Returns the post-simplification count.
    /// Endpoints are always preserved; only intermediate vertices with deviation &gt; tolerance are kept.
    /// </summary>
    private static int SimplifyRegion(
        int[] poolX,
        int[] poolY,
        int start,
        int cnt,
        bool[] keep,
        int[] stack,
        double pixelTol)
    {
        if (cnt <= 2)
            return cnt;

        for (int k = 0; k < cnt; k++)
            keep[k] = false;
        keep[0] = true;
        keep[cnt - 1] = true;

        // The comparison uses squared distances, which avoids a square root per vertex.
        double tol2 = pixelTol * pixelTol;
        int sp = 0;
        stack[sp++] = 0;
        stack[sp++] = cnt - 1;

        // The explicit stack holds (lo, hi) index pairs, pushed lo first, in place of recursion.
        // The keep array must hold at least cnt entries, and the stack must hold every pair
        // waiting at once.
        while (sp > 0)
        {
            int hi = stack[--sp];
            int lo = stack[--sp];
            if (hi <= lo + 1) continue;
            double ax = poolX[start + lo];
            double ay = poolY[start + lo];
            double bx = poolX[start + hi];
            double by = poolY[start + hi];
            double dx = bx - ax;
            double dy = by - ay;
            double lenSq = dx * dx + dy * dy;
            double maxDev = -1;
            int maxIdx = -1;
            for (int k = lo + 1; k < hi; k++)
            {
                double px = poolX[start + k];
                double py = poolY[start + k];
                double devSq;
                // If the segment's endpoints coincide, the deviation is the distance to that
                // single point.
                if (lenSq <= 1e-12)
                {
                    double ddx = px - ax;
                    double ddy = py - ay;
                    devSq = ddx * ddx + ddy * ddy;
                }
                else
                {
                    // t is clamped to [0,1], so the deviation is measured to the segment and not
                    // to the infinite line; a vertex beyond an endpoint is measured to that
                    // endpoint.
                    double t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
                    if (t < 0) t = 0;
                    else if (t > 1) t = 1;
                    double projX = ax + t * dx;
                    double projY = ay + t * dy;
                    double ddx = px - projX;
                    double ddy = py - projY;
                    devSq = ddx * ddx + ddy * ddy;
                }
                if (devSq > maxDev)
                {
                    maxDev = devSq;
                    maxIdx = k;
                }
            }
            // For example, with pixelTol 0.5, the points (0,0), (5,1), (10,0) keep the middle
            // vertex because 1 > 0.25, while (5,0.4) is dropped because 0.16 <= 0.25, which leaves
            // 2 vertices.
            if (maxDev > tol2 && maxIdx > lo)
            {
                keep[maxIdx] = true;
                stack[sp++] = lo;
                stack[sp++] = maxIdx;
                stack[sp++] = maxIdx;
                stack[sp++] = hi;
            }
        }

        // The compaction runs in order and in place, which is valid because the write index never
        // passes the read index.
        int w = start;
        for (int k = 0; k < cnt; k++)
        {
            if (!keep[k]) continue;
            poolX[w] = poolX[start + k];
            poolY[w] = poolY[start + k];
            w++;
        }

        return w - start;
    }

    /// <summary>
    /// Variant of <see cref="SimplifyRegion"/> for a double-precision polyline.
    /// </summary>
    private static int SimplifyDoubleRegion(
        double[] x,
        double[] y,
        int cnt,
        bool[] keep,
        int[] stack,
        double pixelTol)
    {
        // Unlike SimplifyRegion, the region always starts at index 0 of x and y, and the result is
        // compacted to the front of those arrays.
        if (cnt <= 2)
            return cnt;

        for (int k = 0; k < cnt; k++)
            keep[k] = false;
        keep[0] = true;
        keep[cnt - 1] = true;

        double tol2 = pixelTol * pixelTol;
        int sp = 0;
        stack[sp++] = 0;
        stack[sp++] = cnt - 1;

        while (sp > 0)
        {
            int hi = stack[--sp];
            int lo = stack[--sp];
            if (hi <= lo + 1) continue;
            double ax = x[lo], ay = y[lo];
            double bx = x[hi], by = y[hi];
            double dx = bx - ax, dy = by - ay;
            double lenSq = dx * dx + dy * dy;
            double maxDev = -1;
            int maxIdx = -1;
            for (int k = lo + 1; k < hi; k++)
            {
                double px = x[k], py = y[k];
                double devSq;
                if (lenSq <= 1e-12)
                {
                    double ddx = px - ax, ddy = py - ay;
                    devSq = ddx * ddx + ddy * ddy;
                }
                else
                {
                    double t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    double pX = ax + t * dx, pY = ay + t * dy;
                    double ddx = px - pX, ddy = py - pY;
                    devSq = ddx * ddx + ddy * ddy;
                }
                if (devSq > maxDev)
                {
                    maxDev = devSq;
                    maxIdx = k;
                }
            }
            if (maxDev > tol2 && maxIdx > lo)
            {
                keep[maxIdx] = true;
                stack[sp++] = lo;
                stack[sp++] = maxIdx;
                stack[sp++] = maxIdx;
                stack[sp++] = hi;
            }
        }

        // The kept vertices keep their original order, so the endpoints stay first and last.
        int w = 0;
        for (int k = 0; k < cnt; k++)
        {
            if (!keep[k]) continue;
            x[w] = x[k];
            y[w] = y[k];
            w++;
        }
        return w;
    }

    /// <summary>
    /// The three job arrays are parallel, indexed by job number, and always resized together; the
    /// length of _jobKind is the measure for all three.
    /// </summary>
    private void EnsureJobs(int need)
    {
        if (_jobKind.Length >= need) return;
        int cap = _jobKind.Length;
        while (cap < need) cap <<= 1;
        Array.Resize(ref _jobKind, cap);
        Array.Resize(ref _jobQi, cap);
        Array.Resize(ref _jobIdx, cap);
    }

    /// <summary>
    /// _polyGroupOrder is indexed by candidate part while the seven per-group arrays are indexed by
    /// group. They are grown separately, but the group arrays grow together, and a group count
    /// never exceeds the candidate count.
    /// </summary>
    private void EnsurePolygonGroupCapacity(int need)
    {
        if (_polyGroupOrder.Length < need)
        {
            int cap = _polyGroupOrder.Length;
            while (cap < need) cap <<= 1;
            Array.Resize(ref _polyGroupOrder, cap);
        }

        if (_polyGroupStart.Length < need)
        {
            int cap = _polyGroupStart.Length;
            while (cap < need) cap <<= 1;
            Array.Resize(ref _polyGroupStart, cap);
            Array.Resize(ref _polyGroupLen, cap);
            Array.Resize(ref _polyGroupTopY, cap);
            Array.Resize(ref _polyGroupBotY, cap);
            Array.Resize(ref _polyGroupVertLen, cap);
            Array.Resize(ref _polyGroupAnchorX, cap);
            Array.Resize(ref _polyGroupAnchorY, cap);
        }
    }

    /// <summary>
    /// Collects the polygon parts that survived projection, sorts them by layer id and then object
    /// id, and turns each run of equal keys into one fill group. Each group records where its run
    /// starts in _polyGroupOrder, its part count, its merged Y extent, its total vertex count and
    /// an anchor, so that the band loop can treat all parts of one feature as a unit.
    /// </summary>
    private void BuildPolygonFillGroups(
        GeometryData frame,
        List<int> polyBuf,
        double scale,
        double offsetX,
        double offsetY)
    {
        int candidateCount = 0;
        for (int j = 0; j < polyBuf.Count; j++)
        {
            // _polyLen now holds the projected vertex count, not the raw one, so a ring that
            // collapses to fewer than three distinct pixels is left out of fill grouping.
            if (_polyKind[j] != 0 || _polyLen[j] < 3) continue;
            // Grows one slot at a time; the doubling in EnsurePolygonGroupCapacity keeps the
            // number of actual reallocations small.
            EnsurePolygonGroupCapacity(Math.Max(1, candidateCount + 1));
            _polyGroupOrder[candidateCount++] = j;
        }

        _polyGroupCount = 0;
        if (candidateCount == 0)
            return;

        // Array.Sort is not stable, so the final comparison by job index makes the order of parts
        // within one feature the same on every frame.
        Array.Sort(_polyGroupOrder, 0, candidateCount, Comparer<int>.Create((a, b) =>
        {
            int layerA = GetPolygonLayerId(frame, polyBuf[a]);
            int layerB = GetPolygonLayerId(frame, polyBuf[b]);
            int layerCompare = layerA.CompareTo(layerB);
            if (layerCompare != 0) return layerCompare;

            long oidA = GetPolygonOid(frame, polyBuf[a]);
            long oidB = GetPolygonOid(frame, polyBuf[b]);
            int oidCompare = oidA.CompareTo(oidB);
            if (oidCompare != 0) return oidCompare;

            return a.CompareTo(b);
        }));

        int start = 0;
        const int initialAnchorCapacity = 64;
        var anchorIntersections = new List<double>(initialAnchorCapacity);
        // Each run of equal layer id and object id forms a group; for example, sorted parts (1,3),
        // (2,7), (2,7) produce a group of length 1 starting at 0 and a group of length 2 starting
        // at 1.
        while (start < candidateCount)
        {
            int firstJob = _polyGroupOrder[start];
            int layerId = GetPolygonLayerId(frame, polyBuf[firstJob]);
            long oid = GetPolygonOid(frame, polyBuf[firstJob]);
            int end = start + 1;
            while (end < candidateCount)
            {
                int nextJob = _polyGroupOrder[end];
                int nextPolyIndex = polyBuf[nextJob];
                if (GetPolygonLayerId(frame, nextPolyIndex) != layerId
                    || GetPolygonOid(frame, nextPolyIndex) != oid)
                    break;
                end++;
            }

            EnsurePolygonGroupCapacity(Math.Max(1, _polyGroupCount + 1));

            // The group's vertical extent is the union of its parts' extents, and the vertex
            // length is their sum, with negatives counted as 0.
            int groupTop = int.MaxValue;
            int groupBottom = int.MinValue;
            int groupVertexLength = 0;
            for (int i = start; i < end; i++)
            {
                int jobIndex = _polyGroupOrder[i];
                if (_polyTopY[jobIndex] < groupTop)
                    groupTop = _polyTopY[jobIndex];
                if (_polyBotY[jobIndex] > groupBottom)
                    groupBottom = _polyBotY[jobIndex];
                groupVertexLength += Math.Max(0, _polyLen[jobIndex]);
            }

            _polyGroupStart[_polyGroupCount] = start;
            _polyGroupLen[_polyGroupCount] = end - start;
            _polyGroupTopY[_polyGroupCount] = groupTop;
            _polyGroupBotY[_polyGroupCount] = groupBottom;
            _polyGroupVertLen[_polyGroupCount] = groupVertexLength;
            // Writing through refs stores FindStableAnchorY's tuple straight into the per-group
            // anchor arrays.
            ref int anchorX = ref _polyGroupAnchorX[_polyGroupCount];
            ref int anchorY = ref _polyGroupAnchorY[_polyGroupCount];
            (anchorX, anchorY) = FindStableAnchorY(start, end, groupTop, groupBottom);
            _polyGroupCount++;
            start = end;
        }

        // Casts 33 horizontal scanlines between top and bottom over the group's projected parts
        // and returns the midpoint of the widest inside span (even-odd pairs of the sorted
        // crossings); with no crossing it falls back to the group's first vertex.
        (int X, int Y) FindStableAnchorY(int groupStart, int groupEnd, int top, int bottom)
        {
            double bestSpan = -1, bestX = 0, bestY = 0;
            double height = Math.Max(1, bottom - top);
            const int scanlineCount = 33;
            for (int line = 0; line < scanlineCount; line++)
            {
                double y = top + (line + 0.5) * height / scanlineCount;
                anchorIntersections.Clear();
                for (int i = groupStart; i < groupEnd; i++)
                {
                    int job = _polyGroupOrder[i];
                    int base0 = _polyStart[job];
                    int vertexCount = _polyLen[job];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        int next = v + 1 == vertexCount ? 0 : v + 1;
                        double y1 = _projY[base0 + v], y2 = _projY[base0 + next];
                        // Half-open test: a vertex on the scanline counts once and horizontal
                        // edges are skipped.
                        if (!((y1 <= y && y2 > y) || (y2 <= y && y1 > y))) continue;
                        double x1 = _projX[base0 + v], x2 = _projX[base0 + next];
                        anchorIntersections.Add(x1 + (y - y1) * (x2 - x1) / (y2 - y1));
                    }
                }
                anchorIntersections.Sort();
                for (int edge = 0; edge + 1 < anchorIntersections.Count; edge += 2)
                {
                    double span = anchorIntersections[edge + 1] - anchorIntersections[edge];
                    if (span <= bestSpan) continue;
                    bestSpan = span;
                    bestX = (anchorIntersections[edge] + anchorIntersections[edge + 1]) * 0.5;
                    bestY = y;
                }
            }
            if (bestSpan >= 0)
                return ((int)Math.Round(bestX), (int)Math.Round(bestY));
            int firstVertex = _polyStart[_polyGroupOrder[groupStart]];
            return (_projX[firstVertex], _projY[firstVertex]);
        }
    }

    /// <summary>
    /// Projects one job into the pool region that layout reserved for it. _jobQi is the slot in the
    /// per-part arrays that receives the count and the Y bounds, and _jobIdx selects the geometry
    /// part. Because duplicates are dropped, the stored count can be smaller than the reserved
    /// length; the rest of the region is simply left unused.
    /// </summary>
    private void ProjectJob(
        GeometryData frame,
        int j,
        double scale,
        double offsetX,
        double offsetY,
        int[] ppx,
        int[] ppy,
        DpScratch scratch,
        double pixelTol)
    {
        int qi = _jobQi[j];
        int idx = _jobIdx[j];
        // Kind 0 marks a polygon job and kind 1 a polyline job, as assigned in the layout step of
        // RasterizeFrame.
        if (_jobKind[j] == 0)
        {
            int n = ProjectPolygonPart(
                frame.PolygonParts[idx],
                scale,
                offsetX,
                offsetY,
                ppx,
                ppy,
                _polyStart[qi],
                out int pTop,
                out int pBot);
            _polyLen[qi] = n;
            _polyTopY[qi] = pTop;
            _polyBotY[qi] = pBot;
        }
        else
        {
            int n = ProjectAndSimplifyPolyline(
                frame.PolylineParts[idx],
                scale,
                offsetX,
                offsetY,
                ppx,
                ppy,
                _lnStart[qi],
                scratch,
                pixelTol,
                out int lTop,
                out int lBot);
            _lnLen[qi] = n;
            _lnTopY[qi] = lTop;
            _lnBotY[qi] = lBot;
        }
    }

    /// <summary>
    /// Synchronous software rasterizer pipeline. Queries the frame's spatial index, classifies each visible
    /// geometry part, projects it once into a shared vertex pool, groups polygon parts per feature and
    /// rasterizes into the back buffer in horizontal bands, followed by feature charts.
    /// There is no <c>await</c> anywhere in this method, so synchronous callers never block their UI message loop.
    /// </summary>
    /// <returns>Total number of features considered (for diagnostics).</returns>
    private long RasterizeFrame(
        GeometryData frame,
        Bounds viewport,
        double mapTolerance,
        double scale,
        double offsetX,
        double offsetY,
        int w,
        int h,
        CancellationToken token,
        RenderPerfInfo perf,
        ResolvedSymbolStyle[]? capturedStyles = null,
        FeatureRenderFacts? featureFacts = null,
        bool desaturateUnselected = false)
    {
        // Every band and pass reads this one style snapshot, so a style change in the middle of a
        // frame cannot mix two styles.
        var symbolStyles = capturedStyles ?? CaptureCurrentSymbolStyles();

        var totalSw = Stopwatch.StartNew();
        // The back buffer is prepared before the readiness check, so a frame without bounds or an
        // index still starts a frame and then reports zero features.
        _fastRenderer.EnsureBackBuffer(w, h);
        _fastRenderer.BeginParallelFrame();
        var fullEntry = frame is { HasBounds: true, IndexBuilt: true };
        if (!fullEntry) return 0;

        // Query visible features.
        _polyQueryBuf ??= new List<int>(1024);
        _lineQueryBuf ??= new List<int>(1024);
        _pointQueryBuf ??= new List<int>(1024);
        var queryWatch = Stopwatch.StartNew();
        frame.QueryPolygonsInto(viewport, _polyQueryBuf);
        frame.QueryPolylinesInto(viewport, _lineQueryBuf);
        frame.QueryPointsInto(viewport, _pointQueryBuf);
        queryWatch.Stop();
        var polyBuf = _polyQueryBuf;
        var lineBuf = _lineQueryBuf;
        var pointBuf = _pointQueryBuf;
        perf.QueryMs = queryWatch.ElapsedMilliseconds;
        perf.VisiblePolygons = polyBuf.Count;
        perf.VisibleLines = lineBuf.Count;
        perf.VisiblePoints = pointBuf.Count;

        List<int>? aggregatedPointPixels = null;
        // With many points and no symbol styles, the points are reduced to unique pixel indices
        // instead of being drawn one by one.
        if (pointBuf.Count > 10000 && symbolStyles.Length == 0)
        {
            // The capacity is capped by both the point count and the pixel count, since neither
            // can be exceeded by distinct pixels.
            var seenPixels = new HashSet<int>(Math.Min(pointBuf.Count, Math.Max(1, w * h)));
            aggregatedPointPixels = new List<int>(Math.Min(pointBuf.Count, Math.Max(1, w * h)));
            for (int i = 0; i < pointBuf.Count; i++)
            {
                int pi = pointBuf[i];
                // The token is checked once every 16384 points, which keeps the check cheap.
                if ((i & 0x3FFF) == 0) token.ThrowIfCancellationRequested();
                var p = frame.Points[pi];
                int px = ProjectScreenCoordinate(offsetX + p.X * scale);
                int py = ProjectScreenCoordinate(offsetY - p.Y * scale);
                // The unsigned casts reject negative and too-large coordinates in one comparison;
                // for example, px = -1 becomes 4294967295, which is never below w.
                if ((uint)px >= (uint)w || (uint)py >= (uint)h)
                    continue;
                // Row-major pixel index; with w = 800, pixel (5, 2) becomes 1605, and it is
                // decoded again with % and / when drawn.
                int pixelIndex = py * w + px;
                if (seenPixels.Add(pixelIndex))
                    aggregatedPointPixels.Add(pixelIndex);
            }
            // From here on the diagnostics report the number of distinct point pixels, not the
            // number of queried points.
            perf.VisiblePoints = aggregatedPointPixels.Count;
        }
        token.ThrowIfCancellationRequested();

        // Stage A: per-feature classification. Pre-sized pools are reused across frames.
        var stageATotal = Stopwatch.StartNew();
        // Math.Max(1, ...) keeps the requested size positive when a query returns nothing.
        EnsureSlot(ref _polyKind, ref _polyStart, ref _polyLen, ref _polyTopY, ref _polyBotY,
                   Math.Max(1, polyBuf.Count));
        EnsureSlot(ref _lnKind, ref _lnStart, ref _lnLen, ref _lnTopY, ref _lnBotY,
                   Math.Max(1, lineBuf.Count));
        EnsureJobs(Math.Max(1, polyBuf.Count + lineBuf.Count));

        // Step 1: per-feature classify, in parallel for large inputs. Output is independent per index
        // so the only synchronisation point is the sequential pool-layout pass that follows.
        int stageASlotCount = Math.Min(Environment.ProcessorCount, 16);
        // Parallel classification is used only for 4096 or more parts and more than one worker;
        // each iteration writes only its own index jj, so no locking is needed.
        if (polyBuf.Count >= 4096 && stageASlotCount > 1)
        {
            var paOpts = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = stageASlotCount };
            Parallel.For(0, polyBuf.Count, paOpts, jj =>
            {
                int qi = polyBuf[jj];
                // Kind -1 marks a part that layout, projection, grouping and drawing all skip. Its
                // length and Y bounds are zeroed, so no stale value from an earlier frame remains.
                if (!frame.TryGetPolygonPartIndex(qi, out int outer) || outer < 0 || outer >= frame.PolygonParts.Count)
                {
                    _polyKind[jj] = -1;
                    _polyLen[jj] = 0;
                    _polyTopY[jj] = 0;
                    _polyBotY[jj] = 0;
                    return;
                }
                var ring = frame.PolygonParts[outer];
                if (ring == null || ring.Count < 3)
                {
                    _polyKind[jj] = -1;
                    _polyLen[jj] = 0;
                    _polyTopY[jj] = 0;
                    _polyBotY[jj] = 0;
                    return;
                }

                // The raw vertex count is stored as the part's pool reservation. Projection later
                // overwrites it, together with the Y bounds, using the deduplicated count.
                _polyKind[jj] = 0;
                _polyLen[jj] = ring.Count;
            });
        }
        else
        {
            for (int j = 0; j < polyBuf.Count; j++)
            {
                int qi = polyBuf[j];
                if (!frame.TryGetPolygonPartIndex(qi, out int outer) || outer < 0 || outer >= frame.PolygonParts.Count)
                {
                    _polyKind[j] = -1;
                    _polyLen[j] = 0;
                    _polyTopY[j] = 0;
                    _polyBotY[j] = 0;
                    continue;
                }
                var ring = frame.PolygonParts[outer];
                if (ring == null || ring.Count < 3)
                {
                    _polyKind[j] = -1;
                    _polyLen[j] = 0;
                    _polyTopY[j] = 0;
                    _polyBotY[j] = 0;
                    continue;
                }

                _polyKind[j] = 0;
                _polyLen[j] = ring.Count;
            }
        }

        // Lines are classified with the same threshold and rules as polygons, except that they
        // need only two vertices.
        if (lineBuf.Count >= 4096 && stageASlotCount > 1)
        {
            var paOpts = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = stageASlotCount };
            Parallel.For(0, lineBuf.Count, paOpts, jj =>
            {
                int qi = lineBuf[jj];
                if (!frame.TryGetPolylinePartIndex(qi, out int outer) || outer < 0 || outer >= frame.PolylineParts.Count)
                {
                    _lnKind[jj] = -1;
                    _lnLen[jj] = 0;
                    _lnTopY[jj] = 0;
                    _lnBotY[jj] = 0;
                    return;
                }
                var line = frame.PolylineParts[outer];
                if (line == null || line.Count < 2)
                {
                    _lnKind[jj] = -1;
                    _lnLen[jj] = 0;
                    _lnTopY[jj] = 0;
                    _lnBotY[jj] = 0;
                    return;
                }

                _lnKind[jj] = 0;
                _lnLen[jj] = line.Count;
            });
        }
        else
        {
            for (int j = 0; j < lineBuf.Count; j++)
            {
                int qi = lineBuf[j];
                if (!frame.TryGetPolylinePartIndex(qi, out int outer) || outer < 0 || outer >= frame.PolylineParts.Count)
                {
                    _lnKind[j] = -1;
                    _lnLen[j] = 0;
                    _lnTopY[j] = 0;
                    _lnBotY[j] = 0;
                    continue;
                }
                var line = frame.PolylineParts[outer];
                if (line == null || line.Count < 2)
                {
                    _lnKind[j] = -1;
                    _lnLen[j] = 0;
                    _lnTopY[j] = 0;
                    _lnBotY[j] = 0;
                    continue;
                }

                _lnKind[j] = 0;
                _lnLen[j] = line.Count;
            }
        }

        token.ThrowIfCancellationRequested();

        // Step 2 (sequential, cheap): lay each visible feature into a contiguous pool region and
        // record a Stage B job. The job array is sized to (vis_polys + vis_lines), single-threaded.
        _jobCount = 0;
        int poolNeed = 0;
        int maxPolyVerts = 0;
        // The pool regions are laid out as a running sum, polygons first and then lines; for
        // example, polygon lengths 5 and 4 and a line length of 3 give starts 0, 5 and 9 with
        // poolNeed 12.
        for (int j = 0; j < polyBuf.Count; j++)
        {
            if (_polyKind[j] != 0) continue;
            int cnt = _polyLen[j];
            _polyStart[j] = poolNeed;
            _jobKind[_jobCount] = 0;
            _jobQi[_jobCount] = j;
            _jobIdx[_jobCount] = polyBuf[j];
            _jobCount++;
            poolNeed += cnt;
            // The largest part of either kind sets the initial size of each projection scratch
            // buffer.
            if (cnt > maxPolyVerts) maxPolyVerts = cnt;
        }
        for (int j = 0; j < lineBuf.Count; j++)
        {
            if (_lnKind[j] != 0) continue;
            int cnt = _lnLen[j];
            _lnStart[j] = poolNeed;
            _jobKind[_jobCount] = 1;
            _jobQi[_jobCount] = j;
            _jobIdx[_jobCount] = lineBuf[j];
            _jobCount++;
            poolNeed += cnt;
            if (cnt > maxPolyVerts) maxPolyVerts = cnt;
        }
        token.ThrowIfCancellationRequested();
        // The pool is grown only after layout knows the total, and ppx/ppy below are read after
        // this call so that projection writes into the resized arrays.
        EnsureProjCapacity(Math.Max(1, poolNeed));
        stageATotal.Stop();
        perf.ClassifyMs = stageATotal.ElapsedMilliseconds;
        perf.JobCount = _jobCount;
        perf.PoolNeed = poolNeed;

        // Step 3: project each job into its pool region, in parallel for many jobs. Each job writes
        // to a disjoint region.
        var projectWatch = Stopwatch.StartNew();
        int[] ppx = _projX;
        int[] ppy = _projY;
        int jobCountLocal = _jobCount;
        int projSlotCount = Math.Min(Environment.ProcessorCount, 16);
        // Projection runs in parallel only for 256 or more jobs. Each worker gets its own
        // DpScratch through the local-init overload, and the regions do not overlap, so the jobs
        // share no mutable state.
        if (jobCountLocal >= 256 && projSlotCount > 1)
        {
            int poolEstimate = maxPolyVerts;
            var paOpts = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = projSlotCount };
            Parallel.For(
                0,
                jobCountLocal,
                paOpts,
                () => new DpScratch(poolEstimate),
                (jj, _, threadScratch) =>
                {
                    if ((jj & 0x3FFF) == 0) token.ThrowIfCancellationRequested();
                    ProjectJob(frame, jj, scale, offsetX, offsetY, ppx, ppy, threadScratch, 0.5);
                    return threadScratch;
                },
                _ => { });
        }
        else if (jobCountLocal > 0)
        {
            // The sequential path reuses a single scratch for all jobs.
            DpScratch localScratch = new DpScratch(maxPolyVerts);
            for (int jj = 0; jj < jobCountLocal; jj++)
            {
                if ((jj & 0x3FFF) == 0) token.ThrowIfCancellationRequested();
                ProjectJob(frame, jj, scale, offsetX, offsetY, ppx, ppy, localScratch, 0.5);
            }
        }
        token.ThrowIfCancellationRequested();
        projectWatch.Stop();
        perf.ProjectMs = projectWatch.ElapsedMilliseconds;

        // Grouping must follow projection because it reads the deduplicated counts and the Y
        // bounds written by ProjectJob.
        BuildPolygonFillGroups(frame, polyBuf, scale, offsetX, offsetY);

        // Group polygon fill groups and polygon parts by layer id.
        var polygonGroupsByLayer = new SortedDictionary<int, List<int>>();
        // SortedDictionary keeps layer keys ascending. Each group is filed under the layer of its
        // first part, and all parts in a group share that layer.
        for (int gi = 0; gi < _polyGroupCount; gi++)
        {
            int j = _polyGroupOrder[_polyGroupStart[gi]];
            int layerId = GetPolygonLayerId(frame, polyBuf[j]);
            if (!polygonGroupsByLayer.TryGetValue(layerId, out var polygonGroups))
                polygonGroupsByLayer[layerId] = polygonGroups = new List<int>();
            polygonGroups.Add(gi);
        }

        // Unlike the group map, this map files every queried polygon slot by layer, including
        // those classified as -1; the outline loop filters them later.
        var polygonPartsByLayer = new SortedDictionary<int, List<int>>();
        for (int pp = 0; pp < polyBuf.Count; pp++)
        {
            int layerId = GetPolygonLayerId(frame, polyBuf[pp]);
            if (!polygonPartsByLayer.TryGetValue(layerId, out var parts))
                polygonPartsByLayer[layerId] = parts = new List<int>();
            parts.Add(pp);
        }

        var polygonLayerOrder = polygonGroupsByLayer.Keys
            .Concat(polygonPartsByLayer.Keys)
            .Distinct()
            .OrderBy(layerId => layerId)
            .ToArray();

        // Step 4: rasterize in horizontal bands, in parallel when there is enough work.
        var drawWatch = Stopwatch.StartNew();
        // The band count is capped at 16 workers and falls to 1 when there are fewer than 2000
        // queried features or the bitmap is under 64 rows tall.
        int slotCount = Math.Min(Environment.ProcessorCount, 16);
        if (slotCount < 1) slotCount = 1;
        long visualFeatures = polyBuf.Count + (long)lineBuf.Count + pointBuf.Count;
        if (visualFeatures < 2000 || h < 64)
            slotCount = 1;

        // Ceiling division; with h = 1000 and 12 bands, bandH is 84 and the last band covers rows
        // 924 to 999.
        int bandH = (h + slotCount - 1) / slotCount;

        // Depth bound per geometry kind: the most layers in any resolved style or in the feature
        // facts. Depth 0 paints the last layer of a style first.
        int MaxSymbolLayers(SymbolGeometryKind geometry)
            => Math.Max(
                symbolStyles.Where(style => style.Geometry == geometry).Select(style => style.Layers.Count).DefaultIfEmpty(0).Max(),
                featureFacts?.MaxSymbolLayerCount(geometry) ?? 0);
        int maxPolygonLayers = MaxSymbolLayers(SymbolGeometryKind.Polygon);
        int maxLineLayers = MaxSymbolLayers(SymbolGeometryKind.Line);
        int maxPointLayers = MaxSymbolLayers(SymbolGeometryKind.Point);

        // A layer paints at this depth only when it is of the asked kind and keeps non-zero alpha
        // after the unselected treatment.
        bool TryGetPaintLayer(ResolvedSymbolStyle style, int depth, ResolvedSymbolLayerKind kind, out ResolvedSymbolLayer layer)
        {
            int index = style.Layers.Count - 1 - depth;
            if ((uint)index < (uint)style.Layers.Count && style.Layers[index].Kind == kind)
            {
                layer = style.Layers[index];
                if (desaturateUnselected)
                    layer = ApplyUnselectedColorTreatment(layer, true);
                return layer.Paint.A > 0;
            }
            layer = default;
            return false;
        }

        // Draws rows [yStart, yEnd) of band bi: polygon layers in order, per depth group fills or
        // markers and then part strokes; then lines; then points unless aggregated into pixels.
        // Each group, part, line and point is drawn once per depth.
        void RenderBand(int bi)
        {
            int yStart = bi * bandH;
            int yEnd = Math.Min(h, yStart + bandH);
            if (yStart >= yEnd) return;

            int[] px = ppx;
            int[] py = ppy;
            var bandScratch = new FastBitmapRenderer.BandScratch();
            int tick = 0;
            foreach (int layerId in polygonLayerOrder)
            {
                polygonGroupsByLayer.TryGetValue(layerId, out var layerGroups);
                polygonPartsByLayer.TryGetValue(layerId, out var layerParts);
                for (int layerDepth = 0; layerDepth < maxPolygonLayers; layerDepth++)
                {
                    if (layerGroups != null)
                    {
                        foreach (int gi in layerGroups)
                        {
                            if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                            // A group takes the style of its first part, so all its parts share
                            // that feature's style.
                            int firstPart = _polyGroupOrder[_polyGroupStart[gi]];
                            long oid = GetPolygonOid(frame, polyBuf[firstPart]);
                            var style = ResolveFeatureStyle(featureFacts, symbolStyles, layerId, oid, SymbolGeometryKind.Polygon);
                            if (TryGetPaintLayer(style, layerDepth, ResolvedSymbolLayerKind.SolidFill, out var layer))
                            {
                                if (_polyGroupBotY[gi] >= yStart && _polyGroupTopY[gi] < yEnd)
                                {
                                    bandScratch.Ensure(_polyGroupVertLen[gi]);
                                    _fastRenderer.FillProjectedPolygonGroupBand(
                                        px, py, _polyStart, _polyLen,
                                        _polyGroupOrder, _polyGroupStart[gi], _polyGroupLen[gi],
                                        bandScratch.Xbuf, yStart, yEnd,
                                        layer.FillStyle ?? ResolvedFillStyle.Solid(layer.Paint),
                                        (int)Math.Round(offsetX),
                                        (int)Math.Round(offsetY));
                                }
                            }
                            else if (TryGetPaintLayer(style, layerDepth, ResolvedSymbolLayerKind.ShapeMarker, out layer))
                            {
                                if (_polyGroupAnchorY[gi] + layer.Metric < yStart ||
                                    _polyGroupAnchorY[gi] - layer.Metric >= yEnd)
                                    continue;
                                _fastRenderer.DrawMarkerPixelBand(
                                    _polyGroupAnchorX[gi], _polyGroupAnchorY[gi],
                                    layer.Metric, layer.Shape, yStart, yEnd, layer.Paint);
                            }
                        }
                    }
                    if (layerParts != null)
                    {
                        foreach (int qi in layerParts)
                        {
                            if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                            if (_polyBotY[qi] < yStart || _polyTopY[qi] >= yEnd || _polyKind[qi] != 0) continue;
                            long oid = GetPolygonOid(frame, polyBuf[qi]);
                            var style = ResolveFeatureStyle(featureFacts, symbolStyles, layerId, oid, SymbolGeometryKind.Polygon);
                            if (!TryGetPaintLayer(style, layerDepth, ResolvedSymbolLayerKind.SolidStroke, out var layer))
                                continue;
                            _fastRenderer.StrokeProjectedPolygonBand(px, py, _polyStart[qi], _polyLen[qi], yStart, yEnd, layer);
                        }
                    }
                }
            }
            // Lines come after every polygon layer, so they sit above all fills in the band.
            for (int layerDepth = 0; layerDepth < maxLineLayers; layerDepth++)
            {
                for (int qi = 0; qi < lineBuf.Count; qi++)
                {
                    if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                    if (_lnKind[qi] != 0 || _lnBotY[qi] < yStart || _lnTopY[qi] >= yEnd) continue;
                    int pi = lineBuf[qi];
                    int layerId = pi < frame.PolylineLayerIds.Count ? frame.PolylineLayerIds[pi] : 0;
                    long oid = pi < frame.PolylineOids.Count ? frame.PolylineOids[pi] : 0;
                    var style = ResolveFeatureStyle(featureFacts, symbolStyles, layerId, oid, SymbolGeometryKind.Line);
                    if (!TryGetPaintLayer(style, layerDepth, ResolvedSymbolLayerKind.SolidStroke, out var layer))
                        continue;
                    _fastRenderer.StrokeProjectedPolylineBand(px, py, _lnStart[qi], _lnLen[qi], yStart, yEnd, layer);
                }
            }
            // Aggregated points are drawn as pixels after the bands instead.
            if (aggregatedPointPixels != null) return;
            for (int layerDepth = 0; layerDepth < maxPointLayers; layerDepth++)
            {
                for (int qi = 0; qi < pointBuf.Count; qi++)
                {
                    if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                    int pi = pointBuf[qi];
                    var point = frame.Points[pi];
                    int layerId = pi < frame.PointLayerIds.Count ? frame.PointLayerIds[pi] : 0;
                    long oid = pi < frame.PointOids.Count ? frame.PointOids[pi] : 0;
                    var style = ResolveFeatureStyle(featureFacts, symbolStyles, layerId, oid, SymbolGeometryKind.Point);
                    if (!TryGetPaintLayer(style, layerDepth, ResolvedSymbolLayerKind.ShapeMarker, out var layer))
                        continue;
                    _fastRenderer.DrawMarkerBand(point.X, point.Y, scale, offsetX, offsetY, layer.Metric, layer.Shape, yStart, yEnd, layer.Paint);
                }
            }
        }

        // Each band gets its own row range. The parallel loop takes no cancellation token;
        // cancellation during drawing comes only from the token checks inside the band.
        if (slotCount == 1)
            RenderBand(0);
        else
            Parallel.For(0, slotCount, RenderBand);

        // Aggregated points are drawn one pixel each, after all bands and on one thread.
        if (aggregatedPointPixels != null)
        {
            for (int pi = 0; pi < aggregatedPointPixels.Count; pi++)
            {
                if ((pi & 16383) == 0) token.ThrowIfCancellationRequested();
                // The pixel index is decoded back into a column and a row; with w = 800, 1605
                // becomes (5, 2).
                int pixelIndex = aggregatedPointPixels[pi];
                _fastRenderer.DrawPointPixel(
                    pixelIndex % w,
                    pixelIndex / w,
                    1);
            }
        }


        // Charts are drawn after every band has finished.
        DrawFeatureCharts(frame, featureFacts, scale, offsetX, offsetY, w, h, token, desaturateUnselected);
        token.ThrowIfCancellationRequested();
        drawWatch.Stop();
        totalSw.Stop();
        perf.DrawMs = drawWatch.ElapsedMilliseconds;
        perf.TotalMs = totalSw.ElapsedMilliseconds;
        perf.BandCount = slotCount;

        // The returned total is the sum of the raw query counts, so it does not change when points
        // are merged into pixels.
        return visualFeatures;
    }

    /// <summary>
    /// Chooses a feature's style. A style from the facts wins. If facts exist but give no style,
    /// the feature gets an empty style and draws nothing. Only when there are no facts at all does
    /// it fall back to the layer's style.
    /// </summary>
    private static ResolvedSymbolStyle ResolveFeatureStyle(
        FeatureRenderFacts? facts,
        ResolvedSymbolStyle[] layerStyles,
        int layerId,
        long oid,
        SymbolGeometryKind fallback)
    {
        if (facts?.Evaluate(layerId, oid, fallback).Style is { } factStyle)
            return factStyle;
        return facts is not null
            ? HiddenStyle(fallback)
            : SymbologySystem.StyleAt(layerStyles, layerId, fallback);
    }

    /// <summary>
    /// A style with no symbol layers; the drawing code has no layer to draw for it.
    /// </summary>
    private static ResolvedSymbolStyle HiddenStyle(SymbolGeometryKind geometry)
        => new(geometry, Array.Empty<ResolvedSymbolLayer>(), new SymbolBindings());

    /// <summary>
    /// Draws at most one chart per (layer, object id) when at least one renderer is a chart
    /// renderer. Every point, polyline and polygon in the frame is scanned, not only the visible
    /// ones. Points are anchored at themselves, lines at their length midpoint and polygons at
    /// their centroid, and the first geometry met for a feature wins.
    /// </summary>
    private void DrawFeatureCharts(
        GeometryData frame,
        FeatureRenderFacts? facts,
        double scale,
        double offsetX,
        double offsetY,
        int width,
        int height,
        CancellationToken token,
        bool desaturateUnselected)
    {
        // Without facts, or without any chart renderer, nothing is scanned.
        if (facts is null || !facts.Renderers.Any(renderer => renderer.Renderer is ChartRendererDefinition))
            return;

        // The set removes duplicates across parts, so a multipart feature gets one chart, placed
        // at the first part met in the scan order points, lines, polygons.
        var drawn = new HashSet<(int Layer, long Oid)>();
        for (int i = 0; i < frame.Points.Count; i++)
        {
            if ((i & 0x3FFF) == 0) token.ThrowIfCancellationRequested();
            PointF point = frame.Points[i];
            // A missing layer id or object id entry defaults to 0.
            int layer = i < frame.PointLayerIds.Count ? frame.PointLayerIds[i] : 0;
            long oid = i < frame.PointOids.Count ? frame.PointOids[i] : 0;
            DrawChartFor(layer, oid, point);
        }
        for (int i = 0; i < frame.PolylineParts.Count; i++)
        {
            var part = frame.PolylineParts[i];
            if (part.Count == 0) continue;
            int layer = i < frame.PolylineLayerIds.Count ? frame.PolylineLayerIds[i] : 0;
            long oid = i < frame.PolylineOids.Count ? frame.PolylineOids[i] : 0;
            DrawChartFor(layer, oid, LineMidpoint(part));
        }
        for (int i = 0; i < frame.PolygonParts.Count; i++)
        {
            var part = frame.PolygonParts[i];
            if (part.Count == 0) continue;
            int layer = i < frame.PolygonLayerIds.Count ? frame.PolygonLayerIds[i] : 0;
            long oid = i < frame.PolygonOids.Count ? frame.PolygonOids[i] : 0;
            DrawChartFor(layer, oid, PolygonCentroid(part));
        }

        void DrawChartFor(int layer, long oid, PointF map)
        {
            // HashSet.Add returns false for a key it already holds, which is how the second and
            // later parts of a feature are skipped.
            if (!drawn.Add((layer, oid))) return;
            var state = facts.Evaluate(layer, oid, SymbolGeometryKind.Point);
            if (state.Chart is not { } visual) return;
            // A chart is drawn desaturated only when the flag is set, the selection is not empty
            // and this feature is not in it.
            var rouge = desaturateUnselected && facts.SelectedFeatures.Count > 0 && !facts.SelectedFeatures.Contains((layer, oid));
            DrawChart(layer, visual, map, scale, offsetX, offsetY, width, height, rouge);
        }
    }

    /// <summary>
    /// Draws one chart symbol at the feature's anchor, projected with y flipped. Anchors more than
    /// 256 px off screen are dropped; colours get the unselected treatment when rouge is set. A pie
    /// has radius size / 2 (at least 1); bars fill a size by size box below the anchor's centre.
    /// </summary>
    private void DrawChart(int layer, ChartPayload visual, PointF map, double scale, double offX, double offY, int w, int h, bool rouge)
    {
        var px = (int)(offX + map.X * scale);
        var py = (int)(offY - map.Y * scale);
        if (px < -256 || py < -256 || px > w + 256 || py > h + 256)
            return;
        var colors = visual.Colors
            .Select(color => ApplyUnselectedColorTreatment(RasterPaint.FromHex(color, 1d), rouge))
            .ToArray();
        int size = Math.Max(2, (int)Math.Round(visual.Size));
        if (visual.Type == ChartSymbolType.Pie)
            _fastRenderer.DrawPieChart(px, py, Math.Max(1, size / 2), visual.Values, colors);
        else
            _fastRenderer.DrawBarChart(px, py + size / 2, size, size, visual.Values, colors);
    }

    /// <summary>
    /// Returns the point halfway along the line's length. For example, (0,0), (3,0), (3,4) has a
    /// total of 7 and a target of 3.5; the first segment reaches only 3, so the point falls 0.125
    /// of the way along the second segment, at (3, 0.5). Callers skip empty parts.
    /// </summary>
    private static PointF LineMidpoint(IReadOnlyList<PointF> part)
    {
        if (part.Count == 1) return part[0];
        double total = 0;
        for (int i = 1; i < part.Count; i++) total += Distance(part[i - 1], part[i]);
        // A line whose vertices all coincide has no length to walk, so its middle vertex is
        // returned.
        if (total <= 0) return part[part.Count / 2];
        double target = total / 2.0;
        double walked = 0;
        for (int i = 1; i < part.Count; i++)
        {
            double len = Distance(part[i - 1], part[i]);
            // Zero-length segments are passed over, so t never divides by zero.
            if (walked + len >= target && len > 0)
            {
                double t = (target - walked) / len;
                return new PointF(part[i - 1].X + (part[i].X - part[i - 1].X) * t, part[i - 1].Y + (part[i].Y - part[i - 1].Y) * t);
            }
            walked += len;
        }
        // Reached only when rounding keeps the running sum just below the target; the last vertex
        // is then the midpoint.
        return part[^1];
    }
}
