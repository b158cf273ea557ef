/*
 * Hosts the WPF spatial preview for one feature class and ties its drawing pipeline to the window,
 * the app settings and a background cache warmer. The constructor wires the viewport and canvas
 * events, reads the settings and resolves the default and selection symbology before any frame is
 * drawn. Resize and settings changes drop the presented-frame state and post Render at idle
 * priority. Every render-stage change goes through SetRenderStage, which marshals the progress bar
 * update and the state events onto the UI thread. A finished frame may then queue a delayed,
 * one-at-a-time build of the persistent cache for the current viewport, guarded by remembered
 * keys.
 */
using GDBPreviewer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace GdbSchemaParser;

/// <summary>
/// GDB 要素空间预览控件。
/// </summary>
public partial class GdbSpatialPreviewControl : UserControl
{
    private int _standaloneLayoutRefreshGeneration = 1000000000;
    private int _layoutExportNativeRequestId = 1500000000;
    private bool _layoutSessionMapAvailableByHost = true;
    private string _lastLayoutSyncFailureForSmoke = string.Empty;
    private string _layoutSpatialReferenceOverrideForSmoke = string.Empty;
    /// <summary>
    /// Frames are held weakly, so the bitmaps can still be collected while their keys stay here;
    /// the linked list beside it records key order for this cache.
    /// </summary>
    private readonly Dictionary<LayoutSceneFrameKey, WeakReference<BitmapSource>> _layoutSceneFrameCache = new();
    private readonly LinkedList<LayoutSceneFrameKey> _layoutSceneFrameCacheOrder = new();
    /// <summary>
    /// Lock object for raster work that may run off the UI thread.
    /// </summary>
    private readonly object _rasterLock = new();
    /// <summary>
    /// Scratch buffers preallocated to 4096 entries and kept for the control's lifetime, so they
    /// are not allocated again on each use.
    /// </summary>
    private int[] _projX = new int[4096];
    private int[] _projY = new int[4096];
    /// <summary>
    /// Parallel scratch arrays of 256 entries; the same index across the job, polygon,
    /// polygon-group and line arrays describes one item.
    /// </summary>
    private sbyte[] _jobKind = new sbyte[256];
    private int[] _jobQi = new int[256];
    private int[] _jobIdx = new int[256];
    private sbyte[] _polyKind = new sbyte[256];
    private int[] _polyStart = new int[256];
    private int[] _polyLen = new int[256];
    private int[] _polyTopY = new int[256];
    private int[] _polyBotY = new int[256];
    private int[] _polyGroupOrder = new int[256];
    private int[] _polyGroupStart = new int[256];
    private int[] _polyGroupLen = new int[256];
    private int[] _polyGroupTopY = new int[256];
    private int[] _polyGroupBotY = new int[256];
    private int[] _polyGroupVertLen = new int[256];
    private int[] _polyGroupAnchorX = new int[256];
    private int[] _polyGroupAnchorY = new int[256];
    private sbyte[] _lnKind = new sbyte[256];
    private int[] _lnStart = new int[256];
    private int[] _lnLen = new int[256];
    private int[] _lnTopY = new int[256];
    private int[] _lnBotY = new int[256];
    private double _zoom = 1d;
    private string _spatialRefName = string.Empty;
    /// <summary>
    /// Most-recent-first list of cache keys already built; the hash set mirrors it for fast lookup,
    /// and RememberAutomaticPrebuildKey changes both together.
    /// </summary>
    private readonly LinkedList<string> _automaticPrebuildKeys = new();
    private readonly HashSet<string> _automaticPrebuildKeySet = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RasterCacheEntry> _rasterCache = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _rasterCacheOrder = new();
    private int _nativeRecoveryLoadId = -1;
    private double _projScale = 1d;
    private readonly FastBitmapRenderer _fastRenderer = new();
    /// <summary>
    /// Works alongside the single _focusedSelectionOid; ClearFocusedSelection resets both.
    /// </summary>
    private readonly HashSet<long> _focusedSelectionOids = new();
    private readonly Dictionary<string, ImageSource> _tileImageCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<ImageSource>> _tileLoadTasks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _tileFailureUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AnnotationDisplayFrame> _annotationDisplayCache = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _annotationDisplayCacheOrder = new();
    private string _lastBasemapFailureMessage = string.Empty;
    private MouseButton _panButton = MouseButton.Middle;
    private readonly HashSet<long> _selectedOids = new();
    /// <summary>
    /// Selection brushes start transparent and are replaced by ApplyConfiguredSymbology, which the
    /// constructor calls.
    /// </summary>
    private Brush _selectionPointBrush = Brushes.Transparent;
    private Brush _selectionLineBrush = Brushes.Transparent;
    private Brush _selectionPolygonFillBrush = Brushes.Transparent;
    private Brush _selectionPolygonOutlineBrush = Brushes.Transparent;
    private double _selectionPointSize = 10d;
    private double _selectionLineWidth = 3d;
    private double _selectionPolygonOutlineWidth = 2d;
    /// <summary>
    /// The focus brushes are created once here and frozen in the constructor.
    /// </summary>
    private readonly Brush _focusBrush = new SolidColorBrush(Color.FromRgb(247, 201, 72));
    private readonly Brush _focusFillBrush = new SolidColorBrush(Color.FromArgb(114, 247, 201, 72));

    /// <summary>
    /// Whole-layer geometry entries in the shared MemoryManager; viewport entries use
    /// ViewportCachePrefix.
    /// </summary>
    private const string CachePrefix = "geo_full_";
    /// <summary>
    /// Read budgets of a whole-layer frame and of one viewport detail frame.
    /// </summary>
    private const int MaxFeatures = 200_000;
    private const int MaxVertices = 6_000_000;
    private const int MaxViewportFeatures = 120_000;
    private const int MaxViewportVertices = 4_000_000;
    private const int MaxPickVertices = 65_536;
    private const double MaxZoom = 100_000d;
    /// <summary>
    /// Layers with more rows than this start from an overview frame.
    /// </summary>
    private const long OverviewFeatureThreshold = 50_000;
    private const int MaxAnnotationOverlayLabels = 4_000;
    private const int AnnotationReadableMaxLabels = 1_200;
    private const double AnnotationCollisionCellSize = 48d;
    private const int InteractionRenderDelayMs = 120;
    private static readonly (byte R, byte G, byte B) NormalLineRasterColor = (37, 99, 235);
    private static readonly (byte R, byte G, byte B) NormalPointRasterColor = (220, 38, 38);
    private static readonly (byte R, byte G, byte B) BackgroundRasterColor = (255, 255, 255);
    private static readonly (byte R, byte G, byte B, byte A) NormalFillRasterColor = (59, 130, 246, 72);
    private const double WebMercatorOrigin = BasemapTileProjection.WebMercatorOrigin;
    private const double WebMercatorMaxLat = BasemapTileProjection.WebMercatorMaxLat;
    private const int TileSize = BasemapTileProjection.TileSize;

    private GeometryData? _selectionData;
    /// <summary>
    /// Frame read from the annotation label disk cache, kept while _persistentAnnotationOverlayKey
    /// stays the same.
    /// </summary>
    private GeometryData? _persistentAnnotationOverlayFrame;
    private string? _persistentAnnotationOverlayKey;
    /// <summary>
    /// Layers of the preview canvas: basemap tiles (z 0), labels (z 15), selection (z 20).
    /// </summary>
    private Canvas? _basemapCanvas;
    private Canvas? _featureOverlay;
    private Canvas? _selectionOverlay;
    /// <summary>
    /// Projection now in use (UpdateProjectionState) and centre of the view in map units.
    /// </summary>
    private double _projOffsetX;
    private double _projOffsetY;
    private double _projCanvasHeight;
    private bool _projReady;
    private double _viewCenterX;
    private double _viewCenterY;
    private bool _viewCenterReady;
    /// <summary>
    /// Projection of the frame on screen, captured by CapturePresentedProjection.
    /// </summary>
    private double _renderedScale;
    private double _renderedOffsetX;
    private double _renderedOffsetY;
    private double _renderedViewW;
    private double _renderedViewH;
    private bool _isPanning;
    private Point _panStart;
    private double _panCenterX;
    private double _panCenterY;
    private bool _pressValid;
    private Point _pressScreen;
    private bool _selectionPreviewLocked;
    private bool _shapeOnlyPreviewMode;
    private bool _nativeRuntimeLogged;
    private bool _layoutSpatialReferenceOverrideEnabledForSmoke;
    /// <summary>
    /// Stopwatch timestamps of the last interaction preview and coordinate read-out.
    /// </summary>
    private long _lastInteractionPreviewTicks;
    private long _lastCoordinateReadoutTicks;
    private long _annotationDisplayCacheHits;
    private long _annotationDisplayCacheMisses;
    private long _annotationDisplayCacheStores;
    private long _annotationDisplayCacheBypasses;
    private long _discardedRasterFrames;
    private long _discardedViewportFrames;
    private long _layoutMapFrameActivationGeneration;
    /// <summary>
    /// Id of the newest load; background results of an older id are dropped.
    /// </summary>
    private int _loadRequestId;
    /// <summary>
    /// Number of merged layers in the frame; 0 for a single layer.
    /// </summary>
    private int _multiLayerCount;
    private int _jobCount;
    private int _polyGroupCount;
    private int _symbologyLayoutSyncGeneration;
    private int _layoutDataSourceBindingRequestCount;
    private int _locateRequestId;
    private int _featureLocateRequestId;
    private int _pickRequestId;
    private int _selectionOverlayRequestId;
    private int _basemapRequestId;
    private int _prebuildRequestId;
    private RenderStage _renderStage;
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _selectionLocateCts;
    private CancellationTokenSource? _selectionOverlayCts;
    private CancellationTokenSource? _deferredRenderCts;
    private CancellationTokenSource? _prebuildCts;
    private CancellationTokenSource? _automaticPrebuildScheduleCts;
    private long? _selectedOid;
    private long? _focusedSelectionOid;
    private LayerActivationEventArgs? _selectionActivation;
    private SymbolMarkerShape _selectionPointShape;
    private string? _automaticPrebuildInFlightKey;
    private string? _pendingPrebuildStatusSummary;
    private string? _pendingPrebuildStatusRasterKey;
    private string? _lastPrebuildStatusSummary;
    private string? _lastPrebuildStatusRasterKey;
    private List<int>? _polyQueryBuf;
    private List<int>? _lineQueryBuf;
    private List<int>? _pointQueryBuf;
    private LayoutSceneFrameKey? _lastCommittedLayoutSceneKey;
    /// <summary>
    /// Smoke hook: when set, the layout sync takes its result from here instead of capturing.
    /// </summary>
    private Func<LayoutSceneSyncMode, (bool, string)>? _layoutSyncResultOverrideForSmoke;
    private static string? s_annotationLabelCacheRootOverride;
    private static long s_cacheInvalidationVersion;

    public GdbSpatialPreviewControl()
    {
        // Named elements such as PreviewViewport exist only after InitializeComponent, so it has
        // to run before any event wiring below.
        InitializeComponent();
        InitializeLayoutMode();
        if (_focusBrush.CanFreeze) _focusBrush.Freeze();
        if (_focusFillBrush.CanFreeze) _focusFillBrush.Freeze();

        // The background color has to be captured before ConfigureRendererPalette, which passes
        // _backgroundColor to the fast renderer. The cast cannot fail because ResolveBrush only
        // ever returns a SolidColorBrush.
        var bg = ((SolidColorBrush)ResolveBrush("SurfaceBrush", "#FFFFFF")).Color;
        _backgroundColor = (bg.R, bg.G, bg.B);
        ApplyConfiguredSymbology();
        // At construction no OIDs are selected yet, so the palette starts undimmed.
        ConfigureRendererPalette(false);
        PreviewViewport.SizeChanged += (_, __) =>
        {
            // A resize before any data with bounds is loaded does nothing, since there is no
            // extent to draw.
            if (_data != null && _data.HasBounds)
                RefreshAfterHostResize();
        };
        // 鼠标滚轮缩放
        PreviewViewport.PreviewMouseWheel += PreviewViewport_PreviewMouseWheel;
        PreviewCanvas.MouseMove += PreviewCanvas_MouseMove;
        PreviewCanvas.MouseLeave += PreviewCanvas_MouseLeave;
        PreviewCanvas.MouseLeftButtonDown += PreviewCanvas_MouseLeftButtonDown;
        PreviewCanvas.MouseLeftButtonUp += PreviewCanvas_MouseLeftButtonUp;
        PreviewCanvas.MouseDown += PreviewCanvas_MouseDown;
        PreviewCanvas.MouseUp += PreviewCanvas_MouseUp;
        PreviewCanvas.MouseRightButtonUp += PreviewCanvas_MouseRightButtonUp;
        PreviewCanvas.PreviewKeyDown += PreviewCanvas_PreviewKeyDown;
        // Unloading stops the load, the scheduled and running cache builds and the selection
        // reads, then drops native sessions so no background work survives the control.
        Unloaded += (_, __) =>
        {
            CancelCurrentLoad();
            CancelAutomaticPrebuildSchedule();
            CancelNativeCachePrebuild();
            CancelSelectionReads();
            ClearNativeSessions();
        };
        var _settings = AppSettings.Current;
        PreviewCacheManager.ApplyToProcessEnvironment();
        // The basemap is configured only when both the feature gate and the user setting are on.
        if (FeatureGate.IsEnabled("gdbpreviewer.intrinsic.basemap") && _settings.BasemapEnabled)
            BasemapProfiles.EnsureConfigured(_settings);
        if (SldFeatureOpacity != null)
            SldFeatureOpacity.Value = Math.Max(SldFeatureOpacity.Minimum, Math.Min(SldFeatureOpacity.Maximum, _settings.FeatureLayerOpacity));
        if (!_shapeOnlyPreviewMode && BtnFeatureProperties != null)
            BtnFeatureProperties.IsChecked = _settings.SpatialPreviewClickBehavior != "select-only";
        UpdateBasemapButtonText();
    }

    public void EnableShapeOnlyPreviewMode()
    {
        // The flag is set first; ApplySettingsChanged checks it and then leaves the hidden
        // properties toggle unchecked.
        _shapeOnlyPreviewMode = true;
        PreviewModeSelector.Visibility = Visibility.Collapsed;
        ShowPreviewMode();
        BtnBasemap.Visibility = Visibility.Collapsed;
        BtnBasemapSettings.Visibility = Visibility.Collapsed;
        BtnFeatureProperties.Visibility = Visibility.Collapsed;
        BtnFeatureProperties.IsChecked = false;
        FeatureOpacityPanel.Visibility = Visibility.Collapsed;
        TxtCoordReadout.Visibility = Visibility.Collapsed;
        ClearBasemap();
        ApplyFeatureOpacity();
    }

    public void RefreshAfterHostResize()
    {
        if (_data == null || !_data.HasBounds) return;
        // Clearing the presented key, the projection flag and the viewport detail key stops the
        // next Render from reusing a frame sized for the old extent.
        _presentedRasterKey = null;
        _renderedProjectionReady = false;
        _viewportDetailKey = null;
        CancelAutomaticPrebuildForInteraction();
        CancelDeferredRender();
        // Render is posted at ApplicationIdle, so it runs after pending layout and input work;
        // each call posts its own Render.
        Dispatcher.BeginInvoke(new Action(Render), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Applies the new settings in two parts: symbology, palette, opacity and toolbar state are
    /// always refreshed, but the re-render only happens when data with bounds is loaded. The
    /// palette is dimmed whenever a selection exists.
    /// </summary>
    public void ApplySettingsChanged()
    {
        var settings = AppSettings.Current;
        PreviewCacheManager.ApplyToProcessEnvironment();
        ApplyConfiguredSymbology();
        ConfigureRendererPalette(ShouldDimUnselectedFeatures());
        if (SldFeatureOpacity != null)
            SldFeatureOpacity.Value = Math.Max(SldFeatureOpacity.Minimum, Math.Min(SldFeatureOpacity.Maximum, settings.FeatureLayerOpacity));
        if (!_shapeOnlyPreviewMode && BtnFeatureProperties != null)
            BtnFeatureProperties.IsChecked = settings.SpatialPreviewClickBehavior != "select-only";
        UpdateBasemapButtonText();
        ApplyFeatureOpacity();
        if (_data == null || !_data.HasBounds) return;
        _presentedRasterKey = null;
        _renderedProjectionReady = false;
        _viewportDetailKey = null;
        CancelAutomaticPrebuildForInteraction();
        CancelDeferredRender();
        Dispatcher.BeginInvoke(new Action(Render), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void ApplyConfiguredSymbology()
    {
        // Normal symbols go to the fast renderer as raw RGB or RGBA tuples, while selection
        // symbols become frozen WPF brushes for the overlay.
        var normalPoint = SymbologyDefaults.Default(SymbolGeometryKind.Point).Resolve();
        var normalLine = SymbologyDefaults.Default(SymbolGeometryKind.Line).Resolve();
        var normalPolygon = SymbologyDefaults.Default(SymbolGeometryKind.Polygon).Resolve();
        _normalPointColor = (normalPoint.Main.R, normalPoint.Main.G, normalPoint.Main.B);
        _normalLineColor = (normalLine.Main.R, normalLine.Main.G, normalLine.Main.B);
        _normalFillColor = (normalPolygon.Fill.R, normalPolygon.Fill.G, normalPolygon.Fill.B, normalPolygon.Fill.A);

        var selectionPoint = SymbologyDefaults.Selection(SymbolGeometryKind.Point).Resolve();
        var selectionLine = SymbologyDefaults.Selection(SymbolGeometryKind.Line).Resolve();
        var selectionPolygon = SymbologyDefaults.Selection(SymbolGeometryKind.Polygon).Resolve();
        _selectionPointBrush = FrozenBrush(selectionPoint.Main);
        _selectionLineBrush = FrozenBrush(selectionLine.Main);
        _selectionPolygonFillBrush = FrozenBrush(selectionPolygon.Fill);
        _selectionPolygonOutlineBrush = FrozenBrush(selectionPolygon.Outline);
        // The point diameter is twice the radius with a floor of 2; a radius of 0.5 gives 2, and a
        // radius of 4 gives 8.
        _selectionPointSize = Math.Max(2, selectionPoint.PointRadius * 2);
        _selectionPointShape = selectionPoint.Layers.FirstOrDefault(layer => layer.Kind == ResolvedSymbolLayerKind.ShapeMarker).Shape;
        // Line and outline widths are floored at 0.5 so a zero or negative setting still draws.
        _selectionLineWidth = Math.Max(0.5, selectionLine.LineWidth);
        _selectionPolygonOutlineWidth = Math.Max(0.5, selectionPolygon.OutlineWidth);
    }

    private static Brush FrozenBrush(RasterPaint paint)
    {
        // Freezing makes the brush immutable, which lets WPF share it and use it from other
        // threads.
        var brush = new SolidColorBrush(Color.FromArgb(paint.A, paint.R, paint.G, paint.B));
        if (brush.CanFreeze)
            brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Frames that ended with limitations still count as presentable, just as fully complete ones
    /// do.
    /// </summary>
    private static bool IsPresentableRenderStage(RenderStage stage)
        => stage is RenderStage.Complete or RenderStage.CompleteWithLimitations;

    private static Brush ResolveBrush(string key, string fallback)
    {
        // Falls back to the parsed hex color when there is no Application or the key does not
        // resolve to a SolidColorBrush. Only the fallback brush is frozen; a resource brush is
        // returned as it is.
        if (Application.Current?.TryFindResource(key) is SolidColorBrush resource)
            return resource;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
        brush.Freeze();
        return brush;
    }

    private static HttpClient CreateTileHttpClient()
    {
        // Tile requests give up after five seconds, and each request carries the client's user
        // agent.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GDBPreviewer/3.0");
        return client;
    }

    private void ConfigureRendererPalette(bool dimmed)
    {
        // Line and point colors are made fully opaque before the unselected treatment, while the
        // fill keeps its configured alpha; only the fill keeps alpha when passed to SetColors.
        var lineColor = ApplyUnselectedColorTreatment(ToRasterPaint(_normalLineColor, 255), dimmed);
        var fillColor = ApplyUnselectedColorTreatment(ToRasterPaint(_normalFillColor), dimmed);
        var pointColor = ApplyUnselectedColorTreatment(ToRasterPaint(_normalPointColor, 255), dimmed);
        _fastRenderer.SetColors(
            (lineColor.R, lineColor.G, lineColor.B),
            (fillColor.R, fillColor.G, fillColor.B, fillColor.A),
            (pointColor.R, pointColor.G, pointColor.B),
            _backgroundColor);
    }

    private bool ShouldDimUnselectedFeatures() => _selectedOids.Count > 0;

    private void SetRenderStage(RenderStage stage, string? detail = null, bool log = false, bool showStatus = false)
    {
        // The stage is stored before the event is raised, so handlers that read state see the new
        // stage.
        _renderStage = stage;
        if (log)
        {
            var layer = _current is null ? "未激活图层" : DescribeLayerForPerf(_current);
            DiagnosticsLog.Perf($"空间预览状态 {stage}: {layer}; {detail ?? string.Empty}");
        }
        // Outside layout mode the detail also goes to the status line when asked for.
        if (showStatus && !IsLayoutModeActive && detail != null)
            TxtPreviewStatus.Text = detail;
        RaiseRenderStateChanged(stage, detail);
    }

    private void RaiseRenderStateChanged(RenderStage stage, string? detail)
    {
        var isBusy = IsBusyRenderStage(stage);
        // The arguments are built on the calling thread, so a later marshalled call carries
        // exactly this stage and detail.
        var args = new SpatialPreviewRenderStateChangedEventArgs(
            isBusy,
            BuildRenderStageUserStatus(stage),
            detail ?? string.Empty,
            Volatile.Read(ref _loadRequestId));

        // On the UI thread the progress bar and both events are updated synchronously; from other
        // threads they are posted, and dropped once the dispatcher has begun shutting down.
        if (Dispatcher.CheckAccess())
        {
            UpdateViewportRenderProgress(isBusy);
            RenderStateChanged?.Invoke(this, args);
            ViewportRenderStateChanged?.Invoke(this, args);
            return;
        }

        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateViewportRenderProgress(isBusy);
            RenderStateChanged?.Invoke(this, args);
            ViewportRenderStateChanged?.Invoke(this, args);
        }));
    }

    private void UpdateViewportRenderProgress(bool isBusy)
    {
        if (ViewportRenderProgressBar == null)
            return;
        ViewportRenderProgressBar.Visibility = isBusy
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Only loading, overview, ready, projecting, rasterizing and refining count as busy; Complete,
    /// CompleteWithLimitations and Failed hide the progress bar.
    /// </summary>
    private static bool IsBusyRenderStage(RenderStage stage)
        => stage is RenderStage.Loading
            or RenderStage.Overview
            or RenderStage.Ready
            or RenderStage.Projecting
            or RenderStage.Rasterizing
            or RenderStage.Refining;

    /// <summary>
    /// Any stage not listed falls through to the completion text.
    /// </summary>
    private static string BuildRenderStageUserStatus(RenderStage stage)
        => stage switch
        {
            RenderStage.Loading => "正在加载要素类",
            RenderStage.Overview => "正在准备空间预览",
            RenderStage.Ready => "正在准备空间预览",
            RenderStage.Projecting => "正在投影当前视口",
            RenderStage.Rasterizing => "正在绘制当前视口",
            RenderStage.Refining => "正在绘制当前视口",
            RenderStage.Failed => "空间预览失败",
            _ => "空间预览完成"
        };

    private void CompleteRenderStage(
        GeometryData frame,
        long drawn,
        string perfSummary,
        string source)
    {
        // A truncated frame or any skipped geometry downgrades the stage to
        // CompleteWithLimitations.
        var hasDataLimitation = frame.Truncated || frame.SkippedGeometryCount > 0;
        var statusDetail = BuildRenderCompletionDetail(frame, drawn, source);
        SetRenderStage(
            hasDataLimitation ? RenderStage.CompleteWithLimitations : RenderStage.Complete,
            statusDetail);
        BindPendingPrebuildStatusToPresentedFrame();
        UpdateCoordinateStatus(frame);
        // Interlocked.Read keeps the 64-bit counters consistent while other threads increment
        // them.
        DiagnosticsLog.Perf(
            $"空间预览完成 {source}: drawn={drawn:N0}, skipped={frame.SkippedGeometryCount:N0}, " +
            $"truncated={frame.Truncated}, cacheHits={Interlocked.Read(ref _rasterCacheHits):N0}, " +
            $"discardedRaster={Interlocked.Read(ref _discardedRasterFrames):N0}, " +
            $"discardedViewport={Interlocked.Read(ref _discardedViewportFrames):N0}, {perfSummary}");
        // Scheduling runs last, once the stage, prebuild status and coordinates describe the frame
        // just presented.
        ScheduleAutomaticViewportCachePrebuild(frame, source);
    }

    /// <summary>
    /// The checks run in order of precedence: a refinable overview wins, then a viewport frame,
    /// then skipped geometry, then the plain drawn count. An overview of 1,200 out of 50,000
    /// features reads "概览 1,200/50,000，" followed by the source, and a zero drawn count yields just
    /// the source.
    /// </summary>
    private static string BuildRenderCompletionDetail(GeometryData frame, long drawn, string source)
    {
        if (frame.IsRefinableOverview)
        {
            return frame.TotalFeatureCount is { } total
                ? $"概览 {frame.FeatureCount:N0}/{total:N0}，{source}"
                : $"概览 {frame.FeatureCount:N0}，{source}";
        }

        if (frame.FrameKind == GeometryFrameKind.Viewport)
            return $"视口细节 {drawn:N0}，{source}";

        if (frame.SkippedGeometryCount > 0)
            return $"已绘制 {drawn:N0}，跳过无效几何 {frame.SkippedGeometryCount:N0}";

        return drawn > 0 ? $"已绘制 {drawn:N0}，{source}" : source;
    }

    private void ScheduleAutomaticViewportCachePrebuild(GeometryData frame, string source)
    {
        if (!AppSettings.Current.CreateRenderCacheAfterDisplay) return;
        if (frame == null || !frame.HasBounds || _current == null)
            return;
        // Automatic building is skipped while another build runs or is in flight, or while a
        // single OID, selection-only preview, locked selection or any selected OIDs shape the
        // view.
        if (_prebuildCts is not null || _singleOid.HasValue || _selectionOnlyPreviewMode || _selectionPreviewLocked || _selectedOids.Count > 0 || !string.IsNullOrWhiteSpace(_automaticPrebuildInFlightKey))
            return;
        // Frames that came from a cache hit or from prebuilding are not cached again.
        if (string.Equals(source, "缓存命中", StringComparison.Ordinal) || source.Contains("预构建", StringComparison.OrdinalIgnoreCase))
            return;
        if (!TryBuildAutomaticPrebuildKey(frame, out var key))
            return;
        if (_automaticPrebuildKeySet.Contains(key))
            return;

        // A newer frame replaces any pending schedule, so only the latest viewport waits for the
        // delay.
        CancelAutomaticPrebuildSchedule();
        DiagnosticsLog.Perf($"空间预览持久缓存预热调度：key={key}");
        var cts = new CancellationTokenSource();
        _automaticPrebuildScheduleCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                // The ten-second delay lets panning and zooming settle; a cancel during the wait
                // ends the task quietly.
                await Task.Delay(TimeSpan.FromSeconds(10), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (cts.IsCancellationRequested) return;
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    // Back on the UI thread the schedule proceeds only if this token is still the
                    // current one and has not been canceled, and the same guards as above are
                    // checked again.
                    if (!ReferenceEquals(_automaticPrebuildScheduleCts, cts)
                        || cts.IsCancellationRequested)
                    {
                        return;
                    }
                    _automaticPrebuildScheduleCts = null;
                    if (_prebuildCts is not null
                        || _singleOid.HasValue
                        || _selectionOnlyPreviewMode
                        || _selectionPreviewLocked
                        || _selectedOids.Count > 0
                        || !ReferenceEquals(_current, frame.SourceLayer)
                        || !string.IsNullOrWhiteSpace(_automaticPrebuildInFlightKey))
                    {
                        DiagnosticsLog.Perf($"空间预览持久缓存预热跳过：key={key}，当前状态已变化。");
                        return;
                    }

                    // Marking the key as in flight blocks further schedules until generation
                    // finishes.
                    _automaticPrebuildInFlightKey = key;
                    Task.Run(async () =>
                    {
                        var result = await PreviewNativeLayerCacheService.GenerateCurrentViewportAsync(
                            PrepareNativeCachePrebuild,
                            (stage, percent, progressDetail) =>
                            {
                                // Progress reports are dropped after cancellation or once another
                                // layer is active.
                                if (cts.IsCancellationRequested) return;
                                _ = Dispatcher.InvokeAsync(() =>
                                {
                                    if (!ReferenceEquals(_current, frame.SourceLayer))
                                        return;
                                    SetRenderStage(
                                        RenderStage.Refining,
                                        PreviewLayerCache.BuildRenderStatus($"缓存生成 {percent}%", progressDetail));
                                });
                            },
                            cts.Token);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // The in-flight marker is cleared only if it still names this key.
                            if (string.Equals(_automaticPrebuildInFlightKey, key, StringComparison.Ordinal))
                                _automaticPrebuildInFlightKey = null;

                            var rememberPrebuildKey = ShouldRememberAutomaticPrebuildKey(
                                result.Succeeded,
                                result.Canceled);
                            // Failed runs are neither logged nor remembered, so a later frame with
                            // the same key can try again.
                            if (rememberPrebuildKey || result.Canceled)
                            {
                                DiagnosticsLog.Perf(
                                    $"空间预览持久缓存预热结束：succeeded={result.Succeeded}, canceled={result.Canceled}, key={key}");
                            }
                            if (rememberPrebuildKey)
                                RememberAutomaticPrebuildKey(key);
                            // The progress reports left the stage at Refining; it returns to
                            // complete once the build ends while the same layer is current.
                            if (ReferenceEquals(_current, frame.SourceLayer))
                                SetRenderStage(RenderStage.Complete);
                        });
                    });
                });
            }
            catch (TaskCanceledException)
            {
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private static bool ShouldRememberAutomaticPrebuildKey(bool succeeded, bool canceled)
        => succeeded && !canceled;

    private bool TryBuildAutomaticPrebuildKey(GeometryData frame, out string key)
    {
        key = string.Empty;
        if (frame == null || !frame.HasBounds || _current == null)
            return false;
        // Annotation keys combine layer identity, symbology fingerprint, feature count, rounded
        // pixel size and bounds rounded to four decimals. The invariant culture keeps the
        // separators the same on every locale.
        if (IsAnnotationLayer(_current) && _current.LayerMetadata != null)
        {
            if (!TryCaptureCurrentAnnotationCacheViewport(
                    out var annotationBounds,
                    out var annotationFeatureCount,
                    out var annotationWidth,
                    out var annotationHeight))
            {
                return false;
            }
            key = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"annotation|{BuildLayerActivationIdentity(_current)}|symbol:{CurrentSymbologyFingerprint()}|{annotationFeatureCount}|{Math.Round(annotationWidth)}x{Math.Round(annotationHeight)}|{Math.Round(annotationBounds.MinX, 4)}|{Math.Round(annotationBounds.MinY, 4)}|{Math.Round(annotationBounds.MaxX, 4)}|{Math.Round(annotationBounds.MaxY, 4)}");
            return true;
        }

        // Only point, line and polygon layers take part; if none remain, no key is built.
        var layers = GetNativeRasterLayers(frame)
            .Where(IsPointLinePolygonLayer)
            .ToArray();
        if (layers.Length == 0)
            return false;
        if (!TryCaptureCurrentNativeViewport(out var bounds, out var zoom, out var width, out var height))
            return false;

        // Zoom is clamped above zero, then quantized to 1/32 of a power-of-two step. For example,
        // zoom 3 gives log2 1.58496, times 32 is 50.72, rounded to 51, divided by 32 is 1.59375,
        // formatted as 1.594.
        var displayZoom = Math.Round(Math.Log(Math.Max(zoom, 1e-12), 2.0) * 32.0) / 32.0;
        var layerIds = string.Join(";", layers.Select(BuildLayerActivationIdentity));
        // Rounding the bounds to four decimals makes nearby viewports share a key; for example,
        // 120.12341 and 120.12344 both become 120.1234.
        key = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"native|{layerIds}|symbol:{SymbologySystem.CompositeFingerprint(layers)}|{displayZoom:0.###}|{width}x{height}|{Math.Round(bounds.MinX, 4)}|{Math.Round(bounds.MinY, 4)}|{Math.Round(bounds.MaxX, 4)}|{Math.Round(bounds.MaxY, 4)}");
        return true;
    }

    private void RememberAutomaticPrebuildKey(string key)
    {
        // Blank keys and duplicates are ignored; HashSet.Add returns false for a key already
        // present.
        if (string.IsNullOrWhiteSpace(key) || !_automaticPrebuildKeySet.Add(key))
            return;
        _automaticPrebuildKeys.AddFirst(key);
        // Keeps the 64 most recent keys; the 65th pushes out the oldest, which is removed from
        // both the list and the set to keep them in step.
        while (_automaticPrebuildKeys.Count > 64)
        {
            var last = _automaticPrebuildKeys.Last;
            if (last == null)
                break;
            _automaticPrebuildKeys.RemoveLast();
            _automaticPrebuildKeySet.Remove(last.Value);
        }
    }

    private void ClearAutomaticPrebuildKeys()
    {
        _automaticPrebuildKeys.Clear();
        _automaticPrebuildKeySet.Clear();
        // Clearing the in-flight marker too means a fresh schedule is no longer blocked.
        _automaticPrebuildInFlightKey = null;
    }

    private void CancelAutomaticPrebuildSchedule()
    {
        // Does nothing when no schedule is pending; otherwise it cancels the delay or the pending
        // dispatcher step.
        var cts = _automaticPrebuildScheduleCts;
        if (cts == null)
            return;
        cts.Cancel();
        _automaticPrebuildScheduleCts = null;
        DiagnosticsLog.Perf("空间预览持久缓存预热调度已取消。");
    }

    private void RecordDiscardedRasterFrame(int requestId, string reason)
    {
        // The counter is incremented atomically because discards can be recorded from background
        // threads; the log pairs the stale request with the current ID.
        var total = Interlocked.Increment(ref _discardedRasterFrames);
        DiagnosticsLog.Perf($"丢弃过期渲染 request={requestId}, current={Volatile.Read(ref _renderRequestId)}: {reason}; total={total:N0}");
    }

    private void RecordDiscardedViewportFrame(int requestId, string reason)
    {
        var total = Interlocked.Increment(ref _discardedViewportFrames);
        DiagnosticsLog.Perf($"丢弃过期视口精读 request={requestId}, current={Volatile.Read(ref _viewportDetailRequestId)}: {reason}; total={total:N0}");
    }

    private void RecordDiscardedLoad(int requestId, string reason)
        => DiagnosticsLog.Perf($"丢弃过期加载 request={requestId}, current={Volatile.Read(ref _loadRequestId)}: {reason}");

    private void InvalidateSelectionPresentation()
    {
        // Only the selection overlay is cleared here; the selected OIDs are left as they are.
        ClearSelectionOverlay();
    }

    private void ClearFocusedSelection()
    {
        _focusedSelectionOid = null;
        _focusedSelectionOids.Clear();
    }

}
