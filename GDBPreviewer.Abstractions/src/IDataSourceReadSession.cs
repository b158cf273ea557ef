/*
 * Contract for reading features from an opened source. It covers capped or full reads, streaming
 * with an early stop, reads by feature id, sampled reads and reads inside a bounding box. Only the
 * id-based reads have default bodies. All of them lead to the two-argument ReadFeaturesByFids, so
 * a session that implements only that method still supports geometry-only reads and reads that can
 * be cancelled.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Reads feature geometry and attributes from a previously opened data source.
/// </summary>
public interface IDataSourceReadSession
{
    /// <summary>
    /// Reads records in the native identity/order. Negative maxFeatures requests every row.
    /// geometryOnly must not copy attributes/properties and fieldCount zero returns no values.
    /// </summary>
    IReadOnlyList<FeatureRecord> ReadFeatures(int layerIndex, int fieldCount, bool geometryOnly, int maxFeatures);

    /// <summary>
    /// Streams rows to the callback and stops as soon as the callback returns false.
    /// </summary>
    long ReadFeaturesStreaming(
        int layerIndex,
        int fieldCount,
        bool geometryOnly,
        Func<FeatureRecord, bool> onRow);

    /// <summary>
    /// Reads records in native identity order. Duplicate stable identities are preserved.
    /// </summary>
    IReadOnlyList<FeatureRecord> ReadFeaturesByFids(
        int layerIndex,
        IReadOnlyCollection<long> fids);

    public IReadOnlyList<FeatureRecord> ReadFeaturesByFids(
        int layerIndex,
        IReadOnlyCollection<long> fids,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only before and after the inner read. A token cancelled during
        // the read does not stop it; it throws once the read returns, and the rows are thrown
        // away.
        cancellationToken.ThrowIfCancellationRequested();
        var result = ReadFeaturesByFids(layerIndex, fids);
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// The overload below that takes a cancellation token calls this method, so overriding it also
    /// changes geometry reads that can be cancelled.
    /// </summary>
    IReadOnlyList<FeatureRecord> ReadFeatureGeometriesByFids(
        int layerIndex,
        IReadOnlyCollection<long> fids)
    {
        // Default falls back to the full read; implementations may override it to skip attributes.
        return ReadFeaturesByFids(layerIndex, fids);
    }

    IReadOnlyList<FeatureRecord> ReadFeatureGeometriesByFids(
        int layerIndex,
        IReadOnlyCollection<long> fids,
        CancellationToken cancellationToken)
    {
        // Follows the same check-before-and-after pattern, and calls the two-argument geometry
        // read, which an implementation may have overridden.
        cancellationToken.ThrowIfCancellationRequested();
        var result = ReadFeatureGeometriesByFids(layerIndex, fids);
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Readers must stop pulling upstream data after maxFeatures. A maxFeatures of zero
    /// returns no rows.
    /// </summary>
    IReadOnlyList<FeatureRecord> ReadSampledFeatures(
        int layerIndex,
        long featureCount,
        int maxFeatures);

    /// <summary>
    /// Native readers must use spatial filters or a provider index when available.
    /// maxFeatures is a preview safety cap. A fieldCount of zero means geometry only.
    /// </summary>
    IReadOnlyList<FeatureRecord> ReadFeaturesInBounds(
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        int fieldCount,
        bool geometryOnly,
        int maxFeatures);

    /// <summary>
    /// Selects the requested attributes in one spatial query; geometry-only callers pass an empty list.
    /// </summary>
    IReadOnlyList<FeatureRecord> ReadFeaturesInBounds(
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        IReadOnlyList<int> fieldIndexes,
        int maxFeatures);
}
