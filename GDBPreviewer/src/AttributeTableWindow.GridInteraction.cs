/*
 * Drives the attribute grid's mouse behaviour and column bookkeeping: column selection with Ctrl
 * and Shift, row picking in the selected-only view, the select-all corner, Shift+wheel sideways
 * scrolling, click-to-edit and right-click menus. Column selection lives in `_selectedFieldNames`,
 * with `_activeFieldName` as the focused field and `_columnSelectionAnchorFieldName` as the start
 * of Shift ranges. Columns are identified by their `SortMemberPath`, and `IsFieldVisible` filters
 * every selection and range against `_visibleFieldNames`. Most handlers change these fields first
 * and then call `RefreshColumnSelectionVisuals`, `RefreshGridView` or `UpdateViewStatus` so the
 * styles and status text follow the new state.
 */
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using WinFormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridBoundColumn = System.Windows.Controls.DataGridBoundColumn;

namespace GdbSchemaParser;

internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// Builds a header toggle that starts checked; `ApplyHeaderDisplaySettings` later overwrites
    /// the checked state from the saved settings.
    /// </summary>
    private static CheckBox CreateHeaderCheckBox(string text)
    {
        return new CheckBox
        {
            Content = text,
            IsChecked = true,
            Style = UiKit.CheckBoxStyle(),
            FontSize = 11,
            Foreground = Theme.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
    }

    private static ToggleButton CreateRecordViewToggle(string text)
    {
        return new ToggleButton
        {
            Content = text,
            Style = UiKit.ToggleButtonStyle(),
            FontSize = 11,
            Height = 24,
            MinWidth = 48,
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Copies the saved name and alias choices onto the two header checkboxes, so `_chkName` and
    /// `_chkAlias` must already exist. If both are off, names are forced on so headers never end up
    /// empty.
    /// </summary>
    private void ApplyHeaderDisplaySettings()
    {
        var settings = AppSettings.Current;
        var showName = settings.AttributeTableShowFieldNames;
        var showAlias = settings.AttributeTableShowAliases;
        if (!showName && !showAlias)
        {
            showName = true;
        }

        _chkName!.IsChecked = showName;
        _chkAlias!.IsChecked = showAlias;
    }

    /// <summary>
    /// Adds the boolean row-filter column once; a second call returns early, so calling it on every
    /// load is harmless. New rows get true through `DefaultValue`, and the loop explicitly marks
    /// every existing row true.
    /// </summary>
    private static void EnsureInternalColumns(DataTable table)
    {
        if (table.Columns.Contains(VisibleFilterColumnName))
        {
            return;
        }

        var column = new DataColumn(VisibleFilterColumnName, typeof(bool))
        {
            DefaultValue = true
        };
        table.Columns.Add(column);
        foreach (DataRow row in table.Rows)
        {
            row[VisibleFilterColumnName] = true;
        }
    }

    /// <summary>
    /// Internal columns are the filter flag, the feature id, any raw-value copy whose name starts
    /// with `RawValueColumnPrefix` and any sort-number copy whose name starts with
    /// `SortValueColumnPrefix`. A null name matches none of the checks, so it counts as a user
    /// column.
    /// </summary>
    private static bool IsInternalColumn(string? columnName)
    {
        return string.Equals(columnName, VisibleFilterColumnName, StringComparison.Ordinal)
               || string.Equals(columnName, FeatureIdColumnName, StringComparison.Ordinal)
               || columnName?.StartsWith(RawValueColumnPrefix, StringComparison.Ordinal) == true
               || columnName?.StartsWith(SortValueColumnPrefix, StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// Raw-value columns are named by prefixing the field name, and `IsInternalColumn` recognises
    /// them by that same prefix.
    /// </summary>
    private static string RawValueColumnName(string fieldName)
    {
        return RawValueColumnPrefix + fieldName;
    }

    /// <summary>
    /// Counts only user columns, with internal helper columns excluded; returns 0 while no table is
    /// loaded.
    /// </summary>
    private int GetUserColumnCount()
    {
        return _fullTable?.Columns.Cast<DataColumn>().Count(column => !IsInternalColumn(column.ColumnName)) ?? 0;
    }

    /// <summary>
    /// Like the user count, but also requires the field to pass `IsFieldVisible`; with an empty
    /// visibility set this equals the user column count.
    /// </summary>
    private int GetVisibleColumnCount()
    {
        return _fullTable?.Columns.Cast<DataColumn>().Count(column => !IsInternalColumn(column.ColumnName) && IsFieldVisible(column.ColumnName)) ?? 0;
    }

    /// <summary>
    /// A blank name, or an empty `_visibleFieldNames` set, counts as visible, so an empty set means
    /// every field is shown.
    /// </summary>
    private bool IsFieldVisible(string fieldName)
    {
        return string.IsNullOrWhiteSpace(fieldName) || _visibleFieldNames.Count == 0 || _visibleFieldNames.Contains(fieldName);
    }

    /// <summary>
    /// Resets the visibility set to every named layer field, skipping blank names, so all real
    /// fields start visible.
    /// </summary>
    private void InitializeVisibleFields(IReadOnlyList<(string name, string alias)> fields)
    {
        _visibleFieldNames.Clear();
        foreach (var field in fields)
        {
            if (!string.IsNullOrWhiteSpace(field.name))
            {
                _visibleFieldNames.Add(field.name);
            }
        }
    }

    /// <summary>
    /// Returns the preferred name trimmed, or "Field" when blank, and appends _1, _2 and so on
    /// until the name is free. Example: with "Name" and "Name_1" already taken, the loop tries
    /// "Name_1" and then returns "Name_2".
    /// </summary>
    private static string MakeUniqueColumnName(DataTable table, string preferredName)
    {
        var baseName = string.IsNullOrWhiteSpace(preferredName) ? "Field" : preferredName.Trim();
        var candidate = baseName;
        int suffix = 1;
        while (table.Columns.Contains(candidate))
        {
            candidate = $"{baseName}_{suffix}";
            suffix++;
        }
        return candidate;
    }

    /// <summary>
    /// Shows or collapses each grid column by its field name, then drops selection, active and
    /// anchor fields that are now hidden, so later range and edit logic never points at a collapsed
    /// column.
    /// </summary>
    private void UpdateColumnVisibility()
    {
        if (_dataGrid!.Columns.Count == 0)
        {
            return;
        }

        // An empty set is seeded with the first named layer field, so from then on
        // `IsFieldVisible` shows only that field instead of treating the empty set as all fields.
        if (_visibleFieldNames.Count == 0 && _layerFields is not null)
        {
            var preferredField = _layerFields.FirstOrDefault(field => !string.IsNullOrWhiteSpace(field.Name)).Name;
            if (!string.IsNullOrWhiteSpace(preferredField))
            {
                _visibleFieldNames.Add(preferredField);
            }
        }

        foreach (DataGridColumn column in _dataGrid.Columns)
        {
            var fieldName = column.SortMemberPath ?? string.Empty;
            column.Visibility = IsFieldVisible(fieldName) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Selection state must shrink together with visibility; otherwise Shift ranges and context
        // menus could act on hidden fields.
        _selectedFieldNames.RemoveWhere(fieldName => !IsFieldVisible(fieldName));
        if (_activeFieldName is not null && !IsFieldVisible(_activeFieldName))
        {
            _activeFieldName = null;
        }
        if (_columnSelectionAnchorFieldName is not null && !IsFieldVisible(_columnSelectionAnchorFieldName))
        {
            _columnSelectionAnchorFieldName = null;
        }
        RefreshColumnSelectionVisuals();
    }

    /// <summary>
    /// Reapplies header and cell styles for every column, based on three flags: whether the field
    /// is selected, numeric, or editable (the column is not read-only). Must run after any change
    /// to `_selectedFieldNames` for the highlight to update.
    /// </summary>
    private void RefreshColumnSelectionVisuals()
    {
        if (_dataGrid is null)
        {
            return;
        }

        foreach (DataGridColumn column in _dataGrid.Columns)
        {
            var fieldName = column.SortMemberPath ?? string.Empty;
            var selected = !string.IsNullOrWhiteSpace(fieldName)
                           && _selectedFieldNames.Contains(fieldName);
            var numeric = IsNumericField(fieldName);
            var editable = !column.IsReadOnly;

            column.HeaderStyle = UiKit.ColumnHeaderStyle(selected);
            column.CellStyle = UiKit.CellStyle(selected, numeric, editable);
        }
    }

    /// <summary>
    /// Blank names are never numeric; otherwise the answer depends only on membership in
    /// `_numericFieldNames`.
    /// </summary>
    private bool IsNumericField(string fieldName)
    {
        return !string.IsNullOrWhiteSpace(fieldName)
               && _numericFieldNames.Contains(fieldName);
    }

    /// <summary>
    /// Rewrites column headers from the layer field list using the current checkbox states, keeping
    /// names on when both boxes are cleared.
    /// </summary>
    private void UpdateHeaders()
    {
        if (_dataGrid!.Columns == null || _layerFields == null) return;
        if (_chkName!.IsChecked == false && _chkAlias!.IsChecked == false)
        {
            _chkName.IsChecked = true;
        }

        foreach (DataGridColumn col in _dataGrid.Columns)
        {
            var fieldName = col.SortMemberPath;
            // `FirstOrDefault` on the tuple list yields a default tuple with a null name when
            // nothing matches, so columns without a layer field keep their current header.
            var match = _layerFields.FirstOrDefault(f => f.Name == fieldName);
            if (match.Name != null)
            {
                col.Header = GetHeaderString(match.Name, match.Alias);
            }
        }
    }

    /// <summary>
    /// Header text comes from `FieldDisplayService.GetHeader` with the two checkbox flags;
    /// unchecked and indeterminate both count as off.
    /// </summary>
    private string GetHeaderString(string name, string? alias)
    {
        bool showName = _chkName!.IsChecked == true;
        bool showAlias = _chkAlias!.IsChecked == true;

        if (showName && showAlias)
        {
            return FieldDisplayService.GetHeader(name, alias, showName, showAlias);
        }
        return FieldDisplayService.GetHeader(name, alias, showName, showAlias);
    }

    /// <summary>
    /// Cell text stays on one line with an ellipsis, and the tooltip binds to the same field so the
    /// full value can still be read. A placeholder text is shown when the value is null or the
    /// binding fails.
    /// </summary>
    private static Style BuildCellTextElementStyle(string fieldName)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
        style.Setters.Add(new Setter(
            ToolTipProperty,
            new Binding(fieldName)
            {
                TargetNullValue = "（空）",
                FallbackValue = "（空）"
            }));
        return style;
    }

    /// <summary>
    /// Routes a left press by what was hit, in priority order: select-all corner, then column
    /// header (ignored near the resize grips), then rows in the selected-only view, then ordinary
    /// cells. Only handled cases set `e.Handled`, so the grid's default behaviour runs for the
    /// rest.
    /// </summary>
    private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (TryHandleSelectAllCorner(source, e))
        {
            return;
        }

        var header = FindVisualParent<DataGridColumnHeader>(source);
        if (header?.Column is not null)
        {
            // Presses within 8 px of a header edge are left to the grid so column resizing keeps
            // working.
            if (IsColumnResizeHit(header, e.GetPosition(header)))
            {
                return;
            }

            if (SelectColumn(header.Column, Keyboard.Modifiers))
            {
                e.Handled = true;
            }
            return;
        }

        if (_showSelectedOnly && TryFocusSelectedViewRow(source))
        {
            e.Handled = true;
            return;
        }

        var cell = FindVisualParent<DataGridCell>(source);
        if (cell?.Column is not null)
        {
            // Clicking a cell also selects its column with the same modifier rules as clicking its
            // header.
            FocusDataGridCell(cell);
            SelectColumn(cell.Column, Keyboard.Modifiers);

            if (ShouldBeginCellEditFromClick(cell, e))
            {
                BeginCellEditAfterInput(cell, e.GetPosition(cell));
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Turns Shift+wheel into horizontal scrolling. The step is max(48, FontSize × 6); at font size
    /// 12 that is 72 px. A positive delta (wheel up) moves left, and the target is clamped to
    /// 0..ScrollableWidth.
    /// </summary>
    private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
        {
            return;
        }

        var scrollViewer = FindVisualChild<ScrollViewer>(_dataGrid!);
        if (scrollViewer is null || scrollViewer.ScrollableWidth <= 0)
        {
            return;
        }

        var step = Math.Max(48, _dataGrid!.FontSize * 6);
        var target = scrollViewer.HorizontalOffset - Math.Sign(e.Delta) * step;
        scrollViewer.ScrollToHorizontalOffset(Math.Max(0, Math.Min(scrollViewer.ScrollableWidth, target)));
        e.Handled = true;
    }

    /// <summary>
    /// Gives keyboard focus to the grid and then the cell, and makes the cell current so later edit
    /// checks match it.
    /// </summary>
    private void FocusDataGridCell(DataGridCell cell)
    {
        if (cell.Column is null || cell.DataContext is null)
        {
            return;
        }

        _dataGrid!.Focus();
        cell.Focus();
        _dataGrid.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);
    }

    /// <summary>
    /// Starts editing only on an unmodified left click of an editable cell, either as a
    /// double-click or as a single click on a cell that is already both selected and current. This
    /// lets a first click select the cell and a second one edit it.
    /// </summary>
    private bool ShouldBeginCellEditFromClick(DataGridCell cell, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || Keyboard.Modifiers != ModifierKeys.None)
        {
            return false;
        }

        if (!CanEditGridCell(cell))
        {
            return false;
        }

        if (e.ClickCount >= 2)
        {
            return true;
        }

        return cell.IsSelected && IsCurrentGridCell(cell);
    }

    /// <summary>
    /// Editing needs the window-level permission, a writable grid and column, and a visible,
    /// non-internal bound field.
    /// </summary>
    private bool CanEditGridCell(DataGridCell cell)
    {
        if (!CanEditAttributes || _dataGrid!.IsReadOnly || cell.Column is null || cell.Column.IsReadOnly)
        {
            return false;
        }

        var fieldName = ResolveColumnFieldName(cell.Column);
        return !string.IsNullOrWhiteSpace(fieldName) && IsFieldVisible(fieldName) && !IsInternalColumn(fieldName);
    }

    /// <summary>
    /// Prefers the binding path of a bound column over `SortMemberPath` and falls back to the
    /// latter, or empty, when no binding path exists.
    /// </summary>
    private static string ResolveColumnFieldName(DataGridColumn column)
    {
        var fieldName = column.SortMemberPath ?? string.Empty;
        if (column is DataGridBoundColumn { Binding: Binding { Path: not null } binding })
        {
            fieldName = binding.Path.Path;
        }
        return fieldName;
    }

    /// <summary>
    /// Compares by reference both the row item and the column of the grid's current cell.
    /// </summary>
    private bool IsCurrentGridCell(DataGridCell cell)
    {
        return ReferenceEquals(_dataGrid!.CurrentCell.Item, cell.DataContext)
               && ReferenceEquals(_dataGrid.CurrentCell.Column, cell.Column);
    }

    /// <summary>
    /// Edit start is deferred at Input priority so the grid finishes its own mouse handling first.
    /// Editability is checked again inside because it may have changed meanwhile.
    /// </summary>
    private void BeginCellEditAfterInput(DataGridCell cell, Point? pointerPosition = null)
    {
        var item = cell.DataContext;
        var column = cell.Column;
        if (item is null || column is null)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!CanEditAttributes || _dataGrid!.IsReadOnly || column.IsReadOnly)
            {
                return;
            }

            _dataGrid.CurrentCell = new DataGridCellInfo(item, column);
            cell.Focus();
            if (!_dataGrid.BeginEdit())
            {
                return;
            }

            // The editing `TextBox` only exists once the edit template is loaded, so the focus and
            // caret work waits for Loaded priority.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (FindVisualChild<System.Windows.Controls.TextBox>(cell) is not { } editor)
                {
                    return;
                }

                editor.Focusable = true;
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(editor), editor);
                Keyboard.Focus(editor);
                editor.Focus();
                // The caret defaults to the end of the text. When a click position is given, it
                // moves to the character under the pointer, translated into editor coordinates.
                var caretIndex = editor.Text?.Length ?? 0;
                if (pointerPosition is { } point)
                {
                    var translated = cell.TranslatePoint(point, editor);
                    var index = editor.GetCharacterIndexFromPoint(translated, true);
                    if (index >= 0)
                    {
                        caretIndex = index;
                    }
                }
                editor.CaretIndex = caretIndex;
                editor.SelectionLength = 0;
            }), DispatcherPriority.Loaded);
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// In the selected-only view, a row click updates the focused preview rows instead of the
    /// grid's own selection. It then refreshes the visuals, reloads the preview panel if open, and
    /// updates the status.
    /// </summary>
    private bool TryFocusSelectedViewRow(DependencyObject source)
    {
        var row = FindVisualParent<DataGridRow>(source);
        if (row?.Item is not DataRowView rowView)
        {
            return false;
        }

        UpdateFocusedPreviewRows(rowView.Row, Keyboard.Modifiers);

        RefreshVisibleRowSelectionVisuals();
        if (IsPreviewPanelOpen)
        {
            LoadSelectedRowPreview();
        }
        UpdateViewStatus();
        return true;
    }

    /// <summary>
    /// Shift adds every displayed row between the last focused row and this one; Ctrl toggles this
    /// row; a plain click focuses only this row. The clicked row always becomes the new anchor, and
    /// the set is never left empty: Ctrl-toggling off the last row adds it straight back.
    /// </summary>
    private void UpdateFocusedPreviewRows(DataRow row, ModifierKeys modifiers)
    {
        if ((modifiers & ModifierKeys.Shift) != 0 && _focusedPreviewRow is not null)
        {
            foreach (var displayedRow in GetDisplayedRowsBetween(_focusedPreviewRow, row))
            {
                _focusedPreviewRows.Add(displayedRow);
            }
        }
        else if ((modifiers & ModifierKeys.Control) != 0)
        {
            if (!_focusedPreviewRows.Add(row))
            {
                _focusedPreviewRows.Remove(row);
            }
        }
        else
        {
            _focusedPreviewRows.Clear();
            _focusedPreviewRows.Add(row);
        }

        _focusedPreviewRow = row;
        if (_focusedPreviewRows.Count == 0)
        {
            _focusedPreviewRows.Add(row);
        }
    }

    /// <summary>
    /// Lazily yields the displayed rows from anchor to target inclusive, in grid order, whichever
    /// direction was clicked. Example: anchor at index 5 and target at 2 are swapped and yield rows
    /// 2, 3, 4 and 5. Nothing is yielded if either row is not displayed.
    /// </summary>
    private IEnumerable<DataRow> GetDisplayedRowsBetween(DataRow anchor, DataRow target)
    {
        var itemsSource = _dataGrid!.ItemsSource;
        if (itemsSource is null)
        {
            yield break;
        }

        var rows = itemsSource.OfType<DataRowView>().Select(view => view.Row).ToList();
        var start = rows.FindIndex(row => ReferenceEquals(row, anchor));
        var end = rows.FindIndex(row => ReferenceEquals(row, target));
        if (start < 0 || end < 0)
        {
            yield break;
        }

        if (start > end)
        {
            (start, end) = (end, start);
        }

        for (var index = start; index <= end; index++)
        {
            yield return rows[index];
        }
    }

    /// <summary>
    /// Claims the press only when it lands on the grid's top-left select-all button; then it
    /// toggles the selection and marks the event handled.
    /// </summary>
    private bool TryHandleSelectAllCorner(DependencyObject source, MouseButtonEventArgs e)
    {
        var button = FindVisualParent<ButtonBase>(source);
        if (button is null || !IsDataGridSelectAllButton(button, e.GetPosition(_dataGrid)))
        {
            return false;
        }

        ToggleSelectAllCornerSelection();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The button must belong to this grid and the press must fall inside the corner box, the row
    /// header width by the column header height plus a 2 px slack. Inside that box, the named
    /// select-all part qualifies, as does any button outside headers and cells.
    /// </summary>
    private bool IsDataGridSelectAllButton(ButtonBase button, Point position)
    {
        if (FindVisualParent<DataGrid>(button) is not { } grid || !ReferenceEquals(grid, _dataGrid))
        {
            return false;
        }

        var withinCorner = position.X >= 0
                           && position.Y >= 0
                           && position.X <= _dataGrid!.RowHeaderWidth + 2
                           && position.Y <= _dataGrid.ColumnHeaderHeight + 2;
        if (!withinCorner)
        {
            return false;
        }

        return button.Name == "PART_SelectAllButton"
               || (FindVisualParent<DataGridColumnHeader>(button) is null
                   && FindVisualParent<DataGridRowHeader>(button) is null
                   && FindVisualParent<DataGridCell>(button) is null);
    }

    /// <summary>
    /// Works as a toggle. Any existing row or column selection is cleared completely. With nothing
    /// selected, every displayed row and visible column is selected, and the first column in
    /// display order becomes both active and anchor. An empty view only updates the status text.
    /// </summary>
    private void ToggleSelectAllCornerSelection()
    {
        if (_fullTable is null)
        {
            return;
        }

        var hasRowSelection = _selectedRows.Count > 0;
        var hasColumnSelection = _selectedFieldNames.Count > 0;
        if (hasRowSelection || hasColumnSelection)
        {
            _selectedRows.Clear();
            _selectedFieldNames.Clear();
            _activeFieldName = null;
            _columnSelectionAnchorFieldName = null;
            _focusedPreviewRow = null;
            _focusedPreviewRows.Clear();
            RefreshGridView();
            RefreshPreviewForSelectionIfOpen();
            _statusText!.Text = $"已清除选择，共 {_fullTable.Rows.Count:N0} 条记录";
            _statusText.Foreground = Theme.TextSecondary;
            return;
        }

        var rows = GetDisplayedRows().ToList();
        if (rows.Count == 0)
        {
            _statusText!.Text = "当前没有可选择的记录。";
            _statusText.Foreground = Theme.TextSecondary;
            return;
        }

        foreach (var row in rows)
        {
            _selectedRows.Add(row);
        }

        var fieldNames = GetVisibleColumnsInDisplayOrder()
            .Select(column => column.SortMemberPath)
            .Where(fieldName => !string.IsNullOrWhiteSpace(fieldName))
            .ToList();
        foreach (var fieldName in fieldNames)
        {
            _selectedFieldNames.Add(fieldName!);
        }

        _activeFieldName = fieldNames.FirstOrDefault();
        _columnSelectionAnchorFieldName = _activeFieldName;
        _focusedPreviewRow = null;
        _focusedPreviewRows.Clear();
        RefreshGridView();
        RefreshPreviewForSelectionIfOpen();
        _statusText!.Text = $"已全选当前视图：{rows.Count:N0} 行、{fieldNames.Count:N0} 个字段";
        _statusText.Foreground = Theme.TextSecondary;
    }

    /// <summary>
    /// The hit zone is 8 px on each side: for a 100 px header, X ≤ 8 or X ≥ 92 counts as a resize
    /// grab. A header that has not been laid out yet never counts.
    /// </summary>
    private static bool IsColumnResizeHit(DataGridColumnHeader header, Point position)
    {
        if (header.ActualWidth <= 0)
        {
            return false;
        }

        return position.X <= 8 || position.X >= header.ActualWidth - 8;
    }

    /// <summary>
    /// Right-click on a row header opens the feature and export menu. Right-click on a header or
    /// cell opens the column menu. Any exception is reported in the status bar in the danger
    /// colour, and the event is marked handled.
    /// </summary>
    private void DataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            if (FindVisualParent<DataGridRowHeader>(source) is not null)
            {
                var row = FindVisualParent<DataGridRow>(source);
                var rowView = row?.Item as DataRowView;
                // A right-click on a row already in the selection leaves a multi-row selection
                // intact; only an unselected row replaces it.
                if (rowView is not null && !_dataGrid!.SelectedItems.Contains(rowView))
                {
                    _dataGrid.SelectedItem = rowView;
                }

                var rowMenu = new ContextMenu { Style = UiKit.ContextMenuStyle() };
                rowMenu.PlacementTarget = _dataGrid;
                rowMenu.Placement = PlacementMode.MousePoint;
                var zoomItem = new MenuItem
                {
                    Header = "缩放至要素",
                    Icon = UiKit.MenuGlyph("\uE8A7"),
                    Style = UiKit.MenuItemStyle(),
                    IsEnabled = rowView is not null
                };
                // `rowView` is captured when the menu is built, so the menu item zooms to the row
                // that was right-clicked.
                zoomItem.Click += (_, _) =>
                {
                    if (rowView is not null)
                        RequestZoomToRowFeature(rowView.Row);
                };
                rowMenu.Items.Add(zoomItem);
                rowMenu.Items.Add(UiKit.MenuSeparator());
                PopulateExportMenuItems(rowMenu.Items);
                rowMenu.IsOpen = true;
                e.Handled = true;
                return;
            }

            var header = FindVisualParent<DataGridColumnHeader>(source);
            // Cells are looked up only when no header was hit, so a header click resolves to its
            // column first.
            var cell = header is null ? FindVisualParent<DataGridCell>(source) : null;
            var column = header?.Column ?? cell?.Column;
            if (column is null)
            {
                return;
            }

            if (!SelectColumnForContextMenu(column))
            {
                return;
            }

            // The column menu opens later, at ContextIdle priority, after the grid has handled the
            // right press.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowColumnContextMenu(column);
            }), DispatcherPriority.ContextIdle);
            e.Handled = true;
        }
        catch (Exception ex)
        {
            _statusText!.Text = "打开列菜单失败：" + ex.Message;
            _statusText.Foreground = Theme.Danger;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Updates column selection with Ctrl and Shift. Shift selects the display-order range from the
    /// anchor, replacing the selection unless Ctrl is also held, and keeps the existing anchor.
    /// Ctrl toggles one field and moves the anchor to it. A plain click selects only that field.
    /// Returns false for blank or hidden fields, leaving the click to the grid.
    /// </summary>
    private bool SelectColumn(DataGridColumn column, ModifierKeys modifiers)
    {
        var fieldName = column.SortMemberPath;
        if (string.IsNullOrWhiteSpace(fieldName) || !IsFieldVisible(fieldName))
        {
            return false;
        }

        var ctrl = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        if (shift)
        {
            var anchor = !string.IsNullOrWhiteSpace(_columnSelectionAnchorFieldName)
                ? _columnSelectionAnchorFieldName!
                : fieldName;
            var fieldsInRange = GetColumnRangeFieldNames(anchor, fieldName);
            if (!ctrl)
            {
                _selectedFieldNames.Clear();
            }
            foreach (var selectedField in fieldsInRange)
            {
                _selectedFieldNames.Add(selectedField);
            }
            _activeFieldName = fieldName;
            // With no anchor yet, the Shift-clicked field becomes the anchor for later ranges.
            if (string.IsNullOrWhiteSpace(_columnSelectionAnchorFieldName))
            {
                _columnSelectionAnchorFieldName = fieldName;
            }
        }
        else if (ctrl)
        {
            if (!_selectedFieldNames.Add(fieldName))
            {
                _selectedFieldNames.Remove(fieldName);
            }
            _activeFieldName = fieldName;
            _columnSelectionAnchorFieldName = fieldName;
        }
        else
        {
            _selectedFieldNames.Clear();
            _selectedFieldNames.Add(fieldName);
            _activeFieldName = fieldName;
            _columnSelectionAnchorFieldName = fieldName;
        }

        RefreshColumnSelectionVisuals();
        UpdateViewStatus();

        return true;
    }

    /// <summary>
    /// Unlike a left click, right-clicking a column that is already selected keeps the whole
    /// multi-column selection, so menu commands act on all of it; only an unselected column
    /// replaces it.
    /// </summary>
    private bool SelectColumnForContextMenu(DataGridColumn column)
    {
        var fieldName = column.SortMemberPath;
        if (string.IsNullOrWhiteSpace(fieldName) || !IsFieldVisible(fieldName))
        {
            return false;
        }

        _activeFieldName = fieldName;

        if (!_selectedFieldNames.Contains(fieldName))
        {
            _selectedFieldNames.Clear();
            _selectedFieldNames.Add(fieldName);
            _columnSelectionAnchorFieldName = fieldName;
            RefreshColumnSelectionVisuals();
        }

        UpdateViewStatus();
        return true;
    }

    /// <summary>
    /// Uses display order, so ranges follow columns the user has dragged around. Example: anchor at
    /// position 1 and target at 4 give positions 1 to 4. If either field is not shown, only the
    /// target field is returned.
    /// </summary>
    private IReadOnlyList<string> GetColumnRangeFieldNames(string anchorFieldName, string fieldName)
    {
        var columns = GetVisibleColumnsInDisplayOrder();
        var anchorIndex = FindColumnIndex(columns, anchorFieldName);
        var targetIndex = FindColumnIndex(columns, fieldName);
        if (anchorIndex < 0 || targetIndex < 0)
        {
            return [fieldName];
        }

        var start = Math.Min(anchorIndex, targetIndex);
        var end = Math.Max(anchorIndex, targetIndex);
        return columns
            .Skip(start)
            .Take(end - start + 1)
            .Select(column => column.SortMemberPath)
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .ToList()!;
    }

    /// <summary>
    /// Keeps visible columns with a visible field name and sorts them by `DisplayIndex`; range
    /// selection and select-all both depend on this order.
    /// </summary>
    private List<DataGridColumn> GetVisibleColumnsInDisplayOrder()
    {
        return _dataGrid!.Columns
            .Where(column => column.Visibility == Visibility.Visible
                             && !string.IsNullOrWhiteSpace(column.SortMemberPath)
                             && IsFieldVisible(column.SortMemberPath))
            .OrderBy(column => column.DisplayIndex)
            .ToList();
    }
}
