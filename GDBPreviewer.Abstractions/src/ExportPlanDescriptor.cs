/*
 * Immutable record describing a planned export: whether it can run, destination, format, layers,
 * issues and summary text, plus optional conflict and fingerprint details.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Trailing parameters default to empty strings, auto-rename and null fingerprints, so callers may
/// omit them.
/// </summary>
public sealed record ExportPlanDescriptor(
    ExportRequestDescriptor Request,
    bool CanExecute,
    string DestinationPath,
    PreviewerExportFormat Format,
    IReadOnlyList<LayerExportDescriptor> Layers,
    IReadOnlyList<DataSourceIssueDescriptor> Issues,
    string Summary,
    string TemporaryDestinationPath = "",
    ExportNameConflictPolicy NameConflictPolicy = ExportNameConflictPolicy.AutoRename,
    string CrsSummary = "",
    string FieldMappingSummary = "",
    IReadOnlyList<ExportSourceFingerprintDescriptor>? SourceFingerprints = null);
