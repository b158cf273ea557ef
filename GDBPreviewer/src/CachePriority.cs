namespace GdbSchemaParser;

/// <summary>
/// Ordered from lowest to highest: MemoryManager compares priorities with &lt; and evicts lower
/// ones first.
/// </summary>
internal enum CachePriority
{
    Low,
    Normal,
    High
}
