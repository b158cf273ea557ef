/*
 * Describes one layer bound to a layout by its source path, references, name, data source kind and
 * Base64 symbology text, and packages everything a layout switch needs into event arguments. These
 * carry the layout id, its primary and full source paths, the layers, the viewport, the scale mode
 * and the map reference. All of these are fixed at construction. The restored snapshot and the
 * incomplete-restore flag are the only members a receiver can change after the arguments are
 * created.
 */
using System;
using System.Collections.Generic;

namespace GdbSchemaParser;

/// <summary>
/// 布局展示图层状态，记录图层来源引用和符号表达。
/// </summary>
internal sealed record LayoutSceneLayerState(
    string SourcePath,
    string SourceReferenceId,
    string StableLayerId,
    string LayerName,
    string DataSourceKind,
    string SymbologyJsonBase64);

/// <summary>
/// 布局切换请求事件参数。
/// </summary>
internal sealed class LayoutSceneSwitchRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Stores each argument exactly as given, with no null checks and no copies, so the lists are
    /// the same instances the caller passed in.
    /// </summary>
    public LayoutSceneSwitchRequestedEventArgs(
        string layoutId,
        string primarySourcePath,
        IReadOnlyList<string> sourcePaths,
        IReadOnlyList<LayoutSceneLayerState> layers,
        LayoutMapViewportV2 viewport,
        string mapScaleMode,
        LayoutMapReferenceV1 mapReference)
    {
        LayoutId = layoutId;
        PrimarySourcePath = primarySourcePath;
        SourcePaths = sourcePaths;
        Layers = layers;
        Viewport = viewport;
        MapScaleMode = mapScaleMode;
        MapReference = mapReference;
    }

    /// <summary>
    /// 布局主键。
    /// </summary>
    internal string LayoutId { get; }

    /// <summary>
    /// 主数据源路径。
    /// </summary>
    internal string PrimarySourcePath { get; }

    /// <summary>
    /// 布局绑定的全部数据源路径。
    /// </summary>
    internal IReadOnlyList<string> SourcePaths { get; }

    /// <summary>
    /// 布局绑定的图层状态。
    /// </summary>
    internal IReadOnlyList<LayoutSceneLayerState> Layers { get; }

    /// <summary>
    /// 布局视口状态。
    /// </summary>
    internal LayoutMapViewportV2 Viewport { get; }

    /// <summary>
    /// 地图比例尺解释模式。
    /// </summary>
    internal string MapScaleMode { get; }

    /// <summary>
    /// 地图外部坐标系参考。
    /// </summary>
    internal LayoutMapReferenceV1 MapReference { get; }

    /// <summary>
    /// 恢复得到的布局运行时快照。
    /// </summary>
    internal System.Windows.Media.Imaging.BitmapSource? RestoredRuntimeSnapshot { get; set; }

    /// <summary>
    /// 布局运行时恢复是否不完整。
    /// </summary>
    internal bool IsIncompleteRestore { get; set; }
}
