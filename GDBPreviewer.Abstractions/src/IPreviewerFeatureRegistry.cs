/*
 * Contract for listing the previewer's features and finding one by string id.
 */
namespace GDBPreviewer.Abstractions;

public interface IPreviewerFeatureRegistry
{
    IReadOnlyList<PreviewerFeatureDescriptor> Features { get; }
    PreviewerFeatureDescriptor? Find(string id);
}
