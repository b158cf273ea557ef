/*
 * Holds the outcome of two annotation display smoke measurements as immutable value records nested
 * in the preview control, so code inside the assembly can build, compare and print a whole run as
 * one value. Each record keeps viewport bounds, counts and millisecond timings alongside three
 * cache snapshots: one taken before drawing, one after the first draw and one after the second.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl
    {
        /// <summary>
        /// As a positional readonly record struct, each parameter becomes an init-only property,
        /// and the generated constructor and Deconstruct follow parameter order, so inserting or
        /// reordering a parameter breaks every positional construction and deconstruction. With
        /// over fifty fields, every pass by value copies all of them. Equality and ToString walk
        /// every member, and the three snapshots are compared through their own type's equality.
        /// </summary>
        internal readonly record struct FullFamilyAppUiWallClockSmokeResult(
            bool Passed,
            string SamplePath,
            long ScaleDenominator,
            double ViewportMinX,
            double ViewportMinY,
            double ViewportMaxX,
            double ViewportMaxY,
            int PointRows,
            int LineRows,
            int PolygonRows,
            int AnnotationRows,
            int AnnotationLabels,
            int SkippedWkb,
            long LoadElapsedMilliseconds,
            long PointQueryMilliseconds,
            long PointAppendMilliseconds,
            long LineQueryMilliseconds,
            long LineAppendMilliseconds,
            long PolygonQueryMilliseconds,
            long PolygonAppendMilliseconds,
            long AnnotationQueryMilliseconds,
            long AnnotationAppendMilliseconds,
            int PointCount,
            int PolylinePartCount,
            int PolygonPartCount,
            int AnnotationLabelCount,
            long FirstDrawn,
            long SecondDrawn,
            int ViewportLabelCount,
            int MaxCandidateCount,
            int MaxVisibleLabels,
            long FirstElapsedMilliseconds,
            long SecondElapsedMilliseconds,
            long FirstPresentMilliseconds,
            long SecondPresentMilliseconds,
            long FirstTargetMilliseconds,
            long HotTargetMilliseconds,
            long FirstQueryMilliseconds,
            long FirstProjectMilliseconds,
            long FirstDrawMilliseconds,
            long FirstWriteScreenMilliseconds,
            int FirstVisiblePolygons,
            int FirstVisibleLines,
            int FirstVisiblePoints,
            long SecondQueryMilliseconds,
            long SecondProjectMilliseconds,
            long SecondDrawMilliseconds,
            long SecondWriteScreenMilliseconds,
            int SecondVisiblePolygons,
            int SecondVisibleLines,
            int SecondVisiblePoints,
            AnnotationDisplayCacheDebugSnapshot Before,
            AnnotationDisplayCacheDebugSnapshot AfterFirst,
            AnnotationDisplayCacheDebugSnapshot AfterSecond,
            int FirstOverlayChildren,
            int SecondOverlayChildren,
            int SelectedOidCount);
        /// <summary>
        /// The same positional rules apply here. Equals compares all members, so two runs that
        /// differ only in one timing are unequal. TotalFeatureCount is a long while
        /// LoadedLabelCount is an int.
        /// </summary>
        internal readonly record struct AnnotationDisplayCacheRealLayerSmokeResult(
            bool Passed,
            long TotalFeatureCount,
            int LoadedLabelCount,
            long ScaleDenominator,
            double ViewportMinX,
            double ViewportMinY,
            double ViewportMaxX,
            double ViewportMaxY,
            int ViewportLabelCount,
            int MaxCandidateCount,
            int MaxVisibleLabels,
            long FirstElapsedMilliseconds,
            long SecondElapsedMilliseconds,
            AnnotationDisplayCacheDebugSnapshot Before,
            AnnotationDisplayCacheDebugSnapshot AfterFirst,
            AnnotationDisplayCacheDebugSnapshot AfterSecond,
            int FirstOverlayChildren,
            int SecondOverlayChildren,
            bool HitDataStable,
            bool DataStable,
            int SelectedOidCount);
    }
}
