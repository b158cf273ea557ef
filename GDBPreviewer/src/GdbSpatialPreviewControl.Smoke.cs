/*
 * Defines value records that carry self-test results for the annotation label cache: an input
 * label, a scale-test result and a zoom-isolation result. They hold data only and compare by
 * value, so two results with equal members count as the same outcome. The zoom result spells out
 * its own equality and deconstruction.
 */
using System;
using System.Collections.Generic;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    #region AnnotationDisplayCacheInputLabel

    /// <summary>
    /// As a positional record struct, it gets init properties, member-wise value equality over all
    /// eight members and a Deconstruct in this parameter order from the compiler.
    /// </summary>
    internal readonly record struct AnnotationDisplayCacheInputLabel(
        double X,
        double Y,
        string Text,
        long Oid,
        double Angle,
        double FontSize,
        string FontName,
        int AnnotationClassId);

    #endregion
    #region AnnotationDisplayCacheScaleSmokeResult

    /// <summary>
    /// Value equality covers every member, timings included. Two runs with identical outcomes but
    /// different elapsed milliseconds, say 12 and 13, are therefore not equal.
    /// </summary>
    internal readonly record struct AnnotationDisplayCacheScaleSmokeResult(
        bool Passed,
        int LabelCount,
        int Columns,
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

    #endregion
}
