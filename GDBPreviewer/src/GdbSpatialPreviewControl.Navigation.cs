/*
 * Locates map features and computes the extents and projections that the spatial preview pans,
 * zooms and draws with. Zooming to a feature by OID first tries the geometry already on screen,
 * then reads that one feature in the background; a request counter makes sure only the newest
 * request changes the view. The view is kept as a zoom factor relative to the scale that fits the
 * whole data extent, plus a map-space center. Every screen conversion derives scale and offsets
 * from those two values, with a flipped Y axis. While the user interacts, the last rendered frame
 * and its overlays are moved by one matrix transform from the rendered projection to the current
 * one, and a full render runs after a short quiet period.
 */
using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        /// <summary>
        /// Gives the layer's index in _activeLayers when several layers are shown, or 0 when only
        /// _current is shown. This is the layer id stored with each geometry in the combined data.
        /// Gives -1 and false when the layer isn't displayed.
        /// </summary>
        private bool TryGetDisplayedLayerId(LayerActivationEventArgs target, out int layerId)
        {
            if (_activeLayers is not null)
            {
                for (var i = 0; i < _activeLayers.Count; i++)
                {
                    if (IsSameLayer(_activeLayers[i], target))
                    {
                        layerId = i;
                        return true;
                    }
                }
            }
            else if (IsSameLayer(_current, target))
            {
                layerId = 0;
                return true;
            }

            layerId = -1;
            return false;
        }

        private bool TryGetDisplayedLayerBounds(LayerActivationEventArgs target, out Bounds bounds)
        {
            // In multi-layer mode the extent is taken only from geometry tagged with the layer's
            // index. If the layer matches but has no finite geometry, the check below against the
            // single current layer still runs.
            if (_activeLayers is not null && _data is not null)
            {
                for (var i = 0; i < _activeLayers.Count; i++)
                    if (IsSameLayer(_activeLayers[i], target) && TryGetLayerBounds(_data, i, out bounds))
                        return true;
            }

            // The whole data extent stands for the layer only when the full layer is loaded. In
            // single-OID or selection-only mode, _data holds only part of the layer.
            if (IsSameLayer(_current, target) &&
                !_singleOid.HasValue &&
                !_selectionOnlyPreviewMode &&
                _data is not null &&
                _data.HasBounds)
            {
                bounds = new Bounds(_data.MinX, _data.MinY, _data.MaxX, _data.MaxY);
                return true;
            }

            bounds = default;
            return false;
        }

        /// <summary>
        /// Works without loaded geometry. It projects the layer's native extent into the default
        /// viewport projection and returns the projected box and the name of the target spatial
        /// reference.
        /// </summary>
        private static bool TryGetProjectedLayerBounds(
            LayerActivationEventArgs target,
            out Bounds bounds,
            out string viewSpatialRef)
        {
            bounds = default;
            viewSpatialRef = string.Empty;
            if (!TryGetNativeExtent(target, out var source))
                return false;

            // The activation's own spatial reference name comes first, then the layer metadata,
            // then an empty string.
            var sourceSpatialRef = string.IsNullOrWhiteSpace(target.SpatialRefName)
                ? target.LayerMetadata?.SpatialReferenceName ?? string.Empty
                : target.SpatialRefName;
            var projection = SpatialProjectionFactory.CreateDefaultViewportProjection(
                sourceSpatialRef,
                source.MinX,
                source.MinY,
                source.MaxX,
                source.MaxY);
            var extent = new GeometryData();
            // The projected box is collected into an empty GeometryData and read back through
            // HasBounds and Min/Max. If nothing lands in it, the method returns false.
            ExpandProjectedExtent(extent, source, projection);
            if (!extent.HasBounds)
                return false;

            viewSpatialRef = projection.TargetName;
            bounds = new Bounds(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY);
            return true;
        }

        /// <summary>
        /// Example: (0,0,10,10) and (5,-2,20,8) give (0,-2,20,10). Items with any non-finite
        /// coordinate are skipped. If all items are skipped, or the list is empty, it returns false
        /// and default bounds.
        /// </summary>
        private static bool TryUnionBounds(IReadOnlyList<Bounds> items, out Bounds bounds)
        {
            if (items is null || items.Count == 0)
            {
                bounds = default;
                return false;
            }

            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var item in items)
            {
                if (!double.IsFinite(item.MinX) ||
                    !double.IsFinite(item.MinY) ||
                    !double.IsFinite(item.MaxX) ||
                    !double.IsFinite(item.MaxY))
                {
                    continue;
                }

                minX = Math.Min(minX, item.MinX);
                minY = Math.Min(minY, item.MinY);
                maxX = Math.Max(maxX, item.MaxX);
                maxY = Math.Max(maxY, item.MaxY);
            }

            if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
            {
                bounds = default;
                return false;
            }

            bounds = new Bounds(minX, minY, maxX, maxY);
            return true;
        }

        /// <summary>
        /// Returns true only when this call changes the selection and view to the feature. It
        /// returns false when a newer locate request replaces it, when the layer changes, on
        /// cancellation, on a read error, or when nothing is found.
        /// </summary>
        public async Task<bool> ZoomToFeatureAsync(LayerActivationEventArgs e, long oid)
        {
            if (e is null || !e.HasLayer || !e.HasGeometry)
            {
                ShowEmpty("该要素没有可绘制的几何。");
                TxtPreviewStatus.Text = "无可绘制几何";
                return false;
            }

            // Each call takes a new id. After every await the id is checked again, so only the
            // newest zoom request may change the view.
            var featureLocateRequestId = Interlocked.Increment(ref _featureLocateRequestId);
            CancelAutomaticPrebuildForInteraction();

            // The layer is reloaded when a different layer is shown, when the view is in
            // single-OID mode, or when no extent is loaded. FocusBounds needs a full-layer extent
            // to work out zoom.
            if (!IsSameLayer(_current, e) || _singleOid.HasValue || _data is null || !_data.HasBounds)
                await LoadActivationAsync(e);
            if (featureLocateRequestId != Volatile.Read(ref _featureLocateRequestId) || !IsSameLayer(_current, e))
                return false;

            // Any earlier selection read is cancelled first. The new token is then published in
            // _selectionLocateCts so that later selection work can cancel this read.
            CancelSelectionReads();
            var locateCts = new CancellationTokenSource();
            var locateToken = locateCts.Token;
            _selectionLocateCts = locateCts;
            var locateRequestId = ++_locateRequestId;
            try
            {
                TxtPreviewStatus.Text = $"正在定位 OBJECTID/FID = {oid} …";
                // The cheap path finds the OID in geometry already loaded for display, with no
                // read from the source.
                if (TryFocusDisplayedFeature(e, oid))
                {
                    TxtPreviewStatus.Text = $"已定位 OBJECTID/FID = {oid}";
                    return true;
                }

                // Taken after the load above, so it records which layer the background read
                // belongs to. That is checked again once the read returns.
                var captured = _current ?? e;
                GeometryData located;
                try
                {
                    // The read and index build run on the thread pool. The token is checked
                    // between steps so a cancelled locate stops early.
                    located = await Task.Run(() =>
                    {
                        var data = ReadSingleFeature(e, oid, locateToken);
                        locateToken.ThrowIfCancellationRequested();
                        data.BuildIndex(locateToken);
                        locateToken.ThrowIfCancellationRequested();
                        return data;
                    }, locateToken);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    // A failure is reported in the status text only while this is still the latest
                    // locate. An older request fails silently.
                    if (locateRequestId != _locateRequestId)
                        return false;
                    TxtPreviewStatus.Text = "定位失败：" + ex.Message;
                    return false;
                }

                if (locateToken.IsCancellationRequested ||
                    locateRequestId != _locateRequestId ||
                    featureLocateRequestId != Volatile.Read(ref _featureLocateRequestId))
                    return false;
                if (!IsSameLayer(_current, captured))
                    return false;

                if (!located.HasBounds)
                {
                    TxtPreviewStatus.Text = $"OBJECTID/FID = {oid} 未命中要素或未读取到可绘制几何。";
                    return false;
                }

                // When no base extent exists, the located feature becomes the base data and
                // hit-test data, so FocusBounds has an extent to scale against.
                if (_data is null || !_data.HasBounds)
                {
                    _data = located;
                    _hitData = located;
                    located.SourceLayer = _current;
                    _spatialRefName = located.SpatialRefName;
                }

                _singleOid = null;
                // The located geometry is kept as separate selection data, because it may not be
                // part of the displayed data.
                _selectionData = located;
                _selectedOids.Clear();
                _selectedOids.Add(oid);
                _selectedOid = oid;
                _selectionActivation = e;
                ClearFocusedSelection();
                InvalidateSelectionPresentation();
                RaiseSpatialSelectionChanged();

                FocusBounds(located.MinX, located.MinY, located.MaxX, located.MaxY);
                HideEmpty();
                Render();
                TxtPreviewStatus.Text = $"已定位 OBJECTID/FID = {oid}";
                return true;
            }
            finally
            {
                // A newer locate may already have replaced the field. It is cleared only if it
                // still points to this source. The source is disposed in every case.
                if (ReferenceEquals(_selectionLocateCts, locateCts))
                    _selectionLocateCts = null;
                locateCts.Dispose();
            }
        }

        /// <summary>
        /// Searches the hit-test data, or the display data if there is none, for the OID. Only
        /// geometry of this activation's displayed layer is searched, so the same OID in another
        /// shown layer doesn't match.
        /// </summary>
        private bool TryFocusDisplayedFeature(LayerActivationEventArgs activation, long oid)
        {
            var data = _hitData ?? _data;
            if (data is null || !data.HasBounds)
                return false;

            var ids = new HashSet<long> { oid };
            int? displayedLayerId = TryGetDisplayedLayerId(activation, out var layerIndex)
                ? layerIndex
                : null;
            if (!TryGetSelectedBounds(data, ids, out var bounds, displayedLayerId))
                return false;

            _singleOid = null;
            // The feature is drawn from the displayed data, so any separate selection geometry is
            // dropped.
            _selectionData = null;
            _selectedOids.Clear();
            _selectedOids.Add(oid);
            _selectedOid = oid;
            _selectionActivation = activation;
            ClearFocusedSelection();
            InvalidateSelectionPresentation();
            RaiseSpatialSelectionChanged();

            FocusBounds(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
            HideEmpty();
            Render();
            return true;
        }

        private static bool IsSameLayer(LayerActivationEventArgs? a, LayerActivationEventArgs? b)
        {
            return LayerActivationIdentity.AreSamePhysical(a, b);
        }

        /// <summary>
        /// Builds the box around every point, polygon ring, polyline part and annotation label
        /// whose OID is in the set. When layerId is given, only items of that layer count.
        /// </summary>
        private static bool TryGetSelectedBounds(
            GeometryData data,
            HashSet<long> selectedOids,
            out Bounds bounds,
            int? layerId = null)
        {
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            // Non-finite coordinates are ignored. If nothing valid matches, the extremes stay
            // infinite and the method returns false.
            void Include(double x, double y)
            {
                if (!double.IsFinite(x) || !double.IsFinite(y)) return;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            // The loop stops at the shorter of the geometry and OID lists, so geometry without an
            // OID entry is never matched.
            for (var i = 0; i < data.Points.Count && i < data.PointOids.Count; i++)
            {
                if (BelongsToLayer(data.PointLayerIds, i, layerId) && selectedOids.Contains(data.PointOids[i]))
                    Include(data.Points[i].X, data.Points[i].Y);
            }

            for (var i = 0; i < data.PolygonParts.Count && i < data.PolygonOids.Count; i++)
            {
                if (!BelongsToLayer(data.PolygonLayerIds, i, layerId) || !selectedOids.Contains(data.PolygonOids[i]))
                    continue;
                foreach (var p in data.PolygonParts[i]) Include(p.X, p.Y);
            }

            for (var i = 0; i < data.PolylineParts.Count && i < data.PolylineOids.Count; i++)
            {
                if (!BelongsToLayer(data.PolylineLayerIds, i, layerId) || !selectedOids.Contains(data.PolylineOids[i]))
                    continue;
                foreach (var p in data.PolylineParts[i]) Include(p.X, p.Y);
            }

            foreach (var label in data.AnnotationLabels)
            {
                // Labels carry their layer id directly, so this filter applies only when a layer
                // is requested.
                if (layerId.HasValue && label.LayerId != layerId.Value)
                    continue;
                if (selectedOids.Contains(label.Oid))
                    Include(label.X, label.Y);
            }

            if (double.IsFinite(minX) && double.IsFinite(minY) && double.IsFinite(maxX) && double.IsFinite(maxY))
            {
                bounds = new Bounds(minX, minY, maxX, maxY);
                return true;
            }

            bounds = default;
            return false;
        }

        /// <summary>
        /// Same box building as TryGetSelectedBounds, filtered only by layer id. Geometry whose
        /// index is past the end of its layer id list belongs to no layer and is left out.
        /// </summary>
        private static bool TryGetLayerBounds(GeometryData data, int layerId, out Bounds bounds)
        {
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            void Include(double x, double y)
            {
                if (!double.IsFinite(x) || !double.IsFinite(y)) return;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            for (var i = 0; i < data.Points.Count; i++)
            {
                if (i < data.PointLayerIds.Count && data.PointLayerIds[i] == layerId)
                    Include(data.Points[i].X, data.Points[i].Y);
            }

            for (var i = 0; i < data.PolygonParts.Count; i++)
            {
                if (i >= data.PolygonLayerIds.Count || data.PolygonLayerIds[i] != layerId)
                    continue;
                foreach (var p in data.PolygonParts[i]) Include(p.X, p.Y);
            }

            for (var i = 0; i < data.PolylineParts.Count; i++)
            {
                if (i >= data.PolylineLayerIds.Count || data.PolylineLayerIds[i] != layerId)
                    continue;
                foreach (var p in data.PolylineParts[i]) Include(p.X, p.Y);
            }

            foreach (var label in data.AnnotationLabels)
            {
                if (label.LayerId == layerId)
                    Include(label.X, label.Y);
            }

            if (double.IsFinite(minX) && double.IsFinite(minY) && double.IsFinite(maxX) && double.IsFinite(maxY))
            {
                bounds = new Bounds(minX, minY, maxX, maxY);
                return true;
            }

            bounds = default;
            return false;
        }

        /// <summary>
        /// Sets _zoom so the given box fills the viewport with a 48-pixel margin on each side.
        /// Example: a 848x648 view with 1000x800 data gives a base scale of min(800/1000, 600/800)
        /// = 0.75. A 10x10 box gives a target of min(752/10, 552/10) = 55.2, so zoom = 73.6, capped
        /// at MaxZoom.
        /// </summary>
        private void FocusBounds(double minX, double minY, double maxX, double maxY)
        {
            if (_data is null || !_data.HasBounds)
                return;

            var viewW = Math.Max(PreviewViewport.ActualWidth, 200.0);
            var viewH = Math.Max(PreviewViewport.ActualHeight, 200.0);

            var dataW = Math.Max(_data.MaxX - _data.MinX, 1e-9);
            var dataH = Math.Max(_data.MaxY - _data.MinY, 1e-9);
            // A point feature has zero width. Padding the box to 1/250 of the data extent keeps
            // the target scale finite: with 1000x800 data, a point is treated as 4 x 3.2.
            var minFocusW = Math.Max(dataW / 250.0, 1e-9);
            var minFocusH = Math.Max(dataH / 250.0, 1e-9);

            var fitW = Math.Max(viewW - 48.0, 50.0);
            var fitH = Math.Max(viewH - 48.0, 50.0);

            var bw = Math.Max(maxX - minX, minFocusW);
            var bh = Math.Max(maxY - minY, minFocusH);

            var baseScale = Math.Min(fitW / dataW, fitH / dataH);
            var targetScale = Math.Min(Math.Max(viewW - 96.0, 50.0) / bw, Math.Max(viewH - 96.0, 50.0) / bh);

            // ComputeScale multiplies the base scale by _zoom. Dividing the target by the same
            // base scale therefore makes the rendered scale equal targetScale, within the 0.05 to
            // MaxZoom range.
            _zoom = Math.Max(0.05, Math.Min(MaxZoom, targetScale / Math.Max(baseScale, 1e-9)));
            _viewCenterX = (minX + maxX) / 2.0;
            _viewCenterY = (minY + maxY) / 2.0;
            _viewCenterReady = true;
        }

        /// <summary>
        /// Scale that fits the whole data extent into the view with 24 pixels of margin per side,
        /// times zoom. Example: a 400x300 view and 1000x500 data give min(352/1000, 252/500) =
        /// 0.352 pixels per map unit at zoom 1. Zero-size extents are treated as 1e-9 so the
        /// division stays finite.
        /// </summary>
        private static double ComputeScale(GeometryData data, double viewW, double viewH, double zoom)
        {
            var w = Math.Max(data.MaxX - data.MinX, 1e-9);
            var h = Math.Max(data.MaxY - data.MinY, 1e-9);
            var fitW = Math.Max(viewW - 48.0, 50.0);
            var fitH = Math.Max(viewH - 48.0, 50.0);
            return Math.Min(fitW / w, fitH / h) * zoom;
        }

        /// <summary>
        /// Map-space rectangle that is visible on screen. Example: an 800-pixel-wide view at scale
        /// 2 spans 400 map units around the center.
        /// </summary>
        private static Bounds BuildScreenViewport(double centerX, double centerY, double scale, double viewW, double viewH)
        {
            var halfWidth = viewW / 2.0 / Math.Max(scale, 1e-9);
            var halfHeight = viewH / 2.0 / Math.Max(scale, 1e-9);
            return new Bounds(
                centerX - halfWidth,
                centerY - halfHeight,
                centerX + halfWidth,
                centerY + halfHeight);
        }

        /// <summary>
        /// Same rectangle grown 1.5 times in each direction, so data just beyond the screen edge
        /// can be fetched ahead of panning. An 800-pixel view at scale 2 spans 600 map units.
        /// </summary>
        private static Bounds BuildPrefetchViewport(double centerX, double centerY, double scale, double viewW, double viewH)
        {
            const double prefetchScale = 1.5;
            var halfWidth = viewW / 2.0 * prefetchScale / Math.Max(scale, 1e-9);
            var halfHeight = viewH / 2.0 * prefetchScale / Math.Max(scale, 1e-9);
            return new Bounds(
                centerX - halfWidth,
                centerY - halfHeight,
                centerX + halfWidth,
                centerY + halfHeight);
        }

        /// <summary>
        /// Inverse of MapToScreen. Screen Y grows downward while map Y grows upward, so the Y
        /// difference is taken the other way round.
        /// </summary>
        private static MapPoint ScreenToMap(Point screen, double scale, double offsetX, double offsetY)
        {
            return new MapPoint(
                (screen.X - offsetX) / Math.Max(scale, 1e-9),
                (offsetY - screen.Y) / Math.Max(scale, 1e-9));
        }

        private static Point MapToScreen(MapPoint map, double scale, double offsetX, double offsetY)
        {
            return new Point(
                offsetX + map.X * scale,
                offsetY - map.Y * scale);
        }

        /// <summary>
        /// Picks a new center that keeps the map point under the cursor fixed at the new scale.
        /// Example: view width 800, cursor X 600, scale 2 gives center X = anchor X − 100.
        /// MapToScreen then places the anchor back at X 600.
        /// </summary>
        private static MapPoint ComputeAnchoredZoomCenter(MapPoint anchor, Point cursor, double viewW, double viewH, double newScale)
        {
            return new MapPoint(
                anchor.X + (viewW / 2.0 - cursor.X) / Math.Max(newScale, 1e-9),
                anchor.Y - (viewH / 2.0 - cursor.Y) / Math.Max(newScale, 1e-9));
        }

        /// <summary>
        /// The center is set lazily to the middle of the data, then clamped, before offsets are
        /// derived. The center maps to the middle of the view: offsetX + centerX·scale = viewW/2.
        /// </summary>
        private bool TryComputeCurrentViewportGeometry(double viewW, double viewH, out ViewportGeometry geometry)
        {
            geometry = default;
            if (_data is null || !_data.HasBounds) return false;

            var scale = ComputeScale(_data, viewW, viewH, _zoom);
            if (scale <= 0.0 || !double.IsFinite(scale)) return false;

            if (!_viewCenterReady)
            {
                _viewCenterX = (_data.MinX + _data.MaxX) / 2.0;
                _viewCenterY = (_data.MinY + _data.MaxY) / 2.0;
                _viewCenterReady = true;
            }

            ClampViewCenterForVisibleViewport(scale, viewW, viewH);

            var centerX = _viewCenterX;
            var centerY = _viewCenterY;
            var offsetX = viewW / 2.0 - centerX * scale;
            var offsetY = viewH / 2.0 + centerY * scale;
            var viewport = BuildScreenViewport(centerX, centerY, scale, viewW, viewH);
            var prefetchViewport = BuildPrefetchViewport(centerX, centerY, scale, viewW, viewH);
            geometry = new ViewportGeometry(viewW, viewH, scale, centerX, centerY, offsetX, offsetY, viewport, prefetchViewport);

            // Geometry is filled in even when this returns false, but callers only use it on true.
            return IsFiniteBounds(viewport) && IsFiniteBounds(prefetchViewport);
        }

        /// <summary>
        /// Saves the absolute scale rather than _zoom. A restore after the data extent changes then
        /// keeps the same map scale. The center is read without clamping and without setting
        /// _viewCenterReady.
        /// </summary>
        private ViewportState CaptureViewportState()
        {
            if (_data is null || !_data.HasBounds)
                return default;

            var viewW = Math.Max(PreviewViewport.ActualWidth, 200.0);
            var viewH = Math.Max(PreviewViewport.ActualHeight, 200.0);
            var scale = ComputeScale(_data, viewW, viewH, _zoom);
            var centerX = _viewCenterReady ? _viewCenterX : (_data.MinX + _data.MaxX) / 2.0;
            var centerY = _viewCenterReady ? _viewCenterY : (_data.MinY + _data.MaxY) / 2.0;
            return new ViewportState(centerX, centerY, scale);
        }

        private bool TryCaptureCurrentNativeViewport(out Bounds viewport, out double scale, out int width, out int height)
        {
            viewport = default;
            scale = 0.0;
            width = 0;
            height = 0;
            if (_data is null || !_data.HasBounds) return false;
            var viewW = Math.Max(PreviewViewport.ActualWidth, 200.0);
            var viewH = Math.Max(PreviewViewport.ActualHeight, 200.0);
            if (!TryComputeCurrentViewportGeometry(viewW, viewH, out var geometry))
                return false;

             viewport = geometry.ScreenViewport;
             scale = geometry.Scale;
             width = Math.Max(1, (int)Math.Ceiling(geometry.ViewW));
             height = Math.Max(1, (int)Math.Ceiling(geometry.ViewH));

             return IsFiniteBounds(viewport);
        }

        /// <summary>
        /// Turns the saved absolute scale back into a zoom factor against the current data's fit
        /// scale. Example: saved scale 2 and new base scale 0.5 give zoom 4, within 0.05 to
        /// MaxZoom.
        /// </summary>
        private void RestoreViewportState(ViewportState state)
        {
            if (!state.IsValid || _data is null || !_data.HasBounds || state.Scale <= 0.0)
                return;

            var viewW = Math.Max(PreviewViewport.ActualWidth, 200.0);
            var viewH = Math.Max(PreviewViewport.ActualHeight, 200.0);
            var dataW = Math.Max(_data.MaxX - _data.MinX, 1e-9);
            var dataH = Math.Max(_data.MaxY - _data.MinY, 1e-9);
            var baseScale = Math.Min(
                Math.Max(viewW - 48.0, 50.0) / dataW,
                Math.Max(viewH - 48.0, 50.0) / dataH);
            _zoom = Math.Max(0.05, Math.Min(MaxZoom, state.Scale / Math.Max(baseScale, 1e-9)));
            _viewCenterX = state.CenterX;
            _viewCenterY = state.CenterY;
            _viewCenterReady = true;
        }

        /// <summary>
        /// Setting zoom to 1 and clearing the center flag makes the next geometry computation
        /// center on the full data extent.
        /// </summary>
        private void FitCurrentData()
        {
            CancelAutomaticPrebuildForInteraction();
            _zoom = 1.0;
            _viewCenterReady = false;
            if (_data is not null && _data.HasBounds)
                Render();
        }

        /// <summary>
        /// Pending renders, prebuilds and the active raster are cancelled before the data is
        /// dropped. The request ids are then bumped, so results still in flight are seen as stale
        /// and thrown away.
        /// </summary>
        private void ResetViewState(bool preservePresentedFrame = false, bool preserveSessionCaches = false)
        {
            CancelDeferredRender();
            CancelAutomaticPrebuildSchedule();
            CancelNativeCachePrebuild();
            ClearPrebuildStatusSummary();
            ClearAutomaticPrebuildKeys();
            _renderCts?.Cancel();
            _renderCts?.Dispose();
            _renderCts = null;
            _renderRequestId++;
            _data = null;
            _hitData = null;
            _selectionData = null;
            _zoom = 1.0;
            _viewCenterReady = false;
            _projReady = false;
            _isFullLayerLoading = false;
            _presentedRasterKey = null;
            _currentRasterSceneIdentity = null;
            _presentedDrawn = 0;
            _presentedPerfSummary = string.Empty;
            _viewportDetailKey = null;
            _viewportDetailRequestId++;
            _pickRequestId++;
            CancelSelectionReads();
            _renderedProjectionReady = false;
            _selectedOid = null;
            _selectedOids.Clear();
            _selectionActivation = null;
            _selectionOnlyPreviewMode = false;
            _selectionPreviewLocked = false;
            ClearFocusedSelection();
            // Session caches can be kept when the same source is reloaded. preservePresentedFrame
            // keeps the last image and basemap visible until a new frame arrives, but their
            // transform is always reset.
            if (!preserveSessionCaches)
            {
                ClearRasterCache();
                ClearAnnotationDisplayCache();
            }
            _spatialRefName = string.Empty;
            if (TxtCoordReadout is not null) TxtCoordReadout.Text = string.Empty;
            if (_previewImage is not null)
            {
                if (!preservePresentedFrame)
                    _previewImage.Source = null;
                _previewImage.RenderTransform = Transform.Identity;
            }
            RaiseSpatialSelectionChanged();
            ClearFeatureOverlay();
            ClearSelectionOverlay();
            if (!preservePresentedFrame)
                ClearBasemap();
        }

        private void UpdateHeader(LayerActivationEventArgs? e)
        {
            if (e is null || !e.HasLayer)
            {
                TxtLayerTitle.Text = "空间预览";
                TxtLayerSummary.Text = "请选择左侧图层。";
                return;
            }

            TxtLayerTitle.Text = string.IsNullOrWhiteSpace(e.LayerName) ? "空间预览" : e.LayerName!;
            var parts = new List<string> { DescribeGeometry(e) };
            // In single-OID mode the summary shows the OID instead of the row count.
            if (_singleOid is { } oid)
                parts.Add($"OBJECTID/FID = {oid}");
            else if (e.RowCount.HasValue)
                parts.Add($"{e.RowCount.Value:N0} 条记录");
            TxtLayerSummary.Text = string.Join(" · ", parts);
        }

        /// <summary>
        /// Records the projection that the frame on screen was drawn with. ApplyPreviewTransform
        /// maps from it to the current projection. Resetting the throttle lets the first
        /// interaction preview after a new frame show at once.
        /// </summary>
        private void CapturePresentedProjection(double scale, double offsetX, double offsetY, double viewW, double viewH)
        {
            _renderedScale = scale;
            _renderedOffsetX = offsetX;
            _renderedOffsetY = offsetY;
            _renderedViewW = viewW;
            _renderedViewH = viewH;
            _renderedProjectionReady = true;
            _lastInteractionPreviewTicks = 0;
        }

        private void SetPreviewCanvasSize(double viewW, double viewH)
        {
            if (Math.Abs(PreviewCanvas.Width - viewW) > 0.5)
                PreviewCanvas.Width = viewW;
            if (Math.Abs(PreviewCanvas.Height - viewH) > 0.5)
                PreviewCanvas.Height = viewH;
        }

        /// <summary>
        /// Moves the presented frame and overlays from the rendered projection to the current one.
        /// A map point at rendered screen X = rOff + m·rS ends up at relative·X + translate = pOff
        /// + m·pS. Example: rendered scale 2, current scale 4, offsets 100 and 50 give relative 2
        /// and translateX −150.
        /// </summary>
        private void ApplyPreviewTransform()
        {
            if (!_renderedProjectionReady ||
                !_projReady ||
                _renderedScale <= 0 ||
                _projScale <= 0 ||
                _previewImage?.Source is null)
            {
                // Without both projections, or without an image, no transform can be derived, so
                // all layers are reset to identity.
                ClearTransientPreviewTransform(true);
                return;
            }

            var relative = _projScale / _renderedScale;
            var translateX = _projOffsetX - _renderedOffsetX * relative;
            var translateY = _projOffsetY - _renderedOffsetY * relative;
            var transform = new MatrixTransform(new Matrix(relative, 0, 0, relative, translateX, translateY));
            if (_previewImage is not null)
                _previewImage.RenderTransform = transform;
            if (_basemapCanvas is not null)
                _basemapCanvas.RenderTransform = transform;
            if (_featureOverlay is not null)
                _featureOverlay.RenderTransform = transform;
            if (_selectionOverlay is not null)
                _selectionOverlay.RenderTransform = transform;
        }

        /// <summary>
        /// When includePreview is false, the image keeps its transform while the canvas and
        /// overlays are reset.
        /// </summary>
        private void ClearTransientPreviewTransform(bool includePreview)
        {
            PreviewCanvas.RenderTransform = Transform.Identity;
            if (includePreview && _previewImage is not null)
                _previewImage.RenderTransform = Transform.Identity;
            if (_basemapCanvas is not null)
                _basemapCanvas.RenderTransform = Transform.Identity;
            if (_featureOverlay is not null)
                _featureOverlay.RenderTransform = Transform.Identity;
            if (_selectionOverlay is not null)
                _selectionOverlay.RenderTransform = Transform.Identity;
        }

        private void CancelDeferredRender()
        {
            _deferredRenderCts?.Cancel();
            _deferredRenderCts?.Dispose();
            _deferredRenderCts = null;
        }

        /// <summary>
        /// Debounces full renders. Each call cancels the pending one, so a render happens only
        /// after delayMs with no further request. With no rendered projection yet there is no frame
        /// to transform, so it renders at once.
        /// </summary>
        private void RequestDeferredRender(int delayMs = 300)
        {
            if (_data is null || !_data.HasBounds)
                return;

            if (!_renderedProjectionReady)
            {
                Render();
                return;
            }

            CancelDeferredRender();
            SetRenderStage(RenderStage.Interaction, $"等待 {delayMs}ms 后重绘");
            var cts = new CancellationTokenSource();
            _deferredRenderCts = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs, cts.Token);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // A timer that was replaced or cancelled after its delay ran must not
                        // render. The identity check on the UI thread catches that.
                        if (!ReferenceEquals(_deferredRenderCts, cts) || cts.IsCancellationRequested)
                            return;
                        _deferredRenderCts = null;
                        Render();
                    }, DispatcherPriority.Background);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    Interlocked.CompareExchange(ref _deferredRenderCts, null, cts);
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// Cancels the active raster both by token and in the native renderer by request id. It
        /// then bumps the id so that the late result of the cancelled request no longer matches.
        /// </summary>
        private void CancelActiveRasterForInteraction()
        {
            var cts = _renderCts;
            if (cts is null || cts.IsCancellationRequested)
                return;
            var requestId = Volatile.Read(ref _renderRequestId);
            cts.Cancel();
            GdbPreviewNative.Cancel(requestId);
            Interlocked.Increment(ref _renderRequestId);
            RecordDiscardedRasterFrame(requestId, "交互开始，旧栅格帧作废");
        }

        /// <summary>
        /// Limits transform updates to one per 16 ms, about one per display frame at 60 Hz. force,
        /// or a timestamp reset to 0 after a new frame, lets a frame through at once.
        /// </summary>
        private bool ShouldPresentInteractionPreviewFrame(bool force)
        {
            long now = Stopwatch.GetTimestamp();
            if (force)
            {
                _lastInteractionPreviewTicks = now;
                return true;
            }

            var last = _lastInteractionPreviewTicks;
            if (last == 0)
            {
                _lastInteractionPreviewTicks = now;
                return true;
            }

            var elapsedMs = (now - last) * 1000.0 / Stopwatch.Frequency;
            if (elapsedMs < 16)
                return false;

            _lastInteractionPreviewTicks = now;
            return true;
        }

        /// <summary>
        /// The projection state is updated on every call, even when the throttle skips applying the
        /// transform. The next shown frame and the deferred render then use the latest pan and
        /// zoom.
        /// </summary>
        private void UpdateInteractionPreview(bool requestDeferredRender = true, bool force = false)
        {
            if (_data is null || !_data.HasBounds)
                return;

            CancelActiveRasterForInteraction();
            SetRenderStage(RenderStage.Interaction,
                requestDeferredRender ? $"缩放预览，等待重绘" : "拖动预览");
            var presentFrame = ShouldPresentInteractionPreviewFrame(force);

            var viewW = Math.Max(PreviewViewport.ActualWidth, 200.0);
            var viewH = Math.Max(PreviewViewport.ActualHeight, 200.0);
            SetPreviewCanvasSize(viewW, viewH);

            if (!TryComputeCurrentViewportGeometry(viewW, viewH, out var geometry))
            {
                return;
            }
            UpdateProjectionState(
                geometry.Scale,
                geometry.OffsetX,
                geometry.OffsetY,
                geometry.ViewW,
                geometry.ViewH);

            if (presentFrame)
                ApplyPreviewTransform();
            if (requestDeferredRender)
                RequestDeferredRender(InteractionRenderDelayMs);
        }

        /// <summary>
        /// Holds the projection for the current pan and zoom. _projReady and _projScale gate
        /// ApplyPreviewTransform.
        /// </summary>
        private void UpdateProjectionState(double scale, double offsetX, double offsetY, double viewW, double viewH)
        {
            _projScale = scale;
            _projOffsetX = offsetX;
            _projOffsetY = offsetY;
            _projCanvasHeight = viewH;
            _projReady = true;
        }
    }
}
