/*
 * Carries a layer activation and selected object IDs. Negative IDs and duplicates are dropped, and
 * null gives an empty list.
 */
namespace GdbSchemaParser;

public sealed class SpatialSelectionChangedEventArgs : EventArgs
{
    public SpatialSelectionChangedEventArgs(LayerActivationEventArgs activation, IEnumerable<long>? oids)
    {
        Activation = activation;
        Oids = oids?.Where(static oid => oid >= 0).Distinct().ToArray() ?? Array.Empty<long>();
    }

    public LayerActivationEventArgs Activation { get; }

    public IReadOnlyList<long> Oids { get; }
}
