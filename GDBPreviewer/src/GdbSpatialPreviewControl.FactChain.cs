/*
 * Declares value records that a preview self-check fills in, holding counts of points, polygon
 * parts, polyline parts and annotations, and cache snapshots taken before and after two passes,
 * bundled with pick and bounds outcomes.
 */
namespace GdbSchemaParser
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class GdbSpatialPreviewControl
    {
        internal readonly partial record struct AnnotationDisplayCacheDebugSmokeResult;

        /// <summary>
        /// Counts come in three parallel groups (data, hit and selection), each split the same way
        /// by geometry kind, so comparing FactBefore with FactAfter field by field shows which
        /// stage changed; SelectedOid is nullable, so a snapshot may hold no OID.
        /// </summary>
        internal readonly record struct AnnotationDisplayFactChainSnapshot(
            int DataPointCount,
            int DataPolygonPartCount,
            int DataPolylinePartCount,
            int DataAnnotationCount,
            int HitPointCount,
            int HitPolygonPartCount,
            int HitPolylinePartCount,
            int HitAnnotationCount,
            int SelectionPointCount,
            int SelectionPolygonPartCount,
            int SelectionPolylinePartCount,
            int SelectionAnnotationCount,
            int SelectedOidCount,
            int FocusedSelectionOidCount,
            long? SelectedOid);

        internal readonly partial record struct AnnotationDisplayCacheFactChainSmokeResult(
            bool Passed,
            AnnotationDisplayCacheDebugSnapshot Before,
            AnnotationDisplayCacheDebugSnapshot AfterFirst,
            AnnotationDisplayCacheDebugSnapshot AfterSecond,
            AnnotationDisplayFactChainSnapshot FactBefore,
            AnnotationDisplayFactChainSnapshot FactAfter,
            int FirstOverlayChildren,
            int SecondOverlayChildren,
            long? DisplayLabelPickOid,
            bool DisplayLabelPickUncertain,
            long? FactPointPickOid,
            bool SelectedBoundsOk,
            bool DisplayOidBoundsRejected);
    }
}
