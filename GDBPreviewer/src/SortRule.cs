/*
 * One sort key of the attribute table: a field name and its direction. CustomSortWindow returns a
 * list of them in priority order, and the column menu builds a single one.
 */
using System.ComponentModel;

namespace GdbSchemaParser;

internal sealed record SortRule(string FieldName, ListSortDirection Direction);
