/*
 * How the rows matched by an attribute selection combine with the rows already selected.
 * NewSelection is first, so a criteria object that sets no mode replaces the selection.
 */
namespace GdbSchemaParser;

internal enum AttributeSelectionMode
{
    NewSelection,
    Add,
    Remove,
    SelectFromCurrent
}
