/*
 * Loads map-layer geometry for the preview control and publishes it into the shared fields _data,
 * _hitData, _spatialRefName and _isFullLayerLoading, which rendering and hit testing read. Each
 * public load first calls BeginLoadRequest, which cancels the previous load and bumps
 * _loadRequestId. After any background read, the result is applied only if IsCurrentLoad still
 * matches; otherwise the read is logged as discarded. A single layer tries cheap frames first
 * (annotation display cache, range overview, native extent seed) and only then reads the whole
 * layer off the UI thread, while several layers are read in turn and merged with per-layer IDs. If
 * a native-raster-only frame later fails to draw, RecoverNativeRasterFailure reads a managed
 * fallback once per load and swaps it in.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using DxPoint = System.Drawing.Point;
using DxRect = System.Drawing.Rectangle;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    private void SetFocusedSelection(long? focusedOid, IEnumerable<long>? focusedOids = null)
    {
        // Clearing first means focus never carries over from an earlier call; IDs outside
        // _selectedOids are dropped, so an unselected focus leaves the focused set empty.
        ClearFocusedSelection();
        if (focusedOids is not null)
        {
            foreach (var oid in focusedOids)
            {
                if (_selectedOids.Contains(oid))
                    _focusedSelectionOids.Add(oid);
            }
        }
        if (focusedOid.HasValue && _selectedOids.Contains(focusedOid.Value))
            _focusedSelectionOids.Add(focusedOid.Value);
        // The single focused ID is assigned only when at least one ID survived the selection
        // filter; otherwise it is left as ClearFocusedSelection set it.
        if (_focusedSelectionOids.Count > 0)
            _focusedSelectionOid = _focusedSelectionOids.First();
    }

    /// <summary>
    /// Tries frames from cheapest to costliest, and the first one with drawable geometry returns
    /// early, so the full background read runs only when no quick frame applies.
    /// </summary>
    public async Task LoadActivationAsync(LayerActivationEventArgs e, bool preserveViewport = false, CancellationToken cancellationToken = default)
    {
        // The request ID and token are copied into locals because the fields change as soon as
        // another load starts while this one is awaiting.
        var request = BeginLoadRequest(cancellationToken);
        var loadRequestId = request.RequestId;
        var token = request.Token;
        // The viewport is captured before ResetViewState clears camera state, so a preserve
        // request can restore the same view onto the new frame.
        var viewportState = preserveViewport ? CaptureViewportState() : default;
        // Zeroing _multiLayerCount and _activeLayers puts the control in single-layer mode; a
        // pending multi-layer read compares _multiLayerCount after its await and will drop its
        // result.
        _multiLayerCount = 0;
        _current = e;
        _activeLayers = null;
        _singleOid = null;
        ResetViewState();
        UpdateHeader(e);
        // A null or layer-less activation goes to Idle rather than Degraded, because nothing was
        // asked to draw.
        if (e is null || !e.HasLayer)
        {
            ShowEmpty("请选择一个图层以查看空间预览。");
            SetRenderStage(RenderStage.Idle);
            return;
        }
        // Items without geometry are shown as Degraded, not Failed; rasters get their own message
        // through e.IsRaster.
        if (!e.HasGeometry)
        {
            ShowEmpty(e.IsRaster ? "该项是栅格数据，暂不支持空间预览。" : "该项没有可绘制的几何（表或注记）。");
            SetRenderStage(RenderStage.Degraded, "无可绘制几何", showStatus: true);
            return;
        }
        SetRenderStage(RenderStage.Loading, "读取图层几何", showStatus: true);
        HideEmpty();
        try
        {
            // The captured activation is compared by reference with _current after the await,
            // which detects a newer activation even when the request ID alone would not.
            var captured = e;
            // The annotation cache frame is not refinable, so _isFullLayerLoading is set false and
            // the stage stays Loading with a cache message.
            if (TryCreatePersistentAnnotationActivationFrame(captured, out var annotationFrame, out var annotationPath))
            {
                _data = annotationFrame;
                _hitData = annotationFrame;
                annotationFrame.SourceLayer = _current;
                _spatialRefName = annotationFrame.SpatialRefName;
                _isFullLayerLoading = false;
                HideEmpty();
                UpdateCoordinateStatus(annotationFrame);
                LogPreviewFramePath("single-annotation-persistent-overlay", annotationFrame, nativeRasterUsed: false, managedFallbackUsed: false);
                SetRenderStage(RenderStage.Loading, "读取注记显示缓存", showStatus: true);
                RestoreViewportState(viewportState);
                Render();
                PerfLog($"注记显示缓存激活 {DescribeLayerForPerf(captured)}: path={annotationPath}");
                return;
            }
            // A range overview reports itself refinable, so _isFullLayerLoading follows
            // IsRefinableOverview and the stage becomes Overview.
            if (ShouldUseRangeOverviewFrame(captured))
            {
                var overview = CreateRangeOverviewFrame(captured);
                if (HasDrawableGeometry(overview))
                {
                    _data = overview;
                    _hitData = overview;
                    overview.SourceLayer = _current;
                    _spatialRefName = overview.SpatialRefName;
                    _isFullLayerLoading = overview.IsRefinableOverview;
                    HideEmpty();
                    UpdateCoordinateStatus(overview);
                    LogPreviewFramePath("single-range-overview", overview, nativeRasterUsed: false, managedFallbackUsed: false);
                    SetRenderStage(RenderStage.Overview, BuildLoadedStatus(overview), showStatus: true);
                    RestoreViewportState(viewportState);
                    Render();
                    return;
                }
            }
            // For large layers with a readable native extent, a seed frame holding only the extent
            // bounds is shown at once instead of reading every feature; the stage stays Loading
            // because this frame is not the layer's data.
            if (ShouldUseNativeExtentFrame(captured))
            {
                var extentFrame = CreateNativeExtentFrame(captured);
                if (HasDrawableGeometry(extentFrame))
                {
                    _data = extentFrame;
                    _hitData = extentFrame;
                    extentFrame.SourceLayer = _current;
                    _spatialRefName = extentFrame.SpatialRefName;
                    _isFullLayerLoading = extentFrame.IsRefinableOverview;
                    HideEmpty();
                    UpdateCoordinateStatus(extentFrame);
                    LogPreviewFramePath("single-native-extent", extentFrame, nativeRasterUsed: false, managedFallbackUsed: false);
                    SetRenderStage(RenderStage.Loading, BuildLoadedStatus(extentFrame), showStatus: true);
                    RestoreViewportState(viewportState);
                    Render();
                    return;
                }
            }
            SetRenderStage(RenderStage.Loading, "读取完整图层", showStatus: true);
            // The token goes both into the delegate and into Task.Run, so a cancel before the task
            // starts skips the read entirely.
            var data = await Task.Run(() => InitializeLayerOverview(captured, token), token);
            // The result is dropped if a newer request started, another activation became current,
            // or a single-OID view was entered while reading.
            if (!IsCurrentLoad(loadRequestId) || !ReferenceEquals(_current, captured) || _singleOid.HasValue)
            {
                RecordDiscardedLoad(loadRequestId, "完整图层加载期间上下文已变化");
                return;
            }
            // Passing isOverview false leaves _isFullLayerLoading false, although the stage still
            // becomes Overview if the data itself is refinable.
            ApplyLoadedLayerData(data, isOverview: false, viewportState);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { RecordDiscardedLoad(loadRequestId, "完整图层加载已取消"); }
        catch (Exception ex)
        {
            if (!IsCurrentLoad(loadRequestId))
                return;
            ShowEmpty("加载几何失败：" + ex.Message);
            SetRenderStage(RenderStage.Failed, ex.Message, true);
        }
    }

    /// <summary>
    /// Loads several layers into one merged frame; null, layer-less and geometry-less entries are
    /// filtered out and DistinctPhysical drops repeats of the same physical layer, so
    /// drawable.Count can be smaller than layers.Count.
    /// </summary>
    public async Task LoadActivationsAsync(IReadOnlyList<LayerActivationEventArgs> layers, bool preserveViewport = false, CancellationToken cancellationToken = default)
    {
        var request = BeginLoadRequest(cancellationToken);
        var loadRequestId = request.RequestId;
        var token = request.Token;
        var viewportState = preserveViewport ? CaptureViewportState() : default;
        var drawable = LayerActivationIdentity.DistinctPhysical(layers?.Where(e => e is not null && e.HasLayer && e.HasGeometry))
            .ToList();
        // The first drawable layer drives the header, while _activeLayers keeps the whole list for
        // the native fallback path.
        _current = drawable.FirstOrDefault();
        _activeLayers = drawable;
        _multiLayerCount = drawable.Count;
        _singleOid = null;
        ResetViewState();
        UpdateHeader(_current);
        if (drawable.Count == 0)
        {
            ShowEmpty("所选图层没有可绘制的几何。");
            SetRenderStage(RenderStage.Degraded, "无可绘制几何", showStatus: true);
            return;
        }
        TxtLayerTitle.Text = $"多图层空间预览（{drawable.Count:N0}）";
        // At most three names are listed; with five layers A to E the summary is "A · B · C"
        // followed by a suffix carrying the count 5.
        TxtLayerSummary.Text = string.Join(" · ", drawable.Take(3).Select(e => e.LayerName)) + (drawable.Count > 3 ? $" 等 {drawable.Count:N0} 层" : string.Empty);
        SetRenderStage(RenderStage.Loading, $"加载 {drawable.Count:N0} 个图层", showStatus: true);
        HideEmpty();
        try
        {
            // All layers are read inside one background task, so a single cancellation stops the
            // whole merge.
            var data = await Task.Run(() => ReadMergedGeometry(drawable, token), token);
            // The _multiLayerCount check catches a switch to single-layer mode, which sets it to
            // 0, or a newer multi-layer set of a different size.
            if (!IsCurrentLoad(loadRequestId) || _singleOid.HasValue || _multiLayerCount != drawable.Count)
            {
                RecordDiscardedLoad(loadRequestId, "多图层加载期间上下文已变化");
                return;
            }
            // Fields are assigned before the drawable check, so an empty merge still replaces the
            // previous frame rather than leaving it on screen.
            _data = data;
            _hitData = data;
            data.SourceLayer = _current;
            _spatialRefName = data.SpatialRefName;
            _isFullLayerLoading = data.IsRefinableOverview;
            if (!HasDrawableGeometry(data))
            {
                ShowEmpty("所选图层未读取到可绘制几何。");
                SetRenderStage(RenderStage.Degraded, "无可绘制几何", showStatus: true);
                return;
            }
            HideEmpty();
            UpdateCoordinateStatus(data);
            // The log path records native use when the merged frame is native-raster-only, and
            // managed use otherwise.
            LogPreviewFramePath("multi-layer", data, nativeRasterUsed: data.NativeRasterOnly, managedFallbackUsed: !data.NativeRasterOnly);
            RestoreViewportState(viewportState);
            Render();
            RecordPreviewTruncation(data);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { RecordDiscardedLoad(loadRequestId, "多图层加载已取消"); }
        catch (Exception ex)
        {
            // A failure from a superseded load returns silently so it cannot overwrite the newer
            // load's view.
            if (!IsCurrentLoad(loadRequestId))
                return;
            ShowEmpty("加载多图层失败：" + ex.Message);
            SetRenderStage(RenderStage.Failed, ex.Message, showStatus: true);
        }
    }

    /// <summary>
    /// Read with Volatile because _loadRequestId is changed through Interlocked; a request stays
    /// current only until the next BeginLoadRequest or CancelCurrentLoad.
    /// </summary>
    private bool IsCurrentLoad(int loadRequestId) => loadRequestId == Volatile.Read(ref _loadRequestId);

    /// <summary>
    /// Linking to the caller's token lets either the caller or a newer load cancel this one; a
    /// token that cannot cancel gets a standalone source.
    /// </summary>
    private LoadRequest BeginLoadRequest(CancellationToken cancellationToken = default)
    {
        var cts = cancellationToken.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : new CancellationTokenSource();
        // Exchange swaps in the new source atomically, so each old source is cancelled and
        // disposed once, by whichever call replaced it.
        var previous = Interlocked.Exchange(ref _loadCts, cts);
        if (previous is not null)
        {
            previous.Cancel();
            previous.Dispose();
        }
        // Interlocked.Increment returns the new value, e.g. 41 becomes 42, and that value becomes
        // this request's ID.
        return new LoadRequest(Interlocked.Increment(ref _loadRequestId), cts.Token);
    }

    /// <summary>
    /// Bumps the ID without issuing a new request, so every outstanding load fails IsCurrentLoad
    /// and leaves the view untouched.
    /// </summary>
    private void CancelCurrentLoad()
    {
        var previous = Interlocked.Exchange(ref _loadCts, null);
        if (previous is not null)
        {
            previous.Cancel();
            previous.Dispose();
        }
        Interlocked.Increment(ref _loadRequestId);
    }

    /// <summary>
    /// Reads layers in list order and gives each a layer ID 0, 1, 2 and so on, matching its
    /// position among the layers actually read.
    /// </summary>
    private static GeometryData ReadMergedGeometry(IReadOnlyList<LayerActivationEventArgs> layers, CancellationToken cancellationToken = default)
    {
        var merged = new GeometryData();
        var nextLayerId = 0;
        foreach (var layer in layers)
        {
            // Checked before each layer so a cancel between layers stops promptly;
            // InitializeLayerOverview also receives the token for cancelling mid-layer.
            cancellationToken.ThrowIfCancellationRequested();
            var data = InitializeLayerOverview(layer, cancellationToken);
            // For each metadata string the first layer with a non-blank value wins, and later
            // layers never override it.
            if (!string.IsNullOrWhiteSpace(data.SpatialRefName) && string.IsNullOrWhiteSpace(merged.SpatialRefName))
                merged.SpatialRefName = data.SpatialRefName;
            if (!string.IsNullOrWhiteSpace(data.SourceSpatialRefName) && string.IsNullOrWhiteSpace(merged.SourceSpatialRefName))
                merged.SourceSpatialRefName = data.SourceSpatialRefName;
            if (!string.IsNullOrWhiteSpace(data.ViewSpatialRefName) && string.IsNullOrWhiteSpace(merged.ViewSpatialRefName))
                merged.ViewSpatialRefName = data.ViewSpatialRefName;
            if (!string.IsNullOrWhiteSpace(data.ProjectionStatusText) && string.IsNullOrWhiteSpace(merged.ProjectionStatusText))
                merged.ProjectionStatusText = data.ProjectionStatusText;
            AppendGeometryData(merged, data, nextLayerId++);
            // The merged frame is refinable if any of its layers is.
            merged.IsRefinableOverview |= data.IsRefinableOverview;
            // Each layer adds its TotalFeatureCount, or its loaded FeatureCount when that is null;
            // e.g. totals of 10,000 and unknown-with-300-loaded sum to 10,300.
            merged.TotalFeatureCount = (merged.TotalFeatureCount ?? 0) + (data.TotalFeatureCount ?? data.FeatureCount);
            // The cap is checked after appending, so the last layer read can push FeatureCount
            // past MaxFeatures; remaining layers are skipped and are not counted in the total.
            if (merged.FeatureCount >= MaxFeatures)
            {
                merged.Truncated = true;
                break;
            }
        }

        // The index is built once after all appends rather than per layer.
        merged.BuildIndex();
        merged.LoadPerfSummary = $"多图层 {layers.Count:N0} 层";
        // FrameKind becomes Overview only when some layer was refinable; otherwise the default
        // kind is kept.
        if (merged.IsRefinableOverview)
            merged.FrameKind = GeometryFrameKind.Overview;
        return merged;
    }

    /// <summary>
    /// Keying by the resolved GDB path lets different spellings of the same source share one
    /// revision entry.
    /// </summary>
    private static string BuildLoadedSourceRevisionKey(LayerActivationEventArgs activation)
        => GdbPathResolver.Resolve(activation.GdbPath ?? string.Empty);

    private static bool TryGetLoadedSourceRevision(LayerActivationEventArgs activation, out string revision)
        => s_loadedSourceRevisions.TryGetValue(BuildLoadedSourceRevisionKey(activation), out revision!);

    /// <summary>
    /// Blank paths or revisions are ignored, and a later registration for the same resolved path
    /// replaces the earlier revision.
    /// </summary>
    internal static void RegisterLoadedSourceRevision(string sourcePath, string revision)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(revision))
            return;
        s_loadedSourceRevisions[GdbPathResolver.Resolve(sourcePath)] = revision;
    }

    private static string BuildLayerActivationIdentity(LayerActivationEventArgs e)
        => LayerActivationIdentity.BuildPhysical(e);

    /// <summary>
    /// Appends one layer's frame into the merge target, keeping the geometry, OID and layer-ID
    /// lists parallel.
    /// </summary>
    private static void AppendGeometryData(GeometryData target, GeometryData source, int layerId)
    {
        // Start indices are taken before appending so that only the newly added range is stamped
        // with layerId.
        var pointStart = target.Points.Count;
        var polygonStart = target.PolygonParts.Count;
        var polylineStart = target.PolylineParts.Count;
        target.Points.AddRange(source.Points);
        target.PolygonParts.AddRange(source.PolygonParts);
        target.PolylineParts.AddRange(source.PolylineParts);
        // Labels are copied through a record with-expression, so the source's labels keep their
        // own LayerId.
        target.AnnotationLabels.AddRange(source.AnnotationLabels.Select(label => label with { LayerId = layerId }));
        target.PointOids.AddRange(source.PointOids);
        target.PolygonOids.AddRange(source.PolygonOids);
        target.PolylineOids.AddRange(source.PolylineOids);
        // Older/synthetic sources may omit per-feature IDs. Keep target arrays parallel before stamping layer IDs.
        while (target.PointLayerIds.Count < target.Points.Count) target.PointLayerIds.Add(layerId);
        while (target.PolygonLayerIds.Count < target.PolygonParts.Count) target.PolygonLayerIds.Add(layerId);
        while (target.PolylineLayerIds.Count < target.PolylineParts.Count) target.PolylineLayerIds.Add(layerId);
        // Bounds grow through the source's two corners, and only when the source has bounds.
        if (source.HasBounds)
        {
            target.Expand(source.MinX, source.MinY);
            target.Expand(source.MaxX, source.MaxY);
        }
        target.FeatureCount += source.FeatureCount;
        target.SkippedGeometryCount += source.SkippedGeometryCount;
        // Flags combine with OR, so one truncated, native-only or native-disabled source marks the
        // whole target.
        target.Truncated |= source.Truncated;
        target.NativeRasterOnly |= source.NativeRasterOnly;
        target.DisableNativeRaster |= source.DisableNativeRaster;
        target.IsRangeOverview |= source.IsRangeOverview;
        // Every layer-ID entry from the recorded start to the end is set to layerId; e.g. a target
        // holding 4 points that receives 3 more stamps indexes 4 to 6.
        for (var i = pointStart; i < target.PointLayerIds.Count; i++) target.PointLayerIds[i] = layerId;
        for (var i = polygonStart; i < target.PolygonLayerIds.Count; i++) target.PolygonLayerIds[i] = layerId;
        for (var i = polylineStart; i < target.PolylineLayerIds.Count; i++) target.PolylineLayerIds[i] = layerId;
    }

    /// <summary>
    /// The stage follows data.IsRefinableOverview, while isOverview only sets _isFullLayerLoading
    /// and the logged path name.
    /// </summary>
    private void ApplyLoadedLayerData(GeometryData data, bool isOverview, ViewportState viewportState = default)
    {
        _data = data;
        _hitData = data;
        data.SourceLayer = _current;
        _spatialRefName = data.SpatialRefName;
        _isFullLayerLoading = isOverview;
        if (!HasDrawableGeometry(data))
        {
            ShowEmpty("该图层未读取到可绘制几何。");
            SetRenderStage(RenderStage.Degraded, "无可绘制几何", showStatus: true);
            return;
        }
        HideEmpty();
        UpdateCoordinateStatus(data);
        LogPreviewFramePath(isOverview ? "single-overview" : "single-full", data, nativeRasterUsed: data.NativeRasterOnly, managedFallbackUsed: !data.NativeRasterOnly);
        SetRenderStage(data.IsRefinableOverview ? RenderStage.Overview : RenderStage.Ready, BuildLoadedStatus(data), showStatus: true);
        RestoreViewportState(viewportState);
        Render();
        RecordPreviewTruncation(data);
    }

    /// <summary>
    /// Writes one perf-log line with the frame kind, flags and part counts; a null total prints as
    /// "unknown".
    /// </summary>
    private static void LogPreviewFramePath(
        string path,
        GeometryData data,
        bool nativeRasterUsed,
        bool managedFallbackUsed)
    {
        PerfLog(
            $"空间预览帧路径 {path}: frameKind={data.FrameKind}, nativeRasterOnly={data.NativeRasterOnly}, " +
            $"isRefinableOverview={data.IsRefinableOverview}, points={data.Points.Count:N0}, " +
            $"polygons={data.PolygonParts.Count:N0}, polylines={data.PolylineParts.Count:N0}, " +
            $"annotations={data.AnnotationLabels.Count:N0}, nativeRasterUsed={nativeRasterUsed}, managedFallbackUsed={managedFallbackUsed}, " +
            $"featureCount={data.FeatureCount:N0}, total={data.TotalFeatureCount?.ToString("N0") ?? "unknown"}, " +
            $"truncated={data.Truncated}");
    }

    /// <summary>
    /// A frame needs bounds; a native-raster-only frame qualifies on bounds alone, since the extent
    /// seed frame carries no parts of its own.
    /// </summary>
    private static bool HasDrawableGeometry(GeometryData data)
        => data.HasBounds && (data.NativeRasterOnly
            || data.Points.Count > 0
            || data.PolygonParts.Count > 0
            || data.PolylineParts.Count > 0
            || data.AnnotationLabels.Count > 0);

    /// <summary>
    /// Only native-raster-only frames are recovered; any other failed frame returns without change.
    /// </summary>
    private void RecoverNativeRasterFailure(GeometryData failedFrame, string reason)
    {
        if (!failedFrame.NativeRasterOnly)
            return;
        // _nativeRecoveryLoadId marks a load that already tried recovery, so a second native
        // failure in the same load shows the empty state instead of starting another read.
        var loadId = _loadRequestId;
        if (_nativeRecoveryLoadId == loadId)
        {
            ShowEmpty("未读取到可绘制几何。");
            SetRenderStage(RenderStage.Degraded, "无可绘制几何", showStatus: true);
            return;
        }
        // Uses the multi-layer list when present, otherwise the single current layer, and filters
        // again to layers with geometry.
        var layers = (_activeLayers is { Count: > 0 }
            ? _activeLayers
            : _current is null ? Array.Empty<LayerActivationEventArgs>() : new[] { _current })
            .Where(layer => layer is not null && layer.HasLayer && layer.HasGeometry)
            .ToArray();
        if (layers.Length == 0)
        {
            ShowEmpty("未读取到可绘制几何。");
            SetRenderStage(RenderStage.Degraded, "无可绘制几何", showStatus: true);
            return;
        }

        _nativeRecoveryLoadId = loadId;
        // The fallback shares the current load's token so a newer load also cancels it; with no
        // source the read cannot be cancelled.
        var recoveryToken = _loadCts?.Token ?? CancellationToken.None;
        SetRenderStage(RenderStage.Loading, "切换兼容读取", showStatus: true);
        PerfLog($"native 显示失败，启动 provider 概览回退: load={loadId}, reason={reason}");
        // The continuation runs on the default scheduler and posts to the dispatcher, because
        // control fields and UI are touched only on the UI thread.
        Task.Run(() => ReadManagedFallbackOverview(layers, recoveryToken), recoveryToken)
            .ContinueWith(task =>
            {
                // Once dispatcher shutdown has begun, nothing is posted.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked on the UI thread so a newer load is never overwritten; a cancelled
                    // read then ends quietly.
                    if (loadId != _loadRequestId)
                        return;
                    if (task.IsCanceled)
                        return;
                    if (task.IsFaulted)
                    {
                        // The base exception's message is logged, unwrapping the aggregate a
                        // faulted task holds.
                        var message = task.Exception?.GetBaseException().Message ?? "兼容读取失败";
                        DiagnosticsLog.RuntimeHealth($"provider fallback failed: load={loadId}, error={message}");
                        ShowEmpty("未读取到可绘制几何。");
                        SetRenderStage(RenderStage.Degraded, "兼容读取失败", showStatus: true);
                        return;
                    }

                    var fallback = task.Result;
                    if (!HasDrawableGeometry(fallback))
                    {
                        ShowEmpty("未读取到可绘制几何。");
                        SetRenderStage(RenderStage.Degraded, "无可绘制几何", showStatus: true);
                        return;
                    }

                    // Clearing NativeRasterOnly and setting DisableNativeRaster keeps this frame
                    // on the managed path so the native failure is not repeated.
                    fallback.NativeRasterOnly = false;
                    fallback.DisableNativeRaster = true;
                    _data = fallback;
                    _hitData = fallback;
                    fallback.SourceLayer = _current;
                    _spatialRefName = fallback.SpatialRefName;
                    _isFullLayerLoading = false;
                    // View center and zoom are reset to 1 so the fallback frame is fitted fresh
                    // instead of reusing the failed frame's camera.
                    _viewCenterReady = false;
                    _zoom = 1d;
                    HideEmpty();
                    UpdateCoordinateStatus(fallback);
                    LogPreviewFramePath("native-provider-fallback", fallback, nativeRasterUsed: false, managedFallbackUsed: true);
                    Render();
                    RecordPreviewTruncation(fallback);
                }));
            }, TaskScheduler.Default);
    }

    private static bool IsPolylineLayer(LayerActivationEventArgs? e)
        => e is not null && e.GeometryType == PreviewerGeometryKind.Polyline;

    /// <summary>
    /// A layer counts as polygon when either its declared geometry type or its preview kind is
    /// Polygon.
    /// </summary>
    private static bool IsPolygonLayer(LayerActivationEventArgs? e)
        => e is not null && (e.GeometryType == PreviewerGeometryKind.Polygon || e.PreviewGeometryKind == PreviewerGeometryKind.Polygon);

    /// <summary>
    /// The item type is compared case-insensitively, so "Annotation" and "annotation" both match.
    /// </summary>
    private static bool IsAnnotationLayer(LayerActivationEventArgs? e)
        => e is not null && (e.PreviewGeometryKind == PreviewerGeometryKind.Annotation || string.Equals(e.ItemType, "annotation", StringComparison.OrdinalIgnoreCase));

    private static bool ShouldUseRangeOverviewFrame(LayerActivationEventArgs? e)
        => false;

    /// <summary>
    /// A null RowCount fails the pattern, and TryGetNativeExtent sits last so it is called only
    /// after every cheaper check has passed.
    /// </summary>
    private static bool ShouldUseNativeExtentFrame(LayerActivationEventArgs e)
        => e.RowCount is > OverviewFeatureThreshold
            && !SymbologySystem.RequiresManagedFeatureRenderer(e)
            && (GdbPreviewNative.IsAvailable || e.RowCount > MaxFeatures)
            && CanUseNativeRasterLayer(e)
            && !IsAnnotationLayer(e)
            && TryGetNativeExtent(e, out _);

    /// <summary>
    /// FeatureCount clamps to int.MaxValue, e.g. 3,000,000,000 rows give 2,147,483,647, and null
    /// rows give 0; without an extent the frame has no bounds, HasDrawableGeometry rejects it, and
    /// the caller moves on.
    /// </summary>
    private static GeometryData CreateRangeOverviewFrame(LayerActivationEventArgs e)
    {
        var data = new GeometryData
        {
            FrameKind = GeometryFrameKind.Overview,
            IsRefinableOverview = true,
            DisableNativeRaster = true,
            IsRangeOverview = true,
            TotalFeatureCount = e.RowCount,
            FeatureCount = (int)Math.Min(e.RowCount ?? 0, int.MaxValue)
        };
        TrySetSpatialRefName(data, e);
        if (!TryGetNativeExtent(e, out var extent))
            return data;

        var projectionContext = LayerProjectionContext.Create(e, extent, data.SpatialRefName);
        projectionContext.ApplyMetadata(data);
        // Adds the projected extent as a rectangle polygon with fid -1; if any corner fails to
        // project, only the bounds are grown from the extent.
        if (AppendProjectedExtentPolygon(data, extent, projectionContext.Projection, -1))
        {
            data.LoadPerfSummary = "range overview";
        }
        else
        {
            ExpandProjectedExtent(data, extent, projectionContext.Projection);
            data.LoadPerfSummary = "range extent";
        }
        return data;
    }

    /// <summary>
    /// Builds a bounds-only native seed frame with no parts; unlike the range overview, the
    /// projection context is created without a spatial reference name.
    /// </summary>
    private static GeometryData CreateNativeExtentFrame(LayerActivationEventArgs e)
    {
        var data = new GeometryData
        {
            FrameKind = GeometryFrameKind.NativeExtent,
            NativeRasterOnly = true,
            TotalFeatureCount = e.RowCount,
            FeatureCount = (int)Math.Min(e.RowCount ?? 0, int.MaxValue)
        };
        TrySetSpatialRefName(data, e);
        if (!TryGetNativeExtent(e, out var extent))
            return data;

        var projectionContext = LayerProjectionContext.Create(e, extent, null);
        projectionContext.ApplyMetadata(data);
        ExpandProjectedExtent(data, extent, projectionContext.Projection);
        data.LoadPerfSummary = "native viewport seed";
        return data;
    }

    /// <summary>
    /// The viewport itself supplies the bounds and FeatureCount stays 0; projection names and
    /// status are copied from the layer's default projection.
    /// </summary>
    private static GeometryData CreateNativeLazyViewportFrame(LayerActivationEventArgs e, Bounds viewport)
    {
        var data = new GeometryData
        {
            FrameKind = IsInspectionViewport(viewport) ? GeometryFrameKind.Inspection : GeometryFrameKind.Detail,
            NativeRasterOnly = true,
            TotalFeatureCount = e.RowCount,
            FeatureCount = 0
        };
        TrySetSpatialRefName(data, e);
        data.Expand(viewport.MinX, viewport.MinY);
        data.Expand(viewport.MaxX, viewport.MaxY);
        var projection = CreateDefaultProjectionForLayer(e, viewport);
        data.SourceSpatialRefName = projection.SourceName;
        data.ViewSpatialRefName = projection.TargetName;
        data.ProjectionStatusText = projection.StatusText;
        data.LoadPerfSummary = data.FrameKind == GeometryFrameKind.Inspection ? "native v4 inspection viewport" : "native v4 lazy viewport";
        return data;
    }

    /// <summary>
    /// Inspection means the larger span is at most 4,096 units; e.g. 5,000 by 3,000 is Detail, and
    /// a NaN or infinite span is never Inspection.
    /// </summary>
    private static bool IsInspectionViewport(Bounds viewport)
    {
        var span = Math.Max(viewport.MaxX - viewport.MinX, viewport.MaxY - viewport.MinY);
        return double.IsFinite(span) && span <= 4_096;
    }

    /// <summary>
    /// Projects the corners in order and returns false at the first failure; the ring is local, so
    /// a failed call leaves data untouched.
    /// </summary>
    private static bool AppendProjectedExtentPolygon(
        GeometryData data,
        Bounds sourceExtent,
        ISpatialProjection projection,
        long fid)
    {
        var ring = new List<PointF>(5);
        bool TryAppendProjectedPoint(double x, double y)
        {
            if (!ProjectPoint(projection, x, y, out var px, out var py))
                return false;
            ring.Add(new PointF(px, py));
            return true;
        }

        if (!TryAppendProjectedPoint(sourceExtent.MinX, sourceExtent.MinY)
            || !TryAppendProjectedPoint(sourceExtent.MaxX, sourceExtent.MinY)
            || !TryAppendProjectedPoint(sourceExtent.MaxX, sourceExtent.MaxY)
            || !TryAppendProjectedPoint(sourceExtent.MinX, sourceExtent.MaxY))
        {
            return false;
        }

        // Repeating the first point closes the ring, giving five points; the part gets layer ID 0
        // and each projected point grows the bounds.
        ring.Add(ring[0]);
        data.PolygonParts.Add(ring);
        data.PolygonOids.Add(fid);
        data.PolygonLayerIds.Add(0);
        foreach (var point in ring)
            data.Expand(point.X, point.Y);
        return true;
    }
}
