/*
 * Plain data types for a page layout: element bounds, legend entries, a map frame's link to its
 * source layers and snapshot, element groups, and free-standing text, marker and shape elements.
 * Each property has a default, so a new instance is usable without further setup. The Clone
 * methods make copies that share no mutable objects with their source.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;

namespace GdbSchemaParser;

/// <summary>
/// Nothing here checks the values, so zero or negative sizes are stored as given.
/// </summary>
internal sealed class LayoutElementBoundsV1
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// LayoutCustomElementV1.Clone calls this so that a copied element does not share its Bounds
    /// object with the original.
    /// </summary>
    internal LayoutElementBoundsV1 Clone() => new() { X = X, Y = Y, Width = Width, Height = Height };
}

internal sealed class LayoutLegendItemV1
{
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#2F80ED";
    public string SourceReferenceId { get; set; } = string.Empty;
    public string StableLayerId { get; set; } = string.Empty;
    public string SymbolPngBase64 { get; set; } = string.Empty;
}

internal sealed class LayoutMapLayerReferenceV1
{
    public string SourceReferenceId { get; set; } = string.Empty;
    public string StableLayerId { get; set; } = string.Empty;
    public string LayerName { get; set; } = string.Empty;
    public string DataSourceKind { get; set; } = string.Empty;
    public string SymbologyJsonBase64 { get; set; } = string.Empty;
}

/// <summary>
/// A record, so two instances are equal when all five values match; DataSourceKind and
/// SymbologyJsonBase64 default to empty strings.
/// </summary>
internal sealed record LayoutMapLayerSourceV1(
    string SourcePath,
    string StableLayerId,
    string LayerName,
    string DataSourceKind = "",
    string SymbologyJsonBase64 = "");

/// <summary>
/// Layers starts as an empty list rather than null, so callers can enumerate it on a new instance.
/// </summary>
internal sealed class LayoutMapReferenceV1
{
    public string MapDocumentId { get; set; } = string.Empty;
    public int SceneStateVersion { get; set; }
    public string PrimarySourceReferenceId { get; set; } = string.Empty;
    public string SourceFingerprintAtSync { get; set; } = string.Empty;
    /// <summary>
    /// Stays null until a value is assigned.
    /// </summary>
    public DateTimeOffset? CacheGeneratedUtc { get; set; }
    public string SnapshotGenerationId { get; set; } = string.Empty;
    public string SnapshotSha256 { get; set; } = string.Empty;
    public bool BasemapEnabled { get; set; }
    public bool BasemapShowLabels { get; set; }
    public string BasemapLayerKind { get; set; } = string.Empty;
    public string BasemapLabelLayerKind { get; set; } = string.Empty;
    public List<LayoutMapLayerReferenceV1> Layers { get; set; } = new();
}

internal sealed class LayoutElementGroupV1
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Holds element Id strings; nothing here checks that they exist or are unique.
    /// </summary>
    public List<string> ElementIds { get; set; } = new();
}

/// <summary>
/// One type covers several kinds, selected by the Kind string, with "Text" as the default.
/// Properties that belong to other kinds keep their defaults.
/// </summary>
internal sealed class LayoutCustomElementV1
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = "Text";
    public string Name { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public LayoutElementBoundsV1 Bounds { get; set; } = new();
    public string Text { get; set; } = "文字";
    public double FontSize { get; set; } = 24d;
    public string Color { get; set; } = "#101828";
    public string MarkerShape { get; set; } = "Circle";
    public double MarkerSize { get; set; } = 32d;
    public string ShapeType { get; set; } = string.Empty;
    public List<LayoutShapePointV2> ShapePoints { get; set; } = new();
    public bool ShapeFillEnabled { get; set; } = true;
    public string ShapeFillColor { get; set; } = "#2F80ED";
    /// <summary>
    /// The default is 0.16; nothing here limits the value to a range.
    /// </summary>
    public double ShapeFillOpacity { get; set; } = 0.16d;
    public bool ShapeStrokeEnabled { get; set; } = true;
    public string ShapeStrokeColor { get; set; } = "#0063D1";
    public double ShapeStrokeWidth { get; set; } = 1.5d;
    public string ShapeStrokeStyle { get; set; } = "Solid";
    public double ShapeCornerRadiusMm { get; set; }

    /// <summary>
    /// Bounds and each shape point are cloned, so editing a copy's geometry leaves the original
    /// unchanged. A property that is not listed here is reset to its default in the copy.
    /// </summary>
    internal LayoutCustomElementV1 Clone()
        => new()
        {
            Id = Id,
            Kind = Kind,
            Name = Name,
            Visible = Visible,
            Bounds = Bounds.Clone(),
            Text = Text,
            FontSize = FontSize,
            Color = Color,
            MarkerShape = MarkerShape,
            MarkerSize = MarkerSize,
            ShapeType = ShapeType,
            ShapePoints = ShapePoints.Select(point => point.Clone()).ToList(),
            ShapeFillEnabled = ShapeFillEnabled,
            ShapeFillColor = ShapeFillColor,
            ShapeFillOpacity = ShapeFillOpacity,
            ShapeStrokeEnabled = ShapeStrokeEnabled,
            ShapeStrokeColor = ShapeStrokeColor,
            ShapeStrokeWidth = ShapeStrokeWidth,
            ShapeStrokeStyle = ShapeStrokeStyle,
            ShapeCornerRadiusMm = ShapeCornerRadiusMm
        };
}
