/*
 * Copies and pastes blocks of attribute cells through the clipboard, stages attribute edits for
 * saving, finds the object-ID column and works out a layer's geometry type. A paste runs in a
 * fixed order: parse the clipboard text into a grid, map it onto the selected cells, check every
 * target, then stage the whole batch at once. The clipboard helpers share one rule for choosing
 * rows and fields: selected columns come first, then selected cells, then selected rows. Rows and
 * fields always follow the grid's displayed order, not the order of the click.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GdbSchemaParser;

/// <summary>
/// Attribute table window for browsing ESRI .gdb layer table data.
/// </summary>
internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// Pastes all or nothing: every target is checked first, and the first field that fails stops
    /// the paste before anything is staged.
    /// </summary>
    private void PasteClipboardIntoSelection()
    {
        if (!CanEditAttributes)
        {
            ShowTransientStatus("当前数据源只读，不能粘贴。", Theme.Warning);
            return;
        }
        if (!Clipboard.ContainsText())
        {
            ShowTransientStatus("剪贴板中没有文本。", Theme.Warning);
            return;
        }

        var matrix = ParseClipboardText(Clipboard.GetText());
        if (matrix.Count == 0 || matrix[0].Count == 0) return;

        // Uses the widest clipboard line as the column count, so ragged lines still cover the full
        // block.
        var targets = ResolvePasteTargets(matrix.Count, matrix.Max(r => r.Count));
        if (targets.Count == 0)
        {
            ShowTransientStatus("请先选择要粘贴的单元格。", Theme.Warning);
            return;
        }

        var requests = new List<(DataRow Row, string Field, AttributeStageRequest Request)>();
        foreach (var target in targets)
        {
            // Indexes wrap with modulo, so a smaller block repeats across a larger selection. For
            // example, one copied value pasted over six selected cells gives all six the same
            // value.
            var raw = matrix[target.SourceRow % matrix.Count][target.SourceColumn % matrix[target.SourceRow % matrix.Count].Count];
            string? error = null;
            if (!CanEditField(target.Field) || !TryGetRowOid(target.Row, out var oid) ||
                !TryNormalizeEditValue(target.Field, raw, out var nativeValue, out error))
            {
                // When the field is read-only or the row has no object ID, error is still null, so
                // a generic reason is shown instead.
                ShowTransientStatus($"粘贴未执行：字段 [{target.Field}] {error ?? "不可编辑或缺少有效 OBJECTID。"}", Theme.Warning);
                return;
            }
            var original = GetOriginalNativeValue(target.Row, target.Field);
            var oldText = Convert.ToString(target.Row[target.Field], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
            requests.Add((target.Row, target.Field, new AttributeStageRequest(oid, target.Field, original, oldText, nativeValue, raw)));
        }

        // The grid cells are written only after the batch stages, and the session snapshot is
        // saved before the grid changes.
        if (_editSession.StageBatch(requests.Select(item => item.Request).ToArray()))
        {
            PersistEditSessionSnapshot();
            // The flag is raised while pasted cells are written, and the finally block always
            // clears it, even if a write throws.
            _suppressCellCommit = true;
            try
            {
                // The cell shows the pasted text as typed, or DBNull when the value normalizes to
                // null.
                foreach (var item in requests) item.Row[item.Field] = item.Request.Value is null ? DBNull.Value : item.Request.CellText;
            }
            finally { _suppressCellCommit = false; }
            UpdateEditButtonState();
            RefreshGridView();
            ShowTransientStatus($"已粘贴并暂存 {requests.Count:N0} 个单元格，点击“保存编辑”写回。", Theme.Accent);
        }
    }

    /// <summary>
    /// Builds the copy content as (row, field, text) triples in row-major order. Selected columns
    /// go across the selected rows, or the rows with selected cells, or all displayed rows.
    /// Otherwise it takes the selected cells, or the selected rows (or the first selected row)
    /// across every visible field.
    /// </summary>
    private List<(DataRow Row, string Field, string Text)> ResolveClipboardCells()
    {
        var selectedCells = GetSelectedGridCells();
        if (_selectedFieldNames.Count > 0)
        {
            var rows = _selectedRows.Count > 0
                ? GetDisplayedRows().Where(row => _selectedRows.Contains(row)).ToList()
                : selectedCells.Count > 0
                    ? GetDisplayedRows().Where(row => selectedCells.Any(cell => ReferenceEquals(cell.Row, row))).ToList()
                    : GetDisplayedRows().ToList();
            var fields = GetClipboardFields();
            return rows.SelectMany(row => fields.Select(field => (row, field, CellText(row, field)))).ToList();
        }

        if (selectedCells.Count > 0)
            return OrderCellsForClipboard(selectedCells).Select(c => (c.Row, c.Field, CellText(c.Row, c.Field))).ToList();

        List<DataRow> clipboardRows;
        if (_selectedRows.Count > 0)
            clipboardRows = GetDisplayedRows().Where(row => _selectedRows.Contains(row)).ToList();
        else
            clipboardRows = GetFirstSelectedRow() is { } firstRow ? new List<DataRow> { firstRow } : new List<DataRow>();

        var visibleFields = GetClipboardFields();
        return clipboardRows.SelectMany(row => visibleFields.Select(field => (row, field, CellText(row, field)))).ToList();
    }

    /// <summary>
    /// Picks the rows for copy or paste: selected rows, else rows with a selected cell, else just
    /// the first selected row. The result keeps the displayed order.
    /// </summary>
    private List<DataRow> GetClipboardRows()
    {
        var rows = GetDisplayedRows().ToList();
        if (_selectedRows.Count > 0)
            return rows.Where(row => _selectedRows.Contains(row)).ToList();

        var selectedCells = GetSelectedGridCells();
        if (selectedCells.Count > 0)
            return rows.Where(row => selectedCells.Any(c => ReferenceEquals(c.Row, row))).ToList();

        return GetFirstSelectedRow() is { } first ? new List<DataRow> { first } : new List<DataRow>();
    }

    /// <summary>
    /// Gives the visible field names in column display order. The list is narrowed to selected
    /// columns if there are any, else to fields that have a selected cell, compared without case.
    /// </summary>
    private List<string> GetClipboardFields()
    {
        var visibleFields = GetVisibleColumnsInDisplayOrder()
            .Select(c => c.SortMemberPath)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .ToList();

        if (_selectedFieldNames.Count > 0)
            return visibleFields.Where(f => _selectedFieldNames.Contains(f)).ToList();

        var selectedCells = GetSelectedGridCells();
        if (selectedCells.Count > 0)
            return visibleFields.Where(f => selectedCells.Any(c => c.Field.Equals(f, StringComparison.OrdinalIgnoreCase))).ToList();

        return visibleFields;
    }

    /// <summary>
    /// Collects the grid's selected cells as (row, field) pairs. Cells not backed by a DataRowView
    /// are skipped, as are cells in internal or hidden columns.
    /// </summary>
    private List<(DataRow Row, string Field)> GetSelectedGridCells()
    {
        var cells = new List<(DataRow Row, string Field)>();
        foreach (var item in _dataGrid.SelectedCells)
        {
            if (item.Item is not DataRowView drv) continue;
            var field = item.Column?.SortMemberPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(field) || IsInternalColumn(field) || !IsFieldVisible(field)) continue;
            cells.Add((drv.Row, field));
        }
        return cells;
    }

    /// <summary>
    /// Returns each target cell with the clipboard row and column it reads from.
    /// </summary>
    private List<(DataRow Row, string Field, int SourceRow, int SourceColumn)> ResolvePasteTargets(int sourceRows, int sourceCols)
    {
        var selectedCells = GetSelectedGridCells();
        // With one selected cell, it anchors the block there and clips it at the grid edges. A 2×3
        // block pasted at displayed row 4 of 5 fills only row 4 and at most three fields.
        if (selectedCells.Count == 1)
        {
            var displayed = GetDisplayedRows().ToList();
            var fields = GetVisibleColumnsInDisplayOrder().Select(c => c.SortMemberPath)
                .Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            var startRow = displayed.FindIndex(r => ReferenceEquals(r, selectedCells[0].Row));
            var startCol = fields.FindIndex(f => f.Equals(selectedCells[0].Field, StringComparison.OrdinalIgnoreCase));
            var targets = new List<(DataRow, string, int, int)>();
            for (var r = 0; r < sourceRows && startRow + r < displayed.Count; r++)
            for (var c = 0; c < sourceCols && startCol + c < fields.Count; c++)
                targets.Add((displayed[startRow + r], fields[startCol + c], r, c));
            return targets;
        }

        // With several cells selected, each cell's source position is the rank of its row and of
        // its field among the selected ones. Cells in rows 5 and 9 under fields A and C map to
        // (0,0), (0,1), (1,0) and (1,1).
        if (selectedCells.Count > 1)
        {
            var ordered = OrderCellsForClipboard(selectedCells);
            var selectedRowsInOrder = ordered.Select(c => c.Row).Distinct().ToList();
            var selectedFieldsInOrder = ordered.Select(c => c.Field).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return ordered.Select(c => (c.Row, c.Field,
                Math.Max(0, selectedRowsInOrder.FindIndex(row => ReferenceEquals(row, c.Row))),
                Math.Max(0, selectedFieldsInOrder.FindIndex(field => field.Equals(c.Field, StringComparison.OrdinalIgnoreCase))))).ToList();
        }

        // With no cell selected, it falls back to every selected row crossed with the clipboard
        // fields, indexed by position.
        var rows = GetClipboardRows();
        var fields2 = GetClipboardFields();
        return rows.SelectMany((row, r) => fields2.Select((field, c) => (row, field, r, c))).ToList();
    }

    /// <summary>
    /// Removes duplicate cells and sorts the rest by displayed row, then by column display
    /// position.
    /// </summary>
    private List<(DataRow Row, string Field)> OrderCellsForClipboard(List<(DataRow Row, string Field)> cells)
    {
        var displayed = GetDisplayedRows().ToList();
        var fields = GetVisibleColumnsInDisplayOrder().Select(c => c.SortMemberPath)
            .Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        return cells.Distinct(new CellSelectionComparer()).OrderBy(c => displayed.FindIndex(row => ReferenceEquals(row, c.Row)))
            .ThenBy(c => fields.FindIndex(field => field.Equals(c.Field, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Stages one typed edit and returns whether it was staged. Text that is unchanged under an
    /// ordinal comparison stages nothing. A normalization error shows a status message only when
    /// showStatus is set.
    /// </summary>
    private bool StageCellEdit(DataRow row, string fieldName, string newValue, bool showStatus)
    {
        if (_fullTable == null || !_fullTable.Columns.Contains(fieldName) || !CanEditField(fieldName))
            return false;

        var originalNative = GetOriginalNativeValue(row, fieldName);
        var oldValue = Convert.ToString(row[fieldName], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        if (string.Equals(oldValue, newValue, StringComparison.Ordinal))
            return false;

        if (!TryGetRowOid(row, out var oid))
            return false;

        if (!TryNormalizeEditValue(fieldName, newValue, out var nativeValue, out var error))
        {
            if (showStatus)
                ShowTransientStatus($"字段 [{fieldName}] {error}", Theme.Warning);
            return false;
        }

        if (!_editSession.Stage(new AttributeStageRequest(oid, fieldName, originalNative, oldValue, nativeValue, newValue)))
            return false;

        PersistEditSessionSnapshot();
        // The cell gets the typed text once staging has succeeded, or DBNull if the value
        // normalizes to null.
        row[fieldName] = nativeValue is null ? DBNull.Value : newValue;
        return true;
    }

    /// <summary>
    /// Edits are allowed only when a grid column matches the field without case, that column is not
    /// read-only, and the field is not internal.
    /// </summary>
    private bool CanEditField(string fieldName)
    {
        var column = _dataGrid.Columns.FirstOrDefault(c =>
            !string.IsNullOrWhiteSpace(c.SortMemberPath) && c.SortMemberPath.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        return column is not null && !column.IsReadOnly && !IsInternalColumn(fieldName);
    }

    /// <summary>
    /// Reads lines as rows and tabs as cells. CRLF becomes LF and trailing newlines are trimmed
    /// first, so "a\tb\r\nc\td\r\n" gives [[a,b],[c,d]] with no empty last row.
    /// </summary>
    private static List<List<string>> ParseClipboardText(string text)
        => text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').Select(line => line.Split('\t').ToList()).Where(row => row.Count > 0).ToList();

    /// <summary>
    /// Formats with the current culture, the same way StageCellEdit formats the old value it
    /// compares against.
    /// </summary>
    private static string CellText(DataRow row, string field)
        => Convert.ToString(row[field], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Reads the companion raw-value column when the table has one, and formats with the invariant
    /// culture, so 1.5 does not become "1,5" under a culture that uses a decimal comma. DBNull
    /// gives null.
    /// </summary>
    private static string? GetOriginalNativeValue(DataRow row, string fieldName)
    {
        var rawColumn = RawValueColumnName(fieldName);
        var value = row.Table.Columns.Contains(rawColumn) ? row[rawColumn] : row[fieldName];
        return value == DBNull.Value ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Looks first for a field whose metadata type is OID or ObjectID and which is also in the
    /// loaded table. If none is found, it takes the first column named OBJECTID, OID or FID,
    /// compared without case. It returns null when no table is loaded or nothing matches.
    /// </summary>
    private string? FindOidColumnName()
    {
        if (_fullTable == null) return null;

        // 使用元数据识别 OID 字段
        foreach (var metadata in _fieldMetadata.Values)
        {
            if (metadata.OriginalTypeName.Equals("OID", StringComparison.OrdinalIgnoreCase) ||
                metadata.OriginalTypeName.Equals("ObjectID", StringComparison.OrdinalIgnoreCase))
            {
                if (_fullTable.Columns.Contains(metadata.Name))
                {
                    return metadata.Name;
                }
            }
        }

        // 回退到名称匹配
        foreach (DataColumn column in _fullTable.Columns)
        {
            if (column.ColumnName.Equals("OBJECTID", StringComparison.OrdinalIgnoreCase) ||
                column.ColumnName.Equals("OID", StringComparison.OrdinalIgnoreCase) ||
                column.ColumnName.Equals("FID", StringComparison.OrdinalIgnoreCase))
            {
                return column.ColumnName;
            }
        }
        return null;
    }

    private (GDBPreviewer.Abstractions.PreviewerGeometryKind geom, string itemType) ResolveLayerGeometry()
    {
        // Prefers what the activation already knows. Filling the geometry and item type from their
        // fallbacks does not decide the result on its own: only a None geometry labelled "table"
        // goes on to open the data source.
        if (_activation is { HasLayer: true })
        {
            var geom = _activation.GeometryType != GDBPreviewer.Abstractions.PreviewerGeometryKind.None
                ? _activation.GeometryType
                : MapPreviewerGeometry(_activation.PreviewGeometryKind);
            var itemType = !string.IsNullOrWhiteSpace(_activation.ItemType)
                ? _activation.ItemType
                : GetItemTypeForGeometry(geom, _activation.PreviewGeometryKind);
            if (geom != GDBPreviewer.Abstractions.PreviewerGeometryKind.None || !string.Equals(itemType, "table", StringComparison.OrdinalIgnoreCase))
                return (geom, itemType);
        }

        // The session is disposed when the method returns. The layer is matched by its Index
        // property first, then by position in the layer list when no Index matches.
        using var session = PreviewerRuntime.Kernel.Open(_gdbPath);
        var matchingLayer = session.GetLayers()
            .FirstOrDefault(candidate => candidate.Index == _layerIndex);
        if (matchingLayer is null)
        {
            var layers = session.GetLayers();
            if (_layerIndex >= 0 && _layerIndex < layers.Count)
                matchingLayer = layers[_layerIndex];
        }

        if (matchingLayer is null)
            return (GDBPreviewer.Abstractions.PreviewerGeometryKind.None, "table");

        var geometry = MapPreviewerGeometry(matchingLayer.GeometryKind);
        return (geometry, GetItemTypeForGeometry(geometry, matchingLayer.GeometryKind));
    }

    /// <summary>
    /// An Annotation preview kind gives "annotation" whatever the geometry. MultiPoint counts as
    /// "point", and anything unmapped as "table".
    /// </summary>
    private static string GetItemTypeForGeometry(GDBPreviewer.Abstractions.PreviewerGeometryKind geom,
        GDBPreviewer.Abstractions.PreviewerGeometryKind previewKind = GDBPreviewer.Abstractions.PreviewerGeometryKind.Unknown)
    {
        if (previewKind == GDBPreviewer.Abstractions.PreviewerGeometryKind.Annotation)
            return "annotation";
        return geom switch
        {
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Point => "point",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.MultiPoint => "point",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Line => "line",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polygon => "polygon",
            _ => "table"
        };
    }

    /// <summary>
    /// Keeps the four basic kinds and maps Annotation to Polygon, so an annotation layer gets
    /// Polygon geometry but still the "annotation" item type. Every other kind becomes None.
    /// </summary>
    private static GDBPreviewer.Abstractions.PreviewerGeometryKind MapPreviewerGeometry(GDBPreviewer.Abstractions.PreviewerGeometryKind geometry)
        => geometry switch
        {
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Point => GDBPreviewer.Abstractions.PreviewerGeometryKind.Point,
            GDBPreviewer.Abstractions.PreviewerGeometryKind.MultiPoint => GDBPreviewer.Abstractions.PreviewerGeometryKind.MultiPoint,
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Line => GDBPreviewer.Abstractions.PreviewerGeometryKind.Line,
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polygon => GDBPreviewer.Abstractions.PreviewerGeometryKind.Polygon,
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Annotation => GDBPreviewer.Abstractions.PreviewerGeometryKind.Polygon,
            _ => GDBPreviewer.Abstractions.PreviewerGeometryKind.None,
        };
}
