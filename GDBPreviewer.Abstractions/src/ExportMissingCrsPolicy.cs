/*
 * Immutable records describe export choices: how each source field maps to an output field, each
 * layer's missing-CRS decision, and the resulting CRS plan.
 */
namespace GDBPreviewer.Abstractions;

public sealed record FieldExportMappingDescriptor(
    int SourceFieldIndex,
    string SourceFieldName,
    int SourceNativeType,
    string OutputFieldName,
    int OutputNativeType);

/// <summary>
/// Layers are identified by source path plus layer index; an omitted assigned WKT stays null.
/// </summary>
public sealed record LayerCrsDecisionDescriptor(
    string SourcePath,
    int LayerIndex,
    ExportMissingCrsDecision Decision,
    string? AssignedSpatialReferenceWkt = null);

/// <summary>
/// Unlike the per-layer record, an omitted assigned WKT here defaults to an empty string.
/// </summary>
public sealed record ExportCrsPlanDescriptor(
    ExportCrsStatus Status,
    ExportMissingCrsDecision Decision,
    string SourceSpatialReferenceName,
    string SourceSpatialReferenceWkt,
    string AssignedSpatialReferenceWkt = "");
