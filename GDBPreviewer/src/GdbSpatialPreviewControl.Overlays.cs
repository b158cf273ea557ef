/*
 * Draws the selection and focus highlights as WPF shapes on a canvas overlay, and holds self-check
 * routines for the preview control. UpdateSelectionOverlay picks one geometry frame, limits it to
 * a layer when needed, and then draws selected polygons, lines, points and annotation labels.
 * DrawFocusedSelectionOverlay then draws focused features on top. Both use ProjectToScreen with
 * the same scale and offsets, so the shapes line up with the map. The self-check methods build
 * small frames or swap in control state, run one contract, restore any fields they changed, and
 * report the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// Rebuilds the whole selection overlay from scratch on each call, using the given scale and
    /// offsets. Children are added in z-order: polygons, then lines, then point markers, then
    /// labels, then focus highlights last so they sit on top. It returns early with an empty
    /// overlay when there is no overlay, no frame with bounds, or no selected OIDs.
    /// </summary>
    private void UpdateSelectionOverlay(double viewW, double viewH, double scale, double offsetX, double offsetY)
    {
        EnsureSelectionOverlay(viewW, viewH);
        if (_selectionOverlay is null)
            return;
        _selectionOverlay.Children.Clear();
        // The children are placed in absolute screen coordinates from the current scale and
        // offsets, so any leftover transform would shift them away from the map.
        _selectionOverlay.RenderTransform = System.Windows.Media.Transform.Identity;
        // Frame priority is the dedicated selection frame first, then the hit-test frame, then the
        // visible frame.
        var frame = _selectionData ?? _hitData ?? _data;
        if (frame is null || !frame.HasBounds)
            return;
        if (_selectedOids.Count == 0)
            return;

        // The layer filter is set only when a non-selection frame is drawn and the activated layer
        // can be resolved. When the dedicated selection frame is used, or nothing is activated,
        // selectionLayerId stays null.
        int? selectionLayerId = null;
        if (!ReferenceEquals(frame, _selectionData) &&
            _selectionActivation is not null &&
            TryGetDisplayedLayerId(_selectionActivation, out var activationLayerId))
        {
            selectionLayerId = activationLayerId;
        }

        // Rings are grouped by (layer, OID), so each feature gets one Path. With EvenOdd, a ring
        // that lies inside another ring of the same feature becomes a hole. For example, an outer
        // ring plus one inner ring gives a filled shape with an empty centre, and the outline is
        // drawn once.
        var polygonPaths = new Dictionary<(int LayerId, long Oid), PathGeometry>();
        for (var i = 0; i < frame.PolygonParts.Count; i++)
        {
            if (i >= frame.PolygonOids.Count || !BelongsToLayer(frame.PolygonLayerIds, i, selectionLayerId) || !_selectedOids.Contains(frame.PolygonOids[i]))
                continue;

            var part = frame.PolygonParts[i];
            // A ring needs at least three vertices to enclose an area, so shorter parts are
            // skipped.
            if (part.Count < 3)
                continue;
            // A part with no stored layer gets layer 0 from the helper; parts with no stored OID
            // were skipped above.
            var key = (GetPolygonLayerId(frame, i), GetPolygonOid(frame, i));
            if (!polygonPaths.TryGetValue(key, out var fillAndOutline))
            {
                fillAndOutline = new PathGeometry
                {
                    FillRule = FillRule.EvenOdd
                };
                polygonPaths[key] = fillAndOutline;
            }
            var fig = new PathFigure
            {
                StartPoint = ProjectToScreen(part[0], scale, offsetX, offsetY),
                IsClosed = true,
                IsFilled = true
            };
            for (var j = 1; j < part.Count; j++)
                fig.Segments.Add(new LineSegment(ProjectToScreen(part[j], scale, offsetX, offsetY), true));
            fillAndOutline.Figures.Add(fig);
        }
        foreach (var fillAndOutline in polygonPaths.Values)
        {
            if (fillAndOutline.Figures.Count == 0)
                continue;
            _selectionOverlay.Children.Add(new Path
            {
                Data = fillAndOutline,
                Fill = _selectionPolygonFillBrush,
                Stroke = _selectionPolygonOutlineBrush,
                StrokeThickness = _selectionPolygonOutlineWidth,
                SnapsToDevicePixels = true
            });
        }

        // All selected polylines share one geometry and one Path, because lines need no
        // per-feature fill rule.
        var geo = new PathGeometry();
        var any = false;
        for (var i = 0; i < frame.PolylineParts.Count; i++)
        {
            if (i >= frame.PolylineOids.Count || !BelongsToLayer(frame.PolylineLayerIds, i, selectionLayerId) || !_selectedOids.Contains(frame.PolylineOids[i]))
                continue;
            var part = frame.PolylineParts[i];
            // A line needs at least two vertices, so single-point parts are skipped.
            if (part.Count < 2)
                continue;
            var fig = new PathFigure
            {
                StartPoint = ProjectToScreen(part[0], scale, offsetX, offsetY),
                IsClosed = false,
                IsFilled = false
            };
            for (var j = 1; j < part.Count; j++)
                fig.Segments.Add(new LineSegment(ProjectToScreen(part[j], scale, offsetX, offsetY), true));
            geo.Figures.Add(fig);
            any = true;
        }

        if (any)
            _selectionOverlay.Children.Add(new Path
            {
                Data = geo,
                Stroke = _selectionLineBrush,
                StrokeThickness = _selectionLineWidth,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                SnapsToDevicePixels = true
            });

        for (var i = 0; i < frame.Points.Count; i++)
        {
            if (i >= frame.PointOids.Count || !BelongsToLayer(frame.PointLayerIds, i, selectionLayerId) || !_selectedOids.Contains(frame.PointOids[i]))
                continue;
            var pt = ProjectToScreen(frame.Points[i], scale, offsetX, offsetY);
            // Triangle and diamond are defined in a unit box, and Stretch.Fill scales them to the
            // marker size set below. Unknown shapes fall back to a circle.
            var el = _selectionPointShape switch
            {
                SymbolMarkerShape.Square => (Shape)new System.Windows.Shapes.Rectangle(),
                SymbolMarkerShape.Triangle => new System.Windows.Shapes.Polygon
                {
                    Stretch = Stretch.Fill,
                    Points = new PointCollection(new[]
                    {
                        new System.Windows.Point(0.5, 0),
                        new System.Windows.Point(1, 1),
                        new System.Windows.Point(0, 1)
                    })
                },
                SymbolMarkerShape.Diamond => new System.Windows.Shapes.Polygon
                {
                    Stretch = Stretch.Fill,
                    Points = new PointCollection(new[]
                    {
                        new System.Windows.Point(0.5, 0),
                        new System.Windows.Point(1, 0.5),
                        new System.Windows.Point(0.5, 1),
                        new System.Windows.Point(0, 0.5)
                    })
                },
                _ => (Shape)new Ellipse()
            };
            el.Width = _selectionPointSize;
            el.Height = _selectionPointSize;
            el.Fill = _selectionPointBrush;
            el.SnapsToDevicePixels = true;
            // Subtracting half the size centres the marker on the point. For example, size 10 at
            // screen (200, 50) puts the top-left corner at (195, 45).
            Canvas.SetLeft(el, pt.X - _selectionPointSize / 2);
            Canvas.SetTop(el, pt.Y - _selectionPointSize / 2);
            _selectionOverlay.Children.Add(el);
        }

        // Labels are filtered by their own LayerId instead of through BelongsToLayer.
        // CreateAnnotationPlacement can return null, and such labels are left out.
        var annotationLayout = AnnotationLayoutOptions.CreateSelected(viewW, viewH);
        foreach (var label in frame.AnnotationLabels)
        {
            if (selectionLayerId.HasValue && label.LayerId != selectionLayerId.Value)
                continue;
            if (!_selectedOids.Contains(label.Oid))
                continue;
            var labelPlacement = CreateAnnotationPlacement(label, scale, offsetX, offsetY, annotationLayout, focus: true);
            if (labelPlacement is not null)
            {
                AddAnnotationLabelElement(_selectionOverlay, labelPlacement);
            }
        }

        // Focused OIDs that are no longer selected are skipped, so focus never outlines a feature
        // without its selection highlight.
        foreach (var oid in _focusedSelectionOids)
        {
            if (!_selectedOids.Contains(oid))
                continue;
            DrawFocusedSelectionOverlay(frame, oid, scale, offsetX, offsetY, selectionLayerId);
        }
    }

    /// <summary>
    /// Appends the focus highlight for one OID to the existing overlay without clearing it, so it
    /// must run after the selection shapes are drawn. It uses the same frame, layer filter and
    /// projection as the selection pass. The brushes and fixed widths (2.5 for outlines, 4 for
    /// lines, 12-pixel circles) make the focused feature stand out over the selection.
    /// </summary>
    private void DrawFocusedSelectionOverlay(
        GeometryData frame,
        long oid,
        double scale,
        double offsetX,
        double offsetY,
        int? selectionLayerId)
    {
        if (_selectionOverlay is null)
            return;

        var focusPolygonPaths = new Dictionary<(int LayerId, long Oid), PathGeometry>();
        for (var i = 0; i < frame.PolygonParts.Count; i++)
        {
            // The index check guards against an OID list shorter than the part list, and such
            // parts are skipped.
            if (i >= frame.PolygonOids.Count || !BelongsToLayer(frame.PolygonLayerIds, i, selectionLayerId) || frame.PolygonOids[i] != oid)
                continue;

            var part = frame.PolygonParts[i];
            if (part.Count < 3)
                continue;
            // The same per-feature grouping and EvenOdd rule as the selection pass keep holes open
            // in the focus fill.
            var key = (GetPolygonLayerId(frame, i), GetPolygonOid(frame, i));
            if (!focusPolygonPaths.TryGetValue(key, out var fillAndOutline))
            {
                fillAndOutline = new PathGeometry
                {
                    FillRule = FillRule.EvenOdd
                };
                focusPolygonPaths[key] = fillAndOutline;
            }
            var fig = new PathFigure
            {
                StartPoint = ProjectToScreen(part[0], scale, offsetX, offsetY),
                IsClosed = true,
                IsFilled = true
            };
            for (var j = 1; j < part.Count; j++)
                fig.Segments.Add(new LineSegment(ProjectToScreen(part[j], scale, offsetX, offsetY), true));
            fillAndOutline.Figures.Add(fig);
        }
        foreach (var fillAndOutline in focusPolygonPaths.Values)
        {
            if (fillAndOutline.Figures.Count == 0)
                continue;
            _selectionOverlay.Children.Add(new Path
            {
                Data = fillAndOutline,
                Fill = _focusFillBrush,
                Stroke = _focusBrush,
                StrokeThickness = 2.5,
                SnapsToDevicePixels = true
            });
        }

        var focusGeo = new PathGeometry();
        var focusAny = false;
        for (var i = 0; i < frame.PolylineParts.Count; i++)
        {
            if (i >= frame.PolylineOids.Count || !BelongsToLayer(frame.PolylineLayerIds, i, selectionLayerId) || frame.PolylineOids[i] != oid)
                continue;
            var part = frame.PolylineParts[i];
            if (part.Count < 2)
                continue;
            var fig = new PathFigure
            {
                StartPoint = ProjectToScreen(part[0], scale, offsetX, offsetY),
                IsClosed = false,
                IsFilled = false
            };
            for (var j = 1; j < part.Count; j++)
                fig.Segments.Add(new LineSegment(ProjectToScreen(part[j], scale, offsetX, offsetY), true));
            focusGeo.Figures.Add(fig);
            focusAny = true;
        }

        if (focusAny)
            _selectionOverlay.Children.Add(new Path
            {
                Data = focusGeo,
                Stroke = _focusBrush,
                StrokeThickness = 4.0,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                SnapsToDevicePixels = true
            });

        for (var i = 0; i < frame.Points.Count; i++)
        {
            if (i >= frame.PointOids.Count || !BelongsToLayer(frame.PointLayerIds, i, selectionLayerId) || frame.PointOids[i] != oid)
                continue;
            var pt = ProjectToScreen(frame.Points[i], scale, offsetX, offsetY);
            var circle = new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = _focusBrush,
                Stroke = Brushes.White,
                StrokeThickness = 2,
                SnapsToDevicePixels = true
            };
            // Offsetting by half of 12 centres the circle on the point.
            Canvas.SetLeft(circle, pt.X - 6);
            Canvas.SetTop(circle, pt.Y - 6);
            _selectionOverlay.Children.Add(circle);
        }
    }

    /// <summary>
    /// Converts map coordinates to canvas pixels. Y is negated because map Y grows upward while
    /// screen Y grows downward. For example, p (10, 20) with scale 2 and offsets (100, 300) gives
    /// screen (120, 260).
    /// </summary>
    private static Point ProjectToScreen(PointF p, double scale, double offsetX, double offsetY)
    {
        return new Point(
            offsetX + p.X * scale,
            offsetY - p.Y * scale);
    }

    /// <summary>
    /// Returns 0 when the index falls outside the layer-id list, so parts without a stored layer
    /// share one layer key.
    /// </summary>
    private static int GetPolygonLayerId(GeometryData frame, int polygonIndex)
    {
        return polygonIndex >= 0 && polygonIndex < frame.PolygonLayerIds.Count
            ? frame.PolygonLayerIds[polygonIndex]
            : 0;
    }

    /// <summary>
    /// Falls back to the part index when no OID is stored, which keeps parts without an OID from
    /// merging into one feature.
    /// </summary>
    private static long GetPolygonOid(GeometryData frame, int polygonIndex)
    {
        return polygonIndex >= 0 && polygonIndex < frame.PolygonOids.Count
            ? frame.PolygonOids[polygonIndex]
            : polygonIndex;
    }

    /// <summary>
    /// Checks that a line part with a single vertex is rejected and leaves the frame without bounds
    /// or drawable content. It also checks that a single raw point is accepted and makes the frame
    /// drawable.
    /// </summary>
    internal static bool RunDrawableGeometryContractSmoke()
    {
        var emptyFrame = new GeometryData();
        var emptyPosition = 8;
        var emptyLineAccepted = AppendWkbParts(
            emptyFrame,
            new List<List<(double X, double Y)>>
            {
                new List<(double X, double Y)>
                {
                    (12.5, 34.5)
                }
            },
            emptyFrame.PolylineParts,
            ref emptyPosition,
            consumeBudget: false);

        var frame = new GeometryData();
        var position = 8;
        var geometry = new WkbReader.Geometry();
        geometry.Points.Add((0, 0));
        var rawPointAccepted = AppendWkbGeometry(frame, geometry, ref position);
        return !emptyLineAccepted &&
            !emptyFrame.HasBounds &&
            !HasDrawableGeometry(emptyFrame) &&
            rawPointAccepted &&
            frame.HasBounds &&
            HasDrawableGeometry(frame);
    }

    /// <summary>
    /// Counts come from the cache fields. A missing hit-test frame or visible frame reports zero
    /// labels.
    /// </summary>
    internal AnnotationDisplayCacheDebugSnapshot GetAnnotationDisplayCacheDebugSnapshot()
    {
        return new AnnotationDisplayCacheDebugSnapshot(
            EntryCount: _annotationDisplayCache.Count,
            Hits: _annotationDisplayCacheHits,
            Misses: _annotationDisplayCacheMisses,
            Stores: _annotationDisplayCacheStores,
            Bypasses: _annotationDisplayCacheBypasses,
            HitDataAnnotationCount: _hitData?.AnnotationLabels.Count ?? 0,
            DataAnnotationCount: _data?.AnnotationLabels.Count ?? 0);
    }

    /// <summary>
    /// Checks that a projection failing partway through leaves the frame without bounds instead of
    /// half-projected. Returning normally counts as a failed check, and only an
    /// InvalidDataException is caught.
    /// </summary>
    internal static bool RunProjectionFailureCommitBoundarySmoke()
    {
        var frame = new GeometryData();
        frame.Points.Add(new PointF(1, 1));
        frame.Points.Add(new PointF(2, 2));
        frame.Expand(1, 1);
        frame.Expand(2, 2);

        try
        {
            frame.ApplyProjection(new FailOnSecondProjection());
            return false;
        }
        catch (System.IO.InvalidDataException)
        {
            return !frame.HasBounds;
        }
    }

    /// <summary>
    /// Checks that zooming around a screen anchor keeps the same map point under that pixel, at the
    /// centre, edges and corners. It also checks view-centre clamping. Offsets follow the centre
    /// formula offsetX = W/2 - cx*scale and offsetY = H/2 + cy*scale, which matches the flipped Y
    /// in ProjectToScreen.
    /// </summary>
    internal AnchoredZoomContractSmokeResult RunAnchoredZoomContractSmoke()
    {
        var anchorMap = new MapPoint(8123.5, -4721.25);
        var oldScale = 2.75;
        var newScale = oldScale * 1.5;
        var viewportWidth = 1280.0;
        var viewportHeight = 720.0;
        // Worked numbers: 640 - 8123.5*2.75 = -21699.625, and 360 + (-4721.25)*2.75 = -12623.4375,
        // so the anchor map point starts at the viewport centre.
        var oldOffsetX = viewportWidth / 2 - anchorMap.X * oldScale;
        var oldOffsetY = viewportHeight / 2 + anchorMap.Y * oldScale;
        // Points one pixel inside each edge exercise the anchors far from the centre.
        var anchors = new[]
        {
            new System.Windows.Point(viewportWidth / 2, viewportHeight / 2),
            new System.Windows.Point(1, viewportHeight / 2),
            new System.Windows.Point(viewportWidth - 1, viewportHeight / 2),
            new System.Windows.Point(viewportWidth / 2, 1),
            new System.Windows.Point(viewportWidth / 2, viewportHeight - 1),
            new System.Windows.Point(1, 1),
            new System.Windows.Point(viewportWidth - 1, 1),
            new System.Windows.Point(1, viewportHeight - 1),
            new System.Windows.Point(viewportWidth - 1, viewportHeight - 1)
        };

        var maxError = 0.0;
        foreach (var anchorScreen in anchors)
        {
            var anchorBefore = ScreenToMap(anchorScreen, oldScale, oldOffsetX, oldOffsetY);
            var proposedCenter = ComputeAnchoredZoomCenter(
                anchorBefore,
                anchorScreen,
                viewportWidth,
                viewportHeight,
                newScale);
            var newOffsetX = viewportWidth / 2 - proposedCenter.X * newScale;
            var newOffsetY = viewportHeight / 2 + proposedCenter.Y * newScale;
            // If the proposed centre is right, the old map point projects back onto the same
            // screen pixel, so the error should be near zero.
            var anchorAfter = MapToScreen(anchorBefore, newScale, newOffsetX, newOffsetY);
            var error = Math.Sqrt(
                Math.Pow(anchorAfter.X - anchorScreen.X, 2) +
                Math.Pow(anchorAfter.Y - anchorScreen.Y, 2));
            maxError = Math.Max(maxError, error);
        }

        var tinyBounds = new Bounds(-1000, -750, 1000, 750);
        var intendedOutsideCenter = new MapPoint(320, -210);
        // At scale 4.125 the viewport spans about 310 by 175 map units, and (320, -210) lies well
        // inside the bounds. The clamp is therefore expected to leave it where it is.
        var clampedCenter = ClampViewCenterForVisibleViewport(intendedOutsideCenter, tinyBounds, newScale, viewportWidth, viewportHeight);
        var clampDistance = Math.Sqrt(
            Math.Pow(clampedCenter.X - intendedOutsideCenter.X, 2) +
            Math.Pow(clampedCenter.Y - intendedOutsideCenter.Y, 2));
        var overshootCenter = ClampViewCenterForVisibleViewport(new MapPoint(5000, -5000), tinyBounds, newScale, viewportWidth, viewportHeight);
        // A far-outside centre is expected to stop half a viewport past the bounds edge. With X =
        // 1000 + 640/4.125 ≈ 1155.15 and Y = -750 - 360/4.125 ≈ -837.27, the bounds corner sits on
        // the opposite viewport corner.
        var expectedOvershootX = tinyBounds.MaxX + (viewportWidth / 2) / newScale;
        var expectedOvershootY = tinyBounds.MinY - (viewportHeight / 2) / newScale;
        var overshootClamped =
            Math.Abs(overshootCenter.X - expectedOvershootX) < 1e-9 &&
            Math.Abs(overshootCenter.Y - expectedOvershootY) < 1e-9;

        var passed = maxError < 1e-9 && clampDistance < 1e-9 && overshootClamped;
        return new AnchoredZoomContractSmokeResult(passed, anchors.Length, maxError, clampDistance, overshootClamped);
    }

    /// <summary>
    /// Checks that a native raster whose rendered pixel box fills the expected box counts as
    /// complete. It also checks that a frame covering only a horizontal strip is rejected and
    /// yields no coverage figures.
    /// </summary>
    internal NativeFrameCompletenessContractSmokeResult RunNativeFrameCompletenessContractSmoke()
    {
        var frame = new GeometryData
        {
            NativeRasterOnly = true
        };
        var activation = new LayerActivationEventArgs(
            gdbPath: "contract-smoke.shp",
            layerIndex: 0,
            layerName: "Polygon",
            itemType: "polygon",
            geometryType: GDBPreviewer.Abstractions.PreviewerGeometryKind.Polygon,
            rowCount: 100371744,
            dataSourceKind: DataSourceKind.Shapefile);
        var layers = new[] { activation };
        // The rendered box 11..988 by 11..588 lies one pixel inside the expected box 10..989 by
        // 10..589, which is expected to pass.
        var complete = NativePreviewFrameResult.Unavailable with
        {
            Width = 1000,
            Height = 600,
            ExpectedPixelMinX = 10,
            ExpectedPixelMinY = 10,
            ExpectedPixelMaxX = 989,
            ExpectedPixelMaxY = 589,
            RenderedPixelMinX = 11,
            RenderedPixelMinY = 11,
            RenderedPixelMaxX = 988,
            RenderedPixelMaxY = 588
        };
        // Rows 250..349 cover only 100 of the 580 expected rows, which is expected to fail as a
        // partial crop.
        var regionLikeCrop = complete with
        {
            RenderedPixelMinY = 250,
            RenderedPixelMaxY = 349
        };

        var completeResult = IsNativeFrameCompleteForPresentation(
            frame,
            layers,
            complete,
            scale: 1.0,
            offsetX: 0.0,
            offsetY: 0.0,
            viewW: complete.Width,
            viewH: complete.Height,
            out _);
        var cropResult = IsNativeFrameCompleteForPresentation(
            frame,
            layers,
            regionLikeCrop,
            scale: 1.0,
            offsetX: 0.0,
            offsetY: 0.0,
            viewW: regionLikeCrop.Width,
            viewH: regionLikeCrop.Height,
            out var cropReason);
        var hasCoverage = TryComputeNativeResultPixelCoverage(complete, out var percentW, out var percentH);
        var hasCropCoverage = TryComputeNativeResultPixelCoverage(regionLikeCrop, out var cropPercentW, out var cropPercentH);
        var passed = completeResult && !cropResult && hasCoverage && !hasCropCoverage;
        return new NativeFrameCompletenessContractSmokeResult(
            passed,
            completeResult,
            !cropResult,
            percentW,
            percentH,
            cropPercentW,
            cropPercentH,
            cropReason);
    }

}
