/*
 * Reads a snapshot of a layer's properties, looked up by both index and name, and renames a layer
 * through a request that returns a result.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// High-level layer maintenance. Not part of the optional identity/catalog/read/preview/export segments.
/// </summary>
public interface ILayerCatalogMaintenance
{
    LayerPropertySnapshotDescriptor GetLayerProperties(int layerIndex, string layerName);

    RenameLayerResultDescriptor RenameLayer(RenameLayerRequestDescriptor request);
}
