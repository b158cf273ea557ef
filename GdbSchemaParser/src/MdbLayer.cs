/*
 * Holds one layer's metadata: its name, table definition page, geometry type, row count, optional
 * stored extent, spatial reference text, and the field list with its OID and shape columns. Layer
 * listings copy this into LayerInfo, and extent queries use the stored bounds only when the flag
 * says they exist.
 */
namespace GdbSchemaParser;

/// <summary>MDB 图层（对应 MSysObjects 里的一条 "Feature ∈ Shape 字段" 记录）。</summary>
internal sealed class MdbLayer
{
    public int Index;
    public string Name = string.Empty;
    public int TdefPage;            // 该图层表的 TDEF 页号
    public GdbReadNative.OgrGeomType GeomType;
    public long FeatureCount;       // 行数
    /// <summary>
    /// MinX, MinY, MaxX and MaxY are read as the layer's extent only when this is true. Otherwise
    /// the extent is computed by scanning shape blobs.
    /// </summary>
    public bool HasStoredExtent;
    public double MinX, MinY, MaxX, MaxY;

    /// <summary>要素表的字段。</summary>
    public List<MdbColumn> Fields = new();
    /// <summary>OBJECTID 或 ID 列（第一个）。</summary>
    public MdbColumn? OidColumn;
    /// <summary>Shape/几何列。</summary>
    public MdbColumn? ShapeColumn;
    /// <summary>Shape 列名。</summary>
    public string GeomFieldName = string.Empty;
    /// <summary>SRS 名。</summary>
    public string SpatialRefName = string.Empty;
    /// <summary>SRS WKT。</summary>
    public string SpatialRefWkt = string.Empty;

    /// <summary>变长列有 var-index —— 需要在行数据区按顺序数 var 列长度。</summary>
    public Dictionary<int, MdbColumn> FieldsByColNum = new();
}
