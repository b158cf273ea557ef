/*
 * Editing helpers for the symbol: hex color checking, layer lookup by id, scaling that keeps
 * proportions, free id generation and repair of bindings after layers are removed.
 */
using System.IO;

namespace GdbSchemaParser;

internal sealed partial class SymbolDefinition
{
    internal static string NormalizeHex(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (!text.StartsWith('#')) text = "#" + text;
        // The leading '#' is optional and the value is trimmed, so " 2f80ed " becomes "#2F80ED";
        // anything other than six hex digits throws.
        if (text.Length != 7 || !text.AsSpan(1).ToString().All(Uri.IsHexDigit))
            throw new InvalidDataException("颜色必须为 #RRGGBB。");
        return text.ToUpperInvariant();
    }

    internal SymbolLayerDefinition? FindLayer(string? layerId) =>
        string.IsNullOrWhiteSpace(layerId)
            ? null
            : Layers.FirstOrDefault(layer => string.Equals(layer.LayerId, layerId, StringComparison.Ordinal));

    internal void ApplyPrimaryColor(string color) => PrimaryColorLayer().SetColor(color);

    internal string PrimaryColor() => PrimaryColorLayer().ColorValue();

    internal void ApplySizeMetric(double target)
    {
        // The ratio comes from the bound size layer and is applied to every layer of that kind.
        // For example, with a bound marker of size 8 and a target of 12 the scale is 1.5: a second
        // marker of size 4 becomes 6, and one of 50 is clamped to 64. Polygon outlines are never
        // scaled.
        var current = FindLayer(Bindings.SizeLayerId) switch
        {
            ShapeMarkerLayerDefinition marker => marker.Size,
            SolidStrokeLayerDefinition stroke => stroke.Width,
            _ => 0
        };
        if (current <= 0) throw new InvalidDataException("符号没有有效的尺寸绑定。");
        var scale = target / current;
        if (Geometry is SymbolGeometryKind.Point or SymbolGeometryKind.Polygon)
        {
            foreach (var marker in Layers.OfType<ShapeMarkerLayerDefinition>())
                marker.Size = Math.Clamp(marker.Size * scale, 1, 64);
        }
        else
        {
            foreach (var stroke in Layers.OfType<SolidStrokeLayerDefinition>())
                stroke.Width = Math.Clamp(stroke.Width * scale, 0.5, 24);
        }
    }

    internal string NextLayerId(string stem)
    {
        // Tries stem-1 through stem-999 and uses the first free one, then falls back to a GUID
        // suffix.
        for (var counter = 1; counter <= 999; counter++)
        {
            var candidate = $"{stem}-{counter}";
            if (Layers.All(layer => !string.Equals(layer.LayerId, candidate, StringComparison.Ordinal)))
                return candidate;
        }
        return $"{stem}-{Guid.NewGuid():N}";
    }

    internal void RepairBindings()
    {
        // With no layers left, the primary color id becomes the empty string, which Normalize
        // later rejects.
        var primary = FindLayer(Bindings.PrimaryColorLayerId) ?? Layers.FirstOrDefault();
        Bindings.PrimaryColorLayerId = primary?.LayerId ?? string.Empty;
        if (Geometry is SymbolGeometryKind.Polygon)
            Bindings.OutlineLayerId = FindLayer(Bindings.OutlineLayerId) is SolidStrokeLayerDefinition
                ? Bindings.OutlineLayerId
                : Layers.OfType<SolidStrokeLayerDefinition>().FirstOrDefault()?.LayerId;
        else
            Bindings.OutlineLayerId = null;
        var size = FindLayer(Bindings.SizeLayerId);
        var compatible = Geometry switch
        {
            SymbolGeometryKind.Point => size is ShapeMarkerLayerDefinition,
            SymbolGeometryKind.Line => size is SolidStrokeLayerDefinition,
            _ => size is ShapeMarkerLayerDefinition
        };
        // A size binding that is still compatible is kept, and one that isn't is moved to the
        // first fitting layer, or to null when none exists.
        if (!compatible)
            Bindings.SizeLayerId = Geometry switch
            {
                SymbolGeometryKind.Point => Layers.OfType<ShapeMarkerLayerDefinition>().FirstOrDefault()?.LayerId,
                SymbolGeometryKind.Line => Layers.OfType<SolidStrokeLayerDefinition>().FirstOrDefault()?.LayerId,
                _ => Layers.OfType<ShapeMarkerLayerDefinition>().FirstOrDefault()?.LayerId
            };
    }
}
