/*
 * Holds one symbol as a geometry kind, an ordered layer stack and bindings that name layers by
 * LayerId. The JSON-ignored convenience properties read from the first matching layer and fall
 * back to fixed defaults. Their setters go through the find-or-create helpers in the private part,
 * which may insert layers and rewrite bindings. Normalize checks the version, the layer count, the
 * ids, layer and geometry compatibility and the bindings, and trims ids in place as it goes. Clone
 * makes a deep copy, and Fingerprint hashes canonical text that runs Normalize first.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace GdbSchemaParser;

/// <summary>
/// 语言无关的符号系统契约。
/// 不包含任何 WPF 对象。
/// </summary>
internal sealed partial class SymbolDefinition
{
    /// <summary>
    /// Normalize rejects any other SchemaVersion, and PromoteToCurrentSchema writes this value
    /// without touching the layers.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>符号图层栈。</summary>
    public List<SymbolLayerDefinition> Layers { get; set; } = [];

    /// <summary>
    /// Bindings hold layer ids rather than indexes, so removing or renaming a layer leaves a
    /// dangling id until RepairBindings runs or Normalize rejects it.
    /// </summary>
    public SymbolBindings Bindings { get; set; } = new();

    /// <summary>符号系统契约版本。</summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>
    /// Serialized as the enum name instead of its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SymbolGeometryKind Geometry { get; set; }

    [JsonIgnore]
    public string Color
    {
        // PrimaryColorLayer uses the bound layer, falls back to the first layer and throws only
        // when the stack is empty; the getter and the setter address the same layer.
        get => PrimaryColorLayer().ColorValue();
        set => PrimaryColorLayer().SetColor(value);
    }

    [JsonIgnore]
    public double Opacity
    {
        get => PrimaryColorLayer().OpacityValue();
        set => PrimaryColorLayer().SetOpacity(value);
    }

    [JsonIgnore]
    public double Size
    {
        // The getter reads the first marker for any geometry, so a line symbol reports 8. The
        // setter ignores lines, and on points or polygons MarkerLayer may create a marker and bind
        // SizeLayerId to it.
        get => Layers.OfType<ShapeMarkerLayerDefinition>().FirstOrDefault()?.Size ?? 8;
        set
        {
            if (Geometry is SymbolGeometryKind.Point or SymbolGeometryKind.Polygon)
                MarkerLayer().Size = value;
        }
    }

    [JsonIgnore]
    public double Width
    {
        // Only line symbols have a width; other geometries always report 1.5. The getter reads the
        // first stroke, while the setter reaches StrokeLayer, which prefers the stroke named by
        // SizeLayerId.
        get => Geometry is SymbolGeometryKind.Line
            ? Layers.OfType<SolidStrokeLayerDefinition>().FirstOrDefault()?.Width ?? 1.5
            : 1.5;
        set
        {
            if (Geometry is SymbolGeometryKind.Line)
                StrokeLayer().Width = value;
        }
    }

    [JsonIgnore]
    public bool FillVisible
    {
        // True whenever any layer reports IsFillLayer, whatever the geometry; SetFillPresence only
        // acts on polygons.
        get => Layers.Any(layer => layer.IsFillLayer());
        set => SetFillPresence(value);
    }

    [JsonIgnore]
    public string FillColor
    {
        // On polygons the setter creates a solid fill at the end of the stack when none exists,
        // and may move the primary color binding to it.
        get => Layers.FirstOrDefault(layer => layer.IsFillLayer())?.ColorValue() ?? "#4A90D9";
        set
        {
            if (Geometry is SymbolGeometryKind.Polygon)
                FillLayerForCompatibility().SetColor(value);
        }
    }

    [JsonIgnore]
    public double FillOpacity
    {
        get => Layers.FirstOrDefault(layer => layer.IsFillLayer())?.OpacityValue() ?? 1;
        set
        {
            if (Geometry is SymbolGeometryKind.Polygon)
                FillLayerForCompatibility().SetOpacity(value);
        }
    }

    [JsonIgnore]
    public bool OutlineVisible
    {
        // Lines can hold strokes but still report false, because an outline exists only for
        // polygons.
        get => Geometry is SymbolGeometryKind.Polygon && Layers.OfType<SolidStrokeLayerDefinition>().Any();
        set => SetPresence<SolidStrokeLayerDefinition>(value);
    }

    [JsonIgnore]
    public string OutlineColor
    {
        // Reads the first stroke, not necessarily the one named by OutlineLayerId, which is the
        // one the setter writes.
        get => Geometry is SymbolGeometryKind.Polygon
            ? Layers.OfType<SolidStrokeLayerDefinition>().FirstOrDefault()?.Color ?? "#2F6EA5"
            : "#2F6EA5";
        set
        {
            // StrokeLayer prefers OutlineLayerId on polygons; when no stroke exists it inserts one
            // ahead of the first fill.
            if (Geometry is SymbolGeometryKind.Polygon)
                StrokeLayer().Color = value;
        }
    }

    [JsonIgnore]
    public double OutlineOpacity
    {
        get => Geometry is SymbolGeometryKind.Polygon
            ? Layers.OfType<SolidStrokeLayerDefinition>().FirstOrDefault()?.Opacity ?? 1
            : 1;
        set
        {
            if (Geometry is SymbolGeometryKind.Polygon)
                StrokeLayer().Opacity = value;
        }
    }

    [JsonIgnore]
    public double OutlineWidth
    {
        get => Geometry is SymbolGeometryKind.Polygon
            ? Layers.OfType<SolidStrokeLayerDefinition>().FirstOrDefault()?.Width ?? 1
            : 1;
        set
        {
            if (Geometry is SymbolGeometryKind.Polygon)
                StrokeLayer().Width = value;
        }
    }

    [JsonIgnore]
    public bool MarkerVisible
    {
        // A point's own marker doesn't count; only polygon centroid markers make this true.
        get => Geometry is SymbolGeometryKind.Polygon && Layers.OfType<ShapeMarkerLayerDefinition>().Any();
        set => SetPresence<ShapeMarkerLayerDefinition>(value);
    }

    [JsonIgnore]
    public string MarkerColor
    {
        // The getter has no geometry check, so on a point symbol it returns the main marker's
        // color, while the setter only acts on polygons.
        get => Layers.OfType<ShapeMarkerLayerDefinition>().FirstOrDefault()?.Color ?? "#2467C9";
        set
        {
            if (Geometry is SymbolGeometryKind.Polygon)
                MarkerLayer().Color = value;
        }
    }

    [JsonIgnore]
    public double MarkerOpacity
    {
        get => Layers.OfType<ShapeMarkerLayerDefinition>().FirstOrDefault()?.Opacity ?? 1;
        set
        {
            if (Geometry is SymbolGeometryKind.Polygon)
                MarkerLayer().Opacity = value;
        }
    }

    [JsonIgnore]
    public double MarkerSize
    {
        get => Layers.OfType<ShapeMarkerLayerDefinition>().FirstOrDefault()?.Size ?? 8;
        set
        {
            if (Geometry is SymbolGeometryKind.Polygon)
                MarkerLayer().Size = value;
        }
    }

    /// <summary>
    /// Point gets one marker bound for color and size, and Line gets one stroke bound for both.
    /// Polygon, and any other kind, gets a stroke followed by a fill, with the primary color on the
    /// fill, the outline on the stroke and no size binding, which Normalize accepts because the
    /// polygon has no marker.
    /// </summary>
    public static SymbolDefinition CreateDefault(SymbolGeometryKind geometry) => geometry switch
    {
        SymbolGeometryKind.Point => new SymbolDefinition
        {
            Geometry = geometry,
            Bindings = new SymbolBindings { PrimaryColorLayerId = "marker-1", SizeLayerId = "marker-1" },
            Layers =
            [
                new ShapeMarkerLayerDefinition { LayerId = "marker-1", Color = "#2F80ED", Opacity = 1, Size = 8 }
            ]
        },
        SymbolGeometryKind.Line => new SymbolDefinition
        {
            Geometry = geometry,
            Bindings = new SymbolBindings { PrimaryColorLayerId = "stroke-1", SizeLayerId = "stroke-1" },
            Layers =
            [
                new SolidStrokeLayerDefinition { LayerId = "stroke-1", Color = "#2F80ED", Opacity = 1, Width = 2 }
            ]
        },
        _ => new SymbolDefinition
        {
            Geometry = geometry,
            Bindings = new SymbolBindings { PrimaryColorLayerId = "fill-1", OutlineLayerId = "stroke-1" },
            Layers =
            [
                new SolidStrokeLayerDefinition { LayerId = "stroke-1", Color = "#27845A", Opacity = 1, Width = 1 },
                new SolidFillLayerDefinition { LayerId = "fill-1", Color = "#6FCF97", Opacity = 1 }
            ]
        }
    };

    /// <summary>
    /// 校验并规范化引用；保留用户图层顺序。非法依赖拒绝保存/渲染。
    /// </summary>
    public SymbolDefinition Normalize()
    {
        // The version is checked first, so an unsupported definition is rejected before any id is
        // trimmed.
        if (SchemaVersion != CurrentSchemaVersion)
            throw new InvalidDataException($"不支持的符号系统版本：{SchemaVersion}");
        if (Layers is null || Layers.Count is < 1 or > 16)
            throw new InvalidDataException("符号图层数量必须在 1 到 16 之间。");

        // Ordinal comparison, so ids that differ only in case are distinct; ids are trimmed in
        // place first, so " a" and "a" collide.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < Layers.Count; index++)
        {
            var layer = Layers[index] ?? throw new InvalidDataException($"layers[{index}] 不能为空。");
            layer.LayerId = layer.LayerId?.Trim() ?? string.Empty;
            if (layer.LayerId.Length is < 1 or > 128 || !identifiers.Add(layer.LayerId))
                throw new InvalidDataException($"layers[{index}].layerId 无效或重复。");

            // Points accept only markers and lines only strokes; polygons, and any other kind,
            // accept all five layer types.
            var compatible = Geometry switch
            {
                SymbolGeometryKind.Point => layer is ShapeMarkerLayerDefinition,
                SymbolGeometryKind.Line => layer is SolidStrokeLayerDefinition,
                _ => layer is ShapeMarkerLayerDefinition or SolidStrokeLayerDefinition or SolidFillLayerDefinition
                              or HatchFillLayerDefinition or GradientFillLayerDefinition
            };
            if (!compatible)
                throw new InvalidDataException($"layers[{index}] 与 {Geometry} 几何不兼容。");
            if (layer is ShapeMarkerLayerDefinition marker)
            {
                // Only points and polygons can reach this check, since lines reject markers above:
                // polygon markers sit at the centroid and point markers at vertices.
                var expected = Geometry is SymbolGeometryKind.Polygon
                    ? SymbolMarkerPlacement.Centroid
                    : SymbolMarkerPlacement.Vertices;
                if (marker.Placement != expected)
                    throw new InvalidDataException($"layers[{index}].placement 与 {Geometry} 几何不兼容。");
            }
            // The index-based path prefixes the layer's own error messages.
            layer.Normalize($"layers[{index}]");
        }

        // Disabled layers still count toward the 1–16 limit and remain valid binding targets.
        if (!Layers.Any(layer => layer.Enabled))
            throw new InvalidDataException("至少需要启用一个符号图层。");

        // A missing bindings object becomes empty and then fails the required primary color check
        // just below.
        Bindings ??= new SymbolBindings();
        ValidateBinding(Bindings.PrimaryColorLayerId, "bindings.primaryColorLayerId",
            layer => layer is ShapeMarkerLayerDefinition or SolidStrokeLayerDefinition or SolidFillLayerDefinition
                         or HatchFillLayerDefinition or GradientFillLayerDefinition,
            required: true);
        // Optional, but any outline id on a point or line symbol fails, because the predicate
        // needs a polygon.
        ValidateBinding(Bindings.OutlineLayerId, "bindings.outlineLayerId",
            layer => Geometry is SymbolGeometryKind.Polygon && layer is SolidStrokeLayerDefinition,
            required: false);
        // Required for points and lines, and for polygons only once a marker exists: a default
        // polygon passes with no size id, and adding a marker through MarkerLayer sets one.
        ValidateBinding(Bindings.SizeLayerId, "bindings.sizeLayerId",
            layer => Geometry switch
            {
                SymbolGeometryKind.Point => layer is ShapeMarkerLayerDefinition,
                SymbolGeometryKind.Line => layer is SolidStrokeLayerDefinition,
                _ => layer is ShapeMarkerLayerDefinition
            },
            required: Geometry is not SymbolGeometryKind.Polygon || Layers.OfType<ShapeMarkerLayerDefinition>().Any());

        return this;
    }

    internal void PromoteToCurrentSchema() => SchemaVersion = CurrentSchemaVersion;

    /// <summary>
    /// Layer order is kept and each layer and the bindings are copied through their own Clone.
    /// </summary>
    public SymbolDefinition Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        Geometry = Geometry,
        Bindings = Bindings.Clone(),
        Layers = Layers.Select(layer => layer.Clone()).ToList()
    };

    /// <summary>包含语义身份引用的完整规范指纹。</summary>
    public string Fingerprint() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(includeIdentity: true)))).ToLowerInvariant();
}
