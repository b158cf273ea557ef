/*
 * Code-behind for a WPF map preview that works out which feature a click hits, saves the canvas as
 * a PNG, and exports selected features through a kernel session. A click in map coordinates goes
 * to TryPickOid, which checks polygons first, then lines, points and labels, each stage running
 * only when the earlier ones found nothing. Both export paths first check a feature flag and
 * report every outcome, including failures, in TxtPreviewStatus. The static fields are shared by
 * every instance of the control: an HTTP client, an eight-slot semaphore, a lock object, a weak
 * fingerprint table and a revision map.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Net.Http;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : System.Windows.Controls.UserControl
    {
        private static readonly System.Net.Http.HttpClient s_tileHttp = CreateTileHttpClient();
        /// <summary>
        /// Holds eight slots, so no more than eight callers can be inside the gate at once across
        /// all instances.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim s_tileLoadGate = new(8);
        private static readonly object s_cacheLock = new();
        /// <summary>
        /// Keyed weakly by the event-args object, so an entry lives only while that activation
        /// object is still reachable elsewhere.
        /// </summary>
        private static readonly ConditionalWeakTable<LayerActivationEventArgs, SourceFingerprint> s_sourceFingerprints = new();
        private static readonly ConcurrentDictionary<string, string> s_loadedSourceRevisions =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly SessionCacheIdentityProvider s_cacheIdentityProvider = new();

        private readonly struct TileRange
        {
            public TileRange(int minX, int minY, int maxX, int maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
                // The range is inclusive on both ends, so minX 2, maxX 4, minY 5, maxY 5 gives 3 ×
                // 1 = 3 tiles; an inverted range gives 0 rather than a negative count.
                Count = maxX >= minX && maxY >= minY ? (maxX - minX + 1) * (maxY - minY + 1) : 0;
            }

            public int MinX { get; }
            public int MinY { get; }
            public int MaxX { get; }
            public int MaxY { get; }
            public int Count { get; }
        }

        private sealed class LayerProjectionContext
        {
            private LayerProjectionContext(Bounds sourceExtent, ISpatialProjection projection)
            {
                SourceExtent = sourceExtent;
                Projection = projection;
            }

            public Bounds SourceExtent { get; }
            public ISpatialProjection Projection { get; }

            /// <summary>
            /// The optional spatialRefName overrides the activation's own reference name only when
            /// it is not null or whitespace; the extent is resolved first because the projection is
            /// built from its four corners.
            /// </summary>
            public static LayerProjectionContext Create(
                LayerActivationEventArgs e,
                Bounds fallbackSourceBounds,
                string? spatialRefName = null)
            {
                var sourceExtent = ResolveSourceExtent(e, fallbackSourceBounds);
                var projection = SpatialProjectionFactory.CreateDefaultViewportProjection(
                    string.IsNullOrWhiteSpace(spatialRefName) ? e.SpatialRefName : spatialRefName,
                    sourceExtent.MinX,
                    sourceExtent.MinY,
                    sourceExtent.MaxX,
                    sourceExtent.MaxY);
                return new LayerProjectionContext(sourceExtent, projection);
            }

            /// <summary>
            /// Metadata is copied before the geometry is reprojected, so the data records its
            /// source, view and status names even if the projection changes it.
            /// </summary>
            public void Apply(GeometryData data)
            {
                ApplyMetadata(data);
                data.ApplyProjection(Projection);
            }

            public void ApplyMetadata(GeometryData data)
            {
                data.SourceSpatialRefName = Projection.SourceName;
                data.ViewSpatialRefName = Projection.TargetName;
                data.ProjectionStatusText = Projection.StatusText;
            }

            /// <summary>
            /// Prefers the native extent, then the caller's fallback if valid, and otherwise a unit
            /// box, so the projection always gets a finite extent.
            /// </summary>
            private static Bounds ResolveSourceExtent(LayerActivationEventArgs e, Bounds fallbackSourceBounds)
            {
                if (TryGetNativeExtent(e, out var nativeExtent))
                {
                    return nativeExtent;
                }

                return IsValid(fallbackSourceBounds)
                    ? fallbackSourceBounds
                    : new Bounds(0, 0, 1, 1);
            }

            private static bool IsValid(Bounds bounds)
            {
                // Zero-width or zero-height boxes pass because equal min and max are allowed; NaN
                // or infinite edges fail.
                return double.IsFinite(bounds.MinX)
                    && double.IsFinite(bounds.MinY)
                    && double.IsFinite(bounds.MaxX)
                    && double.IsFinite(bounds.MaxY)
                    && bounds.MaxX >= bounds.MinX
                    && bounds.MaxY >= bounds.MinY;
            }
        }

        private readonly struct Bounds
        {
            public readonly double MinX;
            public readonly double MinY;
            public readonly double MaxX;
            public readonly double MaxY;

            public Bounds(double minX, double minY, double maxX, double maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public bool Intersects(double minX, double minY, double maxX, double maxY)
            {
                // Edges count as overlapping, so a box that only touches this one still
                // intersects.
                return !(maxX < MinX || minX > MaxX || maxY < MinY || minY > MaxY);
            }

            public bool Contains(double x, double y)
            {
                // Inclusive on all sides, so a point exactly on an edge is contained.
                return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
            }
        }

        private sealed class RenderPerfInfo
        {
            public long QueryMs;
            public long ClassifyMs;
            public long ProjectMs;
            public long DrawMs;
            public long PresentMs;
            public long TotalMs;
            public int VisiblePolygons;
            public int VisibleLines;
            public int VisiblePoints;
            public int JobCount;
            public int PoolNeed;
            public int BandCount;

            public string BuildSummary()
            {
                var visible = VisiblePolygons + VisibleLines + VisiblePoints;
                // The total shown is TotalMs plus PresentMs, so TotalMs 120 and PresentMs 15
                // display as 135ms; classify and draw times are not shown, and the visible count
                // adds the three geometry kinds.
                return $"渲染 {TotalMs + PresentMs}ms / 查询 {QueryMs}ms / 投影 {ProjectMs}ms / 写屏 {PresentMs}ms / 可见 {visible:N0}";
            }
        }


        /// <summary>
        /// An empty dataset gives no hit, and a truncated one gives no hit with the truncated flag
        /// set, so the caller can tell the two apart. The click box narrows each spatial query,
        /// while mapX and mapY are the exact click in the same coordinates as the parts. The layer
        /// id stays 0 when nothing is found.
        /// </summary>
        private static PickResult TryPickOid(GeometryData data, Bounds clickBounds, double mapX, double mapY, double tol)
        {
            if (!data.HasBounds)
                return new PickResult(null, false, 0);

            if (data.Truncated)
                return new PickResult(null, true, 0);

            long? best = null;
            var bestLayerId = 0;

            // Counts, for each layer and OID, how many of its rings contain the click. An odd
            // count means inside, so for a shape with an outer ring and a hole, a click in the
            // hole hits both rings, the count is even and the feature is skipped.
            var polygonCandidates = new Dictionary<(int LayerId, long Oid), (bool Odd, double Area)>();
            foreach (var pi in data.QueryPolygons(clickBounds))
            {
                var ring = data.PolygonParts[pi];
                if (!PointInPolygon(mapX, mapY, ring))
                    continue;

                var oid = pi < data.PolygonOids.Count ? data.PolygonOids[pi] : -1;
                // Parts with a negative OID, or with none stored, are never candidates.
                if (oid < 0)
                    continue;

                // The key includes the layer id, so the same OID in two layers is counted
                // separately.
                var key = (GetLayerId(data.PolygonLayerIds, pi), oid);
                var area = PolygonArea(ring);
                if (polygonCandidates.TryGetValue(key, out var existing))
                    polygonCandidates[key] = (!existing.Odd, Math.Min(existing.Area, area));
                else
                    polygonCandidates[key] = (true, area);
            }

            var bestArea = double.PositiveInfinity;
            foreach (var candidate in polygonCandidates)
            {
                // Among features with odd parity, the one with the smallest area wins, so a small
                // polygon lying inside a large one is picked over the large one.
                if (candidate.Value.Odd && candidate.Value.Area < bestArea)
                {
                    bestArea = candidate.Value.Area;
                    best = candidate.Key.Oid;
                    bestLayerId = candidate.Key.LayerId;
                }
            }

            if (best == null)
            {
                // Starting from the tolerance means only lines strictly closer than tol can win; a
                // distance exactly equal to tol is ignored.
                var bestLine = tol;
                foreach (var li in data.QueryPolylines(clickBounds))
                {
                    if (li >= data.PolylineOids.Count) continue;
                    var line = data.PolylineParts[li];
                    var dist = DistanceToPolyline(mapX, mapY, line);
                    if (dist < bestLine)
                    {
                        bestLine = dist;
                        best = data.PolylineOids[li];
                        bestLayerId = GetLayerId(data.PolylineLayerIds, li);
                    }
                }
            }

            if (best == null)
            {
                // Uses the same strict tolerance rule as lines, measured as straight-line distance
                // to each point.
                var bestPt = tol;
                foreach (var pi in data.QueryPoints(clickBounds))
                {
                    if (pi >= data.PointOids.Count) continue;
                    var pt = data.Points[pi];
                    var dx = pt.X - mapX;
                    var dy = pt.Y - mapY;
                    var dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist < bestPt)
                    {
                        bestPt = dist;
                        best = data.PointOids[pi];
                        bestLayerId = GetLayerId(data.PointLayerIds, pi);
                    }
                }
            }

            // 点中标注文字时也选中其所属要素
            if (best == null)
            {
                var bestLabel = tol;
                foreach (var label in data.AnnotationLabels)
                {
                    // Labels are not spatially indexed here, so the click box filters them by hand
                    // before the distance test.
                    if (label.X < clickBounds.MinX || label.X > clickBounds.MaxX ||
                        label.Y < clickBounds.MinY || label.Y > clickBounds.MaxY)
                        continue;
                    var dx = label.X - mapX;
                    var dy = label.Y - mapY;
                    var dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist < bestLabel)
                    {
                        bestLabel = dist;
                        best = label.Oid;
                        bestLayerId = label.LayerId;
                    }
                }
            }

            return new PickResult(best, false, bestLayerId);
        }

        /// <summary>
        /// Uses ray casting: each edge that a horizontal ray to the right of the click crosses
        /// flips the inside flag. The straddle test runs first, so yj minus yi is never zero when
        /// the division happens. For a unit square, a click at (0.5, 0.5) crosses one edge and
        /// counts as inside.
        /// </summary>
        private static bool PointInPolygon(double px, double py, List<PointF> ring)
        {
            var n = ring.Count;
            if (n < 3) return false;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var xi = ring[i].X; var yi = ring[i].Y;
                var xj = ring[j].X; var yj = ring[j].Y;
                if ((yi > py) != (yj > py) &&
                    px < (xj - xi) * (py - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Uses the shoelace formula with an absolute value, so ring orientation does not matter.
        /// For (0,0), (1,0), (1,1), (0,1) the cross terms sum to 2, which gives an area of 1. Rings
        /// with fewer than three vertices count as zero area.
        /// </summary>
        private static double PolygonArea(List<PointF> ring)
        {
            var n = ring.Count;
            if (n < 3)
                return 0;

            double sum = 0;
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                sum += ring[i].X * ring[j].Y - ring[j].X * ring[i].Y;
            }

            return Math.Abs(sum / 2);
        }

        private static double DistanceToPolyline(double px, double py, List<PointF> line)
        {
            // A line with fewer than two vertices returns infinity, so it can never come within
            // the tolerance.
            if (line.Count < 2) return double.PositiveInfinity;
            double best = double.PositiveInfinity;
            for (int i = 0; i < line.Count - 1; i++)
            {
                var d = DistanceToSegment(px, py, line[i].X, line[i].Y, line[i + 1].X, line[i + 1].Y);
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the parameter t to the range 0 to 1. For
        /// the segment (0,0) to (10,0) and the point (12,3), t is 1.2 and clamps to 1, so the
        /// closest point is (10,0) and the distance is about 3.606. Segments that are almost zero
        /// length fall back to the distance to the start point.
        /// </summary>
        private static double DistanceToSegment(double px, double py, double ax, double ay, double bx, double by)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            if (len2 < 1e-18)
            {
                var ddx = px - ax; var ddy = py - ay;
                return Math.Sqrt(ddx * ddx + ddy * ddy);
            }
            var t = ((px - ax) * dx + (py - ay) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            var cx = ax + t * dx;
            var cy = ay + t * dy;
            var ex = px - cx; var ey = py - cy;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Wired to both Checked and Unchecked, so subscribers receive the current state after
        /// every toggle; with no subscribers nothing happens.
        /// </summary>
        private void BtnFeatureProperties_CheckedChanged(object sender, RoutedEventArgs e)
        {
            FeaturePropertiesToggleChanged?.Invoke(FeaturePropertiesEnabled);
        }

        private void BtnExportPng_Click(object sender, RoutedEventArgs e)
        {
            if (!FeatureGate.IsEnabled("gdbpreviewer.intrinsic.preview-image-export"))
            {
                TxtPreviewStatus.Text = "空间预览图片导出已在设置中关闭。";
                return;
            }
            if (_data == null || !_data.HasBounds || _previewImage?.Source == null)
            {
                TxtPreviewStatus.Text = "当前没有可导出的图形。";
                return;
            }

            try
            {
                // The size is rounded up, so a canvas 300.4 wide exports at 301 pixels.
                var exportWidth = (int)Math.Ceiling(PreviewCanvas.Width);
                var exportHeight = (int)Math.Ceiling(PreviewCanvas.Height);
                if (exportWidth <= 0 || exportHeight <= 0)
                {
                    TxtPreviewStatus.Text = "画布尺寸无效，无法导出。";
                    return;
                }

                var dialog = new SaveFileDialog
                {
                    Title = "导出空间预览图片",
                    Filter = "PNG 图片 (*.png)|*.png",
                    FileName = BuildExportFileName()
                };
                // The trailing backslash is trimmed first, so a path such as C:\data\a.gdb\ gives
                // C:\data rather than the .gdb folder itself.
                FileDialogDefaults.ApplyExportDirectory(dialog, _current?.GdbPath is null ? null : Path.GetDirectoryName(_current.GdbPath.TrimEnd('\\')));
                if (dialog.ShowDialog() != true)
                    return;
                FileDialogDefaults.RememberExportDirectory(dialog.FileName);

                using (DiagnosticsLog.Measure("导出空间预览图片 " + BuildExportFileName(), true))
                {
                    // At 96 DPI one device-independent unit maps to one pixel, so the bitmap
                    // matches the canvas size.
                    var bitmap = new RenderTargetBitmap(
                        exportWidth,
                        exportHeight,
                        96,
                        96,
                        PixelFormats.Pbgra32);
                    var visual = new DrawingVisual();
                    using (var ctx = visual.RenderOpen())
                    {
                        // 底色（画布背景色）
                        var background = ResolveBrush("SurfaceBrush", "#FFFFFF");
                        ctx.DrawRectangle(background, null, new Rect(0, 0, exportWidth, exportHeight));
                        // A VisualBrush draws the live canvas into the rectangle, so the image
                        // shows what is on screen, overlays included.
                        var drawBrush = new VisualBrush(PreviewCanvas);
                        ctx.DrawRectangle(drawBrush, null, new Rect(0, 0, exportWidth, exportHeight));
                    }
                    bitmap.Render(visual);

                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    // File.Create replaces any existing file at the chosen path.
                    using (var stream = File.Create(dialog.FileName))
                    {
                        encoder.Save(stream);
                    }
                }

                DiagnosticsLog.Info($"空间预览图片导出完成：{dialog.FileName}");
                TxtPreviewStatus.Text = $"已导出图片：{Path.GetFileName(dialog.FileName)}";
            }
            catch (Exception ex)
            {
                TxtPreviewStatus.Text = $"导出失败：{ex.Message}";
                DiagnosticsLog.Error($"空间预览图片导出失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Any format other than "shp", compared ignoring case, exports to a file geodatabase.
        /// </summary>
        private void ExportSelectedFeaturesTo(string format)
        {
            if (!FeatureGate.IsEnabled("gdbpreviewer.intrinsic.spatial-export"))
            {
                TxtPreviewStatus.Text = "空间数据导出已在设置中关闭。";
                return;
            }
            // The activation that made the current selection takes precedence over the layer
            // currently shown.
            var activation = _selectionActivation ?? _current;
            if (activation == null || !activation.HasGeometry || string.IsNullOrWhiteSpace(activation.GdbPath))
            {
                TxtPreviewStatus.Text = "当前图层无法导出为空间数据。";
                return;
            }

            if (_selectedOids.Count == 0)
            {
                TxtPreviewStatus.Text = "请先选择要导出的要素。";
                return;
            }

            var useShp = string.Equals(format, "shp", StringComparison.OrdinalIgnoreCase);
            var safeName = MakeSafeFileName(activation.LayerName);
            var dialog = new SaveFileDialog
            {
                Title = useShp ? "导出所选要素为 Shapefile" : "导出所选要素为文件地理数据库",
                Filter = useShp ? "Shapefile (*.shp)|*.shp" : "文件地理数据库 (*.gdb)|*.gdb",
                FileName = useShp ? safeName + ".shp" : safeName + ".gdb",
                AddExtension = true,
                OverwritePrompt = true
            };
            FileDialogDefaults.ApplyExportDirectory(dialog, Path.GetDirectoryName(activation.GdbPath.TrimEnd('\\')));
            var owner = Window.GetWindow(this);
            if (dialog.ShowDialog(owner) != true)
                return;
            FileDialogDefaults.RememberExportDirectory(dialog.FileName);

            // The selected OIDs are copied before export, so the request and the reported count
            // both use this copy.
            var oids = new List<long>(_selectedOids.Count);
            foreach (var oid in _selectedOids)
                oids.Add(oid);

            try
            {
                TxtPreviewStatus.Text = $"正在导出所选 {oids.Count:N0} 个要素…";
                DiagnosticsLog.Info($"开始导出空间预览所选要素：{activation.LayerName} count={oids.Count:N0} -> {dialog.FileName}");
                using (DiagnosticsLog.Measure("导出空间预览所选要素 " + activation.LayerName, true))
                using (var session = PreviewerRuntime.Kernel.Open(activation.GdbPath))
                {
                    var request = new ExportRequestDescriptor(
                        PreviewerExportScope.SelectedFeatures,
                        activation.GdbPath,
                        dialog.FileName,
                        useShp ? PreviewerExportFormat.Shapefile : PreviewerExportFormat.FileGeodatabase,
                        activation.LayerIndex,
                        activation.LayerName,
                        useShp ? null : safeName,
                        oids);
                    var plan = ExportPlanCoordinator.CreateWithCrsDecision(Window.GetWindow(this), session, request);
                    // A plan that cannot run shows the message of its first blocking issue, or a
                    // generic one, and returns; the using blocks still dispose the session.
                    if (!plan.CanExecute)
                    {
                        var planIssue = plan.Issues.FirstOrDefault(i => i.Severity == DataSourceIssueSeverity.Blocking);
                        var message = planIssue?.Message ?? "当前导出计划不可执行。";
                        TxtPreviewStatus.Text = message;
                        return;
                    }
                    var result = session.ExecuteExportPlan(plan);
                    DiagnosticsLog.Info("空间预览所选要素导出结果：" + result.Message.Replace(Environment.NewLine, " "));
                }
                DiagnosticsLog.Info($"空间预览所选要素导出完成：{dialog.FileName}");
                TxtPreviewStatus.Text = $"已导出所选 {oids.Count:N0} 个要素：{dialog.FileName}";
            }
            catch (Exception ex)
            {
                TxtPreviewStatus.Text = $"导出失败：{ex.Message}";
                DiagnosticsLog.Error($"空间预览所选要素导出失败：{activation.LayerName} -> {dialog.FileName} - {ex.Message}");
                MessageBox.Show(
                    owner,
                    "导出时发生错误：\n" + ex.Message,
                    "导出失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The layer name falls back to "preview", invalid characters become underscores, and a
        /// 15-character local timestamp is appended, so "a/b" becomes "a_b_" plus the stamp and
        /// ".png".
        /// </summary>
        private string BuildExportFileName()
        {
            var baseName = _current?.LayerName ?? "preview";
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "preview";

            foreach (var ch in Path.GetInvalidFileNameChars())
                baseName = baseName.Replace(ch, '_');

            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return $"{baseName}_{stamp}.png";
        }

        /// <summary>
        /// Unlike the PNG name, this one is also trimmed and falls back to "export"; for example "
        /// a?b " becomes "a_b".
        /// </summary>
        private static string MakeSafeFileName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "export";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            var safe = sb.ToString().Trim();
            return safe.Length == 0 ? "export" : safe;
        }
    }
}
