/*
 * Declares one immutable result record nested in the partial preview control. It holds no logic,
 * so every outcome, extent and count has to be worked out by whoever builds it and passed in at
 * construction.
 */
using System.Windows;
using System.Windows.Threading;
using GDBPreviewer.Infrastructure.Native;
using WinFormsApp = System.Windows.Forms.Application;
using System.Windows.Controls;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// A readonly record struct compares by value across all 27 fields and is built only
        /// through its positional constructor, so adding or reordering a parameter breaks every
        /// positional construction. The rendered and expected pixel extents are stored as separate
        /// min/max pairs rather than derived from each other. The two spatial references and
        /// CompletenessReason may be null, but RejectionReason may not.
        /// </summary>
        internal readonly record struct NativeRasterEligibilitySmokeResult(
            bool Passed,
            bool NativeAvailable,
            bool FrameHasBounds,
            string? SourceSpatialReference,
            string? ViewSpatialReference,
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
            string? CompletenessReason);
    }
}
