/*
 * Enumerations for a feature's category and origin, and for a geometry kind.
 */
namespace GDBPreviewer.Abstractions;

public enum PreviewerFeatureCategory
{
    Preview = 0,
    Export = 1,
    Diagnostics = 2,
    Workflow = 3,
    DataExport = Export,
    Tabulation = 4
}

public enum PreviewerFeatureOrigin
{
    Intrinsic = 0,
    Extension = 1,
    Internal = Intrinsic
}

public enum PreviewerGeometryKind
{
    /// <summary>
    /// Unknown is zero, so a default-initialized value reads as Unknown, which is distinct from
    /// None.
    /// </summary>
    Unknown = 0,
    None = 1,
    Point = 2,
    Multipoint = 3,
    Polyline = 4,
    Polygon = 5,
    Raster = 6,
    Annotation = 7,
    MultiPoint = Multipoint,
    Line = Polyline,
    Table = None,
    NonSpatial = None,
    Geometryless = None,
    NoGeometry = None,
    MultiPatch = 8,
    WebLayer = 9
}
