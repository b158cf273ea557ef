/*
 * Holds the resolved symbol layers for one feature family and answers the renderer's colour and
 * size questions by searching those layers. Each accessor first tries the layer that the bindings
 * name by id. Failing that, it takes the first layer of a fitting kind, and as a last resort a
 * transparent paint or a metric of 1. Lookups are linear scans repeated on every property read, so
 * the result always follows the current list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GdbSchemaParser
{
    /// <summary>
    /// One drawing step. The style's accessors read Metric as a radius for markers and as a width
    /// for strokes, and the constructor defaults leave fill and dashes unset with round caps.
    /// </summary>
    internal readonly record struct ResolvedSymbolLayer : IEquatable<ResolvedSymbolLayer>
    {
        private readonly string layerId; private readonly ResolvedSymbolLayerKind kind; private readonly RasterPaint paint; private readonly int metric; private readonly SymbolMarkerShape shape; private readonly SymbolMarkerPlacement placement; private readonly ResolvedFillStyle fillStyle; private readonly IReadOnlyList<double> dashArray; private readonly double dashOffset; private readonly StrokeDashCap dashCap;
        public ResolvedSymbolLayer(string LayerId, ResolvedSymbolLayerKind Kind, RasterPaint Paint, int Metric, SymbolMarkerShape Shape, SymbolMarkerPlacement Placement, ResolvedFillStyle FillStyle = null, IReadOnlyList<double> DashArray = null, double DashOffset = 0, StrokeDashCap DashCap = StrokeDashCap.Round) {
            layerId = LayerId; kind = Kind; paint = Paint; metric = Metric; shape = Shape; placement = Placement; fillStyle = FillStyle; dashArray = DashArray; dashOffset = DashOffset; dashCap = DashCap;
        }
        public string LayerId { get => layerId; init => layerId = value; }
        public ResolvedSymbolLayerKind Kind { get => kind; init => kind = value; }
        public RasterPaint Paint { get => paint; init => paint = value; }
        public int Metric { get => metric; init => metric = value; }
        public SymbolMarkerShape Shape { get => shape; init => shape = value; }
        public SymbolMarkerPlacement Placement { get => placement; init => placement = value; }
        public ResolvedFillStyle FillStyle { get => fillStyle; init => fillStyle = value; }
        public IReadOnlyList<double> DashArray { get => dashArray; init => dashArray = value; }
        public double DashOffset { get => dashOffset; init => dashOffset = value; }
        public StrokeDashCap DashCap { get => dashCap; init => dashCap = value; }
        /// <summary>
        /// Outputs follow the constructor's parameter order, so positional deconstruction yields
        /// all ten values.
        /// </summary>
        public void Deconstruct(out string LayerId, out ResolvedSymbolLayerKind Kind, out RasterPaint Paint, out int Metric, out SymbolMarkerShape Shape, out SymbolMarkerPlacement Placement, out ResolvedFillStyle FillStyle, out IReadOnlyList<double> DashArray, out double DashOffset, out StrokeDashCap DashCap) {
            LayerId = layerId; Kind = kind; Paint = paint; Metric = metric; Shape = shape; Placement = placement; FillStyle = fillStyle; DashArray = dashArray; DashOffset = dashOffset; DashCap = dashCap;
        }
    }

    /// <summary>
    /// Immutable typed render plan for one feature family.
    /// </summary>
    internal readonly record struct ResolvedSymbolStyle : IEquatable<ResolvedSymbolStyle>
    {
        private readonly SymbolGeometryKind geometry;
        private readonly IReadOnlyList<ResolvedSymbolLayer> layers;
        private readonly SymbolBindings bindings;

        /// <summary>
        /// The list and bindings are stored as given, and layer order decides every fallback below.
        /// </summary>
        internal ResolvedSymbolStyle(
            SymbolGeometryKind geometry,
            IReadOnlyList<ResolvedSymbolLayer> layers,
            SymbolBindings bindings)
        {
            this.geometry = geometry; this.layers = layers; this.bindings = bindings;
        }

        internal SymbolGeometryKind Geometry => geometry;
        internal IReadOnlyList<ResolvedSymbolLayer> Layers => layers;
        internal SymbolBindings Bindings => bindings;
        private static RasterPaint Transparent => new(0, 0, 0, 0);

        /// <summary>
        /// A null or whitespace id yields no layer. Matching is ordinal and case-sensitive, and
        /// when ids are duplicated the earliest layer wins.
        /// </summary>
        private ResolvedSymbolLayer? ById(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            foreach (var layer in Layers)
                if (string.Equals(layer.LayerId, id, StringComparison.Ordinal)) return layer;
            return null;
        }
        private ResolvedSymbolLayer? First(ResolvedSymbolLayerKind kind)
        {
            foreach (var layer in Layers) if (layer.Kind == kind) return layer;
            return null;
        }
        /// <summary>
        /// Falls back to the first layer of any kind when the binding is unset or names no layer,
        /// and an empty list gives null.
        /// </summary>
        private ResolvedSymbolLayer? Primary
            => ById(Bindings.PrimaryColorLayerId) ?? Layers.FirstOrDefault();

        internal RasterPaint Main => Primary?.Paint ?? Transparent;
        /// <summary>
        /// A size binding wins whatever the bound layer's kind, so that same layer also sets
        /// LineWidth. Unbound, a style whose first marker has Metric 4 gets radius 4, and one with
        /// no marker gets 1.
        /// </summary>
        internal int PointRadius => (ById(Bindings.SizeLayerId) ?? First(ResolvedSymbolLayerKind.ShapeMarker)) is { } marker ? marker.Metric : 1;

        internal int LineWidth => (ById(Bindings.SizeLayerId) ?? First(ResolvedSymbolLayerKind.SolidStroke)) is { } stroke ? stroke.Metric : 1;
        /// <summary>
        /// Ignores bindings and takes only the first solid fill.
        /// </summary>
        internal RasterPaint Fill => First(ResolvedSymbolLayerKind.SolidFill)?.Paint ?? Transparent;
        /// <summary>
        /// Example: when OutlineLayerId names no layer and there are strokes of widths 2 then 3,
        /// Outline and OutlineWidth both come from the width-2 stroke.
        /// </summary>
        internal RasterPaint Outline => (ById(Bindings.OutlineLayerId) ?? First(ResolvedSymbolLayerKind.SolidStroke))?.Paint ?? Transparent;
        internal int OutlineWidth => (ById(Bindings.OutlineLayerId) ?? First(ResolvedSymbolLayerKind.SolidStroke)) is { } outline ? outline.Metric : 1;
        internal RasterPaint Marker => First(ResolvedSymbolLayerKind.ShapeMarker)?.Paint ?? Transparent;
        /// <summary>
        /// Unlike PointRadius, ignores the size binding.
        /// </summary>
        internal int MarkerRadius => First(ResolvedSymbolLayerKind.ShapeMarker) is { } marker ? marker.Metric : 1;
    }
}
