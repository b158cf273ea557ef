/*
 * Runs self-checks of the preview control's drawing paths against real or supplied data and
 * reports a pass flag, timings and cache counters for each. Each check first snapshots the shared
 * view state (`_data`, `_hitData`, `_selectionData`, the selection and focus sets, and where
 * relevant the image source and active layers), then clears the selection. It draws once to force
 * a cache miss and store, then draws again with identical inputs to force a hit. Counter snapshots
 * taken around each draw show whether exactly one miss, one store and one hit happened. A
 * `finally` block always puts the snapshotted state back, whether the check passes, fails or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// Draws the given labels twice through the annotation overlay path without installing them as
    /// the control's data, checking that the second draw is served from the annotation display
    /// cache.
    /// </summary>
    internal AnnotationDisplayCacheRealLayerSmokeResult RunAnnotationDisplayCacheRealLayerSmoke(
        IReadOnlyList<AnnotationDisplayCacheInputLabel> labels,
        long totalFeatureCount,
        long scaleDenominator,
        double dataMinX,
        double dataMinY,
        double dataMaxX,
        double dataMaxY,
        double viewportMinX,
        double viewportMinY,
        double viewportMaxX,
        double viewportMaxY)
    {
        labels ??= Array.Empty<AnnotationDisplayCacheInputLabel>();
        // The reported total is never below the number of labels actually supplied; for example, 5
        // labels with a total of 2 reports 5.
        totalFeatureCount = Math.Max(labels.Count, totalFeatureCount);
        // Zero or negative denominators become 1, so the derived scale is never zero and
        // `pixelsPerMeter` below never divides by zero.
        scaleDenominator = Math.Max(1, scaleDenominator);
        EnsureFeatureOverlay(1280.0, 720.0);
        // The overlay is emptied and the cache debug counters reset so that child counts and
        // counter deltas reflect only this run.
        ClearFeatureOverlay();
        ResetAnnotationDisplayCacheDebugState();

        // The long total is clamped to `int` range; for example, 3,000,000,000 becomes
        // `int.MaxValue`.
        var data = new GeometryData
        {
            FeatureCount = (int)Math.Min(int.MaxValue, totalFeatureCount)
        };
        // Expanding by both corners makes the data extent cover the full supplied data rectangle,
        // whatever the labels' own positions are.
        data.Expand(dataMinX, dataMinY);
        data.Expand(dataMaxX, dataMaxY);
        foreach (var label in labels)
        {
            data.AnnotationLabels.Add(new AnnotationLabel(
                label.X,
                label.Y,
                label.Text,
                label.Oid,
                label.Angle,
                label.FontSize,
                label.FontName,
                AnnotationClassId: label.AnnotationClassId));
        }

        // The locally built `data` is never assigned to `_data` here, so these snapshots also
        // serve as the baseline for the checks that the draw left `_data` and `_hitData`
        // untouched.
        var previousData = _data;
        var previousHitData = _hitData;
        var previousSelectionData = _selectionData;
        // `ToArray` copies the sets, because the originals are cleared below and rebuilt from
        // these copies in `finally`.
        var previousSelectedOids = _selectedOids.ToArray();
        var previousFocusedOids = _focusedSelectionOids.ToArray();
        try
        {
            // Selection and focus are emptied for the run, and the pass condition requires them to
            // still be empty after both draws.
            _selectedOids.Clear();
            _focusedSelectionOids.Clear();
            // `scale` is the denominator times `CssMetersPerPixelAt96Dpi`, giving map units per
            // screen pixel; its reciprocal converts map units to pixels.
            var scale = scaleDenominator * CssMetersPerPixelAt96Dpi;
            var pixelsPerMeter = 1.0 / scale;
            var viewport = new Bounds(viewportMinX, viewportMinY, viewportMaxX, viewportMaxY);
            // `tx` makes `viewport.MinX * pixelsPerMeter + tx` equal zero, and `ty` makes `ty -
            // viewport.MinY * pixelsPerMeter` equal 720. For example, MinX 500 and
            // `pixelsPerMeter` 0.1 give `tx` -50.
            var tx = -viewport.MinX * pixelsPerMeter;
            var ty = 720.0 + viewport.MinY * pixelsPerMeter;
            // The label count and layout limits are only reported; neither feeds the pass
            // condition.
            var viewportLabelCount = CountViewportAnnotationLabels(data, viewport);
            var layoutOptions = AnnotationLayoutOptions.CreateReadable(data, viewport, 1280.0, 720.0, pixelsPerMeter);
            // The first draw below is expected to miss the cache and store one entry, so its
            // counters are compared against this baseline.
            var beforeMiss = GetAnnotationDisplayCacheDebugSnapshot();
            var firstWatch = Stopwatch.StartNew();
            AddAnnotationLabelsToOverlay(data, viewport, pixelsPerMeter, tx, ty);
            firstWatch.Stop();
            var afterMiss = GetAnnotationDisplayCacheDebugSnapshot();
            // The overlay child count after the first draw is the reference that the cached draw
            // must reproduce exactly.
            var missOverlayCount = _featureOverlay?.Children.Count ?? 0;
            var missElapsedMs = firstWatch.ElapsedMilliseconds;

            // Clearing before the second draw ensures its child count comes only from the cached
            // path, not from leftovers of the first draw.
            ClearFeatureOverlay();
            firstWatch.Restart();
            AddAnnotationLabelsToOverlay(data, viewport, pixelsPerMeter, tx, ty);
            firstWatch.Stop();
            var afterHit = GetAnnotationDisplayCacheDebugSnapshot();
            var hitOverlayCount = _featureOverlay?.Children.Count ?? 0;
            var hitElapsedMs = firstWatch.ElapsedMilliseconds;
            // The draw must not replace `_hitData` or change its annotation count; the same rule
            // is checked for `_data` next.
            var hitDataMatchedPreviousData = ReferenceEquals(_hitData, previousHitData) &&
                afterHit.HitDataAnnotationCount == beforeMiss.HitDataAnnotationCount;
            var dataMatchedPreviousData = ReferenceEquals(_data, previousData) &&
                afterHit.DataAnnotationCount == beforeMiss.DataAnnotationCount;
            // Passing needs at least one label, exactly one extra miss and store on the first
            // draw, and exactly one extra hit on the second. The cache must hold one entry and
            // both draws must add the same non-zero number of children. For example, counters of
            // 0/0/0 must become 1 miss and 1 store, then 1 hit.
            var passed = labels.Count > 0 &&
                afterMiss.Misses == beforeMiss.Misses + 1 &&
                afterMiss.Stores == beforeMiss.Stores + 1 &&
                afterHit.Hits == afterMiss.Hits + 1 &&
                afterHit.EntryCount == 1 &&
                missOverlayCount > 0 &&
                hitOverlayCount == missOverlayCount &&
                hitDataMatchedPreviousData &&
                dataMatchedPreviousData &&
                _selectedOids.Count == 0 &&
                _focusedSelectionOids.Count == 0;
            // The result is built before `finally` runs, so the selection count it records is the
            // one from inside the run, not the restored one.
            return new AnnotationDisplayCacheRealLayerSmokeResult(
                passed,
                totalFeatureCount,
                labels.Count,
                scaleDenominator,
                viewport.MinX,
                viewport.MinY,
                viewport.MaxX,
                viewport.MaxY,
                viewportLabelCount,
                layoutOptions.MaxCandidateCount,
                layoutOptions.MaxVisibleLabels,
                missElapsedMs,
                hitElapsedMs,
                beforeMiss,
                afterMiss,
                afterHit,
                missOverlayCount,
                hitOverlayCount,
                hitDataMatchedPreviousData,
                dataMatchedPreviousData,
                _selectedOids.Count);
        }
        finally
        {
            // Restoring in `finally` puts back the caller's data, hit data, selection data and
            // selection sets even when the draw throws.
            _data = previousData;
            _hitData = previousHitData;
            _selectionData = previousSelectionData;
            _selectedOids.Clear();
            foreach (var oid in previousSelectedOids)
            {
                _selectedOids.Add(oid);
            }

            _focusedSelectionOids.Clear();
            foreach (var oid in previousFocusedOids)
            {
                _focusedSelectionOids.Add(oid);
            }
        }
    }

    /// <summary>
    /// Loads point, line, polygon and annotation layers from a sample file into one frame and
    /// rasterizes it. It then checks that the frame is re-presented from the raster cache and that
    /// both the first and the hot draw meet their millisecond targets.
    /// </summary>
    internal FullFamilyAppUiWallClockSmokeResult RunFullFamilyAppUiWallClockSmoke(
        string samplePath,
        long scaleDenominator,
        string pointLayerName,
        string lineLayerName,
        string polygonLayerName,
        string annotationLayerName,
        long firstTargetMilliseconds,
        long hotTargetMilliseconds)
    {
        // The argument is validated before any control state is touched, so a throw here needs no
        // restoration.
        if (string.IsNullOrWhiteSpace(samplePath))
        {
            throw new ArgumentException("Sample path is required.", nameof(samplePath));
        }

        scaleDenominator = Math.Max(1, scaleDenominator);
        // These preparation steps run before the snapshots; the preview image and overlays are
        // cleared rather than saved, and only the image source is restored afterwards.
        EnsurePreviewImage(1280.0, 720.0);
        ClearFeatureOverlay();
        ClearSelectionOverlay();
        ResetAnnotationDisplayCacheDebugState();

        var previousData = _data;
        var previousHitData = _hitData;
        var previousSelectionData = _selectionData;
        var previousSelectedOids = _selectedOids.ToArray();
        var previousFocusedOids = _focusedSelectionOids.ToArray();
        // The image source is captured because the rasterized frame replaces it and `finally` must
        // put the user's view back.
        var previousImageSource = _previewImage?.Source;
        _selectedOids.Clear();
        _focusedSelectionOids.Clear();
        try
        {
            // The load timing covers building the whole frame, which also returns the viewport to
            // draw and per-layer query and append timings.
            var loadWatch = Stopwatch.StartNew();
            var data = BuildFullFamilySmokeFrame(
                samplePath,
                scaleDenominator,
                1280.0,
                720.0,
                pointLayerName,
                lineLayerName,
                polygonLayerName,
                annotationLayerName,
                out var viewport,
                out var loadStats);
            loadWatch.Stop();

            // All three data fields point at the loaded frame so that drawing and overlays use it.
            // Its index is built before rendering, and `finally` restores the previous references.
            _data = data;
            _hitData = data;
            _selectionData = data;
            data.BuildIndex(System.Threading.CancellationToken.None);

            var scale = scaleDenominator * CssMetersPerPixelAt96Dpi;
            // The `1e-9` floor keeps the reciprocal finite even if the scale were zero.
            var pixelsPerMeter = 1.0 / Math.Max(scale, 1e-9);
            var tx = -viewport.MinX * pixelsPerMeter;
            var ty = 720.0 + viewport.MinY * pixelsPerMeter;
            // This is 0.5 divided by `pixelsPerMeter`, that is, half a pixel expressed in map
            // units; for example, `pixelsPerMeter` 0.01 gives 50.
            var polygonMinPx = 0.5 / Math.Max(pixelsPerMeter, 1e-9);
            int viewportWidth = (int)Math.Ceiling(1280.0);
            int viewportHeight = (int)Math.Ceiling(720.0);
            // The key uses the same viewport, transform, size and flags (no labels, no fill) as
            // the later cache lookup; any mismatch would make the hot present miss.
            var rasterKey = BuildRasterCacheKey(data, viewport, pixelsPerMeter, tx, ty, 1280.0, 720.0, showLabels: false, fill: false);
            var cacheMissDebugBefore = GetAnnotationDisplayCacheDebugSnapshot();

            RenderPerfInfo missPerf;
            long firstHandlerMs;
            long drawn;

            // Holding `_rasterLock` keeps the shared renderer, palette and cache store consistent.
            // The first-draw timer spans rasterizing, presenting, caching and the feature overlay
            // update.
            lock (_rasterLock)
            {
                ConfigureRendererPalette(fill: false);
                _fastRenderer.SetBackgroundAlpha(255);
                var firstWatch = Stopwatch.StartNew();
                missPerf = new RenderPerfInfo();
                // `drawn` is the feature count from the first rasterization; the cached present
                // must report the same number to pass.
                drawn = RasterizeFrame(
                    data,
                    viewport,
                    polygonMinPx,
                    pixelsPerMeter,
                    tx,
                    ty,
                    viewportWidth,
                    viewportHeight,
                    System.Threading.CancellationToken.None,
                    missPerf,
                    plan: null,
                    outDebug: null,
                    fill: false);
                var presentWatch = Stopwatch.StartNew();
                // The source is shown and cached only when it is non-null. If `Present` returns
                // null, nothing is stored and the hot lookup below cannot succeed.
                var source = _fastRenderer.Present();
                presentWatch.Stop();
                var presentMs = presentWatch.ElapsedMilliseconds;
                missPerf.PresentMs = presentMs;

                if (_previewImage is not null && source is not null)
                {
                    _previewImage.Source = source;
                    StoreRasterCache(rasterKey, source, drawn, missPerf.BuildSummary());
                }

                // The overlay update runs inside the timed region, so it counts toward
                // `firstHandlerMs`. The annotation cache miss and store are expected to happen
                // here.
                UpdateFeatureOverlay(data, 1280.0, 720.0, pixelsPerMeter, tx, ty, viewport);
                firstWatch.Stop();
                firstHandlerMs = firstWatch.ElapsedMilliseconds;
            }

            var cacheMissDebugAfter = GetAnnotationDisplayCacheDebugSnapshot();
            var missOverlayCount = _featureOverlay?.Children.Count ?? 0;
            // The overlay is cleared so that the hot path's child count shows only what the raster
            // cache present adds back.
            ClearFeatureOverlay();

            var hotPerf = new RenderPerfInfo();
            var hotPresentWatch = Stopwatch.StartNew();
            // The hot timing covers only the cache lookup and present, so the hot handler time
            // equals the present time.
            var cacheHitOk = TryPresentRasterCache(rasterKey, data, fill: false, viewport, pixelsPerMeter, tx, ty, 1280.0, 720.0);
            hotPresentWatch.Stop();
            var hotPresentMs = hotPresentWatch.ElapsedMilliseconds;
            var hotHandlerMs = hotPresentMs;
            // On a hit, the drawn count comes from `_presentedDrawn`; on a miss it is 0, which
            // fails the equality check with `drawn`.
            var hotDrawn = cacheHitOk ? _presentedDrawn : 0L;
            hotPerf.PresentMs = hotPresentMs;
            // The visible counts are copied from the first draw because a cached present does not
            // recompute them; the hot query, project and draw timings stay at their defaults.
            hotPerf.VisiblePolygons = missPerf.VisiblePolygons;
            hotPerf.VisibleLines = missPerf.VisibleLines;
            hotPerf.VisiblePoints = missPerf.VisiblePoints;

            var hotOverlayCount = _featureOverlay?.Children.Count ?? 0;
            // A failed lookup forces the hot overlay count to 0, so the overlay comparison fails
            // even if children remain.
            if (!cacheHitOk)
            {
                hotOverlayCount = 0;
            }

            var cacheHitDebugAfter = GetAnnotationDisplayCacheDebugSnapshot();
            var viewportLabelCount = CountViewportAnnotationLabels(data, viewport);
            var layoutOptions = AnnotationLayoutOptions.CreateReadable(data, viewport, 1280.0, 720.0, pixelsPerMeter);
            // Passing needs rows from every layer, no skipped WKB, and equal non-zero drawn and
            // overlay counts between the two draws. It also needs one miss, one store and one hit,
            // both timings within their targets, and an empty selection.
            var passed =
                loadStats.PointRows > 0 &&
                loadStats.LineRows > 0 &&
                loadStats.PolygonRows > 0 &&
                loadStats.AnnotationRows > 0 &&
                loadStats.SkippedWkb == 0 &&
                drawn > 0 &&
                hotDrawn == drawn &&
                missOverlayCount > 0 &&
                hotOverlayCount == missOverlayCount &&
                cacheMissDebugAfter.Misses == cacheMissDebugBefore.Misses + 1 &&
                cacheMissDebugAfter.Stores == cacheMissDebugBefore.Stores + 1 &&
                cacheHitDebugAfter.Hits == cacheMissDebugAfter.Hits + 1 &&
                firstHandlerMs <= firstTargetMilliseconds &&
                hotPresentMs <= hotTargetMilliseconds &&
                _selectedOids.Count == 0 &&
                _focusedSelectionOids.Count == 0;

            // Only the first draw's timings and visible counts are measured; the hot record
            // carries present time plus copied counts.
            return new FullFamilyAppUiWallClockSmokeResult(
                passed,
                samplePath,
                scaleDenominator,
                viewport.MinX,
                viewport.MinY,
                viewport.MaxX,
                viewport.MaxY,
                loadStats.PointRows,
                loadStats.LineRows,
                loadStats.PolygonRows,
                loadStats.AnnotationRows,
                loadStats.AnnotationLabels,
                loadStats.SkippedWkb,
                loadWatch.ElapsedMilliseconds,
                loadStats.PointQueryMilliseconds,
                loadStats.PointAppendMilliseconds,
                loadStats.LineQueryMilliseconds,
                loadStats.LineAppendMilliseconds,
                loadStats.PolygonQueryMilliseconds,
                loadStats.PolygonAppendMilliseconds,
                loadStats.AnnotationQueryMilliseconds,
                loadStats.AnnotationAppendMilliseconds,
                data.Points.Count,
                data.PolylineParts.Count,
                data.PolygonParts.Count,
                data.AnnotationLabels.Count,
                drawn,
                hotDrawn,
                viewportLabelCount,
                layoutOptions.MaxCandidateCount,
                layoutOptions.MaxVisibleLabels,
                firstHandlerMs,
                hotPresentMs,
                missPerf.PresentMs,
                hotHandlerMs,
                firstTargetMilliseconds,
                hotTargetMilliseconds,
                missPerf.QueryMs,
                missPerf.ProjectMs,
                missPerf.DrawMs,
                missPerf.PresentMs,
                missPerf.VisiblePolygons,
                missPerf.VisibleLines,
                missPerf.VisiblePoints,
                hotPerf.QueryMs,
                hotPerf.ProjectMs,
                hotPerf.DrawMs,
                hotPerf.PresentMs,
                hotPerf.VisiblePolygons,
                hotPerf.VisibleLines,
                hotPerf.VisiblePoints,
                cacheMissDebugBefore,
                cacheMissDebugAfter,
                cacheHitDebugAfter,
                missOverlayCount,
                hotOverlayCount,
                _selectedOids.Count);
        }
        finally
        {
            _data = previousData;
            _hitData = previousHitData;
            _selectionData = previousSelectionData;
            _selectedOids.Clear();
            foreach (var oid in previousSelectedOids)
            {
                _selectedOids.Add(oid);
            }

            _focusedSelectionOids.Clear();
            foreach (var oid in previousFocusedOids)
            {
                _focusedSelectionOids.Add(oid);
            }

            // The image source is restored only when an image exists, matching the null check used
            // when it was replaced.
            if (_previewImage is not null)
            {
                _previewImage.Source = previousImageSource;
            }
        }
    }

    /// <summary>
    /// Renders point, line and polygon layers through the native composite path and draws
    /// annotation labels separately through the overlay. It then checks the native frame's
    /// integrity and that the second label draw is served from the annotation display cache.
    /// </summary>
    internal NativeOrdinaryAnnotationAppUiSmokeResult RunNativeOrdinaryAnnotationAppUiSmoke(
        string samplePath,
        long scaleDenominator,
        string pointLayerName,
        string lineLayerName,
        string polygonLayerName,
        string annotationLayerName,
        long firstTargetMilliseconds,
        long hotTargetMilliseconds)
    {
        if (string.IsNullOrWhiteSpace(samplePath))
        {
            throw new ArgumentException("Sample path is required.", nameof(samplePath));
        }

        scaleDenominator = Math.Max(1, scaleDenominator);
        EnsurePreviewImage(1280.0, 720.0);
        ClearFeatureOverlay();
        ClearSelectionOverlay();
        ResetAnnotationDisplayCacheDebugState();

        var previousData = _data;
        var previousHitData = _hitData;
        var previousSelectionData = _selectionData;
        // The current and active layer fields are saved too, because this check installs its own
        // activations before rendering.
        var previousCurrent = _current;
        var previousActive = _activeLayers;
        var previousSelectedOids = _selectedOids.ToArray();
        var previousFocusedOids = _focusedSelectionOids.ToArray();
        var previousImageSource = _previewImage?.Source;
        _selectedOids.Clear();
        _focusedSelectionOids.Clear();
        try
        {
            // The `using` declaration disposes the session when the `try` block exits, before
            // `finally` restores the state.
            using var session = NativeDataSourceGateway.Open(samplePath, PreviewerDataSourceKind.FileGdb);
            var layers = session.GetLayers();
            var pointLayer = FindSmokeLayer(layers, pointLayerName);
            var lineLayer = FindSmokeLayer(layers, lineLayerName);
            var polygonLayer = FindSmokeLayer(layers, polygonLayerName);
            var annotationLayer = FindSmokeLayer(layers, annotationLayerName);
            var pointMetadata = session.GetLayerMetadata(pointLayer.Index);
            var lineMetadata = session.GetLayerMetadata(lineLayer.Index);
            var polygonMetadata = session.GetLayerMetadata(polygonLayer.Index);
            var annotationMetadata = session.GetLayerMetadata(annotationLayer.Index);
            // The viewport is derived from the combined extent of all four layers at the requested
            // scale, so every layer is drawn into the same frame.
            var fullExtent = CombineExtents(
                pointMetadata.Extent,
                lineMetadata.Extent,
                polygonMetadata.Extent,
                annotationMetadata.Extent);
            var viewport = BuildScaleViewport(fullExtent, scaleDenominator, 1280.0, 720.0);
            var scale = scaleDenominator * CssMetersPerPixelAt96Dpi;
            var pixelsPerMeter = 1.0 / Math.Max(scale, 1e-9);
            var tx = -viewport.MinX * pixelsPerMeter;
            var ty = 720.0 + viewport.MinY * pixelsPerMeter;
            var width = (int)Math.Ceiling(1280.0);
            var height = (int)Math.Ceiling(720.0);
            // The request id is the current tick count, passed through to the native render call.
            var requestId = Environment.TickCount;
            // Only point, line and polygon layers take part in the native composite; the
            // annotation layer is read and drawn separately below.
            var activations = new[]
            {
                BuildSmokeActivation(samplePath, pointLayer, pointMetadata, session.GetLayerCapabilities(pointLayer.Index)),
                BuildSmokeActivation(samplePath, lineLayer, lineMetadata, session.GetLayerCapabilities(lineLayer.Index)),
                BuildSmokeActivation(samplePath, polygonLayer, polygonMetadata, session.GetLayerCapabilities(polygonLayer.Index))
            };
            // The smoke activations replace the active layer list and current layer for the
            // duration, and `finally` restores them.
            _activeLayers = activations;
            _current = activations[0];

            bool nativeAttempted;
            bool nativeRendered;
            NativePreviewFrameResult nativeResult;
            long nativeFirstHandlerMs;
            // This timer is stopped only after the first annotation draw, so it covers the native
            // render, the annotation row read and parse, and the first overlay draw.
            var nativeFirstWatch = Stopwatch.StartNew();
            lock (_nativeSessionLock)
            {
                // `nativeAttempted` is set inside the lock, so it is true whenever the render call
                // has been reached.
                nativeAttempted = true;
                nativeRendered = TryRenderNativeOrdinaryCompositeLocked(
                    activations,
                    viewport,
                    pixelsPerMeter,
                    width,
                    height,
                    requestId,
                    out nativeResult,
                    out nativeFirstHandlerMs);
            }

            // The frame is displayed only if its size is positive and the buffer holds at least
            // stride times height bytes; for example, a stride of 5120 and a height of 720 need
            // 3,686,400 bytes.
            if (nativeRendered &&
                nativeResult.Width > 0 &&
                nativeResult.Height > 0 &&
                nativeResult.Stride > 0 &&
                nativeResult.Pixels.Length >= nativeResult.Stride * nativeResult.Height &&
                _previewImage is not null)
            {
                // A 96-DPI `Bgra32` bitmap is created with the native frame's own width and
                // height, and its rows are copied using the native stride.
                var writeable = new WriteableBitmap(
                    nativeResult.Width,
                    nativeResult.Height,
                    96.0,
                    96.0,
                    PixelFormats.Bgra32,
                    null);
                writeable.WritePixels(
                    new System.Windows.Int32Rect(0, 0, nativeResult.Width, nativeResult.Height),
                    nativeResult.Pixels,
                    nativeResult.Stride,
                    0);
                _previewImage.Source = writeable;
            }

            // Only annotation rows inside the viewport are read, using the field indexes resolved
            // for that layer.
            var annotationFieldIndexes = ResolveAnnotationSmokeFieldIndexes(annotationLayer);
            var annotationRows = ReadSmokeRowsInBounds(
                samplePath,
                annotationLayer.Index,
                viewport,
                annotationFieldIndexes);
            // `FeatureCount` is the number of rows read in view, while `TotalFeatureCount` is the
            // layer's full count. A blank layer spatial reference name falls back to the
            // metadata's name.
            var data = new GeometryData
            {
                FeatureCount = annotationRows.Rows.Count,
                SpatialRefName = string.IsNullOrWhiteSpace(annotationLayer.SpatialReferenceName)
                    ? annotationMetadata.SpatialReferenceName
                    : annotationLayer.SpatialReferenceName,
                TotalFeatureCount = annotationLayer.FeatureCount
            };
            // The data extent is the combined extent of all four layers, not only the annotation
            // rows.
            data.Expand(fullExtent.MinX, fullExtent.MinY);
            data.Expand(fullExtent.MaxX, fullExtent.MaxY);
            // At most 3 annotation rows are appended. The counts of data-space fallback labels and
            // parse ticks come back through the out parameters.
            var appended = AppendSmokeAnnotationRows(
                annotationRows.Rows,
                annotationFieldIndexes,
                data,
                maxAnnotationCount: 3,
                out var dataSpaceFallbackLabels,
                out var annotationParseTicks);
            // The frame becomes the current data while hit and selection data are set to null for
            // the run; `finally` restores all three.
            _data = data;
            _hitData = null;
            _selectionData = null;

            // As in the other checks, the first overlay draw should record one miss and one store,
            // and the repeat should record one hit.
            var cacheMissDebugBefore = GetAnnotationDisplayCacheDebugSnapshot();
            AddAnnotationLabelsToOverlay(data, viewport, pixelsPerMeter, tx, ty);
            nativeFirstWatch.Stop();
            var missOverlayCount = _featureOverlay?.Children.Count ?? 0;
            var cacheMissDebugAfter = GetAnnotationDisplayCacheDebugSnapshot();
            ClearFeatureOverlay();

            var hotAnnotationWatch = Stopwatch.StartNew();
            AddAnnotationLabelsToOverlay(data, viewport, pixelsPerMeter, tx, ty);
            hotAnnotationWatch.Stop();
            var hotOverlayCount = _featureOverlay?.Children.Count ?? 0;
            var cacheHitDebugAfter = GetAnnotationDisplayCacheDebugSnapshot();

            // Coverage is enforced only when the polygon layer reaches
            // `NativeL1TileCacheFeatureThreshold` or the scale denominator is at least
            // 100,000,000; for example, 250,000,000 requires it whatever the feature count.
            var nativeRequired =
                polygonLayer.FeatureCount >= NativeL1TileCacheFeatureThreshold ||
                scaleDenominator >= 100_000_000L;
            // Coverage is computed from the native result even when it is not required, and its
            // width and height are reported either way.
            var coverageOk = TryComputeNativeResultPixelCoverage(
                nativeResult,
                out var coverageCoordinateWidth,
                out var coverageCoordinateHeight);

            // Passing needs a rendered native frame with drawn features and no polygons drawn as
            // boxes or points. It also needs no features skipped for budget, at least one appended
            // label and no data-space fallbacks, plus the same miss, store and hit pattern. The
            // second label draw must finish within the hot target.
            var passed =
                nativeAttempted &&
                nativeRendered &&
                nativeResult.DrawnFeatures > 0 &&
                (!nativeRequired || coverageOk) &&
                nativeResult.PolygonRenderedAsBox == 0 &&
                nativeResult.PolygonRenderedAsPoint == 0 &&
                nativeResult.SkippedBudgetFeatures == 0 &&
                appended > 0 &&
                dataSpaceFallbackLabels == 0 &&
                missOverlayCount > 0 &&
                hotOverlayCount == missOverlayCount &&
                cacheMissDebugAfter.Misses == cacheMissDebugBefore.Misses + 1 &&
                cacheMissDebugAfter.Stores == cacheMissDebugBefore.Stores + 1 &&
                cacheHitDebugAfter.Hits == cacheMissDebugAfter.Hits + 1 &&
                hotAnnotationWatch.ElapsedMilliseconds <= hotTargetMilliseconds &&
                _selectedOids.Count == 0;

            // The native timings come from the native result, while the app-side first and hot
            // times come from the two stopwatches.
            return new NativeOrdinaryAnnotationAppUiSmokeResult(
                passed,
                samplePath,
                scaleDenominator,
                viewport.MinX,
                viewport.MinY,
                viewport.MaxX,
                viewport.MaxY,
                nativeAttempted,
                nativeRendered,
                nativeFirstHandlerMs,
                nativeResult.DrawnFeatures,
                nativeResult.VisibleFeatures,
                nativeResult.CursorMilliseconds,
                nativeResult.ParseMilliseconds,
                nativeResult.RasterMilliseconds,
                nativeResult.Degraded,
                nativeResult.PolygonRenderedAsBox,
                nativeResult.PolygonRenderedAsPoint,
                nativeResult.SkippedBudgetFeatures,
                appended,
                data.AnnotationLabels.Count,
                dataSpaceFallbackLabels,
                annotationRows.QueryMilliseconds,
                annotationParseTicks,
                nativeFirstWatch.ElapsedMilliseconds,
                hotAnnotationWatch.ElapsedMilliseconds,
                firstTargetMilliseconds,
                hotTargetMilliseconds,
                cacheMissDebugBefore,
                cacheMissDebugAfter,
                cacheHitDebugAfter,
                missOverlayCount,
                hotOverlayCount,
                _selectedOids.Count,
                nativeRequired,
                coverageOk,
                coverageCoordinateWidth,
                coverageCoordinateHeight);
        }
        finally
        {
            // Restoration also covers the current and active layers, the selection sets and the
            // image source, even when opening the session or rendering throws.
            _data = previousData;
            _hitData = previousHitData;
            _selectionData = previousSelectionData;
            _current = previousCurrent;
            _activeLayers = previousActive;
            _selectedOids.Clear();
            foreach (var oid in previousSelectedOids)
            {
                _selectedOids.Add(oid);
            }
            _focusedSelectionOids.Clear();
            foreach (var oid in previousFocusedOids)
            {
                _focusedSelectionOids.Add(oid);
            }
            if (_previewImage is not null)
            {
                _previewImage.Source = previousImageSource;
            }
        }
    }
}
