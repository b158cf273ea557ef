/*
 * Immutable record of an export's outcome: success flag, destination, counts, issues and message.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Nullable FeatureCount and FieldCount keep an unknown count distinct from zero; Committed and
/// SummaryComplete default to true.
/// </summary>
public sealed record ExportResultDescriptor(
    bool Succeeded,
    string DestinationPath,
    int LayerCount,
    long? FeatureCount,
    IReadOnlyList<DataSourceIssueDescriptor> Issues,
    string Message,
    long? FieldCount = null,
    int SkippedLayerCount = 0,
    IReadOnlyList<ExportLayerResultDescriptor>? LayerResults = null,
    string CrsSummary = "",
    string FieldMappingSummary = "",
    string RenameSummary = "",
    bool Committed = true,
    bool SummaryComplete = true);
