/*
 * Two smoke routines drive the editor through the same members the UI uses and return true only
 * when every check holds. Each one snapshots `_documentV2` as JSON, then edits it, undoes and
 * redoes, and reloads it from disk. Each check is gathered into a boolean flag, and any false flag
 * throws one `InvalidOperationException` that names every flag. Direct edits follow a fixed order:
 * mutate `_documentV2`, rebuild `_document` with `ToV1`, then call `SaveDocument`; the checks rely
 * on that save being what records an undo step. A `finally` block always restores the snapshot
 * while `_suppressHistory` is set, then clears the history.
 */
using GdbSchemaParser;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    /// <summary>
    /// Covers the undo cap, undo order, redo order, redo clearing after a new edit, and a
    /// transaction collapsing several saves into one step.
    /// </summary>
    private bool RunLayoutHistoryContractForSmoke()
    {
        // The JSON snapshot is a detached copy, so later edits to the live document cannot change
        // what the `finally` block restores.
        var initialDocument = JsonSerializer.Serialize(_documentV2);
        try
        {
            _selectedLayoutLayerKeys.Clear();
            _selectedLayoutLayerKeys.Add("title");
            _primarySelectedLayoutLayerKey = "title";
            _selectedElement = LayoutTitleElement;
            // The selection is fixed before the history is reset, so the restored selection can be
            // compared against the `title` key after the history runs out.
            ResetLayoutHistory();

            // 55 saves are more than the history can hold, so the oldest entries must be dropped.
            // Each pass renames `title` to the loop index and saves.
            for (var i = 0; i < 55; i++)
            {
                FindV2Element("title").Name = $"历史 {i}";
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                SaveDocument("已自动保存");
            }
            // The cap is full only if the undo stack is exactly `LayoutHistoryMaxEntries` long
            // after the overflow.
            var capacity = _undoHistory.Count == LayoutHistoryMaxEntries && BtnUndoLayout.IsEnabled;

            var undoOrder = true;
            // The last save set index 54, so the first undo must show 53. The 50 undos from 53
            // down to 4 match a 50-step history only if the entries before index 4 were trimmed.
            for (var expected = 53; expected >= 4; expected--)
            {
                UndoLayout();
                undoOrder &= FindV2Element("title").Name == $"历史 {expected}";
            }
            var undoDocument = JsonSerializer.Serialize(_documentV2);
            // Once the history is exhausted, one extra undo must leave the document byte-identical
            // and the selection on `title`. It must also disable Undo and enable Redo.
            UndoLayout();
            undoOrder &= JsonSerializer.Serialize(_documentV2) == undoDocument
                && _selectedLayoutLayerKeys.SetEquals(["title"])
                && !BtnUndoLayout.IsEnabled
                && BtnRedoLayout.IsEnabled;

            var redoOrder = true;
            // 50 redos walk forward from 5 to 54, mirroring the undo walk. The extra redo
            // afterwards must change nothing and disable Redo.
            for (var expected = 5; expected <= 54; expected++)
            {
                RedoLayout();
                redoOrder &= FindV2Element("title").Name == $"历史 {expected}";
            }
            var redoDocument = JsonSerializer.Serialize(_documentV2);
            RedoLayout();
            redoOrder &= JsonSerializer.Serialize(_documentV2) == redoDocument && !BtnRedoLayout.IsEnabled;

            // One undo returns the name to 53, and the edit after it starts a new branch. Saving
            // that branch must empty `_redoHistory`, so the old index 54 can no longer be redone.
            UndoLayout();
            FindV2Element("title").Name = "历史分支";
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            SaveDocument("已自动保存");
            // Undo then redo must move between 53 and the branch name, which proves the branch
            // edit was recorded as a normal step.
            var branchCleared = _redoHistory.Count == 0 && !BtnRedoLayout.IsEnabled;
            UndoLayout();
            branchCleared &= FindV2Element("title").Name == "历史 53";
            RedoLayout();
            branchCleared &= FindV2Element("title").Name == "历史分支";

            // The history is reset so the transaction's count starts from zero and is not hidden
            // by the capacity entries above.
            ResetLayoutHistory();
            var beforeTransaction = FindV2Element("title").BoundsMm.X;
            // Inside the transaction, four saves move X by +1, +2, +3 and +4.
            // `EndLayoutHistoryTransaction` must fold them into one undo entry.
            BeginLayoutHistoryTransaction();
            for (var offset = 1; offset <= 4; offset++)
            {
                FindV2Element("title").BoundsMm.X = beforeTransaction + offset;
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                SaveDocument("已自动保存");
            }
            EndLayoutHistoryTransaction();
            var transactionIsOneStep = _undoHistory.Count == 1;
            UndoLayout();
            // Undo must restore the X from before the transaction, and redo must land on it plus
            // 4, each within 0.001 mm.
            transactionIsOneStep &= Math.Abs(FindV2Element("title").BoundsMm.X - beforeTransaction) < 0.001;
            RedoLayout();
            transactionIsOneStep &= Math.Abs(FindV2Element("title").BoundsMm.X - beforeTransaction - 4) < 0.001;

            if (!(capacity && undoOrder && redoOrder && branchCleared && transactionIsOneStep))
            {
                throw new InvalidOperationException(
                    $"layout history smoke failed: capacity={capacity}, " +
                    $"undo={undoOrder}, redo={redoOrder}, branch={branchCleared}, " +
                    $"transaction={transactionIsOneStep}");
            }
            return true;
        }
        finally
        {
            // With `_suppressHistory` set, the restoring `SaveDocument` is not recorded as an undo
            // step. `FlushPendingSave` writes the restored layout to disk straight away.
            _suppressHistory = true;
            try
            {
                // `Validate` runs before `ToV1` and `ApplyDocument`, so the restored V2 document
                // is checked before the V1 mirror and the canvas are rebuilt from it.
                _documentV2 = JsonSerializer.Deserialize<LayoutDocumentV2>(initialDocument)!;
                _documentV2.Validate();
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                _selectedLayoutLayerKeys.Clear();
                _selectedElement = null;
                _primarySelectedLayoutLayerKey = null;
                ApplyDocument();
                SaveDocument("已自动保存");
                FlushPendingSave();
            }
            finally
            {
                // The inner `finally` clears the flag and resets the history even if the restore
                // throws, so the editor is never left with history switched off.
                _suppressHistory = false;
                ResetLayoutHistory();
            }
        }
    }

    /// <summary>
    /// Covers three things: dragging a group whose hidden member must move with it, reordering
    /// layers, and moving a layer onto a group target. Each part is checked for exactly one undo
    /// step, for the saved file on disk, and for undo and redo.
    /// </summary>
    private bool RunV2InteractionTruthContractForSmoke()
    {
        var initialDocument = JsonSerializer.Serialize(_documentV2);
        try
        {
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyDocument();
            _selectedLayoutLayerKeys.Clear();
            _selectedLayoutLayerKeys.Add("title");
            _selectedLayoutLayerKeys.Add("legend");
            // Grouping `title` with `legend` and then hiding `legend` sets up the case where the
            // drag must still carry a member that cannot be seen.
            GroupSelectedLayoutLayers();
            FindV2Element("legend").Visible = false;
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyCommonElementState("legend");
            SelectElement(LayoutTitleElement);
            // A JSON round-trip makes deep copies of the two elements. `FindV2Element` is later
            // used to read the live elements, so without copies these "before" values would change
            // along with the drag.
            var titleBefore = JsonSerializer.Deserialize<LayoutElementV2>(
                JsonSerializer.Serialize(FindV2Element("title")))!;
            var legendBefore = JsonSerializer.Deserialize<LayoutElementV2>(
                JsonSerializer.Serialize(FindV2Element("legend")))!;
            ResetLayoutHistory();

            // Starting a drag on `title` alone must add a start entry for `LayoutLegendElement`
            // too, two in all, because the two share a group.
            var dragBegan = TryBeginLayoutElementDrag(LayoutTitleElement, new Point(0, 0))
                && _dragElementStarts.Count == 2
                && _dragElementStarts.Any(item => ReferenceEquals(item.Element, LayoutLegendElement));
            var dragStartCount = _dragElementStarts.Count;
            // The requested offset of 20, 12 goes through `TryResolveLayoutDragDelta`, which may
            // change it. The resolved delta is what gets applied to every start position.
            var dragDeltaResolved = TryResolveLayoutDragDelta(
                20, 12, out var deltaX, out var deltaY);
            foreach (var start in _dragElementStarts)
            {
                Canvas.SetLeft(start.Element, start.Left + deltaX);
                Canvas.SetTop(start.Element, start.Top + deltaY);
            }
            // A synthetic left-button-up ends the drag through the real handler, which commits the
            // canvas positions back into the document.
            LayoutPageCanvas_MouseLeftButtonUp(
                LayoutPageCanvas,
                new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left));
            var titleAfter = FindV2Element("title");
            var legendAfter = FindV2Element("legend");
            var actualDeltaX = titleAfter.BoundsMm.X - titleBefore.BoundsMm.X;
            var actualDeltaY = titleAfter.BoundsMm.Y - titleBefore.BoundsMm.Y;
            // The group moved correctly only if `title` moved by a positive amount on both axes
            // and `legend` moved by the same millimetres within 0.001. `legend` must also still be
            // hidden.
            var groupMoved = dragBegan && dragDeltaResolved
                && actualDeltaX > 0 && actualDeltaY > 0
                && Math.Abs(legendAfter.BoundsMm.X - legendBefore.BoundsMm.X - actualDeltaX) < 0.001
                && Math.Abs(legendAfter.BoundsMm.Y - legendBefore.BoundsMm.Y - actualDeltaY) < 0.001
                && !legendAfter.Visible;
            var dragHistory = _undoHistory.Count == 1;
            var titleMovedJson = JsonSerializer.Serialize(titleAfter.BoundsMm);
            var legendMovedJson = JsonSerializer.Serialize(legendAfter.BoundsMm);
            FlushPendingSave();
            // A fresh `LayoutDocumentStore` reads the same directory after `FlushPendingSave`.
            // This proves the bounds were written to disk and not only held in memory.
            var reloadedForDrag = new LayoutDocumentStore(
                Path.GetDirectoryName(_store.V2DocumentPath)!);
            reloadedForDrag.Load();
            var reloadedDragDocument = reloadedForDrag.GetActiveV2();
            var dragPersisted =
                JsonSerializer.Serialize(reloadedDragDocument.Elements
                    .Single(item => item.Id == "title").BoundsMm) == titleMovedJson
                && JsonSerializer.Serialize(reloadedDragDocument.Elements
                    .Single(item => item.Id == "legend").BoundsMm) == legendMovedJson;
            UndoLayout();
            var dragUndo = Math.Abs(
                FindV2Element("legend").BoundsMm.X - legendBefore.BoundsMm.X) < 0.001;
            RedoLayout();
            var legendCurrent = FindV2Element("legend").BoundsMm;
            var dragRedo = Math.Abs(legendCurrent.X - legendAfter.BoundsMm.X) < 0.001
                && Math.Abs(legendCurrent.Y - legendAfter.BoundsMm.Y) < 0.001;
            var dragPassed = groupMoved && dragHistory && dragPersisted && dragUndo && dragRedo;

            ResetLayoutHistory();
            var orderBefore = _documentV2.Elements.Select(item => item.Id).ToArray();
            // Moves `title` and `legend` relative to `map`. The checks only require the resulting
            // order to differ, take one undo step, survive a reload, and come back exactly on undo
            // and redo.
            ReorderLayoutLayers(["title", "legend"], "map");
            var orderAfter = _documentV2.Elements.Select(item => item.Id).ToArray();
            var orderChanged = !orderBefore.SequenceEqual(orderAfter);
            var orderHistory = _undoHistory.Count == 1;
            FlushPendingSave();
            var reloadedForOrder = new LayoutDocumentStore(
                Path.GetDirectoryName(_store.V2DocumentPath)!);
            reloadedForOrder.Load();
            var orderPersisted = reloadedForOrder.GetActiveV2().Elements
                .Select(item => item.Id).SequenceEqual(orderAfter);
            UndoLayout();
            var orderUndo = _documentV2.Elements.Select(item => item.Id).SequenceEqual(orderBefore);
            RedoLayout();
            var orderRedo = _documentV2.Elements.Select(item => item.Id).SequenceEqual(orderAfter);
            var orderFullPassed =
                orderChanged && orderHistory && orderPersisted && orderUndo && orderRedo;
            // `Single` throws unless exactly one group holds just `title` and `legend`. Its JSON
            // snapshot is used later to prove the stack move left that group untouched.
            var sourceGroupBeforeTarget = _documentV2.Groups.Single(group =>
                group.ElementIds.Count == 2
                && group.ElementIds.Contains("title", StringComparer.Ordinal)
                && group.ElementIds.Contains("legend", StringComparer.Ordinal));
            var sourceGroupBeforeTargetJson = JsonSerializer.Serialize(sourceGroupBeforeTarget);

            // 选择阶段只建立测试文档基线，不应把"移除/制造组"伪装成 Undo 区间。
            _documentV2.Groups.RemoveAll(group =>
                group.ElementIds.Contains("scale", StringComparer.Ordinal)
                || group.ElementIds.Contains("north", StringComparer.Ordinal));
            // The replacement group gives `scale` and `north` a group of their own, so the move
            // can land on a multi-member target.
            _documentV2.Groups.Add(new LayoutElementGroupV2
            {
                Id = "smoke-target-group",
                Name = "目标组",
                ElementIds = ["scale", "north"]
            });
            _documentV2.Validate();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            // The baseline is validated and the V1 mirror rebuilt before the history reset, so the
            // move below is the only recorded step.
            ResetLayoutHistory();

            var stackBefore = _documentV2.Elements.Select(item => item.Id).ToArray();
            // Reversing the order and then taking `Last` picks whichever of `scale` and `north`
            // comes first in the original order. For example, an order of map, scale, title, north
            // reverses to north, title, scale, map; filtering that leaves north, scale; `Last` is
            // scale.
            var stackTargetKey = _documentV2.Elements
                .Select(item => item.Id)
                .Reverse()
                .Where(id => id is "scale" or "north")
                .Last();
            ReorderLayoutLayers(["map"], stackTargetKey);
            var stackOrderAfter = _documentV2.Elements.Select(item => item.Id).ToArray();
            var stackAfter = stackOrderAfter.Reverse().ToArray();
            var stackIndexBegin = Array.IndexOf(stackAfter, "scale");
            var stackIndexEnd = Array.IndexOf(stackAfter, "north");
            var mapAfter = Array.IndexOf(stackAfter, "map");
            // In the reversed order, `scale` and `north` must sit next to each other, and `map`
            // must fall outside that pair. This shows the target group stayed one block and `map`
            // did not split it.
            var stackBlockIsAdjacent = Math.Abs(stackIndexBegin - stackIndexEnd) == 1
                && (mapAfter <= Math.Min(stackIndexBegin, stackIndexEnd)
                    || mapAfter >= Math.Max(stackIndexBegin, stackIndexEnd));
            var targetMemberChanged = stackBlockIsAdjacent
                && _documentV2.Groups.Any(group =>
                    group.Id == sourceGroupBeforeTarget.Id
                    && JsonSerializer.Serialize(group) == sourceGroupBeforeTargetJson)
                && _undoHistory.Count == 1;
            FlushPendingSave();
            var reloadedForStack = new LayoutDocumentStore(
                Path.GetDirectoryName(_store.V2DocumentPath)!);
            reloadedForStack.Load();
            var reloadedStackDocument = reloadedForStack.GetActiveV2();
            // After a reload, the order must match and the target group must still list `scale`
            // and then `north`. The `title` and `legend` group must serialize exactly as it did
            // before the move.
            var targetMemberPersisted = reloadedStackDocument.Elements.Select(item => item.Id)
                    .SequenceEqual(stackOrderAfter)
                && reloadedStackDocument.Groups.Any(group =>
                    group.Id == "smoke-target-group"
                    && group.ElementIds.SequenceEqual(["scale", "north"]))
                && reloadedStackDocument.Groups.Any(group =>
                    group.Id == sourceGroupBeforeTarget.Id
                    && JsonSerializer.Serialize(group) == sourceGroupBeforeTargetJson);
            UndoLayout();
            var targetMemberUndo = _documentV2.Elements.Select(item => item.Id)
                    .SequenceEqual(stackBefore)
                && _documentV2.Groups.Any(group =>
                    group.Id == sourceGroupBeforeTarget.Id
                    && JsonSerializer.Serialize(group) == sourceGroupBeforeTargetJson);
            RedoLayout();
            var targetMemberRedo = _documentV2.Elements.Select(item => item.Id)
                    .SequenceEqual(stackOrderAfter)
                && _documentV2.Groups.Any(group =>
                    group.Id == sourceGroupBeforeTarget.Id
                    && JsonSerializer.Serialize(group) == sourceGroupBeforeTargetJson);
            var targetMemberPassed = targetMemberChanged && targetMemberPersisted
                && targetMemberUndo && targetMemberRedo;

            // The failure message includes the detail flags, the drag start count, the resolved
            // delta to three decimals, and the undo count, so a failing run shows which check
            // broke.
            var contractPassed = dragPassed && orderFullPassed && targetMemberPassed;
            if (!contractPassed)
            {
                throw new InvalidOperationException(
                    $"V2 interaction truth smoke failed: drag={dragPassed}(begin={dragBegan}/{dragStartCount}, resolve={dragDeltaResolved}/{deltaX:0.###},{deltaY:0.###}, delta={groupMoved}, history={dragHistory}/{_undoHistory.Count}, persisted={dragPersisted}, undo={dragUndo}, redo={dragRedo}), " +
                    $"order={orderFullPassed}(changed={orderChanged}, history={orderHistory}, persisted={orderPersisted}, undo={orderUndo}, redo={orderRedo}), " +
                    $"targetMember={targetMemberPassed}(block={targetMemberChanged}, persisted={targetMemberPersisted}, undo={targetMemberUndo}, redo={targetMemberRedo})");
            }
            return true;
        }
        finally
        {
            // Restores the JSON snapshot taken at entry in the same way as the history routine,
            // with history suppressed during the restore and reset afterwards.
            _suppressHistory = true;
            try
            {
                _documentV2 = JsonSerializer.Deserialize<LayoutDocumentV2>(initialDocument)!;
                _documentV2.Validate();
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                _selectedLayoutLayerKeys.Clear();
                _selectedElement = null;
                _primarySelectedLayoutLayerKey = null;
                ApplyDocument();
                SaveDocument("已自动保存");
                FlushPendingSave();
            }
            finally
            {
                _suppressHistory = false;
                ResetLayoutHistory();
            }
        }
    }
}
