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
    #region AnnotationDisplayCacheZoomIsolationSmokeResult

    internal readonly partial struct AnnotationDisplayCacheZoomIsolationSmokeResult : IEquatable<AnnotationDisplayCacheZoomIsolationSmokeResult>
    {
        /// <summary>
        /// Compares member by member with short-circuit &amp;&amp;, so the first difference ends
        /// the check. The three snapshot members go through the default comparer, which uses the
        /// snapshot type's IEquatable implementation if present and otherwise its Equals(object).
        /// </summary>
        public bool Equals(AnnotationDisplayCacheZoomIsolationSmokeResult other)
        {
            // Fetched once and reused for all three snapshot comparisons.
            var snapshotComparer = EqualityComparer<AnnotationDisplayCacheDebugSnapshot>.Default;
            return csb == other.csb
                && snapshotComparer.Equals(csc, other.csc)
                && snapshotComparer.Equals(csd, other.csd)
                && snapshotComparer.Equals(cse, other.cse)
                && csf == other.csf
                && csg == other.csg
                && csh == other.csh
                && csi == other.csi
                && csj == other.csj
                && csk == other.csk
                && csl == other.csl
                && csm == other.csm;
        }

        /// <summary>
        /// Enables positional syntax such as var (passed, before, ...) = result. Callers bind by
        /// position, so reordering these twelve parameters would silently shift every such
        /// deconstruction.
        /// </summary>
        public void Deconstruct(
            out bool Passed,
            out AnnotationDisplayCacheDebugSnapshot Before,
            out AnnotationDisplayCacheDebugSnapshot AfterFirst,
            out AnnotationDisplayCacheDebugSnapshot AfterSecond,
            out bool DisplayZoomResult,
            out int DisplayZoomSelectionChangedDelta,
            out int DisplayZoomSelectedOidCount,
            out bool FactZoomResult,
            out int FactZoomSelectionChangedDelta,
            out int LastSelectionOidCount,
            out bool SelectedContainsFactOid,
            out bool SelectedContainsDisplayOid)
        {
            // Each out value is copied from the property with the same name.
            Passed = this.Passed;
            Before = this.Before;
            AfterFirst = this.AfterFirst;
            AfterSecond = this.AfterSecond;
            DisplayZoomResult = this.DisplayZoomResult;
            DisplayZoomSelectionChangedDelta = this.DisplayZoomSelectionChangedDelta;
            DisplayZoomSelectedOidCount = this.DisplayZoomSelectedOidCount;
            FactZoomResult = this.FactZoomResult;
            FactZoomSelectionChangedDelta = this.FactZoomSelectionChangedDelta;
            LastSelectionOidCount = this.LastSelectionOidCount;
            SelectedContainsFactOid = this.SelectedContainsFactOid;
            SelectedContainsDisplayOid = this.SelectedContainsDisplayOid;
        }
    }

    #endregion
}
