namespace GDBPreviewer.Abstractions;

/// <summary>
/// Describes the UI-neutral capabilities reported by a provider for one layer.
/// </summary>
public sealed record LayerCapabilityDescriptor(
    bool HasGeometry,
    bool CanPreview,
    bool CanReadAttributes,
    bool CanEditAttributes,
    bool CanExportSpatial,
    bool CanLocateFeatures,
    bool SupportsStreamingRead);
