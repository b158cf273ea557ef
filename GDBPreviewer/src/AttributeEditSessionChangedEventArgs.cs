/*
 * Raised by AttributeEditSession on every change. Edits carries the committed cells for a Committed
 * change and is empty otherwise; it is never null.
 */
namespace GdbSchemaParser;

internal sealed class AttributeEditSessionChangedEventArgs : EventArgs
{
    internal AttributeEditSessionChangedEventArgs(
        AttributeEditSessionChangeKind kind,
        IReadOnlyList<AttributeCellEdit>? edits,
        string dataSourcePath,
        int layerIndex,
        string layerName)
    {
        Kind = kind;
        Edits = edits ?? Array.Empty<AttributeCellEdit>();
        DataSourcePath = dataSourcePath ?? string.Empty;
        LayerIndex = layerIndex;
        LayerName = layerName ?? string.Empty;
    }

    internal AttributeEditSessionChangeKind Kind { get; }
    internal IReadOnlyList<AttributeCellEdit> Edits { get; }
    internal string DataSourcePath { get; }
    internal int LayerIndex { get; }
    internal string LayerName { get; }
}
