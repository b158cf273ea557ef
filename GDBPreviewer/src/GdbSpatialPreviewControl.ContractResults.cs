#pragma warning disable CS0169, SA1121
using System.Collections.Concurrent;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Forms = System.Windows.Forms;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// As readonly record structs, these results compare by value, so two checks that report
    /// identical fields are equal.
    /// </summary>

    internal readonly record struct NativeFrameCompletenessContractSmokeResult(
        bool Passed,
        bool CompleteFrameAccepted,
        bool HorizontalBandRejected,
        double CompleteWidthRatio,
        double CompleteHeightRatio,
        double HorizontalBandWidthRatio,
        double HorizontalBandHeightRatio,
        string HorizontalBandReason);

    /// <summary>
    /// Passed is stored independently of the individual flags, so nothing in this record forces it
    /// to agree with them.
    /// </summary>
    internal readonly record struct SelectionDimmingInvariantSmokeResult(
        bool Passed,
        bool ImmediateDimmingWithoutSelectionGeometry,
        bool RemainsDimmedWithSelectionGeometry,
        bool SelectionOnlyPreviewStillDims,
        bool SaturationReduced95Percent,
        bool SelectionGeometryDidNotRescheduleBase,
        bool BaseFramePreserved,
        bool SelectionOverlayRebuilt);

    internal readonly record struct FeatureOverlayIsolationSmokeResult(
        bool Passed,
        bool OrdinaryFeaturesExcluded,
        bool AnnotationLabelsRetained);

    /// <summary>
    /// Rendered and expected pixel bounds are kept as matching min and max pairs, so a reader can
    /// compare the drawn extent with the predicted one field by field.
    /// </summary>
    internal readonly record struct NativeRasterEligibilitySmokeResult(
        bool Passed,
        bool NativeAvailable,
        bool FrameHasBounds,
        string SourceSpatialReference,
        string ViewSpatialReference,
        bool WebMercatorAliasesEquivalent,
        bool DifferentProjectionRejected,
        int EligibleLayerCount,
        string RejectionReason,
        bool RequestBuilt,
        bool FrameRendered,
        long DrawnFeatures,
        long WrittenPixels,
        int RenderedPixelMinX,
        int RenderedPixelMinY,
        int RenderedPixelMaxX,
        int RenderedPixelMaxY,
        int ExpectedPixelMinX,
        int ExpectedPixelMinY,
        int ExpectedPixelMaxX,
        int ExpectedPixelMaxY,
        long ElapsedMilliseconds,
        int GridSamplesChecked,
        int GridSamplesFailed,
        bool GridFactsAccepted,
        bool PresentationComplete,
        string CompletenessReason);
}
