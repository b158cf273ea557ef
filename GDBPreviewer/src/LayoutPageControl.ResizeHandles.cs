/*
 * Resizes the selected page element from drags on its corner and edge thumbs. When the element is
 * unrotated, the moving edges snap to guides. The side opposite the dragged handle stays at the
 * same canvas position even when the element is rotated or flipped. After each step the frame, the
 * V2 bounds and the V1 copy derived from V2 are updated and the document is saved. The selection
 * fields set by SelectElement decide how the selection frame is drawn: around one element, around
 * a group's unit bounds, or around the rotated corners of several elements. Non-rectangular shapes
 * get one thumb per point, and dragging a thumb reshapes the element through the same transform
 * math.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DClipboard = System.Windows.Clipboard;
using WControls = System.Windows.Controls;
using DMessageBox = System.Windows.MessageBox;
using DMouseButton = System.Windows.Input.MouseButton;
using WNzImageSaveDialog = global::Microsoft.Win32.SaveFileDialog;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    /// <summary>
    /// Converts a thumb's drag delta from screen axes into the element's own axes, optionally snaps
    /// the dragged edges, and hands the corrected deltas to ResizeSelectedElement. The thumb's Tag
    /// holds a compass direction such as "NE" or "W", and a missing Tag counts as "SE".
    /// </summary>
    private void SelectionResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Nothing resizes while the map frame is active, when nothing is selected, or when the
        // sender is not a Thumb.
        if (_mapFrameActive || _selectedElement is null || sender is not Thumb thumb)
        {
            return;
        }
        if (!CanMutateElement(_selectedElement.Tag?.ToString() ?? string.Empty)) { return; }
        var direction = thumb.Tag?.ToString() ?? "SE";
        var element = FindV2Element(_selectedElement.Tag?.ToString() ?? string.Empty);
        // Rotating by the negative angle undoes the element's rotation. For a 90° element, a
        // horizontal drag of 10 gives x = 0 and y = -10, so the drag acts along the element's own
        // vertical axis.
        var radians = -(element?.Transform.RotationDegrees ?? 0) * Math.PI / 180.0;
        var x = e.HorizontalChange * Math.Cos(radians) - e.VerticalChange * Math.Sin(radians);
        var y = e.HorizontalChange * Math.Sin(radians) + e.VerticalChange * Math.Cos(radians);
        // A flipped axis runs opposite to the screen, so its component is negated to keep the
        // dragged edge moving with the pointer.
        if (element?.Transform.FlipHorizontal == true) { x = -x; }
        if (element?.Transform.FlipVertical == true) { y = -y; }
        // Snapping applies only without Alt and when the rotation is under 0.01°, because the edge
        // positions below come from the axis-aligned Canvas position and size.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0 && Math.Abs(element?.Transform.RotationDegrees ?? 0) < 0.01)
        {
            var candidateKeys = _selectedLayoutLayerKeys.ToHashSet(StringComparer.Ordinal);
            double? snappedX = null;
            double? snappedY = null;
            // Only the edges under the dragged handle are tested: an E handle tests the right edge
            // and a W handle the left edge. A corner such as "NE" tests one horizontal and one
            // vertical edge, and each hit shifts the delta by the returned adjustment.
            if (direction.Contains('E'))
            {
                var right = Canvas.GetLeft(_selectedElement) + _selectedElement.ActualWidth + x;
                var adjustment = FindBestSnapAdjustment(new[] { right }, GetSnapTargets(true, candidateKeys), out var value);
                if (adjustment is not null) { x += adjustment.Value; snappedX = value; }
            }
            else if (direction.Contains('W'))
            {
                var left = Canvas.GetLeft(_selectedElement) + x;
                var adjustment = FindBestSnapAdjustment(new[] { left }, GetSnapTargets(true, candidateKeys), out var value);
                if (adjustment is not null) { x += adjustment.Value; snappedX = value; }
            }
            if (direction.Contains('S'))
            {
                var bottom = Canvas.GetTop(_selectedElement) + _selectedElement.ActualHeight + y;
                var adjustment = FindBestSnapAdjustment(new[] { bottom }, GetSnapTargets(false, candidateKeys), out var value);
                if (adjustment is not null) { y += adjustment.Value; snappedY = value; }
            }
            else if (direction.Contains('N'))
            {
                var top = Canvas.GetTop(_selectedElement) + y;
                var adjustment = FindBestSnapAdjustment(new[] { top }, GetSnapTargets(false, candidateKeys), out var value);
                if (adjustment is not null) { y += adjustment.Value; snappedY = value; }
            }
            // Either value stays null when that axis found no snap.
            ShowSnapGuides(snappedX, snappedY);
        }
        else
        {
            ClearSnapGuides();
        }
        // An auto-height legend sets its own height, so the vertical drag is dropped while the
        // width still follows the drag.
        if (string.Equals(element?.Id, "legend", StringComparison.Ordinal) && element is not null && element.Legend?.AutoHeight == true) { y = 0; }
        ResizeSelectedElement(direction, x, y);
        e.Handled = true;
    }

    /// <summary>
    /// Opens one history transaction that lasts until DragCompleted, so every DragDelta of a drag
    /// falls inside it.
    /// </summary>
    private void SelectionResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        BeginLayoutHistoryTransaction();
    }

    private void SelectionResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // The drag's snap guides are removed before the transaction closes.
        ClearSnapGuides();
        EndLayoutHistoryTransaction();
    }

    /// <summary>
    /// Resizes the selected element by deltas in its own axes and keeps the side opposite the
    /// dragged handle fixed on the canvas, under rotation, flip and anchor. The size is clamped
    /// between the tag's minimum and the page canvas size, and the aspect ratio can optionally be
    /// locked.
    /// </summary>
    private void ResizeSelectedElement(
        string direction,
        double horizontalChange,
        double verticalChange)
    {
        if (_selectedElement is null)
        {
            return;
        }
        if (!CanMutateElement(_selectedElement.Tag?.ToString() ?? string.Empty)) { return; }

        var left = Canvas.GetLeft(_selectedElement);
        var top = Canvas.GetTop(_selectedElement);
        // An explicit Width/Height is used when finite; NaN, meaning auto-sized, falls back to the
        // rendered size.
        var width = double.IsFinite(_selectedElement.Width)
            ? _selectedElement.Width
            : _selectedElement.ActualWidth;
        var height = double.IsFinite(_selectedElement.Height)
            ? _selectedElement.Height
            : _selectedElement.ActualHeight;
        // A height of zero or less gives a ratio of 1 instead of dividing by it.
        var aspectRatio = height > 0 ? width / height : 1d;
        var (minWidth, minHeight) = GetMinimumElementSize(_selectedElement.Tag?.ToString());

        var element = FindV2Element(_selectedElement.Tag?.ToString() ?? string.Empty);
        var transform = element?.Transform ?? new LayoutTransformV2();
        // The pinned point is the side opposite the handle: a W or N handle pins x = width or y =
        // height, and any other handle pins 0. The point is mapped through the element's transform
        // so it can be held in canvas coordinates.
        var activeX = direction.Contains('W') ? width : 0d;
        var activeY = direction.Contains('N') ? height : 0d;
        var fixedLocal = TransformResizePoint(activeX, activeY, width, height, transform);
        var fixedPoint = new Point(left + fixedLocal.X, top + fixedLocal.Y);
        // The maximum is the canvas size but never below the minimum, so Math.Clamp never gets an
        // inverted range.
        var maxWidth = Math.Max(minWidth, LayoutPageCanvas.Width);
        var maxHeight = Math.Max(minHeight, LayoutPageCanvas.Height);

        // On W and N handles a negative delta grows the element: a W delta of -20 on a 200-wide
        // element asks for 220.
        var requestedWidth = direction.Contains('W')
            ? width - horizontalChange
            : width + horizontalChange;
        var requestedHeight = direction.Contains('N')
            ? height - verticalChange
            : height + verticalChange;
        // With a locked ratio, the larger of the two deltas sets the size and the other side
        // follows. With ratio 2, a 100x40 minimum and an 800x300 canvas, the width range is
        // 100..600 and height = width / 2.
        if (element?.Transform.LockAspectRatio == true && aspectRatio > 0)
        {
            var minAspectWidth = Math.Max(minWidth, minHeight * aspectRatio);
            var maxAspectWidth = Math.Min(maxWidth, maxHeight * aspectRatio);
            // When no width meets both axes' limits at this ratio, the step is ignored so the
            // ratio is never broken.
            if (minAspectWidth > maxAspectWidth)
            {
                return;
            }
            var proportionalWidth = Math.Abs(horizontalChange) >= Math.Abs(verticalChange)
                ? requestedWidth
                : requestedHeight * aspectRatio;
            width = Math.Clamp(proportionalWidth, minAspectWidth, maxAspectWidth);
            height = width / aspectRatio;
        }
        else
        {
            width = Math.Clamp(requestedWidth, minWidth, maxWidth);
            height = Math.Clamp(requestedHeight, minHeight, maxHeight);
        }
        // Finds where the pinned side lies locally at the new size and shifts left/top by the
        // difference. Unrotated, a W drag from width 200 to 220 gives left = (old left + 200) -
        // 220, so the element moves 20 left and its right edge stays put.
        activeX = direction.Contains('W') ? width : 0d;
        activeY = direction.Contains('N') ? height : 0d;
        var movedFixedLocal = TransformResizePoint(activeX, activeY, width, height, transform);
        left = fixedPoint.X - movedFixedLocal.X;
        top = fixedPoint.Y - movedFixedLocal.Y;

        Canvas.SetLeft(_selectedElement, left);
        Canvas.SetTop(_selectedElement, top);
        _selectedElement.Width = width;
        _selectedElement.Height = height;

        UpdateDocumentBounds(_selectedElement);

        var tag = _selectedElement.Tag?.ToString() ?? string.Empty;
        // Update V2 bounds from the view after resize.
        UpdateV2BoundsFromView(_selectedElement);
        // Keep scale bar length in sync with the resized scale bar frame.
        if (tag == "scale")
        {
            // BoundsMm has just been refreshed from the view, so the bar length is the frame width
            // minus padding on both sides and any enabled border on both sides, with a floor of
            // 0.1 mm. For example, 60 mm with padding 2 and border 0.5 gives 55 mm.
            if (element?.ScaleBar is not null)
            {
                var syncBorder = element.Appearance.PaddingMm * 2
                    + (element.Appearance.BorderEnabled ? element.Appearance.BorderWidthMm * 2 : 0);
                element.ScaleBar.TotalLengthMm = Math.Max(0.1, element.BoundsMm.Width - syncBorder);
                RefreshScaleBar();
            }
        }

        // Sync V1 from V2.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        // ToV1 runs both before and after these steps, so V1 matches V2 while they run and again
        // when the document is saved.
        ApplyCommonElementState(tag);
        ApplyTextSpecificState(tag, updateAutoHeight: true);
        // The scale bar and north arrow are refreshed whenever the map frame is resized.
        if (tag == "map")
        {
            RefreshScaleBar();
            RefreshNorthArrow();
        }
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);

        UpdateSelectionAdorner();
        RefreshElementProperties();
        // ResizeSelectedElement runs on every DragDelta, so one drag saves many times.
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Maps a point in the element's local box to where it ends up after the render transform,
    /// which is applied around the anchor pivot. Anchors are fractions of the size, so an anchor of
    /// (0.5, 0.5) on a 200x100 box pivots at (100, 50).
    /// </summary>
    private static Point TransformResizePoint(double localX, double localY, double width, double height, LayoutTransformV2 transform)
    {
        var anchor = ResolveAnchorPoint(transform.Anchor);
        var pivot = new Point(anchor.X * width, anchor.Y * height);
        var transformed = CreateElementTransform(transform).Transform(new Point(localX - pivot.X, localY - pivot.Y));
        return new Point(pivot.X + transformed.X, pivot.Y + transformed.Y);
    }

    /// <summary>
    /// Replaces the selection. Clicking a group member selects every member that still resolves to
    /// an element and sets _selectedElement to null, which hides the resize thumbs. Any other click
    /// selects only that element, and a null argument clears the selection.
    /// </summary>
    private void SelectElement(Border? element)
    {
        _selectedLayoutLayerKeys.Clear();

        // Clicking an element inside a group selects every member of that group.
        var clickedId = element?.Tag?.ToString();
        _primarySelectedLayoutLayerKey = clickedId;
        var group = clickedId is null ? null : FindGroup(clickedId);
        if (group is not null)
        {
            foreach (var memberId in group.ElementIds.Where(id => GetElement(id) is not null || FindV2Element(id) is not null))
            {
                _selectedLayoutLayerKeys.Add(memberId);
            }

            _selectedElement = null;
        }
        else
        {
            _selectedElement = element;
            if (clickedId is not null)
            {
                _selectedLayoutLayerKeys.Add(clickedId);
            }
        }

        UpdateSelectionAdorner();
        RefreshElementProperties();
        RefreshLayersPanel();
    }

    /// <summary>
    /// Gives the minimum frame size per tag in canvas units. Tags starting with "custom-" share one
    /// minimum, and unknown tags get 40x24.
    /// </summary>
    private static (double Width, double Height) GetMinimumElementSize(string? tag)
    {
        if (tag?.StartsWith("custom-", StringComparison.Ordinal) == true)
        {
            return (32, 24);
        }

        return tag switch
        {
            "map" => (180, 140),
            "title" => (100, 32),
            "legend" => (100, 60),
            "scale" => (100, 40),
            "north" => (40, 60),
            _ => (40, 24)
        };
    }

    private void UpdateSelectionAdorner()
    {
        ClearShapeNodeHandles();
        var selectedGroup = GetExactSelectedGroupV2();
        // A hidden group, or one whose members no longer exist, gets no selection frame.
        if (selectedGroup is not null && (!selectedGroup.Visible || !selectedGroup.ElementIds.Any(id => FindV2Element(id) is not null)))
        {
            SelectionAdorner.Visibility = Visibility.Collapsed;
            return;
        }

        var selectedFrameworkElements = _selectedLayoutLayerKeys
            .Select(GetElement)
            .Where(element => element is not null)
            .Cast<FrameworkElement>()
            .ToArray();
        if ((selectedFrameworkElements.Length == 0 && selectedGroup is null) || _mapFrameActive)
        {
            SelectionAdorner.Visibility = Visibility.Collapsed;
            return;
        }

        // Only one directly selected element gets thumbs; selecting a group sets _selectedElement
        // to null, so a group never counts as a single selection.
        var isSingleNonMapSelection = selectedGroup is null && selectedFrameworkElements.Length == 1 && _selectedElement is not null;
        double left;
        double top;
        double right;
        double bottom;
        if (selectedGroup is not null)
        {
            var (unitLeft, unitTop, unitRight, unitBottom, _, _) = GetUnitBounds(selectedGroup.ElementIds.Select(FindV2Element).Where(element => element is not null).Cast<LayoutElementV2>().ToList());
            var (canvasWidth, canvasHeight, mmW, mmH) = LayoutDocumentV2Migration.GetPageMetrics(_documentV2.Page.Size, _documentV2.Page.Orientation);
            // Group unit bounds are scaled to canvas positions by the page metrics, using
            // mmW/canvasWidth horizontally and mmH/canvasHeight vertically.
            left = unitLeft * mmW / canvasWidth;
            top = unitTop * mmH / canvasHeight;
            right = unitRight * mmW / canvasWidth;
            bottom = unitBottom * mmH / canvasHeight;
        }
        else if (isSingleNonMapSelection)
        {
            var frame = selectedFrameworkElements[0];
            left = Canvas.GetLeft(frame);
            top = Canvas.GetTop(frame);
            right = left + (double.IsFinite(frame.Width) ? frame.Width : frame.ActualWidth);
            bottom = top + (double.IsFinite(frame.Height) ? frame.Height : frame.ActualHeight);
        }
        else
        {
            // All four corners of each frame are rotated, so the combined box also covers rotated
            // elements.
            var points = selectedFrameworkElements
                .SelectMany(frame =>
                {
                    var x = Canvas.GetLeft(frame);
                    var y = Canvas.GetTop(frame);
                    var width = double.IsFinite(frame.Width) ? frame.Width : frame.ActualWidth;
                    var height = double.IsFinite(frame.Height) ? frame.Height : frame.ActualHeight;
                    var element = FindV2Element(frame.Tag?.ToString() ?? string.Empty);
                    return new[]
                    {
                        RotatePoint(new Point(x, y), element),
                        RotatePoint(new Point(x + width, y), element),
                        RotatePoint(new Point(x + width, y + height), element),
                        RotatePoint(new Point(x, y + height), element)
                    };
                })
                .ToArray();
            left = points.Min(point => point.X);
            top = points.Min(point => point.Y);
            right = points.Max(point => point.X);
            bottom = points.Max(point => point.Y);
        }

        Canvas.SetLeft(SelectionAdorner, left);
        Canvas.SetTop(SelectionAdorner, top);
        // A size of at least 1 keeps a degenerate box from getting zero or negative dimensions.
        SelectionAdorner.Width = Math.Max(1, right - left);
        SelectionAdorner.Height = Math.Max(1, bottom - top);
        if (isSingleNonMapSelection)
        {
            var tag = _selectedElement?.Tag?.ToString() ?? string.Empty;
            var element = FindV2Element(tag);
            if (element is not null)
            {
                // The frame takes the element's own transform and origin, so it rotates and flips
                // with the element.
                SelectionAdorner.RenderTransformOrigin = ResolveAnchorPoint(element.Transform.Anchor);
                SelectionAdorner.RenderTransform = CreateElementTransform(element.Transform);
            }
            else
            {
                SelectionAdorner.RenderTransformOrigin = new Point(0, 0);
                SelectionAdorner.RenderTransform = Transform.Identity;
            }
        }
        else
        {
            SelectionAdorner.RenderTransformOrigin = new Point(0, 0);
            SelectionAdorner.RenderTransform = Transform.Identity;
        }

        var shape = isSingleNonMapSelection
            ? FindV2Element(_selectedElement?.Tag?.ToString() ?? string.Empty)?.Shape
            : null;
        // Non-rectangular shapes hide the rectangular outline and thumbs, and their point handles
        // take over.
        var hideOutline = shape is not null && shape.ShapeType != "Rectangle";
        SelectionOutline.Visibility = hideOutline ? Visibility.Collapsed : Visibility.Visible;

        foreach (var thumb in SelectionAdorner.Children.OfType<Thumb>())
        {
            thumb.Visibility = isSingleNonMapSelection && !hideOutline ? Visibility.Visible : Visibility.Collapsed;
        }

        SelectionAdorner.Visibility = Visibility.Visible;
        if (isSingleNonMapSelection)
        {
            RefreshShapeNodeHandles();
        }
    }

    /// <summary>
    /// Removes the point handles from the canvas and ends point editing. UpdateSelectionAdorner
    /// calls this first, so the handles are rebuilt on every selection refresh.
    /// </summary>
    private void ClearShapeNodeHandles()
    {
        foreach (var handle in _shapeNodeHandles)
        {
            LayoutPageCanvas.Children.Remove(handle);
        }
        _shapeNodeHandles.Clear();
        _shapeNodeEditingElementId = null;
    }

    private void RefreshShapeNodeHandles()
    {
        var tag = (_selectedElement as FrameworkElement)?.Tag as string;
        if (tag is null) { return; }
        var element = FindV2Element(tag);
        // Locked elements, rectangles and shapes without points get no handles.
        if (element?.Shape is null || element.Shape.ShapeType == "Rectangle" || element.Shape.Points is null || element.Shape.Points.Count == 0 || element.Locked)
        {
            return;
        }

        _shapeNodeEditingElementId = tag;
        var shape = element.Shape;
        for (var index = 0; index < shape.Points.Count; index++)
        {
            // The Tag holds the point index, which the drag handler uses to find the point to
            // move.
            var handle = new Thumb
            {
                Width = 10, Height = 10, Tag = index,
                Cursor = Cursors.SizeAll,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x63, 0xD1)),
                BorderThickness = new Thickness(1.5),
                Focusable = false,
            };
            handle.DragStarted += ShapeNodeHandle_DragStarted;
            handle.DragDelta += ShapeNodeHandle_DragDelta;
            handle.DragCompleted += ShapeNodeHandle_DragCompleted;
            // One below the top Z-index, so the handles sit above page elements.
            Panel.SetZIndex(handle, int.MaxValue - 1);
            _shapeNodeHandles.Add(handle);
            LayoutPageCanvas.Children.Add(handle);
        }
        UpdateShapeNodeHandlePositions();
    }

    /// <summary>
    /// Centers each 10-unit handle on its point. Points are fractions of the frame size, so (0.5,
    /// 0) on a 200x100 frame is local (100, 0) before the transform and the frame's canvas offset
    /// are applied.
    /// </summary>
    private void UpdateShapeNodeHandlePositions()
    {
        if (_shapeNodeEditingElementId is null) { return; }
        var frame = GetElement(_shapeNodeEditingElementId);
        var element = FindV2Element(_shapeNodeEditingElementId);
        if (frame is null || element?.Shape is null) { return; }
        var frameWidth = double.IsFinite(frame.Width) ? frame.Width : frame.ActualWidth;
        var frameHeight = double.IsFinite(frame.Height) ? frame.Height : frame.ActualHeight;
        // Math.Min keeps the loop within both lists if the point and handle counts differ.
        for (var index = 0; index < Math.Min(element.Shape.Points.Count, _shapeNodeHandles.Count); index++)
        {
            var point = element.Shape.Points[index];
            // The frame's RenderTransform already renders rotation/flip, so the node handles overlaid
            // on the canvas must be mapped through that same transform.
            var rotated = TransformResizePoint(point.X * frameWidth, point.Y * frameHeight, frameWidth, frameHeight, element.Transform);
            var absolute = new Point(Canvas.GetLeft(frame) + rotated.X, Canvas.GetTop(frame) + rotated.Y);
            Canvas.SetLeft(_shapeNodeHandles[index], absolute.X - 5);
            Canvas.SetTop(_shapeNodeHandles[index], absolute.Y - 5);
        }
    }

    private void ShapeNodeHandle_DragStarted(object sender, DragStartedEventArgs e)
    {
        BeginLayoutHistoryTransaction();
    }

    /// <summary>
    /// Moves one shape point. The handle center plus the drag delta gives the new canvas position,
    /// which is snapped using a set holding only this element's id and then passed to
    /// ReframeShapeForDraggedNode.
    /// </summary>
    private void ShapeNodeHandle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Thumb thumb || thumb.Tag is not int index || _shapeNodeEditingElementId is null)
        {
            return;
        }
        var frame = GetElement(_shapeNodeEditingElementId);
        var element = FindV2Element(_shapeNodeEditingElementId);
        var shape = element?.Shape;
        // The index is range-checked because the point list can change after the handles are
        // built.
        if (frame is null || shape is null || index < 0 || index >= shape.Points.Count || !CanMutateElement(element!.Id))
        {
            return;
        }

        // Handle overlays the transformed frame in canvas coordinates: convert the dragged position
        // back through the frame's rotation before re-measuring the shape in the local frame.
        var rotatedPoint = new Point(Canvas.GetLeft(thumb) + 5 + e.HorizontalChange, Canvas.GetTop(thumb) + 5 + e.VerticalChange);
        var snapped = ResolveSnappedPoint(rotatedPoint, new HashSet<string>([element.Id], StringComparer.Ordinal));
        ReframeShapeForDraggedNode(frame, element, shape, index, snapped);
        ApplyCustomElementAppearance(FindCustomElement(element.Id), frame);
        // The handles are placed again because reframing can move or resize the frame.
        UpdateShapeNodeHandlePositions();
        // As with resizing, V1 is rebuilt and the document saved on every delta.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        SaveDocument("已自动保存");
    }
}
