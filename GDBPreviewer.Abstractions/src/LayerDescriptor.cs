namespace GDBPreviewer.Abstractions;

/// <summary>
/// Describes one preview-relevant layer without opening preview presentation.
/// </summary>
public sealed record LayerDescriptor(
    int Index,
    string Name,
    PreviewerGeometryKind GeometryKind,
    long FeatureCount,
    string? SpatialReferenceName,
    IReadOnlyList<FieldDescriptor> Fields);
