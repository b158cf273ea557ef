namespace GDBPreviewer.Abstractions;

/// <summary>
/// Describes a provider diagnostic in shell-agnostic terms.
/// </summary>
public sealed record DataSourceIssueDescriptor(
    DataSourceIssueSeverity Severity,
    string Code,
    DataSourceIssueScope Scope,
    string Message,
    int? LayerIndex = null,
    string? LayerName = null);
