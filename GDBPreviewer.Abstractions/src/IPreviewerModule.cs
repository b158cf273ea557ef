/*
 * One data-source module that reports its kind, tests a path with CanOpen and opens it as a
 * session.
 */
namespace GDBPreviewer.Abstractions;

public interface IPreviewerModule
{
    string Id { get; }
    string DisplayName { get; }
    PreviewerDataSourceKind Kind { get; }
    bool CanOpen(string path);
    IDataSourceSession Open(string path);
}
