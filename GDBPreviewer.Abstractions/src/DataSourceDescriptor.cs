/*
 * Immutable record giving a data source's path, kind, display name and whether it is file-backed.
 */
namespace GDBPreviewer.Abstractions;

public sealed record DataSourceDescriptor(
    string Path,
    PreviewerDataSourceKind Kind,
    string DisplayName,
    bool IsFileBacked);
