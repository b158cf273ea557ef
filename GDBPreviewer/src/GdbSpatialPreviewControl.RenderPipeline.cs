/*
 * Draws a geometry preview for the active layers and keeps it responsive while the user pans and
 * zooms. Render computes the screen viewport and first tries to reuse the image already shown,
 * then the raster cache. Only when both miss does it schedule a rasterization, trying the native
 * path first and falling back to managed drawing. When zoomed in on a refinable overview,
 * RequestViewportDetailFrame reads detailed geometry for the prefetch viewport on a background
 * task, caches it in the shared MemoryManager and warms the four neighbouring tiles. It then
 * rasterizes the result back on the UI thread. Request counters and reference checks on _current
 * and _activeLayers let late background results be recognised and dropped.
 */
using GDBPreviewer.Abstractions;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using TextBox = System.Windows.Controls.TextBox;
namespace GdbSchemaParser;

/// <summary>
/// 空间预览控件，支持 GDB Feature Class 的几何可视化。
/// 使用后台解码 + 离屏光栅绘制 + 可见区域裁剪保持交互。
/// </summary>
public partial class GdbSpatialPreviewControl : UserControl
{
    /// <summary>
    /// Byte ceiling for the raster cache. A single bitmap above it is never stored, and trimming
    /// evicts until the total is at or below it. A 4096x4096 frame at 4 bytes per pixel is
    /// 67,108,864 bytes, exactly this limit, so it is still accepted.
    /// </summary>
    private const long RasterCacheMaxBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Frame that Render draws. Render returns at once when it is null or has no bounds.
    /// </summary>
    private GeometryData? _data;
    // Hit testing always uses the currently visible geometry frame, not the session backup frame.
    private GeometryData? _hitData;
    /// <summary>
    /// Cancelled and replaced by every ScheduleRasterize call, so an older rasterization receives
    /// cancellation as soon as a newer one starts.
    /// </summary>
    private CancellationTokenSource? _renderCts;
    private int _renderRequestId;
    private long _rasterCacheHits;
    /// <summary>
    /// Gates all viewport detail work. ShouldRequestViewportDetail, RequestViewportDetailFrame and
    /// the dispatched detail result each check it.
    /// </summary>
    private bool _isFullLayerLoading;
    /// <summary>
    /// Memoized scene identity. It is returned unchanged while non-blank, so layer or symbology
    /// changes only reach the cache keys after this field is cleared.
    /// </summary>
    private string? _currentRasterSceneIdentity;
    /// <summary>
    /// Incremented for each detail read. The dispatched result and the prefetch loop stop once it
    /// no longer matches the id they captured.
    /// </summary>
    private int _viewportDetailRequestId;
    /// <summary>
    /// Key of the latest detail request. It suppresses duplicate reads for the same key and is
    /// cleared on an empty or failed read so a later Render can retry.
    /// </summary>
    private string? _viewportDetailKey;
    private long _rasterCacheBytes;
    /// <summary>
    /// Separates viewport geometry entries from other entries in the shared MemoryManager.
    /// </summary>
    private const string ViewportCachePrefix = "geo_vp_";

    /// <summary>
    /// Keep raster cache keys independent from standard placeholder values. Standard image requests
    /// and geometry requests may intentionally refer to the same source path and sheet identity.
    /// </summary>
    /// <param name="frame">The geometry frame being rasterized; the current scene identity stands for its source.</param>
    /// <param name="viewport">The request viewport in native source units.</param>
    /// <param name="scale">The exact unquantized pixel-per-unit scale used for rasterization.</param>
    /// <param name="offsetX">The exact unquantized X pixel offset of the viewport.</param>
    /// <param name="offsetY">The exact unquantized Y pixel offset of the viewport.</param>
    /// <param name="viewW">The current render target width in pixels.</param>
    /// <param name="viewH">The current render target height in pixels.</param>
    /// <param name="basemapVisible">Whether the online basemap is visible.</param>
    /// <param name="dimmed">Whether unselected vector features are dimmed.</param>
    /// <returns>A sharable opaque cache key.</returns>
    private string BuildRasterCacheKey(
        GeometryData frame,
        Bounds viewport,
        double scale,
        double offsetX,
        double offsetY,
        double viewW,
        double viewH,
        bool basemapVisible,
        bool dimmed)
    {
        // Buckets the scale on a log2 grid with steps of 1/32. For example, scale 3.0 gives log2
        // 1.585, then 50.72 times 32, which rounds to 51 and yields 1.594. Scales within about
        // 1.1% therefore share a key. Math.Max keeps zero or negative scales out of the logarithm.
        var quantizedScale = Math.Round(Math.Log(Math.Max(scale, 1e-12), 2.0) * 32.0) / 32.0;
        // Invariant formatting keeps the key independent of the user's decimal separator. The
        // viewport is rounded to 4 decimals, offsets to 2, and the target size to whole pixels.
        return FormattableString.Invariant(
            $"{BuildCurrentRasterSceneIdentity()}|{quantizedScale:0.###}|{Math.Round(viewport.MinX, 4)}|{Math.Round(viewport.MinY, 4)}|{Math.Round(viewport.MaxX, 4)}|{Math.Round(viewport.MaxY, 4)}|{Math.Round(offsetX, 2)}|{Math.Round(offsetY, 2)}|{Math.Round(viewW)}x{Math.Round(viewH)}|{basemapVisible}|{dimmed}");
    }

    /// <summary>
    /// Encodes every displayed layer and its current styling state. Native placeholders often lack a
    /// row count, so this must never rely only on <c>TotalFeatureCount</c> for cache correctness.
    /// </summary>
    private string BuildCurrentRasterSceneIdentity()
    {
        // Memoized result; see the field comment on _currentRasterSceneIdentity.
        if (!string.IsNullOrWhiteSpace(_currentRasterSceneIdentity))
            return _currentRasterSceneIdentity;

        // Falls back to _current alone. With no layer at all, the identity reduces to the
        // symbology suffix.
        var layers = _activeLayers is { Count: > 0 }
            ? _activeLayers
            : _current is null ? Array.Empty<LayerActivationEventArgs>() : new[] { _current };
        var parts = new List<string>(layers.Count);
        foreach (var layer in layers)
        {
            // Prefers the loaded source revision. Otherwise it uses the per-process id of the
            // activation object, so re-activating the same path yields a new identity.
            var revisionIdentity = TryGetLoadedSourceRevision(layer, out var source) && !string.IsNullOrWhiteSpace(source)
                ? source
                : "session-" + GetSessionCacheIdentity(layer).ToString(CultureInfo.InvariantCulture);
            // Parts are kept in draw order, so reordering the same layers changes the identity.
            parts.Add(LayerActivationIdentity.BuildPhysical(layer) + "@" + revisionIdentity);
        }

        // Appending the symbology fingerprint makes a restyle miss every earlier raster.
        _currentRasterSceneIdentity = string.Join(";", parts) + "|symbol:" + CurrentSymbologyFingerprint();
        return _currentRasterSceneIdentity;
    }

    /// <summary>
    /// Builds a geometry cache key bound to the layer activation instance, so a refreshed layer never
    /// reuses viewport geometry cached for an earlier activation.
    /// </summary>
    private static string BuildViewportDetailCacheKey(LayerActivationEventArgs e, Bounds viewport, double scale)
    {
        var activationIdentity = GetViewportActivationIdentity(e);
        // Uses a coarser 1/16 log2 step than raster keys. Scale 3.0 gives 25.36, which rounds to
        // 25 and yields 1.5625, so one geometry read serves a wider zoom range than one raster.
        var quantizedScale = Math.Round(Math.Log(Math.Max(scale, 1e-12), 2.0) * 16.0) / 16.0;
        return FormattableString.Invariant(
            $"{e.GdbPath}|{e.DataSourceKind}|{e.LayerIndex}|{activationIdentity}|{quantizedScale:0.###}|{Math.Round(viewport.MinX, 4)}|{Math.Round(viewport.MinY, 4)}|{Math.Round(viewport.MaxX, 4)}|{Math.Round(viewport.MaxY, 4)}");
    }

    /// <summary>
    /// Includes every layer and its draw order, as well as the quantized viewport. Multi-layer requests must never
    /// reuse a single-layer cache key or skip stale checks simply because <c>_activeLayers</c> contains one entry.
    /// </summary>
    private static string BuildViewportDetailCacheKey(IReadOnlyList<LayerActivationEventArgs> layers, Bounds viewport, double scale)
    {
        // A single layer delegates so it gets the same key whether it is passed alone or as a
        // list.
        if (layers.Count == 1)
            return BuildViewportDetailCacheKey(layers[0], viewport, scale);

        var key = new StringBuilder(256);
        var zoomBucket = Math.Round(Math.Log(Math.Max(scale, 1e-12), 2.0) * 16.0) / 16.0;
        // The "multi|" prefix and the layer count keep composite keys distinct from single-layer
        // keys.
        key.Append("multi|").Append(layers.Count.ToString(CultureInfo.InvariantCulture)).Append('|');
        // Layers are appended in draw order with their activation identity, so any reorder or
        // refresh changes the key.
        foreach (var layer in layers)
            key.Append(layer.GdbPath).Append('#').Append(layer.DataSourceKind).Append('#')
               .Append(layer.LayerIndex.ToString(CultureInfo.InvariantCulture)).Append('#')
               .Append(GetViewportActivationIdentity(layer)).Append(';');
        key.Append('|').Append(zoomBucket.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
           .Append(Math.Round(viewport.MinX, 4).ToString(CultureInfo.InvariantCulture)).Append('|')
           .Append(Math.Round(viewport.MinY, 4).ToString(CultureInfo.InvariantCulture)).Append('|')
           .Append(Math.Round(viewport.MaxX, 4).ToString(CultureInfo.InvariantCulture)).Append('|')
           .Append(Math.Round(viewport.MaxY, 4).ToString(CultureInfo.InvariantCulture));
        return key.ToString();
    }

    /// <summary>
    /// Prefixed per-process id of the activation object, unaffected by its value equality.
    /// </summary>
    private static string GetViewportActivationIdentity(LayerActivationEventArgs activation)
        => "activation-" + GetSessionCacheIdentity(activation).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Local session identity only: never use it for persistent files or as semantic equality. It side-steps
    /// record structural equality and the runtime's reusable minimal reference objects without GC ordering.
    /// </summary>
    private static long GetSessionCacheIdentity(object value) => s_cacheIdentityProvider.GetId(value);

    internal static bool RunSessionCacheIdentitySmoke()
        => SessionCacheIdentityProvider.RunSmoke();

    /// <summary>
    /// On a hit, moves the key to the LRU front and shows the stored frozen bitmap. It then
    /// refreshes the projection, overlays and stage state exactly as a finished rasterization
    /// would. Returns false without side effects on a miss.
    /// </summary>
    private bool TryPresentRasterCache(
        string rasterKey,
        GeometryData frame,
        bool basemapVisible,
        Bounds viewport,
        double scale,
        double offsetX,
        double offsetY,
        double viewW,
        double viewH)
    {
        if (!_rasterCache.TryGetValue(rasterKey, out var entry))
            return false;

        // Moves the key to the front of the LRU list. The linear Remove stays cheap because at
        // most six keys are kept.
        _rasterCacheOrder.Remove(rasterKey);
        _rasterCacheOrder.AddFirst(rasterKey);
        Interlocked.Increment(ref _rasterCacheHits);
        EnsurePreviewImage(viewW, viewH);
        if (_previewImage is not null)
        {
            _previewImage.Source = entry.Image;
            ApplyFeatureOpacity();
        }

        _presentedRasterKey = rasterKey;
        _presentedDrawn = entry.Drawn;
        // The suffix marks this summary as coming from the cache.
        _presentedPerfSummary = entry.PerfSummary + " / 缓存";
        // Records the projection this image matches, then drops any interim pan or zoom transform
        // because the cached image already fits the viewport.
        CapturePresentedProjection(scale, offsetX, offsetY, viewW, viewH);
        ClearTransientPreviewTransform(true);
        UpdateFeatureOverlay(frame, viewW, viewH, scale, offsetX, offsetY, viewport);
        UpdateSelectionOverlay(viewW, viewH, scale, offsetX, offsetY);
        RecordPreviewTruncation(frame);
        CompleteRenderStage(frame, entry.Drawn, _presentedPerfSummary, "缓存命中");
        PerfLog($"渲染缓存命中 {DescribeLayerForPerf(_current ?? new LayerActivationEventArgs())}: drawn={entry.Drawn:N0}");
        return true;
    }

    private void StoreRasterCache(string rasterKey, ImageSource image, long drawn, string perfSummary)
    {
        // The first stored image for a key wins, and non-bitmap sources are never cached.
        if (_rasterCache.ContainsKey(rasterKey) || image is not BitmapSource bitmapSource)
            return;

        // Estimates 4 bytes per pixel with at least one pixel per side. A 1920x1080 frame counts
        // as 8,294,400 bytes.
        var estimatedBytes = (long)Math.Max(1, bitmapSource.PixelWidth) *
                             Math.Max(1, bitmapSource.PixelHeight) * 4L;
        if (estimatedBytes > RasterCacheMaxBytes)
            return;

        // Never retain the UI control itself. An image can share the old write buffer until the next Source/Lock
        // assignment, so store an independent immutable frame.
        var frame = new WriteableBitmap(bitmapSource);
        // Freezing makes the copy immutable and usable across threads.
        if (frame.CanFreeze)
            frame.Freeze();

        _rasterCache[rasterKey] = new RasterCacheEntry(frame, drawn, perfSummary, estimatedBytes);
        _rasterCacheOrder.AddFirst(rasterKey);
        // The byte total must move in step with the dictionary, because TrimRasterCache subtracts
        // each evicted entry's own estimate.
        _rasterCacheBytes += estimatedBytes;
        TrimRasterCache();
    }

    private void TrimRasterCache()
    {
        // Evicts from the LRU tail until at most six entries and at most RasterCacheMaxBytes
        // remain. Six 1920x1080 frames total about 49.8 MB, so at that size the count limit
        // applies before the byte limit.
        while (_rasterCacheOrder.Count > 6 || _rasterCacheBytes > RasterCacheMaxBytes)
        {
            var lastNode = _rasterCacheOrder.Last;
            // Stops when the list is empty even if the byte total is still above the limit, so the
            // loop cannot spin.
            if (lastNode is null) break;
            var oldKey = lastNode.Value;
            _rasterCacheOrder.RemoveLast();
            if (_rasterCache.Remove(oldKey, out var oldEntry))
                _rasterCacheBytes -= oldEntry.EstimatedBytes;
        }
    }

    private void ClearRasterCache()
    {
        _rasterCache.Clear();
        _rasterCacheOrder.Clear();
        _rasterCacheBytes = 0;
    }

    /// <summary>
    /// Fetches detailed geometry for the prefetch viewport and rasterizes it for the screen
    /// viewport. It serves a MemoryManager hit synchronously; otherwise it reads on the thread
    /// pool. Background results are applied on the dispatcher only while the request id, layer
    /// context and full-layer mode are all unchanged.
    /// </summary>
    private void RequestViewportDetailFrame(
        Bounds prefetchViewport,
        Bounds screenViewport,
        double mapTolerance,
        double scale,
        double offsetX,
        double offsetY,
        double viewW,
        double viewH,
        bool basemapVisible)
    {
        var layers = GetViewportDetailLayers();
        if (!_isFullLayerLoading || layers.Count == 0)
            return;

        var key = BuildViewportDetailCacheKey(layers, prefetchViewport, scale);
        // On a cached hit, bumps _viewportDetailRequestId so older reads are dropped, then
        // rasterizes straight away on the calling thread.
        if (MemoryManager.Instance.Get<GeometryData>(ViewportCachePrefix + key) is { } cachedData)
        {
            ++_viewportDetailRequestId;
            SetRenderStage(RenderStage.Refining, "视口细节缓存命中", true);
            _viewportDetailKey = key;
            _hitData = cachedData;
            cachedData.SourceLayer = _current;
            var cachedDimmed = ShouldDimUnselectedFeatures();
            var cachedRasterKey = BuildRasterCacheKey(
                cachedData,
                screenViewport,
                scale,
                offsetX,
                offsetY,
                viewW,
                viewH,
                basemapVisible,
                cachedDimmed);
            ScheduleRasterize(cachedData, screenViewport, mapTolerance, scale, offsetX, offsetY, viewW, viewH, cachedRasterKey, cachedDimmed, basemapVisible);
            return;
        }

        // The same key is already in flight or done. This avoids repeated reads when successive
        // Render calls stay inside one scale bucket and viewport.
        if (string.Equals(_viewportDetailKey, key, StringComparison.Ordinal))
            return;

        _viewportDetailKey = key;
        // Captures the id and both layer references so later checks can detect a newer request or
        // a layer switch.
        var requestId = ++_viewportDetailRequestId;
        var captured = _current;
        var capturedLayers = layers;
        SetRenderStage(RenderStage.Refining, "读取视口原始几何", true);
        _ = Task.Run(() =>
        {
            try
            {
                var data = ReadViewportGeometry(capturedLayers, prefetchViewport);
                // The spatial index is built off the UI thread, before the frame is cached or
                // handed over.
                data.BuildIndex();
                // An empty read clears the key so a later Render can retry, and nothing is cached.
                if (!data.HasBounds)
                {
                    ClearViewportDetailKeyIfCurrent(requestId, key, captured, capturedLayers);
                    RecordDiscardedViewportFrame(requestId, "视口精读未返回有效坐标");
                    return;
                }
                // Caching happens before the staleness check, so a result that ends up discarded
                // can still serve a later identical request.
                MemoryManager.Instance.TryCache(
                    ViewportCachePrefix + key,
                    data,
                    GeometryMemoryEstimator.EstimateBytes(data),
                    CachePriority.Low);

                // Warm one side at a time; a newer request stops the prefetch early.
                PrefetchAdjacentViewportFrames(capturedLayers, prefetchViewport, scale, requestId);
                // Skips dispatching once the dispatcher is shutting down.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Drops the result when a newer detail request exists, the layers changed, or
                    // full-layer mode was turned off.
                    if (requestId != _viewportDetailRequestId ||
                        !IsViewportContextCurrent(captured, capturedLayers) ||
                        !_isFullLayerLoading)
                    {
                        RecordDiscardedViewportFrame(requestId, "视口上下文已变化");
                        return;
                    }

                    // From here, hit tests follow the detailed frame that is about to be drawn.
                    _hitData = data;
                    data.SourceLayer = _current;
                    var dimmed = ShouldDimUnselectedFeatures();
                    var rasterKey = BuildRasterCacheKey(
                        data,
                        screenViewport,
                        scale,
                        offsetX,
                        offsetY,
                        viewW,
                        viewH,
                        basemapVisible,
                        dimmed);
                    ScheduleRasterize(data, screenViewport, mapTolerance, scale, offsetX, offsetY, viewW, viewH, rasterKey, dimmed, basemapVisible);
                }));
            }
            catch (Exception ex)
            {
                // A failure clears the key for retry. The degraded stage is only shown if the same
                // layers are still displayed; the overview stays on screen.
                ClearViewportDetailKeyIfCurrent(requestId, key, captured, capturedLayers);
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    _ = Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (IsViewportContextCurrent(captured, capturedLayers))
                            SetRenderStage(RenderStage.Degraded, "视口精读失败，保留概览", true);
                    }));
                }
                PerfLog("视口补绘失败：" + ex.Message);
            }
        });
    }

    /// <summary>
    /// All-or-nothing: every active layer must pass CanUseViewportDetailLayer. Otherwise only
    /// _current is used, or nothing when _current cannot be used either.
    /// </summary>
    private IReadOnlyList<LayerActivationEventArgs> GetViewportDetailLayers()
    {
        if (_activeLayers is { Count: > 0 })
        {
            // Every layer must remain individually readable at the detailed viewport. If any one cannot use this
            // generic range bridge, fall back to the current layer alone.
            var renderableLayers = _activeLayers.All(CanUseViewportDetailLayer);
            if (renderableLayers)
                return _activeLayers;
        }

        if (_current is not null && CanUseViewportDetailLayer(_current))
            return new[] { _current };

        return Array.Empty<LayerActivationEventArgs>();
    }

    /// <summary>
    /// Warms the four same-sized neighbours of the viewport, one at a time, on a separate task. For
    /// viewport (0,0)-(100,50), the neighbours are (-100,0)-(0,50), (100,0)-(200,50),
    /// (0,-50)-(100,0) and (0,50)-(100,100).
    /// </summary>
    private void PrefetchAdjacentViewportFrames(
        IReadOnlyList<LayerActivationEventArgs> capturedLayers,
        Bounds viewport,
        double scale,
        int requestId)
    {
        var width = viewport.MaxX - viewport.MinX;
        var height = viewport.MaxY - viewport.MinY;
        // A degenerate viewport has no neighbours to fetch.
        if (width <= 0 || height <= 0)
            return;

        var adjacent = new[]
        {
            new Bounds(viewport.MinX - width, viewport.MinY, viewport.MaxX - width, viewport.MaxY),
            new Bounds(viewport.MinX + width, viewport.MinY, viewport.MaxX + width, viewport.MaxY),
            new Bounds(viewport.MinX, viewport.MinY - height, viewport.MaxX, viewport.MaxY - height),
            new Bounds(viewport.MinX, viewport.MinY + height, viewport.MaxX, viewport.MaxY + height)
        };

        _ = Task.Run(() =>
        {
            foreach (var candidate in adjacent)
            {
                // Checked before each neighbour, so a newer request or a layer change stops the
                // remaining reads.
                if (requestId != _viewportDetailRequestId || !IsViewportContextCurrent(_current, capturedLayers))
                    return;
                var key = BuildViewportDetailCacheKey(capturedLayers, candidate, scale);
                // Tiles already present in the MemoryManager are not read again.
                if (MemoryManager.Instance.Contains(ViewportCachePrefix + key))
                    continue;

                try
                {
                    var data = ReadViewportGeometry(capturedLayers, candidate);
                    if (data.HasBounds)
                    {
                        MemoryManager.Instance.TryCache(
                            ViewportCachePrefix + key,
                            data,
                            GeometryMemoryEstimator.EstimateBytes(data),
                            CachePriority.Low);
                    }
                }
                catch (Exception ex)
                {
                    // One failed neighbour is logged and the loop moves on to the next.
                    PerfLog("相邻视口预取失败：" + ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Clears _viewportDetailKey on the UI thread, but only if the request id, the layer context
    /// and the key all still match. A newer request's key is never wiped.
    /// </summary>
    private void ClearViewportDetailKeyIfCurrent(
        int requestId,
        string key,
        LayerActivationEventArgs? captured,
        IReadOnlyList<LayerActivationEventArgs> capturedLayers)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (requestId == _viewportDetailRequestId &&
                IsViewportContextCurrent(captured, capturedLayers) &&
                string.Equals(_viewportDetailKey, key, StringComparison.Ordinal))
            {
                _viewportDetailKey = null;
            }
        }));
    }

    /// <summary>
    /// Compares by reference, not by value. The captured list must be _activeLayers itself, or
    /// exactly the one-element list GetViewportDetailLayers builds around _current.
    /// </summary>
    private bool IsViewportContextCurrent(
        LayerActivationEventArgs? captured,
        IReadOnlyList<LayerActivationEventArgs> capturedLayers)
    {
        if (!ReferenceEquals(_current, captured))
            return false;

        return ReferenceEquals(_activeLayers, capturedLayers) ||
               (capturedLayers.Count == 1 && ReferenceEquals(capturedLayers[0], _current));
    }

    /// <summary>
    /// Single-layer read that passes 0 for both the feature and vertex limits.
    /// </summary>
    private static GeometryData ReadViewportGeometry(LayerActivationEventArgs e, Bounds viewport)
        => ReadViewportGeometry(e, viewport, 0, 0);

    /// <summary>
    /// Reads every layer independently, preserving draw order and projecting all features into one composite view.
    /// A multi-layer preview is therefore no longer reduced to the selected or first layer.
    /// </summary>
    private static GeometryData ReadViewportGeometry(IReadOnlyList<LayerActivationEventArgs> layers, Bounds viewport)
    {
        // A single layer is returned as read, keeping its own frame kind and perf summary.
        if (layers.Count == 1)
            return ReadViewportGeometry(layers[0], viewport);

        var merged = new GeometryData { FrameKind = GeometryFrameKind.Viewport };
        // Incremented per layer, giving AppendGeometryData each layer's position in draw order.
        var renderOffset = 0;
        foreach (var layer in layers)
        {
            var layerFrame = ReadViewportGeometry(layer, viewport, 0, 0);
            // For each spatial reference name, the first layer with a non-blank value wins.
            if (!string.IsNullOrWhiteSpace(layerFrame.SpatialRefName) && string.IsNullOrWhiteSpace(merged.SpatialRefName))
                merged.SpatialRefName = layerFrame.SpatialRefName;
            if (!string.IsNullOrWhiteSpace(layerFrame.SourceSpatialRefName) && string.IsNullOrWhiteSpace(merged.SourceSpatialRefName))
                merged.SourceSpatialRefName = layerFrame.SourceSpatialRefName;
            if (!string.IsNullOrWhiteSpace(layerFrame.ViewSpatialRefName) && string.IsNullOrWhiteSpace(merged.ViewSpatialRefName))
                merged.ViewSpatialRefName = layerFrame.ViewSpatialRefName;
            AppendGeometryData(merged, layerFrame, renderOffset++);
        }

        // Web Mercator is the label used when no layer reports a view spatial reference.
        var mergedViewSpatialRef = string.IsNullOrWhiteSpace(merged.ViewSpatialRefName)
            ? "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)"
            : merged.ViewSpatialRefName;
        if (string.IsNullOrWhiteSpace(merged.ProjectionStatusText))
            merged.ProjectionStatusText = "空间预览坐标系：" + mergedViewSpatialRef;

        merged.LoadPerfSummary = $"多图层视口 {layers.Count:N0} 层";
        return merged;
    }

    /// <summary>
    /// Reads only vectors intersecting the current viewport by using the native data bridge. This deliberately
    /// blocks until the bridged BBox query completes rather than falling back to ungeoreferenced drawing cells.
    /// </summary>
    private static GeometryData ReadViewportGeometry(
        LayerActivationEventArgs e,
        Bounds viewport,
        int maxFeatures,
        int maxVertices)
    {
        var frame = new GeometryData();
        // An empty default frame is returned when the layer cannot use the native viewport path.
        if (!CanUseNativeViewport(e))
            return frame;

        // A two-level-or-deeper native frame may be a keyspace-range placeholder while its main-thread sample still
        // references the source. Never start an uncancellable native bridge for such sources during a secondary
        // viewport read; produce an explicit lazy frame and let the managed fallback fetch visible rows if needed.
        if (ShouldUseRangeOverviewFrame(e) && GdbPreviewNative.IsAvailable && CanUseNativeRasterLayer(e))
            return CreateNativeLazyViewportFrame(e, viewport);

        frame.FrameKind = GeometryFrameKind.Viewport;
        // The screen viewport is unprojected into source coordinates for the bounding-box query.
        var projection = CreateDefaultProjectionForLayer(e, viewport);
        var query = UnprojectBoundsForSource(viewport, projection);
        var sw = Stopwatch.StartNew();
        // The session is disposed when the method returns, after the rows have been copied into
        // the frame.
        using var session = PreviewerRuntime.Kernel.Open(e.GdbPath);
        var result = session.ReadPreviewFrame(new PreviewFrameRequest(
            e.LayerIndex,
            PreviewFrameKind.ViewportDetail,
            new LayerExtent(query.MinX, query.MinY, query.MaxX, query.MaxY),
            0,
            0,
            0,
            MaxFeatures: maxFeatures,
            MaxVertices: maxVertices));
        sw.Stop();

        PopulateGeometryFromRows(frame, result.Features, maxFeatures, maxVertices);
        frame.SpatialRefName = e.SpatialRefName;
        // Projection is applied only when rows produced bounds.
        if (frame.HasBounds)
            frame.ApplyProjection(projection);
        if (ShouldUseRangeOverviewFrame(e))
        {
            // A synchronous ROI bridge can still return Ok with zero rows. Never let the
            // canonical path replace that valid empty viewport with sampled-source geometry.
            frame.DisableNativeRaster = true;
        }
        frame.LoadPerfSummary = $"视口读 {sw.ElapsedMilliseconds}ms / provider {result.ReadElapsedMilliseconds}ms";
        PerfLog($"视口补绘 {DescribeLayerForPerf(e)}: rows={result.ReturnedFeatureCount:N0}, features={frame.FeatureCount:N0}, truncated={result.Truncated}, {frame.LoadPerfSummary}");
        return frame;
    }

    /// <summary>
    /// Renders the current frame. It reuses the presented image when the raster key matches, then
    /// tries the raster cache, and only then schedules a rasterization. In each branch it may also
    /// start a viewport detail read for the prefetch viewport.
    /// </summary>
    private void Render()
    {
        if (_data is null || !_data.HasBounds) return;
        CancelDeferredRender();
        SetRenderStage(
            _data.IsRefinableOverview ? RenderStage.Overview : RenderStage.Projecting,
            _data.IsRefinableOverview ? "生成可交互概览" : "准备绘制当前视口",
            false);
        // 每帧都基于实时 ActualWidth/ActualHeight 计算布局，
        // 确保窗口大小变化后立即正确居中。
        double viewW = Math.Max(PreviewViewport.ActualWidth, 200);
        // Width and height are clamped to at least 200 pixels so a collapsed layout still gets a
        // usable projection.
        double viewH = Math.Max(PreviewViewport.ActualHeight, 200);
        SetPreviewCanvasSize(viewW, viewH);

        if (!TryComputeCurrentViewportGeometry(viewW, viewH, out var viewport))
            return;

        double scale = viewport.Scale;
        double offsetX = viewport.OffsetX, offsetY = viewport.OffsetY;
        var viewport_ = viewport.ScreenViewport;
        var prefetchViewport = viewport.PrefetchViewport;
        // The tolerance computed below is half a pixel expressed in map units. At 4 pixels per
        // unit it is 0.125.
        UpdateProjectionState(scale, offsetX, offsetY, viewport.ViewW, viewport.ViewH);

        // OpenGIS CRS axes can be reversed, so do not borrow the map-unit tolerance from
        // the Y span. The viewport-derived tolerance stays fixed within the cached raster
        // frame, allowing pan and mouse-wheel zoom to translate/scale a stable image.
        double mapTolerance = 0.5 / Math.Max(scale, 1e-9);

        // Ensure index is fresh if data was refreshed by a refinement flow path.
        _data.BuildIndex();
        // Hit tests must follow the geometry actually visible in the overlay (for example
        // after a viewport-detail refinement). Never fall back to the older session-backup
        // sample, because it can contain different geometry than the current frame.
        _hitData = _data;
        bool basemapVisible = UpdateBasemapLayer(viewW, viewH, scale, offsetX, offsetY);
        // The raster background is transparent when the basemap shows through, and opaque
        // otherwise.
        _fastRenderer.SetBackgroundAlpha(basemapVisible ? (byte)0 : (byte)255);

        bool dimmed = ShouldDimUnselectedFeatures();
        bool requestViewportDetail = ShouldRequestViewportDetail(_data, prefetchViewport);
        string rasterKey = BuildRasterCacheKey(
            _data,
            viewport_,
            scale,
            offsetX,
            offsetY,
            viewW,
            viewH,
            basemapVisible,
            dimmed);

        // The key matches the shown image, so only the transform and overlays are updated; no
        // pixels are redrawn.
        if (_previewImage?.Source is not null &&
            string.Equals(_presentedRasterKey, rasterKey, StringComparison.Ordinal))
        {
            CapturePresentedProjection(scale, offsetX, offsetY, viewW, viewH);
            ApplyPreviewTransform();
            UpdateFeatureOverlay(_data, viewW, viewH, scale, offsetX, offsetY, viewport_);
            ApplyFeatureOpacity();
            UpdateSelectionOverlay(viewW, viewH, scale, offsetX, offsetY);
            CompleteRenderStage(_data, _presentedDrawn, _presentedPerfSummary, "当前帧复用");
            if (requestViewportDetail)
                RequestViewportDetailFrame(prefetchViewport, viewport_, mapTolerance, scale, offsetX, offsetY, viewW, viewH, basemapVisible);
            return;
        }

        if (TryPresentRasterCache(rasterKey, _data, basemapVisible, viewport_, scale, offsetX, offsetY, viewW, viewH))
        {
            if (requestViewportDetail)
                RequestViewportDetailFrame(prefetchViewport, viewport_, mapTolerance, scale, offsetX, offsetY, viewW, viewH, basemapVisible);
            return;
        }

        ScheduleRasterize(_data, viewport_, mapTolerance, scale, offsetX, offsetY, viewW, viewH, rasterKey, dimmed, basemapVisible);

        // The detail request comes after scheduling, so the overview raster is started first.
        if (requestViewportDetail)
            RequestViewportDetailFrame(prefetchViewport, viewport_, mapTolerance, scale, offsetX, offsetY, viewW, viewH, basemapVisible);
    }

    /// <summary>
    /// Detail is needed only in full-layer mode, for a refinable overview, at zoom 2.0 or more. It
    /// also requires the prefetch viewport to be small enough: at most 55% of the frame area for
    /// normal sources. For example, a 700x700 view of a 1000x1000 frame gives 490,000, which is
    /// within 550,000, so detail is requested.
    /// </summary>
    private bool ShouldRequestViewportDetail(GeometryData frame, Bounds viewport)
    {
        if (!_isFullLayerLoading || !frame.IsRefinableOverview)
            return false;

        // 快速粗稀疏样本只回答“这个图层有什么形状”，不能代表“当前视口里的实际要素”。
        // 图层很大时，概览采样每个视口都可能返回 0 个对象。只有更靠近局部（默认 2 倍）
        // 时才用原版 BBox 查询补取真实要素，保持缩放层级和原始范围。
        if (_zoom < 2.0)
            return false;

        // Clamping each side to 1e-9 keeps a zero-width frame or view from producing a zero area
        // and a division by zero.
        var fullArea = Math.Max(frame.MaxX - frame.MinX, 1e-9) * Math.Max(frame.MaxY - frame.MinY, 1e-9);
        var viewArea = Math.Max(viewport.MaxX - viewport.MinX, 1e-9) * Math.Max(viewport.MaxY - viewport.MinY, 1e-9);

        // Range placeholders may describe far more physical rows than the sparse sample held in memory.
        // For those, request detail only when the estimated visible row count stays within 5,000,000.
        // Small/cheap normal sources retain immediate detail recovery.
        if (frame.IsRangeOverview && frame.TotalFeatureCount > 5_000_000L)
            return frame.TotalFeatureCount.Value * Math.Min(1.0, viewArea / fullArea) <= 5_000_000L;

        return viewArea <= fullArea * 0.55;
    }

    /// <summary>
    /// Supersedes any running rasterization through a new id and token. It tries native
    /// rasterization first unless explicit symbology requires the managed path. Native-only frames
    /// never fall back to managed drawing.
    /// </summary>
    private void ScheduleRasterize(GeometryData frame, Bounds viewport, double mapTolerance,
        double scale, double offsetX, double offsetY, double viewW, double viewH,
        string rasterKey, bool dimmed, bool transparentBackground)
    {
        var requestId = ++_renderRequestId;
        SetRenderStage(
            RenderStage.Rasterizing,
            frame.FrameKind == GeometryFrameKind.Viewport ? "绘制视口细节" : "绘制可见要素",
            true);
        _renderCts?.Cancel();
        var renderCts = new CancellationTokenSource();
        _renderCts = renderCts;
        var renderToken = renderCts.Token;
        EnsurePreviewImage(viewW, viewH);

        // With explicit symbology, the native path is tried only for native-only frames, and the
        // reason string is preset. An actual native attempt overwrites it through the out
        // parameter.
        bool hasSemanticSymbology = HasExplicitCurrentSymbology();
        var nativeDegradeReason = hasSemanticSymbology ? "custom-symbology-managed-raster" : string.Empty;

        if ((!hasSemanticSymbology || frame.NativeRasterOnly) &&
            TryScheduleNativeRasterize(frame, viewport, scale, offsetX, offsetY, viewW, viewH,
            rasterKey, dimmed, transparentBackground, requestId, renderToken, out nativeDegradeReason))
        {
            return;
        }

        // A native-only frame that could not be scheduled clears the rejected image and goes to
        // native failure recovery instead of managed drawing.
        if (frame.NativeRasterOnly)
        {
            DiagnosticsLog.RuntimeHealth(
                $"native-required frame could not be scheduled: request={requestId}, " +
                $"nativeAvailable={GdbPreviewNative.IsAvailable}, layer={DescribeLayerForPerf(_current ?? new LayerActivationEventArgs())}, " +
                $"reason={nativeDegradeReason}");
            ClearRejectedNativePreviewFrame(viewW, viewH, scale, offsetX, offsetY);
            RecoverNativeRasterFailure(frame, "native-not-scheduled:" + nativeDegradeReason);
            return;
        }

        // Managed fallback, using the same request id and token as the attempt above.
        ScheduleManagedRasterize(
            frame, viewport, mapTolerance, scale, offsetX, offsetY, viewW, viewH,
            rasterKey, dimmed, transparentBackground, requestId, renderToken);
    }

}
