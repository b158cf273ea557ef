/*
 * Runs the control's background cache work and deferred redraws. The automatic tile-cache prebuild
 * for the current viewport waits for a delay. It then runs on the UI thread only if the viewport
 * key still matches, no other prebuild owns _prebuildCts, nothing is selected, and the key is not
 * already handled. The annotation label prebuild works out a cache viewport and scale, builds the
 * cache on a worker thread, and applies results on the UI thread only for the latest request in
 * _prebuildRequestId. Only the run that set _prebuildCts releases it.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Infrastructure.Native;
using Microsoft.Win32;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    private async Task ScheduleAutomaticCurrentViewportTileCachePrebuildAsync(
        GeometryData frame,
        string expectedKey,
        CancellationTokenSource cts,
        Action onCompleted)
    {
        try
        {
            // ConfigureAwait(false) resumes on a pool thread, so the checks below and all UI work
            // go through the Dispatcher. A cancel during the delay throws and lands in the catch.
            await Task.Delay(AutomaticPrebuildDelayMs, cts.Token).ConfigureAwait(false);
            if (cts.IsCancellationRequested || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // The dispatched lambda returns a Task, so Unwrap makes this await last until the
            // prebuild itself finishes, not just until it starts. The finally block therefore runs
            // after the work.
            await Dispatcher.InvokeAsync(() =>
                ExecuteAutomaticCurrentViewportTileCachePrebuildAsync(frame, expectedKey, cts.Token)).Task.Unwrap();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged, not rethrown; other exceptions still propagate after the
            // finally block.
            DiagnosticsLog.Perf($"空间预览持久缓存预热取消：key={expectedKey}");
        }
        finally
        {
            // onCompleted runs on the UI thread on every path, including early return and
            // cancellation, before the source is disposed.
            await Dispatcher.InvokeAsync(onCompleted);
            cts.Dispose();
        }
    }

    private async Task ExecuteAutomaticCurrentViewportTileCachePrebuildAsync(
        GeometryData frame,
        string expectedKey,
        CancellationToken cancellationToken)
    {
        // Skips the run in any of these cases: it was cancelled, another prebuild is active, or a
        // single-object or selection preview is in effect. It also skips if the key cannot be
        // built (frame is used when _data is null), if the viewport changed since scheduling so
        // the key differs, or if the key is already in _automaticPrebuildKeySet.
        if (cancellationToken.IsCancellationRequested
            || _prebuildCts is not null
            || _singleOid.HasValue
            || _selectionOnlyPreviewMode
            || _selectionPreviewLocked
            || _selectedOids.Count > 0
            || !TryBuildAutomaticPrebuildKey(_data ?? frame, out string currentKey)
            || !string.Equals(currentKey, expectedKey, StringComparison.Ordinal)
            || _automaticPrebuildKeySet.Contains(expectedKey))
        {
            return;
        }

        // Records which key is being built for as long as the prebuild runs.
        _automaticPrebuildInFlightKey = expectedKey;
        bool built = false;
        try
        {
            built = await PrebuildCurrentViewportTileCacheAsync(true);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (built)
            {
                DiagnosticsLog.Perf($"空间预览持久缓存预热完成：key={expectedKey}");
            }
        }
        finally
        {
            if (ShouldRememberAutomaticPrebuildKey(built, cancellationToken.IsCancellationRequested))
            {
                RememberAutomaticPrebuildKey(expectedKey);
            }

            // Clears the in-flight marker only if it still names this key, so a marker set by a
            // newer run is left alone.
            if (string.Equals(_automaticPrebuildInFlightKey, expectedKey, StringComparison.Ordinal))
            {
                _automaticPrebuildInFlightKey = null;
            }
        }
    }

    /// <summary>
    /// Waits delayMs, then calls Render on the UI thread unless cts was cancelled first.
    /// Cancellation is swallowed silently.
    /// </summary>
    private async Task ScheduleDelayedRenderAsync(CancellationTokenSource cts, int delayMs)
    {
        try
        {
            await Task.Delay(delayMs, cts.Token).ConfigureAwait(false);
            if (cts.IsCancellationRequested || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // Re-checks cancellation on the UI thread, since cts may be cancelled between the
                // delay and the dispatch. Renders only when data with bounds is loaded.
                if (!cts.IsCancellationRequested && _data is { HasBounds: true })
                {
                    Render();
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<bool> PrebuildCurrentAnnotationLabelCacheAsync(LayerActivationEventArgs activation, bool automatic)
    {
        // When called off the UI thread, the method re-enters itself through the Dispatcher.
        // InvokeAsync yields a task of Task<bool>, so the double await unwraps to the bool.
        if (!Dispatcher.CheckAccess())
        {
            return await await Dispatcher.InvokeAsync(() => PrebuildCurrentAnnotationLabelCacheAsync(activation, automatic)).Task;
        }

        if (string.IsNullOrWhiteSpace(activation.GdbPath) || activation.LayerMetadata is null)
        {
            // Manual runs report why nothing was built; automatic runs just return false.
            if (!automatic) TxtPreviewStatus.Text = "当前注记图层缺少数据源元数据，无法预构建。";
            return false;
        }

        // Floors each dimension at 200 pixels so an unmeasured control with zero ActualWidth still
        // gives a usable size. Only the fallback branch below uses these values.
        double viewportWidth = Math.Max(PreviewViewport.ActualWidth, 200);
        double viewportHeight = Math.Max(PreviewViewport.ActualHeight, 200);
        LayerMetadataDescriptor metadata = activation.LayerMetadata;
        if (!metadata.Extent.IsValid)
        {
            if (!automatic) TxtPreviewStatus.Text = "当前注记图层范围无效，无法预构建。";
            return false;
        }

        LayerDescriptor fullLayer = BuildAnnotationLayerDescriptor(activation, metadata);
        Bounds cacheViewport;
        long scaleDenominator;
        double cacheViewportWidth;
        double cacheViewportHeight;
        // When the activation is the one on display, the cache uses the current on-screen viewport
        // and scale. Otherwise it fits the whole layer extent into the control.
        if (ReferenceEquals(_current, activation)
            && TryCaptureCurrentAnnotationCacheViewport(
                out Bounds expectedViewport,
                out long expectedScaleDenominator,
                out cacheViewportWidth,
                out cacheViewportHeight))
        {
            cacheViewport = expectedViewport;
            scaleDenominator = expectedScaleDenominator;
        }
        else
        {
            // The tiny floor stops a zero-width or zero-height extent, such as a single point,
            // from causing a division by zero.
            double metadataWidth = Math.Max(metadata.Extent.MaxX - metadata.Extent.MinX, 0.000000001d);
            double metadataHeight = Math.Max(metadata.Extent.MaxY - metadata.Extent.MinY, 0.000000001d);
            cacheViewportWidth = viewportWidth;
            cacheViewportHeight = viewportHeight;
            // Fits the extent inside a 48-pixel margin, with at least 50 pixels left. For a
            // 1000x600 viewport and a 2000x500 extent, 952/2000 = 0.476 and 552/500 = 1.104. The
            // smaller value, 0.476 pixels per unit, is passed on so the whole extent fits.
            scaleDenominator = EstimateScaleDenominator(Math.Min(
                Math.Max(cacheViewportWidth - 48, 50) / metadataWidth,
                Math.Max(cacheViewportHeight - 48, 50) / metadataHeight));
            cacheViewport = BuildScaleViewport(
                new Bounds(metadata.Extent.MinX, metadata.Extent.MinY, metadata.Extent.MaxX, metadata.Extent.MaxY),
                scaleDenominator,
                cacheViewportWidth,
                cacheViewportHeight);
        }

        if (scaleDenominator <= 0)
        {
            if (!automatic) TxtPreviewStatus.Text = "当前注记图层比例尺无效，无法预构建。";
            return false;
        }

        AnnotationLabelCacheExpectedKey expectedKey = BuildAnnotationLabelCacheExpectedKey(
            activation.GdbPath,
            fullLayer,
            metadata,
            scaleDenominator,
            cacheViewport);
        string cachePath = BuildAnnotationLabelCachePath(expectedKey);
        // Each request gets a new id, and results are applied only while that id is still the
        // latest. An older run that finishes late is therefore ignored.
        int requestId = Interlocked.Increment(ref _prebuildRequestId);
        var cts = new CancellationTokenSource();
        // Publishing the source here also makes the automatic tile prebuild skip while this run is
        // active.
        _prebuildCts = cts;
        SetPrebuildBusy(true);
        ClearPrebuildStatusSummary();
        if (!automatic)
        {
            TxtPreviewStatus.Text = "正在预构建注记显示缓存…";
        }

        bool completed = false;
        try
        {
            // Copies into locals so the worker lambda captures plain values rather than the
            // activation.
            string gdbPath = activation.GdbPath;
            LayerDescriptor layer = fullLayer;
            // Passing the token to Task.Run means a cancel before the worker starts ends the await
            // with OperationCanceledException.
            AnnotationPrebuildResult prebuildResult = await Task.Run(
                () => PrebuildAnnotationLabelCache(gdbPath, layer, expectedKey, cachePath, cts.Token),
                cts.Token);

            await Dispatcher.InvokeAsync(() =>
            {
                // Drops stale or cancelled results; automatic runs only log the summary.
                if (cts.IsCancellationRequested || requestId != Volatile.Read(ref _prebuildRequestId))
                {
                    return;
                }

                string summary = $"注记显示缓存预构建完成：{prebuildResult.ElapsedMilliseconds:N0}ms，" +
                    $"labels={prebuildResult.LabelCount:N0}，path={System.IO.Path.GetFileName(prebuildResult.CachePath)}";
                PerfLog(summary);
                if (automatic)
                {
                    return;
                }

                // A manual run keeps the summary and the current raster key. It then resets the
                // overlay and presented raster keys so the next Render treats the view as not yet
                // presented and redraws it.
                _pendingPrebuildStatusSummary = summary;
                _pendingPrebuildStatusRasterKey = _presentedRasterKey;
                TxtPreviewStatus.Text = summary + "；正在刷新当前视口…";
                _persistentAnnotationOverlayKey = null;
                _persistentAnnotationOverlayFrame = null;
                _presentedRasterKey = null;
                _presentedPerfSummary = string.Empty;
                Render();
            });

            // True only when this run was neither cancelled nor superseded by a newer request.
            completed = !cts.IsCancellationRequested && requestId == Volatile.Read(ref _prebuildRequestId);
        }
        catch (OperationCanceledException)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                ClearPrebuildStatusSummary();
                if (!automatic)
                {
                    TxtPreviewStatus.Text = "注记显示缓存预构建已取消。";
                }
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // Failures clear the summary; only manual runs show the exception message.
                ClearPrebuildStatusSummary();
                if (!automatic)
                {
                    TxtPreviewStatus.Text = "注记显示缓存预构建失败：" + ex.Message;
                }
            });
        }
        finally
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // Only the run that still owns _prebuildCts clears it and the busy state. If a
                // newer request replaced it, that request keeps its busy indicator.
                if (ReferenceEquals(_prebuildCts, cts))
                {
                    _prebuildCts = null;
                    SetPrebuildBusy(false);
                }
            });
            cts.Dispose();
        }

        return completed;


    /// <summary>
    /// The automatic flag silences every status message and skips the refresh after success. Manual
    /// runs report each outcome in the status text.
    /// </summary>
    private async Task<bool> PrebuildCurrentViewportTileCacheAsync(bool automatic = false)
    {
        if (_current is null || _data is null || !_data.HasBounds)
        {
            if (!automatic)
                TxtPreviewStatus.Text = "请先选择并渲染一个空间图层。";
            return false;
        }

        if (_singleOid is not null || _selectionOnlyPreviewMode)
        {
            if (!automatic)
                TxtPreviewStatus.Text = "单要素或选择预览无需预构建显示缓存。";
            return false;
        }

        // Annotation layers with metadata use the label cache path rather than the tile cache.
        if (IsAnnotationLayer(_current) &&
            _current.LayerMetadata is not null)
        {
            return await PrebuildCurrentAnnotationLabelCacheAsync(_current, automatic);
        }

        LayerActivationEventArgs[] layers = GetNativeRasterLayers(_data)
            .Where(IsPointLinePolygonLayer)
            .ToArray();
        if (layers.Length == 0)
        {
            if (!automatic)
                TxtPreviewStatus.Text = "当前显示缓存预构建仅支持普通几何图层。";
            return false;
        }

        if (!TryCaptureCurrentNativeViewport(
                out Bounds viewport,
                out double scale,
                out int width,
                out int height))
        {
            if (!automatic)
                TxtPreviewStatus.Text = "当前视口无效，无法预构建显示缓存。";
            return false;
        }

        // The counter gives each run a new id. The same id is passed to the native call and is
        // used by CancelNativeCachePrebuild to cancel it.
        int requestId = Interlocked.Increment(ref _prebuildRequestId);
        var cts = new CancellationTokenSource();
        // Storing the source lets CancelNativeCachePrebuild cancel this run while it is awaited.
        _prebuildCts = cts;
        SetPrebuildBusy(true);
        ClearPrebuildStatusSummary();
        if (!automatic)
            TxtPreviewStatus.Text = "正在预构建当前视口显示缓存…";

        try
        {
            // ConfigureAwait(true) brings the continuation back to the UI thread, which the status
            // and field updates below need.
            NativeCachePrebuildResult result = await Task.Run(() =>
                PrebuildNativeViewportTileCache(
                    layers,
                    viewport,
                    scale,
                    width,
                    height,
                    requestId,
                    cts.Token), cts.Token).ConfigureAwait(true);

            // A run cancelled while the work finished anyway still returns false silently, so a
            // cancelled run never updates the view.
            if (cts.IsCancellationRequested)
                return false;

            // "Not attempted", for example an unsupported scale, is shown without the failure
            // prefix used for real failures below.
            if (!result.Attempted)
            {
                ClearPrebuildStatusSummary();
                if (!automatic)
                    TxtPreviewStatus.Text = result.Message;
                return false;
            }

            if (!result.Succeeded)
            {
                ClearPrebuildStatusSummary();
                if (!automatic)
                    TxtPreviewStatus.Text = "显示缓存预构建失败：" + result.Message;
                return false;
            }

            string summary = BuildPrebuildSummary(result);
            PerfLog(summary);
            if (!ShouldRefreshViewportAfterPrebuild(automatic))
                return true;

            // The summary and the raster key of the current frame are held so the status can be
            // restored once the refreshed frame arrives.
            _pendingPrebuildStatusSummary = summary;
            _pendingPrebuildStatusRasterKey = _presentedRasterKey;
            TxtPreviewStatus.Text = summary + "；正在刷新当前视口…";
            // Clearing the presented key, scene identity and raster cache stops Render from
            // reusing the bitmap drawn before the cache existed.
            _presentedRasterKey = null;
            _currentRasterSceneIdentity = null;
            _presentedPerfSummary = string.Empty;
            ClearRasterCache();
            Render();
            return true;
        }
        catch (OperationCanceledException)
        {
            ClearPrebuildStatusSummary();
            if (!automatic)
                TxtPreviewStatus.Text = "显示缓存预构建已取消。";
            return false;
        }
        finally
        {
            // Busy state is cleared only if this run still owns _prebuildCts. A cancel or a newer
            // run may already have replaced it, and that owner manages busy state. The source is
            // disposed either way.
            if (ReferenceEquals(_prebuildCts, cts))
            {
                _prebuildCts = null;
                SetPrebuildBusy(false);
            }

            cts.Dispose();
        }
    }
    }
}
