/*
 * Carries a layer's identity, its new prestyle document and whether drawing changed to handlers of
 * a symbology-change event, with all values fixed at construction.
 */
using System;

namespace GdbSchemaParser
{
    internal sealed class LayerSymbologyChangedEventArgs : EventArgs
    {
        internal LayerSymbologyChangedEventArgs(string identity, PrestyleDocument document, bool renderChanged)
        {
            Identity = identity; Document = document; RenderChanged = renderChanged;
        }
        internal string Identity { get; } internal PrestyleDocument Document { get; }
        internal bool RenderChanged { get; }
    }
}
