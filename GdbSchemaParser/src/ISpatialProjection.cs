/*
 * A projection from a layer's coordinate system to the preview's display system, and back.
 */
namespace GdbSchemaParser;

internal interface ISpatialProjection
{
    string SourceName { get; }
    string TargetName { get; }
    string StatusText { get; }
    bool CanProject { get; }
    bool IsIdentity { get; }
    bool TryProject(double x, double y, out double projectedX, out double projectedY);
    bool TryUnproject(double x, double y, out double sourceX, out double sourceY);
}
