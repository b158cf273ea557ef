/*
 * Defines the stable string IDs of the built-in optional features and the descriptor list that the
 * runtime registers with the kernel. The logging code checks the Diagnostics and
 * PerformanceLogging IDs to decide whether to write. Each descriptor carries an ID, a display
 * name, a description, an origin and a category. It can also carry required features, a version
 * and a default-enabled flag.
 */
#nullable disable
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal static class PreviewerFeatureCatalog
{
    /// <summary>
    /// These IDs are the keys that both the gate checks and this catalog use, so changing a value
    /// here breaks the link between a check and its catalog entry.
    /// </summary>
    public const string Basemap = "gdbpreviewer.intrinsic.basemap";
    public const string Diagnostics = "gdbpreviewer.intrinsic.diagnostics";
    public const string PerformanceLogging = "gdbpreviewer.intrinsic.performance-logging";
    public const string PreviewImageExport = "gdbpreviewer.intrinsic.preview-image-export";
    public const string SpatialExport = "gdbpreviewer.intrinsic.spatial-export";
    public const string GeometryTable = "gdbpreviewer.intrinsic.geometry-table";

    /// <summary>
    /// The list is built once during static initialization. PerformanceLogging names Diagnostics as
    /// a required feature. GeometryTable is the only entry given an explicit version and
    /// isEnabledByDefault set to false.
    /// </summary>
    public static IReadOnlyList<PreviewerFeatureDescriptor> Features { get; } = new[]
    {
        new PreviewerFeatureDescriptor(
            Basemap,
            "底图",
            "为空间预览叠加在线底图和注记。",
            PreviewerFeatureOrigin.Intrinsic,
            PreviewerFeatureCategory.Preview),
        new PreviewerFeatureDescriptor(
            Diagnostics,
            "诊断日志",
            "记录关键操作状态和错误，辅助排查问题。",
            PreviewerFeatureOrigin.Intrinsic,
            PreviewerFeatureCategory.Diagnostics),
        new PreviewerFeatureDescriptor(
            PerformanceLogging,
            "性能日志",
            "记录打开、渲染和导出的耗时。",
            PreviewerFeatureOrigin.Intrinsic,
            PreviewerFeatureCategory.Diagnostics,
            requiredFeatures: new[] { Diagnostics }),
        new PreviewerFeatureDescriptor(
            PreviewImageExport,
            "空间预览图片导出",
            "将当前空间预览画面导出为 PNG 图片。",
            PreviewerFeatureOrigin.Intrinsic,
            PreviewerFeatureCategory.DataExport),
        new PreviewerFeatureDescriptor(
            SpatialExport,
            "空间数据导出",
            "导出选中要素、图层或数据源为 Shapefile / GDB。",
            PreviewerFeatureOrigin.Intrinsic,
            PreviewerFeatureCategory.DataExport),
        new PreviewerFeatureDescriptor(
            GeometryTable,
            "几何导表",
            "未来用于坐标表、线段表、面积统计表等模板化导出。",
            PreviewerFeatureOrigin.Intrinsic,
            PreviewerFeatureCategory.Tabulation,
            version: "0.1.0",
            isEnabledByDefault: false),
    };
}
