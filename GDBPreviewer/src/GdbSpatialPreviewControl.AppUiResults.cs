/*
 * Declares, inside the partial preview control, two immutable value records that hold the outcome
 * of a smoke run. One covers a run over point, line, polygon and annotation layers with two draws
 * of one viewport. The other covers an annotation run that also tries native drawing. Both carry
 * the sample path, scale, viewport bounds and three annotation cache snapshots, so the two kinds
 * of result line up field for field.
 */
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// As a readonly record struct it compares by value across every member, including the three
    /// snapshots, and its ToString prints them all. Many neighbouring parameters share a type, such
    /// as the long millisecond timings, so swapping two in the declaration or in a positional call
    /// still compiles but puts values in the wrong properties. Named arguments guard against that.
    /// First and Second pair the two draws recorded for the single viewport.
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
    /// Adjacent bool pairs such as NativeAttempted and NativeSucceeded, or
    /// NativePixelCoverageRequired and NativePixelCoverageProven, can also be swapped silently in a
    /// positional call. Keeping Required and Proven apart lets a result say that coverage was
    /// demanded but not shown. The width and height ratios give coverage per axis relative to the
    /// viewport, so 0.5 and 1.0 would mean half its width and all of its height.
    /// </summary>
    internal readonly record struct NativeOrdinaryAnnotationAppUiSmokeResult(
        bool Passed,
        string SamplePath,
        long ScaleDenominator,
        double ViewportMinX,
        double ViewportMinY,
        double ViewportMaxX,
        double ViewportMaxY,
        bool NativeAttempted,
        bool NativeSucceeded,
        long NativeElapsedMilliseconds,
        long NativeDrawnFeatures,
        long NativeVisibleFeatures,
        long NativeCursorMilliseconds,
        long NativeParseMilliseconds,
        long NativeRasterMilliseconds,
        bool NativeDegraded,
        long NativePolygonRenderedAsBox,
        long NativePolygonRenderedAsPoint,
        long NativeSkippedBudgetFeatures,
        int AnnotationRows,
        int AnnotationLabels,
        int SkippedWkb,
        long AnnotationQueryMilliseconds,
        long AnnotationAppendMilliseconds,
        long FirstElapsedMilliseconds,
        long SecondElapsedMilliseconds,
        long FirstTargetMilliseconds,
        long HotTargetMilliseconds,
        AnnotationDisplayCacheDebugSnapshot Before,
        AnnotationDisplayCacheDebugSnapshot AfterFirst,
        AnnotationDisplayCacheDebugSnapshot AfterSecond,
        int FirstOverlayChildren,
        int SecondOverlayChildren,
        int SelectedOidCount,
        bool NativePixelCoverageRequired,
        bool NativePixelCoverageProven,
        double NativePixelCoverageWidthRatio,
        double NativePixelCoverageHeightRatio);
}
