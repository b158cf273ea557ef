/*
 * A single call that turns a preview frame request into a preview frame result for the UI host.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Produces immutable immediate-preview snapshots without coupling the UI host to a native API or file format.
/// Fast mode renders already available spatial index statistics first; Exact mode must return vector ground truth.
/// </summary>
public interface IDataSourcePreviewSession
{
    PreviewFrameResult ReadPreviewFrame(PreviewFrameRequest request);
}
