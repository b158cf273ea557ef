/*
 * Carries the data for attribute queries: selection criteria passed as event arguments, the
 * preview counts for a selection, and paged requests and results for listing a field's unique
 * values. The types hold values only and have no behavior. Text and list members default to empty
 * rather than null.
 */
namespace GdbSchemaParser;

/// <summary>
/// Inheriting EventArgs lets the criteria travel as the argument of an event. Values and Clauses
/// start as empty arrays, never null.
/// </summary>
internal sealed class AttributeSelectionCriteria : EventArgs
{
    public AttributeSelectionMode Mode { get; init; }
    public bool Invert { get; init; }
    public string FieldName { get; init; } = "";
    public string Operator { get; init; } = "";
    public string Value { get; init; } = "";
    public IReadOnlyList<string> Values { get; init; } = Array.Empty<string>();
    public IReadOnlyList<AttributeSelectionClause> Clauses { get; init; } = Array.Empty<AttributeSelectionClause>();
}

internal sealed class AttributeSelectionClause
{
    /// <summary>
    /// Joins this clause to the previous one and defaults to "And".
    /// </summary>
    public string Connector { get; init; } = "And";
    public string FieldName { get; init; } = "";
    public string Operator { get; init; } = "";
    public string Value { get; init; } = "";
    public IReadOnlyList<string> Values { get; init; } = Array.Empty<string>();
}

internal readonly struct AttributeSelectionPreview
{
    public AttributeSelectionPreview(bool isValid, int matchedCount, int resultCount, int totalCount, double? resultShapeAreaSum = null)
    {
        IsValid = isValid;
        MatchedCount = matchedCount;
        ResultCount = resultCount;
        TotalCount = totalCount;
        ResultShapeAreaSum = resultShapeAreaSum;
    }

    public bool IsValid { get; }
    public int MatchedCount { get; }
    public int ResultCount { get; }
    public int TotalCount { get; }
    /// <summary>
    /// Null unless a shape-area total was supplied when the preview was built.
    /// </summary>
    public double? ResultShapeAreaSum { get; }
}

internal readonly struct UniqueValueRequest
{
    /// <summary>
    /// Offset and Limit page through the values, and UniqueValueResult.HasMore reports whether a
    /// further page exists.
    /// </summary>
    public UniqueValueRequest(string fieldName, string filterText, int offset, int limit)
    {
        FieldName = fieldName;
        FilterText = filterText;
        Offset = offset;
        Limit = limit;
    }

    public string FieldName { get; }
    public string FilterText { get; }
    public int Offset { get; }
    public int Limit { get; }
}

internal readonly struct UniqueValueResult
{
    public UniqueValueResult(IReadOnlyList<string> values, bool hasMore)
    {
        Values = values;
        HasMore = hasMore;
    }

    public IReadOnlyList<string> Values { get; }
    public bool HasMore { get; }
}
