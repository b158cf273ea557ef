/*
 * Nests four readonly record structs inside the partial preview control to hold smoke-check
 * outcomes. They only carry values: no behaviour, no shared state and no call order. Being record
 * structs, they compare by value and print all their fields, which suits logging one whole check
 * result.
 */
using System.Windows.Controls;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    /// <summary>
    /// Holds cache snapshots from before and after two passes, next to the overlay child count of
    /// each pass. The pick OIDs are nullable, so a pick that found nothing can still be recorded.
    /// </summary>
    internal readonly record struct AnnotationDisplayCacheFactChainSmokeResult(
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

    /// <summary>
    /// Each Delta field is a difference in counts, so zero means the click raised no event of that
    /// kind. The two Contains flags record which OID ended up in the selection.
    /// </summary>
    internal readonly record struct AnnotationDisplayCacheEventIsolationSmokeResult(
        bool Passed,
        AnnotationDisplayCacheDebugSnapshot Before,
        AnnotationDisplayCacheDebugSnapshot AfterFirst,
        AnnotationDisplayCacheDebugSnapshot AfterSecond,
        int DisplayClickFeaturePickedDelta,
        int DisplayClickSelectionChangedDelta,
        int DisplayClickSelectedOidCount,
        int FactClickFeaturePickedDelta,
        int FactClickSelectionChangedDelta,
        long? LastPickedOid,
        int LastSelectionOidCount,
        bool SelectedContainsFactOid,
        bool SelectedContainsDisplayOid);

    /// <summary>
    /// Uses the same event and selection fields as the record above, but records picks at a
    /// display-only spot, a hole and a shell instead of cache snapshots.
    /// </summary>
    internal readonly record struct LodScreenSimplifyPickIsolationSmokeResult(
        bool Passed,
        long? DisplayOnlyPickOid,
        long? FactHolePickOid,
        long? FactShellPickOid,
        int HoleFeaturePickedDelta,
        int HoleSelectionChangedDelta,
        int HoleSelectedOidCount,
        int ShellFeaturePickedDelta,
        int ShellSelectionChangedDelta,
        long? LastPickedOid,
        int LastSelectionOidCount,
        bool SelectedContainsFactOid,
        bool SelectedContainsDisplayOid);

    /// <summary>
    /// Follows the hole and shell layout, with a gap between parts and a separate pick for each
    /// part.
    /// </summary>
    internal readonly record struct LodMultipartPickIsolationSmokeResult(
        bool Passed,
        long? DisplayGapPickOid,
        long? FactGapPickOid,
        long? FactPartAPickOid,
        long? FactPartBPickOid,
        int GapFeaturePickedDelta,
        int GapSelectionChangedDelta,
        int GapSelectedOidCount,
        int PartFeaturePickedDelta,
        int PartSelectionChangedDelta,
        long? LastPickedOid,
        int LastSelectionOidCount,
        bool SelectedContainsFactOid,
        bool SelectedContainsDisplayOid);
}
