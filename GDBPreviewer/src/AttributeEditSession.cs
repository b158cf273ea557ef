/*
 * Tracks pending per-cell attribute edits for one layer, keyed by OID and case-insensitive field
 * name, and derives a Clean/Dirty/Invalid state unless a forced state overrides it. Each staged
 * batch becomes one list of before/after transitions on the undo stack, and undo and redo replay
 * those lists against the pending map. Every change raises the instance Changed event. Sessions
 * obtained from the registry also publish their pending values as a shared overlay and raise the
 * static AnyChanged event. The registry hands out one live session per normalized path, layer
 * index and layer name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GdbSchemaParser
{
    /// <summary>
    /// Holds the pending map and the undo and redo history. Only staging, undo and redo add
    /// history. Restore, discard and accept wipe it.
    /// </summary>
    internal sealed class AttributeEditSession
    {
        /// <summary>
        /// A null Before means the cell had no pending edit. A null After means the step reverts
        /// the cell to its original, so Apply removes its entry.
        /// </summary>
        private sealed record Transition(
            AttributeCellKey Key,
            AttributeCellEdit Before,
            AttributeCellEdit After);

        /// <summary>
        /// OIDs must match exactly while field names ignore case, so "NAME" and "name" address the
        /// same cell. A null field hashes like an empty one.
        /// </summary>
        private sealed class AttributeCellKeyComparer : IEqualityComparer<AttributeCellKey>
        {
            internal static readonly AttributeCellKeyComparer Instance = new();

            public bool Equals(AttributeCellKey x, AttributeCellKey y) =>
                x.Oid == y.Oid && string.Equals(x.Field, y.Field, StringComparison.OrdinalIgnoreCase);

            public int GetHashCode(AttributeCellKey obj) =>
                HashCode.Combine(obj.Oid, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Field ?? string.Empty));
        }

        /// <summary>
        /// Staging stores an entry only while a cell's value or text differs from its original. A
        /// cell with no entry shows its original value.
        /// </summary>
        private readonly Dictionary<AttributeCellKey, AttributeCellEdit> _pending = new(AttributeCellKeyComparer.Instance);
        /// <summary>
        /// Each entry is one whole batch, so undo and redo act on all cells of a batch together.
        /// </summary>
        private readonly Stack<IReadOnlyList<Transition>> _undo = new();
        private readonly Stack<IReadOnlyList<Transition>> _redo = new();
        /// <summary>
        /// When set, State returns this value unchanged. Any staging, undo, redo, restore, discard
        /// or accept resets it to null.
        /// </summary>
        private AttributeEditSessionState? _forcedState;
        private int _validationErrorCount;
        private readonly string _dataSourcePath;
        private readonly int _layerIndex;
        private readonly string _layerName;
        /// <summary>
        /// Empty for sessions not created by the registry. NotifyChanged then skips the overlay and
        /// AnyChanged.
        /// </summary>
        private readonly string _registryKey;

        internal event EventHandler<AttributeEditSessionChangedEventArgs>? Changed;
        internal static event EventHandler<AttributeEditSessionChangedEventArgs>? AnyChanged;

        /// <summary>
        /// Builds a standalone session with layer index -1 and an empty registry key, so it raises
        /// only its own Changed event.
        /// </summary>
        internal AttributeEditSession()
            : this(string.Empty, -1, string.Empty, string.Empty)
        {
        }

        internal AttributeEditSession(
            string dataSourcePath,
            int layerIndex,
            string layerName,
            string registryKey)
        {
            _dataSourcePath = dataSourcePath;
            _layerIndex = layerIndex;
            _layerName = layerName;
            _registryKey = registryKey;
        }

        /// <summary>
        /// Precedence is forced state, then Invalid when validation errors exist, then Dirty or
        /// Clean by pending count.
        /// </summary>
        internal AttributeEditSessionState State
        {
            get
            {
                if (_forcedState is { } forcedState)
                {
                    return forcedState;
                }

                if (_validationErrorCount > 0)
                {
                    return AttributeEditSessionState.Invalid;
                }

                return _pending.Count > 0
                    ? AttributeEditSessionState.Dirty
                    : AttributeEditSessionState.Clean;
            }
        }

        internal int PendingCount => _pending.Count;
        internal int ValidationErrorCount => _validationErrorCount;
        internal bool CanUndo => _undo.Count > 0;
        internal bool CanRedo => _redo.Count > 0;
        /// <summary>
        /// Copies the values into an array, so later edits do not alter a list already returned.
        /// </summary>
        internal IReadOnlyCollection<AttributeCellEdit> PendingEdits => _pending.Values.ToArray();

        /// <summary>
        /// Self-check of staging, undo, redo, reverting, case-insensitive keys and registry
        /// sharing; returns false at the first step that misbehaves.
        /// </summary>
        internal static bool RunSmoke()
        {
            var session = new AttributeEditSession();
            var changeEvents = 0;
            session.Changed += (_, _) => changeEvents++;

            var first = new AttributeStageRequest(7L, "NAME", "old", "old", "new", "new");
            // Null and empty values compare as different, so this cell is staged even though both
            // cell texts are empty.
            var second = new AttributeStageRequest(8L, "TEXT", null, string.Empty, string.Empty, string.Empty);
            if (!session.StageBatch([first, second]) ||
                session.PendingCount != 2 ||
                session.State != AttributeEditSessionState.Dirty)
            {
                return false;
            }

            if (!session.Undo(out var undone) || undone.Count != 2 || session.PendingCount != 0)
            {
                return false;
            }

            if (!session.Redo(out var redone) || redone.Count != 2 || session.PendingCount != 2)
            {
                return false;
            }

            // Staging "old" for OID 7 under a differently cased field matches the original, so the
            // entry is removed and the lookup by "NAME" fails.
            if (!session.Stage(new AttributeStageRequest(7L, "name", "new", "new", "old", "old")) ||
                session.TryGet(7L, "NAME", out _))
            {
                return false;
            }

            // The OID 8 edit must survive the revert of the other cell with its null original and
            // empty value intact.
            var nullToEmptyReverted = session.TryGet(8L, "text", out var emptyText) &&
                                      emptyText is not null &&
                                      emptyText.OriginalValue is null &&
                                      emptyText.Value == string.Empty;
            session.AcceptCommitted();

            var firstRegistrySession = AttributeEditSessionRegistry.Get("smoke.gdb", 3, "roads");
            var secondRegistrySession = AttributeEditSessionRegistry.Get("smoke.gdb", 3, "ROADS");
            // Stage, undo, redo, the second stage and the accept raise five Changed events. Both
            // Get calls resolve to one key because layer names compare without case, and the first
            // session stays alive through its local reference.
            return nullToEmptyReverted &&
                   session.State == AttributeEditSessionState.Clean &&
                   changeEvents >= 5 &&
                   ReferenceEquals(firstRegistrySession, secondRegistrySession);
        }

        internal bool TryGet(long oid, string field, out AttributeCellEdit edit) =>
            _pending.TryGetValue(AttributeCellKey.Create(oid, field), out edit!);

        internal bool Stage(AttributeStageRequest request) =>
            StageBatch([request]);

        /// <summary>
        /// Builds every transition before touching _pending, so a request that throws partway
        /// leaves the session unchanged. Returns false for null or empty input or when every
        /// request is a no-op.
        /// </summary>
        internal bool StageBatch(IReadOnlyList<AttributeStageRequest> requests)
        {
            if (requests is null || requests.Count == 0)
            {
                return false;
            }

            var transitions = new List<Transition>(requests.Count);
            // Tracks the state within this batch, so repeated requests for one cell chain: the
            // second request's Before is the first request's After.
            var working = new Dictionary<AttributeCellKey, AttributeCellEdit>(AttributeCellKeyComparer.Instance);

            foreach (var request in requests)
            {
                if (request.Oid < 0 || string.IsNullOrWhiteSpace(request.Field))
                {
                    throw new ArgumentException("属性编辑必须包含有效的 OID 和字段名。", nameof(requests));
                }

                var key = AttributeCellKey.Create(request.Oid, request.Field);
                // A null stored in working means the cell was already reverted in this batch, so
                // the lookup hits and the committed entry is skipped.
                var before = working.TryGetValue(key, out var pendingBefore)
                    ? pendingBefore
                    : _pending.TryGetValue(key, out var committedBefore)
                        ? committedBefore
                        : null;

                // The first original recorded for a cell is kept. The request's original is used
                // only when no edit is pending.
                var originalValue = before?.OriginalValue ?? request.OriginalValue;
                var originalCellText = before?.OriginalCellText ?? request.OriginalCellText;
                // Returns to the original drop the edit. Example: original "old", stage "new",
                // then stage "old" gives After null and removes the entry.
                AttributeCellEdit? after = ValuesEqual(originalValue, originalCellText, request.Value, request.CellText)
                    ? null
                    : new AttributeCellEdit(key, originalValue, originalCellText, request.Value, request.CellText);

                // Requests that leave the cell as it already is add no transition. Storing a null
                // After in working is intentional, so that later requests in the batch see the
                // revert.
                if (!EditsEqual(before, after))
                {
                    transitions.Add(new Transition(key, before, after));
                    working[key] = after!;
                }
            }

            // A batch of only no-ops leaves history, state and listeners untouched.
            if (transitions.Count == 0)
            {
                return false;
            }

            Apply(transitions, forward: true);
            _undo.Push(transitions);
            // A new edit invalidates the redo branch.
            _redo.Clear();
            _forcedState = null;
            NotifyChanged(AttributeEditSessionChangeKind.Staged);
            return true;
        }

        /// <summary>
        /// Reverts the newest batch and reports each touched cell's resulting value, so views can
        /// repaint exactly those cells.
        /// </summary>
        internal bool Undo(out IReadOnlyList<AttributeCellProjection> affected)
        {
            if (_undo.Count == 0)
            {
                affected = Array.Empty<AttributeCellProjection>();
                return false;
            }

            var command = _undo.Pop();
            Apply(command, forward: false);
            _redo.Push(command);
            _forcedState = null;
            affected = BuildProjections(command);
            NotifyChanged(AttributeEditSessionChangeKind.Staged);
            return true;
        }

        /// <summary>
        /// Reapplies the most recently undone batch and moves it back onto the undo stack.
        /// </summary>
        internal bool Redo(out IReadOnlyList<AttributeCellProjection> affected)
        {
            if (_redo.Count == 0)
            {
                affected = Array.Empty<AttributeCellProjection>();
                return false;
            }

            var command = _redo.Pop();
            Apply(command, forward: true);
            _undo.Push(command);
            _forcedState = null;
            affected = BuildProjections(command);
            NotifyChanged(AttributeEditSessionChangeKind.Staged);
            return true;
        }

        /// <summary>
        /// Groups by cell, because one batch may hold several transitions for the same key. A cell
        /// still pending shows its pending value. Otherwise its original comes from the first
        /// non-null Before or After in the group, and missing cell text becomes empty.
        /// </summary>
        private IReadOnlyList<AttributeCellProjection> BuildProjections(IReadOnlyList<Transition> command) =>
            command.GroupBy(item => item.Key, AttributeCellKeyComparer.Instance)
                .Select(group =>
                {
                    var key = group.Key;
                    if (_pending.TryGetValue(key, out var pending))
                    {
                        return new AttributeCellProjection(key, pending.Value, pending.CellText);
                    }

                    var original = group
                        .SelectMany(item => new[] { item.Before, item.After })
                        .FirstOrDefault(item => item is not null);
                    return new AttributeCellProjection(
                        key,
                        original?.OriginalValue,
                        original?.OriginalCellText ?? string.Empty);
                })
                .ToArray();

        /// <summary>
        /// Replaces all pending edits wholesale without comparing values to originals. Entries with
        /// a negative OID or blank field are dropped. History and validation errors are cleared,
        /// since earlier batches no longer match.
        /// </summary>
        internal void Restore(IEnumerable<AttributeCellEdit> edits)
        {
            _pending.Clear();
            foreach (var edit in edits ?? Array.Empty<AttributeCellEdit>())
            {
                if (edit.Key.Oid < 0 || string.IsNullOrWhiteSpace(edit.Key.Field))
                {
                    continue;
                }

                var key = AttributeCellKey.Create(edit.Key.Oid, edit.Key.Field);
                // Rebuilds the key through AttributeCellKey.Create so restored entries are keyed
                // like staged ones. A later duplicate cell overwrites an earlier one.
                _pending[key] = edit with { Key = AttributeCellKey.Create(edit.Key.Oid, edit.Key.Field) };
            }

            _undo.Clear();
            _redo.Clear();
            _forcedState = null;
            _validationErrorCount = 0;
            NotifyChanged(AttributeEditSessionChangeKind.Restored);
        }

        internal void DiscardAll()
        {
            _pending.Clear();
            _undo.Clear();
            _redo.Clear();
            _forcedState = null;
            _validationErrorCount = 0;
            NotifyChanged(AttributeEditSessionChangeKind.Discarded);
        }

        /// <summary>
        /// Snapshots the pending edits before clearing them, so the Committed event can tell
        /// listeners which values were saved.
        /// </summary>
        internal void AcceptCommitted()
        {
            var committed = _pending.Values.ToArray();
            _pending.Clear();
            _undo.Clear();
            _redo.Clear();
            _forcedState = null;
            _validationErrorCount = 0;
            NotifyChanged(AttributeEditSessionChangeKind.Committed, committed);
        }

        /// <summary>
        /// Forced states persist through later validation counts until a staging, history or reset
        /// call or ClearForcedState removes them.
        /// </summary>
        internal void MarkSaving()
        {
            _forcedState = AttributeEditSessionState.Saving;
            NotifyChanged(AttributeEditSessionChangeKind.StateChanged);
        }

        internal void MarkConflict()
        {
            _forcedState = AttributeEditSessionState.Conflict;
            NotifyChanged(AttributeEditSessionChangeKind.StateChanged);
        }

        internal void MarkUnknown()
        {
            _forcedState = AttributeEditSessionState.Unknown;
            NotifyChanged(AttributeEditSessionChangeKind.StateChanged);
        }

        internal void ClearForcedState()
        {
            _forcedState = null;
            NotifyChanged(AttributeEditSessionChangeKind.StateChanged);
        }

        /// <summary>
        /// Negative counts clamp to zero. A forced Invalid is dropped so the derived state takes
        /// over.
        /// </summary>
        internal void SetValidationErrorCount(int count)
        {
            _validationErrorCount = Math.Max(0, count);
            if (_forcedState == AttributeEditSessionState.Invalid)
            {
                _forcedState = null;
            }

            NotifyChanged(AttributeEditSessionChangeKind.StateChanged);
        }

        /// <summary>
        /// Always raises Changed. Overlay publishing and AnyChanged happen only for registry
        /// sessions and only when pending values may have changed.
        /// </summary>
        private void NotifyChanged(
            AttributeEditSessionChangeKind kind,
            IReadOnlyList<AttributeCellEdit>? edits = null)
        {
            var args = new AttributeEditSessionChangedEventArgs(
                kind,
                edits,
                _dataSourcePath,
                _layerIndex,
                _layerName);
            Changed?.Invoke(this, args);

            // StateChanged never alters _pending, so the published overlay stays current and other
            // views are not notified.
            if (_registryKey.Length == 0 || kind == AttributeEditSessionChangeKind.StateChanged)
            {
                return;
            }

            AttributeEditSessionRegistry.PublishOverlay(_registryKey, _pending.Values);
            AnyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Undo walks the batch backwards so chained steps unwind correctly. Example: steps null→X
        /// then X→Y undo as Y→X and then X→null, leaving no entry.
        /// </summary>
        private void Apply(IReadOnlyList<Transition> transitions, bool forward)
        {
            var items = forward ? transitions : transitions.Reverse();
            foreach (var transition in items)
            {
                var state = forward ? transition.After : transition.Before;
                if (state is null)
                {
                    _pending.Remove(transition.Key);
                }
                else
                {
                    _pending[transition.Key] = state;
                }
            }
        }

        /// <summary>
        /// Values compare exactly, with null distinct from empty. Cell texts treat null and empty
        /// as equal.
        /// </summary>
        private static bool ValuesEqual(string? leftValue, string? leftText, string? rightValue, string? rightText) =>
            string.Equals(leftValue, rightValue, StringComparison.Ordinal) &&
            string.Equals(leftText ?? string.Empty, rightText ?? string.Empty, StringComparison.Ordinal);

        /// <summary>
        /// Two nulls match through the reference check, while null against an edit never matches.
        /// </summary>
        private static bool EditsEqual(AttributeCellEdit? left, AttributeCellEdit? right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            return left is not null &&
                   right is not null &&
                   AttributeCellKeyComparer.Instance.Equals(left.Key, right.Key) &&
                   ValuesEqual(left.OriginalValue, left.OriginalCellText, right.OriginalValue, right.OriginalCellText) &&
                   ValuesEqual(left.Value, left.CellText, right.Value, right.CellText);
        }
    }

    /// <summary>
    /// Shares sessions and pending-value overlays across views of the same layer.
    /// </summary>
    internal static class AttributeEditSessionRegistry
    {
        private static readonly object s_gate = new();
        /// <summary>
        /// Weak references let unused sessions be collected. Dead entries are swept only when a new
        /// session pushes the count past 64.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<AttributeEditSession>> s_sessions =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-layer maps from "oid|field" to pending value, replaced whole on each publish so
        /// readers never see a partly built map.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> s_overlays =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raised on every publish, so readers can compare versions to tell when cached overlay
        /// values are stale.
        /// </summary>
        private static long s_overlayVersion;

        internal static long OverlayVersion => Interlocked.Read(ref s_overlayVersion);

        /// <summary>
        /// Returns the live session for the key or creates one. The lock makes concurrent callers
        /// for one layer receive the same instance.
        /// </summary>
        internal static AttributeEditSession Get(
            string dataSourcePath,
            int layerIndex,
            string layerName)
        {
            var key = BuildKey(dataSourcePath, layerIndex, layerName);
            lock (s_gate)
            {
                if (s_sessions.TryGetValue(key, out var reference) &&
                    reference.TryGetTarget(out var existing))
                {
                    return existing;
                }

                var created = new AttributeEditSession(
                    dataSourcePath,
                    layerIndex,
                    layerName,
                    key);
                s_sessions[key] = new WeakReference<AttributeEditSession>(created);

                if (s_sessions.Count > 64)
                {
                    foreach (var deadKey in s_sessions
                                 .Where(pair => !pair.Value.TryGetTarget(out _))
                                 .Select(pair => pair.Key)
                                 .ToArray())
                    {
                        s_sessions.Remove(deadKey);
                    }
                }

                return created;
            }
        }

        /// <summary>
        /// Returns true for any pending cell, even one whose pending value is null, so callers must
        /// not read null as "no edit".
        /// </summary>
        internal static bool TryGetOverlayValue(
            string dataSourcePath,
            int layerIndex,
            string layerName,
            long oid,
            string fieldName,
            out string? value)
        {
            var key = BuildKey(dataSourcePath, layerIndex, layerName);
            if (s_overlays.TryGetValue(key, out var overlay) &&
                overlay.TryGetValue(BuildCellKey(oid, fieldName), out value))
            {
                return true;
            }

            value = null;
            return false;
        }

        internal static void PublishOverlay(
            string registryKey,
            IEnumerable<AttributeCellEdit> edits)
        {
            // Field names compare without case and are trimmed, matching the keys built by
            // TryGetOverlayValue.
            var overlay = edits.ToDictionary(
                edit => BuildCellKey(edit.Key.Oid, edit.Key.Field),
                edit => edit.Value,
                StringComparer.OrdinalIgnoreCase);

            // An empty overlay is removed rather than stored, so lookups for a layer with no
            // pending edits miss at the first dictionary.
            if (overlay.Count == 0)
            {
                s_overlays.TryRemove(registryKey, out _);
            }
            else
            {
                s_overlays[registryKey] = overlay;
            }

            Interlocked.Increment(ref s_overlayVersion);
        }

        /// <summary>
        /// Lets a listener tell whether a session change belongs to the layer being activated. It
        /// compares index exactly, name without case and paths after normalization.
        /// </summary>
        internal static bool MatchesLayer(
            AttributeEditSessionChangedEventArgs change,
            LayerActivationEventArgs layer) =>
            change.LayerIndex == layer.LayerIndex &&
            string.Equals(change.LayerName, layer.LayerName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(NormalizePath(change.DataSourcePath),
                NormalizePath(layer.GdbPath ?? string.Empty), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Example: ("smoke.gdb", 3, "roads") becomes the full path of smoke.gdb plus "|3|roads".
        /// The layer name is trimmed but keeps its case, and the dictionaries ignore case.
        /// </summary>
        private static string BuildKey(string dataSourcePath, int layerIndex, string layerName) =>
            NormalizePath(dataSourcePath) + "|" +
            layerIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (layerName?.Trim() ?? string.Empty);

        /// <summary>
        /// Resolves to a full path with trailing separators removed, so "dir\a.gdb\" and
        /// "dir\a.gdb" share a key. If GetFullPath throws, as on an empty path, the trimmed input
        /// is used instead.
        /// </summary>
        private static string NormalizePath(string dataSourcePath)
        {
            try
            {
                return Path.GetFullPath(dataSourcePath ?? string.Empty)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return dataSourcePath?.Trim() ?? string.Empty;
            }
        }

        /// <summary>
        /// Example: OID 7 and field " NAME " give "7|NAME". The invariant culture keeps digits
        /// stable across locales.
        /// </summary>
        private static string BuildCellKey(long oid, string fieldName) =>
            oid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (fieldName?.Trim() ?? string.Empty);
    }
}
