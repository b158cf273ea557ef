/*
 * Wraps a native preview library behind static Try-style methods that report every outcome as a
 * bool plus a result or error message instead of an exception. A lazily computed availability
 * probe gates each call. When the library can't be loaded, methods return at once with an
 * Unavailable result, and a DllNotFoundException or EntryPointNotFoundException raised at call
 * time becomes code -1 or -2. A data source is opened first to get a session handle, which the V2
 * and later render calls and all statistics queries pass back to native code. Managed requests are
 * copied into unmanaged buffers, the native call runs, and its output is copied into managed
 * records. Every unmanaged buffer and returned frame is freed in finally blocks.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GdbSchemaParser;

/// <summary>
/// P/Invoke glue for <c>gdbpreview_native.dll</c>. All members are safe to call even
/// when the native bridge is absent from the output directory: they degrade gracefully.
/// </summary>
public static class GdbPreviewNative
{
    /// <summary>
    /// The one library name shared by every DllImport below and by the availability probe in
    /// CheckAvailable.
    /// </summary>
    private const string DllName = "gdbpreview_native.dll";

    /// <summary>
    /// The probe runs on the first read of IsAvailable and its result is cached for the process
    /// lifetime. Lazy&lt;T&gt;'s default mode runs CheckAvailable only once, even under concurrent
    /// first reads. A library added to the output folder after the first check is therefore not
    /// noticed until the process restarts.
    /// </summary>
    private static readonly Lazy<bool> s_available = new Lazy<bool>(CheckAvailable);

    /// <summary>
    /// Each flag is a distinct power of two, so any set of them OR-ed into one int can be decoded
    /// again, e.g. EnableTileCache | EnableScreenSimplify = 4 | 16 = 20.
    /// </summary>
    public const int ViewportFlagInspectionFrame = 1;
    public const int ViewportFlagRequireVerifiedFacts = 2;
    public const int ViewportFlagEnableTileCache = 4;
    public const int ViewportFlagDisableFrameCache = 8;
    public const int ViewportFlagEnableScreenSimplify = 16;

    /// <summary>True if the native bridge is loadable in the current process.</summary>
    public static bool IsAvailable => s_available.Value;

    /// <summary>The C++ library version string, or empty when unavailable.</summary>
    public static string Version
    {
        get
        {
            // Returns empty without calling into the library when the probe failed, so an absent
            // DLL never triggers a load attempt here.
            if (!IsAvailable) return string.Empty;
            try
            {
                // The pointer refers to native-owned text; it is copied into a managed string and
                // never freed on this side.
                IntPtr ptr = GdbPreview_GetVersion();
                return PtrToUtf8String(ptr);
            }
            catch (DllNotFoundException) { return string.Empty; }
            catch (EntryPointNotFoundException) { return string.Empty; }
        }
    }

    /// <summary>Request cancellation of the frame with the given request id.</summary>
    public static void Cancel(int requestId)
    {
        // Fire-and-forget: there is no return code, and a missing library or entry point is
        // ignored, so callers can't tell whether native code knew the request id.
        if (!IsAvailable) return;
        try { GdbPreview_Cancel(requestId); }
        catch (DllNotFoundException) { /* ignore */ }
        catch (EntryPointNotFoundException) { /* ignore */ }
    }

    /// <summary>
    /// Opens a spatial data source by path and, on success, wraps the returned native handle in a
    /// GdbPreviewNativeSession together with the path and source kind. It returns false with an
    /// error message when the library is unavailable, when the native call returns nonzero or a
    /// zero handle, or when the library or entry point can't be bound. In every such case session
    /// stays null.
    /// </summary>
    public static bool TryOpenDataSource(
        string path,
        int sourceKind,
        out GdbPreviewNativeSession? session,
        out string errorMessage)
    {
        // Both out parameters are set before any early return, so every exit leaves them defined.
        session = null;
        errorMessage = string.Empty;
        if (!IsAvailable)
        {
            errorMessage = "gdbpreview_native.dll unavailable";
            return false;
        }

        // Starts at zero so the finally block frees only a buffer that was actually allocated, for
        // instance when AllocUtf8 itself throws.
        IntPtr nativePath = IntPtr.Zero;
        try
        {
            // The path is marshalled by hand as NUL-terminated UTF-8. The buffer lives only until
            // the finally block, that is, for the duration of the native call.
            nativePath = AllocUtf8(path);
            int rc = GdbPreview_OpenDataSource(nativePath, sourceKind, out IntPtr handle);
            // Both checks matter: a zero return code with a zero handle is still a failure, so a
            // session never wraps IntPtr.Zero.
            if (rc != 0 || handle == IntPtr.Zero)
            {
                errorMessage = GetLastError();
                return false;
            }

            // The session takes the handle from here on; this method never closes it.
            session = new GdbPreviewNativeSession(handle, path, sourceKind);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (nativePath != IntPtr.Zero) Marshal.FreeHGlobal(nativePath);
        }
    }

    /// <summary>
    /// Renders a first-generation frame request, in which each layer names its data source by path
    /// rather than by an open session. It returns false with Unavailable when the probe failed or
    /// the layer array is empty, so an empty request never reaches native code.
    /// </summary>
    public static bool TryRenderFrame(
        in NativePreviewFrameRequest request,
        out NativePreviewFrameResult result)
    {
        // The result defaults to Unavailable, which is what callers see on the early return.
        result = NativePreviewFrameResult.Unavailable;
        if (!IsAvailable || request.Layers.Length == 0) return false;

        IntPtr layersPtr = IntPtr.Zero;
        IntPtr framePtr = IntPtr.Zero;
        // One UTF-8 path buffer per layer. Entries start as IntPtr.Zero, so if an allocation or
        // StructureToPtr throws partway, the finally loop frees only the buffers that were
        // allocated.
        IntPtr[] pathPtrs = new IntPtr[request.Layers.Length];
        try
        {
            // Layers are laid out as a contiguous unmanaged array of the native struct, with
            // element i at layersPtr + i * size. For example, if the size were 16 and there were 3
            // layers, 48 bytes would be allocated and layer 2 would land at offset 32.
            int layerStructSize = Marshal.SizeOf<NativePreviewLayerNative>();
            layersPtr = Marshal.AllocHGlobal(layerStructSize * request.Layers.Length);
            for (int i = 0; i < request.Layers.Length; i++)
            {
                // The buffer is stored in pathPtrs before it is used, so the finally block can
                // free it even if a later step in this iteration throws.
                pathPtrs[i] = AllocUtf8(request.Layers[i].DataSourcePath);
                var layer = new NativePreviewLayerNative
                {
                    DataSourcePath = pathPtrs[i],
                    LayerIndex = request.Layers[i].LayerIndex,
                    SourceKind = request.Layers[i].SourceKind
                };
                // fDeleteOld is false because AllocHGlobal memory is uninitialized and holds no
                // earlier structure to release.
                Marshal.StructureToPtr(layer, IntPtr.Add(layersPtr, i * layerStructSize), false);
            }

            // The request holds only a pointer to the layer array. layersPtr and every path buffer
            // must stay allocated until the native call returns, and the finally block keeps them
            // alive until then.
            var nativeRequest = new NativePreviewFrameRequestNative
            {
                RequestId = request.RequestId,
                Layers = layersPtr,
                LayerCount = request.Layers.Length,
                MinX = request.MinX,
                MinY = request.MinY,
                MaxX = request.MaxX,
                MaxY = request.MaxY,
                PixelWidth = request.PixelWidth,
                PixelHeight = request.PixelHeight,
                MapUnitsPerPixel = request.MapUnitsPerPixel,
                MaxFeatures = request.MaxFeatures,
                MaxVertices = request.MaxVertices,
                PixelBudget = request.PixelBudget,
                BackgroundBgra = request.BackgroundBgra,
                LineBgra = request.LineBgra,
                FillBgra = request.FillBgra,
                PointBgra = request.PointBgra
            };

            // The frame is copied out inside the try, before finally frees framePtr, so the
            // returned result never references native memory.
            int rc = GdbPreview_RenderFrame(ref nativeRequest, out framePtr);
            return CopyFrameResult(request.RequestId, rc, framePtr, out result);
        }
        catch (DllNotFoundException ex)
        {
            // -1 marks a missing library and -2 a missing entry point; every Try method here uses
            // these same values.
            result = NativePreviewFrameResult.Failed(request.RequestId, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativePreviewFrameResult.Failed(request.RequestId, -2, ex.Message);
            return false;
        }
        finally
        {
            // Runs on every exit, including failures, so a frame pointer returned with a nonzero
            // code is still released. Path buffers and the layer array are freed only after the
            // native call has returned.
            FreeFrameQuietly(framePtr);
            for (int i = 0; i < pathPtrs.Length; i++)
                if (pathPtrs[i] != IntPtr.Zero) Marshal.FreeHGlobal(pathPtrs[i]);
            if (layersPtr != IntPtr.Zero) Marshal.FreeHGlobal(layersPtr);
        }
    }

    /// <summary>
    /// Same flow as TryRenderFrame, but each layer refers to an already opened session handle
    /// instead of a path, so no strings are allocated per layer.
    /// </summary>
    public static bool TryRenderFrameV2(
        in NativePreviewFrameRequestV2 request,
        out NativePreviewFrameResult result)
    {
        result = NativePreviewFrameResult.Unavailable;
        if (!IsAvailable || request.Layers.Length == 0) return false;

        IntPtr layersPtr = IntPtr.Zero;
        IntPtr framePtr = IntPtr.Zero;
        try
        {
            int layerStructSize = Marshal.SizeOf<NativePreviewLayerV2Native>();
            layersPtr = Marshal.AllocHGlobal(layerStructSize * request.Layers.Length);
            for (int i = 0; i < request.Layers.Length; i++)
            {
                var nativeLayer = new NativePreviewLayerV2Native
                {
                    DataSource = request.Layers[i].DataSource.Handle,
                    LayerIndex = request.Layers[i].LayerIndex,
                    SourceKind = request.Layers[i].SourceKind
                };
                // A closed session exposes a zero handle, and the request is rejected with code -3
                // before any native call. The early return still passes through finally, which
                // frees the partly filled layer array.
                if (nativeLayer.DataSource == IntPtr.Zero)
                {
                    result = NativePreviewFrameResult.Failed(
                        request.RequestId,
                        -3,
                        "native data source handle is closed");
                    return false;
                }

                Marshal.StructureToPtr(
                    nativeLayer,
                    IntPtr.Add(layersPtr, i * layerStructSize),
                    false);
            }

            // The V2 request carries the same scalar fields as the first-generation one; only the
            // layer array it points to holds handle-based structs.
            var nativeRequest = new NativePreviewFrameRequestV2Native
            {
                RequestId = request.RequestId,
                Layers = layersPtr,
                LayerCount = request.Layers.Length,
                MinX = request.MinX,
                MinY = request.MinY,
                MaxX = request.MaxX,
                MaxY = request.MaxY,
                PixelWidth = request.PixelWidth,
                PixelHeight = request.PixelHeight,
                MapUnitsPerPixel = request.MapUnitsPerPixel,
                MaxFeatures = request.MaxFeatures,
                MaxVertices = request.MaxVertices,
                PixelBudget = request.PixelBudget,
                BackgroundBgra = request.BackgroundBgra,
                LineBgra = request.LineBgra,
                FillBgra = request.FillBgra,
                PointBgra = request.PointBgra
            };

            // rc and framePtr are judged together in CopyFrameResult, so a zero pointer also
            // counts as failure.
            int rc = GdbPreview_RenderFrameV2(ref nativeRequest, out framePtr);
            return CopyFrameResult(request.RequestId, rc, framePtr, out result);
        }
        catch (DllNotFoundException ex)
        {
            result = NativePreviewFrameResult.Failed(request.RequestId, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativePreviewFrameResult.Failed(request.RequestId, -2, ex.Message);
            return false;
        }
        finally
        {
            FreeFrameQuietly(framePtr);
            if (layersPtr != IntPtr.Zero) Marshal.FreeHGlobal(layersPtr);
        }
    }

    /// <summary>
    /// Same flow as TryRenderFrameV2, including the -3 closed-handle check, but the request is
    /// marshalled as the V3 native struct and sent to the V3 entry point.
    /// </summary>
    public static bool TryRenderFrameV3(
        in NativePreviewFrameRequestV3 request,
        out NativePreviewFrameResult result)
    {
        result = NativePreviewFrameResult.Unavailable;
        if (!IsAvailable || request.Layers.Length == 0) return false;

        IntPtr layersPtr = IntPtr.Zero;
        IntPtr framePtr = IntPtr.Zero;
        try
        {
            // V3 reuses the V2 layer struct; only the request struct and the entry point differ.
            int layerStructSize = Marshal.SizeOf<NativePreviewLayerV2Native>();
            layersPtr = Marshal.AllocHGlobal(layerStructSize * request.Layers.Length);
            for (int i = 0; i < request.Layers.Length; i++)
            {
                var nativeLayer = new NativePreviewLayerV2Native
                {
                    DataSource = request.Layers[i].DataSource.Handle,
                    LayerIndex = request.Layers[i].LayerIndex,
                    SourceKind = request.Layers[i].SourceKind
                };
                if (nativeLayer.DataSource == IntPtr.Zero)
                {
                    result = NativePreviewFrameResult.Failed(
                        request.RequestId,
                        -3,
                        "native data source handle is closed");
                    return false;
                }

                Marshal.StructureToPtr(
                    nativeLayer,
                    IntPtr.Add(layersPtr, i * layerStructSize),
                    false);
            }

            var nativeRequest = new NativePreviewFrameRequestV3Native
            {
                RequestId = request.RequestId,
                Layers = layersPtr,
                LayerCount = request.Layers.Length,
                MinX = request.MinX,
                MinY = request.MinY,
                MaxX = request.MaxX,
                MaxY = request.MaxY,
                PixelWidth = request.PixelWidth,
                PixelHeight = request.PixelHeight,
                MapUnitsPerPixel = request.MapUnitsPerPixel,
                MaxFeatures = request.MaxFeatures,
                MaxVertices = request.MaxVertices,
                PixelBudget = request.PixelBudget,
                BackgroundBgra = request.BackgroundBgra,
                LineBgra = request.LineBgra,
                FillBgra = request.FillBgra,
                PointBgra = request.PointBgra
            };

            int rc = GdbPreview_RenderFrameV3(ref nativeRequest, out framePtr);
            return CopyFrameResult(request.RequestId, rc, framePtr, out result);
        }
        catch (DllNotFoundException ex)
        {
            result = NativePreviewFrameResult.Failed(request.RequestId, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativePreviewFrameResult.Failed(request.RequestId, -2, ex.Message);
            return false;
        }
        finally
        {
            FreeFrameQuietly(framePtr);
            if (layersPtr != IntPtr.Zero) Marshal.FreeHGlobal(layersPtr);
        }
    }

    /// <summary>
    /// Shares TryRenderViewportFrameCore with V5 and selects the V4 native entry point.
    /// </summary>
    public static bool TryRenderViewportFrameV4(
        in NativePreviewFrameRequestV4 request,
        out NativePreviewFrameResult result)
    {
        return TryRenderViewportFrameCore(request, useNoSamplingFinalEntryPoint: false, out result);
    }

    /// <summary>
    /// Takes the same request type as V4; passing true routes the call to
    /// GdbPreview_RenderViewportFrameV5 instead.
    /// </summary>
    public static bool TryRenderViewportFrameV5(
        in NativePreviewFrameRequestV4 request,
        out NativePreviewFrameResult result)
    {
        return TryRenderViewportFrameCore(request, useNoSamplingFinalEntryPoint: true, out result);
    }

    /// <summary>
    /// Common body of the V4 and V5 viewport renders. It builds the same handle-based layer array
    /// as V2 and V3, adds TileSize and Flags to the request, and picks one of two entry points that
    /// both take NativePreviewFrameRequestV4Native. Codes are -1 for a missing library, -2 for a
    /// missing entry point, -3 for a closed layer handle, and otherwise the native return code.
    /// </summary>
    private static bool TryRenderViewportFrameCore(
        in NativePreviewFrameRequestV4 request,
        bool useNoSamplingFinalEntryPoint,
        out NativePreviewFrameResult result)
    {
        result = NativePreviewFrameResult.Unavailable;
        // With no library or no layers it returns false with Unavailable before any unmanaged
        // allocation.
        if (!IsAvailable || request.Layers.Length == 0) return false;

        IntPtr layersPtr = IntPtr.Zero;
        IntPtr framePtr = IntPtr.Zero;
        try
        {
            int layerStructSize = Marshal.SizeOf<NativePreviewLayerV2Native>();
            layersPtr = Marshal.AllocHGlobal(layerStructSize * request.Layers.Length);
            for (int i = 0; i < request.Layers.Length; i++)
            {
                var nativeLayer = new NativePreviewLayerV2Native
                {
                    DataSource = request.Layers[i].DataSource.Handle,
                    LayerIndex = request.Layers[i].LayerIndex,
                    SourceKind = request.Layers[i].SourceKind
                };
                if (nativeLayer.DataSource == IntPtr.Zero)
                {
                    result = NativePreviewFrameResult.Failed(
                        request.RequestId,
                        -3,
                        "native data source handle is closed");
                    return false;
                }

                Marshal.StructureToPtr(
                    nativeLayer,
                    IntPtr.Add(layersPtr, i * layerStructSize),
                    false);
            }

            // TileSize and Flags are the fields V4 adds over V3. Flags is the int into which the
            // ViewportFlag constants can be OR-ed.
            var nativeRequest = new NativePreviewFrameRequestV4Native
            {
                RequestId = request.RequestId,
                Layers = layersPtr,
                LayerCount = request.Layers.Length,
                MinX = request.MinX,
                MinY = request.MinY,
                MaxX = request.MaxX,
                MaxY = request.MaxY,
                PixelWidth = request.PixelWidth,
                PixelHeight = request.PixelHeight,
                MapUnitsPerPixel = request.MapUnitsPerPixel,
                MaxFeatures = request.MaxFeatures,
                MaxVertices = request.MaxVertices,
                PixelBudget = request.PixelBudget,
                TileSize = request.TileSize,
                Flags = request.Flags,
                BackgroundBgra = request.BackgroundBgra,
                LineBgra = request.LineBgra,
                FillBgra = request.FillBgra,
                PointBgra = request.PointBgra
            };

            // Only the native entry point varies; marshalling, copying and freeing are identical
            // for both.
            int rc = useNoSamplingFinalEntryPoint
                ? GdbPreview_RenderViewportFrameV5(ref nativeRequest, out framePtr)
                : GdbPreview_RenderViewportFrameV4(ref nativeRequest, out framePtr);
            return CopyFrameResult(request.RequestId, rc, framePtr, out result);
        }
        catch (DllNotFoundException ex)
        {
            result = NativePreviewFrameResult.Failed(request.RequestId, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativePreviewFrameResult.Failed(request.RequestId, -2, ex.Message);
            return false;
        }
        finally
        {
            FreeFrameQuietly(framePtr);
            if (layersPtr != IntPtr.Zero) Marshal.FreeHGlobal(layersPtr);
        }
    }

    /// <summary>
    /// Copies the native probe struct for one feature id, layer and viewport box into a managed
    /// record. Each int flag becomes a bool, with any nonzero value meaning true, and the inline
    /// reason buffer becomes a string.
    /// </summary>
    public static bool TryQueryFeatureProbe(
        GdbPreviewNativeSession session,
        int layerIndex,
        long fid,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeFeatureProbeResult result)
    {
        // The fid is carried into every result, including Unavailable and Failed, so callers can
        // match results to their requests.
        result = NativeFeatureProbeResult.Unavailable(fid);
        // A closed session short-circuits before any native call and leaves the Unavailable
        // result.
        if (!IsAvailable || session.IsClosed) return false;

        try
        {
            int rc = GdbPreview_QueryFeatureProbe(
                session.Handle,
                layerIndex,
                fid,
                minX,
                minY,
                maxX,
                maxY,
                out NativeFeatureProbeNative probe);
            // Nonzero codes come from native code and are passed through unchanged, together with
            // the native last-error text.
            if (rc != 0)
            {
                result = NativeFeatureProbeResult.Failed(fid, rc, GetLastError());
                return false;
            }

            result = new NativeFeatureProbeResult(
                probe.Fid,
                probe.DirectRead != 0,
                probe.IndexHit != 0,
                probe.ViewportExpected != 0,
                probe.NativeCovered != 0,
                probe.FinalPixels != 0,
                probe.WrittenSegments,
                probe.WrittenPixels,
                probe.PartCount,
                probe.CurveSegments,
                PtrStringFromInlineBuffer(probe.MissingReason));
            return true;
        }
        catch (DllNotFoundException ex)
        {
            result = NativeFeatureProbeResult.Failed(fid, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativeFeatureProbeResult.Failed(fid, -2, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Hit-tests a map coordinate against one layer within the given tolerance. It copies back the
    /// fid, the hit, direct-read and facts-used flags, the candidate count, the elapsed time and a
    /// reason string.
    /// </summary>
    public static bool TryHitTestPoint(
        GdbPreviewNativeSession session,
        int layerIndex,
        double x,
        double y,
        double tolerance,
        out NativeHitTestResult result)
    {
        result = NativeHitTestResult.Unavailable;
        if (!IsAvailable || session.IsClosed) return false;

        try
        {
            int rc = GdbPreview_HitTestPoint(
                session.Handle,
                layerIndex,
                x,
                y,
                tolerance,
                out NativeHitTestResultNative hit);
            // Same failure mapping as the probe: the native code is passed through along with the
            // last-error text.
            if (rc != 0)
            {
                result = NativeHitTestResult.Failed(rc, GetLastError());
                return false;
            }

            result = new NativeHitTestResult(
                hit.Fid,
                hit.Hit != 0,
                hit.DirectRead != 0,
                hit.FactsUsed != 0,
                hit.CandidateCount,
                hit.ElapsedMilliseconds,
                PtrStringFromInlineBuffer(hit.Reason));
            return true;
        }
        catch (DllNotFoundException ex)
        {
            result = NativeHitTestResult.Failed(-1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativeHitTestResult.Failed(-2, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads feature counts, R-tree and grid state, grid dimensions and extent for one layer. The
    /// error message is empty on success.
    /// </summary>
    public static bool TryGetLayerStoreStats(
        GdbPreviewNativeSession session,
        int layerIndex,
        out NativeLayerStoreStatsResult result)
    {
        result = NativeLayerStoreStatsResult.Unavailable(layerIndex);
        if (!IsAvailable || session.IsClosed) return false;

        try
        {
            int rc = GdbPreview_GetLayerStoreStats(session.Handle, layerIndex, out NativeLayerStoreStatsNative stats);
            if (rc != 0)
            {
                result = NativeLayerStoreStatsResult.Failed(layerIndex, rc, GetLastError());
                return false;
            }

            result = new NativeLayerStoreStatsResult(
                layerIndex,
                stats.FeatureCount,
                stats.IndexedFeatureCount,
                stats.RTreeNodeCount,
                stats.RTreeBuilt != 0,
                stats.GridBuilt != 0,
                stats.GridCols,
                stats.GridRows,
                stats.MinX,
                stats.MinY,
                stats.MaxX,
                stats.MaxY,
                string.Empty);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            result = NativeLayerStoreStatsResult.Failed(layerIndex, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativeLayerStoreStatsResult.Failed(layerIndex, -2, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Asks native code to build a tiled lazy store for one layer over the given viewport, then
    /// returns the statistics it reports. The parameters mirror the viewport fields of the V4
    /// request: extent, pixel size, map units per pixel, tile size and flags.
    /// </summary>
    public static bool TryBuildViewportLazyStore(
        GdbPreviewNativeSession session,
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
        result = NativeViewportLazyStats.Unavailable(layerIndex);
        if (!IsAvailable || session.IsClosed) return false;

        try
        {
            int rc = GdbPreview_BuildViewportLazyStore(
                session.Handle,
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
                out NativeViewportLazyStatsNative stats);
            // Any nonzero code fails with that code and the native last-error text, and the stats
            // struct is discarded.
            if (rc != 0)
            {
                result = NativeViewportLazyStats.Failed(layerIndex, rc, GetLastError());
                return false;
            }

            // ConvertLazyStats takes the layer index from the native stats rather than from the
            // argument.
            result = ConvertLazyStats(stats, string.Empty);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            result = NativeViewportLazyStats.Failed(layerIndex, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativeViewportLazyStats.Failed(layerIndex, -2, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same conversion and error mapping as TryBuildViewportLazyStore, but it calls the query entry
    /// point, which takes no viewport arguments.
    /// </summary>
    public static bool TryQueryViewportLazyStats(
        GdbPreviewNativeSession session,
        int layerIndex,
        out NativeViewportLazyStats result)
    {
        result = NativeViewportLazyStats.Unavailable(layerIndex);
        if (!IsAvailable || session.IsClosed) return false;

        try
        {
            int rc = GdbPreview_QueryViewportLazyStats(session.Handle, layerIndex, out NativeViewportLazyStatsNative stats);
            if (rc != 0)
            {
                result = NativeViewportLazyStats.Failed(layerIndex, rc, GetLastError());
                return false;
            }

            result = ConvertLazyStats(stats, string.Empty);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            result = NativeViewportLazyStats.Failed(layerIndex, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativeViewportLazyStats.Failed(layerIndex, -2, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Takes a raw handle instead of a session, so the zero-handle check is its only guard; the
    /// native return code is discarded.
    /// </summary>
    internal static void ClearViewportLazyStore(IntPtr handle, int layerIndex)
    {
        if (!IsAvailable || handle == IntPtr.Zero) return;
        try { GdbPreview_ClearViewportLazyStore(handle, layerIndex); }
        catch (DllNotFoundException) { /* ignore */ }
        catch (EntryPointNotFoundException) { /* ignore */ }
    }

    /// <summary>
    /// Sends the box to the store-parity entry point. The result reports full-scan hits, index
    /// hits, misses, extras and duplicates, plus which index kinds were used.
    /// </summary>
    public static bool TryQueryStoreParity(
        GdbPreviewNativeSession session,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeViewportQueryResult result)
    {
        result = NativeViewportQueryResult.Unavailable(layerIndex);
        if (!IsAvailable || session.IsClosed) return false;

        try
        {
            int rc = GdbPreview_QueryStoreParity(session.Handle, layerIndex, minX, minY, maxX, maxY, out NativeViewportQueryNative query);
            if (rc != 0)
            {
                result = NativeViewportQueryResult.Failed(layerIndex, rc, GetLastError());
                return false;
            }

            result = new NativeViewportQueryResult(
                layerIndex,
                query.FullScanHits,
                query.IndexHits,
                query.MissedByIndex,
                query.ExtraFromIndex,
                query.DuplicateIndexHits,
                query.RTreeUsed != 0,
                query.GridUsed != 0,
                PtrStringFromInlineBuffer(query.MissingReason),
                string.Empty);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            result = NativeViewportQueryResult.Failed(layerIndex, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativeViewportQueryResult.Failed(layerIndex, -2, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same arguments and result shape as TryQueryStoreParity; only the native entry point differs.
    /// </summary>
    public static bool TryQueryViewportCandidates(
        GdbPreviewNativeSession session,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeViewportQueryResult result)
    {
        result = NativeViewportQueryResult.Unavailable(layerIndex);
        if (!IsAvailable || session.IsClosed) return false;

        try
        {
            int rc = GdbPreview_QueryViewportCandidates(session.Handle, layerIndex, minX, minY, maxX, maxY, out NativeViewportQueryNative query);
            if (rc != 0)
            {
                result = NativeViewportQueryResult.Failed(layerIndex, rc, GetLastError());
                return false;
            }

            result = new NativeViewportQueryResult(
                layerIndex,
                query.FullScanHits,
                query.IndexHits,
                query.MissedByIndex,
                query.ExtraFromIndex,
                query.DuplicateIndexHits,
                query.RTreeUsed != 0,
                query.GridUsed != 0,
                PtrStringFromInlineBuffer(query.MissingReason),
                string.Empty);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            result = NativeViewportQueryResult.Failed(layerIndex, -1, ex.Message);
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            result = NativeViewportQueryResult.Failed(layerIndex, -2, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Unlike most members it doesn't consult IsAvailable and swallows every exception, so a
    /// dispose path can call it unconditionally. A zero handle is a no-op.
    /// </summary>
    internal static void CloseDataSource(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return;
        try { GdbPreview_CloseDataSource(handle); }
        catch { /* best effort during dispose */ }
    }

    /// <summary>
    /// Builds the layer store with flags fixed at 0 and reports only success or the native error
    /// text. It doesn't consult IsAvailable; a missing library surfaces through the caught
    /// exceptions instead.
    /// </summary>
    internal static bool BuildLayerStore(
        IntPtr handle,
        int layerIndex,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        if (handle == IntPtr.Zero)
        {
            // Same message the handle-based render methods use for a closed source.
            errorMessage = "native data source handle is closed";
            return false;
        }

        try
        {
            // Only 0 counts as success; any other code reads the native last-error text.
            int rc = GdbPreview_BuildLayerStore(handle, layerIndex, 0);
            if (rc == 0) return true;
            errorMessage = GetLastError();
            return false;
        }
        catch (DllNotFoundException ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The return code is ignored and every exception swallowed; a zero handle is a no-op.
    /// </summary>
    internal static void ClearLayerStore(IntPtr handle, int layerIndex)
    {
        if (handle == IntPtr.Zero) return;
        try { GdbPreview_ClearLayerStore(handle, layerIndex); }
        catch { /* ignore */ }
    }

    // --- helpers ----------------------------------------------------------

    private static bool CopyFrameResult(int requestId, int rc, IntPtr framePtr, out NativePreviewFrameResult result)
    {
        // Turns a native frame into a managed result. A nonzero code or a zero frame pointer is a
        // failure carrying the native last-error text.
        if (rc != 0 || framePtr == IntPtr.Zero)
        {
            result = NativePreviewFrameResult.Failed(requestId, rc, GetLastError());
            return false;
        }

        // Only the header is copied here; the pixel data it points to is still native and is
        // copied next.
        var nativeFrame = Marshal.PtrToStructure<NativePreviewFrameNative>(framePtr);
        // The size is stride times height, not width times 4, so row padding is included. For
        // example, stride 3200 and height 600 give 1,920,000 bytes. Math.Max keeps a negative
        // product from reaching the array allocation.
        int byteCount = Math.Max(0, nativeFrame.Stride * nativeFrame.Height);
        byte[] pixels = new byte[byteCount];
        // A zero pixel pointer or a zero size leaves an all-zero or empty array rather than
        // failing.
        if (byteCount > 0 && nativeFrame.Pixels != IntPtr.Zero)
        {
            Marshal.Copy(nativeFrame.Pixels, pixels, 0, byteCount);
        }

        // Success is marked by true and error code 0 with an empty message. The remaining values
        // are native counters, timings and pixel bounds copied as they are, with int flags turned
        // into bools.
        result = new NativePreviewFrameResult(
            true,
            nativeFrame.RequestId,
            nativeFrame.Width,
            nativeFrame.Height,
            nativeFrame.Stride,
            pixels,
            nativeFrame.ScannedFeatures,
            nativeFrame.DrawnFeatures,
            nativeFrame.DrawnVertices,
            nativeFrame.Degraded != 0,
            nativeFrame.ElapsedMilliseconds,
            0,
            string.Empty,
            nativeFrame.ParticipatedFeatures,
            nativeFrame.WrittenPixels,
            nativeFrame.FoldedGeometries,
            nativeFrame.FoldedPolygons,
            nativeFrame.FoldedLines,
            nativeFrame.PolygonRenderedAsFill,
            nativeFrame.PolygonRenderedAsBox,
            nativeFrame.PolygonRenderedAsPoint,
            nativeFrame.CursorMilliseconds,
            nativeFrame.ParseMilliseconds,
            nativeFrame.RasterMilliseconds,
            nativeFrame.WkbFeatures,
            nativeFrame.ParsedFeatures,
            nativeFrame.VisibleFeatures,
            nativeFrame.WrittenSegments,
            nativeFrame.MalformedFeatures,
            nativeFrame.SkippedOffscreenFeatures,
            nativeFrame.SkippedBudgetFeatures,
            nativeFrame.CurveSegments,
            nativeFrame.PolygonCoverageRasterized,
            nativeFrame.ScreenVectorTileMaterializedFeatures,
            nativeFrame.ScreenVectorTileMaterializedRings,
            nativeFrame.ScreenVectorTileMaterializedVertices,
            nativeFrame.RenderedPixelMinX,
            nativeFrame.RenderedPixelMinY,
            nativeFrame.RenderedPixelMaxX,
            nativeFrame.RenderedPixelMaxY,
            nativeFrame.ExpectedPixelMinX,
            nativeFrame.ExpectedPixelMinY,
            nativeFrame.ExpectedPixelMaxX,
            nativeFrame.ExpectedPixelMaxY,
            nativeFrame.GridMappingMode,
            nativeFrame.GridSamplesChecked,
            nativeFrame.GridSamplesFailed,
            nativeFrame.GridFactsAccepted != 0);
        return true;
    }

    /// <summary>
    /// Maps the native lazy-store stats field by field. Int flags become bools, with nonzero
    /// meaning true, and the inline status buffer becomes a string. Both callers pass an empty
    /// error message on success.
    /// </summary>
    private static NativeViewportLazyStats ConvertLazyStats(
        NativeViewportLazyStatsNative stats,
        string errorMessage)
    {
        return new NativeViewportLazyStats(
            stats.LayerIndex,
            stats.TileSize,
            stats.TileCount,
            stats.CompletedTiles,
            stats.InspectionFrame != 0,
            stats.ScannedFeatures,
            stats.ParticipatedFeatures,
            stats.WkbFeatures,
            stats.ParsedFeatures,
            stats.VisibleFeatures,
            stats.WrittenPixels,
            stats.MalformedFeatures,
            stats.CursorMilliseconds,
            stats.ParseMilliseconds,
            stats.RasterMilliseconds,
            PtrStringFromInlineBuffer(stats.Status),
            stats.CachedTiles,
            stats.WorkerCount,
            stats.ScreenSimplify != 0,
            stats.TileElapsedMilliseconds,
            stats.MaxTileElapsedMilliseconds,
            stats.MaxTileCursorMilliseconds,
            stats.MaxTileParseMilliseconds,
            stats.MaxTileScannedFeatures,
            stats.MaxTileParticipatedFeatures,
            stats.MaxTileWrittenPixels,
            stats.PolygonCoverageRasterized,
            stats.ScreenVectorTileMaterializedFeatures,
            stats.ScreenVectorTileMaterializedRings,
            stats.ScreenVectorTileMaterializedVertices,
            stats.RenderedPixelMinX,
            stats.RenderedPixelMinY,
            stats.RenderedPixelMaxX,
            stats.RenderedPixelMaxY,
            stats.ExpectedPixelMinX,
            stats.ExpectedPixelMinY,
            stats.ExpectedPixelMaxX,
            stats.ExpectedPixelMaxY,
            stats.GridMappingMode,
            stats.GridSamplesChecked,
            stats.GridSamplesFailed,
            stats.GridFactsAccepted != 0,
            errorMessage);
    }

    /// <summary>
    /// Called from finally blocks, so it must not throw: zero is a no-op and any exception is
    /// swallowed.
    /// </summary>
    private static void FreeFrameQuietly(IntPtr framePtr)
    {
        if (framePtr == IntPtr.Zero) return;
        try { GdbPreview_FreeFrame(framePtr); }
        catch { /* swallow: disposal path */ }
    }

    /// <summary>
    /// Loads and immediately frees the library only to learn whether it can be found; the DllImport
    /// bindings do their own loading on first call. A false result makes every public Try member
    /// return its unavailable value.
    /// </summary>
    private static bool CheckAvailable()
    {
        // Probe the load dynamically so the app keeps running when the DLL is missing.
        if (NativeLibrary.TryLoad(DllName, out IntPtr handle))
        {
            // Only the probe's own reference is released; binding through DllImport doesn't depend
            // on this handle.
            NativeLibrary.Free(handle);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Encodes a managed string as NUL-terminated UTF-8 in HGlobal memory, which the caller must
    /// free with FreeHGlobal. A null string becomes an empty one, i.e. a single NUL byte. For "abc"
    /// it allocates 4 bytes, and a non-ASCII character such as "é" takes two bytes, so the byte
    /// count can exceed the character count.
    /// </summary>
    private static IntPtr AllocUtf8(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length + 1);
        Marshal.Copy(bytes, 0, buffer, bytes.Length);
        // AllocHGlobal doesn't zero memory, so the terminator must be written explicitly.
        Marshal.WriteByte(buffer, bytes.Length, 0);
        return buffer;
    }

    /// <summary>
    /// Returns empty when the library is unavailable or the entry point is missing, so callers can
    /// always store the result as an error message.
    /// </summary>
    private static string GetLastError()
    {
        if (!IsAvailable) return string.Empty;
        try
        {
            IntPtr ptr = GdbPreview_GetLastError();
            return PtrToUtf8String(ptr);
        }
        catch (DllNotFoundException) { return string.Empty; }
        catch (EntryPointNotFoundException) { return string.Empty; }
    }

    /// <summary>
    /// Copies a native NUL-terminated UTF-8 string. A zero pointer and a null marshal result both
    /// map to empty.
    /// </summary>
    private static string PtrToUtf8String(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero) return string.Empty;
        return Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
    }

    /// <summary>
    /// Decodes a fixed-size inline text buffer from a native struct, taking bytes up to the first
    /// NUL, or the whole buffer if none is present. For example, a 64-byte buffer whose first NUL
    /// sits at index 5 yields a string decoded from 5 bytes. A null or empty buffer gives an empty
    /// string.
    /// </summary>
    private static string PtrStringFromInlineBuffer(byte[] buffer)
    {
        if (buffer == null || buffer.Length == 0) return string.Empty;
        int length = Array.IndexOf(buffer, (byte)0);
        if (length < 0) length = buffer.Length;
        return Encoding.UTF8.GetString(buffer, 0, length);
    }

    /// <summary>
    /// All imports use the Cdecl convention. Version and last-error return pointers to native-owned
    /// strings, which are read here but never freed.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_GetVersion")]
    private static extern IntPtr GdbPreview_GetVersion();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_GetLastError")]
    private static extern IntPtr GdbPreview_GetLastError();

    /// <summary>
    /// path is the UTF-8 buffer from AllocUtf8, not a marshalled string. The handle written back is
    /// what a session wraps and what CloseDataSource later receives.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_OpenDataSource")]
    private static extern int GdbPreview_OpenDataSource(
        IntPtr path,
        int sourceKind,
        out IntPtr handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_CloseDataSource")]
    private static extern void GdbPreview_CloseDataSource(IntPtr handle);

    /// <summary>
    /// BuildLayerStore always passes 0 for flags.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_BuildLayerStore")]
    private static extern int GdbPreview_BuildLayerStore(
        IntPtr handle,
        int layerIndex,
        int flags);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_BuildLayerStoreV2")]
    private static extern int GdbPreview_BuildLayerStoreV2(
        IntPtr handle,
        int layerIndex,
        int flags,
        out NativeLayerStoreStatsNative stats);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_GetLayerStoreStats")]
    private static extern int GdbPreview_GetLayerStoreStats(
        IntPtr handle,
        int layerIndex,
        out NativeLayerStoreStatsNative stats);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_ClearLayerStore")]
    private static extern int GdbPreview_ClearLayerStore(
        IntPtr handle,
        int layerIndex);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_Cancel")]
    private static extern void GdbPreview_Cancel(int requestId);

    /// <summary>
    /// Each render import returns a status code and a frame pointer, which must be released with
    /// GdbPreview_FreeFrame once its contents are copied.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_RenderFrame")]
    private static extern int GdbPreview_RenderFrame(
        ref NativePreviewFrameRequestNative request,
        out IntPtr frame);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_RenderFrameV2")]
    private static extern int GdbPreview_RenderFrameV2(
        ref NativePreviewFrameRequestV2Native request,
        out IntPtr frame);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_RenderFrameV3")]
    private static extern int GdbPreview_RenderFrameV3(
        ref NativePreviewFrameRequestV3Native request,
        out IntPtr frame);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_RenderViewportFrameV4")]
    private static extern int GdbPreview_RenderViewportFrameV4(
        ref NativePreviewFrameRequestV4Native request,
        out IntPtr frame);

    /// <summary>
    /// Takes the same V4 request struct as the V4 import.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_RenderViewportFrameV5")]
    private static extern int GdbPreview_RenderViewportFrameV5(
        ref NativePreviewFrameRequestV4Native request,
        out IntPtr frame);

    /// <summary>
    /// Arguments are passed positionally, so their order and types must match the native signature
    /// exactly.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_BuildViewportLazyStore")]
    private static extern int GdbPreview_BuildViewportLazyStore(
        IntPtr handle,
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
        out NativeViewportLazyStatsNative stats);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_ClearViewportLazyStore")]
    private static extern int GdbPreview_ClearViewportLazyStore(
        IntPtr handle,
        int layerIndex);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_QueryViewportLazyStats")]
    private static extern int GdbPreview_QueryViewportLazyStats(
        IntPtr handle,
        int layerIndex,
        out NativeViewportLazyStatsNative stats);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_QueryViewport")]
    private static extern int GdbPreview_QueryViewport(
        IntPtr handle,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeViewportQueryNative query);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_QueryViewportCandidates")]
    private static extern int GdbPreview_QueryViewportCandidates(
        IntPtr handle,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeViewportQueryNative query);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_QueryStoreParity")]
    private static extern int GdbPreview_QueryStoreParity(
        IntPtr handle,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeViewportQueryNative query);

    /// <summary>
    /// fid is a 64-bit long, and native code fills the probe struct through the out parameter.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_QueryFeatureProbe")]
    private static extern int GdbPreview_QueryFeatureProbe(
        IntPtr handle,
        int layerIndex,
        long fid,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out NativeFeatureProbeNative probe);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_HitTestPoint")]
    private static extern int GdbPreview_HitTestPoint(
        IntPtr handle,
        int layerIndex,
        double x,
        double y,
        double tolerance,
        out NativeHitTestResultNative result);

    /// <summary>
    /// Releases frames returned by the render imports; FreeFrameQuietly is its only caller.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbPreview_FreeFrame")]
    private static extern void GdbPreview_FreeFrame(IntPtr frame);
}
