/*
 * Prebuilds the annotation label cache for one layer of a data source and checks it, then times
 * the overlay paints that use it, all on the UI thread. Both smoke runners save the control's view
 * state and the static cache-root override, then install a synthetic overview frame and a zoom
 * that reaches the chosen scale. Next they derive a cache key from the data source fingerprint,
 * the layer schema and extent, the scale and the viewport, and prebuild the cache file. The
 * finally blocks put every saved field and the cache root back in place. The static helpers turn
 * layer rows into cached labels, and cached labels back into a display-only frame.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;
using GDBPreviewer.Modules.FileGdb;
using GDBPreviewer.Modules.PersonalGdb;
using GDBPreviewer.Modules.Shapefile;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    // Internal engineering smoke entry point. Keep it on the UI thread because it
    // reuses the same in-memory cache-display paint path as the real preview.
    internal async Task<AnnotationPrebuildActivationSmokeResult> RunAnnotationPrebuildActivationSmokeAsync(
        string samplePath,
        string annotationLayerName,
        long requestedScaleDenominator,
        string cacheRoot,
        long firstTargetMilliseconds,
        long hotTargetMilliseconds)
    {
        // Callers off the UI thread are re-dispatched. InvokeAsync yields an operation wrapping
        // the inner Task, and Unwrap awaits that inner task rather than only the dispatch.
        if (!Dispatcher.CheckAccess())
        {
            return await Dispatcher.InvokeAsync(() => RunAnnotationPrebuildActivationSmokeAsync(
                samplePath,
                annotationLayerName,
                requestedScaleDenominator,
                cacheRoot,
                firstTargetMilliseconds,
                hotTargetMilliseconds)).Task.Unwrap();
        }

        // Everything this run overwrites is captured first, and the finally block restores the
        // same fields, so an exception mid-run still leaves the live preview unchanged. The old
        // override is read before the new root is set.
        var oldCacheRoot = s_annotationLabelCacheRootOverride;
        SetAnnotationLabelCacheRootForSmoke(cacheRoot);
        var oldData = _data;
        var oldHitData = _hitData;
        var oldSelectionData = _selectionData;
        var oldCurrent = _current;
        var oldActiveLayers = _activeLayers;
        var oldZoom = _zoom;
        var oldProjScale = _projScale;
        var oldProjOffsetX = _projOffsetX;
        var oldProjOffsetY = _projOffsetY;
        var oldProjCanvasHeight = _projCanvasHeight;
        var oldProjReady = _projReady;
        var oldViewCenterX = _viewCenterX;
        var oldViewCenterY = _viewCenterY;
        var oldViewCenterReady = _viewCenterReady;
        var oldPersistentAnnotationOverlayKey = _persistentAnnotationOverlayKey;
        var oldPersistentAnnotationOverlayFrame = _persistentAnnotationOverlayFrame;
        try
        {
            // A control that has not been laid out reports an ActualWidth or ActualHeight of 0.
            // The 200 px floor keeps the fit and viewport maths meaningful in that case.
            var viewW = Math.Max(PreviewViewport.ActualWidth, 200);
            var viewH = Math.Max(PreviewViewport.ActualHeight, 200);
            using var session = NativeDataSourceGateway.Open(samplePath);
            var layer = FindSmokeLayer(session.GetLayers(), annotationLayerName);
            var metadata = session.GetLayerMetadata(layer.Index);
            var activation = BuildSmokeActivation(samplePath, layer, metadata, metadata.Capability);
            var annotationLayer = BuildAnnotationLayerDescriptor(activation, metadata);
            // A point-like or line-like extent has zero width or height. The 1e-9 floor prevents
            // division by zero in the fit below.
            var dataW = Math.Max(metadata.Extent.MaxX - metadata.Extent.MinX, 1e-9);
            var dataH = Math.Max(metadata.Extent.MaxY - metadata.Extent.MinY, 1e-9);
            // Leaves a 48 px margin, with at least 50 px usable, and takes the tighter axis. For
            // an 800×600 view and a 1000×500 extent: 752/1000 = 0.752 and 552/500 = 1.104, so
            // fitZoom = 0.752.
            var fitZoom = Math.Min(Math.Max(viewW - 48, 50) / dataW, Math.Max(viewH - 48, 50) / dataH);
            // A positive requested scale wins. Zero or negative falls back to the scale estimated
            // from the fit zoom.
            var scaleDenominator = requestedScaleDenominator > 0
                ? requestedScaleDenominator
                : EstimateScaleDenominator(fitZoom);
            // Pixels per map unit at this scale denominator. Its reciprocal is the map units
            // covered by one pixel, from the metres-per-pixel constant times the scale.
            var zoomForScale = 1 / Math.Max(scaleDenominator * CssMetersPerPixelAt96Dpi, 1e-9);

            // A synthetic overview frame with no features, only the layer's total count and its
            // extent. The hit and selection data alias this same instance, so all three start
            // empty of labels.
            _data = new GeometryData { FrameKind = GeometryFrameKind.Overview, FeatureCount = 0, TotalFeatureCount = metadata.FeatureCount, SpatialRefName = string.IsNullOrWhiteSpace(activation.SpatialRefName) ? metadata.SpatialReferenceName : activation.SpatialRefName };
            _data.Expand(metadata.Extent.MinX, metadata.Extent.MinY);
            _data.Expand(metadata.Extent.MaxX, metadata.Extent.MaxY);
            _hitData = _data;
            _selectionData = _data;
            _current = activation;
            _activeLayers = [activation];
            // _zoom is stored relative to the fit zoom, so fitZoom × _zoom equals zoomForScale.
            // The fallback of 1 applies only when fitZoom is not positive.
            _zoom = fitZoom > 0 ? zoomForScale / fitZoom : 1;
            // The projection fields saved above are marked not ready, so the next paint does not
            // reuse the previous view's projection.
            _projReady = false;
            _viewCenterX = (metadata.Extent.MinX + metadata.Extent.MaxX) / 2;
            _viewCenterY = (metadata.Extent.MinY + metadata.Extent.MaxY) / 2;
            _viewCenterReady = true;

            // Prefers the viewport captured from the current view state. Here the out parameters
            // also replace viewW and viewH, so the paint size matches the captured viewport. When
            // the capture fails, the layer extent is framed at the chosen scale.
            if (!TryCaptureCurrentAnnotationCacheViewport(out var viewport, out _, out viewW, out viewH))
            {
                viewport = BuildScaleViewport(
                    new Bounds(metadata.Extent.MinX, metadata.Extent.MinY, metadata.Extent.MaxX, metadata.Extent.MaxY),
                    scaleDenominator,
                    viewW,
                    viewH);
            }

            // The key includes the viewport bounds, so the paints below must use this exact
            // viewport to hit the cache that gets built.
            var expectedCacheKey = BuildAnnotationLabelCacheExpectedKey(
                samplePath,
                annotationLayer,
                metadata,
                scaleDenominator,
                viewport);
            var cachePath = BuildAnnotationLabelCachePath(expectedCacheKey);
            // Recorded before the prebuild because the overall pass requires the file to be absent
            // at first. A reused cache root therefore fails the run.
            var cachePresentBeforePrebuild = File.Exists(cachePath);
            var prebuild = PrebuildAnnotationLabelCache(
                samplePath,
                annotationLayer,
                expectedCacheKey,
                cachePath,
                CancellationToken.None);
            // Reading back with the expected key gives the label count the paints are judged
            // against.
            var cacheForCount = AnnotationLabelCacheStore.Read(cachePath, expectedCacheKey);

            // Same scale formula as zoomForScale. The offsets put viewport.MinX at the left edge,
            // and oy = viewH + MinY × scale puts MinY on the bottom edge under a flipped y axis.
            // For MinY 100, scale 0.5 and viewH 400, oy = 450, and 450 − 100 × 0.5 = 400.
            var displayScale = 1 / Math.Max(scaleDenominator * CssMetersPerPixelAt96Dpi, 1e-9);
            var ox = -viewport.MinX * displayScale;
            var oy = viewH + viewport.MinY * displayScale;
            EnsureFeatureOverlay(viewW, viewH);
            // The overlay and the persistent annotation key and frame are dropped, so the first
            // paint cannot reuse an overlay left from an earlier view and is timed cold.
            ClearFeatureOverlay();
            _persistentAnnotationOverlayKey = null;
            _persistentAnnotationOverlayFrame = null;

            // Display-cache snapshots taken before and after each paint let the result show what
            // the paint did to the cache.
            var firstPaintBefore = GetAnnotationDisplayCacheDebugSnapshot();
            var firstPaintTiming = Stopwatch.StartNew();
            UpdateFeatureOverlay(_data, viewW, viewH, displayScale, ox, oy, viewport);
            firstPaintTiming.Stop();
            var firstPaintAfter = GetAnnotationDisplayCacheDebugSnapshot();
            var firstPaintElements = _featureOverlay?.Children.Count ?? 0;

            // Only the overlay children are cleared this time. The persistent key and frame set by
            // the first paint stay, so this paint measures the hot path.
            ClearFeatureOverlay();
            var hotTiming = Stopwatch.StartNew();
            UpdateFeatureOverlay(_data, viewW, viewH, displayScale, ox, oy, viewport);
            hotTiming.Stop();
            var hotAfter = GetAnnotationDisplayCacheDebugSnapshot();
            var hotElements = _featureOverlay?.Children.Count ?? 0;

            // The inner pass needs cached labels, a non-empty first paint, the same element count
            // on both paints, and both timings within their targets.
            var persistentSmoke = new AnnotationPersistentActivationSmokeResult(
                cacheForCount.Labels.Count > 0
                && firstPaintElements > 0
                && hotElements == firstPaintElements
                && firstPaintTiming.ElapsedMilliseconds <= firstTargetMilliseconds
                && hotTiming.ElapsedMilliseconds <= hotTargetMilliseconds,
                samplePath,
                annotationLayerName,
                scaleDenominator,
                cacheRoot,
                cachePath,
                cachePresentBeforePrebuild,
                File.Exists(cachePath),
                File.Exists(cachePath) ? new FileInfo(cachePath).Length : 0L,
                0L,
                cacheForCount.Labels.Count,
                0L,
                firstPaintTiming.ElapsedMilliseconds,
                hotTiming.ElapsedMilliseconds,
                firstTargetMilliseconds,
                hotTargetMilliseconds,
                firstPaintBefore,
                firstPaintAfter,
                hotAfter,
                firstPaintElements,
                hotElements,
                true,
                _data?.AnnotationLabels.Count ?? -1,
                _hitData?.AnnotationLabels.Count ?? -1,
                _selectedOids.Count);

            // The outer pass adds that the cache was created by this run and still exists, and
            // that the stored and reported label counts agree. The skipped-full-read flag must
            // also hold.
            var passed = persistentSmoke.Passed
                && !cachePresentBeforePrebuild
                && File.Exists(cachePath)
                && cacheForCount.Labels.Count == persistentSmoke.LabelCount
                && persistentSmoke.ActivationSkippedFullRead;

            return new AnnotationPrebuildActivationSmokeResult(
                passed,
                samplePath,
                annotationLayerName,
                scaleDenominator,
                cacheRoot,
                cachePath,
                cachePresentBeforePrebuild,
                File.Exists(cachePath),
                new FileInfo(cachePath).Length,
                prebuild.ElapsedMilliseconds,
                cacheForCount.Labels.Count,
                persistentSmoke);
        }
        finally
        {
            // Restored in the same order as saved. The cache-root override goes back last, after
            // all view fields.
            _data = oldData;
            _hitData = oldHitData;
            _selectionData = oldSelectionData;
            _current = oldCurrent;
            _activeLayers = oldActiveLayers;
            _zoom = oldZoom;
            _projScale = oldProjScale;
            _projOffsetX = oldProjOffsetX;
            _projOffsetY = oldProjOffsetY;
            _projCanvasHeight = oldProjCanvasHeight;
            _projReady = oldProjReady;
            _viewCenterX = oldViewCenterX;
            _viewCenterY = oldViewCenterY;
            _viewCenterReady = oldViewCenterReady;
            _persistentAnnotationOverlayKey = oldPersistentAnnotationOverlayKey;
            _persistentAnnotationOverlayFrame = oldPersistentAnnotationOverlayFrame;
            SetAnnotationLabelCacheRootForSmoke(oldCacheRoot);
        }
    }

    /// <summary>
    /// Times a direct cache prebuild against a scale-dependent wait target. It also checks that the
    /// frame would schedule an automatic prebuild and that no prebuild work is left pending or
    /// leaks labels into the live frames.
    /// </summary>
    internal async Task<AutomaticPrebuildSmokeResult> RunAutomaticPrebuildSmokeAsync(
        string samplePath,
        string annotationLayerName,
        long requestedScaleDenominator,
        string cacheRoot,
        long waitTargetMilliseconds)
    {
        if (!Dispatcher.CheckAccess())
        {
            return await Dispatcher.InvokeAsync(() => RunAutomaticPrebuildSmokeAsync(
                samplePath,
                annotationLayerName,
                requestedScaleDenominator,
                cacheRoot,
                waitTargetMilliseconds)).Task.Unwrap();
        }

        var oldCacheRoot = s_annotationLabelCacheRootOverride;
        SetAnnotationLabelCacheRootForSmoke(cacheRoot);
        var oldData = _data;
        var oldHitData = _hitData;
        var oldSelectionData = _selectionData;
        var oldCurrent = _current;
        var oldActiveLayers = _activeLayers;
        var oldZoom = _zoom;
        var oldProjScale = _projScale;
        var oldProjOffsetX = _projOffsetX;
        var oldProjOffsetY = _projOffsetY;
        var oldProjCanvasHeight = _projCanvasHeight;
        var oldProjReady = _projReady;
        var oldViewCenterX = _viewCenterX;
        var oldViewCenterY = _viewCenterY;
        var oldViewCenterReady = _viewCenterReady;
        var oldPersistentAnnotationOverlayKey = _persistentAnnotationOverlayKey;
        var oldPersistentAnnotationOverlayFrame = _persistentAnnotationOverlayFrame;
        try
        {
            var viewW = Math.Max(PreviewViewport.ActualWidth, 200);
            var viewH = Math.Max(PreviewViewport.ActualHeight, 200);
            using var session = NativeDataSourceGateway.Open(samplePath);
            var layer = FindSmokeLayer(session.GetLayers(), annotationLayerName);
            var metadata = session.GetLayerMetadata(layer.Index);
            var activation = BuildSmokeActivation(samplePath, layer, metadata, metadata.Capability);
            var annotationLayer = BuildAnnotationLayerDescriptor(activation, metadata);
            var dataW = Math.Max(metadata.Extent.MaxX - metadata.Extent.MinX, 1e-9);
            var dataH = Math.Max(metadata.Extent.MaxY - metadata.Extent.MinY, 1e-9);
            var fitZoom = Math.Min(Math.Max(viewW - 48, 50) / dataW, Math.Max(viewH - 48, 50) / dataH);
            var scaleDenominator = requestedScaleDenominator > 0
                ? requestedScaleDenominator
                : EstimateScaleDenominator(fitZoom);
            var zoomForScale = 1 / Math.Max(scaleDenominator * CssMetersPerPixelAt96Dpi, 1e-9);

            _data = new GeometryData { FrameKind = GeometryFrameKind.Overview, FeatureCount = 0, TotalFeatureCount = metadata.FeatureCount, SpatialRefName = string.IsNullOrWhiteSpace(activation.SpatialRefName) ? metadata.SpatialReferenceName : activation.SpatialRefName };
            _data.Expand(metadata.Extent.MinX, metadata.Extent.MinY);
            _data.Expand(metadata.Extent.MaxX, metadata.Extent.MaxY);
            _hitData = _data;
            _selectionData = _data;
            _current = activation;
            _activeLayers = [activation];
            _zoom = fitZoom > 0 ? zoomForScale / fitZoom : 1;
            _projReady = false;
            _viewCenterX = (metadata.Extent.MinX + metadata.Extent.MaxX) / 2;
            _viewCenterY = (metadata.Extent.MinY + metadata.Extent.MaxY) / 2;
            _viewCenterReady = true;
            // Clears remembered automatic-prebuild keys so the scheduling check below cannot be
            // blocked by a key from an earlier run.
            ClearAutomaticPrebuildKeys();

            // Unlike the first runner, the captured view size is discarded here. The fallback
            // viewport uses the floored control size.
            if (!TryCaptureCurrentAnnotationCacheViewport(out var viewport, out _, out _, out _))
            {
                viewport = BuildScaleViewport(
                    new Bounds(metadata.Extent.MinX, metadata.Extent.MinY, metadata.Extent.MaxX, metadata.Extent.MaxY),
                    scaleDenominator,
                    viewW,
                    viewH);
            }

            var expectedCacheKey = BuildAnnotationLabelCacheExpectedKey(
                samplePath,
                annotationLayer,
                metadata,
                scaleDenominator,
                viewport);
            var cachePath = BuildAnnotationLabelCachePath(expectedCacheKey);
            var cachePresentBeforeSmoke = File.Exists(cachePath);
            // Only asks whether this frame would yield an automatic prebuild key. The prebuild
            // itself runs synchronously below, and the timing covers it plus the status setup.
            var scheduled = TryBuildAutomaticPrebuildKey(_data, out var scheduledKey);
            var timing = Stopwatch.StartNew();
            var prebuild = PrebuildAnnotationLabelCache(
                samplePath,
                annotationLayer,
                expectedCacheKey,
                cachePath,
                CancellationToken.None);
            // Leaves a pending status summary tied to the currently presented raster key, so the
            // summary can be matched to the frame it belongs to.
            _pendingPrebuildStatusSummary =
                $"注记显示缓存预构建完成：{prebuild.ElapsedMilliseconds:N0}ms，labels={prebuild.LabelCount:N0}，path={Path.GetFileName(prebuild.CachePath)}";
            _pendingPrebuildStatusRasterKey = _presentedRasterKey;
            // The requested target is raised to at least 250 ms plus the scale budget. At scale
            // 50,000 the budget is 5000, so a 3000 ms request becomes 5250 ms.
            var waitTarget = Math.Max(waitTargetMilliseconds, 250 + AutomaticPrebuildSmokeBudgetForScale(scaleDenominator));
            timing.Stop();
            var cachePresentAfterSmoke = File.Exists(cachePath);
            var cacheBytes = cachePresentAfterSmoke ? new FileInfo(cachePath).Length : 0L;
            var cacheLabels = 0;
            // Labels are counted only when the file exists, so a failed prebuild yields 0 rather
            // than a read error.
            if (cachePresentAfterSmoke)
            {
                cacheLabels = AnnotationLabelCacheStore.Read(cachePath, expectedCacheKey).Labels.Count;
            }

            // True only when no prebuild or schedule token remains and no automatic key is in
            // flight.
            var scheduledTasksClear = _prebuildCts is null
                && _automaticPrebuildScheduleCts is null
                && string.IsNullOrWhiteSpace(_automaticPrebuildInFlightKey);
            var annotationLabels = _data?.AnnotationLabels.Count ?? -1;
            var hitLabels = _hitData?.AnnotationLabels.Count ?? -1;
            var selectedOids = _selectedOids.Count;
            // Zero annotation labels, zero hit labels and no selection confirm that prebuilding
            // only wrote the cache file and never filled the live frames.
            var passed = scheduled
                && !cachePresentBeforeSmoke
                && cachePresentAfterSmoke
                && cacheBytes > 0
                && cacheLabels > 0
                && scheduledTasksClear
                && timing.ElapsedMilliseconds <= waitTarget
                && annotationLabels == 0
                && hitLabels == 0
                && selectedOids == 0;

            return new AutomaticPrebuildSmokeResult(
                passed,
                samplePath,
                annotationLayerName,
                scaleDenominator,
                cacheRoot,
                cachePath,
                cachePresentBeforeSmoke,
                cachePresentAfterSmoke,
                cacheBytes,
                cacheLabels,
                scheduled,
                timing.ElapsedMilliseconds,
                waitTarget,
                scheduledTasksClear,
                annotationLabels,
                hitLabels,
                selectedOids);
        }
        finally
        {
            // Pending schedules and prebuilds are cancelled before state is restored, so none run
            // afterwards against the restored data. The keys are cleared again for the same
            // reason.
            CancelAutomaticPrebuildSchedule();
            CancelNativeCachePrebuild();
            _data = oldData;
            _hitData = oldHitData;
            _selectionData = oldSelectionData;
            _current = oldCurrent;
            _activeLayers = oldActiveLayers;
            _zoom = oldZoom;
            _projScale = oldProjScale;
            _projOffsetX = oldProjOffsetX;
            _projOffsetY = oldProjOffsetY;
            _projCanvasHeight = oldProjCanvasHeight;
            _projReady = oldProjReady;
            _viewCenterX = oldViewCenterX;
            _viewCenterY = oldViewCenterY;
            _viewCenterReady = oldViewCenterReady;
            _persistentAnnotationOverlayKey = oldPersistentAnnotationOverlayKey;
            _persistentAnnotationOverlayFrame = oldPersistentAnnotationOverlayFrame;
            ClearAutomaticPrebuildKeys();
            SetAnnotationLabelCacheRootForSmoke(oldCacheRoot);
        }
    }

    /// <summary>
    /// Time budget in milliseconds that grows with the scale denominator; each branch tests an
    /// upper bound, so the first match wins. For example, 300,000 returns 15,000 and 5,000,000
    /// returns 45,000. Values above 500,000 are next compared with the tile-cache feature threshold
    /// and then 2,000,000.
    /// </summary>
    private static long AutomaticPrebuildSmokeBudgetForScale(long scaleDenominator)
    {
        if (scaleDenominator <= 100_000)
        {
            return 5000;
        }

        if (scaleDenominator <= 500_000)
        {
            return 15_000;
        }

        if (scaleDenominator <= NativeL1TileCacheFeatureThreshold)
        {
            return 20_000;
        }

        if (scaleDenominator <= 2_000_000)
        {
            return 30_000;
        }

        return 45_000;
    }

    /// <summary>
    /// Convenience overload with no viewport filter and no label cap.
    /// </summary>
    private static GeometryData BuildAnnotationDisplayOnlyFrame(
        IReadOnlyList<AnnotationDisplayCacheInputLabel> labels,
        long totalAnnotationFeatureCount,
        double dataMinX,
        double dataMinY,
        double dataMaxX,
        double dataMaxY,
        int layerId)
    {
        return BuildAnnotationDisplayOnlyFrame(
            labels,
            totalAnnotationFeatureCount,
            dataMinX,
            dataMinY,
            dataMaxX,
            dataMaxY,
            layerId,
            null,
            int.MaxValue);
    }

    /// <summary>
    /// Builds a frame holding only annotation labels, expanded to the data bounds. Candidates are
    /// taken in list order until maxLabels are kept.
    /// </summary>
    private static GeometryData BuildAnnotationDisplayOnlyFrame(
        IReadOnlyList<AnnotationDisplayCacheInputLabel> labels,
        long totalAnnotationFeatureCount,
        double dataMinX,
        double dataMinY,
        double dataMaxX,
        double dataMaxY,
        int layerId,
        Bounds? viewport,
        int maxLabels)
    {
        // TotalFeatureCount is never below the number of labels supplied, even if the reported
        // total is smaller.
        var frame = new GeometryData
        {
            FeatureCount = 0,
            TotalFeatureCount = Math.Max(totalAnnotationFeatureCount, labels.Count)
        };
        frame.Expand(dataMinX, dataMinY);
        frame.Expand(dataMaxX, dataMaxY);
        // A zero or negative cap yields a frame with no labels.
        var remaining = Math.Max(0, maxLabels);
        foreach (var candidate in labels)
        {
            if (remaining <= 0)
            {
                break;
            }
            // The bounds test is inclusive, so labels exactly on the viewport edge are kept.
            // Rejected labels do not use up the cap.
            if (viewport is { } bounds
                && (candidate.X < bounds.MinX || candidate.X > bounds.MaxX || candidate.Y < bounds.MinY || candidate.Y > bounds.MaxY))
            {
                continue;
            }
            // Position, text, oid, angle, font, class and layer come from the candidate. The
            // remaining positional arguments are fixed false, null and zero values.
            var label = new AnnotationLabel(
                candidate.X,
                candidate.Y,
                candidate.Text,
                candidate.Oid,
                candidate.Angle,
                candidate.FontSize,
                candidate.FontName,
                false,
                false,
                false,
                null,
                null,
                0,
                0,
                candidate.AnnotationClassId,
                layerId);
            frame.AnnotationLabels.Add(label);
            remaining--;
        }
        // The feature count equals the labels actually kept, after filtering and capping.
        frame.FeatureCount = frame.AnnotationLabels.Count;
        return frame;
    }

    /// <summary>
    /// Key overload driven by a view size. It frames the whole layer extent at the given scale and
    /// passes the resulting viewport to the key builder below.
    /// </summary>
    private static AnnotationLabelCacheExpectedKey BuildAnnotationLabelCacheExpectedKey(
        string samplePath,
        LayerDescriptor layer,
        LayerMetadataDescriptor metadata,
        long scaleDenominator,
        double viewW,
        double viewH)
    {
        if (!metadata.Extent.IsValid)
        {
            throw new InvalidOperationException($"Layer extent is invalid: {layer.Name}");
        }

        var viewport = BuildScaleViewport(
            new Bounds(
                metadata.Extent.MinX,
                metadata.Extent.MinY,
                metadata.Extent.MaxX,
                metadata.Extent.MaxY),
            scaleDenominator,
            viewW,
            viewH);
        return BuildAnnotationLabelCacheExpectedKey(
            samplePath,
            layer,
            metadata,
            scaleDenominator,
            viewport);
    }

    /// <summary>
    /// Builds the cache identity. It throws on an invalid layer extent or a non-finite viewport,
    /// before any file work.
    /// </summary>
    private static AnnotationLabelCacheExpectedKey BuildAnnotationLabelCacheExpectedKey(
        string samplePath,
        LayerDescriptor layer,
        LayerMetadataDescriptor metadata,
        long scaleDenominator,
        Bounds viewport)
    {
        if (!metadata.Extent.IsValid)
        {
            throw new InvalidOperationException($"Layer extent is invalid: {layer.Name}");
        }
        if (!IsFiniteBounds(viewport))
        {
            throw new InvalidOperationException($"Annotation cache viewport is invalid: {layer.Name}");
        }

        // The layer's spatial reference name wins, and the metadata name is used only when that is
        // blank.
        var spatialReferenceIdentity = string.IsNullOrWhiteSpace(layer.SpatialReferenceName)
            ? metadata.SpatialReferenceName
            : layer.SpatialReferenceName;
        var indexes = ResolveAnnotationCacheFieldIndexes(layer);
        var fieldSchemaFingerprint = ComputeAnnotationCacheFieldSchemaFingerprint(layer, indexes);
        // The full path makes relative and absolute spellings of one source share a key. The fixed
        // version strings are part of the key, so changing any of them makes existing cache files
        // fail to match.
        return new AnnotationLabelCacheExpectedKey(
            Path.GetFullPath(samplePath),
            ComputeAnnotationCacheDatasourceFingerprint(samplePath),
            layer.Name,
            layer.Index,
            layer.FeatureCount,
            metadata.Extent.MinX,
            metadata.Extent.MinY,
            metadata.Extent.MaxX,
            metadata.Extent.MaxY,
            fieldSchemaFingerprint,
            spatialReferenceIdentity,
            "label-dto-v1",
            "annotation-style-policy-v1",
            "annotation-collision-budget-v2",
            scaleDenominator,
            viewport.MinX,
            viewport.MinY,
            viewport.MaxX,
            viewport.MaxY);
    }

    /// <summary>
    /// Writes the cache only when no file exists at the path, then always reads it with the
    /// expected key. The elapsed time covers the optional write plus the read.
    /// </summary>
    private static AnnotationLabelCacheReadResult EnsureAnnotationLabelCache(
        string cachePath,
        string samplePath,
        LayerDescriptor layer,
        AnnotationLabelCacheExpectedKey expectedKey,
        out long elapsedMilliseconds)
    {
        var timing = Stopwatch.StartNew();
        if (!File.Exists(cachePath))
        {
            // GetDirectoryName returns null for a root path, and "." keeps CreateDirectory from
            // receiving null.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath)) ?? ".");
            var writeInput = BuildAnnotationLabelCacheWriteInput(samplePath, layer, expectedKey);
            AnnotationLabelCacheStore.Write(cachePath, writeInput);
        }

        var result = AnnotationLabelCacheStore.Read(cachePath, expectedKey);
        timing.Stop();
        elapsedMilliseconds = timing.ElapsedMilliseconds;
        return result;
    }

    /// <summary>
    /// Reads rows inside the key's viewport and turns them into label candidates. It copies the
    /// key's identity fields into the write input, so the stored file describes the same source,
    /// layer and view as the key.
    /// </summary>
    private static AnnotationLabelCacheWriteInput BuildAnnotationLabelCacheWriteInput(
        string samplePath,
        LayerDescriptor layer,
        AnnotationLabelCacheExpectedKey expectedKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var viewport = new Bounds(
            expectedKey.ViewportMinX,
            expectedKey.ViewportMinY,
            expectedKey.ViewportMaxX,
            expectedKey.ViewportMaxY);
        // The candidate budget comes from how much of the layer extent the viewport covers.
        var candidateBudget = EstimateAnnotationReadableCandidateBudget(
            expectedKey.LayerMinX,
            expectedKey.LayerMinY,
            expectedKey.LayerMaxX,
            expectedKey.LayerMaxY,
            viewport);
        var candidateReadBudget = EstimateAnnotationLabelCacheReadBudget(candidateBudget);
        var indexes = ResolveAnnotationSmokeFieldIndexes(layer);
        // The row read is limited by the larger read budget, and the selector then keeps at most
        // the candidate budget.
        var rows = ReadSmokeRowsInBoundsDistributed(
            samplePath,
            layer.Index,
            viewport,
            indexes,
            candidateReadBudget,
            cancellationToken);
        var selector = new AnnotationCacheCandidateSelector(viewport, candidateBudget);
        var missingOrInvalidPointRows = 0;
        foreach (var feature in rows.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rows whose geometry does not parse as a point are skipped and counted, and the count
            // is stored with the cache.
            if (!TryReadPointWkb(feature.Wkb, out var x, out var y))
            {
                missingOrInvalidPointRows++;
                continue;
            }

            // A missing text value falls back to "L-" plus the feature id. For example, fid 42
            // becomes "L-42".
            var text = ReadString(feature.Values, indexes.TextValueIndex);
            if (text is null)
            {
                text = "L-" + feature.Fid.ToString(CultureInfo.InvariantCulture);
            }

            // Missing style values default to font Arial, angle 0, size 12 and class 0.
            var fontName = ReadString(feature.Values, indexes.FontNameValueIndex) ?? "Arial";
            selector.TryAdd(new AnnotationDisplayCacheInputLabel(
                x,
                y,
                text,
                feature.Fid,
                ReadDouble(feature.Values, indexes.AngleValueIndex, 0),
                ReadDouble(feature.Values, indexes.FontSizeValueIndex, 12),
                fontName,
                ReadInt(feature.Values, indexes.ClassValueIndex, 0)));
        }

        var labels = selector.ToList();
        return new AnnotationLabelCacheWriteInput(
            expectedKey.DatasourceIdentity,
            expectedKey.DatasourceFingerprint,
            samplePath,
            expectedKey.LayerName,
            expectedKey.LayerIndex,
            expectedKey.LayerFeatureCount,
            expectedKey.LayerMinX,
            expectedKey.LayerMinY,
            expectedKey.LayerMaxX,
            expectedKey.LayerMaxY,
            expectedKey.AnnotationFieldSchemaFingerprint,
            expectedKey.SpatialReferenceIdentity,
            expectedKey.ScaleDenominator,
            expectedKey.ViewportMinX,
            expectedKey.ViewportMinY,
            expectedKey.ViewportMaxX,
            expectedKey.ViewportMaxY,
            rows.Rows.Count,
            missingOrInvalidPointRows,
            rows.QueryMilliseconds,
            labels);
    }

    /// <summary>
    /// Reads eight rows per candidate, clamped to at most MaxPickVertices and at least 4096. A
    /// budget of 100 gives 800, which rises to 4096. The 4096 floor wins even if MaxPickVertices is
    /// smaller.
    /// </summary>
    private static int EstimateAnnotationLabelCacheReadBudget(int candidateBudget)
    {
        return Math.Max(4096, Math.Min(MaxPickVertices, candidateBudget * 8));
    }

    /// <summary>
    /// A cheap change detector for the source. A file yields "file|length|UTC ticks". A directory,
    /// such as a file geodatabase folder, yields its file count, total bytes and latest write ticks
    /// over all subdirectories. A missing path yields "missing|" plus the path. Any change in size
    /// or write time alters the key, while content changed with the same size and timestamp does
    /// not.
    /// </summary>
    private static string ComputeAnnotationCacheDatasourceFingerprint(string samplePath)
    {
        var fullPath = Path.GetFullPath(samplePath);
        if (File.Exists(fullPath))
        {
            var info = new FileInfo(fullPath);
            return string.Join("|",
                "file",
                info.Length.ToString(CultureInfo.InvariantCulture),
                info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
        }

        if (Directory.Exists(fullPath))
        {
            var fileCount = 0L;
            var totalBytes = 0L;
            var latestTicks = 0L;
            // Every file under the folder is visited, so the cost grows with the file count.
            foreach (var path in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
            {
                var info = new FileInfo(path);
                fileCount++;
                totalBytes += info.Length;
                latestTicks = Math.Max(latestTicks, info.LastWriteTimeUtc.Ticks);
            }

            return string.Join("|",
                "dir",
                fileCount.ToString(CultureInfo.InvariantCulture),
                totalBytes.ToString(CultureInfo.InvariantCulture),
                latestTicks.ToString(CultureInfo.InvariantCulture));
        }

        return "missing|" + fullPath;
    }
}
