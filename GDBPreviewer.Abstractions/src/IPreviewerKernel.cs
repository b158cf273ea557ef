/*
 * Contract for the central object that holds the modules and the feature registry, and turns a
 * path into a module or an open data-source session.
 */
namespace GDBPreviewer.Abstractions;

public interface IPreviewerKernel
{
    IReadOnlyList<IPreviewerModule> Modules { get; }
    IPreviewerFeatureRegistry FeatureRegistry { get; }
    /// <summary>
    /// The result is nullable, so a path may match no module.
    /// </summary>
    IPreviewerModule? ResolveModule(string path);
    IDataSourceSession Open(string path);
}
