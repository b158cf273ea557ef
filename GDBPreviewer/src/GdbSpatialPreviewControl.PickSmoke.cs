/*
 * Self-checks for the map preview. Each one loads hand-built or source-read geometry into the
 * control, runs the control's real picking, selection, native rendering or annotation painting
 * code against it, and returns a pass flag along with the raw numbers behind it. Most checks first
 * save the shared fields they overwrite (_current, _activeLayers, _data, _hitData, _selectionData,
 * the selection sets, the projection fields) and put them back in a finally block, so the check
 * can run on a live control. Synthetic geometry always gets its oids tagged, its bounds expanded
 * and its index built before any pick call.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Infrastructure.Native;
using GDBPreviewer.Modules.FileGdb;
using GDBPreviewer.Modules.PersonalGdb;
using GDBPreviewer.Modules.Shapefile;
using Microsoft.Win32;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        /// <summary>
        /// Builds two polygon layers that both carry oid 42 at different places and checks four
        /// things: a click inside the second square resolves to layer id 1 and the second
        /// activation, the presented-frame pick agrees, the topmost order puts the second layer
        /// first, selection bounds are split per layer, and the selection snapshot reports the
        /// second layer. Because the oid is duplicated, only the layer id can tell the two features
        /// apart.
        /// </summary>
        internal MultiLayerPickRoutingSmokeResult RunMultiLayerPickRoutingSmoke()
        {
            // The selected oids are copied to an array because the finally block clears the live
            // set before refilling it.
            var previousCurrent = _current;
            var previousSelectionActivation = _selectionActivation;
            var previousLayers = _activeLayers;
            var previousData = _data;
            var previousHitData = _hitData;
            var previousSelectionData = _selectionData;
            var previousSelectedOid = _selectedOid;
            var previousSelectedOids = _selectedOids.ToArray();

            // Both activations share layer index 0, geometry kind and data source kind. They
            // differ only in path and layer name, so a pick cannot be routed correctly by layer
            // index alone.
            var first = new LayerActivationEventArgs(
                "multi-pick-first.shp",
                0,
                "first",
                "polygon",
                PreviewerGeometryKind.Polygon,
                1,
                null,
                DataSourceKind.Shapefile);
            var second = new LayerActivationEventArgs(
                "multi-pick-second.shp",
                0,
                "second",
                "polygon",
                PreviewerGeometryKind.Polygon,
                1,
                null,
                DataSourceKind.Shapefile);
            // Both squares are tagged with the same oid 42. This duplicate is what forces the
            // routing to depend on the layer id.
            var firstGeometry = BuildPickRoutingSmokePolygon(0, 0, 10, 10, 42);
            var secondGeometry = BuildPickRoutingSmokePolygon(100, 100, 110, 110, 42);
            var viewportGeometry = new GeometryData();
            // The third argument becomes the layer id stored with each feature. The checks below
            // rely on this mapping: second square to layer 1, first square to layer 0. The merged
            // geometry is indexed only after both parts are appended.
            AppendGeometryData(viewportGeometry, firstGeometry, 0);
            AppendGeometryData(viewportGeometry, secondGeometry, 1);
            viewportGeometry.BuildIndex(CancellationToken.None);

            try
            {
                // _current points at the first layer even though the click lands in the second
                // square, so a pick that just fell back to the current layer would fail indexedOk.
                _current = first;
                _activeLayers = new[] { first, second };
                _data = viewportGeometry;
                _hitData = viewportGeometry;
                _selectionData = null;
                // The viewport 104..106 surrounds the click point (105,105). It lies inside the
                // second square (100..110) and far from the first square (0..10).
                var viewport = new Bounds(104, 104, 106, 106);
                var indexedPick = TryPickOid(viewportGeometry, viewport, 105, 105, 1.0);
                var indexedActivation = ResolvePickActivation(indexedPick.LayerId);
                var presentedPick = TryPickPresentedFrame(viewportGeometry, _activeLayers, _current, viewport, 105, 105, 1.0);
                // The second layer comes later in _activeLayers and is expected first in this
                // list. The check requires exactly two entries with the second layer at index 0.
                var presentedLayers = GetSourcePickLayersTopmost();
                var selectedIdentity = new HashSet<long> { 42 };
                // The same oid set {42} is asked for once per layer id. The first call must return
                // bounds starting at x 0, and the second must return 100..110, which proves the
                // layerId filter separates the duplicate oid.
                var firstSelected = TryGetSelectedBounds(viewportGeometry, selectedIdentity, out var firstBounds, layerId: 0);
                var secondSelected = TryGetSelectedBounds(viewportGeometry, selectedIdentity, out var secondBounds, layerId: 1);
                // Selection state is set up the way a pick into the second layer would leave it,
                // so that the snapshot must report oid 42 together with the second activation.
                _selectionActivation = indexedActivation;
                _selectedOids.Clear();
                _selectedOids.Add(42);
                _selectedOid = 42;
                var selectionSnapshot = GetSpatialSelectionSnapshot();

                var indexedOk = indexedPick.Oid == 42
                    && indexedPick.LayerId == 1
                    && IsSameLayer(indexedActivation, second)
                    && presentedPick.Oid == 42
                    && IsSameLayer(presentedPick.Activation, second);
                var topmostOk = presentedLayers.Count == 2 && IsSameLayer(presentedLayers[0], second);
                // The corners are whole numbers stored as float, so they come back exactly, and a
                // 1e-9 tolerance only absorbs the float-to-double conversion.
                var boundsOk = firstSelected && secondSelected
                    && Math.Abs(firstBounds.MinX) < 1e-9
                    && Math.Abs(secondBounds.MinX - 100) < 1e-9
                    && Math.Abs(secondBounds.MaxX - 110) < 1e-9;
                var selectionSnapshotOk = selectionSnapshot.Oids.SequenceEqual(new long[] { 42 })
                    && IsSameLayer(selectionSnapshot.Activation, second);

                // The first argument is the overall pass. After it come the per-part flags, the
                // layer id that was picked, and the selection layer's name, which is an empty
                // string when the snapshot has no activation.
                return new MultiLayerPickRoutingSmokeResult(
                    indexedOk && topmostOk && boundsOk && selectionSnapshotOk,
                    indexedOk,
                    topmostOk,
                    boundsOk,
                    selectionSnapshotOk,
                    indexedPick.LayerId,
                    selectionSnapshot.Activation?.LayerName ?? string.Empty);
            }
            finally
            {
                // Restoring happens on every exit, including exceptions, so the check leaves the
                // control's layers, data and selection as it found them.
                _current = previousCurrent;
                _selectionActivation = previousSelectionActivation;
                _activeLayers = previousLayers;
                _data = previousData;
                _hitData = previousHitData;
                _selectionData = previousSelectionData;
                _selectedOid = previousSelectedOid;
                _selectedOids.Clear();
                foreach (var oid in previousSelectedOids)
                    _selectedOids.Add(oid);
            }
        }

        /// <summary>
        /// Makes a one-feature geometry holding a closed rectangular ring; the first corner is
        /// repeated at the end. The coordinates are narrowed to float. The feature is tagged with
        /// the given oid, its bounds are grown to the two corners, and it is indexed so the result
        /// can be picked or appended as is.
        /// </summary>
        private static GeometryData BuildPickRoutingSmokePolygon(double minX, double minY, double maxX, double maxY, long oid)
        {
            var g = new GeometryData { FeatureCount = 1 };
            g.PolygonParts.Add(new List<PointF>
            {
                new PointF((float)minX, (float)minY),
                new PointF((float)maxX, (float)minY),
                new PointF((float)maxX, (float)maxY),
                new PointF((float)minX, (float)maxY),
                new PointF((float)minX, (float)minY)
            });
            g.TagFeature(oid);
            g.Expand(minX, minY);
            g.Expand(maxX, maxY);
            g.BuildIndex(CancellationToken.None);
            return g;
        }

        /// <summary>
        /// Checks picking against real source data. It takes the target layer's first feature,
        /// finds a point inside it, and requires that the target layer returns that feature's oid
        /// at the point while firstLayer returns no oid there. Any exception is turned into a
        /// failed result carrying the exception message.
        /// </summary>
        internal RealMultiLayerSourcePickSmokeResult RunRealMultiLayerSourcePickSmoke(
            LayerActivationEventArgs firstLayer,
            LayerActivationEventArgs targetLayer)
        {
            try
            {
                // The session is disposed when the try block exits, whether the check passes,
                // fails early or throws.
                using var session = PreviewerRuntime.Kernel.Open(targetLayer.GdbPath!);
                // Asks the session for the target layer's first feature. An empty result fails the
                // check because there is nothing to aim at.
                var firstFeature = ((IDataSourceReadSession)session).ReadFeatures(targetLayer.LayerIndex, 0, true, 1);
                if (firstFeature.Count == 0)
                    return RealMultiLayerSourcePickSmokeResult.Failed("目标图层没有可测试要素。");

                var targetOid = firstFeature[0].Fid;
                // Reads that one oid back as preview geometry and indexes it, so the test point
                // comes from the feature's own rings.
                var targetFrame = ReadSelectedFeatures(targetLayer, new long[] { targetOid }, CancellationToken.None);
                targetFrame.BuildIndex(CancellationToken.None);
                // Fails for layers with no ring of three or more points, for example point or line
                // layers, or when no candidate point lands inside a ring.
                if (!TryFindPolygonInteriorPoint(targetFrame, out var mapX, out var mapY, out var tolerance))
                    return RealMultiLayerSourcePickSmokeResult.Failed("无法计算目标面要素的内部测试点。");

                // The viewport is a square of side 2 × tolerance centred on the test point. For
                // tolerance 0.025 at (5,5) it spans 4.975..5.025.
                var viewport = new Bounds(mapX - tolerance, mapY - tolerance, mapX + tolerance, mapY + tolerance);
                // Native hit testing is tried first. If it reports not ready or returns no oid,
                // the managed pick over geometry read for the viewport fills in the answer.
                // nativeTargetReady is reported on its own, so a pass that relied on the fallback
                // can still be seen.
                var nativeTargetReady = TryNativeHitTestPoint(
                    targetLayer,
                    mapX,
                    mapY,
                    tolerance,
                    out var sourcePickOid);
                if (!nativeTargetReady || sourcePickOid is null)
                    sourcePickOid = TryPickOid(ReadPickGeometry(targetLayer, viewport), viewport, mapX, mapY, tolerance).Oid;

                // The first layer goes through the same native-then-managed order. A null here
                // means no feature of that layer was found at the point.
                if (!TryNativeHitTestPoint(firstLayer, mapX, mapY, tolerance, out var firstPickOid) || firstPickOid is null)
                    firstPickOid = TryPickOid(ReadPickGeometry(firstLayer, viewport), viewport, mapX, mapY, tolerance).Oid;

                // sourcePickOid is nullable, so a missing pick compares unequal to targetOid and
                // sourceOk becomes false.
                var sourceOk = sourcePickOid == targetOid;
                var uncertain = firstPickOid is null;
                return new RealMultiLayerSourcePickSmokeResult(
                    sourceOk && uncertain,
                    sourceOk,
                    uncertain,
                    nativeTargetReady,
                    targetOid,
                    sourcePickOid,
                    firstPickOid,
                    mapX,
                    mapY,
                    string.Empty);
            }
            catch (Exception ex)
            {
                return RealMultiLayerSourcePickSmokeResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Single-layer version of the source check that goes only through the presented-frame
        /// pick. The frame holds just the target feature, and the pick must return its oid with the
        /// same activation. It has no catch, so exceptions reach the caller; the session is still
        /// disposed by the using.
        /// </summary>
        internal bool RunRealPresentedFramePickFallbackSmoke(LayerActivationEventArgs activation)
        {
            using var session = PreviewerRuntime.Kernel.Open(activation.GdbPath!);
            var firstFeature = ((IDataSourceReadSession)session).ReadFeatures(activation.LayerIndex, 0, true, 1);
            if (firstFeature.Count == 0)
                return false;

            var targetOid = firstFeature[0].Fid;
            var frame = ReadSelectedFeatures(activation, new[] { targetOid }, CancellationToken.None);
            frame.BuildIndex(CancellationToken.None);
            if (!TryFindPolygonInteriorPoint(frame, out var mapX, out var mapY, out var tolerance))
                return false;

            var viewport = new Bounds(mapX - tolerance, mapY - tolerance, mapX + tolerance, mapY + tolerance);
            var pick = TryPickPresentedFrame(
                frame,
                new[] { activation },
                activation,
                viewport,
                mapX,
                mapY,
                tolerance);
            return pick.Oid == targetOid && IsSameLayer(pick.Activation, activation);
        }

        /// <summary>
        /// Scans the rings in order and returns the first point found inside one of them. For each
        /// ring with three or more points it tries, in order, the bounding-box centre, the vertex
        /// average, and then a 4×4 grid. Tolerance is 0.25% of the ring's shorter bounding side.
        /// For a 0..10 square the tolerance is 0.025 and the centre (5,5) passes at once. On total
        /// failure every output is zero.
        /// </summary>
        private static bool TryFindPolygonInteriorPoint(GeometryData frame, out double mapX, out double mapY, out double tolerance)
        {
            foreach (var polygon in frame.PolygonParts)
            {
                // Rings with fewer than three points enclose no area, so they are skipped.
                if (polygon.Count < 3)
                    continue;

                var minX = polygon.Min(point => point.X);
                var minY = polygon.Min(point => point.Y);
                var maxX = polygon.Max(point => point.X);
                var maxY = polygon.Max(point => point.Y);
                // The 1e-9 floor keeps width and height positive for a ring that collapses to a
                // line, so the tolerance and grid steps are never zero.
                var width = Math.Max(maxX - minX, 1e-9);
                var height = Math.Max(maxY - minY, 1e-9);
                tolerance = Math.Max(Math.Min(width, height) * 0.0025, 1e-9);

                // The centre and the vertex average can both fall outside a concave ring, for
                // instance in the notch of an L shape. That is why the grid points follow as
                // further candidates.
                var candidates = new List<(double X, double Y)>
                {
                    ((minX + maxX) * 0.5, (minY + maxY) * 0.5),
                    (polygon.Average(point => point.X), polygon.Average(point => point.Y))
                };

                // The grid takes x and y at 1/5, 2/5, 3/5 and 4/5 of the box, giving 16 points
                // that stay clear of the box edges. For a 0..10 box these are 2, 4, 6 and 8 on
                // each axis.
                for (var yi = 1; yi <= 4; yi++)
                    for (var xi = 1; xi <= 4; xi++)
                        candidates.Add((minX + width * xi / 5.0, minY + height * yi / 5.0));

                foreach (var candidate in candidates)
                {
                    // Each candidate is tested against this ring alone; other rings of the same
                    // feature are not consulted.
                    if (PointInPolygon(candidate.X, candidate.Y, polygon))
                    {
                        mapX = candidate.X;
                        mapY = candidate.Y;
                        return true;
                    }
                }
            }

            // No ring produced an inside point. The outputs are zeroed because out parameters must
            // be assigned.
            mapX = 0;
            mapY = 0;
            tolerance = 0;
            return false;
        }

        /// <summary>
        /// Checks that one layer can be drawn by the native raster renderer. It builds the layer's
        /// native extent frame and makes the layer the only active one. It then asks which layers
        /// are eligible and checks the spatial-reference comparison both ways. Next it fits the
        /// extent into a 1280×720 frame, renders it natively and validates the frame. Native
        /// sessions are cleared and the four swapped fields restored on every exit.
        /// </summary>
        internal NativeRasterEligibilitySmokeResult RunNativeRasterEligibilitySmoke(LayerActivationEventArgs activation)
        {
            var previousCurrent = _current;
            var previousLayers = _activeLayers;
            var previousSingleOid = _singleOid;
            var previousSelectionOnly = _selectionOnlyPreviewMode;
            try
            {
                // The extent frame is created before any field is swapped. If this call throws,
                // the finally block still clears sessions and restores the untouched fields.
                var extentFrame = CreateNativeExtentFrame(activation);
                _current = activation;
                _activeLayers = new[] { activation };
                // No single-oid filter and no selection-only mode, so eligibility is judged for a
                // full-layer view.
                _singleOid = null;
                _selectionOnlyPreviewMode = false;
                var eligibleLayers = GetNativeRasterLayers(extentFrame, out var reason);
                // Two spellings of the same Web Mercator name must compare as equivalent.
                var compatible = AreNativeSpatialReferencesEquivalent(
                    "WGS_1984_Web_Mercator_Auxiliary_Sphere",
                    "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)");
                // These two names carry different EPSG codes and must compare as not equivalent,
                // hence the negation.
                var rejectsZeroIdentifierMismatch = !AreNativeSpatialReferencesEquivalent(
                    "GCS_WGS_1984 (EPSG:4326)",
                    "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)");

                // Fit-to-extent transform. The scale is the smaller of the two pixels-per-unit
                // ratios so the whole extent fits, the offsets centre it, and Y is flipped. For an
                // extent of 0..2000 by 0..1000: scale = min(0.64, 0.72) = 0.64, offsetX = 0, and
                // offsetY = (720 − 640) / 2 + 1000 × 0.64 = 680.
                var sourceWidth = Math.Max(extentFrame.MaxX - extentFrame.MinX, 0.000000001);
                var sourceHeight = Math.Max(extentFrame.MaxY - extentFrame.MinY, 0.000000001);
                const double renderWidth = 1280;
                const double renderHeight = 720;
                var usableWidth = Math.Max(renderWidth, 1);
                var usableHeight = Math.Max(renderHeight, 1);
                var scale = Math.Min(usableWidth / sourceWidth, usableHeight / sourceHeight);
                var offsetX = (renderWidth - (sourceWidth * scale)) / 2 - (extentFrame.MinX * scale);
                var offsetY = ((renderHeight - (sourceHeight * scale)) / 2) + (extentFrame.MaxY * scale);
                // This inverts pixelX = mapX × scale + offsetX and pixelY = offsetY − mapY × scale
                // at the frame corners. In the example above the viewport is 0..2000 by
                // −62.5..1062.5, which is the extent padded vertically to the frame's aspect
                // ratio.
                var viewport = new Bounds(-offsetX / scale, (offsetY - renderHeight) / scale, (renderWidth - offsetX) / scale, offsetY / scale);
                var frame = NativePreviewFrameResult.Unavailable;
                bool requestBuilt;
                bool rendered;
                string gridReason;
                bool gridReady;
                // Building the request and rendering it happen under a single hold of
                // _nativeSessionLock, so no other use of the native session can come between them.
                // The builder is only called here while the lock is held.
                lock (_nativeSessionLock)
                {
                    // acceptNativeRasterOnly lets layers whose extent frame is marked
                    // native-raster-only through to the request.
                    requestBuilt = TryBuildNativeV4ViewportRequestLocked(
                        eligibleLayers,
                        viewport,
                        scale,
                        1280,
                        720,
                        false,
                        false,
                        Environment.TickCount,
                        IsPolygonLayer(activation),
                        acceptNativeRasterOnly: true,
                        out var request);
                    // Rendering is attempted only when a request was built. Otherwise frame stays
                    // NativePreviewFrameResult.Unavailable.
                    rendered = requestBuilt
                        && GdbPreviewNative.TryRenderViewportFrameV5(ref request, ref frame);
                }
                // gridReason is assigned only if the completeness check actually runs. The &&
                // chain skips it after a failed render, so it starts empty here.
                gridReason = string.Empty;
                gridReady = rendered && frame.Succeeded && IsValidFinalNativeFrame(frame)
                    && IsNativeFrameCompleteForPresentation(
                        extentFrame,
                        eligibleLayers,
                        frame,
                        scale,
                        offsetX,
                        offsetY,
                        renderWidth,
                        renderHeight,
                        out gridReason)
                    && frame.GridFactsAccepted;

                // The overall pass needs all of the following: a native library, a
                // native-raster-only extent with bounds, both reference checks, exactly one
                // eligible layer with a blank reason, a built request, and a successful render
                // that drew features and wrote pixels. Grid readiness is required too. The other
                // fields expose each fact, including rendered versus expected pixel boxes and grid
                // sample counts, so a failure can be diagnosed.
                return new NativeRasterEligibilitySmokeResult(
                    GdbPreviewNative.IsAvailable
                        && extentFrame.NativeRasterOnly
                        && extentFrame.HasBounds
                        && compatible
                        && rejectsZeroIdentifierMismatch
                        && eligibleLayers.Count == 1
                        && string.IsNullOrWhiteSpace(reason)
                        && requestBuilt
                        && rendered && frame.Succeeded && frame.DrawnFeatures > 0 && frame.WrittenPixels > 0
                        && gridReady,
                    GdbPreviewNative.IsAvailable,
                    extentFrame.HasBounds,
                    extentFrame.SourceSpatialRefName,
                    extentFrame.ViewSpatialRefName,
                    compatible,
                    rejectsZeroIdentifierMismatch,
                    eligibleLayers.Count,
                    reason,
                    requestBuilt,
                    rendered && frame.Succeeded,
                    frame.DrawnFeatures,
                    frame.WrittenPixels,
                    frame.RenderedPixelMinX,
                    frame.RenderedPixelMinY,
                    frame.RenderedPixelMaxX,
                    frame.RenderedPixelMaxY,
                    frame.ExpectedPixelMinX,
                    frame.ExpectedPixelMinY,
                    frame.ExpectedPixelMaxX,
                    frame.ExpectedPixelMaxY,
                    frame.ElapsedMilliseconds,
                    frame.GridSamplesChecked,
                    frame.GridSamplesFailed,
                    frame.GridFactsAccepted,
                    gridReady,
                    gridReason);
            }
            finally
            {
                // Native sessions are dropped on every exit, including after exceptions, before
                // the layer fields are restored.
                ClearNativeSessions();
                _current = previousCurrent;
                _activeLayers = previousLayers;
                _singleOid = previousSingleOid;
                _selectionOnlyPreviewMode = previousSelectionOnly;
            }
        }

        /// <summary>
        /// Paints the same three annotation labels twice. The first paint must miss the display
        /// cache and store one entry, and the second must hit it. Both paints must add the same
        /// number of overlay children, the label count in _data and _hitData must not change, and
        /// nothing may end up selected.
        /// </summary>
        internal AnnotationDisplayCacheDebugSmokeResult RunAnnotationDisplayCacheDebugSmoke()
        {
            // The overlay is sized 400×240 and emptied, and the cache counters are reset, so every
            // delta below starts from a known state.
            EnsureFeatureOverlay(400, 240);
            ClearFeatureOverlay();
            ResetAnnotationDisplayCacheDebugState();

            // FeatureCount 3 matches the three labels, and the two Expand calls give bounds of
            // 0..100 on both axes.
            var geometry = new GeometryData { FeatureCount = 3 };
            geometry.AnnotationLabels.Add(new AnnotationLabel(10, 10, "A", 101, 0, 12, "Arial", false, false, false));
            geometry.AnnotationLabels.Add(new AnnotationLabel(35, 28, "B", 102, 0, 12, "Arial", false, false, false));
            geometry.AnnotationLabels.Add(new AnnotationLabel(70, 65, "C", 103, 0, 12, "Arial", false, false, false));
            geometry.Expand(0, 0);
            geometry.Expand(100, 100);

            var previousData = _data;
            var previousHitData = _hitData;
            try
            {
                _data = geometry;
                _hitData = geometry;

                // The baseline snapshot is taken after the geometry is assigned, so its annotation
                // counts already include these three labels.
                var initial = GetAnnotationDisplayCacheDebugSnapshot();
                var viewport = new Bounds(0, 0, 100, 100);
                var pixelsPerMapUnit = 2.0;
                var offsetX = 0.0;
                var offsetY = 240.0;

                AddAnnotationLabelsToOverlay(geometry, viewport, pixelsPerMapUnit, offsetX, offsetY, false, false);
                var afterFirstPaint = GetAnnotationDisplayCacheDebugSnapshot();
                // A missing overlay counts as zero children, which fails the firstTempCount > 0
                // condition.
                var firstTempCount = _featureOverlay?.Children.Count ?? 0;

                // Clearing the overlay removes the painted visuals but not the cache, so the second
                // paint has to be served from the cache.
                ClearFeatureOverlay();
                AddAnnotationLabelsToOverlay(geometry, viewport, pixelsPerMapUnit, offsetX, offsetY, false, false);
                var afterSecondPaint = GetAnnotationDisplayCacheDebugSnapshot();
                var secondTempCount = _featureOverlay?.Children.Count ?? 0;

                // ReferenceEquals proves the field still points at the same object, and the unchanged
                // count proves no labels were added to it by painting.
                var hitDataUntouched = ReferenceEquals(_hitData, geometry)
                    && afterSecondPaint.HitDataAnnotationCount == initial.HitDataAnnotationCount;
                var dataUntouched = ReferenceEquals(_data, geometry)
                    && afterSecondPaint.DataAnnotationCount == initial.DataAnnotationCount;
                // The deltas are exact: one miss, one store, one hit, and a single cache entry. A
                // second miss or a second entry would mean the repaint did not reuse the cached
                // labels.
                var ok = afterFirstPaint.Misses == initial.Misses + 1
                    && afterFirstPaint.Stores == initial.Stores + 1
                    && afterSecondPaint.Hits == afterFirstPaint.Hits + 1
                    && afterSecondPaint.EntryCount == 1
                    && firstTempCount > 0
                    && secondTempCount == firstTempCount
                    && hitDataUntouched
                    && dataUntouched
                    && _selectedOids.Count == 0;

                return new AnnotationDisplayCacheDebugSmokeResult(
                    ok,
                    initial,
                    afterFirstPaint,
                    afterSecondPaint,
                    firstTempCount,
                    secondTempCount,
                    hitDataUntouched,
                    dataUntouched,
                    _selectedOids.Count);
            }
            finally
            {
                _data = previousData;
                _hitData = previousHitData;
            }
        }

        /// <summary>
        /// Keeps a real point feature (oid 7 at 10,10) separate from a display-only label (oid 999
        /// at 80,80). Only the label geometry is painted. The real geometry must stay in every data
        /// field, and the fact-chain snapshot must be the same before and after painting. A pick at
        /// the label must find nothing and not be uncertain, a pick at the point must find 7, and
        /// selection bounds must exist for 7 but not for 999.
        /// </summary>
        internal AnnotationDisplayCacheFactChainSmokeResult RunAnnotationDisplayCacheFactChainSmoke()
        {
            EnsureFeatureOverlay(400, 240);
            ClearFeatureOverlay();
            ResetAnnotationDisplayCacheDebugState();

            // Points, PointOids and PointLayerIds are parallel lists, so each one gets exactly one
            // entry for the single point.
            var realGeometry = new GeometryData { FeatureCount = 1 };
            realGeometry.Points.Add(new PointF(10, 10));
            realGeometry.PointOids.Add(7);
            realGeometry.PointLayerIds.Add(0);
            realGeometry.Expand(0, 0);
            realGeometry.Expand(100, 100);
            realGeometry.BuildIndex(CancellationToken.None);

            // The label geometry is never indexed or assigned to a data field. It reaches only the
            // painter, which is exactly the isolation being checked.
            var annotationGeometry = new GeometryData { FeatureCount = 1 };
            annotationGeometry.AnnotationLabels.Add(new AnnotationLabel(80, 80, "DISPLAY-ONLY", 999, 0, 12, "Arial", false, false, false));
            annotationGeometry.Expand(0, 0);
            annotationGeometry.Expand(100, 100);

            var previousData = _data;
            var previousHitData = _hitData;
            var previousSelectionData = _selectionData;
            var previousSelected = _selectedOids.ToArray();
            var previousFocused = _focusedSelectionOids.ToArray();
            try
            {
                _data = realGeometry;
                _hitData = realGeometry;
                _selectionData = realGeometry;
                _selectedOids.Clear();
                _focusedSelectionOids.Clear();

                var initial = GetAnnotationDisplayCacheDebugSnapshot();
                // The fact snapshot is taken before painting and compared with facts2 by Equals
                // after the second paint.
                var facts0 = CaptureFactChainSnapshot();

                var viewport = new Bounds(0, 0, 100, 100);
                var pixelsPerMapUnit = 2.0;
                var offsetX = 0.0;
                var offsetY = 240.0;

                AddAnnotationLabelsToOverlay(annotationGeometry, viewport, pixelsPerMapUnit, offsetX, offsetY, false, false);
                var afterFirstPaint = GetAnnotationDisplayCacheDebugSnapshot();
                var firstTempCount = _featureOverlay?.Children.Count ?? 0;

                ClearFeatureOverlay();
                AddAnnotationLabelsToOverlay(annotationGeometry, viewport, pixelsPerMapUnit, offsetX, offsetY, false, false);
                var afterSecondPaint = GetAnnotationDisplayCacheDebugSnapshot();
                var secondTempCount = _featureOverlay?.Children.Count ?? 0;
                var facts2 = CaptureFactChainSnapshot();

                // Oid 7 is selected and focused before the pick calls, so they run with a live
                // selection while the label's oid 999 stays unselected.
                _selectedOids.Add(7);
                _focusedSelectionOids.Add(7);
                // A tolerance of 2 map units makes the label box 78..82, far from the only real
                // feature at (10,10), so a hit there could only come from the label.
                const double tolerance = 2.0;
                var annotationPick = TryPickOid(
                    realGeometry,
                    new Bounds(80 - tolerance, 80 - tolerance, 80 + tolerance, 80 + tolerance),
                    80,
                    80,
                    tolerance);
                var realPick = TryPickOid(
                    realGeometry,
                    new Bounds(10 - tolerance, 10 - tolerance, 10 + tolerance, 10 + tolerance),
                    10,
                    10,
                    tolerance);
                var realSelectionBounds = TryGetSelectedBounds(
                    realGeometry,
                    new HashSet<long> { 7 },
                    out _);
                // Negated: this passes only when oid 999 has no bounds in the real geometry,
                // meaning the label's oid never entered it.
                var rejectedSelectionBounds = !TryGetSelectedBounds(
                    realGeometry,
                    new HashSet<long> { 999 },
                    out _);

                var factsUnchanged = facts0.Equals(facts2);
                var ok = afterFirstPaint.Misses == initial.Misses + 1
                    && afterFirstPaint.Stores == initial.Stores + 1
                    && afterSecondPaint.Hits == afterFirstPaint.Hits + 1
                    && afterSecondPaint.EntryCount == 1
                    && firstTempCount > 0
                    && secondTempCount == firstTempCount
                    && factsUnchanged
                    && ReferenceEquals(_data, realGeometry)
                    && ReferenceEquals(_hitData, realGeometry)
                    && ReferenceEquals(_selectionData, realGeometry)
                    && annotationPick.Oid is null
                    && !annotationPick.Uncertain
                    && realPick.Oid == 7
                    && realSelectionBounds
                    && rejectedSelectionBounds;

                return new AnnotationDisplayCacheFactChainSmokeResult(
                    ok,
                    initial,
                    afterFirstPaint,
                    afterSecondPaint,
                    facts0,
                    facts2,
                    firstTempCount,
                    secondTempCount,
                    annotationPick.Oid,
                    annotationPick.Uncertain,
                    realPick.Oid,
                    realSelectionBounds,
                    rejectedSelectionBounds);
            }
            finally
            {
                // Restores the data fields and both oid sets on every exit. The sets are refilled
                // from the saved copies.
                _data = previousData;
                _hitData = previousHitData;
                _selectionData = previousSelectionData;
                _selectedOids.Clear();
                foreach (var oid in previousSelected)
                    _selectedOids.Add(oid);
                _focusedSelectionOids.Clear();
                foreach (var oid in previousFocused)
                    _focusedSelectionOids.Add(oid);
            }
        }

        /// <summary>
        /// Runs the same label/point isolation through PerformHitTest, the screen-point path, while
        /// counting FeaturePicked and SpatialSelectionChanged. A click on the label must raise
        /// neither event and leave the selection empty. A click on the point must raise each event
        /// exactly once, with oid 7.
        /// </summary>
        internal AnnotationDisplayCacheEventIsolationSmokeResult RunAnnotationDisplayCacheEventIsolationSmoke()
        {
            // Handler state lives in its own object so the same delegates can be detached in
            // finally.
            var eventState = new SmokeEventState();
            EnsureFeatureOverlay(400, 240);
            ClearFeatureOverlay();
            ResetAnnotationDisplayCacheDebugState();

            var realGeometry = new GeometryData { FeatureCount = 1 };
            realGeometry.Points.Add(new PointF(10, 10));
            realGeometry.PointOids.Add(7);
            realGeometry.PointLayerIds.Add(0);
            realGeometry.Expand(0, 0);
            realGeometry.Expand(100, 100);
            realGeometry.BuildIndex(CancellationToken.None);

            var annotationGeometry = new GeometryData { FeatureCount = 1 };
            annotationGeometry.AnnotationLabels.Add(new AnnotationLabel(80, 80, "DISPLAY-ONLY", 999, 0, 12, "Arial", false, false, false));
            annotationGeometry.Expand(0, 0);
            annotationGeometry.Expand(100, 100);

            var previousActivation = _current;
            var previousData = _data;
            var previousHitData = _hitData;
            var previousSelectionData = _selectionData;
            // PerformHitTest reads the projection fields, so they are saved along with the data
            // and selection before being overridden.
            var previousProjReady = _projReady;
            var previousScale = _projScale;
            var previousOffsetX = _projOffsetX;
            var previousOffsetY = _projOffsetY;
            var previousCanvasHeight = _projCanvasHeight;
            var previousSelected = _selectedOids.ToArray();
            var previousFocused = _focusedSelectionOids.ToArray();
            var previousSelectedOid = _selectedOid;

            eventState.featurePickedCount = 0;
            eventState.lastPickedOid = null;
            eventState.spatialSelectionChangedCount = 0;
            eventState.lastSelectionOids = Array.Empty<long>();
            // The handlers are attached before the try, so the finally block always detaches them.
            FeaturePicked += eventState.OnFeaturePicked;
            SpatialSelectionChanged += eventState.OnSelectionChanged;

            try
            {
                _current = LayerActivationEventArgs.Empty;
                _data = realGeometry;
                _hitData = realGeometry;
                _selectionData = realGeometry;
                _selectedOid = null;
                _selectedOids.Clear();
                _focusedSelectionOids.Clear();
                // The projection uses scale 2, offsets (0, 240) and canvas height 240, the same
                // values passed to the painter, so a click aimed at map (80,80) lands where the
                // label was drawn.
                _projReady = true;
                _projScale = 2.0;
                _projOffsetX = 0;
                _projOffsetY = 240;
                _projCanvasHeight = 240;

                var initial = GetAnnotationDisplayCacheDebugSnapshot();
                var viewport = new Bounds(0, 0, 100, 100);
                const double pixelsPerMapUnit = 2.0;
                const double offsetX = 0.0;
                const double offsetY = 240.0;

                AddAnnotationLabelsToOverlay(annotationGeometry, viewport, pixelsPerMapUnit, offsetX, offsetY, false, false);
                var afterFirstPaint = GetAnnotationDisplayCacheDebugSnapshot();
                ClearFeatureOverlay();
                AddAnnotationLabelsToOverlay(annotationGeometry, viewport, pixelsPerMapUnit, offsetX, offsetY, false, false);
                var afterSecondPaint = GetAnnotationDisplayCacheDebugSnapshot();

                var featurePickedBefore = eventState.featurePickedCount;
                var selectionChangedBefore = eventState.spatialSelectionChangedCount;
                // Screen point = (x × scale + offsetX, offsetY − y × scale). Map (80,80) becomes
                // pixel (160,80), and map (10,10) on the next click becomes (20,220).
                PerformHitTest(new Point((80 * _projScale) + _projOffsetX, _projOffsetY - (80 * _projScale)));
                var featurePickedAfterBlank = eventState.featurePickedCount;
                var selectionChangedAfterBlank = eventState.spatialSelectionChangedCount;
                // Checked at zero in ok: the blank click must not select anything, the label's oid
                // included.
                var selectedCountAfterAnnotation = _selectedOids.Count;

                PerformHitTest(new Point((10 * _projScale) + _projOffsetX, _projOffsetY - (10 * _projScale)));
                var featurePickedAfterRealPick = eventState.featurePickedCount;
                var selectionChangedAfterRealPick = eventState.spatialSelectionChangedCount;
                // After the real click, oid 7 must be selected and the label's oid 999 must not.
                var selected7 = _selectedOids.Contains(7);
                var selected999 = _selectedOids.Contains(999);

                var ok = afterFirstPaint.Misses == initial.Misses + 1
                    && afterFirstPaint.Stores == initial.Stores + 1
                    && afterSecondPaint.Hits == afterFirstPaint.Hits + 1
                    && afterSecondPaint.EntryCount == 1
                    && featurePickedAfterBlank == featurePickedBefore
                    && selectionChangedAfterBlank == selectionChangedBefore
                    && selectedCountAfterAnnotation == 0
                    && featurePickedAfterRealPick == featurePickedAfterBlank + 1
                    && selectionChangedAfterRealPick == selectionChangedAfterBlank + 1
                    && eventState.lastPickedOid == 7
                    && eventState.lastSelectionOids.Count == 1
                    && eventState.lastSelectionOids[0] == 7
                    && selected7
                    && !selected999;

                // Event counts are reported as deltas around each click rather than as running
                // totals.
                return new AnnotationDisplayCacheEventIsolationSmokeResult(
                    ok,
                    initial,
                    afterFirstPaint,
                    afterSecondPaint,
                    featurePickedAfterBlank - featurePickedBefore,
                    selectionChangedAfterBlank - selectionChangedBefore,
                    selectedCountAfterAnnotation,
                    featurePickedAfterRealPick - featurePickedAfterBlank,
                    selectionChangedAfterRealPick - selectionChangedAfterBlank,
                    eventState.lastPickedOid,
                    eventState.lastSelectionOids.Count,
                    selected7,
                    selected999);
            }
            finally
            {
                // Handlers are detached first so the control holds no reference to this state
                // object after the check.
                FeaturePicked -= eventState.OnFeaturePicked;
                SpatialSelectionChanged -= eventState.OnSelectionChanged;
                _current = previousActivation;
                _data = previousData;
                _hitData = previousHitData;
                _selectionData = previousSelectionData;
                _projReady = previousProjReady;
                _projScale = previousScale;
                _projOffsetX = previousOffsetX;
                _projOffsetY = previousOffsetY;
                _projCanvasHeight = previousCanvasHeight;
                _selectedOid = previousSelectedOid;
                _selectedOids.Clear();
                foreach (var oid in previousSelected)
                    _selectedOids.Add(oid);
                _focusedSelectionOids.Clear();
                foreach (var oid in previousFocused)
                    _focusedSelectionOids.Add(oid);
            }
        }

        /// <summary>
        /// Records how many FeaturePicked and SpatialSelectionChanged events arrived, and the oid
        /// or oid list from the most recent one.
        /// </summary>
        private sealed class SmokeEventState
        {
            public int featurePickedCount;
            public long? lastPickedOid;
            public int spatialSelectionChangedCount;
            /// <summary>
            /// Starts empty so Count and indexing are valid even if no selection event ever
            /// arrives.
            /// </summary>
            public IReadOnlyList<long> lastSelectionOids = Array.Empty<long>();

            public void OnFeaturePicked(object? sender, FeaturePickedEventArgs e)
            {
                featurePickedCount++;
                lastPickedOid = e.Oid;
            }

            public void OnSelectionChanged(object? sender, SpatialSelectionChangedEventArgs e)
            {
                spatialSelectionChangedCount++;
                lastSelectionOids = e.Oids;
            }
        }
    }
}
