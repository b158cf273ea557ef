/*
 * Decides whether the native renderer can draw the current view and builds native frame requests
 * from the active layers. Each refusal is recorded as a short reason string. CanUseNativeRaster
 * and GetNativeRasterLayers screen the frame and the layers first. The TryBuild*RequestLocked
 * methods then turn the eligible layers into versioned requests, reusing one native session per
 * source through the shared _nativeSessions dictionary. For the V4 request, one of three
 * tile-cache tiers is picked from layer size and zoom. When several layers each qualify for the
 * full tile cache, each layer is rendered separately and the results are alpha-blended into one
 * BGRA32 image.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    /// <summary>
    /// Minimum row count for a single polygon layer to get the L1 tile cache; a layer with no row
    /// count counts as zero rows.
    /// </summary>
    private const long NativeL1TileCacheFeatureThreshold = 1_000_000;
    /// <summary>
    /// Minimum row count for the L3 full tile cache, which also accepts point and line layers.
    /// </summary>
    private const long NativeL3FullTileCacheFeatureThreshold = 25_000;
    /// <summary>
    /// Minimum row count for the L2 screen tile cache, which also needs a Web Mercator layer and a
    /// scale inside the window below.
    /// </summary>
    private const long NativeL2ScreenTileCacheFeatureThreshold = 200_000;
    /// <summary>
    /// Lower end, inclusive, of the estimated scale denominator window for L2; the upper end below
    /// is exclusive.
    /// </summary>
    private const double NativeL2ScreenTileCacheMinScaleDenominator = 50_000;
    private const double NativeL2ScreenTileCacheMaxScaleDenominator = 500_000;
    /// <summary>
    /// Size of one 96 DPI pixel in meters (0.0254 / 96), used to turn map units per pixel into an
    /// estimated scale denominator.
    /// </summary>
    private const double CssMetersPerPixelAt96Dpi = 0.0002645833333333333;
    private const int AnnotationDisplayCacheCapacity = 24;
    private const int InteractionPreviewMinIntervalMs = 16;
    /// <summary>
    /// Shard size sent in the V4 request when no tile cache tier is enabled; with a tile cache the
    /// request uses 512 instead.
    /// </summary>
    private const int NativeViewportShardSize = 128;
    /// <summary>
    /// Current layer, used as the only layer when _activeLayers is null or empty.
    /// </summary>
    private LayerActivationEventArgs? _current;
    /// <summary>
    /// When set, the native path is refused with a reason that carries this object id.
    /// </summary>
    private long? _singleOid;
    private IReadOnlyList<LayerActivationEventArgs>? _activeLayers;
    /// <summary>
    /// Identity and feature count of the frame now on screen; ClearRejectedNativePreviewFrame
    /// resets both together with the perf summary.
    /// </summary>
    private string? _presentedRasterKey;
    private long _presentedDrawn;
    private Image? _previewImage;
    private bool _selectionOnlyPreviewMode;
    private bool _renderedProjectionReady;
    private (byte R, byte G, byte B) _normalLineColor = NormalLineRasterColor;
    private (byte R, byte G, byte B, byte A) _normalFillColor = NormalFillRasterColor;
    private (byte R, byte G, byte B) _normalPointColor = NormalPointRasterColor;
    private (byte R, byte G, byte B) _backgroundColor = BackgroundRasterColor;
    private string _presentedPerfSummary = string.Empty;
    /// <summary>
    /// Guards _nativeSessions in ClearNativeSessions; the *Locked methods read and write the
    /// dictionary without taking this lock themselves.
    /// </summary>
    private readonly object _nativeSessionLock = new();
    /// <summary>
    /// Native sessions keyed by "sourceKind|resolvedPath", compared case-insensitively, so
    /// different path casing maps to one session.
    /// </summary>
    private readonly Dictionary<string, GdbPreviewNativeSession> _nativeSessions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shrinks the bounds by the given number of pixels on each side, separately per axis, and only
    /// on an axis longer than twice that amount. For example, a width of 10 inset by 3 keeps
    /// columns MinX+3 to MaxX-3, four pixels wide, while a width of 6 inset by 3 stays unchanged.
    /// Zero or negative amounts return the input as is.
    /// </summary>
    private static PixelBounds InsetPixelBounds(PixelBounds bounds, int pixels)
    {
        if (pixels <= 0)
        {
            return bounds;
        }

        // Bounds are inclusive, so the span is max minus min plus one.
        var width = bounds.MaxX - bounds.MinX + 1;
        var height = bounds.MaxY - bounds.MinY + 1;
        return new PixelBounds(
            width > pixels * 2 ? bounds.MinX + pixels : bounds.MinX,
            height > pixels * 2 ? bounds.MinY + pixels : bounds.MinY,
            width > pixels * 2 ? bounds.MaxX - pixels : bounds.MaxX,
            height > pixels * 2 ? bounds.MaxY - pixels : bounds.MaxY);
    }

    /// <summary>
    /// Accepts only non-negative origins with max at or past min, so a single-pixel rectangle where
    /// min equals max is valid.
    /// </summary>
    private static bool TryGetPixelBounds(int minX, int minY, int maxX, int maxY, out PixelBounds bounds)
    {
        if (minX >= 0 && minY >= 0 && maxX >= minX && maxY >= minY)
        {
            bounds = new PixelBounds(minX, minY, maxX, maxY);
            return true;
        }

        bounds = default;
        return false;
    }

    /// <summary>
    /// A null layer id matches every index; an index outside layerIds is read as layer id 0.
    /// </summary>
    private static bool BelongsToLayer(IReadOnlyList<int> layerIds, int index, int? layerId)
        => !layerId.HasValue || GetLayerId(layerIds, index) == layerId.Value;

    private static int GetLayerId(IReadOnlyList<int> layerIds, int index)
        => index >= 0 && index < layerIds.Count ? layerIds[index] : 0;

    /// <summary>
    /// Maps the frame's map-space bounds to an inclusive pixel rectangle clamped to the image. X is
    /// offsetX + x·scale, and Y is flipped as offsetY − y·scale, so MaxY gives the top edge.
    /// Returns false for a missing frame, a frame without bounds, a non-positive scale or size, or
    /// bounds wholly outside the image.
    /// </summary>
    private static bool TryProjectFrameBoundsToPixelBounds(
        GeometryData frame,
        int width,
        int height,
        double scale,
        double offsetX,
        double offsetY,
        out PixelBounds bounds)
    {
        bounds = default;
        if (frame == null ||
            !frame.HasBounds ||
            scale <= 0 ||
            width <= 0 ||
            height <= 0)
        {
            return false;
        }

        // Example: MinX 0, MaxX 10, scale 2 and offsetX 5 give screen X from 5 to 25.
        var leftX = offsetX + frame.MinX * scale;
        var rightX = offsetX + frame.MaxX * scale;
        var topY = offsetY - frame.MaxY * scale;
        var bottomY = offsetY - frame.MinY * scale;
        // A half-pixel pad, then floor or ceil, so partly covered edge pixels are included. In the
        // example X runs from floor(4.5)=4 to ceil(25.5)=26, which is then clamped to width−1.
        var minX = Math.Max(0, (int)Math.Floor(Math.Min(leftX, rightX) - 0.5));
        var maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(leftX, rightX) + 0.5));
        var minY = Math.Max(0, (int)Math.Floor(Math.Min(topY, bottomY) - 0.5));
        var maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(topY, bottomY) + 0.5));
        // A frame wholly left of or above the image clamps minX or minY to 0 while max stays
        // negative, and that case ends here.
        if (maxX < minX || maxY < minY)
        {
            return false;
        }

        bounds = new PixelBounds(minX, minY, maxX, maxY);
        return true;
    }

/// <summary>
/// Blanks the preview after a native frame is rejected and resets the presented-frame state. After
/// this, no earlier key, feature count, perf summary or projection is left as current. The
/// selection overlay is still redrawn for the current view.
/// </summary>
private void ClearRejectedNativePreviewFrame(
        double viewW,
        double viewH,
        double scale,
        double offsetX,
        double offsetY)
    {
        // Runs first so that _previewImage exists at the current size before its source and
        // transform are cleared.
        EnsurePreviewImage(viewW, viewH);
        if (_previewImage != null)
        {
            _previewImage.Source = null;
            _previewImage.RenderTransform = Transform.Identity;
        }

        _presentedRasterKey = null;
        _presentedDrawn = 0;
        _presentedPerfSummary = string.Empty;
        _renderedProjectionReady = false;
        ClearTransientPreviewTransform(true);
        HideFeatureOverlay();
        UpdateSelectionOverlay(viewW, viewH, scale, offsetX, offsetY);
    }

    /// <summary>
    /// Renders each layer through its own single-layer V4 request and alpha-blends the frames in
    /// list order onto a background-filled buffer, so later layers cover earlier ones. It runs only
    /// when the render-cache setting is on and ShouldUseNativeL3FullTileCacheComposite agrees. On a
    /// request-build failure the result stays Unavailable. On a render failure the failing layer's
    /// result is returned and the partial composite is dropped. Cancellation is checked before each
    /// layer and surfaces as an OperationCanceledException.
    /// </summary>
    private bool TryRenderNativeL3FullTileCacheCompositeLocked(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport,
        double scale,
        int width,
        int height,
        bool dimmed,
        bool transparentBackground,
        int requestId,
        CancellationToken token,
        out NativePreviewFrameResult result)
    {
        result = NativePreviewFrameResult.Unavailable;
        if (!AppSettings.Current.CreateRenderCacheAfterDisplay)
        {
            return false;
        }

        // The scale is floored at 1e-9 so a zero or negative scale does not divide by zero.
        var mapUnitsPerPixel = 1d / Math.Max(scale, 0.000000001d);
        if (!ShouldUseNativeL3FullTileCacheComposite(layers, viewport, mapUnitsPerPixel))
        {
            return false;
        }

        // checked arithmetic makes an oversized frame throw OverflowException instead of wrapping
        // into a short buffer.
        var stride = checked(width * 4);
        var composite = new byte[checked(stride * height)];
        // The background goes in once; layer frames are requested with transparent backgrounds so
        // they do not paint over one another.
        FillNativeCompositeBackground(composite, transparentBackground);

        var scanned = 0L;
        var drawn = 0L;
        var vertices = 0L;
        var participated = 0L;
        var written = 0L;
        var foldedGeometries = 0L;
        var foldedPolygons = 0L;
        var foldedLines = 0L;
        var polygonFillCount = 0L;
        var polygonBoxCount = 0L;
        var polygonPointCount = 0L;
        var cursorMs = 0L;
        var parseMs = 0L;
        var rasterMs = 0L;
        var wkbFeatures = 0L;
        var parsedFeatures = 0L;
        var visibleFeatures = 0L;
        var writtenSegments = 0L;
        var malformedFeatures = 0L;
        var skippedOffscreen = 0L;
        var skippedBudget = 0L;
        var curveSegments = 0L;
        var coveragePolygons = 0L;
        var layerElapsedMs = 0L;
        var layerSummaries = new List<string>(layers.Count);

        var sw = Stopwatch.StartNew();
        foreach (var layer in layers)
        {
            token.ThrowIfCancellationRequested();
            // Wrapping the layer alone makes the single-layer cache rules in the V4 builder apply
            // to it, which a multi-layer request could not get. Verified facts are not required,
            // so tile caches stay allowed.
            if (!TryBuildNativeV4ViewportRequestLocked(
                    new[] { layer },
                    viewport,
                    scale,
                    width,
                    height,
                    dimmed,
                    transparentBackground: true,
                    requestId,
                    requireVerifiedFacts: false,
                    disableFrameCacheWhenTileCache: false,
                    out var layerRequest))
            {
                return false;
            }

            // A frame is blended only if it matches the composite's size, its stride covers at
            // least a packed row, and its pixel buffer holds stride×height bytes. These checks
            // keep AlphaCompositeBgra32 from reading past the source array.
            if (!GdbPreviewNative.TryRenderViewportFrameV5(layerRequest, out var layerResult) ||
                !layerResult.Succeeded ||
                !IsValidFinalNativeFrame(layerResult) ||
                layerResult.Width != width ||
                layerResult.Height != height ||
                layerResult.Stride < stride ||
                layerResult.Pixels.Length < layerResult.Stride * layerResult.Height)
            {
                result = layerResult;
                return false;
            }

            // The blend uses the layer's own stride, so row padding in the native frame is
            // skipped.
            AlphaCompositeBgra32(composite, stride, layerResult.Pixels, layerResult.Stride, width, height);
            // The per-layer native time is summed for the log. The reported ElapsedMilliseconds is
            // the stopwatch's wall time over the whole loop, which includes blending.
            layerElapsedMs += layerResult.ElapsedMilliseconds;
            layerSummaries.Add(BuildNativeL3CompositeLayerStats(layer, layerRequest, layerResult));
            scanned += layerResult.ScannedFeatures;
            drawn += layerResult.DrawnFeatures;
            vertices += layerResult.DrawnVertices;
            participated += layerResult.ParticipatedFeatures;
            written += layerResult.WrittenPixels;
            foldedGeometries += layerResult.FoldedGeometries;
            foldedPolygons += layerResult.FoldedPolygons;
            foldedLines += layerResult.FoldedLines;
            polygonFillCount += layerResult.PolygonRenderedAsFill;
            polygonBoxCount += layerResult.PolygonRenderedAsBox;
            polygonPointCount += layerResult.PolygonRenderedAsPoint;
            cursorMs += layerResult.CursorMilliseconds;
            parseMs += layerResult.ParseMilliseconds;
            rasterMs += layerResult.RasterMilliseconds;
            wkbFeatures += layerResult.WkbFeatures;
            parsedFeatures += layerResult.ParsedFeatures;
            visibleFeatures += layerResult.VisibleFeatures;
            writtenSegments += layerResult.WrittenSegments;
            malformedFeatures += layerResult.MalformedFeatures;
            skippedOffscreen += layerResult.SkippedOffscreenFeatures;
            skippedBudget += layerResult.SkippedBudgetFeatures;
            curveSegments += layerResult.CurveSegments;
            coveragePolygons += layerResult.PolygonCoverageRasterized;
        }
        sw.Stop();

        // Counters are sums over all layers. The lazy-tile fields get fixed values instead of
        // aggregates, and the stride is the packed width×4 of the composite.
        result = new NativePreviewFrameResult(
            Succeeded: true,
            requestId,
            Width: width,
            Height: height,
            Stride: stride,
            Pixels: composite,
            ScannedFeatures: scanned,
            DrawnFeatures: drawn,
            DrawnVertices: vertices,
            Degraded: false,
            ElapsedMilliseconds: sw.ElapsedMilliseconds,
            ErrorCode: 0,
            ErrorMessage: "",
            ParticipatedFeatures: participated,
            WrittenPixels: written,
            FoldedGeometries: foldedGeometries,
            FoldedPolygons: foldedPolygons,
            FoldedLines: foldedLines,
            PolygonRenderedAsFill: polygonFillCount,
            PolygonRenderedAsBox: polygonBoxCount,
            PolygonRenderedAsPoint: polygonPointCount,
            CursorMilliseconds: cursorMs,
            ParseMilliseconds: parseMs,
            RasterMilliseconds: rasterMs,
            WkbFeatures: wkbFeatures,
            ParsedFeatures: parsedFeatures,
            VisibleFeatures: visibleFeatures,
            WrittenSegments: writtenSegments,
            MalformedFeatures: malformedFeatures,
            SkippedOffscreenFeatures: skippedOffscreen,
            SkippedBudgetFeatures: skippedBudget,
            CurveSegments: curveSegments,
            PolygonCoverageRasterized: coveragePolygons);

// Logs layer count, total wall time, the sum of native per-layer times and per-layer details; a
// gap between the first two shows blending and request overhead.
PerfLog(
            $"native v5 l3 split composite: layers={layers.Count:N0}, elapsed={result.ElapsedMilliseconds:N0}ms, " +
            $"layerElapsedSum={layerElapsedMs:N0}ms, drawn={drawn:N0}, " +
            $"details=[{string.Join("; ", layerSummaries)}]");
        return true;
    }

    /// <summary>
    /// Builds one log fragment per layer. Lazy-tile stats are included only when the request has
    /// exactly one layer and its data source reports them successfully; otherwise every stat field
    /// reads n/a.
    /// </summary>
    private static string BuildNativeL3CompositeLayerStats(
        LayerActivationEventArgs layer,
        NativePreviewFrameRequestV4 request,
        NativePreviewFrameResult result)
    {
        if (request.Layers.Length == 1 &&
            request.Layers[0].DataSource.TryQueryViewportLazyStats(request.Layers[0].LayerIndex, out var lazy) &&
            lazy.Succeeded)
        {
            return $"{DescribeLayerForPerf(layer)} {result.ElapsedMilliseconds:N0}ms " +
                   $"tiles={lazy.CompletedTiles:N0}/{lazy.TileCount:N0} cached={lazy.CachedTiles:N0} " +
                   $"simplify={lazy.ScreenSimplify} status={lazy.Status}";
        }

        return $"{DescribeLayerForPerf(layer)} {result.ElapsedMilliseconds:N0}ms " +
               "tiles=n/a cached=n/a simplify=n/a status=n/a";
    }

    /// <summary>
    /// Agrees only for more than one layer when every layer, checked alone, qualifies for the L3
    /// full tile cache. Selection-only mode and single-object preview always turn it down.
    /// </summary>
    private bool ShouldUseNativeL3FullTileCacheComposite(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport,
        double mapUnitsPerPixel)
    {
        if (_selectionOnlyPreviewMode || _singleOid.HasValue)
        {
            return false;
        }

        // A single layer can get L3 directly through the V4 request, so the split composite is
        // kept for true multi-layer views.
        if (layers.Count <= 1)
        {
            return false;
        }

        foreach (var layer in layers)
        {
            if (!ShouldEnableNativeL3FullTileCache(
                    new[] { layer },
                    viewport,
                    mapUnitsPerPixel))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Fills every pixel with the background color in BGRA order; transparent mode keeps those RGB
    /// values but sets alpha to 0.
    /// </summary>
    private void FillNativeCompositeBackground(byte[] pixels, bool transparentBackground)
    {
        // With alpha 0, the first covering layer pixel hits the copy branch in
        // AlphaCompositeBgra32, so the hidden background color never tints partly transparent
        // layer pixels.
        var alpha = transparentBackground ? (byte)0 : (byte)255;
        var bgB = _backgroundColor.B;
        var bgG = _backgroundColor.G;
        var bgR = _backgroundColor.R;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            pixels[offset] = bgB;
            pixels[offset + 1] = bgG;
            pixels[offset + 2] = bgR;
            pixels[offset + 3] = alpha;
        }
    }

    /// <summary>
    /// Blends non-premultiplied BGRA32 source pixels over the destination with the source-over
    /// rule. Both buffers must hold at least height rows of their stride. Only the first width×4
    /// bytes of each row are touched.
    /// </summary>
    private static void AlphaCompositeBgra32(byte[] dst, int dstStride, byte[] src, int srcStride, int width, int height)
    {
        var rowBytes = width * 4;
        for (var y = 0; y < height; y++)
        {
            var dstRow = y * dstStride;
            var srcRow = y * srcStride;
            for (var x = 0; x < rowBytes; x += 4)
            {
                var s = srcRow + x;
                var sa = src[s + 3];
                // A fully transparent source pixel leaves the destination as it is.
                if (sa == 0)
                {
                    continue;
                }

                var d = dstRow + x;
                // An opaque source, or a destination with no coverage yet, is copied straight
                // across, source alpha included.
                if (sa == 255 || dst[d + 3] == 0)
                {
                    dst[d] = src[s];
                    dst[d + 1] = src[s + 1];
                    dst[d + 2] = src[s + 2];
                    dst[d + 3] = sa;
                    continue;
                }

                var da = dst[d + 3];
                var invSa = 255 - sa;
                // Output alpha is sa + da·(255−sa)/255, rounded. With sa 128 and da 255: 128 +
                // (255·127+127)/255 = 128 + 127 = 255.
                var outA = sa + (da * invSa + 127) / 255;
                dst[d] = CompositeChannel(src[s], sa, dst[d], da, invSa, outA);
                dst[d + 1] = CompositeChannel(src[s + 1], sa, dst[d + 1], da, invSa, outA);
                dst[d + 2] = CompositeChannel(src[s + 2], sa, dst[d + 2], da, invSa, outA);
                dst[d + 3] = (byte)Math.Min(outA, 255);
            }
        }
    }

    /// <summary>
    /// Returns the blended value of one color channel, weighting each side by its alpha and
    /// dividing by the output alpha to stay non-premultiplied. An output alpha of zero gives 0.
    /// </summary>
    private static byte CompositeChannel(byte src, int sa, byte dst, int da, int invSa, int outA)
    {
        if (outA <= 0)
        {
            return 0;
        }

        // Example: src 255, sa 128, dst 0, da 255, outA 255 gives (255·128·255 + 255·127) / 65025
        // = 128. The outA·127 term rounds to the nearest value.
        var value = (src * sa * 255 + dst * da * invSa + outA * 127) / (outA * 255);
        return (byte)Math.Clamp(value, 0, 255);
    }

    /// <summary>
    /// Builds a V3 request for all layers together. It fails if any layer has no native session or
    /// its layer store cannot be built, and the store error is logged. Paints are resolved across
    /// the whole layer list, with the background alpha set by transparentBackground.
    /// </summary>
    private bool TryBuildNativeV3RequestLocked(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport,
        double scale,
        int width,
        int height,
        bool dimmed,
        bool transparentBackground,
        int requestId,
        out NativePreviewFrameRequestV3 request)
    {
        request = default;
        if (layers.Count == 0)
        {
            return false;
        }

        var nativeLayers = new NativePreviewLayerV2[layers.Count];
        for (var i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            if (!TryGetNativeSessionLocked(layer, out var session) || session == null)
            {
                return false;
            }

            if (!session.TryBuildLayerStore(layer.LayerIndex, out var storeError))
            {
                PerfLog("native v3 图层 store 构建失败 " + DescribeLayerForPerf(layer) + ": " + storeError);
                return false;
            }

            nativeLayers[i] = new NativePreviewLayerV2(
                session,
                layer.LayerIndex,
                MapNativeSourceKind(layer.DataSourceKind));
        }

        var pixelCount = Math.Max(1, width * height);
        // The budget is 64 units per pixel, clamped to 50M–200M. 1920×1080 = 2,073,600 px gives
        // 132,710,400, while 800×600 gives 30,720,000 and is raised to 50,000,000.
        var budgetUnits = Math.Max(50_000_000, Math.Min(200_000_000, pixelCount * 64));
        request = new NativePreviewFrameRequestV3(
            requestId,
            nativeLayers,
            viewport.MinX,
            viewport.MinY,
            viewport.MaxX,
            viewport.MaxY,
            width,
            height,
            1d / Math.Max(scale, 0.000000001d),
            0,
            budgetUnits,
            pixelCount,
            PackBgra(_backgroundColor, transparentBackground ? (byte)0 : (byte)255),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Line, ToRasterPaint(_normalLineColor, 255), dimmed)),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Polygon, ToRasterPaint(_normalFillColor), dimmed)),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Point, ToRasterPaint(_normalPointColor, 255), dimmed)));
        return true;
    }

    /// <summary>
    /// Like the V3 builder, but it builds no layer stores and sends a zero budget.
    /// </summary>
    private bool TryBuildNativeV2ViewportRequestLocked(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport,
        double scale,
        int width,
        int height,
        bool dimmed,
        bool transparentBackground,
        int requestId,
        out NativePreviewFrameRequestV2 request)
    {
        request = default;
        if (layers.Count == 0)
        {
            return false;
        }

        var nativeLayers = new NativePreviewLayerV2[layers.Count];
        for (var i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            if (!TryGetNativeSessionLocked(layer, out var session) || session == null)
            {
                return false;
            }

            nativeLayers[i] = new NativePreviewLayerV2(
                session,
                layer.LayerIndex,
                MapNativeSourceKind(layer.DataSourceKind));
        }

        // pixelCount is at least 1, so an empty view still sends a non-zero count.
        var pixelCount = Math.Max(1, width * height);
        request = new NativePreviewFrameRequestV2(
            requestId,
            nativeLayers,
            viewport.MinX,
            viewport.MinY,
            viewport.MaxX,
            viewport.MaxY,
            width,
            height,
            1d / Math.Max(scale, 0.000000001d),
            0,
            0,
            pixelCount,
            PackBgra(_backgroundColor, transparentBackground ? (byte)0 : (byte)255),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Line, ToRasterPaint(_normalLineColor, 255), dimmed)),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Polygon, ToRasterPaint(_normalFillColor), dimmed)),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Point, ToRasterPaint(_normalPointColor, 255), dimmed)));
        return true;
    }

    /// <summary>
    /// Builds a V4 request and chooses at most one tile-cache tier, checked in the order L1, L2,
    /// L3. All tiers need the render-cache setting on and requireVerifiedFacts off. The flags value
    /// is built from the viewport detail, the chosen tier and the caller's switches, and the shard
    /// size grows when a tier is active.
    /// </summary>
    private bool TryBuildNativeV4ViewportRequestLocked(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport,
        double scale,
        int width,
        int height,
        bool dimmed,
        bool transparentBackground,
        int requestId,
        bool requireVerifiedFacts,
        bool disableFrameCacheWhenTileCache,
        out NativePreviewFrameRequestV4 request)
    {
        request = default;
        if (layers.Count == 0)
        {
            return false;
        }

        var nativeLayers = new NativePreviewLayerV2[layers.Count];
        for (var i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            // Unlike the V2 and V3 builders, an ineligible layer fails the whole request here
            // before any session is opened.
            if (!CanUseNativeRasterLayer(layer))
            {
                return false;
            }

            if (!TryGetNativeSessionLocked(layer, out var session) || session == null)
            {
                return false;
            }

            nativeLayers[i] = new NativePreviewLayerV2(
                session,
                layer.LayerIndex,
                MapNativeSourceKind(layer.DataSourceKind));
        }

        var pixelCount = Math.Max(1, width * height);
        var mapUnitsPerPixel = 1d / Math.Max(scale, 0.000000001d);
        // A view counts as high detail at one map unit per pixel or less, or when
        // IsInspectionViewport accepts the viewport.
        var highDetailViewport = mapUnitsPerPixel <= 1d || IsInspectionViewport(viewport);
        // Each later tier is checked only if the earlier ones were refused, so a layer that
        // qualifies for L1 never gets L2 or L3.
        var enableL1TileCache =
            AppSettings.Current.CreateRenderCacheAfterDisplay &&
            !requireVerifiedFacts &&
            ShouldEnableNativeL1TileCache(layers, viewport);
        var enableL2ScreenTileCache =
            AppSettings.Current.CreateRenderCacheAfterDisplay &&
            !requireVerifiedFacts &&
            !enableL1TileCache &&
            ShouldEnableNativeL2ScreenTileCache(layers, mapUnitsPerPixel);
        var enableL3FullTileCache =
            AppSettings.Current.CreateRenderCacheAfterDisplay &&
            !requireVerifiedFacts &&
            !enableL1TileCache &&
            !enableL2ScreenTileCache &&
            ShouldEnableNativeL3FullTileCache(layers, viewport, mapUnitsPerPixel);
        var enableNativeTileCache = enableL1TileCache || enableL2ScreenTileCache || enableL3FullTileCache;
        // Bit 1 is set for high detail. Bits 2 and 8 come from the verified-facts branch.
        // Otherwise bit 4 is set for any tier, bit 8 for any tier when
        // disableFrameCacheWhenTileCache is set, and bit 16 for L2.
        var flags = highDetailViewport ? 1 : 0;
        if (requireVerifiedFacts)
        {
            flags |= 2;
            if (disableFrameCacheWhenTileCache)
            {
                flags |= 8;
            }
        }
        else
        {
            if (enableNativeTileCache)
            {
                flags |= 4;
            }

            if (enableNativeTileCache && disableFrameCacheWhenTileCache)
            {
                flags |= 8;
            }

            if (enableL2ScreenTileCache)
            {
                flags |= 16;
            }
        }

        // With the render-cache setting off, bit 8 is set whatever the branch above did.
        if (!AppSettings.Current.CreateRenderCacheAfterDisplay)
        {
            flags |= 8;
        }

        // For example, a qualifying single polygon layer uses 512-pixel shards, and any other view
        // uses the default of 128.
        var shardSize = enableNativeTileCache
            ? 512
            : NativeViewportShardSize;
        request = new NativePreviewFrameRequestV4(
            requestId,
            nativeLayers,
            viewport.MinX,
            viewport.MinY,
            viewport.MaxX,
            viewport.MaxY,
            width,
            height,
            1d / Math.Max(scale, 0.000000001d),
            0,
            0,
            pixelCount,
            shardSize,
            flags,
            PackBgra(_backgroundColor, transparentBackground ? (byte)0 : (byte)255),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Line, ToRasterPaint(_normalLineColor, 255), dimmed)),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Polygon, ToRasterPaint(_normalFillColor), dimmed)),
            PackBgra(ResolveNativePaint(layers, SymbolGeometryKind.Point, ToRasterPaint(_normalPointColor, 255), dimmed)));
        return true;
    }

    /// <summary>
    /// L1 applies only to a single eligible polygon layer with at least 1,000,000 rows, when the
    /// viewport is large compared with the layer's extent.
    /// </summary>
    private static bool ShouldEnableNativeL1TileCache(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport)
    {
        if (layers.Count != 1)
        {
            return false;
        }

        var layer = layers[0];
        if (!IsPolygonLayer(layer) ||
            !CanUseNativeRasterLayer(layer) ||
            (layer.RowCount ?? 0) < NativeL1TileCacheFeatureThreshold)
        {
            return false;
        }

        // The extent from layer metadata is used when valid; otherwise the native extent is read.
        // Failure, or a non-finite or empty extent, turns L1 down.
        Bounds layerExtent;
        if (layer.LayerMetadata?.Extent.IsValid == true)
        {
            var extent = layer.LayerMetadata.Extent;
            layerExtent = new Bounds(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY);
        }
        else if (!TryGetNativeExtent(layer, out layerExtent))
        {
            return false;
        }

        if (!IsFiniteBounds(layerExtent))
        {
            return false;
        }

        var layerWidth = Math.Max(layerExtent.MaxX - layerExtent.MinX, double.Epsilon);
        var layerHeight = Math.Max(layerExtent.MaxY - layerExtent.MinY, double.Epsilon);
        var viewportWidth = Math.Max(viewport.MaxX - viewport.MinX, 0);
        var viewportHeight = Math.Max(viewport.MaxY - viewport.MinY, 0);
        // The viewport must span at least 5% of the layer on one axis. For a layer 100 km wide, a
        // viewport 6 km wide gives 0.06 and qualifies, even if its height ratio is smaller.
        return Math.Max(viewportWidth / layerWidth, viewportHeight / layerHeight) >= 0.05;
    }

    /// <summary>
    /// L2 applies only to a single eligible polygon layer with at least 200,000 rows in Web
    /// Mercator, at a middle range of scales.
    /// </summary>
    private static bool ShouldEnableNativeL2ScreenTileCache(
        IReadOnlyList<LayerActivationEventArgs> layers,
        double mapUnitsPerPixel)
    {
        if (layers.Count != 1)
        {
            return false;
        }

        var layer = layers[0];
        if (!IsPolygonLayer(layer) ||
            !CanUseNativeRasterLayer(layer) ||
            (layer.RowCount ?? 0) < NativeL2ScreenTileCacheFeatureThreshold ||
            !CanEstimateWebMercatorScale(layer))
        {
            return false;
        }

        // The denominator is map units per pixel divided by 0.0254/96 m. The window 50,000 ≤ d <
        // 500,000 is therefore about 13.23 to 132.3 map units per pixel.
        var estimatedScaleDenominator =
            mapUnitsPerPixel / CssMetersPerPixelAt96Dpi;
        return estimatedScaleDenominator >= NativeL2ScreenTileCacheMinScaleDenominator &&
               estimatedScaleDenominator < NativeL2ScreenTileCacheMaxScaleDenominator;
    }

    /// <summary>
    /// L3 applies only to a single eligible point, line or polygon layer with at least 25,000 rows,
    /// viewed at one map unit per pixel or less or in an inspection viewport.
    /// </summary>
    private static bool ShouldEnableNativeL3FullTileCache(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport,
        double mapUnitsPerPixel)
    {
        if (layers.Count != 1)
        {
            return false;
        }

        var layer = layers[0];
        if (!IsPointLinePolygonLayer(layer) ||
            !CanUseNativeRasterLayer(layer) ||
            (layer.RowCount ?? 0) < NativeL3FullTileCacheFeatureThreshold)
        {
            return false;
        }

        return mapUnitsPerPixel <= 1.0 || IsInspectionViewport(viewport);
    }

    /// <summary>
    /// Matches if either the declared geometry type or the preview geometry kind is point,
    /// multipoint, line or polygon.
    /// </summary>
    private static bool IsPointLinePolygonLayer(LayerActivationEventArgs? e)
        => e != null &&
           (e.GeometryType is PreviewerGeometryKind.Point or
                PreviewerGeometryKind.MultiPoint or
                PreviewerGeometryKind.Line or
                PreviewerGeometryKind.Polygon ||
            e.PreviewGeometryKind is PreviewerGeometryKind.Point or
                PreviewerGeometryKind.MultiPoint or
                PreviewerGeometryKind.Line or
                PreviewerGeometryKind.Polygon);

    /// <summary>
    /// Uses the metadata's spatial reference name when it has non-whitespace text, and otherwise
    /// the layer's own name.
    /// </summary>
    private static bool CanEstimateWebMercatorScale(LayerActivationEventArgs layer)
    {
        var spatialRefName = !string.IsNullOrWhiteSpace(layer.LayerMetadata?.SpatialReferenceName)
            ? layer.LayerMetadata.SpatialReferenceName
            : layer.SpatialRefName;
        return SpatialProjectionFactory.LooksLikeWebMercator(spatialRefName);
    }

    /// <summary>
    /// Requires all four coordinates finite and a strictly positive width and height, so a
    /// zero-area extent is refused.
    /// </summary>
    private static bool IsFiniteBounds(Bounds bounds)
        => double.IsFinite(bounds.MinX) &&
           double.IsFinite(bounds.MinY) &&
           double.IsFinite(bounds.MaxX) &&
           double.IsFinite(bounds.MaxY) &&
           bounds.MaxX > bounds.MinX &&
           bounds.MaxY > bounds.MinY;

    private static bool ShouldPreferNativeStreamingViewport(
        IReadOnlyList<LayerActivationEventArgs> layers)
    {
        return false;
    }

    /// <summary>
    /// True when any eligible layer has more than 5,000,000 rows; a missing row count counts as
    /// zero.
    /// </summary>
    private static bool ShouldPreferNativeLazyViewport(
        IReadOnlyList<LayerActivationEventArgs> layers)
    {
        return layers.Any(layer =>
            (layer.RowCount ?? 0) > 5_000_000 &&
            CanUseNativeRasterLayer(layer));
    }

    /// <summary>
    /// Returns the cached open session for the layer's resolved source, or opens and caches a new
    /// one. A cached session that is closed is disposed and removed before reopening. Open failures
    /// are logged and return false with session null.
    /// </summary>
    private bool TryGetNativeSessionLocked(LayerActivationEventArgs layer, out GdbPreviewNativeSession? session)
    {
        session = null;
        if (string.IsNullOrWhiteSpace(layer.GdbPath))
        {
            return false;
        }

        var sourcePath = GdbPathResolver.Resolve(layer.GdbPath);
        var sourceKind = MapNativeSourceKind(layer.DataSourceKind);
        // The key joins the numeric source kind and the resolved path, so one path opened as two
        // different source kinds keeps two sessions.
        var key = $"{sourceKind}|{sourcePath}";
        // A hit whose session is still open is reused as is; the same session object then serves
        // every layer of that source.
        if (_nativeSessions.TryGetValue(key, out session) && session != null && !session.IsClosed)
        {
            return true;
        }

        if (session != null)
        {
            session.Dispose();
            _nativeSessions.Remove(key);
        }

        if (!GdbPreviewNative.TryOpenDataSource(sourcePath, sourceKind, out session, out var error) ||
            session == null)
        {
            PerfLog("native 数据源打开失败 " + DescribeLayerForPerf(layer) + ": " + error);
            return false;
        }

        _nativeSessions[key] = session;
        return true;
    }

    /// <summary>
    /// Disposes every cached session and empties the cache under _nativeSessionLock.
    /// </summary>
    private void ClearNativeSessions()
    {
        lock (_nativeSessionLock)
        {
            foreach (var session in _nativeSessions.Values)
            {
                session.Dispose();
            }

            _nativeSessions.Clear();
        }
    }

    private IReadOnlyList<LayerActivationEventArgs> GetNativeRasterLayers(GeometryData? frame)
    {
        return GetNativeRasterLayers(frame, out _);
    }

    /// <summary>
    /// Returns the active layers that can go through the native renderer, or an empty list with the
    /// reason from CanUseNativeRaster. On success the reason is empty unless no layer is left after
    /// filtering.
    /// </summary>
    private IReadOnlyList<LayerActivationEventArgs> GetNativeRasterLayers(
        GeometryData? frame,
        out string rejectionReason)
    {
        if (!CanUseNativeRaster(frame, out rejectionReason))
        {
            return Array.Empty<LayerActivationEventArgs>();
        }

        // A non-empty _activeLayers list wins; otherwise the current layer alone is used, if any.
        var activeLayers = _activeLayers is { Count: > 0 }
            ? _activeLayers
            : _current != null
                ? new[] { _current }
                : Array.Empty<LayerActivationEventArgs>();
        // Eligible layers are passed through LayerActivationIdentity.DistinctPhysical before the
        // list is returned.
        var layers = LayerActivationIdentity
            .DistinctPhysical(activeLayers.Where(CanUseNativeRasterLayer))
            .ToArray();
        if (layers.Length == 0)
        {
            rejectionReason = "no-native-raster-layers";
        }

        return layers;
    }

    private bool CanUseNativeRaster(GeometryData frame)
        => CanUseNativeRaster(frame, out _);

    /// <summary>
    /// Runs the checks in a fixed order and reports the first one that fails. The order is native
    /// availability, preview mode, symbology, frame state, spatial reference, then the layer list.
    /// On success the reason is empty.
    /// </summary>
    private bool CanUseNativeRaster(GeometryData? frame, out string rejectionReason)
    {
        rejectionReason = string.Empty;
        if (!GdbPreviewNative.IsAvailable)
        {
            rejectionReason = "native-unavailable";
            return false;
        }

        if (_selectionOnlyPreviewMode)
        {
            rejectionReason = "selection-only-preview";
            return false;
        }

        if (_singleOid.HasValue)
        {
            rejectionReason = $"single-oid-preview:{_singleOid.Value}";
            return false;
        }

        // The symbology check runs before the frame checks, so a null frame still reports the
        // symbology reason when that check fails first.
        var activeLayers = _activeLayers is { Count: > 0 }
            ? _activeLayers
            : _current == null ? null : new[] { _current };
        // A layer whose symbology needs the managed feature renderer sends the whole view down the
        // managed path.
        if (activeLayers?.Any(SymbologySystem.RequiresManagedFeatureRenderer) == true)
        {
            rejectionReason = "feature-symbology-requires-managed";
            return false;
        }

        if (frame == null)
        {
            rejectionReason = "frame-null";
            return false;
        }

        if (!frame.HasBounds)
        {
            rejectionReason = "frame-without-bounds";
            return false;
        }

        if (frame.DisableNativeRaster)
        {
            rejectionReason = "frame-disabled-native-raster";
            return false;
        }

        if (frame.IsRangeOverview)
        {
            rejectionReason = "range-overview-frame";
            return false;
        }

        if (!CanUseNativeRasterSpatialReference(frame, out rejectionReason))
        {
            return false;
        }

        // With no active layers and no current layer this gives an empty list, which is reported
        // as no-active-layers.
        var layers = _activeLayers is { Count: > 0 }
            ? _activeLayers
            : _current != null ? new[] { _current } : Array.Empty<LayerActivationEventArgs>();
        if (layers.Count == 0)
        {
            rejectionReason = "no-active-layers";
            return false;
        }

        // Every ineligible layer is named in the reason, not only the first one.
        var ineligibleLayers = layers
            .Where(layer => !CanUseNativeRasterLayer(layer))
            .ToArray();
        if (ineligibleLayers.Length > 0)
        {
            rejectionReason = "ineligible-layer:" + string.Join(",", ineligibleLayers.Select(DescribeLayerForPerf));
            return false;
        }

        return true;
    }

    /// <summary>
    /// A layer is eligible only if it is present, has geometry, has a non-negative index and a
    /// non-blank path, is not an annotation layer, and comes from a file geodatabase or a
    /// shapefile.
    /// </summary>
    private static bool CanUseNativeRasterLayer(LayerActivationEventArgs layer)
    {
        return layer != null &&
               layer.HasLayer &&
               layer.HasGeometry &&
               layer.LayerIndex >= 0 &&
               !string.IsNullOrWhiteSpace(layer.GdbPath) &&
               !IsAnnotationLayer(layer) &&
               layer.DataSourceKind is DataSourceKind.FileGdb or DataSourceKind.Shapefile;
    }

    /// <summary>
    /// True for layers that CanUseNativeViewport accepts but that cannot use the native raster
    /// path, or for any such layer when the native renderer is unavailable.
    /// </summary>
    private static bool CanUseViewportDetailLayer(LayerActivationEventArgs layer)
        => CanUseNativeViewport(layer) &&
           (!GdbPreviewNative.IsAvailable || !CanUseNativeRasterLayer(layer));

    /// <summary>
    /// The view name is ViewSpatialRefName when it has text, and otherwise SpatialRefName. On a
    /// mismatch the reason records the raw and normalized display names of both sides.
    /// </summary>
    private static bool CanUseNativeRasterSpatialReference(GeometryData frame, out string rejectionReason)
    {
        rejectionReason = string.Empty;
        var sourceText = frame.SourceSpatialRefName;
        var viewText = string.IsNullOrWhiteSpace(frame.ViewSpatialRefName)
            ? frame.SpatialRefName
            : frame.ViewSpatialRefName;
        if (AreNativeSpatialReferencesEquivalent(sourceText, viewText))
        {
            return true;
        }

        rejectionReason =
            "spatial-reference-mismatch:" +
            $"source='{ParseSpatialRefDisplayName(sourceText)}'," +
            $"view='{ParseSpatialRefDisplayName(viewText)}'," +
            $"normalizedSource='{NormalizeNativeSpatialRefName(sourceText)}'," +
            $"normalizedView='{NormalizeNativeSpatialRefName(viewText)}'";
        return false;
    }

    /// <summary>
    /// Names count as equivalent when either normalized name is blank, when they match ignoring
    /// case, or when both look like Web Mercator.
    /// </summary>
    private static bool AreNativeSpatialReferencesEquivalent(string? sourceText, string? viewText)
    {
        var source = NormalizeNativeSpatialRefName(sourceText);
        var view = NormalizeNativeSpatialRefName(viewText);
        // A blank name on either side accepts the pair, so a missing spatial reference never
        // blocks the native path.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(view))
        {
            return true;
        }

        if (string.Equals(source, view, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return SpatialProjectionFactory.LooksLikeWebMercator(sourceText) &&
               SpatialProjectionFactory.LooksLikeWebMercator(viewText);
    }

    /// <summary>
    /// Underscores and hyphens become spaces and the text is upper-cased, so display names
    /// "WGS_1984" and "wgs-1984" both become "WGS 1984".
    /// </summary>
    private static string ParseSpatialRefDisplayName(string? text)
        => SpatialProjectionFactory.NormalizeSpatialReferenceName(text);

    private static string NormalizeNativeSpatialRefName(string? text)
        => ParseSpatialRefDisplayName(text)
            .Trim()
            .Replace('_', ' ')
            .Replace("-", " ", StringComparison.Ordinal)
            .ToUpperInvariant();

    /// <summary>
    /// Kinds not listed fall through to 0, the same code as FileGdb.
    /// </summary>
    private static int MapNativeSourceKind(DataSourceKind kind)
    {
        return kind switch
        {
            DataSourceKind.FileGdb => 0,
            DataSourceKind.Shapefile => 1,
            DataSourceKind.PersonalGdbMdb => 2,
            _ => 0
        };
    }

    /// <summary>
    /// Packs the color as 0xAARRGGBB, with blue in the low byte; for R 0x12, G 0x34, B 0x56, A 0xFF
    /// this gives 0xFF123456.
    /// </summary>
    private static uint PackBgra((byte R, byte G, byte B) color, byte alpha)
    {
        return color.B | ((uint)color.G << 8) | ((uint)color.R << 16) | ((uint)alpha << 24);
    }
}
