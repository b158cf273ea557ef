namespace GDBPreviewer.Abstractions;

/// <summary>Neutral inspection metadata supplied by an adapter to workflows and renderers.</summary>
public sealed record LayerMetadataDescriptor(
    string StableId,
    int LayerIndex,
    string SourceLayerName,
    string? DisplayName,
    PreviewerGeometryKind GeometryKind,
    long FeatureCount,
    IReadOnlyList<FieldDescriptor> Fields,
    string? SpatialReferenceName,
    LayerExtent Extent,
    LayerCapabilityDescriptor Capability,
    IReadOnlyList<DataSourceIssueDescriptor> Issues);
