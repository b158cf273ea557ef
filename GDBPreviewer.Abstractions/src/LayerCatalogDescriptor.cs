namespace GDBPreviewer.Abstractions;

/// <summary>Immutable catalog node retaining both FGDB identity and format-neutral previewer identity.</summary>
public sealed record LayerCatalogDescriptor(
    string StableId,
    string? ParentStableId,
    int? LayerIndex,
    string Name,
    string? DisplayName,
    PreviewerGeometryKind GeometryKind,
    bool IsContainer,
    long? FeatureCount,
    LayerCapabilityDescriptor Capability,
    IReadOnlyList<DataSourceIssueDescriptor> Issues,
    string CatalogPath = "",
    string CatalogItemKind = "",
    string NativeObjectId = "",
    bool CanRename = false);
