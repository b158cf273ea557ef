/*
 * Supplies the symbology storage root, an RGBA colour type with hex parsing and desaturation, and
 * a JSON-polymorphic base for symbol layers along with its shape-marker layer. A layer is
 * normalized in place (hex colour, range-checked and rounded numbers), resolved into a
 * ResolvedSymbolLayer that carries a RasterPaint, and written out as a pipe-separated canonical
 * string whose layer id is optional.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GdbSchemaParser;

internal static class SymbologyPaths
{
    /// <summary>
    /// Reads AppSettings.Current on every access. A blank SymbologyDirectory derives the root from
    /// PreviewCacheDirectory; otherwise the configured directory is resolved.
    /// </summary>
    internal static string Root
    {
        get
        {
            var settings = AppSettings.Current;
            return string.IsNullOrWhiteSpace(settings.SymbologyDirectory)
                ? StoragePathManager.ResolveUnifiedSymbologyRoot(settings.PreviewCacheDirectory)
                : StoragePathManager.ResolveSymbologyRoot(settings.SymbologyDirectory, null);
        }
    }
}

internal readonly record struct RasterPaint(byte R, byte G, byte B, byte A)
{
    /// <summary>
    /// Each channel is pulled toward the midpoint of max and min. Example: (200,100,0) at scale 0.5
    /// has lightness 100, giving (150,100,50); scale 0 gives grey (100,100,100), and scale 1 leaves
    /// the colour unchanged. Alpha is always kept.
    /// </summary>
    internal RasterPaint WithSaturationScale(double scale)
    {
        scale = Math.Clamp(scale, 0d, 1d);
        var maximum = Math.Max(R, Math.Max(G, B));
        var minimum = Math.Min(R, Math.Min(G, B));
        var lightness = (maximum + minimum) / 2d;
        byte ScaleChannel(byte channel) =>
            (byte)Math.Clamp(
                (int)Math.Round(lightness + (channel - lightness) * scale),
                byte.MinValue, byte.MaxValue);

        return new RasterPaint(
            ScaleChannel(R),
            ScaleChannel(G),
            ScaleChannel(B),
            A);
    }
    /// <summary>
    /// The fixed slices at 1, 3 and 5 expect NormalizeHex to return the form #RRGGBB. Opacity is
    /// clamped and scaled, so 0.5 gives 127.5, which Math.Round makes 128.
    /// </summary>
    public static RasterPaint FromHex(string value, double opacity)
    {
        var normalized = SymbolDefinition.NormalizeHex(value);
        return new RasterPaint(
            byte.Parse(normalized.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            (byte)Math.Round(Math.Clamp(opacity, 0d, 1d) * byte.MaxValue));
    }
}

/// <summary>
/// The "layerType" value picks the subclass during deserialisation; each derived type must be
/// registered here to round-trip.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "layerType")]
[JsonDerivedType(typeof(ShapeMarkerLayerDefinition), "shapeMarker")]
[JsonDerivedType(typeof(SolidStrokeLayerDefinition), "solidStroke")]
[JsonDerivedType(typeof(SolidFillLayerDefinition), "solidFill")]
[JsonDerivedType(typeof(HatchFillLayerDefinition), "hatchFill")]
[JsonDerivedType(typeof(GradientFillLayerDefinition), "gradientFill")]
internal abstract class SymbolLayerDefinition
{
    public string LayerId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    internal abstract SymbolLayerDefinition Clone();
    internal abstract void Normalize(string path);
    internal abstract ResolvedSymbolLayer Resolve();
    internal abstract void AppendCanonical(StringBuilder value, bool includeIdentity);

    /// <summary>
    /// Rejects NaN, infinities and out-of-range values with a message naming the path, then rounds
    /// to four decimals, so 8.123456 becomes 8.1235.
    /// </summary>
    protected static double NormalizeRange(double value, double min, double max, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
        {
            throw new InvalidDataException($"{name} 超出允许范围。");
        }

        return Math.Round(value, 4);
    }

    /// <summary>
    /// Produces, for example, "shapeMarker|id|True|". Without identity the id is left out, so
    /// layers that differ only in LayerId give the same string.
    /// </summary>
    protected void AppendHeader(StringBuilder value, string type, bool includeIdentity)
    {
        value.Append(type).Append('|');
        if (includeIdentity) value.Append(LayerId).Append('|');
        value.Append(Enabled).Append('|');
    }
}

internal sealed class ShapeMarkerLayerDefinition : SymbolLayerDefinition
{
    public string Color { get; set; } = "#2F80ED";
    public double Opacity { get; set; } = 1d;
    public double Size { get; set; } = 8d;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SymbolMarkerShape Shape { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SymbolMarkerPlacement Placement { get; set; }

    /// <summary>
    /// A circle marker with the default colour and size; the caller assigns a free LayerId and the
    /// placement that fits the geometry.
    /// </summary>
    internal static ShapeMarkerLayerDefinition CreateDefault() => new();

    internal override SymbolLayerDefinition Clone()
    {
        return new ShapeMarkerLayerDefinition
        {
            LayerId = LayerId, Enabled = Enabled, Shape = Shape, Placement = Placement,
            Color = Color, Opacity = Opacity, Size = Size
        };
    }

    /// <summary>
    /// Opacity must lie in 0–1 and size in 1–64, or InvalidDataException is thrown. The colour is
    /// rewritten to its normalized hex.
    /// </summary>
    internal override void Normalize(string path)
    {
        Color = SymbolDefinition.NormalizeHex(Color);
        Opacity = NormalizeRange(Opacity, 0d, 1d, path + ".opacity");
        Size = NormalizeRange(Size, 1d, 64d, path + ".size");
    }

    /// <summary>
    /// A disabled layer still resolves, but with alpha 0. The size is halved with banker's rounding
    /// and has a floor of 1: 8 gives 4, 5 gives 2, 3 gives 2, and 1 gives 0, which is raised to 1.
    /// </summary>
    internal override ResolvedSymbolLayer Resolve()
    {
        return new ResolvedSymbolLayer(
            LayerId, ResolvedSymbolLayerKind.ShapeMarker,
            RasterPaint.FromHex(Color, Enabled ? Opacity : 0d), Math.Max(1, (int)Math.Round(Size / 2d)),
            Shape, Placement);
    }

    internal override void AppendCanonical(StringBuilder value, bool includeIdentity)
    {
        AppendHeader(value, "shapeMarker", includeIdentity);
        // Enums are appended by name, and doubles use the "R" format with the invariant culture,
        // so the string does not change with the user's locale.
        value.Append(Shape).Append('|').Append(Placement).Append('|')
            .Append(Color).Append('|').Append(Opacity.ToString("R", CultureInfo.InvariantCulture)).Append('|')
            .Append(Size.ToString("R", CultureInfo.InvariantCulture)).Append('|');
    }
}
