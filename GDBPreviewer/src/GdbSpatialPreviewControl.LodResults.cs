/*
 * Three immutable value records hold the outcome of the map control's built-in smoke checks. Each
 * pairs one Passed verdict with the evidence gathered on the way. The two pick-isolation results
 * keep the object IDs that picks returned for display geometry and for fact geometry, the event
 * counts seen during those picks, and what the selection held at the end. The annotation result
 * keeps cache snapshots taken around two zoom steps, along with the outcome of zooming by a
 * display object and by a fact object. Every value is fixed at construction through init-only
 * properties, and equality compares all of them.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using GDBPreviewer;
using GDBPreviewer.Abstractions.Diagnostics;
using GDBPreviewer.Infrastructure.Native;
using MessageBox = System.Windows.MessageBox;
using WinFormsApplication = System.Windows.Forms.Application;
using WpfApplication = System.Windows.Application;
using FileSystemTreeItem = System.Windows.Controls.TreeViewItem;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfMessageBox = System.Windows.MessageBox;
using System.Runtime.CompilerServices;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl
    {
        /// <summary>
        /// Result of the multipart check. It holds the OIDs picked at the gap from display and fact
        /// geometry, the OIDs picked on each part, the event counts for the gap and part picks, and
        /// the final selection state. As a record struct, its Equals and GetHashCode cover every
        /// property, so any property added here joins equality automatically.
        /// </summary>
        internal readonly record struct LodMultipartPickIsolationSmokeResult : IEquatable<LodMultipartPickIsolationSmokeResult>
        {
            /// <summary>
            /// Each argument is copied to the property of the same name. Several neighbouring
            /// parameters share a type: four long? values, then five ints. A call site that swaps
            /// two of them still compiles, and the value lands in the wrong property.
            /// </summary>
            public LodMultipartPickIsolationSmokeResult(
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
                bool SelectedContainsDisplayOid)
            {
                this.Passed = Passed;
                this.DisplayGapPickOid = DisplayGapPickOid;
                this.FactGapPickOid = FactGapPickOid;
                this.FactPartAPickOid = FactPartAPickOid;
                this.FactPartBPickOid = FactPartBPickOid;
                this.GapFeaturePickedDelta = GapFeaturePickedDelta;
                this.GapSelectionChangedDelta = GapSelectionChangedDelta;
                this.GapSelectedOidCount = GapSelectedOidCount;
                this.PartFeaturePickedDelta = PartFeaturePickedDelta;
                this.PartSelectionChangedDelta = PartSelectionChangedDelta;
                this.LastPickedOid = LastPickedOid;
                this.LastSelectionOidCount = LastSelectionOidCount;
                this.SelectedContainsFactOid = SelectedContainsFactOid;
                this.SelectedContainsDisplayOid = SelectedContainsDisplayOid;
            }

            public bool Passed { get; init; }

            /// <summary>
            /// Nullable, so the record can hold "no ID" as a state apart from every numeric OID,
            /// including zero.
            /// </summary>
            public long? DisplayGapPickOid { get; init; }

            public long? FactGapPickOid { get; init; }

            public long? FactPartAPickOid { get; init; }

            public long? FactPartBPickOid { get; init; }

            /// <summary>
            /// A plain count with no range check. Whatever the check supplies is stored as is, and
            /// judging it is left to whoever reads the result.
            /// </summary>
            public int GapFeaturePickedDelta { get; init; }

            public int GapSelectionChangedDelta { get; init; }

            /// <summary>
            /// GapSelectedOidCount holds the selection size right after the gap pick, while
            /// LastSelectionOidCount holds it at the end of the whole check. The two can differ if
            /// the later part picks change the selection.
            /// </summary>
            public int GapSelectedOidCount { get; init; }

            public int PartFeaturePickedDelta { get; init; }

            public int PartSelectionChangedDelta { get; init; }

            public long? LastPickedOid { get; init; }

            public int LastSelectionOidCount { get; init; }

            /// <summary>
            /// SelectedContainsFactOid and SelectedContainsDisplayOid are independent flags. The
            /// record enforces no relation between them, so both, one or neither may be true.
            /// </summary>
            public bool SelectedContainsFactOid { get; init; }

            public bool SelectedContainsDisplayOid { get; init; }

            /// <summary>
            /// The outputs follow the constructor's parameter order exactly, which is what makes
            /// positional deconstruction such as var (passed, displayGap, ...) = result line up
            /// with construction. Reordering either list without the other silently swaps values of
            /// the same type.
            /// </summary>
            public void Deconstruct(
                out bool Passed,
                out long? DisplayGapPickOid,
                out long? FactGapPickOid,
                out long? FactPartAPickOid,
                out long? FactPartBPickOid,
                out int GapFeaturePickedDelta,
                out int GapSelectionChangedDelta,
                out int GapSelectedOidCount,
                out int PartFeaturePickedDelta,
                out int PartSelectionChangedDelta,
                out long? LastPickedOid,
                out int LastSelectionOidCount,
                out bool SelectedContainsFactOid,
                out bool SelectedContainsDisplayOid)
            {
                Passed = this.Passed;
                DisplayGapPickOid = this.DisplayGapPickOid;
                FactGapPickOid = this.FactGapPickOid;
                FactPartAPickOid = this.FactPartAPickOid;
                FactPartBPickOid = this.FactPartBPickOid;
                GapFeaturePickedDelta = this.GapFeaturePickedDelta;
                GapSelectionChangedDelta = this.GapSelectionChangedDelta;
                GapSelectedOidCount = this.GapSelectedOidCount;
                PartFeaturePickedDelta = this.PartFeaturePickedDelta;
                PartSelectionChangedDelta = this.PartSelectionChangedDelta;
                LastPickedOid = this.LastPickedOid;
                LastSelectionOidCount = this.LastSelectionOidCount;
                SelectedContainsFactOid = this.SelectedContainsFactOid;
                SelectedContainsDisplayOid = this.SelectedContainsDisplayOid;
            }
        }

        /// <summary>
        /// Result of the overlap check. It holds the OIDs picked in the overlap from display and
        /// fact geometry, the OID picked where only the outer feature lies, the event counts for
        /// the overlap pick, and the final selection state. Like the multipart result, its equality
        /// spans every property.
        /// </summary>
        internal readonly record struct LodOverlapPickIsolationSmokeResult : IEquatable<LodOverlapPickIsolationSmokeResult>
        {
            /// <summary>
            /// The order is three long? values, two ints, a long?, an int and two bools. The
            /// Deconstruct below returns values in this same order, and callers that deconstruct by
            /// position rely on that.
            /// </summary>
            public LodOverlapPickIsolationSmokeResult(
                bool Passed,
                long? DisplayOverlapPickOid,
                long? FactOverlapPickOid,
                long? FactOuterOnlyPickOid,
                int OverlapFeaturePickedDelta,
                int OverlapSelectionChangedDelta,
                long? LastPickedOid,
                int LastSelectionOidCount,
                bool SelectedContainsSmallFactOid,
                bool SelectedContainsDisplayOid)
            {
                this.Passed = Passed;
                this.DisplayOverlapPickOid = DisplayOverlapPickOid;
                this.FactOverlapPickOid = FactOverlapPickOid;
                this.FactOuterOnlyPickOid = FactOuterOnlyPickOid;
                this.OverlapFeaturePickedDelta = OverlapFeaturePickedDelta;
                this.OverlapSelectionChangedDelta = OverlapSelectionChangedDelta;
                this.LastPickedOid = LastPickedOid;
                this.LastSelectionOidCount = LastSelectionOidCount;
                this.SelectedContainsSmallFactOid = SelectedContainsSmallFactOid;
                this.SelectedContainsDisplayOid = SelectedContainsDisplayOid;
            }

            public bool Passed { get; init; }

            public long? DisplayOverlapPickOid { get; init; }

            public long? FactOverlapPickOid { get; init; }

            public long? FactOuterOnlyPickOid { get; init; }

            public int OverlapFeaturePickedDelta { get; init; }

            public int OverlapSelectionChangedDelta { get; init; }

            /// <summary>
            /// Nullable for the same reason as the pick OIDs: the final pick may have yielded no
            /// ID, and null keeps that state apart from any real value.
            /// </summary>
            public long? LastPickedOid { get; init; }

            public int LastSelectionOidCount { get; init; }

            /// <summary>
            /// This flag is tied to the small fact feature, where the multipart result's matching
            /// flag covers a single fact OID. Code that reads both result types must use the
            /// matching property name for each.
            /// </summary>
            public bool SelectedContainsSmallFactOid { get; init; }

            public bool SelectedContainsDisplayOid { get; init; }

            /// <summary>
            /// This must stay in step with the constructor above. A positional pattern match
            /// against this record binds values in this order.
            /// </summary>
            public void Deconstruct(
                out bool Passed,
                out long? DisplayOverlapPickOid,
                out long? FactOverlapPickOid,
                out long? FactOuterOnlyPickOid,
                out int OverlapFeaturePickedDelta,
                out int OverlapSelectionChangedDelta,
                out long? LastPickedOid,
                out int LastSelectionOidCount,
                out bool SelectedContainsSmallFactOid,
                out bool SelectedContainsDisplayOid)
            {
                Passed = this.Passed;
                DisplayOverlapPickOid = this.DisplayOverlapPickOid;
                FactOverlapPickOid = this.FactOverlapPickOid;
                FactOuterOnlyPickOid = this.FactOuterOnlyPickOid;
                OverlapFeaturePickedDelta = this.OverlapFeaturePickedDelta;
                OverlapSelectionChangedDelta = this.OverlapSelectionChangedDelta;
                LastPickedOid = this.LastPickedOid;
                LastSelectionOidCount = this.LastSelectionOidCount;
                SelectedContainsSmallFactOid = this.SelectedContainsSmallFactOid;
                SelectedContainsDisplayOid = this.SelectedContainsDisplayOid;
            }
        }

        /// <summary>
        /// Result of the annotation display cache zoom check. It holds three cache snapshots, the
        /// outcome and event counts of a zoom driven by a display object and by a fact object, and
        /// the final selection state. It defines no Deconstruct, so callers read its properties by
        /// name.
        /// </summary>
        internal readonly record struct AnnotationDisplayCacheZoomIsolationSmokeResult : IEquatable<AnnotationDisplayCacheZoomIsolationSmokeResult>
        {
            /// <summary>
            /// The snapshots are stored exactly as given. Nothing here compares or orders them, so
            /// callers must pass Before, AfterFirst and AfterSecond in the order they were taken.
            /// </summary>
            public AnnotationDisplayCacheZoomIsolationSmokeResult(
                bool Passed,
                AnnotationDisplayCacheDebugSnapshot Before,
                AnnotationDisplayCacheDebugSnapshot AfterFirst,
                AnnotationDisplayCacheDebugSnapshot AfterSecond,
                bool DisplayZoomResult,
                int DisplayZoomSelectionChangedDelta,
                int DisplayZoomSelectedOidCount,
                bool FactZoomResult,
                int FactZoomSelectionChangedDelta,
                int LastSelectionOidCount,
                bool SelectedContainsFactOid,
                bool SelectedContainsDisplayOid)
            {
                this.Passed = Passed;
                this.Before = Before;
                this.AfterFirst = AfterFirst;
                this.AfterSecond = AfterSecond;
                this.DisplayZoomResult = DisplayZoomResult;
                this.DisplayZoomSelectionChangedDelta = DisplayZoomSelectionChangedDelta;
                this.DisplayZoomSelectedOidCount = DisplayZoomSelectedOidCount;
                this.FactZoomResult = FactZoomResult;
                this.FactZoomSelectionChangedDelta = FactZoomSelectionChangedDelta;
                this.LastSelectionOidCount = LastSelectionOidCount;
                this.SelectedContainsFactOid = SelectedContainsFactOid;
                this.SelectedContainsDisplayOid = SelectedContainsDisplayOid;
            }

            public bool Passed { get; init; }

            /// <summary>
            /// This record's equality calls the snapshot type's own Equals for all three snapshots.
            /// Two results compare equal only as far as that type's equality reaches.
            /// </summary>
            public AnnotationDisplayCacheDebugSnapshot Before { get; init; }

            public AnnotationDisplayCacheDebugSnapshot AfterFirst { get; init; }

            public AnnotationDisplayCacheDebugSnapshot AfterSecond { get; init; }

            /// <summary>
            /// DisplayZoomResult and FactZoomResult hold only the true or false outcome of each
            /// zoom. The matching selection-change counts are stored separately, so an outcome and
            /// its count can disagree and both stay visible.
            /// </summary>
            public bool DisplayZoomResult { get; init; }

            public int DisplayZoomSelectionChangedDelta { get; init; }

            public int DisplayZoomSelectedOidCount { get; init; }

            public bool FactZoomResult { get; init; }

            public int FactZoomSelectionChangedDelta { get; init; }

            /// <summary>
            /// This is the selection size after both zooms. DisplayZoomSelectedOidCount captures it
            /// after the display zoom alone, so comparing the two shows whether the fact zoom
            /// changed the selection.
            /// </summary>
            public int LastSelectionOidCount { get; init; }

            public bool SelectedContainsFactOid { get; init; }

            /// <summary>
            /// SelectedContainsDisplayOid is stored independently of SelectedContainsFactOid. The
            /// record itself does not stop both from being true.
            /// </summary>
            public bool SelectedContainsDisplayOid { get; init; }
        }
    }
}
