/*
 * Part of the map preview control that redraws layers when their symbology or their attribute
 * edits change, and then brings the page-layout view back in step. Both change handlers follow one
 * path: decide whether any shown layer is affected, drop the render state built for the old look,
 * call Render, and in layout mode wait for the new frame before syncing the layout. A generation
 * counter shared by both handlers lets a newer change take over from an older one that is still
 * waiting. Feature values are read from the staged-edit overlay first and from committed rows
 * second, and the symbology fingerprint includes the overlay version. Also here: checks that
 * renderer fields bind by name and have fitting types, colour helpers for dimming unselected
 * features, selection and render-state events, and hooks for smoke checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using GDBPreviewer.Abstractions;
using GdbSchemaParser;
using GDBPreviewer.Modules.FileGdb;
using GDBPreviewer.Modules.PersonalGdb;
using GDBPreviewer.Modules.Shapefile;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        /// <summary>
        /// Returns the value a renderer should see for one field of one feature. A staged edit in
        /// the layer's edit session wins over the stored row, so a pending change shows on the map
        /// before it is committed. For example, staging "A" to "B" for fid 7 on "kind" returns "B"
        /// even though the row still holds "A". Without an overlay value, the projected column is
        /// used; an index past the row's value count gives null. A null GdbPath is looked up as an
        /// empty string.
        /// </summary>
        static string ResolveFeatureRenderValue(LayerActivationEventArgs layer, FeatureRecord row, string fieldName, int projectedIndex)
        {
            if (AttributeEditSessionRegistry.TryGetOverlayValue(layer.GdbPath ?? String.Empty, layer.LayerIndex, layer.LayerName, row.Fid, fieldName, out string overlayValue))
            {
                return overlayValue;
            }
            return projectedIndex < row.Values.Count ? row.Values[projectedIndex] : null;
        }

        /// <summary>
        /// Smoke check for the edit overlay and cache rules. It stages an edit, renders it,
        /// discards it, stages it again and accepts it. It expects these results: the pending value
        /// and its unique-value label are "B"; after the discard the committed "A" shows; staging
        /// alone leaves the cache version unchanged; accepting raises it by exactly one. It also
        /// expects four matching change events and an overlay version at least four higher.
        /// </summary>
        internal static bool RunAttributeEditSymbologyOverlaySmoke()
        {
            // The GUID-based name keeps this run's registry key apart from every real layer and
            // from other runs.
            string virtual_path = Path.Combine(
                Path.GetTempPath(),
                "gdbpreview-edit-symbol-smoke-" + Guid.NewGuid().ToString("N") + ".gdb");
            var layer = new LayerActivationEventArgs(
                virtual_path, 3, "Landuse", "FeatureClass",
                PreviewerGeometryKind.Polygon, 1L, null, DataSourceKind.FileGdb,
                null, null, null, PreviewerGeometryKind.Polygon, null, null);
            var record = new FeatureRecord(7L, null, new string[] { "A" });
            long overlay_before = AttributeEditSessionRegistry.OverlayVersion;
            long render_before = CacheInvalidationVersionForSmoke;
            var session = AttributeEditSessionRegistry.Get(virtual_path, 3, "Landuse");
            int global_events = 0;
            // Mirrors what the control does for a live change: count events for this layer and
            // invalidate the source cache on Committed changes only.
            EventHandler<AttributeEditSessionChangedEventArgs> global_handler = (_, change) =>
            {
                if (AttributeEditSessionRegistry.MatchesLayer(change, layer))
                {
                    global_events++;
                    InvalidateCommittedAttributeSourceBeforeRender(change);
                }
            };
            AttributeEditSession.AnyChanged += global_handler;
            try
            {
                session.Stage(new AttributeStageRequest(7L, "kind", "A", "A", "B", "B"));
                string pending = ResolveFeatureRenderValue(layer, record, "kind", 0);
                // Builds a two-value unique-value renderer on "kind" and returns the label that
                // the given value maps to.
                string renderer(string field)
                {
                    var definition = new PrestyleDocument
                    {
                        Name = "attribute-edit-overlay-smoke",
                        Geometry = SymbolGeometryKind.Polygon,
                        Renderer = new UniqueValueRendererDefinition
                        {
                            Fields = new List<PrestyleFieldReference>
                            {
                                new PrestyleFieldReference
                                {
                                    Name = "kind",
                                    ExpectedType = PrestyleFieldType.Text
                                }
                            },
                            Items = new List<UniqueValueItem>
                            {
                                new UniqueValueItem
                                {
                                    Values = new List<string> { "A" },
                                    Label = "A",
                                    Symbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon)
                                },
                                new UniqueValueItem
                                {
                                    Values = new List<string> { "B" },
                                    Label = "B",
                                    Symbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon)
                                }
                            }
                        }
                    };
                    var values = new Dictionary<string, string> { ["kind"] = field }; return new CompiledPrestyleRenderer(definition)
                        .Evaluate(values).Label;
                }
                string pending_label = renderer(pending);
                session.DiscardAll();
                string resolved_committed = ResolveFeatureRenderValue(
                    layer, record, "kind", 0);
                session.Stage(new AttributeStageRequest(
                    7L, "kind", "A", "A", "B", "B"));
                // Only the second Stage has run since render_before was read, so an unchanged
                // cache version shows that staging does not invalidate the committed source.
                bool overlay_ignores_source =
                    CacheInvalidationVersionForSmoke == render_before;
                session.AcceptCommitted();
                bool source_changes =
                    CacheInvalidationVersionForSmoke == render_before + 1L;
                return pending == "B" &&
                    string.Equals(pending_label, "B", StringComparison.Ordinal) &&
                    string.Equals(resolved_committed, "A", StringComparison.Ordinal) &&
                    overlay_ignores_source && source_changes &&
                    AttributeEditSessionRegistry.OverlayVersion
                        >= overlay_before + 4L &&
                    global_events == 4;
            }
            finally
            {
                // The global handler is removed and leftover pending edits are discarded even if a
                // step throws, so a failed run leaves no handler or staged edits in the shared
                // registry.
                AttributeEditSession.AnyChanged -= global_handler;
                if (session.PendingCount > 0)
                {
                    session.DiscardAll();
                }
            }
        }

        /// <summary>
        /// Maps each symbol field name to the index of its column, in the order given, with names
        /// compared case-insensitively. For example, the names ["Kind"] with a field "KIND" at
        /// index 4 give [4]. A name with no match or with more than one match throws
        /// InvalidDataException. An empty name list gives an empty array.
        /// </summary>
        private static int[] BindFields(
            IReadOnlyList<string> names,
            IReadOnlyList<FieldDescriptor> fields)
        {
            var result = new int[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                var matches = fields.Where(field =>
                    String.Equals(
                        field.Name,
                        names[i],
                        StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 0)
                {
                    throw new InvalidDataException(
                        "符号系统字段不存在：" + names[i]);
                }
                if (matches.Length > 1)
                {
                    throw new InvalidDataException(
                        "符号系统字段名称不唯一：" + names[i]);
                }
                result[i] = matches[0].Index;
            }
            return result;
        }

        private static void ValidateRendererFieldTypes(
            PrestyleRendererDefinition renderer,
            IReadOnlyList<FieldDescriptor> fields)
        {
            // Collects the field references each renderer kind uses. A proportional symbol adds
            // its normalization field only when one is set, and an unknown renderer kind has
            // nothing to check.
            IEnumerable<PrestyleFieldReference> references = renderer switch
            {
                UniqueValueRendererDefinition value => value.Fields,
                ClassifiedRendererDefinition value => new[] { value.Field },
                BivariateColorRendererDefinition value => new[]
                {
                    value.XField,
                    value.YField
                },
                UnclassedColorRendererDefinition value => new[] { value.Field },
                ProportionalSymbolRendererDefinition value =>
                    value.NormalizationField == null
                        ? new[] { value.Field }
                        : new[] { value.Field, value.NormalizationField },
                ChartRendererDefinition value => value.Fields,
                DictionaryRendererDefinition value => value.Fields,
                _ => Array.Empty<PrestyleFieldReference>()
            };
            foreach (var reference in references)
            {
                var matches = fields.Where(field =>
                    String.Equals(
                        field.Name,
                        reference.Name,
                        StringComparison.OrdinalIgnoreCase)).ToArray();
                // Fields that are missing or matched more than once are skipped here. This method
                // only reports type mismatches.
                if (matches.Length != 1)
                {
                    continue;
                }
                int native = matches[0].NativeType;
                // Compares the field's native type code with the expected kind. Number accepts
                // codes 0, 2 and 12, Date accepts 9, 10 and 11, and Boolean accepts only 0. Any
                // other expected kind, text included, accepts every code outside both of those
                // sets. For example, a Text reference to a field with code 10 throws.
                bool compatible = reference.ExpectedType switch
                {
                    PrestyleFieldType.Any => true,
                    PrestyleFieldType.Number =>
                        native is 0 or 2 or 12,
                    PrestyleFieldType.Date =>
                        native is 9 or 10 or 11,
                    PrestyleFieldType.Boolean => native == 0,
                    _ => native is not (0 or 2 or 9 or 10 or 11 or 12)
                };
                if (!compatible)
                {
                    throw new InvalidDataException(
                        "符号系统字段类型不匹配：" + reference.Name);
                }
            }
        }

        /// <summary>
        /// Gathers the object IDs that belong to one layer across the point, polyline and polygon
        /// lists of a frame. Each OID list runs in parallel with its layer-ID list by index. OIDs
        /// past the end of the layer-ID list are ignored, and repeated IDs collapse into one entry.
        /// </summary>
        private static HashSet<long> CollectLayerOids(GeometryData frame, int layerId)
        {
            var result = new HashSet<long>();
            for (int i = 0; i < frame.PointOids.Count; i++)
            {
                if (i < frame.PointLayerIds.Count && frame.PointLayerIds[i] == layerId)
                {
                    result.Add(frame.PointOids[i]);
                }
            }
            for (int i = 0; i < frame.PolylineOids.Count; i++)
            {
                if (i < frame.PolylineLayerIds.Count && frame.PolylineLayerIds[i] == layerId)
                {
                    result.Add(frame.PolylineOids[i]);
                }
            }
            for (int i = 0; i < frame.PolygonOids.Count; i++)
            {
                if (i < frame.PolygonLayerIds.Count && frame.PolygonLayerIds[i] == layerId)
                {
                    result.Add(frame.PolygonOids[i]);
                }
            }
            return result;
        }

        internal async void ApplySymbologyChanged(LayerSymbologyChangedEventArgs e)
        {
            // The change matters only if its identity matches one of the active layers or the
            // current single layer, compared ordinally.
            bool affects_current = _activeLayers?.Any(layer => String.Equals(
                SymbologySystem.Identity(layer), e.Identity, StringComparison.Ordinal)) == true ||
                (_current != null && String.Equals(
                    SymbologySystem.Identity(_current), e.Identity, StringComparison.Ordinal));
            if (!affects_current || !e.RenderChanged)
            {
                return;
            }
            // The active layers are used when there are any, otherwise the current layer,
            // otherwise none. Other members here pick layers the same way.
            var layers = _activeLayers is { Count: > 0 } active
                ? active
                : _current != null ? new[] { _current } : Array.Empty<LayerActivationEventArgs>();
            // A layout refresh is started only in layout mode. A generation of 0 means there is
            // none, so failures below are reported only when it is positive.
            int layout_refresh_generation = IsLayoutModeActive
                ? BeginStandaloneLayoutSceneRefresh(layers)
                : 0;
            // Raising the request ID and cancelling the pending render make any in-flight render
            // stale. Clearing the presented raster key, the scene identity and the prebuild keys
            // stops anything built under the old symbology from counting as current.
            _renderRequestId++;
            _renderCts?.Cancel();
            _presentedRasterKey = null;
            _currentRasterSceneIdentity = null;
            ClearAutomaticPrebuildKeys();
            // Taking a new sync generation before Render lets a later symbology or attribute-edit
            // change replace this one while it waits.
            int sync_generation =
                ++_symbologyLayoutSyncGeneration;
            Render();
            if (!IsLayoutModeActive)
            {
                return;
            }
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, where the control's fields live.
                // If the frame does not settle, or a newer change has taken the generation, the
                // layout refresh is failed and the newer call does the sync.
                if (!await WaitForCurrentPresentedFrameAsync().ConfigureAwait(true) ||
                    sync_generation != _symbologyLayoutSyncGeneration)
                {
                    if (layout_refresh_generation > 0)
                    {
                        FailLayoutSceneRefresh(layout_refresh_generation);
                    }
                    return;
                }
                bool completed = await SynchronizeLayoutAfterSceneContentChangeAsync(
                    layout_refresh_generation).ConfigureAwait(true);
                if (!completed)
                {
                    FailLayoutSceneRefresh(layout_refresh_generation);
                }
            }
            catch (Exception ex)
            {
                if (layout_refresh_generation > 0)
                {
                    FailLayoutSceneRefresh(layout_refresh_generation);
                }
                DiagnosticsLog.Error(
                    "布局符号刷新同步失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Handles staged, discarded or committed attribute edits. Committed changes first
        /// invalidate the cached source so that fresh values are read. A redraw happens only if
        /// some layer matched by the change has a renderer that reads feature values. A plain
        /// symbol with no fields is not redrawn for an edit. From there on it follows the same
        /// invalidate, render and layout-sync path as a symbology change, and shares its generation
        /// counter.
        /// </summary>
        internal async void ApplyAttributeEditsChanged(
            AttributeEditSessionChangedEventArgs e)
        {
            InvalidateCommittedAttributeSourceBeforeRender(e);
            var layers = _activeLayers is { Count: > 0 } active
                ? active
                : _current != null
                    ? new[] { _current }
                    : Array.Empty<LayerActivationEventArgs>();
            bool requires_feature_values = layers.Any(layer =>
                AttributeEditSessionRegistry.MatchesLayer(e, layer) &&
                new CompiledPrestyleRenderer(
                    SymbologySystem.ResolveDocument(
                        layer, out _)).RequiresFeatureValues);
            if (!requires_feature_values)
            {
                return;
            }
            int layout_refresh_generation = IsLayoutModeActive
                ? BeginStandaloneLayoutSceneRefresh(layers)
                : 0;
            _renderRequestId++;
            _renderCts?.Cancel();
            _presentedRasterKey = null;
            _currentRasterSceneIdentity = null;
            ClearAutomaticPrebuildKeys();
            int sync_generation =
                ++_symbologyLayoutSyncGeneration;
            Render();
            if (!IsLayoutModeActive)
            {
                return;
            }
            try
            {
                if (!await WaitForCurrentPresentedFrameAsync().ConfigureAwait(true) ||
                    sync_generation != _symbologyLayoutSyncGeneration)
                {
                    if (layout_refresh_generation > 0)
                    {
                        FailLayoutSceneRefresh(layout_refresh_generation);
                    }
                    return;
                }
                bool completed = await SynchronizeLayoutAfterSceneContentChangeAsync(
                    layout_refresh_generation).ConfigureAwait(true);
                if (!completed)
                {
                    FailLayoutSceneRefresh(layout_refresh_generation);
                }
            }
            catch (Exception ex)
            {
                if (layout_refresh_generation > 0)
                {
                    FailLayoutSceneRefresh(layout_refresh_generation);
                }
                DiagnosticsLog.Error(
                    "属性编辑符号刷新同步失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Only a Committed change touches the source cache. Staged and discarded edits live in the
        /// overlay that ResolveFeatureRenderValue reads, so the committed data stays valid for
        /// them.
        /// </summary>
        private static void InvalidateCommittedAttributeSourceBeforeRender(
            AttributeEditSessionChangedEventArgs e)
        {
            if (e.Kind == AttributeEditSessionChangeKind.Committed)
            {
                InvalidateCache();
            }
        }

        /// <summary>
        /// Joins the composite symbology fingerprint with the edit overlay version, so any staged,
        /// discarded or committed edit gives a new fingerprint even when no symbol definition
        /// changed. With no layers loaded, null is passed to CompositeFingerprint.
        /// </summary>
        private string CurrentSymbologyFingerprint()
        {
            IReadOnlyList<LayerActivationEventArgs> layers = (_activeLayers is {Count:>0} active)
                ? active
                : (_current == null ? null : new[] { _current });
            string edit_version = AttributeEditSessionRegistry.OverlayVersion.ToString(
                CultureInfo.InvariantCulture);
            return SymbologySystem.CompositeFingerprint(layers) +
                "|edit:" + edit_version;
        }

        private ResolvedSymbolStyle[] CaptureCurrentSymbolStyles()
        {
            IReadOnlyList<LayerActivationEventArgs> layers = (_activeLayers is {Count:>0} active)
                ? active
                : (_current == null ? null : new[] { _current });
            return SymbologySystem.CaptureStyles(layers);
        }

        /// <summary>
        /// True when at least one shown layer has its own symbol definition. With no layers it is
        /// false.
        /// </summary>
        private bool HasExplicitCurrentSymbology()
        {
            IReadOnlyList<LayerActivationEventArgs> layers = (_activeLayers is {Count:>0} active)
                ? active
                : (_current == null ? null : new[] { _current });
            return layers != null && layers.Any(layer =>
            {
                SymbologySystem.Resolve(layer, out bool explicit_definition);
                return explicit_definition;
            });
        }

        /// <summary>
        /// Packs a paint into one 32-bit value with blue in the lowest byte and alpha in the
        /// highest. For example, R=0x11, G=0x22, B=0x33, A=0xFF packs to 0xFF112233.
        /// </summary>
        static uint PackBgra(RasterPaint paint)
            => paint.B | ((uint)paint.G << 8) | ((uint)paint.R << 16) |
                ((uint)paint.A << 24);

        /// <summary>
        /// The optional alpha replaces the colour's own alpha. When it is null, the colour's alpha
        /// is kept.
        /// </summary>
        static RasterPaint ToRasterPaint(Color color, byte? alpha = null)
            => new(color.R, color.G, color.B, alpha ?? color.A);

        static RasterPaint ToRasterPaint(
            (byte R, byte G, byte B) color, byte alpha)
            => new(color.R, color.G, color.B, alpha);

        static RasterPaint ToRasterPaint(
            (byte R, byte G, byte B, byte A) color)
            => new(color.R, color.G, color.B, color.A);

        /// <summary>
        /// Unselected features are drawn with their saturation scaled to 5 percent, so they fade
        /// toward grey next to the selection.
        /// </summary>
        static RasterPaint ApplyUnselectedColorTreatment(
            RasterPaint paint, bool unselected)
            => unselected ? paint.WithSaturationScale(0.05) : paint;

        /// <summary>
        /// Dims the primary, background and every gradient stop of a fill. A null fill, or a call
        /// with unselected set to false, returns the fill unchanged. The with expressions make new
        /// records, so the source style is not modified.
        /// </summary>
        static ResolvedFillStyle ApplyUnselectedColorTreatment(
            ResolvedFillStyle fill, bool unselected)
            => !unselected || fill == null ? fill : fill with
            {
                Primary = ApplyUnselectedColorTreatment(
                    fill.Primary, true),
                Background = ApplyUnselectedColorTreatment(
                    fill.Background, true),
                Stops = fill.Stops.Select(stop => stop with
                {
                    Paint = ApplyUnselectedColorTreatment(
                        stop.Paint, true)
                }).ToArray()
            };

        /// <summary>
        /// Dims a symbol layer's paint and its fill style together, so that a layer's parts do not
        /// drift apart in colour.
        /// </summary>
        static ResolvedSymbolLayer ApplyUnselectedColorTreatment(
            ResolvedSymbolLayer layer, bool unselected)
            => unselected ? layer with
            {
                Paint = ApplyUnselectedColorTreatment(layer.Paint, true),
                FillStyle = ApplyUnselectedColorTreatment(
                    layer.FillStyle, true)
            } : layer;

        internal static RasterPaint ApplyUnselectedColorTreatmentForSmoke(
            RasterPaint paint)
            => ApplyUnselectedColorTreatment(paint, true);

        /// <summary>
        /// A symbol colour is used only when exactly one layer is shown. With none or several, the
        /// fallback is used. The point channel takes the main colour. The line channel takes the
        /// outline colour for polygon symbols, because polygon edges are drawn there, and the main
        /// colour otherwise. Every other channel takes the fill colour. Dimming applies to the
        /// fallback as well.
        /// </summary>
        static RasterPaint ResolveNativePaint(
            IReadOnlyList<LayerActivationEventArgs> layers,
            SymbolGeometryKind channel,
            RasterPaint fallback,
            bool dimmed)
        {
            var paint = fallback;
            if (layers.Count == 1)
            {
                var symbol = SymbologySystem.Resolve(layers[0], out _);
                var style = symbol.Resolve();
                paint = channel switch
                {
                    SymbolGeometryKind.Point => style.Main,
                    SymbolGeometryKind.Line => symbol.Geometry == SymbolGeometryKind.Polygon
                        ? style.Outline : style.Main,
                    _ => style.Fill
                };
            }
            return ApplyUnselectedColorTreatment(paint, dimmed);
        }

        /// <summary>单击拾取要素时触发，携带请求 ID 与世界坐标。</summary>
        public event EventHandler<FeaturePickedEventArgs> FeaturePicked;

        /// <summary>
        /// Ctrl 框选完成后触发，参数为当前累积选中要素总数。
        /// </summary>
        public event Action<int> MultiFeatureSelectionChanged;

        /// <summary>
        /// 左键拖动或 Ctrl 框选仅生成候选预览，鼠标抬起前尚未改变正式选择。
        /// Args 为空表示本次候选为空；非空时才应覆盖对应 Tab 的选择快照。
        /// </summary>
        public event EventHandler<FeatureSelectionPreviewEventArgs>
            FeatureSelectionPreviewRequested;

        /// <summary>
        /// Raised with a fresh selection snapshot each time the spatial selection changes.
        /// </summary>
        public event EventHandler<SpatialSelectionChangedEventArgs>
            SpatialSelectionChanged;

        /// <summary>
        /// 要素属性模式由控件内置按钮切换时触发，供 MainWindow 同步模式状态。
        /// </summary>
        public event Action<bool> FeaturePropertiesToggleChanged;

        /// <summary>地图主图与标注图层状态变化时触发，供应用壳显示右下角渲染提示。</summary>
        public event EventHandler<SpatialPreviewRenderStateChangedEventArgs> RenderStateChanged;

        public event EventHandler<SpatialPreviewRenderStateChangedEventArgs>
            ViewportRenderStateChanged;

        /// <summary>
        /// Completes with true once the frame for the current load request is settled, and with
        /// false if rendering for that request ends in any other way. The load request ID is
        /// captured at the start, so state events for other requests are ignored. The handler is
        /// added before the state is checked a second time, so a change that lands between the
        /// first check and the subscription is not missed.
        /// </summary>
        internal Task<bool> WaitForCurrentPresentedFrameAsync(
            CancellationToken cancellationToken = default)
        {
            int expected_load_request_id = Volatile.Read(ref _loadRequestId);
            if (IsCurrentPresentedFrameSettled(expected_load_request_id))
            {
                return Task.FromResult(true);
            }
            if (IsRenderStageTerminalFor(_renderStage, expected_load_request_id))
            {
                return Task.FromResult(false);
            }
            // RunContinuationsAsynchronously keeps awaiting code from running inside the
            // RenderStateChanged raise. Because TrySetResult and TrySetCanceled are used, a second
            // completion is ignored.
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<SpatialPreviewRenderStateChangedEventArgs> handler = null;
            CancellationTokenRegistration cancellation_registration = default;
            // Every way of finishing unsubscribes the handler and releases the cancellation
            // registration, so waits that have ended do not pile up on the event.
            void complete(bool result)
            {
                RenderStateChanged -= handler;
                cancellation_registration.Dispose();
                completion.TrySetResult(result);
            }
            handler = (_, args) =>
            {
                if (args.LoadRequestId != expected_load_request_id)
                {
                    return;
                }
                if (IsCurrentPresentedFrameSettled(expected_load_request_id))
                {
                    complete(true);
                }
                else if (!args.IsBusy)
                {
                    complete(false);
                }
            };
            cancellation_registration = cancellationToken.Register(() =>
            {
                RenderStateChanged -= handler;
                completion.TrySetCanceled(cancellationToken);
            });
            RenderStateChanged += handler;
            if (IsCurrentPresentedFrameSettled(
                    expected_load_request_id))
            {
                complete(true);
            }
            else if (IsRenderStageTerminalFor(_renderStage, expected_load_request_id))
            {
                complete(false);
            }
            return completion.Task;
        }

        /// <summary>
        /// 当前要素属性模式是否开启。日常模式按钮以控件内 ToggleButton 为唯一事实源，避免子页面和主窗口各自保存状态。
        /// </summary>
        public bool FeaturePropertiesEnabled => BtnFeatureProperties?.IsChecked == true;

        /// <summary>兼容旧调用名；新代码应使用 <see cref="FeaturePropertiesEnabled"/>。</summary>
        public bool OpenFeaturePropertiesOnPick => FeaturePropertiesEnabled;

        /// <summary>
        /// Does nothing while the toggle button is null.
        /// </summary>
        internal void SetFeaturePropertiesEnabledForSmoke(bool enabled)
        {
            if (BtnFeatureProperties != null)
            {
                BtnFeatureProperties.IsChecked = enabled;
            }
        }
        /// <summary>
        /// The viewport busy state simply mirrors the overall render stage.
        /// </summary>
        public bool IsRenderBusy => IsBusyRenderStage(_renderStage);
        public bool IsViewportRenderBusy => IsRenderBusy;
        /// <summary>
        /// The layer in the snapshot is null when nothing is selected. Otherwise it is the layer
        /// the selection was made on, or the current layer if that was not recorded.
        /// </summary>
        public SpatialSelectionChangedEventArgs GetSpatialSelectionSnapshot()
            => new SpatialSelectionChangedEventArgs(
                _selectedOids.Count > 0 ? _selectionActivation ?? _current : null,
                _selectedOids);
        private void RaiseSpatialSelectionChanged()
            => SpatialSelectionChanged?.Invoke(
                this, GetSpatialSelectionSnapshot());

        internal double SelectionPointSizeForSmoke => _selectionPointSize;
        internal double SelectionLineWidthForSmoke => _selectionLineWidth;
        /// <summary>
        /// Reports 0 when the selection fill is not a solid brush.
        /// </summary>
        internal byte SelectionPolygonFillAlphaForSmoke =>
            _selectionPolygonFillBrush is SolidColorBrush brush
                ? brush.Color.A : (byte)0;
        /// <summary>
        /// Reports the fourth component of the normal fill colour tuple as the untreated polygon
        /// fill alpha.
        /// </summary>
        internal byte UntreatedPolygonFillAlphaForSmoke => _normalFillColor.Item4;
    }
}
