/*
 * Renders and drives the interactive map preview. A render runs on a background task that
 * rasterizes into a shared renderer under a lock. It then hands the frame to the UI thread, which
 * discards it if a newer request id has arrived. Picking reads a small frame around the click
 * through a data-source session. Cache prebuilding runs the native viewport renderer off the UI
 * thread with its own cancellation source and request counter. Wheel, button and mouse handlers
 * change the zoom, view centre, opacity and basemap settings, then request a new render.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    private void ScheduleManagedRasterize(
        GeometryData frame,
        Bounds viewport,
        double mapTolerance,
        double scale, double offsetX, double offsetY,
        double viewW, double viewH,
        string rasterKey,
        bool dimmed,
        bool transparentBackground,
        int requestId,
        CancellationToken token)
    {
        // Pixel size is rounded up and never drops below 1, so 799.4 becomes 800 and a collapsed
        // 0-wide view still gets a 1-pixel buffer.
        int w = Math.Max(1, (int)Math.Ceiling(viewW));
        int h = Math.Max(1, (int)Math.Ceiling(viewH));
        // Styles and layers are read here on the UI thread, before Task.Run, because the
        // background task must not touch control state.
        var symbolStyles = CaptureCurrentSymbolStyles();
        // The layer list falls back from the active layers, to the single current layer, to an
        // empty list.
        IReadOnlyList<LayerActivationEventArgs> renderLayers = _activeLayers is { Count: > 0 }
            ? _activeLayers
            : _current is null ? Array.Empty<LayerActivationEventArgs>() : new[] { _current };
        // ToArray copies the list, so later changes to _activeLayers cannot affect the running
        // task.
        LayerActivationEventArgs[] renderLayersSnapshot = renderLayers.ToArray();
        var selectedFeatures = CaptureSelectedFeatures(renderLayersSnapshot);

        // The returned task is discarded on purpose; the outcome reaches the UI only through the
        // Dispatcher calls below, and every outcome is tagged with requestId.
        _ = Task.Run(() =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // Feature facts are built outside _rasterLock, so this possibly slow step can
                // overlap with another frame that is rasterizing.
                FeatureRenderFacts facts = BuildFeatureRenderFacts(frame, viewport, renderLayersSnapshot, selectedFeatures, token);
                // _fastRenderer is a single shared buffer. Palette, background alpha, rasterizing
                // and Present all happen under this one lock, so a second frame cannot reconfigure
                // the renderer before this frame has been presented.
                lock (_rasterLock)
                {
                    token.ThrowIfCancellationRequested();
                    ConfigureRendererPalette(dimmed);
                    _fastRenderer.SetBackgroundAlpha(transparentBackground ? (byte)0 : (byte)255);
                    var perf = new RenderPerfInfo();
                    var drawn = RasterizeFrame(frame, viewport, mapTolerance, scale, offsetX, offsetY,
                        w, h, token, perf, symbolStyles, facts, dimmed);
                    // This check runs after the slow rasterizing step, so a cancelled frame is
                    // dropped before it takes the UI thread.
                    token.ThrowIfCancellationRequested();
                    // Invoking onto a dispatcher that is shutting down would fail, so the frame is
                    // dropped quietly instead.
                    if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                        return;
                    // Invoke blocks while the lock is still held. Present therefore reads the
                    // buffer this task just drew.
                    Dispatcher.Invoke(() =>
                    {
                        // Any later call that bumps _renderRequestId makes this frame stale. It is
                        // recorded as discarded and never shown.
                        if (requestId != _renderRequestId)
                        {
                            RecordDiscardedRasterFrame(requestId, "已有更新的渲染请求");
                            return;
                        }

                        var presentWatch = Stopwatch.StartNew();
                        ImageSource? frameImage = _fastRenderer.Present();
                        presentWatch.Stop();
                        perf.PresentMs = presentWatch.ElapsedMilliseconds;
                        // The image and cache are updated only when both exist. The presented key,
                        // projection and overlays below are updated either way.
                        if (_previewImage is not null && frameImage is not null)
                        {
                            _previewImage.Source = frameImage;
                            ApplyFeatureOpacity();
                            StoreRasterCache(rasterKey, frameImage, drawn, perf.BuildSummary());
                        }

                        _presentedRasterKey = rasterKey;
                        _presentedDrawn = drawn;
                        _presentedPerfSummary = perf.BuildSummary();
                        // The transform used for this frame is stored before the temporary zoom
                        // transform is cleared. Overlays and hit testing then line up with the new
                        // bitmap rather than the scaled old one.
                        CapturePresentedProjection(scale, offsetX, offsetY, viewW, viewH);
                        ClearTransientPreviewTransform(true);
                        UpdateFeatureOverlay(frame, viewW, viewH, scale, offsetX, offsetY, viewport);
                        UpdateSelectionOverlay(viewW, viewH, scale, offsetX, offsetY);
                        RecordPreviewTruncation(frame);
                        CompleteRenderStage(
                            frame,
                            drawn,
                            _presentedPerfSummary,
                            frame.FrameKind == GeometryFrameKind.Viewport ? "视口精读" : "新帧");
                        PerfLog($"渲染 {DescribeLayerForPerf(_current ?? new LayerActivationEventArgs())}: drawn={drawn:N0}, {_presentedPerfSummary}");
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation can be thrown before or after rasterizing. In both cases it is only
                // recorded and never shown as a failure.
                RecordDiscardedRasterFrame(requestId, "渲染任务已取消");
            }
            catch (Exception ex)
            {
                // A failure is shown only if no newer render has replaced this request, so an old
                // error cannot overwrite a newer frame's status.
                Dispatcher.BeginInvoke(() =>
                {
                    if (requestId == _renderRequestId)
                        SetRenderStage(RenderStage.Failed, "生成预览失败：" + ex.Message, showStatus: true);
                });
            }
        }, token);
    }

    private string BuildVisibleStatus(GeometryData frame, long drawn, string perfSummary)
    {
        // In shape-only mode the status reports the drawn count. A frame with 0 drawn still
        // reports that it loaded rather than being left blank. Other modes show coordinate
        // information.
        if (_shapeOnlyPreviewMode)
        {
            return drawn <= 0
                ? "图形预览已加载"
                : $"已绘制 {drawn:N0} 个图形";
        }

        return BuildCoordinateStatus(frame);
    }

    /// <summary>
    /// Native viewport use needs a selected layer, a non-negative layer index and a non-blank path.
    /// </summary>
    private static bool CanUseNativeViewport(LayerActivationEventArgs e)
        => e is { HasLayer: true, LayerIndex: >= 0 } && !string.IsNullOrWhiteSpace(e.GdbPath);

    /// <summary>
    /// Unlike CanUseNativeViewport, this test does not require HasLayer.
    /// </summary>
    private static bool UsesSessionGeometry(LayerActivationEventArgs e)
        => e.LayerIndex >= 0 && !string.IsNullOrWhiteSpace(e.GdbPath);

    /// <summary>
    /// Returns an empty GeometryData when the layer cannot be read natively, so callers always get
    /// an object to test.
    /// </summary>
    private static GeometryData ReadPickGeometry(LayerActivationEventArgs e, Bounds clickBounds)
    {
        var data = new GeometryData();
        if (!CanUseNativeViewport(e))
            return data;

        // The click box is in display coordinates. It is unprojected into source coordinates for
        // the query, and the returned geometry is projected back below.
        ISpatialProjection projection = CreateDefaultProjectionForLayer(e, clickBounds);
        Bounds sourceClick = UnprojectBoundsForSource(clickBounds, projection);
        using IDataSourceSession session = PreviewerRuntime.Kernel.Open(e.GdbPath!);
        PreviewFrameResult rows = ((IDataSourcePreviewSession)session).ReadPreviewFrame(new PreviewFrameRequest(
            e.LayerIndex,
            PreviewFrameKind.Pick,
            new LayerExtent(sourceClick.MinX, sourceClick.MinY, sourceClick.MaxX, sourceClick.MaxY),
            0,
            0,
            0d,
            512,
            MaxPickVertices,
            true,
            0,
            0));
        // The 512 passed here matches the feature cap in the request above, so both sides stop at
        // the same count.
        PopulateGeometryFromRows(data, rows.Features, 512, MaxPickVertices);
        data.SpatialRefName = e.SpatialRefName;
        // Projection is applied only when rows produced bounds. An empty pick result is still
        // indexed and returned.
        if (data.HasBounds)
            data.ApplyProjection(projection);
        data.BuildIndex();
        return data;
    }

    /// <summary>
    /// A limit of 0 or less turns that limit off. With both off, every parseable row is appended.
    /// </summary>
    private static void PopulateGeometryFromRows(GeometryData data,
        IReadOnlyCollection<FeatureRecord> rows, int featureLimit, int vertexLimit)
    {
        bool byFeature = featureLimit > 0;
        bool byVertex = vertexLimit > 0;
        // The budget is passed by ref, so AppendWkbGeometry can spend vertices from it across all
        // rows.
        int vertexBudget = byVertex ? vertexLimit : int.MaxValue;

        foreach (var row in rows)
        {
            // Limits are checked before each row. With featureLimit 512 and 600 rows, the loop
            // stops at row 513 and marks the data truncated.
            if ((byFeature && data.FeatureCount >= featureLimit) ||
                (byVertex && vertexBudget <= 0))
            {
                data.Truncated = true;
                break;
            }

            WkbReader.Geometry? geom = WkbReader.Parse(row.Wkb);
            // Rows whose WKB fails to parse, or that AppendWkbGeometry rejects, only raise
            // SkippedGeometryCount. They do not count toward FeatureCount or the feature limit.
            if (geom is null)
            {
                data.SkippedGeometryCount++;
                continue;
            }

            if (!AppendWkbGeometry(data, geom, ref vertexBudget))
            {
                data.SkippedGeometryCount++;
                continue;
            }

            data.FeatureCount++;
            // The FID is tagged only after a successful append, so tags stay aligned with appended
            // features.
            data.TagFeature(row.Fid);
        }

        // A source that returned at least featureLimit rows is marked truncated even if every row
        // was kept, because the source may have stopped at that cap.
        if ((byFeature && rows.Count >= featureLimit) || (byVertex && vertexBudget <= 0))
            data.Truncated = true;
    }

    private void ShowEmpty(string message)
    {
        // Besides showing the message, this clears the old image and basemap so no stale map stays
        // behind the overlay.
        TxtEmptyState.Text = message;
        EmptyOverlay.Visibility = Visibility.Visible;
        if (_previewImage is not null)
            _previewImage.Source = null;
        ClearBasemap();
    }

    private void HideEmpty() => EmptyOverlay.Visibility = Visibility.Collapsed;

    private static void RecordPreviewTruncation(GeometryData? data)
    {
        // Only truncated frames are logged. A null frame and an untruncated frame both return at
        // once.
        if (data?.Truncated != true)
            return;

        DiagnosticsLog.Perf(
            $"空间预览截断: features={data.FeatureCount:N0}, total={(data.TotalFeatureCount?.ToString("N0", CultureInfo.InvariantCulture) ?? "unknown")}, " +
            $"maxFeatures={MaxFeatures:N0}, maxVertices={MaxVertices:N0}, frame={data.FrameKind}");
    }

    /// <summary>
    /// Writes the clamped centre back to _viewCenterX and _viewCenterY. It does nothing until data
    /// with bounds is loaded.
    /// </summary>
    private void ClampViewCenterForVisibleViewport(double scale, double viewW, double viewH)
    {
        if (_data is null || !_data.HasBounds)
            return;

        MapPoint clamped = ClampViewCenterForVisibleViewport(
            new MapPoint(_viewCenterX, _viewCenterY),
            new Bounds(_data.MinX, _data.MinY, _data.MaxX, _data.MaxY),
            scale,
            viewW,
            viewH);
        _viewCenterX = clamped.X;
        _viewCenterY = clamped.Y;
    }

    private static MapPoint ClampViewCenterForVisibleViewport(
        MapPoint center,
        Bounds dataBounds,
        double scale,
        double viewW,
        double viewH)
    {
        // The scale is floored at 1e-9 so a zero scale does not divide by zero.
        double halfVisibleW = viewW / 2d / Math.Max(scale, 1e-9);
        double halfVisibleH = viewH / 2d / Math.Max(scale, 1e-9);
        // The centre may move half a visible span past each data edge, which puts that edge at the
        // screen edge. With viewW 800 and scale 2, halfVisibleW is 200, so for data X 0..1000 the
        // centre X stays within -200..1200.
        double minX = dataBounds.MinX - halfVisibleW;
        double maxX = dataBounds.MaxX + halfVisibleW;
        double minY = dataBounds.MinY - halfVisibleH;
        double maxY = dataBounds.MaxY + halfVisibleH;
        return new MapPoint(
            Math.Max(minX, Math.Min(maxX, center.X)),
            Math.Max(minY, Math.Min(maxY, center.Y)));
    }

    /// <summary>
    /// Delegates to the visible-viewport clamp.
    /// </summary>
    private void ClampViewCenter(double scale, double viewW, double viewH,
                             double spanX, double spanY)
    {
        ClampViewCenterForVisibleViewport(scale, viewW, viewH);
    }

    // ------------------------------------------------------------
    // 控件：比例尺、适应缩放、鼠标
    // ------------------------------------------------------------

    private void BtnBasemap_Click(object sender, RoutedEventArgs e)
    {
        // Basemaps are unavailable in shape-only mode, so the click is ignored.
        if (_shapeOnlyPreviewMode)
            return;

        // With the feature gate off, the button resets itself and any drawn basemap is cleared
        // instead of opening the dialog.
        if (!FeatureGate.IsEnabled("gdbpreviewer.intrinsic.basemap"))
        {
            TxtPreviewStatus.Text = "底图已在设置中关闭。";
            UpdateBasemapButtonText();
            ClearBasemap();
            return;
        }

        var window = new BasemapChoiceWindow
        {
            Owner = Window.GetWindow(this)
        };
        bool? result = window.ShowDialog();
        // The toggle button flips IsChecked on click. Resyncing from settings after a cancel
        // restores its true state.
        if (result != true)
        {
            UpdateBasemapButtonText();
            return;
        }

        UpdateBasemapButtonText();
        // A new basemap choice needs a full render to draw beneath the features. Without data
        // there is nothing to align it to, so it is cleared.
        if (_data is not null && _data.HasBounds)
            Render();
        else
            ClearBasemap();
    }

    private void UpdateBasemapButtonText()
    {
        // Guards calls made before the named XAML elements exist.
        if (BtnBasemap is null)
            return;

        if (_shapeOnlyPreviewMode)
        {
            BtnBasemap.IsChecked = false;
            return;
        }

        bool supported = FeatureGate.IsEnabled("gdbpreviewer.intrinsic.basemap");
        // With the gate off, both basemap buttons are hidden and any basemap is cleared, so
        // settings cannot leave a basemap showing.
        BtnBasemap.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        if (!supported)
        {
            BtnBasemapSettings.Visibility = Visibility.Collapsed;
            BtnBasemap.IsChecked = false;
            ClearBasemap();
            return;
        }

        bool enabled = AppSettings.Current.BasemapEnabled;
        BtnBasemap.Content = "底图";
        // The tooltip names the chosen profile only while the basemap is enabled.
        var profile = BasemapProfiles.Get(AppSettings.Current.BasemapLayerKind);
        BtnBasemap.ToolTip = enabled ? $"隐藏底图：{profile.DisplayName}" : "选择并显示底图";
        BtnBasemap.IsChecked = enabled;
    }

    private void BtnBasemapSettings_Click(object sender, RoutedEventArgs e)
    {
        // The same gating as the basemap button applies. Unlike that button, a cancelled dialog
        // needs no resync here, and it does not clear the basemap when data is absent.
        if (_shapeOnlyPreviewMode || !FeatureGate.IsEnabled("gdbpreviewer.intrinsic.basemap"))
            return;

        var window = new BasemapChoiceWindow
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true)
        {
            UpdateBasemapButtonText();
            if (_data is not null && _data.HasBounds)
                Render();
        }
    }

    private void SldFeatureOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while XAML sets the slider's initial value. Skipping that avoids
        // saving settings during load.
        if (!IsLoaded)
            return;

        // Shape-only mode applies the slider value without saving it to settings.
        if (_shapeOnlyPreviewMode)
        {
            ApplyFeatureOpacity();
            return;
        }

        var settings = AppSettings.Current;
        // The opacity is stored clamped to 0.05..1, so the features never become fully invisible.
        // Settings are saved on every change.
        var opacity = Math.Max(0.05, Math.Min(1.0, e.NewValue));
        settings.FeatureLayerOpacity = opacity;
        settings.Save();
        ApplyFeatureOpacity();
    }


    private void BtnFit_Click(object sender, RoutedEventArgs e) => FitCurrentData();

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null)
            return;

        // A single-feature preview reloads only that feature. Otherwise the whole activation is
        // reloaded.
        if (_singleOid.HasValue)
            await LoadSingleFeatureAsync(_current, _singleOid.Value);
        else
            await LoadActivationAsync(_current);
    }

    private static bool ShouldRefreshViewportAfterPrebuild(bool automatic)
    {
        // 自动预构建只为后续交互暖缓存；刷新承诺会覆盖用户的缩放/平移/点击状态。
        return !automatic;
    }

    private static string BuildPrebuildSummary(NativeCachePrebuildResult result)
    {
        // Each optional part is left out when its count is zero. With 12 of 16 tiles done and 4
        // cached, the tile part reads tile 12/16 with 4 cache hits.
        string tiles = result.TileCount > 0
            ? $"，tile {result.CompletedTiles:N0}/{result.TileCount:N0}，缓存命中 {result.CachedTiles:N0}"
            : string.Empty;
        string screen = result.ScreenSimplify ? "，screen simplify" : string.Empty;
        string workers = result.WorkerCount > 0 ? $"，worker {result.WorkerCount:N0}" : string.Empty;
        return $"显示缓存预构建完成：{result.ElapsedMilliseconds:N0}ms，扫描 {result.ScannedFeatures:N0}，绘制 {result.DrawnFeatures:N0}{tiles}{workers}{screen}";
    }

    private static AnnotationPrebuildResult PrebuildAnnotationLabelCache(
        string samplePath,
        LayerDescriptor layer,
        AnnotationLabelCacheExpectedKey expectedKey,
        string cachePath,
        CancellationToken token)
    {
        // Cancellation is checked between the build, write and read-back steps, so a cancel stops
        // before the next costly step.
        token.ThrowIfCancellationRequested();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // GetDirectoryName returns null for a root path, which falls back to the current
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath)) ?? ".");
        var input = BuildAnnotationLabelCacheWriteInput(samplePath, layer, expectedKey, token);
        token.ThrowIfCancellationRequested();
        AnnotationLabelCacheStore.Write(cachePath, input);
        token.ThrowIfCancellationRequested();
        // The cache is read back with the expected key, so the reported count is the number of
        // labels actually readable under that key.
        AnnotationLabelCacheReadResult written = AnnotationLabelCacheStore.Read(cachePath, expectedKey);
        watch.Stop();
        return new AnnotationPrebuildResult(cachePath, watch.ElapsedMilliseconds, written.Labels.Count);
    }

    /// <summary>
    /// Build step handed to PreviewNativeLayerCacheService. It runs off the UI thread: layers and
    /// viewport are captured through the dispatcher, then the native prebuild runs under a fresh
    /// prebuild request id.
    /// </summary>
    private PreviewNativeLayerCacheResult PrepareNativeCachePrebuild(CancellationToken token)
    {
        IReadOnlyList<LayerActivationEventArgs> layers = Array.Empty<LayerActivationEventArgs>();
        Bounds viewport = default;
        double scale = 0;
        int width = 0;
        int height = 0;
        bool captured = false;
        string? annotationPath = null;
        AnnotationLabelCacheExpectedKey? annotationKey = null;
        LayerDescriptor? annotationLayer = null;
        Dispatcher.Invoke(() =>
        {
            // An annotation layer builds the label cache that its next activation reads.
            if (TryBuildAnnotationActivationCacheKey(_current, out annotationKey, out annotationLayer))
            {
                annotationPath = _current!.GdbPath;
                return;
            }
            layers = GetNativeRasterLayers(_data).Where(IsPointLinePolygonLayer).ToArray();
            captured = TryCaptureCurrentNativeViewport(out viewport, out scale, out width, out height);
        }, System.Windows.Threading.DispatcherPriority.Normal, token);
        if (annotationKey != null)
        {
            var prebuild = PrebuildAnnotationLabelCache(annotationPath!, annotationLayer!, annotationKey, BuildAnnotationLabelCachePath(annotationKey), token);
            return new PreviewNativeLayerCacheResult(true, false, $"注记显示缓存预构建完成：{prebuild.ElapsedMilliseconds:N0}ms，labels={prebuild.LabelCount:N0}，path={Path.GetFileName(prebuild.CachePath)}");
        }
        if (layers.Count == 0 || !captured)
            return new PreviewNativeLayerCacheResult(false, false, "当前视口没有可预构建的图层。");

        var requestId = Interlocked.Increment(ref _prebuildRequestId);
        var result = PrebuildNativeViewportTileCache(layers, viewport, scale, width, height, requestId, token);
        return new PreviewNativeLayerCacheResult(result.Succeeded, false, result.Message);
    }

    private NativeCachePrebuildResult PrebuildNativeViewportTileCache(
        IReadOnlyList<LayerActivationEventArgs> layers,
        Bounds viewport,
        double scale,
        int width,
        int height,
        int requestId,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        NativePreviewFrameRequestV4 request;
        NativePreviewFrameResult result = default;
        NativeViewportLazyStats stats = default;

        // The whole native request is built and run under _nativeSessionLock, which serializes it
        // with other users of that lock.
        lock (_nativeSessionLock)
        {
            token.ThrowIfCancellationRequested();
            if (!TryBuildNativeV4ViewportRequestLocked(
                    layers,
                    viewport,
                    scale,
                    width,
                    height,
                    dimmed: false,
                    transparentBackground: false,
                    requestId,
                    requireVerifiedFacts: false,
                    disableFrameCacheWhenTileCache: true,
                    out request))
            {
                return NativeCachePrebuildResult.Skipped("当前图层无法建立 native 视口预构建请求。");
            }

            // Without this flag bit the native call is never made. The result is Skipped rather
            // than Failed, so the caller shows the message without the failure prefix.
            if ((request.Flags & 4) == 0)
                return NativeCachePrebuildResult.Skipped("当前比例尺未进入 L1/L2/L3 tile cache 档，无需预构建。");

            token.ThrowIfCancellationRequested();
            bool ok = GdbPreviewNative.TryRenderViewportFrameV5(in request, out result);
            token.ThrowIfCancellationRequested();
            if (!ok || !result.Succeeded)
                return NativeCachePrebuildResult.Failed(result.ErrorMessage);
            // A frame that succeeded can still be rejected. The message lists the fold, box,
            // point, budget and degraded counts that failed the check.
            if (!IsValidFinalNativeFrame(result))
                return NativeCachePrebuildResult.Failed(
                    $"native 最终帧违反屏幕精度契约：folded={result.FoldedGeometries:N0}/{result.FoldedPolygons:N0}/{result.FoldedLines:N0}, box={result.PolygonRenderedAsBox:N0}, point={result.PolygonRenderedAsPoint:N0}, budget={result.SkippedBudgetFeatures:N0}, degraded={result.Degraded}");

            NativeViewportLazyStats? lazy = null;
            // Lazy viewport stats are queried only for a single-layer request and kept only if the
            // query succeeded. Otherwise the result carries null.
            if (request.Layers.Length == 1 &&
                request.Layers[0].DataSource.TryQueryViewportLazyStats(
                    request.Layers[0].LayerIndex,
                    out stats))
            {
                lazy = stats;
            }

            return NativeCachePrebuildResult.Completed(result, lazy);
        }
    }

    private void CancelNativeCachePrebuild()
    {
        // The field is read once so the same source is cancelled and checked.
        CancellationTokenSource? cts = _prebuildCts;
        if (cts is null)
            return;

        cts.Cancel();
        // Native cancellation goes by the latest prebuild id, which is the id of the run that owns
        // _prebuildCts.
        GdbPreviewNative.Cancel(_prebuildRequestId);
        // Clearing the field here makes the running prebuild's finally block skip SetPrebuildBusy,
        // because busy state is already reset.
        _prebuildCts = null;
        SetPrebuildBusy(false);
    }

    private void CancelAutomaticPrebuildForInteraction()
    {
        CancelAutomaticPrebuildSchedule();
        CancelNativeCachePrebuild();
    }

    private void CancelSelectionReads()
    {
        // Bumping the ids lets late results from reads already in flight be recognized as stale.
        // The sources are cancelled before disposal.
        _selectionOverlayRequestId++;
        _selectionOverlayCts?.Cancel();
        _selectionOverlayCts?.Dispose();
        _selectionOverlayCts = null;

        _locateRequestId++;
        _selectionLocateCts?.Cancel();
        _selectionLocateCts?.Dispose();
        _selectionLocateCts = null;
    }

    private void SetPrebuildBusy(bool busy)
    {
    }

    // ------------------------------------------------------------
    // 滚轮缩放
    // ------------------------------------------------------------
    private void PreviewViewport_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel does nothing until data with bounds is loaded.
        if (_data is null || !_data.HasBounds)
            return;

        ModifierKeys modifiers = Keyboard.Modifiers;
        // Ctrl+wheel changes feature opacity in 0.05 steps instead of zooming.
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            AdjustFeatureOpacity(e.Delta > 0 ? 0.05 : -0.05);
            e.Handled = true;
            return;
        }

        bool zoomIn = e.Delta > 0;
        // The reverse setting swaps the wheel direction. Alt selects fine zoom steps.
        if (AppSettings.Current.SpatialPreviewWheelDirection == "reverse")
            zoomIn = !zoomIn;
        bool fine = modifiers.HasFlag(ModifierKeys.Alt);
        ZoomAtScreen(e.GetPosition(PreviewCanvas), zoomIn, fine);
        UpdateCoordReadout(e.GetPosition(PreviewCanvas));
        // Marking the event handled stops a parent ScrollViewer from also scrolling.
        e.Handled = true;
    }

    /// <summary>绕屏幕光标缩放：光标下那个地图点保持不动。</summary>
    private void ZoomAtScreen(Point cursor, bool zoomIn, bool fine)
    {
        if (_data is null || !_data.HasBounds)
            return;

        // Any zoom cancels automatic prebuild work, because it was started for the old viewport.
        CancelAutomaticPrebuildForInteraction();
        double factor = ConfiguredZoomFactor(fine);
        double newZoom = zoomIn ? _zoom * factor : _zoom / factor;
        // The zoom is clamped to 0.05..MaxZoom. At a limit the clamped value equals _zoom, so the
        // method returns early and no render is requested.
        newZoom = Math.Max(0.05, Math.Min(newZoom, MaxZoom));
        if (Math.Abs(newZoom - _zoom) < 1e-9) return;

        // The view size is floored at 200 pixels so scale math stays sane before layout finishes.
        double viewW = Math.Max(PreviewViewport.ActualWidth, 200d);
        double viewH = Math.Max(PreviewViewport.ActualHeight, 200d);

        // 算：光标下是哪个 map 坐标
        if (TryComputeCurrentViewportGeometry(viewW, viewH, out ViewportGeometry oldView))
        {
            MapPoint cursorMap = ScreenToMap(cursor, oldView.Scale, oldView.OffsetX, oldView.OffsetY);
            // The scale is computed for the new zoom, so the anchored centre keeps the cursor's
            // map point under the same pixel after the change.
            double baseScale = ComputeScale(_data, viewW, viewH, newZoom);

            // 用新 zoom 算新几何的映射后，把 viewCenter 调整到：屏幕像素 cursor 仍映射到 cursorMap
            MapPoint newCenter = ComputeAnchoredZoomCenter(cursorMap, cursor, viewW, viewH, baseScale);
            _viewCenterX = newCenter.X;
            _viewCenterY = newCenter.Y;
            _viewCenterReady = true;

            _zoom = newZoom;
            // The clamp runs after the anchoring, so zooming out near the data edge can shift the
            // view and the anchor can drift by the clamped amount.
            ClampViewCenterForVisibleViewport(baseScale, viewW, viewH);
        }
        else
        {
            // Without valid view geometry there is no cursor map point, so the zoom changes around
            // the current centre.
            _zoom = newZoom;
        }

        UpdateInteractionPreview(true, force: true);
    }

    private static double ConfiguredZoomFactor(bool fine) =>
        ResolveZoomFactor(AppSettings.Current.SpatialPreviewZoomSpeed, fine);

    private static double ResolveZoomFactor(string speed, bool fine)
    {
        // Unknown speed values, such as standard, fall back to 1.25.
        double factor = speed switch
        {
            "slow" => 1.12,
            "fast" => 1.50,
            _ => 1.25
        };

        // Fine steps keep 35% of the step. For standard, 1 + 0.25 × 0.35 = 1.0875 per notch.
        return fine
            ? 1.0 + (factor - 1.0) * 0.35
            : factor;
    }

    /// <summary>
    /// Returns true only if every pure helper check holds. It covers the zoom factors, the modifier
    /// mapping and the prebuild policy helpers.
    /// </summary>
    internal static bool RunPreviewControlContractSmoke()
    {
        return Math.Abs(ResolveZoomFactor("slow", false) - 1.12) < 1e-9
               && Math.Abs(ResolveZoomFactor("standard", false) - 1.25) < 1e-9
               && Math.Abs(ResolveZoomFactor("fast", false) - 1.50) < 1e-9
               && ResolveZoomFactor("standard", true) > 1.0
               && ResolveZoomFactor("standard", true) < ResolveZoomFactor("standard", false)
               && IsAdditiveSelectionModifier("shift", ModifierKeys.Shift)
               && !IsAdditiveSelectionModifier("shift", ModifierKeys.Control)
               && IsAdditiveSelectionModifier("control", ModifierKeys.Control)
               && !IsAdditiveSelectionModifier("control", ModifierKeys.Shift)
               && ShouldRememberAutomaticPrebuildKey(true, false)
               && !ShouldRememberAutomaticPrebuildKey(false, false)
               && !ShouldRememberAutomaticPrebuildKey(true, true)
               && !ShouldRefreshViewportAfterPrebuild(true)
               && ShouldRefreshViewportAfterPrebuild(false);
    }

    private static bool IsAdditiveSelectionModifier(string configuredModifier, ModifierKeys activeModifiers)
    {
        // Any configured value other than control means Shift.
        ModifierKeys required = configuredModifier == "control"
            ? ModifierKeys.Control
            : ModifierKeys.Shift;
        // A bitwise test, so extra modifiers still count. Ctrl+Shift qualifies for either setting.
        return (activeModifiers & required) != 0;
    }

    private void AdjustFeatureOpacity(double delta)
    {
        if (_shapeOnlyPreviewMode || SldFeatureOpacity is null)
            return;

        // The value is clamped to the slider's own range. Setting it raises ValueChanged, which
        // saves the new opacity.
        SldFeatureOpacity.Value = Math.Clamp(
            SldFeatureOpacity.Value + delta,
            SldFeatureOpacity.Minimum,
            SldFeatureOpacity.Maximum);
    }

    private void PreviewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is taken before any check, so keyboard input such as Space reaches the canvas even
        // when no data is loaded.
        PreviewCanvas.Focus();
        if (_data is null || !_data.HasBounds)
            return;

        // In space-left mode, holding Space turns a left press into a pan rather than a possible
        // click.
        if (AppSettings.Current.SpatialPreviewPanMode == "space-left" &&
            Keyboard.IsKeyDown(Key.Space))
        {
            BeginPan(MouseButton.Left, e.GetPosition(PreviewViewport));
            e.Handled = true;
            return;
        }

        // While the selection preview is locked, presses are swallowed and no click is recorded.
        if (_selectionPreviewLocked)
        {
            e.Handled = true;
            return;
        }

        // The press position is kept so the button-up handler can tell a click from a drag.
        _pressScreen = e.GetPosition(PreviewCanvas);
        _pressValid = true;
    }

    private void PreviewCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A left-button pan ends here and never counts as a click.
        if (_isPanning && _panButton == MouseButton.Left)
        {
            EndPan();
            e.Handled = true;
            return;
        }

        if (_selectionPreviewLocked)
        {
            _pressValid = false;
            e.Handled = true;
            return;
        }

        // A hit test needs a recorded press, a current layer, data and a ready projection.
        if (_pressValid && _current is not null && _data is not null && _projReady)
        {
            Point up = e.GetPosition(PreviewCanvas);
            double dx = up.X - _pressScreen.X;
            double dy = up.Y - _pressScreen.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            // A release under 5 pixels from the press counts as a click. A 3 by 4 move is exactly
            // 5, so it is treated as a drag.
            if (dist < 5)   // click，不是 drag
            {
                PerformHitTest(up);
            }
        }

        // The press is always cleared, so a later button-up without a new press does nothing.
        _pressValid = false;
    }
}
