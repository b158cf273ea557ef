/*
 * Manages the layout page for one open data source: it binds a record manager to that source,
 * lists its stored layout records in a searchable combo box and a recent list, and handles
 * renaming, deleting and switching records, asking for confirmation first. The map image follows a
 * refresh state machine keyed by a generation number. BeginLayoutSceneRefresh must run first, and
 * the cached-present, fail and complete calls only act while their generation is still current.
 * The committed, baseline and provisional snapshot fields decide which image is shown. The
 * _suppressRecordSelection flag and _session.IsSwitching keep programmatic combo changes and
 * in-flight switches from starting another switch.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

/// <summary>
/// 单个布局输出页：维护页面、框架、地图空状态和布局只读摘要。
/// </summary>
public sealed partial class LayoutPageControl : UserControl
{
    /// <summary>
    /// Builds a fresh viewport from the caller's values instead of storing the caller's object, so
    /// later changes to the argument do not reach the map element. A null argument installs a
    /// default viewport.
    /// </summary>
    internal void SetRequestedMapViewportForSmoke(LayoutMapViewportV2? viewport, string scaleMode)
    {
        var element = FindV2Element("map");
        element.Map.Viewport = viewport is null
            ? new LayoutMapViewportV2()
            : new LayoutMapViewportV2
            {
                IsDefined = viewport.IsDefined,
                SpatialReferenceId = viewport.SpatialReferenceId,
                MinX = viewport.MinX,
                MinY = viewport.MinY,
                MaxX = viewport.MaxX,
                MaxY = viewport.MaxY,
                MapUnitsPerMeter = viewport.MapUnitsPerMeter,
                ScaleDenominator = viewport.ScaleDenominator,
            };
        element.Map.ScaleMode = scaleMode;
    }

    internal void SetMapExtentLockedForSmoke(bool locked)
    {
        FindV2Element("map").Map.ExtentLocked = locked;
    }

    internal void RefreshSourceStatusForSmoke() => UpdateSourceStatus();

    /// <summary>
    /// Flushes any pending save first so the loaded document matches the in-memory edits. Passes
    /// only when the document flags a map snapshot, has a non-blank title and a snapshot image can
    /// actually be loaded.
    /// </summary>
    internal bool StoredStatePassedForSmoke
    {
        get
        {
            FlushPendingSave();
            var document = _store.Load();
            return document.HasMapSnapshot
                && !string.IsNullOrWhiteSpace(document.Title)
                && _store.LoadSnapshot() is not null;
        }
    }

    /// <summary>
    /// True only when a stored snapshot exists and both pixel dimensions match exactly; a missing
    /// snapshot is false, not an exception.
    /// </summary>
    internal bool StoredSnapshotSizePassedForSmoke(int expectedWidth, int expectedHeight)
    {
        var snapshot = _store.LoadSnapshot();
        return snapshot is not null
            && snapshot.PixelWidth == expectedWidth
            && snapshot.PixelHeight == expectedHeight;
    }

    /// <summary>
    /// Activating the layout mode with an open record and no selection selects the map frame by
    /// default. Deactivating changes nothing.
    /// </summary>
    internal void SetModeActive(bool layoutActive)
    {
        if (layoutActive && HasActiveLayoutRecord && _selectedElement is null)
            SelectElement(LayoutMapFrameElement);
    }

    /// <summary>
    /// A generation counts as current only when it is positive, equals the latest started
    /// generation and the state is still Rendering or Provisional. Cancel resets the generation to
    /// 0, which invalidates every outstanding callback. Failed, Committed and Idle reject late
    /// results. For example, if refresh 3 is superseded by refresh 4, any call made with 3 returns
    /// false.
    /// </summary>
    internal bool IsLayoutSceneRefreshCurrent(int generation)
        => generation > 0
            && generation == _layoutSceneRefreshGeneration
            && _layoutSceneRefreshState is LayoutSceneRefreshState.Rendering or LayoutSceneRefreshState.Provisional;

    /// <summary>
    /// Does nothing without a positive generation, an active record, an open layout, or when V2
    /// recovery is blocked. The baseline is the committed snapshot, or else whatever bitmap is on
    /// screen. It is put back on screen so a stale provisional image from an earlier refresh is not
    /// left showing.
    /// </summary>
    internal void BeginLayoutSceneRefresh(int generation)
    {
        if (generation <= 0 || _activeRecord is null || !_session.HasOpenLayout || _store.IsV2RecoveryBlocked) return;
        _layoutSceneRefreshGeneration = generation;
        _layoutSceneLastRejectionReason = string.Empty;
        _layoutSceneRefreshState = LayoutSceneRefreshState.Rendering;
        _layoutSceneRefreshStartedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        _layoutSceneProvisionalTicks = 0;
        _layoutSceneCommittedTicks = 0;
        _sceneRefreshBaselineSnapshot = _committedMapSnapshot
            ?? LayoutMapImage.Source as BitmapSource;
        _provisionalMapSnapshot = null;
        if (_sceneRefreshBaselineSnapshot is not null)
            LayoutMapImage.Source = _sceneRefreshBaselineSnapshot;
        LayoutSceneRefreshProgressBar.Visibility = Visibility.Visible;
        // A leftover status message containing "同步" is cleared when a new render starts; other
        // messages stay.
        if (LayoutStatusText.Text.Contains("同步", StringComparison.Ordinal))
            LayoutStatusText.Text = string.Empty;
        UpdateMapEmptyState();
    }

    /// <summary>
    /// Throws on a null snapshot before any check. Refuses the image when the generation is no
    /// longer current or the map frame is active. Moving the state to Provisional keeps the refresh
    /// current, so a later complete or fail call for the same generation is still accepted.
    /// </summary>
    internal bool TryPresentCachedLayoutScene(int generation, BitmapSource snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!IsLayoutSceneRefreshCurrent(generation) || _mapFrameActive) return false;
        _provisionalMapSnapshot = snapshot;
        _layoutSceneProvisionalTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        LayoutMapImage.Source = snapshot;
        _layoutSceneRefreshState = LayoutSceneRefreshState.Provisional;
        UpdateMapEmptyState();
        return true;
    }

    /// <summary>
    /// Puts the last committed image back, or the baseline if nothing was committed, so a failed
    /// render falls back to the last good map. The generation is kept but the Failed state makes it
    /// non-current, so repeated calls with it are ignored.
    /// </summary>
    internal void FailLayoutSceneRefresh(int generation)
    {
        if (!IsLayoutSceneRefreshCurrent(generation)) return;
        LayoutMapImage.Source = _committedMapSnapshot ?? _sceneRefreshBaselineSnapshot;
        _provisionalMapSnapshot = null;
        _sceneRefreshBaselineSnapshot = null;
        _layoutSceneRefreshState = LayoutSceneRefreshState.Failed;
        LayoutSceneRefreshProgressBar.Visibility = Visibility.Collapsed;
        UpdateMapEmptyState();
    }

    /// <summary>
    /// Restores the fallback image only when a render was actually in flight; an idle or finished
    /// refresh keeps its current image. The generation is always reset to 0 and the reason is
    /// recorded.
    /// </summary>
    internal void CancelLayoutSceneRefresh(string reason = "unspecified")
    {
        if (_layoutSceneRefreshState is LayoutSceneRefreshState.Rendering or LayoutSceneRefreshState.Provisional)
            LayoutMapImage.Source = _committedMapSnapshot ?? _sceneRefreshBaselineSnapshot;
        _layoutSceneRefreshGeneration = 0;
        _layoutSceneRefreshState = LayoutSceneRefreshState.Idle;
        _layoutSceneLastCancelReason = reason;
        _sceneRefreshBaselineSnapshot = null;
        _provisionalMapSnapshot = null;
        LayoutSceneRefreshProgressBar.Visibility = Visibility.Collapsed;
        UpdateMapEmptyState();
    }

    /// <summary>
    /// A null generation skips the currency check and commits unconditionally. A null snapshot
    /// clears the committed fallback, so a later failure falls back to the baseline. The image
    /// source itself is not changed here.
    /// </summary>
    private void CompleteLayoutSceneRefresh(int? generation, BitmapSource? committedSnapshot)
    {
        if (generation.HasValue && !IsLayoutSceneRefreshCurrent(generation.Value))
            return;
        _committedMapSnapshot = committedSnapshot;
        _provisionalMapSnapshot = null;
        _sceneRefreshBaselineSnapshot = null;
        _layoutSceneRefreshState = LayoutSceneRefreshState.Committed;
        _layoutSceneCommittedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        LayoutSceneRefreshProgressBar.Visibility = Visibility.Collapsed;
        UpdateMapEmptyState();
    }

    /// <summary>
    /// When the map is available, the scene is ready with or without an image depending on whether
    /// one is displayed. When it is unavailable, the scene counts as rendering during a record
    /// switch and as unavailable otherwise.
    /// </summary>
    internal void SetSessionMapAvailable(bool available)
    {
        _sessionMapAvailable = available;
        if (available)
            _session.MarkSceneReady(LayoutMapImage.Source is not null);
        else if (_session.IsSwitching)
            _session.MarkSceneRendering();
        else
            _session.MarkSceneUnavailable();
        UpdateMapEmptyState();
    }

    /// <summary>
    /// Needs an image on screen. It toggles availability off and on and expects the image to stay
    /// visible with the empty placeholder collapsed both times, so losing the session map does not
    /// blank the last snapshot.
    /// </summary>
    internal bool RunSessionMapAvailabilityContractForSmoke()
    {
        if (LayoutMapImage.Source is null)
            return false;

        SetSessionMapAvailable(false);
        var hiddenForConnectionState = HasMapSnapshot
            && LayoutMapImage.Visibility == Visibility.Visible
            && LayoutMapEmpty.Visibility == Visibility.Collapsed;
        SetSessionMapAvailable(true);
        var visibleAgain = HasMapSnapshot
            && LayoutMapImage.Visibility == Visibility.Visible
            && LayoutMapEmpty.Visibility == Visibility.Collapsed;

        return hiddenForConnectionState && visibleAgain;
    }

    /// <summary>
    /// A blank path unbinds the page, and does nothing if it is already unbound. In both branches
    /// the pending save is flushed before _recordManager is replaced, so edits are written for the
    /// old source.
    /// </summary>
    internal void SetDataSource(string dataSourcePath)
    {
        if (string.IsNullOrWhiteSpace(dataSourcePath))
        {
            if (_recordManager is null && string.IsNullOrEmpty(_dataSourcePath))
                return;

            CancelLayoutSceneRefresh("data-source-change");
            FlushPendingSave();
            _dataSourcePath = string.Empty;
            _recordManager = null;
            ResetToUnboundLayoutState(false);
            RefreshLayoutRecords();
            UpdateSourceStatus();
            return;
        }

        // The path is made absolute and compared without regard to case. Rebinding to the same
        // source while a manager exists is a no-op, which keeps the current record and render
        // intact.
        var full = System.IO.Path.GetFullPath(dataSourcePath);
        if (string.Equals(_dataSourcePath, full, StringComparison.OrdinalIgnoreCase)
            && _recordManager is not null
            && LayoutSourceReferenceStore.PathsEqual(full, _recordManager.SourcePath))
            return;
        CancelLayoutSceneRefresh("data-source-change");
        FlushPendingSave();
        _dataSourcePath = full;
        _recordManager = LayoutRecordManager.ForDataSource(full);
        var catalog = _recordManager.EnsureCatalogRecords();
        // The catalog count tells the reset whether any records exist to offer on the home view.
        ResetToUnboundLayoutState(catalog.Count > 0);
        RefreshLayoutRecords();
        UpdateSourceStatus();
    }

    /// <summary>
    /// Returns early if the combo has not been created yet. Selection suppression stops the
    /// ItemsSource and SelectedItem assignments below from firing the switch handler, and the
    /// finally block clears it even if listing throws.
    /// </summary>
    private void RefreshLayoutRecords()
    {
        if (LayoutRecordCombo is null) return;
        _suppressRecordSelection = true;
        try
        {
            // With no bound source, the lists are emptied, the home shows its empty panel and
            // every record button is disabled.
            if (_recordManager is null)
            {
                LayoutRecordCombo.ItemsSource = null;
                LayoutHomeRecentItems.ItemsSource = null;
                LayoutHomeRecentSection.Visibility = Visibility.Collapsed;
                LayoutHomeEmptyPanel.Visibility = Visibility.Visible;
                LayoutRecordCombo.IsEnabled = false;
                BtnSaveLayout.IsEnabled = false;
                BtnRenameLayout.IsEnabled = false;
                BtnCreateLayout.IsEnabled = false;
                BtnDeleteLayout.IsEnabled = false;
                UpdateLayoutSurfaceState();
                return;
            }
            var current = _recordManager.ListCurrentSourceRecords();
            var all = _recordManager.ListAllRecords()
                .Select(record =>
                {
                    // A record belongs to the open source when its reference id matches the
                    // manager's identity ordinally; when the reference id is blank, its source
                    // identity is compared instead.
                    var storedRecordIsOpen = string.Equals(
                        string.IsNullOrWhiteSpace(record.SourceReferenceId) ? record.SourceIdentity : record.SourceReferenceId,
                        _recordManager.SourceIdentity,
                        StringComparison.Ordinal);
                    // Only the active record carries a save marker. A pending first commit
                    // ("首次未保存") takes precedence over ordinary unsaved changes ("未保存").
                    var saveStatus = _activeRecord is not null
                        && string.Equals(record.LayoutId, _activeRecord.LayoutId, StringComparison.Ordinal)
                        ? _session.IsNewPendingFirstCommit
                            ? "首次未保存"
                            : _session.HasUnsavedChanges ? "未保存" : string.Empty
                        : string.Empty;
                    // For example, a record "Map A" from another database at C:\data\city.gdb with
                    // unsaved edits is labelled "Map A · city.gdb · 未保存", and a non-empty source
                    // status is appended after that.
                    var displayLabel = storedRecordIsOpen
                        ? record.Name
                        : $"{record.Name} · {System.IO.Path.GetFileName(record.SourcePath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))}";
                    if (!string.IsNullOrEmpty(saveStatus))
                        displayLabel += $" · {saveStatus}";
                    var sourceStatus = DescribeSourceStatus(record.SourceStatus);
                    if (!string.IsNullOrEmpty(sourceStatus))
                        displayLabel += $" · {sourceStatus}";
                    // The file-name column trims trailing separators first, because GetFileName of
                    // a path ending in a separator returns an empty string.
                    return new LayoutRecordListItem(
                        record,
                        record.Name,
                        displayLabel,
                        storedRecordIsOpen,
                        false,
                        System.IO.Path.GetFileName(
                            record.SourcePath.TrimEnd(
                                System.IO.Path.DirectorySeparatorChar,
                                System.IO.Path.AltDirectorySeparatorChar)),
                        record.SourcePath,
                        FormatLayoutLastUsed(record.ModifiedUtc));
                })
                .ToList();
            // The session is told whether any record exists at all.
            _session.UpdateCatalog(all.Count > 0);
            LayoutRecordCombo.ItemsSource = all;
            // A new list gets a new default view without a filter, so the search filter must be
            // applied again after each assignment.
            ApplyLayoutRecordSearchFilter();
            // List items are rebuilt on every refresh, so the active record is matched by LayoutId
            // rather than by reference.
            LayoutRecordCombo.SelectedItem = _activeRecord is null
                ? null
                : all.FirstOrDefault(item => string.Equals(item.Record?.LayoutId, _activeRecord.LayoutId, StringComparison.Ordinal));
            if (_activeRecord is null)
                LayoutRecordCombo.Text = "选择布局";
            LayoutRecordCombo.IsEnabled = !_session.IsSwitching && all.Count > 0;
            BtnSaveLayout.IsEnabled = !_session.IsSwitching && _activeRecord is not null;
            BtnRenameLayout.IsEnabled = !_session.IsSwitching && _activeRecord is not null;
            BtnCreateLayout.IsEnabled = !_session.IsSwitching;
            // Delete additionally requires at least one record for the current source; every
            // button except create needs an active record, and all are off during a switch.
            BtnDeleteLayout.IsEnabled = !_session.IsSwitching && _activeRecord is not null && current.Count > 0;
            LayoutEmptyStateTitle.Text = "布局首页";
            // The home list is a separate copy sorted newest first, so the combo's search filter
            // does not affect it.
            LayoutHomeRecentItems.ItemsSource = all
                .OrderByDescending(item => item.Record?.ModifiedUtc)
                .ToList();
            LayoutHomeRecentSection.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            LayoutHomeEmptyPanel.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateLayoutSurfaceState();
        }
        finally
        {
            _suppressRecordSelection = false;
        }
    }

    /// <summary>
    /// Compares local calendar dates with DateTime.Today. For example, a record modified today at
    /// 14:05 local time shows "今天 14:05", yesterday's shows "昨天 14:05", and anything older shows
    /// the full date and time.
    /// </summary>
    private static string FormatLayoutLastUsed(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        var today = DateTime.Today;
        if (local.Date == today)
            return "今天 " + local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        if (local.Date == today.AddDays(-1))
            return "昨天 " + local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        // 日期格式 yyyy-MM-dd 是语言无关的稳定信息格式，显式使用当前文化。
        return local.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A trimmed empty query shows every item. Otherwise an item matches when its display label or
    /// its source path contains the query, ignoring case under the current culture.
    /// </summary>
    private void ApplyLayoutRecordSearchFilter()
    {
        if (LayoutRecordCombo.ItemsSource is null) return;
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(LayoutRecordCombo.ItemsSource);
        var query = _layoutRecordSearchText.Trim();
        view.Filter = candidate => candidate is LayoutRecordListItem item
            && (query.Length == 0
                || item.DisplayLabel.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || item.SourcePath.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        view.Refresh();
    }

    /// <summary>
    /// Search tracking is switched off before anything else, so text changes caused by opening the
    /// drop-down do not filter the list.
    /// </summary>
    private void LayoutRecordCombo_DropDownOpened(object sender, EventArgs e)
    {
        _layoutRecordSearchActive = false;
        _layoutRecordSearchText = string.Empty;
        ApplyLayoutRecordSearchFilter();
        // Runs at Input priority so the template and its editable box exist. Clear() raises
        // TextChanged while tracking is still off, so that event is ignored, and tracking is
        // enabled only after the box is empty.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            LayoutRecordCombo.ApplyTemplate();
            if (LayoutRecordCombo.Template.FindName("PART_EditableTextBox", LayoutRecordCombo) is TextBox editableText)
            {
                editableText.Clear();
                editableText.Focus();
            }
            _layoutRecordSearchText = string.Empty;
            _layoutRecordSearchActive = true;
            ApplyLayoutRecordSearchFilter();
        }));
    }

    /// <summary>
    /// The search text typed into the editable box would otherwise stay visible, so the combo text
    /// is reset to the selected item's label or to the placeholder.
    /// </summary>
    private void LayoutRecordCombo_DropDownClosed(object? sender, EventArgs e)
    {
        _layoutRecordSearchActive = false;
        _layoutRecordSearchText = string.Empty;
        ApplyLayoutRecordSearchFilter();
        LayoutRecordCombo.Text = (LayoutRecordCombo.SelectedItem as LayoutRecordListItem)?.DisplayLabel ?? "选择布局";
    }

    /// <summary>
    /// Only text from the combo's own templated text box counts, and only while tracking is on;
    /// TextChanged bubbling up from other text boxes is ignored.
    /// </summary>
    private void LayoutRecordCombo_SearchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_layoutRecordSearchActive || e.OriginalSource is not TextBox textBox || !ReferenceEquals(textBox.TemplatedParent, LayoutRecordCombo))
            return;
        _layoutRecordSearchText = textBox.Text;
        ApplyLayoutRecordSearchFilter();
    }

    /// <summary>
    /// Ignored during a switch or when unbound. A rejected or invalid name aborts without changes.
    /// The active record is replaced with the renamed one so labels and later saves use the new
    /// name, and the drop-down is reopened after the list rebuild.
    /// </summary>
    private void LayoutRecordItemRename_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LayoutRecordInfoV1 record } || _recordManager is null || _session.IsSwitching) return;
        if (!LayoutNameRules.TryNormalize(RequestLayoutName(record.Name, "重命名布局"), out var normalized)) return;
        var renamed = _recordManager.ForRecord(record).Rename(record, normalized);
        if (_activeRecord?.LayoutId == renamed.LayoutId)
            _activeRecord = renamed;
        RefreshLayoutRecords();
        LayoutRecordCombo.IsDropDownOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Deleting the active record goes through the main delete path. Other records are archived
    /// only after a Yes, which comes from the test override when one is set and from a dialog
    /// otherwise. The drop-down is closed while the dialog is up and reopened afterwards.
    /// </summary>
    private void LayoutRecordItemDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LayoutRecordInfoV1 record } || _recordManager is null || _session.IsSwitching) return;
        LayoutRecordCombo.IsDropDownOpen = false;
        if (_activeRecord?.LayoutId == record.LayoutId)
        {
            DeleteLayoutRecord_Click(sender, e);
            return;
        }
        var decision = _layoutDeleteDecisionOverrideForSmoke?.Invoke()
            ?? MessageBox.Show(Window.GetWindow(this), $"删除布局“{record.Name}”？", "删除布局", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (decision != MessageBoxResult.Yes) return;
        _recordManager.ForRecord(record).ArchiveRecord(record);
        RefreshLayoutRecords();
        LayoutRecordCombo.IsDropDownOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Returns false when unbound and true at once when no record is open. If the user cancels over
    /// unsaved changes, the combo goes back to the active record and the method returns false.
    /// Otherwise the page is unbound from the record and true is returned.
    /// </summary>
    private bool ReturnToLayoutHome()
    {
        if (_recordManager is null) return false;
        if (_activeRecord is null) return true;
        if (!ResolveUnsavedChangesBeforeLeaving())
        {
            RestoreActiveRecordSelection();
            return false;
        }

        var hasRecords = _recordManager.ListAllRecords().Count > 0;
        ResetToUnboundLayoutState(hasRecords);
        RefreshLayoutRecords();
        UpdateSourceStatus();
        LayoutStatusText.Text = string.Empty;
        return true;
    }

    /// <summary>
    /// Only sets the combo selection; the selection handler then does the switch with all of its
    /// confirmations.
    /// </summary>
    private void LayoutHomeRecord_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LayoutRecordListItem { Record: not null } item } || _session.IsSwitching)
            return;
        LayoutRecordCombo.SelectedItem = LayoutRecordCombo.Items
            .OfType<LayoutRecordListItem>()
            .FirstOrDefault(candidate => string.Equals(
                candidate.Record?.LayoutId,
                item.Record.LayoutId,
                StringComparison.Ordinal));
    }

    private void LayoutHomeRecordDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LayoutRecordListItem { Record: not null } item }
            || _recordManager is null || _session.IsSwitching)
            return;

        // 删除确认必须先于 catalog 修改；取消时记录页 canvas 完全不变。
        var decision = _layoutDeleteDecisionOverrideForSmoke?.Invoke()
            ?? MessageBox.Show(Window.GetWindow(this), $"删除布局“{item.Record.Name}”？", "删除布局", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (decision != MessageBoxResult.Yes)
            return;
        try
        {
            // Archives through the static path with the layouts root. Any exception is logged and
            // reported in a dialog, and the list is then not refreshed.
            LayoutRecordManager.ArchiveStoredRecord(item.Record, _recordManager.LayoutsRoot);
            RefreshLayoutRecords();
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("布局首页删除失败：" + ex.Message);
            MessageBox.Show(Window.GetWindow(this), "删除布局失败。", "删除布局", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReturnLayoutHome_Click(object sender, RoutedEventArgs e)
    {
        ReturnToLayoutHome();
    }

    /// <summary>
    /// Returns false when no combo item carries the id. Setting the selection goes through the
    /// normal switch handler.
    /// </summary>
    internal bool SelectLayoutRecord(string layoutId)
    {
        var item = LayoutRecordCombo.Items
            .OfType<LayoutRecordListItem>()
            .FirstOrDefault(candidate => string.Equals(candidate.Record?.LayoutId, layoutId, StringComparison.Ordinal));
        if (item is null)
            return false;

        LayoutRecordCombo.SelectedItem = item;
        return true;
    }

    /// <summary>
    /// Records for the open source pass without asking; otherwise only an explicit Yes allows
    /// switching. With no manager, the answer is always false.
    /// </summary>
    private bool ConfirmSourceSwitch(LayoutRecordInfoV1 record)
    {
        if (_recordManager is null)
            return false;
        var storedRecordIsOpen = string.Equals(
            string.IsNullOrWhiteSpace(record.SourceReferenceId) ? record.SourceIdentity : record.SourceReferenceId,
            _recordManager.SourceIdentity,
            StringComparison.Ordinal);
        if (storedRecordIsOpen)
            return true;
        return (_sourceSwitchDecisionOverrideForSmoke?.Invoke()
            ?? MessageBox.Show(Window.GetWindow(this), $"布局“{record.Name}”使用数据库“{record.SourceDisplayName}”。是否切换数据库？", "切换数据库", MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Ignored while suppressed, while a switch runs, when unbound or for a re-selection of the
    /// active record. The placeholder item returns to the home view. The source prompt comes before
    /// the unsaved-changes prompt, and declining either one restores the previous selection.
    /// </summary>
    private async void LayoutRecordCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRecordSelection || _session.IsSwitching || _recordManager is null || LayoutRecordCombo.SelectedItem is not LayoutRecordListItem item)
            return;
        if (item.IsPlaceholder)
        {
            ReturnToLayoutHome();
            return;
        }
        if (item.Record is null)
            return;
        if (_activeRecord is not null && string.Equals(_activeRecord.LayoutId, item.Record.LayoutId, StringComparison.Ordinal))
            return;
        if (!ConfirmSourceSwitch(item.Record))
        {
            RestoreActiveRecordSelection();
            return;
        }
        if (!ResolveUnsavedChangesBeforeLeaving())
        {
            RestoreActiveRecordSelection();
            return;
        }

        // The save is flushed and any render cancelled before the switch starts. IsSwitching then
        // stays true across the await, so further selections are ignored and the buttons are
        // disabled by the refresh.
        FlushPendingSave();
        CancelLayoutSceneRefresh("layout-record-selection");
        _session.BeginSwitch();
        BeginLayoutRecordSwitchProgress();
        try
        {
            _session.MarkSceneRendering();
            RefreshLayoutRecords();
            // The record is committed only after its scene restores. Otherwise the scene is marked
            // ready again and the combo returns to the old record.
            if (await RestoreSceneBeforeCommitAsync(item.Record))
                SwitchLayoutRecord(item.Record, false);
            else
            {
                _session.MarkSceneReady(LayoutMapImage.Source is not null);
                RestoreActiveRecordSelection();
            }
        }
        finally
        {
            EndLayoutRecordSwitchProgress();
            _session.EndSwitch();
            RefreshLayoutRecords();
        }
    }

    private void BeginLayoutRecordSwitchProgress()
    {
        LayoutRecordSwitchProgressBar.Visibility = Visibility.Visible;
    }

    private void EndLayoutRecordSwitchProgress()
    {
        LayoutRecordSwitchProgressBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns false when nothing subscribes to scene switch requests. A true result stores the
    /// restored runtime snapshot and the incomplete flag for the following commit, and a false
    /// result clears them. An exception is logged and reported as false, with the stored values
    /// left untouched.
    /// </summary>
    private async Task<bool> RestoreSceneBeforeCommitAsync(LayoutRecordInfoV1 record)
    {
        var handler = LayoutSceneSwitchRequested;
        if (handler is null)
            return false;
        try
        {
            var request = ReadLayoutSceneSwitchRequest(record);
            var restored = await handler(request);
            if (restored)
            {
                _pendingRestoredRuntimeSnapshot = request.RestoredRuntimeSnapshot;
                _pendingIncompleteRestore = request.IsIncompleteRestore;
            }
            else
            {
                _pendingRestoredRuntimeSnapshot = null;
                _pendingIncompleteRestore = false;
            }
            return restored;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("布局场景切换失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Resolves to false at once when no record is active.
    /// </summary>
    internal Task<bool> RestoreActiveLayoutSceneAsync()
    {
        return _activeRecord is null
            ? Task.FromResult(false)
            : RestoreSceneBeforeCommitAsync(_activeRecord);
    }

    /// <summary>
    /// Reselects under suppression so the programmatic change does not start another switch. With
    /// no active record, no item matches and the selection is cleared.
    /// </summary>
    private void RestoreActiveRecordSelection()
    {
        _suppressRecordSelection = true;
        try
        {
            LayoutRecordCombo.SelectedItem = LayoutRecordCombo.Items
                .OfType<LayoutRecordListItem>()
                .FirstOrDefault(item => string.Equals(item.Record?.LayoutId, _activeRecord?.LayoutId, StringComparison.Ordinal));
        }
        finally
        {
            _suppressRecordSelection = false;
        }
    }
}
