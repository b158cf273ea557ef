/*
 * Loads a layer's attribute records into a DataTable and shows them in a WPF DataGrid, either as
 * one bulk read capped by a row count and a memory-pressure check, or one page at a time. Reads
 * run off the UI thread against a freshly opened session, and the results are copied into shared
 * window state: the table, field lists, numeric field names, field metadata and paging fields.
 * Every view change then goes through RefreshGridView, which applies the search text and the
 * selected-only filter through a hidden per-row flag column, rebinds the grid and refreshes row
 * visuals, status text and statistics windows. Page reads are tracked through
 * _attributePageRequests so that a stale result or error from a superseded request is dropped.
 */
using GDBPreviewer.Abstractions;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataObject = System.Windows.DataObject;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using WpfSize = System.Windows.Size;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace GdbSchemaParser;

/// <summary>
/// 属性表窗口 - 类似 ArcGIS 的属性表显示所有要素属性
/// </summary>
internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// Reads all data in background thread, then populates UI.
    /// </summary>
    public async Task LoadAsync()
    {
        // The progress dialog owns the cancellation token used by the worker read, and it is
        // completed in the finally block whatever the outcome.
        var progress = new ProgressController(this, "加载属性表");
        progress.Show();
        var token = progress.Token;
        var canceled = false;
        var failed = false;

        try
        {
            _statusText.Text = "正在读取属性表，请稍候…";
            AttributeDataReadResult readResult;
            // Task.Run throws OperationCanceledException if the token is already canceled before
            // the read starts. ConfigureAwait(true) resumes on the UI thread, which everything
            // after the await needs because it touches controls and window state.
            using (DiagnosticsLog.Measure("属性表加载 " + _layerName))
                readResult = await Task.Run(() =>
                {
                    progress.ReportPercent(0, "正在读取图层信息...");
                    return ReadData(progress, token);
                }, token).ConfigureAwait(true);
            var (table, truncated, fields, numericFieldNames, metadata) = (
                readResult.Table,
                readResult.Truncated,
                readResult.Fields,
                readResult.NumericFieldNames,
                readResult.FieldMetadata);
            // Paging state must be applied before the status text is built, because
            // BuildPagedStatusText and GetAttributePageCount read these fields.
            ApplyPagingState(readResult.Paging);

            _fullTable = table;
            _layerFields = fields.ToList();
            // Only a full load re-initializes visible fields and clears the active field and sort;
            // a page load keeps them so they carry across pages.
            InitializeVisibleFields(fields);
            // The internal columns must exist before RefreshGridView, which writes the visible
            // flag into every row when a filter is active.
            EnsureInternalColumns(_fullTable);
            _numericFieldNames.Clear();
            foreach (var numericFieldName in numericFieldNames)
                _numericFieldNames.Add(numericFieldName);
            _fieldMetadata.Clear();
            foreach (var fieldMetadata in metadata)
                _fieldMetadata[fieldMetadata.Name] = fieldMetadata;
            _selectedRows.Clear();
            _selectedFieldNames.Clear();
            _activeFieldName = null;
            _columnSelectionAnchorFieldName = null;
            _currentSortDescription = string.Empty;
            _currentSortExpression = string.Empty;
            _showSelectedOnly = false;
            var baseStatusText = _isPagedMode
                ? BuildPagedStatusText()
                : $"共 {_fullTable.Rows.Count:N0} 条记录，{GetUserColumnCount()} 个字段";
            // The truncation note is added only in unpaged mode. Truncation there means the row
            // cap or the memory check stopped the read early.
            var truncationSuffix = !_isPagedMode && truncated
                ? $"（数据量过大，仅加载前 {_fullTable.Rows.Count:N0} 条，可能因行数上限或内存保护而截断）"
                : string.Empty;
            UpdateRowLimitText(truncated);

            _baseStatusText = baseStatusText + truncationSuffix;
            _baseStatusForeground = !_isPagedMode && truncated ? Theme.Warning : Theme.TextSecondary;

            // Recovered edits and the edit-session projection are applied before sorting and
            // binding, so the first rendered view already shows them.
            RestoreRecoveredEditsAfterLoad();
            ApplyEditSessionProjectionToCurrentPage();
            ApplyCurrentSortToLoadedTable();
            RefreshGridView();
            UpdatePagingControls();
            UpdateEditButtonState();
        }
        catch (OperationCanceledException)
        {
            canceled = true;
            _statusText.Text = "已取消加载";
            _statusText.Foreground = Theme.TextSecondary;
        }
        catch (Exception ex)
        {
            failed = true;
            _statusText.Text = "加载失败：" + ex.Message;
            _statusText.Foreground = Theme.Danger;
            DiagnosticsLog.Error("属性表加载失败：" + _layerName + " - " + ex.Message);
        }
        finally
        {
            progress.Complete(canceled ? "已取消" : failed ? "加载失败" : "加载完成");
        }
    }

    /// <summary>
    /// Loads one page in paged mode and replaces the current table with it. Grid selection and
    /// focus are reset, but the sort is re-applied.
    /// </summary>
    private async Task LoadAttributePageAsync(int pageIndex)
    {
        if (!_isPagedMode || pageIndex < 0)
            return;

        // Clamps to the last page, for example to index 2 when there are 2,500 features at 1,000
        // per page. A negative index has already returned.
        pageIndex = Math.Min(pageIndex, GetAttributePageCount() - 1);
        var progress = new ProgressController(this, "读取属性页");
        progress.Show();
        var request = _attributePageRequests.Begin(progress.Token);
        var token = request.Token;
        var canceled = false;
        var failed = false;
        try
        {
            _statusText.Text = "正在读取属性页，请稍候...";
            var readResult = await _attributePageRequests.RunAsync(
                request,
                requestToken => ReadPagedAttributeData(pageIndex, progress, requestToken)).ConfigureAwait(true);
            // When a newer request has replaced this one, its result is discarded and reported as
            // canceled. The early return still runs the finally block.
            if (!_attributePageRequests.IsCurrent(request))
            {
                canceled = true;
                return;
            }
            var (table, truncated, fields, numericFieldNames, metadata) = (
                readResult.Table,
                readResult.Truncated,
                readResult.Fields,
                readResult.NumericFieldNames,
                readResult.FieldMetadata);
            ApplyPagingState(readResult.Paging);

            _fullTable = table;
            _layerFields = fields.ToList();
            EnsureInternalColumns(_fullTable);
            _numericFieldNames.Clear();
            foreach (var numericFieldName in numericFieldNames)
                _numericFieldNames.Add(numericFieldName);
            _fieldMetadata.Clear();
            foreach (var fieldMetadata in metadata)
                _fieldMetadata[fieldMetadata.Name] = fieldMetadata;
            _selectedRows.Clear();
            _selectedFieldNames.Clear();
            _focusedPreviewRow = null;
            _focusedPreviewRows.Clear();
            _showSelectedOnly = false;
            _baseStatusText = BuildPagedStatusText();
            _baseStatusForeground = Theme.TextSecondary;
            UpdateRowLimitText(truncated);
            ApplyEditSessionProjectionToCurrentPage();
            ApplyCurrentSortToLoadedTable();
            RefreshGridView();
            UpdatePagingControls();
            UpdateEditButtonState();
        }
        catch (OperationCanceledException)
        {
            canceled = true;
            // Cancellation and error messages are shown only for the latest request, so an older
            // failing read cannot overwrite the status of a newer one.
            if (_attributePageRequests.IsLatest(request))
                ShowTransientStatus("已取消读取属性页。", Theme.TextSecondary);
        }
        catch (Exception ex)
        {
            failed = true;
            if (_attributePageRequests.IsLatest(request))
            {
                ShowTransientStatus("读取属性页失败：" + ex.Message, Theme.Danger);
                DiagnosticsLog.Error($"读取属性页失败：{_layerName} page={pageIndex} - {ex.Message}");
            }
        }
        finally
        {
            progress.Complete(canceled ? "已取消" : failed ? "读取失败" : "读取完成");
            // The request is completed after the progress dialog, on every path, including the
            // stale-result return.
            _attributePageRequests.Complete(request);
        }
    }

    private void ApplyPagingState(AttributePagingState? paging)
    {
        // A null paging state means unpaged mode, and every paging field falls back to zero or
        // false.
        _isPagedMode = paging.HasValue;
        _attributePageIndex = paging?.PageIndex ?? 0;
        _totalFeatureCount = paging?.TotalFeatureCount ?? 0;
        _hasNextAttributePage = paging?.HasNextPage ?? false;
    }

    private void ApplyFilter()
    {
        if (_fullTable == null)
            return;

        RefreshGridView();
    }

    /// <summary>
    /// Choosing the mode that is already active only re-syncs the toggles. A real switch clears the
    /// focused preview rows, which are only drawn in selected-only view, and refreshes the grid.
    /// </summary>
    private void SwitchRecordView(bool showSelectedOnly)
    {
        if (_showSelectedOnly == showSelectedOnly)
        {
            UpdateRecordViewToggles();
            return;
        }
        _showSelectedOnly = showSelectedOnly;
        _focusedPreviewRow = null;
        _focusedPreviewRows.Clear();
        RefreshGridView();
    }

    /// <summary>
    /// Rebuilds the view from _fullTable. With no search text and all rows shown, it clears the
    /// filter and counts every row. Otherwise it writes a boolean into each row's visible column
    /// and filters the DataView on that flag, so the cost is one pass over all rows per refresh.
    /// </summary>
    private void RefreshGridView()
    {
        if (_fullTable == null)
            return;

        var query = _searchBox?.Text.Trim() ?? string.Empty;
        if (!_showSelectedOnly && string.IsNullOrEmpty(query))
        {
            _fullTable.DefaultView.RowFilter = string.Empty;
            _displayedRowCount = _fullTable.Rows.Count;
        }
        else
        {
            var visibleRows = 0;
            foreach (DataRow row in _fullTable.Rows)
            {
                // A row passes when it is selected (or the view shows all rows) and when the query
                // is empty or matches one of its user columns.
                var visible = (!_showSelectedOnly || _selectedRows.Contains(row)) &&
                              (string.IsNullOrEmpty(query) || RowMatchesSearch(row, query));
                row[VisibleFilterColumnName] = visible;
                if (visible)
                    visibleRows++;
            }
            _fullTable.DefaultView.RowFilter = "[__GDBPreviewerVisible] = true";
            _displayedRowCount = visibleRows;
        }
        // The flag is held while the source and selection are replaced, and the finally block
        // clears it even if updating column visibility throws.
        _isSyncingSelection = true;
        try
        {
            _dataGrid.ItemsSource = _fullTable.DefaultView;
            _dataGrid.SelectedItems.Clear();
            UpdateColumnVisibility();
        }
        finally
        {
            _isSyncingSelection = false;
        }
        // Row containers are generated only after layout, so selection colours are applied later
        // at Loaded priority instead of right away.
        Dispatcher.BeginInvoke(new Action(RefreshVisibleRowSelectionVisuals), DispatcherPriority.Loaded);
        UpdateViewStatus();
        UpdateRecordViewToggles();
        UpdateRowHeaderWidth();
        RefreshOpenStatisticsWindows();
    }

    private void UpdateRowHeaderWidth()
    {
        if (_dataGrid is null)
            return;

        // Width grows with the digit count of the displayed row count: 12,345 rows gives 5*8+18 =
        // 58, while 9 rows gives 26, which is raised to the 36 minimum.
        var digits = Math.Max(1, _displayedRowCount.ToString(CultureInfo.InvariantCulture).Length);
        _dataGrid.RowHeaderWidth = Math.Max(36, digits * 8 + 18);
    }

    private void UpdateRecordViewToggles()
    {
        // The toggles may not exist yet when this runs, so it does nothing until they are created.
        if (_allRowsToggle == null || _selectedRowsToggle == null)
            return;

        _allRowsToggle.IsChecked = !_showSelectedOnly;
        _selectedRowsToggle.IsChecked = _showSelectedOnly;
        _allRowsToggle.Background = _showSelectedOnly ? Theme.Surface : Theme.Selection;
        _allRowsToggle.BorderBrush = _showSelectedOnly ? Theme.Border : Theme.SelectionBorder;
        _selectedRowsToggle.Background = _showSelectedOnly ? Theme.Selection : Theme.Surface;
        _selectedRowsToggle.BorderBrush = _showSelectedOnly ? Theme.SelectionBorder : Theme.Border;
    }

    private void RefreshOpenStatisticsWindows()
    {
        // Iterates a copy, so the window list can change during a refresh without breaking the
        // loop.
        foreach (var statisticsWindow in _statisticsWindows.ToList())
            statisticsWindow.RefreshStatistics();
    }

    private void UpdateRowLimitText(bool truncated)
    {
        if (_rowLimitText == null)
            return;

        if (_isPagedMode)
        {
            _rowLimitText.Text = $"分页读取，每页 {_attributePageSize:N0} 行";
            _rowLimitText.Foreground = Theme.TextTertiary;
            return;
        }

        // In unpaged mode a truncated load shows the MaxRows cap, and a complete load shows the
        // row count; a missing table counts as 0.
        _rowLimitText.Text = truncated
            ? $"最多加载 {MaxRows:N0} 行"
            : $"共 {_fullTable?.Rows.Count ?? 0:N0} 行";
        _rowLimitText.Foreground = truncated ? Theme.Warning : Theme.TextTertiary;
    }

    private void UpdatePagingControls()
    {
        if (_prevPageBtn == null || _nextPageBtn == null || _pageJumpBox == null || _pageJumpBtn == null || _pageInfoText == null)
            return;

        var visibility = _isPagedMode ? Visibility.Visible : Visibility.Collapsed;
        _prevPageBtn.Visibility = visibility;
        _nextPageBtn.Visibility = visibility;
        _pageJumpBox.Visibility = visibility;
        _pageJumpBtn.Visibility = visibility;
        _pageInfoText.Visibility = visibility;

        if (!_isPagedMode)
            return;

        // Uses long arithmetic so a large page index times the page size cannot overflow int. Page
        // index 2 with 1,000 per page and 500 loaded rows of 2,500 gives rows 2,001-2,500.
        var first = _totalFeatureCount == 0 ? 0
            : (long)_attributePageIndex * _attributePageSize + 1;
        var last = Math.Min(_totalFeatureCount,
            (long)_attributePageIndex * _attributePageSize + (_fullTable?.Rows.Count ?? 0));
        var pageCount = GetAttributePageCount();
        _prevPageBtn.IsEnabled = _attributePageIndex > 0;
        // Next is enabled from the provider's HasNextPage flag, not from the computed page count.
        _nextPageBtn.IsEnabled = _hasNextAttributePage;
        _pageJumpBox.Text = (_attributePageIndex + 1).ToString(CultureInfo.CurrentCulture);
        _pageJumpBox.IsEnabled = pageCount > 1;
        _pageJumpBtn.IsEnabled = pageCount > 1;
        _pageInfoText.Text = $"第 {first:N0}-{last:N0} / {_totalFeatureCount:N0} 行 · 第 {_attributePageIndex + 1:N0}/{pageCount:N0} 页";
    }

    private int GetAttributePageCount()
    {
        // An empty or unknown total still reports one page, so the clamp in LoadAttributePageAsync
        // never goes below index 0.
        if (_totalFeatureCount <= 0)
            return 1;
        // Rounds up: 2,500 features at 1,000 per page gives ceil(2.5) = 3 pages.
        return (int)Math.Max(1, Math.Ceiling(_totalFeatureCount / (double)_attributePageSize));
    }

    private async Task JumpToAttributePageAsync()
    {
        if (!_isPagedMode || _pageJumpBox is null)
            return;
        // Tries the current culture first, then the invariant one, and both accept group
        // separators, so "1,200" parses as 1200. On failure the box is reset to the current page.
        if (!int.TryParse(_pageJumpBox.Text.Trim(), NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var requestedPage)
            && !int.TryParse(_pageJumpBox.Text.Trim(), NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out requestedPage))
        {
            ShowTransientStatus("请输入有效页码。", Theme.Warning);
            _pageJumpBox.Text = (_attributePageIndex + 1).ToString(CultureInfo.CurrentCulture);
            return;
        }
        var pageCount = GetAttributePageCount();
        if (requestedPage < 1 || requestedPage > pageCount)
        {
            ShowTransientStatus($"页码范围为 1 - {pageCount:N0}。", Theme.Warning);
            _pageJumpBox.Text = (_attributePageIndex + 1).ToString(CultureInfo.CurrentCulture);
            return;
        }
        var targetIndex = requestedPage - 1;
        // Asking for the page already shown does nothing and starts no read.
        if (targetIndex == _attributePageIndex)
            return;
        await LoadAttributePageAsync(targetIndex).ConfigureAwait(true);
    }

    /// <summary>
    /// Case-insensitive ordinal substring match over every column that IsInternalColumn does not
    /// exclude. A DBNull value becomes an empty string, so an empty field never matches a non-empty
    /// query.
    /// </summary>
    private bool RowMatchesSearch(DataRow row, string query)
    {
        if (_fullTable == null)
            return false;

        return _fullTable.Columns
            .Cast<DataColumn>()
            .Where(column => !IsInternalColumn(column.ColumnName))
            .Any(col => (row[col]?.ToString() ?? string.Empty)
                .IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // The header is the 1-based position in the current filtered view, not the feature ID.
        // Containers are reused, so the selection visual is re-applied on every load.
        e.Row.Header = e.Row.GetIndex() + 1;
        ApplyRowSelectionVisual(e.Row);
    }

    private void RefreshVisibleRowSelectionVisuals()
    {
        if (_dataGrid is null)
            return;

        foreach (var row in FindVisualChildren<DataGridRow>(_dataGrid))
            ApplyRowSelectionVisual(row);
    }

    private void ApplyVisibleItemSelectionVisuals(IEnumerable items)
    {
        foreach (var item in items)
        {
            if (_dataGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                ApplyRowSelectionVisual(row);
        }
    }

    /// <summary>
    /// Colours a row from _selectedRows. The focused style overrides the selected style and applies
    /// only in selected-only view; other rows drop their local brushes. DataGrid IsSelected mirrors
    /// the selection only in the all-rows view, so in selected-only view the grid shows no native
    /// selection.
    /// </summary>
    private void ApplyRowSelectionVisual(DataGridRow row)
    {
        var selected = row.Item is DataRowView { Row: var dataRow } && _selectedRows.Contains(dataRow);
        var focused = _showSelectedOnly && row.Item is DataRowView focusedRowView && _focusedPreviewRows.Contains(focusedRowView.Row);
        if (focused)
        {
            row.Background = _focusedRowBrush;
            row.Foreground = Theme.TextPrimary;
        }
        else if (selected)
        {
            row.Background = _selectedRowBrush;
            row.Foreground = Theme.TextPrimary;
        }
        else
        {
            row.ClearValue(BackgroundProperty);
            row.ClearValue(ForegroundProperty);
        }

        var isSelected = !_showSelectedOnly && selected;
        if (row.IsSelected == isSelected)
            return;

        // Saves and restores the previous flag value instead of forcing false, so a call made
        // inside RefreshGridView's synced block leaves that flag set.
        var previousSyncState = _isSyncingSelection;
        _isSyncingSelection = true;
        try
        {
            row.IsSelected = isSelected;
        }
        finally
        {
            _isSyncingSelection = previousSyncState;
        }
    }

    /// <summary>
    /// Lazy depth-first walk of the visual tree. It keeps descending below a match, so nested
    /// elements of the same type are also returned.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                yield return typed;
            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        => FindVisualChildren<T>(parent).FirstOrDefault();

    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T match)
                return match;
            child = GetSafeParent(child);
        }
        return null;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent throws InvalidOperationException for elements that are not Visual
    /// or Visual3D. For those, and for visuals without a visual parent, it falls back to the
    /// logical parent.
    /// </summary>
    private static DependencyObject? GetSafeParent(DependencyObject child)
    {
        try
        {
            var visualParent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            if (visualParent != null)
                return visualParent;
        }
        catch (InvalidOperationException)
        {
        }

        return LogicalTreeHelper.GetParent(child);
    }

    /// <summary>
    /// Opens its own session for each call and disposes it on return. It builds the same column
    /// layout as the unpaged read, and keeps field aliases that differ from the name ignoring case.
    /// An out-of-range layer index yields an empty table with paging state (0, 0, false), so the
    /// window stays in paged mode with no rows.
    /// </summary>
    private AttributeDataReadResult ReadPagedAttributeData(
        int pageIndex,
        ProgressController? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var session = PreviewerRuntime.Kernel.Open(_gdbPath);
        var layers = session.GetLayers();
        if (_layerIndex < 0 || _layerIndex >= layers.Count)
            return new AttributeDataReadResult(new DataTable(), false, Array.Empty<(string, string)>(),
                Array.Empty<string>(), Array.Empty<FieldMetadata>(), new AttributePagingState(0, 0, false));
        var layer = layers[_layerIndex];
        var dt = new DataTable();
        var fields = new List<(string, string)>();
        var numericFieldNames = new List<string>();
        var metadata = new List<FieldMetadata>();
        // The hidden feature-ID column is added first, and the visible FID column gets a name from
        // MakeUniqueColumnName, so a layer field called FID gets a different name rather than a
        // duplicate column.
        dt.Columns.Add(new DataColumn(FeatureIdColumnName, typeof(string)));
        var fidColumnName = MakeUniqueColumnName(dt, "FID");
        dt.Columns.Add(new DataColumn(fidColumnName, typeof(string)));
        fields.Add((fidColumnName, string.Empty));
        metadata.Add(new FieldMetadata(fidColumnName, string.Empty, "OID", FieldKind.Identifier, null));
        numericFieldNames.Add(fidColumnName);
        var fieldColumnNames = new List<string>(layer.Fields.Count);
        foreach (var field in layer.Fields)
        {
            var columnName = MakeUniqueColumnName(dt, field.Name);
            fieldColumnNames.Add(columnName);
            var alias = string.Equals(field.Alias, field.Name, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : field.Alias;
            var fieldTypeName = DescribeFeatureStreamFieldType(field.NativeType);
            dt.Columns.Add(new DataColumn(columnName, typeof(string)));
            // Each field gets a display column holding formatted text and a companion column
            // holding the raw value. Both are string-typed.
            dt.Columns.Add(new DataColumn(RawValueColumnName(columnName), typeof(string)));
            fields.Add((columnName, alias));
            metadata.Add(new FieldMetadata(columnName, alias, fieldTypeName,
                InferFeatureStreamFieldKind(field.NativeType, columnName), field.Schema));
            if (IsFeatureStreamNumericType(field.NativeType))
            {
                numericFieldNames.Add(columnName);
            }
        }
        // The index is floored at 0 only after the schema is built. The result uses
        // page.Request.PageIndex from the provider, so the window shows whichever page was
        // actually returned.
        pageIndex = Math.Max(0, pageIndex);
        progress?.ReportPercent(0, $"正在读取第 {pageIndex + 1:N0} 页...");
        cancellationToken.ThrowIfCancellationRequested();
        var page = session.ReadAttributePage(new AttributePageRequest(
            _layerIndex, pageIndex, _attributePageSize, layer.Fields.Count, null, null), cancellationToken);
        var loadedRows = 0;
        foreach (var feature in page.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = dt.NewRow();
            var fidText = feature.Fid.ToString(CultureInfo.InvariantCulture);
            row[FeatureIdColumnName] = fidText;
            row[fidColumnName] = fidText;
            for (var i = 0; i < layer.Fields.Count; i++)
            {
                // Features with fewer values than the layer has fields get DBNull for the missing
                // trailing fields instead of an index error.
                var rawValue = i < feature.Values.Count ? feature.Values[i] : null;
                row[RawValueColumnName(fieldColumnNames[i])] = rawValue ?? (object)DBNull.Value;
                row[fieldColumnNames[i]] = rawValue == null
                    ? DBNull.Value
                    : FormatFeatureStreamFieldValue(rawValue, layer.Fields[i].NativeType);
            }
            dt.Rows.Add(row);
            loadedRows++;
        }
        DiagnosticsLog.Perf($"属性页读取 {_layerName}: page={page.Request.PageIndex}, rows={loadedRows:N0}, total={page.TotalFeatureCount:N0}, provider={page.ReadElapsedMilliseconds}ms");
        // The truncated flag is true whenever other pages exist in either direction.
        return new AttributeDataReadResult(dt, page.HasNextPage || page.HasPreviousPage, fields.ToArray(),
            numericFieldNames.ToArray(), metadata.ToArray(), new AttributePagingState(
                page.Request.PageIndex, page.TotalFeatureCount, page.HasNextPage));
    }

    private string BuildPagedStatusText()
    {
        var first = _totalFeatureCount == 0 ? 0
            : (long)_attributePageIndex * _attributePageSize + 1;
        var last = Math.Min(_totalFeatureCount,
            (long)_attributePageIndex * _attributePageSize + (_fullTable?.Rows.Count ?? 0));
        return $"第 {first:N0}-{last:N0} / {_totalFeatureCount:N0} 条记录，{GetUserColumnCount()} 个字段（分页读取，第 {_attributePageIndex + 1:N0}/{GetAttributePageCount():N0} 页）";
    }

    /// <summary>
    /// Unpaged bulk read that fills the caller's table and lists in place. Aliases follow the paged
    /// reader's rule (empty when equal to the name ignoring case). The read stops at 10,000,000 rows or when memory pressure goes above
    /// MemoryLoadAbortThreshold.
    /// </summary>
    private AttributeDataReadResult ReadFeatureStreamData(
        DataTable dt,
        List<(string, string)> fieldsMeta,
        List<string> numericFieldNames,
        List<FieldMetadata> fieldMetadata,
        ProgressController? progress,
        CancellationToken cancellationToken)
    {
        using var session = PreviewerRuntime.Kernel.Open(_gdbPath);
        var layers = session.GetLayers();
        if (_layerIndex < 0 || _layerIndex >= layers.Count)
            return CreateUnpagedReadResult(dt, false, fieldsMeta, numericFieldNames, fieldMetadata);

        var layer = layers[_layerIndex];
        var fields = layer.Fields;

        // 添加 FID 列
        dt.Columns.Add(new DataColumn(FeatureIdColumnName, typeof(string)));
        var fidColumnName = MakeUniqueColumnName(dt, "FID");
        dt.Columns.Add(new DataColumn(fidColumnName, typeof(string)));
        fieldsMeta.Add((fidColumnName, ""));
        fieldMetadata.Add(new FieldMetadata(fidColumnName, string.Empty, "OID", FieldKind.Identifier, null));
        numericFieldNames.Add(fidColumnName);
        var fieldColumnNames = new List<string>(fields.Count);

        // 添加字段列
        foreach (var field in fields)
        {
            var columnName = MakeUniqueColumnName(dt, field.Name);
            fieldColumnNames.Add(columnName);
            // OGR 类型名称
            var fieldTypeName = DescribeFeatureStreamFieldType(field.NativeType);

            var alias = string.Equals(field.Alias, field.Name, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : field.Alias;

            dt.Columns.Add(new DataColumn(columnName, typeof(string)));
            dt.Columns.Add(new DataColumn(RawValueColumnName(columnName), typeof(string)));
            fieldsMeta.Add((columnName, alias));
            fieldMetadata.Add(new FieldMetadata(columnName, alias, fieldTypeName,
                InferFeatureStreamFieldKind(field.NativeType, columnName), field.Schema));

            if (IsFeatureStreamNumericType(field.NativeType))
            {
                numericFieldNames.Add(columnName);
            }
        }

        // 读取所有要素的属性
        var truncated = false;
        // This local cap applies only to this method.
        const long MaxRows = 10_000_000;
        const long ProgressReportEveryRows = 16384;
        long rowCount = 0;
        // An unknown or zero feature count gives 0 as the progress total, and the message then
        // leaves out the "/ total" part.
        var totalForProgress = layer.FeatureCount > 0
            ? Math.Min(layer.FeatureCount, MaxRows)
            : 0;
        var fieldCount = fields.Count;
        session.ReadFeaturesStreaming(_layerIndex, fieldCount, false, feature =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The check runs before a row is added, so truncated is set only when a feature exists
            // beyond the cap; a layer with exactly 10,000,000 rows is not flagged.
            if (rowCount >= MaxRows)
            {
                truncated = true;
                return false; // abort enumeration
            }

            var row = dt.NewRow();
            row[FeatureIdColumnName] = feature.Fid.ToString(CultureInfo.InvariantCulture);
            row[fidColumnName] = feature.Fid.ToString(CultureInfo.InvariantCulture);

            for (var i = 0; i < fieldCount; i++)
            {
                var rawValue = i < feature.Values.Count ? feature.Values[i] : null;
                row[RawValueColumnName(fieldColumnNames[i])] = rawValue ?? (object)DBNull.Value;
                row[fieldColumnNames[i]] = rawValue == null
                    ? DBNull.Value
                    : FormatFeatureStreamFieldValue(rawValue, fields[i].NativeType);
            }

            dt.Rows.Add(row);
            ++rowCount;

            // Periodic memory pressure check + progress reporting
            if ((rowCount & (ProgressReportEveryRows - 1)) == 0)
            {
                // Stopping on memory pressure keeps the rows already added and marks the result
                // truncated.
                if (MemoryManager.Instance.GetMemoryPressure() > MemoryLoadAbortThreshold)
                {
                    truncated = true;
                    return false;
                }
                // Counts are clamped into int range for the progress API.
                progress?.Report(
                    (int)Math.Min(int.MaxValue, rowCount),
                    (int)Math.Min(int.MaxValue, totalForProgress),
                    "正在读取属性：" + rowCount.ToString("N0") + (totalForProgress > 0 ? " / " + totalForProgress.ToString("N0") : "") + " 行...");
            }

            return true;
        });
        return CreateUnpagedReadResult(dt, truncated, fieldsMeta, numericFieldNames, fieldMetadata);
    }
    /// <summary>
    /// Maps native integer type codes to display names, and any code not listed displays as String.
    /// </summary>
    private static string DescribeFeatureStreamFieldType(int ogrType) => ogrType switch
    {
        0 => "Integer",
        12 => "Integer64",
        2 => "Real",
        4 => "String",
        9 => "Date",
        10 => "Time",
        11 => "DateTime",
        _ => "String"
    };

    private static bool IsFeatureStreamNumericType(int ogrType) => ogrType is 0 or 12 or 2;

    /// <summary>
    /// The identifier-like name check wins over the type, so a numeric field whose name passes
    /// LooksLikeIdentifierName is an Identifier. Date and time codes become DateTime, other
    /// non-numeric types become FreeText, and the rest become Numeric.
    /// </summary>
    private static FieldKind InferFeatureStreamFieldKind(int ogrType, string fieldName)
    {
        if (LooksLikeIdentifierName(fieldName))
            return FieldKind.Identifier;
        if (ogrType is 9 or 10 or 11)
            return FieldKind.DateTime;
        if (!IsFeatureStreamNumericType(ogrType))
            return FieldKind.FreeText;
        return FieldKind.Numeric;
    }
}
