/*
 * Backs the attribute table window: it loads a layer's records into a DataTable, keeps the grid
 * selection, the focused preview rows and the selected field names in sync, and builds the status
 * line from that shared state. ReadData chooses between a paged read and a full feature-stream
 * read based on the layer's feature count. Grid selection events update _selectedRows, and then
 * the status text, open statistics windows and the preview panel are refreshed in that order.
 * Field statistics are computed on demand over either the selected rows or the displayed rows.
 * Static smoke methods build throwaway windows, tables or files and check editing, export and
 * selection invariants.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Kernel;

namespace GdbSchemaParser;

/// <summary>
/// 属性表独立窗口。
/// </summary>
internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// Only type code 2 gets numeric formatting, and only when the text parses as an
    /// invariant-culture double; for example "3.140000" becomes "3.14". Any other type code, or
    /// text that fails to parse, is returned unchanged.
    /// </summary>
    private static object FormatFeatureStreamFieldValue(string value, int ogrType)
    {
        if (ogrType == 2
            && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue))
            return FormatDouble(doubleValue);

        return value;
    }

    /// <summary>
    /// Opens a session only to read the layer's feature count. If the layer index is valid and the
    /// count passes ShouldUsePagedAttributeRead, the first page is read through the paged path, and
    /// the local collections are never used. Otherwise the full feature-stream read fills them.
    /// </summary>
    private AttributeDataReadResult ReadData(ProgressController progress, CancellationToken cancellationToken)
    {
        DataTable table = new DataTable();
        List<(string Name, string OriginalTypeName)> fields = new();
        List<string> numericFieldNames = new();
        List<FieldMetadata> fieldMetadata = new();

        // Any exception while opening the source or listing layers is swallowed, so that step
        // failing still leads to the feature-stream read rather than to an error.
        bool usePagedRead = false;
        try
        {
            using IDataSourceSession session = PreviewerRuntime.Kernel.Open(_gdbPath);
            var layers = ((IDataSourceCatalogSession)session).GetLayers();
            if (_layerIndex >= 0 && _layerIndex < layers.Count && ShouldUsePagedAttributeRead(layers[_layerIndex].FeatureCount))
                usePagedRead = true;
        }
        catch
        {
            // 回退到 FeatureStream 读取路径。
        }

        if (usePagedRead)
            return ReadPagedAttributeData(0, progress, cancellationToken);

        return ReadFeatureStreamData(table, fields, numericFieldNames, fieldMetadata, progress, cancellationToken);
    }

    /// <summary>
    /// Copies the working lists into arrays so the result does not share the lists the reader
    /// filled. Null is passed as the final argument for every unpaged result.
    /// </summary>
    private static AttributeDataReadResult CreateUnpagedReadResult(
        DataTable table,
        bool truncated,
        List<(string Name, string OriginalTypeName)> fields,
        List<string> numericFieldNames,
        List<FieldMetadata> fieldMetadata)
    {
        return new AttributeDataReadResult(
            table,
            truncated,
            fields.ToArray(),
            numericFieldNames.ToArray(),
            fieldMetadata.ToArray(),
            null);
    }

    /// <summary>
    /// The name is trimmed and lower-cased, then matched against exact ID names, ID suffixes
    /// (underscore, hyphen or space), a "code" suffix, or the listed CJK terms. For example,
    /// "Parcel_ID" and "ZoneCode" both count as identifiers. InferFieldKind uses this only to
    /// separate Identifier from Mixed for fields whose values are all numeric.
    /// </summary>
    private static bool LooksLikeIdentifierName(string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName)) return false;
        string lower = fieldName.Trim().ToLowerInvariant();
        return lower is "id" or "fid" or "oid" or "objectid" or "globalid" or "guid"
            || lower.EndsWith("_id", StringComparison.OrdinalIgnoreCase)
            || lower.EndsWith("-id", StringComparison.OrdinalIgnoreCase)
            || lower.EndsWith(" id", StringComparison.OrdinalIgnoreCase)
            || lower.EndsWith("_code", StringComparison.OrdinalIgnoreCase)
            || lower.EndsWith("code", StringComparison.OrdinalIgnoreCase)
            || lower.Contains("编号", StringComparison.OrdinalIgnoreCase)
            || lower.Contains("编码", StringComparison.OrdinalIgnoreCase)
            || lower.Contains("代码", StringComparison.OrdinalIgnoreCase)
            ;
    }

    /// <summary>
    /// NaN and infinities skip the custom format and keep their invariant text. Other values are
    /// rounded to at most six decimals, so 1.23456789 becomes "1.234568" and 2.0 becomes "2".
    /// </summary>
    private static string FormatDouble(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return value.ToString(CultureInfo.InvariantCulture);
        string text = value.ToString("0.######", CultureInfo.InvariantCulture);
        return TrimDecimalZeros(text);
    }

    /// <summary>
    /// Same rules as FormatDouble for float values, so both widths produce the same text for the
    /// same rounded value.
    /// </summary>
    private static string FormatSingle(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
            return value.ToString(CultureInfo.InvariantCulture);
        string text = value.ToString("0.######", CultureInfo.InvariantCulture);
        return TrimDecimalZeros(text);
    }

    /// <summary>
    /// Trailing zeros are stripped only when the text has a decimal point and no exponent. That
    /// keeps "10" intact instead of turning it into "1", and "2.500" becomes "2.5". The second
    /// TrimEnd removes a decimal point left bare, so "7.000" becomes "7".
    /// </summary>
    private static string TrimDecimalZeros(string value)
    {
        if (value.IndexOfAny(['E', 'e']) >= 0)
            return value;
        if (value.IndexOf('.') < 0)
            return value;
        return value.TrimEnd('0').TrimEnd('.');
    }

    internal static bool RunAttributePageRequestGenerationSmoke()
    {
        return AttributePageRequestCoordinator.RunGenerationSmoke();
    }

    /// <summary>
    /// Each run gets its own temp folder named with a GUID, so parallel runs do not collide. The
    /// folder is deleted in finally even when a check throws.
    /// </summary>
    internal static bool RunTabularExportTextContractSmoke()
    {
        string workspace = Path.Combine(Path.GetTempPath(),
            $"gdbpreviewer-tabular-export-smoke-{Guid.NewGuid():N}");
        string path = Path.Combine(workspace, "leading-zero.xlsx");
        Directory.CreateDirectory(workspace);
        try
        {
            DataTable table = new("LeadingZero");
            DataColumn code = table.Columns.Add("Code", typeof(string));
            DataColumn count = table.Columns.Add("Count", typeof(long));
            table.Rows.Add("00123", 12L);

            // A string cell with leading zeros must be written to CSV as ="00123", and escaping
            // must double its inner quotes. A long cell must stay a plain number.
            bool formatPassed = FormatCsvValue(table.Rows[0][code], code) == "=\"00123\""
                && EscapeCsvField(FormatCsvValue(table.Rows[0][code], code)) == "\"=\"\"00123\"\"\""
                && FormatCsvValue(table.Rows[0][count], count) == "12";
            long rows = ExcelWorkbookWriter.Write(
                table,
                path,
                ["编码", "数量"],
                null,
                CancellationToken.None);

            using ZipArchive archive = ZipFile.OpenRead(path);
            string sheetXml;
            string stylesXml;
            using (StreamReader sheetReader = new(
                archive.GetEntry("xl/worksheets/sheet1.xml")!.Open(),
                System.Text.Encoding.UTF8))
                sheetXml = sheetReader.ReadToEnd();
            using (StreamReader stylesReader = new(
                archive.GetEntry("xl/styles.xml")!.Open(),
                System.Text.Encoding.UTF8))
                stylesXml = stylesReader.ReadToEnd();

            // In the workbook, the code must be an inline string rather than a number, the count
            // must stay a numeric cell value, and the styles must include built-in number format
            // 49, the spreadsheet text format.
            return formatPassed && rows == 1
                && sheetXml.Contains("00123", StringComparison.Ordinal)
                && sheetXml.Contains("t=\"inlineStr\"", StringComparison.Ordinal)
                && sheetXml.Contains(">12</", StringComparison.Ordinal)
                && stylesXml.Contains("numFmtId=\"49\"", StringComparison.Ordinal);
        }
        finally
        {
            if (Directory.Exists(workspace)) Directory.Delete(workspace, recursive: true);
        }
    }

    /// <summary>
    /// Builds a two-row annotation table by hand and installs it directly into the window's fields,
    /// bypassing data loading. It then checks that selecting an OID that is not in the table
    /// selects nothing. Selecting OID 7 must produce exactly one selected row, one preview row, one
    /// preview OID and one exported row, all for 7.
    /// </summary>
    internal static AnnotationCacheAttributeTableSyncSmokeResult RunAnnotationCacheAttributeTableSyncSmoke()
    {
        LayerActivationEventArgs annotationSource = new(
            @"H:\GDB Previewer\artifacts\smoke\attribute-table-sync-smoke.mdb",
            0,
            "SmokeLayer",
            itemType: "FeatureClass",
            geometryType: PreviewerGeometryKind.Annotation,
            rowCount: 2,
            dataSourceKind: DataSourceKind.PersonalGdbMdb,
            previewGeometryKind: PreviewerGeometryKind.Annotation);
        AttributeTableWindow window = new(
            annotationSource.GdbPath ?? "attribute-table-sync-smoke.mdb",
            annotationSource.LayerIndex,
            annotationSource.LayerName,
            DataSourceKind.PersonalGdbMdb,
            annotationSource,
            null);
        try
        {
            DataTable table = new(annotationSource.LayerName);
            table.Columns.Add(FeatureIdColumnName, typeof(long));
            table.Columns.Add("OBJECTID", typeof(long));
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add(7L, 7L, "Fact 7");
            table.Rows.Add(8L, 8L, "Fact 8");

            // These fields are reset before the first selection, so the counts read after
            // SelectFeatureByOid(999) reflect only that call.
            window._fullTable = table;
            window._dataGrid.ItemsSource = table.DefaultView;
            window._selectedRows.Clear();
            window._focusedPreviewRows.Clear();
            window._focusedPreviewRow = null;
            window.SelectFeatureByOid(999);
            int missingSelectedRows = window._selectedRows.Count;
            int missingPreviewRows = window._focusedPreviewRows.Count;

            window.SelectFeatureByOid(7);
            int selectedRows = window._selectedRows.Count;
            int previewRows = window._focusedPreviewRows.Count;
            List<long> previewOids = window.GetSelectedPreviewOids();
            List<DataRow> exportRows = window.GetExportRows(CsvExportScope.Selected);
            long? exportFeatureId = null;
            bool missingOidExported = false;
            foreach (DataRow row in exportRows)
            {
                // Rows whose OID cannot be read are skipped. exportFeatureId keeps the first
                // readable OID, which must be 7.
                if (!window.TryGetRowOid(row, out long oid)) continue;
                exportFeatureId ??= oid;
                if (oid == 999) missingOidExported = true;
            }
            List<DataColumn> exportColumns = window.GetExportColumns(CsvExportScope.Selected);
            DataTable exportTable = window.CreateExportTable(exportRows, exportColumns);

            bool passed = table.Rows.Count == 2
                && missingSelectedRows == 0
                && missingPreviewRows == 0
                && selectedRows == 1
                && previewRows == 1
                && previewOids.Count == 1
                && previewOids[0] == 7
                && !previewOids.Contains(999)
                && exportRows.Count == 1
                && exportFeatureId == 7
                && exportTable.Rows.Count == 1
                && !missingOidExported;
            return new AnnotationCacheAttributeTableSyncSmokeResult(
                passed,
                table.Rows.Count,
                missingSelectedRows,
                missingPreviewRows,
                selectedRows,
                previewRows,
                previewOids,
                exportRows.Count,
                exportFeatureId,
                exportTable.Rows.Count,
                missingOidExported);
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// Selection changes raised while _isSyncingSelection is set are ignored, as are changes before
    /// a table is loaded.
    /// </summary>
    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fullTable == null) return;
        if (_isSyncingSelection) return;

        // In the selected-only view, the grid lists just the selected rows. Grid deselection here
        // therefore does not shrink _selectedRows; it only moves the preview focus. The focused
        // row is the last newly added row, or the first selected row if none was added.
        if (_showSelectedOnly)
        {
            DataRow? focusedSelectedRow = GetRowsFromItems(e.AddedItems).LastOrDefault()
                                          ?? GetFirstSelectedRow();
            if (focusedSelectedRow != null)
            {
                _focusedPreviewRow = focusedSelectedRow;
                // The preview set is seeded with the focused row only when it is empty, so an
                // existing multi-row preview set is kept.
                if (_focusedPreviewRows.Count == 0)
                    _focusedPreviewRows.Add(focusedSelectedRow);
                ApplyVisibleItemSelectionVisuals(e.AddedItems);
                ApplyVisibleItemSelectionVisuals(e.RemovedItems);
                RefreshVisibleRowSelectionVisuals();
                if (IsPreviewPanelOpen)
                    LoadSelectedRowPreview();
            }
            UpdateViewStatus();
            RefreshOpenStatisticsWindows();
            return;
        }

        // Outside the selected-only view, the event's added and removed items are applied as a
        // diff to _selectedRows. Rows scrolled out of the grid therefore stay selected until they
        // are explicitly removed.
        foreach (DataRow row in GetRowsFromItems(e.AddedItems))
            _selectedRows.Add(row);
        foreach (DataRow row in GetRowsFromItems(e.RemovedItems))
            _selectedRows.Remove(row);

        _focusedPreviewRow = GetRowsFromItems(e.AddedItems).LastOrDefault()
                             ?? GetFirstSelectedRow();
        // A normal selection change clears the preview set, so the preview falls back to
        // _focusedPreviewRow.
        _focusedPreviewRows.Clear();
        ApplyVisibleItemSelectionVisuals(e.AddedItems);
        ApplyVisibleItemSelectionVisuals(e.RemovedItems);
        UpdateViewStatus();
        RefreshOpenStatisticsWindows();
        RefreshPreviewForSelectionIfOpen();
    }

    /// <summary>
    /// Non-DataRowView items, such as a placeholder row, are skipped, so the callers only ever see
    /// table rows.
    /// </summary>
    private static IEnumerable<DataRow> GetRowsFromItems(IEnumerable items)
    {
        foreach (object item in items)
            if (item is DataRowView drv)
                yield return drv.Row;
    }

    /// <summary>
    /// Three message variants, in priority order: the selected-only view, an active search filter,
    /// then the default view with visible and total field counts. Each appends the column and sort
    /// summaries. Only the default variant restores the base foreground colour.
    /// </summary>
    private void UpdateViewStatus()
    {
        if (_fullTable == null) return;

        string search = _searchBox?.Text.Trim() ?? string.Empty;
        string selectedSummary = $"已选择 {_selectedRows.Count:N0} 个，共 {_fullTable.Rows.Count:N0} 个";
        string selectedColumnSummary = FormatSelectedColumnInfo();
        string sortSummary = string.IsNullOrWhiteSpace(_currentSortDescription)
            ? string.Empty
            : "，排列：" + _currentSortDescription;

        if (_showSelectedOnly)
        {
            _statusText.Text = string.IsNullOrEmpty(search)
                ? $"已选择视图：显示 {_displayedRowCount:N0} 条，{selectedSummary}{selectedColumnSummary}{sortSummary}"
                : $"已选择视图筛选：显示 {_displayedRowCount:N0} / {_selectedRows.Count:N0} 条，{selectedSummary}{selectedColumnSummary}{sortSummary}";
            _statusText.Foreground = Theme.TextSecondary;
            return;
        }

        if (!string.IsNullOrEmpty(search))
        {
            // In paged mode the filter applies only to the loaded page, so the wording says
            // "current page".
            string scopeSummary = _isPagedMode ? "当前页筛选结果" : "筛选结果";
            _statusText.Text = _displayedRowCount > 0
                ? $"{scopeSummary}：显示 {_displayedRowCount:N0} / {_fullTable.Rows.Count:N0} 条，{selectedSummary}{selectedColumnSummary}{sortSummary}"
                : "无匹配记录，" + selectedSummary + selectedColumnSummary + sortSummary;
            _statusText.Foreground = Theme.TextSecondary;
            return;
        }

        _statusText.Text = $"{selectedSummary}，显示 {GetVisibleColumnCount():N0} / {GetUserColumnCount():N0} 个字段" +
                           selectedColumnSummary + sortSummary;
        _statusText.Foreground = _baseStatusForeground;
    }

    /// <summary>
    /// One selected field is named directly. For several, the active field is named if it is among
    /// the selected ones, otherwise the first in display order, together with the total count; for
    /// example, three selected fields with "Name" active yields the count 3 and "Name".
    /// </summary>
    private string FormatSelectedColumnInfo()
    {
        if (_selectedFieldNames.Count == 0) return string.Empty;
        List<string> selectedFields = GetSelectedFieldNamesInDisplayOrder();
        if (selectedFields.Count == 0)
            return string.Empty;
        if (selectedFields.Count == 1)
            return "，已选列：" + GetFieldDisplayName(selectedFields[0]);

        string primaryField = !string.IsNullOrWhiteSpace(_activeFieldName) && _selectedFieldNames.Contains(_activeFieldName!)
            ? _activeFieldName!
            : selectedFields[0];
        return $"，已选列：{selectedFields.Count:N0} 个（{GetFieldDisplayName(primaryField)} 等）";
    }
    /// <summary>
    /// Selected fields are listed in the grid's visible column order. If none of them is visible,
    /// the raw selected set is returned in its own enumeration order instead, so the summary never
    /// drops a selection.
    /// </summary>
    private List<string> GetSelectedFieldNamesInDisplayOrder()
    {
        List<string> orderedFields = GetVisibleColumnsInDisplayOrder()
            .Select(column => column.SortMemberPath)
            .Where(fieldName => !string.IsNullOrWhiteSpace(fieldName) && _selectedFieldNames.Contains(fieldName))
            .ToList();
        if (orderedFields.Count > 0) return orderedFields;

        return _selectedFieldNames.Where(fieldName => !string.IsNullOrWhiteSpace(fieldName)).ToList();
    }

    /// <summary>
    /// The dialog result replaces the visible set wholesale. Column visibility is updated before
    /// the status, because the status counts visible columns.
    /// </summary>
    private void ChooseFields_Click(object sender, RoutedEventArgs e)
    {
        if (_layerFields == null || _layerFields.Count == 0)
        {
            _statusText.Text = "属性表尚未加载完成。";
            _statusText.Foreground = Theme.TextSecondary;
            return;
        }

        FieldSelectionWindow dialog = new(
            _layerName,
            _layerFields,
            _visibleFieldNames,
            GetHeaderString)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
            return;

        _visibleFieldNames.Clear();
        foreach (string fieldName in dialog.SelectedFieldNames)
            _visibleFieldNames.Add(fieldName);

        UpdateColumnVisibility();
        UpdateViewStatus();
    }

    /// <summary>
    /// Statistics cover the visible fields, or every field if none are visible. A requested field
    /// that is hidden is inserted first so it can still be shown. The window is non-modal and kept
    /// in _statisticsWindows until it closes, which is how selection changes can refresh it.
    /// </summary>
    private void ShowStatisticsForField(string fieldName)
    {
        if (_layerFields == null) return;

        List<(string Name, string OriginalTypeName)> statsFields = _layerFields
            .Where(field => IsFieldVisible(field.Name))
            .ToList();
        if (statsFields.Count == 0)
            statsFields = _layerFields.ToList();

        if (!statsFields.Any(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase)))
        {
            var requestedField = _layerFields.FirstOrDefault(field =>
                field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(requestedField.Name))
                statsFields.Insert(0, requestedField);
        }

        AttributeStatisticsWindow dialog = new(
            _layerName,
            statsFields,
            fieldName,
            CalculateFieldStatistics,
            GetHeaderString,
            () => _selectedRows.Count > 0 ? "当前选中记录" : "当前显示记录")
        {
            Owner = this
        };
        dialog.Closed += (_, _) => _statisticsWindows.Remove(dialog);
        _statisticsWindows.Add(dialog);
        dialog.Show();
    }

    /// <summary>
    /// Single pass over the statistics rows. Blank or whitespace-only cells count as missing. Every
    /// other value adds to the length, uniqueness and frequency tallies, and is separately tested
    /// as a number, a date and a boolean-like value, so one value can count in several categories.
    /// </summary>
    private FieldStatistics CalculateFieldStatistics(string fieldName)
    {
        DataColumn? column = FindColumnByNameOrAlias(fieldName);
        List<DataRow> rows = GetStatisticsRows();
        FieldMetadata metadata = GetFieldMetadata(column?.ColumnName ?? fieldName);

        // An unknown field yields an Empty result that still reports the row count, with every row
        // counted as missing.
        if (column == null)
        {
            return new FieldStatistics(
                fieldName,
                metadata.OriginalTypeName,
                FieldKind.Empty,
                rows.Count,
                0,
                rows.Count,
                0,
                false,
                null,
                null,
                null,
                null,
                0,
                0,
                null,
                null,
                0,
                0,
                0,
                0,
                Array.Empty<(string Value, int Count)>());
        }

        int missingCount = 0;
        int nonEmptyCount = 0;
        int numericCount = 0;
        int dateCount = 0;
        int booleanLikeCount = 0;
        int maxLength = 0;
        int totalLength = 0;
        decimal sum = 0m;
        decimal? minValue = null;
        decimal? maxValue = null;
        DateTime? minDate = null;
        DateTime? maxDate = null;

        // Both collections compare text case-insensitively in the current culture, so "Road" and
        // "road" are one unique value. The frequency key keeps whichever casing was seen first.
        HashSet<string> uniqueTexts = new(StringComparer.CurrentCultureIgnoreCase);
        Dictionary<string, int> counts = new(StringComparer.CurrentCultureIgnoreCase);

        foreach (DataRow row in rows)
        {
            string text = GetCellText(row[column]).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                missingCount++;
                continue;
            }

            nonEmptyCount++;
            maxLength = Math.Max(maxLength, text.Length);
            totalLength += text.Length;
            uniqueTexts.Add(text);
            counts[text] = counts.TryGetValue(text, out int currentCount) ? currentCount + 1 : 1;

            if (TryParseDecimal(text, out decimal parsedNumber))
            {
                numericCount++;
                sum += parsedNumber;
                minValue = minValue is null ? parsedNumber : Math.Min(minValue.Value, parsedNumber);
                maxValue = maxValue is null ? parsedNumber : Math.Max(maxValue.Value, parsedNumber);
            }

            if (TryParseDateTimeValue(text, out DateTime parsedDate))
            {
                dateCount++;
                minDate = minDate is null || minDate.Value > parsedDate ? parsedDate : minDate;
                maxDate = maxDate is null || maxDate.Value < parsedDate ? parsedDate : maxDate;
            }

            if (IsBooleanLikeValue(text))
                booleanLikeCount++;
        }

        // Top values are the five most frequent values, with ties ordered alphabetically in the
        // current culture.
        IReadOnlyList<(string Value, int Count)> topValues = counts
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase)
            .Take(5)
            .Select(pair => (pair.Key, pair.Value))
            .ToList();

        bool hasNumeric = numericCount > 0;
        decimal? average = hasNumeric ? sum / numericCount : null;
        FieldKind fieldKind = InferFieldKind(
            metadata,
            nonEmptyCount,
            uniqueTexts.Count,
            numericCount,
            dateCount,
            booleanLikeCount);
        // Numeric text that failed to parse is counted only for fields declared numeric or
        // inferred as Mixed. For example, 10 non-empty values with 8 parsing as numbers gives 2.
        // Date text that failed to parse is counted the same way, with DateTime fields also
        // included.
        int mixedStringNumericCount = metadata.InitialKind == FieldKind.Numeric || (fieldKind == FieldKind.Mixed && numericCount > 0)
            ? nonEmptyCount - numericCount
            : 0;
        int mixedStringDateCount = metadata.InitialKind == FieldKind.DateTime || fieldKind == FieldKind.DateTime || (fieldKind == FieldKind.Mixed && dateCount > 0)
            ? nonEmptyCount - dateCount
            : 0;

        return new FieldStatistics(
            column.ColumnName,
            metadata.OriginalTypeName,
            fieldKind,
            rows.Count,
            nonEmptyCount,
            missingCount,
            uniqueTexts.Count,
            hasNumeric,
            hasNumeric ? minValue : null,
            hasNumeric ? maxValue : null,
            hasNumeric ? sum : null,
            average,
            numericCount,
            Math.Max(0, mixedStringNumericCount),
            minDate,
            maxDate,
            dateCount,
            Math.Max(0, mixedStringDateCount),
            maxLength,
            nonEmptyCount == 0 ? 0d : (double)totalLength / nonEmptyCount,
            topValues);
    }

    /// <summary>
    /// Falls back to the layer field's alias, or an empty string, with the type name "Unknown" and
    /// an initial kind of FreeText. InferFieldKind then decides the kind from the data, because FreeText is not one
    /// of the declared kinds it keeps.
    /// </summary>
    private FieldMetadata GetFieldMetadata(string fieldName)
    {
        if (!string.IsNullOrWhiteSpace(fieldName) && _fieldMetadata.TryGetValue(fieldName, out FieldMetadata metadata))
            return metadata;

        string alias = _layerFields?.FirstOrDefault(item =>
            item.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase)).Alias ?? string.Empty;
        return new FieldMetadata(fieldName, alias, "Unknown", FieldKind.FreeText, null);
    }

    /// <summary>
    /// Declared numeric, date, geometry-like and binary-like kinds are kept whatever the values
    /// are. Otherwise the order of the checks matters: booleans with at most two distinct values
    /// come first, then all-date fields, then all-number fields, and then any partial number or
    /// date match, which gives Mixed.
    /// </summary>
    private static FieldKind InferFieldKind(
        FieldMetadata metadata,
        int nonEmptyCount,
        int uniqueCount,
        int numericCount,
        int dateCount,
        int booleanLikeCount)
    {
        if (nonEmptyCount == 0)
            return FieldKind.Empty;
        if (metadata.InitialKind is FieldKind.Numeric or FieldKind.DateTime or FieldKind.GeometryLike or FieldKind.BinaryLike)
            return metadata.InitialKind;
        if (booleanLikeCount == nonEmptyCount && uniqueCount <= 2)
            return FieldKind.BooleanLike;
        if (dateCount == nonEmptyCount)
            return FieldKind.DateTime;
        if (numericCount == nonEmptyCount)
            return LooksLikeIdentifierName(metadata.Name) ? FieldKind.Identifier : FieldKind.Mixed;
        if (numericCount > 0 || dateCount > 0)
            return FieldKind.Mixed;

        // For example, 20 distinct values among 30 gives a ratio of 0.67, so FreeText. 10 distinct
        // among 100 gives Categorical. 12 or fewer distinct values are always categorical.
        double uniqueRatio = (double)uniqueCount / Math.Max(1, nonEmptyCount);
        if (uniqueCount > 12 && uniqueRatio > 0.4)
            return FieldKind.FreeText;
        return FieldKind.CategoricalText;
    }

    /// <summary>
    /// When rows are selected, the statistics use all selected rows in the current sort order, even
    /// ones hidden by the filter. Otherwise they use only the rows currently displayed.
    /// </summary>
    private List<DataRow> GetStatisticsRows()
    {
        if (_selectedRows.Count > 0)
        {
            return GetAllRowsInCurrentSortOrder()
                .Where(row => _selectedRows.Contains(row))
                .ToList();
        }

        return GetDisplayedRows().ToList();
    }

    /// <summary>
    /// Null and DBNull both become empty text, so they are counted as missing. Other values are
    /// formatted in the current culture, matching the first parse attempt in TryParseDecimal.
    /// </summary>
    private static string GetCellText(object? value)
    {
        return value == null || value == DBNull.Value
            ? string.Empty
            : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
    }

    /// <summary>
    /// NumberStyles.Any also accepts currency symbols, thousands separators and parentheses. The
    /// current culture is tried first, then the invariant culture, so decimal points written either
    /// way are recognised.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value)
               || decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseDateTimeValue(string text, out DateTime value)
    {
        string candidate = text.Trim();
        // LooksLikeDateTimeText screens the text first, so plain numbers or words are not turned
        // into dates by the lenient parse below.
        if (!LooksLikeDateTimeText(candidate))
        {
            value = default;
            return false;
        }

        string[] patterns =
        {
            "yyyyMMdd",
            "yyyy-MM-dd",
            "yyyy/M/d",
            "yyyy.MM.dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy/M/d H:mm:ss",
            "yyyy.MM.dd HH:mm:ss"
        };

        // Exact patterns are tried first. After that, a general parse in the current culture, then
        // the invariant culture, accepts other layouts.
        return DateTime.TryParseExact(candidate, patterns, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
               || DateTime.TryParse(candidate, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
               || DateTime.TryParse(candidate, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }
}
