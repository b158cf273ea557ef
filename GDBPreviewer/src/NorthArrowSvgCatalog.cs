/*
 * Looks up north-arrow style definitions by id and turns each shape element into WPF drawing
 * output. Each path markup string is parsed once into a frozen geometry that is cached and shared.
 * Fill roles map to the caller's primary or secondary brush. CreateGlyph builds a rotatable
 * element tree for layouts, while NorthArrowStylePreview reuses Get, GetGeometry and ResolveFill
 * to draw directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GdbSchemaParser;

internal static class NorthArrowSvgCatalog
{
    internal static IReadOnlySet<string> StyleIds { get; } =
        NorthArrowSvgCatalogGenerated.Definitions.Keys.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// A blank or unknown id falls back to the SolidBasic definition.
    /// </summary>
    internal static NorthArrowSvgDefinition Get(string styleId) =>
        !string.IsNullOrWhiteSpace(styleId) &&
        NorthArrowSvgCatalogGenerated.Definitions.TryGetValue(styleId, out var definition)
            ? definition
            : NorthArrowSvgCatalogGenerated.Definitions["SolidBasic"];

    /// <summary>
    /// Builds a size-by-size Grid rotated by angle degrees around its centre. It stacks one Path or
    /// Ellipse per element, and later elements paint over earlier ones.
    /// </summary>
    internal static Grid CreateGlyph(
        string styleId,
        double size,
        double angle,
        Brush primary,
        Brush secondary,
        Brush outline,
        double stroke)
    {
        var root = new Grid
        {
            Width = size,
            Height = size,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(angle)
        };

        var definition = Get(styleId);
        foreach (var element in definition.Elements)
        {
            var strokeThickness = Math.Max(stroke * element.StrokeScale, element.MinimumStrokeDip);
            var fill = ResolveFill(element.FillRole, primary, secondary);
            if (element is NorthArrowSvgPathDefinition path)
            {
                // The scale maps unit coordinates to pixels, and Stretch.None stops the Path from
                // rescaling them again.
                var geometry = GetGeometry(path.Data).Clone();
                geometry.Transform = new ScaleTransform(size, size);
                geometry.Freeze();
                root.Children.Add(new Path
                {
                    Width = size,
                    Height = size,
                    Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Fill = fill,
                    Stroke = outline,
                    StrokeThickness = strokeThickness,
                    Data = geometry
                });
            }
            else if (element is NorthArrowSvgEllipseDefinition ellipse)
            {
                // For example, size 100 with centre 0.5 and radius 0.1 gives a 20-wide ellipse
                // with a left margin of 40.
                var width = ellipse.RadiusX * 2 * size;
                var height = ellipse.RadiusY * 2 * size;
                root.Children.Add(new Ellipse
                {
                    Width = width,
                    Height = height,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(
                        (ellipse.CenterX - ellipse.RadiusX) * size,
                        (ellipse.CenterY - ellipse.RadiusY) * size,
                        0,
                        0),
                    Fill = fill,
                    Stroke = outline,
                    StrokeThickness = strokeThickness
                });
            }
        }

        return root;
    }

    /// <summary>
    /// A concurrent first lookup may parse the same string twice, but only one geometry is kept.
    /// Freezing lets that geometry be shared across threads.
    /// </summary>
    internal static Geometry GetGeometry(string data) =>
        GeometryCache.GetOrAdd(data, value =>
        {
            var geometry = Geometry.Parse(value);
            geometry.Freeze();
            return geometry;
        });

    /// <summary>
    /// None, or any role not listed, gets no visible fill.
    /// </summary>
    internal static Brush ResolveFill(
        NorthArrowFillRole fillRole,
        Brush primary,
        Brush secondary) => fillRole switch
        {
            NorthArrowFillRole.Primary => primary,
            NorthArrowFillRole.Secondary => secondary,
            _ => Brushes.Transparent
        };

    private static readonly ConcurrentDictionary<string, Geometry> GeometryCache =
        new(StringComparer.Ordinal);
}
