/*
 * Predicate helpers for the layout page control, each a small class whose public fields the caller
 * fills before its methods run inside sequence lookups over shapes, combo box items, layer
 * references, layout elements and list rows. Most compare a string ordinally against one captured
 * value. LayoutSmokeState and LayoutSwitchSmokeState hold the layout-switch self-test state:
 * LayoutSwitchSmokeState reaches the control through smokeState and then LayoutSmokeState.control,
 * so both links must be set before RecordSceneSwitchRequest runs. Two record structs carry refresh
 * telemetry and export requests.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
// Decompiled closure classes: nothing references them (the source lambdas are built), so they stay
// out of the build.
#if LAYOUT_DECOMPILED_CLOSURES
    private sealed partial class LayoutSmokeCachedPredicates
    {
        /// <summary>
        /// True only for a SolidColorBrush stroke whose color equals the parsed "#0000FF" and whose
        /// thickness is within 0.01 of 0.8 * 72 / 25.4 ≈ 2.2677. For example, 2.27 passes
        /// (difference 0.002) and 2.3 fails. Any non-solid or null stroke fails the pattern match.
        /// </summary>
        internal bool IsBlue0Point8MmStroke(Shape shape)
        {
            return shape.Stroke is SolidColorBrush solidColorBrush
                && solidColorBrush.Color == ParseColor("#0000FF")
                && Math.Abs(shape.StrokeThickness - 0.8 * 72.0 / 25.4) < 0.01;
        }

        internal Brush GetFill(Shape shape) => shape.Fill;

        /// <summary>
        /// The thickness is printed with at most three decimals, so 2.26771 becomes "2.268". Two
        /// shapes with the same stroke text and rounded thickness give equal keys.
        /// </summary>
        internal string StrokeKey(Shape shape)
            => $"{shape.Stroke}:{shape.StrokeThickness:0.###}";

        internal bool IsTrue(bool item) => item;

        internal bool IsTriangleStyle(LayoutStyleOption item)
            => item.Id == "Triangle";

        internal bool IsProjectedBasicStyle(LayoutStyleOption item)
            => item.Id == "ProjectedBasic";

        internal bool IsNorthElement(LayoutElementV2 item) => item.Id == "north";
    }
    private sealed class UniqueValueLabelScope
    {
        public UniqueValueRendererDefinition renderer;

        /// <summary>
        /// renderer must be set first, because the fallback reads its FieldSeparator. A blank or
        /// whitespace Label is replaced by the joined values with nulls shown as the placeholder
        /// text. For example, values ["A", null] and separator "," give "A,&lt;空值&gt;".
        /// </summary>
        internal (string Label, SymbolDefinition Symbol) ToLabelAndSymbol(UniqueValueItem item)
            => (string.IsNullOrWhiteSpace(item.Label)
                    ? string.Join(renderer.FieldSeparator, item.Values.Select(value => value ?? "<空值>"))
                    : item.Label,
                item.Symbol);
    }
    private sealed class ElementGroupKeyFilter
    {
        public string key;

        /// <summary>
        /// Ordinal and case-sensitive, so "North" does not match a group holding "north".
        /// </summary>
        internal bool GroupContainsKey(LayoutElementGroupV2 item)
            => item.ElementIds.Contains(key, StringComparer.Ordinal);
    }
    private sealed class AnchorComboFilter
    {
        public LayoutElementV2 v2Element;

        /// <summary>
        /// The Tag is turned into a string before comparing. An item with a null Tag matches only
        /// when Anchor is also null, since string.Equals treats two nulls as equal.
        /// </summary>
        internal bool MatchesAnchor(ComboBoxItem item)
            => string.Equals(item.Tag?.ToString(), v2Element.Transform.Anchor, StringComparison.Ordinal);
    }
    private sealed class MapComboFilter
    {
        public LayoutMapPropertiesV2 map;

        /// <summary>
        /// The same null and ordinal rule applies to the fit, clip shape and scale mode selectors
        /// below.
        /// </summary>
        internal bool MatchesFit(ComboBoxItem item)
            => string.Equals(item.Tag?.ToString(), map.Fit, StringComparison.Ordinal);

        internal bool MatchesClipShape(ComboBoxItem item)
            => string.Equals(item.Tag?.ToString(), map.ClipShape, StringComparison.Ordinal);

        internal bool MatchesScaleMode(ComboBoxItem item)
            => string.Equals(item.Tag?.ToString(), map.ScaleMode, StringComparison.Ordinal);
    }
    private sealed class TextSourceLayerFilter
    {
        public LayoutTextPropertiesV2 text;

        /// <summary>
        /// Both the source reference id and the stable layer id must match. A layer that shares
        /// only one of them is rejected.
        /// </summary>
        internal bool MatchesSourceLayer(LayoutMapLayerReferenceV1 item)
            => string.Equals(item.SourceReferenceId, text.SourceReferenceId, StringComparison.Ordinal)
               && string.Equals(item.StableLayerId, text.SourceStableLayerId, StringComparison.Ordinal);
    }
    private sealed class MarkerIdFilter
    {
        public string markerId;

        internal bool IsMarkerElement(LayoutElementV2 item) => item.Id == markerId;
        internal bool IsMarkerElement2(LayoutElementV2 item) => item.Id == markerId;
        internal bool IsMarkerElement3(LayoutElementV2 item) => item.Id == markerId;
    }
    private sealed class DashArrayFilter
    {
        public Shape lineShape;

        /// <summary>
        /// Compares the value at position index against the shape's dash array at the same
        /// position, within 0.001. An index past the end of StrokeDashArray throws.
        /// </summary>
        internal bool MatchesDashAt(double value, int index)
            => Math.Abs(lineShape.StrokeDashArray[index] - value) < 0.001;
    }
    private sealed class LayoutSmokeState
    {
        public string secondTextId;
        public int layoutNameRequestCount;
        public LayoutPageControl control;
        public string lockedMapFit;

        /// <summary>
        /// Matches only the row for secondTextId, and only while that row is hidden.
        /// </summary>
        internal bool IsHiddenSecondTextRow(LayoutLayerListItem item)
            => item.Key == secondTextId && !item.IsVisible;

        /// <summary>
        /// Counts each call and returns the same fixed name whatever currentName holds, so the
        /// caller can check how often a name was requested.
        /// </summary>
        internal string RequestLayoutName(string currentName)
        {
            layoutNameRequestCount++;
            return "验收布局";
        }

        internal bool IsNotLockedMapFit(ComboBoxItem item)
            => item.Tag?.ToString() != lockedMapFit;

        /// <summary>
        /// A missing title element counts as width 0, so it throws just as a title narrower than
        /// 100 mm does. stage names the checkpoint in the message.
        /// </summary>
        internal void EnsureTitleWidth(string stage)
        {
            var titleWidth = control.FindV2Element("title")?.BoundsMm.Width ?? 0;
            if (titleWidth < 100)
            {
                throw new InvalidOperationException($"layout smoke title width collapsed at {stage}: {titleWidth:0.###} mm.");
            }
        }
    }
    private sealed class LayoutSwitchSmokeState
    {
        public int requestCount;
        public bool switchProgressVisibleAtRequest;
        public bool previousFrameHeldDuringSwitch;
        public BitmapSource snapshotBeforeSwitch;
        public string requestedPath;
        public int carriedLayerCount;
        public string carriedStableId;
        public int carriedSymbologyLength;
        public bool symbologySnapshotCarried;
        public WriteableBitmap incompleteRuntimeSnapshot;
        public int promptCount;
        public LayoutRecordInfoV1 foreignRecord;
        public LayoutPageControl.LayoutSmokeState smokeState;

        /// <summary>
        /// Records what the control showed when the request arrived and what the request carried.
        /// carriedSymbologyLength is -1 when there are no layers, which keeps that case apart from
        /// an empty string (0). The handler then marks the restore incomplete and answers true at
        /// once.
        /// </summary>
        internal Task<bool> RecordSceneSwitchRequest(LayoutSceneSwitchRequestedEventArgs args)
        {
            requestCount++;
            switchProgressVisibleAtRequest = smokeState.control.LayoutRecordSwitchProgressVisibleForSmoke;
            previousFrameHeldDuringSwitch = ReferenceEquals(smokeState.control.LayoutMapImage.Source, snapshotBeforeSwitch);
            requestedPath = args.PrimarySourcePath;
            carriedLayerCount = args.Layers.Count;
            carriedStableId = args.Layers.FirstOrDefault()?.StableLayerId ?? string.Empty;
            carriedSymbologyLength = args.Layers.FirstOrDefault()?.SymbologyJsonBase64.Length ?? -1;
            symbologySnapshotCarried = args.Layers.Count == 1
                                      && args.Layers[0].StableLayerId == "smoke-layer"
                                      && !string.IsNullOrWhiteSpace(args.Layers[0].SymbologyJsonBase64);
            args.RestoredRuntimeSnapshot = incompleteRuntimeSnapshot;
            args.IsIncompleteRestore = true;
            return Task.FromResult(true);
        }

        internal MessageBoxResult AnswerSwitchPrompt()
        {
            // The first call returns No and every later call returns Yes: call 1 gives No, call 2
            // gives Yes.
            return ++promptCount == 1 ? MessageBoxResult.No : MessageBoxResult.Yes;
        }

        internal bool IsForeignRecordOnRejectedAttempt(LayoutRecordListItem item)
            => item.Record?.LayoutId == foreignRecord.LayoutId;

        internal bool IsForeignRecordOnAcceptedAttempt(LayoutRecordListItem item)
            => item.Record?.LayoutId == foreignRecord.LayoutId;
    }
#endif
}

/// <summary>
/// Either timing may be null, so a telemetry value can be recorded for a generation before both
/// times are known.
/// </summary>
internal readonly record struct LayoutSceneRefreshTelemetry(
    int Generation,
    LayoutSceneRefreshState State,
    double? ProvisionalMilliseconds,
    double? CommitMilliseconds,
    bool ProgressVisible);

/// <summary>
/// CancellationToken defaults to none, so a request built without a token cannot be cancelled.
/// </summary>
internal readonly record struct LayoutExportMapSnapshotRequest(
    int PixelWidth,
    int PixelHeight,
    BitmapSource? ExpectedSnapshot,
    CancellationToken CancellationToken = default);
