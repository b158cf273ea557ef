/*
 * Supporting members for the WPF print-layout page control: constants, element-lookup helpers and
 * the private nested types used elsewhere in the class. The helpers answer whether a page element
 * exists, whether it is visible, and where its corners fall on the page canvas. The nested types
 * carry a pending asynchronous layout save, list rows for layers, saved layouts and legend
 * choices, undo snapshots with a memory estimate, and a thin editor wrapper over a legend item
 * model.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using UserControl = System.Windows.Controls.UserControl;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl : UserControl
    {
        private static readonly TimeSpan LayoutExportMapTimeout = TimeSpan.FromSeconds(60);
        private static readonly string[] DisplayDefaultOrder = ["scale-text", "north", "scale", "legend", "title", "map"];
        /// <summary>
        /// Presence is checked through GetElement, while visibility is read from the model element
        /// found by FindV2Element, so an id with no model element counts as hidden.
        /// </summary>
        private bool IsCanvasPresent(string id) => GetElement(id) != null;
        private bool IsCanvasVisible(string id) => FindV2Element(id)?.Visible ?? false;
        private IEnumerable<Point> GetCanvasBoundsCorners(FrameworkElement element)
        {
            // An explicit Width or Height wins; when unset it is NaN, so the rendered ActualWidth
            // or ActualHeight is used instead.
            var width = double.IsFinite(element.Width) ? element.Width : element.ActualWidth;
            var height = double.IsFinite(element.Height) ? element.Height : element.ActualHeight;
            // TransformToAncestor includes render transforms and layout offsets, so a rotated
            // element yields a tilted quadrilateral; it throws if LayoutPageCanvas is not an
            // ancestor.
            var transform = element.TransformToAncestor(LayoutPageCanvas);
            // Corners run clockwise from the element's own top-left.
            return
            [
                transform.Transform(new Point(0, 0)),
                transform.Transform(new Point(width, 0)),
                transform.Transform(new Point(width, height)),
                transform.Transform(new Point(0, height)),
            ];
        }

        private sealed class PendingLayoutSaveOperation
        {
            internal int Finalized;

            public PendingLayoutSaveOperation(int generation, string layoutId, bool preserveFirstSaveNaming, int payloadChars, Task writeTask)
            {
                Generation = generation;
                LayoutId = layoutId;
                PreserveFirstSaveNaming = preserveFirstSaveNaming;
                PayloadChars = payloadChars;
                WriteTask = writeTask;
            }

            internal int Generation { get; }
            internal string LayoutId { get; }
            internal bool PreserveFirstSaveNaming { get; }
            internal int PayloadChars { get; }
            internal Task WriteTask { get; }
        }

        private sealed record LayoutLayerListItem(
            string Key,
            string DisplayName,
            string IconGlyph,
            string GroupName,
            bool IsVisible,
            bool CanDelete = true,
            bool IsGroupHeader = false,
            Thickness RowMargin = default);
        private sealed record LayoutRecordListItem(
            LayoutRecordInfoV1 Record,
            string Name,
            string DisplayLabel,
            bool IsCurrentSource,
            bool IsPlaceholder = false,
            string SourceDisplayName = "",
            string SourcePath = "",
            string LastUsedDisplay = "");
        private sealed record LegendAvailableLayerItem(LayoutMapLayerReferenceV1 Layer, string DisplayName)
        {
            /// <summary>
            /// WPF lists and combo boxes without a template show ToString, so the display name
            /// appears directly.
            /// </summary>
            public override string ToString() => DisplayName;
        }
        private sealed record LayoutHistoryState(
            string DocumentJson,
            string[] SelectedElementIds,
            string? PrimaryElementId)
        {
            /// <summary>
            /// Counts two bytes per UTF-16 character, in long arithmetic; for example, a
            /// 10,000-character document, two 4-character ids and a 4-character primary id give
            /// 20,000 + 16 + 8 = 20,024. Object overhead is not included.
            /// </summary>
            internal long EstimatedBytes =>
                (long)DocumentJson.Length * 2L
                + SelectedElementIds.Sum(id => (long)id.Length * 2L)
                + (long)(PrimaryElementId?.Length ?? 0) * 2L;
        }
        private sealed record TitleSourceLayerItem(
            string DisplayName,
            string SourceReferenceId,
            string StableLayerId);

        private sealed partial class LegendItemEditor
        {
            public LegendItemEditor(LayoutLegendItemV2 model)
            {
                Model = model;
            }

            public LayoutLegendItemV2 Model { get; }

            /// <summary>
            /// Reads and writes go straight to the wrapped model, so a change here alters the
            /// legend item itself, not a copy.
            /// </summary>
            public bool Visible
            {
                get => Model.Visible;
                set => Model.Visible = value;
            }
        }
    }
}
