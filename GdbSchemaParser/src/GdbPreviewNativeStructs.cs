/*
 * Blittable and inline-buffer structs that GdbPreviewNative passes to and reads from
 * gdbpreview_native.dll. Field order and types fix the native layout, so they must match the C
 * structs field for field; flags are ints that callers test against zero.
 */
using System.Runtime.InteropServices;

namespace GdbSchemaParser;

/// <summary>
/// One layer named by path; DataSourcePath points to a NUL-terminated UTF-8 buffer. 16 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePreviewLayerNative
{
    public IntPtr DataSourcePath;
    public int LayerIndex;
    public int SourceKind;
}

/// <summary>
/// One layer named by an open data source handle. 16 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePreviewLayerV2Native
{
    public IntPtr DataSource;
    public int LayerIndex;
    public int SourceKind;
}

/// <summary>
/// Layers points to LayerCount NativePreviewLayerNative elements. 104 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePreviewFrameRequestNative
{
    public int RequestId;
    public IntPtr Layers;
    public int LayerCount;
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;
    public int PixelWidth;
    public int PixelHeight;
    public double MapUnitsPerPixel;
    public int MaxFeatures;
    public int MaxVertices;
    public int PixelBudget;
    public uint BackgroundBgra;
    public uint LineBgra;
    public uint FillBgra;
    public uint PointBgra;
}

/// <summary>
/// Same layout as NativePreviewFrameRequestNative; Layers points to NativePreviewLayerV2Native
/// elements.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePreviewFrameRequestV2Native
{
    public int RequestId;
    public IntPtr Layers;
    public int LayerCount;
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;
    public int PixelWidth;
    public int PixelHeight;
    public double MapUnitsPerPixel;
    public int MaxFeatures;
    public int MaxVertices;
    public int PixelBudget;
    public uint BackgroundBgra;
    public uint LineBgra;
    public uint FillBgra;
    public uint PointBgra;
}

/// <summary>
/// Same layout as NativePreviewFrameRequestV2Native.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePreviewFrameRequestV3Native
{
    public int RequestId;
    public IntPtr Layers;
    public int LayerCount;
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;
    public int PixelWidth;
    public int PixelHeight;
    public double MapUnitsPerPixel;
    public int MaxFeatures;
    public int MaxVertices;
    public int PixelBudget;
    public uint BackgroundBgra;
    public uint LineBgra;
    public uint FillBgra;
    public uint PointBgra;
}

/// <summary>
/// Request of the V4 and V5 viewport entry points: the V3 fields plus TileSize and Flags before
/// the colours. 112 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePreviewFrameRequestV4Native
{
    public int RequestId;
    public IntPtr Layers;
    public int LayerCount;
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;
    public int PixelWidth;
    public int PixelHeight;
    public double MapUnitsPerPixel;
    public int MaxFeatures;
    public int MaxVertices;
    public int PixelBudget;
    public int TileSize;
    public int Flags;
    public uint BackgroundBgra;
    public uint LineBgra;
    public uint FillBgra;
    public uint PointBgra;
}

/// <summary>
/// Native-allocated frame header read with PtrToStructure; Pixels holds Stride * Height BGRA
/// bytes. Pixel bounds are inclusive, -1 when empty. 296 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePreviewFrameNative
{
    public int RequestId;
    public int Width;
    public int Height;
    public int Stride;
    public IntPtr Pixels;
    public long ScannedFeatures;
    public long DrawnFeatures;
    public long DrawnVertices;
    public int Degraded;
    public long ElapsedMilliseconds;
    public long ParticipatedFeatures;
    public long WrittenPixels;
    public long FoldedGeometries;
    public long FoldedPolygons;
    public long FoldedLines;
    public long PolygonRenderedAsFill;
    public long PolygonRenderedAsBox;
    public long PolygonRenderedAsPoint;
    public long CursorMilliseconds;
    public long ParseMilliseconds;
    public long RasterMilliseconds;
    public long WkbFeatures;
    public long ParsedFeatures;
    public long VisibleFeatures;
    public long WrittenSegments;
    public long MalformedFeatures;
    public long SkippedOffscreenFeatures;
    public long SkippedBudgetFeatures;
    public long CurveSegments;
    public long PolygonCoverageRasterized;
    public long ScreenVectorTileMaterializedFeatures;
    public long ScreenVectorTileMaterializedRings;
    public long ScreenVectorTileMaterializedVertices;
    public int RenderedPixelMinX;
    public int RenderedPixelMinY;
    public int RenderedPixelMaxX;
    public int RenderedPixelMaxY;
    public int ExpectedPixelMinX;
    public int ExpectedPixelMinY;
    public int ExpectedPixelMaxX;
    public int ExpectedPixelMaxY;
    public int GridMappingMode;
    public int GridSamplesChecked;
    public int GridSamplesFailed;
    public int GridFactsAccepted;
}

/// <summary>
/// 72 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeLayerStoreStatsNative
{
    public long FeatureCount;
    public long IndexedFeatureCount;
    public long RTreeNodeCount;
    public int RTreeBuilt;
    public int GridBuilt;
    public int GridCols;
    public int GridRows;
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;
}

/// <summary>
/// Status is an inline NUL-terminated UTF-8 buffer. 512 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeViewportLazyStatsNative
{
    public int LayerIndex;
    public int TileSize;
    public int TileCount;
    public int CompletedTiles;
    public int InspectionFrame;
    public long ScannedFeatures;
    public long ParticipatedFeatures;
    public long WkbFeatures;
    public long ParsedFeatures;
    public long VisibleFeatures;
    public long WrittenPixels;
    public long MalformedFeatures;
    public long CursorMilliseconds;
    public long ParseMilliseconds;
    public long RasterMilliseconds;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] Status;
    public int CachedTiles;
    public int WorkerCount;
    public int ScreenSimplify;
    public long TileElapsedMilliseconds;
    public long MaxTileElapsedMilliseconds;
    public long MaxTileCursorMilliseconds;
    public long MaxTileParseMilliseconds;
    public long MaxTileScannedFeatures;
    public long MaxTileParticipatedFeatures;
    public long MaxTileWrittenPixels;
    public long PolygonCoverageRasterized;
    public long ScreenVectorTileMaterializedFeatures;
    public long ScreenVectorTileMaterializedRings;
    public long ScreenVectorTileMaterializedVertices;
    public int RenderedPixelMinX;
    public int RenderedPixelMinY;
    public int RenderedPixelMaxX;
    public int RenderedPixelMaxY;
    public int ExpectedPixelMinX;
    public int ExpectedPixelMinY;
    public int ExpectedPixelMaxX;
    public int ExpectedPixelMaxY;
    public int GridMappingMode;
    public int GridSamplesChecked;
    public int GridSamplesFailed;
    public int GridFactsAccepted;
}

/// <summary>
/// 304 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeViewportQueryNative
{
    public long FullScanHits;
    public long IndexHits;
    public long MissedByIndex;
    public long ExtraFromIndex;
    public long DuplicateIndexHits;
    public int RTreeUsed;
    public int GridUsed;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] MissingReason;
}

/// <summary>
/// 312 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeFeatureProbeNative
{
    public long Fid;
    public int DirectRead;
    public int IndexHit;
    public int ViewportExpected;
    public int NativeCovered;
    public int FinalPixels;
    public long WrittenSegments;
    public long WrittenPixels;
    public int PartCount;
    public int CurveSegments;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] MissingReason;
}

/// <summary>
/// Fid is -1 when nothing was hit. 296 bytes on x64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeHitTestResultNative
{
    public long Fid;
    public int Hit;
    public int DirectRead;
    public int FactsUsed;
    public long CandidateCount;
    public long ElapsedMilliseconds;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] Reason;
}
