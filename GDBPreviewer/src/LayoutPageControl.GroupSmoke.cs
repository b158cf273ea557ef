/*
 * Runs a self-check of the page control's multi-selection and group editing on the title, legend
 * and scale elements. Each step edits the live V2 document through the same handlers the panel
 * uses, then re-reads the elements and records a boolean. The steps run in a fixed order because
 * each one starts from the state the last one left. The check also saves the document and rebuilds
 * a second control from the reopened store. A JSON snapshot taken first is restored, applied and
 * saved in the finally block, so the document and its saved file return to that state even when a
 * check throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        /// <summary>
        /// Returns true only when every recorded check holds; any failed check throws one exception
        /// that lists every flag with extra diagnostics.
        /// </summary>
        private bool RunGroupMultiPropertiesContractForSmoke()
        {
            // The snapshot must be taken before anything else, because the steps mutate live
            // element instances and write the document to disk; the finally block rebuilds
            // everything from this string.
            var originalDocument = JsonSerializer.Serialize(_documentV2);
            try
            {
                string[] ids = { "title", "legend", "scale" };
                // Drops every existing group that holds any of the three ids, so the elements
                // start ungrouped and the later grouping step creates a fresh group.
                _documentV2.Groups.RemoveAll(group =>
                    group.ElementIds.Any(id => ids.Contains(id, StringComparer.Ordinal)));
                // FindV2Element hands back the live document objects, so the array is fetched
                // again after each operation to read the current state.
                var elements = ids.Select(FindV2Element).ToArray();
                // Visible true/false/true, locked false/true/false and opacity 1/0.4/0.8 give each
                // shared property mixed values across the three elements.
                elements[0].Visible = true;
                elements[1].Visible = false;
                elements[2].Visible = true;
                elements[0].Locked = false;
                elements[1].Locked = true;
                elements[2].Locked = false;
                elements[0].Opacity = 1;
                elements[1].Opacity = 0.4;
                elements[2].Opacity = 0.8;
                elements[0].BoundsMm = new LayoutBoundsMmV2
                {
                    X = 10, Y = 20, Width = 30, Height = 10
                };
                elements[1].BoundsMm = new LayoutBoundsMmV2
                {
                    X = 55, Y = 40, Width = 20, Height = 15
                };
                elements[2].BoundsMm = new LayoutBoundsMmV2
                {
                    X = 90, Y = 75, Width = 25, Height = 12
                };
                elements[1].Legend.AutoHeight = false;
                // The edits above touched only V2, so the V1 copy is rebuilt from it, and the page
                // is re-applied with markDirty false so setup does not count as a user edit.
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                ApplyPageDimensions(initializeMissingBounds: false);
                // Selection here is the set of layer keys, which are the element ids, with no
                // single selected element; the refresh then fills the multi-selection panel from
                // that set.
                _selectedElement = null;
                _selectedLayoutLayerKeys.Clear();
                foreach (string id in ids)
                {
                    _selectedLayoutLayerKeys.Add(id);
                }
                RefreshElementProperties();

                // With mixed values the panel must show both checkboxes as indeterminate (null),
                // leave opacity empty, and hide the group name panel while no group exists.
                bool mixed = MultiSelectionPropertiesPanel.Visibility == Visibility.Visible
                    && MultiVisibleCheckBox.IsChecked == null
                    && MultiLockedCheckBox.IsChecked == null
                    && string.IsNullOrEmpty(MultiOpacityTextBox.Text)
                    && GroupNamePanel.Visibility == Visibility.Collapsed;
                MultiVisibleCheckBox.IsChecked = true;
                MultiLockedCheckBox.IsChecked = false;
                MultiOpacityTextBox.Text = "65";
                // A dirty flag is raised for each control set above, marking visibility, lock and
                // opacity for the commit.
                _multiVisibleDirty = true;
                _multiLockedDirty = true;
                _multiOpacityDirty = true;
                // Serialized before the commit; lockedBatch holds only if the commit leaves all
                // three elements exactly as they were while the legend is still locked.
                string lockedBaseline = JsonSerializer.Serialize(elements);
                CommitMultiSelectionProperties(true);
                elements = ids.Select(FindV2Element).ToArray();
                bool lockedBatch = string.Equals(
                    JsonSerializer.Serialize(elements),
                    lockedBaseline,
                    StringComparison.Ordinal);
                _documentV2.Validate();

                // FindV2Element returns live mutable instances from the V2 document. Capture
                // the baseline before those live instances are mutated below; otherwise the
                // smoke verifies JSON against itself.
                elements = ids.Select(FindV2Element).ToArray();
                // A round trip through JSON gives a detached copy, so this baseline does not
                // follow later changes to the live elements.
                var unlockBaseline = JsonSerializer.Deserialize<LayoutElementV2[]>(
                    JsonSerializer.Serialize(elements));
                var unlockMutationSource = JsonSerializer.Serialize(unlockBaseline);
                var pureUnlockElements = JsonSerializer.Deserialize<LayoutElementV2[]>(
                    unlockMutationSource);
                foreach (var element in pureUnlockElements)
                {
                    element.Locked = false;
                }
                MultiLockedCheckBox.IsChecked = false;
                MultiSelectionToggle_Click(MultiLockedCheckBox, new RoutedEventArgs());
                elements = ids.Select(FindV2Element).ToArray();
                // For the pure unlock check, the after-state is copied, each Locked is set back to
                // its baseline value, and each element is compared with its baseline; a match
                // means Locked was the only property the toggle changed.
                var expectedPureUnlock = JsonSerializer.Deserialize<LayoutElementV2[]>(
                    JsonSerializer.Serialize(elements));
                for (int index = 0; index < expectedPureUnlock.Length; index++)
                {
                    expectedPureUnlock[index].Locked = unlockBaseline[index].Locked;
                }
                var pureUnlockTargetMatches = expectedPureUnlock
                    .Select((item, index) =>
                        JsonSerializer.Serialize(item)
                        == JsonSerializer.Serialize(unlockBaseline[index]))
                    .ToArray();
                // Also requires all three to end unlocked; the per-element matches are kept for
                // the failure message.
                bool pureUnlockOnly = elements.All(element => !element.Locked)
                    && pureUnlockTargetMatches.All(item => item);

                // Expected state is the current elements with only Opacity set to 0.65, the
                // fraction that the UI value 65 maps to.
                var opacityExpected = JsonSerializer.Deserialize<LayoutElementV2[]>(
                    JsonSerializer.Serialize(elements));
                foreach (var element in opacityExpected)
                {
                    element.Opacity = 0.65;
                }
                MultiOpacityTextBox.Text = "65";
                MultiSelectionProperty_LostFocus(MultiOpacityTextBox, new RoutedEventArgs());
                // Canonical LayoutElementV2 JSON intentionally stores Opacity as a 0..1
                // fraction. The UI translates only its visible 0..100% field to that
                // fraction, so compare JSON against the canonical 0.x value and verify the
                // 0..100% UI mapping separately below.
                elements = ids.Select(FindV2Element).ToArray();
                // Equal JSON means the lost-focus handler changed opacity and nothing else.
                bool opacityOnly = JsonSerializer.Serialize(elements)
                    == JsonSerializer.Serialize(opacityExpected);

                MultiVisibleCheckBox.IsChecked = true;
                MultiSelectionToggle_Click(MultiVisibleCheckBox, new RoutedEventArgs());
                elements = ids.Select(FindV2Element).ToArray();
                // Checks the document values and the view elements from GetElement, so opacity
                // 0.65 must also reach the rendered items.
                bool batch = elements.All(item =>
                        item.Visible && !item.Locked && Math.Abs(item.Opacity - 0.65) < 0.001)
                    && ids.All(id => Math.Abs(GetElement(id).Opacity - 0.65) < 0.001);

                // Bounds X are still 10, 55 and 90 from setup, and the check expects every element
                // to end at X 10, the leftmost of the three.
                ArrangeSelectedElements("Left");
                elements = ids.Select(FindV2Element).ToArray();
                bool aligned = elements.All(item => Math.Abs(item.BoundsMm.X - 10.0) < 0.001);

                // With rotations 28, -17 and 11 degrees, Left alignment is checked on the visual
                // left edges from ComputeExpectedVisualBoundsForSmoke, which must all equal the
                // title's.
                elements[0].Transform.RotationDegrees = 28;
                elements[1].Transform.RotationDegrees = -17;
                elements[2].Transform.RotationDegrees = 11;
                ArrangeSelectedElements("Left");
                elements = ids.Select(FindV2Element).ToArray();
                double rotatedVisualLeft = ComputeExpectedVisualBoundsForSmoke(elements[0]).minX;
                bool rotatedAligned = elements.All(item =>
                    Math.Abs(ComputeExpectedVisualBoundsForSmoke(item).minX - rotatedVisualLeft) < 0.001);
                // Rotation is reset to zero so the distribute and size steps below work on
                // unrotated boxes.
                foreach (var element in elements)
                {
                    element.Transform.RotationDegrees = 0;
                }

                // Deliberately uneven gaps must become equal.
                elements[0].BoundsMm.X = 10;
                // With widths 30, 20 and 25 from setup, the gaps start as 60 − 40 = 20 and 110 −
                // 80 = 30.
                elements[1].BoundsMm.X = 60;
                elements[2].BoundsMm.X = 110;
                ArrangeSelectedElements("HDistribute");
                elements = ids.Select(FindV2Element).ToArray();
                // Each gap is measured from one element's right edge (X + Width) to the next
                // element's X.
                double firstGap = elements[1].BoundsMm.X
                    - (elements[0].BoundsMm.X + elements[0].BoundsMm.Width);
                double secondGap = elements[2].BoundsMm.X
                    - (elements[1].BoundsMm.X + elements[1].BoundsMm.Width);
                bool distributed = Math.Abs(firstGap - secondGap) < 0.001;

                // Equal size must use the middle legend's edit-time size.
                elements[1].Legend.AutoHeight = false;
                elements[1].BoundsMm.Width = 46;
                elements[1].BoundsMm.Height = 22;
                // The legend becomes the primary key, so its 46 × 22 size is the target that all
                // three must reach.
                _primarySelectedLayoutLayerKey = elements[1].Id;
                ArrangeSelectedElements("EqualSize");
                elements = ids.Select(FindV2Element).ToArray();
                bool equalSize = elements.All(item =>
                    Math.Abs(item.BoundsMm.Width - 46) < 0.001
                    && Math.Abs(item.BoundsMm.Height - 22) < 0.001);

                // Legend auto-height is turned on and the title made 30 tall as primary; the check
                // requires the legend to keep auto-height and both the legend and the scale to
                // keep height 22.
                elements[1].Legend.AutoHeight = true;
                elements[0].BoundsMm.Height = 30;
                _primarySelectedLayoutLayerKey = elements[0].Id;
                ArrangeSelectedElements("EqualHeight");
                elements = ids.Select(FindV2Element).ToArray();
                bool equalHeight = elements[1].Legend.AutoHeight
                    && Math.Abs(elements[1].BoundsMm.Height - 22) < 0.001
                    && Math.Abs(elements[2].BoundsMm.Height - 22) < 0.001;

                // Auto-height is turned off again before grouping, so the rest of the checks start
                // from fixed-height bounds.
                elements[1].Legend.AutoHeight = false;
                GroupSelectedLayoutLayers();
                // GetExactSelectedGroupV2 returns null when no group matches the selection, and
                // that is turned into an exception here.
                var group = GetExactSelectedGroupV2()
                    ?? throw new InvalidOperationException("group smoke create failed");
                RefreshElementProperties();
                // Once the group exists, the group name panel shows, X becomes editable and width
                // stays read-only.
                bool groupCreated = GroupNamePanel.Visibility == Visibility.Visible
                    && !MultiXTextBox.IsReadOnly
                    && MultiWidthTextBox.IsReadOnly;

                RefreshLayersPanel();
                var layerItems = LayoutLayersList.Items.OfType<LayoutLayerListItem>().ToArray();
                int headerIndex = Array.FindIndex(layerItems, item => item.IsGroupHeader);
                // The expected row order is the members in reverse document order, which is the
                // order the check requires under the header.
                string[] visibleMemberArrangementOrder = _documentV2.Elements
                    .Select(item => item.Id)
                    .Reverse()
                    .Where(id => group.ElementIds.Contains(id, StringComparer.Ordinal))
                    .ToArray();
                string[] displayedMembers = headerIndex < 0
                    ? Array.Empty<string>()
                    : layerItems.Skip(headerIndex + 1).Take(group.ElementIds.Count)
                        .Select(item => item.Key).ToArray();
                // Requires exactly one group header keyed "group:" plus the group id, showing the
                // group name, followed by the members in that order, each indented with a left row
                // margin above zero.
                bool grouped = layerItems.Count(item => item.IsGroupHeader) == 1
                    && headerIndex >= 0
                    && layerItems[headerIndex].Key == "group:" + group.Id
                    && layerItems[headerIndex].DisplayName == group.Name
                    && displayedMembers.SequenceEqual(visibleMemberArrangementOrder)
                    && layerItems.Skip(headerIndex + 1).Take(group.ElementIds.Count)
                        .All(item => item.RowMargin.Left > 0);

                // The group's corner is measured before the move, so the shift can be checked as
                // +12 mm in X and +8 mm in Y.
                double minX = elements.Min(item => item.BoundsMm.X);
                double minY = elements.Min(item => item.BoundsMm.Y);
                // The shared MultiPosition helper must propagate a member hidden by
                // its group to the live and saved intrinsic states.  Read the result
                // from the document rather than the group view state, which the same
                // operation also forces visible while it is being edited.
                elements[1].Visible = false;
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                double hiddenInitialX = elements[1].BoundsMm.X;
                double hiddenInitialY = elements[1].BoundsMm.Y;
                GroupNameTextBox.Text = "专题元素";
                MultiVisibleCheckBox.IsChecked = false;
                MultiLockedCheckBox.IsChecked = true;
                MultiOpacityTextBox.Text = "40";
                // Position text is the current union corner plus 12 and 8, formatted by
                // FormatNumber the same way the panel shows numbers.
                MultiXTextBox.Text = FormatNumber(minX + 12);
                MultiYTextBox.Text = FormatNumber(minY + 8);
                _multiNameDirty = true;
                _multiVisibleDirty = true;
                _multiLockedDirty = true;
                _multiOpacityDirty = true;
                _multiPositionDirty = true;
                CommitMultiSelectionProperties(true);
                group = GetExactSelectedGroupV2()
                    ?? throw new InvalidOperationException("group smoke property commit lost group");
                elements = ids.Select(FindV2Element).ToArray();
                // Besides the group's own properties (hidden, locked, opacity 40 stored as 0.4),
                // all three view elements must be collapsed, and the union corner must have moved
                // by exactly 12 and 8.
                bool groupProperties = group.Name == "专题元素"
                    && !group.Visible
                    && group.Locked
                    && Math.Abs(group.Opacity - 0.4) < 0.001
                    && Math.Abs(elements.Min(item => item.BoundsMm.X) - minX - 12) < 0.001
                    && Math.Abs(elements.Min(item => item.BoundsMm.Y) - minY - 8) < 0.001
                    && ids.All(id => GetElement(id).Visibility == Visibility.Collapsed);
                // The hidden legend must stay a member, move by the same 12/8 offset, and keep
                // Visible false in the document.
                bool hiddenMoved = group.ElementIds.Contains(elements[1].Id, StringComparer.Ordinal)
                    && Math.Abs(elements[1].BoundsMm.X - hiddenInitialX - 12) < 0.001
                    && Math.Abs(elements[1].BoundsMm.Y - hiddenInitialY - 8) < 0.001
                    && !elements[1].Visible;

                // The group is now locked, so the check requires a Right arrangement to leave the
                // title's X unchanged; elements[0] is live, so the read after the call sees any
                // move.
                double offsetBeforeArrange = elements[0].BoundsMm.X;
                ArrangeSelectedElements("Right");
                bool lockedArrange = Math.Abs(elements[0].BoundsMm.X - offsetBeforeArrange) < 0.001;

                // Locking the scale by itself adds an element lock on top of the group lock; one
                // unlock toggle must clear both.
                elements[2].Locked = true;
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                RefreshElementProperties();
                MultiLockedCheckBox.IsChecked = false;
                MultiSelectionToggle_Click(MultiLockedCheckBox, new RoutedEventArgs());
                group = GetExactSelectedGroupV2()
                    ?? throw new InvalidOperationException("group smoke pure unlock lost group");
                elements = ids.Select(FindV2Element).ToArray();
                bool groupMemberUnlock = !group.Locked
                    && elements.All(item => !item.Locked);

                // Making the group visible again must not show the legend, because its own Visible
                // is still false.
                MultiVisibleCheckBox.IsChecked = true;
                MultiSelectionToggle_Click(MultiVisibleCheckBox, new RoutedEventArgs());
                group = GetExactSelectedGroupV2()
                    ?? throw new InvalidOperationException("group smoke unlock lost group");
                elements = ids.Select(FindV2Element).ToArray();
                bool hiddenPreserved = group.ElementIds.Contains(elements[1].Id, StringComparer.Ordinal)
                    && GetElement(elements[1].Id).Visibility == Visibility.Collapsed;

                // X offsets from the title are recorded, so the clamp can be checked to move the
                // group as a whole rather than squeeze members.
                var relativeX = elements.Select(item => item.BoundsMm.X - elements[0].BoundsMm.X).ToArray();
                MultiXTextBox.Text = "-100";
                MultiYTextBox.Text = "-100";
                // Only the X box's lost-focus handler runs, yet the check also expects the top
                // edge to be clamped, so this one event must commit both -100 values.
                MultiSelectionProperty_LostFocus(MultiXTextBox, new RoutedEventArgs());
                group = GetExactSelectedGroupV2()
                    ?? throw new InvalidOperationException("group smoke clamp lost group");
                elements = ids.Select(FindV2Element).ToArray();
                var clampedBounds = GetUnitBounds(elements.ToList());
                // Requires the union bounds to end at or above zero on both axes, within 0.001,
                // with every member's X offset from the title unchanged.
                bool clamp = clampedBounds.Left >= -0.001
                    && clampedBounds.Top >= -0.001
                    && elements.Select((item, index) =>
                            Math.Abs(item.BoundsMm.X - elements[0].BoundsMm.X - relativeX[index]) < 0.001)
                        .All(item => item);

                // Persist the exact dirty group and its new members, independent of the
                // async save timer.
                var expectedGroup = JsonSerializer.Serialize(group);
                // The bounds are copied into new objects because the live ones would change with
                // any later edit.
                var expectedBounds = elements.Select(item => new LayoutBoundsMmV2
                {
                    X = item.BoundsMm.X,
                    Y = item.BoundsMm.Y,
                    Width = item.BoundsMm.Width,
                    Height = item.BoundsMm.Height
                }).ToArray();
                // The save is flushed at once, so the new store below reads the file without
                // waiting for the save timer.
                SaveDocument("已自动保存");
                FlushPendingSave();
                // A second store on the same directory as the V2 file proves the data went to
                // disk, not just into memory.
                var reopenedStore = new LayoutDocumentStore(Path.GetDirectoryName(_store.V2DocumentPath));
                reopenedStore.Load();
                var reopenedV2 = reopenedStore.GetActiveV2();
                var reopenedGroup = reopenedV2.Groups.Single(item => item.Id == group.Id);
                // The reopened group must serialize exactly as before, and each element's bounds
                // must match within 0.001 mm.
                bool persistence = JsonSerializer.Serialize(reopenedGroup) == expectedGroup
                    && ids.Select((id, index) =>
                        {
                            var reopenedElement = reopenedV2.Elements.Single(item => item.Id == id);
                            var bounds = expectedBounds[index];
                            return Math.Abs(reopenedElement.BoundsMm.X - bounds.X) < 0.001
                                && Math.Abs(reopenedElement.BoundsMm.Y - bounds.Y) < 0.001
                                && Math.Abs(reopenedElement.BoundsMm.Width - bounds.Width) < 0.001
                                && Math.Abs(reopenedElement.BoundsMm.Height - bounds.Height) < 0.001;
                        })
                        .All(item => item);

                // Exercise the actual reload/setup boundary.
                var reopenedControl = new LayoutPageControl
                {
                    _store = reopenedStore,
                    _document = reopenedStore.Load(),
                    _documentV2 = reopenedV2
                };
                // Runs a fresh control through ApplyDocument with the reopened data, then selects
                // the same ids, so the panel is built only from what was loaded.
                reopenedControl.ApplyDocument();
                reopenedControl._selectedLayoutLayerKeys.Clear();
                foreach (string id in ids)
                {
                    reopenedControl._selectedLayoutLayerKeys.Add(id);
                }
                reopenedControl.RefreshLayersPanel();
                reopenedControl.RefreshElementProperties();
                var reopenedElements = ids.Select(reopenedControl.FindV2Element).ToArray();
                var reopenedBounds = GetUnitBounds(reopenedElements.ToList());
                var reopenedItems = reopenedControl.LayoutLayersList.Items
                    .OfType<LayoutLayerListItem>()
                    .ToArray();
                int reopenedHeaderIndex = Array.FindIndex(
                    reopenedItems,
                    item => item.Key == "group:" + reopenedGroup.Id);
                // After reload the member order must survive unchanged, and the rows under the
                // group header must follow the stored ElementIds order.
                bool reopenedSequence = reopenedGroup.ElementIds.SequenceEqual(group.ElementIds)
                    && reopenedHeaderIndex >= 0
                    && reopenedItems.Skip(reopenedHeaderIndex + 1)
                        .Take(reopenedGroup.ElementIds.Count)
                        .Select(item => item.Key)
                        .SequenceEqual(reopenedGroup.ElementIds);
                // The panel must mirror the group: name, visible and locked states, opacity shown
                // as percent (0.4 shows as 40, parsed with the invariant culture), and position
                // and size text equal to the formatted union bounds, with the legend still
                // collapsed.
                bool reopenedUi = reopenedItems.Count(item => item.IsGroupHeader) == 1
                    && reopenedSequence
                    && reopenedControl.MultiSelectionPropertiesPanel.Visibility == Visibility.Visible
                    && reopenedControl.GroupNameTextBox.Text == group.Name
                    && reopenedControl.MultiVisibleCheckBox.IsChecked == group.Visible
                    && reopenedControl.MultiLockedCheckBox.IsChecked == group.Locked
                    && Math.Abs(double.Parse(
                            reopenedControl.MultiOpacityTextBox.Text,
                            CultureInfo.InvariantCulture) - group.Opacity * 100) < 0.001
                    && reopenedControl.MultiXTextBox.Text == FormatNumber(reopenedBounds.Left)
                    && reopenedControl.MultiYTextBox.Text == FormatNumber(reopenedBounds.Top)
                    && reopenedControl.MultiWidthTextBox.Text == FormatNumber(reopenedBounds.Width)
                    && reopenedControl.MultiHeightTextBox.Text == FormatNumber(reopenedBounds.Height)
                    && reopenedControl.GetElement("legend").Visibility == Visibility.Collapsed;

                // This acts on the original control, whose selection is still the group.
                UngroupSelectedLayoutLayers();
                bool ungroup = GetExactSelectedGroupV2() == null;

                // All flags are checked together, so one failure reports the state of every step.
                if (!mixed || !lockedBatch || !pureUnlockOnly || !opacityOnly || !batch
                    || !aligned || !rotatedAligned || !distributed || !equalSize || !equalHeight
                    || !groupCreated || !grouped || !groupProperties
                    || !groupMemberUnlock || !hiddenMoved || !hiddenPreserved || !clamp
                    || !lockedArrange || !persistence || !reopenedUi
                    || !ungroup)
                {
                    // Adds per-element unlock matches, the legend's X before and after the move,
                    // its own and view visibility, the expected and actual row keys, and the size
                    // text compared with the computed union; Math.Max keeps Skip at zero when no
                    // header was found.
                    throw new InvalidOperationException(
                        $"group/multi smoke failed: mixed={mixed}, " +
                        $"lockedBatch={lockedBatch}, pureUnlock={pureUnlockOnly}" +
                        $"({string.Join(",", pureUnlockTargetMatches)}), opacityOnly={opacityOnly}, batch={batch}, " +
                        $"left={aligned}, rotatedAlign={rotatedAligned}, distribute={distributed}, " +
                        $"equalSize={equalSize}, equalConstraint={equalHeight}, groupCreated={groupCreated}, groupHeader={grouped}, " +
                        $"groupProperties={groupProperties}, groupMemberUnlock={groupMemberUnlock}, " +
                        $"hiddenMoved={hiddenMoved}({hiddenInitialX:0.###}->{elements[1].BoundsMm.X:0.###}), hiddenPreserved={hiddenPreserved}" +
                        $"(intrinsic={elements[1].Visible}, view={GetElement(elements[1].Id)?.Visibility}, " +
                        $"members={string.Join(",", group.ElementIds)}), clamp={clamp}, lockedArrange={lockedArrange}, " +
                        $"persistence={persistence}, reopenedUi={reopenedUi}(sequence={reopenedSequence}, " +
                        $"expected={string.Join("/", reopenedGroup.ElementIds)}, " +
                        $"actual={string.Join("/", reopenedItems.Skip(Math.Max(0, reopenedHeaderIndex + 1)).Take(reopenedGroup.ElementIds.Count).Select(item => item.Key))}, " +
                        $"size={reopenedControl.MultiWidthTextBox.Text}/{reopenedControl.MultiHeightTextBox.Text}:" +
                        $"{FormatNumber(reopenedBounds.Width)}/{FormatNumber(reopenedBounds.Height)}), " +
                        $"ungroup={ungroup}");
                }
                return true;
            }
            finally
            {
                // The snapshot is deserialized into new objects, so the live instances the steps
                // changed are dropped rather than reused.
                _documentV2 = JsonSerializer.Deserialize<LayoutDocumentV2>(originalDocument);
                _documentV2.Validate();
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                _selectedElement = null;
                _selectedLayoutLayerKeys.Clear();
                // After applying, the restored document is saved and flushed too, because the
                // check wrote its own changes to disk earlier.
                ApplyDocument();
                SaveDocument("已自动保存");
                FlushPendingSave();
            }
        }
    }
}
