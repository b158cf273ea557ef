/*
 * Converts layout documents between the pixel-based V1 model and the millimetre-based V2 model,
 * and merges V1 edits back into an existing V2 document. FromV1 copies its input, scales every
 * pixel rectangle to millimetres with factors from GetPageMetrics, builds the five fixed elements
 * plus any custom ones, and orders them by the V1 ElementOrder. ToV1 uses the same page metrics in
 * the other direction. MergeLegacyEdits first runs FromV1 on the edited document. It then copies
 * locks, styling, map settings and matched legend links onto elements that have the same id and
 * kind in the current document.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GdbSchemaParser;

internal static class LayoutDocumentV2Migration
{
    /// <summary>
    /// Produces a fresh V2 document that shares no mutable objects with the caller's source,
    /// because every read goes through the JSON copy taken below.
    /// </summary>
    internal static LayoutDocumentV2 FromV1(LayoutDocumentV1 source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Working on a JSON round-trip copy means Validate and the conversion run on the copy,
        // never on the caller's document.
        source = DeepClone(source);
        source.Validate();
        // The first pair is the page in millimetres and the second the same page in 96 DPI pixels,
        // so the factors below are millimetres per pixel. For a portrait 210 x 297 mm page,
        // xFactor = 210 / 794 ≈ 0.2645, so a 100 px offset becomes about 26.45 mm.
        var (oldWidth, oldHeight, newWidth, newHeight) =
            GetPageMetrics(source.PageSize, source.Orientation);
        var xFactor = oldWidth / newWidth;
        var yFactor = oldHeight / newHeight;
        // Fixed elements are keyed by reserved ids with ordinal comparison, so an order entry of
        // "Map" would not match "map".
        var knownElements = new Dictionary<string, LayoutElementV2>(StringComparer.Ordinal);
        // ManualScaleDenominator starts at 0 because V1 has no map-frame scale. MergeLegacyEdits
        // overwrites it from the current document when a map element already exists.
        knownElements["map"] = Element(
            "map", "Map", "地图框", source.ShowMap, source.MapFrame,
            new LayoutMapPropertiesV2
            {
                Fit = source.MapFit,
                ManualScaleDenominator = 0
            });
        // V1 font sizes are pixels, and multiplying by 72/96 gives points: a 26 px title becomes
        // 19.5 pt, the same default ToV1 uses when text properties are missing.
        knownElements["title"] = Element(
            "title", "Title", "标题", source.ShowTitle, source.TitleElement,
            new LayoutTextPropertiesV2
            {
                Content = source.Title,
                ContentSource = "Custom",
                AutoUpdateSource = false,
                FontSizePt = source.TitleFontSize * 72 / 96,
                FontWeight = "SemiBold",
                HorizontalAlignment = "Center",
                VerticalAlignment = "Center",
                Wrap = false,
                AutoHeight = false,
                MaxLines = 1,
                Overflow = "Ellipsis"
            });
        // Legend item ids from V1 are kept when present. Blank ones are filled from
        // DeterministicLegendMapping, and an item with no usable mapping gets empty strings rather
        // than null.
        knownElements["legend"] = Element(
            "legend", "Legend", "图例", source.ShowLegend, source.LegendElement,
            new LayoutLegendPropertiesV2
            {
                Title = source.LegendTitle,
                TitleStyle = new LayoutTextPropertiesV2
                {
                    FontSizePt = 10.5,
                    FontWeight = "SemiBold",
                    HorizontalAlignment = "Left",
                    VerticalAlignment = "Center",
                    Wrap = false,
                    MaxLines = 1,
                    Overflow = "Ellipsis"
                },
                ItemStyle = new LayoutTextPropertiesV2
                {
                    FontSizePt = 9,
                    FontWeight = "Normal",
                    HorizontalAlignment = "Left",
                    VerticalAlignment = "Center",
                    Wrap = false,
                    MaxLines = 1,
                    Overflow = "Ellipsis"
                },
                Items = source.LegendItems
                    .Select((item, index) =>
                    {
                        // With legend items Roads, Rivers and map layers Rivers, Roads, item 0
                        // does not match layer 0 by name. The single layer named Roads is
                        // therefore found by name instead.
                        var mapping = DeterministicLegendMapping(item.Name, index);
                        return new LayoutLegendItemV2
                        {
                            StableLayerId = string.IsNullOrWhiteSpace(item.StableLayerId)
                                ? mapping?.StableLayerId ?? string.Empty
                                : item.StableLayerId,
                            SourceReferenceId = string.IsNullOrWhiteSpace(item.SourceReferenceId)
                                ? mapping?.SourceReferenceId ?? string.Empty
                                : item.SourceReferenceId,
                            CachedName = item.Name,
                            CachedColor = item.Color,
                            CachedSymbolPngBase64 = item.SymbolPngBase64
                        };
                    })
                    .ToList()
            });
        // The scale source is Manual only for a positive denominator; zero or a negative value
        // falls back to MapFrame. Bar length is scaled like a width and clamped to at least 0.1
        // mm.
        knownElements["scale"] = Element(
            "scale", "ScaleBar", "比例尺", source.ShowScale, source.ScaleElement,
            new LayoutScaleBarPropertiesV2
            {
                ManualScaleDenominator = source.ScaleDenominator,
                ScaleSource = source.ScaleDenominator > 0L ? "Manual" : "MapFrame",
                TotalLengthMm = Math.Max(0.1, source.ScaleBarWidth * xFactor)
            });
        knownElements["north"] = Element(
            "north", "NorthArrow", "指北针", source.ShowNorthArrow, source.NorthArrowElement,
            new LayoutNorthArrowPropertiesV2
            {
                Label = source.NorthLabel
            });

        // remainingKnown is the same dictionary as knownElements, not a copy, so entries are
        // consumed as ElementOrder claims them.
        var remainingKnown = knownElements;
        // ToDictionary throws on two custom elements with the same id, so duplicate custom ids
        // stop the conversion here.
        var remainingCustom = source.CustomElements.ToDictionary(
            item => item.Id, item => CustomElement(item), StringComparer.Ordinal);
        var elements = new List<LayoutElementV2>();
        // Elements follow ElementOrder. An id listed twice is added once because Remove succeeds
        // only the first time, and ids that match nothing are skipped. A fixed element takes the
        // ordered slot over a custom element that uses the same id.
        foreach (var id in source.ElementOrder)
        {
            if (remainingKnown.Remove(id, out var known))
                elements.Add(known);
            else if (remainingCustom.Remove(id, out var custom))
                elements.Add(custom);
        }
        // Elements absent from ElementOrder are appended, fixed ones before custom ones, so every
        // built element ends up in the result.
        elements.AddRange(remainingKnown.Values);
        elements.AddRange(remainingCustom.Values);

        // Group member id lists are copied as they are and are not checked against the elements
        // here.
        return new LayoutDocumentV2
        {
            SourceIdentity = source.SourceIdentity,
            SourcePath = source.SourcePath,
            Page = new LayoutPageV2 { Size = source.PageSize, Orientation = source.Orientation },
            HasMapSnapshot = source.HasMapSnapshot,
            LastMode = source.LastMode,
            MapReference = DeepClone(source.MapReference),
            Elements = elements,
            Groups = source.ElementGroups.Select(group => new LayoutElementGroupV2
            {
                Id = group.Id,
                Name = group.Name,
                ElementIds = group.ElementIds.ToList()
            }).ToList()
        }.Validate();

        // Position is scaled without clamping, while width and height are kept at 0.1 mm or more,
        // so a zero-size V1 rectangle becomes a 0.1 by 0.1 mm box.
        LayoutElementV2 CreateElement(
            string id, string kind, string name, bool visible, LayoutElementBoundsV1 bounds)
            => new LayoutElementV2
            {
                Id = id,
                Kind = kind,
                Name = name,
                Visible = visible,
                BoundsMm = new LayoutBoundsMmV2
                {
                    X = bounds.X * xFactor,
                    Y = bounds.Y * yFactor,
                    Width = Math.Max(0.1, bounds.Width * xFactor),
                    Height = Math.Max(0.1, bounds.Height * yFactor)
                },
                Appearance = DefaultAppearance(kind)
            };

        // Attaches the payload to the property matching its runtime type. A payload of any other
        // type is ignored, leaving the element with only bounds and appearance.
        LayoutElementV2 Element(
            string id, string kind, string name, bool visible, LayoutElementBoundsV1 bounds, object payload)
        {
            var element = CreateElement(id, kind, name, visible, bounds);
            switch (payload)
            {
                case LayoutMapPropertiesV2 map:
                    element.Map = map;
                    break;
                case LayoutTextPropertiesV2 text:
                    element.Text = text;
                    break;
                case LayoutLegendPropertiesV2 legend:
                    element.Legend = legend;
                    break;
                case LayoutScaleBarPropertiesV2 scaleBar:
                    element.ScaleBar = scaleBar;
                    break;
                case LayoutNorthArrowPropertiesV2 northArrow:
                    element.NorthArrow = northArrow;
                    break;
            }
            return element;
        }

        // Any kind other than exactly Marker or Shape, including null or a differently cased
        // value, becomes a Text element with properties built from the V1 text and font fields.
        LayoutElementV2 CustomElement(LayoutCustomElementV1 item)
        {
            var element = CreateElement(
                item.Id,
                item.Kind is "Marker" or "Shape" ? item.Kind : "Text",
                item.Name,
                item.Visible,
                item.Bounds);
            if (item.Kind == "Marker")
            {
                // Marker size is scaled by the horizontal factor only, so its millimetre size does
                // not depend on the page height.
                element.Marker = new LayoutMarkerPropertiesV2
                {
                    Shape = item.MarkerShape,
                    SymbolSizeMm = item.MarkerSize * xFactor,
                    FillColor = item.Color
                };
            }
            else if (item.Kind == "Shape")
            {
                // Stroke width uses the fixed 25.4/96 pixel-to-millimetre ratio rather than the
                // page factor, so 3 px becomes about 0.79 mm. Points are cloned one by one without
                // scaling, and the corner radius is already in millimetres.
                element.Shape = new LayoutShapePropertiesV2
                {
                    ShapeType = item.ShapeType,
                    Points = item.ShapePoints.Select(point => point.Clone()).ToList(),
                    FillEnabled = item.ShapeFillEnabled,
                    FillColor = item.ShapeFillColor,
                    FillOpacity = item.ShapeFillOpacity,
                    StrokeEnabled = item.ShapeStrokeEnabled,
                    StrokeColor = item.ShapeStrokeColor,
                    StrokeWidthMm = item.ShapeStrokeWidth * 25.4 / 96,
                    StrokeStyle = item.ShapeStrokeStyle,
                    CornerRadiusMm = item.ShapeCornerRadiusMm
                };
            }
            else
            {
                // Custom text wraps, unlike the single-line title, and its size follows the same
                // px-to-pt rule.
                element.Text = new LayoutTextPropertiesV2
                {
                    Content = item.Text,
                    ContentSource = "Custom",
                    AutoUpdateSource = false,
                    FontSizePt = item.FontSize * 72 / 96,
                    Color = item.Color,
                    HorizontalAlignment = "Center",
                    VerticalAlignment = "Center",
                    Wrap = true,
                    AutoHeight = false,
                    Overflow = "Ellipsis"
                };
            }
            return element;
        }

        // Prefers the layer at the same index when its name matches exactly. Otherwise it accepts
        // a layer only if exactly one has that name, so duplicate or missing names give null and
        // leave the item unlinked.
        LayoutMapLayerReferenceV1? DeterministicLegendMapping(string legendName, int index)
        {
            var byIndex = source.MapReference.Layers.ElementAtOrDefault(index);
            if (byIndex is not null
                && string.Equals(byIndex.LayerName, legendName, StringComparison.Ordinal))
                return byIndex;
            var byName = source.MapReference.Layers
                .Where(layer => string.Equals(layer.LayerName, legendName, StringComparison.Ordinal))
                .ToArray();
            return byName.Length == 1 ? byName[0] : null;
        }
    }

    /// <summary>
    /// Builds a repeatable id from kind, name and ordinal. Kind is trimmed and upper-cased but name
    /// is only trimmed, so "marker" and "Marker" give the same id while name case matters. The
    /// first 10 of the 32 SHA-256 bytes become 20 lowercase hex characters after the custom-
    /// prefix.
    /// </summary>
    internal static string DeterministicCustomId(string kind, string name, int ordinal)
    {
        var source = $"{kind.Trim().ToUpperInvariant()}|{name.Trim()}|{ordinal}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return "custom-" + Convert.ToHexString(hash.AsSpan(0, 10)).ToLowerInvariant();
    }

    /// <summary>
    /// Converts the edited V1 document from scratch, then carries over state that V1 cannot hold
    /// from current elements with the same id and kind. Bounds and visibility always come from the
    /// edit. Elements missing from current, or whose kind changed, keep the defaults FromV1
    /// produced.
    /// </summary>
    internal static LayoutDocumentV2 MergeLegacyEdits(
        LayoutDocumentV2 current,
        LayoutDocumentV1 edited,
        bool preserveExistingLegendOrder = false)
    {
        var result = FromV1(edited);
        // ToDictionary throws if current holds two elements with one id.
        var currentById = current.Elements.ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var element in result.Elements)
        {
            if (!currentById.TryGetValue(element.Id, out var preserved)
                || preserved.Kind != element.Kind)
                continue;

            // Only the five fixed elements keep their current names; custom elements take their
            // name from the edit.
            if (element.Id is "map" or "title" or "legend" or "scale" or "north")
                element.Name = preserved.Name;
            element.Locked = preserved.Locked;
            element.Deleted = preserved.Deleted;
            element.Opacity = preserved.Opacity;
            element.Transform = DeepClone(preserved.Transform);
            element.Appearance = DeepClone(preserved.Appearance);
            // Map Fit is not copied here, so the fit chosen in the V1 edit survives while scale,
            // rotation, clip and viewport come from current.
            if (element.Map is not null && preserved.Map is not null)
            {
                element.Map.ContentOpacity = preserved.Map.ContentOpacity;
                element.Map.MapRotationDegrees = preserved.Map.MapRotationDegrees;
                element.Map.ClipShape = preserved.Map.ClipShape;
                element.Map.ScaleMode = preserved.Map.ScaleMode;
                element.Map.ManualScaleDenominator = preserved.Map.ManualScaleDenominator;
                element.Map.ExtentLocked = preserved.Map.ExtentLocked;
                element.Map.Viewport = DeepClone(preserved.Map.Viewport);
            }
            // Text keeps every current setting except size and colour, which come from the edit.
            // Edited content is used only when the current text source is Custom, so text bound to
            // another source keeps its current content.
            if (element.Text is not null && preserved.Text is not null)
            {
                var editedContent = element.Text.Content;
                var editedFont = element.Text.FontSizePt;
                var editedColor = element.Text.Color;
                element.Text = DeepClone(preserved.Text);
                if (string.Equals(preserved.Text.ContentSource,
                    "Custom", StringComparison.Ordinal))
                    element.Text.Content = editedContent;
                element.Text.FontSizePt = editedFont;
                element.Text.Color = editedColor;
            }
            // preservedItems holds the items just converted from the edit, captured before
            // element.Legend is replaced by the current legend. After that, element.Legend.Items
            // is the current list that edits are matched against.
            if (element.Legend is not null && preserved.Legend is not null)
            {
                var editedTitle = element.Legend.Title;
                var preservedItems = element.Legend.Items;
                element.Legend = DeepClone(preserved.Legend);
                element.Legend.Title = editedTitle;
                var preservedItemList = element.Legend.Items.ToList();
                var remainingPreservedItems = new List<LayoutLegendItemV2>();
                var matchedItems = new HashSet<LayoutLegendItemV2>();
                var mergedByTarget = new Dictionary<LayoutLegendItemV2, LayoutLegendItemV2>();
                // Each edited item maps to at most one current item, and the output follows edit
                // order, holding both merged and unmatched edited items. Current items that no
                // edit matches are dropped.
                for (var index = 0; index < preservedItems.Count; index++)
                {
                    var item = preservedItems[index];
                    var target = FindLegacyLegendTarget(element.Legend.Items, item);
                    if (target is null
                        // 编辑项没有稳定 ID 时，按原顺序继承尚未匹配的同位置项。
                        && string.IsNullOrWhiteSpace(item.StableLayerId)
                        && index < element.Legend.Items.Count)
                    {
                        var positional = element.Legend.Items[index];
                        if (!matchedItems.Contains(positional))
                            target = positional;
                    }
                    if (target is null)
                    {
                        // 无法匹配的项按新增或改名项处理，保留其符号快照。
                        remainingPreservedItems.Add(DeepClone(item));
                        continue;
                    }
                    // A current item claimed twice, for example positionally and later by stable
                    // id, throws InvalidDataException instead of being merged twice.
                    if (!matchedItems.Add(target))
                        throw new InvalidDataException("图例同步存在重复图层引用。");
                    // A merged item starts as a copy of the current item, so NameOverride and
                    // other current-only fields stay. Its name comes from the edit only when the
                    // edit has a stable id, its colour always does, and its symbol only when the
                    // edit has one. Ids are filled only where current has none.
                    var merged = DeepClone(target);
                    if (!string.IsNullOrWhiteSpace(item.StableLayerId))
                        merged.CachedName = item.CachedName;
                    merged.CachedColor = item.CachedColor;
                    if (!string.IsNullOrWhiteSpace(item.CachedSymbolPngBase64))
                        merged.CachedSymbolPngBase64 = item.CachedSymbolPngBase64;
                    if (string.IsNullOrWhiteSpace(merged.StableLayerId))
                        merged.StableLayerId = item.StableLayerId;
                    if (string.IsNullOrWhiteSpace(merged.SourceReferenceId))
                        merged.SourceReferenceId = item.SourceReferenceId;
                    remainingPreservedItems.Add(merged);
                    mergedByTarget[target] = merged;
                }

                // If current has A, B, C and the edits match C, then add a new D, then match A,
                // this branch gives A', C', D and the other branch gives C', D, A'. B is absent
                // from both.
                if (preserveExistingLegendOrder)
                {
                    // 保留原有图例顺序，并把新出现的项追加到后面。
                    var newOrder = preservedItemList
                        .Where(mergedByTarget.ContainsKey)
                        .Select(item => mergedByTarget[item])
                        .ToList();
                    // The merged objects in mergedByTarget are the same instances placed in
                    // remainingPreservedItems, so only unmatched edited items pass this filter.
                    var matchedValues = mergedByTarget.Values.ToHashSet();
                    newOrder.AddRange(remainingPreservedItems.Where(item => !matchedValues.Contains(item)));
                    element.Legend.Items = newOrder;
                }
                else
                {
                    element.Legend.Items = remainingPreservedItems;
                }
            }
            // Scale bar, north arrow, marker and shape payloads are taken whole from current, so
            // changes made to those fields in the V1 form are not kept for an existing element.
            if (element.ScaleBar is not null && preserved.ScaleBar is not null)
                element.ScaleBar = DeepClone(preserved.ScaleBar);
            if (element.NorthArrow is not null && preserved.NorthArrow is not null)
                element.NorthArrow = DeepClone(preserved.NorthArrow);
            if (element.Marker is not null && preserved.Marker is not null)
                element.Marker = DeepClone(preserved.Marker);
            if (element.Shape is not null && preserved.Shape is not null)
                element.Shape = DeepClone(preserved.Shape);
        }

        // Groups come from the edit, and only visibility, lock and opacity are restored from a
        // current group with the same id. ToDictionary throws on duplicate group ids in current.
        var currentGroups = current.Groups.ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var group in result.Groups)
        {
            if (!currentGroups.TryGetValue(group.Id, out var preservedGroup))
                continue;
            group.Visible = preservedGroup.Visible;
            group.Locked = preservedGroup.Locked;
            group.Opacity = preservedGroup.Opacity;
        }
        result.SourceIdentity = edited.SourceIdentity;
        result.SourcePath = edited.SourcePath;
        // Export settings exist only in V2, so they come from current, while the map reference and
        // source fields follow the edit.
        result.Export = DeepClone(current.Export);
        result.MapReference = DeepClone(edited.MapReference);
        return result.Validate();
    }

    /// <summary>
    /// Flattens a V2 document into V1 fields, mapping elements by reserved id rather than by kind;
    /// every other element becomes a custom element. The V1 element order is the V2 element order.
    /// </summary>
    internal static LayoutDocumentV1 ToV1(LayoutDocumentV2 source)
    {
        source = DeepClone(source);
        source.Validate();
        var (pageWidth, pageHeight, v1Width, v1Height) =
            GetPageMetrics(source.Page.Size, source.Page.Orientation);
        // Here the factors are pixels per millimetre. For a portrait 210 x 297 mm page, 794 / 210
        // ≈ 3.781, so 50 mm becomes about 189 px. Unlike FromV1, sizes are not clamped.
        var xFactor = v1Width / pageWidth;
        var yFactor = v1Height / pageHeight;
        var migrated = new LayoutDocumentV1
        {
            SchemaVersion = 1,
            SourceIdentity = source.SourceIdentity,
            SourcePath = source.SourcePath,
            PageSize = source.Page.Size,
            Orientation = source.Page.Orientation,
            HasMapSnapshot = source.HasMapSnapshot,
            LastMode = source.LastMode,
            MapReference = DeepClone(source.MapReference),
            ElementOrder = source.Elements.Select(item => item.Id).ToList(),
            ElementGroups = source.Groups.Select(group => new LayoutElementGroupV1
            {
                Id = group.Id,
                Name = group.Name,
                ElementIds = group.ElementIds.ToList()
            }).ToList()
        };
        foreach (var element in source.Elements)
        {
            var bounds = new LayoutElementBoundsV1
            {
                X = element.BoundsMm.X * xFactor,
                Y = element.BoundsMm.Y * yFactor,
                Width = element.BoundsMm.Width * xFactor,
                Height = element.BoundsMm.Height * yFactor
            };
            switch (element.Id)
            {
                case "map":
                    migrated.MapFrame = bounds;
                    migrated.ShowMap = element.Visible;
                    // A missing map payload exports the Fill fit.
                    migrated.MapFit = element.Map?.Fit ?? "Fill";
                    break;
                case "title":
                    migrated.TitleElement = bounds;
                    migrated.ShowTitle = element.Visible;
                    // An empty or whitespace title is replaced with the fixed default title.
                    // Missing text properties export 19.5 pt, which is 26 px.
                    migrated.Title = LayoutDocumentV2.EffectiveTextContent(element.Text);
                    if (string.IsNullOrWhiteSpace(migrated.Title)) migrated.Title = "地图";
                    migrated.TitleFontSize = (element.Text?.FontSizePt ?? 19.5) * 96 / 72;
                    break;
                case "legend":
                    migrated.LegendElement = bounds;
                    migrated.ShowLegend = element.Visible;
                    migrated.LegendTitle = element.Legend?.Title ?? "图例";
                    // Item names use NameOverride when it is set, so V1 shows the displayed name.
                    // FindLegacyLegendTarget compares against this same override-or-cached name
                    // when an edit comes back without a stable id.
                    migrated.LegendItems = (element.Legend?.Items
                        ?? new List<LayoutLegendItemV2>())
                        .Select(item => new LayoutLegendItemV1
                        {
                            Name = string.IsNullOrWhiteSpace(item.NameOverride)
                                ? item.CachedName : item.NameOverride,
                            Color = item.CachedColor,
                            SourceReferenceId = item.SourceReferenceId,
                            StableLayerId = item.StableLayerId,
                            SymbolPngBase64 = item.CachedSymbolPngBase64
                        }).ToList();
                    break;
                case "scale":
                    migrated.ScaleElement = bounds;
                    migrated.ShowScale = element.Visible;
                    // Only the manual denominator is exported, not ScaleSource, which FromV1
                    // rebuilds from whether the denominator is positive. A bar with no positive
                    // length exports the frame width as its bar width.
                    migrated.ScaleDenominator = element.ScaleBar?.ManualScaleDenominator ?? 0;
                    migrated.ScaleBarWidth = (element.ScaleBar?.TotalLengthMm ?? 0) > 0
                        ? element.ScaleBar!.TotalLengthMm * xFactor : bounds.Width;
                    break;
                case "north":
                    migrated.NorthArrowElement = bounds;
                    migrated.ShowNorthArrow = element.Visible;
                    migrated.NorthLabel = element.NorthArrow?.Label ?? "N";
                    break;
                default:
                    // Custom elements fill every V1 field whatever their kind, using fixed
                    // defaults for payloads the element lacks. Color prefers the marker fill over
                    // the text colour, and marker size and stroke width are scaled by the
                    // horizontal factor.
                    migrated.CustomElements.Add(new LayoutCustomElementV1
                    {
                        Id = element.Id,
                        Kind = element.Kind is "Marker" or "Shape" ? element.Kind : "Text",
                        Name = element.Name,
                        Visible = element.Visible,
                        Bounds = bounds,
                        Text = element.Text?.Content ?? "文字",
                        FontSize = (element.Text?.FontSizePt ?? 18) * 96 / 72,
                        Color = element.Marker?.FillColor ?? element.Text?.Color ?? "#101828",
                        MarkerShape = element.Marker?.Shape ?? "Circle",
                        MarkerSize = (element.Marker?.SymbolSizeMm ?? 8) * xFactor,
                        ShapeType = element.Shape?.ShapeType ?? string.Empty,
                        ShapePoints = (element.Shape?.Points ?? new List<LayoutShapePointV2>())
                            .Select(point => point.Clone()).ToList(),
                        ShapeFillEnabled = element.Shape?.FillEnabled ?? true,
                        ShapeFillColor = element.Shape?.FillColor ?? "#2F80ED",
                        ShapeFillOpacity = element.Shape?.FillOpacity ?? 0.16,
                        ShapeStrokeEnabled = element.Shape?.StrokeEnabled ?? true,
                        ShapeStrokeColor = element.Shape?.StrokeColor ?? "#0063D1",
                        ShapeStrokeWidth = (element.Shape?.StrokeWidthMm ?? 0.4) * xFactor,
                        ShapeStrokeStyle = element.Shape?.StrokeStyle ?? "Solid",
                        ShapeCornerRadiusMm = element.Shape?.CornerRadiusMm ?? 0
                    });
                    break;
            }
        }
        return migrated.Validate();
    }

    /// <summary>
    /// Copies by serialising to UTF-8 JSON and reading it back, so only what System.Text.Json
    /// serialises is kept. A null result, as from a null input, throws InvalidDataException.
    /// </summary>
    private static T DeepClone<T>(T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        return JsonSerializer.Deserialize<T>(bytes)
            ?? throw new InvalidDataException("布局属性深拷贝失败。");
    }

    /// <summary>
    /// Page size matches A3 case-insensitively, and anything else uses the 210 x 297 mm sheet; any
    /// orientation other than Landscape is portrait. Landscape swaps width and height in both
    /// units, so A3 landscape gives 420, 297, 1587, 1123.
    /// </summary>
    internal static (double OldWidth, double OldHeight, double NewWidth, double NewHeight) GetPageMetrics(
        string pageSize, string orientation)
    {
        var a3 = string.Equals(pageSize, "A3", StringComparison.OrdinalIgnoreCase);
        var landscape = string.Equals(
            orientation, "Landscape", StringComparison.OrdinalIgnoreCase);
        var portraitWidth = a3 ? 297d : 210d;
        var portraitHeight = a3 ? 420d : 297d;
        // V1 以 96 DPI 像素计量页面；V2 以毫米计量。
        var v1PortraitWidth = a3 ? 1123d : 794d;
        var v1PortraitHeight = a3 ? 1587d : 1123d;
        if (!landscape) return (portraitWidth, portraitHeight, v1PortraitWidth, v1PortraitHeight);
        return (portraitHeight, portraitWidth, v1PortraitHeight, v1PortraitWidth);
    }

    /// <summary>
    /// Only Map and Legend get a background and border by default, and every other kind starts from
    /// an empty appearance. MergeLegacyEdits replaces these defaults with the current appearance
    /// for matched elements.
    /// </summary>
    private static LayoutAppearanceV2 DefaultAppearance(string kind)
        => kind switch
        {
            "Map" => new LayoutAppearanceV2
            {
                BackgroundEnabled = true, BackgroundColor = "#F2F4F7",
                BackgroundOpacity = 1, BorderEnabled = true
            },
            "Legend" => new LayoutAppearanceV2
            {
                BackgroundEnabled = true, BackgroundColor = "#FFFFFF",
                BackgroundOpacity = 0.95, BorderEnabled = true, PaddingMm = 3.2
            },
            _ => new LayoutAppearanceV2()
        };

    /// <summary>
    /// Returns the single current legend item that an edited item refers to, or null when there is
    /// none or more than one. An edit with a stable id matches on that id, narrowed by source
    /// reference only when the edit has one.
    /// </summary>
    internal static LayoutLegendItemV2? FindLegacyLegendTarget(
        IReadOnlyList<LayoutLegendItemV2> preservedItems,
        LayoutLegendItemV2 edit)
    {
        if (!string.IsNullOrWhiteSpace(edit.StableLayerId))
        {
            var ids = preservedItems
                .Where(item => string.Equals(item.StableLayerId, edit.StableLayerId, StringComparison.Ordinal)
                    && (string.IsNullOrWhiteSpace(edit.SourceReferenceId)
                        || string.Equals(item.SourceReferenceId, edit.SourceReferenceId, StringComparison.Ordinal)))
                .ToArray();
            if (ids.Length == 1)
                return ids[0];

            // ID 未唯一命中时，只允许唯一名称匹配旧的无 ID 项；避免仅靠名字误连不同业务图层。
            var byName = preservedItems
                .Where(item => string.IsNullOrWhiteSpace(item.StableLayerId)
                    && string.Equals(item.CachedName, edit.CachedName, StringComparison.Ordinal))
                .ToArray();
            return byName.Length == 1 ? byName[0] : null;
        }
        // Without a stable id, the edit's cached name is compared with each item's displayed name,
        // which is NameOverride when set. Two items showing the same name give no match.
        var matches = preservedItems
            .Where(item => string.Equals(string.IsNullOrWhiteSpace(item.NameOverride)
                ? item.CachedName : item.NameOverride, edit.CachedName, StringComparison.Ordinal))
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}
