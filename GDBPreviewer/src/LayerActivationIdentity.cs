/*
 * Turns a layer activation into a physical identity string and uses that string to compare
 * activations, so aliases of one layer with different names or stable ids count as one.
 * Activations whose HasLayer is false are never matched or kept.
 */
using GDBPreviewer.Abstractions;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace GdbSchemaParser;

internal static class LayerActivationIdentity
{
    /// <summary>
    /// The first key present wins: a layer index of 0 or more, then the catalog id, then the stable
    /// id, then the name. Example: two PersonalGdbMdb activations of one file at index 3 both end
    /// in "|PersonalGdbMdb|layer:3", even though their stable ids differ.
    /// </summary>
    internal static string BuildPhysical(LayerActivationEventArgs activation)
    {
        ArgumentNullException.ThrowIfNull(activation);
        var gdbIdentity = GdbPathResolver.Resolve(activation.GdbPath ?? string.Empty);
        // The kind is part of the key, so the same path and index under different kinds stay
        // distinct.
        var sourceKind = activation.DataSourceKind.ToString();
        if (activation.LayerIndex >= 0)
        {
            return $"{gdbIdentity}|{sourceKind}|layer:{activation.LayerIndex.ToString(CultureInfo.InvariantCulture)}";
        }

        if (activation.CatalogObjectId.HasValue)
        {
            return $"{gdbIdentity}|{sourceKind}|catalog:{activation.CatalogObjectId.Value.ToString(CultureInfo.InvariantCulture)}";
        }

        if (!string.IsNullOrWhiteSpace(activation.StableLayerId))
        {
            return $"{gdbIdentity}|{sourceKind}|stable:{activation.StableLayerId}";
        }

        return $"{gdbIdentity}|{sourceKind}|name:{activation.LayerName}";
    }

    internal static bool AreSamePhysical(LayerActivationEventArgs? first, LayerActivationEventArgs? second)
        => first?.HasLayer == true && second?.HasLayer == true && string.Equals(BuildPhysical(first), BuildPhysical(second), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null sequence counts as empty and null items are dropped. GroupBy keeps first-seen order,
    /// and the first item of each key is the one kept.
    /// </summary>
    internal static IReadOnlyList<LayerActivationEventArgs> DistinctPhysical(IEnumerable<LayerActivationEventArgs> layers)
        => (layers ?? [])
            .Where(layer => layer?.HasLayer == true)
            .GroupBy(BuildPhysical, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

    /// <summary>
    /// Checks that a shared index 3 matches despite different stable ids, that index 4 differs
    /// despite a shared stable id, and that the duplicates collapse to first, then otherLayer.
    /// </summary>
    internal static bool RunSmoke()
    {
        var first = new LayerActivationEventArgs(@"C:\smoke\same.mdb", 3, "physical", "polygon", PreviewerGeometryKind.Polygon, 1, dataSourceKind: DataSourceKind.PersonalGdbMdb, stableLayerId: "tree-alias-a");
        var alias = new LayerActivationEventArgs(@"C:\smoke\same.mdb", 3, "physical alias", "polygon", PreviewerGeometryKind.Polygon, 1, dataSourceKind: DataSourceKind.PersonalGdbMdb, stableLayerId: "tree-alias-b");
        var otherLayer = new LayerActivationEventArgs(@"C:\smoke\same.mdb", 4, "other", "polygon", PreviewerGeometryKind.Polygon, 1, dataSourceKind: DataSourceKind.PersonalGdbMdb, stableLayerId: "tree-alias-a");
        var distinct = DistinctPhysical([first, alias, otherLayer, first]);
        return AreSamePhysical(first, alias) && !AreSamePhysical(first, otherLayer) && distinct.Count == 2 && ReferenceEquals(distinct[0], first) && ReferenceEquals(distinct[1], otherLayer);
    }
}
