/*
 * Draws the catalog north arrow named by StyleId, centred in a square that fills the element's
 * smaller side. Shape coordinates are treated as fractions of that square's diameter. Fixed black
 * and white brushes are used with a 1-DIP base stroke. Redraws whenever StyleId changes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace GdbSchemaParser;

public sealed class NorthArrowStylePreview : FrameworkElement
{
    internal static readonly DependencyProperty StyleIdProperty = DependencyProperty.Register(
        nameof(StyleId),
        typeof(string),
        typeof(NorthArrowStylePreview),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public string StyleId
    {
        get => (string)GetValue(StyleIdProperty);
        set => SetValue(StyleIdProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Unknown ids draw nothing, unlike NorthArrowSvgCatalog.Get, which falls back to a default
        // style.
        if (string.IsNullOrWhiteSpace(StyleId) || !NorthArrowSvgCatalog.StyleIds.Contains(StyleId))
            return;

        // Keeps a 2-DIP margin on every side; a 100x60 element gives diameter 56, x 22, y 2.
        var diameter = Math.Max(0, Math.Min(ActualWidth, ActualHeight) - 4.0);
        if (diameter <= 0)
            return;

        var x = (ActualWidth - diameter) / 2.0;
        var y = (ActualHeight - diameter) / 2.0;
        var transform = new MatrixTransform(diameter, 0, 0, diameter, x, y);
        const double fillStroke = 1.0;
        Brush primary = Brushes.Black;
        Brush secondary = Brushes.White;
        Brush outline = Brushes.Black;
        var definition = NorthArrowSvgCatalog.Get(StyleId);
        foreach (var element in definition.Elements)
        {
            var fill = NorthArrowSvgCatalog.ResolveFill(element.FillRole, primary, secondary);
            // Uses the element's scaled stroke, but never thinner than its minimum; for example,
            // scale 0.5 and minimum 0.8 give 0.8.
            var strokeThickness = Math.Max(fillStroke * element.StrokeScale, element.MinimumStrokeDip);
            var pen = new Pen(outline, strokeThickness);
            pen.Freeze();

            if (element is NorthArrowSvgPathDefinition path)
            {
                // The cached geometry is frozen and shared, so a copy is needed before a transform
                // can be set on it.
                var geometry = NorthArrowSvgCatalog.GetGeometry(path.Data).Clone();
                geometry.Transform = transform;
                geometry.Freeze();
                drawingContext.DrawGeometry(fill, pen, geometry);
            }
            else if (element is NorthArrowSvgEllipseDefinition ellipse)
            {
                // Ellipses are not geometries here, so their centre and radii are scaled and
                // offset by hand.
                drawingContext.DrawEllipse(
                    fill,
                    pen,
                    new Point(
                        x + ellipse.CenterX * diameter,
                        y + ellipse.CenterY * diameter),
                    ellipse.RadiusX * diameter,
                    ellipse.RadiusY * diameter);
            }
        }
    }
}
