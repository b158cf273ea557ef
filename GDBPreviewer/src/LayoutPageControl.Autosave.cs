/*
 * Runs autosave as a chain of background writes. A timer tick or a flush serializes the V2
 * document on the calling thread, queues a write that first waits for the previous one, then
 * validates and saves that snapshot. A shared generation counter lets only the newest write update
 * session state and status text, and a per-operation flag makes finalization run once even when
 * the tick and a flush both wait on the same write. Smoke-test members force a flush and report
 * session state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        private void FlushPendingSave()
        {
            FlushPendingSaveSynchronously();
        }

        /// <summary>
        /// Async void event handler: ConfigureAwait(true) resumes on the dispatcher so finalization
        /// can touch UI, and write failures are passed to finalization instead of escaping.
        /// </summary>
        private async void SaveTimer_Tick(object? sender, EventArgs e)
        {
            var operation = QueuePendingLayoutSave();
            if (operation == null)
            {
                return;
            }

            try
            {
                await operation.WriteTask.ConfigureAwait(true);
                FinalizePendingLayoutSave(operation, null);
            }
            catch (Exception ex)
            {
                FinalizePendingLayoutSave(operation, ex);
            }
        }

        private PendingLayoutSaveOperation? QueuePendingLayoutSave()
        {
            if (_store.IsV2RecoveryBlocked)
            {
                // Stopping the timer keeps later ticks from retrying while recovery is blocked.
                _saveTimer.Stop();
                LayoutStatusText.Text = "布局不可读取";
                return null;
            }

            // Without a record manager or active record this returns without stopping the timer,
            // so a later tick tries again.
            if (!_saveTimer.IsEnabled || _recordManager == null || _activeRecord == null)
            {
                return null;
            }

            _saveTimer.Stop();
            // Read before MarkSaving is called.
            var preserveFirstSaveNaming = _session.IsNewPendingFirstCommit;
            _session.MarkSaving();
            // The document is serialized here, on the calling thread, so the background write
            // works on an immutable string rather than the live, still-editable document.
            var documentJson = JsonSerializer.Serialize(_documentV2);
            var targetStore = _store;
            // Each queued write gets a strictly larger generation: if writes 5 and 6 are queued
            // and 5 completes last, the counter already reads 6, so 5 is ignored.
            var generation = Interlocked.Increment(ref _layoutSaveGeneration);
            var expectedLayoutId = _activeRecord.LayoutId;
            Task previous;
            lock (_layoutSaveQueueGate)
            {
                previous = _activeLayoutSave?.WriteTask ?? Task.CompletedTask;
            }

            // Writes run in order behind the previous one.  The timer does not
            // wait for JSON parsing, validation or disk I/O; it stops the timer,
            // schedules one queued write and returns to the dispatcher.
            var task = Task.Run(() =>
            {
                // Waits for the previous write so saves reach disk in queue order; its failure is
                // swallowed here because that write's own finalization reports it.
                try { previous.GetAwaiter().GetResult(); } catch { }
                var stopwatch = Stopwatch.StartNew();
                // Round-tripping the snapshot validates it before the store is asked to save.
                var document = JsonSerializer.Deserialize<LayoutDocumentV2>(documentJson)
                               ?? throw new InvalidDataException("布局自动保存快照不可读取。");
                document.Validate();
                targetStore.Save(document);
                stopwatch.Stop();
                // Logs only slow writes (100 ms or more) or large documents (2 × 1024 × 1024 =
                // 2,097,152 characters or more).
                if (stopwatch.ElapsedMilliseconds >= 100 || documentJson.Length >= 2 * 1024 * 1024)
                {
                    DiagnosticsLog.Perf(
                        $"布局后台保存：elapsedMs={stopwatch.ElapsedMilliseconds:N0}, " +
                        $"jsonChars={documentJson.Length:N0}, generation={generation:N0}");
                }
            });

            var operation = new PendingLayoutSaveOperation(
                generation,
                expectedLayoutId,
                preserveFirstSaveNaming,
                documentJson.Length,
                task);
            lock (_layoutSaveQueueGate)
            {
                _activeLayoutSave = operation;
            }
            return operation;
        }

        private void FlushPendingSaveSynchronously()
        {
            // Queues a write if an edit is pending, otherwise waits on the most recently queued
            // write.
            var operation = QueuePendingLayoutSave();
            if (operation == null)
            {
                lock (_layoutSaveQueueGate)
                {
                    operation = _activeLayoutSave;
                }
            }

            // An already finalized write needs no waiting.
            if (operation == null || Volatile.Read(ref operation.Finalized) != 0)
            {
                return;
            }

            try
            {
                // Blocks the caller until the write and all writes queued before it have finished.
                operation.WriteTask.GetAwaiter().GetResult();
                FinalizePendingLayoutSave(operation, null);
            }
            catch (Exception ex)
            {
                FinalizePendingLayoutSave(operation, ex);
            }
        }

        /// <summary>
        /// Finalizes exactly one queued write.  Superseded writes may finish in
        /// the background but cannot turn an older snapshot into the session's
        /// saved/dirty state.
        /// </summary>
        private void FinalizePendingLayoutSave(PendingLayoutSaveOperation operation, Exception? error)
        {
            // Exchange makes finalization run once per operation, whether it is reached from the
            // timer path or the flush path.
            if (Interlocked.Exchange(ref operation.Finalized, 1) != 0)
            {
                return;
            }

            if (operation.Generation != Volatile.Read(ref _layoutSaveGeneration))
            {
                return; // A newer command already superseded this completed write.
            }

            if (error != null)
            {
                _session.MarkSaveFailed();
                LayoutStatusText.Text = "保存失败";
                RefreshLayoutRecords();
                DiagnosticsLog.Error("布局自动保存失败：" + error.Message);
                return;
            }

            // If the user switched records while the write was in flight, the session state is
            // left as it is and only the status text and record list are refreshed.
            if (_recordManager != null &&
                _activeRecord != null &&
                string.Equals(
                    _activeRecord.LayoutId,
                    operation.LayoutId,
                    StringComparison.Ordinal))
            {
                _activeRecord = _recordManager.Touch(_activeRecord);
                if (operation.PreserveFirstSaveNaming)
                {
                    _session.MarkNewPendingPersisted();
                }
                else if (_saveTimer.IsEnabled)
                {
                    _session.MarkDirty();
                }
                else
                {
                    _session.MarkSaved();
                }
            }
            LayoutStatusText.Text = _saveTimer.IsEnabled ? "保存中" : _pendingSaveStatus;
            RefreshLayoutRecords();
        }

        /// <summary>
        /// Idle when nothing was ever queued or the last queued write has finished; older writes
        /// are chained before it.
        /// </summary>
        internal bool LayoutSaveQueueIdleForSmoke
        {
            get
            {
                lock (_layoutSaveQueueGate)
                {
                    return _activeLayoutSave == null || _activeLayoutSave.WriteTask.IsCompleted;
                }
            }
        }

        internal bool HasActiveLayoutRecord => _session.HasOpenLayout && _activeRecord != null;

        internal bool HasUnsavedLayoutChanges => _session.HasUnsavedChanges;

        internal void FlushPendingSaveForSmoke()
        {
            FlushPendingSave();
            // The flush may queue nothing (for example with the timer stopped), so unsaved changes
            // fall back to an explicit save.
            if (_activeRecord != null && _session.HasUnsavedChanges)
            {
                TrySaveCurrentLayout();
            }
        }

        internal string SessionDiagnosticForSmoke =>
            $"catalog={_session.Catalog},open={_session.Open}," +
            $"creation={_session.Creation},persistence={_session.Persistence}," +
            $"content={_session.Scene},active={_activeRecord?.LayoutId ?? "null"}," +
            $"path={_dataSourcePath},manager={_recordManager?.SourcePath ?? "null"}";
    }
}
