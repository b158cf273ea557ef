/*
 * Handles attribute editing in the table window. It decides which grid columns may be edited,
 * checks each committed cell against its field's type, and stages the change in `_editSession`,
 * saving a journal snapshot after each change. Staged edits are overlaid onto `_fullTable` after
 * loads, undo/redo and shared-session events. Saving sends all staged edits to the data source as
 * one change set. Every write that the code itself makes to `_fullTable` is wrapped in
 * `_suppressCellCommit`, so `DataGrid_CellEditEnding` ignores it and does not stage it as a user
 * edit. `_observedEditSnapshot` records which edits were last projected onto the table, so later
 * syncs know which cells to restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Data;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Input;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// Looks up the layer's index in the data source. A layer matches on its full name or on its
    /// last path segment, ignoring case. For example, a layer named "Transport/Roads" matches
    /// "roads". Returns -1 when no layer matches.
    /// </summary>
    private static int ResolveNativeLayerIndex(string gdbPath, string layerName)
    {
        // Any failure while opening the source or listing its layers is swallowed, and the method
        // falls through to -1.
        try
        {
            using IDataSourceSession session = PreviewerRuntime.Kernel.Open(gdbPath);
            IReadOnlyList<LayerDescriptor> layers = session.GetLayers();
            // Returns the first match in the order the session lists the layers.
            for (int index = 0; index < layers.Count; index++)
            {
                string name = layers[index].Name;
                if (name.Equals(layerName, StringComparison.OrdinalIgnoreCase) ||
                    System.IO.Path.GetFileName(name).Equals(layerName, StringComparison.OrdinalIgnoreCase))
                    return layers[index].Index;
            }
        }
        catch {}
        return -1;
    }

    /// <summary>
    /// Sets IsReadOnly on every column. It also gives text columns an editing style that depends on
    /// whether the field is numeric.
    /// </summary>
    private void ApplyColumnEditability()
    {
        // In a read-only preview every column is locked, and editing styles are not applied.
        if (!CanEditAttributes)
        {
            foreach (DataGridColumn col in _dataGrid.Columns)
                col.IsReadOnly = true;
            return;
        }

        string oidColName = FindOidColumnName();

        foreach (DataGridColumn col in _dataGrid.Columns)
        {
            // The binding path, when there is one, takes priority over SortMemberPath and Header.
            // That makes it the key used to look up `_fieldMetadata`.
            string fieldName = col.SortMemberPath ?? col.Header as string ?? string.Empty;
            if (col is DataGridBoundColumn boundCol && boundCol.Binding is Binding b)
                fieldName = b.Path?.Path ?? fieldName;

            // The OID column is always locked when it can be found, because staged edits are keyed
            // by its value.
            bool isReadOnly = !string.IsNullOrEmpty(oidColName) &&
                              fieldName.Equals(oidColName, StringComparison.OrdinalIgnoreCase);

            // Fields that the schema marks as read-only, system, identifier, GlobalID or GUID are
            // locked. Columns without metadata stay editable, unless they match the OID or shape
            // checks.
            if (!isReadOnly && _fieldMetadata.TryGetValue(fieldName, out FieldMetadata metadata) &&
                (metadata.Schema?.IsReadOnly == true ||
                 metadata.Schema?.IsSystem == true ||
                 metadata.InitialKind == FieldKind.Identifier ||
                 metadata.OriginalTypeName.Equals("GlobalID", StringComparison.OrdinalIgnoreCase) ||
                 metadata.OriginalTypeName.Equals("GUID", StringComparison.OrdinalIgnoreCase)))
                isReadOnly = true;

            // Removing underscores before the case-insensitive compare lets "Shape_Area",
            // "SHAPE_LENGTH" and "ShapeArea" all match and be locked.
            string normalizedFieldName = (fieldName ?? string.Empty).Replace("_", string.Empty);
            bool isReadOnlyShapeArea = normalizedFieldName.Equals("ShapeArea", StringComparison.OrdinalIgnoreCase) ||
                                       normalizedFieldName.Equals("ShapeLength", StringComparison.OrdinalIgnoreCase);
            col.IsReadOnly = isReadOnly || isReadOnlyShapeArea;

            if (col is DataGridTextColumn textColumn)
                textColumn.EditingElementStyle = UiKit.AttributeCellEditingStyle(IsNumericField(fieldName));
        }
    }

    /// <summary>
    /// Turns a committed grid edit into a staged edit. It checks the value, reverts the cell on
    /// failure, and records the field's original value, its pre-edit text and its normalized value.
    /// </summary>
    private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (!CanEditAttributes)
            return;

        if (_suppressCellCommit)
            return; // 刷新视图触发的事件，忽略

        if (e.EditAction != DataGridEditAction.Commit)
            return; // 取消编辑不写回

        if (_fullTable == null)
            return;

        // 把视图行映射回 DataTable 行
        if (e.Row.Item is not DataRowView rowView)
            return;

        // The binding path overrides SortMemberPath, the same way as in ApplyColumnEditability, so
        // the staged field name matches the column name in the table.
        string fieldName = e.Column?.SortMemberPath ?? string.Empty;
        if (e.Column is DataGridBoundColumn boundCol && boundCol.Binding is Binding b && b.Path != null)
            fieldName = b.Path.Path;
        if (string.IsNullOrEmpty(fieldName))
            return;

        DataRow row = rowView.Row;
        // The value first read from the data source is kept apart from the pre-edit text, so
        // repeated edits to one cell still carry the value from before any staging.
        string originalValueString = GetOriginalNativeValue(row, fieldName);

        // 当前（编辑后）值
        string oldValueString = Convert.ToString(row[fieldName], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        // This event fires before the binding pushes the new text, so the row still holds the
        // pre-edit value. Only a TextBox supplies the typed text; any other editing element leaves
        // the two strings equal, and nothing is staged.
        string newValueString = oldValueString;
        if (e.EditingElement is TextBox tb)
            newValueString = tb.Text;
        if (string.Equals(oldValueString, newValueString, StringComparison.Ordinal))
            return; // 无变更，不提示

        // A row without a usable OID cannot be keyed in the session, so the cell is put back to
        // its pre-edit text.
        if (!TryGetRowOid(row, out long oid))
        {
            System.Windows.MessageBox.Show(this, "无法解析该行的 OBJECTID，已取消写回。",
                "写回失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            RevertCell(e, row, fieldName, oldValueString);
            return;
        }

        // A value that fails the check is never staged. The status bar shows the reason, and the
        // cell is reverted.
        if (!TryNormalizeEditValue(fieldName, newValueString, out string normalizedValue, out string errorText))
        {
            ShowTransientStatus($"字段 [{fieldName}] {errorText}", Theme.Warning);
            RevertCell(e, row, fieldName, oldValueString);
            return;
        }

        // The snapshot is saved right after staging, so the journal always matches the session.
        _editSession.Stage(new AttributeStageRequest(
            oid,
            fieldName,
            originalValueString,
            oldValueString,
            normalizedValue,
            newValueString));
        PersistEditSessionSnapshot();
        UpdateEditButtonState();
        ShowTransientStatus($"已暂存 OBJECTID={oid} 字段 [{fieldName}] 的修改，点“保存编辑”写回。", Theme.Accent);
    }

    /// <summary>
    /// Sends every pending edit to the data source in one change set, then updates the session
    /// state based on the result.
    /// </summary>
    private void SavePendingEdits()
    {
        if (!CanEditAttributes)
        {
            ShowTransientStatus("当前数据源为只读预览，不能写回属性。", Theme.Warning);
            return;
        }

        if (_editSession.PendingCount == 0)
        {
            ShowTransientStatus("没有需要保存的修改。", Theme.TextSecondary);
            return;
        }

        // Committing the open cell and row first raises CellEditEnding for any text still being
        // typed, so it is staged before the pending list is copied.
        _dataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        _dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _isCommittingEdits = true;
        _editSession.MarkSaving();
        UpdateEditButtonState();
        try
        {
            // Copies the pending edits into an array, so the list that is sent and the list later
            // used to update raw columns are the same.
            AttributeCellEdit[] pending = _editSession.PendingEdits.ToArray();
            // Edits are grouped into one row change per OID. For example, three edits on OID 7 and
            // one on OID 9 give two row descriptors, with three and one field changes. Each field
            // change pairs the original value with the staged value.
            AttributeRowChangeDescriptor[] rowChanges = pending
                .GroupBy(edit => edit.Key.Oid)
                .Select(group => new AttributeRowChangeDescriptor(
                    group.Key,
                    string.Empty,
                    group.Select(edit => new AttributeFieldChangeDescriptor(
                        edit.Key.Field,
                        ToAttributeValue(edit.Key.Field, edit.OriginalValue),
                        ToAttributeValue(edit.Key.Field, edit.Value))).ToArray()))
                .ToArray();
            // Each save attempt gets a new change-set Guid.
            var changeSet = new AttributeChangeSetDescriptor(
                Guid.NewGuid(),
                _layerIndex,
                _layerName,
                string.Empty,
                rowChanges);
            using IDataSourceSession session = PreviewerRuntime.Kernel.Open(_gdbPath);
            AttributeChangeSetCommitResultDescriptor result = session.ApplyAttributeChangeSet(changeSet);
            // Only on Committed are the raw-value columns, the session and the journal brought up
            // to date.
            if (result.Status == AttributeCommitStatus.Committed)
            {
                int count = pending.Length;
                UpdateRawValuesAfterCommit(pending);
                _editSession.AcceptCommitted();
                _editJournal?.CommitEdits();
                if (IsPreviewPanelOpen)
                    LoadSelectedRowPreview();
                ShowTransientStatus($"已保存 {count} 处属性修改。", Theme.Success);
            }
            else if (result.Status == AttributeCommitStatus.ResultUnknown)
            {
                // With an unknown result the edits are kept. UpdateEditButtonState keeps Save
                // disabled while the state is Unknown, but Undo stays available.
                _editSession.MarkUnknown();
                ShowTransientStatus("写回结果需要重新读取确认，未清除当前编辑。", Theme.Danger);
            }
            else
            {
                _editSession.MarkConflict();
                // A conflict message gives the conflict count when there is one; otherwise it uses
                // the message the commit returned.
                string message = result.Conflicts.Count > 0
                    ? $"检测到 {result.Conflicts.Count:N0} 处并发冲突，未写入任何修改。"
                    : result.Message;
                ShowTransientStatus(message, Theme.Warning);
            }
        }
        catch (Exception ex)
        {
            // A thrown exception clears the session state forced during the save before the error
            // is shown.
            _editSession.ClearForcedState();
            ErrorHandler.ShowError(this, ex, "保存编辑");
        }
        finally
        {
            // Runs on every path, so `_isCommittingEdits` is always reset and the buttons reflect
            // the final session state.
            _isCommittingEdits = false;
            UpdateEditButtonState();
        }
    }

    /// <summary>
    /// Writes each pending cell back to its original text, or DBNull, then empties the session and
    /// the journal. Returns false when there was nothing to discard.
    /// </summary>
    private bool DiscardPendingEdits(bool showStatus)
    {
        if (_editSession.PendingCount == 0)
        {
            if (showStatus)
                ShowTransientStatus("没有需要撤销的修改。", Theme.TextSecondary);
            return false;
        }

        // Cancelling any open cell or row editor first stops it from pushing its text back over
        // the restored value.
        _dataGrid.CancelEdit(DataGridEditingUnit.Cell);
        _dataGrid.CancelEdit(DataGridEditingUnit.Row);

        _suppressCellCommit = true;
        try
        {
            if (_fullTable != null)
            {
                foreach (AttributeCellEdit edit in _editSession.PendingEdits)
                {
                    foreach (DataRow row in _fullTable.Rows)
                    {
                        // Scans the rows for each edit, so the cost is edits times rows. The break
                        // stops at the first row with the OID once the column exists.
                        if (!TryGetRowOid(row, out long oid) || oid != edit.Key.Oid) continue;
                        if (!_fullTable.Columns.Contains(edit.Key.Field)) continue;
                        try
                        {
                            row[edit.Key.Field] = edit.OriginalValue == null ? DBNull.Value : edit.OriginalCellText;
                        }
                        catch (Exception ex)
                        {
                            // A failed restore of one cell is logged, and the loop goes on with
                            // the remaining edits.
                            DiagnosticsLog.Error($"撤销待保存单元格失败：field={edit.Key.Field}, oid={edit.Key.Oid}, error={ex.Message}");
                        }
                        break;
                    }
                }
            }
        }
        finally
        {
            _suppressCellCommit = false;
        }

        // The count is read before DiscardAll, so the status message can report it.
        int count = _editSession.PendingCount;
        _editSession.DiscardAll();
        _editJournal?.DiscardEdits();
        UpdateEditButtonState();
        if (showStatus)
            ShowTransientStatus($"已撤销 {count} 处未保存的修改。", Theme.Accent);
        return true;
    }

    /// <summary>
    /// Puts the editor text and the row value back to the pre-edit string. `_suppressCellCommit`
    /// stops this write from being staged.
    /// </summary>
    private void RevertCell(DataGridCellEditEndingEventArgs e, DataRow row, string fieldName, string oldValue)
    {
        _suppressCellCommit = true;
        try
        {
            if (e.EditingElement is TextBox tb)
                tb.Text = oldValue;
            row[fieldName] = oldValue;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error($"恢复单元格显示值失败：field={fieldName}, error={ex.Message}");
        }
        finally
        {
            _suppressCellCommit = false;
        }
    }

    /// <summary>
    /// Checks the typed text against the field's category and produces the string to stage. A null
    /// writeValue means NULL. On failure, error holds the message suffix that the caller shows.
    /// </summary>
    private bool TryNormalizeEditValue(string fieldName, string input, out string writeValue, out string error)
    {
        writeValue = null;
        error = null;
        string trimmed = input.Trim();
        FieldSchemaDescriptor schema = _fieldMetadata.TryGetValue(fieldName, out FieldMetadata metadata)
            ? metadata.Schema
            : null;
        // The length limit is checked against the untrimmed input, so leading and trailing spaces
        // count toward it.
        if (schema?.MaximumLength is int maximumLength && input.Length > maximumLength)
        {
            error = $"最多允许 {maximumLength:N0} 个字符，已撤销修改。";
            return false;
        }
        // For coded-value domains the untrimmed input must equal a canonical code exactly and with
        // matching case, whatever the field's category. An empty code list lets any value through.
        if (schema?.Domain?.Kind == FieldDomainKind.CodedValue)
        {
            IReadOnlyList<FieldDomainCodeDescriptor> codes = schema.Domain.CodedValues;
            if (codes is { Count: > 0 } &&
                !codes.Any(code => string.Equals(code.Value.CanonicalValue ?? string.Empty, input, StringComparison.Ordinal)))
            {
                error = "不属于字段允许值，已撤销修改。";
                return false;
            }
        }
        EditValueCategory category = ClassifyEditField(fieldName);

        switch (category)
        {
            case EditValueCategory.Integer:
                // Empty input means NULL. It is refused only when the schema says the field is not
                // nullable; a field without a schema accepts NULL.
                if (trimmed.Length == 0)
                {
                    if (schema?.IsNullable == false)
                    {
                        error = "不允许 NULL。";
                        return false;
                    }
                    writeValue = null;
                    return true;
                }
                if (!long.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    error = "需要整数，已撤销修改。";
                    return false;
                }
                // The trimmed text is staged as typed, not reformatted. For example, " 42 "
                // becomes "42", and "+42" stays "+42".
                writeValue = trimmed;
                return true;

            case EditValueCategory.Float:
                if (trimmed.Length == 0)
                {
                    if (schema?.IsNullable == false)
                    {
                        error = "不允许 NULL。";
                        return false;
                    }
                    writeValue = null;
                    return true;
                }
                // Parses with the invariant culture and allows thousands separators and exponents.
                // For example, "1,234.5" and "1e3" both pass, and are staged as the parsed value's
                // round-trip text ("1234.5", "1000"), which the native writer and the save
                // read-back both parse.
                if (!double.TryParse(trimmed,
                        System.Globalization.NumberStyles.AllowLeadingWhite |
                        System.Globalization.NumberStyles.AllowTrailingWhite |
                        System.Globalization.NumberStyles.AllowLeadingSign |
                        System.Globalization.NumberStyles.AllowDecimalPoint |
                        System.Globalization.NumberStyles.AllowThousands |
                        System.Globalization.NumberStyles.AllowExponent,
                        System.Globalization.CultureInfo.InvariantCulture, out double parsedFloat))
                {
                    error = "需要数值，已撤销修改。";
                    return false;
                }
                writeValue = parsedFloat.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                return true;

            case EditValueCategory.DateTime:
                if (trimmed.Length == 0)
                {
                    if (schema?.IsNullable == false)
                    {
                        error = "不允许 NULL。";
                        return false;
                    }
                    writeValue = null;
                    return true;
                }
                // Tries the invariant culture first, then the current culture. The parsed date is
                // staged as invariant ISO text, which the save read-back parses with the invariant
                // culture.
                if (!DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime parsedDate) &&
                    !DateTime.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.DateTimeStyles.None, out parsedDate))
                {
                    error = "需要合法日期/时间，已撤销修改。";
                    return false;
                }
                writeValue = parsedDate.ToString(parsedDate.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture);
                return true;

            case EditValueCategory.Guid:
                // Empty input fails here, so GUID fields have no NULL path.
                if (!Guid.TryParse(trimmed, out Guid guid))
                {
                    error = "需要合法 GUID，已撤销修改。";
                    return false;
                }
                // Any accepted GUID form, braced or unbraced and in any case, is stored in the
                // 36-character hyphenated lowercase form.
                writeValue = guid.ToString("D");
                return true;

            case EditValueCategory.Boolean:
                // "1", "true" and "yes" map to "1"; "0", "false" and "no" map to "0". Letter case
                // is ignored, but empty or any other text is rejected.
                if (trimmed.Equals("1", StringComparison.Ordinal) ||
                    trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    writeValue = "1";
                    return true;
                }
                if (trimmed.Equals("0", StringComparison.Ordinal) ||
                    trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("no", StringComparison.OrdinalIgnoreCase))
                {
                    writeValue = "0";
                    return true;
                }
                error = "需要布尔值（0/1 或 true/false），已撤销修改。";
                return false;

            default:
                // 文本/其他：保留原值（含原样字符串）
                writeValue = input;
                return true;
        }
    }

    /// <summary>
    /// Chooses the validation category. The schema's Guid and Boolean kinds come first, then the
    /// type name, then the field's initial kind. Fields without metadata are treated as text.
    /// </summary>
    private EditValueCategory ClassifyEditField(string fieldName)
    {
        if (!_fieldMetadata.TryGetValue(fieldName, out FieldMetadata metadata))
            return EditValueCategory.Text;
        if (metadata.Schema?.ValueKind == AttributeValueKind.Guid)
            return EditValueCategory.Guid;
        if (metadata.Schema?.ValueKind == AttributeValueKind.Boolean)
            return EditValueCategory.Boolean;

        string originalTypeName = metadata.OriginalTypeName ?? string.Empty;
        if (originalTypeName.Equals("SmallInteger", StringComparison.OrdinalIgnoreCase)
            || originalTypeName.Equals("Integer", StringComparison.OrdinalIgnoreCase)
            || originalTypeName.Equals("Integer64", StringComparison.OrdinalIgnoreCase))
            return EditValueCategory.Integer;

        if (originalTypeName.Equals("Single", StringComparison.OrdinalIgnoreCase)
            || originalTypeName.Equals("Double", StringComparison.OrdinalIgnoreCase)
            || originalTypeName.Equals("Real", StringComparison.OrdinalIgnoreCase)
            || originalTypeName.Equals("Float", StringComparison.OrdinalIgnoreCase))
            return EditValueCategory.Float;

        // A substring match, so any type name that contains "Date" or "Time", in any case, is
        // treated as a date.
        if (originalTypeName.IndexOf("Date", StringComparison.OrdinalIgnoreCase) >= 0
            || originalTypeName.IndexOf("Time", StringComparison.OrdinalIgnoreCase) >= 0)
            return EditValueCategory.DateTime;

        // Number fields with an unrecognized type name fall back to the float check, which also
        // accepts integers.
        if (metadata.InitialKind == FieldKind.Number)
            return EditValueCategory.Float;

        if (metadata.InitialKind == FieldKind.DateTime)
            return EditValueCategory.DateTime;

        return EditValueCategory.Text;
    }

    /// <summary>
    /// Wraps a staged string for the change set. A null value becomes a value of kind Unknown with
    /// no payload. The value's kind comes from the field schema, and is String when there is no
    /// metadata or schema.
    /// </summary>
    private AttributeValueDescriptor ToAttributeValue(string fieldName, string value)
    {
        if (value == null)
            return new AttributeValueDescriptor(AttributeValueKind.Unknown);
        AttributeValueKind kind = _fieldMetadata.TryGetValue(fieldName, out FieldMetadata metadata) &&
            metadata.Schema is FieldSchemaDescriptor schema
            ? schema.ValueKind
            : AttributeValueKind.String;
        return new AttributeValueDescriptor(kind, value);
    }

    /// <summary>
    /// Does nothing when there is no journal.
    /// </summary>
    private void PersistEditSessionSnapshot()
    {
        _editJournal?.SaveSnapshot(_editSession.PendingEdits);
    }

    /// <summary>
    /// Offers to restore the unsaved edits recovered at startup. The stored list is cleared before
    /// the prompt, so the offer is made only once per recovery.
    /// </summary>
    private void RestoreRecoveredEditsAfterLoad()
    {
        if (_recoveredSessionEdits.Count == 0)
            return;
        IReadOnlyList<AttributeCellEdit> edits = _recoveredSessionEdits;
        _recoveredSessionEdits = Array.Empty<AttributeCellEdit>();
        MessageBoxResult result = System.Windows.MessageBox.Show(this,
            $"检测到 {edits.Count:N0} 处未保存的编辑。\n\n是否恢复？",
            "编辑恢复",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            // A restored session is snapshotted again, so the journal reflects what was accepted.
            // Declining discards the journal's edits.
            _editSession.Restore(edits);
            PersistEditSessionSnapshot();
            ShowTransientStatus($"已恢复 {edits.Count:N0} 处未保存的编辑。", Theme.Accent);
        }
        else
        {
            _editJournal?.DiscardEdits();
        }
    }

    /// <summary>
    /// Overlays the staged values onto freshly loaded rows. It then records them as the observed
    /// snapshot that later shared-session syncs compare against.
    /// </summary>
    private void ApplyEditSessionProjectionToCurrentPage()
    {
        if (_fullTable == null || _editSession.PendingCount == 0)
            return;
        // Grouping by OID means each row is looked up once, rather than once per edit.
        Dictionary<long, AttributeCellEdit[]> editsByOid = _editSession.PendingEdits
            .GroupBy(item => item.Key.Oid)
            .ToDictionary(group => group.Key, group => group.ToArray());
        _suppressCellCommit = true;
        try
        {
            foreach (DataRow rawRow in _fullTable.Rows)
            {
                if (!TryGetRowOid(rawRow, out long oid) || !editsByOid.TryGetValue(oid, out AttributeCellEdit[] edits))
                    continue;
                foreach (AttributeCellEdit edit in edits)
                {
                    if (!_fullTable.Columns.Contains(edit.Key.Field))
                        continue;
                    rawRow[edit.Key.Field] = edit.Value == null ? DBNull.Value : edit.CellText;
                }
            }
            _observedEditSnapshot.Clear();
            foreach (AttributeCellEdit edit in _editSession.PendingEdits)
                _observedEditSnapshot[edit.Key] = edit;
        }
        finally
        {
            _suppressCellCommit = false;
        }
    }

    /// <summary>
    /// Several session events that arrive before the dispatcher runs are merged into one callback.
    /// That callback uses the latest change kind, or Committed when a commit is among them, and
    /// refreshes the grid once.
    /// </summary>
    private void EditSession_Changed(object sender, AttributeEditSessionChangedEventArgs e)
    {
        // 把数据投影与单元格刷新合并到同一次 Dispatcher 回调中执行。
        if (!_sharedSessionProjectionQueued || _pendingSharedSessionChangeKind != AttributeEditSessionChangeKind.Committed)
            _pendingSharedSessionChangeKind = e.Kind;
        // Committed edits are captured only for a Committed event. They are kept until the queued
        // callback has used them.
        if (e.Kind == AttributeEditSessionChangeKind.Committed)
            _pendingCommittedSharedEdits = e.Edits;
        if (_sharedSessionProjectionQueued)
            return;
        // The flag is cleared inside the callback before any work, so events raised during the
        // sync queue a new callback.
        _sharedSessionProjectionQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _sharedSessionProjectionQueued = false;
            SynchronizeSharedSessionProjection(_pendingSharedSessionChangeKind, _pendingCommittedSharedEdits);
            _pendingCommittedSharedEdits = Array.Empty<AttributeCellEdit>();
            PersistEditSessionSnapshot();
            UpdateEditButtonState();
            RefreshGridView();
        }));
    }

    /// <summary>
    /// Brings the table in line with the session after an external change. Cells that are no longer
    /// pending take their committed value or their original value, depending on the change kind,
    /// and then every current pending value is reapplied.
    /// </summary>
    private void SynchronizeSharedSessionProjection(
        AttributeEditSessionChangeKind kind,
        IReadOnlyList<AttributeCellEdit> committedEdits)
    {
        if (_fullTable == null)
            return;
        Dictionary<AttributeCellKey, AttributeCellEdit> currentEdits = _editSession.PendingEdits
            .ToDictionary(edit => edit.Key, edit => edit);

        _suppressCellCommit = true;
        try
        {
            // A commit that lists its edits writes those values and their raw columns first.
            if (kind == AttributeEditSessionChangeKind.Committed && committedEdits.Count > 0)
            {
                foreach (AttributeCellEdit edit in committedEdits)
                    SetProjectedCell(edit.Key, edit.Value == null ? DBNull.Value : edit.CellText);
                UpdateRawValuesAfterCommit(committedEdits);
            }
            foreach (AttributeCellEdit edit in _observedEditSnapshot.Values)
            {
                if (currentEdits.ContainsKey(edit.Key))
                    continue;
                // For example, if cell (7, NAME) was observed before and is no longer pending, a
                // commit keeps its edited text, and any other kind restores its original text.
                object restoredValue = kind == AttributeEditSessionChangeKind.Committed
                    ? (edit.Value == null ? DBNull.Value : edit.CellText)
                    : edit.OriginalValue == null ? DBNull.Value : edit.OriginalCellText;
                SetProjectedCell(edit.Key, restoredValue);
            }
            // A commit with an empty list treats every cell that was observed before as committed
            // when updating raw values.
            if (kind == AttributeEditSessionChangeKind.Committed && committedEdits.Count == 0)
                UpdateRawValuesAfterCommit(_observedEditSnapshot.Values);
            // Current pending values are written last, so they win over any restored value for the
            // same cell.
            foreach (AttributeCellEdit edit in currentEdits.Values)
                SetProjectedCell(edit.Key, edit.Value == null ? DBNull.Value : edit.CellText);
            _observedEditSnapshot.Clear();
            foreach (AttributeCellEdit edit in currentEdits.Values)
                _observedEditSnapshot[edit.Key] = edit;
        }
        finally
        {
            _suppressCellCommit = false;
        }
    }

    /// <summary>
    /// Writes only to the first row with the key's OID. A missing column or a missing row is a
    /// silent no-op.
    /// </summary>
    private void SetProjectedCell(AttributeCellKey key, object value)
    {
        if (_fullTable == null || !_fullTable.Columns.Contains(key.Field))
            return;
        foreach (DataRow row in _fullTable.Rows)
        {
            if (TryGetRowOid(row, out long oid) && oid == key.Oid)
            {
                row[key.Field] = value;
                return;
            }
        }
    }

    /// <summary>
    /// Copies each committed value into the raw-value column that RawValueColumnName gives for its
    /// field. It stores the normalized value rather than the display text, and skips fields with no
    /// such column.
    /// </summary>
    private void UpdateRawValuesAfterCommit(IEnumerable<AttributeCellEdit> committed)
    {
        if (_fullTable == null)
            return;
        foreach (AttributeCellEdit edit in committed)
        {
            string rawColumn = RawValueColumnName(edit.Key.Field);
            if (!_fullTable.Columns.Contains(rawColumn))
                continue;
            foreach (DataRow row in _fullTable.Rows)
            {
                if (!TryGetRowOid(row, out long oid) || oid != edit.Key.Oid)
                    continue;
                row[rawColumn] = edit.Value == null ? DBNull.Value : edit.Value;
                break;
            }
        }
    }

    /// <summary>
    /// Undo and redo return the cell values to show, and the session owns the history. The snapshot
    /// is saved before the grid is touched.
    /// </summary>
    private void ApplyEditHistoryCommand(bool redo)
    {
        bool applied = redo
            ? _editSession.Redo(out IReadOnlyList<AttributeCellProjection> projections)
            : _editSession.Undo(out projections);
        // Nothing is written or refreshed when there is no step to apply.
        if (!applied)
        {
            ShowTransientStatus(redo ? "没有可重做的编辑。" : "没有可撤销的编辑。", Theme.TextSecondary);
            return;
        }
        PersistEditSessionSnapshot();
        if (_fullTable != null)
        {
            _suppressCellCommit = true;
            try
            {
                foreach (AttributeCellProjection projection in projections)
                {
                    foreach (DataRow row in _fullTable.Rows)
                    {
                        if (!TryGetRowOid(row, out long oid) || oid != projection.Key.Oid)
                            continue;
                        if (!_fullTable.Columns.Contains(projection.Key.Field))
                            continue;
                        // A null projected value is shown as DBNull; any other value is shown as
                        // its cell text.
                        row[projection.Key.Field] = projection.Value == null ? DBNull.Value : projection.CellText;
                        break;
                    }
                }
            }
            finally
            {
                _suppressCellCommit = false;
            }
        }
        UpdateEditButtonState();
        RefreshGridView();
        ShowTransientStatus(redo ? "已重做上一步编辑。" : "已撤销上一步编辑。", Theme.Accent);
    }

    /// <summary>根据是否有未保存编辑，动态启用/禁用 保存编辑 和 撤销编辑 按钮。</summary>
    private void UpdateEditButtonState()
    {
        // Both buttons need edit rights and at least one pending edit. Saving disables both, but
        // the Unknown state disables only Save.
        bool canInteractWithChanges = CanEditAttributes && _editSession.PendingCount > 0;
        bool saving = _editSession.State == AttributeEditSessionState.Saving;
        bool unknown = _editSession.State == AttributeEditSessionState.Unknown;
        if (_saveEditBtn != null)
        {
            _saveEditBtn.IsEnabled = canInteractWithChanges && !saving && !unknown;
            _saveEditBtn.Visibility = CanEditAttributes ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_undoEditBtn != null)
        {
            _undoEditBtn.IsEnabled = canInteractWithChanges && !saving;
            _undoEditBtn.Visibility = CanEditAttributes ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// 父预览器的激活参数已含图层与几何时直接复用；
    /// 否则按解析出的图层几何类型构造回落参数，失败时返回 null。
    /// </summary>
    private LayerActivationEventArgs TryBuildActivationArgs()
    {
        try
        {
            // Reuses the parent's arguments only when they carry both a layer and a geometry.
            // Otherwise the fallback is built from the geometry resolved for this layer.
            if (_activation is { HasLayer: true, HasGeometry: true }) return _activation;
            var (kind, geomType) = ResolveLayerGeometry();
            return BuildFallbackActivationArgs(kind, geomType);
        }
        catch { return null; }
    }
}
