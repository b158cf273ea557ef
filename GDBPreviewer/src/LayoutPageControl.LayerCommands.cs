/*
 * Carries out the layer-editing commands of the layout page: adding text, marker and shape
 * elements, removing elements, grouping and ungrouping, moving a selection to either end, sorting
 * or reversing the list, and toggling visibility. _documentV2 holds the element list and groups.
 * After each edit, _document is rebuilt from it with LayoutDocumentV2Migration.ToV1.
 * AddCustomElement is the exception: it edits _document first and merges that into _documentV2.
 * Reordering works on visualOrder, the reverse of _documentV2.Elements, and reverses back before
 * calling ReorderV2Elements. Grouped elements move as one block, so selections are widened to
 * whole groups first, and most commands then refresh the views and call SaveDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    /// <summary>
    /// Builds a new text or marker element centred on the page canvas and selects it. Any kind
    /// other than exactly "Marker" (ordinal comparison) produces a text element.
    /// </summary>
    private void AddCustomElement(string kind)
    {
        var isMarker = string.Equals(kind, "Marker", StringComparison.Ordinal);
        var key = $"custom-{Guid.NewGuid():N}";
        var typeName = isMarker ? "标记" : "文字";
        // Picks the lowest free number among custom element names: if "<type> 1" and "<type> 2"
        // exist, the new one is "<type> 3".
        var index = 1;
        var existing = _document.CustomElements.Select(item => item.Name).ToHashSet(StringComparer.CurrentCulture);
        while (existing.Contains($"{typeName} {index}")) index++;
        // The box is 260×72 for text and 72×72 for a marker. Centring on an 800-wide canvas gives
        // X = (800 − 260) / 2 = 270, and Math.Max keeps it at 0 when the canvas is narrower than
        // the box.
        var maxWidth = isMarker ? 72 : 260;
        var maxHeight = isMarker ? 72 : 72;
        var element = new LayoutCustomElementV1
        {
            Id = key,
            Kind = isMarker ? "Marker" : "Text",
            Name = $"{typeName} {index}",
            Text = isMarker ? string.Empty : "文字",
            FontSize = 24,
            Color = isMarker ? "#2F80ED" : "#101828",
            MarkerShape = "Circle",
            MarkerSize = 36,
            Bounds = new LayoutElementBoundsV1
            {
                X = Math.Max(0, (LayoutPageCanvas.Width - maxWidth) / 2),
                Y = Math.Max(0, (LayoutPageCanvas.Height - maxHeight) / 2),
                Width = maxWidth,
                Height = maxHeight
            }
        };
        _document.CustomElements.Add(element);
        // The remove-then-add keeps the key in ElementOrder exactly once, at its end.
        _document.ElementOrder.Remove(key);
        _document.ElementOrder.Add(key);
        // The edit is made on the V1 document, so it is merged into _documentV2 and V1 is then
        // regenerated from the merged result. This keeps both models in step.
        _documentV2 = LayoutDocumentV2Migration.MergeLegacyEdits(_documentV2, _document, false);
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshCustomElementViews();
        ApplyElementOrder();
        _selectedLayoutLayerKeys.Clear(); _selectedLayoutLayerKeys.Add(key); _selectedElement = GetElement(key);
        RefreshLayersPanel(); UpdateSelectionAdorner(); RefreshElementProperties(); SaveDocument("已自动保存");
    }

    /// <summary>
    /// Adds a drawn shape straight to _documentV2. Bounds arrive in DIPs and are stored in
    /// millimetres, and the points are stored as fractions of the bounds.
    /// </summary>
    private void AddShapeElement(string shapeType, Rect boundsDip, IReadOnlyList<Point> pointsDip)
    {
        var key = $"shape-{Guid.NewGuid():N}";
        var label = shapeType switch { "Line" => "线段", "Arrow" => "箭头", "Polygon" => "多边形", _ => "矩形" };
        // Unlike custom text and markers, shape names are checked against every V2 element name.
        var existing = _documentV2.Elements.Select(item => item.Name).ToHashSet(StringComparer.CurrentCulture);
        var index = 1;
        while (existing.Contains($"{label} {index}")) index++;
        var (widthMm, heightMm, widthDip, heightDip) = LayoutDocumentV2Migration.GetPageMetrics(_documentV2.Page.Size, _documentV2.Page.Orientation);
        var element = new LayoutElementV2
        {
            Id = key,
            Kind = "Shape",
            Name = $"{label} {index}",
            BoundsMm = new LayoutBoundsMmV2
            {
                X = boundsDip.X * widthMm / widthDip,
                Y = boundsDip.Y * heightMm / heightDip,
                Width = Math.Max(0.1, boundsDip.Width * widthMm / widthDip),
                Height = Math.Max(0.1, boundsDip.Height * heightMm / heightDip)
            },
            Shape = new LayoutShapePropertiesV2
            {
                ShapeType = shapeType,
                Points = pointsDip.Select(point => new LayoutShapePointV2
                {
                    X = boundsDip.Width <= 0 ? 0 : Math.Clamp((point.X - boundsDip.X) / boundsDip.Width, 0, 1),
                    Y = boundsDip.Height <= 0 ? 0 : Math.Clamp((point.Y - boundsDip.Y) / boundsDip.Height, 0, 1)
                }).ToList()
            }
        };
        // Appending puts the shape at the end of Elements, which is the first entry of
        // visualOrder.
        _documentV2.Elements.Add(element);
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshCustomElementViews();
        ApplyElementOrder();
        _selectedLayoutLayerKeys.Clear(); _selectedLayoutLayerKeys.Add(key); _primarySelectedLayoutLayerKey = key;
        _selectedElement = GetElement(key);
        RefreshLayersPanel(); UpdateSelectionAdorner(); RefreshElementProperties(); SaveDocument("已自动保存");
    }

    /// <summary>
    /// Returns without change when CanMutateElement rejects the key. This method does no panel
    /// refresh, selection update or save itself.
    /// </summary>
    private void RemoveCustomElement(string key)
    {
        if (!CanMutateElement(key)) return;
        if (_customElementViews.Remove(key, out var view)) LayoutPageCanvas.Children.Remove(view);
        _documentV2.Elements.RemoveAll(item => item.Id == key);
        foreach (var group in _documentV2.Groups) group.ElementIds.RemoveAll(id => id == key);
        // A group left with fewer than two members is dissolved: removing one element from a
        // two-member group drops the group.
        _documentV2.Groups.RemoveAll(group => group.ElementIds.Count < 2);
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
    }

    /// <summary>
    /// Opens a menu under the sort button offering name ascending, name descending and reverse. All
    /// three act on whole layer blocks.
    /// </summary>
    private void SortLayoutLayers_Click(object sender, RoutedEventArgs e)
    {
        var menu = CreateLayoutMenu();
        var az = CreateLayoutMenuItem("名称升序", "A↑");
        az.Click += (_, _) => SortLayoutLayerBlocks(false);
        var za = CreateLayoutMenuItem("名称降序", "Z↓");
        za.Click += (_, _) => SortLayoutLayerBlocks(true);
        var reverse = CreateLayoutMenuItem("反转顺序", "⇅");
        reverse.Click += (_, _) => ReorderVisibleLayerBlocks(true);
        menu.Items.Add(az);
        menu.Items.Add(za);
        menu.Items.Add(UiKit.MenuSeparator());
        menu.Items.Add(reverse);
        OpenToolbarMenu(menu, BtnSortLayoutLayers);
    }

    private void LayoutLayersList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled stops the context menu from opening when nothing is selected.
        if (_selectedLayoutLayerKeys.Count == 0)
        {
            e.Handled = true;
            return;
        }
        // The menu is rebuilt on every opening so its enabled states match the current selection.
        LayoutLayersList.ContextMenu = BuildLayoutLayerContextMenu();
    }

    private ContextMenu BuildLayoutLayerContextMenu()
    {
        var menu = CreateLayoutMenu();
        var group = CreateLayoutMenuItem("创建组", "▰");
        // Counted after widening to whole groups, so selecting one member of a three-member group
        // already enables grouping.
        group.IsEnabled = ExpandSelectionToGroupBlocks(_selectedLayoutLayerKeys).Distinct().Count() >= 2;
        group.Click += (_, _) => GroupSelectedLayoutLayers();
        var ungroup = CreateLayoutMenuItem("解除分组", "▱");
        // Ungroup is enabled if any selected key sits in a V1 group.
        ungroup.IsEnabled = _selectedLayoutLayerKeys.Any(key => FindGroup(key) is not null);
        ungroup.Click += (_, _) => UngroupSelectedLayoutLayers();
        var top = CreateLayoutMenuItem("移到最上层", "⇈");
        top.Click += (_, _) => MoveSelectedLayoutLayers(true);
        var bottom = CreateLayoutMenuItem("移到最下层", "⇊");
        bottom.Click += (_, _) => MoveSelectedLayoutLayers(false);
        var delete = CreateLayoutMenuItem("删除", "×");
        delete.Click += (_, _) => DeleteSelectedLayoutLayers();
        menu.Items.Add(group);
        menu.Items.Add(ungroup);
        menu.Items.Add(new Separator());
        menu.Items.Add(top);
        menu.Items.Add(bottom);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// Merges the widened selection into one new group and makes its members contiguous at the
    /// position of its first member in visualOrder. Groups that any member belonged to are removed
    /// first.
    /// </summary>
    private void GroupSelectedLayoutLayers()
    {
        var membersSet = ExpandSelectionToGroupBlocks(_selectedLayoutLayerKeys).ToHashSet(StringComparer.Ordinal);
        if (membersSet.Count < 2 || !CanMutateElements(membersSet)) return;
        var visualOrder = _documentV2.Elements.Select(item => item.Id).Reverse().ToList();
        var orderedSelection = visualOrder.Where(membersSet.Contains).ToList();
        // The index is taken before the members are removed. Entries ahead of it are not members,
        // so it stays valid: for [A,B,C,D] with {B,D}, index 1 turns [A,C] into [A,B,D,C].
        var insertIndex = visualOrder.FindIndex(membersSet.Contains);
        _documentV2.Groups.RemoveAll(group => group.ElementIds.Any(membersSet.Contains));
        var groupName = NextGroupName();
        _documentV2.Groups.Add(new LayoutElementGroupV2
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = groupName,
            ElementIds = orderedSelection.ToList()
        });
        visualOrder.RemoveAll(membersSet.Contains);
        visualOrder.InsertRange(Math.Max(0, insertIndex), orderedSelection);
        ReorderV2Elements(visualOrder.AsEnumerable().Reverse());
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        _selectedLayoutLayerKeys.Clear();
        foreach (var key in orderedSelection) _selectedLayoutLayerKeys.Add(key);
        // The selection becomes all group members, and the single selected element is cleared.
        _selectedElement = null;
        ApplyElementOrder();
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Drops every group that contains any selected key. Element order and selection are left
    /// unchanged.
    /// </summary>
    private void UngroupSelectedLayoutLayers()
    {
        var selected = _selectedLayoutLayerKeys.ToHashSet(StringComparer.Ordinal);
        if (!CanMutateElements(ExpandSelectionToGroupBlocks(selected))) return;
        _documentV2.Groups.RemoveAll(group => group.ElementIds.Any(selected.Contains));
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Moves the widened selection to the front (toTop) or back of visualOrder and keeps the
    /// members' relative order. For example, [A,B,C,D] with {C} and toTop becomes [C,A,B,D].
    /// </summary>
    private void MoveSelectedLayoutLayers(bool toTop)
    {
        var visualOrder = _documentV2.Elements.Select(item => item.Id).Reverse().ToList();
        var selected = ExpandSelectionToGroupBlocks(_selectedLayoutLayerKeys).ToHashSet(StringComparer.Ordinal);
        if (!CanMutateElements(selected)) return;
        var members = visualOrder.Where(selected.Contains).ToList();
        visualOrder.RemoveAll(selected.Contains);
        if (toTop) visualOrder.InsertRange(0, members);
        else visualOrder.AddRange(members);
        ReorderV2Elements(visualOrder.AsEnumerable().Reverse());
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyElementOrder();
        RefreshLayersPanel();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Every key in ElementOrder must be mutable, because sorting can move every element. OrderBy
    /// is stable, so blocks with equal names keep their current order.
    /// </summary>
    private void SortLayoutLayerBlocks(bool descending)
    {
        if (!CanMutateElements(_document.ElementOrder)) return;
        var blocks = BuildLayerBlocks();
        blocks = descending
            ? blocks.OrderByDescending(BlockDisplayName, StringComparer.CurrentCulture).ToList()
            : blocks.OrderBy(BlockDisplayName, StringComparer.CurrentCulture).ToList();
        ApplyVisibleLayerBlockOrder(blocks);
    }

    private void ReorderVisibleLayerBlocks(bool reverse)
    {
        if (!CanMutateElements(_document.ElementOrder)) return;
        var blocks = BuildLayerBlocks();
        if (reverse) blocks.Reverse();
        ApplyVisibleLayerBlockOrder(blocks);
    }

    /// <summary>
    /// Splits visualOrder into blocks: a lone element, or a whole group emitted where its first
    /// member appears. For [A,G1,B,G2], where G1 and G2 share a group, the result is
    /// [[A],[G1,G2],[B]].
    /// </summary>
    private List<List<string>> BuildLayerBlocks()
    {
        var visualOrder = _documentV2.Elements.Select(item => item.Id).Reverse().ToList();
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        var blocks = new List<List<string>>();
        foreach (var element in visualOrder)
        {
            // Members already emitted with their group are skipped here. Group ids missing from
            // Elements never appear, because blocks are filtered through visualOrder.
            if (!emitted.Add(element)) continue;
            var group = FindGroup(element);
            var block = group is not null
                ? visualOrder.Where(member => group.ElementIds.Contains(member, StringComparer.Ordinal)).ToList()
                : [element];
            foreach (var member in block) emitted.Add(member);
            blocks.Add(block);
        }
        return blocks;
    }

    /// <summary>
    /// Flattens the blocks into visual order and reverses them back into Elements order before
    /// applying.
    /// </summary>
    private void ApplyVisibleLayerBlockOrder(IEnumerable<List<string>> blocks)
    {
        var visual = blocks.SelectMany(block => block).ToList();
        ReorderV2Elements(visual.AsEnumerable().Reverse());
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyElementOrder();
        RefreshLayersPanel();
        SaveDocument("已自动保存");
    }

    private string BlockDisplayName(List<string> block)
    {
        // Every block has at least one key, so block[0] always exists. A grouped block sorts by
        // its group name.
        var group = FindGroup(block[0]);
        return group?.Name ?? GetElementDisplayName(block[0]);
    }

    /// <summary>
    /// Replaces each grouped key with its group's members that have a view, then returns the keys
    /// in reversed ElementOrder. Keys absent from ElementOrder are dropped. The result is lazy and
    /// is re-evaluated on each enumeration.
    /// </summary>
    private IEnumerable<string> ExpandSelectionToGroupBlocks(IEnumerable<string> keys)
    {
        var expanded = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            var group = FindGroup(key);
            if (group is null)
            {
                expanded.Add(key);
                continue;
            }
            foreach (var member in group.ElementIds.Where(id => GetElement(id) is not null)) expanded.Add(member);
        }
        return _document.ElementOrder.AsEnumerable().Reverse().Where(expanded.Contains);
    }

    /// <summary>
    /// Searches the V1 groups and returns the first group containing the key.
    /// </summary>
    private LayoutElementGroupV1? FindGroup(string key)
    {
        return _document.ElementGroups.FirstOrDefault(group => group.ElementIds.Contains(key, StringComparer.Ordinal));
    }

    private LayoutElementGroupV2? FindV2GroupFromHeaderKey(string key)
    {
        // Header keys have the form "group:<id>", and key[6..] strips that six-character prefix,
        // so "group:abc" looks up id "abc".
        if (!key.StartsWith("group:", StringComparison.Ordinal)) return null;
        return _documentV2.Groups.FirstOrDefault(group =>
            string.Equals(group.Id, key[6..], StringComparison.Ordinal));
    }

    /// <summary>
    /// Removes group ids that no longer match an element, dissolves groups left with fewer than two
    /// members, and regenerates V1.
    /// </summary>
    private void RemoveMissingMembersFromGroups()
    {
        var ids = _documentV2.Elements.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var group in _documentV2.Groups)
            group.ElementIds.RemoveAll(key => !ids.Contains(key));
        _documentV2.Groups.RemoveAll(group => group.ElementIds.Count < 2);
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
    }

    /// <summary>
    /// Returns the first unused name in the sequence 组 1, 组 2, and so on, compared ordinally.
    /// </summary>
    private string NextGroupName()
    {
        var index = 1;
        var existing = _documentV2.Groups.Select(group => group.Name).ToHashSet(StringComparer.Ordinal);
        while (existing.Contains($"组 {index}")) index++;
        return $"组 {index}";
    }

    /// <summary>
    /// Walks up the visual tree, starting with child itself. Returns null if no ancestor of type T
    /// is found.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject? current = child;
        while (current is not null)
        {
            if (current is T typed) return typed;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private ContextMenu CreateLayoutMenu()
    {
        var menu = new ContextMenu
        {
            Style = UiKit.ContextMenuStyle(),
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        return menu;
    }

    /// <summary>
    /// The glyph is drawn as a text icon in Segoe UI Symbol, coloured with the TextSecondaryBrush
    /// resource.
    /// </summary>
    private MenuItem CreateLayoutMenuItem(string header, string glyph)
    {
        return new MenuItem
        {
            Style = UiKit.MenuItemStyle(),
            Header = header,
            Icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe UI Symbol"),
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Opens the menu in code below the target, shifted 4 DIPs to the left, so no right-click is
    /// needed.
    /// </summary>
    private static void OpenToolbarMenu(ContextMenu menu, FrameworkElement target)
    {
        menu.PlacementTarget = target;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.HorizontalOffset = -4;
        menu.IsOpen = true;
    }

    private string GetElementIconGlyph(string key)
    {
        // Built-in keys have fixed glyphs, and custom elements get one by kind and shape type.
        // Text, unknown shapes and unknown keys all fall back to "T".
        return key switch
        {
            "map" => "▣",
            "title" => "T",
            "legend" => "☷",
            "scale" => "↔",
            "scale-text" => "1:n",
            "north" => "▲",
            _ => FindCustomElement(key) is { } custom
                ? custom.Kind switch
                {
                    "Marker" => "●",
                    "Shape" => custom.ShapeType switch
                    {
                        "Rectangle" => "□",
                        "Line" => "╱",
                        "Arrow" => "→",
                        "Polygon" => "△",
                        _ => "T"
                    },
                    _ => "T"
                }
                : "T"
        };
    }

    /// <summary>
    /// Writes visibility to the V2 element, then to the matching V1 flag or custom element, and
    /// finally to the view. Collapsed removes the view from layout, not just from sight.
    /// </summary>
    private void SetElementVisible(string key, bool visible)
    {
        var v2 = FindV2Element(key);
        if (v2 is not null) v2.Visible = visible;
        switch (key)
        {
            case "map": _document.ShowMap = visible; break;
            case "title": _document.ShowTitle = visible; break;
            case "legend": _document.ShowLegend = visible; break;
            case "scale": _document.ShowScale = visible; break;
            case "north": _document.ShowNorthArrow = visible; break;
            default:
                if (FindCustomElement(key) is { } element) element.Visible = visible;
                break;
        }
        if (GetElement(key) is { } view) view.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LayoutLayerVisibility_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while _suppressChanges is set. The checkbox Tag must carry the layer key.
        if (_suppressChanges || sender is not CheckBox checkBox || checkBox.Tag is not string key) return;
        if (FindV2GroupFromHeaderKey(key) is { } group)
        {
            // A null (indeterminate) IsChecked counts as hidden. The group flag is set, and then
            // each member's view state is reapplied from the regenerated V1 document.
            group.Visible = checkBox.IsChecked == true;
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            foreach (var memberKey in group.ElementIds) ApplyCommonElementState(memberKey);
        }
        else SetElementVisible(key, checkBox.IsChecked == true);
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        RefreshElementProperties();
        SaveDocument("已自动保存");
        // Marking the routed Click handled stops it from bubbling to ancestor elements.
        e.Handled = true;
    }
}
