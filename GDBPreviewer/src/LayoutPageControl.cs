/*
 * Handles delayed saving and snapshot-based undo/redo for the layout page. SaveDocument returns
 * early while changes are suppressed, no record or layout is open, or V2 recovery is blocked.
 * Otherwise it commits a history snapshot, marks the session dirty and restarts the save timer.
 * Each snapshot holds the whole document as JSON plus the layer selection. A new snapshot pushes
 * the previous current state onto the undo list only when the JSON differs. A count cap and a byte
 * budget drop the oldest entries, and nested transactions merge their edits into one commit.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    private PendingLayoutSaveOperation _activeLayoutSave;
    private int _layoutSaveGeneration;
    /// <summary>
    /// These match A4 and A3 paper sizes at 96 units per inch, portrait orientation.
    /// </summary>
    private const double A4Width = 794d;
    private const double A4Height = 1123d;
    private const double A3Width = 1123d;
    private const double A3Height = 1587d;
    private const int LayoutHistoryMaxEntries = 50;
    /// <summary>
    /// 32 MiB total for the current state plus both stacks, enforced by TrimLayoutHistoryToBudget.
    /// </summary>
    private const long LayoutHistoryMaxBytes = 32L * 1024 * 1024;
    private LayoutDocumentStore _store;
    private LayoutRecordManager _recordManager;
    private LayoutRecordInfoV1 _activeRecord;
    private LayoutDocumentV1 _document;
    private LayoutDocumentV2 _documentV2;
    private readonly DispatcherTimer _saveTimer;
    private readonly string _unboundSessionRoot;
    private bool _suppressChanges;
    private FrameworkElement _dragElement;
    private Point _dragStart;
    private double _dragStartX;
    private double _dragStartY;
    private Border _selectedElement;
    private bool _mapFrameActive;
    private int _layoutSceneRefreshGeneration;
    private LayoutSceneRefreshState _layoutSceneRefreshState;
    private BitmapSource _committedMapSnapshot;
    private BitmapSource _sceneRefreshBaselineSnapshot;
    private BitmapSource _provisionalMapSnapshot;
    private long _layoutSceneRefreshStartedTicks;
    private long _layoutSceneProvisionalTicks;
    private long _layoutSceneCommittedTicks;
    private BitmapSource _pendingRestoredRuntimeSnapshot;
    private bool _pendingIncompleteRestore;
    private string _primarySelectedLayoutLayerKey;
    private bool _suppressLayerSelectionChange;
    private Point _layoutLayerDragStart;
    private bool _layoutLayerDragArmed;
    private Point _legendItemDragStart;
    private bool _legendItemDragArmed;
    private LayoutLegendItemV2 _legendItemDragSource;
    private bool _suppressRecordSelection;
    private bool _renameInProgress;
    private bool _layoutRecordSearchActive;
    private string _shapeDrawKind;
    private Point? _shapeDrawHoverPoint;
    private Border _shapeDrawPreview;
    private string _shapeNodeEditingElementId;
    private string _shapeClipboardJson;
    private Func<string, string> _layoutNameRequestOverrideForSmoke;
    private Func<MessageBoxResult> _unsavedLeaveDecisionOverrideForSmoke;
    private Func<MessageBoxResult> _sourceSwitchDecisionOverrideForSmoke;
    private Func<MessageBoxResult> _layoutDeleteDecisionOverrideForSmoke;
    private LayoutHistoryState _historyCurrent;
    private bool _suppressHistory;
    /// <summary>
    /// Nesting depth of Begin/EndLayoutHistoryTransaction; while above zero, commits are deferred
    /// and only flagged in _historyTransactionPending.
    /// </summary>
    private int _historyTransactionDepth;
    private bool _historyTransactionPending;
    private bool _multiNameDirty;
    private bool _multiVisibleDirty;
    private bool _multiLockedDirty;
    private bool _multiOpacityDirty;
    private bool _multiPositionDirty;
    private CancellationTokenSource _layoutExportCts;

    private void SaveDocument(string status)
    {
        // Any of these makes the call a no-op: no history entry, no dirty mark, no timer restart.
        if (_suppressChanges || _activeRecord == null || !_session.HasOpenLayout || _store.IsV2RecoveryBlocked)
        {
            return;
        }

        if (!_suppressHistory)
        {
            CommitLayoutHistory();
        }

        _session.MarkDirty();
        _pendingSaveStatus = status;
        LayoutStatusText.Text = "保存中";
        RefreshLayoutRecords();
        // Stopping before starting restarts the interval, so each further edit pushes the pending
        // save back again.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private LayoutHistoryState CaptureLayoutHistoryState()
    {
        // 快照内容：文档 JSON + 图层选择。
        // Stopwatch 测量序列化耗时，耗时较长或 JSON 较大时记录到 DiagnosticsLog 便于排查。
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var documentJson = System.Text.Json.JsonSerializer.Serialize(_documentV2);
        stopwatch.Stop();
        // Logs only slow or large snapshots: 16 ms or more, or at least 2,097,152 JSON characters.
        if (stopwatch.ElapsedMilliseconds >= 16 || documentJson.Length >= 2 * 1024 * 1024)
        {
            DiagnosticsLog.Perf($"布局历史快照：elapsedMs={stopwatch.ElapsedMilliseconds:N0}, " +
                $"jsonChars={documentJson.Length:N0}");
        }

        // ToArray copies the selected keys, so later selection changes do not alter this snapshot.
        return new LayoutHistoryState(
            documentJson,
            _selectedLayoutLayerKeys.ToArray(),
            _primarySelectedLayoutLayerKey);
    }

    private void ResetLayoutHistory()
    {
        _undoHistory.Clear();
        _redoHistory.Clear();
        _historyTransactionDepth = 0;
        _historyTransactionPending = false;
        // The present document becomes the baseline, and undo cannot go back past it.
        _historyCurrent = CaptureLayoutHistoryState();
        TrimLayoutHistoryToBudget();
        UpdateHistoryButtons();
    }

    private void CommitLayoutHistory()
    {
        if (_suppressHistory)
        {
            return;
        }

        // Inside a transaction the commit only raises a flag; the outermost
        // EndLayoutHistoryTransaction performs a single commit for the whole batch.
        if (_historyTransactionDepth > 0)
        {
            _historyTransactionPending = true;
            return;
        }

        var next = CaptureLayoutHistoryState();
        // The first capture after a null baseline only sets the baseline and adds no undo step.
        if (_historyCurrent == null)
        {
            _historyCurrent = next;
            UpdateHistoryButtons();
            return;
        }

        // A change that leaves the JSON identical, such as a selection-only change, refreshes the
        // current state without adding an undo step or clearing redo.
        if (string.Equals(_historyCurrent.DocumentJson, next.DocumentJson, StringComparison.Ordinal))
        {
            _historyCurrent = next;
            return;
        }

        _undoHistory.Add(_historyCurrent);
        // With 50 entries already held, adding a 51st removes the oldest, so at most 50 steps
        // remain.
        if (_undoHistory.Count > LayoutHistoryMaxEntries)
        {
            _undoHistory.RemoveAt(0);
        }

        _historyCurrent = next;
        // A new edit discards the redo branch.
        _redoHistory.Clear();
        TrimLayoutHistoryToBudget();
        UpdateHistoryButtons();
    }

    private long GetLayoutHistoryEstimatedBytes()
    {
        // _undoHistory 最多 50 条、每条含整份文档 JSON；
        // 用总字节预算在写入后淘汰旧条目，避免历史记录本身占用过多内存。
        return (_historyCurrent?.EstimatedBytes ?? 0L)
            + _undoHistory.Sum(state => state.EstimatedBytes)
            + _redoHistory.Sum(state => state.EstimatedBytes);
    }

    private void TrimLayoutHistoryToBudget()
    {
        // The current state is never trimmed. Undo entries go oldest first, then redo entries, and
        // the loop stops once both lists are empty, even if the current state alone is over
        // budget.
        while (GetLayoutHistoryEstimatedBytes() > LayoutHistoryMaxBytes)
        {
            if (_undoHistory.Count > 0)
            {
                _undoHistory.RemoveAt(0);
                continue;
            }
            if (_redoHistory.Count > 0)
            {
                _redoHistory.RemoveAt(0);
                continue;
            }
            break;
        }
    }

    internal long LayoutHistoryEstimatedBytesForSmoke => GetLayoutHistoryEstimatedBytes();

    private void BeginLayoutHistoryTransaction()
    {
        _historyTransactionDepth++;
    }

    private void EndLayoutHistoryTransaction()
    {
        // An unbalanced End call is ignored, so the depth cannot go negative.
        if (_historyTransactionDepth == 0)
        {
            return;
        }

        _historyTransactionDepth--;
        // Only the outermost End commits, and only if some change was flagged during the
        // transaction.
        if (_historyTransactionDepth == 0 && _historyTransactionPending)
        {
            _historyTransactionPending = false;
            CommitLayoutHistory();
        }
    }

    private void UndoLayout()
    {
        if (_undoHistory.Count == 0 || _historyCurrent == null)
        {
            return;
        }

        // Takes the most recent undo entry and moves the current state onto the redo stack before
        // applying that entry.
        var previous = _undoHistory[^1];
        _undoHistory.RemoveAt(_undoHistory.Count - 1);
        _redoHistory.Add(_historyCurrent);
        ApplyLayoutHistoryState(previous);
        TrimLayoutHistoryToBudget();
    }

    private void RedoLayout()
    {
        if (_redoHistory.Count == 0 || _historyCurrent == null)
        {
            return;
        }

        // Mirrors UndoLayout: takes the latest redo entry and moves the current state back onto
        // the undo stack.
        var next = _redoHistory[^1];
        _redoHistory.RemoveAt(_redoHistory.Count - 1);
        _undoHistory.Add(_historyCurrent);
        ApplyLayoutHistoryState(next);
        TrimLayoutHistoryToBudget();
    }
}
