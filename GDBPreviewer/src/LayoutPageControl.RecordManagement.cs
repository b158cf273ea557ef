/*
 * Manages the named layout records of the current data source: it creates seeded layouts, switches
 * to a record, saves with a name prompt, discards edits by reloading, deletes with a fallback,
 * renames inline and relinks a moved source. All of these paths share _recordManager,
 * _activeRecord, _store, _document/_documentV2 and _session. Every load prefers the stored V2
 * document, migrating V1 only when none exists, and then rebuilds _document from V2 so both views
 * agree. Leaving a layout with unsaved changes always passes through
 * ResolveUnsavedChangesBeforeLeaving first. After a switch, rename or relink the dynamic title is
 * recomputed, and when it changes the title state is applied and autosaved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GdbSchemaParser
{
    public partial class LayoutPageControl : UserControl
    {
        /// <summary>
        /// Builds a scene switch request from a record's persisted document without touching the
        /// active layout state. It uses a manager scoped to the record, so layer paths resolve
        /// against that record's own source. The parent paths list the record's source first, then
        /// each layer's resolved path, with blanks dropped and duplicates removed
        /// case-insensitively. For example, record "C:\a.gdb" with layers at "c:\A.gdb" and
        /// "D:\b.shp" gives two paths, with "C:\a.gdb" first. The viewport and scale mode come only
        /// from the element whose id is exactly "map".
        /// </summary>
        private LayoutSceneSwitchRequestedEventArgs ReadLayoutSceneSwitchRequest(
            LayoutRecordInfoV1 record)
        {
            // Throws rather than returning null, because callers always expect a complete request.
            if (_recordManager == null)
            {
                throw new InvalidOperationException("布局记录管理器尚未初始化。");
            }

            var manager = _recordManager.ForRecord(record);
            var store = manager.OpenStore(record);
            var document = store.GetActiveV2() ??
                LayoutDocumentV2Migration.FromV1(store.Load());
            var mapReference = document.MapReference;
            // Is null when there is no "map" element or it has no map settings, so the request
            // then carries no viewport.
            var mapViewport = document.Elements
                .FirstOrDefault(element => string.Equals(
                    element.Id,
                    "map",
                    StringComparison.Ordinal))?.Map?.Viewport;
            var layers = mapReference.Layers
                .Select(layer => new LayoutSceneLayerState(
                    manager.ResolveSourcePath(layer.SourceReferenceId),
                    layer.SourceReferenceId,
                    layer.StableLayerId,
                    layer.LayerName,
                    layer.DataSourceKind,
                    layer.SymbologyJsonBase64))
                .ToArray();
            var parentPaths = layers
                .Select(layer => layer.SourcePath)
                .Prepend(record.SourcePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Defaults to "Fit" when the "map" element or its map settings are absent.
            var scaleMode = document.Elements
                .FirstOrDefault(element => string.Equals(
                    element.Id,
                    "map",
                    StringComparison.Ordinal))?.Map?.ScaleMode ?? "Fit";
            return new LayoutSceneSwitchRequestedEventArgs(
                record.LayoutId,
                record.SourcePath,
                parentPaths,
                layers,
                mapViewport,
                scaleMode,
                mapReference);
        }

        /// <summary>
        /// Order matters here. The pending save is flushed before _store is replaced, so that edits
        /// reach the previous record's store. The V1 view is then rebuilt from V2. The history is
        /// reset last, so the loaded state, including any title autosave, becomes the undo
        /// baseline.
        /// </summary>
        private void SwitchLayoutRecord(LayoutRecordInfoV1 record, bool isNew = false)
        {
            if (_recordManager == null) return;
            FlushPendingSave();
            // A record's identity is its SourceReferenceId, or its SourceIdentity when that is
            // blank. The manager is only rebound when this identity differs from the current
            // source.
            if (!string.Equals(
                string.IsNullOrWhiteSpace(record.SourceReferenceId)
                    ? record.SourceIdentity
                    : record.SourceReferenceId,
                _recordManager.SourceIdentity,
                StringComparison.Ordinal))
            {
                _recordManager = _recordManager.ForRecord(record);
            }

            _recordManager.SetActive(record.LayoutId);
            _activeRecord = _recordManager.Touch(record);
            _dataSourcePath = record.SourcePath;
            DiagnosticsLog.Info(
                "布局记录提交：layout=" + record.LayoutId +
                "，source=" + record.SourcePath);
            _store = _recordManager.OpenStore(record);
            _document = _store.Load();
            _documentV2 = _store.GetActiveV2() ??
                LayoutDocumentV2Migration.FromV1(_document);
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            RefreshLegendSnapshotCatalog();
            var persistedSnapshot = _store.LoadSnapshot();
            // A pending restored runtime snapshot is shown in place of the persisted one.
            // HasMapSnapshot below still reflects only the persisted snapshot.
            var displaySnapshot = _pendingRestoredRuntimeSnapshot ?? persistedSnapshot;
            var pendingIncomplete = _pendingIncompleteRestore;
            // The pending restore values are consumed once and cleared, so a later switch cannot
            // reuse them.
            _pendingRestoredRuntimeSnapshot = null;
            _pendingIncompleteRestore = false;
            LayoutMapImage.Source = displaySnapshot;
            _committedMapSnapshot = displaySnapshot;
            CancelLayoutSceneRefresh("layout-record-commit");
            _document.HasMapSnapshot = persistedSnapshot != null;
            if (isNew)
            {
                _session.BindNew(record.LayoutId, displaySnapshot != null);
            }
            else
            {
                _session.BindExisting(record.LayoutId, displaySnapshot != null);
            }
            // A restore that did not complete leaves the scene marked unavailable even though a
            // snapshot may be displayed.
            if (pendingIncomplete) _session.MarkSceneUnavailable();
            _selectedElement = null;
            _selectedLayoutLayerKeys.Clear();
            // The title is recomputed before ApplyDocument. If it changed, the title state is
            // applied afterwards, V1 is rebuilt and the document is autosaved.
            var titleRefreshed = RefreshDynamicTitleContent(false);
            ApplyDocument();
            UpdateMapEmptyState();
            RefreshLayoutRecords();
            UpdateSourceStatus();
            ApplyRecoveryState();
            if (titleRefreshed)
            {
                ApplyTextSpecificState("title", true);
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                SaveDocument("已自动保存");
            }
            ResetLayoutHistory();
        }

        /// <summary>
        /// Aborts when a switch is already running or when the user cancels the unsaved-changes
        /// prompt. Any exception thrown by the switch or by the awaited view-sync handler is logged
        /// and reported, and the status text is then left unchanged.
        /// </summary>
        private async void CreateLayoutRecord_Click(object sender, RoutedEventArgs e)
        {
            if (_recordManager == null || _session.IsSwitching) return;
            if (!ResolveUnsavedChangesBeforeLeaving()) return;
            try
            {
                var record = _recordManager.CreateAutoNamedRecord(CreateDefaultLayoutSeed());
                SwitchLayoutRecord(record, true);
                // The optional handler pushes the current map view into the new layout. It is
                // awaited so that the status text only updates after it finishes.
                if (SyncCurrentViewRequested is { } syncHandler)
                {
                    await syncHandler();
                }
                LayoutStatusText.Text = record.Name;
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Error("新建布局失败：" + ex.Message);
                MessageBox.Show(Window.GetWindow(this), "新建布局失败。", "新建布局",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Produces the starting document for new layouts. It loads from a store at a fresh
        /// GUID-named path under the unbound session root, so no existing layout's content is
        /// picked up. It then folds the "scale-text" label into the scale bar.
        /// </summary>
        private LayoutDocumentV2 CreateDefaultLayoutSeed()
        {
            var templateStore = new LayoutDocumentStore(
                System.IO.Path.Combine(_unboundSessionRoot, "template-" + Guid.NewGuid().ToString("N")),
                null);
            var seed = templateStore.GetActiveV2() ??
                LayoutDocumentV2Migration.FromV1(templateStore.Load());
            var scaleBar = seed.Elements.FirstOrDefault(item =>
                string.Equals(item.Id, "scale", StringComparison.Ordinal));
            var scaleLabel = seed.Elements.FirstOrDefault(item =>
                string.Equals(item.Id, "scale-text", StringComparison.Ordinal));
            // The ratio text is hidden on the bar because the separate label that showed the scale
            // is being removed.
            if (scaleBar?.ScaleBar is { } scaleBarElement)
            {
                scaleBarElement.ShowRatioText = false;
            }
            if (scaleLabel is not null)
            {
                // The label's height is added to the bar's bounds, for example a 10 mm bar plus a
                // 5 mm label gives 15 mm.
                if (scaleBar?.BoundsMm is { } scaleBarBounds &&
                    scaleLabel.BoundsMm is { } scaleLabelBounds)
                {
                    scaleBarBounds.Height += scaleLabelBounds.Height;
                }
                seed.Elements.Remove(scaleLabel);
                // Removes the label's id from every group so that no group refers to an element
                // that no longer exists.
                foreach (var group in seed.Groups)
                {
                    group.ElementIds.RemoveAll(id =>
                        string.Equals(id, "scale-text", StringComparison.Ordinal));
                }
                // Drops every group left with fewer than two members. For example, a group of
                // {scale, scale-text} becomes {scale} and is removed.
                seed.Groups.RemoveAll(group => group.ElementIds.Count < 2);
            }
            return seed.Validate();
        }

        private void SaveLayoutRecord_Click(object sender, RoutedEventArgs e)
        {
            TrySaveCurrentLayout();
        }

        /// <summary>
        /// Prompts for a name when the layout has never been committed or still has the default
        /// "新布局" name. It returns false without saving if the prompt yields no name that
        /// TryNormalize accepts. The rename happens before the save, so the new name stays on the
        /// record even if the save then fails. Any other active layout is saved directly. The
        /// method returns false when there is no manager or no active record.
        /// </summary>
        private bool TrySaveCurrentLayout()
        {
            if (_recordManager == null) return false;
            FlushPendingSave();
            if (_activeRecord != null &&
                (_session.IsNewPendingFirstCommit ||
                 string.Equals(_activeRecord.Name, "新布局",
                    StringComparison.CurrentCulture)))
            {
                if (!LayoutNameRules.TryNormalize(
                    RequestLayoutName(_activeRecord?.Name ?? string.Empty),
                    out var savedName))
                {
                    return false;
                }
                if (_activeRecord != null)
                {
                    _activeRecord = _recordManager.Rename(_activeRecord, savedName);
                    RefreshLayoutRecords();
                }
                return SaveActiveLayoutNow();
            }
            return _activeRecord is not null && SaveActiveLayoutNow();
        }

        /// <summary>
        /// The smoke-test override replaces the dialog, and its result is trimmed. A cancelled
        /// dialog returns null.
        /// </summary>
        private string RequestLayoutName(
            string initialName = "",
            string title = "保存布局")
        {
            if (_layoutNameRequestOverrideForSmoke is not null)
            {
                return _layoutNameRequestOverrideForSmoke(initialName)?.Trim();
            }
            var dialog = new LayoutNameDialog(initialName)
            {
                Owner = Window.GetWindow(this),
                Title = title
            };
            return dialog.ShowDialog() == true ? dialog.LayoutName : null;
        }

        /// <summary>
        /// The synchronous flush lets a queued autosave complete before the explicit save changes
        /// the session state. If Validate throws, Save is never reached. Any exception marks the
        /// save as failed, sets the status text and returns false instead of propagating.
        /// </summary>
        private bool SaveActiveLayoutNow()
        {
            if (_recordManager == null || _activeRecord == null) return false;
            try
            {
                FlushPendingSaveSynchronously();
                _session.MarkSaving();
                _documentV2.Validate();
                _store.Save(_documentV2);
                _activeRecord = _recordManager.Touch(_activeRecord);
                _session.MarkSaved();
                RefreshLayoutRecords();
                LayoutStatusText.Text = "布局已保存";
                return true;
            }
            catch (Exception ex)
            {
                _session.MarkSaveFailed();
                LayoutStatusText.Text = "保存失败";
                DiagnosticsLog.Error("布局保存失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lets host code outside this control run the same save, discard or cancel decision before
        /// it navigates away.
        /// </summary>
        internal bool ResolveUnsavedChangesBeforeExternalTransition()
        {
            return ResolveUnsavedChangesBeforeLeaving();
        }

        /// <summary>
        /// Returns true when the caller may proceed. It returns true without prompting when there
        /// is no active record or nothing is unsaved. Yes proceeds only if the save succeeds, so a
        /// failed save blocks leaving. No discards the edits by reloading the persisted state.
        /// Cancel returns false.
        /// </summary>
        private bool ResolveUnsavedChangesBeforeLeaving()
        {
            if (_activeRecord is null || !_session.HasUnsavedChanges)
            {
                return true;
            }

            var answer = _unsavedLeaveDecisionOverrideForSmoke?.Invoke() ??
                MessageBox.Show(
                Window.GetWindow(this),
                "保存对“" + _activeRecord.Name + "”的更改？",
                "未保存的更改",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (answer == MessageBoxResult.Cancel)
            {
                return false;
            }
            if (answer == MessageBoxResult.Yes)
            {
                return TrySaveCurrentLayout();
            }
            ReloadActiveLayoutFromPersistedState();
            return true;
        }

        /// <summary>
        /// The timer is stopped first, so a queued autosave cannot write the discarded edits after
        /// the reload. This mirrors SwitchLayoutRecord, except that it ignores any pending restored
        /// snapshot, always binds as existing and keeps the current manager.
        /// </summary>
        private void ReloadActiveLayoutFromPersistedState()
        {
            _saveTimer.Stop();
            if (_recordManager == null || _activeRecord == null) return;
            _store = _recordManager.OpenStore(_activeRecord);
            _document = _store.Load();
            _documentV2 = _store.GetActiveV2() ?? LayoutDocumentV2Migration.FromV1(_document);
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            RefreshLegendSnapshotCatalog();
            var snapshot = _store.LoadSnapshot();
            LayoutMapImage.Source = snapshot;
            _committedMapSnapshot = snapshot;
            CancelLayoutSceneRefresh("layout-record-reload");
            _document.HasMapSnapshot = snapshot != null;
            _session.BindExisting(_activeRecord.LayoutId, snapshot != null);
            _selectedElement = null;
            _selectedLayoutLayerKeys.Clear();
            ApplyDocument();
            UpdateMapEmptyState();
            RefreshLayoutRecords();
            UpdateSourceStatus();
            ApplyRecoveryState();
            ResetLayoutHistory();
            LayoutStatusText.Text = "已放弃更改";
        }

        /// <summary>
        /// The fallback is the next record in the list, otherwise the previous one, otherwise none.
        /// With records [A, B, C], deleting B selects C, deleting C selects B, and deleting a lone
        /// A leaves no fallback. The session stays in the switching state until the finally block,
        /// which also blocks CreateLayoutRecord_Click.
        /// </summary>
        private async void DeleteLayoutRecord_Click(object sender, RoutedEventArgs e)
        {
            if (_recordManager == null || _activeRecord == null) return;
            if (!ResolveUnsavedChangesBeforeLeaving()) return;
            var manager = _recordManager;
            var deleting = _activeRecord;
            var records = manager.ListCurrentSourceRecords();
            var deletingIndex = records.ToList().FindIndex(record =>
                string.Equals(record.LayoutId, deleting.LayoutId, StringComparison.Ordinal));
            // Nothing is deleted when the active record is not among the current source's records.
            if (deletingIndex < 0) return;
            var fallback = deletingIndex + 1 < records.Count
                ? records[deletingIndex + 1]
                : deletingIndex > 0
                    ? records[deletingIndex - 1]
                    : null;
            var owner = Window.GetWindow(this);
            var deleteDecision = _layoutDeleteDecisionOverrideForSmoke?.Invoke() ??
                MessageBox.Show(
                    owner,
                    "删除布局“" + deleting.Name + "”？",
                    "删除布局",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
            if (deleteDecision != MessageBoxResult.Yes) return;
            FlushPendingSave();
            _session.BeginSwitch();
            _session.MarkSceneRendering();
            RefreshLayoutRecords();
            try
            {
                // The fallback's scene is restored before anything is committed. If the restore
                // fails, the deletion is abandoned, the scene is marked ready according to whether
                // an image is still shown, and the selection returns to the active record.
                if (fallback != null &&
                    !await RestoreSceneBeforeCommitAsync(fallback))
                {
                    _session.MarkSceneReady(LayoutMapImage.Source != null);
                    RestoreActiveRecordSelection();
                    return;
                }
                // The switch happens before the archive, so the archived record is no longer the
                // active one.
                if (fallback != null) SwitchLayoutRecord(fallback);
                manager.ArchiveRecord(deleting);
                if (fallback == null)
                {
                    // With no fallback, the control drops to the unbound state and reports whether
                    // the manager still lists any records at all.
                    ResetToUnboundLayoutState(manager.ListAllRecords().Count > 0);
                }
                RefreshLayoutRecords();
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Error("删除布局失败：" + ex.Message);
                MessageBox.Show(Window.GetWindow(this), "删除布局失败。", "删除布局",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshLayoutRecords();
            }
            finally
            {
                _session.EndSwitch();
                RefreshLayoutRecords();
            }
        }

        /// <summary>
        /// Starts an inline rename only when a layout is open and no switch is running. It swaps
        /// the combo box for a text box that holds the current name.
        /// </summary>
        private void RenameLayoutRecord_Click(object sender, RoutedEventArgs e)
        {
            if (_activeRecord == null || !_session.HasOpenLayout || _session.IsSwitching) return;
            _renameInProgress = true;
            LayoutRecordRenameTextBox.Text = _activeRecord.Name;
            LayoutRecordCombo.Visibility = Visibility.Collapsed;
            LayoutRecordRenameTextBox.Visibility = Visibility.Visible;
            LayoutRecordRenameTextBox.Focus();
            LayoutRecordRenameTextBox.SelectAll();
        }

        private void LayoutRecordRenameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitLayoutRecordNameEdit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelLayoutRecordNameEdit();
                e.Handled = true;
            }
        }

        private void LayoutRecordRenameTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Both Enter and focus loss lead to a commit. The flag stops the focus loss that
            // follows an Enter commit from committing a second time.
            if (!_renameInProgress) return;
            CommitLayoutRecordNameEdit();
        }

        private void CommitLayoutRecordNameEdit()
        {
            if (!_renameInProgress) return;
            // An invalid name keeps edit mode active and the flag set. Refocusing goes through the
            // dispatcher so that it runs after the current focus change has finished.
            if (!LayoutNameRules.TryNormalize(LayoutRecordRenameTextBox.Text, out var name))
            {
                LayoutStatusText.Text = "名称无效";
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LayoutRecordRenameTextBox.Focus();
                    LayoutRecordRenameTextBox.SelectAll();
                }), DispatcherPriority.Input);
                return;
            }
            // The flag is cleared before the text box is hidden, so the focus loss this causes
            // does not commit again.
            _renameInProgress = false;
            if (_recordManager != null && _activeRecord != null)
            {
                _activeRecord = _recordManager.Rename(_activeRecord, name);
            }
            var titleRefreshed = RefreshDynamicTitleContent(false);
            LayoutRecordRenameTextBox.Visibility = Visibility.Collapsed;
            LayoutRecordCombo.Visibility = Visibility.Visible;
            RefreshLayoutRecords();
            if (titleRefreshed)
            {
                ApplyTextSpecificState("title", true);
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                RefreshElementProperties();
                SaveDocument("已自动保存");
            }
        }

        private void CancelLayoutRecordNameEdit()
        {
            _renameInProgress = false;
            LayoutRecordRenameTextBox.Visibility = Visibility.Collapsed;
            LayoutRecordCombo.Visibility = Visibility.Visible;
            RefreshLayoutRecords();
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. On success, the manager's new path and status are
        /// copied onto the active record. On failure, the status text describes why. In both cases
        /// the list, the source status and the dynamic title are refreshed.
        /// </summary>
        private void RelinkLayoutSource_Click(object sender, RoutedEventArgs e)
        {
            if (_recordManager == null) return;
            var sourceKind = LayoutSourceReferenceStore.GetSourceKind(_recordManager.SourcePath);
            var selected = SelectReplacementSourcePath(_recordManager.SourcePath, sourceKind);
            if (string.IsNullOrWhiteSpace(selected)) return;
            if (_recordManager.TryRelink(selected, out var status))
            {
                if (_activeRecord is not null)
                {
                    _activeRecord.SourcePath = _recordManager.SourcePath;
                    _activeRecord.SourceStatus = _recordManager.SourceStatus;
                }
                LayoutStatusText.Text = "引用已更新";
            }
            else
            {
                LayoutStatusText.Text = DescribeSourceStatus(status);
            }
            RefreshLayoutRecords();
            UpdateSourceStatus();
            if (RefreshDynamicTitleContent(false))
            {
                ApplyTextSpecificState("title", true);
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                RefreshElementProperties();
                SaveDocument("已自动保存");
            }
        }

        /// <summary>
        /// A FileGdb is a folder, so it gets a folder browser that starts at the last known path if
        /// that path exists, otherwise at its parent. A PersonalGdb gets an .mdb file filter, and
        /// every other kind gets a .shp filter. The method returns null on cancel.
        /// </summary>
        private static string SelectReplacementSourcePath(string lastKnownPath, string sourceKind)
        {
            if (string.Equals(sourceKind, "FileGdb", StringComparison.Ordinal))
            {
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "选择 FileGDB",
                    UseDescriptionForTitle = true,
                    SelectedPath = Directory.Exists(lastKnownPath)
                        ? lastKnownPath
                        : System.IO.Path.GetDirectoryName(lastKnownPath) ?? string.Empty
                };
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? dialog.SelectedPath
                    : null;
            }

            var dialog2 = new OpenFileDialog
            {
                Title = "重新定位数据源",
                Filter = string.Equals(
                    sourceKind,
                    "PersonalGdb",
                    StringComparison.Ordinal)
                    ? "Personal GDB (*.mdb)|*.mdb"
                    : "Shapefile (*.shp)|*.shp",
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = System.IO.Path.GetDirectoryName(lastKnownPath)
            };
            return dialog2.ShowDialog() == true ? dialog2.FileName : null;
        }

        /// <summary>
        /// With no manager or no active record, all source-dependent buttons are disabled. While
        /// the map frame is active, relinking is disabled but both activate buttons stay enabled so
        /// the user can leave that mode. Otherwise these buttons need a usable preview source and a
        /// mutable, unlocked map element. The status text is only overwritten for problem statuses.
        /// </summary>
        private void UpdateSourceStatus()
        {
            if (_recordManager == null || _activeRecord == null)
            {
                BtnRelinkLayoutSource.IsEnabled = false;
                BtnActivateMapFrame.IsEnabled = false;
                BtnActivateMapView.IsEnabled = false;
                BtnSyncCurrentView.IsEnabled = false;
                return;
            }
            var status = _recordManager.RefreshSourceState();
            BtnRelinkLayoutSource.IsEnabled = !_mapFrameActive;
            var previewAvailable = CanUsePreviewSource(_dataSourcePath);
            var mapMutationAvailable = CanMutateElement("map") && !IsMapExtentLocked;
            BtnActivateMapFrame.IsEnabled =
                _mapFrameActive ||
                (previewAvailable && mapMutationAvailable);
            BtnActivateMapView.IsEnabled =
                _mapFrameActive ||
                (previewAvailable && mapMutationAvailable);
            BtnSyncCurrentView.IsEnabled =
                !_mapFrameActive && previewAvailable && mapMutationAvailable;
            if (status.Status is not (LayoutSourceStatus.Available or LayoutSourceStatus.Unknown))
            {
                LayoutStatusText.Text = DescribeSourceStatus(status.Status);
            }
        }

        /// <summary>
        /// Available, Unknown and any other unlisted status map to an empty string.
        /// </summary>
        private static string DescribeSourceStatus(LayoutSourceStatus status)
        {
            return status switch
            {
                LayoutSourceStatus.Changed => "源已变化",
                LayoutSourceStatus.Missing => "源缺失",
                LayoutSourceStatus.AccessDenied => "无权限",
                LayoutSourceStatus.Unavailable => "源不可用",
                LayoutSourceStatus.Mismatch => "源不匹配",
                _ => string.Empty
            };
        }
    }
}
