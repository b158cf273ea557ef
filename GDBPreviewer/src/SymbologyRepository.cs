/*
 * Defines four symbol layer kinds (dashed or solid stroke, solid fill, hatch fill, gradient fill),
 * plus gradient stops and a set of layer bindings. Every layer follows the same cycle. Clone gives
 * an independent copy, Normalize checks and rewrites its fields in place and throws
 * InvalidDataException naming a dotted path, Resolve turns it into a ResolvedSymbolLayer for
 * drawing, and AppendCanonical writes a pipe-separated key. A disabled layer is never dropped:
 * Resolve gives it paints with zero opacity. Calling Normalize first means Resolve and
 * AppendCanonical see the rewritten values, so the key reflects them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace GdbSchemaParser
{
    /// <summary>
    /// A line layer. The dash pattern is a list of lengths, and an empty list is allowed and
    /// reaches Resolve as an empty array.
    /// </summary>
    internal sealed class SolidStrokeLayerDefinition : SymbolLayerDefinition
    {
        public string Color { get; set; } = "#2F80ED";

        public double Opacity { get; set; } = 1d;

        public double Width { get; set; } = 2d;

        /// <summary>
        /// Normalize accepts only an empty list or an even count from 2 to 16, each entry within
        /// 0.1 to 100.
        /// </summary>
        public List<double> DashArray { get; set; } = new();

        public double DashOffset { get; set; }

        /// <summary>
        /// Serialized as the enum member name rather than its number; the same holds for the other
        /// enum properties marked this way.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public StrokeDashCap DashCap { get; set; } = StrokeDashCap.Round;

        /// <summary>
        /// A solid stroke with the default colour and width; the caller assigns a free LayerId.
        /// </summary>
        internal static SolidStrokeLayerDefinition CreateDefault() => new();

        /// <summary>
        /// DashArray is copied with ToList, so editing the clone's dashes leaves the source list
        /// untouched.
        /// </summary>
        internal override SymbolLayerDefinition Clone()
        {
            return new SolidStrokeLayerDefinition
            {
                LayerId = LayerId,
                Enabled = Enabled,
                Color = Color,
                Opacity = Opacity,
                Width = Width,
                DashArray = DashArray.ToList(),
                DashOffset = DashOffset,
                DashCap = DashCap
            };
        }

        /// <summary>
        /// Every error path is built from the given prefix, so for a prefix p a bad width is
        /// reported as p.width.
        /// </summary>
        internal override void Normalize(string path)
        {
            Color = SymbolDefinition.NormalizeHex(Color);
            Opacity = NormalizeRange(Opacity, 0d, 1d, path + ".opacity");
            Width = NormalizeRange(Width, 0.5d, 24d, path + ".width");
            // A null list, such as one read from JSON null, becomes empty, so the Count checks
            // below cannot throw.
            DashArray ??= new List<double>();
            // Worked cases: a count of 0 skips the check, 3 fails as odd, 18 fails as over 16, and
            // 1 fails both tests.
            if (DashArray.Count > 0 && (DashArray.Count is < 2 or > 16 || DashArray.Count % 2 != 0))
            {
                throw new InvalidDataException(path + ".dashArray 必须为空，或包含 2 到 16 个偶数项。");
            }

            for (int index = 0; index < DashArray.Count; index++)
            {
                // Each entry is rewritten in place, and its index is part of the error path, such
                // as p.dashArray[2].
                DashArray[index] = NormalizeRange(DashArray[index], 0.1d, 100d, $"{path}.dashArray[{index}]");
            }

            DashOffset = NormalizeRange(DashOffset, 0d, 10000d, path + ".dashOffset");
        }

        internal override ResolvedSymbolLayer Resolve()
        {
            // Width is rounded to a whole pixel with a floor of 1. Math.Round rounds halves to
            // even, so 0.5 gives 0 and then 1, 2.5 gives 2 and 3.5 gives 4. The marker shape and
            // placement are fixed values, and the fill style is null.
            return new ResolvedSymbolLayer(
                LayerId,
                ResolvedSymbolLayerKind.SolidStroke,
                RasterPaint.FromHex(Color, Enabled ? Opacity : 0d),
                Math.Max(1, (int)Math.Round(Width)),
                SymbolMarkerShape.Circle,
                SymbolMarkerPlacement.Point,
                null,
                DashArray.ToArray(),
                DashOffset,
                DashCap);
        }

        internal override void AppendCanonical(StringBuilder value, bool includeIdentity)
        {
            AppendHeader(value, "solidStroke", includeIdentity);
            // The "R" format with the invariant culture makes doubles print the same on any
            // machine. The dash count comes before the entries, so with default values and [4,2]
            // the text is #2F80ED|1|2|0|Round|2|4|2|.
            value.Append(Color).Append('|')
                .Append(Opacity.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(Width.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(DashOffset.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(DashCap).Append('|')
                .Append(DashArray.Count).Append('|');
            foreach (double dash in DashArray)
            {
                value.Append(dash.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            }
        }
    }

    /// <summary>
    /// A single-color fill layer with one color and one opacity.
    /// </summary>
    internal sealed class SolidFillLayerDefinition : SymbolLayerDefinition
    {
        public string Color { get; set; } = "#6FCF97";

        public double Opacity { get; set; } = 1d;

        internal override SymbolLayerDefinition Clone()
        {
            return new SolidFillLayerDefinition
            {
                LayerId = LayerId,
                Enabled = Enabled,
                Color = Color,
                Opacity = Opacity
            };
        }

        internal override void Normalize(string path)
        {
            Color = SymbolDefinition.NormalizeHex(Color);
            Opacity = NormalizeRange(Opacity, 0d, 1d, path + ".opacity");
        }

        internal override ResolvedSymbolLayer Resolve()
        {
            // The same paint, zeroed when disabled, is used both as the layer paint and inside the
            // solid fill style, and the width is fixed at 1.
            return new ResolvedSymbolLayer(
                LayerId,
                ResolvedSymbolLayerKind.SolidFill,
                RasterPaint.FromHex(Color, Enabled ? Opacity : 0d),
                1,
                SymbolMarkerShape.Circle,
                SymbolMarkerPlacement.Point,
                ResolvedFillStyle.Solid(RasterPaint.FromHex(Color, Enabled ? Opacity : 0d)));
        }

        internal override void AppendCanonical(StringBuilder value, bool includeIdentity)
        {
            AppendHeader(value, "solidFill", includeIdentity);
            value.Append(Color).Append('|')
                .Append(Opacity.ToString("R", CultureInfo.InvariantCulture)).Append('|');
        }
    }

    /// <summary>
    /// A fill made of pattern lines in the foreground color over a background color, each with its
    /// own opacity.
    /// </summary>
    internal sealed class HatchFillLayerDefinition : SymbolLayerDefinition
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public HatchPattern Pattern { get; set; } = HatchPattern.DiagonalCross;

        public string ForegroundColor { get; set; } = "#6FCF97";

        public double ForegroundOpacity { get; set; } = 1d;

        public string BackgroundColor { get; set; } = "#FFFFFF";

        /// <summary>
        /// Defaults to 0, so the background paint is fully transparent unless this is set.
        /// </summary>
        public double BackgroundOpacity { get; set; }

        public double Spacing { get; set; } = 8d;

        public double StrokeWidth { get; set; } = 1d;

        internal override SymbolLayerDefinition Clone()
        {
            return new HatchFillLayerDefinition
            {
                LayerId = LayerId,
                Enabled = Enabled,
                Pattern = Pattern,
                ForegroundColor = ForegroundColor,
                ForegroundOpacity = ForegroundOpacity,
                BackgroundColor = BackgroundColor,
                BackgroundOpacity = BackgroundOpacity,
                Spacing = Spacing,
                StrokeWidth = StrokeWidth
            };
        }

        internal override void Normalize(string path)
        {
            // Colors are normalized before the numeric ranges. Spacing must lie within 2 to 64 and
            // line width within 0.5 to 8.
            ForegroundColor = SymbolDefinition.NormalizeHex(ForegroundColor);
            BackgroundColor = SymbolDefinition.NormalizeHex(BackgroundColor);
            ForegroundOpacity = NormalizeRange(ForegroundOpacity, 0d, 1d, path + ".foregroundOpacity");
            BackgroundOpacity = NormalizeRange(BackgroundOpacity, 0d, 1d, path + ".backgroundOpacity");
            Spacing = NormalizeRange(Spacing, 2d, 64d, path + ".spacing");
            StrokeWidth = NormalizeRange(StrokeWidth, 0.5d, 8d, path + ".strokeWidth");
        }

        internal override ResolvedSymbolLayer Resolve()
        {
            // Enabled zeroes both opacities together. The foreground paint is also passed as the
            // layer's own paint.
            RasterPaint foreground = RasterPaint.FromHex(ForegroundColor, Enabled ? ForegroundOpacity : 0d);
            RasterPaint background = RasterPaint.FromHex(BackgroundColor, Enabled ? BackgroundOpacity : 0d);
            return new ResolvedSymbolLayer(
                LayerId,
                ResolvedSymbolLayerKind.SolidFill,
                foreground,
                1,
                SymbolMarkerShape.Circle,
                SymbolMarkerPlacement.Point,
                ResolvedFillStyle.Hatch(foreground, background, Pattern, Spacing, StrokeWidth));
        }

        internal override void AppendCanonical(StringBuilder value, bool includeIdentity)
        {
            AppendHeader(value, "hatchFill", includeIdentity);
            // Pattern is written as its enum name, then colors and opacities in
            // foreground-then-background order.
            value.Append(Pattern).Append('|')
                .Append(ForegroundColor).Append('|')
                .Append(ForegroundOpacity.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(BackgroundColor).Append('|')
                .Append(BackgroundOpacity.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(Spacing.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(StrokeWidth.ToString("R", CultureInfo.InvariantCulture)).Append('|');
        }
    }

    /// <summary>
    /// One color point of a gradient. Offset is its position from 0 to 1 along the gradient.
    /// </summary>
    internal sealed class GradientStopDefinition
    {
        public double Offset { get; set; }

        public string Color { get; set; } = "#6FCF97";

        public double Opacity { get; set; } = 1d;

        internal GradientStopDefinition Clone()
        {
            return new GradientStopDefinition
            {
                Offset = Offset,
                Color = Color,
                Opacity = Opacity
            };
        }
    }

    internal sealed class GradientFillLayerDefinition : SymbolLayerDefinition
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public GradientFillType GradientType { get; set; } = GradientFillType.Linear;

        /// <summary>
        /// By default the gradient runs from white at 0 to the fill color at 1. RemapPrimaryColor
        /// treats the last stop as the primary color.
        /// </summary>
        public List<GradientStopDefinition> Stops { get; set; } = new()
        {
            new GradientStopDefinition { Offset = 0d, Color = "#FFFFFF" },
            new GradientStopDefinition { Offset = 1d, Color = "#6FCF97" }
        };

        public double Angle { get; set; }

        public double CenterX { get; set; } = 0.5d;

        public double CenterY { get; set; } = 0.5d;

        public double Radius { get; set; } = 0.5d;

        internal override SymbolLayerDefinition Clone()
        {
            return new GradientFillLayerDefinition
            {
                LayerId = LayerId,
                Enabled = Enabled,
                GradientType = GradientType,
                Stops = Stops.Select(stop => stop.Clone()).ToList(),
                Angle = Angle,
                CenterX = CenterX,
                CenterY = CenterY,
                Radius = Radius
            };
        }

        internal override void Normalize(string path)
        {
            // A null list becomes empty so it fails the count rule below with a clear message
            // rather than a null reference.
            Stops ??= new List<GradientStopDefinition>();
            if (Stops.Count is < 2 or > 8)
            {
                throw new InvalidDataException(path + ".stops 必须包含 2 到 8 个色标。");
            }

            // The comparison starts at -1 so that a first offset of 0 passes. Offsets are compared
            // after normalization: 0, 0.5, 0.5 fails on the third stop because it is not greater
            // than 0.5.
            double previous = -1d;
            for (int index = 0; index < Stops.Count; index++)
            {
                // A null entry throws at once with its index and is never replaced.
                GradientStopDefinition stop = Stops[index] ?? throw new InvalidDataException($"{path}.stops[{index}] 不能为空。");
                stop.Offset = NormalizeRange(stop.Offset, 0d, 1d, $"{path}.stops[{index}].offset");
                if (stop.Offset <= previous)
                {
                    throw new InvalidDataException(path + ".stops 必须严格递增。");
                }

                previous = stop.Offset;
                stop.Color = SymbolDefinition.NormalizeHex(stop.Color);
                stop.Opacity = NormalizeRange(stop.Opacity, 0d, 1d, $"{path}.stops[{index}].opacity");
            }

            // Exact equality is required: the first stop must sit at 0 and the last at 1, so 0,
            // 0.4, 0.9 is rejected.
            if (Stops[0].Offset != 0d || Stops[^1].Offset != 1d)
            {
                throw new InvalidDataException(path + ".stops 必须覆盖 0 到 1。");
            }

            // Angle is kept within 0 to 360. Centers are fractions from 0 to 1, and the radius
            // must lie within 0.05 to 2.
            Angle = NormalizeRange(Angle, 0d, 360d, path + ".angle");
            CenterX = NormalizeRange(CenterX, 0d, 1d, path + ".centerX");
            CenterY = NormalizeRange(CenterY, 0d, 1d, path + ".centerY");
            Radius = NormalizeRange(Radius, 0.05d, 2d, path + ".radius");
        }

        /// <summary>
        /// Shifts every stop by the change from the old primary, which is the last stop's color, to
        /// the new color, so lighter stops keep their relation to it.
        /// </summary>
        internal void RemapPrimaryColor(string color)
        {
            color = SymbolDefinition.NormalizeHex(color);
            // With no stops the source and target are the same color.
            string sourcePrimary = Stops.Count is 0 ? color : Stops[^1].Color;
            foreach (GradientStopDefinition stop in Stops)
            {
                stop.Color = PrestyleClassification.RemapOklchColor(stop.Color, sourcePrimary, color);
            }

            // After the loop the last stop is set to exactly the normalized target, whatever the
            // remap returned for it.
            if (Stops.Count > 0)
            {
                Stops[^1].Color = color;
            }
        }

        internal override ResolvedSymbolLayer Resolve()
        {
            // Stops keep their order and offsets. Each paint takes the stop's own opacity, or 0
            // when the layer is disabled.
            ResolvedGradientStop[] stops = Stops
                .Select(stop => new ResolvedGradientStop(stop.Offset, RasterPaint.FromHex(stop.Color, Enabled ? stop.Opacity : 0d)))
                .ToArray();
            // The last stop's paint stands in as the fill's main paint and as the layer paint.
            RasterPaint averageish = stops[^1].Paint;
            // The gradient type picks the linear or radial kind. The background is fully
            // transparent, the hatch values are fixed, and the angle, center and radius are passed
            // through unchanged.
            ResolvedFillStyle fill = new(
                GradientType == GradientFillType.Linear ? ResolvedFillKind.LinearGradient : ResolvedFillKind.RadialGradient,
                averageish,
                new RasterPaint(0, 0, 0, 0),
                HatchPattern.Horizontal,
                8d,
                1d,
                stops,
                Angle,
                CenterX,
                CenterY,
                Radius);
            return new ResolvedSymbolLayer(
                LayerId,
                ResolvedSymbolLayerKind.SolidFill,
                averageish,
                1,
                SymbolMarkerShape.Circle,
                SymbolMarkerPlacement.Point,
                fill);
        }

        internal override void AppendCanonical(StringBuilder value, bool includeIdentity)
        {
            AppendHeader(value, "gradientFill", includeIdentity);
            // The stop count is written before the stops, and each stop adds offset, color and
            // opacity in that order.
            value.Append(GradientType).Append('|')
                .Append(Angle.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(CenterX.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(CenterY.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(Radius.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(Stops.Count).Append('|');
            foreach (GradientStopDefinition stop in Stops)
            {
                value.Append(stop.Offset.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                    .Append(stop.Color).Append('|')
                    .Append(stop.Opacity.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            }
        }
    }

    /// <summary>
    /// Holds the layer IDs that the primary color, outline and size are tied to. The outline and
    /// size IDs may be null, and the primary ID defaults to empty.
    /// </summary>
    internal sealed class SymbolBindings
    {
        public string PrimaryColorLayerId { get; set; } = string.Empty;

        public string? OutlineLayerId { get; set; }

        public string? SizeLayerId { get; set; }

        /// <summary>
        /// All fields are strings, so copying them gives an independent copy.
        /// </summary>
        internal SymbolBindings Clone()
        {
            return new SymbolBindings
            {
                PrimaryColorLayerId = PrimaryColorLayerId,
                OutlineLayerId = OutlineLayerId,
                SizeLayerId = SizeLayerId
            };
        }
    }
}
