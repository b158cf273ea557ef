/*
 * The version-2 layout model: page elements in millimetres with their transform, appearance and
 * one kind-specific payload, plus page, export, group and shape-point records. Plain mutable
 * JSON-bound classes; property names are the JSON names and every option value is a string.
 * Defaults follow the Validate fallbacks of LayoutDocumentV2 and what the V1 migration leaves unset.
 */
namespace GdbSchemaParser;

/// <summary>
/// One page element with shared geometry and styling plus a kind-specific payload. BoundsMm,
/// Transform and Appearance are created by their initializers, so they start non-null. The payload
/// properties have no initializer and start null. A freshly constructed element therefore has Kind
/// "Text" but a null Text payload until one is assigned, so readers must null-check the payload
/// that matches Kind.
/// </summary>
internal sealed class LayoutElementV2
{
    public string Id { get; set; } = string.Empty;
    // Map / Title / Legend / ScaleBar / NorthArrow / Text / Marker / Shape
    public string Kind { get; set; } = "Text";
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A new element starts visible, unlocked and not deleted. Deleted is a separate flag, so the
    /// element itself stays in the object.
    /// </summary>
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public bool Deleted { get; set; }
    /// <summary>
    /// Nothing here clamps opacity values to 0–1; 1 is fully opaque and any double is stored as
    /// given.
    /// </summary>
    public double Opacity { get; set; } = 1;
    /// <summary>
    /// All four bounds default to 0, so a new element has zero width and height at the origin until
    /// bounds are set.
    /// </summary>
    public LayoutBoundsMmV2 BoundsMm { get; set; } = new();
    public LayoutTransformV2 Transform { get; set; } = new();
    public LayoutAppearanceV2 Appearance { get; set; } = new();
    // 按 Kind 仅有一个负载非空（Title 与 Text 共用 Text）。
    public LayoutMapPropertiesV2? Map { get; set; }
    public LayoutTextPropertiesV2? Text { get; set; }
    public LayoutLegendPropertiesV2? Legend { get; set; }
    public LayoutScaleBarPropertiesV2? ScaleBar { get; set; }
    public LayoutNorthArrowPropertiesV2? NorthArrow { get; set; }
    public LayoutMarkerPropertiesV2? Marker { get; set; }
    public LayoutShapePropertiesV2? Shape { get; set; }
}

internal sealed class LayoutBoundsMmV2
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>
/// The defaults mean no rotation, a "TopLeft" anchor, no flips and a free aspect ratio.
/// RotationDegrees is not normalised here, so 370 stays 370 rather than becoming 10.
/// </summary>
internal sealed class LayoutTransformV2
{
    public double RotationDegrees { get; set; }
    public string Anchor { get; set; } = "TopLeft";
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public bool LockAspectRatio { get; set; }
}

/// <summary>
/// Background and border both start disabled, while their colour, opacity, width and style already
/// carry defaults. Turning a flag on therefore gives a complete look without setting the other
/// fields.
/// </summary>
internal sealed class LayoutAppearanceV2
{
    public bool BackgroundEnabled { get; set; }
    /// <summary>
    /// Colours throughout these classes are stored as hex strings such as "#FFFFFF". Nothing in
    /// these classes parses or checks them.
    /// </summary>
    public string BackgroundColor { get; set; } = "#FFFFFF";
    public double BackgroundOpacity { get; set; } = 1;
    public bool BorderEnabled { get; set; }
    public string BorderColor { get; set; } = "#344054";
    public double BorderWidthMm { get; set; } = 0.25;
    public string BorderStyle { get; set; } = "Solid";
    public double CornerRadiusMm { get; set; }
    public double PaddingMm { get; set; }
}

/// <summary>
/// Size, Orientation and CoordinateUnit are free strings rather than enums, so any value is
/// accepted when the JSON is read.
/// </summary>
internal sealed class LayoutPageV2
{
    public string Size { get; set; } = "A4";
    public string Orientation { get; set; } = "Portrait";
    public string CoordinateUnit { get; set; } = "Millimeter";
}

/// <summary>
/// All format-specific settings are kept regardless of Format. JpegQuality 92 and TiffCompression
/// "Zip" persist even when Format is "Png".
/// </summary>
internal sealed class LayoutExportSettingsV2
{
    public string Format { get; set; } = "Png";
    public int Dpi { get; set; } = 300;
    public string BackgroundMode { get; set; } = "Page";
    public int JpegQuality { get; set; } = 92;
    public string TiffCompression { get; set; } = "Zip";
}

/// <summary>
/// A fresh viewport has IsDefined false and every extent at 0, so MinX equals MaxX and it spans no
/// area. ScaleDenominator is the right-hand side of a map scale, so 25000 means 1:25000. A value of
/// 0 here is the default, not a scale.
/// </summary>
internal sealed class LayoutMapViewportV2
{
    public bool IsDefined { get; set; }
    public string SpatialReferenceId { get; set; } = string.Empty;
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public double MapUnitsPerMeter { get; set; }
    public long ScaleDenominator { get; set; }
}

/// <summary>
/// Viewport is always created by its initializer, so a new map payload carries an undefined
/// viewport rather than null.
/// </summary>
internal sealed class LayoutMapPropertiesV2
{
    public string Fit { get; set; } = "Fill";
    public double ContentOpacity { get; set; } = 1;
    public double MapRotationDegrees { get; set; }
    public string ClipShape { get; set; } = "Rectangle";
    public string ScaleMode { get; set; } = "MapFrame";
    /// <summary>
    /// This value defaults to 0 while ScaleMode starts as "MapFrame".
    /// </summary>
    public long ManualScaleDenominator { get; set; }
    public bool ExtentLocked { get; set; }
    public LayoutMapViewportV2 Viewport { get; set; } = new();
}

/// <summary>
/// This type serves as the Text payload and also as a nested style block in the legend, scale bar
/// and north arrow. Each of those owners creates its own instance through its initializer, so
/// editing one style never changes another.
/// </summary>
internal sealed class LayoutTextPropertiesV2
{
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// ResolvedContent is a separate field from Content, and both start empty.
    /// </summary>
    public string ResolvedContent { get; set; } = string.Empty;
    public string ContentSource { get; set; } = "Custom";
    public bool AutoUpdateSource { get; set; }
    public string SourceReferenceId { get; set; } = string.Empty;
    public string SourceStableLayerId { get; set; } = string.Empty;
    public string FontFamily { get; set; } = "Microsoft YaHei UI";
    /// <summary>
    /// Sizes here are in typographic points, so the 12 pt default is 12 / 72 × 25.4 ≈ 4.23 mm on
    /// the page.
    /// </summary>
    public double FontSizePt { get; set; } = 12;
    public string FontWeight { get; set; } = "Normal";
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string Color { get; set; } = "#101828";
    public double LineSpacing { get; set; } = 1.2;
    public double CharacterSpacingPt { get; set; }
    public string HorizontalAlignment { get; set; } = "Center";
    public string VerticalAlignment { get; set; } = "Center";
    public bool Wrap { get; set; } = true;
    public bool AutoHeight { get; set; }
    // 0 = 不限行数。
    public int MaxLines { get; set; }
    public string Overflow { get; set; } = "Clip";
    /// <summary>
    /// Runs starts as an empty list, not null, on a newly built object.
    /// </summary>
    public List<LayoutTextRunV2> Runs { get; set; } = [];
}

/// <summary>
/// A run's FontFamily, FontWeight and Color default to empty and FontSizePt to 0. By contrast,
/// LayoutTextPropertiesV2 fills every style field with a concrete value.
/// </summary>
internal sealed class LayoutTextRunV2
{
    public string Text { get; set; } = string.Empty;
    public string FontFamily { get; set; } = string.Empty;
    public string FontWeight { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public double FontSizePt { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
}

/// <summary>
/// Spacing and patch sizes are in millimetres and start at one column with 5 × 3 mm patches.
/// TitleStyle and ItemStyle begin with the plain text defaults, such as 12 pt and centred.
/// </summary>
internal sealed class LayoutLegendPropertiesV2
{
    public string Title { get; set; } = "图例";
    public bool ShowTitle { get; set; } = true;
    public LayoutTextPropertiesV2 TitleStyle { get; set; } = new();
    public LayoutTextPropertiesV2 ItemStyle { get; set; } = new();
    public int Columns { get; set; } = 1;
    public double ColumnSpacingMm { get; set; } = 4;
    public double ItemSpacingMm { get; set; } = 1.5;
    public double PatchWidthMm { get; set; } = 5;
    public double PatchHeightMm { get; set; } = 3;
    public double PatchTextSpacingMm { get; set; } = 2;
    public string Overflow { get; set; } = "Clip";
    public bool AutoHeight { get; set; }
    public List<LayoutLegendItemV2> Items { get; set; } = [];
}

/// <summary>
/// The Cached fields hold a name, a colour and a Base64 PNG symbol stored alongside the references.
/// CachedSymbolPngBase64 is empty until filled.
/// </summary>
internal sealed class LayoutLegendItemV2
{
    public string SourceReferenceId { get; set; } = string.Empty;
    public string StableLayerId { get; set; } = string.Empty;
    public string NameOverride { get; set; } = string.Empty;
    public string CachedName { get; set; } = string.Empty;
    public string CachedColor { get; set; } = "#2F80ED";
    public string CachedSymbolPngBase64 { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
}

/// <summary>
/// MapFrameId defaults to the literal "map", whereas a new LayoutElementV2 has an empty Id.
/// </summary>
internal sealed class LayoutScaleBarPropertiesV2
{
    public string MapFrameId { get; set; } = "map";
    public string ScaleSource { get; set; } = "MapFrame";
    public string Unit { get; set; } = "Auto";
    public string Style { get; set; } = "Alternating";
    public string SizingMode { get; set; } = "PhysicalLength";
    /// <summary>
    /// Defaults to 0, as does the map payload's ManualScaleDenominator.
    /// </summary>
    public long ManualScaleDenominator { get; set; }
    public int MainDivisions { get; set; } = 4;
    public int SubDivisions { get; set; }
    /// <summary>
    /// SegmentValue and SubDivisions both default to 0, while MainDivisions defaults to 4 and
    /// TotalLengthMm to 40.
    /// </summary>
    public double SegmentValue { get; set; }
    public double TotalLengthMm { get; set; } = 40;
    public double BarHeightMm { get; set; } = 3;
    public string PrimaryColor { get; set; } = "#101828";
    public string SecondaryColor { get; set; } = "#FFFFFF";
    public string LineColor { get; set; } = "#101828";
    public double LineWidthMm { get; set; } = 0.25;
    public string LabelPosition { get; set; } = "Above";
    public int LabelFrequency { get; set; } = 1;
    public int DecimalPlaces { get; set; }
    public LayoutTextPropertiesV2 LabelStyle { get; set; } = new();
    public bool ShowLabels { get; set; } = true;
    // 新对象为 true：FromV1 依赖它拆出独立的数字比例尺元素；Validate 随后总会清除。
    public bool ShowRatioText { get; set; } = true;
    public bool ThousandsSeparator { get; set; }
}

/// <summary>
/// The arrow starts following map rotation, with no calibration or manual rotation and a 12 mm
/// symbol. It also points at the same literal "map" frame id as the scale bar.
/// </summary>
internal sealed class LayoutNorthArrowPropertiesV2
{
    public string MapFrameId { get; set; } = "map";
    public string Style { get; set; } = "SolidBasic";
    public string DirectionType { get; set; } = "TrueNorth";
    public bool FollowMapRotation { get; set; } = true;
    public double CalibrationDegrees { get; set; }
    public double ManualRotationDegrees { get; set; }
    public string Label { get; set; } = "N";
    public bool ShowLabel { get; set; } = true;
    public LayoutTextPropertiesV2 LabelStyle { get; set; } = new();
    public string PrimaryColor { get; set; } = "#101828";
    public string SecondaryColor { get; set; } = "#FFFFFF";
    public string OutlineColor { get; set; } = "#101828";
    public double OutlineWidthMm { get; set; } = 0.25;
    public double SymbolSizeMm { get; set; } = 12;
    public string ContentAlignment { get; set; } = "Center";
}

/// <summary>
/// Marker defaults are an 8 mm circle, an opaque fill and a 0.25 mm solid outline.
/// </summary>
internal sealed class LayoutMarkerPropertiesV2
{
    public string Shape { get; set; } = "Circle";
    public double SymbolRotationDegrees { get; set; }
    public double SymbolSizeMm { get; set; } = 8;
    public string ContentAlignment { get; set; } = "Center";
    public string FillColor { get; set; } = "#2F80ED";
    public double FillOpacity { get; set; } = 1;
    public string OutlineColor { get; set; } = "#101828";
    public double OutlineWidthMm { get; set; } = 0.25;
    public string OutlineStyle { get; set; } = "Solid";
}

internal sealed class LayoutShapePropertiesV2
{
    // Rectangle / Line / Arrow / Polygon
    public string ShapeType { get; set; } = "Rectangle";
    // 节点坐标为地图框内的 0–1 比例。
    public List<LayoutShapePointV2> Points { get; set; } = [];
    public bool FillEnabled { get; set; } = true;
    public string FillColor { get; set; } = "#2F80ED";
    /// <summary>
    /// Fill starts at 0.16 opacity, a light translucent tint, while the stroke is fully specified
    /// at 0.4 mm.
    /// </summary>
    public double FillOpacity { get; set; } = 0.16;
    public bool StrokeEnabled { get; set; } = true;
    public string StrokeColor { get; set; } = "#0063D1";
    public double StrokeWidthMm { get; set; } = 0.4;
    public string StrokeStyle { get; set; } = "Solid";
    public double CornerRadiusMm { get; set; }
}

internal sealed class LayoutShapePointV2
{
    /// <summary>
    /// Both coordinates default to 0, one corner of the 0–1 frame space.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>
    /// This returns a new point with the same X and Y. Because both are doubles, the copy shares no
    /// state with the original, so a cloned point list can be edited independently. This is the
    /// only clone method among these classes.
    /// </summary>
    internal LayoutShapePointV2 Clone() => new() { X = X, Y = Y };
}

/// <summary>
/// A group refers to elements by id strings rather than holding the elements. Its Visible, Locked
/// and Opacity have the same defaults as the element fields of the same names: true, false and 1.
/// </summary>
internal sealed class LayoutElementGroupV2
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// ElementIds starts empty. Nothing here prevents duplicate or empty ids in the list.
    /// </summary>
    public List<string> ElementIds { get; set; } = [];
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public double Opacity { get; set; } = 1;
}
