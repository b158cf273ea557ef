using System.Collections.Generic;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

/// <summary>符号化对话框的初始化输入。</summary>
/// <param name="LayerName">目标图层名称。</param>
/// <param name="Geometry">图层几何类型。</param>
/// <param name="Fields">当前图层的只读字段元数据。</param>
/// <param name="InitialDocument">要编辑的文档副本或空白草稿。</param>
internal sealed record SymbologyDialogContext(
    string LayerName,
    SymbolGeometryKind Geometry,
    IReadOnlyList<FieldDescriptor> Fields,
    PrestyleDocument InitialDocument);

/// <summary>分类或分级分析请求。</summary>
/// <param name="RendererKind">请求创建的渲染器类型。</param>
/// <param name="Geometry">当前图层几何类型。</param>
/// <param name="FieldNames">参与分析的字段名。</param>
/// <param name="ClassCount">请求的类别数。</param>
/// <param name="CurrentRenderer">分析前的渲染器预览。</param>
internal sealed record SymbologyAnalysisRequest(
    SymbologyRendererKind RendererKind,
    SymbolGeometryKind Geometry,
    IReadOnlyList<string> FieldNames,
    int ClassCount,
    PrestyleRendererDefinition CurrentRenderer);

/// <summary>分析任务结果。</summary>
/// <param name="Succeeded">分析是否完成并产生草稿。</param>
/// <param name="Renderer">生成的草稿；可为 <c>null</c>。</param>
/// <param name="Status">状态消息；可为 <c>null</c>。</param>
/// <param name="Distributions">字段分布直方图；可为 <c>null</c>。</param>
internal sealed record SymbologyAnalysisResult(
    bool Succeeded,
    PrestyleRendererDefinition? Renderer,
    string? Status,
    IReadOnlyList<SymbologyFieldDistribution>? Distributions = null);

/// <summary>字段数值的最小/最大值及分布计数。</summary>
/// <param name="FieldName">分析字段名称。</param>
/// <param name="Minimum">分布最小值。</param>
/// <param name="Maximum">分布最大值。</param>
/// <param name="Bins">各区间的计数。</param>
internal sealed record SymbologyFieldDistribution(
    string FieldName,
    double Minimum,
    double Maximum,
    IReadOnlyList<int> Bins);
