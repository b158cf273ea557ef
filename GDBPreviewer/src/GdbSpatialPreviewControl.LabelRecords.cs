/*
 * Records nested in the preview control carry annotations toward display: a label from the data is
 * paired with a proposed placement in a candidate, and placements are gathered into one frame that
 * is shown together. Raster cache entries are separate from this flow. As records, all of them
 * compare by value.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using GDBPreviewer.Abstractions;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : UserControl
{
    private sealed partial record RasterCacheEntry(
        ImageSource Image,
        long Drawn,
        string PerfSummary,
        long EstimatedBytes);

    /// <summary>
    /// The alignments are nullable, so code that reads a label must handle a label with no
    /// alignment value.
    /// </summary>
    sealed record AnnotationLabel(
        double X,
        double Y,
        string Text,
        long Oid,
        double Angle,
        double FontSize,
        string FontName,
        bool Bold,
        bool Italic,
        bool Underline,
        int? HorizontalAlignment,
        int? VerticalAlignment,
        double XOffset,
        double YOffset,
        int AnnotationClassId,
        int LayerId);

    sealed record AnnotationLabelCandidate(
        AnnotationLabel Label,
        AnnotationPlacement Placement,
        bool IsFocused,
        double Priority);

    /// <summary>
    /// A placement keeps its own DisplayText and FontSize beside the label's, so the drawn text and
    /// size may differ from what the label stores. CollisionBounds is a Rect held apart from Left,
    /// Top, Width and Height.
    /// </summary>
    sealed record AnnotationPlacement(
       AnnotationLabel Label,
       string DisplayText,
       double Left,
       double Top,
       double Width,
       double Height,
       double FontSize,
       Rect CollisionBounds,
       bool Focused);

    sealed partial record AnnotationDisplayFrame(IReadOnlyList<AnnotationPlacement> Placements);
}
