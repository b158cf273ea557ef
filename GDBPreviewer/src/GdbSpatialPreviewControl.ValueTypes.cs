/*
 * Small value types carry the results of the control's self-checks and the facts its renderer
 * reads. One result for the prebuild check compares every stored value; another holds row counts
 * and query and append timings per geometry family; the others hold a batch of rows with its query
 * time and a set of annotation field positions. FeatureRenderFacts joins each layer's compiled
 * renderer to the evaluations already worked out for that layer's object ids, both keyed by the
 * same layer id. ViewportState and MapPoint hold a map centre with a scale, and a coordinate pair.
 * The only state shared between calls is the one static EmptyFeatureValues instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;
using GDBPreviewer.Modules.FileGdb;
using GDBPreviewer.Modules.PersonalGdb;
using GDBPreviewer.Modules.Shapefile;
using WpfPoint = System.Windows.Point;
using WpfVector = System.Windows.Vector;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        /// <summary>
        /// Row counts for points, lines, polygons and annotations, plus SkippedWkb and
        /// AnnotationLabels, sit beside a query time and an append time for each family. Each
        /// family's cost can therefore be split into the time spent querying and the time spent
        /// appending. Because this is a record struct, two instances are equal when all fourteen
        /// values match.
        /// </summary>
        private readonly record struct FullFamilyAppUiLoadStats : IEquatable<FullFamilyAppUiLoadStats>
        {
            /// <summary>
            /// Parameter names match the property names, so the code uses this. to tell the
            /// property apart from the parameter.
            /// </summary>
            public FullFamilyAppUiLoadStats(
                int PointRows,
                int LineRows,
                int PolygonRows,
                int AnnotationRows,
                int AnnotationLabels,
                int SkippedWkb,
                long PointQueryMilliseconds,
                long PointAppendMilliseconds,
                long LineQueryMilliseconds,
                long LineAppendMilliseconds,
                long PolygonQueryMilliseconds,
                long PolygonAppendMilliseconds,
                long AnnotationQueryMilliseconds,
                long AnnotationAppendMilliseconds)
            {
                this.PointRows = PointRows;
                this.LineRows = LineRows;
                this.PolygonRows = PolygonRows;
                this.AnnotationRows = AnnotationRows;
                this.AnnotationLabels = AnnotationLabels;
                this.SkippedWkb = SkippedWkb;
                this.PointQueryMilliseconds = PointQueryMilliseconds;
                this.PointAppendMilliseconds = PointAppendMilliseconds;
                this.LineQueryMilliseconds = LineQueryMilliseconds;
                this.LineAppendMilliseconds = LineAppendMilliseconds;
                this.PolygonQueryMilliseconds = PolygonQueryMilliseconds;
                this.PolygonAppendMilliseconds = PolygonAppendMilliseconds;
                this.AnnotationQueryMilliseconds = AnnotationQueryMilliseconds;
                this.AnnotationAppendMilliseconds = AnnotationAppendMilliseconds;
            }

            public int PointRows { get; init; }
            public int LineRows { get; init; }
            public int PolygonRows { get; init; }
            public int AnnotationRows { get; init; }
            public int AnnotationLabels { get; init; }
            public int SkippedWkb { get; init; }
            public long PointQueryMilliseconds { get; init; }
            public long PointAppendMilliseconds { get; init; }
            public long LineQueryMilliseconds { get; init; }
            public long LineAppendMilliseconds { get; init; }
            public long PolygonQueryMilliseconds { get; init; }
            public long PolygonAppendMilliseconds { get; init; }
            public long AnnotationQueryMilliseconds { get; init; }
            public long AnnotationAppendMilliseconds { get; init; }

            /// <summary>
            /// The out parameter order matches the constructor order, so deconstructing a value and
            /// passing the parts back into the constructor rebuilds an equal value.
            /// </summary>
            public void Deconstruct(
                out int PointRows,
                out int LineRows,
                out int PolygonRows,
                out int AnnotationRows,
                out int AnnotationLabels,
                out int SkippedWkb,
                out long PointQueryMilliseconds,
                out long PointAppendMilliseconds,
                out long LineQueryMilliseconds,
                out long LineAppendMilliseconds,
                out long PolygonQueryMilliseconds,
                out long PolygonAppendMilliseconds,
                out long AnnotationQueryMilliseconds,
                out long AnnotationAppendMilliseconds)
            {
                PointRows = this.PointRows;
                LineRows = this.LineRows;
                PolygonRows = this.PolygonRows;
                AnnotationRows = this.AnnotationRows;
                AnnotationLabels = this.AnnotationLabels;
                SkippedWkb = this.SkippedWkb;
                PointQueryMilliseconds = this.PointQueryMilliseconds;
                PointAppendMilliseconds = this.PointAppendMilliseconds;
                LineQueryMilliseconds = this.LineQueryMilliseconds;
                LineAppendMilliseconds = this.LineAppendMilliseconds;
                PolygonQueryMilliseconds = this.PolygonQueryMilliseconds;
                PolygonAppendMilliseconds = this.PolygonAppendMilliseconds;
                AnnotationQueryMilliseconds = this.AnnotationQueryMilliseconds;
                AnnotationAppendMilliseconds = this.AnnotationAppendMilliseconds;
            }
        }
        /// <summary>
        /// Equality compares Rows by reference through the default comparer. Two results holding
        /// separate lists with the same rows are therefore not equal.
        /// </summary>
        private readonly record struct SmokeRowsInBoundsResult : IEquatable<SmokeRowsInBoundsResult>
        {
            public SmokeRowsInBoundsResult(IReadOnlyList<FeatureRecord> Rows, long QueryMilliseconds)
            {
                this.Rows = Rows;
                this.QueryMilliseconds = QueryMilliseconds;
            }

            public IReadOnlyList<FeatureRecord> Rows { get; init; }
            public long QueryMilliseconds { get; init; }

            public void Deconstruct(out IReadOnlyList<FeatureRecord> Rows, out long QueryMilliseconds)
            {
                Rows = this.Rows;
                QueryMilliseconds = this.QueryMilliseconds;
            }
        }
        /// <summary>
        /// SourceFieldIndexes is compared by reference in record equality, in the same way as Rows
        /// in the struct above. The five single indexes are compared by value.
        /// </summary>
        private readonly record struct AnnotationSmokeFieldIndexes : IEquatable<AnnotationSmokeFieldIndexes>
        {
            public AnnotationSmokeFieldIndexes(
                IReadOnlyList<int> SourceFieldIndexes,
                int TextValueIndex,
                int ClassValueIndex,
                int AngleValueIndex,
                int FontSizeValueIndex,
                int FontNameValueIndex)
            {
                this.SourceFieldIndexes = SourceFieldIndexes;
                this.TextValueIndex = TextValueIndex;
                this.ClassValueIndex = ClassValueIndex;
                this.AngleValueIndex = AngleValueIndex;
                this.FontSizeValueIndex = FontSizeValueIndex;
                this.FontNameValueIndex = FontNameValueIndex;
            }

            public IReadOnlyList<int> SourceFieldIndexes { get; init; }
            public int TextValueIndex { get; init; }
            public int ClassValueIndex { get; init; }
            public int AngleValueIndex { get; init; }
            public int FontSizeValueIndex { get; init; }
            public int FontNameValueIndex { get; init; }

            public void Deconstruct(
                out IReadOnlyList<int> SourceFieldIndexes,
                out int TextValueIndex,
                out int ClassValueIndex,
                out int AngleValueIndex,
                out int FontSizeValueIndex,
                out int FontNameValueIndex)
            {
                SourceFieldIndexes = this.SourceFieldIndexes;
                TextValueIndex = this.TextValueIndex;
                ClassValueIndex = this.ClassValueIndex;
                AngleValueIndex = this.AngleValueIndex;
                FontSizeValueIndex = this.FontSizeValueIndex;
                FontNameValueIndex = this.FontNameValueIndex;
            }
        }
        /// <summary>
        /// Renderers and Evaluations are parallel arrays. Evaluations[i] maps an object id to the
        /// precomputed evaluation for renderer i. MaxSymbolLayerCount indexes Evaluations with
        /// every valid renderer index, so it needs Evaluations to be at least as long as Renderers.
        /// </summary>
        private sealed class FeatureRenderFacts
        {
            internal FeatureRenderFacts(
                CompiledPrestyleRenderer[] renderers,
                Dictionary<long, PrestyleEvaluation>[] evaluations,
                IReadOnlySet<(int Layer, long Oid)> selectedFeatures)
            {
                Renderers = renderers;
                Evaluations = evaluations;
                SelectedFeatures = selectedFeatures;
            }

            internal CompiledPrestyleRenderer[] Renderers { get; }
            internal Dictionary<long, PrestyleEvaluation>[] Evaluations { get; }
            /// <summary>
            /// Selected features as (render layer index, oid), captured on the UI thread.
            /// </summary>
            internal IReadOnlySet<(int Layer, long Oid)> SelectedFeatures { get; }

            /// <summary>
            /// Gets the result in one of three ways: from the default symbol for the fallback
            /// geometry, from the renderer itself, or from the precomputed per-id table.
            /// </summary>
            internal PrestyleEvaluation Evaluate(int layerId, long oid, SymbolGeometryKind fallback)
            {
                // Casting to uint folds the negative check into the upper-bound check. For
                // example, layerId -1 becomes 4294967295, which is at least Renderers.Length, so
                // both a negative id and an id that is too large get the fallback default symbol.
                if ((uint)layerId >= (uint)Renderers.Length)
                {
                    return new PrestyleEvaluation(SymbolDefinition.CreateDefault(fallback).Resolve(), null, null, true);
                }

                CompiledPrestyleRenderer renderer = Renderers[layerId];
                // A single-symbol renderer gives the same style to every feature, so it is
                // evaluated against the shared empty values and the oid is ignored.
                if (renderer.IsSingleSymbol)
                {
                    return renderer.Evaluate(EmptyFeatureValues.Instance);
                }

                // An oid missing from the layer's table yields PrestyleEvaluation.Hidden rather
                // than the default symbol. For example, with layer 1 multi-symbol and oid 42
                // absent from Evaluations[1], the call returns Hidden.
                return Evaluations[layerId].TryGetValue(oid, out PrestyleEvaluation evaluation)
                    ? evaluation
                    : PrestyleEvaluation.Hidden;
            }

            /// <summary>
            /// Returns the largest symbol layer count among the renderers of the given geometry.
            /// The result is 0 when no renderer has that geometry or when every style is null.
            /// </summary>
            internal int MaxSymbolLayerCount(SymbolGeometryKind geometry)
            {
                int maximum = 0;
                for (int index = 0; index < Renderers.Length; index++)
                {
                    CompiledPrestyleRenderer renderer = Renderers[index];
                    if (renderer.Geometry != geometry)
                    {
                        continue;
                    }

                    // There is no continue after this branch, so the evaluations stored for a
                    // single-symbol renderer are also counted in the loop below. Example: two
                    // polygon renderers, the first single-symbol with a 2-layer style and the
                    // second holding evaluations with 1 and 3 layers, give 3.
                    if (renderer.IsSingleSymbol)
                    {
                        maximum = Math.Max(
                            maximum,
                            renderer.Evaluate(EmptyFeatureValues.Instance).Style?.Layers.Count ?? 0);
                    }

                    foreach (PrestyleEvaluation evaluation in Evaluations[index].Values)
                    {
                        // A null Style counts as zero layers, so a missing style never raises the
                        // maximum.
                        maximum = Math.Max(maximum, evaluation.Style?.Layers.Count ?? 0);
                    }
                }

                return maximum;
            }
        }

        /// <summary>
        /// One shared instance is handed to every single-symbol evaluation, so each call avoids
        /// allocating a new dictionary. Because every caller receives the same object, anything
        /// stored in it is seen by all of them.
        /// </summary>
        private sealed class EmptyFeatureValues : Dictionary<string, string>
        {
            internal static EmptyFeatureValues Instance { get; } = new();
        }

        /// <summary>
        /// A default ViewportState has IsValid false and all values zero. Only the constructor sets
        /// IsValid to true, which lets code tell an unset viewport apart from one centred at the
        /// origin with scale 0.
        /// </summary>
        private readonly struct ViewportState
        {
            public ViewportState(double centerX, double centerY, double scale)
            {
                CenterX = centerX;
                CenterY = centerY;
                Scale = scale;
                IsValid = true;
            }

            public bool IsValid { get; }
            public double CenterX { get; }
            public double CenterY { get; }
            public double Scale { get; }
        }

        /// <summary>
        /// Equality uses the default double comparer, so two points with NaN in the same coordinate
        /// compare equal, whereas the == operator on doubles treats NaN as unequal to itself.
        /// </summary>
        private readonly record struct MapPoint : IEquatable<MapPoint>
        {
            public MapPoint(double X, double Y)
            {
                this.X = X;
                this.Y = Y;
            }

            public double X { get; init; }
            public double Y { get; init; }
        }
    }
}
