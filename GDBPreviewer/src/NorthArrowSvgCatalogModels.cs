namespace GdbSchemaParser;

/// <summary>
/// Represents one viewer-owned unit-space SVG element assigned one fixed renderer fill role.
/// </summary>
internal abstract record NorthArrowSvgElementDefinition(
    NorthArrowFillRole FillRole,
    double StrokeScale,
    double MinimumStrokeDip);

/// <summary>
/// Represents one unit-space SVG ellipse element.
/// </summary>
internal sealed record NorthArrowSvgEllipseDefinition(
    double CenterX,
    double CenterY,
    double RadiusX,
    double RadiusY,
    NorthArrowFillRole FillRole,
    double StrokeScale,
    double MinimumStrokeDip) : NorthArrowSvgElementDefinition(
    FillRole,
    StrokeScale,
    MinimumStrokeDip);

/// <summary>
/// Represents one built-in SVG definition in exact source order.
/// </summary>
internal sealed record NorthArrowSvgDefinition(
    string Id,
    IReadOnlyList<NorthArrowSvgElementDefinition> Elements);
