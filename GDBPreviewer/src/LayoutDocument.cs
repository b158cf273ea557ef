/*
 * Holds a saved print-layout page as a mutable, JSON-bound object graph. Validate rewrites
 * whatever was loaded into fixed enumerations, clamped numeric ranges, capped list sizes and
 * truncated strings. It normalizes custom elements first, because their final ids decide which ids
 * the stacking order and the groups may reference. The order is then rebuilt, groups are pruned
 * against the same id set, and the order is rearranged so each group's members sit together. The
 * other record types carry recent-layout, active-layout and source-tracking data, and their
 * display-only properties are excluded from serialization.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GdbSchemaParser;

/// <summary>
/// Top-level layout record. Every property has a default, so a partially filled JSON object still
/// deserializes into a usable page; Validate then brings the values into range.
/// </summary>
internal sealed class LayoutDocumentV1
{
    // 固定五项（地图 + 标题/图例/比例尺/指北针）的稳定 id；它们与所有 Custom 元素一起参与 ElementOrder。
    private static readonly string[] FixedElementIds = ["map", "title", "legend", "scale", "north"];

    public int SchemaVersion { get; set; }
    public string SourceIdentity { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string PageSize { get; set; } = "A4";
    public string Orientation { get; set; } = "Portrait";
    public string Title { get; set; } = "地图";
    public bool ShowMap { get; set; }
    public bool ShowTitle { get; set; } = true;
    public bool ShowLegend { get; set; }
    public bool ShowScale { get; set; }
    public bool ShowNorthArrow { get; set; }
    public long ScaleDenominator { get; set; }
    public bool HasMapSnapshot { get; set; }
    public string LastMode { get; set; } = "Preview";

    // 地图框适配模式：Fill（填充+裁剪）/ Fit（适配+留白）/ Stretch（拉伸）。默认 Fill。
    public string MapFit { get; set; } = "Fill";

    // 标题字号，默认 26。
    public double TitleFontSize { get; set; } = 26;

    // 图例标题文字，默认 "图例"。
    public string LegendTitle { get; set; } = "图例";

    // 比例尺宽度，默认 200。
    public double ScaleBarWidth { get; set; } = 200;

    // 指北针标签文字，默认 "N"。
    public string NorthLabel { get; set; } = "N";
    /// <summary>
    /// Stacking order of fixed and custom element ids. After Validate it contains every allowed id
    /// exactly once.
    /// </summary>
    public List<string> ElementOrder { get; set; } = [];

    /// <summary>
    /// After Validate each group holds two or more ids, and no id belongs to more than one group.
    /// </summary>
    public List<LayoutElementGroupV1> ElementGroups { get; set; } = [];

    public List<LayoutCustomElementV1> CustomElements { get; set; } = [];
    public LayoutMapReferenceV1 MapReference { get; set; } = new();
    public LayoutElementBoundsV1 MapFrame { get; set; } = new();
    public LayoutElementBoundsV1 TitleElement { get; set; } = new();
    public LayoutElementBoundsV1 LegendElement { get; set; } = new();
    public LayoutElementBoundsV1 ScaleElement { get; set; } = new();
    public LayoutElementBoundsV1 NorthArrowElement { get; set; } = new();
    public List<LayoutLegendItemV1> LegendItems { get; set; } = [];

    // 规范化并验证加载的文档到安全的范围和长度。
    internal LayoutDocumentV1 Validate()
    {
        // Mutates this instance in place and returns it, so it can be chained after
        // deserialization. Enumerated strings are compared case-insensitively and rewritten to
        // canonical casing; anything unrecognized, such as "Letter" for PageSize, falls back to
        // the default.
        SchemaVersion = 1;
        PageSize = string.Equals(PageSize, "A3", StringComparison.OrdinalIgnoreCase) ? "A3" : "A4";
        Orientation = string.Equals(Orientation, "Landscape", StringComparison.OrdinalIgnoreCase) ? "Landscape" : "Portrait";
        // Trimming happens before the 160-character cut, so surrounding whitespace does not use up
        // the limit.
        Title = string.IsNullOrWhiteSpace(Title) ? "地图" : Title.Trim();
        if (Title.Length > 160)
        {
            Title = Title[..160];
        }

        // Unlike this check, the MapFit check below matches exact casing only, so "fit" becomes
        // "Fill".
        LastMode = string.Equals(LastMode, "Layout", StringComparison.OrdinalIgnoreCase) ? "Layout" : "Preview";

        // MapFit：仅接受 "Fit" / "Stretch"，其余一律回退为默认 "Fill"。
        MapFit = MapFit is "Fit" or "Stretch" ? MapFit : "Fill";

        // A non-finite value is replaced with the default before clamping, because Math.Clamp
        // passes NaN through unchanged. Examples: 200 becomes 96, NaN becomes 26, 4 becomes 8.
        TitleFontSize = Math.Clamp(double.IsFinite(TitleFontSize) ? TitleFontSize : 26, 8, 96);
        LegendTitle = NormalizeText(LegendTitle, "图例", 80);
        ScaleBarWidth = Math.Clamp(double.IsFinite(ScaleBarWidth) ? ScaleBarWidth : 200, 60, 600);
        NorthLabel = NormalizeText(NorthLabel, "N", 8);

        // Custom elements must be normalized before the allowed set is built, because their ids
        // can be replaced here.
        CustomElements = NormalizeCustomElements(CustomElements);
        MapReference ??= new LayoutMapReferenceV1();
        MapReference.SnapshotGenerationId = NormalizeReferenceText(MapReference.SnapshotGenerationId, 64);
        // Truncation and uppercasing happen before the hash check, so a lowercase 64-digit hex
        // value is accepted and stored in uppercase.
        MapReference.SnapshotSha256 = NormalizeReferenceText(MapReference.SnapshotSha256, 64).ToUpperInvariant();
        // A malformed digest clears the generation id as well, so the snapshot reference is kept
        // either whole or not at all.
        if (MapReference.SnapshotSha256.Length != 64
            || MapReference.SnapshotSha256.AsSpan().IndexOfAnyExcept("0123456789ABCDEF") >= 0)
        {
            MapReference.SnapshotSha256 = string.Empty;
            MapReference.SnapshotGenerationId = string.Empty;
        }

        MapReference.Layers ??= [];
        // Layers without a name are dropped before the 200 cap is applied. Each kept layer is
        // copied into a new object with trimmed, length-limited fields. Symbology that fails to
        // decode becomes empty rather than removing the layer.
        MapReference.Layers = MapReference.Layers
            .Where(layer => layer is not null && !string.IsNullOrWhiteSpace(layer.LayerName))
            .Take(200)
            .Select(layer => new LayoutMapLayerReferenceV1
            {
                SourceReferenceId = NormalizeReferenceText(layer.SourceReferenceId, 32768),
                StableLayerId = NormalizeReferenceText(layer.StableLayerId, 32768),
                LayerName = NormalizeReferenceText(layer.LayerName, 160),
                DataSourceKind = NormalizeReferenceText(layer.DataSourceKind, 32),
                SymbologyJsonBase64 = NormalizeBase64Prestyle(layer.SymbologyJsonBase64)
            }).ToList();

        // The ids that groups may reference: the five fixed ids plus the custom ids as they stand
        // after normalization.
        var allowed = FixedElementIds.Concat(CustomElements.Select(element => element.Id))
            .ToHashSet(StringComparer.Ordinal);
        // The order must be complete before grouping rearranges it, because
        // NormalizeGroupedElementOrder expects every group member to be present in the list.
        ElementOrder = NormalizeElementOrder(ElementOrder, CustomElements.Select(element => element.Id));
        ElementGroups = NormalizeElementGroups(ElementGroups, allowed);
        ElementOrder = NormalizeGroupedElementOrder(ElementOrder, ElementGroups);
        // Negative denominators become 0.
        ScaleDenominator = Math.Clamp(ScaleDenominator, 0, 10_000_000_000L);
        MapFrame ??= new LayoutElementBoundsV1();
        TitleElement ??= new LayoutElementBoundsV1();
        LegendElement ??= new LayoutElementBoundsV1();
        ScaleElement ??= new LayoutElementBoundsV1();
        NorthArrowElement ??= new LayoutElementBoundsV1();
        LegendItems ??= [];
        // Follows the same pattern as layers. Unnamed entries are dropped and the first 100 kept;
        // names are trimmed and cut to 120 characters. Invalid colors take the default fallback,
        // and symbol images that fail the checks are emptied.
        LegendItems = LegendItems.Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Name)).Take(100).Select(item => new LayoutLegendItemV1
        {
            Name = item.Name.Trim().Length > 120 ? item.Name.Trim()[..120] : item.Name.Trim(),
            Color = NormalizeColor(item.Color),
            SourceReferenceId = NormalizeReferenceText(item.SourceReferenceId, 32768),
            StableLayerId = NormalizeReferenceText(item.StableLayerId, 32768),
            SymbolPngBase64 = NormalizeBase64Png(item.SymbolPngBase64)
        }).ToList();
        return this;
    }

    /// <summary>
    /// Null or whitespace-only input yields the fallback. The fallback itself is returned
    /// untruncated.
    /// </summary>
    private static string NormalizeText(string? value, string fallback, int maxLength)
    {
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// Unlike NormalizeText, an empty result is allowed here, and null becomes an empty string.
    /// </summary>
    private static string NormalizeReferenceText(string? value, int maxLength)
    {
        var text = value?.Trim() ?? string.Empty;
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// Returns the trimmed text only when it decodes to at least eight bytes that start with four
    /// fixed signature bytes; otherwise it returns empty. The 262,144-character limit is checked
    /// first, so oversized input is never decoded.
    /// </summary>
    private static string NormalizeBase64Png(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0 || text.Length > 262_144)
        {
            return string.Empty;
        }

        try
        {
            var bytes = Convert.FromBase64String(text);
            return bytes.Length >= 8
                && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                ? text
                : string.Empty;
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 校验 Base64 prestyle JSON：只接受上限内且可解码、可解析的内容。
    /// </summary>
    private static string NormalizeBase64Prestyle(string? value)
    {
        // The deserialized result is discarded; only whether decoding and parsing succeed matters.
        // Exceptions other than the three caught types propagate out of Validate.
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0 || text.Length > 1_048_576) return string.Empty;
        try
        {
            PrestyleSerializer.Deserialize(Convert.FromBase64String(text));
            return text;
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException or JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Kept elements are the same instances, modified in place. Null entries are skipped and at
    /// most 200 elements survive. sourceSerial counts only surviving elements, so it equals the
    /// element's index in the result.
    /// </summary>
    private static List<LayoutCustomElementV1> NormalizeCustomElements(IEnumerable<LayoutCustomElementV1>? elements)
    {
        var normalized = new List<LayoutCustomElementV1>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var sourceSerial = 0;
        foreach (var element in elements ?? [])
        {
            if (element is null || normalized.Count >= 200)
            {
                continue;
            }

            // Unknown or missing kinds become "Text".
            var kind = string.Equals(element.Kind, "Marker", StringComparison.OrdinalIgnoreCase) ? "Marker"
                : string.Equals(element.Kind, "Shape", StringComparison.OrdinalIgnoreCase) ? "Shape"
                : "Text";
            var id = element.Id?.Trim() ?? string.Empty;
            if (id.Length > 80)
            {
                id = id[..80];
            }
            // The id is replaced when it is blank, equals a fixed id, or was already used by an
            // earlier element. The comparison uses the trimmed, truncated id, so two ids that
            // differ only after character 80 collide.
            if (string.IsNullOrWhiteSpace(id) || FixedElementIds.Contains(id, StringComparer.Ordinal) || !seen.Add(id))
            {
                // The raw, unnormalized name is passed in. If the generated id is also taken, a
                // suffix starting at 2 is appended (base-2, base-3 and so on) until seen.Add
                // succeeds.
                var deterministicId = LayoutDocumentV2Migration.DeterministicCustomId(kind, element.Name ?? string.Empty, sourceSerial);
                id = deterministicId;
                var suffix = 2;
                while (!seen.Add(id))
                {
                    id = $"{deterministicId}-{suffix++}";
                }
            }

            element.Id = id;
            element.Kind = kind;
            // Every property is normalized whatever the kind, so a Text element still holds valid
            // marker and shape values.
            element.Name = NormalizeText(element.Name, kind switch
            {
                "Marker" => "标记",
                "Shape" => "图形",
                _ => "文字",
            }, 80);
            element.Bounds ??= new LayoutElementBoundsV1();
            element.Text = NormalizeText(element.Text, "文字", 500);
            element.FontSize = Math.Clamp(double.IsFinite(element.FontSize) ? element.FontSize : 24, 8, 144);
            element.Color = NormalizeColor(element.Color, "#101828");
            element.MarkerShape = element.MarkerShape is "Square" or "Triangle" or "Diamond" ? element.MarkerShape : "Circle";
            element.MarkerSize = Math.Clamp(double.IsFinite(element.MarkerSize) ? element.MarkerSize : 32, 8, 240);
            element.ShapeType = element.ShapeType is "Rectangle" or "Line" or "Arrow" or "Polygon" ? element.ShapeType : "Rectangle";
            // Shape points are kept as fractions from 0 to 1. Null points are removed before the
            // 100 cap, and each point is copied with non-finite coordinates set to 0.
            element.ShapePoints = (element.ShapePoints ?? []).Where(point => point is not null).Take(100).Select(point => new LayoutShapePointV2
            {
                X = Math.Clamp(double.IsFinite(point.X) ? point.X : 0, 0, 1),
                Y = Math.Clamp(double.IsFinite(point.Y) ? point.Y : 0, 0, 1),
            }).ToList();
            element.ShapeFillColor = NormalizeColor(element.ShapeFillColor, "#2F80ED");
            element.ShapeFillOpacity = Math.Clamp(double.IsFinite(element.ShapeFillOpacity) ? element.ShapeFillOpacity : 0.16, 0, 1);
            element.ShapeStrokeColor = NormalizeColor(element.ShapeStrokeColor, "#0063D1");
            element.ShapeStrokeWidth = Math.Clamp(double.IsFinite(element.ShapeStrokeWidth) ? element.ShapeStrokeWidth : 1.5, 0.1, 40);
            element.ShapeStrokeStyle = element.ShapeStrokeStyle is "Dash" or "Dot" ? element.ShapeStrokeStyle : "Solid";
            element.ShapeCornerRadiusMm = Math.Clamp(double.IsFinite(element.ShapeCornerRadiusMm) ? element.ShapeCornerRadiusMm : 0, 0, 100);
            normalized.Add(element);
            sourceSerial++;
        }

        return normalized;
    }

    /// <summary>
    /// Keeps the first occurrence of each allowed id in the saved order, then appends the missing
    /// fixed ids and the missing custom ids in declaration order. Example: saved [legend, x, map,
    /// legend] with custom id c1 gives [legend, map, title, scale, north, c1].
    /// </summary>
    private static List<string> NormalizeElementOrder(IEnumerable<string>? values, IEnumerable<string> customIds)
    {
        var customIdArray = customIds.ToArray();
        var allowed = FixedElementIds.Concat(customIdArray).ToHashSet(StringComparer.Ordinal);
        var result = new List<string>(allowed.Count);
        foreach (var id in values ?? [])
        {
            if (allowed.Contains(id) && !result.Contains(id, StringComparer.Ordinal))
            {
                result.Add(id);
            }
        }

        foreach (var id in FixedElementIds.Concat(customIdArray))
        {
            if (!result.Contains(id, StringComparer.Ordinal))
            {
                result.Add(id);
            }
        }

        return result;
    }

    /// <summary>
    /// Groups are processed in input order, so an earlier group wins an id that a later group also
    /// lists. Because claimed.Add runs inside the filter, a repeated id within one group is also
    /// rejected at its second occurrence.
    /// </summary>
    private static List<LayoutElementGroupV1> NormalizeElementGroups(IEnumerable<LayoutElementGroupV1>? groups, IReadOnlySet<string> allowed)
    {
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<LayoutElementGroupV1>();
        foreach (var group in groups ?? [])
        {
            if (group is null) continue;

            var elementIds = (group.ElementIds ?? [])
                .Where(id => allowed.Contains(id) && claimed.Add(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // A group with fewer than two valid, unclaimed members is not kept.
            if (elementIds.Count < 2)
            {
                // A discarded group releases its ids so later groups may claim them.
                foreach (var elementId in elementIds) claimed.Remove(elementId);
                continue;
            }

            // Fallback ids and names are numbered by position in the result, so the third kept
            // group gets "group-3". A supplied id is not checked against other group ids.
            var id = string.IsNullOrWhiteSpace(group.Id) ? $"group-{result.Count + 1}" : group.Id.Trim();
            var name = string.IsNullOrWhiteSpace(group.Name) ? $"组 {result.Count + 1}" : group.Name.Trim();
            result.Add(new LayoutElementGroupV1
            {
                Id = id.Length <= 80 ? id : id[..80],
                Name = name.Length <= 80 ? name : name[..80],
                ElementIds = elementIds
            });
        }

        return result;
    }

    // A group is contiguous in normalized back-to-front storage.
    private static List<string> NormalizeGroupedElementOrder(List<string> elementOrder, IReadOnlyList<LayoutElementGroupV1> groups)
    {
        // Works front-to-back. Each group's members are pulled out and reinserted together at the
        // position of its frontmost member, keeping their relative order, and the group's
        // ElementIds is rewritten in that order. Example: [map, title, legend, scale, north] with
        // group {map, scale} reverses to [north, scale, legend, title, map] and becomes [north,
        // scale, map, legend, title]. It is stored as [title, legend, map, scale, north], with
        // members [scale, map].
        var orderedFrontToBack = elementOrder.AsEnumerable().Reverse().ToList();
        foreach (var group in groups)
        {
            var members = group.ElementIds.ToHashSet(StringComparer.Ordinal);
            var firstIndex = orderedFrontToBack.FindIndex(members.Contains);
            // A group whose members are all absent from the order is left unchanged.
            if (firstIndex < 0) continue;

            var ordered = orderedFrontToBack.Where(members.Contains).ToList();
            orderedFrontToBack.RemoveAll(members.Contains);
            // Every item before firstIndex is a non-member, so removing the members never moves
            // firstIndex past the end.
            orderedFrontToBack.InsertRange(Math.Min(firstIndex, orderedFrontToBack.Count), ordered);
            group.ElementIds = ordered;
        }

        return orderedFrontToBack.AsEnumerable().Reverse().ToList();
    }

    private static string NormalizeColor(string? value, string fallback = "#2F80ED")
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // Keep only #RRGGBB, uppercased.
        var text = value.Trim();
        // Example: " #2f80ed " becomes "#2F80ED", while "#FFF" or "2F80ED" returns the fallback.
        return text.Length == 7 && text[0] == '#' && text.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0
            ? text.ToUpperInvariant()
            : fallback;
    }
}

/// <summary>
/// Recent-layout metadata shown before loading a document.
/// </summary>
internal sealed class LayoutRecordInfoV1
{
    public int SchemaVersion { get; set; } = 1;
    public string LayoutId { get; set; } = string.Empty;
    public string Name { get; set; } = "默认布局";
    public string SourceReferenceId { get; set; } = string.Empty;
    public string SourceIdentity { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    /// <summary>
    /// A deserialized record that lacks this field keeps the time at which the object was
    /// constructed.
    /// </summary>
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Not persisted, so every loaded record starts as Unavailable until something assigns it.
    /// </summary>
    [JsonIgnore]
    public LayoutSourceStatus SourceStatus { get; set; } = LayoutSourceStatus.Unavailable;

    [JsonIgnore]
    public string SourceDisplayName
    {
        get
        {
            // Trailing separators are trimmed, so a folder path such as "D:\Data\Survey\" yields
            // "Survey". When no name remains, as with an empty path, the full path is shown.
            var name = Path.GetFileName(SourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrWhiteSpace(name) ? SourcePath : name;
        }
    }

    [JsonIgnore]
    public string LastUsedDisplay
    {
        get
        {
            // Both dates are compared in local time, so "today" and "yesterday" follow the user's
            // time zone. Older entries show the full date and time.
            var local = ModifiedUtc.ToLocalTime();
            var today = DateTime.Today;
            if (local.Date == today)
            {
                return "今天 " + local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
            }
            return local.Date == today.AddDays(-1)
                ? "昨天 " + local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture)
                : local.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}

/// <summary>
/// Persists a single layout id along with a schema version.
/// </summary>
internal sealed class LayoutActiveRecordV1
{
    public int SchemaVersion { get; set; } = 1;
    public string LayoutId { get; set; } = string.Empty;
}

/// <summary>
/// Source-tracking record whose Status is serialized, unlike SourceStatus on LayoutRecordInfoV1.
/// This type does not validate its path, kind or fingerprint strings; the baseline and
/// last-resolved fingerprints are stored separately as given.
/// </summary>
internal sealed class LayoutSourceReferenceV1
{
    public int SchemaVersion { get; set; } = 1;
    public string SourceReferenceId { get; set; } = string.Empty;
    public string LastKnownPath { get; set; } = string.Empty;
    public string SourceKind { get; set; } = "Unknown";
    public string BaselineFingerprint { get; set; } = string.Empty;
    public string LastResolvedFingerprint { get; set; } = string.Empty;
    public LayoutSourceStatus Status { get; set; } = LayoutSourceStatus.Unavailable;
    public DateTimeOffset LastCheckedUtc { get; set; } = DateTimeOffset.UtcNow;
}
