/*
 * Event argument types that carry a layer activation together with the object IDs a user picked or
 * is previewing. The selection preview arguments turn their inputs into repeat-free arrays, so
 * handlers never receive null lists. They also keep the single FocusedOid in step with the
 * FocusedOids list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GdbSchemaParser
{
    public sealed class FeaturePickedEventArgs : EventArgs
    {
        public FeaturePickedEventArgs(LayerActivationEventArgs activation, long oid)
        {
            Activation = activation;
            Oid = oid;
        }

        public LayerActivationEventArgs Activation { get; }
        public long Oid { get; }
    }

    public sealed class FeatureSelectionPreviewEventArgs : EventArgs
    {
        public FeatureSelectionPreviewEventArgs(
            LayerActivationEventArgs activation,
            IEnumerable<long> oids,
            long? focusedOid = null)
        {
            Activation = activation;
            // Repeats are dropped and a null sequence becomes an empty array; for example, the
            // input {5, 3, 5} becomes {5, 3}.
            Oids = oids?.Distinct().ToArray() ?? Array.Empty<long>();
            FocusedOid = focusedOid;
            // A single focused ID becomes a one-element list, and no focused ID becomes an empty
            // list, so FocusedOids is never null.
            FocusedOids = focusedOid.HasValue
                ? new[] { focusedOid.Value }
                : Array.Empty<long>();
        }

        public FeatureSelectionPreviewEventArgs(
            LayerActivationEventArgs activation,
            IEnumerable<long> oids,
            IEnumerable<long>? focusedOids)
        {
            Activation = activation;
            Oids = oids?.Distinct().ToArray() ?? Array.Empty<long>();
            FocusedOids = focusedOids?.Distinct().ToArray() ?? Array.Empty<long>();
            // FocusedOid is the first focused ID after repeats are removed, or null when there are
            // none, so this constructor leaves the two properties consistent in the same way as
            // the other one.
            FocusedOid = FocusedOids.Count > 0 ? FocusedOids[0] : null;
        }

        public LayerActivationEventArgs Activation { get; }
        public IReadOnlyList<long> Oids { get; }
        public long? FocusedOid { get; }
        public IReadOnlyList<long> FocusedOids { get; }
    }
}
