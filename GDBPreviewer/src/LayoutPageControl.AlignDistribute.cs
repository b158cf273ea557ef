/*
 * Applies edits made in the multi-selection inspector to page elements, and runs align, distribute
 * and equal-size commands on the current selection. Both paths share the same flow: read the
 * selected LayoutElementV2 objects, change their BoundsMm or flags in _documentV2, validate,
 * rebuild the V1 document, re-apply canvas bounds and state for each element, refresh the adorner
 * and inspector, then autosave. Geometry is always judged on the rotated visual box from
 * GetVisualBounds rather than the raw BoundsMm rectangle. Grouped elements are treated as one
 * rigid unit, so moves never change a group's internal layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using Microsoft.Win32;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using SysIO = System.IO;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl, IComponentConnector, IStyleConnector
{
    private void CommitMultiSelectionProperties(bool refreshInspector = true)
    {
        // Does nothing while inspector updates are suppressed or when fewer than two layers are
        // selected, since the single-element inspector handles that case.
        if (_suppressChanges || _selectedLayoutLayerKeys.Count < 2)
        {
            return;
        }

        List<LayoutElementV2> elements = GetSelectedV2Elements();
        LayoutElementGroupV2? selectedGroup = GetExactSelectedGroupV2();
        if (selectedGroup is not null)
        {
            (double left, double top, double right, double bottom, double width, double height) = GetUnitBounds(elements);
            // Blank or unparsable text keeps the current edge, which gives a zero delta on that
            // axis.
            double positionX = TryParseNumber(MultiXTextBox.Text, out double parsedX) ? parsedX : left;
            double positionY = TryParseNumber(MultiYTextBox.Text, out double parsedY) ? parsedY : top;
            double deltaX = positionX - left;
            double deltaY = positionY - top;
            (double pageWidth, double pageHeight, _, _) = LayoutDocumentV2Migration.GetPageMetrics(_documentV2!.Page.Size, _documentV2.Page.Orientation);
            // A group wider or taller than the page cannot be clamped: Math.Clamp throws when its
            // minimum exceeds its maximum, and -left > pageWidth - right exactly when width >
            // pageWidth. The inspector is reset instead.
            if (width > pageWidth + 0.0001 || height > pageHeight + 0.0001)
            {
                RefreshElementProperties();
                return;
            }

            // Keeps the whole group on the page. With left 10, right 60 and pageWidth 210, a
            // requested X of 180 gives deltaX 170, which is clamped to the range [-10, 150]. The
            // group's right edge then lands at 210.
            double clampedDeltaX = Math.Clamp(deltaX, -left, pageWidth - right);
            double clampedDeltaY = Math.Clamp(deltaY, -top, pageHeight - bottom);
            bool hasLockedMember = selectedGroup.Locked || elements.Any(item => item.Locked);
            // The only edit allowed on a group with a locked group or member is clearing the lock
            // checkbox with no other field changed.
            bool unlockOnly = _multiLockedDirty
                && MultiLockedCheckBox.IsChecked == false
                && !_multiNameDirty
                && !_multiVisibleDirty
                && !_multiOpacityDirty
                && !_multiPositionDirty;
            // Any other edit is rejected by reloading the inspector, which discards the typed
            // values.
            if (hasLockedMember && !unlockOnly)
            {
                RefreshElementProperties();
                return;
            }

            if (_multiPositionDirty)
            {
                // The clamped delta is applied to every member, so the group's rotated union box
                // moves as a whole.
                TranslateUnit(elements, clampedDeltaX, clampedDeltaY);
            }
            if (_multiNameDirty)
            {
                // The text is normalised through NormalizeUiText with a fallback name and a length
                // limit of 80.
                selectedGroup.Name = NormalizeUiText(GroupNameTextBox.Text, "组", 80);
            }
            if (_multiVisibleDirty && MultiVisibleCheckBox.IsChecked is bool visible)
            {
                selectedGroup.Visible = visible;
            }
            if (_multiLockedDirty && MultiLockedCheckBox.IsChecked is bool locked)
            {
                selectedGroup.Locked = locked;
                // Unlocking the group also unlocks each member, while locking it leaves member
                // flags unchanged. A later pure unlock therefore clears both levels.
                if (!locked)
                {
                    foreach (LayoutElementV2 selected in elements)
                    {
                        selected.Locked = false;
                    }
                }
            }
            if (_multiOpacityDirty && TryParseNumber(MultiOpacityTextBox.Text, out double groupOpacity))
            {
                // The inspector shows opacity as a percentage, so 50 becomes 0.5, and values
                // outside 0–100 are clamped to 0 or 1.
                selectedGroup.Opacity = Math.Clamp(groupOpacity / 100d, 0, 1);
            }
        }
        else if (elements.Any(item => item.Locked) &&
                 !(_multiLockedDirty && MultiLockedCheckBox.IsChecked == false && !_multiVisibleDirty && !_multiOpacityDirty))
        {
            // Reached for a plain multi-selection that contains a locked element when the edit is
            // anything other than clearing the lock with visibility and opacity unchanged. The
            // inspector is reloaded so the rejected values disappear.
            RefreshElementProperties();
            return;
        }
        else
        {
            // Only reachable when visibility and opacity are not dirty, so this branch performs a
            // pure unlock of every selected element.
            if (_multiLockedDirty && MultiLockedCheckBox.IsChecked == false && elements.Any(item => item.Locked))
            {
                foreach (LayoutElementV2 selected in elements)
                {
                    selected.Locked = false;
                }
            }
            else
            {
                // No element is locked here, so each dirty field is applied uniformly to all
                // selected elements. Name and position are not applied in this non-group path.
                if (_multiVisibleDirty && MultiVisibleCheckBox.IsChecked is bool visible)
                {
                    foreach (LayoutElementV2 selected in elements)
                    {
                        selected.Visible = visible;
                    }
                }
                if (_multiLockedDirty && MultiLockedCheckBox.IsChecked is bool locked)
                {
                    foreach (LayoutElementV2 selected in elements)
                    {
                        selected.Locked = locked;
                    }
                }
                if (_multiOpacityDirty && TryParseNumber(MultiOpacityTextBox.Text, out double opacity))
                {
                    foreach (LayoutElementV2 selected in elements)
                    {
                        selected.Opacity = Math.Clamp(opacity / 100d, 0, 1);
                    }
                }
            }
        }
        // The V2 document is validated and the V1 form is rebuilt from it before canvas elements
        // are repositioned from their bounds.
        _documentV2!.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        foreach (LayoutElementV2 selected in elements)
        {
            Border? border = GetElement(selected.Id);
            LayoutElementBoundsV1? bounds = GetElementBounds(selected.Id);
            // Elements without a canvas border or bounds entry are skipped rather than treated as
            // errors.
            if (border is not null && bounds is not null)
            {
                ApplyBounds(border, bounds, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            }

            // Common state such as visibility, lock and opacity is re-applied even when no bounds
            // were found.
            ApplyCommonElementState(selected.Id);
        }
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        // Callers pass false when they refresh the inspector themselves, which avoids overwriting
        // text the user is still editing.
        if (refreshInspector)
        {
            RefreshElementProperties();
        }

        // Every successful commit autosaves, while rejected edits return earlier and save nothing.
        SaveDocument("已自动保存");
    }

    private void MultiAlign_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the mode string, and buttons without a string Tag are ignored.
        if (sender is not Button { Tag: string action })
        {
            return;
        }

        ArrangeSelectedElements(action);
    }

    private void MultiArrange_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string action })
        {
            return;
        }

        // Group and Ungroup share the arrange button set but change group membership rather than
        // geometry.
        if (action == "Group")
        {
            GroupSelectedLayoutLayers();
            return;
        }
        if (action == "Ungroup")
        {
            UngroupSelectedLayoutLayers();
            return;
        }

        ArrangeSelectedElements(action);
    }

    private void ArrangeSelectedElements(string mode)
    {
        List<LayoutElementV2> elements = GetSelectedV2Elements();
        // Needs at least two selected elements that CanMutateElements accepts, so a locked element
        // blocks the whole command.
        if (elements.Count < 2 || !CanMutateElements(elements.Select(item => item.Id)))
        {
            return;
        }

        // Members of one group form a single unit, so selecting only one group's members yields
        // one unit and nothing to arrange.
        List<List<LayoutElementV2>> units = BuildSelectedAtomicUnits(elements);
        if (units.Count < 2)
        {
            return;
        }

        (double left, double top, double right, double bottom, double width, double height)[] bounds = units
            .Select(GetUnitBounds)
            .ToArray();
        // These four values form the union box of all units, which is the reference frame for
        // alignment.
        double minX = bounds.Min(item => item.left);
        double minY = bounds.Min(item => item.top);
        double maxX = bounds.Max(item => item.right);
        double maxY = bounds.Max(item => item.bottom);

        switch (mode)
        {
            case "Left":
                foreach (List<LayoutElementV2> unit in units)
                {
                    (double left, _, _, _, _, _) = GetUnitBounds(unit);
                    TranslateUnit(unit, minX - left, 0);
                }

                break;
            case "HCenter":
                foreach (List<LayoutElementV2> unit in units)
                {
                    (double left, _, _, _, double width, _) = GetUnitBounds(unit);
                    // Centres each unit inside the union box. With minX 10 and maxX 110, a unit
                    // with left 10 and width 40 moves by (120 − 40) / 2 − 10 = 30.
                    TranslateUnit(unit, (minX + maxX - width) / 2 - left, 0);
                }

                break;
            case "Right":
                foreach (List<LayoutElementV2> unit in units)
                {
                    (_, _, double right, _, _, _) = GetUnitBounds(unit);
                    TranslateUnit(unit, maxX - right, 0);
                }

                break;
            case "Top":
                foreach (List<LayoutElementV2> unit in units)
                {
                    (_, double top, _, _, _, _) = GetUnitBounds(unit);
                    TranslateUnit(unit, 0, minY - top);
                }

                break;
            case "VCenter":
                foreach (List<LayoutElementV2> unit in units)
                {
                    (_, double top, _, _, _, double height) = GetUnitBounds(unit);
                    TranslateUnit(unit, 0, (minY + maxY - height) / 2 - top);
                }

                break;
            case "Bottom":
                foreach (List<LayoutElementV2> unit in units)
                {
                    (_, _, _, double bottom, _, _) = GetUnitBounds(unit);
                    TranslateUnit(unit, 0, maxY - bottom);
                }

                break;
            case "EqualWidth":
                // Size equalising is refused when any unit is a group, because resizing one member
                // would distort the group.
                if (units.Any(unit => unit.Count != 1))
                {
                    return;
                }

                // The primary selected element sets the size; if it is not among the elements, the
                // first element is used.
                LayoutElementV2 widthReference = ResolvePrimaryElement(elements);
                // Every element is checked before any is changed, so the command applies fully or
                // not at all. The reference also passes its own check.
                if (elements.Any(item => !CanApplyElementSize(item, widthReference.BoundsMm.Width, item.BoundsMm.Height)))
                {
                    return;
                }

                foreach (LayoutElementV2 item in elements.Where(item => !ReferenceEquals(item, widthReference)))
                {
                    // Only Width changes, so X and Y stay put and the element grows or shrinks
                    // from its stored origin.
                    item.BoundsMm.Width = widthReference.BoundsMm.Width;
                }

                break;
            case "EqualHeight":
                if (units.Any(unit => unit.Count != 1))
                {
                    return;
                }

                LayoutElementV2 heightReference = ResolvePrimaryElement(elements);
                if (elements.Any(item => !CanApplyElementSize(item, item.BoundsMm.Width, heightReference.BoundsMm.Height)))
                {
                    return;
                }

                foreach (LayoutElementV2 item in elements.Where(item => !ReferenceEquals(item, heightReference)))
                {
                    item.BoundsMm.Height = heightReference.BoundsMm.Height;
                }

                break;
            case "EqualSize":
                if (units.Any(unit => unit.Count != 1))
                {
                    return;
                }

                LayoutElementV2 sizeReference = ResolvePrimaryElement(elements);
                if (
                    elements.Any(item => !CanApplyElementSize(item, sizeReference.BoundsMm.Width, sizeReference.BoundsMm.Height))
                )
                {
                    return;
                }

                foreach (LayoutElementV2 item in elements.Where(item => !ReferenceEquals(item, sizeReference)))
                {
                    item.BoundsMm.Width = sizeReference.BoundsMm.Width;
                    item.BoundsMm.Height = sizeReference.BoundsMm.Height;
                }

                break;
            case "HDistribute":
                DistributeSelectedUnits(units, true);
                break;
            case "VDistribute":
                DistributeSelectedUnits(units, false);
                break;
            // An unknown mode returns before validation, so nothing is saved.
            default:
                return;
        }

        _documentV2!.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);

        foreach (LayoutElementV2 selected in elements)
        {
            Border? border = GetElement(selected.Id);
            LayoutElementBoundsV1? elementBounds = GetElementBounds(selected.Id);
            if (border is null || elementBounds is null)
            {
                continue;
            }

            ApplyBounds(border, elementBounds, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            ApplyCommonElementState(selected.Id);
        }

        UpdateSelectionAdorner();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }

    private List<List<LayoutElementV2>> BuildSelectedAtomicUnits(List<LayoutElementV2> elements)
    {
        // ToDictionary throws on a duplicate Id, so the selection must hold each element once.
        Dictionary<string, LayoutElementV2> byId = elements.ToDictionary(item => item.Id, StringComparer.Ordinal);
        HashSet<string> assigned = new(StringComparer.Ordinal);
        List<List<LayoutElementV2>> units = [];

        foreach (LayoutElementV2 element in elements)
        {
            // Skips elements already placed in an earlier unit through their group.
            if (!assigned.Add(element.Id))
            {
                continue;
            }

            // Uses the first group that lists the element. Because the element is in byId, the
            // unit built from that group is never empty.
            LayoutElementGroupV2? group = _documentV2!.Groups.FirstOrDefault(item => item.ElementIds.Contains(element.Id, StringComparer.Ordinal));
            if (group is null)
            {
                units.Add([element]);
                continue;
            }

            // Only selected members of the group are included, in the order the group lists them.
            // Units keep the order in which their first member appears in the selection.
            List<LayoutElementV2> unit = group.ElementIds
                .Where(byId.ContainsKey)
                .Select(id => byId[id])
                .ToList();
            foreach (LayoutElementV2 groupElement in unit)
            {
                assigned.Add(groupElement.Id);
            }
            units.Add(unit);
        }

        return units;
    }

    private LayoutElementV2 ResolvePrimaryElement(List<LayoutElementV2> elements)
    {
        return elements.FirstOrDefault(item => string.Equals(item.Id, _primarySelectedLayoutLayerKey, StringComparison.Ordinal))
               ?? elements[0];
    }

    private bool CanApplyElementSize(LayoutElementV2 element, double width, double height)
    {
        (double pageWidth, double pageHeight, double scaleX, double scaleY) = LayoutDocumentV2Migration.GetPageMetrics(_documentV2!.Page.Size, _documentV2.Page.Orientation);
        (double minWidth, double minHeight) = GetMinimumElementSize(element.Id);
        // Converts the minimum from GetMinimumElementSize by pageWidth / scaleX. For example, 20 ×
        // 210 / 840 gives 5.
        double minWidthMm = minWidth * pageWidth / scaleX;
        double minHeightMm = minHeight * pageHeight / scaleY;
        if (width < minWidthMm || height < minHeightMm)
        {
            return false;
        }

        // Auto-height text or legends own their height, so any candidate height differing by more
        // than 0.0001 is refused.
        if ((element.Legend?.AutoHeight == true || element.Text?.AutoHeight == true)
            && Math.Abs(height - element.BoundsMm.Height) > 0.0001)
        {
            return false;
        }

        // With the aspect ratio locked, the width-to-height ratio must not change. A 40×20 box
        // (ratio 2) cannot become 60×20 (ratio 3), which makes EqualWidth fail for the whole
        // selection.
        if (element.Transform.LockAspectRatio
            && element.BoundsMm.Height > 0
            && height > 0
            && Math.Abs(element.BoundsMm.Width / element.BoundsMm.Height - width / height) > 0.0001)
        {
            return false;
        }

        if (element.Marker is not null)
        {
            double symbolRotationRadians = element.Marker.SymbolRotationDegrees * Math.PI / 180;
            // A square symbol of side s rotated by θ needs a box of s(|cos θ| + |sin θ|), plus the
            // outline on both sides. At s = 10, θ = 45° and a 0.5 outline, that is about 14.14 + 1
            // = 15.14.
            double minimumMarkerBoundsSizeMm = element.Marker.SymbolSizeMm
                                                  * (Math.Abs(Math.Cos(symbolRotationRadians)) + Math.Abs(Math.Sin(symbolRotationRadians)))
                                                  + element.Marker.OutlineWidthMm * 2;
            if (width < minimumMarkerBoundsSizeMm || height < minimumMarkerBoundsSizeMm)
            {
                return false;
            }
        }

        if (element.NorthArrow is not null)
        {
            // The same rule is applied to the north arrow, using the rotation from
            // ResolveNorthArrowRotation.
            double rotationRadians = ResolveNorthArrowRotation(element.NorthArrow) * Math.PI / 180;
            double minimumNorthArrowBoundsSizeMm = element.NorthArrow.SymbolSizeMm
                                                 * (Math.Abs(Math.Cos(rotationRadians)) + Math.Abs(Math.Sin(rotationRadians)))
                                                 + element.NorthArrow.OutlineWidthMm * 2;
            if (width < minimumNorthArrowBoundsSizeMm || height < minimumNorthArrowBoundsSizeMm)
            {
                return false;
            }
        }

        (double minX, double minY, double maxX, double maxY) visualBounds = GetVisualBounds(element, width, height);
        // The rotated box at the candidate size, kept at the current X and Y, must stay on the
        // page within a 0.0001 tolerance.
        if (visualBounds.minX < -0.0001
            || visualBounds.minY < -0.0001
            || visualBounds.maxX > pageWidth + 0.0001
            || visualBounds.maxY > pageHeight + 0.0001)
        {
            return false;
        }

        return true;
    }

    private bool TryResolveVisualPagePlacement(LayoutElementV2 element, out double dx, out double dy)
    {
        (double minX, double minY, double maxX, double maxY) = GetVisualBounds(element);
        (double pageWidth, double pageHeight, _, _) = LayoutDocumentV2Migration.GetPageMetrics(_documentV2!.Page.Size, _documentV2.Page.Orientation);
        dx = 0;
        dy = 0;
        // Returns false with zero offsets when the rotated box is larger than the page on either
        // axis, since no shift can fit it.
        if (maxX - minX > pageWidth + 0.0001 || maxY - minY > pageHeight + 0.0001)
        {
            return false;
        }

        // Computes the smallest shift that brings the box inside the page. minX −3 gives dx 3, and
        // maxX 215 on a 210 page gives −5. Both edges cannot overflow once the size check has
        // passed.
        dx = minX < 0
            ? -minX
            : maxX > pageWidth
                ? pageWidth - maxX
                : 0;
        dy = minY < 0
            ? -minY
            : maxY > pageHeight
                ? pageHeight - maxY
                : 0;
        return true;
    }

    /// <summary>
    /// Unions the rotated boxes of a unit's members. A unit must be non-empty, because Min and Max
    /// throw on an empty sequence.
    /// </summary>
    private static (double Left, double Top, double Right, double Bottom, double Width, double Height) GetUnitBounds(List<LayoutElementV2> unit)
    {
        (double left, double top, double right, double bottom)[] bounds = unit.Select(GetVisualBounds).ToArray();
        double left = bounds.Min(item => item.left);
        double top = bounds.Min(item => item.top);
        double right = bounds.Max(item => item.right);
        double bottom = bounds.Max(item => item.bottom);
        return (left, top, right, bottom, right - left, bottom - top);
    }

    private static (double minX, double minY, double maxX, double maxY) GetVisualBounds(LayoutElementV2 element)
    {
        // Uses the element's stored size, whereas the overload below lets CanApplyElementSize test
        // a candidate size at the same X and Y.
        return GetVisualBounds(element, element.BoundsMm.Width, element.BoundsMm.Height);
    }

    private static (double minX, double minY, double maxX, double maxY) GetVisualBounds(LayoutElementV2 element, double width, double height)
    {
        LayoutBoundsMmV2 bounds = element.BoundsMm;
        Point anchor = ResolveAnchorPoint(element.Transform.Anchor);
        // The anchor's X and Y scale the width and height, so the pivot lies at that fraction of
        // the box. The corners then rotate about this pivot.
        double pivotX = bounds.X + anchor.X * width;
        double pivotY = bounds.Y + anchor.Y * height;
        double rotationRadians = element.Transform.RotationDegrees * Math.PI / 180;
        double cos = Math.Cos(rotationRadians);
        double sin = Math.Sin(rotationRadians);
        Point[] points =
        [
            new Point(bounds.X, bounds.Y),
            new Point(bounds.X + width, bounds.Y),
            new Point(bounds.X + width, bounds.Y + height),
            new Point(bounds.X, bounds.Y + height)
        ];
        Point[] transformed = points.Select(point =>
        {
            double dx = point.X - pivotX;
            double dy = point.Y - pivotY;
            // Applies a standard 2D rotation to each corner. For a 40×20 box at the origin with a
            // centre pivot (20, 10) at 90°, corner (0, 0) maps to (30, −10). The result spans x
            // 10–30 and y −10–30, a box 20 wide and 40 tall.
            return new Point(pivotX + dx * cos - dy * sin, pivotY + dx * sin + dy * cos);
        }).ToArray();
        double minX = transformed.Min(point => point.X);
        double minY = transformed.Min(point => point.Y);
        double maxX = transformed.Max(point => point.X);
        double maxY = transformed.Max(point => point.Y);
        return (minX, minY, maxX, maxY);
    }

    private static (double minX, double minY, double maxX, double maxY) ComputeExpectedVisualBoundsForSmoke(LayoutElementV2 element)
    {
        // Maps anchor names to fractions with its own switch instead of ResolveAnchorPoint. For
        // example, TopRight gives x 1 and y 0, and unknown names give 0.
        double anchorX = element.Transform.Anchor switch
        {
            "Top" or "Center" or "Bottom" => 0.5,
            "TopRight" or "Right" or "BottomRight" => 1,
            _ => 0
        };
        double anchorY = element.Transform.Anchor switch
        {
            "Left" or "Center" or "Right" => 0.5,
            "BottomLeft" or "Bottom" or "BottomRight" => 1,
            _ => 0
        };
        // Repeats the same corner rotation as GetVisualBounds but always uses the stored width and
        // height.
        double pivotX = element.BoundsMm.X + anchorX * element.BoundsMm.Width;
        double pivotY = element.BoundsMm.Y + anchorY * element.BoundsMm.Height;
        double rotationRadians = element.Transform.RotationDegrees * Math.PI / 180;
        double cos = Math.Cos(rotationRadians);
        double sin = Math.Sin(rotationRadians);
        (double X, double Y)[] points =
        [
            (element.BoundsMm.X, element.BoundsMm.Y),
            (element.BoundsMm.X + element.BoundsMm.Width, element.BoundsMm.Y),
            (element.BoundsMm.X + element.BoundsMm.Width, element.BoundsMm.Y + element.BoundsMm.Height),
            (element.BoundsMm.X, element.BoundsMm.Y + element.BoundsMm.Height)
        ];
        (double X, double Y)[] transformed = points.Select(point =>
        {
            double dx = point.X - pivotX;
            double dy = point.Y - pivotY;
            return (X: pivotX + dx * cos - dy * sin, Y: pivotY + dx * sin + dy * cos);
        }).ToArray();
        double minX = transformed.Min(point => point.X);
        double minY = transformed.Min(point => point.Y);
        double maxX = transformed.Max(point => point.X);
        double maxY = transformed.Max(point => point.Y);
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Moves every member by the same offset, which preserves the unit's internal layout. No page
    /// clamping happens here, so callers must pass offsets that are already safe.
    /// </summary>
    private static void TranslateUnit(List<LayoutElementV2> unit, double dx, double dy)
    {
        foreach (LayoutElementV2 item in unit)
        {
            item.BoundsMm.X += dx;
            item.BoundsMm.Y += dy;
        }
    }
}
