/*
 * Holds the in-memory geometry model and the annotation layout helpers that the spatial preview
 * control works with. GeometryData collects points, polygon parts and polyline parts, along with
 * object ids and layer ids for each item. It tracks their extent, can reproject everything in
 * place, and builds a uniform grid index whose queries return the indices of items near a view
 * rectangle. Reprojection clears both the bounds and the index, so BuildIndex has to run again
 * afterwards. AnnotationLayoutOptions sets label budgets from how far the viewport is zoomed into
 * the frame, AnnotationCollisionGrid rejects label rectangles that overlap ones already placed,
 * and GeometryMemoryEstimator gives a rough byte count for a frame.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{

    /// <summary>
    /// Outcome of prebuilding annotation labels: the cache path, the elapsed milliseconds and the
    /// number of labels.
    /// </summary>
    private readonly record struct AnnotationPrebuildResult(
        string CachePath,
        long ElapsedMilliseconds,
        int LabelCount);

    /// <summary>
    /// Screen-space limits for one annotation layout pass; any property left out of an object
    /// initializer keeps the default shown here.
    /// </summary>
    private sealed class AnnotationLayoutOptions
    {
        public double ViewWidth { get; init; }
        public double ViewHeight { get; init; }
        /// <summary>
        /// Placement area inset by 4 units on every side of the view, clamped to at least 1 wide
        /// and 1 high for tiny views.
        /// </summary>
        public Rect ScreenBounds { get; init; }
        public double ZoomFactor { get; init; } = 1d;
        public int MaxVisibleLabels { get; init; } = 120;
        public int MaxCandidateCount { get; init; } = 25000;

        /// <summary>
        /// Example: a 1000x1000 frame viewed through a 100x100 viewport gives zoomFactor
        /// sqrt(10*10) = 10, so the label budget is 120 * 10^1.25 ≈ 2134 before the
        /// AnnotationReadableMaxLabels cap, and the candidate budget is four times the label
        /// budget, capped at MaxAnnotationOverlayLabels.
        /// </summary>
        public static AnnotationLayoutOptions CreateReadable(GeometryData frame, Bounds viewport, double viewWidth, double viewHeight, double scale, bool selectedOnly)
        {
            viewWidth = Math.Max(1d, viewWidth);
            viewHeight = Math.Max(1d, viewHeight);
            if (selectedOnly)
            {
                return CreateSelected(viewWidth, viewHeight);
            }

            // The 1e-9 floor keeps the ratios below finite when the frame or the viewport
            // collapses to a line or a point.
            var frameWidth = Math.Max(frame.MaxX - frame.MinX, 1e-9d);
            var frameHeight = Math.Max(frame.MaxY - frame.MinY, 1e-9d);
            var viewportWidth = Math.Max(viewport.MaxX - viewport.MinX, 1e-9d);
            var viewportHeight = Math.Max(viewport.MaxY - viewport.MinY, 1e-9d);
            // Geometric mean of the width and height zoom ratios, never below 1, so a viewport as
            // large as or larger than the frame counts as fully zoomed out and gets the base
            // budget of 120 labels.
            var zoomFactor = Math.Max(1d, Math.Sqrt((frameWidth / viewportWidth) * (frameHeight / viewportHeight)));
            var maxVisibleLabels = (int)Math.Round(120d * Math.Pow(zoomFactor, 1.25d));
            maxVisibleLabels = Math.Max(
                120,
                Math.Min(AnnotationReadableMaxLabels, maxVisibleLabels));
            // The label budget is positive, so the inner Max always picks four times that budget
            // as the candidate count.
            var maxCandidateCount = Math.Min(MaxAnnotationOverlayLabels, Math.Max(maxVisibleLabels, maxVisibleLabels * 4));

            return new AnnotationLayoutOptions
            {
                ViewWidth = viewWidth,
                ViewHeight = viewHeight,
                ScreenBounds = new Rect(4, 4, Math.Max(1d, viewWidth - 8d), Math.Max(1d, viewHeight - 8d)),
                ZoomFactor = zoomFactor,
                MaxVisibleLabels = maxVisibleLabels,
                MaxCandidateCount = maxCandidateCount
            };
        }

        /// <summary>
        /// Selected-only mode ignores zoom and allows labels up to MaxAnnotationOverlayLabels, with
        /// ZoomFactor fixed at 32.
        /// </summary>
        public static AnnotationLayoutOptions CreateSelected(double viewWidth, double viewHeight)
        {
            viewWidth = Math.Max(1d, viewWidth);
            viewHeight = Math.Max(1d, viewHeight);
            return new AnnotationLayoutOptions
            {
                ViewWidth = viewWidth,
                ViewHeight = viewHeight,
                ScreenBounds = new Rect(4, 4, Math.Max(1d, viewWidth - 8d), Math.Max(1d, viewHeight - 8d)),
                ZoomFactor = 32d,
                MaxVisibleLabels = MaxAnnotationOverlayLabels,
                MaxCandidateCount = MaxAnnotationOverlayLabels
            };
        }
    }

    /// <summary>
    /// Buckets reserved label rectangles by the square cells they cover, so an overlap test
    /// compares only against rectangles sharing a cell instead of every placed label. A rectangle
    /// is stored in every cell it spans, so the same rectangle may be tested more than once, which
    /// only repeats the same answer.
    /// </summary>
    private sealed class AnnotationCollisionGrid
    {
        private readonly double _cellSize;
        private readonly int _cols;
        private readonly int _rows;
        private readonly List<Rect>[] _cells;

        public AnnotationCollisionGrid(double width, double height, double cellSize)
        {
            // Cells are at least 16 units wide; for example, width 1000 with cellSize 100 gives 10
            // columns, and width 1000 with cellSize 5 is raised to 16, giving 63 columns.
            _cellSize = Math.Max(16d, cellSize);
            _cols = Math.Max(1, (int)Math.Ceiling(Math.Max(1d, width) / _cellSize));
            _rows = Math.Max(1, (int)Math.Ceiling(Math.Max(1d, height) / _cellSize));
            _cells = new List<Rect>[_cols * _rows];
            for (var i = 0; i < _cells.Length; i++)
            {
                _cells[i] = new List<Rect>(2);
            }
        }

        /// <summary>
        /// Whichever label is reserved first wins: a later rectangle touching any earlier
        /// reservation is refused. The order of calls therefore decides which of two overlapping
        /// labels survives.
        /// </summary>
        public bool TryReserve(Rect rect)
        {
            if (Intersects(rect)) return false;
            Reserve(rect);
            return true;
        }

        /// <summary>
        /// Stores without testing, so it can also block out areas that later TryReserve calls must
        /// avoid.
        /// </summary>
        public void Reserve(Rect rect)
        {
            GetCellRange(rect, out var c0, out var r0, out var c1, out var r1);
            for (var y = r0; y <= r1; y++)
            {
                var row = y * _cols;
                for (var x = c0; x <= c1; x++)
                {
                    _cells[row + x].Add(rect);
                }
            }
        }

        private bool Intersects(Rect rect)
        {
            GetCellRange(rect, out var c0, out var r0, out var c1, out var r1);
            for (var y = r0; y <= r1; y++)
            {
                var row = y * _cols;
                for (var x = c0; x <= c1; x++)
                {
                    var cell = _cells[row + x];
                    for (var i = 0; i < cell.Count; i++)
                    {
                        if (cell[i].IntersectsWith(rect))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rectangles partly or wholly off-screen are clamped to the edge cells and still tested,
        /// not skipped; for example, Left = -20 with 16-unit cells floors to -2 and clamps to
        /// column 0.
        /// </summary>
        private void GetCellRange(Rect rect, out int c0, out int r0, out int c1, out int r1)
        {
            c0 = ClampCell((int)Math.Floor(rect.Left / _cellSize), _cols);
            c1 = ClampCell((int)Math.Floor(rect.Right / _cellSize), _cols);
            r0 = ClampCell((int)Math.Floor(rect.Top / _cellSize), _rows);
            r1 = ClampCell((int)Math.Floor(rect.Bottom / _cellSize), _rows);
        }

        private static int ClampCell(int value, int max)
            => Math.Max(0, Math.Min(max - 1, value));
    }

    /// <summary>
    /// Rough byte estimate built from fixed per-item constants rather than from measuring the heap,
    /// plus a 64 KiB base. Example: 1000 points, no parts and no index give 16000 + 8000 + 4000 +
    /// 65536 = 93536 bytes. Index costs are added only once IndexBuilt is true.
    /// </summary>
    private static class GeometryMemoryEstimator
    {
        public static long EstimateBytes(GeometryData data)
        {
            long points = data.Points.Count;
            long polyPoints = 0, linePoints = 0;
            foreach (var p in data.PolygonParts) polyPoints += p.Count;
            foreach (var p in data.PolylineParts) linePoints += p.Count;
            long parts = data.PolygonParts.Count, lines = data.PolylineParts.Count;
            long tagged = parts + lines;

            long bytes = 0;
            bytes += 16L * (points + polyPoints + linePoints); // PointF -> ~16B 托管内存
            bytes += 96L * tagged;  // 每条 ring 的 List<PointF> 头开销(约96B)
            bytes += 8L * tagged;
            bytes += 8L * (points + tagged); // point/part 的 layer-id
            bytes += 4L * (points + tagged);
            if (data.IndexBuilt)
            {
                bytes += 32L * tagged;   // 包围盒 4 个 double
                bytes += 4L * (points + tagged); // 网格索引 int 列表
                bytes += 16L * Math.Max(1L, points + tagged);
            }
            return Math.Max(bytes + 65536L, 1L);
        }
    }

    /// <summary>
    /// The id lists run in parallel with the geometry: PointOids and PointLayerIds line up
    /// index-for-index with Points once TagFeature has run, and the same holds for the polygon and
    /// polyline lists. The indices that the queries return are positions in these lists.
    /// </summary>
    private sealed class GeometryData
    {
        public List<PointF> Points { get; } = new();
        public List<List<PointF>> PolygonParts { get; } = new();
        public List<List<PointF>> PolylineParts { get; } = new();
        public List<AnnotationLabel> AnnotationLabels { get; } = new();

        public List<long> PointOids { get; } = new();
        public List<long> PolygonOids { get; } = new();
        public List<long> PolylineOids { get; } = new();
        public List<int> PointLayerIds { get; } = new();
        public List<int> PolygonLayerIds { get; } = new();
        public List<int> PolylineLayerIds { get; } = new();

        /// <summary>
        /// Bounds start inverted at ±infinity so the first Expand sets them, and HasBounds stays
        /// false until at least one finite coordinate has been added.
        /// </summary>
        public double MinX { get; private set; } = double.PositiveInfinity;
        public double MaxX { get; private set; } = double.NegativeInfinity;
        public double MinY { get; private set; } = double.PositiveInfinity;
        public double MaxY { get; private set; } = double.NegativeInfinity;

        public bool HasBounds =>
            double.IsFinite(MinX) &&
            double.IsFinite(MaxX) &&
            double.IsFinite(MinY) &&
            double.IsFinite(MaxY);

        public string SpatialRefName { get; set; } = string.Empty;

        public string SourceSpatialRefName { get; set; } = string.Empty;

        public string ViewSpatialRefName { get; set; } = string.Empty;

        public string ProjectionStatusText { get; set; } = string.Empty;

        public int FeatureCount { get; set; }
        public long SkippedGeometryCount { get; set; }

        public string LoadPerfSummary { get; set; } = string.Empty;

        // 标记「结果已超阈值、下一次交互时需按可视范围重新拉取精确几何」的概览数据
        public bool Truncated { get; set; }
        public bool IsRefinableOverview { get; set; }
        public bool NativeRasterOnly { get; set; }
        public bool DisableNativeRaster { get; set; }
        public bool IsRangeOverview { get; set; }
        public long? TotalFeatureCount { get; set; }
        public GeometryFrameKind FrameKind { get; set; }
        /// <summary>
        /// Layer whose load produced this frame; set when the frame is applied.
        /// </summary>
        public LayerActivationEventArgs? SourceLayer { get; set; }

        /// <summary>
        /// Query results index PolygonParts directly, so the part index is the query index.
        /// </summary>
        public bool TryGetPolygonPartIndex(int qi, out int outer)
        {
            outer = qi;
            return qi >= 0 && qi < PolygonParts.Count;
        }

        public bool TryGetPolylinePartIndex(int qi, out int outer)
        {
            outer = qi;
            return qi >= 0 && qi < PolylineParts.Count;
        }

        /// <summary>
        /// Only ever widens the extent. NaN coordinates fail every comparison, so they leave the
        /// bounds unchanged.
        /// </summary>
        public void Expand(double x, double y)
        {
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
            if (y < MinY) MinY = y;
            if (y > MaxY) MaxY = y;
        }

        /// <summary>
        /// The names and status text are always copied, even when the coordinates stay as they are.
        /// Otherwise every coordinate is replaced in place and the bounds are rebuilt from the
        /// projected values. A point that fails to project, or projects to a non-finite value,
        /// throws InvalidDataException, and the bounds and index are cleared again. Coordinates
        /// projected before the failing one keep their new values.
        /// </summary>
        public void ApplyProjection(ISpatialProjection projection)
        {
            SourceSpatialRefName = projection.SourceName;
            ViewSpatialRefName = projection.TargetName;
            ProjectionStatusText = projection.StatusText;
            if (!projection.CanProject || projection.IsIdentity)
            {
                return;
            }

            // Clearing first drops the grid, which is keyed to the source coordinates, and lets
            // Expand rebuild the bounds from projected values only.
            ResetBoundsAndIndex();
            try
            {
                for (var i = 0; i < Points.Count; i++)
                {
                    var source = Points[i];
                    if (!TryProjectFinite(projection, source, out var projected))
                    {
                        throw CreateProjectionFailure();
                    }
                    Points[i] = projected;
                    Expand(projected.X, projected.Y);
                }

                ProjectParts(PolygonParts, projection);
                ProjectParts(PolylineParts, projection);
                // Label anchors are projected as well and widen the bounds, so a label lying
                // outside all geometry still falls inside the extent.
                for (var i = 0; i < AnnotationLabels.Count; i++)
                {
                    var label = AnnotationLabels[i];
                    if (!TryProjectFinite(projection, new PointF(label.X, label.Y), out var projected))
                    {
                        throw CreateProjectionFailure();
                    }

                    // Labels are records, so a copy with the new X and Y replaces the list entry.
                    AnnotationLabels[i] = label with
                    {
                        X = projected.X,
                        Y = projected.Y
                    };
                    Expand(projected.X, projected.Y);
                }
            }
            catch
            {
                ResetBoundsAndIndex();
                throw;
            }
        }

        private void ProjectParts(List<List<PointF>> parts, ISpatialProjection projection)
        {
            for (var partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                var part = parts[partIndex];
                for (var pointIndex = 0; pointIndex < part.Count; pointIndex++)
                {
                    var source = part[pointIndex];
                    if (!TryProjectFinite(projection, source, out var projected))
                    {
                        throw CreateProjectionFailure();
                    }
                    part[pointIndex] = projected;
                    Expand(projected.X, projected.Y);
                }
            }
        }

        /// <summary>
        /// A successful TryProject is not enough on its own: infinite or NaN output would corrupt
        /// the bounds and the grid cell arithmetic, so it counts as a failure.
        /// </summary>
        private static bool TryProjectFinite(ISpatialProjection projection, PointF source, out PointF projected)
        {
            if (projection.TryProject(source.X, source.Y, out var x, out var y) &&
                double.IsFinite(x) &&
                double.IsFinite(y))
            {
                projected = new PointF(x, y);
                return true;
            }

            projected = default;
            return false;
        }

        private static InvalidDataException CreateProjectionFailure()
            => new("坐标投影失败。");

        /// <summary>
        /// The index is dropped together with the bounds because grid cells are computed from MinX,
        /// MinY and the cell sizes; an index kept across a change of bounds would map coordinates
        /// to the wrong cells.
        /// </summary>
        private void ResetBoundsAndIndex()
        {
            MinX = double.PositiveInfinity;
            MaxX = double.NegativeInfinity;
            MinY = double.PositiveInfinity;
            MaxY = double.NegativeInfinity;
            _polygonGrid = null;
            _polylineGrid = null;
            _pointGrid = null;
            _polyBoxMinX = _polyBoxMinY = _polyBoxMaxX = _polyBoxMaxY = null;
            _lineBoxMinX = _lineBoxMinY = _lineBoxMaxX = _lineBoxMaxY = null;
            _polyStamp = _lineStamp = _pointStamp = null;
            _indexBuilt = false;
        }

        /// <summary>
        /// Pads the id lists up to the current geometry counts, giving every item added since the
        /// previous call this oid and layer id 0. Example: if Points grew from 5 to 8, PointOids
        /// receives three copies of oid. Items appended without a call are picked up by the next
        /// call, under that call's oid.
        /// </summary>
        public void TagFeature(long oid)
        {
            while (PointOids.Count < Points.Count) PointOids.Add(oid);
            while (PolygonOids.Count < PolygonParts.Count) PolygonOids.Add(oid);
            while (PolylineOids.Count < PolylineParts.Count) PolylineOids.Add(oid);
            while (PointLayerIds.Count < Points.Count) PointLayerIds.Add(0);
            while (PolygonLayerIds.Count < PolygonParts.Count) PolygonLayerIds.Add(0);
            while (PolylineLayerIds.Count < PolylineParts.Count) PolylineLayerIds.Add(0);
        }

        /// <summary>
        /// Grid state shared by BuildIndex and the queries: a square grid of _gridDim cells per
        /// side, spanning the bounds that held when the index was built.
        /// </summary>
        private int _gridDim = 64;
        private double _cellW, _cellH;
        private int _cols, _rows;
        private List<int>[]? _polygonGrid;
        private List<int>[]? _polylineGrid;
        private List<int>[]? _pointGrid;
        private bool _indexBuilt;

        // 几何包围盒 + 查询去重（避免跨网格重复收集同一要素）
        private double[]? _polyBoxMinX, _polyBoxMinY, _polyBoxMaxX, _polyBoxMaxY;
        private double[]? _lineBoxMinX, _lineBoxMinY, _lineBoxMaxX, _lineBoxMaxY;
        /// <summary>
        /// An item whose stamp equals the current _queryGen was already added in this query. The
        /// arrays start at zero and the generation starts at 1, so nothing has to be cleared
        /// between queries.
        /// </summary>
        private int[]? _polyStamp, _lineStamp, _pointStamp;
        private int _queryGen;

        public bool IndexBuilt => _indexBuilt;

        /// <summary>
        /// Returns at once when the index is already built or no bounds exist. _indexBuilt is set
        /// only after every step has finished, so a cancelled build leaves the queries returning
        /// nothing, and the next call starts over from scratch.
        /// </summary>
        public void BuildIndex(CancellationToken cancellationToken = default)
        {
            if (_indexBuilt || !HasBounds) return;
            cancellationToken.ThrowIfCancellationRequested();

            var width = Math.Max(MaxX - MinX, 1e-9);
            var height = Math.Max(MaxY - MinY, 1e-9);
            // 自适应网格分辨率：按要素密度确定网格维度，并限制在合理范围内。
            var totalItems = PolygonParts.Count + PolylineParts.Count + Points.Count;
            // Aims at about eight items per cell: 20,000 items give sqrt(2500) = 50, so the grid
            // is 50x50. The 512 cap is reached at about 2.1 million items, and an empty frame gets
            // a single cell.
            _gridDim = Math.Max(1, Math.Min(512, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, totalItems) / 8d))));
            _cols = _gridDim;
            _rows = _gridDim;
            // Cells follow the aspect ratio of the extent, so they are rectangular; a degenerate
            // extent uses the 1e-9 floor.
            _cellW = width / _cols;
            _cellH = height / _rows;

            _polygonGrid = NewGrid(cancellationToken);
            _polylineGrid = NewGrid(cancellationToken);
            _pointGrid = NewGrid(cancellationToken);

            _polyBoxMinX = new double[PolygonParts.Count];
            _polyBoxMinY = new double[PolygonParts.Count];
            _polyBoxMaxX = new double[PolygonParts.Count];
            _polyBoxMaxY = new double[PolygonParts.Count];
            _lineBoxMinX = new double[PolylineParts.Count];
            _lineBoxMinY = new double[PolylineParts.Count];
            _lineBoxMaxX = new double[PolylineParts.Count];
            _lineBoxMaxY = new double[PolylineParts.Count];

            for (var i = 0; i < PolygonParts.Count; i++)
            {
                // Testing (i & 1023) == 0 checks for cancellation once every 1024 items, which
                // keeps the check cheap.
                if ((i & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                IndexRing(PolygonParts[i], i, _polygonGrid, _polyBoxMinX, _polyBoxMinY, _polyBoxMaxX, _polyBoxMaxY);
            }
            for (var i = 0; i < PolylineParts.Count; i++)
            {
                if ((i & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                IndexRing(PolylineParts[i], i, _polylineGrid, _lineBoxMinX, _lineBoxMinY, _lineBoxMaxX, _lineBoxMaxY);
            }
            for (var i = 0; i < Points.Count; i++)
            {
                if ((i & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                var p = Points[i];
                // Each point goes into exactly one cell.
                var col = ColOf(p.X);
                var row = RowOf(p.Y);
                _pointGrid[row * _cols + col].Add(i);
            }

            _polyStamp = new int[PolygonParts.Count];
            _lineStamp = new int[PolylineParts.Count];
            _pointStamp = new int[Points.Count];
            cancellationToken.ThrowIfCancellationRequested();
            _indexBuilt = true;
        }

        /// <summary>
        /// These accessors need a built index and a valid index value; a part with no usable
        /// coordinates returns NaN here.
        /// </summary>
        public double PolyBoxMinX(int i) => _polyBoxMinX![i];
        public double PolyBoxMinY(int i) => _polyBoxMinY![i];
        public double PolyBoxMaxX(int i) => _polyBoxMaxX![i];
        public double PolyBoxMaxY(int i) => _polyBoxMaxY![i];
        public double LineBoxMinX(int i) => _lineBoxMinX![i];
        public double LineBoxMinY(int i) => _lineBoxMinY![i];
        public double LineBoxMaxX(int i) => _lineBoxMaxX![i];
        public double LineBoxMaxY(int i) => _lineBoxMaxY![i];

        private List<int>[] NewGrid(CancellationToken cancellationToken)
        {
            var grid = new List<int>[_cols * _rows];
            for (var i = 0; i < grid.Length; i++)
            {
                if ((i & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                grid[i] = new List<int>();
            }

            return grid;
        }

        /// <summary>
        /// The cast truncates toward zero and the result is clamped, so coordinates left of MinX
        /// land in column 0 and x == MaxX, which computes to _cols, lands in the last column.
        /// Example: MinX 0, cell width 10, 64 columns: x = -5 gives 0 and x = 640 gives 63.
        /// </summary>
        private int ColOf(double x)
        {
            var col = (int)((x - MinX) / _cellW);
            return Math.Max(0, Math.Min(_cols - 1, col));
        }

        private int RowOf(double y)
        {
            var row = (int)((y - MinY) / _cellH);
            return Math.Max(0, Math.Min(_rows - 1, row));
        }

        /// <summary>
        /// Stores the part's box and registers the part in every cell the box overlaps, so a long
        /// diagonal line also sits in cells it never crosses; queries therefore return candidates,
        /// not exact hits.
        /// </summary>
        private void IndexRing(List<PointF> ring, int idx, List<int>[] grid,
            double[] bMinX, double[] bMinY, double[] bMaxX, double[] bMaxY)
        {
            double bx0 = double.PositiveInfinity, by0 = double.PositiveInfinity;
            double bx1 = double.NegativeInfinity, by1 = double.NegativeInfinity;
            foreach (var p in ring)
            {
                if (p.X < bx0) bx0 = p.X;
                if (p.X > bx1) bx1 = p.X;
                if (p.Y < by0) by0 = p.Y;
                if (p.Y > by1) by1 = p.Y;
            }
            // An empty part, or one whose coordinates are all NaN, leaves bx0 infinite; its box
            // becomes NaN, it is placed in no cell, and no query can ever return it.
            if (!double.IsFinite(bx0))
            {
                bMinX[idx] = bMinY[idx] = bMaxX[idx] = bMaxY[idx] = double.NaN;
                return;
            }
            bMinX[idx] = bx0;
            bMinY[idx] = by0;
            bMaxX[idx] = bx1;
            bMaxY[idx] = by1;

            var c0 = ColOf(bx0);
            var c1 = ColOf(bx1);
            var r0 = RowOf(by0);
            var r1 = RowOf(by1);
            for (var r = r0; r <= r1; r++)
            {
                for (var c = c0; c <= c1; c++)
                {
                    grid[r * _cols + c].Add(idx);
                }
            }
        }

        /// <summary>
        /// Returns candidates whose cells touch the view, with no exact test against the view.
        /// </summary>
        public void QueryPolygonsInto(Bounds view, List<int> outList)
            => QueryInto(_polygonGrid, _polyStamp, view, outList);

        public void QueryPolylinesInto(Bounds view, List<int> outList)
            => QueryInto(_polylineGrid, _lineStamp, view, outList);

        /// <summary>
        /// Reuses the caller's list and the stamp array instead of allocating. Incrementing
        /// _queryGen makes every older stamp stale, so a query changes the object's state even
        /// though it only reads the geometry.
        /// </summary>
        private void QueryInto(List<int>[]? grid, int[]? stamp, Bounds view, List<int> outList)
        {
            outList.Clear();
            if (grid == null || stamp == null || !_indexBuilt) return;

            var gen = ++_queryGen;
            // A view outside the extent is clamped to the edge cells, so items in those cells can
            // still come back as candidates.
            var c0 = ColOf(view.MinX);
            var c1 = ColOf(view.MaxX);
            var r0 = RowOf(view.MinY);
            var r1 = RowOf(view.MaxY);
            for (var r = r0; r <= r1; r++)
            {
                var rowBase = r * _cols;
                for (var c = c0; c <= c1; c++)
                {
                    var cell = grid[rowBase + c];
                    for (var i = 0; i < cell.Count; i++)
                    {
                        var idx = cell[i];
                        if (stamp[idx] == gen) continue;
                        stamp[idx] = gen;
                        outList.Add(idx);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike parts, points are checked against view.Contains, so only points inside the view
        /// are returned.
        /// </summary>
        public void QueryPointsInto(Bounds view, List<int> outList)
        {
            outList.Clear();
            if (_pointGrid == null || _pointStamp == null || !_indexBuilt) return;

            var gen = ++_queryGen;
            var c0 = ColOf(view.MinX);
            var c1 = ColOf(view.MaxX);
            var r0 = RowOf(view.MinY);
            var r1 = RowOf(view.MaxY);
            for (var r = r0; r <= r1; r++)
            {
                var rowBase = r * _cols;
                for (var c = c0; c <= c1; c++)
                {
                    var cell = _pointGrid[rowBase + c];
                    for (var i = 0; i < cell.Count; i++)
                    {
                        int idx = cell[i];
                        if (_pointStamp[idx] == gen) continue;
                        _pointStamp[idx] = gen;
                        var p = Points[idx];
                        if (view.Contains(p.X, p.Y)) outList.Add(idx);
                    }
                }
            }
        }

        /// <summary>
        /// Lazy variant that builds a HashSet for each enumeration and leaves _queryGen and the
        /// stamps alone. The grid reference is taken when the method is called, but the checks and
        /// the walk run only when the result is enumerated.
        /// </summary>
        public IEnumerable<int> QueryPolygons(Bounds view)
        {
            return QueryEnum(_polygonGrid!, view);
        }

        public IEnumerable<int> QueryPolylines(Bounds view)
        {
            return QueryEnum(_polylineGrid, view);
        }

        private IEnumerable<int> QueryEnum(List<int>[]? grid, Bounds view)
        {
            if (grid == null || !_indexBuilt) yield break;

            var c0 = ColOf(view.MinX);
            var c1 = ColOf(view.MaxX);
            var r0 = RowOf(view.MinY);
            var r1 = RowOf(view.MaxY);
            var seen = new HashSet<int>();
            for (var r = r0; r <= r1; r++)
            {
                for (var c = c0; c <= c1; c++)
                {
                    foreach (var idx in grid[r * _cols + c])
                    {
                        if (!seen.Add(idx)) continue;
                        yield return idx;
                    }
                }
            }
        }

        /// <summary>
        /// Each point sits in exactly one cell, so no duplicate check is needed here; the
        /// containment test runs lazily as the result is enumerated.
        /// </summary>
        public IEnumerable<int> QueryPoints(Bounds view)
        {
            if (_pointGrid == null || !_indexBuilt) yield break;

            var c0 = ColOf(view.MinX);
            var c1 = ColOf(view.MaxX);
            var r0 = RowOf(view.MinY);
            var r1 = RowOf(view.MaxY);
            for (var r = r0; r <= r1; r++)
            {
                for (var c = c0; c <= c1; c++)
                {
                    foreach (var idx in _pointGrid[r * _cols + c])
                    {
                        var p = Points[idx];
                        if (view.Contains(p.X, p.Y)) yield return idx;
                    }
                }
            }
        }
    }

    private readonly record struct PixelBounds(int MinX, int MinY, int MaxX, int MaxY);
}
