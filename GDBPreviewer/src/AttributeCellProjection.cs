/*
 * The value and cell text a cell shows after an undo or redo.
 */
namespace GdbSchemaParser;

internal sealed record AttributeCellProjection(AttributeCellKey Key, string? Value, string CellText);
