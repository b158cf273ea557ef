/*
 * Presents natively rendered preview frames and draws the managed fallback raster through helper
 * classes nested in the preview control, all reading and writing the control's shared projection
 * and render state. A native result is checked in order: staleness against the control's current
 * render request id, then emptiness, then final-frame validity, then completeness. A rejected
 * frame either reschedules managed rasterization or, for native-only frames, is cleared and handed
 * to native failure recovery. The managed path renders in horizontal bands: polygons per layer and
 * symbol depth, then lines, then points. Chart overlays, selection event recorders, a render
 * completion waiter and a prebuild schedule cleanup also work off the same control state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GDBPreviewer.Infrastructure.Native;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using GdbSchemaParser.Preview;
using GdbPreviewer.App.NativeRender;
using GdbSchemaParser.Services;
using GDBPreviewer.Kernel;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        private sealed partial class NativeRenderResultContext
        {
            /// <summary>
            /// The checks run in a fixed order and each returns on failure, so only a current,
            /// non-empty, valid and complete frame reaches the bitmap copy and presentation steps
            /// at the end.
            /// </summary>
            internal void PresentNativeResult()
            {
                // _renderRequestId has moved on since this render started, and presenting now
                // would overwrite a newer frame, so the result is recorded as discarded and
                // dropped.
                if (request.requestId != request.control._renderRequestId)
                {
                    request.control.RecordDiscardedRasterFrame(request.requestId, "已有更新的渲染请求");
                    return;
                }

                // A zero or negative width, height or stride, or an empty pixel array, leaves
                // nothing that can be copied into a bitmap.
                if (result.Width <= 0
                    || result.Height <= 0
                    || result.Stride <= 0
                    || result.Pixels.Length == 0)
                {
                    // Frames that allow managed drawing fall back to it here instead of being
                    // marked failed.
                    if (!request.frame.NativeRasterOnly)
                    {
                        // The third argument is half a screen pixel in map units: with scale 4 it
                        // is 0.125, and the 1e-9 floor keeps a zero or negative scale from
                        // dividing by zero.
                        request.control.ScheduleManagedRasterize(
                            request.frame,
                            request.viewport,
                            0.5 / Math.Max(request.scale, 1e-9),
                            request.scale,
                            request.offsetX,
                            request.offsetY,
                            request.viewW,
                            request.viewH,
                            request.rasterKey,
                            request.dimmed,
                            request.transparentBackground,
                            request.requestId,
                            request.token);
                        return;
                    }

                    // Native-only frames have no managed fallback, so the empty frame is logged,
                    // cleared for this view and projection, and recovery runs with the reason tag
                    // native-empty-frame.
                    DiagnosticsLog.RuntimeHealth(
                        $"native-required frame was empty: request={request.requestId}");
                    request.control.ClearRejectedNativePreviewFrame(request.viewW, request.viewH,
                        request.scale, request.offsetX, request.offsetY);
                    request.control.RecoverNativeRasterFailure(
                        request.frame,
                        "native-empty-frame");
                    return;
                }

                // Unlike the empty case, a frame failing this check never falls back to managed
                // drawing: native-only frames are cleared and sent to recovery, and all others end
                // in the Failed stage.
                if (!GdbSpatialPreviewControl.IsValidFinalNativeFrame(result))
                {
                    GdbSpatialPreviewControl.PerfLog(
                        $"拒绝非法 native 最终帧 {request.layerSummary}: " +
                        $"folded={result.FoldedGeometries:N0}/{result.FoldedPolygons:N0}/{result.FoldedLines:N0}, " +
                        $"polygonBox={result.PolygonRenderedAsBox:N0}, polygonPoint={result.PolygonRenderedAsPoint:N0}, " +
                        $"budgetSkip={result.SkippedBudgetFeatures:N0}, degraded={result.Degraded}");

                    if (request.frame.NativeRasterOnly)
                    {
                        DiagnosticsLog.RuntimeHealth(
                            $"native-required frame violated final-frame contract: request={request.requestId}, " +
                            $"folded={result.FoldedGeometries}, polygonBox={result.PolygonRenderedAsBox}, " +
                            $"polygonPoint={result.PolygonRenderedAsPoint}, budgetSkip={result.SkippedBudgetFeatures}, " +
                            $"degraded={result.Degraded}");
                        request.control.ClearRejectedNativePreviewFrame(request.viewW, request.viewH,
                            request.scale, request.offsetX, request.offsetY);
                        request.control.RecoverNativeRasterFailure(
                            request.frame,
                            "native-invalid-final-frame");
                        return;
                    }

                    request.control.SetRenderStage(RenderStage.Failed, null, false);
                    return;
                }

                // Completeness is judged against this request's layers and exact projection;
                // nativeIncompleteReason is logged and appended to the recovery tag after
                // "native-incomplete-frame:".
                if (!GdbSpatialPreviewControl.IsNativeFrameCompleteForPresentation(
                    request.frame,
                    request.layers,
                    result,
                    request.scale,
                    request.offsetX,
                    request.offsetY,
                    request.viewW,
                    request.viewH,
                    out var nativeIncompleteReason))
                {
                    GdbSpatialPreviewControl.PerfLog(
                        $"拒绝不完整 native 最终帧 {request.layerSummary}: {nativeIncompleteReason}; " +
                        $"rendered=({result.RenderedPixelMinX},{result.RenderedPixelMinY})-({result.RenderedPixelMaxX},{result.RenderedPixelMaxY}), " +
                        $"expected=({result.ExpectedPixelMinX},{result.ExpectedPixelMinY})-({result.ExpectedPixelMaxX},{result.ExpectedPixelMaxY}), " +
                        $"gridMappingMode={result.GridMappingMode}, gridSamplesChecked={result.GridSamplesChecked}, " +
                        $"gridSamplesFailed={result.GridSamplesFailed}, gridFactsAccepted={result.GridFactsAccepted}");

                    // Same split as the invalid-frame case: recovery for native-only frames, the
                    // Failed stage otherwise.
                    if (request.frame.NativeRasterOnly)
                    {
                        DiagnosticsLog.RuntimeHealth(
                            $"native-required frame rejected as incomplete: request={request.requestId}, reason={nativeIncompleteReason}, " +
                            $"rendered=({result.RenderedPixelMinX},{result.RenderedPixelMinY})-({result.RenderedPixelMaxX},{result.RenderedPixelMaxY}), " +
                            $"expected=({result.ExpectedPixelMinX},{result.ExpectedPixelMinY})-({result.ExpectedPixelMaxX},{result.ExpectedPixelMaxY})");
                        request.control.ClearRejectedNativePreviewFrame(request.viewW, request.viewH,
                            request.scale, request.offsetX, request.offsetY);
                        request.control.RecoverNativeRasterFailure(
                            request.frame,
                            "native-incomplete-frame:" + nativeIncompleteReason);
                        return;
                    }

                    request.control.SetRenderStage(RenderStage.Failed, null, false);
                    return;
                }

                // At 96 DPI one device-independent unit is one pixel, and Bgra32 means
                // result.Pixels must hold rows of result.Stride bytes in blue, green, red, alpha
                // order.
                var wb = new WriteableBitmap(
                    result.Width, result.Height, 96, 96,
                    PixelFormats.Bgra32, null);
                wb.WritePixels(
                    new Int32Rect(0, 0, result.Width, result.Height),
                    result.Pixels, result.Stride, 0);
                // The cache entry is written only when an image element exists, but the presented
                // key, count and summary below are set either way.
                if (request.control._previewImage != null)
                {
                    request.control._previewImage.Source = wb;
                    request.control.ApplyFeatureOpacity();
                    request.control.StoreRasterCache(request.rasterKey, wb, result.DrawnFeatures,
                        $"{nativeMode} {result.ElapsedMilliseconds}ms");
                }
                request.control._presentedRasterKey = request.rasterKey;
                request.control._presentedDrawn = result.DrawnFeatures;
                request.control._presentedPerfSummary = $"{nativeMode} {result.ElapsedMilliseconds}ms";
                // Projection capture, transform reset and overlay updates come after the new
                // image, so overlays follow the projection the pixels were drawn with;
                // CompleteRenderStage runs once all presented state is set.
                request.control.CapturePresentedProjection(request.scale, request.offsetX, request.offsetY,
                    request.viewW, request.viewH);
                request.control.ClearTransientPreviewTransform(true);
                request.control.HideFeatureOverlay();
                request.control.UpdateSelectionOverlay(
                    request.viewW, request.viewH, request.scale, request.offsetX, request.offsetY);
                request.control.CompleteRenderStage(
                    request.frame, result.DrawnFeatures, request.control._presentedPerfSummary, nativeMode);
                // The success log turns hyphens in the mode name into spaces and lists every
                // result counter, bounds and grid sampling fact.
                GdbSpatialPreviewControl.PerfLog(
                    $"{nativeMode.Replace('-', ' ')} 预览 {request.layerSummary}: scanned={result.ScannedFeatures:N0}, " +
                    $"participated={result.ParticipatedFeatures:N0}, drawn={result.DrawnFeatures:N0}, " +
                    $"wkb={result.WkbFeatures:N0}, parsed={result.ParsedFeatures:N0}, visible={result.VisibleFeatures:N0}, " +
                    $"segments={result.WrittenSegments:N0}, malformed={result.MalformedFeatures:N0}, offscreen={result.SkippedOffscreenFeatures:N0}, " +
                    $"budgetSkip={result.SkippedBudgetFeatures:N0}, curveSegments={result.CurveSegments:N0}, " +
                    $"vertices={result.DrawnVertices:N0}, pixels={result.WrittenPixels:N0}, " +
                    $"folded={result.FoldedGeometries:N0}, foldedPolygons={result.FoldedPolygons:N0}, foldedLines={result.FoldedLines:N0}, " +
                    $"polygonFill={result.PolygonRenderedAsFill:N0}, polygonBox={result.PolygonRenderedAsBox:N0}, polygonPoint={result.PolygonRenderedAsPoint:N0}, " +
                    $"renderedPixelBounds=({result.RenderedPixelMinX},{result.RenderedPixelMinY})-({result.RenderedPixelMaxX},{result.RenderedPixelMaxY}), " +
                    $"expectedPixelBounds=({result.ExpectedPixelMinX},{result.ExpectedPixelMinY})-({result.ExpectedPixelMaxX},{result.ExpectedPixelMaxY}), " +
                    $"gridMappingMode={result.GridMappingMode}, gridSamplesChecked={result.GridSamplesChecked}, " +
                    $"gridSamplesFailed={result.GridSamplesFailed}, gridFactsAccepted={result.GridFactsAccepted}, " +
                    $"degraded={result.Degraded}, cursor={result.CursorMilliseconds:N0}ms, parse={result.ParseMilliseconds:N0}ms, " +
                    $"raster={result.RasterMilliseconds:N0}ms, elapsed={result.ElapsedMilliseconds:N0}ms");
            }
        }

        /// <summary>
        /// Keeps the exception together with the request it came from, so the fallback or recovery
        /// can reuse that request's projection values.
        /// </summary>
        private sealed class NativeRenderFailureContext
        {
            public Exception ex;
            public NativeRenderRequestContext request;

            public NativeRenderFailureContext()
            {
            }

            internal void RecoverFromNativeException()
            {
                // If a newer request has started or this one was cancelled, nothing happens and
                // the exception is dropped, because its frame would be discarded anyway.
                if (request.requestId == request.control._renderRequestId && !request.token.IsCancellationRequested)
                {
                    // Same fallback rule as for an empty native frame: managed rasterization with
                    // half a pixel in map units, unless the frame is native-only.
                    if (!request.frame.NativeRasterOnly)
                    {
                        request.control.ScheduleManagedRasterize(
                            request.frame,
                            request.viewport,
                            0.5 / Math.Max(request.scale, 1e-9),
                            request.scale,
                            request.offsetX,
                            request.offsetY,
                            request.viewW,
                            request.viewH,
                            request.rasterKey,
                            request.dimmed,
                            request.transparentBackground,
                            request.requestId,
                            request.token);
                        return;
                    }

                    // Native-only frames log the exception message, and the recovery reason
                    // carries the exception type name, for example
                    // native-exception:InvalidOperationException.
                    DiagnosticsLog.RuntimeHealth(
                        $"native-required frame threw: request={request.requestId}, error={ex.Message}");
                    request.control.ClearRejectedNativePreviewFrame(request.viewW, request.viewH,
                        request.scale, request.offsetX, request.offsetY);
                    request.control.RecoverNativeRasterFailure(
                        request.frame,
                        $"native-exception:{ex.GetType().Name}");
                }
            }
        }

        /// <summary>
        /// Shares the frame, the polygon part buffer and a reusable crossing list with the
        /// control's projected coordinate arrays, so sorting and anchor search allocate nothing per
        /// call.
        /// </summary>
        private sealed class PolygonAnchorContext
        {
            public GeometryData frame;
            public List<int> polyBuf;
            public List<double> anchorIntersections;
            public GdbSpatialPreviewControl control;

            public PolygonAnchorContext()
            {
            }

            /// <summary>
            /// Orders buffer positions by polygon layer id, then object id, then original part
            /// index. Parts of one feature end up together, and the order stays total and
            /// repeatable even when ids are equal.
            /// </summary>
            internal int ComparePolygonParts(int a, int b)
            {
                var layerCompare = GetPolygonLayerId(frame, polyBuf[a])
                    .CompareTo(GetPolygonLayerId(frame, polyBuf[b]));
                if (layerCompare != 0) return layerCompare;
                var oidCompare = GetPolygonOid(frame, polyBuf[a])
                    .CompareTo(GetPolygonOid(frame, polyBuf[b]));
                return oidCompare == 0 ? polyBuf[a].CompareTo(polyBuf[b]) : oidCompare;
            }

            /// <summary>
            /// Finds a point inside a group of projected polygon parts (positions start to end of
            /// _polyGroupOrder). It casts 33 horizontal scanlines between topY and botY and takes
            /// the midpoint of the widest inside span.
            /// </summary>
            internal (int X, int Y) FindPolygonGroupAnchor(int start, int end, int topY, int botY)
            {
                double bestSpan = -1, bestX = 0, bestY = 0;
                // Holds the group's pixel height, kept at least 1 so a flat group still gets
                // scanlines.
                double centerY = Math.Max(1, botY - topY);
                int geometryIndex;
                int firstVertex;
                const int scanlineCount = 33;
                for (int line = 0; line < scanlineCount; line++)
                {
                    double y = topY + (line + 0.5) * centerY / scanlineCount;
                    anchorIntersections.Clear();
                    for (int i = start; i < end; i++)
                    {
                        var geometry = control._polyGroupOrder[i];
                        var base0 = control._polyStart[geometry];
                        var vertexCount = control._polyLen[geometry];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            // Wraps the last vertex back to the first, so each ring is treated as
                            // closed without a repeated end vertex.
                            var next = v + 1 == vertexCount ? 0 : v + 1;
                            double y1 = control._projY[base0 + v], y2 = control._projY[base0 + next];
                            // An edge counts only when y lies in the half-open range from its
                            // lower to its upper end. A vertex on the scanline is then counted
                            // once, and horizontal edges are skipped, which keeps y2 - y1 below
                            // from being zero.
                            if (!((y1 <= y && y2 > y) || (y2 <= y && y1 > y))) continue;
                            double x1 = control._projX[base0 + v], x2 = control._projX[base0 + next];
                            // Interpolates x at y: for an edge from (0,0) to (10,20) at y 5, x is
                            // 0 + 5 * 10 / 20 = 2.5.
                            anchorIntersections.Add(x1 + (y - y1) * (x2 - x1) / (y2 - y1));
                        }
                    }
                    // Sorted crossings pair up even-odd, so entries 0–1, 2–3 and so on bound
                    // inside spans across all parts of the group; holes and separate parts split
                    // the spans.
                    anchorIntersections.Sort();
                    for (int edge = 0; edge + 1 < anchorIntersections.Count; edge += 2)
                    {
                        double span = anchorIntersections[edge + 1] -
                            anchorIntersections[edge];
                        // Strictly greater keeps the first widest span on ties, scanning from top
                        // to bottom.
                        if (span <= bestSpan) continue;
                        bestSpan = span;
                        bestX = (anchorIntersections[edge] +
                            anchorIntersections[edge + 1]) * 0.5;
                        bestY = y;
                    }
                }
                // bestSpan starts at -1, so any pair found, even one of zero width, wins. With no
                // crossings at all, the anchor falls back to the first vertex of the group's first
                // part.
                if (bestSpan >= 0)
                    return ((int)Math.Round(bestX), (int)Math.Round(bestY));
                geometryIndex = control._polyGroupOrder[start];
                firstVertex = control._polyStart[geometryIndex];
                return (control._projX[firstVertex], control._projY[firstVertex]);
            }
        }

        private sealed class BandRenderContext
        {
            public List<int> polyBuf;
            public GdbSpatialPreviewControl control;
            public GeometryData frame;
            public List<int> lineBuf;
            public double scale;
            public double offsetX;
            public double offsetY;
            public int[] ppx;
            public int[] ppy;
            public ResolvedSymbolStyle[] symbolStyles;
            public FeatureRenderFacts featureFacts;
            public bool desaturateUnselected;
            public int bandH;
            public int h;
            public int[] polygonLayerOrder;
            public SortedDictionary<int, List<int>> polygonGroupsByLayer;
            public SortedDictionary<int, List<int>> polygonPartsByLayer;
            public CancellationToken token;
            public int[] px;
            public int[] py;
            public int maxPolygonLayers;
            public int maxLineLayers;
            public List<int> aggregatedPointPixels;
            public List<int> pointBuf;
            public int maxPointLayers;

            public BandRenderContext()
            {
            }

            /// <summary>
            /// Restores a part slot to kind 0 with its full vertex count from the frame. Slots are
            /// indexed by buffer position qi, while PolygonParts uses the frame part index stored
            /// in polyBuf; RenderBand strokes only kind 0 parts.
            /// </summary>
            internal void ResetPolygonPart(int qi)
            {
                var pi = polyBuf[qi];
                control._polyKind[qi] = 0;
                control._polyLen[qi] = frame.PolygonParts[pi].Count;
            }

            /// <summary>
            /// Same reset for line slots, with the length taken from PolylineParts.
            /// </summary>
            internal void ResetLinePart(int qi)
            {
                var pi = lineBuf[qi];
                control._lnKind[qi] = 0;
                control._lnLen[qi] = frame.PolylineParts[pi].Count;
            }

            /// <summary>
            /// Has the shape of a Parallel.For body with thread-local state: it projects job j into
            /// ppx and ppy with a 0.5 argument and hands the same scratch on to that thread's next
            /// iteration.
            /// </summary>
            internal DpScratch ProjectJobBody(int j, ParallelLoopState st, DpScratch scratch)
            {
                control.ProjectJob(frame, j, scale, offsetX, offsetY, ppx, ppy, scratch, 0.5);
                return scratch;
            }

            /// <summary>
            /// Gives the depth loop bound for one geometry kind: the most layers in any resolved
            /// style or in the feature facts, whichever is larger. No styles gives 0 through
            /// DefaultIfEmpty, and null facts count as 0.
            /// </summary>
            internal int MaxSymbolLayers(SymbolGeometryKind geometry)
            {
                return Math.Max(symbolStyles.Where(style => style.Geometry == geometry).Select(style => style.Layers.Count).DefaultIfEmpty(0).Max(),
                    featureFacts?.MaxSymbolLayerCount(geometry) ?? 0);
            }

            /// <summary>
            /// Depth counts from the end of the list, so the last layer paints first: with 3
            /// layers, depth 0 reads index 2 and depth 2 reads index 0. A depth past the list makes
            /// the index negative, and the unsigned cast turns that huge so the bounds test fails.
            /// </summary>
            internal bool TryGetPaintLayer(ResolvedSymbolStyle style, int depth,
                ResolvedSymbolLayerKind kind, out ResolvedSymbolLayer layer)
            {
                int index = style.Layers.Count - 1 - depth;
                if ((uint)index < (uint)style.Layers.Count &&
                    style.Layers[index].Kind == kind)
                {
                    layer = style.Layers[index];
                    // Policy is evaluated only at paint: the resolved style and
                    // its canonical source signature are never mutated.
                    if (desaturateUnselected)
                        layer = ApplyUnselectedColorTreatment(layer, true);
                    // A layer counts as paintable only if it is of the asked kind and keeps
                    // non-zero alpha after any unselected treatment, so fully transparent layers
                    // are skipped.
                    return layer.Paint.A > 0;
                }
                layer = default;
                return false;
            }

            /// <summary>
            /// Draws band bi over rows yStart up to yEnd, exclusive. Polygons come first, by
            /// polygonLayerOrder, with group fills or markers before part strokes at each depth;
            /// then lines, then points. With bandH 64 and h 150, band 2 covers rows 128 to 150, and
            /// band 3 returns at once.
            /// </summary>
            internal void RenderBand(int bi)
            {
                int yStart = bi * bandH;
                int yEnd = Math.Min(h, yStart + bandH);
                if (yStart >= yEnd) return;

                var bandScratch = new FastBitmapRenderer.BandScratch();
                int tick = 0;
                foreach (int layerId in polygonLayerOrder)
                {
                    polygonGroupsByLayer.TryGetValue(layerId, out var layerGroups);
                    polygonPartsByLayer.TryGetValue(layerId, out var layerParts);
                    for (int layerDepth = 0; layerDepth < maxPolygonLayers; layerDepth++)
                    {
                        if (layerGroups != null)
                        foreach (int qi in layerGroups)
                        {
                            // Checks cancellation only when tick is a multiple of 16384 (masked by
                            // 0x3FFF), keeping the token off the hot path; one tick counter spans
                            // every loop of the band.
                            if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                            // A group takes the style of its first part in group order, so all of
                            // its parts share that feature's style.
                            int firstPart = control._polyGroupOrder[
                                control._polyGroupStart[qi]];
                            int pi = polyBuf[firstPart];
                            long oid = GetPolygonOid(frame, pi);
                            var style = ResolveFeatureStyle(featureFacts,
                                symbolStyles, layerId, oid,
                                SymbolGeometryKind.Polygon);
                            // At a given depth a group gets either a solid fill or a shape marker,
                            // never both; the fill is tried first.
                            if (TryGetPaintLayer(style, layerDepth,
                                    ResolvedSymbolLayerKind.SolidFill,
                                    out var layer))
                            {
                                // Skips groups whose pixel extent misses the band: bottom above
                                // yStart, or top at or below yEnd.
                                if (control._polyGroupBotY[qi] >= yStart &&
                                    control._polyGroupTopY[qi] < yEnd)
                                {
                                    // Grows the band's x buffer to the group's vertex count before
                                    // Xbuf is handed to the fill.
                                    bandScratch.Ensure(control._polyGroupVertLen[qi]);
                                    control._fastRenderer.FillProjectedPolygonGroupBand(
                                        px, py, control._polyStart, control._polyLen,
                                        control._polyGroupOrder, control._polyGroupStart[qi],
                                        control._polyGroupLen[qi], bandScratch.Xbuf,
                                        yStart, yEnd,
                                        layer.FillStyle ?? ResolvedFillStyle.Solid(
                                            layer.Paint),
                                        (int)Math.Round(offsetX),
                                        (int)Math.Round(offsetY));
                                }
                            }
                            else if (TryGetPaintLayer(style, layerDepth,
                                    ResolvedSymbolLayerKind.ShapeMarker,
                                    out layer))
                            {
                                // Skips a marker whose extent of Metric around the anchor ends
                                // above the band or starts at or below yEnd.
                                if (control._polyGroupAnchorY[qi] + layer.Metric < yStart ||
                                    control._polyGroupAnchorY[qi] - layer.Metric >= yEnd)
                                    continue;
                                control._fastRenderer.DrawMarkerPixelBand(
                                    control._polyGroupAnchorX[qi], control._polyGroupAnchorY[qi],
                                    layer.Metric, layer.Shape, yStart, yEnd,
                                    layer.Paint);
                            }
                        }
                        if (layerParts != null)
                        foreach (int qi in layerParts)
                        {
                            if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                            // A part is stroked only when it overlaps the band and its kind is 0,
                            // the value ResetPolygonPart restores.
                            if (control._polyBotY[qi] < yStart ||
                                control._polyTopY[qi] >= yEnd ||
                                control._polyKind[qi] != 0) continue;
                            int pi = polyBuf[qi];
                            long oid = GetPolygonOid(frame, pi);
                            var style = ResolveFeatureStyle(featureFacts,
                                symbolStyles, layerId, oid,
                                SymbolGeometryKind.Polygon);
                            if (!TryGetPaintLayer(style, layerDepth,
                                    ResolvedSymbolLayerKind.SolidStroke,
                                    out var layer))
                                continue;
                            control._fastRenderer.StrokeProjectedPolygonBand(
                                px, py, control._polyStart[qi], control._polyLen[qi], yStart, yEnd,
                                layer);
                        }
                    }
                }
                // Lines are drawn after every polygon layer, so they sit above all polygon fills
                // in the band. Layer and object ids fall back to 0 when their lists are shorter
                // than the part index.
                for (int layerDepth = 0; layerDepth < maxLineLayers; layerDepth++)
                {
                    for (int qi = 0; qi < lineBuf.Count; qi++)
                    {
                        if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                        if (control._lnBotY[qi] < yStart || control._lnTopY[qi] >= yEnd) continue;
                        int pi = lineBuf[qi];
                        int layerId = pi < frame.PolylineLayerIds.Count ? frame.PolylineLayerIds[pi] : 0;
                        long oid = pi < frame.PolylineOids.Count ? frame.PolylineOids[pi] : 0;
                        var style = ResolveFeatureStyle(featureFacts, symbolStyles, layerId,
                            oid, SymbolGeometryKind.Line);
                        if (!TryGetPaintLayer(style, layerDepth,
                                ResolvedSymbolLayerKind.SolidStroke,
                                out var layer))
                            continue;
                        control._fastRenderer.StrokeProjectedPolylineBand(
                            px, py, control._lnStart[qi], control._lnLen[qi], yStart, yEnd, layer);
                    }
                }
                // When points have been aggregated into pixels, no per-feature markers are drawn
                // here.
                if (aggregatedPointPixels != null) return;
                for (int layerDepth = 0; layerDepth < maxPointLayers; layerDepth++)
                {
                    for (int qi = 0; qi < pointBuf.Count; qi++)
                    {
                        int pi = pointBuf[qi];
                        if (((++tick) & 0x3FFF) == 0 && token.IsCancellationRequested) return;
                        var point = frame.Points[pi];
                        int layerId = pi < frame.PointLayerIds.Count ? frame.PointLayerIds[pi] : 0;
                        long oid = pi < frame.PointOids.Count ? frame.PointOids[pi] : 0;
                        var style = ResolveFeatureStyle(featureFacts, symbolStyles, layerId,
                            oid, SymbolGeometryKind.Point);
                        if (!TryGetPaintLayer(style, layerDepth,
                                ResolvedSymbolLayerKind.ShapeMarker,
                                out var layer))
                            continue;
                        // Points are projected inside DrawMarkerBand from map coordinates with
                        // scale and offsets, unlike polygons and lines, which use the
                        // pre-projected px and py arrays.
                        control._fastRenderer.DrawMarkerBand(
                            point.X, point.Y, scale, offsetX, offsetY,
                            layer.Metric, layer.Shape, yStart, yEnd, layer.Paint);
                    }
                }
            }
        }

        /// <summary>
        /// Draws chart symbols at feature anchors, at most once per layer and object id pair across
        /// every call that shares the drawn set.
        /// </summary>
        private sealed class ChartOverlayContext
        {
            public HashSet<(int Layer, long Oid)> drawn;
            public FeatureRenderFacts facts;
            public double offsetX;
            public double scale;
            public double offsetY;
            public int width;
            public int height;
            public bool desaturateUnselected;
            public GdbSpatialPreviewControl control;

            public ChartOverlayContext()
            {
            }

            internal void DrawChart(int layerId, long oid, PointF anchor)
            {
                // The pair is recorded before the chart lookup, so a feature without a chart is
                // not evaluated twice either.
                if (!drawn.Add((layerId, oid))) return;
                var chart = facts.Evaluate(layerId, oid,
                    SymbolGeometryKind.Point).Chart;
                if (!chart.HasValue) return;

                // Maps to the screen with y flipped: with offsetY 500, scale 2 and Y 50, py is 500
                // - 100 = 400. The int cast truncates toward zero.
                var px = (int)(offsetX + anchor.X * scale);
                var py = (int)(offsetY - anchor.Y * scale);
                // A 256-pixel margin keeps charts whose anchor is just off screen, so their
                // visible part still draws; anchors farther out are dropped.
                if (px < -256 || py < -256 || px > width + 256 ||
                    py > height + 256)
                    return;

                var payload = chart.Value;
                // Chart colours are parsed at full opacity and then get the same unselected
                // treatment as symbol layers when desaturateUnselected is set.
                var colors = payload.Colors.Select(color => ApplyUnselectedColorTreatment(
                    RasterPaint.FromHex(color, 1d), desaturateUnselected)).ToArray();
                // Size is rounded and kept at least 2. A pie gets radius size / 2, at least 1, so
                // size 5 gives radius 2; a bar chart gets a size by size box with its y moved down
                // by half the size.
                int size = Math.Max(2, (int)Math.Round(payload.Size));
                if (payload.Type == ChartType.Pie)
                    control._fastRenderer.DrawPieChart(px, py, Math.Max(1, size / 2),
                        payload.Values, colors);
                else
                    control._fastRenderer.DrawBarChart(px, py + size / 2, size,
                        size, payload.Values, colors);
            }
        }

        /// <summary>
        /// Counts both events and keeps the last picked object id and selection list; each event
        /// overwrites the previous value.
        /// </summary>
        private sealed class PickSelectionRecorderA
        {
            public int featurePickedCount;
            public long? lastPickedOid;
            public int spatialSelectionChangedCount;
            public IReadOnlyList<long> lastSelectionOids;

            public PickSelectionRecorderA()
            {
            }

            internal void OnFeaturePicked(object sender, FeaturePickedEventArgs e)
            {
                featurePickedCount++;
                lastPickedOid = e.Oid;
            }

            internal void OnSpatialSelectionChanged(object sender, SpatialSelectionChangedEventArgs e)
            {
                spatialSelectionChangedCount++;
                lastSelectionOids = e.Oids;
            }
        }

        /// <summary>
        /// Same event recording as PickSelectionRecorderA, with its own counters.
        /// </summary>
        private sealed class PickSelectionRecorderB
        {
            public int featurePickedCount;
            public long? lastPickedOid;
            public int spatialSelectionChangedCount;
            public IReadOnlyList<long> lastSelectionOids;

            public PickSelectionRecorderB()
            {
            }

            internal void OnFeaturePicked(object sender, FeaturePickedEventArgs e)
            {
                featurePickedCount++;
                lastPickedOid = e.Oid;
            }

            internal void OnSpatialSelectionChanged(object sender, SpatialSelectionChangedEventArgs e)
            {
                spatialSelectionChangedCount++;
                lastSelectionOids = e.Oids;
            }
        }

        /// <summary>
        /// Same event recording as PickSelectionRecorderA, with its own counters.
        /// </summary>
        private sealed class PickSelectionRecorderC
        {
            public int featurePickedCount;
            public long? lastPickedOid;
            public int spatialSelectionChangedCount;
            public IReadOnlyList<long> lastSelectionOids;

            public PickSelectionRecorderC()
            {
            }

            internal void OnFeaturePicked(object sender, FeaturePickedEventArgs e)
            {
                featurePickedCount++;
                lastPickedOid = e.Oid;
            }

            internal void OnSpatialSelectionChanged(object sender, SpatialSelectionChangedEventArgs e)
            {
                spatialSelectionChangedCount++;
                lastSelectionOids = e.Oids;
            }
        }

        /// <summary>
        /// Same event recording as PickSelectionRecorderA, with its own counters.
        /// </summary>
        private sealed class PickSelectionRecorderD
        {
            public int featurePickedCount;
            public long? lastPickedOid;
            public int spatialSelectionChangedCount;
            public IReadOnlyList<long> lastSelectionOids;

            public PickSelectionRecorderD()
            {
            }

            internal void OnFeaturePicked(object sender, FeaturePickedEventArgs e)
            {
                featurePickedCount++;
                lastPickedOid = e.Oid;
            }

            internal void OnSpatialSelectionChanged(object sender, SpatialSelectionChangedEventArgs e)
            {
                spatialSelectionChangedCount++;
                lastSelectionOids = e.Oids;
            }
        }

        /// <summary>
        /// Records selection changes only: a count and the last object id list.
        /// </summary>
        private sealed class SelectionRecorder
        {
            public int spatialSelectionChangedCount;
            public IReadOnlyList<long> lastSelectionOids;

            public SelectionRecorder()
            {
            }

            internal void OnSpatialSelectionChanged(object sender, SpatialSelectionChangedEventArgs e)
            {
                spatialSelectionChangedCount++;
                lastSelectionOids = e.Oids;
            }
        }

        /// <summary>
        /// Turns RenderStateChanged into a task result. It resolves true once the expected load has
        /// a presented image, and false once that load is superseded or ends in None or Failed, or
        /// when CompleteFalse runs.
        /// </summary>
        private sealed class RenderCompletionWaiter
        {
            public int expectedLoadRequestId;
            public GdbSpatialPreviewControl control;
            public TaskCompletionSource<bool> completion;
            public EventHandler<SpatialPreviewRenderStateChangedEventArgs> handler;
            public CancellationTokenRegistration cancellationRegistration;
            public Action completeFalseCallback;

            public RenderCompletionWaiter()
            {
            }

            /// <summary>
            /// Complete means the load id still matches, the stage is presentable, the rendered
            /// projection is ready, and data with bounds plus an image source exist.
            /// </summary>
            internal bool IsRenderComplete()
            {
                // Volatile.Read returns the latest _loadRequestId written on any thread, so a
                // newer load is noticed.
                if (expectedLoadRequestId !=
                        Volatile.Read(ref control._loadRequestId)
                    || !IsPresentableRenderStage(control._renderStage)
                    || !control._renderedProjectionReady)
                {
                    return false;
                }

                var frame = control._data;
                return frame != null
                    && frame.HasBounds
                    && control._previewImage?.Source != null;
            }

            /// <summary>
            /// A newer load, or a None or Failed stage, means this render will not finish, so
            /// waiting ends with false.
            /// </summary>
            internal bool IsRenderAbandoned()
            {
                return expectedLoadRequestId !=
                        Volatile.Read(ref control._loadRequestId)
                    || control._renderStage == RenderStage.None
                    || control._renderStage == RenderStage.Failed;
            }

            /// <summary>
            /// TrySetResult succeeds only once, so the handler is removed and the registration
            /// disposed exactly once, even when events, cancellation and dispatcher callbacks race.
            /// </summary>
            internal void Complete(bool result)
            {
                if (!completion.TrySetResult(result))
                    return;
                control.RenderStateChanged -= handler;
                cancellationRegistration.Dispose();
            }

            /// <summary>
            /// Each state change re-runs both tests; completion is tested first, so it wins if both
            /// hold.
            /// </summary>
            internal void OnRenderStateChanged(object sender,
                SpatialPreviewRenderStateChangedEventArgs e)
            {
                if (IsRenderComplete())
                {
                    Complete(true);
                    return;
                }
                if (IsRenderAbandoned())
                {
                    Complete(false);
                }
            }

            /// <summary>
            /// Sends a false result through the control's dispatcher, or completes inline once
            /// shutdown has started, when a queued callback would not run. The callback delegate is
            /// created once and reused.
            /// </summary>
            internal void CompleteOnDispatcher()
            {
                if (control.Dispatcher.HasShutdownStarted
                    || control.Dispatcher.HasShutdownFinished)
                {
                    Complete(false);
                    return;
                }
                control.Dispatcher.BeginInvoke(completeFalseCallback ??= CompleteFalse);
            }

            internal void CompleteFalse()
            {
                Complete(false);
            }
        }

        private sealed partial class AutomaticPrebuildScheduleContext
        {
            public CancellationTokenSource cts;
            public GdbSpatialPreviewControl control;
            public GeometryData frame;
            public string key;
            public Func<Task> runPrebuild;
            public Action clearSchedule;

            public AutomaticPrebuildScheduleContext()
            {
            }

            /// <summary>
            /// Clears the control's schedule source only while it is still this cts, so a newer
            /// schedule registered in the meantime stays in place.
            /// </summary>
            internal void ClearAutomaticPrebuildSchedule()
            {
                if (control._automaticPrebuildScheduleCts == cts)
                    control._automaticPrebuildScheduleCts = null;
            }
        }
    }
}
