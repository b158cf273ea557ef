/*
 * Identifies one attribute cell by OID and field name. Default record equality compares the field
 * exactly; AttributeEditSession keys its pending map with a comparer that ignores case.
 */
namespace GdbSchemaParser;

internal readonly record struct AttributeCellKey(long Oid, string Field)
{
    /// <summary>
    /// Trims the field name, so keys built from " NAME " and "NAME" are the same cell.
    /// </summary>
    internal static AttributeCellKey Create(long oid, string field) =>
        new(oid, field?.Trim() ?? string.Empty);
}
