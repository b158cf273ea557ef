/*
 * Keeps a fixed copy of feature descriptors and finds one by id, ignoring case.
 */
using GDBPreviewer.Abstractions;

namespace GDBPreviewer.Kernel;

/// <summary>
/// 功能注册表当前是静态集合，未来如果需要权限或按环境开关，只替换内部实现，
/// 调用方仍然只依赖 IPreviewerFeatureRegistry 接口。
/// </summary>
public sealed class PreviewerFeatureRegistry : IPreviewerFeatureRegistry
{
    private readonly IReadOnlyList<PreviewerFeatureDescriptor> _features;

    public PreviewerFeatureRegistry(IEnumerable<PreviewerFeatureDescriptor> features)
    {
        ArgumentNullException.ThrowIfNull(features);
        _features = features.ToArray();
    }

    public IReadOnlyList<PreviewerFeatureDescriptor> Features => _features;

    public PreviewerFeatureDescriptor? Find(string id)
    {
        // A blank id returns null without scanning.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // The first match wins. Duplicate ids are rejected only by the builder, not by this
        // constructor.
        return _features.FirstOrDefault(feature =>
            string.Equals(feature.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
