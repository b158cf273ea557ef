/*
 * Builds the preview's layered canvas and lays out annotation labels on it. EnsurePreviewImage
 * sets up the stack bottom to top: basemap canvas at z 0, feature image at 10, feature overlay at
 * 15 and selection overlay at 20. UpdateFeatureOverlay refills the feature overlay by placing
 * labels, and uses the persistent annotation cache overlay when the frame has no labels. A
 * placement is computed per label, ranked, filtered against a collision grid, and the resulting
 * layout is kept in a small least-recently-used cache keyed by view state. PolygonCentroid and
 * PointInRing find a label point that lies inside a ring.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using System.Linq;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// Computes the area-weighted centroid with the shoelace sums. For the square
    /// (0,0),(2,0),(2,2),(0,2) the sums give a=8 and cx=cy=24, so the centroid is (24/24, 24/24) =
    /// (1,1). If the centroid falls outside a concave ring, a horizontal scanline at mid-height is
    /// used instead, and the midpoint of its widest inside span is returned.
    /// </summary>
    private static PointF PolygonCentroid(IReadOnlyList<PointF> ring)
    {
        // Fewer than three vertices enclose no area, so LineMidpoint is used instead.
        if (ring.Count < 3) return LineMidpoint(ring);
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i]; var q = ring[(i + 1) % ring.Count];
            double cross = p.X * q.Y - q.X * p.Y;
            a += cross; cx += (p.X + q.X) * cross; cy += (p.Y + q.Y) * cross;
        }
        // A near-zero signed area is a degenerate ring, which would make the division below blow
        // up, so LineMidpoint is used here too.
        if (Math.Abs(a) < 1e-12) return LineMidpoint(ring);
        var candidate = new PointF(cx / (3 * a), cy / (3 * a));
        if (PointInRing(candidate, ring)) return candidate;
        double y = (ring.Min(p => p.Y) + ring.Max(p => p.Y)) / 2.0;
        var xs = new List<double>();
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i]; var q = ring[(i + 1) % ring.Count];
            // The strict straddle test keeps horizontal edges out, so q.Y - p.Y is never zero
            // here. A vertex exactly at y is counted once, on only one side.
            if ((p.Y > y) != (q.Y > y)) xs.Add(p.X + (y - p.Y) * (q.X - p.X) / (q.Y - p.Y));
        }
        xs.Sort();
        double best = -1, bestX = candidate.X;
        // Sorted crossings pair up into inside spans under the even-odd rule. For crossings
        // [1,3,5,9] the spans are 2 and 4 wide, so bestX is 7.
        for (int i = 0; i + 1 < xs.Count; i += 2)
        {
            double gap = xs[i + 1] - xs[i];
            if (gap > best) { best = gap; bestX = (xs[i] + xs[i + 1]) / 2; }
        }
        // With no crossings best stays -1, and the first vertex is the last resort.
        return best >= 0 ? new PointF(bestX, y) : ring[0];
    }

    /// <summary>
    /// Even-odd ray cast toward +X: each edge that straddles point.Y and crosses to the right of
    /// the point flips the result. The straddle check also rules out a zero denominator.
    /// </summary>
    private static bool PointInRing(PointF point, IReadOnlyList<PointF> ring)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var a = ring[i]; var b = ring[j];
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Plain Euclidean distance between two points.
    /// </summary>
    private static double Distance(PointF a, PointF b) { var dx = b.X - a.X; var dy = b.Y - a.Y; return Math.Sqrt(dx * dx + dy * dy); }

    /// <summary>
    /// Sizes all layers to the view and makes sure each is a child of PreviewCanvas. It is safe to
    /// call on every redraw because every step first checks whether its element already exists.
    /// </summary>
    private void EnsurePreviewImage(double viewW, double viewH)
    {
        SetPreviewCanvasSize(viewW, viewH);
        EnsureBasemapCanvas(viewW, viewH);

        if (_previewImage is null)
        {
            _previewImage = new Image
            {
                Stretch = Media.Stretch.None,
                SnapsToDevicePixels = true
            };
            // Nearest-neighbour scaling with Stretch.None keeps the rendered bitmap pixel-exact
            // rather than smoothed.
            Media.RenderOptions.SetBitmapScalingMode(_previewImage, Media.BitmapScalingMode.NearestNeighbor);
        }

        if (!PreviewCanvas.Children.Contains(_previewImage))
        {
            PreviewCanvas.Children.Add(_previewImage);
        }

        Controls.Panel.SetZIndex(_previewImage, 10);
        _previewImage.Width = viewW;
        _previewImage.Height = viewH;
        ApplyFeatureOpacity();
        EnsureFeatureOverlay(viewW, viewH);
        EnsureSelectionOverlay(viewW, viewH);
    }

    private void ApplyFeatureOpacity()
    {
        if (_previewImage is null) return;
        if (_shapeOnlyPreviewMode)
        {
            _previewImage.Opacity = 1.0;
            return;
        }

        // Clamps the setting to [0.05, 1], so 0 becomes 0.05 and 1.5 becomes 1. Shape-only mode
        // always shows the image fully opaque.
        _previewImage.Opacity = Math.Max(0.05, Math.Min(1.0, AppSettings.Current.FeatureLayerOpacity));
    }

    private void EnsureFeatureOverlay(double viewW, double viewH)
    {
        // Created collapsed and not hit-testable, so label text never takes mouse input from the
        // layers below. UpdateFeatureOverlay decides when it is shown.
        _featureOverlay ??= new Controls.Canvas { IsHitTestVisible = false, Visibility = Visibility.Collapsed };

        if (!PreviewCanvas.Children.Contains(_featureOverlay))
        {
            PreviewCanvas.Children.Add(_featureOverlay);
        }

        Controls.Panel.SetZIndex(_featureOverlay, 15);
        _featureOverlay.Width = viewW;
        _featureOverlay.Height = viewH;
    }

    private void ClearFeatureOverlay()
    {
        if (_featureOverlay is null) return;
        _featureOverlay.Children.Clear();
        _featureOverlay.Visibility = Visibility.Collapsed;
        // The transform reset matters as well as clearing children: a leftover transform would
        // shift the next set of labels.
        _featureOverlay.RenderTransform = Transform.Identity;
    }

    private void EnsureSelectionOverlay(double viewW, double viewH)
    {
        _selectionOverlay ??= new Controls.Canvas { IsHitTestVisible = false };

        if (!PreviewCanvas.Children.Contains(_selectionOverlay))
        {
            PreviewCanvas.Children.Add(_selectionOverlay);
        }

        Controls.Panel.SetZIndex(_selectionOverlay, 20);
        _selectionOverlay.Width = viewW;
        _selectionOverlay.Height = viewH;
    }

    private void ClearSelectionOverlay()
    {
        if (_selectionOverlay is not null)
        {
            _selectionOverlay.Children.Clear();
            _selectionOverlay.RenderTransform = Transform.Identity;
        }
    }

    private void EnsureBasemapCanvas(double viewW, double viewH)
    {
        if (_basemapCanvas is null)
        {
            _basemapCanvas = new Controls.Canvas { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            // Inserted at index 0 so the basemap is the first child, and it also gets z-index 0
            // below, keeping it under everything else.
            PreviewCanvas.Children.Insert(0, _basemapCanvas);
        }
        else if (!PreviewCanvas.Children.Contains(_basemapCanvas))
        {
            PreviewCanvas.Children.Insert(0, _basemapCanvas);
        }

        Controls.Panel.SetZIndex(_basemapCanvas, 0);
        _basemapCanvas.Width = viewW;
        _basemapCanvas.Height = viewH;
    }

    /// <summary>
    /// Rebuilds the label overlay from scratch for one frame. The overlay is shown only if at least
    /// one element ended up on it.
    /// </summary>
    private void UpdateFeatureOverlay(
        GeometryData? frame,
        double viewW,
        double viewH,
        double scale,
        double offsetX,
        double offsetY,
        Bounds viewport)
    {
        EnsureFeatureOverlay(viewW, viewH);
        if (_featureOverlay is null) return;

        _featureOverlay.Children.Clear();
        _featureOverlay.RenderTransform = Transform.Identity;

        if (frame is null || !frame.HasBounds)
        {
            _featureOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        AddAnnotationLabelsToOverlay(frame, viewport, scale, offsetX, offsetY, selectedOnly: false, focus: false);
        if (frame.AnnotationLabels.Count == 0)
        {
            // The persistent cache overlay is tried only when the frame itself carries no
            // annotation labels.
            TryAddPersistentAnnotationCacheOverlay(viewport, scale, offsetX, offsetY, viewW, viewH);
        }
        _featureOverlay.Visibility = _featureOverlay.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reuses a cached layout when the view state matches, and otherwise runs
    /// LayoutAnnotationLabels and stores the result. The hit, miss, store and bypass counters feed
    /// only the PerfLog and debug state.
    /// </summary>
    private void AddAnnotationLabelsToOverlay(
        GeometryData frame,
        Bounds viewport,
        double scale,
        double offsetX,
        double offsetY,
        bool selectedOnly,
        bool focus)
    {
        if (_featureOverlay is null || frame.AnnotationLabels.Count == 0)
        {
            return;
        }

        var options = AnnotationLayoutOptions.CreateReadable(frame, viewport, _featureOverlay.Width, _featureOverlay.Height, scale, selectedOnly);
        var cacheKey = TryBuildAnnotationDisplayCacheKey(frame, viewport, scale, offsetX, offsetY, options, selectedOnly, focus);
        if (cacheKey is null)
        {
            // A null key means the cache is skipped entirely; that is counted as a bypass, not a
            // miss.
            _annotationDisplayCacheBypasses++;
        }

        if (cacheKey is not null && _annotationDisplayCache.TryGetValue(cacheKey, out var cachedFrame))
        {
            _annotationDisplayCacheHits++;
            // A hit moves the key to the most-recently-used end, so it survives eviction longer.
            TouchAnnotationDisplayCache(cacheKey);
            foreach (var placement in cachedFrame.Placements)
            {
                AddAnnotationLabelElement(_featureOverlay, placement);
            }

            PerfLog($"annotation display cache hit: labels={cachedFrame.Placements.Count:N0}, key={cacheKey}");
            return;
        }

        if (cacheKey is not null)
        {
            _annotationDisplayCacheMisses++;
        }

        var visibleLabels = LayoutAnnotationLabels(frame, viewport, scale, offsetX, offsetY, options, selectedOnly, focus);
        if (cacheKey is not null)
        {
            StoreAnnotationDisplayCache(cacheKey, new AnnotationDisplayFrame(visibleLabels.ToArray()));
        }

        foreach (var placement in visibleLabels)
        {
            AddAnnotationLabelElement(_featureOverlay, placement);
        }
    }

    private string? TryBuildAnnotationDisplayCacheKey(
        GeometryData frame,
        Bounds viewport,
        double scale,
        double offsetX,
        double offsetY,
        AnnotationLayoutOptions options,
        bool selectedOnly,
        bool focus)
    {
        // Numbers are formatted to three decimals in the invariant culture. Values closer together
        // than that share a key, for example scales 2.0001 and 2.0004 both become "2".
        static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        // Selection state and forced focus are not part of the key; those cases bypass the cache.
        if (selectedOnly || focus || _selectedOids.Count > 0 || _focusedSelectionOids.Count > 0)
        {
            return null;
        }

        if (frame.AnnotationLabels.Count == 0)
        {
            return null;
        }

        // The leading version tag separates these keys from any other format. Every input that
        // changes the layout, such as bounds, viewport, scale, offsets, view size and limits, is
        // joined with "|".
        return string.Join("|",
            "annotation-display-v1",
            GetSessionCacheIdentity(frame).ToString(CultureInfo.InvariantCulture),
            frame.AnnotationLabels.Count.ToString(CultureInfo.InvariantCulture),
            F(frame.MinX), F(frame.MinY), F(frame.MaxX), F(frame.MaxY),
            F(viewport.MinX), F(viewport.MinY), F(viewport.MaxX), F(viewport.MaxY),
            F(scale), F(offsetX), F(offsetY),
            F(options.ViewWidth), F(options.ViewHeight),
            options.MaxVisibleLabels.ToString(CultureInfo.InvariantCulture),
            options.MaxCandidateCount.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Keeps the dictionary and the order list in step: an existing key is replaced and moved to
    /// the end, while a new key is appended. Keys are then evicted from the front, the least
    /// recently used, until the count is within AnnotationDisplayCacheCapacity.
    /// </summary>
    private void StoreAnnotationDisplayCache(string key, AnnotationDisplayFrame frame)
    {
        if (_annotationDisplayCache.ContainsKey(key))
        {
            _annotationDisplayCache[key] = frame;
            _annotationDisplayCacheStores++;
            TouchAnnotationDisplayCache(key);
            return;
        }

        _annotationDisplayCache[key] = frame;
        _annotationDisplayCacheStores++;
        _annotationDisplayCacheOrder.AddLast(key);
        while (_annotationDisplayCacheOrder.Count > AnnotationDisplayCacheCapacity)
        {
            var oldest = _annotationDisplayCacheOrder.First!.Value;
            _annotationDisplayCacheOrder.RemoveFirst();
            _annotationDisplayCache.Remove(oldest);
        }
    }

    private void TouchAnnotationDisplayCache(string key)
    {
        // A key missing from the order list is ignored, leaving the order unchanged.
        var node = _annotationDisplayCacheOrder.Find(key);
        if (node is null)
        {
            return;
        }

        _annotationDisplayCacheOrder.Remove(node);
        // The same node is re-linked at the tail rather than a new one allocated.
        _annotationDisplayCacheOrder.AddLast(node);
    }

    private void ClearAnnotationDisplayCache()
    {
        _annotationDisplayCache.Clear();
        _annotationDisplayCacheOrder.Clear();
    }

    /// <summary>
    /// Clears the cache and zeroes the hit, miss, store and bypass counters together, so the
    /// statistics start fresh.
    /// </summary>
    private void ResetAnnotationDisplayCacheDebugState()
    {
        ClearAnnotationDisplayCache();
        _annotationDisplayCacheHits = 0;
        _annotationDisplayCacheMisses = 0;
        _annotationDisplayCacheStores = 0;
        _annotationDisplayCacheBypasses = 0;
    }

    /// <summary>
    /// Greedy label placement. Candidates are collected in frame order, sorted by focus, then
    /// priority and then Oid, and then accepted in that order if their padded bounds fit in the
    /// collision grid.
    /// </summary>
    private List<AnnotationPlacement> LayoutAnnotationLabels(
        GeometryData frame,
        Bounds viewport,
        double scale,
        double offsetX,
        double offsetY,
        AnnotationLayoutOptions options,
        bool selectedOnly,
        bool focus)
    {
        var candidates = new List<AnnotationLabelCandidate>(Math.Min(frame.AnnotationLabels.Count, options.MaxCandidateCount));

        foreach (var label in frame.AnnotationLabels)
        {
            var isSelected = _selectedOids.Contains(label.Oid) || _focusedSelectionOids.Contains(label.Oid);
            if (selectedOnly && !isSelected)
            {
                continue;
            }

            // Selected labels skip the viewport test, so a selected label outside the view can
            // still be placed (CreateAnnotationPlacement clamps it inside).
            if (!isSelected &&
                (label.X < viewport.MinX || label.X > viewport.MaxX || label.Y < viewport.MinY || label.Y > viewport.MaxY))
            {
                continue;
            }

            var placement = CreateAnnotationPlacement(label, scale, offsetX, offsetY, options, isSelected || focus);
            if (placement is null)
            {
                continue;
            }

            var priority = ComputeAnnotationPriority(label, placement, isSelected || focus);
            candidates.Add(new AnnotationLabelCandidate(label, placement, isSelected || focus, priority));

            // The candidate cap applies only when not showing selected labels alone. Because
            // gathering stops early, frame order decides which labels are considered.
            if (candidates.Count >= options.MaxCandidateCount && !selectedOnly)
            {
                break;
            }
        }

        candidates.Sort((a, b) =>
        {
            var focusCompare = b.IsFocused.CompareTo(a.IsFocused);
            if (focusCompare != 0) return focusCompare;

            var priorityCompare = b.Priority.CompareTo(a.Priority);
            if (priorityCompare != 0) return priorityCompare;

            // Oid breaks ties, so the same input always gives the same order and the same layout.
            return a.Label.Oid.CompareTo(b.Label.Oid);
        });

        var placements = new List<AnnotationPlacement>(Math.Min(candidates.Count, options.MaxVisibleLabels));
        var collision = new AnnotationCollisionGrid(options.ViewWidth, options.ViewHeight, AnnotationCollisionCellSize);
        var textLabelCount = 0;

        foreach (var candidate in candidates)
        {
            // Focused or selected-only labels bypass both the visible-label limit and the
            // collision test.
            var mustRender = candidate.IsFocused || selectedOnly;
            if (!mustRender && textLabelCount >= options.MaxVisibleLabels)
            {
                break;
            }

            var bounds = candidate.Placement.CollisionBounds;
            // Two pixels of padding on every side keep accepted labels from touching each other.
            bounds.Inflate(2.0, 2.0);

            if (!mustRender && !collision.TryReserve(bounds))
            {
                continue;
            }

            if (mustRender)
            {
                // Forced labels still reserve their space, so labels placed after them avoid
                // overlapping them.
                collision.Reserve(bounds);
            }

            placements.Add(candidate.Placement);
            if (!mustRender)
            {
                textLabelCount++;
            }

            // MaxAnnotationOverlayLabels is a hard cap that also counts forced labels.
            if (placements.Count >= MaxAnnotationOverlayLabels)
            {
                break;
            }
        }

        return placements;
    }

    /// <summary>
    /// Returns null for blank text, and for unfocused labels whose rotated bounds miss the screen.
    /// </summary>
    private AnnotationPlacement? CreateAnnotationPlacement(
        AnnotationLabel label,
        double scale,
        double offsetX,
        double offsetY,
        AnnotationLayoutOptions options,
        bool focus)
    {
        var anchor = ProjectToScreen(new PointF(label.X, label.Y), scale, offsetX, offsetY);
        var baseFontSize = ResolveAnnotationFontSize(label, options);
        var displayText = NormalizeAnnotationDisplayText(label.Text, focus);

        if (string.IsNullOrWhiteSpace(displayText))
        {
            return null;
        }

        // Width is an estimate capped at 75% of the view width. Height is max(size+2, size×1.18):
        // 14.16 px at size 12 and 10 px at size 8.
        var textWidth = Math.Min(
            options.ViewWidth * 0.75,
            EstimateAnnotationTextWidth(displayText, baseFontSize, label.Bold));
        var textHeight = Math.Max(baseFontSize + 2.0, baseFontSize * 1.18);

        var xOffset = Math.Max(-48, Math.Min(48, label.XOffset));
        // Offsets are clamped to ±48 px. The Y offset is negated, so a positive YOffset moves the
        // label up on screen.
        var yOffset = Math.Max(-48, Math.Min(48, -label.YOffset));

        var left = ResolveAnnotationLeft(anchor.X + xOffset, textWidth, label.HorizontalAlignment);
        var top = ResolveAnnotationTop(anchor.Y + yOffset, textHeight, label.VerticalAlignment);
        var bounds = BuildRotatedBounds(left, top, textWidth, textHeight, label.Angle);

        // The visibility test uses the unclamped position, so only labels that actually reach the
        // screen get pulled inside by the clamp below.
        if (!focus && !bounds.IntersectsWith(options.ScreenBounds))
        {
            return null;
        }

        // Keep every rendered label within the window. Bottom/right anchors are intentionally clamped rather than retained off-screen.
        left = ClampAnnotationCoordinate(left, textWidth, options.ViewWidth);
        top = ClampAnnotationCoordinate(top, textHeight, options.ViewHeight);
        // Bounds are rebuilt after clamping so collision testing uses the final position.
        bounds = BuildRotatedBounds(left, top, textWidth, textHeight, label.Angle);

        return new AnnotationPlacement(label, displayText, left, top, textWidth, textHeight, baseFontSize, bounds, focus);
    }

    /// <summary>
    /// Keeps a label 4 px inside the view. With extent 800 and size 100, the maximum is 696, so 750
    /// becomes 696 and -10 becomes 4. A label too big to fit (maximum ≤ 4) is pinned to 4.
    /// </summary>
    private static double ClampAnnotationCoordinate(double value, double size, double extent)
    {
        var margin = 4.0;
        var maxValue = extent - margin - size;
        if (maxValue <= margin)
        {
            return margin;
        }

        return Math.Max(margin, Math.Min(maxValue, value));
    }

    /// <summary>
    /// A non-positive size defaults to 12, and the zoom tier sets the cap: 12, 16, 22 or 32. Size
    /// 20 at zoom 3 gives 16, and size 5 at any zoom is raised to the 8 floor.
    /// </summary>
    private static double ResolveAnnotationFontSize(AnnotationLabel label, AnnotationLayoutOptions options)
    {
        var requested = label.FontSize <= 0 ? 12.0 : label.FontSize;
        var zoomCap = options.ZoomFactor < 2.0
            ? 12.0
            : options.ZoomFactor < 6.0
                ? 16.0
                : options.ZoomFactor < 14.0
                    ? 22.0
                    : 32.0;
        return Math.Max(8.0, Math.Min(zoomCap, requested));
    }

    private static string NormalizeAnnotationDisplayText(string text, bool focus)
    {
        // Whitespace runs become single spaces. Unfocused text over 48 characters is cut to 47
        // plus an ellipsis, so it stays 48 long.
        var normalized = Regex.Replace(text.Trim(), "\\s+", " ");
        if (focus || normalized.Length <= 48)
        {
            return normalized;
        }

        return normalized[..47] + "…";
    }

    /// <summary>
    /// Width in ems: 0.35 for ASCII whitespace, 0.58 for other ASCII and 0.96 for anything else.
    /// "Main St" at size 12 gives 6×0.58+0.35 = 3.83 em, which is 45.96 px. Bold adds 6%, and the
    /// result is never less than one font size.
    /// </summary>
    private static double EstimateAnnotationTextWidth(string text, double fontSize, bool bold)
    {
        var pixels = 0.0;
        foreach (var ch in text)
        {
            pixels += ch <= 127 ? (char.IsWhiteSpace(ch) ? 0.35 : 0.58) : 0.96;
        }

        var boldScale = bold ? 1.06 : 1.0;
        return Math.Max(fontSize, pixels * fontSize * boldScale);
    }

    /// <summary>
    /// 0 anchors the left edge and 2 the right edge; null or any other value centres the text on
    /// the anchor.
    /// </summary>
    private static double ResolveAnnotationLeft(double anchorX, double width, int? horizontalAlignment)
    {
        return (horizontalAlignment ?? 1) switch
        {
            0 => anchorX,
            2 => anchorX - width,
            _ => anchorX - width / 2.0
        };
    }

    /// <summary>
    /// 0 puts the anchor at the top and 2 at the bottom. The null default of 3, like any other
    /// value, centres the text vertically.
    /// </summary>
    private static double ResolveAnnotationTop(double anchorY, double height, int? verticalAlignment)
    {
        return (verticalAlignment ?? 3) switch
        {
            0 => anchorY,
            2 => anchorY - height,
            _ => anchorY - height / 2.0
        };
    }

    /// <summary>
    /// Axis-aligned box around the label rotated about its centre, matching the centre-origin
    /// RotateTransform used when drawing. A 100×20 label at 90° becomes 20×100 around the same
    /// centre.
    /// </summary>
    private static Rect BuildRotatedBounds(double left, double top, double width, double height, double angle)
    {
        var radians = Math.Abs(angle) * Math.PI / 180.0;
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));
        var rotatedWidth = width * cos + height * sin;
        var rotatedHeight = width * sin + height * cos;
        var centerX = left + width / 2.0;
        var centerY = top + height / 2.0;
        return new Rect(centerX - rotatedWidth / 2.0, centerY - rotatedHeight / 2.0, rotatedWidth, rotatedHeight);
    }

    /// <summary>
    /// Focused labels get a constant that outranks any computed score. Otherwise the score is
    /// font×12 + min(length, 24)×1.5 + class score, where class IDs 1–19 give 19 down to 1 and 0 or
    /// ≥20 give nothing. Font 12, length 10, class 3 scores 144+15+17 = 176.
    /// </summary>
    private static double ComputeAnnotationPriority(AnnotationLabel label, AnnotationPlacement placement, bool focused)
    {
        if (focused)
        {
            return 1000000.0;
        }

        var fontScore = placement.FontSize * 12.0;
        var lengthScore = Math.Min(placement.DisplayText.Length, 24) * 1.5;
        var classScore = label.AnnotationClassId == 0 ? 0 : Math.Max(0, 20 - Math.Min(label.AnnotationClassId, 20));
        return fontScore + lengthScore + classScore;
    }

    private void AddAnnotationLabelElement(Controls.Canvas target, AnnotationPlacement placement)
    {
        var label = placement.Label;
        var block = new Controls.TextBlock
        {
            Text = placement.DisplayText,
            FontSize = placement.FontSize,
            FontFamily = ResolveAnnotationFontFamily(label.FontName),
            FontWeight = placement.Focused || label.Bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontStyle = label.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = placement.Focused ? _focusBrush : Media.Brushes.Black,
            Background = Media.Brushes.Transparent,
            IsHitTestVisible = false,
            TextWrapping = TextWrapping.NoWrap,
            SnapsToDevicePixels = true,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.White,
                ShadowDepth = 0,
                BlurRadius = placement.Focused ? 4.0 : 2.5,
                Opacity = 0.95
            }
        };

        // Display formatting mode snaps glyphs to pixels, which keeps small label text sharp.
        Media.TextOptions.SetTextFormattingMode(block, Media.TextFormattingMode.Display);

        if (label.Underline)
        {
            block.TextDecorations = TextDecorations.Underline;
        }

        if (Math.Abs(label.Angle) > 0.01)
        {
            block.RenderTransformOrigin = new Point(0.5, 0.5);
            // The rotation is negated and centred, so the drawn text matches the box computed by
            // BuildRotatedBounds. Angles within 0.01° get no transform.
            block.RenderTransform = new RotateTransform(-label.Angle);
        }

        Controls.Canvas.SetLeft(block, placement.Left);
        Controls.Canvas.SetTop(block, placement.Top);
        target.Children.Add(block);
    }

    /// <summary>
    /// Falls back to the control's own FontFamily when the name is blank or the constructor throws.
    /// </summary>
    private Media.FontFamily ResolveAnnotationFontFamily(string fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName))
        {
            return FontFamily;
        }

        try
        {
            return new Media.FontFamily(fontName.Trim());
        }
        catch
        {
            return FontFamily;
        }
    }
}
