/*
 * A request to stage one cell value in an AttributeEditSession.
 */
namespace GdbSchemaParser;

internal sealed record AttributeStageRequest(
    long Oid,
    string Field,
    string? OriginalValue,
    string OriginalCellText,
    string? Value,
    string CellText);
