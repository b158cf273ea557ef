/*
 * Handles the attribute table's column menu, single- and multi-field sorting, geometry preview
 * panel, locating features from rows, and Ctrl shortcuts. Sorting flows from the column menu or
 * custom dialog into ApplySortRules, which writes a DataView sort expression that
 * ApplyCurrentSortToLoadedTable reapplies to each newly loaded table. Preview and locate paths
 * resolve rows to object IDs through TryGetRowOid and pass them, with an activation built from the
 * current layer, to the preview control or the FeatureLocateRequested event. These paths share the
 * selection state (_selectedRows, _focusedPreviewRow, _focusedPreviewRows, _showSelectedOnly) and
 * keep it in step with the grid's own selection.
 */
namespace GdbSchemaParser;

using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

internal sealed partial class AttributeTableWindow
{
    /// <summary>
    /// Matches each column's SortMemberPath against the field name, ignoring case, and returns -1
    /// when no column binds that field, so callers must check before indexing.
    /// </summary>
    private static int FindColumnIndex(IReadOnlyList<DataGridColumn> columns, string fieldName)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            if (columns[i].SortMemberPath.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private void ShowColumnContextMenu(DataGridColumn column)
    {
        try
        {
            var fieldName = column.SortMemberPath;
            // Columns with no sort member path have no backing field, so they get no menu at all.
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return;
            }

            // Closes any menu that is still open so only one column menu is shown at a time.
            if (_columnContextMenu != null)
            {
                _columnContextMenu.IsOpen = false;
            }

            var menu = new ContextMenu
            {
                Style = UiKit.ContextMenuStyle(),
                PlacementTarget = _dataGrid,
                Placement = PlacementMode.MousePoint
            };

            PopulateClipboardMenuItems(menu.Items);
            menu.Items.Add(UiKit.MenuSeparator());

            var statsItem = new MenuItem
            {
                Header = "浏览统计数据：" + GetFieldDisplayName(fieldName),
                Icon = UiKit.MenuGlyph("\uE9D9"),
                Style = UiKit.MenuItemStyle()
            };
            // Each handler captures this column's field name, so a click acts on the column the
            // menu was opened from even if the active column changes meanwhile.
            statsItem.Click += (_, _) => ShowStatisticsForField(fieldName);
            menu.Items.Add(statsItem);
            menu.Items.Add(UiKit.MenuSeparator());

            var ascendingItem = new MenuItem
            {
                Header = "升序排列",
                Icon = UiKit.MenuGlyph("\uE74A"),
                Style = UiKit.MenuItemStyle()
            };
            ascendingItem.Click += (_, _) => ApplySort(fieldName, ListSortDirection.Ascending);
            menu.Items.Add(ascendingItem);

            var descendingItem = new MenuItem
            {
                Header = "降序排列",
                Icon = UiKit.MenuGlyph("\uE74B"),
                Style = UiKit.MenuItemStyle()
            };
            descendingItem.Click += (_, _) => ApplySort(fieldName, ListSortDirection.Descending);
            menu.Items.Add(descendingItem);

            var customItem = new MenuItem
            {
                Header = "自定义排列",
                Icon = UiKit.MenuGlyph("\uE8CB"),
                Style = UiKit.MenuItemStyle()
            };
            customItem.Click += (_, _) => ShowCustomSortDialog(fieldName);
            menu.Items.Add(customItem);

            menu.Items.Add(UiKit.MenuSeparator());

            var clearSelectionItem = new MenuItem
            {
                Header = "清除列选择",
                Icon = UiKit.MenuGlyph("\uE711"),
                Style = UiKit.MenuItemStyle()
            };
            clearSelectionItem.Click += (_, _) =>
            {
                // Resets the multi-column selection, the active field and the range anchor
                // together, then repaints the headers and the status line.
                _selectedFieldNames.Clear();
                _activeFieldName = null;
                _columnSelectionAnchorFieldName = null;
                RefreshColumnSelectionVisuals();
                UpdateViewStatus();
            };
            menu.Items.Add(clearSelectionItem);

            menu.Closed += (_, _) =>
            {
                // Only clears the field when it still points at this menu; if a newer menu
                // replaced it, closing the old one must not drop the reference to the new one.
                if (ReferenceEquals(_columnContextMenu, menu))
                {
                    _columnContextMenu = null;
                }
            };
            _columnContextMenu = menu;
            menu.IsOpen = true;
        }
        catch (Exception ex)
        {
            // Any failure while building the menu is shown in the status bar in the danger color
            // instead of propagating.
            _statusText.Text = $"打开列菜单失败：{ex.Message}";
            _statusText.Foreground = Theme.Danger;
        }
    }

    private string GetFieldDisplayName(string fieldName)
    {
        // With the null-conditional the result is null when no field list is loaded, and a default
        // entry with an empty name when nothing matches; both fall back to the raw field name.
        var field = _layerFields?.FirstOrDefault(candidate =>
            candidate.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(field?.Name)
            ? fieldName
            : GetHeaderString(field.Value.Name, field.Value.Alias);
    }

    private void ApplySort(string fieldName, ListSortDirection direction)
    {
        ApplySortRules([new SortRule(fieldName, direction)]);
    }

    private void ApplySortRules(IReadOnlyList<SortRule> sortRules)
    {
        if (_fullTable == null)
        {
            return;
        }
        // Keeps only rules naming a column of the loaded table; repeats of a field, ignoring case,
        // collapse to the first. Example: [Name ASC, NAME DESC, Area DESC] becomes [Name ASC, Area
        // DESC].
        var validRules = sortRules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.FieldName)
                && _fullTable.Columns.Contains(rule.FieldName))
            .GroupBy(rule => rule.FieldName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // When no rule survives, the previous sort expression and description stay in place.
        if (validRules.Count == 0)
        {
            _statusText.Text = "没有可应用的排列字段。";
            _statusText.Foreground = Theme.TextSecondary;
            return;
        }

        // Example: Name ascending and Area descending give "[Name] ASC, [Area] DESC", stored so
        // later page loads can reapply it. Numeric fields sort on their hidden number column.
        _currentSortExpression = string.Join(", ", validRules.Select(rule =>
            $"{EscapeDataViewColumnName(GetSortColumnName(rule.FieldName))} {(rule.Direction == ListSortDirection.Ascending ? "ASC" : "DESC")}"));
        _fullTable.DefaultView.Sort = _currentSortExpression;
        _currentSortDescription = string.Join("，", validRules.Select(rule =>
            $"{GetFieldDisplayName(rule.FieldName)} {(rule.Direction == ListSortDirection.Ascending ? "升序" : "降序")}"));
        RefreshGridView();
        // In paged mode only the rows of the loaded page are reordered, and the status text says
        // so.
        _statusText.Text = _isPagedMode
            ? $"已排列当前页：{_currentSortDescription}"
            : $"已排列：{_currentSortDescription}";
        _statusText.Foreground = Theme.TextSecondary;
    }

    private void ApplyCurrentSortToLoadedTable()
    {
        // Nothing to restore when no table is loaded or no sort was ever applied.
        if (_fullTable == null || string.IsNullOrWhiteSpace(_currentSortExpression))
        {
            return;
        }

        try
        {
            // The hidden number columns the expression names are rebuilt for the new table.
            foreach (var numericFieldName in _numericFieldNames)
            {
                if (_currentSortExpression.Contains(EscapeDataViewColumnName(SortValueColumnPrefix + numericFieldName), StringComparison.Ordinal))
                {
                    GetSortColumnName(numericFieldName);
                }
            }
            _fullTable.DefaultView.Sort = _currentSortExpression;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"跨页恢复排列规则失败：{ex.Message}");
            // If the newly loaded table rejects the stored expression, both the expression and its
            // description are cleared so later loads do not retry the failing rule.
            _currentSortExpression = string.Empty;
            _currentSortDescription = string.Empty;
        }
    }

    private void ShowCustomSortDialog(string initialFieldName)
    {
        if (_layerFields == null || _layerFields.Count == 0)
        {
            _statusText.Text = "属性表尚未加载完成。";
            _statusText.Foreground = Theme.TextSecondary;
            return;
        }

        // Offers only named, visible fields; if every field is hidden it falls back to all named
        // fields so the dialog is not left empty for that reason.
        var fields = _layerFields.Where(field =>
                !string.IsNullOrWhiteSpace(field.Name) && IsFieldVisible(field.Name))
            .ToList();
        if (fields.Count == 0)
        {
            fields = _layerFields.Where(field => !string.IsNullOrWhiteSpace(field.Name)).ToList();
        }

        var dialog = new CustomSortWindow(_layerName, fields, initialFieldName, GetHeaderString)
        {
            Owner = this
        };
        // Rules are applied only when the dialog returns true; cancelling or closing leaves the
        // current sort unchanged.
        if (dialog.ShowDialog() == true)
        {
            ApplySortRules(dialog.SortRules);
        }
    }

    /// <summary>
    /// Field columns hold text, so a numeric field is sorted on a hidden double column filled from
    /// its cells (DBNull where a cell is empty or not a number); 2 then sorts before 10. Other
    /// fields sort on themselves. The number column is refilled on every call, so edits count.
    /// </summary>
    private string GetSortColumnName(string fieldName)
    {
        if (_fullTable == null || !_numericFieldNames.Contains(fieldName) || !_fullTable.Columns.Contains(fieldName))
        {
            return fieldName;
        }

        var sortColumnName = SortValueColumnPrefix + fieldName;
        var sortColumn = _fullTable.Columns[sortColumnName] ?? _fullTable.Columns.Add(sortColumnName, typeof(double));
        _fullTable.BeginLoadData();
        try
        {
            foreach (DataRow row in _fullTable.Rows)
            {
                row[sortColumn] = double.TryParse(Convert.ToString(row[fieldName], CultureInfo.InvariantCulture),
                    NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number)
                    ? number
                    : DBNull.Value;
            }
        }
        finally
        {
            _fullTable.EndLoadData();
        }
        return sortColumnName;
    }

    private static string EscapeDataViewColumnName(string columnName)
    {
        // Brackets the name and doubles any closing bracket for the DataView sort syntax, e.g. a]b
        // becomes [a]]b].
        return $"[{columnName.Replace("]", "]]", StringComparison.Ordinal)}]";
    }

    private void GraphicPreview_Click(object sender, RoutedEventArgs e)
    {
        if (IsPreviewPanelOpen)
        {
            CollapsePreviewPanel();
        }
        else
        {
            // The panel is expanded before loading so the preview is drawn into a visible area.
            ExpandPreviewPanel();
            LoadSelectedRowPreview();
        }
    }

    private void RefreshPreviewForSelectionIfOpen()
    {
        // Selection changes cost nothing while the panel is hidden.
        if (IsPreviewPanelOpen)
        {
            LoadSelectedRowPreview();
        }
    }

    private void LoadSelectedRowPreview()
    {
        LoadSelectedOidsPreview(GetSelectedPreviewOids());
    }

    private List<long> GetSelectedPreviewOids()
    {
        // Source priority: the explicit _selectedRows set, else the grid's multi-selection, else
        // its single current item, else nothing. The pattern test lets an empty multi-selection
        // fall through to SelectedItem.
        var rows = _selectedRows.Count > 0
            ? (IEnumerable<DataRow>)_selectedRows
            : _dataGrid.SelectedItems.OfType<DataRowView>()
                .Select(view => view.Row)
                .ToList() is { Count: > 0 } selectionRows
                ? selectionRows
                : _dataGrid.SelectedItem is DataRowView selectedRowView
                    ? [selectedRowView.Row]
                    : [];

        var oids = new List<long>();
        var seen = new HashSet<long>();
        // OIDs keep first-seen order and each appears once; rows without a parsable OID are
        // skipped.
        foreach (var row in rows)
        {
            if (TryGetRowOid(row, out var oid) && seen.Add(oid))
            {
                oids.Add(oid);
            }
        }

        return oids;
    }

    private void LoadSelectedOidsPreview(IReadOnlyList<long> oids)
    {
        // Checks run in order: no OIDs, then no readable layer, then a layer without geometry;
        // only the first and last show a message inside the panel.
        if (oids.Count == 0)
        {
            _spatialPreview.ShowMessage("请选择一个或多个要素以预览图形。", false);
            return;
        }

        var activation = TryBuildActivationArgs();
        if (activation == null)
        {
            ShowTransientStatus("无法读取当前图层，不能预览图形。", Theme.Warning);
            return;
        }

        if (!activation.HasGeometry)
        {
            _spatialPreview.ShowMessage("当前图层没有可预览的几何（表/栅格）。", false);
            return;
        }

        _spatialPreview.LoadSelectedFeaturesAsync(activation, oids.ToArray(), null, true, GetFocusedPreviewOids(oids));
    }

    /// <summary>
    /// OIDs of the focused rows that are also among the selected ones. Empty unless the
    /// attribute table shows only the selected rows.
    /// </summary>
    private IReadOnlyCollection<long> GetFocusedPreviewOids(IReadOnlyCollection<long> selectedOids)
    {
        if (!_showSelectedOnly)
        {
            return [];
        }

        var focusedOids = new List<long>();
        var seenOids = new HashSet<long>();
        // Keeps the focused rows' order, drops duplicates and any focused row that is not among
        // the selected OIDs.
        foreach (var row in _focusedPreviewRows)
        {
            if (TryGetRowOid(row, out var oid)
                && selectedOids.Contains(oid)
                && seenOids.Add(oid))
            {
                focusedOids.Add(oid);
            }
        }

        return focusedOids;
    }

    /// <summary>
    /// Preview a single feature only.
    /// </summary>
    private void LoadSelectedRowPreview(DataRow? row)
    {
        if (row == null)
        {
            _spatialPreview.ShowMessage("请选择一个要素以预览图形；多选时不显示。", false);
            return;
        }

        // A row without a usable OID cannot be found in the layer, so only a status warning is
        // shown.
        if (!TryGetRowOid(row, out var oid))
        {
            ShowTransientStatus("无法从选中行解析 OBJECTID，无法定位要素。", Theme.Warning);
            return;
        }

        var activation = TryBuildActivationArgs();
        if (activation == null)
        {
            ShowTransientStatus("无法读取当前图层，不能预览图形。", Theme.Warning);
            return;
        }

        _spatialPreview.LoadSingleFeatureAsync(activation, oid);
    }

    private DataRow? GetSinglePreviewRowOrNull()
    {
        // In show-selected-only mode a row is returned only when exactly one row is selected.
        if (_showSelectedOnly)
        {
            return _selectedRows.Count == 1 ? SingleRowOrNull(_selectedRows) : null;
        }

        if (_selectedRows.Count == 1)
        {
            return _selectedRows.First();
        }

        // When the selection is empty, follow the grid's currently selected row.
        if (_selectedRows.Count == 0 && _dataGrid.SelectedItem is DataRowView rowView)
        {
            return rowView.Row;
        }

        return null;
    }

    /// <summary>
    /// Returns the sole element, or null for zero elements or two or more, stopping as soon as a
    /// second element appears.
    /// </summary>
    private static DataRow? SingleRowOrNull(IEnumerable<DataRow> rows)
    {
        DataRow? found = null;
        var count = 0;
        foreach (var row in rows)
        {
            if (count > 0)
            {
                return null;
            }

            found = row;
            count = 1;
        }
        return found;
    }

    /// <summary>
    /// The panel's visibility is what decides whether it counts as open.
    /// </summary>
    private bool IsPreviewPanelOpen => _previewPanel.Visibility == Visibility.Visible;

    private void ExpandPreviewPanel()
    {
        // Restores the last remembered width with a 260-pixel floor for the preview column.
        _previewColumn.MinWidth = 260;
        _previewColumn.Width = new GridLength(_previewColumnWidth, GridUnitType.Pixel);
        _previewSplitter.Visibility = Visibility.Visible;
        _previewPanel.Visibility = Visibility.Visible;
        _graphicPreviewBtn.IsChecked = true;

        // Only a normal window grows, by panel plus splitter width, so the grid keeps its width;
        // e.g. a 320 panel and 5 splitter widen a 1000 window to 1325.
        if (WindowState == WindowState.Normal)
        {
            var expansion = _previewColumnWidth + _previewSplitter.Width;
            MinWidth += expansion;
            Width += expansion;
        }
    }

    private void CollapsePreviewPanel()
    {
        // Takes the laid-out width before collapsing and remembers it so reopening restores the
        // user's drag; an actual width of 1 or less means it was never laid out, so the stored
        // width is used. MinWidth drops by the width it grew by when the panel was expanded.
        var grownWidth = _previewColumnWidth + _previewSplitter.Width;
        var previousPreviewWidth = _previewColumn.ActualWidth > 1
            ? _previewColumn.ActualWidth
            : _previewColumnWidth;
        if (_previewColumn.ActualWidth > 1)
        {
            _previewColumnWidth = _previewColumn.ActualWidth;
        }

        _previewPanel.Visibility = Visibility.Collapsed;
        _previewSplitter.Visibility = Visibility.Collapsed;
        _previewColumn.MinWidth = 0;
        _previewColumn.Width = new GridLength(0, GridUnitType.Pixel);
        _graphicPreviewBtn.IsChecked = false;

        if (WindowState == WindowState.Normal)
        {
            var narrowing = previousPreviewWidth + _previewSplitter.Width;
            // MinWidth is reduced first so the narrower Width is not held up by the old minimum;
            // both are clamped, MinWidth at 0 and Width at MinWidth.
            MinWidth = Math.Max(0, MinWidth - grownWidth);
            Width = Math.Max(MinWidth, Width - narrowing);
        }
    }

    private DataRow? GetFirstSelectedRow()
    {
        // Priority: the focused row in show-selected-only mode, then the first focused row, then
        // the grid's current item, then the first row of _selectedRows.
        if (_showSelectedOnly && _focusedPreviewRow != null)
        {
            return _focusedPreviewRow;
        }

        if (_showSelectedOnly)
        {
            foreach (var row in _focusedPreviewRows)
            {
                return row;
            }
        }

        if (_dataGrid.SelectedItem is DataRowView rowView)
        {
            return rowView.Row;
        }

        foreach (var row in _selectedRows)
        {
            return row;
        }

        return null;
    }

    private bool TryGetRowOid(DataRow row, out long oid)
    {
        oid = 0;
        // Tries the feature ID column first; if that column is missing, empty or unparsable, it
        // falls back to the layer's OID column.
        if (row.Table.Columns.Contains(FeatureIdColumnName)
            && row[FeatureIdColumnName] is not DBNull
            && row[FeatureIdColumnName] is not null
            && long.TryParse(
                Convert.ToString(row[FeatureIdColumnName], CultureInfo.InvariantCulture),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out oid))
        {
            return true;
        }

        var oidColumnName = FindOidColumnName();
        if (oidColumnName == null)
        {
            return false;
        }

        var value = row[oidColumnName];
        if (value is DBNull || value == null)
        {
            return false;
        }

        // Values are turned into invariant text and parsed as integers, so 42 or "42" give 42
        // while "12.5" fails; on failure oid is left at 0.
        return long.TryParse(
            Convert.ToString(value, CultureInfo.InvariantCulture),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out oid);
    }

    public void SelectFeatureByOid(long oid)
    {
        if (_fullTable == null)
        {
            return;
        }

        // Linear search over the loaded rows; an OID not among them leaves selection and view
        // unchanged.
        var target = _fullTable.Rows.Cast<DataRow>()
            .FirstOrDefault(row => TryGetRowOid(row, out var rowOid) && rowOid == oid);
        if (target == null)
        {
            return;
        }

        // The target becomes the only selected and only focused row, so the preview and highlight
        // follow it.
        _selectedRows.Clear();
        _selectedRows.Add(target);
        _focusedPreviewRow = target;
        _focusedPreviewRows.Clear();
        _focusedPreviewRows.Add(target);

        // If the filter was set to "show only selected", force back to full view so the
        // highlighted row is actually visible.
        if (_showSelectedOnly)
        {
            _showSelectedOnly = false;
        }

        RefreshGridView();
        // Deferred to Loaded priority so the refreshed view's rows exist before the grid selects
        // and scrolls to the matching row view.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            var view = _fullTable.DefaultView.Cast<DataRowView>()
                .FirstOrDefault(v => ReferenceEquals(v.Row, target));
            if (view == null)
            {
                return;
            }

            _dataGrid.SelectedItem = view;
            _dataGrid.ScrollIntoView(view);
            RefreshVisibleRowSelectionVisuals();
            if (IsPreviewPanelOpen)
            {
                LoadSelectedRowPreview();
            }
        });
    }

    public bool MatchesLayer(LayerActivationEventArgs activation)
    {
        if (activation == null || !activation.HasLayer)
        {
            return false;
        }

        if (!string.Equals(
                GdbPathResolver.Resolve(_gdbPath),
                GdbPathResolver.Resolve(activation.GdbPath ?? string.Empty),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The index check applies only when both indexes are known (zero or more); a -1 on either
        // side leaves the decision to the name comparison.
        if (_layerIndex >= 0 && activation.LayerIndex >= 0 && _layerIndex != activation.LayerIndex)
        {
            return false;
        }

        return string.Equals(_layerName, activation.LayerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks OID, layer and geometry in order; only after all pass does the row become the focused
    /// one and the locate event fire with the activation and OID.
    /// </summary>
    private void RequestZoomToRowFeature(DataRow row)
    {
        if (!TryGetRowOid(row, out var oid))
        {
            ShowTransientStatus("无法从选中行解析内部要素 ID，无法定位要素。", Theme.Warning);
            return;
        }

        var activation = TryBuildActivationArgs();
        if (activation == null)
        {
            ShowTransientStatus("无法读取当前图层，不能定位要素。", Theme.Warning);
            return;
        }

        if (!activation.HasGeometry)
        {
            ShowTransientStatus("当前图层没有可定位的几何（表/栅格）。", Theme.Warning);
            return;
        }

        _focusedPreviewRow = row;
        _focusedPreviewRows.Clear();
        _focusedPreviewRows.Add(row);
        RefreshVisibleRowSelectionVisuals();
        FeatureLocateRequested?.Invoke(this, new FeaturePickedEventArgs(activation, oid));
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject sourceObject)
        {
            return;
        }

        var cell = FindVisualParent<DataGridCell>(sourceObject);
        // A double-click on an editable cell starts editing at the click point; otherwise only a
        // row header double-click locates the feature, and other clicks are left unhandled.
        if (cell?.Column != null && CanEditGridCell(cell))
        {
            FocusDataGridCell(cell);
            BeginCellEditAfterInput(cell, e.GetPosition(cell));
            e.Handled = true;
            return;
        }

        var rowHeader = FindVisualParent<DataGridRowHeader>(sourceObject);
        if (rowHeader == null)
        {
            return;
        }

        if (FindVisualParent<DataGridRow>(sourceObject)?.Item is not DataRowView rowView)
        {
            return;
        }

        RequestZoomToRowFeature(rowView.Row);
        e.Handled = true;
    }

    private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only the Control bit is tested, so Ctrl+Shift+Z also undoes; PreviewKeyDown runs before
        // the grid's own key handling, and marking keys handled stops the grid's built-in copy and
        // paste.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            return;
        }

        // Inside an open cell editor Ctrl+C/V/Z/Y belong to its TextBox; only Ctrl+S is taken.
        if (e.OriginalSource is TextBox && e.Key != Key.S)
        {
            return;
        }

        if (e.Key == Key.C)
        {
            CopySelectionToClipboard();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.V)
        {
            PasteClipboardIntoSelection();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.S)
        {
            SavePendingEdits();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Z)
        {
            ApplyEditHistoryCommand(redo: false);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Y)
        {
            ApplyEditHistoryCommand(redo: true);
            e.Handled = true;
        }
    }

    private void CopySelectionToClipboard()
    {
        var selectedCells = ResolveClipboardCells();
        if (selectedCells.Count == 0)
        {
            ShowTransientStatus("当前没有可复制的单元格。", Theme.Warning);
            return;
        }

        // Rows keep first-seen order and fields are made distinct ignoring case, giving the rows
        // and columns of a tab-separated block.
        var rows = selectedCells
            .Select(cell => cell.Row)
            .Distinct()
            .ToList();
        var fieldNames = selectedCells
            .Select(cell => cell.Field)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var cellValues = selectedCells.ToDictionary(
            cell => (cell.Row, cell.Field),
            cell => cell.Text);

        var outputBuilder = new StringBuilder();

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            if (rowIndex > 0)
            {
                outputBuilder.AppendLine();
            }

            for (var fieldIndex = 0; fieldIndex < fieldNames.Count; fieldIndex++)
            {
                if (fieldIndex > 0)
                {
                    outputBuilder.Append('\t');
                }

                // A cell absent from the selection leaves an empty slot between tabs. Example:
                // cells (r1,A), (r1,B), (r2,B) produce "a1\tb1", a newline, then "\tb2".
                if (cellValues.TryGetValue((rows[rowIndex], fieldNames[fieldIndex]), out var value))
                {
                    outputBuilder.Append(value);
                }
            }
        }

        var output = outputBuilder.ToString();

        Clipboard.SetText(output);
        // The status reports the block size, rows by distinct fields, not the number of copied
        // cells.
        ShowTransientStatus($"已复制 {rows.Count:N0} 行 × {fieldNames.Count:N0} 列。", Theme.Success);
    }

}
