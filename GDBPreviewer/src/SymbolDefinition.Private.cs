/*
 * Private machinery: canonical text for the fingerprints, validation of bindings, and
 * find-or-create helpers behind the convenience setters. Those helpers can insert layers and
 * rewrite bindings as a side effect, so reading a setter's target may change the stack.
 */
using System.Globalization;
using System.IO;

namespace GdbSchemaParser;

internal sealed partial class SymbolDefinition
{
    private string Canonical(bool includeIdentity)
    {
        // Normalize runs first, so only valid definitions are hashed, and the ids are already
        // trimmed.
        Normalize();
        var builder = new System.Text.StringBuilder()
            .Append("v1|").Append(Geometry).Append('|').Append(Layers.Count).Append('|');
        foreach (var layer in Layers) layer.AppendCanonical(builder, includeIdentity);
        // Bindings are written as layer indexes, so the hash without identities still records
        // which layer each binding names, and reordering the layers changes it.
        builder.Append("bindings|")
            .Append(IndexOfLayer(Bindings.PrimaryColorLayerId)).Append('|')
            .Append(IndexOfLayer(Bindings.OutlineLayerId)).Append('|')
            .Append(IndexOfLayer(Bindings.SizeLayerId)).Append('|');
        return builder.ToString();
    }

    private string IndexOfLayer(string? id)
    {
        // Unset ids give "-1"; an unknown id would also give -1 from FindIndex, but Normalize has
        // already rejected those.
        if (string.IsNullOrWhiteSpace(id)) return "-1";
        return Layers.FindIndex(layer =>
            string.Equals(layer.LayerId, id, StringComparison.Ordinal)).ToString(CultureInfo.InvariantCulture);
    }

    private void ValidateBinding(
        string? id,
        string path,
        Func<SymbolLayerDefinition, bool> compatible,
        bool required)
    {
        // A blank or whitespace id counts as unset, and is allowed only when not required.
        if (string.IsNullOrWhiteSpace(id))
        {
            if (required) throw new InvalidDataException($"{path} 不能为空。");
            return;
        }
        if (FindLayer(id) is not { } layer)
            throw new InvalidDataException($"{path} 引用了不存在的图层。");
        if (!compatible(layer))
            throw new InvalidDataException($"{path} 引用了不兼容的图层。");
    }

    private SymbolLayerDefinition PrimaryColorLayer() =>
        FindLayer(Bindings.PrimaryColorLayerId) ?? Layers.FirstOrDefault() ??
        throw new InvalidDataException("符号没有图层。");

    private ShapeMarkerLayerDefinition MarkerLayer()
    {
        // Bound size layer first, then the first marker, and only then a new one, whose placement
        // is chosen to pass Normalize's check.
        if (FindLayer(Bindings.SizeLayerId) is ShapeMarkerLayerDefinition bound)
            return bound;
        if (Layers.OfType<ShapeMarkerLayerDefinition>().FirstOrDefault() is { } existing)
            return existing;
        var created = new ShapeMarkerLayerDefinition
        {
            LayerId = NextLayerId("marker"),
            Placement = Geometry is SymbolGeometryKind.Polygon
                ? SymbolMarkerPlacement.Centroid
                : SymbolMarkerPlacement.Vertices
        };
        // The new marker goes to the front of the stack and takes the size binding; the primary
        // color moves to it only when it was unset.
        Layers.Insert(0, created);
        Bindings.SizeLayerId = created.LayerId;
        if (string.IsNullOrWhiteSpace(Bindings.PrimaryColorLayerId))
            Bindings.PrimaryColorLayerId = created.LayerId;
        return created;
    }

    private SolidStrokeLayerDefinition StrokeLayer()
    {
        // Polygons look up their outline binding, and other geometries look up their size binding.
        if (FindLayer(Geometry == SymbolGeometryKind.Polygon
                ? Bindings.OutlineLayerId
                : Bindings.SizeLayerId) is SolidStrokeLayerDefinition stroke)
            return stroke;
        if (Layers.OfType<SolidStrokeLayerDefinition>().FirstOrDefault() is { } existing)
            return existing;
        var created = new SolidStrokeLayerDefinition { LayerId = NextLayerId("stroke") };
        var fillIndex = Layers.FindIndex(layer => layer.IsFillLayer());
        // Inserted before the first fill, or at index 0 when there is none, so a polygon [fill]
        // becomes [stroke, fill] as in the default. Non-polygons rebind both primary color and
        // size to the new stroke.
        Layers.Insert(fillIndex < 0 ? 0 : fillIndex, created);
        if (Geometry is SymbolGeometryKind.Polygon)
            Bindings.OutlineLayerId = created.LayerId;
        else
        {
            Bindings.PrimaryColorLayerId = created.LayerId;
            Bindings.SizeLayerId = created.LayerId;
        }
        return created;
    }

    private SymbolLayerDefinition FillLayerForCompatibility()
    {
        if (Layers.FirstOrDefault(layer => layer.IsFillLayer()) is { } existing) return existing;
        var created = new SolidFillLayerDefinition { LayerId = NextLayerId("fill") };
        Layers.Add(created);
        // The primary color moves to the new fill unless it already names a fill layer; a polygon
        // whose primary was its stroke ends up with the fill as primary.
        if (string.IsNullOrWhiteSpace(Bindings.PrimaryColorLayerId) ||
            FindLayer(Bindings.PrimaryColorLayerId)?.IsFillLayer() != true)
            Bindings.PrimaryColorLayerId = created.LayerId;
        return created;
    }

    private void SetFillPresence(bool present)
    {
        if (Geometry is not SymbolGeometryKind.Polygon) return;
        if (present) FillLayerForCompatibility();
        else
        {
            // Removes every layer that reports IsFillLayer and then repairs the now dangling
            // bindings.
            Layers.RemoveAll(layer => layer.IsFillLayer());
            RepairBindings();
        }
    }

    private void SetPresence<T>(bool present) where T : SymbolLayerDefinition
    {
        // All three handled types are polygon-only, so on points and lines both showing and hiding
        // are no-ops.
        if ((typeof(T) == typeof(SolidFillLayerDefinition) ||
             typeof(T) == typeof(ShapeMarkerLayerDefinition) ||
             typeof(T) == typeof(SolidStrokeLayerDefinition)) &&
            Geometry is not SymbolGeometryKind.Polygon)
            return;
        if (present)
        {
            if (typeof(T) == typeof(SolidFillLayerDefinition)) FillLayerForCompatibility();
            else if (typeof(T) == typeof(SolidStrokeLayerDefinition)) StrokeLayer();
            else if (typeof(T) == typeof(ShapeMarkerLayerDefinition)) MarkerLayer();
        }
        else
        {
            // Removes only layers of exactly T or its subtypes, unlike SetFillPresence, which
            // removes every fill kind.
            Layers.RemoveAll(layer => layer is T);
            RepairBindings();
        }
    }
}
