/*
 * Bundles one preview render's result into an immutable record, with shared factories for results
 * that carry no image.
 */
namespace GdbSchemaParser;

/// <summary>
/// Only the first eleven values are required. Every later statistic defaults to zero or false, and
/// the pixel bounds default to -1. Record equality compares Pixels by array reference, not by
/// content.
/// </summary>
public sealed record NativePreviewFrameResult(bool Succeeded, int RequestId, int Width, int Height, int Stride, byte[] Pixels, long ScannedFeatures, long DrawnFeatures, long DrawnVertices, bool Degraded, long ElapsedMilliseconds, int ErrorCode = 0, string ErrorMessage = "", long ParticipatedFeatures = 0, long WrittenPixels = 0, long FoldedGeometries = 0, long FoldedPolygons = 0, long FoldedLines = 0, long PolygonRenderedAsFill = 0, long PolygonRenderedAsBox = 0, long PolygonRenderedAsPoint = 0, long CursorMilliseconds = 0, long ParseMilliseconds = 0, long RasterMilliseconds = 0, long WkbFeatures = 0, long ParsedFeatures = 0, long VisibleFeatures = 0, long WrittenSegments = 0, long MalformedFeatures = 0, long SkippedOffscreenFeatures = 0, long SkippedBudgetFeatures = 0, long CurveSegments = 0, long PolygonCoverageRasterized = 0, long ScreenVectorTileMaterializedFeatures = 0, long ScreenVectorTileMaterializedRings = 0, long ScreenVectorTileMaterializedVertices = 0, int RenderedPixelMinX = -1, int RenderedPixelMinY = -1, int RenderedPixelMaxX = -1, int RenderedPixelMaxY = -1, int ExpectedPixelMinX = -1, int ExpectedPixelMinY = -1, int ExpectedPixelMaxX = -1, int ExpectedPixelMaxY = -1, int GridMappingMode = 0, int GridSamplesChecked = 0, int GridSamplesFailed = 0, bool GridFactsAccepted = false)
{
    /// <summary>
    /// Built once and shared by every caller: Succeeded is false, ErrorCode is 0 and ErrorMessage
    /// is empty.
    /// </summary>
    public static NativePreviewFrameResult Unavailable { get; } = new(false, 0, 0, 0, 0, Array.Empty<byte>(), 0, 0, 0, false, 0);

    public static NativePreviewFrameResult Failed(int requestId, int errorCode, string errorMessage)
    {
        // Keeps the request id and error details but uses zero sizes and an empty pixel array. The
        // pixel bounds stay -1.
        return new NativePreviewFrameResult(false, requestId, 0, 0, 0, Array.Empty<byte>(), 0, 0, 0, false, 0, errorCode, errorMessage);
    }
}
