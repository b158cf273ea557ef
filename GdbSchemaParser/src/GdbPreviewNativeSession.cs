/*
 * Wraps one native data source handle and forwards every layer operation, keyed by layer index, to
 * static GdbPreviewNative calls. Store builds, clears and the close pass the raw handle, while the
 * stats, viewport and hit-test queries pass the session itself. The handle is the only mutable
 * state. Dispose swaps it to zero atomically and hands the old value to CloseDataSource, after
 * which IsClosed reports true.
 */
using System;
using System.Threading;

namespace GdbSchemaParser;

public sealed class GdbPreviewNativeSession : IDisposable
{
    /// <summary>
    /// Non-zero while the source is open; only Dispose sets it to IntPtr.Zero.
    /// </summary>
    private IntPtr _handle;

    /// <summary>
    /// Internal, so sessions are created only inside this assembly, from a handle that is already
    /// open.
    /// </summary>
    internal GdbPreviewNativeSession(
        IntPtr handle,
        string path,
        int sourceKind)
    {
        _handle = handle;
        Path = path;
        SourceKind = sourceKind;
    }

    public string Path { get; }
    public int SourceKind { get; }

    /// <summary>
    /// Reads the field at call time, so it yields IntPtr.Zero after Dispose.
    /// </summary>
    internal IntPtr Handle => _handle;

    public bool IsClosed => _handle == IntPtr.Zero;

    /// <summary>
    /// Passes the raw handle; the success flag and error text come straight from
    /// GdbPreviewNative.BuildLayerStore.
    /// </summary>
    public bool TryBuildLayerStore(
        int layerIndex,
        out string errorMessage)
    {
        var built = GdbPreviewNative.BuildLayerStore(
            _handle,
            layerIndex,
            out errorMessage);
        GC.KeepAlive(this);
        return built;
    }

    public bool TryGetLayerStoreStats(
        int layerIndex,
        out NativeLayerStoreStatsResult result)
    {
        return GdbPreviewNative.TryGetLayerStoreStats(
            this,
            layerIndex,
            out result);
    }

    /// <summary>
    /// Forwards the extent, pixel size, scale, tile size and flags unchanged; no argument is
    /// checked here.
    /// </summary>
    public bool TryBuildViewportLazyStore(
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        int pixelWidth,
        int pixelHeight,
        double mapUnitsPerPixel,
        int tileSize,
        int flags,
        out NativeViewportLazyStats result)
    {
        var built = GdbPreviewNative.TryBuildViewportLazyStore(
            this,
            layerIndex,
            minX,
            minY,
            maxX,
            maxY,
            pixelWidth,
            pixelHeight,
            mapUnitsPerPixel,
            tileSize,
            flags,
            out result);
        GC.KeepAlive(this);
        return built;
    }

    public bool TryQueryViewportLazyStats(
        int layerIndex,
        out NativeViewportLazyStats result)
    {
        return GdbPreviewNative.TryQueryViewportLazyStats(
            this,
            layerIndex,
            out result);
    }

    public bool TryHitTestPoint(
        int layerIndex,
        double x,
        double y,
        double tolerance,
        out NativeHitTestResult result)
    {
        return GdbPreviewNative.TryHitTestPoint(
            this,
            layerIndex,
            x,
            y,
            tolerance,
            out result);
    }

    /// <summary>
    /// Has no return value, so unlike the Try methods it gives the caller no success flag.
    /// </summary>
    public void ClearViewportLazyStore(int layerIndex)
    {
        GdbPreviewNative.ClearViewportLazyStore(_handle, layerIndex);
        GC.KeepAlive(this);
    }

    public bool TryQueryStoreParity(
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeViewportQueryResult result)
    {
        return GdbPreviewNative.TryQueryStoreParity(
            this,
            layerIndex,
            minX,
            minY,
            maxX,
            maxY,
            out result);
    }

    public bool TryQueryViewportCandidates(
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeViewportQueryResult result)
    {
        return GdbPreviewNative.TryQueryViewportCandidates(
            this,
            layerIndex,
            minX,
            minY,
            maxX,
            maxY,
            out result);
    }

    /// <summary>
    /// Like ClearViewportLazyStore, it passes the raw handle and reports no result.
    /// </summary>
    public void ClearLayerStore(int layerIndex)
    {
        GdbPreviewNative.ClearLayerStore(_handle, layerIndex);
        GC.KeepAlive(this);
    }

    public void Dispose()
    {
        // Interlocked.Exchange stores zero and returns the old handle in one step. If Dispose runs
        // twice, or from both a caller and the finalizer, only the first call passes the real
        // handle and later ones pass IntPtr.Zero.
        GdbPreviewNative.CloseDataSource(Interlocked.Exchange(ref _handle, IntPtr.Zero));
        // After an explicit close the finalizer has nothing left to do, so it is skipped.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only if Dispose was never called, and closes the handle during garbage collection.
    /// </summary>
    ~GdbPreviewNativeSession()
    {
        Dispose();
    }
}
