/*
 * Shape-element fill roles and stroke settings shared by north-arrow definitions.
 */
namespace GdbSchemaParser;

internal enum NorthArrowFillRole
{
    None,
    Primary,
    Secondary
}

internal abstract record NorthArrowSvgElementDefinition(
    NorthArrowFillRole FillRole,
    double StrokeScale,
    double MinimumStrokeDip);
