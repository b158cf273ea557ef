/*
 * Positional record that carries one layer's preview figures. The two factory methods fill every
 * count and timing with zero and every pixel bound with -1, and callers read Succeeded, which
 * looks only at the error text.
 */
namespace GdbSchemaParser;

/// <summary>
/// Value equality and immutability come from the record struct. Both factories pass all 43
/// arguments by position, so adding, removing or reordering a parameter means updating both
/// argument lists to match.
/// </summary>
public readonly record struct NativeViewportLazyStats(
    int LayerIndex,
    int TileSize,
    int TileCount,
    int CompletedTiles,
    bool InspectionFrame,
    long ScannedFeatures,
    long ParticipatedFeatures,
    long WkbFeatures,
    long ParsedFeatures,
    long VisibleFeatures,
    long WrittenPixels,
    long MalformedFeatures,
    long CursorMilliseconds,
    long ParseMilliseconds,
    long RasterMilliseconds,
    string Status,
    int CachedTiles,
    int WorkerCount,
    bool ScreenSimplify,
    long TileElapsedMilliseconds,
    long MaxTileElapsedMilliseconds,
    long MaxTileCursorMilliseconds,
    long MaxTileParseMilliseconds,
    long MaxTileScannedFeatures,
    long MaxTileParticipatedFeatures,
    long MaxTileWrittenPixels,
    long PolygonCoverageRasterized,
    long ScreenVectorTileMaterializedFeatures,
    long ScreenVectorTileMaterializedRings,
    long ScreenVectorTileMaterializedVertices,
    int RenderedPixelMinX,
    int RenderedPixelMinY,
    int RenderedPixelMaxX,
    int RenderedPixelMaxY,
    int ExpectedPixelMinX,
    int ExpectedPixelMinY,
    int ExpectedPixelMaxX,
    int ExpectedPixelMaxY,
    int GridMappingMode,
    int GridSamplesChecked,
    int GridSamplesFailed,
    bool GridFactsAccepted,
    string ErrorMessage)
{
    /// <summary>
    /// Null, empty or whitespace error text counts as success. Status is not consulted, so a
    /// non-empty Status with a blank ErrorMessage still reports true.
    /// </summary>
    public bool Succeeded => string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Both Status and ErrorMessage are set to "native-unavailable", so Succeeded is false. Bounds
    /// use -1 rather than 0.
    /// </summary>
    public static NativeViewportLazyStats Unavailable(int layerIndex) =>
        new(layerIndex,
            0,
            0,
            0,
            false,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            "native-unavailable",
            0,
            0,
            false,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            -1,
            -1,
            -1,
            -1,
            -1,
            -1,
            -1,
            -1,
            0,
            0,
            0,
            false,
            "native-unavailable");

    /// <summary>
    /// Status stays empty here, unlike in Unavailable. A blank message is replaced by one built
    /// from the code: errorCode 7 gives "native-error-7". ErrorMessage is therefore never blank,
    /// and Succeeded is always false.
    /// </summary>
    public static NativeViewportLazyStats Failed(int layerIndex, int errorCode, string message) =>
        new(layerIndex,
            0,
            0,
            0,
            false,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            string.Empty,
            0,
            0,
            false,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            0L,
            -1,
            -1,
            -1,
            -1,
            -1,
            -1,
            -1,
            -1,
            0,
            0,
            0,
            false,
            string.IsNullOrWhiteSpace(message) ? $"native-error-{errorCode}" : message);
}
