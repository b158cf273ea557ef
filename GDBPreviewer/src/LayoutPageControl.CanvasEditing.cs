/*
 * Handles the interactive editing of a layout page canvas: it switches editing controls on or off,
 * drags selected elements, snaps them to guides, and draws line, arrow, rectangle and polygon
 * shapes. An element drag starts on a left press, which records each selected element's start
 * position. Later moves go to the canvas through mouse capture, and each move offsets every
 * element from its recorded start by one clamped and snapped delta. On release, the positions are
 * written back to both document forms and saved. Shape drawing runs through Preview handlers that
 * share `_shapeDrawKind`, `_shapeDrawPoints` and `_shapeDrawHoverPoint`, and it ends through
 * `CancelShapeDrawing`, which resets that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GdbSchemaParser
{
public sealed partial class LayoutPageControl: UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Turns the layout editing controls on or off as a group, and keeps the map-frame controls
    /// usable while a live map frame is active.
    /// </summary>
    private void SetLayoutEditingEnabled(bool enabled)
    {
        PageSizeCombo.IsEnabled = enabled;
        OrientationCombo.IsEnabled = enabled;
        LayoutLayersList.IsEnabled = enabled;
        LayoutLayerToolbar.IsEnabled = enabled;
        // The panel itself stays enabled because `IsEnabled` inherits down the tree, and disabling
        // the panel would also disable `BtnActivateMapView` inside it. Its descendants are
        // switched one by one instead.
        ElementPropertiesPanel.IsEnabled = true;
        foreach (Control descendant in EnumerateLogicalDescendants<Control>(ElementPropertiesPanel))
        {
            // Skips the map view button and every container that holds it, since disabling any of
            // its ancestors would disable the button through inheritance.
            if (descendant != BtnActivateMapView && !IsLogicalAncestorOf(descendant, BtnActivateMapView))
                descendant.IsEnabled = enabled;
        }
        TitleTextBox.IsEnabled = enabled;
        bool hasSource = CanUsePreviewSource(_dataSourcePath);
        bool canChangeExtent = CanMutateElement("map") && !IsMapExtentLocked;
        // While `_mapFrameActive` is true these buttons stay enabled even when editing is off, so
        // the live frame can still be left. Otherwise they need editing on, a usable source and a
        // map extent that may change.
        BtnActivateMapFrame.IsEnabled = _mapFrameActive || (enabled && hasSource && canChangeExtent);
        BtnActivateMapView.IsEnabled = _mapFrameActive || (enabled && hasSource && canChangeExtent);
        BtnSyncCurrentView.IsEnabled = enabled && hasSource && canChangeExtent;
        BtnRelinkLayoutSource.IsEnabled = enabled && _recordManager != null;
        BtnExportPng.IsEnabled = enabled;
        ExportFormatCombo.IsEnabled = enabled;
        ExportDpiCombo.IsEnabled = enabled;
        // The background choice applies only when the export format is "Png" or "Tiff". For any
        // other format it stays disabled even with editing on.
        ExportBackgroundCombo.IsEnabled = enabled && (_documentV2.Export.Format == "Png" || _documentV2.Export.Format == "Tiff");
        ExportJpegQualitySlider.IsEnabled = enabled;
        ExportTiffCompressionCombo.IsEnabled = enabled;
        // Turning off hit testing stops presses from reaching the elements' mouse-down handler, so
        // no selection or drag can start while editing is off.
        LayoutTitleElement.IsHitTestVisible = enabled;
        LayoutLegendElement.IsHitTestVisible = enabled;
        LayoutScaleElement.IsHitTestVisible = enabled;
        LayoutNorthArrowElement.IsHitTestVisible = enabled;
    }

    /// <summary>
    /// Checks the visual tree first with `IsAncestorOf`. It then walks logical parents upward from
    /// `descendant`, so a candidate is also found when only the logical tree links the two.
    /// </summary>
    private static bool IsLogicalAncestorOf(DependencyObject candidate, DependencyObject descendant)
    {
        if (candidate is System.Windows.Media.Visual candidateVisual &&
            candidateVisual.IsAncestorOf(descendant))
        {
            return true;
        }
        for (DependencyObject current = LogicalTreeHelper.GetParent(descendant);
             current != null;
             current = LogicalTreeHelper.GetParent(current))
        {
            if (current == candidate)
                return true;
        }
        return false;
    }
    
    /// <summary>
    /// The placeholder shows only when no live frame is active, no image is loaded and no scene
    /// refresh is pending or rendering. This keeps it hidden while a new image is being produced.
    /// </summary>
    private void UpdateMapEmptyState()
    {
        bool hasImage = LayoutMapImage != null && LayoutMapImage.Source != null;
        // The static image's visibility is left alone while the live frame is active.
        if (!_mapFrameActive && LayoutMapImage != null)
            LayoutMapImage.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
        LayoutMapEmpty.Visibility = _mapFrameActive ? Visibility.Collapsed :
            hasImage ? Visibility.Collapsed :
            _layoutSceneRefreshState is LayoutSceneRefreshState.Pending or LayoutSceneRefreshState.Rendering
                ? Visibility.Collapsed
                : Visibility.Visible;
    }
    
    /// <summary>
    /// Shows the empty-state overlay unless a layout is open and a record is active.
    /// </summary>
    private void UpdateLayoutSurfaceState()
    {
        if (LayoutEmptyState == null)
            return;
        var nextVisibility = _session.HasOpenLayout && _activeRecord != null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Returns early when nothing changed, so `LayoutTargetChanged` fires only on a real
        // visibility change.
        if (LayoutEmptyState.Visibility == nextVisibility)
            return;
        LayoutEmptyState.Visibility = nextVisibility;
        LayoutTargetChanged?.Invoke(this, EventArgs.Empty);
    }
    
    /// <summary>
    /// Starts a selection and drag on a single left click on a layout element's `Border`.
    /// </summary>
    private void LayoutElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that come from a `Thumb` are left to that Thumb, and double clicks are ignored.
        if (sender is not Border border ||
            e.OriginalSource is System.Windows.Controls.Primitives.Thumb || e.ClickCount != 1)
        {
            return;
        }
    
        // While the live map frame is active, presses inside its host pass through to the map
        // instead of selecting or dragging the element.
        if (_mapFrameActive && e.OriginalSource is DependencyObject source &&
            LayoutMapLiveHost.IsAncestorOf(source))
        {
            return;
        }
        string key = border.Tag?.ToString() ?? string.Empty;
        _primarySelectedLayoutLayerKey = key;
        // When the clicked element is already part of a multi-selection, the selection is kept so
        // the whole group drags. Otherwise the click selects just this element.
        if (!_selectedLayoutLayerKeys.Contains(key) || _selectedLayoutLayerKeys.Count <= 1)
            SelectElement(border);
        if (!TryBeginLayoutElementDrag(border, e.GetPosition(LayoutPageCanvas)))
        {
            // The press is marked handled even when the drag is refused, for example for locked
            // elements.
            e.Handled = true;
            return;
        }
        // Capturing on the canvas sends the later moves and the release to the canvas handlers,
        // even when the pointer leaves the element.
        LayoutPageCanvas.CaptureMouse();
        e.Handled = true;
    }
    
    /// <summary>
    /// Returns false when any element in the group-expanded selection may not change, or when none
    /// of its keys resolves to an element.
    /// </summary>
    private bool TryBeginLayoutElementDrag(Border border, Point start)
    {
        string key = border.Tag?.ToString() ?? string.Empty;
        // With an empty selection, only the clicked element's key is dragged.
        HashSet<string> dragKeys = _selectedLayoutLayerKeys.Count > 0
            ? _selectedLayoutLayerKeys
            : new HashSet<string> { key };
        string[] selectionKeys = ExpandSelectionToGroupBlocks(dragKeys).ToArray();
        if (!CanMutateElements(selectionKeys))
            return false;
        _dragElement = border;
        _dragElementStarts.Clear();
        foreach (string selectedKey in selectionKeys)
        {
            FrameworkElement element = GetElement(selectedKey);
            // Start positions are stored per element so that each move applies one total delta
            // from the start, rather than adding up small steps.
            if (element != null)
                _dragElementStarts.Add((element, Canvas.GetLeft(element), Canvas.GetTop(element)));
        }
        _dragStart = start;
        _dragStartX = Canvas.GetLeft(border);
        _dragStartY = Canvas.GetTop(border);
        return _dragElementStarts.Count > 0;
    }
    
    /// <summary>
    /// Moves every dragged element by the same delta, measured from the press point rather than the
    /// previous move.
    /// </summary>
    private void LayoutPageCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_mapFrameActive) return;
        if (_dragElement == null || e.LeftButton != MouseButtonState.Pressed)
            return;
    
        Point pos = e.GetPosition(LayoutPageCanvas);
        if (!TryResolveLayoutDragDelta(
            pos.X - _dragStart.X,
            pos.Y - _dragStart.Y,
            out double deltaX,
            out double deltaY))
        {
            return;
        }

        foreach ((FrameworkElement element, double startLeft, double startTop) in _dragElementStarts)
        {
            Canvas.SetLeft(element, startLeft + deltaX);
            Canvas.SetTop(element, startTop + deltaY);
        }
        UpdateSelectionAdorner();
    }

    /// <summary>
    /// Turns the requested pointer offset into a delta that keeps the selection's overall bounds on
    /// the page. It then snaps that delta unless Ctrl is held, and returns false when the selection
    /// cannot fit at all.
    /// </summary>
    private bool TryResolveLayoutDragDelta(
        double requestedX,
        double requestedY,
        out double deltaX,
        out double deltaY)
    {
        (
            double minX,
            double minY,
            double maxX,
            double maxY,
            _,
            _) = GetUnitBounds(GetSelectedV2Elements());
        (double pageWidthMm, double pageHeightMm, double pageWidthPx, double pageHeightPx) =
            LayoutDocumentV2Migration.GetPageMetrics(
                _documentV2.Page.Size,
                _documentV2.Page.Orientation);
        // Bounds are stored in millimetres and converted to canvas pixels per axis. For example,
        // with a page 200 mm and 800 px wide, minX 10 mm becomes 40 px.
        double minX0 = minX * pageWidthPx / pageWidthMm;
        double maxX0 = maxX * pageWidthPx / pageWidthMm;
        double minY0 = minY * pageHeightPx / pageHeightMm;
        double maxY0 = maxY * pageHeightPx / pageHeightMm;
        // A selection larger than the page leaves an empty range, with a lower limit above the
        // upper one, which `Math.Clamp` would reject with an exception. The move is refused
        // instead.
        if (-minX0 > pageWidthPx - maxX0 || -minY0 > pageHeightPx - maxY0)
        {
            deltaX = 0;
            deltaY = 0;
            return false;
        }
        // For example, with minX0 = 40, maxX0 = 240 and a page width of 800 px, the allowed range
        // is [-40, 560], so a requested -100 becomes -40 and the selection stops at the left edge.
        deltaX = Math.Clamp(requestedX, -minX0, pageWidthPx - maxX0);
        deltaY = Math.Clamp(requestedY, -minY0, pageHeightPx - maxY0);

        // Holding Ctrl moves the selection freely and removes any visible guides.
        bool disableSnap = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (disableSnap)
        {
            ClearSnapGuides();
            return true;
        }

        // The selected elements and their group members move together and are not snap targets.
        HashSet<string> moving = ExpandSelectionToGroupBlocks(_selectedLayoutLayerKeys).ToHashSet(StringComparer.Ordinal);

        // Tries the selection's left edge, centre and right edge against every target, and keeps
        // the single closest adjustment.
        double? snapX = FindBestSnapAdjustment(
            new[] { minX0 + deltaX, (minX0 + maxX0) / 2 + deltaX, maxX0 + deltaX },
            GetSnapTargets(isHorizontal: true, moving),
            out double guideX);
        double? snapY = FindBestSnapAdjustment(
            new[] { minY0 + deltaY, (minY0 + maxY0) / 2 + deltaY, maxY0 + deltaY },
            GetSnapTargets(isHorizontal: false, moving),
            out double guideY);
        if (snapX.HasValue) deltaX += snapX.Value;
        if (snapY.HasValue) deltaY += snapY.Value;
        // Each guide is drawn only on an axis that actually snapped.
        ShowSnapGuides(snapX.HasValue ? guideX : null, snapY.HasValue ? guideY : null);
        return true;
    }
    
    /// <summary>
    /// Ends a drag by writing the final positions into both document models, rebuilding `_document`
    /// from `_documentV2`, and auto-saving with a status message.
    /// </summary>
    private void LayoutPageCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragElement == null)
            return;
    
        foreach ((FrameworkElement element, _, _) in _dragElementStarts)
        {
            UpdateDocumentBounds(element);
            UpdateV2BoundsFromView(element);
        }
        // The V1 document is regenerated from V2 after every element's bounds are updated, so both
        // describe the same positions.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        _dragElement = null;
        _dragElementStarts.Clear();
        LayoutPageCanvas.ReleaseMouseCapture();
        ClearSnapGuides();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }

private void LayoutPageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
{
    // Only a press on the bare canvas, with no element under it, clears the selection.
    if (ReferenceEquals(e.OriginalSource, LayoutPageCanvas))
        SelectElement(null);
}

/// <summary>
/// The Preview handler runs before the element handlers, and marking the event handled keeps
/// element selection and dragging out of the way while a shape is drawn.
/// </summary>
private void LayoutPageCanvas_PreviewMouseDownForShapeDrawing(
    object sender,
    MouseButtonEventArgs e)
{
    if (_shapeDrawKind == null || e.ChangedButton != MouseButton.Left)
        return;
    HandleShapeDrawingMouseDown(
        ResolveSnappedPoint(e.GetPosition(LayoutPageCanvas), excludedIds: null),
        e.ClickCount);
    e.Handled = true;
}

private void LayoutPageCanvas_PreviewMouseMoveForShapeDrawing(
    object sender,
    MouseEventArgs e)
{
    if (_shapeDrawKind == null)
        return;
    _shapeDrawHoverPoint = ResolveSnappedPoint(
        e.GetPosition(LayoutPageCanvas),
        excludedIds: null);
    RefreshShapeDrawPreview();
    e.Handled = true;
}

private void LayoutPageCanvas_PreviewMouseUpForShapeDrawing(
    object sender,
    MouseButtonEventArgs e)
{
    if (_shapeDrawKind == null || e.ChangedButton != MouseButton.Left)
        return;
    // A rectangle is drawn by press and release: the press records the start corner and the
    // release commits the snapped end corner.
    if (_shapeDrawKind == "Rectangle" && _shapeDrawPoints.Count == 1)
    {
        Point end = ResolveSnappedPoint(e.GetPosition(LayoutPageCanvas), excludedIds: null);
        CommitLinearShape(_shapeDrawKind, _shapeDrawPoints[0], end);
    }
    e.Handled = true;
}

/// <summary>
/// Line, arrow and polygon add one node per click and finish on a double click. A rectangle stores
/// its first corner and captures the mouse until the release.
/// </summary>
private void HandleShapeDrawingMouseDown(Point point, int clickCount)
{
    if (_shapeDrawKind is "Line" or "Arrow" or "Polygon")
    {
        AppendDistinctShapeDrawPoint(point, completesDoubleClick: clickCount >= 2);
        if (clickCount >= 2)
        {
            CommitNodeShape();
        }
        else
        {
            RefreshShapeDrawPreview();
        }
        return;
    }
    if (_shapeDrawKind == "Rectangle" && _shapeDrawPoints.Count == 0)
    {
        _shapeDrawPoints.Add(point);
        LayoutPageCanvas.CaptureMouse();
    }
}

/// <summary>
/// Adds a node unless it falls within 0.5 px of the last one.
/// </summary>
private void AppendDistinctShapeDrawPoint(Point point, bool completesDoubleClick)
{
    // The second press of a double click usually lands near the node the first press already
    // added. Within the system drag distance it moves that node instead of adding a
    // near-duplicate.
    if (_shapeDrawPoints.Count > 0 &&
        completesDoubleClick &&
        Math.Abs(point.X - _shapeDrawPoints[^1].X) <= SystemParameters.MinimumHorizontalDragDistance &&
        Math.Abs(point.Y - _shapeDrawPoints[^1].Y) <= SystemParameters.MinimumVerticalDragDistance)
    {
        _shapeDrawPoints[^1] = point;
        _shapeDrawHoverPoint = point;
        return;
    }
    if (_shapeDrawPoints.Count == 0 ||
        (point - _shapeDrawPoints[^1]).Length > 0.5)
    {
        _shapeDrawPoints.Add(point);
    }
    _shapeDrawHoverPoint = point;
}

private void BeginShapeDrawing(string shapeType)
{
    CancelShapeDrawing();
    _shapeDrawKind = shapeType;
    LayoutPageCanvas.Cursor = Cursors.Cross;
    LayoutPageCanvas.Focus();
    SelectElement(null);
}

private void CancelShapeDrawing()
{
    _shapeDrawKind = null;
    _shapeDrawPoints.Clear();
    _shapeDrawHoverPoint = null;
    LayoutPageCanvas.Cursor = Cursors.Arrow;
    LayoutPageCanvas.ReleaseMouseCapture();
    if (_shapeDrawPreview != null)
        LayoutPageCanvas.Children.Remove(_shapeDrawPreview);
    _shapeDrawPreview = null;
    ClearSnapGuides();
}

/// <summary>
/// Commits a two-point shape. A rectangle needs at least 2 px on both axes, and other shapes need a
/// length of at least 2 px.
/// </summary>
private void CommitLinearShape(string shapeType, Point start, Point end)
{
    bool validSize = shapeType == "Rectangle"
        ? Math.Abs(end.X - start.X) >= 2.0 &&
            Math.Abs(end.Y - start.Y) >= 2.0
        : (end - start).Length >= 2.0;
    if (!validSize)
    {
        // A rectangle that is too small ends the drawing. Other kinds keep drawing so more points
        // can be added.
        if (shapeType == "Rectangle")
            CancelShapeDrawing();
        return;
    }
    // Lines and arrows get a minimum box size of 8 px, so a perfectly horizontal or vertical line
    // still gets a usable box on its flat axis.
    double minimum = shapeType is "Line" or "Arrow" ? 8.0 : 2.0;
    AddShapeElement(
        shapeType,
        CreateShapeBounds(new[] { start, end }, minimum),
        new[] { start, end });
    CancelShapeDrawing();
}

private void CommitNodeShape()
{
    if (_shapeDrawKind is not ("Line" or "Arrow" or "Polygon"))
        return;
    // A polygon needs three distinct nodes and a line or arrow needs two. With fewer, drawing
    // carries on and the preview is refreshed.
    int requiredCount = _shapeDrawKind == "Polygon" ? 3 : 2;
    if (_shapeDrawPoints.Count < requiredCount)
    {
        RefreshShapeDrawPreview();
        return;
    }
    // Removes consecutive nodes within 0.5 px of each other before counting again, because
    // duplicates would not add a real vertex.
    List<Point> distinctPoints = _shapeDrawPoints
        .Where((point, index) => index == 0 ||
            (point - _shapeDrawPoints[index - 1]).Length > 0.5)
        .ToList();
    if (distinctPoints.Count < requiredCount)
    {
        RefreshShapeDrawPreview();
        return;
    }
    double minimum = _shapeDrawKind is "Line" or "Arrow" ? 8.0 : 2.0;
    AddShapeElement(_shapeDrawKind, CreateShapeBounds(distinctPoints, minimum), distinctPoints);
    CancelShapeDrawing();
}

/// <summary>
/// Builds the bounding box of the points, widening each axis to the minimum size while staying
/// within the canvas when the canvas size is finite.
/// </summary>
private Rect CreateShapeBounds(IReadOnlyList<Point> points, double minimum = 2.0)
{
    double minX = points.Min(point => point.X);
    double minY = points.Min(point => point.Y);
    double maxX = points.Max(point => point.X);
    double maxY = points.Max(point => point.Y);
    double canvasWidth = double.IsFinite(LayoutPageCanvas.Width) ? LayoutPageCanvas.Width : double.PositiveInfinity;
    double canvasHeight = double.IsFinite(LayoutPageCanvas.Height) ? LayoutPageCanvas.Height : double.PositiveInfinity;
    ExpandShapeBoundsAxis(ref minX, ref maxX, minimum, canvasWidth);
    ExpandShapeBoundsAxis(ref minY, ref maxY, minimum, canvasHeight);
    return new Rect(minX, minY, maxX - minX, maxY - minY);
}

/// <summary>
/// For example, with min 10, max 12 and a minimum length of 8, the centre is 11, giving 7..15. With
/// min = max = 1 the result is -3..5, which is moved to 0..8.
/// </summary>
private static void ExpandShapeBoundsAxis(
    ref double minimumValue,
    ref double maximumValue,
    double minimumLength,
    double limit)
{
    if (maximumValue - minimumValue >= minimumLength)
        return;
    double center = (minimumValue + maximumValue) / 2.0;
    minimumValue = center - minimumLength / 2.0;
    maximumValue = center + minimumLength / 2.0;
    if (minimumValue < 0)
    {
        maximumValue -= minimumValue;
        minimumValue = 0;
    }
    // When the box overruns the limit, it is shifted back to end at the limit. It is then cut at
    // 0, so on a canvas smaller than the minimum the box ends up shorter than the minimum.
    if (double.IsFinite(limit) && maximumValue > limit)
    {
        minimumValue -= maximumValue - limit;
        maximumValue = limit;
        minimumValue = Math.Max(0, minimumValue);
    }
}

/// <summary>
/// Draws the pending shape from the committed nodes plus the hover point, so the next segment
/// follows the pointer.
/// </summary>
private void RefreshShapeDrawPreview()
{
    if (_shapeDrawKind == null || _shapeDrawHoverPoint == null)
        return;
    var points = _shapeDrawPoints.ToList();
    points.Add(_shapeDrawHoverPoint.Value);
    if (points.Count < 2)
        return;
    Rect bounds = CreateShapeBounds(points, _shapeDrawKind is "Line" or "Arrow" ? 8.0 : 2.0);
    // Shape points are stored as fractions of the box, from 0 to 1, and clamped so they stay
    // inside it.
    var shape = new LayoutShapePropertiesV2
    {
        ShapeType = _shapeDrawKind,
        Points = points.Select(point => new LayoutShapePointV2
        {
            X = Math.Clamp((point.X - bounds.X) / bounds.Width, 0, 1),
            Y = Math.Clamp((point.Y - bounds.Y) / bounds.Height, 0, 1)
        }).ToList()
    };
    if (_shapeDrawPreview == null)
    {
        _shapeDrawPreview = new Border
        {
            IsHitTestVisible = false,
            Opacity = 0.8
        };
        // The preview sits just below the snap guides, at `int.MaxValue - 1`, and above all
        // elements, and it never takes hit tests.
        Panel.SetZIndex(_shapeDrawPreview, int.MaxValue - 2);
        LayoutPageCanvas.Children.Add(_shapeDrawPreview);
    }
    _shapeDrawPreview.Child = CreateShapeVisual(shape);
    Canvas.SetLeft(_shapeDrawPreview, bounds.X);
    Canvas.SetTop(_shapeDrawPreview, bounds.Y);
    _shapeDrawPreview.Width = bounds.Width;
    _shapeDrawPreview.Height = bounds.Height;
}

/// <summary>
/// Clamps a drawing point to the canvas, then snaps each axis on its own to the nearest target.
/// Ctrl skips snapping.
/// </summary>
private Point ResolveSnappedPoint(
    Point requested,
    IReadOnlySet<string> excludedIds)
{
    requested.X = Math.Clamp(requested.X, 0, LayoutPageCanvas.Width);
    requested.Y = Math.Clamp(requested.Y, 0, LayoutPageCanvas.Height);
    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
    {
        ClearSnapGuides();
        return requested;
    }
    double? snappedX = FindBestSnapAdjustment(
        new[] { requested.X },
        GetSnapTargets(isHorizontal: true, excludedIds),
        out double guideX);
    double? snappedY = FindBestSnapAdjustment(
        new[] { requested.Y },
        GetSnapTargets(isHorizontal: false, excludedIds),
        out double guideY);
    if (snappedX.HasValue)
        requested.X += snappedX.Value;
    if (snappedY.HasValue)
        requested.Y += snappedY.Value;
    ShowSnapGuides(
        snappedX.HasValue ? guideX : null,
        snappedY.HasValue ? guideY : null);
    return requested;
}

/// <summary>
/// Collects the snap coordinates in canvas pixels for one axis. These are the page edges and
/// centre, then the start, centre and end of each visible element not excluded, plus every rotated
/// vertex of a shape element.
/// </summary>
private List<double> GetSnapTargets(bool isHorizontal, IReadOnlySet<string> excludedIds)
{
    (double pageWidthMm, double pageHeightMm, double pageWidthPx, double pageHeightPx) =
        LayoutDocumentV2Migration.GetPageMetrics(
            _documentV2.Page.Size,
            _documentV2.Page.Orientation);
    double canvasSize = isHorizontal ? LayoutPageCanvas.Width : LayoutPageCanvas.Height;
    var targets = new List<double> { 0, canvasSize / 2, canvasSize };
    foreach (LayoutElementV2 element in _documentV2.Elements)
    {
        if (!element.Visible || element.Deleted)
            continue;
        if (excludedIds != null && excludedIds.Contains(element.Id))
            continue;
        Border border = GetElement(element.Id);
        if (border == null || border.Visibility != Visibility.Visible)
            continue;

        (
            double minX,
            double minY,
            double maxX,
            double maxY) = GetVisualBounds(element);
        double start = isHorizontal
            ? minX * pageWidthPx / pageWidthMm
            : minY * pageHeightPx / pageHeightMm;
        double length = (isHorizontal
            ? maxX * pageWidthPx / pageWidthMm
            : maxY * pageHeightPx / pageHeightMm) - start;
        // Elements with a non-finite or non-positive size on this axis add no targets.
        if (!double.IsFinite(start) || !double.IsFinite(length) || length <= 0)
            continue;
        targets.Add(start);
        targets.Add(start + length / 2);
        targets.Add(start + length);
        List<LayoutShapePointV2> shapePoints = element.Shape?.Points;
        if (shapePoints == null || shapePoints.Count == 0)
            continue;
        // Vertices are rotated about the element's anchor point, so snapping follows the shape as
        // drawn. For example, at 90° a vertex 10 mm right of the anchor lands 10 mm below it.
        Point anchor = ResolveAnchorPoint(element.Transform.Anchor);
        double anchorX = element.BoundsMm.X + anchor.X * element.BoundsMm.Width;
        double anchorY = element.BoundsMm.Y + anchor.Y * element.BoundsMm.Height;
        double radians = element.Transform.RotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        foreach (LayoutShapePointV2 shapePoint in shapePoints)
        {
            double rawX = element.BoundsMm.X + shapePoint.X * element.BoundsMm.Width;
            double rawY = element.BoundsMm.Y + shapePoint.Y * element.BoundsMm.Height;
            double dx = rawX - anchorX;
            double dy = rawY - anchorY;
            double rotatedX = anchorX + dx * cos - dy * sin;
            double rotatedY = anchorY + dx * sin + dy * cos;
            targets.Add(isHorizontal
                ? rotatedX * pageWidthPx / pageWidthMm
                : rotatedY * pageHeightPx / pageHeightMm);
        }
    }
    return targets;
}

/// <summary>
/// Returns the signed offset that moves the closest moving coordinate onto its nearest target, and
/// sets `guide` to that target.
/// </summary>
private static double? FindBestSnapAdjustment(
    IReadOnlyList<double> moving,
    IReadOnlyList<double> targets,
    out double guide)
{
    const double SnapDistance = 7.0;
    double best = SnapDistance;
    double delta = 0;
    guide = 0;
    foreach (double movingValue in moving)
    {
        foreach (double target in targets)
        {
            double distance = target - movingValue;
            // The search starts from 7 px, so only closer pairs are considered, and a later pair
            // wins only when it is strictly closer.
            if (Math.Abs(distance) >= Math.Abs(best))
                continue;
            best = distance;
            delta = distance;
            guide = target;
        }
    }
    // A best match between 6 and 7 px away is found but gives null. For example, a distance of 6.5
    // gives no snap, and a distance of 4 gives +4 or -4.
    return Math.Abs(best) <= 6.0 ? delta : null;
}

/// <summary>
/// Guides are always rebuilt from scratch, so at most one vertical and one horizontal line are
/// shown.
/// </summary>
private void ShowSnapGuides(double? x, double? y)
{
    ClearSnapGuides();
    if (x.HasValue)
        AddSnapGuide(x.Value, 0, x.Value, LayoutPageCanvas.Height);
    if (y.HasValue)
        AddSnapGuide(0, y.Value, LayoutPageCanvas.Width, y.Value);
}

private void AddSnapGuide(double x1, double y1, double x2, double y2)
{
    var guide = new Line
    {
        X1 = x1,
        Y1 = y1,
        X2 = x2,
        Y2 = y2,
        Stroke = new SolidColorBrush(Color.FromRgb(0, 99, 209)),
        StrokeThickness = 1,
        StrokeDashArray = new DoubleCollection(new double[] { 4, 3 }),
        IsHitTestVisible = false
    };
    // Guides sit above everything else, including the shape preview, and ignore hit testing so
    // they never block clicks.
    Panel.SetZIndex(guide, int.MaxValue - 1);
    _snapGuides.Add(guide);
    LayoutPageCanvas.Children.Add(guide);
}

private void ClearSnapGuides()
{
    foreach (Line guide in _snapGuides)
        LayoutPageCanvas.Children.Remove(guide);
    _snapGuides.Clear();
}
}

}
