/*
 * Handles mouse and keyboard interaction on a map preview canvas: middle-button and arrow-key
 * panning, zoom keys, click picking of features, and the right-click selection menu. A pick turns
 * a screen point into map coordinates using _projOffsetX/_projOffsetY and _projScale, with an
 * 8-pixel tolerance. It then either queries source layers on a background task or picks from
 * in-memory hit data. The selection fields (_selectedOids, _selectedOid, _selectionActivation,
 * _selectionData) are changed only through ApplyFeatureSelection and ClearFeatureSelection, which
 * cancel pending reads, render and raise events. Background reads carry request counters and
 * cancellation sources, so only the newest result is applied on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        private void PreviewCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Panning starts only when the middle button is pressed and the pan-mode setting is
            // "middle"; any other press is left for other handlers.
            if (e.ChangedButton != MouseButton.Middle || AppSettings.Current.SpatialPreviewPanMode != "middle")
                return;

            // Without data bounds there is no projection to pan against, so the press is ignored.
            if (_data == null || !_data.HasBounds)
                return;

            // Focus is taken so that the canvas's PreviewKeyDown receives later arrow, zoom and
            // Escape keys.
            PreviewCanvas.Focus();
            // The start point is measured against PreviewViewport, the same element MouseMove
            // uses, so both deltas share one origin.
            BeginPan(MouseButton.Middle, e.GetPosition(PreviewViewport));
            e.Handled = true;
        }

        private void PreviewCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPanning)
                return;

            // Only the button that started the pan can end it, so releasing another button
            // mid-drag keeps the pan going.
            if (e.ChangedButton != _panButton)
                return;

            EndPan();
            e.Handled = true;
        }

        private void BeginPan(MouseButton button, System.Windows.Point start)
        {
            // 平移开始：暂停自动构建，把资源让给交互画布；随后只显示临时预览。
            CancelAutomaticPrebuildForInteraction();
            _isPanning = true;
            _panButton = button;
            _pressValid = false;
            _panStart = start;
            // The view center at press time is kept as a fixed reference. MouseMove recomputes the
            // center from this snapshot plus the total drag offset rather than adding small steps,
            // so rounding does not build up over a long drag.
            _panCenterX = _viewCenterX;
            _panCenterY = _viewCenterY;
            // Capturing the mouse keeps move and up events coming when the cursor leaves the
            // canvas, which EndPan relies on to release the capture.
            PreviewCanvas.CaptureMouse();
            PreviewCanvas.Cursor = System.Windows.Input.Cursors.SizeAll;
        }

        private void EndPan()
        {
            _isPanning = false;
            PreviewCanvas.ReleaseMouseCapture();
            PreviewCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
            if (_data != null && _data.HasBounds)
            {
                // At the end of a pan the preview is updated with promoteStableFrame set to true,
                // unlike the false used during moves, and a deferred render is then requested.
                UpdateInteractionPreview(false, force: true);
                RequestDeferredRender(120);
            }
        }

        private void PreviewCanvas_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_data == null || !_data.HasBounds) return;
            // Sizes below 200 are raised to 200, so the zoom center stays at a usable point before
            // layout has given the viewport a real size.
            double w = Math.Max(PreviewViewport.ActualWidth, 200);
            double h = Math.Max(PreviewViewport.ActualHeight, 200);
            var center = new System.Windows.Point(w / 2, h / 2);

            if (e.Key == Key.F)
            {
                FitCurrentData();
            }
            else if (e.Key == Key.Escape)
            {
                // 锁定时 Escape 由宿主处理（通知宿主），这里静默忽略
                if (_selectionPreviewLocked)
                    return;
                ClearFeatureSelection();
            }
            else if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                ZoomAtScreen(center, zoomIn: true, fine: false);
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                ZoomAtScreen(center, zoomIn: false, fine: false);
            }
            else if (e.Key == Key.Left)
            {
                PanByScreenOffset(-40, 0);
            }
            else if (e.Key == Key.Right)
            {
                PanByScreenOffset(40, 0);
            }
            else if (e.Key == Key.Up)
            {
                PanByScreenOffset(0, -40);
            }
            else if (e.Key == Key.Down)
            {
                PanByScreenOffset(0, 40);
            }
            else
            {
                // Keys not handled here return without setting Handled, so other handlers still
                // get them.
                return;
            }

            e.Handled = true;
        }

        private void PanByScreenOffset(double dxScreen, double dyScreen)
        {
            // A non-positive scale would divide by zero or flip direction, so the pan is skipped.
            if (_data == null || !_data.HasBounds || _projScale <= 0) return;
            CancelAutomaticPrebuildForInteraction();
            // Screen offsets become map units by dividing by the scale: at _projScale 4, a
            // 40-pixel arrow step moves the center 10 map units.
            _viewCenterX += dxScreen / _projScale;
            // Screen Y grows downward and map Y grows upward, hence the minus: Down (dy 40) lowers
            // the center Y, and Up (dy -40) raises it.
            _viewCenterY -= dyScreen / _projScale;
            // Marks the center as set explicitly; it is set the same way during drag panning.
            _viewCenterReady = true;
            UpdateInteractionPreview(false, force: true);
            RequestDeferredRender(120);
        }

        private void PreviewCanvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_current == null || _data == null || !_projReady)
                return;

            var screen = e.GetPosition(PreviewCanvas);

            // 在锁定模式下跳过右键命中
            FeatureHit? hitFeature = _selectionPreviewLocked ? (FeatureHit?)null : TryHitFeatureAtScreen(screen);
            // A right-click on a feature outside the current selection, or on another layer,
            // replaces the selection with that feature without raising FeaturePicked. A
            // right-click on a feature that is already selected keeps the whole multi-selection
            // for the menu.
            if (!_selectionPreviewLocked && hitFeature.HasValue
                && (!IsSameLayer(_selectionActivation, hitFeature.Value.Activation)
                    || !_selectedOids.Contains(hitFeature.Value.Oid)))
            {
                ApplyFeatureSelection(
                    hitFeature.Value.Oid,
                    additive: false,
                    raiseFeaturePicked: false,
                    hitFeature.Value.Activation);
            }

            // With nothing selected there is nothing for the menu to act on, so no menu opens.
            if (_selectedOids.Count == 0)
                return;

            var menu = new ContextMenu { Style = UiKit.ContextMenuStyle(), PlacementTarget = PreviewCanvas, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            // The "open in main view" item appears only in locked mode; it hands the selection to
            // the host through FeatureSelectionPreviewRequested.
            if (_selectionPreviewLocked)
            {
                var openInMain = new MenuItem { Header = "在主视图中预览", Icon = UiKit.MenuGlyph("\uE8A7"), Style = UiKit.MenuItemStyle() };
                openInMain.Click += (_, _) => RequestHostSelectionPreview();
                menu.Items.Add(openInMain);
            }

            var zoomSelectedMenu = new MenuItem { Header = "缩放至所选项", Icon = UiKit.MenuGlyph("\uE8A7"), Style = UiKit.MenuItemStyle() };
            zoomSelectedMenu.Click += async (_, _) => await ZoomToSelectedFeaturesAsync();
            menu.Items.Add(zoomSelectedMenu);
            menu.Items.Add(UiKit.MenuSeparator());

            var exportShpMenu = new MenuItem { Header = "导出所选要素为 Shapefile", Icon = UiKit.MenuGlyph("\uEDE1"), Style = UiKit.MenuItemStyle() };
            // Both export items stay visible but are disabled when the feature gate reports
            // spatial export as off.
            bool spatialExportAllowed = FeatureGate.IsEnabled("gdbpreviewer.intrinsic.spatial-export");
            exportShpMenu.IsEnabled = spatialExportAllowed;
            exportShpMenu.Click += (_, _) => ExportSelectedFeaturesTo("shp");
            menu.Items.Add(exportShpMenu);

            var exportGdbMenu = new MenuItem { Header = "导出所选要素为 .gdb", Icon = UiKit.MenuGlyph("\uEDE1"), Style = UiKit.MenuItemStyle() };
            exportGdbMenu.IsEnabled = spatialExportAllowed;
            exportGdbMenu.Click += (_, _) => ExportSelectedFeaturesTo("gdb");
            menu.Items.Add(exportGdbMenu);

            menu.IsOpen = true;
            e.Handled = true;
        }

        private void RequestHostSelectionPreview()
        {
            // Falls back to the current layer when the selection has no layer of its own.
            var activation = _selectionActivation ?? _current;
            if (activation == null || _selectedOids.Count == 0)
                return;

            FeatureSelectionPreviewRequested?.Invoke(this, new FeatureSelectionPreviewEventArgs(activation, _selectedOids, _focusedSelectionOids));
        }

        private async Task ZoomToSelectedFeaturesAsync()
        {
            var activation = _selectionActivation ?? _current;
            // Negative ids are dropped and duplicates removed before reading; an empty result
            // shows the status hint and stops.
            long[] requestedOids = _selectedOids.Where(oid => oid >= 0).Distinct().ToArray();
            if (activation == null || !activation.HasGeometry || requestedOids.Length == 0)
            {
                TxtPreviewStatus.Text = "请先选择要缩放的要素。";
                return;
            }

            // A newer zoom cancels the previous one. The counter and the CTS let the previous call
            // notice that it is stale after its await.
            _selectionLocateCts?.Cancel();
            _selectionLocateCts?.Dispose();
            var locateCts = new CancellationTokenSource();
            var locateToken = locateCts.Token;
            _selectionLocateCts = locateCts;
            int locateRequestId = ++_locateRequestId;
            // The set is the snapshot the finished read is compared against; if the user changes
            // the selection meanwhile, the zoom is dropped.
            var selectedSet = requestedOids.ToHashSet();

            try
            {
                var data = _selectionData;
                // Overlay data that already yields bounds for these ids is reused; otherwise the
                // features are read and indexed on a thread-pool thread.
                if (data == null || !TryGetSelectedBounds(data, selectedSet, out _, null))
                {
                    try
                    {
                        data = await Task.Run(() =>
                        {
                            var loaded = ReadSelectedFeatures(activation, requestedOids, locateToken);
                            locateToken.ThrowIfCancellationRequested();
                            loaded.BuildIndex(locateToken);
                            locateToken.ThrowIfCancellationRequested();
                            return loaded;
                        }, locateToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation means a newer request or selection change won, so it ends
                        // quietly without touching the status text.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // An error message is shown only if this is still the newest zoom request,
                        // so an old failure cannot overwrite newer status.
                        if (locateRequestId == _locateRequestId)
                            TxtPreviewStatus.Text = "缩放失败：" + ex.Message;
                        return;
                    }
                }

                if (locateToken.IsCancellationRequested)
                    return;

                // After the await, any of these checks failing means the result no longer matches
                // what is on screen, so it is discarded.
                if (locateRequestId != _locateRequestId
                    || !IsSameLayer(_selectionActivation, activation)
                    || !_selectedOids.SetEquals(selectedSet))
                    return;

                if (!TryGetSelectedBounds(data, selectedSet, out var bounds, null))
                {
                    TxtPreviewStatus.Text = "所选要素未读取到可绘制几何。";
                    return;
                }

                // The loaded features are stored as the selection overlay data, so the next zoom
                // to the same selection skips the read.
                _selectionData = data;
                FocusBounds(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
                HideEmpty();
                Render();
                TxtPreviewStatus.Text = requestedOids.Length == 1
                    ? "已缩放至所选项"
                    : $"已缩放至 {requestedOids.Length:N0} 个所选项";
            }
            finally
            {
                // The field is cleared only if it still holds this call's source; a newer call may
                // already have replaced it. Either way this call disposes its own source.
                if (ReferenceEquals(_selectionLocateCts, locateCts))
                    _selectionLocateCts = null;
                locateCts.Dispose();
            }
        }

        private FeatureHit? TryHitFeatureAtScreen(System.Windows.Point screen)
        {
            if (_data == null || !_projReady || _projScale <= 0)
                return null;

            // When the current layer can be drawn through the native viewport, this returns no
            // hit. A right-click then works only on the existing selection.
            if (CanUseNativeViewport(_current))
                return null;

            var hitData = _hitData ?? _data;
            // Screen to map conversion: with _projOffsetX 100 and _projScale 2, screen X 300 gives
            // map X 100. Y is taken from the offset minus the screen Y because the axes point
            // opposite ways.
            double mapX = (screen.X - _projOffsetX) / _projScale;
            double mapY = (_projOffsetY - screen.Y) / _projScale;
            // The tolerance is a fixed 8 screen pixels: at scale 2 that is 4 map units, so the
            // click box is 8 by 8 map units around the point.
            double tolerance = 8 / _projScale;
            var clickBounds = new Bounds(mapX - tolerance, mapY - tolerance, mapX + tolerance, mapY + tolerance);
            var result = TryPickOid(hitData, clickBounds, mapX, mapY, tolerance);
            // An uncertain pick shows the status hint but can still return an id if one was found.
            if (result.Uncertain)
                ShowPickUncertainStatus();

            var activation = ResolvePickActivation(result.LayerId);
            if (!result.Oid.HasValue || activation == null)
                return null;

            return new FeatureHit(activation, result.Oid.Value);
        }

        private void PreviewCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // During a drag the center is the press-time center minus the total offset: dragging
            // 50 pixels right at scale 2 moves the center 25 units west, so the map follows the
            // cursor.
            if (_isPanning && _projScale > 0)
            {
                var position = e.GetPosition(PreviewViewport);
                double dx = position.X - _panStart.X;
                double dy = position.Y - _panStart.Y;
                _viewCenterX = _panCenterX - dx / _projScale;
                _viewCenterY = _panCenterY + dy / _projScale;
                _viewCenterReady = true;
                // promoteStableFrame is false during moves; EndPan passes true once the pan
                // finishes.
                UpdateInteractionPreview(false, force: false);
            }

            // The readout runs on every move, panning or not, and uses canvas coordinates like the
            // hit tests.
            UpdateCoordReadout(e.GetPosition(PreviewCanvas));
        }

        private void PreviewCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (TxtCoordReadout != null)
                TxtCoordReadout.Text = string.Empty;
        }

        private void UpdateCoordReadout(System.Windows.Point screen, bool force = false)
        {
            if (TxtCoordReadout == null)
                return;

            // Shape-only mode shows no coordinates at all.
            if (_shapeOnlyPreviewMode)
            {
                TxtCoordReadout.Text = string.Empty;
                return;
            }

            if (!_projReady || _data == null || !_data.HasBounds || _projScale <= 0)
            {
                TxtCoordReadout.Text = string.Empty;
                return;
            }

            if (!force)
            {
                // Updates are throttled to one per 60 ms using Stopwatch ticks. The first call,
                // when _lastCoordinateReadoutTicks is 0, always updates. A forced call skips the
                // check and leaves the timestamp unchanged.
                long now = Stopwatch.GetTimestamp();
                long last = _lastCoordinateReadoutTicks;
                if (last != 0 && (now - last) * 1000d / Stopwatch.Frequency < 60)
                    return;
                _lastCoordinateReadoutTicks = now;
            }

            double mapX = (screen.X - _projOffsetX) / _projScale;
            double mapY = (_projOffsetY - screen.Y) / _projScale;
            // Invariant culture keeps the decimal point fixed whatever the system locale is; up to
            // three decimals are shown.
            TxtCoordReadout.Text = string.Format(CultureInfo.InvariantCulture, "X: {0:0.###}  Y: {1:0.###}", mapX, mapY);
        }

        private void PerformHitTest(System.Windows.Point screen)
        {
            if (_data == null || _current == null || !_projReady || _projScale <= 0)
                return;

            CancelAutomaticPrebuildForInteraction();
            var hitData = _hitData ?? _data;
            if (hitData == null)
                return;

            double mapX = (screen.X - _projOffsetX) / _projScale;
            double mapY = (_projOffsetY - screen.Y) / _projScale;
            double tolerance = 8 / _projScale;
            var clickBounds = new Bounds(mapX - tolerance, mapY - tolerance, mapX + tolerance, mapY + tolerance);
            // Whether this click adds to the selection depends on the configured modifier setting
            // and the keys held now.
            bool additive = IsAdditiveSelectionModifier(AppSettings.Current.SpatialPreviewMultiSelectModifier, Keyboard.Modifiers);

            // If any layer can be queried at its source, picking runs asynchronously in
            // BeginSourceHitTest and this method returns at once. Otherwise it picks synchronously
            // from the in-memory hit data.
            var layers = GetSourcePickLayersTopmost();
            if (layers.Count > 0)
            {
                BeginSourceHitTest(layers, clickBounds, mapX, mapY, tolerance, additive);
                return;
            }

            var result = TryPickOid(hitData, clickBounds, mapX, mapY, tolerance);
            long? oid = result.Oid;
            if (oid.HasValue)
            {
                var activation = ResolvePickActivation(result.LayerId) ?? _current;
                ApplyFeatureSelection(oid.Value, additive, raiseFeaturePicked: !additive, activation);
                return;
            }

            // An uncertain pick with no id leaves the selection untouched rather than clearing it.
            if (result.Uncertain)
            {
                ShowPickUncertainStatus();
                return;
            }

            // A plain click on empty space clears the selection; an additive click on empty space
            // keeps it.
            if (!additive)
                ClearFeatureSelection();
        }

        private IReadOnlyList<LayerActivationEventArgs> GetSourcePickLayersTopmost()
        {
            if (_activeLayers != null && _activeLayers.Count > 0)
                return _activeLayers.Where(CanUseNativeViewport).Reverse().ToArray();

            if (!CanUseNativeViewport(_current))
                return Array.Empty<LayerActivationEventArgs>();

            return new[] { _current };
        }

        private LayerActivationEventArgs ResolvePickActivation(int layerId)
        {
            // layerId indexes _activeLayers; a negative or out-of-range id, such as -1, falls back
            // to _current.
            if (_activeLayers != null && layerId >= 0 && layerId < _activeLayers.Count)
                return _activeLayers[layerId];

            return _current;
        }

        private void BeginSourceHitTest(
            IReadOnlyList<LayerActivationEventArgs> layers,
            Bounds clickBounds,
            double mapX,
            double mapY,
            double tolerance,
            bool additive)
        {
            // Each pick gets a new id. ClearFeatureSelection also bumps this counter, so a click
            // that clears the selection invalidates a pick still in flight.
            int pickRequestId = Interlocked.Increment(ref _pickRequestId);
            // Fields are copied before Task.Run, so the background pick works on a fixed snapshot
            // while the UI thread may replace _data, _hitData or the layer list.
            var capturedData = _data;
            var capturedHitData = _hitData ?? capturedData;
            var capturedLayers = layers.ToArray();
            IReadOnlyList<LayerActivationEventArgs> frameLayers = _activeLayers != null && _activeLayers.Count > 0
                ? _activeLayers
                : _current == null ? Array.Empty<LayerActivationEventArgs>() : new[] { _current };
            var capturedFrameLayers = frameLayers.ToArray();
            var capturedCurrent = _current;

            Task.Run(() =>
            {
                foreach (var layer in capturedLayers)
                {
                    try
                    {
                        // Per layer, the native point hit test is tried first. Failing that,
                        // geometry inside the click box is read and picked. The first layer with a
                        // hit wins.
                        if (TryNativeHitTestPoint(layer, mapX, mapY, tolerance, out long? nativeOid) && nativeOid.HasValue)
                            return new SourcePickResult(layer, nativeOid, false);

                        var result = TryPickOid(ReadPickGeometry(layer, clickBounds), clickBounds, mapX, mapY, tolerance);
                        // An uncertain result stops the loop at once and reports uncertainty
                        // instead of trying lower layers.
                        if (result.Uncertain)
                            return new SourcePickResult(null, null, true);

                        if (result.Oid.HasValue)
                            return new SourcePickResult(layer, result.Oid, false);
                    }
                    catch (Exception ex)
                    {
                        // A failing layer is logged and skipped, so one broken layer does not stop
                        // picks on the others.
                        DiagnosticsLog.Perf("图层拾取失败 " + DescribeLayerForPerf(layer) + ": " + ex.Message);
                    }
                }

                // If no source layer yields a hit, the pick falls back to the in-memory frame that
                // was on screen at click time.
                return TryPickPresentedFrame(capturedHitData, capturedFrameLayers, capturedCurrent, clickBounds, mapX, mapY, tolerance);
            }).ContinueWith(task =>
            {
                // The continuation runs on the thread pool and only posts back to the dispatcher,
                // skipping this when the task failed or the dispatcher is shutting down.
                if (task.IsCanceled || task.IsFaulted || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The result is applied only if no newer pick or clear happened and the
                    // displayed data is the same object as at click time.
                    if (pickRequestId != _pickRequestId || !ReferenceEquals(_data, capturedData))
                        return;

                    var pick = task.Result;
                    // A hit on a layer that is no longer displayed is not selected and falls
                    // through to the uncertain or clear handling.
                    if (pick.Activation != null && pick.Oid.HasValue && IsLayerDisplayed(pick.Activation))
                    {
                        ApplyFeatureSelection(pick.Oid.Value, additive, raiseFeaturePicked: !additive, pick.Activation);
                        return;
                    }

                    if (pick.Uncertain)
                    {
                        ShowPickUncertainStatus();
                        return;
                    }

                    if (!additive)
                        ClearFeatureSelection();
                }));
            }, TaskScheduler.Default);
        }

        private static SourcePickResult TryPickPresentedFrame(
            GeometryData hitData,
            IReadOnlyList<LayerActivationEventArgs> frameLayers,
            LayerActivationEventArgs current,
            Bounds clickBounds,
            double mapX,
            double mapY,
            double tolerance)
        {
            if (hitData == null)
                return new SourcePickResult(null, null, false);

            var result = TryPickOid(hitData, clickBounds, mapX, mapY, tolerance);
            if (result.Uncertain)
                return new SourcePickResult(null, null, true);

            if (!result.Oid.HasValue)
                return new SourcePickResult(null, null, false);

            // Layer ids from the frame index into the captured frame-layer snapshot, not the live
            // list; an out-of-range id falls back to the captured current layer.
            var activation = result.LayerId >= 0 && result.LayerId < frameLayers.Count
                ? frameLayers[result.LayerId]
                : current;
            if (activation != null)
                return new SourcePickResult(activation, result.Oid, false);

            return new SourcePickResult(null, null, false);
        }

        private void ShowPickUncertainStatus()
        {
            if (TxtPreviewStatus != null)
                TxtPreviewStatus.Text = "点击位置候选要素过多，结果不确定；请放大后重试。";
        }

        private bool TryNativeHitTestPoint(LayerActivationEventArgs activation, double mapX, double mapY, double tolerance, out long? oid)
        {
            oid = null;
            // Only point, line and polygon layers with native raster support are queried; for any
            // other layer this returns false and the caller reads geometry instead.
            if (!IsPointLinePolygonLayer(activation) || !CanUseNativeRasterLayer(activation))
                return false;

            var queryBounds = new Bounds(mapX - tolerance, mapY - tolerance, mapX + tolerance, mapY + tolerance);
            ISpatialProjection projection = CreateDefaultProjectionForLayer(activation, queryBounds);
            double sourceX = mapX;
            double sourceY = mapY;
            double sourceTolerance = tolerance;
            // When the layer's projection is not identity, the point is unprojected into source
            // coordinates. The tolerance becomes half the larger side of the unprojected click
            // box: an 8 by 8 map-unit box that unprojects to 0.0001 by 0.00008 gives 0.00005.
            if (projection.CanProject && !projection.IsIdentity)
            {
                if (!projection.TryUnproject(mapX, mapY, out sourceX, out sourceY))
                    return false;

                var sourceBounds = UnprojectBoundsForSource(queryBounds, projection);
                sourceTolerance = Math.Max(sourceBounds.MaxX - sourceBounds.MinX, sourceBounds.MaxY - sourceBounds.MinY) * 0.5;
            }

            NativeHitTestResult hit = default;
            // Native session lookup and the hit test run under _nativeSessionLock because this
            // method is called from background pick tasks.
            lock (_nativeSessionLock)
            {
                if (!TryGetNativeSessionLocked(activation, out GdbPreviewNativeSession session) || session == null)
                    return false;

                if (!session.TryHitTestPoint(activation.LayerIndex, sourceX, sourceY, sourceTolerance, out hit))
                    return false;

                // Only hits that were read directly and have a non-negative feature id count;
                // anything else lets the caller fall back to reading geometry.
                if (!hit.Hit || !hit.DirectRead || hit.Fid < 0)
                    return false;

                oid = hit.Fid;
                return true;
            }
        }

        private void ClearFeatureSelection()
        {
            // Returns early when nothing is selected, so repeated Escape presses or empty clicks
            // do not re-render or raise selection events.
            if (_selectedOids.Count == 0 && !_selectedOid.HasValue)
                return;

            // Bumping the pick id drops any background pick that finishes after the clear.
            _pickRequestId++;
            CancelSelectionReads();
            _selectedOid = null;
            _selectedOids.Clear();
            _selectionActivation = null;
            _selectionData = null;
            ClearFocusedSelection();
            InvalidateSelectionPresentation();
            Render();
            RaiseSpatialSelectionChanged();
        }

        private void ApplyFeatureSelection(long oid, bool additive, bool raiseFeaturePicked, LayerActivationEventArgs activation)
        {
            CancelAutomaticPrebuildForInteraction();
            CancelSelectionReads();
            // Picking on a different layer discards the old selection and forces a single
            // selection, because selected ids are meaningful only within one layer.
            if (!IsSameLayer(_selectionActivation, activation))
            {
                additive = false;
                _selectedOid = null;
                _selectedOids.Clear();
            }
            _selectionActivation = activation;
            // Old overlay geometry is dropped at once; QueueSelectionOverlayFrameLoad loads it
            // again for the new id set.
            _selectionData = null;

            if (additive)
            {
                // Additive clicks toggle: with {3, 7} selected, clicking 7 again leaves {3}, and
                // _selectedOid becomes 3.
                if (!_selectedOids.Add(oid))
                    _selectedOids.Remove(oid);

                _selectedOid = GetSingleSelectedOid();
                // Toggling off the last feature also clears the selection layer, leaving no
                // selection at all.
                if (_selectedOids.Count == 0)
                    _selectionActivation = null;

                ClearFocusedSelection();
                InvalidateSelectionPresentation();
                if (_selectedOids.Count > 0)
                    QueueSelectionOverlayFrameLoad(activation, _selectedOids.ToArray());

                Render();
                RaiseSpatialSelectionChanged();
                // MultiFeatureSelectionChanged is raised only when more than one feature is
                // selected. FeaturePicked is raised only on the non-additive path.
                if (_selectedOids.Count > 1)
                    MultiFeatureSelectionChanged?.Invoke(_selectedOids.Count);
                return;
            }

            _selectedOids.Clear();
            _selectedOids.Add(oid);
            _selectedOid = oid;
            ClearFocusedSelection();
            InvalidateSelectionPresentation();
            QueueSelectionOverlayFrameLoad(activation, new[] { oid });
            Render();
            RaiseSpatialSelectionChanged();
            if (raiseFeaturePicked)
                FeaturePicked?.Invoke(this, new FeaturePickedEventArgs(activation, oid));
        }

        /// <summary>
        /// Runs fire-and-forget; every exception is caught inside, so a failed read is only logged.
        /// </summary>
        private async void QueueSelectionOverlayFrameLoad(LayerActivationEventArgs activation, IReadOnlyCollection<long> oids)
        {
            if (activation == null || !activation.HasLayer || !activation.HasGeometry || oids.Count == 0)
                return;

            long[] requestedOids = oids.Where(oid => oid >= 0).Distinct().ToArray();
            if (requestedOids.Length == 0)
                return;

            // A new overlay load cancels the previous one, and the request id marks which load is
            // newest.
            _selectionOverlayCts?.Cancel();
            _selectionOverlayCts?.Dispose();
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            _selectionOverlayCts = cts;
            int requestId = Interlocked.Increment(ref _selectionOverlayRequestId);
            var captured = activation;

            try
            {
                var data = await Task.Run(() =>
                {
                    var loaded = ReadSelectedFeatures(captured, requestedOids, token);
                    token.ThrowIfCancellationRequested();
                    loaded.FrameKind = GeometryFrameKind.Selection;
                    loaded.BuildIndex(token);
                    token.ThrowIfCancellationRequested();
                    return loaded;
                }, token);

                token.ThrowIfCancellationRequested();
                if (!data.HasBounds)
                    return;

                // A result is dropped if a newer load started or the selection moved to another
                // layer.
                if (requestId != _selectionOverlayRequestId || !IsSameLayer(_selectionActivation, captured))
                    return;

                // The data is kept if at least one requested id is still selected; it is dropped
                // only when every requested id has been deselected.
                if (!requestedOids.Any(oid => _selectedOids.Contains(oid)))
                    return;

                _selectionData = data;
                InvalidateSelectionPresentation();
                // Only the overlay is refreshed, not the whole map, so showing a selection does
                // not redraw the base layers.
                RefreshSelectionOverlayOnly();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Perf("选中要素叠加读取失败 " + DescribeLayerForPerf(captured) + ": " + ex.Message);
            }
            finally
            {
                if (ReferenceEquals(_selectionOverlayCts, cts))
                    _selectionOverlayCts = null;
                cts.Dispose();
            }
        }

        private void RefreshSelectionOverlayOnly()
        {
            // Without a ready projection the overlay cannot be placed, so a full Render is done
            // instead.
            if (!_projReady || _projScale <= 0)
            {
                Render();
                return;
            }

            double w = Math.Max(PreviewViewport.ActualWidth, 200);
            double h = Math.Max(PreviewViewport.ActualHeight, 200);
            UpdateSelectionOverlay(w, h, _projScale, _projOffsetX, _projOffsetY);
        }

        private long? GetSingleSelectedOid()
        {
            if (_selectedOids.Count != 1)
                return null;

            // Returns the one element of the set; the loop exits on its first pass.
            foreach (long oid in _selectedOids)
                return oid;

            return null;
        }
    }
}
