/*
 * Validates and normalizes a saved print layout in place before use. Validate rejects an
 * unsupported schema version and snaps page and export settings to allowed values. It clears a
 * malformed snapshot reference and moves an older scale-bar ratio option into its own text
 * element. It then checks and clamps every element and group. All elements are checked against one
 * shared id set, which the group pass reuses to confirm membership. Bad numbers and unknown
 * choices become defaults, while structural errors such as duplicate ids, mismatched payloads,
 * missing fixed elements or bad group membership throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GdbSchemaParser;

/// <summary>
/// Holds a whole layout document. Validate changes it in place, so afterwards its fields sit inside
/// the ranges enforced below.
/// </summary>
internal sealed class LayoutDocumentV2
{
    public bool HasMapSnapshot { get; set; }

    /// <summary>
    /// Changes the document in place and returns the same instance, so it can be chained after
    /// deserialization. Each step depends on the one before it, so the order matters: defaults
    /// first, then legacy migration, then per-element checks, then fixed-element and binding
    /// checks, then groups.
    /// </summary>
    internal LayoutDocumentV2 Validate()
    {
        // This check runs before anything is changed, so a rejected document is left exactly as it
        // was loaded.
        if (SchemaVersion != 2)
            throw new InvalidDataException($"不支持布局版本：{SchemaVersion}。");
        // Any value other than exactly "A3" becomes "A4", and the match is case-sensitive, so "a3"
        // also becomes A4.
        Page ??= new(); Page.Size = Page.Size == "A3" ? "A3" : "A4";
        Page.Orientation = Page.Orientation == "Landscape" ? "Landscape" : "Portrait";
        Page.CoordinateUnit = "Millimeter";
        Export ??= new(); Export.Format = Export.Format switch { "Jpeg" => "Jpeg", "Tiff" => "Tiff", "Bmp" => "Bmp", _ => "Png" };
        // Only the four listed resolutions are kept, and anything else becomes 300. For example,
        // 200 becomes 300.
        Export.Dpi = Export.Dpi is 96 or 150 or 300 or 600 ? Export.Dpi : 300;
        // Transparency is kept only when it was requested and the format is Png or Tiff. A Jpeg or
        // Bmp export always gets the "Page" background.
        Export.BackgroundMode = Export.BackgroundMode == "Transparent" && Export.Format is "Png" or "Tiff" ? "Transparent" : "Page";
        // The quality is clamped even when the format is not Jpeg, so the stored value is always
        // between 10 and 100.
        Export.JpegQuality = Math.Clamp(Export.JpegQuality, 10, 100);
        Export.TiffCompression = Export.TiffCompression switch { "None" => "None", "Lzw" => "Lzw", _ => "Zip" };
        MapReference ??= new();
        // Null becomes empty and surrounding whitespace is trimmed, so the length check below
        // measures the real content.
        MapReference.SnapshotGenerationId = (MapReference.SnapshotGenerationId ?? string.Empty).Trim();
        MapReference.SnapshotSha256 = (MapReference.SnapshotSha256 ?? string.Empty).Trim().ToUpperInvariant();
        // The generation id is cut to 64 characters before the hash check, so it is truncated even
        // if it is then cleared.
        if (MapReference.SnapshotGenerationId.Length > 64) MapReference.SnapshotGenerationId = MapReference.SnapshotGenerationId[..64];
        // The hash must be exactly 64 characters, all of them hex digits. If not, both fields are
        // cleared together, so a generation id never remains without a well-formed hash.
        if (MapReference.SnapshotSha256.Length != 64 || MapReference.SnapshotSha256.AsSpan().IndexOfAnyExcept("0123456789ABCDEF") >= 0)
        {
            MapReference.SnapshotGenerationId = string.Empty;
            MapReference.SnapshotSha256 = string.Empty;
        }
        LastMode = LastMode == "Layout" ? "Layout" : "Preview";
        // Null lists become empty so that the migration, the count limit and the group check can
        // walk them without null checks.
        Elements ??= []; Groups ??= [];
        // Migration runs before the 200-element limit and before per-element validation, so any
        // inserted "scale-text" element is counted and normalized like the rest.
        MigrateLegacyCombinedScale();
        if (Elements.Count > 200) throw new InvalidDataException("布局元素超过 200 个。");
        // Ordinal comparison means ids that differ only in letter case count as distinct.
        // ValidateElement fills this set, and ValidateGroups then uses it as the list of existing
        // element ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in Elements) ValidateElement(element, ids);
        // Each fixed id must occur exactly once with its matching kind, and no other element may
        // use that kind. As a result, the document has exactly one map, title, legend, scale bar
        // and north arrow.
        ValidateFixedElement("map", "Map");
        ValidateFixedElement("title", "Title");
        ValidateFixedElement("legend", "Legend");
        ValidateFixedElement("scale", "ScaleBar");
        ValidateFixedElement("north", "NorthArrow");
        // Only "map" can have kind Map after the checks above, so every scale bar must be bound to
        // "map". An empty binding was already set to "map" by NormalizePayload.
        foreach (var element in Elements.Where(item => item.ScaleBar is not null))
        {
            string mapFrameId = element.ScaleBar!.MapFrameId;
            if (!Elements.Any(item => item.Id == mapFrameId && item.Kind == "Map"))
                throw new InvalidDataException($"比例尺元素 {element.Id} 绑定的地图框无效。");
        }
        // North arrows follow the same binding rule as scale bars, although their MapFrameId is
        // not trimmed or defaulted earlier.
        foreach (var element in Elements.Where(item => item.NorthArrow is not null))
        {
            string mapFrameId = element.NorthArrow!.MapFrameId;
            if (!Elements.Any(item => item.Id == mapFrameId && item.Kind == "Map"))
                throw new InvalidDataException($"指北针元素 {element.Id} 绑定的地图框无效。");
        }
        ValidateGroups(ids);
        return this;

        // First rejects an id that is missing, duplicated or has the wrong kind. It then rejects
        // any other element that claims this kind under a different id.
        void ValidateFixedElement(string id, string kind)
        {
            var matches = Elements.Where(item => item.Id == id).ToArray();
            if (matches.Length != 1 || matches[0].Kind != kind)
                throw new InvalidDataException($"固定元素 {id} 类型无效。");
            if (Elements.Any(item => item.Kind == kind && item.Id != id))
                throw new InvalidDataException($"固定元素类型 {kind} 只能使用 ID {id}。");
        }
    }

    /// <summary>
    /// Moves an older "show ratio text" option on the "scale" element into a separate "scale-text"
    /// Text element. The new element takes space from the bottom of the scale bar's box. Because
    /// ShowRatioText is always cleared at the end, running this again does nothing.
    /// </summary>
    private void MigrateLegacyCombinedScale()
    {
        // This runs before the duplicate-id check, so if "scale" appears more than once, only the
        // first entry that has a scale-bar payload is migrated.
        LayoutElementV2? scale = Elements.FirstOrDefault(item => string.Equals(item?.Id, "scale", StringComparison.Ordinal) && item.ScaleBar is not null);
        if (scale?.ScaleBar is null) return;
        bool showRatioText = scale.ScaleBar.ShowRatioText;
        LayoutElementV2? ratioText = Elements.FirstOrDefault(item => string.Equals(item?.Id, "scale-text", StringComparison.Ordinal));
        // A new element is created only when ratio text was on and no "scale-text" element exists
        // yet. If one already exists, only the flag is cleared.
        if (ratioText is null && showRatioText)
        {
            // This reads bounds before they are clamped. With no bounds, the height is treated as
            // 0.1.
            double height = Math.Max(0.1, scale.BoundsMm?.Height ?? 0.1);
            // The text strip is 28% of the bar height, kept between 5 and 12 mm. For example, a 20
            // mm box gives 5.6 mm of text, and a 10 mm box gives the 5 mm minimum.
            double textHeight = Math.Clamp(height * 0.28, 5, 12);
            // The text sits at the bottom of the old box. For a 20 mm box at Y=50, the text starts
            // at Y=64.4 and the scale bar shrinks to 14.4 mm. If the box is shorter than the text,
            // the Max keeps the offset at 0.1.
            double textY = (scale.BoundsMm?.Y ?? 0) + Math.Max(0.1, height - textHeight);
            if (showRatioText && scale.BoundsMm is not null)
                scale.BoundsMm.Height = Math.Max(0.1, height - textHeight);
            // The new text copies the scale bar's label font settings, or the text defaults if
            // there is no label style. The alignment, wrapping and single-line clipping are fixed
            // values.
            var style = scale.ScaleBar.LabelStyle ?? new LayoutTextPropertiesV2();
            ratioText = new LayoutElementV2
            {
                Id = "scale-text",
                Kind = "Text",
                Name = "数字比例尺",
                Visible = scale.Visible,
                BoundsMm = new LayoutBoundsMmV2
                {
                    X = scale.BoundsMm?.X ?? 0,
                    Y = textY,
                    Width = Math.Max(0.1, scale.BoundsMm?.Width ?? 40),
                    Height = textHeight
                },
                Text = new LayoutTextPropertiesV2
                {
                    Content = "1 : —",
                    FontFamily = style.FontFamily,
                    FontSizePt = style.FontSizePt,
                    FontWeight = style.FontWeight,
                    Italic = style.Italic,
                    Underline = style.Underline,
                    Color = style.Color,
                    CharacterSpacingPt = style.CharacterSpacingPt,
                    LineSpacing = style.LineSpacing,
                    HorizontalAlignment = "Center",
                    VerticalAlignment = "Center",
                    Wrap = false,
                    AutoHeight = false,
                    MaxLines = 1,
                    Overflow = "Clip"
                }
            };
            // Inserting just after the scale bar keeps the two elements next to each other in
            // Elements order. The scale bar was found in Elements, so index is never -1.
            int index = Elements.IndexOf(scale);
            Elements.Insert(Math.Min(Elements.Count, index + 1), ratioText);
        }
        // Cleared even when no element was added, so a document that already had "scale-text" does
        // not show the ratio twice.
        scale.ScaleBar.ShowRatioText = false;
    }

    /// <summary>
    /// Rejects a null element or a blank, overlong or duplicate id. Adding the id to the shared set
    /// is part of the same check, so an element that repeats an id fails here.
    /// </summary>
    private static void ValidateElement(LayoutElementV2 element, HashSet<string> ids)
    {
        if (element is null || string.IsNullOrWhiteSpace(element.Id) || element.Id.Length > 80 || !ids.Add(element.Id))
            throw new InvalidDataException("布局元素 ID 无效或重复。");
        // Kind matching is case-sensitive. "Title" is a separate kind, but it carries the same
        // Text payload as "Text".
        if (!new[] { "Map", "Title", "Legend", "ScaleBar", "NorthArrow", "Text", "Marker", "Shape" }.Contains(element.Kind, StringComparer.Ordinal))
            throw new InvalidDataException($"布局元素类型无效：{element.Kind}。");
        // Blank names get the default name for the element's kind, and all names are trimmed and
        // limited to 80 characters.
        element.Name = NormalizeText(element.Name, DefaultElementName(element.Kind), 80);
        element.Opacity = ClampFinite(element.Opacity, 0, 1, 1);
        element.BoundsMm ??= new();
        // Position may be negative within ±10000 mm, but width and height must be at least 0.1 mm.
        // For example, a NaN width becomes 0.1.
        element.BoundsMm.X = ClampFinite(element.BoundsMm.X, -10000, 10000, 0);
        element.BoundsMm.Y = ClampFinite(element.BoundsMm.Y, -10000, 10000, 0);
        element.BoundsMm.Width = ClampFinite(element.BoundsMm.Width, 0.1, 10000, 0.1);
        element.BoundsMm.Height = ClampFinite(element.BoundsMm.Height, 0.1, 10000, 0.1);
        element.Transform ??= new();
        element.Transform.RotationDegrees = NormalizeDegrees(element.Transform.RotationDegrees);
        element.Transform.Anchor = NormalizeChoice(element.Transform.Anchor, "TopLeft", "TopLeft", "Top", "TopRight", "Left", "Center", "Right", "BottomLeft", "Bottom", "BottomRight");
        element.Appearance ??= new();
        ValidateAppearance(element.Appearance);
        // Counts how many payload objects are set. Exactly one is allowed, and PayloadMatchesKind
        // then checks it is the one the kind requires.
        int payloadCount = (element.Map is null ? 0 : 1) + (element.Text is null ? 0 : 1) +
            (element.Legend is null ? 0 : 1) + (element.ScaleBar is null ? 0 : 1) +
            (element.NorthArrow is null ? 0 : 1) + (element.Marker is null ? 0 : 1) +
            (element.Shape is null ? 0 : 1);
        if (payloadCount != 1 || !PayloadMatchesKind(element))
            throw new InvalidDataException($"布局元素 {element.Id} 内容类型与 Kind 不一致。");
        NormalizePayload(element);
    }

    /// <summary>
    /// Returns false for any kind outside the list, but ValidateElement has already rejected those
    /// kinds before this is called.
    /// </summary>
    private static bool PayloadMatchesKind(LayoutElementV2 element) => element.Kind switch
    {
        "Map" => element.Map is not null,
        "Title" or "Text" => element.Text is not null,
        "Legend" => element.Legend is not null,
        "ScaleBar" => element.ScaleBar is not null,
        "NorthArrow" => element.NorthArrow is not null,
        "Marker" => element.Marker is not null,
        "Shape" => element.Shape is not null,
        _ => false
    };

    /// <summary>
    /// Normalizes whichever payload is present. Since ValidateElement has confirmed there is
    /// exactly one, only one branch actually runs.
    /// </summary>
    private static void NormalizePayload(LayoutElementV2 element)
    {
        // Only a Title may take its text from a layer or database. Every other text payload is
        // reset to custom content.
        if (element.Text is not null) ValidateText(element.Text, string.Equals(element.Kind, "Title", StringComparison.Ordinal));
        if (element.Map is not null)
        {
            element.Map.Viewport ??= new();
            element.Map.Fit = NormalizeChoice(element.Map.Fit, "Fill", "Fill", "Fit", "Stretch");
            element.Map.ContentOpacity = ClampFinite(element.Map.ContentOpacity, 0, 1, 1);
            element.Map.MapRotationDegrees = NormalizeDegrees(element.Map.MapRotationDegrees);
            element.Map.ClipShape = NormalizeChoice(element.Map.ClipShape, "Rectangle", "Rectangle", "RoundedRectangle");
            element.Map.ScaleMode = NormalizeChoice(element.Map.ScaleMode, "MapFrame", "MapFrame", "Manual");
            // A denominator of 0 is allowed. The upper bound is a long literal because the
            // property is a long.
            element.Map.ManualScaleDenominator = Math.Clamp(element.Map.ManualScaleDenominator, 0, 10000000000L);
            ValidateViewport(element.Map.Viewport);
        }
        if (element.Legend is not null)
        {
            element.Legend.Title = NormalizeText(element.Legend.Title, "图例", 160);
            element.Legend.TitleStyle ??= new();
            element.Legend.ItemStyle ??= new();
            ValidateText(element.Legend.TitleStyle, false);
            ValidateText(element.Legend.ItemStyle, false);
            element.Legend.Columns = Math.Clamp(element.Legend.Columns, 1, 8);
            element.Legend.ColumnSpacingMm = ClampFinite(element.Legend.ColumnSpacingMm, 0, 100, 4);
            element.Legend.ItemSpacingMm = ClampFinite(element.Legend.ItemSpacingMm, 0, 100, 1.5);
            element.Legend.PatchWidthMm = ClampFinite(element.Legend.PatchWidthMm, 0.1, 100, 5);
            element.Legend.PatchHeightMm = ClampFinite(element.Legend.PatchHeightMm, 0.1, 100, 3);
            element.Legend.PatchTextSpacingMm = ClampFinite(element.Legend.PatchTextSpacingMm, 0, 100, 2);
            element.Legend.Overflow = NormalizeChoice(element.Legend.Overflow, "Clip", "Clip", "Ellipsis");
            // A null legend item rejects the whole document, and this check runs before the list
            // is cut to 200, so a null beyond item 200 is still rejected.
            if ((element.Legend.Items ?? []).Any(item => item is null))
                throw new InvalidDataException($"图例元素 {element.Id} 包含空项目。");
            element.Legend.Items = (element.Legend.Items ?? []).Take(200).ToList();
            var legendItemIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in element.Legend.Items)
            {
                // Blank override and cached names stay empty instead of getting a default name.
                item.NameOverride = NormalizeText(item.NameOverride, string.Empty, 160);
                item.CachedName = NormalizeText(item.CachedName, string.Empty, 160);
                item.CachedColor = NormalizeColor(item.CachedColor, "#2F80ED");
                item.CachedSymbolPngBase64 = NormalizeBase64Png(item.CachedSymbolPngBase64);
                // References are trimmed and length-limited but not defaulted, so they may stay
                // empty.
                item.SourceReferenceId = NormalizeReference(item.SourceReferenceId, 32768);
                item.StableLayerId = NormalizeReference(item.StableLayerId, 32768);
                // Uniqueness is checked on the pair of source reference and layer id, joined by a
                // control-character separator. Items with a blank layer id are not checked, so
                // several of them may share a source.
                if (!string.IsNullOrWhiteSpace(item.StableLayerId) &&
                    !legendItemIds.Add(item.SourceReferenceId + "\u001F" + item.StableLayerId))
                    throw new InvalidDataException($"图例元素 {element.Id} 包含重复图层引用。");
            }
        }
        if (element.ScaleBar is not null)
        {
            element.ScaleBar.MapFrameId = NormalizeReference(element.ScaleBar.MapFrameId, 80);
            if (string.IsNullOrWhiteSpace(element.ScaleBar.MapFrameId))
                element.ScaleBar.MapFrameId = "map";
            element.ScaleBar.ScaleSource = NormalizeChoice(element.ScaleBar.ScaleSource, "MapFrame", "MapFrame", "Manual");
            element.ScaleBar.Unit = NormalizeChoice(element.ScaleBar.Unit, "Auto", "Auto", "Meter", "Kilometer");
            // Maps three older style names to current catalog ids, keeps any id the catalog knows,
            // and turns everything else into "Alternating".
            element.ScaleBar.Style = element.ScaleBar.Style switch
            {
                "Line" => "SingleLineTicks",
                "Ticks" => "DoubleLineTicks",
                "Single" => "Alternating",
                string style when LayoutStyleCatalog.ScaleBarIds.Contains(style) => style,
                _ => "Alternating"
            };
            element.ScaleBar.SizingMode = NormalizeChoice(element.ScaleBar.SizingMode, "PhysicalLength", "PhysicalLength", "SegmentValue");
            element.ScaleBar.ManualScaleDenominator = Math.Clamp(element.ScaleBar.ManualScaleDenominator, 0, 10000000000L);
            element.ScaleBar.MainDivisions = Math.Clamp(element.ScaleBar.MainDivisions, 1, 20);
            element.ScaleBar.SubDivisions = Math.Clamp(element.ScaleBar.SubDivisions, 0, 10);
            // In SegmentValue mode the value must be positive, and bad input becomes 1. In other
            // modes 0 is allowed, and bad input becomes 0.
            element.ScaleBar.SegmentValue = element.ScaleBar.SizingMode == "SegmentValue"
                ? ClampFinite(element.ScaleBar.SegmentValue, 0.000001, 1000000000, 1)
                : ClampFinite(element.ScaleBar.SegmentValue, 0, 1000000000, 0);
            element.ScaleBar.TotalLengthMm = ClampFinite(element.ScaleBar.TotalLengthMm, 0.1, 10000, 40);
            element.ScaleBar.BarHeightMm = ClampFinite(element.ScaleBar.BarHeightMm, 0.1, 100, 3);
            element.ScaleBar.PrimaryColor = NormalizeColor(element.ScaleBar.PrimaryColor, "#101828");
            element.ScaleBar.SecondaryColor = NormalizeColor(element.ScaleBar.SecondaryColor, "#FFFFFF");
            element.ScaleBar.LineColor = NormalizeColor(element.ScaleBar.LineColor, "#101828");
            element.ScaleBar.LineWidthMm = ClampFinite(element.ScaleBar.LineWidthMm, 0, 20, 0.25);
            element.ScaleBar.LabelPosition = NormalizeChoice(element.ScaleBar.LabelPosition, "Above", "Above", "Below");
            element.ScaleBar.LabelFrequency = Math.Clamp(element.ScaleBar.LabelFrequency, 1, 20);
            element.ScaleBar.DecimalPlaces = Math.Clamp(element.ScaleBar.DecimalPlaces, 0, 6);
            element.ScaleBar.LabelStyle ??= new();
            ValidateText(element.ScaleBar.LabelStyle, false);
        }
        if (element.NorthArrow is not null)
        {
            element.NorthArrow.Style = LayoutStyleCatalog.NorthArrowIds.Contains(element.NorthArrow.Style) ? element.NorthArrow.Style : "SolidBasic";
            // When DirectionType is missing or unknown, the fallback comes from the older
            // FollowMapRotation flag. FollowMapRotation is then recalculated from the result, so
            // the two always agree.
            element.NorthArrow.DirectionType = NormalizeChoice(
                element.NorthArrow.DirectionType,
                element.NorthArrow.FollowMapRotation ? "TrueNorth" : "Manual",
                "TrueNorth", "Manual");
            element.NorthArrow.FollowMapRotation = element.NorthArrow.DirectionType == "TrueNorth";
            element.NorthArrow.CalibrationDegrees = NormalizeDegrees(element.NorthArrow.CalibrationDegrees);
            element.NorthArrow.ManualRotationDegrees = NormalizeDegrees(element.NorthArrow.ManualRotationDegrees);
            element.NorthArrow.Label = NormalizeText(element.NorthArrow.Label, "N", 16);
            element.NorthArrow.LabelStyle ??= new();
            ValidateText(element.NorthArrow.LabelStyle, false);
            element.NorthArrow.PrimaryColor = NormalizeColor(element.NorthArrow.PrimaryColor, "#101828");
            element.NorthArrow.SecondaryColor = NormalizeColor(element.NorthArrow.SecondaryColor, "#FFFFFF");
            element.NorthArrow.OutlineColor = NormalizeColor(element.NorthArrow.OutlineColor, "#101828");
            element.NorthArrow.OutlineWidthMm = ClampFinite(element.NorthArrow.OutlineWidthMm, 0, 20, 0.25);
            element.NorthArrow.SymbolSizeMm = ClampFinite(element.NorthArrow.SymbolSizeMm, 0.1, 1000, 12);
            element.NorthArrow.ContentAlignment = NormalizeChoice(element.NorthArrow.ContentAlignment, "Center", "TopLeft", "Top", "TopRight", "Left", "Center", "Right", "BottomLeft", "Bottom", "BottomRight");
        }
        if (element.Marker is not null)
        {
            element.Marker.Shape = NormalizeChoice(element.Marker.Shape, "Circle", "Circle", "Square", "Triangle", "Diamond", "Star", "Cross", "Pin");
            element.Marker.SymbolRotationDegrees = NormalizeDegrees(element.Marker.SymbolRotationDegrees);
            element.Marker.SymbolSizeMm = ClampFinite(element.Marker.SymbolSizeMm, 0.1, 1000, 8);
            element.Marker.ContentAlignment = NormalizeChoice(element.Marker.ContentAlignment, "Center", "TopLeft", "Top", "TopRight", "Left", "Center", "Right", "BottomLeft", "Bottom", "BottomRight");
            element.Marker.FillColor = NormalizeColor(element.Marker.FillColor, "#2F80ED");
            element.Marker.FillOpacity = ClampFinite(element.Marker.FillOpacity, 0, 1, 1);
            element.Marker.OutlineColor = NormalizeColor(element.Marker.OutlineColor, "#101828");
            element.Marker.OutlineWidthMm = ClampFinite(element.Marker.OutlineWidthMm, 0, 20, 0.25);
            element.Marker.OutlineStyle = NormalizeChoice(element.Marker.OutlineStyle, "Solid", "Solid", "Dash", "Dot");
        }
        if (element.Shape is not null)
        {
            element.Shape.ShapeType = NormalizeChoice(element.Shape.ShapeType, "Rectangle", "Rectangle", "Line", "Arrow", "Polygon");
            // Drops null points, keeps at most 100, and clamps each coordinate to the 0–1 range.
            // Non-finite coordinates become 0. New point objects are created rather than changing
            // the originals.
            element.Shape.Points = (element.Shape.Points ?? [])
                .Where(point => point != null)
                .Take(100)
                .Select(point => new LayoutShapePointV2
                {
                    X = ClampFinite(point.X, 0, 1, 0),
                    Y = ClampFinite(point.Y, 0, 1, 0)
                })
                .ToList();
            // Lines and arrows need at least two points. Otherwise they get a default diagonal
            // from (0,0) to (1,1).
            if (element.Shape.ShapeType is "Line" or "Arrow" && element.Shape.Points.Count < 2)
                element.Shape.Points = [new LayoutShapePointV2 { X = 0, Y = 0 }, new LayoutShapePointV2 { X = 1, Y = 1 }];
            // Polygons need at least three points. Otherwise they get a default triangle with its
            // tip at (0.5,0).
            if (element.Shape.ShapeType is "Polygon" && element.Shape.Points.Count < 3)
                element.Shape.Points = [new LayoutShapePointV2 { X = 0.5, Y = 0 }, new LayoutShapePointV2 { X = 1, Y = 1 }, new LayoutShapePointV2 { X = 0, Y = 1 }];
            element.Shape.FillColor = NormalizeColor(element.Shape.FillColor, "#2F80ED");
            element.Shape.FillOpacity = ClampFinite(element.Shape.FillOpacity, 0, 1, 0.16);
            element.Shape.StrokeColor = NormalizeColor(element.Shape.StrokeColor, "#0063D1");
            // The minimum stroke is 0.01 mm, not 0, so every shape has a visible outline width.
            element.Shape.StrokeWidthMm = ClampFinite(element.Shape.StrokeWidthMm, 0.01, 20, 0.4);
            element.Shape.StrokeStyle = NormalizeChoice(element.Shape.StrokeStyle, "Solid", "Solid", "Dash", "Dot");
            element.Shape.CornerRadiusMm = ClampFinite(element.Shape.CornerRadiusMm, 0, 100, 0);
        }
    }

    /// <summary>
    /// Each group needs a unique id and at least two distinct members. Every member must be an
    /// existing element id, and no element may belong to more than one group.
    /// </summary>
    private void ValidateGroups(IReadOnlySet<string> elementIds)
    {
        if (Groups.Count > 100) throw new InvalidDataException("布局组超过 100 个。");
        var groupIds = new HashSet<string>(StringComparer.Ordinal);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in Groups)
        {
            if (string.IsNullOrWhiteSpace(group.Id) || group.Id.Length > 80 || !groupIds.Add(group.Id))
                throw new InvalidDataException("布局组 ID 无效或重复。");
            group.Name = NormalizeText(group.Name, "组", 80);
            group.Opacity = ClampFinite(group.Opacity, 0, 1, 1);
            group.ElementIds ??= [];
            // The conditions are evaluated left to right and stop at the first failure. The
            // Distinct check runs first, so an id repeated within one group fails here and is not
            // mistaken for a clash with another group. The final Any adds members to claimed as it
            // goes.
            bool valid = group.ElementIds.Count >= 2 &&
                group.ElementIds.Distinct(StringComparer.Ordinal).Count() == group.ElementIds.Count &&
                !group.ElementIds.Any(id => !elementIds.Contains(id)) &&
                !group.ElementIds.Any(id => !claimed.Add(id));
            if (!valid) throw new InvalidDataException($"布局组 {group.Id} 成员无效。");
        }
    }

    private static void ValidateAppearance(LayoutAppearanceV2 appearance)
    {
        appearance.BackgroundColor = NormalizeColor(appearance.BackgroundColor, "#FFFFFF");
        // Background opacity falls back to 0, so an invalid value gives no visible background.
        appearance.BackgroundOpacity = ClampFinite(appearance.BackgroundOpacity, 0, 1, 0);
        appearance.BorderColor = NormalizeColor(appearance.BorderColor, "#344054");
        appearance.BorderWidthMm = ClampFinite(appearance.BorderWidthMm, 0, 20, 0.25);
        appearance.BorderStyle = NormalizeChoice(appearance.BorderStyle, "Solid", "Solid", "Dash", "Dot");
        appearance.CornerRadiusMm = ClampFinite(appearance.CornerRadiusMm, 0, 100, 0);
        appearance.PaddingMm = ClampFinite(appearance.PaddingMm, 0, 100, 0);
    }

    private static void ValidateText(LayoutTextPropertiesV2 text, bool allowDynamicSource)
    {
        // NormalizeContent does not trim, so leading spaces and line breaks in user text are kept.
        text.Content = NormalizeContent(text.Content, 4000);
        text.ResolvedContent = NormalizeContent(text.ResolvedContent, 4000);
        text.ContentSource = NormalizeChoice(text.ContentSource, "Custom", "Custom", "LayerName", "DatabaseName", "LayoutName");
        text.SourceReferenceId = NormalizeText(text.SourceReferenceId, string.Empty, 512);
        text.SourceStableLayerId = NormalizeText(text.SourceStableLayerId, string.Empty, 512);
        if (!allowDynamicSource)
        {
            text.ContentSource = "Custom";
            text.AutoUpdateSource = false;
            text.ResolvedContent = string.Empty;
            text.SourceReferenceId = string.Empty;
            text.SourceStableLayerId = string.Empty;
        }
        else if (string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal))
        {
            text.AutoUpdateSource = false;
        }
        // Text-level defaults are settled before the runs are processed, because runs fall back to
        // these values.
        text.FontFamily = NormalizeText(text.FontFamily, "Microsoft YaHei UI", 120);
        text.FontSizePt = ClampFinite(text.FontSizePt, 4, 288, 12);
        text.FontWeight = NormalizeChoice(text.FontWeight, "Normal", "Light", "Normal", "Medium", "SemiBold", "Bold");
        text.Color = NormalizeColor(text.Color, "#101828");
        text.LineSpacing = ClampFinite(text.LineSpacing, 0.5, 5, 1.2);
        text.CharacterSpacingPt = ClampFinite(text.CharacterSpacingPt, -20, 100, 0);
        text.HorizontalAlignment = NormalizeChoice(text.HorizontalAlignment, "Center", "Left", "Center", "Right", "Justify");
        text.VerticalAlignment = NormalizeChoice(text.VerticalAlignment, "Center", "Top", "Center", "Bottom");
        text.MaxLines = Math.Clamp(text.MaxLines, 0, 1000);
        text.Overflow = NormalizeChoice(text.Overflow, "Clip", "Clip", "Ellipsis");
        text.Runs ??= [];
        // Runs apply only to custom content. When the text is dynamic, any runs are discarded.
        if (!string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal))
        {
            text.Runs.Clear();
            return;
        }
        foreach (var run in text.Runs)
        {
            run.Text = NormalizeContent(run.Text, 4000);
            // Blank or invalid run properties take the already-normalized values from the parent
            // text.
            run.FontFamily = NormalizeText(run.FontFamily, text.FontFamily, 120);
            run.FontSizePt = ClampFinite(run.FontSizePt, 4, 288, text.FontSizePt);
            run.FontWeight = NormalizeChoice(run.FontWeight, text.FontWeight, "Light", "Normal", "Medium", "SemiBold", "Bold");
            run.Color = NormalizeColor(run.Color, text.Color);
        }
        // Runs with no text are removed. If any runs remain, Content is rebuilt from them, so
        // Content always matches what the runs show. For example, runs "A" and "B" give Content
        // "AB".
        text.Runs.RemoveAll(run => run.Text.Length == 0);
        if (text.Runs.Count > 0)
            text.Content = NormalizeContent(string.Concat(text.Runs.Select(run => run.Text)), 4000);
    }

    /// <summary>
    /// Maps any finite angle into the range (-180, 180], and non-finite angles become 0. For
    /// example, 270 becomes -90, 540 becomes 180, and -540 becomes -180 and then 180.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        if (!double.IsFinite(value)) return 0;
        value %= 360;
        if (value > 180) value -= 360;
        if (value <= -180) value += 360;
        return value;
    }

    private static string NormalizeReference(string? value, int maxLength)
    {
        string text = value?.Trim() ?? string.Empty;
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// Accepts up to 262144 characters of base64 that decodes to at least 8 bytes and starts with a
    /// fixed four-byte signature. Anything else, including text that is not valid base64, becomes
    /// an empty string.
    /// </summary>
    private static string NormalizeBase64Png(string? value)
    {
        string text = value?.Trim() ?? string.Empty;
        if (text.Length == 0 || text.Length > 262144) return string.Empty;
        try
        {
            byte[] bytes = Convert.FromBase64String(text);
            return bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 &&
                bytes[2] == 0x4E && bytes[3] == 0x47 ? text : string.Empty;
        }
        catch (FormatException) { return string.Empty; }
    }

    /// <summary>
    /// Replaces NaN or infinity with the fallback and then clamps. A fallback that lies outside the
    /// range is clamped as well.
    /// </summary>
    private static double ClampFinite(double value, double min, double max, double fallback)
        => Math.Clamp(double.IsFinite(value) ? value : fallback, min, max);

    /// <summary>
    /// A blank value takes the fallback. Otherwise it is trimmed, and the result is cut to
    /// maxLength without a marker.
    /// </summary>
    private static string NormalizeText(string? value, string fallback, int maxLength)
    {
        string text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    private static string NormalizeContent(string? value, int maxLength)
    {
        string text = value ?? string.Empty;
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// Only "#" followed by exactly six hex digits is accepted, and it is stored in uppercase.
    /// Short forms such as "#abc" and alpha forms take the fallback.
    /// </summary>
    private static string NormalizeColor(string? value, string fallback)
    {
        string text = value?.Trim() ?? string.Empty;
        return text.Length == 7 && text[0] == '#' &&
            text.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0
            ? text.ToUpperInvariant() : fallback;
    }

    /// <summary>
    /// Custom text always shows Content. Dynamic text shows the resolved value, or Content if that
    /// value is blank.
    /// </summary>
    internal static string EffectiveTextContent(LayoutTextPropertiesV2? text)
    {
        if (text is null) return string.Empty;
        if (string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal))
            return text.Content;
        return string.IsNullOrWhiteSpace(text.ResolvedContent) ? text.Content : text.ResolvedContent;
    }

    private static void ValidateViewport(LayoutMapViewportV2 viewport)
    {
        viewport.SpatialReferenceId = NormalizeText(viewport.SpatialReferenceId, string.Empty, 512);
        viewport.ScaleDenominator = Math.Clamp(viewport.ScaleDenominator, 0, 10000000000L);
        // Zero, negative or non-finite units per meter are stored as 0.
        viewport.MapUnitsPerMeter = double.IsFinite(viewport.MapUnitsPerMeter) && viewport.MapUnitsPerMeter > 0
            ? viewport.MapUnitsPerMeter : 0;
        bool finite = double.IsFinite(viewport.MinX) && double.IsFinite(viewport.MinY) &&
            double.IsFinite(viewport.MaxX) && double.IsFinite(viewport.MaxY);
        // The viewport stays defined only if it was already marked defined, all four extents are
        // finite, a spatial reference is set, and the box has positive width and height. This step
        // can clear the flag but never set it.
        viewport.IsDefined = viewport.IsDefined && finite && !string.IsNullOrWhiteSpace(viewport.SpatialReferenceId) &&
            viewport.MaxX > viewport.MinX && viewport.MaxY > viewport.MinY;
        // An undefined viewport has its extents, units and scale reset to zero. Its spatial
        // reference id is kept.
        if (!viewport.IsDefined)
        {
            viewport.MinX = viewport.MinY = viewport.MaxX = viewport.MaxY = 0;
            viewport.MapUnitsPerMeter = 0;
            viewport.ScaleDenominator = 0;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and a null value always takes the fallback. For
    /// example, "png" would not match "Png".
    /// </summary>
    private static string NormalizeChoice(string? value, string fallback, params string[] allowed)
        => allowed.Contains(value, StringComparer.Ordinal) ? value! : fallback;

    internal static string DefaultElementName(string kind) => kind switch
    {
        "Map" => "地图框",
        "Title" => "标题",
        "Legend" => "图例",
        "ScaleBar" => "步进比例尺",
        "NorthArrow" => "指北针",
        "Marker" => "标记",
        "Shape" => "图形",
        _ => "文字"
    };

    /// <summary>
    /// The default of 2 means a newly created document passes the version check in Validate.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public string SourceIdentity { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public LayoutPageV2 Page { get; set; } = new();
    public LayoutExportSettingsV2 Export { get; set; } = new();
    public string LastMode { get; set; } = "Preview";
    public LayoutMapReferenceV1 MapReference { get; set; } = new();
    /// <summary>
    /// Element order is kept, and the legacy migration may insert an element into this list.
    /// </summary>
    public List<LayoutElementV2> Elements { get; set; } = [];
    public List<LayoutElementGroupV2> Groups { get; set; } = [];
}
