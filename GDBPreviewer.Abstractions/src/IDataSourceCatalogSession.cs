/*
 * Catalog reads for an opened dataset: the list of layers and the catalog, plus each layer's
 * metadata, capabilities and extent, looked up by layer index.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Reads metadata from an opened dataset without coupling a UI host to one DLL export.
/// </summary>
public interface IDataSourceCatalogSession
{
    IReadOnlyList<LayerDescriptor> GetLayers();

    IReadOnlyList<LayerCatalogDescriptor> GetLayerCatalog();

    LayerMetadataDescriptor GetLayerMetadata(int layerIndex);

    LayerCapabilityDescriptor GetLayerCapabilities(int layerIndex);

    LayerExtent GetLayerExtent(int layerIndex);
}
