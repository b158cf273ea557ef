/*
 * Upgrades older style and symbol JSON into the layered symbology format, checks style values, and
 * builds order-sensitive fingerprint text. UpgradePortableDocument and UpgradeAssignment parse
 * JSON into a mutable node tree, adjust the root, and then make two recursive passes. The first
 * pass rewrites every flat legacy symbol into layers and bindings. The second pass sets
 * schemaVersion on layered symbols. The tree is then serialized with PrestyleSerializer.Options.
 * PrestyleValidation throws InvalidDataException with a path-based message on the first bad value,
 * and PrestyleCanonicalBuilder appends typed, delimited tokens whose order is part of the result.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GdbSchemaParser;

/// <summary>
/// 旧版 .prestyle 兼容与迁移适配层。
/// </summary>
internal static class PrestyleJsonMigration
{
    /// <summary>
    /// Accepts three shapes and throws for all others. A document already in the symbology format
    /// is re-serialized without upgrades. A bare version-1 legacy symbol is wrapped in a
    /// single-symbol document. A prestyle document at versions 1 to 4 is relabelled in place and
    /// upgraded.
    /// </summary>
    internal static byte[] UpgradePortableDocument(ReadOnlySpan<byte> json)
    {
        var root = (System.Text.Json.Nodes.JsonNode.Parse(json) ?? throw new InvalidDataException(".prestyle 内容为空。"))
            as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException(".prestyle 根节点必须是对象。");
        // The version is read before the format is checked, so every input needs an integer
        // schemaVersion, including documents that are already current.
        int version = ReadVersion(root);
        string format = ReadString(root, "format", string.Empty);
        if (string.Equals(format, "gdbpreviewer.symbology", StringComparison.Ordinal))
            return JsonSerializer.SerializeToUtf8Bytes(root, PrestyleSerializer.Options);
        // A bare symbol has no format key, and IsLegacySymbol must match it. Its geometry is
        // copied to the new document root, and "point" is used when it is absent.
        if (version == 1 && !root.ContainsKey("format") && IsLegacySymbol(root))
        {
            string geometry = ReadString(root, "geometry", "point");
            var migratedSymbol = (System.Text.Json.Nodes.JsonObject)root.DeepClone();
            root = new System.Text.Json.Nodes.JsonObject
            {
                ["format"] = "gdbpreviewer.symbology",
                ["schemaVersion"] = 1,
                ["name"] = string.Empty,
                ["geometry"] = geometry,
                ["renderer"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["rendererType"] = "singleSymbol",
                    ["symbol"] = migratedSymbol
                }
            };
            // The new root has geometry but no color, so only the nested symbol under renderer
            // matches IsLegacySymbol and gets converted.
            UpgradeLegacySymbols(root);
            return JsonSerializer.SerializeToUtf8Bytes(root, PrestyleSerializer.Options);
        }
        // Any format other than the prestyle identifier, or a version outside 1 to 4, is rejected
        // here. For example, a prestyle document at v5 throws.
        bool knownPrestyle = string.Equals(format, "gdbpreviewer.prestyle",
            StringComparison.Ordinal) && version is >= 1
            and <= 4;
        if (!knownPrestyle)
            throw new InvalidDataException($"不支持的 .prestyle 格式：{format} v{version}。");
        if (version is >= 1
            and <= 4)
        {
            root["format"] = "gdbpreviewer.symbology";
            root["schemaVersion"] = 1;
            UpgradeLegacySymbols(root);
            PromoteLayeredSymbolVersions(root);
        }
        return JsonSerializer.SerializeToUtf8Bytes(root, PrestyleSerializer.Options);
    }

    /// <summary>
    /// The caller's formatId and targetVersion overwrite whatever the root held, without checking
    /// them. Nested symbols are then upgraded and their versions promoted, just as for portable
    /// documents.
    /// </summary>
    internal static byte[] UpgradeAssignment(ReadOnlySpan<byte> json, string formatId, int targetVersion)
    {
        var root = (System.Text.Json.Nodes.JsonNode.Parse(json) ?? throw new InvalidDataException("图层符号系统设置为空。"))
            as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException("图层符号系统设置根节点必须是对象。");
        root["format"] = formatId;
        root["schemaVersion"] = targetVersion;
        UpgradeLegacySymbols(root);
        PromoteLayeredSymbolVersions(root);
        return JsonSerializer.SerializeToUtf8Bytes(root, PrestyleSerializer.Options);
    }

    /// <summary>
    /// Upgrades a deep clone, so the source node is left as it was. The result is then bound to
    /// SymbolDefinition, and a JSON null result throws.
    /// </summary>
    internal static SymbolDefinition UpgradeLegacySymbol(System.Text.Json.Nodes.JsonObject source)
    {
        var migratedSymbol = (System.Text.Json.Nodes.JsonObject)source.DeepClone();
        UpgradeLegacySymbols(migratedSymbol);
        return JsonSerializer.Deserialize<SymbolDefinition>(migratedSymbol, PrestyleSerializer.Options)
            ?? throw new InvalidDataException("旧版符号为空。");
    }

    /// <summary>
    /// Walks the whole tree depth-first. A legacy object is converted before its children are
    /// visited. The new layer objects have no geometry key, so they are never treated as legacy
    /// symbols themselves.
    /// </summary>
    private static void UpgradeLegacySymbols(System.Text.Json.Nodes.JsonNode node)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
            {
                if (IsLegacySymbol(obj)) UpgradeLegacySymbolObject(obj);
                // A snapshot of the non-null child values is taken before descending, so the loop
                // does not read the live property collection while nested objects are rewritten.
                foreach (var value in obj.Select(static pair => pair.Value).Where(static value => value is not null).ToArray())
                    UpgradeLegacySymbols(value!);
                break;
            }
            case System.Text.Json.Nodes.JsonArray array:
                foreach (var value in array.Where(static value => value is not null).ToArray()) UpgradeLegacySymbols(value!);
                break;
        }
    }

    /// <summary>
    /// Sets schemaVersion to 1 on every object that has both layers and geometry, at any depth.
    /// This covers symbols that were converted just before and symbols that were already layered.
    /// </summary>
    private static void PromoteLayeredSymbolVersions(System.Text.Json.Nodes.JsonNode node)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                if (obj.ContainsKey("layers") && obj.ContainsKey("geometry"))
                    obj["schemaVersion"] = 1;
                foreach (var value in obj.Select(static pair => pair.Value).Where(static value => value is not null).ToArray())
                    PromoteLayeredSymbolVersions(value!);
                break;
            case System.Text.Json.Nodes.JsonArray array:
                foreach (var value in array.Where(static value => value is not null).ToArray()) PromoteLayeredSymbolVersions(value!);
                break;
        }
    }

    /// <summary>
    /// A symbol is legacy when it has geometry and color but no layers and no rendererType.
    /// Converted symbols gain layers, so a second run leaves them alone.
    /// </summary>
    private static bool IsLegacySymbol(System.Text.Json.Nodes.JsonObject obj) =>
        !obj.ContainsKey("layers") && obj.ContainsKey("geometry") && obj.ContainsKey("color")
        && !obj.ContainsKey("rendererType");

    /// <summary>
    /// The flat properties of the old model. All of them are removed once their values have been
    /// moved into layers.
    /// </summary>
    private static readonly string[] LegacySymbolProperties =
    [
        "color", "opacity", "size", "width",
        "fillVisible", "fillColor", "fillOpacity", "outlineVisible", "outlineColor", "outlineOpacity",
        "outlineWidth", "markerVisible", "markerColor", "markerOpacity", "markerSize"
    ];

    /// <summary>
    /// Builds layers and role bindings from the flat properties. Geometry is compared in lower
    /// case, so "Polygon" also matches. The geometry key is kept on the symbol.
    /// </summary>
    private static void UpgradeLegacySymbolObject(System.Text.Json.Nodes.JsonObject symbol)
    {
        string geometry = ReadString(symbol, "geometry", "point").ToLowerInvariant();
        var layers = new System.Text.Json.Nodes.JsonArray();
        var bindings = new System.Text.Json.Nodes.JsonObject();
        if (geometry == "point")
        {
            layers.Add(Marker("marker-1", "point", ReadString(symbol, "color", "#2F80ED"), ReadDouble(symbol, "opacity", 1),
                ReadDouble(symbol, "size", 8)));
            bindings["primaryColorLayerId"] = "marker-1";
            bindings["sizeLayerId"] = "marker-1";
        }
        else if (geometry == "line")
        {
            layers.Add(Stroke("stroke-1", ReadString(symbol, "color", "#2F80ED"), ReadDouble(symbol, "opacity", 1),
                ReadDouble(symbol, "width", 2)));
            bindings["primaryColorLayerId"] = "stroke-1";
            bindings["sizeLayerId"] = "stroke-1";
        }
        else if (geometry == "polygon")
        {
            // Polygon layers are added in this order: the optional marker, then the outline
            // stroke, then the fill. The marker is added only when markerVisible is true. The
            // stroke and fill are added unless their visibility flags are false.
            if (ReadBool(symbol, "markerVisible", false))
            {
                layers.Add(Marker("marker-1", "interiorPoint", ReadString(symbol, "markerColor", "#2467C9"),
                    ReadDouble(symbol, "markerOpacity", 1), ReadDouble(symbol, "markerSize", 8)));
                bindings["sizeLayerId"] = "marker-1";
            }
            if (ReadBool(symbol, "outlineVisible", true))
            {
                layers.Add(Stroke("stroke-1", ReadString(symbol, "outlineColor", "#2F6EA5"),
                    ReadDouble(symbol, "outlineOpacity", 1), ReadDouble(symbol, "outlineWidth", 1)));
                bindings["outlineLayerId"] = "stroke-1";
            }
            if (ReadBool(symbol, "fillVisible", true))
                layers.Add(Fill("fill-1", ReadString(symbol, "fillColor", "#4A90D9"), ReadDouble(symbol, "fillOpacity", 0.35)));
            // The primary colour binding prefers the fill layer and otherwise uses the first
            // layer. For example, with the fill hidden and the outline shown, layers are
            // [stroke-1] and the binding is stroke-1. When all three are hidden, this throws.
            string bindingLayerId = layers.OfType<System.Text.Json.Nodes.JsonObject>().FirstOrDefault(layer =>
                string.Equals(ReadString(layer, "layerType", string.Empty), "solidFill", StringComparison.Ordinal))?["layerId"]?.GetValue<string>()
                ?? layers.OfType<System.Text.Json.Nodes.JsonObject>().FirstOrDefault()?["layerId"]?.GetValue<string>()
                ?? throw new InvalidDataException("旧版面符号没有可迁移的组成图层。");
            bindings["primaryColorLayerId"] = bindingLayerId;
        }
        else throw new InvalidDataException($"旧版符号几何类型无效：{geometry}。");
        // Removal happens only after all reads, because the builders above take their values from
        // these same properties.
        foreach (string property in LegacySymbolProperties)
            symbol.Remove(property);
        symbol["schemaVersion"] = 1;
        symbol["bindings"] = bindings;
        symbol["layers"] = layers;
    }

    /// <summary>
    /// Every layer builder creates an enabled layer with a fixed id. Because each id appears at
    /// most once per symbol, the bindings can refer to layers by id.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Marker(string id, string placement, string color, double opacity, double size) => new()
    {
        ["layerType"] = "shapeMarker",
        ["layerId"] = id,
        ["enabled"] = true,
        ["shape"] = "circle",
        ["placement"] = placement,
        ["color"] = color,
        ["opacity"] = opacity,
        ["size"] = size
    };

    private static System.Text.Json.Nodes.JsonObject Stroke(string id, string color, double opacity, double width) => new()
    {
        ["layerType"] = "solidStroke",
        ["layerId"] = id,
        ["enabled"] = true,
        ["color"] = color,
        ["opacity"] = opacity,
        ["width"] = width
    };

    private static System.Text.Json.Nodes.JsonObject Fill(string id, string color, double opacity) => new()
    {
        ["layerType"] = "solidFill",
        ["layerId"] = id,
        ["enabled"] = true,
        ["color"] = color,
        ["opacity"] = opacity
    };

    /// <summary>
    /// A missing or JSON-null schemaVersion throws the message here. A value that is not an integer
    /// throws from GetValue instead.
    /// </summary>
    private static int ReadVersion(System.Text.Json.Nodes.JsonObject root)
    {
        var value = root["schemaVersion"] ?? throw new InvalidDataException("缺少有效的 schemaVersion。");
        return value.GetValue<int>();
    }

    /// <summary>
    /// A missing key or JSON null gives the fallback. A present value of another JSON kind throws
    /// from GetValue instead of falling back.
    /// </summary>
    private static string ReadString(System.Text.Json.Nodes.JsonObject value, string name, string fallback) =>
        value[name]?.GetValue<string>() ?? fallback;
    private static double ReadDouble(System.Text.Json.Nodes.JsonObject value, string name, double fallback) =>
        value[name]?.GetValue<double>() ?? fallback;
    private static bool ReadBool(System.Text.Json.Nodes.JsonObject value, string name, bool fallback) =>
        value[name]?.GetValue<bool>() ?? fallback;
}

internal static class PrestyleValidation
{
    /// <summary>
    /// Length is measured after trimming. A null value counts as length 0, so it passes only when
    /// minimum is 0.
    /// </summary>
    internal static void Text(string value, string path, int minimum = 0, int maximum = 256)
    {
        int length = value?.Trim().Length ?? 0;
        if (length < minimum || length > maximum)
            throw new InvalidDataException($"{path} 长度必须在 {minimum} 到 {maximum} 之间。");
    }

    internal static void Count<T>(ICollection<T> values, string path, int min, int max)
    {
        // A null collection counts as -1, so it fails every range whose min is 0 or more.
        int count = values?.Count ?? -1;
        if (count < min || count > max)
            throw new InvalidDataException($"{path} 数量必须在 {min} 到 {max} 之间。");
    }

    internal static void Fields(List<PrestyleFieldReference> fields, string path, int min, int max,
        PrestyleFieldType? requiredType = null)
    {
        // Count runs first, which rejects a null list before the loop reads fields.Count.
        Count(fields, path, min, max);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < fields.Count; index++)
        {
            (fields[index] ?? throw new InvalidDataException($"{path}[{index}] 不能为空。"))
                .Validate($"{path}[{index}]", requiredType);
            // Names are trimmed and compared without regard to case. For example, "Area" and "
            // area" are duplicates, and the error names the index of the later entry.
            if (!names.Add(fields[index].Name.Trim()))
                throw new InvalidDataException($"{path}[{index}] 字段重复。");
        }
    }

    internal static void Symbol(SymbolDefinition symbol, SymbolGeometryKind geometry, string path)
    {
        if (symbol is null) throw new InvalidDataException(path + " 不能为空。");
        // The geometry is compared after Clone().Normalize(), not the geometry stored on the
        // symbol as given.
        if (symbol.Clone().Normalize().Geometry != geometry) throw new InvalidDataException(path + " 与文档几何类型不一致。");
    }

    internal static void Finite(double value, string path)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException(path + " 必须是有限数值。");
    }

    /// <summary>
    /// Both values must be finite, and minimum must be strictly less than maximum. For example, 5
    /// and 5 throws. The default floor and ceiling are infinite, so without them only the ordering
    /// is checked.
    /// </summary>
    internal static void Range(double minimum, double maximum, string minPath, string maxPath,
        double floor = double.NegativeInfinity, double ceiling = double.PositiveInfinity)
    {
        Finite(minimum, minPath); Finite(maximum, maxPath);
        if (minimum < floor || maximum > ceiling || minimum >= maximum)
            throw new InvalidDataException(minPath + " 必须小于 " + maxPath + "，且二者在允许范围内。");
    }

    /// <summary>
    /// There must be between 1 and maxBreakCount breaks, each finite and strictly greater than the
    /// one before. For example, [1, 2, 2] throws at index 2.
    /// </summary>
    internal static void Breaks(List<double> breaks, string path, int maxBreakCount)
    {
        Count(breaks, path, 1, maxBreakCount);
        for (int index = 0; index < breaks.Count; index++)
        {
            Finite(breaks[index], $"{path}[{index}]");
            if (index > 0 && breaks[index] <= breaks[index - 1]) throw new InvalidDataException(path + " 必须严格递增。");
        }
    }

    internal static void Colors(List<string> colors, string path, int min, int max)
    {
        Count(colors, path, min, max);
        for (int index = 0; index < colors.Count; index++)
        {
            // Only InvalidDataException and ArgumentException from NormalizeHex are wrapped with
            // the index path. Other exceptions pass through unchanged.
            try { SymbolDefinition.NormalizeHex(colors[index]); }
            catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
            {
                throw new InvalidDataException($"{path}[{index}] 不是有效颜色。", exception);
            }
        }
    }
}

/// <summary>Builds unambiguous fingerprints independently of User Interface formatting.</summary>
internal sealed class PrestyleCanonicalBuilder
{
    /// <summary>
    /// Tokens are appended in call order, so the order of Add calls is part of the fingerprint.
    /// </summary>
    private readonly StringBuilder _value = new();
    /// <summary>
    /// The scope defaults to Document. It decides which of the legend-text and document-text calls
    /// are recorded and which symbol fingerprint is used.
    /// </summary>
    internal PrestyleCanonicalBuilder(PrestyleFingerprintScope scope = PrestyleFingerprintScope.Document) =>
        Scope = scope;
    internal PrestyleFingerprintScope Scope { get; }
    internal PrestyleCanonicalBuilder Add(string? value)
    {
        if (value is null) return AddNullable(null);
        // Strings are trimmed and prefixed with their length, so a delimiter inside the text
        // cannot shift the tokens. For example, " ab " becomes "2:ab|", the same as "ab".
        string text = value.Trim();
        _value.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text).Append('|');
        return this;
    }
    /// <summary>
    /// Null writes "N|", and a value writes "S|" followed by the length-prefixed text. A null
    /// passed to Add also becomes "N|", but non-null text from Add has no "S|" marker, so the two
    /// methods give different tokens for the same value.
    /// </summary>
    internal PrestyleCanonicalBuilder AddNullable(string? value)
    {
        if (value is null) _value.Append("N|");
        else { _value.Append("S|"); Add(value); }
        return this;
    }
    internal PrestyleCanonicalBuilder Add(bool value)
    {
        _value.Append(value ? "1|" : "0|");
        return this;
    }
    internal PrestyleCanonicalBuilder Add(int value)
    {
        _value.Append(value.ToString(CultureInfo.InvariantCulture)).Append('|');
        return this;
    }
    internal PrestyleCanonicalBuilder Add(double value)
    {
        // The "R" format with the invariant culture gives round-trip digits and a dot separator.
        // For example, 0.1 writes "0.1|" in every culture.
        _value.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('|');
        return this;
    }
    /// <summary>
    /// Enums are recorded by their ToString name through the string overload, so they are
    /// length-prefixed like other text.
    /// </summary>
    internal PrestyleCanonicalBuilder Add<T>(T value) where T : struct, Enum => Add(value.ToString());
    /// <summary>
    /// Legend text is skipped in Render scope. Document text is recorded only in Document scope.
    /// </summary>
    internal PrestyleCanonicalBuilder AddLegendText(string? value) =>
        Scope == PrestyleFingerprintScope.Render ? this : Add(value);
    internal PrestyleCanonicalBuilder AddDocumentText(string? value) =>
        Scope != PrestyleFingerprintScope.Document ? this : Add(value);
    /// <summary>
    /// Document scope records the normalized symbol's Fingerprint, and any other scope records its
    /// RenderFingerprint. Either one is added as a length-prefixed string.
    /// </summary>
    internal PrestyleCanonicalBuilder AddSymbol(SymbolDefinition symbol) =>
        Add(Scope == PrestyleFingerprintScope.Document
            ? symbol.Clone().Normalize().Fingerprint()
            : symbol.Clone().Normalize().RenderFingerprint());
    public override string ToString() => _value.ToString();
}
