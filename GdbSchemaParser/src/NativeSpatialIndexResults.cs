/*
 * Holds two immutable results from native spatial index calls: per-layer index statistics, and a
 * viewport query that checks indexed hits against a full scan. Success depends only on
 * ErrorMessage, so the unavailable and failed factories always set non-blank text and zero every
 * count.
 */
namespace GdbSchemaParser;

public readonly record struct NativeLayerStoreStatsResult(
    int LayerIndex,
    long FeatureCount,
    long IndexedFeatureCount,
    long RTreeNodeCount,
    bool RTreeBuilt,
    bool GridBuilt,
    int GridCols,
    int GridRows,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    string? ErrorMessage)
{
    /// <summary>
    /// Any non-blank ErrorMessage means failure, whatever the counts hold.
    /// </summary>
    public bool Succeeded => string.IsNullOrWhiteSpace(ErrorMessage);

    public static NativeLayerStoreStatsResult Unavailable(int layerIndex)
    {
        return new NativeLayerStoreStatsResult(layerIndex, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0, "native-unavailable");
    }

    public static NativeLayerStoreStatsResult Failed(int layerIndex, int errorCode, string? message)
    {
        // A blank message falls back to a code-based text, so errorCode 3 gives "native-error-3"
        // and Succeeded stays false.
        var errorMessage = string.IsNullOrWhiteSpace(message) ? $"native-error-{errorCode}" : message;
        return new NativeLayerStoreStatsResult(layerIndex, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0, errorMessage);
    }
}

public readonly record struct NativeViewportQueryResult(
    int LayerIndex,
    long FullScanHits,
    long IndexHits,
    long MissedByIndex,
    long ExtraFromIndex,
    long DuplicateIndexHits,
    bool RTreeUsed,
    bool GridUsed,
    string MissingReason,
    string? ErrorMessage)
{
    public bool Succeeded => string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// The result is exact only when the index missed none, added none and repeated none compared
    /// with the full scan.
    /// </summary>
    public bool IsExact => Succeeded && MissedByIndex == 0 && ExtraFromIndex == 0 && DuplicateIndexHits == 0;

    public static NativeViewportQueryResult Unavailable(int layerIndex)
    {
        // Unavailable also fills MissingReason, while Failed leaves it empty.
        return new NativeViewportQueryResult(layerIndex, 0, 0, 0, 0, 0, false, false, "native-unavailable", "native-unavailable");
    }

    public static NativeViewportQueryResult Failed(int layerIndex, int errorCode, string? message)
    {
        var errorMessage = string.IsNullOrWhiteSpace(message) ? $"native-error-{errorCode}" : message;
        return new NativeViewportQueryResult(layerIndex, 0, 0, 0, 0, 0, false, false, string.Empty, errorMessage);
    }
}
