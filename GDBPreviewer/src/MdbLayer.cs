/*
 * Models one Jet table read as a feature class: its table-definition page, geometry details,
 * optional stored extent and column lookups.
 */
using System.Collections.Generic;
using static GdbSchemaParser.GdbReadNative;

namespace GdbSchemaParser;

/// <summary>Access Jet 数据源的最小模型，覆盖 MDB 解析、读取和写回当前需要的字段。</summary>
internal sealed class MdbLayer
{
    public int Index;
    public string Name = string.Empty;
    public int TdefPage;
    public OgrGeomType GeomType;
    public long FeatureCount;
    public string GeomFieldName = string.Empty;
    public string SpatialRefName = string.Empty;
    /// <summary>
    /// MinX through MaxY hold values only when this is set; otherwise GetLayerExtent scans the
    /// rows.
    /// </summary>
    public bool HasStoredExtent;
    public double MinX, MinY, MaxX, MaxY;
    public List<MdbColumn> Fields = new();
    public Dictionary<int, MdbColumn> FieldsByColNum = new();
    public MdbColumn? OidColumn;
    public MdbColumn? ShapeColumn;
}
