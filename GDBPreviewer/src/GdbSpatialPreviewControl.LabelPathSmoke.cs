/*
 * Self-test runners that exercise the preview control's annotation label path end to end and time
 * it. Each one takes a copy of the control's data, hit, selection, layer and selection-id state,
 * opens a session on the sample, finds layers by name, and reads or builds a label cache. It then
 * projects the labels onto the feature overlay twice, a first pass and a hot pass, reading the
 * cache debug counters and overlay child counts around each pass. The pass/fail flag compares
 * those counts, the unchanged core state and the timings against the caller's targets, and a
 * finally block always puts the original state back. The methods share the control's fields, so
 * they must run on the UI thread one at a time; the async variant moves itself onto the dispatcher
 * when it is called from elsewhere.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;

#nullable enable
namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        internal NativeOrdinaryAnnotationAppUiSmokeResult RunNativeOrdinaryAnnotationCachedAppUiSmoke(
            string samplePath,
            long scaleDenominator,
            string pointLayerName,
            string lineLayerName,
            string polygonLayerName,
            string annotationLayerName,
            string cachePath,
            long firstTargetMilliseconds,
            long hotTargetMilliseconds)
        {
            // A blank sample path fails before any state is captured or changed, so there is
            // nothing for the finally block to restore.
            if (string.IsNullOrWhiteSpace(samplePath))
            {
                throw new ArgumentException("Sample path is required.", nameof(samplePath));
            }

            // Zero or negative scales become 1, so the later metres-per-pixel product stays
            // positive. For example, a scale of 0 or -5000 becomes 1.
            scaleDenominator = Math.Max(1L, scaleDenominator);
            // The preview image is made ready at the fixed 1280 by 720 size, the same size used
            // below for the render and the cache key. Both overlays and the cache debug counters
            // are reset, so the counter deltas checked later measure only this run.
            EnsurePreviewImage(1280d, 720d);
            ClearFeatureOverlay();
            ClearSelectionOverlay();
            ResetAnnotationDisplayCacheDebugState();

            // These are reference copies of the fields, made before anything is replaced. The
            // finally block assigns them back whether the run returns or throws.
            var originalData = _data;
            var originalHitData = _hitData;
            var originalSelectionData = _selectionData;
            var originalCurrent = _current;
            var originalActiveLayers = _activeLayers;
            // The selection sets are copied to arrays because the live sets are cleared next and
            // refilled in the finally block. Keeping only a reference would lose their contents.
            var originalSelectedOids = _selectedOids.ToArray();
            var originalFocusedSelectionOids = _focusedSelectionOids.ToArray();
            var originalPreviewSource = _previewImage?.Source;
            _selectedOids.Clear();
            _focusedSelectionOids.Clear();

            try
            {
                // The session is a using declaration inside the try, so it is disposed when the
                // try block ends, before the finally block restores state.
                using var session = NativeDataSourceGateway.Open(samplePath);
                var layers = session.GetLayers();
                var pointLayer = FindSmokeLayer(layers, pointLayerName);
                var lineLayer = FindSmokeLayer(layers, lineLayerName);
                var polygonLayer = FindSmokeLayer(layers, polygonLayerName);
                var annotationLayer = FindSmokeLayer(layers, annotationLayerName);
                var pointMetadata = session.GetLayerMetadata(pointLayer.Index);
                var lineMetadata = session.GetLayerMetadata(lineLayer.Index);
                var polygonMetadata = session.GetLayerMetadata(polygonLayer.Index);
                var annotationMetadata = session.GetLayerMetadata(annotationLayer.Index);
                var viewW = 1280d;
                var viewH = 720d;
                // The expected cache key is built from the sample, the annotation layer, its
                // metadata, the scale and the fixed view size. EnsureAnnotationLabelCache then
                // reads or creates the cache at cachePath and reports how long that stage took.
                var expectedKey = BuildAnnotationLabelCacheExpectedKey(samplePath, annotationLayer, annotationMetadata, scaleDenominator, viewW, viewH);
                var cacheRead = EnsureAnnotationLabelCache(cachePath, samplePath, annotationLayer, expectedKey, out var cacheStageMilliseconds);
                var metadata = cacheRead.Metadata;
                var labels = cacheRead.Labels;
                // The render-independent extent combines the three feature layers with the
                // annotation layer bounds recorded in the cache metadata. The display-only frame
                // below uses it as its bounds.
                var combinedExtent = CombineExtents(
                    pointMetadata.Extent,
                    lineMetadata.Extent,
                    polygonMetadata.Extent,
                    new LayerExtent(metadata.LayerMinX, metadata.LayerMinY, metadata.LayerMaxX, metadata.LayerMaxY));
                // The viewport comes from the cache metadata, not from the layer extents, so the
                // render and both label passes project the same window the cache was keyed on.
                var viewport = new Bounds(metadata.ViewportMinX, metadata.ViewportMinY, metadata.ViewportMaxX, metadata.ViewportMaxY);
                // The metres-per-pixel value is the scale times CssMetersPerPixelAt96Dpi, and
                // scaleX is its inverse in pixels per map unit. The floor of 1e-9 keeps the
                // division finite. Worked example: with viewport.MinX 1000, MinY 200 and a scaleX
                // of 0.5, offsetX is -500 and offsetY is 720 + 100 = 820.
                var meterPerPixel = scaleDenominator * CssMetersPerPixelAt96Dpi;
                var scaleX = 1d / Math.Max(meterPerPixel, 0.000000001d);
                var offsetX = -viewport.MinX * scaleX;
                var offsetY = viewH + viewport.MinY * scaleX;

                // Only the point, line and polygon layers become active, with the point layer as
                // current. The annotation layer reaches the screen only through the overlay
                // passes.
                var pointActivation = BuildSmokeActivation(samplePath, pointLayer, pointMetadata, session.GetLayerCapabilities(pointLayer.Index));
                var lineActivation = BuildSmokeActivation(samplePath, lineLayer, lineMetadata, session.GetLayerCapabilities(lineLayer.Index));
                var polygonActivation = BuildSmokeActivation(samplePath, polygonLayer, polygonMetadata, session.GetLayerCapabilities(polygonLayer.Index));
                _activeLayers = new[] { pointActivation, lineActivation, polygonActivation };
                _current = _activeLayers[0];

                NativePreviewFrameResult renderedFrame;
                bool ordinaryComposite;
                bool renderOk;
                long nativeIssueId;
                // The first-pass stopwatch starts before the native render and stops only after
                // the first label projection, so the first-pass time covers both.
                var firstProjectStopwatch = Stopwatch.StartNew();
                // The composite render is called only while _nativeSessionLock is held, so it
                // cannot overlap other code that takes the same lock. Environment.TickCount is
                // passed through as an argument.
                lock (_nativeSessionLock)
                {
                    ordinaryComposite = true;
                    renderOk = TryRenderNativeOrdinaryCompositeLocked(_activeLayers, viewport, scaleX, (int)Math.Ceiling(viewW), (int)Math.Ceiling(viewH), Environment.TickCount, out renderedFrame, out nativeIssueId);
                }

                // The frame is shown only if it has positive dimensions and enough pixel bytes for
                // stride times height. For example, a 1280 by 720 Bgra32 frame with a stride of
                // 5120 needs at least 3,686,400 bytes. If the check fails, the preview keeps its
                // earlier source, while the frame's fields still feed the result below.
                if (renderOk && renderedFrame.Width > 0 && renderedFrame.Height > 0 && renderedFrame.Stride > 0 && renderedFrame.Pixels.Length >= renderedFrame.Stride * renderedFrame.Height)
                {
                    var bitmap = new WriteableBitmap(renderedFrame.Width, renderedFrame.Height, 96, 96, PixelFormats.Bgra32, null);
                    bitmap.WritePixels(new Int32Rect(0, 0, renderedFrame.Width, renderedFrame.Height), renderedFrame.Pixels, renderedFrame.Stride, 0);
                    if (_previewImage != null)
                    {
                        _previewImage.Source = bitmap;
                    }
                }

                // The labels from the cache are wrapped in a display-only frame that is bounded by
                // the combined extent and given a position budget of 3.
                var displayOnly = BuildAnnotationDisplayOnlyFrame(labels, metadata.LayerFeatureCount, combinedExtent.MinX, combinedExtent.MinY, combinedExtent.MaxX, combinedExtent.MaxY, positionBudget: 3);
                // A counter snapshot is taken right before the first projection, so the miss and
                // store deltas in ok belong to that call alone.
                var debugBeforeProjected = GetAnnotationDisplayCacheDebugSnapshot();
                AddAnnotationLabelsToOverlay(displayOnly, viewport, scaleX, offsetX, offsetY, interactive: false, includeHitTargets: false);
                firstProjectStopwatch.Stop();
                // The child count is read before the overlay is cleared. It is the baseline that
                // the hot pass must match exactly.
                var baseChildren = _featureOverlay?.Children.Count ?? 0;
                var debugAfterProjected = GetAnnotationDisplayCacheDebugSnapshot();
                ClearFeatureOverlay();

                // The hot pass projects the same frame, viewport and transform onto the now-empty
                // overlay. The cache debug counters are expected to record one hit for this pass.
                var hotProjectStopwatch = Stopwatch.StartNew();
                AddAnnotationLabelsToOverlay(displayOnly, viewport, scaleX, offsetX, offsetY, interactive: false, includeHitTargets: false);
                hotProjectStopwatch.Stop();
                var afterProjectedChildren = _featureOverlay?.Children.Count ?? 0;
                var debugHot = GetAnnotationDisplayCacheDebugSnapshot();
                // The first-pass total adds the cache stage time to the render and
                // first-projection time. It is reported in the result next to
                // firstTargetMilliseconds.
                var firstTargetTotalMilliseconds = firstProjectStopwatch.ElapsedMilliseconds + cacheStageMilliseconds;
                // A pixel-coverage result is required when the polygon layer holds at least
                // NativeL1TileCacheFeatureThreshold features, or when the scale is 1:100,000,000
                // or coarser. For example, a scale of 250,000,000 requires coverage whatever the
                // feature count.
                var coverage = polygonLayer.FeatureCount >= NativeL1TileCacheFeatureThreshold || scaleDenominator >= 100_000_000L;
                var coverageOk = TryComputeNativeResultPixelCoverage(renderedFrame, out var pixelCoveragePercent, out var coveredPixels);
                // A pass needs several things together. The render must succeed and draw features,
                // with no polygons reduced to boxes or points and none skipped for budget. The
                // cache must yield labels. The label counts on the data, hit and selection objects
                // must equal the originals. The first pass must miss and store exactly once, and
                // the hot pass must hit exactly once. The child counts must match, the hot pass
                // must meet its target, and the selection must still be empty.
                var ok = ordinaryComposite
                    && renderOk
                    && renderedFrame.DrawnFeatures > 0
                    && (!coverage || coverageOk)
                    && renderedFrame.PolygonRenderedAsBox == 0
                    && renderedFrame.PolygonRenderedAsPoint == 0
                    && renderedFrame.SkippedBudgetFeatures == 0
                    && labels.Count > 0
                    && (_data?.AnnotationLabels.Count ?? 0) == (originalData?.AnnotationLabels.Count ?? 0)
                    && (_hitData?.AnnotationLabels.Count ?? 0) == (originalHitData?.AnnotationLabels.Count ?? 0)
                    && (_selectionData?.AnnotationLabels.Count ?? 0) == (originalSelectionData?.AnnotationLabels.Count ?? 0)
                    && baseChildren > 0
                    && afterProjectedChildren == baseChildren
                    && debugAfterProjected.Misses == debugBeforeProjected.Misses + 1
                    && debugAfterProjected.Stores == debugBeforeProjected.Stores + 1
                    && debugHot.Hits == debugAfterProjected.Hits + 1
                    && hotProjectStopwatch.ElapsedMilliseconds <= hotTargetMilliseconds
                    && _selectedOids.Count == 0;

                // Every measured value and all three counter snapshots are returned, so a failing
                // run can be diagnosed from the result without running it again.
                return new NativeOrdinaryAnnotationAppUiSmokeResult(
                    ok,
                    samplePath,
                    scaleDenominator,
                    viewport.MinX,
                    viewport.MinY,
                    viewport.MaxX,
                    viewport.MaxY,
                    ordinaryComposite,
                    renderOk,
                    nativeIssueId,
                    renderedFrame.DrawnFeatures,
                    renderedFrame.VisibleFeatures,
                    renderedFrame.CursorMilliseconds,
                    renderedFrame.ParseMilliseconds,
                    renderedFrame.RasterMilliseconds,
                    renderedFrame.Degraded,
                    renderedFrame.PolygonRenderedAsBox,
                    renderedFrame.PolygonRenderedAsPoint,
                    renderedFrame.SkippedBudgetFeatures,
                    labels.Count,
                    displayOnly.AnnotationLabels.Count,
                    0,
                    cacheStageMilliseconds,
                    0L,
                    firstTargetTotalMilliseconds,
                    hotProjectStopwatch.ElapsedMilliseconds,
                    firstTargetMilliseconds,
                    hotTargetMilliseconds,
                    debugBeforeProjected,
                    debugAfterProjected,
                    debugHot,
                    baseChildren,
                    afterProjectedChildren,
                    _selectedOids.Count,
                    coverage,
                    coverageOk,
                    pixelCoveragePercent,
                    coveredPixels);
            }
            finally
            {
                // The finally block runs after a return or an exception and reassigns every
                // captured field. The selection sets are rebuilt from the arrays, and the preview
                // source goes back to the earlier image, which discards any bitmap shown above.
                // The feature overlay is not restored here.
                _data = originalData;
                _hitData = originalHitData;
                _selectionData = originalSelectionData;
                _current = originalCurrent;
                _activeLayers = originalActiveLayers;
                _selectedOids.Clear();
                foreach (var oid in originalSelectedOids)
                {
                    _selectedOids.Add(oid);
                }
                _focusedSelectionOids.Clear();
                foreach (var oid in originalFocusedSelectionOids)
                {
                    _focusedSelectionOids.Add(oid);
                }
                if (_previewImage != null)
                {
                    _previewImage.Source = originalPreviewSource;
                }
            }
        }

        /// <summary>
        /// This run checks the label overlay for a single annotation layer and needs no native
        /// render. It checks that the control's data objects stay the same instances throughout.
        /// </summary>
        internal AnnotationLayerActivationCacheOverlaySmokeResult RunAnnotationLayerActivationCacheOverlaySmoke(
            string samplePath,
            string annotationLayerName,
            long scaleDenominator,
            string cachePath,
            long firstTargetMilliseconds,
            long hotTargetMilliseconds)
        {
            // The debug counters are reset and the feature overlay is made ready at 1280 by 720
            // and emptied before any snapshot is taken.
            ResetAnnotationDisplayCacheDebugState();
            EnsureFeatureOverlay(1280d, 720d);
            ClearFeatureOverlay();

            var originalData = _data;
            var originalHitData = _hitData;
            var originalSelectionData = _selectionData;
            var originalCurrent = _current;
            var originalActiveLayers = _activeLayers;
            var originalSelectedOids = _selectedOids.ToArray();
            var originalFocusedSelectionOids = _focusedSelectionOids.ToArray();
            try
            {
                using var session = NativeDataSourceGateway.Open(samplePath);
                var layers = session.GetLayers();
                var layer = FindSmokeLayer(layers, annotationLayerName);
                var metadata = session.GetLayerMetadata(layer.Index);
                // The capability is taken from the layer metadata rather than asked of the
                // session. The annotation descriptor built from the activation and metadata is
                // then used for both the key and the cache call.
                var activation = BuildSmokeActivation(samplePath, layer, metadata, metadata.Capability);
                var descriptor = BuildAnnotationLayerDescriptor(activation, metadata);
                const double viewW = 1280d;
                const double viewH = 720d;
                var expectedKey = BuildAnnotationLabelCacheExpectedKey(samplePath, descriptor, metadata, scaleDenominator, viewW, viewH);
                var firstCache = EnsureAnnotationLabelCache(cachePath, samplePath, descriptor, expectedKey, out var cacheStageMilliseconds);
                // The viewport comes from the cache metadata. The display-only frame is bounded by
                // the cached layer bounds and given a position budget of 0.
                var viewport = new Bounds(firstCache.Metadata.ViewportMinX, firstCache.Metadata.ViewportMinY, firstCache.Metadata.ViewportMaxX, firstCache.Metadata.ViewportMaxY);
                var meterPerPixel = scaleDenominator * CssMetersPerPixelAt96Dpi;
                var scaleX = 1d / Math.Max(meterPerPixel, 0.000000001d);
                var offsetX = -viewport.MinX * scaleX;
                var offsetY = viewH + viewport.MinY * scaleX;
                var overlayFrame = BuildAnnotationDisplayOnlyFrame(
                    firstCache.Labels,
                    firstCache.Metadata.LayerFeatureCount,
                    firstCache.Metadata.LayerMinX,
                    firstCache.Metadata.LayerMinY,
                    firstCache.Metadata.LayerMaxX,
                    firstCache.Metadata.LayerMaxY,
                    positionBudget: 0);

                // Only the current and active layers are replaced. The data fields are left alone,
                // which lets coreStateUnchanged test them by reference.
                _current = activation;
                _activeLayers = new[] { activation };

                var debugBeforeProjected = GetAnnotationDisplayCacheDebugSnapshot();
                var firstStopwatch = Stopwatch.StartNew();
                AddAnnotationLabelsToOverlay(overlayFrame, viewport, scaleX, offsetX, offsetY, interactive: false, includeHitTargets: false);
                firstStopwatch.Stop();

                // This snapshot is taken after the first pass and before the overlay is cleared.
                // The result reports the counters between passes from it.
                var debugBeforeHot = GetAnnotationDisplayCacheDebugSnapshot();
                var firstProjectedChildren = _featureOverlay?.Children.Count ?? 0;
                ClearFeatureOverlay();
                var hotStopwatch = Stopwatch.StartNew();
                AddAnnotationLabelsToOverlay(overlayFrame, viewport, scaleX, offsetX, offsetY, interactive: false, includeHitTargets: false);
                hotStopwatch.Stop();
                var debugHot = GetAnnotationDisplayCacheDebugSnapshot();
                var hotProjectedChildren = _featureOverlay?.Children.Count ?? 0;

                // As in the composite run, the first-pass total includes the cache stage time.
                // Here that total must also be at or under firstTargetMilliseconds.
                var firstTargetTotalMilliseconds = firstStopwatch.ElapsedMilliseconds + cacheStageMilliseconds;
                // Identity and label counts are both checked, so the test fails if a field was
                // replaced by another object, or if labels were added to the same object.
                var coreStateUnchanged = ReferenceEquals(_data, originalData)
                    && ReferenceEquals(_hitData, originalHitData)
                    && ReferenceEquals(_selectionData, originalSelectionData)
                    && (_data?.AnnotationLabels.Count ?? 0) == (originalData?.AnnotationLabels.Count ?? 0)
                    && (_hitData?.AnnotationLabels.Count ?? 0) == (originalHitData?.AnnotationLabels.Count ?? 0)
                    && (_selectionData?.AnnotationLabels.Count ?? 0) == (originalSelectionData?.AnnotationLabels.Count ?? 0);
                var ok = firstCache.Labels.Count > 0
                    && firstProjectedChildren > 0
                    && hotProjectedChildren == firstProjectedChildren
                    && coreStateUnchanged
                    && _selectedOids.Count == 0
                    && firstTargetTotalMilliseconds <= firstTargetMilliseconds
                    && hotStopwatch.ElapsedMilliseconds <= hotTargetMilliseconds;

                // File.Exists is called again when the result is built, so the reported existence
                // and size describe the cache file after the run.
                return new AnnotationLayerActivationCacheOverlaySmokeResult(
                    ok,
                    samplePath,
                    annotationLayerName,
                    scaleDenominator,
                    cachePath,
                    File.Exists(cachePath),
                    File.Exists(cachePath) ? new FileInfo(cachePath).Length : 0L,
                    cacheStageMilliseconds,
                    firstCache.Labels.Count,
                    firstTargetTotalMilliseconds,
                    hotStopwatch.ElapsedMilliseconds,
                    firstTargetMilliseconds,
                    hotTargetMilliseconds,
                    debugBeforeProjected,
                    debugBeforeHot,
                    debugHot,
                    firstProjectedChildren,
                    hotProjectedChildren,
                    coreStateUnchanged,
                    _selectedOids.Count,
                    activation.HasLayer,
                    activation.LayerMetadata != null);
            }
            finally
            {
                // The same restore as in the composite run, except that the preview image is not
                // touched, since this run never changes it.
                _data = originalData;
                _hitData = originalHitData;
                _selectionData = originalSelectionData;
                _current = originalCurrent;
                _activeLayers = originalActiveLayers;
                _selectedOids.Clear();
                foreach (var oid in originalSelectedOids)
                {
                    _selectedOids.Add(oid);
                }
                _focusedSelectionOids.Clear();
                foreach (var oid in originalFocusedSelectionOids)
                {
                    _focusedSelectionOids.Add(oid);
                }
            }
        }

        /// <summary>
        /// This run sends the labels through UpdateFeatureOverlay with core data that holds no
        /// labels. Any projected children must therefore come from the persistent annotation
        /// overlay path, not from the data object. The cache root override is redirected for the
        /// run.
        /// </summary>
        internal AnnotationPersistentOverlaySmokeResult RunAnnotationPersistentOverlaySmoke(
            string samplePath,
            string annotationLayerName,
            long scaleDenominator,
            string cacheRoot,
            long firstTargetMilliseconds,
            long hotTargetMilliseconds)
        {
            // The static cache root override is saved before the smoke root is set. The finally
            // block sets it back, so later cache lookups elsewhere use the original root again.
            var originalCacheRoot = s_annotationLabelCacheRootOverride;
            SetAnnotationLabelCacheRootForSmoke(cacheRoot);
            ResetAnnotationDisplayCacheDebugState();
            EnsureFeatureOverlay(1280d, 720d);
            ClearFeatureOverlay();

            var originalData = _data;
            var originalHitData = _hitData;
            var originalSelectionData = _selectionData;
            var originalCurrent = _current;
            var originalActiveLayers = _activeLayers;
            // The persistent overlay key and frame are also captured, because this run nulls them
            // and the finally block must put them back.
            var originalPersistentOverlayKey = _persistentAnnotationOverlayKey;
            var originalPersistentOverlayFrame = _persistentAnnotationOverlayFrame;
            var originalSelectedOids = _selectedOids.ToArray();
            var originalFocusedSelectionOids = _focusedSelectionOids.ToArray();
            try
            {
                using var session = NativeDataSourceGateway.Open(samplePath);
                var layers = session.GetLayers();
                var layer = FindSmokeLayer(layers, annotationLayerName);
                var metadata = session.GetLayerMetadata(layer.Index);
                var activation = BuildSmokeActivation(samplePath, layer, metadata, metadata.Capability);
                var descriptor = BuildAnnotationLayerDescriptor(activation, metadata);
                const double viewW = 1280d;
                const double viewH = 720d;
                var expectedKey = BuildAnnotationLabelCacheExpectedKey(samplePath, descriptor, metadata, scaleDenominator, viewW, viewH);
                // The cache path is derived from the expected key under the overridden root.
                // Checking it before the cache call records whether the run started cold.
                var cachePath = BuildAnnotationLabelCachePath(expectedKey);
                var cacheFileExistedBefore = File.Exists(cachePath);
                var firstCache = EnsureAnnotationLabelCache(cachePath, samplePath, descriptor, expectedKey, out var cacheStageMilliseconds);
                // The viewport here comes from the expected key, not from the cache metadata that
                // the other runs use.
                var viewport = new Bounds(expectedKey.ViewportMinX, expectedKey.ViewportMinY, expectedKey.ViewportMaxX, expectedKey.ViewportMaxY);
                var meterPerPixel = scaleDenominator * CssMetersPerPixelAt96Dpi;
                var scaleX = 1d / Math.Max(meterPerPixel, 0.000000001d);
                var offsetX = -viewport.MinX * scaleX;
                var offsetY = viewH + viewport.MinY * scaleX;

                var cleanCoreData = new GeometryData
                {
                    FeatureCount = 0,
                    TotalFeatureCount = metadata.FeatureCount,
                    SpatialRefName = metadata.SpatialReferenceName
                };
                cleanCoreData.Expand(metadata.Extent.MinX, metadata.Extent.MinY);
                cleanCoreData.Expand(metadata.Extent.MaxX, metadata.Extent.MaxY);
                _current = activation;
                _activeLayers = new[] { activation };
                // The same object is put into the data, hit and selection fields, so
                // cleanCoreUnchanged can check all three by reference.
                _data = cleanCoreData;
                _hitData = cleanCoreData;
                _selectionData = cleanCoreData;
                // The persistent overlay key and frame are cleared, so the first
                // UpdateFeatureOverlay call starts with neither one set.
                _persistentAnnotationOverlayKey = null;
                _persistentAnnotationOverlayFrame = null;

                var debugBeforeProjected = GetAnnotationDisplayCacheDebugSnapshot();
                var firstStopwatch = Stopwatch.StartNew();
                // UpdateFeatureOverlay is given the full transform and the viewport, and both
                // passes use identical arguments, so any difference between them comes from state
                // the control holds.
                UpdateFeatureOverlay(cleanCoreData, viewW, viewH, scaleX, offsetX, offsetY, viewport);
                firstStopwatch.Stop();
                var debugAfterProjected = GetAnnotationDisplayCacheDebugSnapshot();
                var firstProjectedChildren = _featureOverlay?.Children.Count ?? 0;

                ClearFeatureOverlay();
                var hotStopwatch = Stopwatch.StartNew();
                UpdateFeatureOverlay(cleanCoreData, viewW, viewH, scaleX, offsetX, offsetY, viewport);
                hotStopwatch.Stop();
                var debugHot = GetAnnotationDisplayCacheDebugSnapshot();
                var hotProjectedChildren = _featureOverlay?.Children.Count ?? 0;
                var cleanCoreUnchanged = ReferenceEquals(_data, cleanCoreData)
                    && ReferenceEquals(_hitData, cleanCoreData)
                    && ReferenceEquals(_selectionData, cleanCoreData)
                    && cleanCoreData.AnnotationLabels.Count == 0;

                // Unlike the activation-cache run, the first target here is compared with the
                // first-pass stopwatch alone, so the cache stage time is excluded.
                var ok = firstCache.Labels.Count > 0
                    && firstProjectedChildren > 0
                    && hotProjectedChildren == firstProjectedChildren
                    && cleanCoreUnchanged
                    && _selectedOids.Count == 0
                    && firstStopwatch.ElapsedMilliseconds <= firstTargetMilliseconds
                    && hotStopwatch.ElapsedMilliseconds <= hotTargetMilliseconds;

                return new AnnotationPersistentOverlaySmokeResult(
                    ok,
                    samplePath,
                    annotationLayerName,
                    scaleDenominator,
                    cacheRoot,
                    cachePath,
                    cacheFileExistedBefore,
                    File.Exists(cachePath),
                    File.Exists(cachePath) ? new FileInfo(cachePath).Length : 0L,
                    cacheStageMilliseconds,
                    firstCache.Labels.Count,
                    firstStopwatch.ElapsedMilliseconds,
                    hotStopwatch.ElapsedMilliseconds,
                    firstTargetMilliseconds,
                    hotTargetMilliseconds,
                    debugBeforeProjected,
                    debugAfterProjected,
                    debugHot,
                    firstProjectedChildren,
                    hotProjectedChildren,
                    cleanCoreUnchanged,
                    _selectedOids.Count);
            }
            finally
            {
                // Besides the fields that every run restores, the persistent overlay key and frame
                // and the static cache root are restored, with the root last.
                _data = originalData;
                _hitData = originalHitData;
                _selectionData = originalSelectionData;
                _current = originalCurrent;
                _activeLayers = originalActiveLayers;
                _persistentAnnotationOverlayKey = originalPersistentOverlayKey;
                _persistentAnnotationOverlayFrame = originalPersistentOverlayFrame;
                _selectedOids.Clear();
                foreach (var oid in originalSelectedOids)
                {
                    _selectedOids.Add(oid);
                }
                _focusedSelectionOids.Clear();
                foreach (var oid in originalFocusedSelectionOids)
                {
                    _focusedSelectionOids.Add(oid);
                }
                SetAnnotationLabelCacheRootForSmoke(originalCacheRoot);
            }
        }

        /// <summary>
        /// This run covers the real activation path. It loads the layer with LoadActivationAsync
        /// and then draws its data through UpdateFeatureOverlay at a requested or fitted scale,
        /// using the live viewport size.
        /// </summary>
        internal async Task<AnnotationPersistentActivationSmokeResult> RunAnnotationPersistentActivationSmokeAsync(
            string samplePath,
            string annotationLayerName,
            long requestedScaleDenominator,
            string cacheRoot,
            long firstTargetMilliseconds,
            long hotTargetMilliseconds)
        {
            // When called off the UI thread, the call re-enters itself through the dispatcher.
            // InvokeAsync of an async lambda yields a task of a task, and Unwrap gives the inner
            // result. Everything below therefore runs on the dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                return await Dispatcher
                    .InvokeAsync(() => RunAnnotationPersistentActivationSmokeAsync(
                        samplePath,
                        annotationLayerName,
                        requestedScaleDenominator,
                        cacheRoot,
                        firstTargetMilliseconds,
                        hotTargetMilliseconds))
                    .Task
                    .Unwrap();
            }

            var originalCacheRoot = s_annotationLabelCacheRootOverride;
            SetAnnotationLabelCacheRootForSmoke(cacheRoot);
            ResetAnnotationDisplayCacheDebugState();

            var originalData = _data;
            var originalHitData = _hitData;
            var originalSelectionData = _selectionData;
            var originalCurrent = _current;
            var originalActiveLayers = _activeLayers;
            var originalPersistentOverlayKey = _persistentAnnotationOverlayKey;
            var originalPersistentOverlayFrame = _persistentAnnotationOverlayFrame;
            var originalSelectedOids = _selectedOids.ToArray();
            var originalFocusedSelectionOids = _focusedSelectionOids.ToArray();

            try
            {
                // The live viewport size is used with a floor of 200 on each side, so a control
                // that has not been laid out yet still gives usable dimensions.
                var viewW = Math.Max(PreviewViewport.ActualWidth, 200d);
                var viewH = Math.Max(PreviewViewport.ActualHeight, 200d);
                using var session = NativeDataSourceGateway.Open(samplePath);
                var layers = session.GetLayers();
                var layer = FindSmokeLayer(layers, annotationLayerName);
                var metadata = session.GetLayerMetadata(layer.Index);
                var activation = BuildSmokeActivation(samplePath, layer, metadata, metadata.Capability);
                var descriptor = BuildAnnotationLayerDescriptor(activation, metadata);
                // The world extents are floored at 1e-9 so the fit divisions stay finite for a
                // point-sized layer.
                var worldW = Math.Max(metadata.Extent.MaxX - metadata.Extent.MinX, 0.000000001d);
                var worldH = Math.Max(metadata.Extent.MaxY - metadata.Extent.MinY, 0.000000001d);
                // The fit scale is the smaller of the per-axis ratios after a 48-pixel margin,
                // with at least 50 pixels kept. Example: a 1280 by 720 view and a 10000 by 5000
                // extent give 1232/10000 = 0.1232 and 672/5000 = 0.1344, so 0.1232 is used.
                var fitPixelScale = Math.Min(
                    Math.Max(viewW - 48d, 50d) / worldW,
                    Math.Max(viewH - 48d, 50d) / worldH);
                // A positive requested scale is used as given. Zero or a negative value falls back
                // to the estimate made from the fit scale.
                var scaleDenominator = requestedScaleDenominator > 0
                    ? requestedScaleDenominator
                    : EstimateScaleDenominator(fitPixelScale);
                var expectedKey = BuildAnnotationLabelCacheExpectedKey(samplePath, descriptor, metadata, scaleDenominator, viewW, viewH);
                var cachePath = BuildAnnotationLabelCachePath(expectedKey);
                var cacheFileExistedBefore = File.Exists(cachePath);
                // The cache is made ready before the load, so its stage time is reported on its
                // own and is not part of the load or pass timings.
                var cacheRead = EnsureAnnotationLabelCache(cachePath, samplePath, descriptor, expectedKey, out var cacheStageMilliseconds);

                var loadStopwatch = Stopwatch.StartNew();
                // Awaiting on the dispatcher thread brings the method back to that thread, so the
                // field reads and overlay calls after the load stay on the UI thread.
                await LoadActivationAsync(activation, progressiveFirstFrame: false);
                loadStopwatch.Stop();
                var data = _data;
                // The loaded data counts as clean when it has bounds, holds no annotation labels,
                // and is the same object as the hit data with zero labels there too. Any null
                // makes it false.
                var coreStateClean = data?.HasBounds == true
                    && data.AnnotationLabels.Count == 0
                    && _hitData?.AnnotationLabels.Count == 0
                    && ReferenceEquals(_hitData, data);

                // The viewport is built from the layer extent, the chosen scale and the live view
                // size, and the transform below is derived from it.
                var viewport = BuildScaleViewport(
                    new Bounds(metadata.Extent.MinX, metadata.Extent.MinY, metadata.Extent.MaxX, metadata.Extent.MaxY),
                    scaleDenominator,
                    viewW,
                    viewH);
                var meterPerPixel = scaleDenominator * CssMetersPerPixelAt96Dpi;
                var scaleX = 1d / Math.Max(meterPerPixel, 0.000000001d);
                var offsetX = -viewport.MinX * scaleX;
                var offsetY = viewH + viewport.MinY * scaleX;
                EnsureFeatureOverlay(viewW, viewH);
                ClearFeatureOverlay();

                var debugBeforeProjected = GetAnnotationDisplayCacheDebugSnapshot();
                var firstStopwatch = Stopwatch.StartNew();
                // If the load left no data, both passes are skipped, so the child counts stay 0
                // and ok is false.
                if (data != null)
                {
                    UpdateFeatureOverlay(data, viewW, viewH, scaleX, offsetX, offsetY, viewport);
                }
                firstStopwatch.Stop();
                var debugAfterProjected = GetAnnotationDisplayCacheDebugSnapshot();
                var firstProjectedChildren = _featureOverlay?.Children.Count ?? 0;

                ClearFeatureOverlay();
                var hotStopwatch = Stopwatch.StartNew();
                if (data != null)
                {
                    UpdateFeatureOverlay(data, viewW, viewH, scaleX, offsetX, offsetY, viewport);
                }
                hotStopwatch.Stop();
                var debugHot = GetAnnotationDisplayCacheDebugSnapshot();
                var hotProjectedChildren = _featureOverlay?.Children.Count ?? 0;

                // The load time and the first-pass time are each compared with the first target on
                // their own, not summed. The hot pass must meet the hot target.
                var ok = coreStateClean
                    && cacheRead.Labels.Count > 0
                    && firstProjectedChildren > 0
                    && hotProjectedChildren == firstProjectedChildren
                    && _selectedOids.Count == 0
                    && loadStopwatch.ElapsedMilliseconds <= firstTargetMilliseconds
                    && firstStopwatch.ElapsedMilliseconds <= firstTargetMilliseconds
                    && hotStopwatch.ElapsedMilliseconds <= hotTargetMilliseconds;

                return new AnnotationPersistentActivationSmokeResult(
                    ok,
                    samplePath,
                    annotationLayerName,
                    scaleDenominator,
                    cacheRoot,
                    cachePath,
                    cacheFileExistedBefore,
                    File.Exists(cachePath),
                    File.Exists(cachePath) ? new FileInfo(cachePath).Length : 0L,
                    cacheStageMilliseconds,
                    cacheRead.Labels.Count,
                    loadStopwatch.ElapsedMilliseconds,
                    firstStopwatch.ElapsedMilliseconds,
                    hotStopwatch.ElapsedMilliseconds,
                    firstTargetMilliseconds,
                    hotTargetMilliseconds,
                    debugBeforeProjected,
                    debugAfterProjected,
                    debugHot,
                    firstProjectedChildren,
                    hotProjectedChildren,
                    coreStateClean,
                    data?.AnnotationLabels.Count ?? -1,
                    _hitData?.AnnotationLabels.Count ?? -1,
                    _selectedOids.Count);
            }
            finally
            {
                // The restore matches the persistent overlay run. It also undoes whatever
                // LoadActivationAsync assigned to the data, current and active layer fields during
                // this run.
                _data = originalData;
                _hitData = originalHitData;
                _selectionData = originalSelectionData;
                _current = originalCurrent;
                _activeLayers = originalActiveLayers;
                _persistentAnnotationOverlayKey = originalPersistentOverlayKey;
                _persistentAnnotationOverlayFrame = originalPersistentOverlayFrame;
                _selectedOids.Clear();
                foreach (var oid in originalSelectedOids)
                {
                    _selectedOids.Add(oid);
                }
                _focusedSelectionOids.Clear();
                foreach (var oid in originalFocusedSelectionOids)
                {
                    _focusedSelectionOids.Add(oid);
                }
                SetAnnotationLabelCacheRootForSmoke(originalCacheRoot);
            }
        }
    }
}
