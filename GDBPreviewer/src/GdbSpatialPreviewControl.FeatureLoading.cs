/*
 * Loads features from a layer on a worker thread, labels them with source and view
 * coordinate-system names, and drives the panel's status text and viewport. Each public load
 * method starts a request, resets view state and reads geometry inside Task.Run. After the await
 * it drops the result unless the request id and the captured activation still match, so only the
 * newest call writes _data, _hitData and the selection fields. Coordinate labels are resolved in
 * order: the event's name, then layer metadata, then a kernel session, with
 * ApplyFallbackCoordinateMetadata deriving whatever is still blank. Zooming gathers per-layer
 * extents off the UI thread and unions them into one focus rectangle.
 */
namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Asks the kernel for the layer's stored extent without reading geometry. It returns false
    /// when CanUseNativeViewport rejects the activation, the extent is not valid, or opening or
    /// reading throws, and extent stays default on every false path, so callers can fall back to
    /// geometry-derived bounds.
    /// </summary>
    private static bool TryGetNativeExtent(LayerActivationEventArgs e, out Bounds extent)
    {
        extent = default;
        if (!CanUseNativeViewport(e))
        {
            return false;
        }

        try
        {
            // The session is disposed when the try block ends, so every call opens the geodatabase
            // again and nothing is kept between calls.
            using var session = PreviewerRuntime.Kernel.Open(e.GdbPath);
            var native = session.GetLayerExtent(e.LayerIndex);
            if (!native.IsValid)
            {
                return false;
            }

            extent = new Bounds(native.MinX, native.MinY, native.MaxX, native.MaxY);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the three labels from the projection onto the frame, overwriting earlier values even
    /// when the projection's values are blank.
    /// </summary>
    private static void SetProjectionMetadata(GeometryData data, ISpatialProjection projection)
    {
        data.SourceSpatialRefName = projection.SourceName;
        data.ViewSpatialRefName = projection.TargetName;
        data.ProjectionStatusText = projection.StatusText;
    }

    /// <summary>
    /// Only the four corners of the source rectangle are projected, and the frame grows by each
    /// corner that succeeds. A corner that fails is skipped, and where projected edges curve, the
    /// true projected outline can reach beyond these four points.
    /// </summary>
    private static void ExpandProjectedExtent(GeometryData data, Bounds sourceExtent, ISpatialProjection projection)
    {
        Span<(double X, double Y)> corners = stackalloc (double X, double Y)[]
        {
            (sourceExtent.MinX, sourceExtent.MinY),
            (sourceExtent.MinX, sourceExtent.MaxY),
            (sourceExtent.MaxX, sourceExtent.MinY),
            (sourceExtent.MaxX, sourceExtent.MaxY)
        };

        foreach (var corner in corners)
        {
            if (ProjectPoint(projection, corner.X, corner.Y, out var px, out var py))
            {
                data.Expand(px, py);
            }
        }
    }

    /// <summary>
    /// Non-finite input fails before the projection is consulted. When the projection cannot
    /// project or is the identity, the point passes through unchanged as a success, so (500000,
    /// 3000000) comes back as (500000, 3000000). Otherwise TryProject must succeed and both outputs
    /// must be finite.
    /// </summary>
    private static bool ProjectPoint(ISpatialProjection projection, double x, double y, out double px, out double py)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            px = py = 0;
            return false;
        }

        if (!projection.CanProject || projection.IsIdentity)
        {
            px = x;
            py = y;
            return true;
        }

        return projection.TryProject(x, y, out px, out py) && double.IsFinite(px) && double.IsFinite(py);
    }

    /// <summary>
    /// Whitespace-only names count as missing at every step. If the event carries no name, its
    /// metadata has none, and the path is blank or the index is negative, SpatialRefName keeps
    /// whatever value it already had.
    /// </summary>
    private static void TrySetSpatialRefName(GeometryData data, LayerActivationEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.SpatialRefName))
        {
            data.SpatialRefName = e.SpatialRefName!;
            return;
        }

        if (!string.IsNullOrWhiteSpace(e.LayerMetadata?.SpatialReferenceName))
        {
            data.SpatialRefName = e.LayerMetadata!.SpatialReferenceName!;
            return;
        }

        if (string.IsNullOrWhiteSpace(e.GdbPath) || e.LayerIndex < 0)
        {
            return;
        }

        try
        {
            using var session = PreviewerRuntime.Kernel.Open(e.GdbPath);
            var meta = session.GetLayerMetadata(e.LayerIndex);
            // The kernel value is assigned even when blank; ApplyFallbackCoordinateMetadata later
            // treats a blank name as missing. A failed lookup clears the name instead of keeping
            // an earlier one.
            data.SpatialRefName = meta.SpatialReferenceName;
        }
        catch
        {
            data.SpatialRefName = string.Empty;
        }
    }

    /// <summary>
    /// Unlike TryGetNativeExtent, this grows the existing bounds by the two native corners, so the
    /// result is the union of the geometry bounds and the stored extent. Any failure leaves the
    /// bounds untouched.
    /// </summary>
    private static void TryExpandToNativeExtent(GeometryData data, LayerActivationEventArgs e)
    {
        if (!CanUseNativeViewport(e))
        {
            return;
        }
        try
        {
            using var session = PreviewerRuntime.Kernel.Open(e.GdbPath);
            var native = session.GetLayerExtent(e.LayerIndex);
            if (native.IsValid)
            {
                data.Expand(native.MinX, native.MinY);
                data.Expand(native.MaxX, native.MaxY);
            }
        }
        catch
        {
            // Fall back to the geometry-derived bounds when native extents are unavailable.
        }
    }

    /// <summary>
    /// In layout mode the current status text is kept, or a fixed label is used when the text block
    /// is absent. Shape-only mode shows a fixed loaded message, and every other mode shows the
    /// two-line coordinate description.
    /// </summary>
    private string BuildLoadedStatus(GeometryData data)
    {
        if (IsLayoutModeActive)
        {
            return TxtPreviewStatus?.Text ?? "布局";
        }

        if (_shapeOnlyPreviewMode)
        {
            return "图形预览已加载";
        }

        return BuildCoordinateStatus(data);
    }

    /// <summary>
    /// With no argument the status is built from _data. Nothing is written in layout mode, or when
    /// there is no frame or no status text block.
    /// </summary>
    private void UpdateCoordinateStatus(GeometryData? data = null)
    {
        if (IsLayoutModeActive)
        {
            return;
        }

        data ??= _data;
        if (data is null || TxtPreviewStatus is null)
        {
            return;
        }

        var status = BuildCoordinateStatus(data);
        // The prebuild summary is appended only when the summary and its key are both set and the
        // key ordinally equals _presentedRasterKey, so a summary never appears under a different
        // raster.
        if (!string.IsNullOrWhiteSpace(_lastPrebuildStatusSummary) &&
            !string.IsNullOrWhiteSpace(_lastPrebuildStatusRasterKey) &&
            string.Equals(_presentedRasterKey, _lastPrebuildStatusRasterKey, StringComparison.Ordinal))
        {
            status += Environment.NewLine + _lastPrebuildStatusSummary;
        }

        TxtPreviewStatus.Text = status;
    }

    private void ClearPrebuildStatusSummary()
    {
        _lastPrebuildStatusSummary = null;
        _lastPrebuildStatusRasterKey = null;
        _pendingPrebuildStatusSummary = null;
        _pendingPrebuildStatusRasterKey = null;
    }

    /// <summary>
    /// Promotes a pending summary to the bound pair once the raster with the same key is on screen.
    /// With no pending summary, or nothing presented yet, the state is kept for a later call. With
    /// a pending key that is blank or different, all four fields are cleared. For example, pending
    /// key "A" with presented "A" is bound, while presented "B" discards it.
    /// </summary>
    private void BindPendingPrebuildStatusToPresentedFrame()
    {
        if (string.IsNullOrWhiteSpace(_pendingPrebuildStatusSummary))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_presentedRasterKey))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_pendingPrebuildStatusRasterKey) ||
            !string.Equals(_presentedRasterKey, _pendingPrebuildStatusRasterKey, StringComparison.Ordinal))
        {
            ClearPrebuildStatusSummary();
            return;
        }

        _lastPrebuildStatusSummary = _pendingPrebuildStatusSummary;
        _lastPrebuildStatusRasterKey = _presentedRasterKey;
        _pendingPrebuildStatusSummary = null;
        _pendingPrebuildStatusRasterKey = null;
    }

    /// <summary>
    /// The source name prefers SourceSpatialRefName, then the trimmed SpatialRefName, then an
    /// unknown placeholder. The view name falls back to the source, so an unprojected frame shows
    /// the same name on both lines.
    /// </summary>
    private static string BuildCoordinateStatus(GeometryData data)
    {
        var source = string.IsNullOrWhiteSpace(data.SourceSpatialRefName)
            ? (string.IsNullOrWhiteSpace(data.SpatialRefName) ? "未知坐标系" : data.SpatialRefName.Trim())
            : data.SourceSpatialRefName;
        var view = string.IsNullOrWhiteSpace(data.ViewSpatialRefName) ? source : data.ViewSpatialRefName;
        return $"要素类坐标系：{source}{Environment.NewLine}空间预览坐标系：{view}";
    }

    /// <summary>
    /// The projection is chosen from the frame's own reference name and bounds. A null frame or a
    /// frame without bounds is returned untouched.
    /// </summary>
    private static void ApplyDefaultPreviewProjection(GeometryData data)
    {
        if (data is null || !data.HasBounds)
        {
            return;
        }

        var projection = SpatialProjectionFactory.CreateDefaultViewportProjection(
            data.SpatialRefName,
            data.MinX,
            data.MinY,
            data.MaxX,
            data.MaxY);
        data.ApplyProjection(projection);
    }

    private static void ApplyLayerPreviewProjection(GeometryData data, LayerActivationEventArgs e)
    {
        if (data is null)
        {
            return;
        }

        // The reference name is resolved first because the projection context is built from it. A
        // frame without bounds gets no projection and receives only the derived fallback labels.
        TrySetSpatialRefName(data, e);
        if (!data.HasBounds)
        {
            ApplyFallbackCoordinateMetadata(data);
            return;
        }

        var sourceBounds = new Bounds(data.MinX, data.MinY, data.MaxX, data.MaxY);
        var context = LayerProjectionContext.Create(e, sourceBounds, data.SpatialRefName);
        context.Apply(data);
        // Runs after context.Apply so that any label the context left blank is still derived from
        // the names.
        ApplyFallbackCoordinateMetadata(data);
    }

    /// <summary>
    /// Unlike ApplyLayerPreviewProjection, only labels are written, and only when at least one of
    /// the three is blank; the geometry is not reprojected. The load paths call it inside Task.Run,
    /// where a kernel lookup can block.
    /// </summary>
    private static void EnsureLayerCoordinateMetadata(GeometryData data, LayerActivationEventArgs e)
    {
        if (data is null)
        {
            return;
        }

        TrySetSpatialRefName(data, e);
        if (data.HasBounds &&
            (string.IsNullOrWhiteSpace(data.SourceSpatialRefName) ||
             string.IsNullOrWhiteSpace(data.ViewSpatialRefName) ||
             string.IsNullOrWhiteSpace(data.ProjectionStatusText)))
        {
            var sourceBounds = new Bounds(data.MinX, data.MinY, data.MaxX, data.MaxY);
            var context = LayerProjectionContext.Create(e, sourceBounds, data.SpatialRefName);
            context.ApplyMetadata(data);
        }

        ApplyFallbackCoordinateMetadata(data);
    }

    /// <summary>
    /// Each frame first resolves its own labels, then each borrows any still-blank label from the
    /// other. The copy runs in both directions, so either frame can fill the other's gaps.
    /// </summary>
    private static void ReconcileLayerSelectionFrames(GeometryData baseFrame, GeometryData selectionFrame, LayerActivationEventArgs e)
    {
        EnsureLayerCoordinateMetadata(baseFrame, e);
        EnsureLayerCoordinateMetadata(selectionFrame, e);
        CopyCoordinateMetadataIfMissing(baseFrame, selectionFrame);
        CopyCoordinateMetadataIfMissing(selectionFrame, baseFrame);
    }

    /// <summary>
    /// Each of the four labels is copied only where the target is blank and the source is not, so
    /// existing values are never overwritten. Any blanks left on the target are then derived from
    /// its names.
    /// </summary>
    private static void CopyCoordinateMetadataIfMissing(GeometryData target, GeometryData source)
    {
        if (target is null || source is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(target.SpatialRefName) && !string.IsNullOrWhiteSpace(source.SpatialRefName))
        {
            target.SpatialRefName = source.SpatialRefName;
        }

        if (string.IsNullOrWhiteSpace(target.SourceSpatialRefName) && !string.IsNullOrWhiteSpace(source.SourceSpatialRefName))
        {
            target.SourceSpatialRefName = source.SourceSpatialRefName;
        }

        if (string.IsNullOrWhiteSpace(target.ViewSpatialRefName) && !string.IsNullOrWhiteSpace(source.ViewSpatialRefName))
        {
            target.ViewSpatialRefName = source.ViewSpatialRefName;
        }

        if (string.IsNullOrWhiteSpace(target.ProjectionStatusText) && !string.IsNullOrWhiteSpace(source.ProjectionStatusText))
        {
            target.ProjectionStatusText = source.ProjectionStatusText;
        }

        ApplyFallbackCoordinateMetadata(target);
    }

    /// <summary>
    /// The order matters: source comes from the trimmed SpatialRefName, view from source, then
    /// status from both, so a single pass fills all three from one name. A frame with no names
    /// keeps all three blank.
    /// </summary>
    private static void ApplyFallbackCoordinateMetadata(GeometryData data)
    {
        if (data is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(data.SourceSpatialRefName) && !string.IsNullOrWhiteSpace(data.SpatialRefName))
        {
            data.SourceSpatialRefName = data.SpatialRefName.Trim();
        }

        if (string.IsNullOrWhiteSpace(data.ViewSpatialRefName) && !string.IsNullOrWhiteSpace(data.SourceSpatialRefName))
        {
            data.ViewSpatialRefName = data.SourceSpatialRefName;
        }

        if (string.IsNullOrWhiteSpace(data.ProjectionStatusText))
        {
            if (!string.IsNullOrWhiteSpace(data.SourceSpatialRefName) ||
                !string.IsNullOrWhiteSpace(data.ViewSpatialRefName))
            {
                data.ProjectionStatusText = BuildCoordinateStatus(data);
            }
        }
    }

    private static ISpatialProjection CreateDefaultProjectionForLayer(LayerActivationEventArgs e, Bounds fallbackSourceBounds)
    {
        // Passing null for the reference name leaves the context to decide from the event and the
        // bounds alone; only its projection is returned.
        return LayerProjectionContext.Create(e, fallbackSourceBounds, null).Projection;
    }

    /// <summary>
    /// Unprojects the four view corners and takes their minimum and maximum. Corners that fail or
    /// turn non-finite are skipped. If all four fail, the view bounds come back unchanged, the same
    /// as for an identity or non-projecting projection. For example, corner x values of 100, 120,
    /// 98 and 121 give MinX 98 and MaxX 121.
    /// </summary>
    private static Bounds UnprojectBoundsForSource(Bounds viewBounds, ISpatialProjection projection)
    {
        if (!projection.CanProject || projection.IsIdentity)
        {
            return viewBounds;
        }

        Span<(double X, double Y)> corners = stackalloc (double X, double Y)[]
        {
            (viewBounds.MinX, viewBounds.MinY),
            (viewBounds.MinX, viewBounds.MaxY),
            (viewBounds.MaxX, viewBounds.MinY),
            (viewBounds.MaxX, viewBounds.MaxY)
        };

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var valid = false;

        foreach (var corner in corners)
        {
            if (!projection.TryUnproject(corner.X, corner.Y, out var sx, out var sy) ||
                !double.IsFinite(sx) ||
                !double.IsFinite(sy))
            {
                continue;
            }

            if (sx < minX) minX = sx;
            if (sx > maxX) maxX = sx;
            if (sy < minY) minY = sy;
            if (sy > maxY) maxY = sy;
            valid = true;
        }

        return valid ? new Bounds(minX, minY, maxX, maxY) : viewBounds;
    }

    private static string DescribeLayerForPerf(LayerActivationEventArgs e)
    {
        // Produces labels of the form kind:name#3 for performance log lines.
        return $"{e.DataSourceKind}:{e.LayerName}#{e.LayerIndex}";
    }

    private static void PerfLog(string message)
    {
        DiagnosticsLog.Perf(message);
    }

    /// <summary>
    /// 只预览单个要素。按 OBJECTID = oid 过滤。
    /// </summary>
    public async Task LoadSingleFeatureAsync(LayerActivationEventArgs e, long oid)
    {
        // 请求ID用于取消过时异步操作，token 供后台扫描 + Task.Run 传播取消。
        var loadRequest = BeginLoadRequest();
        // The request id and token are captured for the checks after the await. _current and
        // _singleOid are set before any await so that a later call overwrites them and this call
        // can detect that.
        var loadRequestId = loadRequest.RequestId;
        var token = loadRequest.Token;
        _multiLayerCount = 0;
        _current = e;
        _activeLayers = null;
        _singleOid = oid;
        ResetViewState(preserveSessionCaches: false);
        UpdateHeader(e);

        // An activation without a layer or geometry shows the empty state at once and never starts
        // a background read.
        if (e is null || !e.HasLayer || !e.HasGeometry)
        {
            ShowEmpty("该要素没有可绘制的几何。");
            TxtPreviewStatus.Text = "无可绘制几何";
            return;
        }

        TxtPreviewStatus.Text = $"正在加载要素 OBJECTID = {oid} …";
        HideEmpty();
        try
        {
            var captured = e;
            var capturedOid = oid;
            // The token goes to both the reader and Task.Run, so a cancellation before the work
            // starts skips the read entirely.
            var data = await Task.Run(() => ReadSingleFeature(captured, capturedOid, token), token);
            // Any mismatch in request id, activation reference or OID means a newer call has taken
            // over, and the result is dropped without touching the UI.
            if (!IsCurrentLoad(loadRequestId) ||
                !ReferenceEquals(_current, captured) ||
                _singleOid != capturedOid)
            {
                return;
            }

            _data = data;
            _hitData = data;
            data.SourceLayer = _current;
            _spatialRefName = data.SpatialRefName;
            // The index is built only for an accepted frame, before the bounds check and Render. A
            // frame without bounds still replaces _data and _hitData.
            data.BuildIndex();

            if (!data.HasBounds)
            {
                ShowEmpty($"OBJECTID = {capturedOid} 未读取到可绘制几何。");
                TxtPreviewStatus.Text = "无可绘制几何";
                return;
            }

            HideEmpty();
            Render();
            TxtPreviewStatus.Text = $"已加载要素 OBJECTID = {capturedOid}";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            RecordDiscardedLoad(loadRequestId, "单要素加载已取消");
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are ignored so they cannot overwrite a newer load's
            // empty state or status.
            if (!IsCurrentLoad(loadRequestId))
            {
                return;
            }

            ShowEmpty("加载要素失败：" + ex.Message);
            TxtPreviewStatus.Text = "加载失败";
        }
    }

    public void ShowMessage(string message, bool preserveSessionCaches = false)
    {
        // Any running load is cancelled before single, multi-layer and selection state is cleared.
        // preserveSessionCaches is passed straight to the reset.
        CancelCurrentLoad();
        _multiLayerCount = 0;
        _activeLayers = null;
        _singleOid = null;
        _selectedOids.Clear();
        ResetViewState(preserveSessionCaches: preserveSessionCaches);
        ShowEmpty(message);
        TxtPreviewStatus.Text = message;
    }

    public async Task LoadSelectedFeaturesAsync(
        LayerActivationEventArgs e,
        IReadOnlyCollection<long> oids,
        long? focusedOid = null,
        bool lockSelectionPreview = true,
        IReadOnlyCollection<long>? focusedOids = null)
    {
        var loadRequest = BeginLoadRequest();
        var loadRequestId = loadRequest.RequestId;
        var token = loadRequest.Token;
        _multiLayerCount = 0;
        _current = e;
        _activeLayers = null;
        _singleOid = null;
        ResetViewState(preserveSessionCaches: false);
        // Selection-only mode and the lock are set after the reset, and the focused selection is
        // cleared before any read.
        _selectionOnlyPreviewMode = true;
        _selectionPreviewLocked = lockSelectionPreview;
        ClearFocusedSelection();
        UpdateHeader(e);

        // Null becomes empty, negative OIDs are removed and duplicates collapse in first-seen
        // order, so {5, -1, 5, 9} becomes [5, 9].
        var requested = (oids ?? Array.Empty<long>()).Where(oid => oid >= 0).Distinct().ToList();
        if (e is null || !e.HasLayer || !e.HasGeometry)
        {
            ShowEmpty("该图层没有可绘制的几何。");
            TxtPreviewStatus.Text = "无可绘制几何";
            return;
        }

        // With no OIDs a waiting prompt is shown and no read starts.
        if (requested.Count == 0)
        {
            ShowEmpty("请选择一个或多个要素以预览图形。");
            TxtPreviewStatus.Text = "等待要素选择";
            return;
        }

        TxtPreviewStatus.Text = requested.Count == 1
            ? $"正在加载要素 OBJECTID = {requested[0]} …"
            : $"正在加载 {requested.Count:N0} 个选中要素 …";
        HideEmpty();
        try
        {
            var captured = e;
            var capturedOids = requested;
            var data = await Task.Run(() =>
            {
                var selected = ReadSelectedFeatures(captured, capturedOids, token);
                // Labels are resolved inside the worker because TrySetSpatialRefName may open a
                // kernel session.
                EnsureLayerCoordinateMetadata(selected, captured);
                return selected;
            }, token);

            // Unlike the single-feature load, only the request id and the activation reference are
            // compared.
            if (!IsCurrentLoad(loadRequestId) ||
                !ReferenceEquals(_current, captured))
            {
                return;
            }

            _data = data;
            _hitData = data;
            data.SourceLayer = _current;
            _spatialRefName = data.SpatialRefName;
            data.BuildIndex();

            if (!data.HasBounds)
            {
                ShowEmpty("所选图层未读取到可绘制几何。");
                TxtPreviewStatus.Text = "无可绘制几何";
                return;
            }

            // The selection set is rebuilt from the requested OIDs, not from the features that
            // were actually read.
            _selectedOids.Clear();
            foreach (var oid in capturedOids)
            {
                _selectedOids.Add(oid);
            }
            _selectedOid = GetSingleSelectedOid();
            _selectionActivation = captured;
            SetFocusedSelection(focusedOid, focusedOids);
            InvalidateSelectionPresentation();
            // Listeners are notified before the bounds check, so they hear of the selection even
            // when no selected feature has drawable geometry.
            RaiseSpatialSelectionChanged();

            // Focus uses only the bounds of the selected OIDs, not the whole frame.
            if (!TryGetSelectedBounds(data, _selectedOids, out var bounds))
            {
                ShowEmpty("选中要素未读取到可绘制几何。");
                TxtPreviewStatus.Text = "无可绘制几何";
                return;
            }

            FocusBounds(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
            HideEmpty();
            Render();
            TxtPreviewStatus.Text = BuildLoadedStatus(data);
            TxtLayerSummary.Text = capturedOids.Count == 1
                ? $"{DescribeGeometry(e)} · OBJECTID = {capturedOids[0]}"
                : $"{DescribeGeometry(e)} · 已选 {capturedOids.Count:N0} 个要素";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            RecordDiscardedLoad(loadRequestId, "选中要素加载已取消");
        }
        catch (Exception ex)
        {
            if (!IsCurrentLoad(loadRequestId))
            {
                return;
            }

            ShowEmpty("加载选中要素失败：" + ex.Message);
            TxtPreviewStatus.Text = "加载失败";
        }
    }

    public async Task LoadLayerSelectionAsync(
        LayerActivationEventArgs e,
        IReadOnlyCollection<long> oids,
        long? focusedOid = null,
        bool lockSelectionPreview = false,
        IReadOnlyCollection<long>? focusedOids = null,
        CancellationToken cancellationToken = default)
    {
        // The caller's token is handed to BeginLoadRequest. This method never sets selection-only
        // mode, and its lock defaults to false.
        var loadRequest = BeginLoadRequest(cancellationToken);
        var loadRequestId = loadRequest.RequestId;
        var token = loadRequest.Token;
        _multiLayerCount = 0;
        _current = e;
        _activeLayers = null;
        _singleOid = null;
        ResetViewState(preserveSessionCaches: false);
        _selectionPreviewLocked = lockSelectionPreview;
        UpdateHeader(e);

        var requested = (oids ?? Array.Empty<long>()).Where(oid => oid >= 0).Distinct().ToList();
        if (e is null || !e.HasLayer || !e.HasGeometry)
        {
            ShowEmpty("该图层没有可绘制的几何。");
            TxtPreviewStatus.Text = "无可绘制几何";
            return;
        }

        if (requested.Count == 0)
        {
            // With no OIDs the whole layer is loaded through LoadActivationAsync instead.
            await LoadActivationAsync(e);
            return;
        }

        TxtPreviewStatus.Text = $"正在加载图层并高亮 {requested.Count:N0} 个选中要素 …";
        HideEmpty();
        try
        {
            var captured = e;
            var capturedOids = requested;
            var loaded = await Task.Run(() =>
            {
                // The base frame is either the native-extent frame or the layer overview. The
                // selection frame is read, marked and indexed on the worker, and both are
                // reconciled before returning.
                var baseFrame = ShouldUseNativeExtentFrame(captured)
                    ? CreateNativeExtentFrame(captured)
                    : InitializeLayerOverview(captured, token);
                var selectionFrame = ReadSelectedFeatures(captured, capturedOids, token);
                selectionFrame.FrameKind = GeometryFrameKind.Selection;
                selectionFrame.BuildIndex();
                ReconcileLayerSelectionFrames(baseFrame, selectionFrame, captured);
                return (BaseFrame: baseFrame, SelectionFrame: selectionFrame);
            }, token);

            if (!IsCurrentLoad(loadRequestId) ||
                !ReferenceEquals(_current, captured))
            {
                return;
            }

            // When the base frame has no bounds, the selection frame becomes _data, so hit testing
            // and status still have a frame. _selectionData always holds the selection frame.
            var data = loaded.BaseFrame.HasBounds ? loaded.BaseFrame : loaded.SelectionFrame;
            _data = data;
            _hitData = data;
            data.SourceLayer = _current;
            _selectionData = loaded.SelectionFrame;
            _spatialRefName = data.SpatialRefName;
            _isFullLayerLoading = data.IsRefinableOverview;
            // The base frame is indexed here; the selection frame was already indexed on the
            // worker.
            loaded.BaseFrame.BuildIndex();

            // The empty state appears only when neither frame has bounds.
            if (!loaded.BaseFrame.HasBounds && !loaded.SelectionFrame.HasBounds)
            {
                ShowEmpty("所选图层未读取到可绘制几何。");
                TxtPreviewStatus.Text = "无可绘制几何";
                return;
            }

            _selectedOids.Clear();
            foreach (var oid in capturedOids)
            {
                _selectedOids.Add(oid);
            }
            _selectedOid = GetSingleSelectedOid();
            _selectionActivation = captured;
            SetFocusedSelection(focusedOid, focusedOids);
            InvalidateSelectionPresentation();
            RaiseSpatialSelectionChanged();

            // If the selected features have no bounds, the viewport is not moved.
            if (TryGetSelectedBounds(loaded.SelectionFrame, _selectedOids, out var focusBounds))
            {
                FocusBounds(
                    focusBounds.MinX,
                    focusBounds.MinY,
                    focusBounds.MaxX,
                    focusBounds.MaxY);
            }

            HideEmpty();
            Render();
            UpdateCoordinateStatus(data);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            RecordDiscardedLoad(loadRequestId, "图层选择加载已取消");
        }
        catch (Exception ex)
        {
            if (!IsCurrentLoad(loadRequestId))
            {
                return;
            }

            ShowEmpty("加载选中要素失败：" + ex.Message);
            TxtPreviewStatus.Text = "加载失败";
        }
    }

    public Task<bool> ZoomToLayerAsync(LayerActivationEventArgs e)
    {
        // Zooming to one layer goes through the list version with a single element.
        return ZoomToLayersAsync(new[] { e });
    }

    public async Task<bool> ZoomToLayersAsync(IReadOnlyList<LayerActivationEventArgs>? layers)
    {
        // Keeps only displayed layers that have a layer and geometry, and collapses entries whose
        // identity matches, ignoring case, to the first one.
        var targets = (layers ?? Array.Empty<LayerActivationEventArgs>())
            .Where(e => e is not null && e.HasLayer && e.HasGeometry && IsLayerDisplayed(e))
            .GroupBy(BuildLayerActivationIdentity, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // Zooming also fails when no frame with bounds is on display, because the union is focused
        // inside the current frame.
        if (targets.Length == 0 ||
            _data is null ||
            !_data.HasBounds)
        {
            TxtPreviewStatus.Text = "所选图层未显示";
            return false;
        }

        // Each call takes a new locate id. After the await, a changed id or a replaced _data means
        // a newer call or load has taken over, and false is returned without moving the view.
        var locateRequestId = ++_locateRequestId;
        var displayedData = _data;
        // When the frame has no view name, its SpatialRefName stands in for comparison with native
        // extents.
        var currentViewSpatialRef = string.IsNullOrWhiteSpace(displayedData.ViewSpatialRefName)
            ? displayedData.SpatialRefName
            : displayedData.ViewSpatialRefName;
        // Native extent lookups run on the thread pool because each target may open its own
        // session.
        var nativeProjectedExtents = await Task.Run(() => targets
            .Select(target =>
            {
                var hasNative = TryGetProjectedLayerBounds(target, out var bounds, out var nativeSpatialRef);
                return (Target: target, HasNative: hasNative, Bounds: bounds, NativeSpatialRef: nativeSpatialRef);
            })
            .ToArray());
        if (locateRequestId != _locateRequestId || !ReferenceEquals(_data, displayedData))
        {
            return false;
        }

        var boundsList = new List<Bounds>(nativeProjectedExtents.Length);
        foreach (var item in nativeProjectedExtents)
        {
            // A native extent is used only when its reference matches the view. Otherwise the
            // displayed bounds are used, and if a target has neither, the whole zoom fails instead
            // of framing only part of the set.
            if (item.HasNative &&
                AreNativeSpatialReferencesEquivalent(currentViewSpatialRef, item.NativeSpatialRef))
            {
                boundsList.Add(item.Bounds);
                continue;
            }

            if (!TryGetDisplayedLayerBounds(item.Target, out var displayedBounds))
            {
                return false;
            }

            boundsList.Add(displayedBounds);
        }

        if (!TryUnionBounds(boundsList, out var merged))
        {
            return false;
        }

        FocusBounds(merged.MinX, merged.MinY, merged.MaxX, merged.MaxY);
        HideEmpty();
        Render();
        TxtPreviewStatus.Text = targets.Length == 1
            ? $"已缩放至图层：{targets[0].LayerName}"
            : $"已缩放至 {targets.Length:N0} 个图层";
        return true;
    }

    private bool IsLayerDisplayed(LayerActivationEventArgs target)
    {
        // With a multi-layer set, a layer is displayed when it is in that list. Otherwise it must
        // match _current, and _data must have bounds.
        if (_activeLayers is not null)
        {
            return _activeLayers.Any(active => IsSameLayer(active, target));
        }

        return IsSameLayer(_current, target) && _data is not null && _data.HasBounds;
    }
}
