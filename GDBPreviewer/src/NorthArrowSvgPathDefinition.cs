/*
 * A north-arrow shape defined by path markup, which the catalog parses and caches.
 */
namespace GdbSchemaParser;

internal sealed record NorthArrowSvgPathDefinition(
    string Data,
    NorthArrowFillRole FillRole,
    double StrokeScale,
    double MinimumStrokeDip)
    : NorthArrowSvgElementDefinition(FillRole, StrokeScale, MinimumStrokeDip);
