/*
 * Picks a data-source module for a path by asking each registered module, in registration order,
 * whether it can open the path, then passes the open call to the first one that answers yes. The
 * builder gathers modules and feature descriptors and checks their ids. The kernel constructor
 * then copies them, so each kernel keeps a fixed snapshot. Errors raised by the kernel and the
 * builder use PreviewerKernelException.
 */
using GDBPreviewer.Abstractions;

namespace GDBPreviewer.Kernel;

/// <summary>
/// 渐进式内核。它不知道 Excel、CVS 或任何单一业务功能，
/// 只负责模块分发和能力检查。新增舞台图、Lua 覆盖、导出时都不需要修改这里。
/// </summary>
public sealed class PreviewerKernel : IPreviewerKernel
{
    private readonly IReadOnlyList<IPreviewerModule> _modules;
    private readonly PreviewerFeatureRegistry _featureRegistry;

    public PreviewerKernel(
        IEnumerable<IPreviewerModule> modules,
        IEnumerable<PreviewerFeatureDescriptor>? features = null)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // The modules are copied to an array, so later changes to the passed list do not alter
        // this kernel.
        _modules = modules.ToArray();

        // A kernel with no modules could never open anything, so it is refused here.
        if (_modules.Count == 0)
        {
            throw new PreviewerKernelException("至少需要注册一个 GDB Previewer 数据源模块。");
        }

        _featureRegistry = new PreviewerFeatureRegistry(features ?? Array.Empty<PreviewerFeatureDescriptor>());
    }

    public IReadOnlyList<IPreviewerModule> Modules => _modules;

    public IPreviewerFeatureRegistry FeatureRegistry => _featureRegistry;

    public IPreviewerModule? ResolveModule(string path)
    {
        // A blank path returns null before any module is asked, so CanOpen never receives one.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Order settles overlaps: if two modules can open the same path, the one added first wins.
        foreach (var module in _modules)
        {
            if (module.CanOpen(path))
            {
                return module;
            }
        }

        return null;
    }

    public IDataSourceSession Open(string path)
    {
        // A null result, including one for a blank path, becomes an exception that names the path.
        var module = ResolveModule(path)
            ?? throw new PreviewerKernelException($"没有可处理该路径的数据源模块：{path}");

        return module.Open(path);
    }
}

/// <summary>
/// 链式构建渐进式内核，后续模块通过修改组合入口加入即可。
/// </summary>
public sealed class PreviewerKernelBuilder
{
    private readonly List<IPreviewerModule> _modules = new();
    private readonly List<PreviewerFeatureDescriptor> _features = new();

    public PreviewerKernelBuilder AddModule(IPreviewerModule module)
    {
        ArgumentNullException.ThrowIfNull(module);

        // Ids are compared ignoring case, so adding "Csv" after "CSV" throws. Module ids are not
        // checked for blankness.
        if (_modules.Any(m => string.Equals(m.Id, module.Id, StringComparison.OrdinalIgnoreCase)))
        {
            throw new PreviewerKernelException($"模块重复注册：{module.Id}");
        }

        _modules.Add(module);
        return this;
    }

    public PreviewerKernelBuilder AddFeature(PreviewerFeatureDescriptor feature)
    {
        ArgumentNullException.ThrowIfNull(feature);

        if (string.IsNullOrWhiteSpace(feature.Id))
        {
            throw new PreviewerKernelException("功能 ID 不能为空。");
        }

        if (_features.Any(f => string.Equals(f.Id, feature.Id, StringComparison.OrdinalIgnoreCase)))
        {
            throw new PreviewerKernelException($"功能重复注册：{feature.Id}");
        }

        _features.Add(feature);
        return this;
    }

    public PreviewerKernel Build()
    {
        // Each Build passes the current lists, which the kernel copies, so later Add calls do not
        // change kernels already built.
        return new PreviewerKernel(_modules, _features);
    }
}

/// <summary>
/// 内核级异常，调用方只需要捕获这一类型，不需要知道具体数据源实现。
/// </summary>
public sealed class PreviewerKernelException : Exception
{
    public PreviewerKernelException(string message)
        : base(message)
    {
    }
}
