/*
 * Immutable records carry a layer's read-only snapshot, a request to rename a layer, and the
 * outcome of that rename.
 */
namespace GDBPreviewer.Abstractions;

public sealed record LayerPropertySnapshotDescriptor(
    string StableId,
    int LayerIndex,
    string Name,
    string Alias,
    string CatalogPath,
    string CatalogItemKind,
    string SpatialReferenceName,
    long FeatureCount,
    IReadOnlyList<FieldDescriptor> Fields,
    IReadOnlyDictionary<string, string> Properties);

public sealed record RenameLayerRequestDescriptor(
    int LayerIndex,
    string SourceLayerName,
    string NewName,
    string NewAlias);

/// <summary>
/// Keeps both the source and output layer names next to a success flag and a message.
/// </summary>
public sealed record RenameLayerResultDescriptor(
    bool Succeeded,
    string SourceLayerName,
    string OutputLayerName,
    string Message);
