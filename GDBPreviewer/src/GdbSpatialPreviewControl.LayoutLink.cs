/*
 * Links the preview map to the print layout editor: it captures the live view as a layout map
 * viewport and restores or applies a saved one. Before any restore it checks that the spatial
 * references and map units match, and it converts between screen scale and a scale denominator
 * through CssMetersPerPixelAt96Dpi. For export it rasterizes features on a background thread under
 * _rasterLock, then rechecks the layout snapshot and composes basemap, features and overlays on
 * the dispatcher. Scene frames are keyed by layers, revisions, symbology, extent, pixel size and
 * display settings, and held in a six-entry weak-reference cache. The smoke methods check these
 * contracts directly.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using SdThread = System.Threading.Thread;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// Smoke contract for layout sync: the override stands in for the real sync, counting calls and
    /// recording each mode. The expected sequence is a navigation sync (ViewportAndContent), then
    /// locking the map frame, then a content sync (ContentOnly), then a navigation sync while
    /// locked that must return false without reaching the override, so exactly two calls are
    /// recorded.
    /// </summary>
    internal bool RunLayoutNavigationSynchronizationContractForSmoke()
    {
        var synchronizationCount = 0;
        var observedModes = new List<LayoutSceneSyncMode>();
        _layoutSyncResultOverrideForSmoke = mode =>
        {
            synchronizationCount++;
            observedModes.Add(mode);
            return (true, string.Empty);
        };
        try
        {
            ShowLayoutMode();
            var blockedSynchronized = SynchronizeLayoutAfterMapNavigationAsync(CancellationToken.None).GetAwaiter().GetResult();
            // Locking must come after the first navigation sync and before the content sync, so
            // that the content sync still runs while navigation is refused.
            LayoutEditor.SetMapExtentLockedForSmoke(true);
            var contentSynchronized = SynchronizeLayoutAfterSceneContentChangeAsync(CancellationToken.None).GetAwaiter().GetResult();
            var lockedSynchronized = !SynchronizeLayoutAfterMapNavigationAsync(CancellationToken.None).GetAwaiter().GetResult();
            return blockedSynchronized
                   && contentSynchronized
                   && lockedSynchronized
                   && synchronizationCount == 2
                   && observedModes.SequenceEqual(new[]
                   {
                       LayoutSceneSyncMode.ViewportAndContent,
                       LayoutSceneSyncMode.ContentOnly
                   })
                   && IsLayoutModeActive
                   && string.Equals(TxtPreviewStatus.Text, "地图框已锁定", StringComparison.Ordinal);
        }
        finally
        {
            // Unlocking and clearing the override in finally keeps the smoke state from leaking
            // into normal use, even if a sync throws.
            LayoutEditor.SetMapExtentLockedForSmoke(false);
            _layoutSyncResultOverrideForSmoke = null;
        }
    }

    /// <summary>
    /// Each viewport dimension is floored at 200 px so that a control that is not yet laid out
    /// still yields usable geometry. The estimated denominator is used when it is positive;
    /// otherwise the caller's scaleDenominator is kept. The result counts as defined only when a
    /// spatial reference name is known, because restoring it later requires one.
    /// </summary>
    private LayoutMapViewportV2? CaptureLayoutViewport(long scaleDenominator)
    {
        var viewportWidth = Math.Max(PreviewViewport.ActualWidth, 200);
        var viewportHeight = Math.Max(PreviewViewport.ActualHeight, 200);
        if (!TryComputeCurrentViewportGeometry(viewportWidth, viewportHeight, out var geometry))
            return null;

        var viewport = geometry.ScreenViewport;
        var spatialReference = ResolveCurrentViewSpatialReference();
        var mapUnitsPerMeter = ResolveMapUnitsPerMeter(spatialReference);
        var estimatedScale = EstimateLayoutScaleDenominator(geometry.Scale, mapUnitsPerMeter);
        return new LayoutMapViewportV2
        {
            IsDefined = !string.IsNullOrWhiteSpace(spatialReference),
            SpatialReferenceId = spatialReference,
            MinX = viewport.MinX,
            MinY = viewport.MinY,
            MaxX = viewport.MaxX,
            MaxY = viewport.MaxY,
            MapUnitsPerMeter = mapUnitsPerMeter,
            ScaleDenominator = estimatedScale > 0 ? estimatedScale : scaleDenominator
        };
    }

    internal LayoutMapViewportV2? CaptureCurrentLayoutViewport()
    {
        // Passing 0 means ScaleDenominator stays 0 when no estimate is possible, for example when
        // there are no units for a geographic reference. Manual-scale restore then rejects the
        // viewport.
        return CaptureLayoutViewport(scaleDenominator: 0);
    }

    /// <summary>
    /// Returns true when there is nothing to restore (null or undefined viewport) and false when
    /// the data has no bounds or the references do not match. Manual mode rebuilds pixels per map
    /// unit from the denominator. Other modes fit the saved extent into the control: an 800×600
    /// view over a 4000×2000 extent gives min(0.2, 0.3) = 0.2.
    /// </summary>
    internal bool RestoreLayoutSceneViewport(LayoutMapViewportV2? viewport, string mapScaleMode)
    {
        if (viewport?.IsDefined != true)
            return true;
        if (_data == null || !_data.HasBounds)
            return false;

        var currentReferenceId = ResolveCurrentViewSpatialReference();
        var manualScale = string.Equals(mapScaleMode, "Manual", StringComparison.OrdinalIgnoreCase);
        if (!IsLayoutViewportReferenceCompatible(currentReferenceId, viewport, manualScale))
            return false;

        double fitScale;
        // The units come from the current reference. When the saved viewport recorded units, the
        // compatibility check above has already required them to match.
        var savedMapUnitsPerMeter = ResolveMapUnitsPerMeter(currentReferenceId);
        if (manualScale)
        {
            if (savedMapUnitsPerMeter <= 0 || viewport.ScaleDenominator <= 0)
                return false;
            // This is the inverse of EstimateLayoutScaleDenominator. For example, denominator D
            // with 1 map unit per meter gives 1 / (D × CssMetersPerPixelAt96Dpi) pixels per map
            // unit. The 1e-12 floor avoids dividing by zero.
            fitScale = 1.0 / Math.Max(viewport.ScaleDenominator * CssMetersPerPixelAt96Dpi * savedMapUnitsPerMeter, 1e-12);
        }
        else
        {
            var viewportWidth = Math.Max(PreviewViewport.ActualWidth, 200);
            var viewportHeight = Math.Max(PreviewViewport.ActualHeight, 200);
            fitScale = Math.Min(
                viewportWidth / Math.Max(viewport.MaxX - viewport.MinX, 1e-12),
                viewportHeight / Math.Max(viewport.MaxY - viewport.MinY, 1e-12));
        }
        // Centers the view on the saved extent's midpoint. For x 0..4000 and y 0..2000 the center
        // is (2000, 1000).
        RestoreViewportState(new ViewportState(
            (viewport.MinX + viewport.MaxX) / 2.0,
            (viewport.MinY + viewport.MaxY) / 2.0,
            fitScale));
        // Re-runs the resize path so the restored state is rendered at the current control size.
        RefreshAfterHostResize();
        return true;
    }

    /// <summary>
    /// Applies the viewport requested by the layout editor with the same math as
    /// RestoreLayoutSceneViewport. It returns silently on any mismatch and does not refresh
    /// afterward.
    /// </summary>
    private void ApplyRequestedLayoutViewport()
    {
        if (_data == null || !_data.HasBounds ||
            !LayoutEditor.TryGetRequestedMapViewport(out var viewport))
            return;

        var currentReferenceId = ResolveCurrentViewSpatialReference();
        var manualScale = LayoutEditor.MapScaleMode == "Manual";
        if (!IsLayoutViewportReferenceCompatible(currentReferenceId, viewport, manualScale))
            return;

        double fitScale;
        var savedMapUnitsPerMeter = ResolveMapUnitsPerMeter(currentReferenceId);
        if (manualScale)
        {
            if (savedMapUnitsPerMeter <= 0 || viewport.ScaleDenominator <= 0)
                return;
            fitScale = 1.0 / Math.Max(viewport.ScaleDenominator * CssMetersPerPixelAt96Dpi * savedMapUnitsPerMeter, 1e-12);
        }
        else
        {
            var viewportWidth = Math.Max(PreviewViewport.ActualWidth, 200);
            var viewportHeight = Math.Max(PreviewViewport.ActualHeight, 200);
            fitScale = Math.Min(
                viewportWidth / Math.Max(viewport.MaxX - viewport.MinX, 1e-12),
                viewportHeight / Math.Max(viewport.MaxY - viewport.MinY, 1e-12));
        }
        RestoreViewportState(new ViewportState(
            (viewport.MinX + viewport.MaxX) / 2.0,
            (viewport.MinY + viewport.MaxY) / 2.0,
            fitScale));
    }

    /// <summary>
    /// With no requested viewport, activation is allowed. Otherwise the requested viewport must
    /// pass the same reference check used when it is applied.
    /// </summary>
    private bool CanActivateRequestedLayoutViewport()
    {
        if (!LayoutEditor.TryGetRequestedMapViewport(out var viewport))
            return true;
        return IsLayoutViewportReferenceCompatible(
            ResolveCurrentViewSpatialReference(),
            viewport,
            LayoutEditor.MapScaleMode == "Manual");
    }

    /// <summary>
    /// Takes the first usable size from the listed candidates. A canvas that is not yet measured
    /// falls through to the next candidate, and 0 results if none qualifies.
    /// </summary>
    private BitmapSource CapturePresentedLayoutFrameBitmap()
    {
        var width = ResolveCaptureDimension(
            _renderedViewW,
            PreviewCanvas.ActualWidth,
            PreviewCanvas.RenderSize.Width,
            PreviewViewport.ActualWidth,
            PreviewCanvas.Width);
        var height = ResolveCaptureDimension(
            _renderedViewH,
            PreviewCanvas.ActualHeight,
            PreviewCanvas.RenderSize.Height,
            PreviewViewport.ActualHeight,
            PreviewCanvas.Height);
        // Sizes below InteractionPreviewMinIntervalMs in either dimension throw here, so no empty
        // bitmap is created.
        if (width < InteractionPreviewMinIntervalMs || height < InteractionPreviewMinIntervalMs)
            throw new InvalidOperationException($"空间预览画布尺寸无效：{width} × {height}。");

        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // An opaque surface fill goes first so that transparent areas of the layers do not
            // come out black in the Pbgra32 target.
            context.DrawRectangle(
                ResolveBrush("SurfaceBrush", "#FFFFFF"),
                pen: null,
                new Rect(0, 0, width, height));
            var target = new Rect(0, 0, width, height);
            // Layers are painted bottom to top: basemap, then the rendered feature image at its
            // own opacity, then the feature overlay, then the selection overlay.
            DrawPresentedCanvasLayer(context, _basemapCanvas, target);
            if (_previewImage?.Source != null)
            {
                context.PushOpacity(_previewImage.Opacity);
                context.DrawImage(_previewImage.Source, target);
                context.Pop();
            }
            DrawPresentedCanvasLayer(context, _featureOverlay, target);
            DrawPresentedCanvasLayer(context, _selectionOverlay, target);
        }
        rendered.Render(visual);
        // Freezing makes the bitmap read-only and usable from other threads.
        if (rendered.CanFreeze)
            rendered.Freeze();
        return rendered;
    }

    /// <summary>
    /// Returns null when the request is too small, the layout snapshot has changed, the data has no
    /// bounds, or no extent is known. Cancellation throws instead.
    /// </summary>
    private async Task<BitmapSource?> RenderLayoutExportMapSnapshotAsync(
        LayoutExportMapSnapshotRequest request)
    {
        var cancellationToken = request.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();
        // The snapshot must be the same object instance the request was made for. A newer layout
        // snapshot means this render is stale.
        if (request.PixelWidth < InteractionPreviewMinIntervalMs ||
            request.PixelHeight < InteractionPreviewMinIntervalMs ||
            !ReferenceEquals(LayoutEditor.LayoutMapSnapshotForSmoke, request.ExpectedSnapshot) ||
            _data == null || !_data.HasBounds)
            return null;

        double minX, minY, maxX, maxY;
        // The last committed scene extent takes priority over the editor's requested viewport, so
        // the export matches what was last synced.
        var committedKey = _lastCommittedLayoutSceneKey;
        if (committedKey != null)
        {
            minX = committedKey.MinX;
            minY = committedKey.MinY;
            maxX = committedKey.MaxX;
            maxY = committedKey.MaxY;
        }
        else if (LayoutEditor.TryGetRequestedMapViewport(out var requested) && requested.IsDefined)
        {
            minX = requested.MinX;
            minY = requested.MinY;
            maxX = requested.MaxX;
            maxY = requested.MaxY;
        }
        else
        {
            return null;
        }

        var frame = _data;
        var width = request.PixelWidth;
        var height = request.PixelHeight;
        var dataWidth = Math.Max(maxX - minX, 1e-12);
        var dataHeight = Math.Max(maxY - minY, 1e-12);
        // Fits the extent into the pixel size. An 800×600 request over x 0..4000 and y 0..2000
        // gives scale 0.2, center (2000, 1000), offsetX 400 − 400 = 0 and offsetY 300 + 200 = 500.
        var scale = Math.Min(width / dataWidth, height / dataHeight);
        var centerX = (minX + maxX) / 2.0;
        var centerY = (minY + maxY) / 2.0;
        var offsetX = width / 2.0 - centerX * scale;
        // Y is added rather than subtracted, so map Y runs opposite to pixel rows and the extent's
        // center still lands at the image center.
        var offsetY = height / 2.0 + centerY * scale;
        var viewport = new Bounds(minX, minY, maxX, maxY);
        // Half a pixel expressed in map units. At scale 0.2 that is 2.5 map units.
        var mapTolerance = 0.5 / Math.Max(scale, 1e-9);
        var symbolStyles = CaptureCurrentSymbolStyles();
        // Styles, layers and the dimming flag are copied here, before the background task runs.
        // The array copy keeps the task from reading a list that may change on this thread.
        var renderLayers = (_activeLayers is { Count: > 0 }
            ? _activeLayers
            : _current == null ? Array.Empty<LayerActivationEventArgs>() : [_current])
            .ToArray();
        var dimmed = ShouldDimUnselectedFeatures();
        var selectedFeatures = CaptureSelectedFeatures(renderLayers);
        var pixels = await Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Raster-only frames use the native path. A failed native render yields an empty
                // array, which fails the length check below and so returns null.
                if (frame.NativeRasterOnly)
                    return TryRenderNativeLayoutExportFrame(
                        frame, viewport, scale, width, height, dimmed, cancellationToken, out var nativePixels)
                        ? nativePixels
                        : Array.Empty<byte>();
                // Feature facts are built outside the lock, so only the shared renderer's state is
                // held under _rasterLock.
                var facts = BuildFeatureRenderFacts(frame, viewport, renderLayers, selectedFeatures, cancellationToken);
                // The try/finally starts only after the lock is taken, so Monitor.Exit runs only
                // for a lock this thread owns.
                EnterMonitorWithCancellation(_rasterLock, cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Palette and background alpha are shared renderer state. Setting them inside
                    // the lock keeps a concurrent render from changing them mid-frame. Alpha 0
                    // leaves uncovered pixels transparent so the basemap shows through when
                    // composed.
                    ConfigureRendererPalette(dimmed);
                    _fastRenderer.SetBackgroundAlpha(0);
                    RasterizeFrame(
                        frame, viewport, mapTolerance, scale, offsetX, offsetY, width, height,
                        cancellationToken, new RenderPerfInfo(), symbolStyles, facts, dimmed);
                    return _fastRenderer.CopyBackPixels();
                }
                finally
                {
                    Monitor.Exit(_rasterLock);
                }
            },
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Expects 4 bytes per pixel. checked turns an oversized product into an OverflowException
        // instead of a wrapped length.
        if (pixels.Length != checked(width * height * 4))
            return null;
        // The layout can change during the background render, so the snapshot identity is checked
        // again on the dispatcher before composing.
        var revalidated = await Dispatcher.InvokeAsync(
            () => ReferenceEquals(LayoutEditor.LayoutMapSnapshotForSmoke, request.ExpectedSnapshot),
            DispatcherPriority.Normal,
            cancellationToken);
        if (!revalidated)
            return null;

        return await Dispatcher.InvokeAsync(
            () => ComposeLayoutExportMapSnapshot(pixels, width, height),
            DispatcherPriority.Normal,
            cancellationToken);
    }

    /// <summary>
    /// Waits for the lock in 50 ms slices so a cancelled token stops the wait instead of blocking
    /// indefinitely. If cancellation is seen right after the lock is taken, the lock is released
    /// before rethrowing, so callers never hold the lock on the exception path.
    /// </summary>
    private static void EnterMonitorWithCancellation(
        object gate,
        CancellationToken cancellationToken)
    {
        while (!Monitor.TryEnter(gate, 50))
            cancellationToken.ThrowIfCancellationRequested();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            Monitor.Exit(gate);
            throw;
        }
    }

    /// <summary>
    /// Wraps the background pixels as a Bgra32 bitmap with a stride of width × 4. It then paints
    /// the same layer stack as the live capture into a Pbgra32 target, using the preview image's
    /// opacity (1 when there is no preview image) for the feature layer.
    /// </summary>
    private BitmapSource ComposeLayoutExportMapSnapshot(byte[] featurePixels, int width, int height)
    {
        var featureImage = BitmapSource.Create(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            featurePixels,
            checked(width * 4));
        var rendered = new RenderTargetBitmap(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var target = new Rect(0, 0, width, height);
            context.DrawRectangle(
                ResolveBrush("SurfaceBrush", "#FFFFFF"),
                pen: null,
                target);
            DrawPresentedCanvasLayer(context, _basemapCanvas, target);
            context.PushOpacity(_previewImage?.Opacity ?? 1);
            context.DrawImage(featureImage, target);
            context.Pop();
            DrawPresentedCanvasLayer(context, _featureOverlay, target);
            DrawPresentedCanvasLayer(context, _selectionOverlay, target);
        }

        rendered.Render(visual);
        if (rendered.CanFreeze)
            rendered.Freeze();
        return rendered;
    }

    /// <summary>
    /// Paints a live canvas through a VisualBrush stretched to target. Hidden, empty or fully
    /// transparent layers are skipped so they add nothing to the output.
    /// </summary>
    private static void DrawPresentedCanvasLayer(
        DrawingContext context,
        Canvas? layer,
        Rect target)
    {
        if (layer == null ||
            layer.Visibility != Visibility.Visible ||
            layer.Children.Count == 0 ||
            layer.Opacity <= 0)
            return;

        context.PushOpacity(layer.Opacity);
        context.DrawRectangle(new VisualBrush(layer), pen: null, target);
        context.Pop();
    }

    /// <summary>
    /// Fails when there are no distinct physical layers, when a selection or focus exists, when a
    /// shape-only or selection-only mode is on, or when any layer lacks a loaded revision. Frames
    /// built in those states are not cached.
    /// </summary>
    private bool TryBuildLayoutSceneFrameKey(
        IReadOnlyList<LayerActivationEventArgs> layers,
        out LayoutSceneFrameKey key)
    {
        key = null!;
        var activeLayers = LayerActivationIdentity.DistinctPhysical(layers);
        if (activeLayers.Count == 0 || _selectedOids.Count > 0 ||
            _focusedSelectionOids.Count > 0 || _shapeOnlyPreviewMode || _selectionOnlyPreviewMode)
            return false;

        var revisions = new List<string>(activeLayers.Count);
        foreach (var layer in activeLayers)
        {
            if (!TryGetLoadedSourceRevision(layer, out var revision) || string.IsNullOrWhiteSpace(revision))
                return false;
            revisions.Add(revision);
        }

        var viewport = CaptureCurrentLayoutViewport();
        // The live viewport is used only when it is defined and the projection has been rendered.
        // Otherwise the last committed key supplies the extent and pixel size. With neither
        // available, the editor's requested viewport is used.
        var committedKey = !(viewport?.IsDefined == true && _renderedProjectionReady)
            ? _lastCommittedLayoutSceneKey
            : null;
        if (viewport?.IsDefined != true && committedKey == null)
        {
            if (!LayoutEditor.TryGetRequestedMapViewport(out var requestedViewport))
                return false;
            viewport = requestedViewport;
        }

        // Pixel sizes follow the same source as the extent, so a committed key keeps its own size
        // rather than the current canvas size.
        var pixelWidth = committedKey?.PixelWidth
            ?? ResolveCaptureDimension(_renderedViewW, PreviewCanvas.ActualWidth, PreviewViewport.ActualWidth);
        var pixelHeight = committedKey?.PixelHeight
            ?? ResolveCaptureDimension(_renderedViewH, PreviewCanvas.ActualHeight, PreviewViewport.ActualHeight);
        if (pixelWidth < InteractionPreviewMinIntervalMs || pixelHeight < InteractionPreviewMinIntervalMs)
            return false;

        var appSettings = AppSettings.Current;
        var orderedLayerIdentity = string.Join(
            ";",
            activeLayers.Select(LayerActivationIdentity.BuildPhysical));
        // Invariant formatting keeps the key text the same across cultures. Opacity is limited to
        // six decimals, so 0.5 and 0.50 give the same key.
        var basemapConfiguration = FormattableString.Invariant(
            $"{appSettings.BasemapEnabled}|{appSettings.BasemapLayerKind}|{appSettings.BasemapLabelLayerKind}|{appSettings.BasemapShowLabels}|{appSettings.BasemapOpacity:0.######}|{appSettings.BasemapMinZoom}|{appSettings.BasemapMaxZoom}");
        var displayConfiguration = FormattableString.Invariant(
            $"feature-opacity:{appSettings.FeatureLayerOpacity:0.######}|dimmed:{ShouldDimUnselectedFeatures()}");
        key = new LayoutSceneFrameKey(
            orderedLayerIdentity,
            string.Join(";", revisions),
            SymbologySystem.CompositeFingerprint(activeLayers),
            committedKey?.SpatialReference ?? viewport!.SpatialReferenceId ?? string.Empty,
            committedKey?.MinX ?? Math.Round(viewport!.MinX, 8),
            committedKey?.MinY ?? Math.Round(viewport!.MinY, 8),
            committedKey?.MaxX ?? Math.Round(viewport!.MaxX, 8),
            committedKey?.MaxY ?? Math.Round(viewport!.MaxY, 8),
            committedKey?.ScaleDenominator ?? viewport!.ScaleDenominator,
            pixelWidth,
            pixelHeight,
            basemapConfiguration,
            displayConfiguration);
        return true;
    }

    /// <summary>
    /// The cache holds weak references, so the GC can reclaim bitmaps. The order list keeps the
    /// most recent key first and trims from the tail to at most six entries.
    /// </summary>
    private void StoreLayoutSceneFrame(LayoutSceneFrameKey key, BitmapSource snapshot)
    {
        _layoutSceneFrameCache[key] = new WeakReference<BitmapSource>(snapshot);
        TouchLayoutSceneFrameCache(key);
        while (_layoutSceneFrameCacheOrder.Count > 6)
        {
            var oldest = _layoutSceneFrameCacheOrder.Last;
            if (oldest == null)
                break;
            _layoutSceneFrameCacheOrder.RemoveLast();
            _layoutSceneFrameCache.Remove(oldest.Value);
        }
    }

    /// <summary>
    /// Moves the key to the front of the order list. Remove deletes the first match only, and the
    /// cache adds each key at most once.
    /// </summary>
    private void TouchLayoutSceneFrameCache(LayoutSceneFrameKey key)
    {
        _layoutSceneFrameCacheOrder.Remove(key);
        _layoutSceneFrameCacheOrder.AddFirst(key);
    }

    /// <summary>
    /// Each variant changes a single field of the baseline and must compare unequal. The empty
    /// with-copy must compare equal, which confirms value equality on every field used by the
    /// cache.
    /// </summary>
    internal static bool RunLayoutSceneFrameKeyContractForSmoke()
    {
        var baseline = new LayoutSceneFrameKey(
            "layer-a;layer-b",
            "revision-a;revision-b",
            "symbol-a",
            "EPSG:3857",
            1.0,
            2.0,
            3.0,
            4.0,
            OverviewFeatureThreshold,
            800,
            600,
            "basemap-a",
            "display-a");
        var variants = new[]
        {
            baseline with { OrderedLayerIdentity = "layer-b;layer-a" },
            baseline with { OrderedSourceRevision = "revision-a;revision-c" },
            baseline with { SymbologyFingerprint = "symbol-b" },
            baseline with { SpatialReference = "EPSG:4326" },
            baseline with { MinX = 1.01 },
            baseline with { PixelWidth = 801 },
            baseline with { BasemapConfiguration = "basemap-b" },
            baseline with { DisplayConfiguration = "display-b" }
        };
        return variants.All(candidate => candidate != baseline) &&
               baseline with { } == baseline;
    }

    /// <summary>
    /// Both images are converted to Bgra32 so that bitmaps in different pixel formats are compared
    /// by content. Images of different sizes are never equal.
    /// </summary>
    private static bool BitmapPixelsEqual(BitmapSource first, BitmapSource second)
    {
        if (first.PixelWidth != second.PixelWidth || first.PixelHeight != second.PixelHeight)
            return false;

        var left = new FormatConvertedBitmap(
            first,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            0);
        var right = new FormatConvertedBitmap(
            second,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            0);
        var stride = first.PixelWidth * 4;
        var leftPixels = new byte[stride * first.PixelHeight];
        var rightPixels = new byte[stride * second.PixelHeight];
        left.CopyPixels(leftPixels, stride, 0);
        right.CopyPixels(rightPixels, stride, 0);
        return leftPixels.AsSpan().SequenceEqual(rightPixels);
    }

    /// <summary>
    /// Returns the ceiling of the first finite candidate that is at least 16, clamped to 16..16384.
    /// For example, NaN, 0 and 812.4 give 813. Returns 0 when no candidate qualifies.
    /// </summary>
    private static int ResolveCaptureDimension(params double[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (double.IsFinite(candidate) && candidate >= 16)
                return (int)Math.Clamp(Math.Ceiling(candidate), 16, 16384);
        }
        return 0;
    }

    /// <summary>
    /// Builds one legend entry per active layer, or for the current layer alone. Polygons take
    /// their fill color and other geometries their main color. Alpha is dropped from the hex, and
    /// the symbol image comes from the resolved document style.
    /// </summary>
    private IReadOnlyList<LayoutLegendItemV1> BuildLayoutLegendItems()
    {
        var layers = _activeLayers is { Count: > 0 } layersToRender
            ? layersToRender
            : _current == null ? [] : [_current];
        var items = new List<LayoutLegendItemV1>(layers.Count);
        foreach (var layer in layers)
        {
            var prestyle = SymbologySystem.ResolveDocument(
                layer,
                out _);
            var symbol = SymbologySystem.Resolve(layer, out _);
            var primary = symbol.Resolve();
            var paint = symbol.Geometry == SymbolGeometryKind.Polygon
                ? primary.Fill
                : primary.Main;
            items.Add(new LayoutLegendItemV1
            {
                Name = string.IsNullOrWhiteSpace(layer.LayerName) ? "图层" : layer.LayerName,
                StableLayerId = layer.StableLayerId,
                Color = FormattableString.Invariant(
                    $"#{paint.R:X2}{paint.G:X2}{paint.B:X2}"),
                SymbolPngBase64 = SymbologySystem.CreateLegendBitmapBase64(prestyle)
            });
        }
        return items;
    }

    private string ResolveCurrentViewSpatialReference()
    {
        // The smoke override takes precedence even when its value is empty.
        if (_layoutSpatialReferenceOverrideEnabledForSmoke)
            return _layoutSpatialReferenceOverrideForSmoke;
        // Prefers the view reference name and falls back to the data's own reference. Without data
        // the result is empty.
        return !string.IsNullOrWhiteSpace(_data?.ViewSpatialRefName)
            ? _data.ViewSpatialRefName
            : _data?.SpatialRefName ?? string.Empty;
    }

    /// <summary>
    /// Returns 0 (unknown) for empty input or any non-projected reference. EPSG:3857 gives 1.0.
    /// Otherwise the last LENGTHUNIT, or failing that the last UNIT, supplies meters per unit, and
    /// the result is its inverse: a factor of 0.3048006096 gives about 3.2808.
    /// </summary>
    private static double ResolveMapUnitsPerMeter(string spatialReference)
    {
        var text = spatialReference?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return 0;
        if (string.Equals(text, "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(text, @"(?:^|[^0-9])EPSG\s*:\s*3857(?:[^0-9]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return 1.0;
        if (!Regex.IsMatch(text, @"(?:^|[\s,])(?:PROJCS|PROJCRS)\s*\[", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return 0;

        // Taking the last match skips earlier units in the WKT, such as an angular unit of the
        // geographic base.
        var linear = Regex.Matches(
            text,
            "LENGTHUNIT\\s*\\[\\s*\"[^\"]+\"\\s*,\\s*([0-9.Ee+\\-]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Cast<Match>()
            .LastOrDefault()
            ?? Regex.Matches(
                text,
                "UNIT\\s*\\[\\s*\"[^\"]+\"\\s*,\\s*([0-9.Ee+\\-]+)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Cast<Match>()
                .LastOrDefault()
            ?? Match.Empty;
        if (!linear.Success ||
            !double.TryParse(linear.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var metersPerUnit) ||
            !double.IsFinite(metersPerUnit) || metersPerUnit <= 0)
            return 0;
        return 1.0 / metersPerUnit;
    }

    /// <summary>
    /// Both values must be finite and positive. The tolerance is relative, 1e-9 of the larger
    /// value, so 1.0 and 1.0000000005 match but 3.28 and 3.28000001 do not.
    /// </summary>
    private static bool AreEquivalentMapUnits(double current, double saved)
    {
        if (!double.IsFinite(current) || !double.IsFinite(saved) || current <= 0 || saved <= 0)
            return false;
        return Math.Abs(current - saved) <= Math.Max(current, saved) * 1e-9;
    }

    /// <summary>
    /// Both references must be present and equivalent. When the saved viewport recorded units, the
    /// current units must match them. Manual scale also needs known current units and a positive
    /// saved denominator.
    /// </summary>
    private static bool IsLayoutViewportReferenceCompatible(
        string currentSpatialReference,
        LayoutMapViewportV2 viewport,
        bool manualScale)
    {
        if (string.IsNullOrWhiteSpace(currentSpatialReference) ||
            string.IsNullOrWhiteSpace(viewport.SpatialReferenceId) ||
            !AreNativeSpatialReferencesEquivalent(currentSpatialReference, viewport.SpatialReferenceId))
            return false;

        var currentMapUnitsPerMeter = ResolveMapUnitsPerMeter(currentSpatialReference);
        if (viewport.MapUnitsPerMeter > 0 &&
            !AreEquivalentMapUnits(currentMapUnitsPerMeter, viewport.MapUnitsPerMeter))
            return false;
        return !manualScale || (currentMapUnitsPerMeter > 0 && viewport.ScaleDenominator > 0);
    }

    /// <summary>
    /// Returns 0 when the scale or the units are missing or invalid. For example, scale 0.5 px per
    /// unit at 1 unit per meter gives 2 / CssMetersPerPixelAt96Dpi, rounded and clamped to
    /// 1..10,000,000,000.
    /// </summary>
    private static long EstimateLayoutScaleDenominator(double scale, double mapUnitsPerMeter)
    {
        if (!double.IsFinite(scale) || scale <= 0 || !double.IsFinite(mapUnitsPerMeter) || mapUnitsPerMeter <= 0)
            return 0;

        var rawDenominator = 1.0 / scale / mapUnitsPerMeter / CssMetersPerPixelAt96Dpi;
        if (!double.IsFinite(rawDenominator) || rawDenominator <= 0)
            return 0;
        return (long)Math.Clamp(Math.Round(rawDenominator), 1, 10_000_000_000);
    }
}
