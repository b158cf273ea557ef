/*
 * STAND-IN for the program's native map renderer (gdbpreview_native.dll). The real renderer is not
 * rebuilt: this library reads the real features through GDAL and rasterises them simply into the
 * BGRA frame the C# expects. This header holds the structs shared with GdbSchemaParser's GdbPreviewNative.cs;
 * their layouts must match the C# *Native structs exactly (x64, default packing).
 */
#pragma once

#include <cstddef>
#include <cstdint>

#define GDBPREVIEW_API extern "C" __attribute__((visibility("default")))

struct NativePreviewLayer {
    const char* DataSourcePath;
    int32_t LayerIndex;
    int32_t SourceKind;
};

struct NativePreviewLayerV2 {
    void* DataSource;
    int32_t LayerIndex;
    int32_t SourceKind;
};

// NativePreviewFrameRequest, V2 and V3 share this layout; only the layer element type differs.
struct NativePreviewFrameRequest {
    int32_t RequestId;
    const void* Layers;
    int32_t LayerCount;
    double MinX, MinY, MaxX, MaxY;
    int32_t PixelWidth, PixelHeight;
    double MapUnitsPerPixel;
    int32_t MaxFeatures, MaxVertices, PixelBudget;
    uint32_t BackgroundBgra, LineBgra, FillBgra, PointBgra;
};

struct NativePreviewFrameRequestV4 {
    int32_t RequestId;
    const NativePreviewLayerV2* Layers;
    int32_t LayerCount;
    double MinX, MinY, MaxX, MaxY;
    int32_t PixelWidth, PixelHeight;
    double MapUnitsPerPixel;
    int32_t MaxFeatures, MaxVertices, PixelBudget;
    int32_t TileSize;
    int32_t Flags;
    uint32_t BackgroundBgra, LineBgra, FillBgra, PointBgra;
};

struct NativePreviewFrame {
    int32_t RequestId, Width, Height, Stride;
    uint8_t* Pixels;
    int64_t ScannedFeatures, DrawnFeatures, DrawnVertices;
    int32_t Degraded;
    int64_t ElapsedMilliseconds;
    int64_t ParticipatedFeatures, WrittenPixels, FoldedGeometries, FoldedPolygons, FoldedLines,
        PolygonRenderedAsFill, PolygonRenderedAsBox, PolygonRenderedAsPoint,
        CursorMilliseconds, ParseMilliseconds, RasterMilliseconds,
        WkbFeatures, ParsedFeatures, VisibleFeatures, WrittenSegments, MalformedFeatures,
        SkippedOffscreenFeatures, SkippedBudgetFeatures, CurveSegments, PolygonCoverageRasterized,
        ScreenVectorTileMaterializedFeatures, ScreenVectorTileMaterializedRings,
        ScreenVectorTileMaterializedVertices;
    int32_t RenderedPixelMinX, RenderedPixelMinY, RenderedPixelMaxX, RenderedPixelMaxY;
    int32_t ExpectedPixelMinX, ExpectedPixelMinY, ExpectedPixelMaxX, ExpectedPixelMaxY;
    int32_t GridMappingMode, GridSamplesChecked, GridSamplesFailed, GridFactsAccepted;
};

struct NativeLayerStoreStats {
    int64_t FeatureCount, IndexedFeatureCount, RTreeNodeCount;
    int32_t RTreeBuilt, GridBuilt, GridCols, GridRows;
    double MinX, MinY, MaxX, MaxY;
};

struct NativeViewportLazyStats {
    int32_t LayerIndex, TileSize, TileCount, CompletedTiles, InspectionFrame;
    int64_t ScannedFeatures, ParticipatedFeatures, WkbFeatures, ParsedFeatures, VisibleFeatures,
        WrittenPixels, MalformedFeatures, CursorMilliseconds, ParseMilliseconds, RasterMilliseconds;
    char Status[256];
    int32_t CachedTiles, WorkerCount, ScreenSimplify;
    int64_t TileElapsedMilliseconds, MaxTileElapsedMilliseconds, MaxTileCursorMilliseconds,
        MaxTileParseMilliseconds, MaxTileScannedFeatures, MaxTileParticipatedFeatures,
        MaxTileWrittenPixels, PolygonCoverageRasterized, ScreenVectorTileMaterializedFeatures,
        ScreenVectorTileMaterializedRings, ScreenVectorTileMaterializedVertices;
    int32_t RenderedPixelMinX, RenderedPixelMinY, RenderedPixelMaxX, RenderedPixelMaxY,
        ExpectedPixelMinX, ExpectedPixelMinY, ExpectedPixelMaxX, ExpectedPixelMaxY,
        GridMappingMode, GridSamplesChecked, GridSamplesFailed, GridFactsAccepted;
};

struct NativeViewportQuery {
    int64_t FullScanHits, IndexHits, MissedByIndex, ExtraFromIndex, DuplicateIndexHits;
    int32_t RTreeUsed, GridUsed;
    char MissingReason[256];
};

struct NativeFeatureProbe {
    int64_t Fid;
    int32_t DirectRead, IndexHit, ViewportExpected, NativeCovered, FinalPixels;
    int64_t WrittenSegments, WrittenPixels;
    int32_t PartCount, CurveSegments;
    char MissingReason[256];
};

struct NativeHitTestResult {
    int64_t Fid;
    int32_t Hit, DirectRead, FactsUsed;
    int64_t CandidateCount, ElapsedMilliseconds;
    char Reason[256];
};

// x64 layouts the C# marshaller produces (checked against Marshal.SizeOf/OffsetOf).
static_assert(sizeof(NativePreviewLayer) == 16, "NativePreviewLayer");
static_assert(sizeof(NativePreviewLayerV2) == 16, "NativePreviewLayerV2");
static_assert(offsetof(NativePreviewFrameRequest, Layers) == 8, "request Layers");
static_assert(offsetof(NativePreviewFrameRequest, MinX) == 24, "request MinX");
static_assert(offsetof(NativePreviewFrameRequest, PixelWidth) == 56, "request PixelWidth");
static_assert(offsetof(NativePreviewFrameRequest, MapUnitsPerPixel) == 64, "request MapUnitsPerPixel");
static_assert(offsetof(NativePreviewFrameRequest, MaxFeatures) == 72, "request MaxFeatures");
static_assert(offsetof(NativePreviewFrameRequest, BackgroundBgra) == 84, "request BackgroundBgra");
static_assert(offsetof(NativePreviewFrameRequest, PointBgra) == 96, "request PointBgra");
static_assert(sizeof(NativePreviewFrameRequest) == 104, "NativePreviewFrameRequest");
static_assert(offsetof(NativePreviewFrameRequestV4, TileSize) == 84, "V4 TileSize");
static_assert(offsetof(NativePreviewFrameRequestV4, Flags) == 88, "V4 Flags");
static_assert(offsetof(NativePreviewFrameRequestV4, BackgroundBgra) == 92, "V4 BackgroundBgra");
static_assert(offsetof(NativePreviewFrameRequestV4, PointBgra) == 104, "V4 PointBgra");
static_assert(sizeof(NativePreviewFrameRequestV4) == 112, "NativePreviewFrameRequestV4");
static_assert(offsetof(NativePreviewFrame, Pixels) == 16, "frame Pixels");
static_assert(offsetof(NativePreviewFrame, Degraded) == 48, "frame Degraded");
static_assert(offsetof(NativePreviewFrame, ElapsedMilliseconds) == 56, "frame Elapsed");
static_assert(offsetof(NativePreviewFrame, ParticipatedFeatures) == 64, "frame Participated");
static_assert(offsetof(NativePreviewFrame, ScreenVectorTileMaterializedVertices) == 240, "frame SVT vertices");
static_assert(offsetof(NativePreviewFrame, RenderedPixelMinX) == 248, "frame RenderedPixelMinX");
static_assert(offsetof(NativePreviewFrame, GridFactsAccepted) == 292, "frame GridFactsAccepted");
static_assert(sizeof(NativePreviewFrame) == 296, "NativePreviewFrame");
static_assert(offsetof(NativeLayerStoreStats, RTreeBuilt) == 24, "store RTreeBuilt");
static_assert(offsetof(NativeLayerStoreStats, MinX) == 40, "store MinX");
static_assert(sizeof(NativeLayerStoreStats) == 72, "NativeLayerStoreStats");
static_assert(offsetof(NativeViewportLazyStats, ScannedFeatures) == 24, "lazy Scanned");
static_assert(offsetof(NativeViewportLazyStats, Status) == 104, "lazy Status");
static_assert(offsetof(NativeViewportLazyStats, CachedTiles) == 360, "lazy CachedTiles");
static_assert(offsetof(NativeViewportLazyStats, TileElapsedMilliseconds) == 376, "lazy TileElapsed");
static_assert(offsetof(NativeViewportLazyStats, RenderedPixelMinX) == 464, "lazy RenderedPixelMinX");
static_assert(offsetof(NativeViewportLazyStats, GridFactsAccepted) == 508, "lazy GridFactsAccepted");
static_assert(sizeof(NativeViewportLazyStats) == 512, "NativeViewportLazyStats");
static_assert(offsetof(NativeViewportQuery, RTreeUsed) == 40, "query RTreeUsed");
static_assert(offsetof(NativeViewportQuery, MissingReason) == 48, "query MissingReason");
static_assert(sizeof(NativeViewportQuery) == 304, "NativeViewportQuery");
static_assert(offsetof(NativeFeatureProbe, WrittenSegments) == 32, "probe WrittenSegments");
static_assert(offsetof(NativeFeatureProbe, PartCount) == 48, "probe PartCount");
static_assert(offsetof(NativeFeatureProbe, MissingReason) == 56, "probe MissingReason");
static_assert(sizeof(NativeFeatureProbe) == 312, "NativeFeatureProbe");
static_assert(offsetof(NativeHitTestResult, Hit) == 8, "hit Hit");
static_assert(offsetof(NativeHitTestResult, CandidateCount) == 24, "hit CandidateCount");
static_assert(offsetof(NativeHitTestResult, Reason) == 40, "hit Reason");
static_assert(sizeof(NativeHitTestResult) == 296, "NativeHitTestResult");
