/*
 * Two readonly record structs hold a pick outcome, each pairing a nullable object id with an
 * uncertainty flag.
 */
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : System.Windows.Controls.UserControl
{
    private readonly record struct SourcePickResult(
        LayerActivationEventArgs? Activation,
        long? Oid,
        bool Uncertain);

    /// <summary>
    /// LayerId is 0 when a caller omits it.
    /// </summary>
    private readonly record struct PickResult(long? Oid, bool Uncertain,
        int LayerId = 0);
}
