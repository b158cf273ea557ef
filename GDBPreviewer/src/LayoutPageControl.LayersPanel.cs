/*
 * Handles the layout page's editing interactions: reframing a shape while one of its nodes is
 * dragged, writing view geometry back into both the page-unit document and the millimetre V2
 * document, and driving the layers list. The V2 element list decides stacking order. Move, reorder
 * and add operations edit it, rebuild the V1 document from it with ToV1, reapply z-indexes,
 * refresh the layers list and auto-save. The layers list shows that order reversed, topmost first,
 * and folds grouped elements under a single header row. _selectedLayoutLayerKeys holds the
 * selection and is kept in sync with the list; _suppressLayerSelectionChange stops programmatic
 * list updates from overwriting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    /// <summary>
    /// Shape points are stored as fractions (0..1) of the view size. This method turns them into
    /// view pixels, moves the dragged node, fits a new bounding box around all nodes, and then
    /// renormalises every point to that box. It also moves and resizes the view and writes the
    /// result to both bounds models.
    /// </summary>
    private void ReframeShapeForDraggedNode(Border view, LayoutElementV2 element, LayoutShapePropertiesV2 shape, int nodeIndex, Point snappedCanvasPoint)
    {
        // Width is NaN when the view is auto-sized, so ActualWidth is used instead. Max(1, …)
        // keeps the later pixel conversion from collapsing to zero.
        var oldWidth = Math.Max(1, double.IsFinite(view.Width) ? view.Width : view.ActualWidth);
        var oldHeight = Math.Max(1, double.IsFinite(view.Height) ? view.Height : view.ActualHeight);
        // For example, in a 100×50 view the normalised point (1, 0.5) becomes (100, 25) in view
        // pixels.
        var points = shape.Points.Select(point => new Point(point.X * oldWidth, point.Y * oldHeight)).ToList();
        // The snapped point is in canvas coordinates, so it is translated into the view's own
        // coordinate space before it replaces the node.
        points[nodeIndex] = LayoutPageCanvas.TranslatePoint(snappedCanvasPoint, view);

        // Lines and arrows get a larger minimum extent, so a nearly horizontal or vertical line
        // still has a box that can be grabbed; other shapes only need 2 px.
        var minimumLength = shape.ShapeType is "Line" or "Arrow" ? 8.0 : 2.0;
        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        ExpandShapeBoundsAxisUnclamped(ref minX, ref maxX, minimumLength);
        ExpandShapeBoundsAxisUnclamped(ref minY, ref maxY, minimumLength);
        // After the expansion both sizes are at least 2, so the divisions below never divide by
        // zero.
        var newWidth = maxX - minX;
        var newHeight = maxY - minY;

        // The anchor is passed through the element transform at both its old and its new size,
        // along with the new box origin. The shift in Canvas.Left/Top makes up for the difference,
        // because the box usually moves and changes size when a node is dragged.
        var anchor = ResolveAnchorPoint(element.Transform.Anchor);
        var oldAnchor = new Point(anchor.X * oldWidth, anchor.Y * oldHeight);
        var newAnchor = new Point(anchor.X * newWidth, anchor.Y * newHeight);
        var transform = CreateElementTransform(element.Transform);
        var oldAnchorTransformed = transform.Transform(oldAnchor);
        var newAnchorTransformed = transform.Transform(newAnchor);
        var originTransformed = transform.Transform(new Point(minX, minY));
        var left = Canvas.GetLeft(view);
        var top = Canvas.GetTop(view);
        var newLeft = left + oldAnchor.X - oldAnchorTransformed.X - newAnchor.X + originTransformed.X + newAnchorTransformed.X;
        var newTop = top + oldAnchor.Y - oldAnchorTransformed.Y - newAnchor.Y + originTransformed.Y + newAnchorTransformed.Y;

        for (var i = 0; i < shape.Points.Count; i++)
        {
            // Clamp keeps rounding error from pushing a node slightly outside the 0..1 range.
            shape.Points[i].X = Math.Clamp((points[i].X - minX) / newWidth, 0, 1);
            shape.Points[i].Y = Math.Clamp((points[i].Y - minY) / newHeight, 0, 1);
        }

        Canvas.SetLeft(view, newLeft);
        Canvas.SetTop(view, newTop);
        view.Width = newWidth;
        view.Height = newHeight;
        // The page-unit bounds and the millimetre bounds are both derived from the final view
        // geometry, so the two documents stay consistent.
        UpdateDocumentBounds(view);
        UpdateV2BoundsFromView(view);
    }

    /// <summary>
    /// Widens a span that is too short to exactly minimumLength, centred on its midpoint. For
    /// example, min 10 and max 14 with a minimum of 8 become 8 and 16. The values are not clamped
    /// to the page, so the box may reach negative coordinates.
    /// </summary>
    private static void ExpandShapeBoundsAxisUnclamped(ref double minimumValue, ref double maximumValue, double minimumLength)
    {
        if (maximumValue - minimumValue >= minimumLength)
        {
            return;
        }

        var center = (minimumValue + maximumValue) / 2;
        minimumValue = center - minimumLength / 2;
        maximumValue = center + minimumLength / 2;
    }

    private void ShapeNodeHandle_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Runs once, when the node drag ends: it removes the snap guides, closes the history
        // transaction, and shows the final geometry in the property panel.
        ClearSnapGuides();
        EndLayoutHistoryTransaction();
        RefreshElementProperties();
    }

    /// <summary>
    /// Maps the view's Tag onto a bounds object. Fixed keys select the built-in elements; any other
    /// key is looked up by Id among the custom elements. A key that matches nothing throws, so
    /// every view passed here must carry a known Tag.
    /// </summary>
    private void UpdateDocumentBounds(FrameworkElement element)
    {
        var key = element.Tag?.ToString() ?? string.Empty;
        LayoutElementBoundsV1? bounds = key switch
        {
            "map" => _document.MapFrame,
            "title" => _document.TitleElement,
            "legend" => _document.LegendElement,
            "scale" => _document.ScaleElement,
            "north" => _document.NorthArrowElement,
            _ => _document.CustomElements.FirstOrDefault(item => item.Id == key)?.Bounds
        };
        if (bounds == null)
        {
            throw new InvalidOperationException("未知布局元素。");
        }

        bounds.X = Canvas.GetLeft(element);
        bounds.Y = Canvas.GetTop(element);
        // Auto-sized views have a NaN Width, so the rendered ActualWidth is stored instead.
        bounds.Width = double.IsFinite(element.Width) ? element.Width : element.ActualWidth;
        bounds.Height = double.IsFinite(element.Height) ? element.Height : element.ActualHeight;
    }

    /// <summary>
    /// Converts canvas pixels to millimetres using the ratio from the page metrics. For example, on
    /// a page 200 mm wide and 800 px wide, a Canvas.Left of 400 becomes X = 100 mm. Unlike
    /// UpdateDocumentBounds, it returns silently when there is no matching V2 element.
    /// </summary>
    private void UpdateV2BoundsFromView(FrameworkElement element)
    {
        var v2Element = FindV2Element(element.Tag?.ToString() ?? string.Empty);
        if (v2Element == null)
        {
            return;
        }

        var (widthMm, heightMm, widthPx, heightPx) = LayoutDocumentV2Migration.GetPageMetrics(_documentV2.Page.Size, _documentV2.Page.Orientation);
        v2Element.BoundsMm.X = Canvas.GetLeft(element) * widthMm / widthPx;
        v2Element.BoundsMm.Y = Canvas.GetTop(element) * heightMm / heightPx;
        v2Element.BoundsMm.Width = (double.IsFinite(element.Width) ? element.Width : element.ActualWidth) * widthMm / widthPx;
        v2Element.BoundsMm.Height = (double.IsFinite(element.Height) ? element.Height : element.ActualHeight) * heightMm / heightPx;
    }

    private void LayoutInspectorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateLayerToolbarState();
    }

    private void UpdateLayerToolbarState()
    {
        // The null checks let this run before the named controls have been created.
        if (LayoutLayerToolbar == null)
        {
            return;
        }

        // The layer toolbar is shown only while the second inspector tab (index 1) is active.
        LayoutLayerToolbar.Visibility = LayoutInspectorTabs.SelectedIndex == 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (BtnAddLayoutLayer != null)
        {
            BtnAddLayoutLayer.IsEnabled = true;
        }

        if (BtnSortLayoutLayers != null)
        {
            // Sorting needs at least two visible elements to have any effect.
            BtnSortLayoutLayers.IsEnabled = _document.ElementOrder.Count(IsElementVisible) > 1;
        }
    }

    /// <summary>
    /// Swaps the element with the neighbour delta positions away in V2 order. A higher index means
    /// higher in the stack, so +1 moves the element up one layer. A move beyond either end does
    /// nothing.
    /// </summary>
    private void MoveElement(string key, int delta)
    {
        if (!CanMutateElement(key))
        {
            return;
        }

        var ids = _documentV2.Elements.Select(item => item.Id).ToList();
        var index = ids.IndexOf(key);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= ids.Count)
        {
            return;
        }

        (ids[index], ids[target]) = (ids[target], ids[index]);
        ReorderV2Elements(ids);
        // V1 is rebuilt from V2 after every reorder so that ElementOrder, which ApplyElementOrder
        // reads, reflects the swap.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyElementOrder();
        RefreshLayersPanel();
        SaveDocument("已自动保存");
    }

    private void ApplyElementOrder()
    {
        for (var i = 0; i < _document.ElementOrder.Count; i++)
        {
            var element = GetElement(_document.ElementOrder[i]);
            if (element != null)
            {
                // Z-indexes start at 10 and follow the order, so the third element gets 12.
                Panel.SetZIndex(element, 10 + i);
            }
        }

        // The selection adorner is placed far above any element z-index so it always draws on top.
        Panel.SetZIndex(SelectionAdorner, 10000);
    }

    private void RefreshLayersPanel()
    {
        // Setting this flag makes LayoutLayersList_SelectionChanged ignore the events raised while
        // the list is repopulated. Without it, clearing SelectedItems would empty
        // _selectedLayoutLayerKeys. The finally block resets the flag even if something throws.
        _suppressLayerSelectionChange = true;
        try
        {
            var items = BuildLayoutLayerItems();
            LayoutLayersList.ItemsSource = items;
            LayoutLayersList.SelectedItems.Clear();
            foreach (var item in items)
            {
                // Group headers are selected when all of their members are selected.
                var selected = item.IsGroupHeader
                    ? FindV2GroupFromHeaderKey(item.Key)?.ElementIds.All(_selectedLayoutLayerKeys.Contains) == true
                    : _selectedLayoutLayerKeys.Contains(item.Key);
                if (selected)
                {
                    LayoutLayersList.SelectedItems.Add(item);
                }
            }
        }
        finally
        {
            _suppressLayerSelectionChange = false;
        }

        UpdateLayerToolbarState();
    }

    /// <summary>
    /// Builds the list rows topmost-first and skips elements marked Deleted. A group's header is
    /// emitted once, just before the first member met in that order, with the key "group:" + group
    /// id. Member rows are indented 16 px. The map row gets false in the sixth argument, which
    /// matches the rule that the map is never deleted.
    /// </summary>
    private LayoutLayerListItem[] BuildLayoutLayerItems()
    {
        var items = new List<LayoutLayerListItem>();
        var emittedGroupIds = new HashSet<string>(StringComparer.Ordinal);
        // Iterate elements in reverse order so the topmost element (highest index) appears first in the list.
        var orderedIds = _documentV2.Elements
            .Where(element => !element.Deleted)
            .Select(element => element.Id)
            .Reverse();
        foreach (var key in orderedIds)
        {
            // An element is matched to the first group that lists it; later groups that also list
            // it are ignored.
            var group = _documentV2.Groups.FirstOrDefault(item => item.ElementIds.Contains(key, StringComparer.Ordinal));
            if (group != null && emittedGroupIds.Add(group.Id))
            {
                items.Add(new LayoutLayerListItem(
                    $"group:{group.Id}",
                    group.Name,
                    "▾",
                    string.Empty,
                    group.Visible,
                    false,
                    true,
                    default));
            }

            items.Add(new LayoutLayerListItem(
                key,
                GetElementDisplayName(key),
                GetElementIconGlyph(key),
                string.Empty,
                IsElementVisible(key),
                !string.Equals(key, "map", StringComparison.Ordinal),
                false,
                group == null ? default : new Thickness(16, 0, 0, 0)));
        }

        return items.ToArray();
    }

    private void LayoutLayersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressLayerSelectionChange)
        {
            return;
        }

        // The selection is rebuilt from scratch on every change. A group header expands to all of
        // its member ids, so selecting a header selects the whole group.
        _selectedLayoutLayerKeys.Clear();
        foreach (var item in LayoutLayersList.SelectedItems.OfType<LayoutLayerListItem>())
        {
            if (item.IsGroupHeader)
            {
                var group = FindV2GroupFromHeaderKey(item.Key);
                if (group != null)
                {
                    foreach (var id in group.ElementIds)
                    {
                        _selectedLayoutLayerKeys.Add(id);
                    }
                }

                continue;
            }

            _selectedLayoutLayerKeys.Add(item.Key);
        }

        // The primary key follows the most recently added row. For a header it is the group's last
        // listed member; if no row was added, for example when rows are only deselected, the
        // previous primary key is kept.
        var added = e.AddedItems.OfType<LayoutLayerListItem>().LastOrDefault();
        if (added != null)
        {
            _primarySelectedLayoutLayerKey = added.IsGroupHeader
                ? FindV2GroupFromHeaderKey(added.Key)?.ElementIds.LastOrDefault()
                : added.Key;
        }

        // A single element to edit exists only when exactly one key is selected; a multi-selection
        // leaves _selectedElement null.
        _selectedElement = _selectedLayoutLayerKeys.Count == 1
            ? GetElement(_selectedLayoutLayerKeys.First())
            : null;

        UpdateSelectionAdorner();
        RefreshElementProperties();
    }

    private void LayoutLayersList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on a row's buttons, such as delete, must not start a drag.
        if (FindVisualAncestor<Button>(e.OriginalSource as DependencyObject) != null)
        {
            _layoutLayerDragArmed = false;
            return;
        }

        _layoutLayerDragStart = e.GetPosition(LayoutLayersList);
        _layoutLayerDragArmed = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) != null;
    }

    private void LayoutLayersList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_layoutLayerDragArmed || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(LayoutLayersList);
        // The drag starts only once the pointer has moved past the system drag threshold on either
        // axis.
        if (Math.Abs(position.X - _layoutLayerDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _layoutLayerDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Disarming before DoDragDrop ensures only one drag starts per button press.
        _layoutLayerDragArmed = false;
        // Groups are dragged as whole blocks, so the payload is expanded to every member of any
        // group that is touched.
        var keys = ExpandSelectionToGroupBlocks(_selectedLayoutLayerKeys).ToArray();
        if (keys.Length == 0)
        {
            return;
        }

        var data = new DataObject("GDBPreviewer.LayoutLayerKeys", keys);
        DragDrop.DoDragDrop(LayoutLayersList, data, DragDropEffects.Move);
    }

    private void LayoutLayersList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent("GDBPreviewer.LayoutLayerKeys")
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void LayoutLayersList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData("GDBPreviewer.LayoutLayerKeys") is not string[] keys || keys.Length == 0)
        {
            return;
        }

        // Dropping on empty space gives a null target, which ReorderLayoutLayers treats as "move
        // to the bottom".
        var target = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as LayoutLayerListItem;
        ReorderLayoutLayers(keys, target?.Key);
        e.Handled = true;
    }

    /// <summary>
    /// Works in display order (topmost first). For example, in [A, B, C, D], dropping D on B
    /// removes D and inserts it at B's index, giving [A, D, B, C]. The moved keys therefore land
    /// just above the target.
    /// </summary>
    private void ReorderLayoutLayers(IEnumerable<string> keys, string? targetKey)
    {
        // displayOrder: [top, ..., bottom]; reverse of v2.Elements
        var displayOrder = _documentV2.Elements.Select(item => item.Id).Reverse().ToList();
        if (targetKey != null)
        {
            // The target can be a group header or a member of a group. Either way the group is
            // first made contiguous at the position of its topmost member. The target then becomes
            // that member, so the dropped block lands above the whole group and never inside it.
            var targetGroup = FindV2GroupFromHeaderKey(targetKey)
                ?? _documentV2.Groups.FirstOrDefault(group => group.ElementIds.Contains(targetKey, StringComparer.Ordinal));
            if (targetGroup != null)
            {
                var members = displayOrder.Where(id => targetGroup.ElementIds.Contains(id, StringComparer.Ordinal)).ToList();
                if (members.Count > 0)
                {
                    var minimum = members.Min(id => displayOrder.IndexOf(id));
                    displayOrder.RemoveAll(id => targetGroup.ElementIds.Contains(id, StringComparer.Ordinal));
                    displayOrder.InsertRange(minimum, members);
                    targetKey = members[0];
                }
            }
        }

        var moving = ExpandSelectionToGroupBlocks(keys).ToHashSet(StringComparer.Ordinal);
        if (!CanMutateElements(moving))
        {
            return;
        }

        var selected = displayOrder.Where(moving.Contains).ToList();
        // Dropping a selection onto itself, or onto a group being moved with it, leaves the order
        // unchanged.
        if (selected.Count == 0 || targetKey != null && moving.Contains(targetKey))
        {
            return;
        }

        displayOrder.RemoveAll(moving.Contains);
        var insertIndex = targetKey == null ? displayOrder.Count : displayOrder.IndexOf(targetKey);
        // A target that is not found in the list falls back to the bottom.
        if (insertIndex < 0)
        {
            insertIndex = displayOrder.Count;
        }

        displayOrder.InsertRange(insertIndex, selected);
        // Display order is reversed back into V2 order, where the last element is topmost.
        ReorderV2Elements(displayOrder.AsEnumerable().Reverse());
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyElementOrder();
        RefreshLayersPanel();
        SaveDocument("已自动保存");
    }

    private void LayoutLayersList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        // Right-clicking an unselected row makes it the only selection, so the context menu acts
        // on that row. Right-clicking inside an existing multi-selection keeps it.
        if (item != null && !item.IsSelected)
        {
            LayoutLayersList.SelectedItems.Clear();
            item.IsSelected = true;
        }
    }

    private void LayoutLayersList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete)
        {
            return;
        }

        DeleteSelectedLayoutLayers();
        e.Handled = true;
    }

    private void DeleteLayoutLayer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        // A delete button on a row outside the current selection deletes just that row; on a
        // selected row it deletes the whole selection.
        if (!_selectedLayoutLayerKeys.Contains(key))
        {
            _selectedLayoutLayerKeys.Clear();
            _selectedLayoutLayerKeys.Add(key);
        }

        DeleteSelectedLayoutLayers();
        e.Handled = true;
    }

    private void DeleteSelectedLayoutLayers()
    {
        var keys = _selectedLayoutLayerKeys.ToArray();
        if (keys.Length == 0)
        {
            return;
        }

        foreach (var key in keys)
        {
            // The map and any element that CanMutateElement rejects are skipped, and the rest of
            // the selection is still processed.
            if (!CanMutateElement(key) || string.Equals(key, "map", StringComparison.Ordinal))
            {
                continue;
            }

            // Custom elements are removed outright. Built-in elements are only marked Deleted and
            // hidden, so the add menu can restore them later.
            if (IsCustomElement(key))
            {
                RemoveCustomElement(key);
            }
            else
            {
                var element = FindV2Element(key);
                if (element != null)
                {
                    element.Deleted = true;
                    element.Visible = false;
                    var view = GetElement(key);
                    if (view != null)
                    {
                        view.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        // Groups are pruned after the deletions so they no longer list elements that are gone.
        RemoveMissingMembersFromGroups();
        _selectedLayoutLayerKeys.Clear();
        _selectedElement = null;

        UpdateSelectionAdorner();
        RefreshElementProperties();
        RefreshLayersPanel();
        SaveDocument("已自动保存");
    }

    private void AddLayoutLayer_Click(object sender, RoutedEventArgs e)
    {
        OpenToolbarMenu(BuildAddLayoutLayerMenu(), BtnAddLayoutLayer);
    }

    private ContextMenu BuildAddLayoutLayerMenu()
    {
        var menu = CreateLayoutMenu();
        var textItem = CreateLayoutMenuItem("文字图层", "T");
        textItem.Click += (_, _) => AddCustomElement("Text");
        var markerItem = CreateLayoutMenuItem("标记图层", "●");
        markerItem.Click += (_, _) => AddCustomElement("Marker");
        menu.Items.Add(textItem);
        menu.Items.Add(markerItem);
        menu.Items.Add(UiKit.MenuSeparator());
        (string Label, string Kind, string Icon)[] shapeTypes =
        {
            ("矩形图层", "Rectangle", "□"),
            ("线段图层", "Line", "╱"),
            ("箭头图层", "Arrow", "→"),
            ("多边形图层", "Polygon", "△")
        };
        foreach (var (label, kind, icon) in shapeTypes)
        {
            var item = CreateLayoutMenuItem(label, icon);
            item.Click += (_, _) => BeginShapeDrawing(kind);
            menu.Items.Add(item);
        }

        // The numeric scale is offered only while no "scale-text" element exists, which matches
        // the guard in AddNumericScaleElement.
        if (FindV2Element("scale-text") == null)
        {
            var item = CreateLayoutMenuItem("数字比例尺", "1:n");
            item.Click += (_, _) => AddNumericScaleElement();
            menu.Items.Add(item);
        }

        // Deleted built-in elements other than the map are listed for restore, in
        // DisplayDefaultOrder order and after a separator.
        var deletedKeys = DisplayDefaultOrder
            .Where(key => key != "map" && FindV2Element(key)?.Deleted == true)
            .ToArray();
        if (deletedKeys.Length > 0)
        {
            menu.Items.Add(UiKit.MenuSeparator());
        }

        foreach (var key in deletedKeys)
        {
            var item = CreateLayoutMenuItem(GetElementDisplayName(key), GetElementIconGlyph(key));
            item.Click += (_, _) =>
            {
                var element = FindV2Element(key);
                if (element == null)
                {
                    return;
                }

                // Restoring clears Deleted, shows the element again and makes it the sole
                // selection before saving.
                element.Deleted = false;
                SetElementVisible(key, true);
                _selectedLayoutLayerKeys.Clear();
                _selectedLayoutLayerKeys.Add(key);
                _selectedElement = GetElement(key);
                RefreshLayersPanel();
                UpdateSelectionAdorner();
                RefreshElementProperties();
                SaveDocument("已自动保存");
            };
            menu.Items.Add(item);
        }

        return menu;
    }

    private void AddNumericScaleElement()
    {
        if (FindV2Element("scale-text") != null)
        {
            return;
        }

        var scale = FindV2Element("scale");
        var pageMetrics = LayoutDocumentV2Migration.GetPageMetrics(_documentV2.Page.Size, _documentV2.Page.Orientation);
        // The text is placed relative to the scale bar's bounds. If there is no scale element, a
        // default 55×8 mm box is used, 15 mm from the left and about 25 mm above the page bottom.
        var bounds = scale?.BoundsMm ?? new LayoutBoundsMmV2
        {
            X = 15,
            Y = Math.Max(15, pageMetrics.OldHeight - 25),
            Width = 55,
            Height = 8
        };
        var style = scale?.ScaleBar?.LabelStyle ?? new LayoutTextPropertiesV2();
        var textElement = new LayoutElementV2
        {
            Id = "scale-text",
            Kind = "Text",
            Name = "数字比例尺",
            Visible = true,
            BoundsMm = new LayoutBoundsMmV2
            {
                X = bounds.X,
                Y = Math.Min(Math.Max(0, pageMetrics.OldHeight - 6), bounds.Y + bounds.Height + 1),
                Width = Math.Max(0.1, bounds.Width),
                Height = 6
            },
            Text = new LayoutTextPropertiesV2
            {
                Content = "1 : —",
                FontFamily = style.FontFamily,
                FontSizePt = style.FontSizePt,
                FontWeight = style.FontWeight,
                Italic = style.Italic,
                Underline = style.Underline,
                Color = style.Color,
                CharacterSpacingPt = style.CharacterSpacingPt,
                LineSpacing = style.LineSpacing,
                HorizontalAlignment = "Center",
                VerticalAlignment = "Center",
                Wrap = false,
                AutoHeight = false,
                MaxLines = 1,
                Overflow = "Clip"
            }
        };
        var scaleIndex = _documentV2.Elements.FindIndex(item => item.Id == "scale");
        // Inserting right after the scale bar places the text one layer above it. Without a scale
        // bar, the text is appended and becomes the topmost element.
        _documentV2.Elements.Insert(scaleIndex < 0 ? _documentV2.Elements.Count : scaleIndex + 1, textElement);
        // After validation, V1 is rebuilt and the custom views are recreated before z-order is
        // applied, so the new view exists when ApplyElementOrder looks for it.
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshCustomElementViews();
        ApplyElementOrder();
        RefreshScaleBar();
        _selectedLayoutLayerKeys.Clear();
        _selectedLayoutLayerKeys.Add(textElement.Id);
        _selectedElement = GetElement(textElement.Id);
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }
}
