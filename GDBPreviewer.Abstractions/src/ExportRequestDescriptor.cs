/*
 * Describes an export as one immutable record: required scope, paths and format, plus optional
 * layer, feature and coordinate-system settings.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Name clashes default to AutoRename and missing coordinate systems to Unspecified, with optional
/// per-layer CrsDecisions beside that default.
/// </summary>
public sealed record ExportRequestDescriptor(
    PreviewerExportScope Scope,
    string SourcePath,
    string DestinationPath,
    PreviewerExportFormat Format,
    int? LayerIndex = null,
    string? SourceLayerName = null,
    string? OutputLayerName = null,
    IReadOnlyList<long>? FeatureIds = null,
    IReadOnlyList<LayerExportDescriptor>? Layers = null,
    ExportNameConflictPolicy NameConflictPolicy = ExportNameConflictPolicy.AutoRename,
    ExportMissingCrsDecision MissingCrsDefaultDecision = ExportMissingCrsDecision.Unspecified,
    IReadOnlyList<LayerCrsDecisionDescriptor>? CrsDecisions = null);
