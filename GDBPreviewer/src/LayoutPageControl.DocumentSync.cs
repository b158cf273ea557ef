/*
 * Keeps the page-layout editor's two document models in step with its WPF canvas. Map sync writes
 * a captured snapshot, layer references and legend data into the V1 model, merges that into the V2
 * model, saves both through the store and redraws; map clearing undoes the same scene state.
 * ApplyDocument is the one path from the models to the controls, and it raises _suppressChanges so
 * the control handlers don't write back while it runs. Edit handlers merge or convert between V1
 * and V2 before they autosave, so both models stay consistent. Page size and orientation set the
 * canvas size, and every element's bounds are clamped to that size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl : UserControl
    {
        /// <summary>
        /// Returns false without changing anything when the refresh generation is stale, no record
        /// or layout is open, recovery is blocked, or, outside content-only mode, the map frame
        /// can't be changed. It throws on a null snapshot. On any failure after the guards, it
        /// restores the previous V2 and V1 documents and image and then rethrows.
        /// </summary>
        internal bool SyncFromPreview(
            BitmapSource snapshot,
            IReadOnlyList<LayoutLegendItemV1> legendItems,
            string suggestedTitle,
            long scaleDenominator,
            IReadOnlyList<LayoutMapLayerSourceV1>? mapLayers = null,
            LayoutMapViewportV2? viewport = null,
            LayoutSceneSyncMode syncMode = LayoutSceneSyncMode.ViewportAndContent,
            int? refreshGeneration = null,
            byte[]? encodedSnapshotPayload = null)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            // In content-only mode the scale denominator and viewport are kept, and the map lock
            // checks are skipped.
            var contentOnlyRestore = syncMode == LayoutSceneSyncMode.ContentOnly;
            if ((refreshGeneration.HasValue && !IsLayoutSceneRefreshCurrent(refreshGeneration.Value)) ||
                _activeRecord == null || !_session.HasOpenLayout || _store!.IsV2RecoveryBlocked ||
                (!contentOnlyRestore && (!CanMutateElement("map") || IsMapExtentLocked)))
                return false;
            // Runs before the old state is captured below, so any pending autosave is written
            // before the synchronized save.
            FlushPendingSaveSynchronously();
            // When the store has no active V2 document, the rollback copy is derived from the
            // current V1 document.
            var oldV2 = _store.GetActiveV2() ?? LayoutDocumentV2Migration.FromV1(_document);
            var oldV1 = LayoutDocumentV2Migration.ToV1(oldV2);
            var oldSnapshot = LayoutMapImage.Source as BitmapSource;
            try
            {
                if (_document.MapReference == null)
                {
                    _document.MapReference = new LayoutMapReferenceV1();
                }
                _document.MapReference.CacheGeneratedUtc = DateTimeOffset.UtcNow;
                _document.HasMapSnapshot = true;
                if (!contentOnlyRestore)
                {
                    // Negative denominators are stored as 0.
                    _document.ScaleDenominator = Math.Max(0, scaleDenominator);
                }
                // Stays empty when there is no record manager, so every legend item then keeps its
                // own SourceReferenceId in the remapping below.
                var layers = new List<LayoutMapLayerReferenceV1>();
                if (_recordManager != null)
                {
                    var source = _recordManager.RefreshSourceState();
                    _document.MapReference.MapDocumentId = _recordManager.SourceIdentity;
                    _document.MapReference.PrimarySourceReferenceId = _recordManager.SourceIdentity;
                    _document.MapReference.SourceFingerprintAtSync = source.LastResolvedFingerprint;
                    var settings = AppSettings.Current;
                    _document.MapReference.SceneStateVersion = 1;
                    _document.MapReference.BasemapEnabled = settings.BasemapEnabled;
                    _document.MapReference.BasemapLayerKind = settings.BasemapLayerKind;
                    _document.MapReference.BasemapLabelLayerKind = settings.BasemapLabelLayerKind;
                    _document.MapReference.BasemapShowLabels = settings.BasemapShowLabels;
                    // Layers with a blank source path or layer name are dropped before their
                    // source references are resolved.
                    layers = (mapLayers ?? Array.Empty<LayoutMapLayerSourceV1>())
                        .Where(layer => !string.IsNullOrWhiteSpace(layer.SourcePath) && !string.IsNullOrWhiteSpace(layer.LayerName))
                        .Select(layer => new LayoutMapLayerReferenceV1
                        {
                            SourceReferenceId = _recordManager.ResolveSourceReferenceId(layer.SourcePath),
                            StableLayerId = layer.StableLayerId,
                            LayerName = layer.LayerName,
                            DataSourceKind = layer.DataSourceKind,
                            SymbologyJsonBase64 = layer.SymbologyJsonBase64
                        })
                        .ToList();
                    _document.MapReference.Layers = layers;
                }
                var remappedLegend = new List<LayoutLegendItemV1>();
                for (var index = 0; index < legendItems.Count; index++)
                {
                    var item = legendItems[index];
                    LayoutMapLayerReferenceV1? matchedLayer = null;
                    // Tries the layer at the same index first. Otherwise it searches by
                    // StableLayerId and accepts only a unique match; Take(2) is enough to detect a
                    // duplicate. Example: if two layers share the id, matches.Length is 2, no
                    // layer matches, and the item keeps its incoming SourceReferenceId.
                    if (index < layers.Count && string.Equals(layers[index].StableLayerId, item.StableLayerId, StringComparison.Ordinal))
                    {
                        matchedLayer = layers[index];
                    }
                    else
                    {
                        var matches = layers.Where(layer => string.Equals(layer.StableLayerId, item.StableLayerId, StringComparison.Ordinal)).Take(2).ToArray();
                        if (matches.Length == 1)
                        {
                            matchedLayer = matches[0];
                        }
                    }
                    remappedLegend.Add(new LayoutLegendItemV1
                    {
                        Name = item.Name,
                        Color = item.Color,
                        SourceReferenceId = matchedLayer?.SourceReferenceId ?? item.SourceReferenceId,
                        StableLayerId = item.StableLayerId,
                        SymbolPngBase64 = item.SymbolPngBase64
                    });
                }
                // The catalog is rebuilt only from this capture, so lookups below cannot return
                // entries from an earlier sync.
                _legendSnapshotCatalog.Clear();
                RefreshLegendSnapshotCatalog(remappedLegend);

                // The document legend keeps only the items already chosen in the V2 legend
                // element. Incoming items not in that list fill the catalog but are not shown.
                // With no legend element, the legend becomes empty.
                IReadOnlyList<LayoutLegendItemV2> selectedLegendItems = _documentV2.Elements
                    .FirstOrDefault(element => string.Equals(element.Id, "legend", StringComparison.Ordinal))?.Legend?.Items
                    ?? new List<LayoutLegendItemV2>();
                _document.LegendItems = selectedLegendItems.Select(selected =>
                {
                    var captured = FindLegendSnapshot(new LayoutMapLayerReferenceV1
                    {
                        SourceReferenceId = selected.SourceReferenceId,
                        StableLayerId = selected.StableLayerId
                    });
                    // Each field prefers the fresh capture and falls back to the value cached on
                    // the selected item when no snapshot matches.
                    return new LayoutLegendItemV1
                    {
                        Name = captured?.Name ?? selected.CachedName,
                        Color = captured?.Color ?? selected.CachedColor,
                        SourceReferenceId = selected.SourceReferenceId,
                        StableLayerId = selected.StableLayerId,
                        SymbolPngBase64 = captured?.SymbolPngBase64 ?? selected.CachedSymbolPngBase64
                    };
                }).ToList();
                // A suggested title replaces only a blank title or the default "地图", so a title
                // the user typed survives a sync.
                if (string.IsNullOrWhiteSpace(_document.Title) ||
                    string.Equals(_document.Title, "地图", StringComparison.Ordinal))
                {
                    _document.Title = string.IsNullOrWhiteSpace(suggestedTitle) ? "地图" : suggestedTitle.Trim();
                }
                _documentV2 = LayoutDocumentV2Migration.MergeLegacyEdits(_documentV2, _document, true);
                var v2MapProperties = FindV2Element("map")?.Map;
                if (!contentOnlyRestore && v2MapProperties != null && viewport?.IsDefined == true)
                {
                    // A new viewport is built field by field, so the V2 document holds its own
                    // instance rather than the caller's object.
                    v2MapProperties.Viewport = new LayoutMapViewportV2
                    {
                        IsDefined = true,
                        SpatialReferenceId = viewport.SpatialReferenceId,
                        MinX = viewport.MinX,
                        MinY = viewport.MinY,
                        MaxX = viewport.MaxX,
                        MaxY = viewport.MaxY,
                        MapUnitsPerMeter = viewport.MapUnitsPerMeter,
                        ScaleDenominator = viewport.ScaleDenominator
                    };
                }
                // When the dynamic title changed, the title state is applied and V1 is rebuilt
                // from V2, so the two models agree before saving.
                if (RefreshDynamicTitleContent(false))
                {
                    ApplyTextSpecificState("title", true);
                    _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                }
                _documentV2.Validate();
                // The pre-encoded payload, when given, is saved in place of the bitmap; the
                // on-screen image is the bitmap either way.
                if (encodedSnapshotPayload == null)
                {
                    _store.SaveSynchronized(_documentV2, snapshot);
                }
                else
                {
                    _store.SaveSynchronized(_documentV2, encodedSnapshotPayload);
                }
                // Both models are reloaded from the store after saving, so memory holds exactly
                // what was persisted.
                _documentV2 = _store.GetActiveV2()!;
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                LayoutMapImage.Source = snapshot;
                CompleteLayoutSceneRefresh(refreshGeneration, snapshot);
                _session.MarkSceneReady(true);
                // A new layout that has never been committed stays dirty after sync, while an
                // existing one is marked saved.
                if (_session.IsNewPendingFirstCommit)
                {
                    _session.MarkDirty();
                }
                else
                {
                    _session.MarkSaved();
                }
                ApplyDocument();
                if (_recordManager != null && _activeRecord != null)
                {
                    _activeRecord = _recordManager.Touch(_activeRecord);
                }
                RefreshLayoutRecords();
                LayoutStatusText.Text = "已同步当前视图";
                return true;
            }
            catch
            {
                _documentV2 = oldV2;
                _document = oldV1;
                LayoutMapImage.Source = oldSnapshot;
                ApplyDocument();
                throw;
            }
        }

        /// <summary>
        /// Uses the same guards as SyncFromPreview, but records a rejection reason in
        /// _layoutSceneLastRejectionReason instead of returning a value. On success it clears the
        /// snapshot identity, layers and legend items, and autosaves through SaveDocument rather
        /// than the synchronized store save.
        /// </summary>
        internal void ClearMapScene(
            LayoutSceneSyncMode syncMode = LayoutSceneSyncMode.ViewportAndContent,
            int? refreshGeneration = null)
        {
            var contentOnlyRestore = syncMode == LayoutSceneSyncMode.ContentOnly;
            if (refreshGeneration.HasValue && !IsLayoutSceneRefreshCurrent(refreshGeneration.Value))
            {
                _layoutSceneLastRejectionReason = $"stale-generation:{refreshGeneration.Value}";
                return;
            }
            if (_activeRecord == null)
            {
                _layoutSceneLastRejectionReason = "no-active-record";
                return;
            }
            if (!_session.HasOpenLayout)
            {
                _layoutSceneLastRejectionReason = "no-open-layout";
                return;
            }
            if (_store!.IsV2RecoveryBlocked)
            {
                _layoutSceneLastRejectionReason = "recovery-blocked";
                return;
            }
            if (!contentOnlyRestore && (!CanMutateElement("map") || IsMapExtentLocked))
            {
                _layoutSceneLastRejectionReason = "map-frame-locked";
                return;
            }
            _documentV2.HasMapSnapshot = false;
            _documentV2.MapReference.SceneStateVersion = 1;
            _documentV2.MapReference.SnapshotGenerationId = string.Empty;
            _documentV2.MapReference.SnapshotSha256 = string.Empty;
            _documentV2.MapReference.Layers.Clear();
            var emptyMapElement = FindV2Element("map");
            // Content-only clears keep the requested viewport, so a later sync can restore the
            // same extent.
            if (!contentOnlyRestore)
            {
                if (emptyMapElement?.Map != null)
                {
                    emptyMapElement.Map.Viewport = new LayoutMapViewportV2();
                }
            }
            var emptyLegend = FindV2Element("legend");
            if (emptyLegend?.Legend != null)
            {
                emptyLegend.Legend.Items.Clear();
            }
            // V1 is rebuilt only after all V2 edits, so the view model reflects the cleared scene.
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            _legendSnapshotCatalog.Clear();
            LayoutMapImage.Source = null;
            CompleteLayoutSceneRefresh(refreshGeneration, null);
            _session.MarkSceneReady(false);
            _session.MarkDirty();
            ApplyDocument();
            UpdateMapEmptyState();
            RefreshElementProperties();
            SaveDocument("已自动保存");
        }

        /// <summary>
        /// Puts the control into a state with no bound record. A store is created in a new
        /// GUID-named folder under _unboundSessionRoot, so each reset starts from an empty
        /// location. The V1 document loaded from it goes through V2 and back, so both models start
        /// from the same normalized content.
        /// </summary>
        private void ResetToUnboundLayoutState(bool hasRecords)
        {
            // The timer is stopped before _store is replaced, so it is idle while the unbound
            // state is built.
            _saveTimer.Stop();
            _activeRecord = null;
            _renameInProgress = false;
            _session.BindCatalog(hasRecords);
            _store = new LayoutDocumentStore(System.IO.Path.Combine(_unboundSessionRoot, Guid.NewGuid().ToString("N")));
            _document = _store.Load();
            _documentV2 = _store.GetActiveV2() ?? LayoutDocumentV2Migration.FromV1(_document);
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            _legendSnapshotCatalog.Clear();
            LayoutMapImage.Source = null;
            _committedMapSnapshot = null;
            CancelLayoutSceneRefresh("unbound-layout-reset");
            _document.HasMapSnapshot = false;
            _selectedElement = null;
            _selectedLayoutLayerKeys.Clear();
            ApplyDocument();
            UpdateMapEmptyState();
            ApplyRecoveryState();
            ResetLayoutHistory();
        }

        /// <summary>
        /// Returns a copy of the map element's stored viewport, or false with an empty viewport
        /// when none is defined. A manual scale overrides the viewport scale only when it is
        /// positive. Example: ScaleMode "Manual" with 5000 and a viewport scale of 12000 gives
        /// 5000; a manual value of 0 gives 12000.
        /// </summary>
        internal bool TryGetRequestedMapViewport(out LayoutMapViewportV2 viewport)
        {
            viewport = new LayoutMapViewportV2();
            var map = FindV2Element("map")?.Map;
            if (map?.Viewport?.IsDefined != true)
            {
                return false;
            }

            viewport = new LayoutMapViewportV2
            {
                IsDefined = true,
                SpatialReferenceId = map.Viewport.SpatialReferenceId,
                MinX = map.Viewport.MinX,
                MinY = map.Viewport.MinY,
                MaxX = map.Viewport.MaxX,
                MaxY = map.Viewport.MaxY,
                MapUnitsPerMeter = map.Viewport.MapUnitsPerMeter,
                ScaleDenominator = map.ScaleMode == "Manual" && map.ManualScaleDenominator > 0
                    ? map.ManualScaleDenominator
                    : map.Viewport.ScaleDenominator
            };
            return viewport.IsDefined;
        }

        /// <summary>
        /// Pushes both models into every control and canvas element. The order matters: page
        /// dimensions come first, because ApplyBounds writes clamped bounds back before the legend,
        /// scale bar and selection adorner are drawn.
        /// </summary>
        private void ApplyDocument()
        {
            // Setting combo indices and text boxes raises their changed handlers, and those return
            // early while this flag is set instead of saving. The finally block clears it even if
            // validation throws.
            _suppressChanges = true;
            try
            {
                _document.Validate();
                // Any size other than A3 maps to index 0, and any orientation other than Landscape
                // maps to Portrait.
                PageSizeCombo.SelectedIndex = _document.PageSize == "A3" ? 1 : 0;
                OrientationCombo.SelectedIndex = _document.Orientation == "Landscape" ? 1 : 0;
                TitleTextBox.Text = _document.Title;
                TitleFontSizeTextBox.Text = FormatNumber(_document.TitleFontSize);
                LegendTitleTextBox.Text = _document.LegendTitle;
                NorthLabelTextBox.Text = _document.NorthLabel;
                // Unknown MapFit values fall back to index 0, like the size and orientation
                // combos.
                MapFitCombo.SelectedIndex = _document.MapFit switch
                {
                    "Fit" => 1,
                    "Stretch" => 2,
                    _ => 0
                };
                ApplyPageDimensions(initializeMissingBounds: true);
                RefreshExportSettings();
                LayoutTitleText.Text = _document.Title;
                LayoutTitleText.FontSize = _document.TitleFontSize;
                LayoutLegendTitleText.Text = _document.LegendTitle;
                LayoutNorthText.Text = _document.NorthLabel;
                LayoutMapImage.Stretch = ResolveMapStretch(_document.MapFit);
                LayoutMapFrameElement.Visibility = _document.ShowMap ? Visibility.Visible : Visibility.Collapsed;
                LayoutTitleElement.Visibility = _document.ShowTitle ? Visibility.Visible : Visibility.Collapsed;
                LayoutLegendElement.Visibility = _document.ShowLegend ? Visibility.Visible : Visibility.Collapsed;
                LayoutScaleElement.Visibility = _document.ShowScale ? Visibility.Visible : Visibility.Collapsed;
                LayoutNorthArrowElement.Visibility = _document.ShowNorthArrow ? Visibility.Visible : Visibility.Collapsed;
                RefreshCustomElementViews();
                foreach (var element in _documentV2.Elements)
                {
                    ApplyCommonElementState(element.Id);
                }
                ApplyElementOrder();
                RefreshLegend();
                RefreshScaleBar();
                RefreshNorthArrow();
                RefreshLayersPanel();
                RefreshElementProperties();
                UpdateSelectionAdorner();
                UpdateMapEmptyState();
            }
            finally
            {
                _suppressChanges = false;
            }
        }

        /// <summary>
        /// Sizes the page canvas, then places each built-in element and each custom element that
        /// has a view. ApplyBounds clamps the stored bounds as well, so the model never keeps an
        /// off-page rectangle. Pass true only when missing defaults should be created.
        /// </summary>
        private void ApplyPageDimensions(bool initializeMissingBounds)
        {
            var (pageWidth, pageHeight) = GetPageDimensions(_document.PageSize, _document.Orientation);
            LayoutPageCanvas.Width = pageWidth;
            LayoutPageCanvas.Height = pageHeight;
            if (initializeMissingBounds)
            {
                EnsureDefaultBounds(pageWidth, pageHeight);
            }

            ApplyBounds(LayoutMapFrameElement, _document.MapFrame, pageWidth, pageHeight);
            ApplyBounds(LayoutTitleElement, _document.TitleElement, pageWidth, pageHeight);
            ApplyBounds(LayoutLegendElement, _document.LegendElement, pageWidth, pageHeight);
            ApplyBounds(LayoutScaleElement, _document.ScaleElement, pageWidth, pageHeight);
            ApplyBounds(LayoutNorthArrowElement, _document.NorthArrowElement, pageWidth, pageHeight);
            foreach (var custom in _document.CustomElements)
            {
                if (_customElementViews.TryGetValue(custom.Id, out var view))
                {
                    ApplyBounds(view, custom.Bounds, pageWidth, pageHeight);
                }
            }
        }

        /// <summary>
        /// Replaces each unusable V1 bounds with a default based on the page size, then mirrors it
        /// into V2. Example: the map frame starts at 0.075 of the page width and spans 0.85, which
        /// leaves equal 7.5% side margins. Some sizes are fixed, and the legend width is capped at
        /// 210.
        /// </summary>
        private void EnsureDefaultBounds(double pageWidth, double pageHeight)
        {
            if (!IsUsable(_document.MapFrame))
            {
                _document.MapFrame = new LayoutElementBoundsV1
                {
                    X = pageWidth * 0.075,
                    Y = pageHeight * 0.10,
                    Width = pageWidth * 0.85,
                    Height = pageHeight * 0.75
                };
            }
            // Runs even when the bounds were already usable; SynchronizeInitializedBounds itself
            // skips V2 elements that already have a usable size.
            SynchronizeInitializedBounds("map", _document.MapFrame);

            if (!IsUsable(_document.TitleElement))
            {
                _document.TitleElement = new LayoutElementBoundsV1
                {
                    X = pageWidth * 0.075,
                    Y = pageHeight * 0.030,
                    Width = pageWidth * 0.85,
                    Height = 54
                };
            }
            SynchronizeInitializedBounds("title", _document.TitleElement);

            if (!IsUsable(_document.LegendElement))
            {
                _document.LegendElement = new LayoutElementBoundsV1
                {
                    X = pageWidth * 0.105,
                    Y = pageHeight * 0.125,
                    Width = Math.Min(210, pageWidth * 0.28),
                    Height = 110
                };
            }
            SynchronizeInitializedBounds("legend", _document.LegendElement);

            if (!IsUsable(_document.ScaleElement))
            {
                _document.ScaleElement = new LayoutElementBoundsV1
                {
                    X = pageWidth * 0.090,
                    Y = pageHeight * 0.89,
                    Width = 250,
                    Height = 64
                };
            }
            SynchronizeInitializedBounds("scale", _document.ScaleElement);

            if (!IsUsable(_document.NorthArrowElement))
            {
                _document.NorthArrowElement = new LayoutElementBoundsV1
                {
                    X = pageWidth * 0.830,
                    Y = pageHeight * 0.880,
                    Width = 62,
                    Height = 84
                };
            }
            SynchronizeInitializedBounds("north", _document.NorthArrowElement);
        }

        /// <summary>
        /// Converts the V2 millimetre bounds to page units and keeps them when both sides exceed 8,
        /// the same threshold IsUsable uses. Otherwise it writes the V1 bounds converted to
        /// millimetres. Example: with a page 800 units and 200 mm wide, a V1 width of 400 becomes
        /// 100 mm.
        /// </summary>
        private void SynchronizeInitializedBounds(string key, LayoutElementBoundsV1 bounds)
        {
            var element = FindV2Element(key);
            if (element == null)
            {
                return;
            }

            var (widthMm, heightMm, pageWidth, pageHeight) =
                LayoutDocumentV2Migration.GetPageMetrics(_document.PageSize, _document.Orientation);
            var currentWidth = element.BoundsMm.Width * pageWidth / widthMm;
            var currentHeight = element.BoundsMm.Height * pageHeight / heightMm;
            // A zero page width or height in millimetres makes these values non-finite, so such
            // bounds are treated as unset and overwritten.
            if (double.IsFinite(currentWidth) && double.IsFinite(currentHeight) &&
                currentWidth > 8 && currentHeight > 8)
            {
                return;
            }

            element.BoundsMm = new LayoutBoundsMmV2
            {
                X = bounds.X * widthMm / pageWidth,
                Y = bounds.Y * heightMm / pageHeight,
                Width = bounds.Width * widthMm / pageWidth,
                Height = bounds.Height * heightMm / pageHeight
            };
        }

        /// <summary>
        /// Null bounds, NaN or infinite coordinates, and a width or height of 8 or less all count
        /// as unusable.
        /// </summary>
        private static bool IsUsable(LayoutElementBoundsV1? bounds)
        {
            return bounds != null &&
                   double.IsFinite(bounds.X) &&
                   double.IsFinite(bounds.Y) &&
                   double.IsFinite(bounds.Width) &&
                   double.IsFinite(bounds.Height) &&
                   bounds.Width > 8 &&
                   bounds.Height > 8;
        }

        /// <summary>
        /// Limits each side to between 24 and the page size, then shifts the position so the
        /// element stays on the page, and writes the result back into bounds. Example: on a page
        /// 800 wide, X 780 with width 100 keeps width 100 and moves X to 700. Pages smaller than 24
        /// in a dimension make Math.Clamp throw, because its minimum would exceed its maximum.
        /// </summary>
        private static void ApplyBounds(
            FrameworkElement element,
            LayoutElementBoundsV1 bounds,
            double pageWidth,
            double pageHeight)
        {
            var width = Math.Clamp(bounds.Width, 24, pageWidth);
            var height = Math.Clamp(bounds.Height, 24, pageHeight);
            var x = Math.Clamp(bounds.X, 0, Math.Max(0, pageWidth - width));
            var y = Math.Clamp(bounds.Y, 0, Math.Max(0, pageHeight - height));
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            element.Width = width;
            element.Height = height;
            bounds.X = x;
            bounds.Y = y;
            bounds.Width = width;
            bounds.Height = height;
        }

        /// <summary>
        /// Landscape swaps the portrait width and height; any orientation string other than
        /// "Landscape" yields portrait.
        /// </summary>
        private static (double Width, double Height) GetPageDimensions(string pageSize, string orientation)
        {
            var portraitWidth = string.Equals(pageSize, "A3", StringComparison.Ordinal) ? 1123.0 : A4Width;
            var portraitHeight = string.Equals(pageSize, "A3", StringComparison.Ordinal) ? A3Height : 1123.0;
            return string.Equals(orientation, "Landscape", StringComparison.Ordinal)
                ? (portraitHeight, portraitWidth)
                : (portraitWidth, portraitHeight);
        }

        /// <summary>
        /// Pending V1 edits are merged into V2 before V1 is regenerated from V2; without the merge,
        /// unsaved V1 changes would be lost. Unrecognised tags fall back to A4 and Portrait.
        /// Existing bounds are reclamped, and no defaults are created.
        /// </summary>
        private void PageSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressChanges) return;
            if (PageSizeCombo.SelectedItem is not ComboBoxItem sizeItem ||
                OrientationCombo.SelectedItem is not ComboBoxItem orientationItem) return;

            _documentV2 = LayoutDocumentV2Migration.MergeLegacyEdits(_documentV2, _document, false);
            _documentV2.Page.Size = sizeItem.Tag?.ToString() == "A3" ? "A3" : "A4";
            _documentV2.Page.Orientation = orientationItem.Tag?.ToString() == "Landscape"
                ? "Landscape"
                : "Portrait";
            _documentV2.Validate();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyPageDimensions(initializeMissingBounds: false);
            UpdateExportPixelSize();
            UpdateSelectionAdorner();
            RefreshElementProperties();
            SaveDocument("已自动保存");
        }

        /// <summary>
        /// Selects the combos by tag and shows only the options that apply to the current format:
        /// quality for JPEG, compression for TIFF, and background choice for PNG and TIFF.
        /// </summary>
        private void RefreshExportSettings()
        {
            var export = _documentV2.Export;
            SelectComboTag(ExportFormatCombo, export.Format);
            SelectComboTag(ExportDpiCombo, export.Dpi.ToString(CultureInfo.InvariantCulture));
            SelectComboTag(ExportBackgroundCombo, export.BackgroundMode);
            ExportJpegQualitySlider.Value = export.JpegQuality;
            SelectComboTag(ExportTiffCompressionCombo, export.TiffCompression);

            var isJpeg = export.Format == "Jpeg";
            var isTiff = export.Format == "Tiff";
            ExportJpegQualityPanel.Visibility = isJpeg ? Visibility.Visible : Visibility.Collapsed;
            ExportTiffCompressionPanel.Visibility = isTiff ? Visibility.Visible : Visibility.Collapsed;
            ExportBackgroundCombo.IsEnabled = export.Format is "Png" or "Tiff";
            UpdateExportPixelSize();
        }

        /// <summary>
        /// Shows the export size computed from the page size in millimetres and the DPI. N0 formats
        /// each side with the current culture's group separators.
        /// </summary>
        private void UpdateExportPixelSize()
        {
            var export = _documentV2.Export;
            var (widthMm, heightMm, _, _) = LayoutDocumentV2Migration.GetPageMetrics(
                _documentV2.Page.Size,
                _documentV2.Page.Orientation);
            var (width, height) = ResolveExportPixelSize(widthMm, heightMm, export.Dpi);
            ExportPixelSizeText.Text = $"{width:N0} × {height:N0} px";
        }

        private void ExportSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CommitExportSettings();
        }

        private void ExportJpegQualitySlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            CommitExportSettings();
        }

        /// <summary>
        /// Returns early while changes are suppressed or any combo has no ComboBoxItem selected.
        /// Missing tags default to Png, Page and Zip. A DPI tag that fails to parse as an invariant
        /// integer becomes 300.
        /// </summary>
        private void CommitExportSettings()
        {
            if (_suppressChanges ||
                ExportFormatCombo.SelectedItem is not ComboBoxItem formatItem ||
                ExportDpiCombo.SelectedItem is not ComboBoxItem dpiItem ||
                ExportBackgroundCombo.SelectedItem is not ComboBoxItem backgroundItem ||
                ExportTiffCompressionCombo.SelectedItem is not ComboBoxItem tiffItem)
            {
                return;
            }

            var export = _documentV2.Export;
            export.Format = formatItem.Tag?.ToString() ?? "Png";
            export.Dpi = int.TryParse(dpiItem.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dpi)
                ? dpi
                : 300;
            export.BackgroundMode = backgroundItem.Tag?.ToString() ?? "Page";
            if (export.Format is "Jpeg" or "Bmp")
            {
                // Opaque encoders cannot preserve alpha; normalize rather than pretending the choice exists.
                export.BackgroundMode = "Page";
            }
            // The slider is continuous, so the quality is rounded, for example 87.6 becomes 88.
            export.JpegQuality = (int)Math.Round(ExportJpegQualitySlider.Value);
            export.TiffCompression = tiffItem.Tag?.ToString() ?? "Zip";
            _documentV2.Validate();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);

            // RefreshExportSettings reselects the combos and slider, which raises this method's
            // own handlers again. Suppressing changes during that call stops the recursion and a
            // second save.
            var wasSuppressed = _suppressChanges;
            _suppressChanges = true;
            try
            {
                RefreshExportSettings();
            }
            finally
            {
                _suppressChanges = wasSuppressed;
            }
            SaveDocument("已自动保存");
        }

        /// <summary>
        /// Converts millimetres to inches and multiplies by the DPI, with each side at least 1
        /// pixel. Example: 100 mm at 300 dpi gives round(1181.1) = 1181 px.
        /// </summary>
        private static (int Width, int Height) ResolveExportPixelSize(double widthMm, double heightMm, int dpi)
        {
            return (
                Math.Max(1, (int)Math.Round(widthMm / 25.4 * dpi)),
                Math.Max(1, (int)Math.Round(heightMm / 25.4 * dpi)));
        }

        /// <summary>
        /// Rescales bounds in proportion to a page size change, in place. Unusable bounds and a
        /// zero or negative old size are left as they are. Example: when the width grows from 800
        /// to 1000, X 80 becomes 100 and width 400 becomes 500.
        /// </summary>
        private static void ScaleBounds(
            LayoutElementBoundsV1 bounds,
            double oldWidth,
            double oldHeight,
            double newWidth,
            double newHeight)
        {
            if (!IsUsable(bounds) || oldWidth <= 0 || oldHeight <= 0)
            {
                return;
            }

            bounds.X *= newWidth / oldWidth;
            bounds.Width *= newWidth / oldWidth;
            bounds.Y *= newHeight / oldHeight;
            bounds.Height *= newHeight / oldHeight;
        }

        private void TitleTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Changes only the V1 title, as do the other V1 edit paths that merge into V2 later.
            // Blank input is stored as the default "地图" rather than an empty title.
            if (_suppressChanges || !CanMutateElement("title")) return;
            _document.Title = string.IsNullOrWhiteSpace(TitleTextBox.Text) ? "地图" : TitleTextBox.Text.Trim();
            LayoutTitleText.Text = _document.Title;
            SaveDocument("已自动保存");
        }
    }
}
