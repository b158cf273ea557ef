/*
 * One pending cell edit: the original native value and cell text, and the staged value and text.
 * A null value means NULL and stays distinct from empty text.
 */
namespace GdbSchemaParser;

internal sealed record AttributeCellEdit(
    AttributeCellKey Key,
    string? OriginalValue,
    string OriginalCellText,
    string? Value,
    string CellText);
