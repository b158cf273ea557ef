/*
 * Coordinates the main window's three panes: the layer tree (NavigationCore), the spatial/layout
 * preview (SpatialCore), and the right inspector column, which holds either FeatureCore or the
 * layout inspector. Paths from the constructor, dialogs, drops and recent lists are checked by
 * TryNormalizeDataSource and opened by OpenDataSourcesAsync, which shows a cancellable overlay,
 * loads or appends each source in the tree, and makes the first one primary when it replaces the
 * tree. Tree and map events go through RunPreviewEventAsync into async handlers. Each handler
 * takes a PreviewRequest from _previewRequestGate and stops after any await once a newer request
 * has replaced it. The handlers share _visibleActivations, _lastActivation, _previewLoaded and
 * the remembered column widths.
 * RestoreLayoutSceneAsync snapshots the current scene first and rolls back to it on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Smallest window width once a data source is shown; also the floor for the width saved on
        /// close and the width used at startup.
        /// </summary>
        private const double BaseWindowMinWidth = 360d;
        /// <summary>
        /// The empty home page needs a wider window, because its drop target is 760 px wide;
        /// ShowEmptyState and UpdateWindowMinWidth enforce this.
        /// </summary>
        private const double EmptyStateWindowMinWidth = 650d;
        /// <summary>
        /// Width of each splitter thumb. It is added to or removed from the window width together
        /// with the preview column, and it is reserved when the available width is computed.
        /// </summary>
        private const double SplitterWidthPx = 16d;
        /// <summary>
        /// Zero lets the navigation column be collapsed completely, both by the toggle button and
        /// by dragging the preview splitter.
        /// </summary>
        private const double NavMinWidth = 0d;
        /// <summary>
        /// The preview column is never narrower than this while open; the splitter drag,
        /// ApplyFixedNavPreviewLayout and GetPreviewWidthForExpand all clamp to it.
        /// </summary>
        private const double PreviewMinWidth = 320d;
        /// <summary>
        /// The right inspector column's minimum while visible. NormalizeRightInspectorColumn also
        /// raises any smaller remembered width to this value.
        /// </summary>
        private const double FeatureMinWidth = 300d;
        /// <summary>
        /// Used only by PrepareLayoutChromeForSmoke, as the fixed navigation width it sets.
        /// </summary>
        private const double LegacyNavMinWidth = 420d;

        /// <summary>
        /// Static initializers run in textual order, so this must stay above ProductTitle, which
        /// reads it; reversed, the title would be built from null.
        /// </summary>
        private static readonly string ProductDisplayVersion = ResolveProductDisplayVersion();
        private static readonly string ProductTitle = "GDB Previewer " + ProductDisplayVersion;

        /// <summary>
        /// Normalized path of the primary data source, or null while the empty home page is
        /// showing. Title, path text, the open-directory button and the spatial view buttons are
        /// all derived from it.
        /// </summary>
        private string _gdbPath;
        /// <summary>
        /// Most recently activated or located layer. ExpandPreviewPanelAsync falls back to it when
        /// no layers are checked but something was activated.
        /// </summary>
        private LayerActivationEventArgs _lastActivation;
        /// <summary>
        /// True when the preview shows the current _visibleActivations (or the last activation).
        /// Every change of those sets it to false, so the next expand or zoom reloads before
        /// acting.
        /// </summary>
        private bool _previewLoaded;
        private bool _navPanelCollapsed;
        /// <summary>
        /// Re-entrancy guard. While ApplyFixedNavPreviewLayout assigns column widths, the
        /// SizeChanged handler skips scheduling another repair and nested layout calls return at
        /// once.
        /// </summary>
        private bool _isApplyingLayoutRatio;
        /// <summary>
        /// Last selection reported by the map. It is cleared when visible layers change, and
        /// SyncFeaturePropertiesPaneAsync then asks SpatialCore for a fresh snapshot.
        /// </summary>
        private SpatialSelectionChangedEventArgs _currentSpatialSelection;
        /// <summary>
        /// One source per OpenDataSourcesAsync call. BeginLoadOperation cancels and disposes the
        /// previous one; EndLoadOperation and OnClosing dispose it and set it to null.
        /// </summary>
        private CancellationTokenSource _loadOperationCts;
        private bool _suppressLoadedDataSourceOpenForSmoke;
        private bool _suppressSettingsSaveForSmoke;
        /// <summary>
        /// True between BeginLoadOperation and EndLoadOperation. It turns off the spatial-view
        /// buttons and drop, and makes UpdateLoadOperation and EndLoadOperation no-ops outside a
        /// load.
        /// </summary>
        private bool _loadOperationActive;
        /// <summary>
        /// Home page filters showing only pinned data sources or only layouts from pinned projects.
        /// RefreshRecentItems resets each one when nothing pinned is left to show.
        /// </summary>
        private bool _showPinnedRecentOnly;
        private bool _showPinnedLayoutsOnly;
        /// <summary>
        /// Cached by RefreshRecentItems so ApplyRecentModeSelection can enable the shared pin
        /// filter for whichever list is shown.
        /// </summary>
        private bool _hasPinnedRecentProjects;
        private bool _hasPinnedLayoutProjects;
        /// <summary>
        /// Set by NavigationCore_DataSourcesRemoving after the user has settled any unsaved layout
        /// for the primary source. NavigationCore_DataSourcesChanged reads it once and clears it.
        /// </summary>
        private bool _primaryDataSourceRemovalApproved;
        private bool _showRecentLayouts;
        /// <summary>
        /// Distinct physical layers currently checked in the tree, in tree order; element 0 also
        /// becomes _lastActivation.
        /// </summary>
        private IReadOnlyList<LayerActivationEventArgs> _visibleActivations = Array.Empty<LayerActivationEventArgs>();
        /// <summary>
        /// Remembered column widths. They are updated only while the window is in Normal state, so
        /// a maximized layout does not overwrite the sizes restored afterwards.
        /// </summary>
        private double _previewColumnWidth = 595d;
        private double _navColumnWidth = 500d;
        private double _featureColumnWidth = 320d;
        /// <summary>
        /// The smoke check below expects Begin to cancel the previous request's token and become
        /// current, and CaptureCurrent to return the current request without cancelling anything.
        /// Handlers that must not interrupt a running load therefore use CaptureCurrent.
        /// </summary>
        private readonly PreviewRequestCoordinator _previewRequestGate = new PreviewRequestCoordinator();
        /// <summary>
        /// Progress marker written by HandleVisibleLayersChangedAsync and included in the layout
        /// live-refresh diagnostic text.
        /// </summary>
        private string _layoutRefreshHandlerStageForSmoke = "idle";

        internal string HomeRecentWidthDiagnosticForSmoke { get; private set; } = string.Empty;

        /// <summary>
        /// The window is sized from settings before its placement is restored, because the clamping
        /// in RestoreWindowPlacement uses Width and Height. The data source is opened only in
        /// Loaded, after the recent list and the taskbar button are ready.
        /// </summary>
        public MainWindow(string gdbPath = null)
        {
            // A blank argument counts as no argument; anything else is resolved now so the Loaded
            // handler opens the normalized path.
            _gdbPath = string.IsNullOrWhiteSpace(gdbPath) ? null : GdbPathResolver.Resolve(gdbPath);
            InitializeComponent();
            // The layout inspector is hosted in the right column's ContentControl, beside
            // FeatureCore, so ApplyRightInspectorState can switch between the two by visibility.
            SpatialCore.AttachLayoutInspector(LayoutInspectorHost);
            WindowIcon.Apply(this);

            AppSettings settings = AppSettings.Current;
            // When the preview was open last session, this width leaves room for it on the work
            // area, because the preview later widens the window.
            Width = GetStartupBaseWindowWidth(settings);
            Height = settings.MainWindowHeight;
            RestoreWindowPlacement(settings);

            Title = ProductTitle;
            TxtWindowTitle.Text = "GDB Previewer";
            TxtPathInfo.Text = "";
            TxtStatusBar.Text = "GDB Previewer";
            BtnOpenDir.IsEnabled = false;
            UpdateSpatialViewChrome();

            try
            {
                // A missing or unreadable icon resource is ignored; the settings button simply
                // shows no image.
                ImgSettingsIcon.Source = new BitmapImage(new Uri("pack://application:,,,/icons/Settings_256.ico"));
            }
            catch
            {
            }

            // Tree, map and edit-session events are wired here. Most forward through
            // RunPreviewEventAsync, so their exceptions are logged and do not reach the
            // dispatcher.
            NavigationCore.LayerActivated += NavigationCore_LayerActivated;
            NavigationCore.SymbologyChanged += (_, e) => SpatialCore.ApplySymbologyChanged(e);
            AttributeEditSession.AnyChanged += AttributeEditSession_AnyChanged;
            NavigationCore.BatchLayersActivated += NavigationCore_BatchLayersActivated;
            NavigationCore.BatchLayerPreviewRequested += NavigationCore_BatchLayerPreviewRequested;
            NavigationCore.VisibleLayersChanged += NavigationCore_VisibleLayersChanged;
            NavigationCore.DataSourcesChanged += NavigationCore_DataSourcesChanged;
            NavigationCore.DataSourcesRemoving += NavigationCore_DataSourcesRemoving;
            NavigationCore.LayerZoomRequested += NavigationCore_LayerZoomRequested;
            NavigationCore.AttributeFeatureLocateRequested += NavigationCore_AttributeFeatureLocateRequested;
            NavigationCore.AttributeFeatureSelectionPreviewRequested += NavigationCore_AttributeFeatureSelectionPreviewRequested;
            SpatialCore.SpatialSelectionChanged += SpatialCore_SpatialSelectionChanged;
            SpatialCore.FeaturePropertiesToggleChanged += SpatialCore_FeaturePropertiesToggleChanged;
            SpatialCore.LayoutTargetChanged += () => ApplyRightInspectorState(true);
            // Inspector ownership is switched synchronously, so the right column is right before
            // the async chrome and feature-pane update runs.
            SpatialCore.ViewModeChanged += layoutActive =>
            {
                ApplyRightInspectorOwnership(layoutActive);
                RunPreviewEventAsync("空间视图页面切换", () => HandleSpatialViewModeChangedAsync(layoutActive));
            };
            // SpatialCore awaits this handler's bool result to learn whether a layout's data
            // sources and layers were switched in.
            SpatialCore.LayoutSourceSwitchRequested += RestoreLayoutSceneAsync;

            // Maximize and restore change the available width; the column repair is queued at idle
            // so it sees the final size.
            StateChanged += (_, _) => ScheduleWindowStateLayoutRepair();
            // Only the preview layout depends on window width. Size changes caused by
            // ApplyFixedNavPreviewLayout itself are skipped through _isApplyingLayoutRatio.
            SizeChanged += (_, _) =>
            {
                if (IsPreviewOpen && !_isApplyingLayoutRatio)
                {
                    ScheduleWindowStateLayoutRepair();
                }
            };
            Loaded += async (_, _) =>
            {
                RefreshRecentItems();
                await RefreshTaskbarPinButtonAsync();
                // Smoke setups stop here, so the recent list is filled but no source is opened and
                // no home page is forced.
                if (_suppressLoadedDataSourceOpenForSmoke)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(_gdbPath))
                {
                    ShowEmptyState();
                    return;
                }

                // A startup path replaces any existing sources and binds the layout data source,
                // the same as opening from the home page.
                await OpenDataSourcesAsync(new[] { _gdbPath }, true, true);
            };
        }

        /// <summary>
        /// Does not clear _gdbPath; callers that remove the primary source clear it first. In
        /// Normal state the window is widened to 650 when narrower, then kept on screen.
        /// </summary>
        private void ShowEmptyState()
        {
            EmptyStatePanel.Visibility = Visibility.Visible;
            UpdateWindowMinWidth();
            if (WindowState == WindowState.Normal && Width < EmptyStateWindowMinWidth)
            {
                Width = EmptyStateWindowMinWidth;
                KeepWindowOnScreen();
            }

            Title = ProductTitle;
            TxtWindowTitle.Text = "GDB Previewer";
            TxtPathInfo.Text = "";
            TxtStatusBar.Text = "GDB Previewer";
            BtnOpenDir.IsEnabled = false;
            UpdateSpatialViewChrome();
            // Resets any drag-over highlight left on the drop target.
            SetEmptyDropTargetActive(false);
            RefreshRecentItems();
        }

        private void HideEmptyState()
        {
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            UpdateWindowMinWidth();
        }

        /// <summary>
        /// Unlike ApplyPrimaryDataSourceChromeOnly, this also binds the path as the layout data
        /// source; layout scene restore uses the chrome-only variant so it keeps its own binding.
        /// </summary>
        private void ApplyPrimaryDataSource(string path)
        {
            _gdbPath = GdbPathResolver.Resolve(path);
            SpatialCore.SetLayoutDataSource(_gdbPath);
            string displayName = GetDataSourceDisplayName(_gdbPath);
            Title = displayName + " - " + ProductTitle;
            TxtWindowTitle.Text = displayName;
            TxtPathInfo.Text = _gdbPath;
            BtnOpenDir.IsEnabled = true;
            UpdateSpatialViewChrome();
            HideEmptyState();
        }

        /// <summary>
        /// Keeps the informational version up to the first '+', which drops build metadata:
        /// "4.2.0+abc" gives "4.2.0". "V4" is used when the attribute is absent or blank.
        /// </summary>
        private static string ResolveProductDisplayVersion()
        {
            string version = typeof(MainWindow).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(version))
            {
                return version.Split('+')[0];
            }

            return "V4";
        }

        /// <summary>
        /// Returns true only when every normalized path loaded. Invalid paths are dropped silently
        /// and case-insensitive duplicates are merged; if none remain it returns false before any
        /// prompt or overlay. With replaceExisting, the first path replaces the tree and the rest
        /// are appended; without it, all are appended. Dropping three sources onto an empty window
        /// therefore gives one load followed by two appends.
        /// </summary>
        private async Task<bool> OpenDataSourcesAsync(IEnumerable<string> rawPaths, bool replaceExisting, bool bindLayoutDataSource = true)
        {
            List<string> paths = rawPaths
                .Select(path => TryNormalizeDataSource(path, out string normalized) ? normalized : string.Empty)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (paths.Count == 0)
            {
                return false;
            }

            // The unsaved-layout prompt is needed only when the layout binding will actually
            // change; layout scene restore passes false and has already dealt with it.
            if (replaceExisting && bindLayoutDataSource && !SpatialCore.ResolveUnsavedLayoutBeforeExternalTransition())
            {
                return false;
            }

            // Starting a load cancels the token of any load still running.
            CancellationToken token = BeginLoadOperation(
                "正在打开",
                paths.Count == 1 ? GetDataSourceDisplayName(paths[0]) : $"{paths.Count:N0} 个数据源");
            try
            {
                DiagnosticsLog.Perf(GdbPreviewNative.IsAvailable
                    ? "原生空间预览 DLL 可用：gdbpreview_native.dll"
                    : "原生空间预览 DLL 不可用，使用托管预览 fallback。");

                for (int i = 0; i < paths.Count; i++)
                {
                    // Cancellation is checked before each source and again after it loads, so a
                    // cancel stops before the next source is opened or made primary.
                    token.ThrowIfCancellationRequested();
                    string path = paths[i];
                    string fileName = GetDataSourceDisplayName(path);
                    bool append = !replaceExisting || i > 0;
                    UpdateLoadOperation(append ? "正在追加数据源" : "正在解析目录", fileName);
                    DiagnosticsLog.Info((append ? "开始追加数据源" : "开始打开数据源") + "：" + path);

                    using (DiagnosticsLog.Measure("数据源" + (append ? "追加" : "打开") + " " + fileName, true))
                    {
                        // The preview is opened before the first tree load when settings say it
                        // was open, so activation events raised during loading find it visible.
                        if (!append && AppSettings.Current.MainPreviewOpen && !IsPreviewOpen)
                        {
                            UpdateLoadOperation("正在准备空间预览", fileName);
                            await ExpandPreviewPanelAsync();
                        }

                        UpdateLoadOperation("正在构建图层树", fileName);
                        bool loaded = append
                            ? await NavigationCore.TryAppendGdbAsync(path, false, token)
                            : await NavigationCore.TryLoadGdbAsync(path, false, token);
                        // A failed load becomes an exception, so the shared catch shows one
                        // message box and ends the overlay in finally.
                        if (!loaded)
                        {
                            throw new InvalidDataException("无法读取数据源：" + path);
                        }
                    }

                    token.ThrowIfCancellationRequested();
                    // Only a replacing load becomes primary. Appended sources are in the tree but do
                    // not change the title or the layout binding.
                    if (!append)
                    {
                        if (bindLayoutDataSource)
                        {
                            ApplyPrimaryDataSource(path);
                        }
                        else
                        {
                            ApplyPrimaryDataSourceChromeOnly(path);
                        }
                    }

                    // Each source is remembered as soon as it loads, so an error on a later source
                    // still keeps the earlier ones in the recent list.
                    AppSettings.Current.RememberRecentDataSource(path);
                    DiagnosticsLog.Info("数据源已加载：" + path);
                }

                // Activating a default layer would Begin a new preview request and cancel a
                // running layout scene restore, so it happens only when the layout binding is
                // being set.
                if (ShouldPublishDefaultPreviewAfterDataSourceOpen(bindLayoutDataSource))
                {
                    NavigationCore.TryActivateDefaultLayer();
                }

                // Returns to the spatial or layout page saved from the last session, but only on a
                // full replace with the preview already open.
                if (replaceExisting && bindLayoutDataSource && AppSettings.Current.MainPreviewOpen && IsPreviewOpen)
                {
                    RestorePersistedSpatialViewMode(AppSettings.Current);
                }

                TxtStatusBar.Text = paths.Count == 1
                    ? GetDataSourceDisplayName(paths[0]) + " 已加载"
                    : $"已加载 {paths.Count:N0} 个数据源";
                RefreshRecentItems();
                return true;
            }
            catch (OperationCanceledException)
            {
                TxtStatusBar.Text = "已取消加载。";
                DiagnosticsLog.Info("数据源加载已取消。");
                return false;
            }
            catch (Exception ex)
            {
                TxtStatusBar.Text = "加载失败。";
                DiagnosticsLog.Error("数据源加载失败：" + ex.Message);
                MessageBox.Show(this, "加载数据源失败：\n" + ex.Message, "GDB Previewer", MessageBoxButton.OK, MessageBoxImage.Error);
                // When no primary source was set before the failure, the home page is shown again
                // so the window is not left blank.
                if (string.IsNullOrWhiteSpace(_gdbPath))
                {
                    ShowEmptyState();
                }

                return false;
            }
            finally
            {
                // Always runs, so the overlay, wait cursor and drop are restored even after
                // cancellation or an error.
                EndLoadOperation();
            }
        }

        /// <summary>
        /// Updates title, path text and buttons without calling SpatialCore.SetLayoutDataSource.
        /// </summary>
        private void ApplyPrimaryDataSourceChromeOnly(string path)
        {
            _gdbPath = GdbPathResolver.Resolve(path);
            string displayName = GetDataSourceDisplayName(_gdbPath);
            Title = displayName + " - " + ProductTitle;
            TxtWindowTitle.Text = displayName;
            TxtPathInfo.Text = _gdbPath;
            BtnOpenDir.IsEnabled = true;
            UpdateSpatialViewChrome();
            HideEmptyState();
        }

        /// <summary>
        /// Returns true only when the layout's available sources are open, its layers and symbology
        /// are restored, and the viewport is rendered. Returns false without changes if the user
        /// declines or a newer request takes over. Any other failure rolls back to the snapshot
        /// taken at the start.
        /// </summary>
        private async Task<bool> RestoreLayoutSceneAsync(LayoutSceneSwitchRequestedEventArgs request)
        {
            // This request replaces any running preview work. After every await, a non-current
            // request returns false, leaving state to whoever replaced it.
            PreviewRequest sceneRequest = _previewRequestGate.Begin("layout-scene-restore");
            DiagnosticsLog.Info(
                $"布局场景切换开始：layout={request.LayoutId}，" +
                $"current={_gdbPath ?? string.Empty}，" +
                $"target={request.PrimarySourcePath}，" +
                $"sources={request.SourcePaths.Count}，layers={request.Layers.Count}");

            // Snapshot for rollback: sources, checked layers, viewport, primary path and basemap
            // settings, all taken before anything changes.
            IReadOnlyList<string> oldSources = NavigationCore.GetLoadedDataSourcePaths();
            IReadOnlyList<LayerActivationEventArgs> oldVisibleLayers = NavigationCore.GetVisibleLayerActivations();
            LayoutMapViewportV2 oldViewport = SpatialCore.CaptureCurrentLayoutViewport();
            string oldPrimary = _gdbPath;
            AppSettings settings = AppSettings.Current;
            bool oldBasemapEnabled = settings.BasemapEnabled;
            string oldBasemap = settings.BasemapLayerKind;
            string oldLabels = settings.BasemapLabelLayerKind;
            bool oldShowLabels = settings.BasemapShowLabels;
            // Each checked layer's current symbology document is serialized and Base64-encoded,
            // the same form RestoreLayoutReferencedSymbology decodes during rollback.
            LayoutSceneLayerState[] oldLayers = oldVisibleLayers
                .Select(layer => new LayoutSceneLayerState(
                    layer.GdbPath ?? string.Empty,
                    string.Empty,
                    layer.StableLayerId,
                    layer.LayerName,
                    layer.DataSourceKind.ToString(),
                    Convert.ToBase64String(PrestyleSerializer.Serialize(SymbologySystem.ResolveDocument(layer, out _)))))
                .ToArray();

            try
            {
                // A layout with no recorded sources cannot be restored; nothing has changed yet,
                // so it returns without rollback.
                if (request.SourcePaths.Count == 0)
                {
                    return false;
                }

                (IReadOnlyList<string> availableSources, IReadOnlyList<string> missingSources) =
                    ResolveLayoutSourceAvailability(request.SourcePaths);
                // If every source is missing, the user is only warned. If some are missing, the
                // user must answer Yes (the default is No) before a partial map is restored.
                if (missingSources.Count > 0)
                {
                    if (availableSources.Count == 0)
                    {
                        MessageBox.Show(this, BuildMissingLayoutSourcesMessage(missingSources, 0), "布局数据库不可用", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    if (MessageBox.Show(this, BuildMissingLayoutSourcesMessage(missingSources, availableSources.Count), "恢复不完整地图", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }

                // Layers whose source is missing or blank are dropped so the tree restore does not
                // look for them.
                LayoutSceneLayerState[] availableLayers = FilterAvailableLayoutLayers(request.Layers, availableSources);
                // Order does not matter: [A, B] against [B, A] counts as the same set and skips
                // reopening, so restoring a layout over its own sources does not reload them.
                bool sameSources = oldSources.Count == availableSources.Count
                    && oldSources.All(oldPath => availableSources.Any(targetPath => LayoutSourceReferenceStore.PathsEqual(oldPath, targetPath)));
                if (!sameSources)
                {
                    // Opens without binding the layout, because the layout that asked for the
                    // switch is still the bound one; a failed open goes to rollback.
                    if (!await OpenDataSourcesAsync(availableSources, true, false))
                    {
                        throw new IOException("布局可用的数据源无法打开。");
                    }

                    // The source open takes time, and another action may have replaced this
                    // request meanwhile.
                    if (!_previewRequestGate.IsCurrent(sceneRequest))
                    {
                        return false;
                    }
                }

                if (!NavigationCore.TryRestoreVisibleLayoutScene(availableLayers, out string restoreError, out IReadOnlyList<LayerActivationEventArgs> restoredLayers, false))
                {
                    DiagnosticsLog.Error("布局场景恢复失败：" + restoreError);
                    throw new InvalidDataException(restoreError);
                }

                // Symbology is restored after the tree because it is keyed by the identities of
                // the layers just restored.
                if (!RestoreLayoutReferencedSymbology(availableLayers, restoredLayers))
                {
                    throw new InvalidDataException("布局图层符号状态无效。");
                }

                // Basemap choices are stored only from scene state version 1 on; older records
                // keep the current basemap.
                if (request.MapReference.SceneStateVersion >= 1)
                {
                    BasemapProfiles.ApplyChoice(
                        settings,
                        request.MapReference.BasemapLayerKind,
                        request.MapReference.BasemapLabelLayerKind,
                        request.MapReference.BasemapEnabled,
                        request.MapReference.BasemapShowLabels);
                }

                _visibleActivations = restoredLayers;
                _lastActivation = _visibleActivations.FirstOrDefault();
                _previewLoaded = false;
                // The layout map is marked unavailable until the restored scene has rendered, and
                // made available again further down.
                SpatialCore.SetLayoutSessionMapAvailable(false);
                if (!IsPreviewOpen)
                {
                    await ExpandPreviewPanelAsync(sceneRequest);
                }

                if (!_previewRequestGate.IsCurrent(sceneRequest))
                {
                    return false;
                }

                await LoadVisibleLayersIntoPreviewAsync(sceneRequest);
                if (!_previewRequestGate.IsCurrent(sceneRequest))
                {
                    return false;
                }

                // The viewport is applied only after a frame of the restored layers has been
                // presented. A second wait confirms the restored extent itself rendered. With no
                // layers both waits are skipped.
                if (_visibleActivations.Count > 0 && !await SpatialCore.WaitForCurrentPresentedFrameAsync(sceneRequest.Token))
                {
                    throw new InvalidOperationException("布局场景未生成最终画面。");
                }

                if (!_previewRequestGate.IsCurrent(sceneRequest))
                {
                    return false;
                }

                if (_visibleActivations.Count > 0 && !SpatialCore.RestoreLayoutSceneViewport(request.Viewport, request.MapScaleMode))
                {
                    throw new InvalidOperationException("布局地图范围无法恢复。");
                }

                if (_visibleActivations.Count > 0 && !await SpatialCore.WaitForCurrentPresentedFrameAsync(sceneRequest.Token))
                {
                    throw new InvalidOperationException("布局地图范围未生成最终画面。");
                }

                if (!_previewRequestGate.IsCurrent(sceneRequest))
                {
                    return false;
                }

                // For a partial restore, the runtime snapshot of what did render is returned to
                // the caller, together with the incomplete flag.
                if (missingSources.Count > 0 && _visibleActivations.Count > 0)
                {
                    request.RestoredRuntimeSnapshot = SpatialCore.CaptureCurrentLayoutRuntimeSnapshot();
                    request.IsIncompleteRestore = true;
                }

                // The layout may use the live map only when the restore was complete and produced
                // at least one layer.
                SpatialCore.SetLayoutSessionMapAvailable(_visibleActivations.Count > 0 && missingSources.Count == 0);
                ApplyPrimaryDataSourceChromeOnly(request.PrimarySourcePath);
                // Confirms the primary reference really changed to the target; otherwise the
                // restore counts as failed and is rolled back.
                if (!LayoutSourceReferenceStore.PathsEqual(_gdbPath, request.PrimarySourcePath))
                {
                    throw new InvalidOperationException("主数据库引用未切换到目标布局。");
                }

                DiagnosticsLog.Info(
                    $"布局场景切换完成：layout={request.LayoutId}，" +
                    $"source={_gdbPath}，layers={_visibleActivations.Count}，" +
                    $"missingSources={missingSources.Count}");
                return true;
            }
            catch (OperationCanceledException) when (!_previewRequestGate.IsCurrent(sceneRequest))
            {
                return false;
            }
            catch (Exception ex)
            {
                // A non-current request must not roll back, because that would overwrite the newer
                // request's sources.
                if (!_previewRequestGate.IsCurrent(sceneRequest))
                {
                    return false;
                }

                DiagnosticsLog.Error("布局场景切换回滚：" + ex.Message);
                // Rollback order: basemap, then the old sources, then their visible layers and
                // symbology, then the preview and a fit-to-extent viewport, and finally the old
                // chrome.
                BasemapProfiles.ApplyChoice(settings, oldBasemap, oldLabels, oldBasemapEnabled, oldShowLabels);
                if (oldSources.Count > 0)
                {
                    await OpenDataSourcesAsync(oldSources, true, false);
                    if (NavigationCore.TryRestoreVisibleLayoutScene(oldLayers, out _, out IReadOnlyList<LayerActivationEventArgs> rolledBackLayers, false))
                    {
                        RestoreLayoutReferencedSymbology(oldLayers, rolledBackLayers);
                    }

                    _visibleActivations = rolledBackLayers;
                    _lastActivation = _visibleActivations.FirstOrDefault();
                    _previewLoaded = false;
                    // The parameterless overload Begins its own request, so the rollback preview
                    // is not tied to the failed scene request.
                    await LoadVisibleLayersIntoPreviewAsync();
                    SpatialCore.RestoreLayoutSceneViewport(oldViewport, "Fit");
                }

                if (!string.IsNullOrWhiteSpace(oldPrimary))
                {
                    ApplyPrimaryDataSourceChromeOnly(oldPrimary);
                }

                return false;
            }
        }

        /// <summary>
        /// Produces one bullet per missing path. With zero available sources it is only a notice;
        /// otherwise it asks whether to restore the remaining count, for example "其余 1 个数据库" when
        /// one source is left.
        /// </summary>
        private static string BuildMissingLayoutSourcesMessage(IReadOnlyList<string> missingSources, int availableSourceCount)
        {
            string list = string.Join(Environment.NewLine, missingSources.Select(path => "• " + path));
            if (availableSourceCount <= 0)
            {
                return "以下数据库均不可用：" + Environment.NewLine + list;
            }

            return $"以下数据库不可用：{Environment.NewLine}{list}{Environment.NewLine}{Environment.NewLine}是否仅恢复其余 {availableSourceCount:N0} 个数据库？";
        }

        /// <summary>
        /// Returns available paths (normalized) and missing paths (resolved only). Blank entries
        /// are in neither list. Duplicates are merged case-insensitively, so [a.gdb, missing.gdb,
        /// a.gdb] gives one available and one missing.
        /// </summary>
        private static (IReadOnlyList<string>, IReadOnlyList<string>) ResolveLayoutSourceAvailability(IEnumerable<string> sourcePaths)
        {
            var available = new List<string>();
            var missing = new List<string>();
            foreach (string sourcePath in sourcePaths)
            {
                if (TryNormalizeDataSource(sourcePath, out string normalized))
                {
                    available.Add(normalized);
                }
                else if (!string.IsNullOrWhiteSpace(sourcePath))
                {
                    missing.Add(GdbPathResolver.Resolve(sourcePath));
                }
            }

            return (
                available.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                missing.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }

        /// <summary>
        /// Keeps a layer only if its SourcePath is non-blank and equal, under
        /// LayoutSourceReferenceStore.PathsEqual, to an available source.
        /// </summary>
        private static LayoutSceneLayerState[] FilterAvailableLayoutLayers(IEnumerable<LayoutSceneLayerState> layers, IReadOnlyList<string> availableSources)
        {
            return layers
                .Where(layer => !string.IsNullOrWhiteSpace(layer.SourcePath)
                    && availableSources.Any(sourcePath => LayoutSourceReferenceStore.PathsEqual(sourcePath, layer.SourcePath)))
                .ToArray();
        }

        /// <summary>
        /// Layers without symbology, a stable id or a parsable data source kind are skipped and do
        /// not fail the restore. The first layer with no runtime match, or whose stored document
        /// cannot be decoded, makes the method return false. Any other exception propagates.
        /// </summary>
        private static bool RestoreLayoutReferencedSymbology(IReadOnlyList<LayoutSceneLayerState> layers, IReadOnlyList<LayerActivationEventArgs> restoredLayers)
        {
            foreach (LayoutSceneLayerState layer in layers)
            {
                if (string.IsNullOrWhiteSpace(layer.SymbologyJsonBase64)
                    || string.IsNullOrWhiteSpace(layer.StableLayerId)
                    || !Enum.TryParse(layer.DataSourceKind, true, out DataSourceKind _))
                {
                    continue;
                }

                try
                {
                    // The symbology is saved under the restored layer's identity, not the stored
                    // one, because runtime identities can differ in form from stored ids.
                    LayerActivationEventArgs restored = FindRestoredLayoutLayer(layer, restoredLayers);
                    if (restored == null)
                    {
                        DiagnosticsLog.Error("布局引用符号恢复失败：" + layer.LayerName + "，运行时图层标识不匹配。");
                        return false;
                    }

                    PrestyleDocument document = PrestyleSerializer.Deserialize(Convert.FromBase64String(layer.SymbologyJsonBase64));
                    SymbologySystem.SaveDocument(SymbologySystem.Identity(restored), layer.LayerName, document);
                }
                catch (Exception ex) when (ex is FormatException or InvalidDataException or System.Text.Json.JsonException)
                {
                    DiagnosticsLog.Error("布局引用符号恢复失败：" + layer.LayerName + "，" + ex.Message);
                    return false;
                }
            }

            return true;
        }

        private static LayerActivationEventArgs FindRestoredLayoutLayer(LayoutSceneLayerState layer, IReadOnlyList<LayerActivationEventArgs> restoredLayers)
        {
            // The first restored layer from the same source with an equivalent stable id wins. The
            // partial-restore contract below expects an upper-cased path and id to still match.
            return restoredLayers.FirstOrDefault(candidate =>
                LayoutSourceReferenceStore.PathsEqual(candidate.GdbPath, layer.SourcePath)
                && GdbPreviewControl.AreLayoutLayerStableIdsEquivalent(candidate.StableLayerId, layer.StableLayerId));
        }

        /// <summary>
        /// Data sources are ordered pinned first, then most recently opened, capped at 10. Layouts
        /// are ordered with those from pinned projects first, then by modification time, also
        /// capped at 10. Only pinned entries within the capped lists count for the pin filter.
        /// </summary>
        private void RefreshRecentItems()
        {
            List<RecentDataSourceEntry> recentEntries = AppSettings.Current.RecentDataSources
                .OrderByDescending(entry => entry.IsPinned)
                .ThenByDescending(entry => entry.LastOpenedUtc)
                .Take(10)
                .ToList();
            IReadOnlyList<string> pinnedProjectPaths = recentEntries
                .Where(entry => entry.IsPinned)
                .Select(entry => entry.Path)
                .ToList();
            IReadOnlyList<LayoutRecordInfoV1> recentLayouts = LayoutRecordManager.ListStoredRecords(null)
                .OrderByDescending(layout => IsLayoutFromPinnedProject(layout, pinnedProjectPaths))
                .ThenByDescending(layout => layout.ModifiedUtc)
                .Take(10)
                .ToList();

            _hasPinnedRecentProjects = pinnedProjectPaths.Count > 0;
            _hasPinnedLayoutProjects = recentLayouts.Any(layout => IsLayoutFromPinnedProject(layout, pinnedProjectPaths));
            // A pinned-only filter with nothing pinned left would show an empty list, so it is
            // turned off here.
            if (_showPinnedRecentOnly && !recentEntries.Any(entry => entry.IsPinned))
            {
                _showPinnedRecentOnly = false;
            }

            if (_showPinnedLayoutsOnly && !_hasPinnedLayoutProjects)
            {
                _showPinnedLayoutsOnly = false;
            }

            List<RecentDataSourceEntry> visibleEntries = _showPinnedRecentOnly
                ? recentEntries.Where(entry => entry.IsPinned).ToList()
                : recentEntries;
            IReadOnlyList<LayoutRecordInfoV1> visibleLayouts = _showPinnedLayoutsOnly
                ? recentLayouts.Where(layout => IsLayoutFromPinnedProject(layout, pinnedProjectPaths)).ToList()
                : recentLayouts;

            RecentItemsControl.ItemsSource = visibleEntries;
            RecentLayoutItemsControl.ItemsSource = visibleLayouts;
            // The whole recent section is hidden only when both lists are empty.
            RecentSection.Visibility = recentEntries.Count == 0 && recentLayouts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            BtnRecentPreviewMode.IsEnabled = recentEntries.Count > 0;
            BtnRecentLayoutMode.IsEnabled = recentLayouts.Count > 0;
            // Switches to whichever list has entries when the selected one is empty. With both
            // lists empty, the mode stays as it is.
            if (_showRecentLayouts && recentLayouts.Count == 0 && recentEntries.Count > 0)
            {
                _showRecentLayouts = false;
            }
            else if (!_showRecentLayouts && recentEntries.Count == 0 && recentLayouts.Count > 0)
            {
                _showRecentLayouts = true;
            }

            // Clearing applies only to data sources; layouts are deleted one at a time.
            BtnClearRecent.IsEnabled = recentEntries.Count > 0;
            ApplyRecentModeSelection();
        }

        /// <summary>
        /// True when the layout's source equals any pinned project path; the contract below expects
        /// this to ignore letter case.
        /// </summary>
        private static bool IsLayoutFromPinnedProject(LayoutRecordInfoV1 layout, IReadOnlyList<string> pinnedProjectPaths)
        {
            return pinnedProjectPaths.Any(path => LayoutSourceReferenceStore.PathsEqual(path, layout.SourcePath));
        }

        private void BtnRecentPreviewMode_Click(object sender, RoutedEventArgs e)
        {
            _showRecentLayouts = false;
            ApplyRecentModeSelection();
        }

        private void BtnRecentLayoutMode_Click(object sender, RoutedEventArgs e)
        {
            _showRecentLayouts = true;
            ApplyRecentModeSelection();
        }

        /// <summary>
        /// One pin toggle serves both lists and shows the filter of the list in view. The "nothing
        /// pinned" text uses Items.Count, which already reflects the ItemsSource set by
        /// RefreshRecentItems.
        /// </summary>
        private void ApplyRecentModeSelection()
        {
            BtnRecentPreviewMode.IsChecked = !_showRecentLayouts;
            BtnRecentLayoutMode.IsChecked = _showRecentLayouts;
            RecentPreviewPanel.Visibility = _showRecentLayouts ? Visibility.Collapsed : Visibility.Visible;
            RecentLayoutPanel.Visibility = _showRecentLayouts ? Visibility.Visible : Visibility.Collapsed;
            BtnPinnedRecentFilter.Visibility = Visibility.Visible;
            BtnPinnedRecentFilter.IsChecked = _showRecentLayouts ? _showPinnedLayoutsOnly : _showPinnedRecentOnly;
            BtnPinnedRecentFilter.IsEnabled = _showRecentLayouts ? _hasPinnedLayoutProjects : _hasPinnedRecentProjects;
            BtnClearRecent.Visibility = _showRecentLayouts ? Visibility.Collapsed : Visibility.Visible;
            bool showPinnedEmpty = _showRecentLayouts
                ? _showPinnedLayoutsOnly && RecentLayoutItemsControl.Items.Count == 0
                : _showPinnedRecentOnly && RecentItemsControl.Items.Count == 0;
            TxtPinnedRecentEmpty.Visibility = showPinnedEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task RefreshTaskbarPinButtonAsync()
        {
            TaskbarPinAvailability availability = await TaskbarPinService.GetAvailabilityAsync();
            // The button is shown only when pin requests can be made, and is re-evaluated after
            // each request.
            BtnPinTaskbarHome.Visibility = availability.CanRequestPin ? Visibility.Visible : Visibility.Collapsed;
            BtnPinTaskbarHome.IsEnabled = availability.CanRequestPin;
        }

        private void BtnOpenGdbHome_Click(object sender, RoutedEventArgs e)
        {
            RunUiEventAsync("打开 GDB", OpenGdbFromHomeAsync);
        }

        private async Task OpenGdbFromHomeAsync()
        {
            // Only a folder ending in .gdb is accepted. Any other folder gets the open-failure
            // message instead of a silent no-op.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择 GDB 文件夹",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            if (!TryNormalizeDataSource(dialog.SelectedPath, out string normalized))
            {
                ShowOpenFailure(dialog.SelectedPath);
                return;
            }

            await OpenDataSourcesAsync(new[] { normalized }, true, true);
        }

        private void BtnOpenFileHome_Click(object sender, RoutedEventArgs e)
        {
            RunUiEventAsync("打开空间文件", OpenFilesFromHomeAsync);
        }

        /// <summary>
        /// Several files may be chosen. Unsupported ones are dropped by OpenDataSourcesAsync, and
        /// if all are unsupported it returns false without a message.
        /// </summary>
        private async Task OpenFilesFromHomeAsync()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "GIS 数据源 (*.shp;*.mdb)|*.shp;*.mdb|Shapefile (*.shp)|*.shp|Personal Geodatabase (*.mdb)|*.mdb|所有文件 (*.*)|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            await OpenDataSourcesAsync(dialog.FileNames, true, true);
        }

        private void RecentItem_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is bound to the entry's Path; a missing or non-string Tag ignores the click.
            if (sender is not Button { Tag: string rawPath })
            {
                return;
            }

            RunUiEventAsync("打开最近项目", () => OpenRecentItemAsync(rawPath));
        }

        private async Task OpenRecentItemAsync(string rawPath)
        {
            // A recent entry may have been moved or deleted since it was recorded, so it is
            // checked again before opening.
            if (!TryNormalizeDataSource(rawPath, out string normalized))
            {
                ShowOpenFailure(rawPath);
                return;
            }

            await OpenDataSourcesAsync(new[] { normalized }, true, true);
        }

        private void RecentItemOpenLocation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string path })
            {
                return;
            }

            // A folder source opens itself in Explorer; a file source opens its parent folder. A
            // path that no longer exists gets a warning.
            string folder = Directory.Exists(path)
                ? path
                : File.Exists(path) ? Path.GetDirectoryName(path) : null;
            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show(this, "该最近项目已不存在或无法访问。", "GDB Previewer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Process.Start("explorer.exe", "\"" + folder + "\"");
        }

        private void RecentItemPin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string path })
            {
                return;
            }

            // The toggle reports the new state, which decides the status text.
            bool pinned = AppSettings.Current.ToggleRecentDataSourcePin(path);
            TxtStatusBar.Text = pinned ? "已固定最近项目" : "已取消固定最近项目";
            RefreshRecentItems();
        }

        private void RecentItemRemove_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string path })
            {
                return;
            }

            // The list is refreshed only when something was actually removed.
            if (AppSettings.Current.RemoveRecentDataSource(path))
            {
                TxtStatusBar.Text = "已移除最近项目";
                RefreshRecentItems();
            }
        }

        private void RecentLayoutItem_Click(object sender, RoutedEventArgs e)
        {
            // Layout rows bind the whole record to Tag, because opening needs both its source path
            // and its layout id.
            if (sender is not Button { Tag: LayoutRecordInfoV1 layout })
            {
                return;
            }

            RunUiEventAsync("打开最近布局", () => OpenRecentLayoutAsync(layout));
        }

        /// <summary>
        /// Opens the layout's source as a full replace. Only after that succeeds are the preview
        /// and layout page opened and the record selected, so a declined prompt or a failed load
        /// stops before any layout change.
        /// </summary>
        private async Task OpenRecentLayoutAsync(LayoutRecordInfoV1 layout)
        {
            if (!TryNormalizeDataSource(layout.SourcePath, out string normalized))
            {
                ShowOpenFailure(layout.SourcePath);
                return;
            }

            if (!await OpenDataSourcesAsync(new[] { normalized }, true, true))
            {
                return;
            }

            if (!IsPreviewOpen)
            {
                await ExpandPreviewPanelAsync();
            }

            SpatialCore.ActivateLayoutPage();
            UpdateSpatialViewChrome();
            if (!SpatialCore.SelectLayoutRecord(layout.LayoutId))
            {
                TxtStatusBar.Text = "布局快照无法打开";
                return;
            }

            TxtStatusBar.Text = "已打开布局：" + layout.Name;
        }

        private void RecentLayoutItemDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: LayoutRecordInfoV1 layout })
            {
                return;
            }

            if (MessageBox.Show(this, "删除布局“" + layout.Name + "”？", "删除布局", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Confirmed deletions go to LayoutRecordManager.ArchiveStoredRecord, and the lists are
            // rebuilt from storage.
            LayoutRecordManager.ArchiveStoredRecord(layout, null);
            TxtStatusBar.Text = "已删除布局";
            RefreshRecentItems();
        }

        private void BtnPinnedRecentFilter_Click(object sender, RoutedEventArgs e)
        {
            // The toggle's new checked state goes to the flag of the list in view;
            // RefreshRecentItems may reset it when nothing is pinned.
            if (_showRecentLayouts)
            {
                _showPinnedLayoutsOnly = BtnPinnedRecentFilter.IsChecked == true;
            }
            else
            {
                _showPinnedRecentOnly = BtnPinnedRecentFilter.IsChecked == true;
            }

            RefreshRecentItems();
        }

        private void BtnClearRecent_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "清空全部最近打开记录？", "GDB Previewer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The pinned filter and its toggle are reset as well, since no entries remain to
            // filter.
            AppSettings.Current.ClearRecentDataSources();
            _showPinnedRecentOnly = false;
            BtnPinnedRecentFilter.IsChecked = false;
            TxtStatusBar.Text = "已清空最近打开记录";
            RefreshRecentItems();
        }

        private void BtnPinTaskbarHome_Click(object sender, RoutedEventArgs e)
        {
            RunUiEventAsync("固定任务栏", PinTaskbarFromHomeAsync);
        }

        private async Task PinTaskbarFromHomeAsync()
        {
            bool requested = await TaskbarPinService.RequestPinAsync();
            TxtStatusBar.Text = requested ? "已请求固定到任务栏" : "固定到任务栏未完成";
            await RefreshTaskbarPinButtonAsync();
        }

        private static string GetDataSourceDisplayName(string path)
        {
            // Trailing separators are removed first, so "C:\data\a.gdb\" shows as "a.gdb". A drive
            // root such as "C:\" has no file name and is shown as the full path.
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            return path;
        }

        private void NavigationCore_LayerActivated(object sender, LayerActivationEventArgs e)
        {
            RunPreviewEventAsync("图层激活", () => HandleLayerActivatedAsync(e));
        }

        /// <summary>
        /// In layout mode the current request is captured rather than replaced, so a layout scene
        /// refresh keeps running and only the feature pane is synced. In spatial mode a new request
        /// replaces earlier work and the activated layer is loaded.
        /// </summary>
        private async Task HandleLayerActivatedAsync(LayerActivationEventArgs e)
        {
            _lastActivation = e;
            if (SpatialCore.IsLayoutModeActive)
            {
                PreviewRequest layoutRequest = ResolveLayerActivationPreviewRequest(_previewRequestGate, true);
                await SyncFeaturePropertiesPaneAsync(layoutRequest);
                return;
            }

            PreviewRequest request = ResolveLayerActivationPreviewRequest(_previewRequestGate, false);
            // Cleared before loading, so a superseded or failed load leaves the preview marked as
            // needing a reload.
            _previewLoaded = false;
            try
            {
                // With the preview closed, only the feature pane and status bar are updated; the
                // layer is loaded when the preview next opens.
                if (IsPreviewOpen)
                {
                    await SpatialCore.LoadActivationAsync(e, false, request.Token);
                    if (!_previewRequestGate.IsCurrent(request))
                    {
                        return;
                    }

                    _previewLoaded = true;
                }

                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                await SyncFeaturePropertiesPaneAsync(request);
                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                TxtStatusBar.Text = e.HasLayer ? "已切换到 " + e.LayerName : "请选择一个图层以查看空间预览";
            }
            catch (OperationCanceledException) when (!_previewRequestGate.IsCurrent(request))
            {
            }
            catch (Exception ex)
            {
                // Errors from a replaced request are not reported, since they no longer match what
                // is shown.
                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                DiagnosticsLog.Error("图层激活失败：" + ex.Message);
                TxtStatusBar.Text = "图层加载失败。";
            }
        }

        private void NavigationCore_BatchLayersActivated(object sender, IReadOnlyList<LayerActivationEventArgs> layers)
        {
            // Batch activation and batch preview both zoom to the selected layers that are shown.
            RunPreviewEventAsync("批量图层缩放", () => ZoomToVisibleBatchTargetsAsync(layers));
        }

        private void NavigationCore_BatchLayerPreviewRequested(object sender, IReadOnlyList<LayerActivationEventArgs> layers)
        {
            RunPreviewEventAsync("批量图层预览", () => ZoomToVisibleBatchTargetsAsync(layers));
        }

        /// <summary>
        /// The request starts before filtering, so even a selection with no visible layers cancels
        /// earlier preview work. The preview is opened, or reloaded if stale, before zooming, and
        /// the layout is synchronized only when the zoom succeeded.
        /// </summary>
        private async Task ZoomToVisibleBatchTargetsAsync(IReadOnlyList<LayerActivationEventArgs> layers)
        {
            PreviewRequest request = _previewRequestGate.Begin("batch-layer-zoom");
            IReadOnlyList<LayerActivationEventArgs> visibleTargets = FilterVisibleZoomTargets(layers, _visibleActivations);
            if (visibleTargets.Count == 0)
            {
                TxtStatusBar.Text = "所选图层未显示";
                return;
            }

            if (!IsPreviewOpen)
            {
                await ExpandPreviewPanelAsync(request);
            }
            else if (!_previewLoaded)
            {
                await LoadVisibleLayersIntoPreviewAsync(request);
            }

            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            bool zoomed = await SpatialCore.ZoomToLayersAsync(visibleTargets);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            if (zoomed)
            {
                await SpatialCore.SynchronizeLayoutAfterMapNavigationAsync(request.Token);
            }

            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            await SyncFeaturePropertiesPaneAsync(request);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            TxtStatusBar.Text = zoomed ? $"已缩放至 {visibleTargets.Count:N0} 个已显示图层" : "无法缩放至所选图层";
        }

        private void NavigationCore_VisibleLayersChanged(object sender, IReadOnlyList<LayerActivationEventArgs> layers)
        {
            RunPreviewEventAsync("可见图层变更", () => HandleVisibleLayersChangedAsync(layers));
        }

        /// <summary>
        /// Records the new checked set and resets loaded state and selection. In layout mode, an
        /// async scene refresh is then run under this request's id, and a failure of the current
        /// request marks the refresh as failed.
        /// </summary>
        private async Task HandleVisibleLayersChangedAsync(IReadOnlyList<LayerActivationEventArgs> layers)
        {
            PreviewRequest request = _previewRequestGate.Begin("visible-layers-changed");
            // Several tree nodes can point at the same physical layer; only one of each is kept.
            _visibleActivations = LayerActivationIdentity.DistinctPhysical(layers);
            _lastActivation = _visibleActivations.Count > 0 ? _visibleActivations[0] : null;
            _previewLoaded = false;
            _currentSpatialSelection = null;
            bool layoutRefresh = SpatialCore.IsLayoutModeActive;
            // In spatial mode the layout map is marked unavailable until the preview reloads; in
            // layout mode the refresh below manages it.
            if (!layoutRefresh)
            {
                SpatialCore.SetLayoutSessionMapAvailable(false);
            }

            if (layoutRefresh)
            {
                _layoutRefreshHandlerStageForSmoke = $"begin:{request.RequestId}:layers={_visibleActivations.Count}";
                SpatialCore.BeginLayoutSceneRefresh(request.RequestId);
                if (_visibleActivations.Count == 0)
                {
                    // With no layers, the layout map is cleared and the refresh is finished here,
                    // without any loading.
                    try
                    {
                        _layoutRefreshHandlerStageForSmoke = $"clear-empty:{request.RequestId}";
                        SpatialCore.ClearLayoutSceneMap(LayoutSceneSyncMode.ContentOnly, request.RequestId);
                        SpatialCore.ShowMessage("请在左侧勾选要显示的图层。", true);
                        _previewLoaded = true;
                        TxtStatusBar.Text = "未显示图层";
                        await SyncFeaturePropertiesPaneAsync(request);
                        _layoutRefreshHandlerStageForSmoke = $"empty-complete:{request.RequestId}";
                    }
                    catch
                    {
                        // Failure is reported only for the current request, so a stale handler
                        // cannot fail a newer refresh; the rethrow lets RunUiEventAsync log it.
                        if (_previewRequestGate.IsCurrent(request))
                        {
                            SpatialCore.FailLayoutSceneRefresh(request.RequestId);
                        }

                        throw;
                    }

                    return;
                }

                // Yielding lets the dispatcher render the refresh that just began before the
                // heavier work. Another change may arrive during the yield, hence the IsCurrent
                // check.
                await Dispatcher.Yield(DispatcherPriority.Render);
                _layoutRefreshHandlerStageForSmoke = $"after-yield:{request.RequestId}";
                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                // A cached scene for this layer set may be shown at once while the live load below
                // runs.
                SpatialCore.TryPresentCachedLayoutScene(request.RequestId, _visibleActivations);
                _layoutRefreshHandlerStageForSmoke = $"after-cache:{request.RequestId}";
            }

            // With the preview closed, nothing is loaded; only the checked count is reported.
            if (!IsPreviewOpen)
            {
                TxtStatusBar.Text = _visibleActivations.Count == 0 ? "未显示图层" : $"已勾选 {_visibleActivations.Count:N0} 个图层";
                return;
            }

            try
            {
                _layoutRefreshHandlerStageForSmoke = $"load:{request.RequestId}";
                await LoadVisibleLayersIntoPreviewAsync(request);
                _layoutRefreshHandlerStageForSmoke = $"loaded:{request.RequestId}";
                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                if (layoutRefresh)
                {
                    // The layout map is made available before the sync, which then brings the
                    // layout page up to date with the new content.
                    SpatialCore.SetLayoutSessionMapAvailable(true);
                    bool synchronized = await SpatialCore.SynchronizeLayoutAfterSceneContentChangeAsync(request.RequestId, request.Token);
                    if (!synchronized && _previewRequestGate.IsCurrent(request))
                    {
                        SpatialCore.FailLayoutSceneRefresh(request.RequestId);
                    }

                    _layoutRefreshHandlerStageForSmoke = $"sync-complete:{request.RequestId}:{synchronized}";
                }
            }
            catch (OperationCanceledException)
            {
                if (_previewRequestGate.IsCurrent(request))
                {
                    SpatialCore.FailLayoutSceneRefresh(request.RequestId);
                }

                throw;
            }
            catch
            {
                if (_previewRequestGate.IsCurrent(request))
                {
                    SpatialCore.FailLayoutSceneRefresh(request.RequestId);
                }

                throw;
            }
        }

        /// <summary>
        /// Begins a new request, so calling this cancels whatever preview work was running.
        /// </summary>
        private Task LoadVisibleLayersIntoPreviewAsync()
        {
            return LoadVisibleLayersIntoPreviewAsync(_previewRequestGate.Begin("visible-layers-load-standalone"));
        }

        /// <summary>
        /// With no layers, a prompt message is shown and counted as loaded. One layer uses the
        /// single-activation load; several use the batch load. Everything after each await is
        /// skipped once the request is superseded.
        /// </summary>
        private async Task LoadVisibleLayersIntoPreviewAsync(PreviewRequest request)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            if (_visibleActivations.Count == 0)
            {
                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                SpatialCore.ShowMessage("请在左侧勾选要显示的图层。", false);
                _previewLoaded = true;
                await SyncFeaturePropertiesPaneAsync(request);
                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                TxtStatusBar.Text = "未显示图层";
                return;
            }

            if (_visibleActivations.Count == 1)
            {
                await SpatialCore.LoadActivationAsync(_visibleActivations[0], true, request.Token);
            }
            else
            {
                await SpatialCore.LoadActivationsAsync(_visibleActivations, true, request.Token);
            }

            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            _previewLoaded = true;
            await SyncFeaturePropertiesPaneAsync(request);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            TxtStatusBar.Text = _visibleActivations.Count == 1
                ? "已显示 " + _visibleActivations[0].LayerName
                : $"已显示 {_visibleActivations.Count:N0} 个图层";
            DiagnosticsLog.Perf($"空间预览加载完成：layers={_visibleActivations.Count:N0}, elapsed={stopwatch.ElapsedMilliseconds:N0}ms");
        }

        /// <summary>
        /// Layout mode captures the current request so it does not cancel a layout refresh; spatial
        /// mode starts a new one that supersedes earlier work.
        /// </summary>
        private static PreviewRequest ResolveLayerActivationPreviewRequest(PreviewRequestCoordinator coordinator, bool layoutModeActive)
        {
            if (!layoutModeActive)
            {
                return coordinator.Begin("unspecified");
            }

            return coordinator.CaptureCurrent();
        }

        /// <summary>
        /// Kept as a separate method so the gate smoke check can assert that a scene-restore open
        /// never publishes a default preview.
        /// </summary>
        private static bool ShouldPublishDefaultPreviewAfterDataSourceOpen(bool bindLayoutDataSource)
        {
            return bindLayoutDataSource;
        }

        /// <summary>
        /// Checks that a layout-mode activation keeps the current request, that a spatial
        /// activation cancels it, that a scene request survives an unbound open, and that a bound
        /// open does publish a default preview.
        /// </summary>
        internal static bool RunVisiblePreviewRequestGateSmoke()
        {
            using (var coordinator = new PreviewRequestCoordinator())
            {
                PreviewRequest first = coordinator.Begin("unspecified");
                PreviewRequest layoutRequest = ResolveLayerActivationPreviewRequest(coordinator, true);
                bool layoutKeepsCurrent = coordinator.IsCurrent(first)
                    && layoutRequest.RequestId == first.RequestId
                    && !first.Token.IsCancellationRequested;

                PreviewRequest previewRequest = ResolveLayerActivationPreviewRequest(coordinator, false);
                bool previewSupersedes = first.Token.IsCancellationRequested && coordinator.IsCurrent(previewRequest);

                PreviewRequest sceneRequest = coordinator.Begin("layout-scene-restore-smoke");
                if (ShouldPublishDefaultPreviewAfterDataSourceOpen(false))
                {
                    coordinator.Begin("unexpected-default-preview-smoke");
                }

                bool sceneKept = coordinator.IsCurrent(sceneRequest) && !sceneRequest.Token.IsCancellationRequested;
                bool defaultPublished = ShouldPublishDefaultPreviewAfterDataSourceOpen(true);
                // Non-short-circuit & evaluates every check, including the coordinator's own
                // generation smoke.
                return PreviewRequestCoordinator.RunGenerationSmoke() & layoutKeepsCurrent & previewSupersedes & sceneKept & defaultPublished;
            }
        }

        internal static async Task<bool> RunPreviewRequestCrossTimingSmokeAsync()
        {
            return await PreviewRequestCoordinator.RunCrossTimingSmokeAsync();
        }

        private void RunPreviewEventAsync(string context, Func<Task> operation)
        {
            RunUiEventAsync("主窗口预览操作", context, operation);
        }

        private void RunUiEventAsync(string context, Func<Task> operation)
        {
            RunUiEventAsync("主窗口操作", context, operation);
        }

        /// <summary>
        /// Async void is needed for event handlers. Every exception is caught and logged here, so a
        /// failed action never reaches the dispatcher. Cancellation is logged as a perf entry, not
        /// as an error.
        /// </summary>
        private async void RunUiEventAsync(string category, string context, Func<Task> operation)
        {
            try
            {
                await operation();
            }
            catch (OperationCanceledException)
            {
                DiagnosticsLog.Perf(category + "已取消：" + context);
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Error($"{category}失败：{context} - {ex.Message}");
            }
        }

        private void NavigationCore_LayerZoomRequested(object sender, LayerActivationEventArgs e)
        {
            RunPreviewEventAsync("单图层缩放", () => HandleLayerZoomRequestedAsync(e));
        }

        /// <summary>
        /// Only layers currently shown can be zoomed to. The preview is opened or reloaded first,
        /// and the layout follows the map only when the zoom succeeded.
        /// </summary>
        private async Task HandleLayerZoomRequestedAsync(LayerActivationEventArgs e)
        {
            PreviewRequest request = _previewRequestGate.Begin("layer-zoom");
            if (!IsVisibleLayer(e))
            {
                TxtStatusBar.Text = "图层未显示";
                return;
            }

            if (!IsPreviewOpen)
            {
                await ExpandPreviewPanelAsync(request);
            }
            else if (!_previewLoaded)
            {
                await LoadVisibleLayersIntoPreviewAsync(request);
            }

            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            bool zoomed = await SpatialCore.ZoomToLayerAsync(e);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            if (zoomed)
            {
                await SpatialCore.SynchronizeLayoutAfterMapNavigationAsync(request.Token);
            }

            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            await SyncFeaturePropertiesPaneAsync(request);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            TxtStatusBar.Text = zoomed ? "已缩放至 " + e.LayerName : "无法缩放至 " + e.LayerName;
        }

        private static string BuildLayerActivationIdentity(LayerActivationEventArgs e)
        {
            return LayerActivationIdentity.BuildPhysical(e);
        }

        /// <summary>
        /// Matches on the physical identity string, ignoring case, so two tree nodes for the same
        /// layer count as one.
        /// </summary>
        private bool IsVisibleLayer(LayerActivationEventArgs target)
        {
            return _visibleActivations.Any(visible =>
                string.Equals(BuildLayerActivationIdentity(visible), BuildLayerActivationIdentity(target), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null lists are treated as empty. The result keeps the selected order, drops layers that
        /// are not visible, and keeps only the first of each identity. With selected {A, hidden}
        /// and visible {A, B} the result is [A].
        /// </summary>
        internal static IReadOnlyList<LayerActivationEventArgs> FilterVisibleZoomTargets(IReadOnlyList<LayerActivationEventArgs> selected, IReadOnlyList<LayerActivationEventArgs> visible)
        {
            HashSet<string> visibleIds = (visible ?? Array.Empty<LayerActivationEventArgs>())
                .Select(BuildLayerActivationIdentity)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return (selected ?? Array.Empty<LayerActivationEventArgs>())
                .Where(target => visibleIds.Contains(BuildLayerActivationIdentity(target)))
                .GroupBy(BuildLayerActivationIdentity, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
        }

        internal static BatchZoomVisibilityIsolationSmokeResult RunBatchZoomVisibilityIsolationSmoke()
        {
            // Three point layers in one shapefile, told apart by index and stable id so their
            // physical identities differ.
            var visibleA = new LayerActivationEventArgs("C:\\smoke\\visibility.shp", 0, "visible-a", "point", PreviewerGeometryKind.Point, 1L, (string)null, DataSourceKind.Shapefile, (string)null, (LayerMetadataDescriptor)null, (LayerCapabilityDescriptor)null, null, "visible-a", (LayerCatalogDescriptor)null);
            var visibleB = new LayerActivationEventArgs("C:\\smoke\\visibility.shp", 1, "visible-b", "point", PreviewerGeometryKind.Point, 1L, (string)null, DataSourceKind.Shapefile, (string)null, (LayerMetadataDescriptor)null, (LayerCapabilityDescriptor)null, null, "visible-b", (LayerCatalogDescriptor)null);
            var hidden = new LayerActivationEventArgs("C:\\smoke\\visibility.shp", 2, "hidden", "point", PreviewerGeometryKind.Point, 1L, (string)null, DataSourceKind.Shapefile, (string)null, (LayerMetadataDescriptor)null, (LayerCapabilityDescriptor)null, null, "hidden", (LayerCatalogDescriptor)null);
            LayerActivationEventArgs[] selected = { visibleA, hidden };
            LayerActivationEventArgs[] visible = { visibleA, visibleB };

            IReadOnlyList<LayerActivationEventArgs> targets = FilterVisibleZoomTargets(selected, visible);
            bool hiddenRejected = targets.All(target =>
                !string.Equals(BuildLayerActivationIdentity(target), BuildLayerActivationIdentity(hidden), StringComparison.OrdinalIgnoreCase));
            bool onlyVisibleSelected = targets.Count == 1
                && string.Equals(BuildLayerActivationIdentity(targets[0]), BuildLayerActivationIdentity(visibleA), StringComparison.OrdinalIgnoreCase);
            // The visible list must not be changed by filtering; B stays in place even though it
            // was not selected.
            bool unselectedPreserved = visible.Length == 2 && ReferenceEquals(visible[1], visibleB);
            return new BatchZoomVisibilityIsolationSmokeResult(
                onlyVisibleSelected & hiddenRejected & unselectedPreserved,
                selected.Length,
                visible.Length,
                targets.Count,
                hiddenRejected,
                unselectedPreserved);
        }

        /// <summary>
        /// Pane state is read from visibility instead of separate flags, so it cannot drift from
        /// what is on screen.
        /// </summary>
        private bool IsPreviewOpen => PreviewPanel.Visibility == Visibility.Visible;

        private bool IsRightInspectorOpen => FeaturePanel.Visibility == Visibility.Visible;

        private bool IsFeaturePanelOpen => IsRightInspectorOpen && FeatureCore.Visibility == Visibility.Visible;

        private bool IsLayoutInspectorOpen => IsRightInspectorOpen && LayoutInspectorHost.Visibility == Visibility.Visible;

        private void SpatialCore_SpatialSelectionChanged(object sender, SpatialSelectionChangedEventArgs e)
        {
            RunPreviewEventAsync("空间选择属性同步", () => HandleSpatialSelectionChangedAsync(e));
        }

        /// <summary>
        /// Captures the current request, so a click on the map does not cancel a load in progress.
        /// Exactly one feature is also selected in any open attribute tables; an empty selection
        /// leaves the status text as it was.
        /// </summary>
        private async Task HandleSpatialSelectionChangedAsync(SpatialSelectionChangedEventArgs e)
        {
            PreviewRequest request = _previewRequestGate.CaptureCurrent();
            _currentSpatialSelection = e;
            if (e.Activation != null && e.Oids.Count == 1)
            {
                TxtStatusBar.Text = $"已选中 OBJECTID = {e.Oids[0]}";
                NavigationCore.SelectFeatureInOpenAttributeTables(new FeaturePickedEventArgs(e.Activation, e.Oids[0]));
            }
            else if (e.Oids.Count > 1)
            {
                TxtStatusBar.Text = $"已选中 {e.Oids.Count:N0} 个要素";
            }

            await SyncFeaturePropertiesPaneAsync(request);
        }

        private void NavigationCore_AttributeFeatureLocateRequested(object sender, FeaturePickedEventArgs e)
        {
            RunPreviewEventAsync("属性要素定位", () => HandleAttributeFeatureLocateRequestedAsync(e));
        }

        /// <summary>
        /// Opens the preview if needed and zooms to the feature. _previewLoaded follows the result,
        /// so a failed locate makes the next action reload.
        /// </summary>
        private async Task HandleAttributeFeatureLocateRequestedAsync(FeaturePickedEventArgs e)
        {
            PreviewRequest request = _previewRequestGate.Begin("attribute-feature-locate");
            if (!IsPreviewOpen)
            {
                await ExpandPreviewPanelAsync(request);
            }

            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            _lastActivation = e.Activation;
            bool located = await SpatialCore.ZoomToFeatureAsync(e.Activation, e.Oid);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            _previewLoaded = located;
            TxtStatusBar.Text = located ? $"已定位 OBJECTID/FID = {e.Oid}" : $"未找到 OBJECTID/FID = {e.Oid}";
        }

        private void SpatialCore_FeaturePropertiesToggleChanged(bool isEnabled)
        {
            // The right column is re-evaluated first; the pane content then loads asynchronously
            // under the current request.
            ApplyRightInspectorState(true);
            RunPreviewEventAsync("要素属性面板切换", () => SyncFeaturePropertiesPaneAsync(_previewRequestGate.CaptureCurrent()));
        }

        /// <summary>
        /// The feature pane exists only with the preview open, in spatial mode, with feature
        /// properties turned on; otherwise it is collapsed. When open, it shows a prompt until a
        /// layer feature is selected, then loads all selected object ids.
        /// </summary>
        private async Task SyncFeaturePropertiesPaneAsync(PreviewRequest request)
        {
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            if (!IsPreviewOpen || SpatialCore.IsLayoutModeActive || !SpatialCore.FeaturePropertiesEnabled)
            {
                if (IsFeaturePanelOpen)
                {
                    CollapseFeaturePanel();
                }

                return;
            }

            if (!IsFeaturePanelOpen)
            {
                ExpandFeaturePanel(true);
            }

            // A stored selection is used first; after a layer change it is null, so the map's
            // current snapshot is used instead.
            SpatialSelectionChangedEventArgs selection = _currentSpatialSelection ?? SpatialCore.GetSpatialSelectionSnapshot();
            if (selection.Activation == null || !selection.Activation.HasLayer || selection.Oids.Count == 0)
            {
                FeatureCore.ShowMessage("请在空间预览中选择一个要素。");
                return;
            }

            await FeatureCore.LoadSelectionAsync(selection.Activation, selection.Oids, request.Token);
        }

        /// <summary>
        /// Entering layout mode only updates the chrome; leaving it syncs the feature pane again.
        /// </summary>
        private Task HandleSpatialViewModeChangedAsync(bool layoutActive)
        {
            UpdateSpatialViewChrome();
            if (layoutActive)
            {
                return Task.CompletedTask;
            }

            return SyncFeaturePropertiesPaneAsync(_previewRequestGate.CaptureCurrent());
        }

        private void ApplyRightInspectorOwnership(bool layoutActive)
        {
            ApplyRightInspectorState(true);
        }

        /// <summary>
        /// The layout inspector takes priority when a layout record is active in layout mode;
        /// otherwise feature properties show if enabled; otherwise the column is closed. The
        /// current width is saved before any change.
        /// </summary>
        private void ApplyRightInspectorState(bool reflowWorkspace = true)
        {
            bool showLayoutInspector = IsPreviewOpen && SpatialCore.IsLayoutModeActive && SpatialCore.HasActiveLayoutRecord;
            bool showFeatureProperties = IsPreviewOpen && !showLayoutInspector && SpatialCore.FeaturePropertiesEnabled;
            bool featurePanelWasOpen = IsFeaturePanelOpen;
            // Widths of 1 px or less are not saved, so a collapsed column never replaces the width
            // saved earlier.
            if (FeatureColumn.ActualWidth > 1d)
            {
                _featureColumnWidth = FeatureColumn.ActualWidth;
            }

            if (showLayoutInspector)
            {
                FeatureCore.Visibility = Visibility.Collapsed;
                LayoutInspectorHost.Visibility = Visibility.Visible;
                NormalizeRightInspectorColumn(true);
            }
            else if (showFeatureProperties)
            {
                LayoutInspectorHost.Visibility = Visibility.Collapsed;
                FeatureCore.Visibility = Visibility.Visible;
                NormalizeRightInspectorColumn(true);
            }
            else
            {
                LayoutInspectorHost.Visibility = Visibility.Collapsed;
                FeatureCore.Visibility = Visibility.Collapsed;
                NormalizeRightInspectorColumn(false);
            }

            // The feature content is cleared only when the feature pane goes away, not when it
            // stays in view.
            if (featurePanelWasOpen && !showFeatureProperties)
            {
                FeatureCore.Clear();
            }

            // Repair passes false, because it calls ApplyFixedNavPreviewLayout itself afterwards.
            if (reflowWorkspace && IsPreviewOpen)
            {
                ApplyFixedNavPreviewLayout();
            }
        }

        private void NavigationCore_AttributeFeatureSelectionPreviewRequested(object sender, FeatureSelectionPreviewEventArgs e)
        {
            RunPreviewEventAsync("属性选择预览", () => HandleAttributeFeatureSelectionPreviewRequestedAsync(e));
        }

        private async Task HandleAttributeFeatureSelectionPreviewRequestedAsync(FeatureSelectionPreviewEventArgs e)
        {
            // The request begins before the empty check, so even an empty selection cancels
            // earlier preview work.
            PreviewRequest request = _previewRequestGate.Begin("attribute-selection-preview");
            if (e.Oids.Count == 0)
            {
                return;
            }

            if (!IsPreviewOpen)
            {
                await ExpandPreviewPanelAsync(request);
            }

            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            _lastActivation = e.Activation;
            // After loading, the preview counts as showing this selection, and the feature pane is
            // synced to it.
            await SpatialCore.LoadLayerSelectionAsync(e.Activation, e.Oids, e.FocusedOid, false, e.FocusedOids, request.Token);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            _previewLoaded = true;
            await SyncFeaturePropertiesPaneAsync(request);
            if (!_previewRequestGate.IsCurrent(request))
            {
                return;
            }

            TxtStatusBar.Text = $"已在主视图预览 {e.Oids.Count:N0} 个选中要素";
        }

        /// <summary>
        /// Refused in layout mode, where the layout inspector owns the column. Otherwise the
        /// feature pane is shown, the preview is narrowed to make room, and a repair is queued.
        /// </summary>
        private void ExpandFeaturePanel(bool resizeWindow = true)
        {
            if (SpatialCore.IsLayoutModeActive)
            {
                return;
            }

            LayoutInspectorHost.Visibility = Visibility.Collapsed;
            FeatureCore.Visibility = Visibility.Visible;
            NormalizeRightInspectorColumn(true);
            ApplyFixedNavPreviewLayout();
            UpdateWindowMinWidth();
            ScheduleWindowStateLayoutRepair();
        }

        /// <summary>
        /// Returns early when the pane is not open. Otherwise its width is saved, the column is
        /// closed, the freed width goes back to the preview, and a repair is queued.
        /// </summary>
        private void CollapseFeaturePanel()
        {
            if (!IsFeaturePanelOpen)
            {
                return;
            }

            bool featurePanelWasOpen = IsFeaturePanelOpen;
            if (featurePanelWasOpen && FeatureColumn.ActualWidth > 1d)
            {
                _featureColumnWidth = FeatureColumn.ActualWidth;
            }

            NormalizeRightInspectorColumn(false);
            if (featurePanelWasOpen)
            {
                FeatureCore.Clear();
            }

            ApplyFixedNavPreviewLayout();
            UpdateWindowMinWidth();
            ScheduleWindowStateLayoutRepair();
        }

        /// <summary>
        /// Opening restores the remembered width raised to the 300 px minimum, so 250 becomes 300.
        /// Closing sets width and minimum to zero so the column takes no space.
        /// </summary>
        private void NormalizeRightInspectorColumn(bool visible)
        {
            if (visible)
            {
                FeaturePanel.Visibility = Visibility.Visible;
                FeatureSplitter.Visibility = Visibility.Visible;
                FeatureColumn.MinWidth = FeatureMinWidth;
                FeatureColumn.Width = new GridLength(Math.Max(FeatureMinWidth, _featureColumnWidth), GridUnitType.Pixel);
                return;
            }

            FeaturePanel.Visibility = Visibility.Collapsed;
            FeatureSplitter.Visibility = Visibility.Collapsed;
            FeatureColumn.MinWidth = 0d;
            FeatureColumn.Width = new GridLength(0d);
        }

        /// <summary>
        /// Closes the right column without reflowing the other columns; CollapsePreviewPanel resets
        /// those itself.
        /// </summary>
        private void CollapseRightInspector()
        {
            bool featurePanelWasOpen = IsFeaturePanelOpen;
            if (FeatureColumn.ActualWidth > 1d)
            {
                _featureColumnWidth = FeatureColumn.ActualWidth;
            }

            LayoutInspectorHost.Visibility = Visibility.Collapsed;
            FeatureCore.Visibility = Visibility.Collapsed;
            NormalizeRightInspectorColumn(false);
            if (featurePanelWasOpen)
            {
                FeatureCore.Clear();
            }
        }

        private void BtnOpenSpatialView_Click(object sender, RoutedEventArgs e)
        {
            RunPreviewEventAsync("打开空间视图", ExpandPreviewPanelAsync);
        }

        private void BtnCloseSpatialView_Click(object sender, RoutedEventArgs e)
        {
            // The preview closes only after any unsaved layout has been saved or discarded.
            if (SpatialCore.ResolveUnsavedLayoutBeforeExternalTransition())
            {
                CollapsePreviewPanel();
            }
        }

        private void BtnSpatialMode_Click(object sender, RoutedEventArgs e)
        {
            // If the user cancels the prompt, the chrome is refreshed so the toggle's own check
            // goes back to layout mode.
            if (!SpatialCore.ResolveUnsavedLayoutBeforeExternalTransition())
            {
                UpdateSpatialViewChrome();
                return;
            }

            SpatialCore.ActivatePreviewPage();
            UpdateSpatialViewChrome();
        }

        /// <summary>
        /// Entering layout mode needs no prompt, because nothing unsaved is left behind.
        /// </summary>
        private void BtnLayoutMode_Click(object sender, RoutedEventArgs e)
        {
            SpatialCore.ActivateLayoutPage();
            UpdateSpatialViewChrome();
        }

        /// <summary>
        /// The mode switch shows only with the preview open, and the open button only with it
        /// closed and a source loaded. Buttons are disabled while a load runs or no source is open.
        /// Neither mode is checked while the preview is closed.
        /// </summary>
        private void UpdateSpatialViewChrome()
        {
            bool hasDataSource = !string.IsNullOrWhiteSpace(_gdbPath);
            bool previewOpen = IsPreviewOpen;
            bool canInteract = hasDataSource && !_loadOperationActive;
            SpatialViewModeSegment.Visibility = previewOpen ? Visibility.Visible : Visibility.Collapsed;
            BtnOpenSpatialView.Visibility = !previewOpen && hasDataSource ? Visibility.Visible : Visibility.Collapsed;
            BtnOpenSpatialView.IsEnabled = canInteract;
            BtnCloseSpatialView.IsEnabled = canInteract;
            BtnSpatialMode.IsEnabled = canInteract;
            BtnLayoutMode.IsEnabled = canInteract;
            bool layoutActive = previewOpen && SpatialCore.IsLayoutModeActive;
            BtnSpatialMode.IsChecked = previewOpen && !layoutActive;
            BtnLayoutMode.IsChecked = layoutActive;
        }

        /// <summary>
        /// Only the exact string "layout" selects the layout page; any other stored value opens the
        /// spatial page. Nothing happens while the preview is closed.
        /// </summary>
        private void RestorePersistedSpatialViewMode(AppSettings settings)
        {
            if (!IsPreviewOpen)
            {
                return;
            }

            if (string.Equals(settings.MainSpatialViewMode, "layout", StringComparison.Ordinal))
            {
                SpatialCore.ActivateLayoutPage();
            }
            else
            {
                SpatialCore.ActivatePreviewPage();
            }

            UpdateSpatialViewChrome();
        }

        internal void PrepareLayoutChromeForSmoke(string storageRoot)
        {
            // Uses a sample geodatabase path under the given storage root as the source.
            PrepareLayoutChromeForSmoke(storageRoot, Path.Combine(storageRoot, "规划示例.gdb"));
        }

        internal void SuppressLoadedDataSourceOpenForSmoke()
        {
            // Smoke runs must not open the startup source or write window settings on close.
            _suppressLoadedDataSourceOpenForSmoke = true;
            _suppressSettingsSaveForSmoke = true;
        }

        internal void PrepareHomeForSmoke(bool showLayouts = false)
        {
            _suppressLoadedDataSourceOpenForSmoke = true;
            _suppressSettingsSaveForSmoke = true;
            _showRecentLayouts = showLayouts;
            ShowEmptyState();
            UpdateLayout();
        }

        /// <summary>
        /// Opens the preview by setting the columns directly instead of through
        /// ExpandPreviewPanelAsync, binds the layout source, and throws if no layout record is
        /// active afterwards.
        /// </summary>
        internal void PrepareLayoutChromeForSmoke(string storageRoot, string sourcePath)
        {
            _suppressSettingsSaveForSmoke = true;
            _gdbPath = GdbPathResolver.Resolve(sourcePath);
            _previewLoaded = true;
            string displayName = GetDataSourceDisplayName(_gdbPath);
            Title = displayName + " - " + ProductTitle;
            TxtWindowTitle.Text = displayName;
            TxtPathInfo.Text = _gdbPath;
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            NavColumn.MinWidth = BaseWindowMinWidth;
            NavColumn.Width = new GridLength(LegacyNavMinWidth, GridUnitType.Pixel);
            PreviewColumn.MinWidth = PreviewMinWidth;
            PreviewColumn.Width = new GridLength(900d, GridUnitType.Pixel);
            PreviewSplitterHost.Visibility = Visibility.Visible;
            PreviewPanel.Visibility = Visibility.Visible;
            BtnToggleNav.Visibility = Visibility.Visible;
            SpatialCore.PrepareLayoutForSmoke(storageRoot, _gdbPath);
            ApplyPrimaryDataSource(_gdbPath);
            if (!SpatialCore.HasActiveLayoutRecord)
            {
                throw new InvalidOperationException("layout preparation lost active record: " + SpatialCore.LayoutSessionDiagnosticForSmoke);
            }

            SpatialCore.SetLayoutSessionMapAvailable(true);
            UpdateSpatialViewChrome();
            UpdateLayout();
        }

        internal void FlushPendingLayoutSaveForSmoke()
        {
            SpatialCore.FlushPendingLayoutSaveForSmoke();
        }

        /// <summary>
        /// Opens a source without the layout binding while a scene request is current. It passes
        /// only if the open succeeded, left that request current and uncancelled, and loaded
        /// exactly that one source. The dispatcher is pumped because the async open needs it to
        /// make progress.
        /// </summary>
        internal bool RunRealLayoutOwnedDataSourceOpenRequestGateSmoke(string sourcePath, TimeSpan timeout)
        {
            PreviewRequest sceneRequest = _previewRequestGate.Begin("layout-scene-real-open-smoke");
            Task<bool> openTask = OpenDataSourcesAsync(new[] { sourcePath }, true, false);
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!openTask.IsCompleted && stopwatch.Elapsed < timeout)
            {
                PumpDispatcherOnce();
            }

            // The task has completed at this point, so GetResult returns its value without
            // blocking.
            if (!openTask.IsCompleted || !openTask.GetAwaiter().GetResult())
            {
                return false;
            }

            IReadOnlyList<string> loadedSources = NavigationCore.GetLoadedDataSourcePaths();
            return _previewRequestGate.IsCurrent(sceneRequest)
                && !sceneRequest.Token.IsCancellationRequested
                && loadedSources.Count == 1
                && LayoutSourceReferenceStore.PathsEqual(loadedSources[0], sourcePath);
        }

        /// <summary>
        /// The nested frame exits from a ContextIdle callback, so all queued work of higher
        /// priority runs before this returns.
        /// </summary>
        private void PumpDispatcherOnce()
        {
            var frame = new DispatcherFrame();
            Dispatcher.BeginInvoke(new Action(() => frame.Continue = false), DispatcherPriority.ContextIdle);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Describes the required layout chrome: preview open, layout mode checked, the layout
        /// inspector in the right column at least FeatureMinWidth wide, and the layout bound to the
        /// current primary path.
        /// </summary>
        internal bool LayoutChromeContractPassedForSmoke =>
            IsPreviewOpen
            && SpatialViewModeSegment.Visibility == Visibility.Visible
            && BtnOpenSpatialView.Visibility == Visibility.Collapsed
            && IsLayoutInspectorOpen
            && FeatureCore.Visibility == Visibility.Collapsed
            && FeatureSplitter.Visibility == Visibility.Visible
            && FeatureColumn.MinWidth == FeatureMinWidth
            && FeatureColumn.Width.Value >= FeatureMinWidth
            && SpatialCore.IsLayoutInspectorHostedBy(LayoutInspectorHost)
            && BtnSpatialMode.IsChecked != true
            && BtnLayoutMode.IsChecked == true
            && SpatialCore.IsLayoutModeActive
            && SpatialCore.LayoutDataSourceWasBoundByHostForSmoke
            && SpatialCore.LayoutDataSourceMatchesForSmoke(_gdbPath)
            && SpatialCore.LayoutModeContractPassedForSmoke;

        /// <summary>
        /// Saves the three recent-list flags and restores them in finally, so the check leaves the
        /// home page as it was. The grid must have no column definitions and two rows, matching the
        /// markup.
        /// </summary>
        internal bool RunHomeRecentModeSwitchContractForSmoke()
        {
            bool previousShowLayouts = _showRecentLayouts;
            bool previousPinnedRecentOnly = _showPinnedRecentOnly;
            bool previousPinnedLayoutsOnly = _showPinnedLayoutsOnly;
            try
            {
                _showPinnedRecentOnly = false;
                _showRecentLayouts = false;
                ApplyRecentModeSelection();
                bool previewModePassed = BtnRecentPreviewMode.IsChecked == true
                    && BtnRecentLayoutMode.IsChecked != true
                    && RecentPreviewPanel.Visibility == Visibility.Visible
                    && RecentLayoutPanel.Visibility == Visibility.Collapsed
                    && BtnPinnedRecentFilter.Visibility == Visibility.Visible
                    && BtnClearRecent.Visibility == Visibility.Visible;

                _showPinnedLayoutsOnly = true;
                _showRecentLayouts = true;
                ApplyRecentModeSelection();
                bool layoutModePassed = BtnRecentPreviewMode.IsChecked != true
                    && BtnRecentLayoutMode.IsChecked == true
                    && RecentPreviewPanel.Visibility == Visibility.Collapsed
                    && RecentLayoutPanel.Visibility == Visibility.Visible
                    && BtnPinnedRecentFilter.Visibility == Visibility.Visible
                    && BtnPinnedRecentFilter.IsChecked == true
                    && BtnClearRecent.Visibility == Visibility.Collapsed;

                bool gridPassed = RecentColumnsGrid.ColumnDefinitions.Count == 0 && RecentColumnsGrid.RowDefinitions.Count == 2;
                return gridPassed & previewModePassed & layoutModePassed
                    && FindResource("LayoutSnapshotAccentBrush") is SolidColorBrush accentBrush
                    && accentBrush.Color.R == 0
                    && accentBrush.Color.G == 99
                    && accentBrush.Color.B == 209;
            }
            finally
            {
                _showRecentLayouts = previousShowLayouts;
                _showPinnedRecentOnly = previousPinnedRecentOnly;
                _showPinnedLayoutsOnly = previousPinnedLayoutsOnly;
                ApplyRecentModeSelection();
            }
        }

        /// <summary>
        /// A path that differs only in letter case must count as pinned; a different project must
        /// not.
        /// </summary>
        internal static bool RunPinnedLayoutProjectFilterContractForSmoke()
        {
            var layout = new LayoutRecordInfoV1 { SourcePath = "C:\\Data\\Pinned.gdb" };
            return IsLayoutFromPinnedProject(layout, new[] { "c:\\data\\PINNED.gdb" })
                && !IsLayoutFromPinnedProject(layout, new[] { "C:\\Data\\Other.gdb" });
        }

        /// <summary>
        /// Switching between the project list and the layout list must not move or resize the home
        /// content by more than half a pixel.
        /// </summary>
        internal bool RunHomeRecentWidthStabilityContractForSmoke()
        {
            bool previousShowLayouts = _showRecentLayouts;
            try
            {
                _showRecentLayouts = false;
                ApplyRecentModeSelection();
                UpdateLayout();
                double previewWidth = EmptyStateContent.ActualWidth;
                double previewLeft = EmptyStateContent.TranslatePoint(new Point(0d, 0d), EmptyStatePanel).X;

                _showRecentLayouts = true;
                ApplyRecentModeSelection();
                UpdateLayout();
                double layoutWidth = EmptyStateContent.ActualWidth;
                double layoutLeft = EmptyStateContent.TranslatePoint(new Point(0d, 0d), EmptyStatePanel).X;

                HomeRecentWidthDiagnosticForSmoke =
                    $"preview={previewWidth:0.###}@{previewLeft:0.###}, " +
                    $"layout={layoutWidth:0.###}@{layoutLeft:0.###}";
                return previewWidth > 0d
                    && Math.Abs(previewWidth - layoutWidth) <= 0.5
                    && Math.Abs(previewLeft - layoutLeft) <= 0.5;
            }
            finally
            {
                _showRecentLayouts = previousShowLayouts;
                ApplyRecentModeSelection();
                UpdateLayout();
            }
        }

        /// <summary>
        /// Checks spatial and layout modes in turn, including a collapsed right column repaired in
        /// layout mode, feature properties switched off and on, and repeated mode switches. It
        /// expects the window width and feature width to come back each time, and throws with every
        /// result if any check fails.
        /// </summary>
        internal bool RunSpatialLayoutToggleContractForSmoke()
        {
            SpatialCore.ActivatePreviewPage();
            UpdateSpatialViewChrome();
            ExpandFeaturePanel(false);
            UpdateLayout();
            double windowWidth = Width;
            double featureWidth = FeatureColumn.ActualWidth;

            bool previewPassed = IsPreviewOpen
                && SpatialViewModeSegment.Visibility == Visibility.Visible
                && BtnSpatialMode.IsChecked == true
                && BtnLayoutMode.IsChecked != true
                && !SpatialCore.IsLayoutModeActive
                && FeaturePanel.Visibility == Visibility.Visible
                && FeatureCore.Visibility == Visibility.Visible
                && LayoutInspectorHost.Visibility == Visibility.Collapsed
                && FeatureSplitter.Visibility == Visibility.Visible
                && FeatureColumn.Width.Value >= FeatureMinWidth
                && SpatialCore.PreviewHeaderContractPassedForSmoke;

            SpatialCore.ActivateLayoutPage();
            UpdateSpatialViewChrome();
            UpdateLayout();
            bool layoutPassed = BtnSpatialMode.IsChecked != true
                && BtnLayoutMode.IsChecked == true
                && SpatialCore.IsLayoutModeActive
                && IsLayoutInspectorOpen
                && FeatureCore.Visibility == Visibility.Collapsed
                && FeatureSplitter.Visibility == Visibility.Visible
                && FeatureColumn.MinWidth == FeatureMinWidth
                && FeatureColumn.Width.Value >= FeatureMinWidth;

            // Simulates the right column being collapsed from outside; RepairWindowStateLayout
            // must open it again with the layout inspector.
            FeaturePanel.Visibility = Visibility.Collapsed;
            FeatureSplitter.Visibility = Visibility.Collapsed;
            FeatureColumn.MinWidth = 0d;
            FeatureColumn.Width = new GridLength(0d);
            RepairWindowStateLayout();
            UpdateLayout();
            bool fullscreenPassed = SpatialCore.IsLayoutModeActive
                && IsLayoutInspectorOpen
                && FeatureCore.Visibility == Visibility.Collapsed
                && FeatureSplitter.Visibility == Visibility.Visible
                && FeatureColumn.MinWidth == FeatureMinWidth
                && FeatureColumn.Width.Value >= FeatureMinWidth
                && FeatureColumn.ActualWidth >= FeatureMinWidth;

            SpatialCore.ActivatePreviewPage();
            UpdateSpatialViewChrome();
            UpdateLayout();
            bool firstReturnPassed = !SpatialCore.IsLayoutModeActive
                && IsFeaturePanelOpen
                && !IsLayoutInspectorOpen
                && Math.Abs(Width - windowWidth) < 0.1
                && Math.Abs(FeatureColumn.ActualWidth - featureWidth) < 0.1;

            SpatialCore.ActivateLayoutPage();
            SpatialCore.ActivatePreviewPage();
            UpdateSpatialViewChrome();
            UpdateLayout();
            bool repeatedPassed = !SpatialCore.IsLayoutModeActive
                && IsFeaturePanelOpen
                && Math.Abs(Width - windowWidth) < 0.1
                && Math.Abs(FeatureColumn.ActualWidth - featureWidth) < 0.1;

            // The preview width is noted before feature properties are turned off, because the
            // freed width must go to the preview.
            double previewWidth = PreviewColumn.ActualWidth;
            SpatialCore.SetFeaturePropertiesEnabledForSmoke(false);
            UpdateLayout();
            bool featureOffPassed = !SpatialCore.IsLayoutModeActive
                && !IsRightInspectorOpen
                && FeatureSplitter.Visibility == Visibility.Collapsed
                && FeatureColumn.Width.Value == 0d
                && FeatureColumn.ActualWidth < 1d
                && PreviewColumn.ActualWidth > previewWidth
                && Math.Abs(Width - windowWidth) < 0.1;

            SpatialCore.ActivateLayoutPage();
            UpdateSpatialViewChrome();
            UpdateLayout();
            bool layoutAfterOffPassed = SpatialCore.IsLayoutModeActive
                && IsLayoutInspectorOpen
                && FeatureSplitter.Visibility == Visibility.Visible
                && FeatureColumn.ActualWidth >= FeatureMinWidth
                && Math.Abs(Width - windowWidth) < 0.1;

            SpatialCore.ActivatePreviewPage();
            UpdateSpatialViewChrome();
            UpdateLayout();
            bool previewAgainPassed = !SpatialCore.IsLayoutModeActive
                && !IsRightInspectorOpen
                && FeatureColumn.ActualWidth < 1d
                && Math.Abs(Width - windowWidth) < 0.1;

            SpatialCore.SetFeaturePropertiesEnabledForSmoke(true);
            UpdateLayout();
            bool reopenPassed = IsFeaturePanelOpen
                && !IsLayoutInspectorOpen
                && FeatureColumn.ActualWidth >= FeatureMinWidth
                && Math.Abs(Width - windowWidth) < 0.1;

            SpatialCore.ActivateLayoutPage();
            UpdateSpatialViewChrome();
            UpdateLayout();
            bool entryPassed = SpatialCore.RunLayoutEntrySynchronizationContractForSmoke();
            bool sessionPassed = SpatialCore.RunLayoutSessionAvailabilityContractForSmoke();
            bool framePassed = SpatialCore.RunPresentedFrameWaitContractForSmoke();
            bool navigationPassed = SpatialCore.RunLayoutNavigationSynchronizationContractForSmoke();
            bool coordinateStatusPassed = SpatialCore.RunLayoutCoordinateStatusIsolationContractForSmoke();
            bool sourceSwitchOwnershipPassed = RunVisiblePreviewRequestGateSmoke();

            if (!(previewPassed & layoutPassed & fullscreenPassed & firstReturnPassed & repeatedPassed
                & featureOffPassed & layoutAfterOffPassed & previewAgainPassed & reopenPassed
                & entryPassed & sessionPassed & framePassed & navigationPassed & coordinateStatusPassed
                & sourceSwitchOwnershipPassed))
            {
                throw new InvalidOperationException(
                    $"spatial/layout contract failed: preview={previewPassed}, " +
                    $"layout={layoutPassed}, fullscreen={fullscreenPassed}, " +
                    $"firstReturn={firstReturnPassed}, repeated={repeatedPassed}, " +
                    $"featureOff={featureOffPassed}, layoutAfterOff={layoutAfterOffPassed}, " +
                    $"previewAgain={previewAgainPassed}, reopen={reopenPassed}, " +
                    $"entry={entryPassed}, session={sessionPassed}, " +
                    $"frame={framePassed}, navigation={navigationPassed}, " +
                    $"coordinateStatus={coordinateStatusPassed}, " +
                    $"sourceSwitchOwnership={sourceSwitchOwnershipPassed}");
            }

            return true;
        }

        internal bool RunSpatialViewModeRestoreContractForSmoke()
        {
            // A fresh settings object is used, so the stored settings are not changed by the
            // check.
            var settings = new AppSettings();
            settings.SetMainSpatialViewState(true, true);
            RestorePersistedSpatialViewMode(settings);
            UpdateLayout();
            bool layoutRestored = IsPreviewOpen
                && SpatialCore.IsLayoutModeActive
                && BtnLayoutMode.IsChecked == true
                && BtnSpatialMode.IsChecked != true;

            settings.SetMainSpatialViewState(true, false);
            RestorePersistedSpatialViewMode(settings);
            UpdateLayout();
            bool previewRestored = IsPreviewOpen
                && !SpatialCore.IsLayoutModeActive
                && BtnSpatialMode.IsChecked == true
                && BtnLayoutMode.IsChecked != true;

            return layoutRestored & previewRestored;
        }

        internal bool RunLayoutCaptureContractForSmoke()
        {
            return SpatialCore.RunLayoutCaptureContractForSmoke();
        }

        /// <summary>
        /// Builds one existing and one missing geodatabase, with the existing one listed twice, and
        /// checks deduplication, layer filtering, case-insensitive layer matching and the prompt
        /// text.
        /// </summary>
        internal bool RunPartialLayoutSourceRestoreContractForSmoke(string root)
        {
            string availablePath = Path.Combine(root, "available.gdb");
            string missingPath = Path.Combine(root, "missing.gdb");
            // Only the available path is created on disk; the missing one must stay absent.
            Directory.CreateDirectory(availablePath);

            (IReadOnlyList<string> availableSources, IReadOnlyList<string> missingSources) =
                ResolveLayoutSourceAvailability(new[] { availablePath, missingPath, availablePath });
            LayoutSceneLayerState[] availableLayers = FilterAvailableLayoutLayers(
                new[]
                {
                    new LayoutSceneLayerState(availablePath, "available-ref", "available-layer", "可用图层", "FileGdb", string.Empty),
                    new LayoutSceneLayerState(missingPath, "missing-ref", "missing-layer", "缺失图层", "FileGdb", string.Empty)
                },
                availableSources);
            // Path and stable id are upper-cased here so the match must not depend on case.
            var restoredLayer = new LayerActivationEventArgs(availablePath.ToUpperInvariant(), 7, "可用图层", "polygon", PreviewerGeometryKind.Polygon, 1L, -1, (string)null, (string)null, (LayerMetadataDescriptor)null, (LayerCapabilityDescriptor)null, null, "AVAILABLE-LAYER", (LayerCatalogDescriptor)null);
            bool restoredMatched = ReferenceEquals(FindRestoredLayoutLayer(availableLayers[0], new[] { restoredLayer }), restoredLayer);
            string message = BuildMissingLayoutSourcesMessage(missingSources, availableSources.Count);

            return (availableSources.Count == 1
                    && missingSources.Count == 1
                    && availableLayers.Length == 1
                    && availableLayers[0].StableLayerId == "available-layer")
                & restoredMatched
                && message.Contains(missingPath, StringComparison.OrdinalIgnoreCase)
                && message.Contains("其余 1 个数据库", StringComparison.Ordinal);
        }

        internal void SelectLayoutInspectorTabForSmoke(int index)
        {
            SpatialCore.SelectLayoutInspectorTabForSmoke(index);
        }

        internal bool SelectLayoutElementCategoryForSmoke(string elementId, string category)
        {
            return SpatialCore.SelectLayoutElementCategoryForSmoke(elementId, category);
        }

        internal bool RunLayoutMapFrameActivationContractForSmoke()
        {
            return SpatialCore.RunMapFrameActivationContractForSmoke();
        }

        internal bool BeginLayoutMapFrameActivationForSmoke()
        {
            return SpatialCore.BeginMapFrameActivationForSmoke();
        }

        internal void CompleteLayoutMapFrameActivationForSmoke()
        {
            SpatialCore.CompleteLayoutMapFrameActivation();
        }

        internal BitmapSource RenderLayoutPageForSmoke()
        {
            return SpatialCore.RenderLayoutPageForSmoke();
        }

        internal bool CloseSpatialViewContractForSmoke()
        {
            // Closes the preview directly, without the unsaved-layout prompt that the close button
            // shows.
            CollapsePreviewPanel();
            return !IsPreviewOpen
                && SpatialViewModeSegment.Visibility == Visibility.Collapsed
                && BtnOpenSpatialView.Visibility == Visibility.Visible
                && BtnOpenSpatialView.IsEnabled;
        }

        private void BtnSettingsIcon_Click(object sender, RoutedEventArgs e)
        {
            // Settings are pushed to number formatting and both panes only when the dialog returns
            // true.
            if (new SettingsCenterWindow { Owner = this }.ShowDialog() == true)
            {
                NumberDisplaySettings.Apply(AppSettings.Current.ShowThousandsSeparators);
                NavigationCore.ApplySettingsChanged();
                SpatialCore.ApplySettingsChanged();
                TxtStatusBar.Text = "设置已保存";
            }
        }

        internal void RefreshLegendCache()
        {
            NavigationCore.ApplySettingsChanged();
        }

        /// <summary>
        /// An empty list while a primary exists is ignored unless the removal was approved, so a
        /// declined removal keeps all state. An approved or source-less removal resets the shared
        /// state and shows the home page. A non-empty list that no longer contains the primary
        /// makes its first path primary.
        /// </summary>
        private void NavigationCore_DataSourcesChanged(object sender, IReadOnlyList<string> paths)
        {
            if (paths.Count == 0)
            {
                if (!_primaryDataSourceRemovalApproved && !string.IsNullOrWhiteSpace(_gdbPath))
                {
                    return;
                }

                _primaryDataSourceRemovalApproved = false;
                _gdbPath = null;
                _lastActivation = null;
                _visibleActivations = Array.Empty<LayerActivationEventArgs>();
                _previewLoaded = false;
                _currentSpatialSelection = null;
                SpatialCore.SetLayoutDataSource(null);
                if (IsPreviewOpen)
                {
                    CollapsePreviewPanel();
                }
                else if (IsFeaturePanelOpen)
                {
                    CollapseFeaturePanel();
                }

                ShowEmptyState();
                return;
            }

            _primaryDataSourceRemovalApproved = false;
            // Paths on both sides are resolved and compared ignoring case, so differently written
            // paths still match the primary.
            string current = GdbPathResolver.Resolve(_gdbPath ?? string.Empty);
            if (string.IsNullOrWhiteSpace(current)
                || !paths.Any(path => string.Equals(GdbPathResolver.Resolve(path), current, StringComparison.OrdinalIgnoreCase)))
            {
                ApplyPrimaryDataSource(paths[0]);
            }
        }

        /// <summary>
        /// Returns whether the tree may remove these sources. The unsaved-layout prompt appears
        /// only when the primary source is among them, and its answer is stored for
        /// NavigationCore_DataSourcesChanged.
        /// </summary>
        private bool NavigationCore_DataSourcesRemoving(IReadOnlyList<string> paths)
        {
            if (string.IsNullOrWhiteSpace(_gdbPath))
            {
                return true;
            }

            string current = GdbPathResolver.Resolve(_gdbPath);
            if (!paths.Any(path => string.Equals(GdbPathResolver.Resolve(path), current, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            bool approved = SpatialCore.ResolveUnsavedLayoutBeforeExternalTransition();
            _primaryDataSourceRemovalApproved = approved;
            return approved;
        }

        private void MainWindow_DragOver(object sender, DragEventArgs e)
        {
            // Every dropped path is checked on each DragOver, so only drags with at least one
            // supported source show Copy and the highlight.
            bool hasDataSources = GetDroppedDataSources(e).Count > 0;
            e.Effects = hasDataSources ? DragDropEffects.Copy : DragDropEffects.None;
            SetEmptyDropTargetActive(hasDataSources);
            // Marked handled so the copy effect set here is the one the drag uses.
            e.Handled = true;
        }

        private void MainWindow_DragLeave(object sender, DragEventArgs e)
        {
            SetEmptyDropTargetActive(false);
        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            IReadOnlyList<string> paths = GetDroppedDataSources(e);
            if (paths.Count == 0)
            {
                SetEmptyDropTargetActive(false);
                return;
            }

            RunUiEventAsync("拖放打开数据源", () => OpenDroppedDataSourcesAsync(paths));
        }

        /// <summary>
        /// Dropping onto the home page replaces; dropping onto an open window appends. The
        /// highlight is cleared in finally, whatever the outcome.
        /// </summary>
        private async Task OpenDroppedDataSourcesAsync(IReadOnlyList<string> paths)
        {
            try
            {
                await OpenDataSourcesAsync(paths, string.IsNullOrWhiteSpace(_gdbPath), true);
            }
            finally
            {
                SetEmptyDropTargetActive(false);
            }
        }

        private void SetEmptyDropTargetActive(bool isActive)
        {
            // Guards against being called before the named elements exist.
            if (EmptyDropTarget == null || EmptyDropOutline == null)
            {
                return;
            }

            EmptyDropTarget.Background = (Brush)FindResource(isActive ? "SelectionBrush" : "SurfaceBrush");
            EmptyDropOutline.Stroke = (Brush)FindResource(isActive ? "AccentBrush" : "SelectionBorderBrush");
            TxtDropTargetTitle.Text = isActive ? "释放以打开数据源" : "拖拽 .gdb 或空间文件到这里";
            TxtDropTargetHint.Text = isActive ? "将使用同一加载流程打开" : "支持 FileGDB、Shapefile、Personal GDB";
        }

        /// <summary>
        /// Returns only supported paths, normalized and deduplicated ignoring case. Non-file drops
        /// and unsupported files give an empty list.
        /// </summary>
        private static IReadOnlyList<string> GetDroppedDataSources(DragEventArgs e)
        {
            var result = new List<string>();
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return result;
            }

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
            {
                return result;
            }

            foreach (string droppedPath in droppedPaths)
            {
                if (TryNormalizeDataSource(droppedPath, out string normalized))
                {
                    result.Add(normalized);
                }
            }

            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Accepts an existing directory ending in .gdb, or an existing file ending in .shp or
        /// .mdb; a folder like C:\x fails. On failure normalized is set to the empty string, which
        /// the callers filter out.
        /// </summary>
        private static bool TryNormalizeDataSource(string rawPath, out string normalized)
        {
            normalized = GdbPathResolver.Resolve(rawPath);
            if (Directory.Exists(normalized) && normalized.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (File.Exists(normalized)
                && (normalized.EndsWith(".shp", StringComparison.OrdinalIgnoreCase)
                    || normalized.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            normalized = string.Empty;
            return false;
        }

        private void ShowOpenFailure(string path)
        {
            MessageBox.Show(this, "无法打开此数据源：请选择 .gdb 文件夹、.shp 文件或 .mdb 文件。\n\n路径：\n" + path, "GDB Previewer - 打开失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Ignored while the preview is closed. Before collapsing, the current navigation width is
        /// saved so expanding returns to it; the map is refreshed because its host width changed.
        /// </summary>
        private void BtnToggleNav_Click(object sender, RoutedEventArgs e)
        {
            if (!IsPreviewOpen)
            {
                return;
            }

            if (_navPanelCollapsed)
            {
                _navPanelCollapsed = false;
            }
            else
            {
                if (NavColumn.ActualWidth > 1d)
                {
                    _navColumnWidth = Math.Max(0d, NavColumn.ActualWidth);
                }

                _navPanelCollapsed = true;
            }

            ApplyFixedNavPreviewLayout();
            UpdateToggleNavButton();
            SpatialCore.RefreshAfterHostResize();
        }

        /// <summary>
        /// Begins its own request, which cancels any running preview work.
        /// </summary>
        private Task ExpandPreviewPanelAsync()
        {
            return ExpandPreviewPanelAsync(_previewRequestGate.Begin("expand-preview-standalone"));
        }

        /// <summary>
        /// No-op when already open. In Normal state the window grows by the preview width plus the
        /// splitter: a 500 px window with a 595 px preview becomes 1111 px, then is kept on screen.
        /// Content loads in order of priority: checked layers, else the last activation, else a
        /// prompt to check layers.
        /// </summary>
        private async Task ExpandPreviewPanelAsync(PreviewRequest request)
        {
            if (IsPreviewOpen)
            {
                return;
            }

            _navPanelCollapsed = false;
            NavColumn.MinWidth = NavMinWidth;
            NavColumn.Width = new GridLength(_navColumnWidth, GridUnitType.Pixel);
            PreviewColumn.MinWidth = PreviewMinWidth;
            double previewWidth = GetPreviewWidthForExpand();
            PreviewColumn.Width = new GridLength(previewWidth, GridUnitType.Pixel);
            PreviewSplitterHost.Visibility = Visibility.Visible;
            PreviewPanel.Visibility = Visibility.Visible;
            BtnToggleNav.Visibility = Visibility.Visible;
            UpdateToggleNavButton();
            UpdateSpatialViewChrome();
            UpdateWindowMinWidth();
            if (WindowState == WindowState.Normal)
            {
                double addedWidth = previewWidth + SplitterWidthPx;
                Width = Math.Max(MinWidth, Width + addedWidth);
                KeepWindowOnScreen();
            }

            ScheduleWindowStateLayoutRepair();
            if (!_previewLoaded && _visibleActivations.Count > 0)
            {
                await LoadVisibleLayersIntoPreviewAsync(request);
            }
            else if (!_previewLoaded && _lastActivation != null)
            {
                LayerActivationEventArgs activation = _lastActivation;
                await SpatialCore.LoadActivationAsync(activation, false, request.Token);
                if (!_previewRequestGate.IsCurrent(request))
                {
                    return;
                }

                _previewLoaded = true;
            }
            else if (!_previewLoaded)
            {
                SpatialCore.ShowMessage("请在左侧勾选要显示的图层。", false);
                _previewLoaded = true;
            }

            await SyncFeaturePropertiesPaneAsync(request);
        }

        private CancellationToken BeginLoadOperation(string stage, string source)
        {
            // A new load cancels the previous one and replaces its token source.
            _loadOperationCts?.Cancel();
            _loadOperationCts?.Dispose();
            _loadOperationCts = new CancellationTokenSource();
            _loadOperationActive = true;
            // Drop and the open-directory button stay disabled until EndLoadOperation, so no
            // second load can start from them.
            AllowDrop = false;
            BtnOpenDir.IsEnabled = false;
            BtnCancelLoad.IsEnabled = true;
            BtnCancelLoad.Content = "取消";
            LoadProgressBar.IsIndeterminate = true;
            LoadOverlay.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateSpatialViewChrome();
            UpdateLoadOperation(stage, source);
            DiagnosticsLog.Perf("加载操作开始：stage=" + stage + ", source=" + source);
            return _loadOperationCts.Token;
        }

        private void UpdateLoadOperation(string stage, string source = null)
        {
            // Stage updates are ignored outside a load, so late progress calls do not overwrite
            // the status bar.
            if (!_loadOperationActive)
            {
                return;
            }

            TxtLoadStage.Text = stage;
            TxtLoadSource.Text = source ?? string.Empty;
            TxtStatusBar.Text = stage + (string.IsNullOrWhiteSpace(source) ? "" : "：" + source);
        }

        private void EndLoadOperation()
        {
            // Safe to call twice; only the first call after a begin restores the UI.
            if (!_loadOperationActive)
            {
                return;
            }

            _loadOperationActive = false;
            LoadOverlay.Visibility = Visibility.Collapsed;
            BtnCancelLoad.IsEnabled = true;
            BtnCancelLoad.Content = "取消";
            BtnOpenDir.IsEnabled = !string.IsNullOrWhiteSpace(_gdbPath);
            AllowDrop = true;
            Mouse.OverrideCursor = null;
            _loadOperationCts?.Dispose();
            _loadOperationCts = null;
            UpdateSpatialViewChrome();
            DiagnosticsLog.Perf("加载操作结束。");
        }

        private void BtnCancelLoad_Click(object sender, RoutedEventArgs e)
        {
            // Only the active load can be cancelled. The button is disabled until the load ends
            // and EndLoadOperation re-enables it.
            if (!_loadOperationActive || _loadOperationCts == null)
            {
                return;
            }

            _loadOperationCts.Cancel();
            BtnCancelLoad.IsEnabled = false;
            BtnCancelLoad.Content = "正在取消";
            TxtLoadStage.Text = "正在取消";
            TxtStatusBar.Text = "正在取消加载。";
            DiagnosticsLog.Info("用户请求取消加载操作。");
        }

        private void CollapsePreviewPanel()
        {
            // Any layout map-frame activation is completed first, because the frame is about to be
            // hidden.
            SpatialCore.CompleteLayoutMapFrameActivation();
            if (IsRightInspectorOpen)
            {
                CollapseRightInspector();
            }

            // When the column has no measured width, the width it would open with is used, so the
            // window shrinks by the same amount it grew.
            double previewWidth = PreviewColumn.ActualWidth > 1d ? PreviewColumn.ActualWidth : GetPreviewWidthForExpand();
            if (WindowState == WindowState.Normal && PreviewColumn.ActualWidth > 1d)
            {
                _previewColumnWidth = PreviewColumn.ActualWidth;
            }

            PreviewPanel.Visibility = Visibility.Collapsed;
            PreviewSplitterHost.Visibility = Visibility.Collapsed;
            PreviewColumn.MinWidth = 0d;
            PreviewColumn.Width = new GridLength(0d);
            // With the preview gone, the navigation column fills the whole width as a star column.
            NavColumn.Width = new GridLength(1d, GridUnitType.Star);
            NavColumn.MinWidth = NavMinWidth;
            _navPanelCollapsed = false;
            BtnToggleNav.Visibility = Visibility.Collapsed;
            UpdateToggleNavButton();
            UpdateSpatialViewChrome();
            UpdateWindowMinWidth();
            if (WindowState == WindowState.Normal)
            {
                // For example, a 1111 px window with a 595 px preview shrinks by 611 to 500, never
                // below MinWidth.
                double removedWidth = previewWidth + SplitterWidthPx;
                Width = Math.Max(MinWidth, Width - removedWidth);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is cancelled if the user keeps an unsaved layout or pending attribute edits
            // open.
            if (!SpatialCore.ResolveUnsavedLayoutBeforeExternalTransition())
            {
                e.Cancel = true;
                return;
            }

            if (!FeatureCore.ResolvePendingEditsBeforeClose())
            {
                e.Cancel = true;
                return;
            }

            _previewRequestGate.Dispose();
            _loadOperationCts?.Cancel();
            _loadOperationCts?.Dispose();
            _loadOperationCts = null;
            _loadOperationActive = false;
            try
            {
                // Returning inside try still runs finally, so base.OnClosing is called even in
                // smoke runs.
                if (_suppressSettingsSaveForSmoke)
                {
                    return;
                }

                AppSettings settings = AppSettings.Current;
                if (WindowState == WindowState.Normal)
                {
                    // The saved width excludes the preview, because the preview adds its own width
                    // when it reopens. A 1111 px window with a 595 px preview saves 500, raised to
                    // at least the nav width and to 360.
                    double baseWidth = Width;
                    if (IsPreviewOpen)
                    {
                        baseWidth -= (PreviewColumn.ActualWidth > 1d ? PreviewColumn.ActualWidth : _previewColumnWidth) + SplitterWidthPx;
                    }

                    if (IsPreviewOpen)
                    {
                        baseWidth = Math.Max(baseWidth, _navColumnWidth);
                    }

                    settings.MainWindowWidth = Math.Max(BaseWindowMinWidth, baseWidth);
                    settings.MainWindowHeight = Height;
                    settings.MainWindowLeft = Left;
                    settings.MainWindowTop = Top;
                    settings.MainWindowPlacementSaved = true;
                }

                // The spatial view state is saved even when maximized; only size and position
                // depend on Normal state.
                settings.SetMainSpatialViewState(IsPreviewOpen, SpatialCore.IsLayoutModeActive);
                settings.Save();
            }
            catch
            {
            }
            finally
            {
                base.OnClosing(e);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // AttributeEditSession.AnyChanged is accessed through the type, so the event keeps its
            // handler, and this window, until it is unsubscribed here.
            AttributeEditSession.AnyChanged -= AttributeEditSession_AnyChanged;
            base.OnClosed(e);
        }

        private void AttributeEditSession_AnyChanged(object sender, AttributeEditSessionChangedEventArgs e)
        {
            SpatialCore.ApplyAttributeEditsChanged(e);
        }

        private void UpdateWindowMinWidth()
        {
            MinWidth = EmptyStatePanel.Visibility == Visibility.Visible ? EmptyStateWindowMinWidth : BaseWindowMinWidth;
        }

        /// <summary>
        /// The remembered width, at least 320, is capped by the space left on the work area. With a
        /// 1920 px work area and a 1000 px window: 1920 − 1000 − 16 − 24 = 880, so 595 is kept. If
        /// less than 320 remains, the cap is skipped. When not Normal, the window does not grow, so
        /// no cap applies.
        /// </summary>
        private double GetPreviewWidthForExpand()
        {
            double width = Math.Max(PreviewMinWidth, _previewColumnWidth);
            if (WindowState != WindowState.Normal)
            {
                return width;
            }

            double available = SystemParameters.WorkArea.Width - Width - SplitterWidthPx - 24d;
            if (available >= PreviewMinWidth)
            {
                width = Math.Min(width, available);
            }

            return Math.Max(PreviewMinWidth, width);
        }

        /// <summary>
        /// When the preview will reopen, the base width is capped so base plus 611 px of preview
        /// and splitter plus a 24 px margin fits: on 1920 px a saved 1500 becomes 1285. The cap is
        /// skipped if it would go below 360.
        /// </summary>
        private double GetStartupBaseWindowWidth(AppSettings settings)
        {
            double width = Math.Max(BaseWindowMinWidth, settings.MainWindowWidth);
            if (!settings.MainPreviewOpen)
            {
                return width;
            }

            double previewWidth = _previewColumnWidth + SplitterWidthPx;
            double available = SystemParameters.WorkArea.Width - previewWidth - 24d;
            if (available >= BaseWindowMinWidth)
            {
                width = Math.Min(width, available);
            }

            return Math.Max(BaseWindowMinWidth, width);
        }

        private void RestoreWindowPlacement(AppSettings settings)
        {
            if (!settings.MainWindowPlacementSaved)
            {
                return;
            }

            // The virtual screen spans every monitor, so a window saved on a second monitor stays
            // there.
            Rect bounds = GetVirtualScreenBounds();
            Left = ClampWindowLeft(settings.MainWindowLeft, Width, bounds);
            Top = ClampWindowTop(settings.MainWindowTop, Height, bounds);
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        private void KeepWindowOnScreen()
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            Rect bounds = GetVirtualScreenBounds();
            Left = ClampWindowLeft(Left, Width, bounds);
            Top = ClampWindowTop(Top, Height, bounds);
        }

        private void ScheduleWindowStateLayoutRepair()
        {
            // ApplicationIdle runs after pending layout and input work, so the repair sees final
            // column widths.
            Dispatcher.BeginInvoke(new Action(RepairWindowStateLayout), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// With the preview open, the inspector and column widths are reapplied. Closed, the
        /// preview column is reset to zero. Both paths keep the window on screen and refresh the
        /// map host.
        /// </summary>
        private void RepairWindowStateLayout()
        {
            if (IsPreviewOpen)
            {
                PreviewColumn.MinWidth = PreviewMinWidth;
                ApplyRightInspectorState(false);
                ApplyFixedNavPreviewLayout();
            }
            else
            {
                PreviewColumn.MinWidth = 0d;
                PreviewColumn.Width = new GridLength(0d);
                PreviewSplitterHost.Visibility = Visibility.Collapsed;
                ApplyRightInspectorState(false);
            }

            KeepWindowOnScreen();
            SpatialCore.RefreshAfterHostResize();
        }

        /// <summary>
        /// The navigation column keeps its remembered width but leaves at least 320 px for the
        /// preview. With 1200 px available and 500 remembered: nav 500, preview 700. With 700
        /// available: nav 380, preview 320. When collapsed, the preview takes all the space.
        /// </summary>
        private void ApplyFixedNavPreviewLayout()
        {
            if (!IsPreviewOpen || _isApplyingLayoutRatio)
            {
                return;
            }

            double available = GetNavPreviewAvailableWidth();
            if (available <= 0d)
            {
                // Before the window is measured, the two columns' current widths are used instead.
                available = NavColumn.ActualWidth + PreviewColumn.ActualWidth;
            }

            if (available <= 0d)
            {
                return;
            }

            try
            {
                _isApplyingLayoutRatio = true;
                PreviewColumn.MinWidth = PreviewMinWidth;
                if (_navPanelCollapsed)
                {
                    NavColumn.MinWidth = NavMinWidth;
                    NavColumn.Width = new GridLength(0d, GridUnitType.Pixel);
                    PreviewSplitterHost.Visibility = Visibility.Visible;
                    PreviewColumn.Width = new GridLength(Math.Max(PreviewMinWidth, available), GridUnitType.Pixel);
                    if (WindowState == WindowState.Normal)
                    {
                        _previewColumnWidth = PreviewColumn.Width.Value;
                    }

                    return;
                }

                PreviewSplitterHost.Visibility = Visibility.Visible;
                NavColumn.MinWidth = NavMinWidth;
                double navWidth = Math.Max(0d, Math.Min(_navColumnWidth, Math.Max(0d, available - PreviewMinWidth)));
                double previewWidth = Math.Max(PreviewMinWidth, available - navWidth);
                NavColumn.Width = new GridLength(navWidth, GridUnitType.Pixel);
                PreviewColumn.Width = new GridLength(previewWidth, GridUnitType.Pixel);
                if (WindowState == WindowState.Normal)
                {
                    _navColumnWidth = navWidth;
                    _previewColumnWidth = previewWidth;
                }
            }
            finally
            {
                _isApplyingLayoutRatio = false;
            }
        }

        private void UpdateToggleNavButton()
        {
            BtnToggleNav.Content = _navPanelCollapsed ? ">" : "<";
            BtnToggleNav.ToolTip = _navPanelCollapsed ? "展开主视图" : "收起主视图";
            BtnToggleNav.IsEnabled = IsPreviewOpen;
        }

        /// <summary>
        /// Window width minus the preview splitter and, when the inspector is open, its splitter
        /// and width (the remembered width when the column is unmeasured). The rest is split
        /// between navigation and preview.
        /// </summary>
        private double GetNavPreviewAvailableWidth()
        {
            double windowWidth = ActualWidth > 1d ? ActualWidth : Width;
            if (windowWidth <= 0d)
            {
                return 0d;
            }

            double reserved = PreviewSplitterHost.Visibility == Visibility.Visible ? SplitterWidthPx : 0d;
            if (IsRightInspectorOpen)
            {
                reserved += FeatureSplitter.Width + (FeatureColumn.ActualWidth > 1d ? FeatureColumn.ActualWidth : _featureColumnWidth);
            }

            return Math.Max(0d, windowWidth - reserved);
        }

        private static Rect GetVirtualScreenBounds()
        {
            return new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
        }

        /// <summary>
        /// Non-finite values, and windows at least as wide as the screen, go to the left edge.
        /// Otherwise the window is kept fully inside: on a 0–1920 screen a 600 px window at 1500
        /// moves to 1320.
        /// </summary>
        private static double ClampWindowLeft(double left, double width, Rect bounds)
        {
            if (!double.IsFinite(left))
            {
                return bounds.Left;
            }

            if (width >= bounds.Width)
            {
                return bounds.Left;
            }

            return Math.Max(bounds.Left, Math.Min(bounds.Right - width, left));
        }

        /// <summary>
        /// Same rule as ClampWindowLeft, applied to the vertical axis.
        /// </summary>
        private static double ClampWindowTop(double top, double height, Rect bounds)
        {
            if (!double.IsFinite(top))
            {
                return bounds.Top;
            }

            if (height >= bounds.Height)
            {
                return bounds.Top;
            }

            return Math.Max(bounds.Top, Math.Min(bounds.Bottom - height, top));
        }

        /// <summary>
        /// Moves the boundary inside the combined navigation and preview width, keeping the preview
        /// at 320 or more. With 1000 px total and nav at 500, dragging +300 gives nav 680 and
        /// preview 320.
        /// </summary>
        private void PreviewSplitter_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_navPanelCollapsed)
            {
                return;
            }

            double total = NavColumn.ActualWidth + PreviewColumn.ActualWidth;
            // Too narrow to keep the preview minimum, so the drag is ignored.
            if (total < PreviewMinWidth)
            {
                return;
            }

            double navWidth = NavColumn.ActualWidth + e.HorizontalChange;
            navWidth = Math.Max(0d, Math.Min(total - PreviewMinWidth, navWidth));
            double previewWidth = Math.Max(PreviewMinWidth, total - navWidth);
            NavColumn.Width = new GridLength(navWidth, GridUnitType.Pixel);
            PreviewColumn.Width = new GridLength(previewWidth, GridUnitType.Pixel);
            _navColumnWidth = navWidth;
            _previewColumnWidth = previewWidth;
        }

        /// <summary>
        /// The inspector is on the right, so dragging left (negative change) widens it. It is
        /// clamped between 300 and the total minus 320: with 1000 px total and the feature at 300,
        /// a −200 drag gives feature 500 and preview 500.
        /// </summary>
        private void FeatureSplitter_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double total = PreviewColumn.ActualWidth + FeatureColumn.ActualWidth;
            double maxFeatureWidth = total - PreviewMinWidth;
            if (maxFeatureWidth < FeatureMinWidth)
            {
                return;
            }

            double featureWidth = FeatureColumn.ActualWidth - e.HorizontalChange;
            featureWidth = Math.Max(FeatureMinWidth, Math.Min(maxFeatureWidth, featureWidth));
            FeatureColumn.Width = new GridLength(featureWidth, GridUnitType.Pixel);
            PreviewColumn.Width = new GridLength(total - featureWidth, GridUnitType.Pixel);
            _featureColumnWidth = featureWidth;
            _previewColumnWidth = total - featureWidth;
        }

        private void BtnOpenDir_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_gdbPath))
            {
                return;
            }

            // A folder source opens itself; a file source opens its parent folder only if that
            // folder still exists.
            if (Directory.Exists(_gdbPath))
            {
                Process.Start("explorer.exe", "\"" + _gdbPath + "\"");
                return;
            }

            if (File.Exists(_gdbPath))
            {
                string folder = Path.GetDirectoryName(_gdbPath);
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    Process.Start("explorer.exe", "\"" + folder + "\"");
                }
            }
        }

        /// <summary>
        /// Returns the outcome and counts of RunBatchZoomVisibilityIsolationSmoke, so a failure
        /// shows which check went wrong.
        /// </summary>
        internal readonly record struct BatchZoomVisibilityIsolationSmokeResult(
            bool Passed,
            int SelectedCount,
            int VisibleCount,
            int ZoomTargetCount,
            bool HiddenTargetRejected,
            bool UnselectedVisiblePreserved);
    }
}
