/*
 * Draws the freeform shapes on a layout page and lets the user edit legend entry names. The legend
 * editor wraps a legend item model. It shows an override name when one is set and otherwise shows
 * the cached name. LayoutShapeVisual renders one shape model within its own render size. It maps
 * the model's 0–1 points onto its current width and height, so resizing the element stretches the
 * shape. Rectangles fill the whole bounds, while lines, polygons and arrows draw one path through
 * the point list, and arrows also get a filled head at the last point.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IOPath = System.IO.Path;
using WPoint = System.Windows.Point;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    private sealed partial class LegendItemEditor
    {
        /// <summary>
        /// Reading falls back to the cached name when the override is blank or whitespace. Writing
        /// trims the value and stores an empty override when it matches the cached name (ordinal),
        /// so "Roads " with cached "Roads" clears the override, and null also stores empty.
        /// </summary>
        public string EditorName
        {
            get => !string.IsNullOrWhiteSpace(Model.NameOverride)
                ? Model.NameOverride
                : Model.CachedName;
            set => Model.NameOverride = string.Equals(value?.Trim(), Model.CachedName, StringComparison.Ordinal)
                ? string.Empty
                : value?.Trim() ?? string.Empty;
        }
        public string CachedColor => Model.CachedColor;
    }

    private readonly record struct ScaleBarRenderMetrics(double RenderedLengthMm, double SegmentGroundMeters,
        double TotalGroundMeters, double UnitMeters, string UnitLabel, int DecimalPlaces);

    private sealed class LayoutShapeVisual : FrameworkElement
    {
        /// <summary>
        /// 96 DIP per inch divided by 25.4 mm per inch gives about 3.78 DIP per millimetre, used to
        /// convert the model's millimetre widths and radii.
        /// </summary>
        private const double DipPerMm = 96.0 / 25.4;
        private LayoutShapePropertiesV2 shape;

        public LayoutShapeVisual(LayoutShapePropertiesV2 shape) => this.shape = shape;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var width = Math.Max(0, RenderSize.Width);
            var height = Math.Max(0, RenderSize.Height);
            // Points are clamped to 0..1 before scaling, so (0.5, 1.2) on a 200×100 element lands
            // at (100, 100), on the bottom edge.
            Point ToPoint(LayoutShapePointV2 point) => new Point(
                Math.Clamp(point.X, 0, 1) * width, Math.Clamp(point.Y, 0, 1) * height);
            // Nothing is drawn while the element has no area.
            if (width <= 0 || height <= 0) return;
            var fill = CreateColorBrush(shape.FillColor, shape.FillOpacity);
            var strokeBrush = CreateColorBrush(shape.StrokeColor, 1);
            // Thickness never drops below 0.2 DIP, so an enabled 0 mm stroke still draws a
            // hairline.
            var pen = shape.StrokeEnabled
                ? new Pen(strokeBrush, Math.Max(0.2, shape.StrokeWidthMm * DipPerMm))
                : null;
            if (pen != null)
            {
                pen.LineJoin = PenLineJoin.Round;
                pen.StartLineCap = PenLineCap.Round;
                pen.EndLineCap = PenLineCap.Round;
                // Any unrecognised style string falls back to solid.
                pen.DashStyle = shape.StrokeStyle switch
                {
                    "Dash" => DashStyles.Dash,
                    "Dot" => DashStyles.Dot,
                    _ => DashStyles.Solid
                };
            }
            if (shape.ShapeType == "Rectangle")
            {
                var radius = Math.Max(0, shape.CornerRadiusMm * DipPerMm);
                drawingContext.DrawRoundedRectangle(shape.FillEnabled ? fill : null, pen,
                    new Rect(0, 0, width, height), radius, radius);
                return;
            }
            if (shape.Points.Count == 0) return;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Only polygons are closed and filled, so lines and arrows stay unfilled even when
                // FillEnabled is set.
                context.BeginFigure(ToPoint(shape.Points[0]),
                    shape.ShapeType == "Polygon" && shape.FillEnabled,
                    shape.ShapeType == "Polygon");
                foreach (var point in shape.Points.Skip(1))
                    context.LineTo(ToPoint(point), true, true);
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(shape.ShapeType == "Polygon" && shape.FillEnabled ? fill : null,
                pen, geometry);
            // The head follows the last segment, with direction pointing from the end back toward
            // the previous point. It is at least 8 DIP long and 8 DIP wide, so a 2 DIP pen gives
            // 10 long and 10 wide. The length check skips coincident end points, which cannot be
            // normalised.
            if (shape.ShapeType == "Arrow" && pen != null && shape.Points.Count >= 2)
            {
                var previous = ToPoint(shape.Points[^2]);
                var end = ToPoint(shape.Points[^1]);
                var direction = previous - end;
                if (direction.Length > 0.001)
                {
                    direction.Normalize();
                    var normal = new Vector(-direction.Y, direction.X);
                    var headLength = Math.Max(8, pen.Thickness * 5);
                    var halfWidth = Math.Max(4, pen.Thickness * 2.5);
                    var arrowHead = new StreamGeometry();
                    using (var context = arrowHead.Open())
                    {
                        context.BeginFigure(end, true, true);
                        context.LineTo(end + direction * headLength + normal * halfWidth, true, true);
                        context.LineTo(end + direction * headLength - normal * halfWidth, true, true);
                    }
                    arrowHead.Freeze();
                    // The head is filled with the stroke colour and has no outline.
                    drawingContext.DrawGeometry(strokeBrush, null, arrowHead);
                }
            }
        }
    }
}
