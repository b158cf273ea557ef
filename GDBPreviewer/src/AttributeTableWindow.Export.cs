/*
 * Backs the attribute-table window's export, clipboard-menu and close behaviour. The export button
 * builds a fresh menu on each click. Tabular exports pick rows and columns from the loaded table
 * and current grid state, copy them into a detached DataTable and write CSV. Spatial exports
 * resolve the layer's geometry, gather selected OIDs and hand a request to a kernel session's
 * export plan. Closing prompts about pending edits before saving window settings, and OnClosed
 * unhooks events and the shared status-restore timer that ShowTransientStatus relies on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser;

internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// Builds activation args from the window's own fields, enriched from a short-lived kernel
    /// session when a layer index exists; any failure in the session lookups leaves the caller's
    /// geomType and itemType unchanged.
    /// </summary>
    private LayerActivationEventArgs BuildFallbackActivationArgs(
        PreviewerGeometryKind geomType, string itemType)
    {
        // Taken from the loaded table when present, so the catalog counts below only fill it when
        // the table is not yet loaded.
        var rowCount  = (long?)_fullTable?.Rows.Count;
        // Dispose the kernel session promptly (read catalog -> close).
        if (_layerIndex >= 0)
        {
            LayerDescriptor? layer = null;
            LayerMetadataDescriptor? metadata = null;
            LayerCatalogDescriptor? catalog = null;
            try
            {
                using var session = PreviewerRuntime.Kernel.Open(_gdbPath);
                var layers = session.GetLayers();
                // Matches by the layer's own Index first; only if none matches is _layerIndex used
                // as a position in the returned list.
                layer = layers.FirstOrDefault(candidate => candidate.Index == _layerIndex);
                if (layer is null && _layerIndex < layers.Count)
                {
                    layer = layers[_layerIndex];
                }
                // Metadata and catalog are keyed by the matched layer's Index, which may differ
                // from _layerIndex when the positional fallback was used.
                var metadataLayerIndex = layer?.Index ?? _layerIndex;
                try
                {
                    metadata = session.GetLayerMetadata(metadataLayerIndex);
                }
                catch
                {
                    metadata = null;
                }
                try
                {
                    catalog = session.GetLayerCatalog()
                        .FirstOrDefault(item => item.LayerIndex == metadataLayerIndex);
                }
                catch
                {
                    catalog = null;
                }
            }
            catch
            {
                layer = null;
                metadata = null;
                catalog = null;
            }
            // Layer, then metadata, then catalog: the first non-null kind wins, and Unknown is
            // treated like no answer.
            var resolvedGeometryKind = layer?.GeometryKind
                ?? metadata?.GeometryKind
                ?? catalog?.GeometryKind;
            if (resolvedGeometryKind is not null
                && resolvedGeometryKind != PreviewerGeometryKind.Unknown)
            {
                // A caller-supplied Geometryless is kept, so a table is never turned into a
                // feature layer by catalog data.
                geomType = geomType == PreviewerGeometryKind.Geometryless
                    ? geomType
                    : MapPreviewerGeometry(resolvedGeometryKind.Value);
                itemType = GetItemTypeForGeometry(geomType, resolvedGeometryKind.Value);
            }
            // Metadata count wins over catalog, then the layer descriptor, but only when the table
            // count was null.
            rowCount ??= metadata?.FeatureCount
                ?? catalog?.FeatureCount
                ?? layer?.FeatureCount;
            var crs = FirstNonEmpty(layer?.SpatialReferenceName, metadata?.SpatialReferenceName);
            var capability = metadata?.Capability ?? catalog?.Capability;
            var stableId = FirstNonEmpty(metadata?.StableId, catalog?.StableId);
            return new LayerActivationEventArgs(
                _gdbPath, _layerIndex, _layerName, itemType, geomType,
                rowCount, null, _dataSourceKind, crs, metadata, capability,
                resolvedGeometryKind, stableId, catalog);
        }
        // Negative _layerIndex means no layer to look up, so only the basic fields are passed.
        return new LayerActivationEventArgs(
            _gdbPath, _layerIndex, _layerName, itemType, geomType,
            rowCount, null, _dataSourceKind);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; for (" ", " A ") the result
    /// is "A", and with no usable value it is the empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }

    // =====================================================================
    // Export to spatial file (Shapefile / File GDB subset)  --  ArcGIS-style
    // =====================================================================

    /// <summary>
    /// Opens the export menu below the export button: clipboard, tabular (CSV / Excel)
    /// and spatial (Shapefile / new GDB) sections.
    /// </summary>
    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Tabular section is always enabled, spatial section greys out when the
        // runtime intrinsic is off.
        var menu = new ContextMenu
        {
            Style = UiKit.ContextMenuStyle(),
            PlacementTarget = _exportBtn,
            Placement = PlacementMode.Bottom
        };
        // Built per click, so the spatial gate and CanEditAttributes are re-read each time the
        // menu opens.
        PopulateExportMenuItems(menu.Items);
        menu.IsOpen = true;
    }

    private void PopulateExportMenuItems(ItemCollection items)
    {
        PopulateClipboardMenuItems(items);
        items.Add(UiKit.MenuSeparator());

        var csvSelected = new MenuItem
        {
            Header = "将所选行导出为 CSV",
            Icon = UiKit.MenuGlyph("\uEDE1"),
            Style = UiKit.MenuItemStyle()
        };
        // The returned task is discarded so the click handler returns at once while the export
        // runs.
        csvSelected.Click += (_, _) => _ = ExportToCsvAsync(CsvExportScope.Selected);
        items.Add(csvSelected);

        var csvAll = new MenuItem
        {
            Header = "导出全部行为 CSV",
            Icon = UiKit.MenuGlyph("\uEDE1"),
            Style = UiKit.MenuItemStyle()
        };
        csvAll.Click += (_, _) => _ = ExportToCsvAsync(CsvExportScope.All);
        items.Add(csvAll);

        var excelSelected = new MenuItem
        {
            Header = "将所选行导出为 Excel",
            Icon = UiKit.MenuGlyph("\uEDE1"),
            Style = UiKit.MenuItemStyle()
        };
        excelSelected.Click += (_, _) => _ = ExportVisibleTableAsync(TabularExportFormat.Excel, CsvExportScope.Selected);
        items.Add(excelSelected);

        var excelAll = new MenuItem
        {
            Header = "导出全部行为 Excel",
            Icon = UiKit.MenuGlyph("\uEDE1"),
            Style = UiKit.MenuItemStyle()
        };
        excelAll.Click += (_, _) => _ = ExportVisibleTableAsync(TabularExportFormat.Excel, CsvExportScope.All);
        items.Add(excelAll);

        items.Add(UiKit.MenuSeparator());

        // Read once here; ExportFeaturesTo checks the same gate again at click time.
        var spatialEnabled = FeatureGate.IsEnabled("gdbpreviewer.intrinsic.spatial-export");

        var expShp = new MenuItem
        {
            Header = "导出所选行为 Shapefile",
            Icon = UiKit.MenuGlyph("\uEDE1"),
            Style = UiKit.MenuItemStyle(),
            IsEnabled = spatialEnabled
        };
        expShp.Click += (_, _) => ExportFeaturesTo("shp");
        items.Add(expShp);

        var expGdb = new MenuItem
        {
            Header = "导出所选行为新的 GDB",
            Icon = UiKit.MenuGlyph("\uEDE1"),
            Style = UiKit.MenuItemStyle(),
            IsEnabled = spatialEnabled
        };
        expGdb.Click += (_, _) => ExportFeaturesTo("gdb");
        items.Add(expGdb);
    }

    private void PopulateClipboardMenuItems(ItemCollection items)
    {
        var copy = new MenuItem
        {
            Header = "复制",
            Icon = UiKit.MenuGlyph("\uE8C8"),
            Style = UiKit.MenuItemStyle()
        };
        copy.Click += (_, _) => CopySelectionToClipboard();
        items.Add(copy);

        // Without edit rights the paste entry is both disabled and collapsed, so it neither shows
        // nor can be invoked.
        var paste = new MenuItem
        {
            Header = "粘贴",
            Icon = UiKit.MenuGlyph("\uE77F"),
            Style = UiKit.MenuItemStyle(),
            IsEnabled = CanEditAttributes,
            Visibility = CanEditAttributes ? Visibility.Visible : Visibility.Collapsed
        };
        paste.Click += (_, _) => PasteClipboardIntoSelection();
        items.Add(paste);
    }

    /// <summary>
    /// Exports the selected features of this layer (_layerIndex), or the whole layer when
    /// no row is selected, to a Shapefile or a new file geodatabase. Gated by the
    /// spatial-export intrinsic; layers without geometry (tables / rasters) are refused.
    /// </summary>
    private void ExportFeaturesTo(string format)
    {
        // Re-checked because the setting may change after the menu was built.
        if (!FeatureGate.IsEnabled("gdbpreviewer.intrinsic.spatial-export"))
        {
            ShowTransientStatus("空间数据导出已在设置中关闭。", Theme.Warning);
            return;
        }
        if (_fullTable == null)
        {
            ShowTransientStatus("属性表尚未加载完成。", Theme.Warning);
            return;
        }

        PreviewerGeometryKind geomType;
        string itemType;
        // Geometry lookup can throw; the error is shown and nothing is written.
        try
        {
            (geomType, itemType) = ResolveLayerGeometry();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "读取图层几何类型失败：\n" + ex.Message,
                "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Tables and rasters are refused whether the kind or the item type reports the missing
        // geometry.
        if (geomType == PreviewerGeometryKind.Geometryless
            || itemType == "raster" || itemType == "table")
        {
            MessageBox.Show(this,
                "当前图层没有几何（表/栅格），无法导出为空间数据。",
                "无法导出", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Stable OIDs of the selected rows (the attribute grid selects rows; rows
        // carry OID via TryGetRowOid).
        var oids = new List<long>();
        // Rows whose OID cannot be read are skipped silently, so a selection with no readable OIDs
        // falls through to a whole-layer export.
        foreach (var row in _selectedRows)
        {
            if (TryGetRowOid(row, out var oid))
            {
                oids.Add(oid);
            }
        }

        var exportAll = oids.Count == 0;

        // Any format other than "shp" (case-insensitive) is treated as a new file geodatabase.
        var isShp = string.Equals(format, "shp", StringComparison.OrdinalIgnoreCase);
        // Filename for the shp/new-gdb export target.
        var safeName = MakeSafeFileName(_layerName);
        var dialog = new SaveFileDialog
        {
            Title = isShp ? "导出为 Shapefile" : "导出为文件地理数据库",
            Filter = isShp
                ? "Shapefile (*.shp)|*.shp"
                : "文件地理数据库 (*.gdb)|*.gdb",
            FileName = isShp ? safeName + ".shp" : safeName + ".gdb",
            AddExtension = true,
            OverwritePrompt = true
        };
        // Trimming the trailing backslash matters for a .gdb folder path: "C:\d\x.gdb\" would
        // otherwise yield "C:\d\x.gdb" instead of "C:\d" as the start directory.
        FileDialogDefaults.ApplyExportDirectory(dialog, Path.GetDirectoryName(_gdbPath.TrimEnd('\\')));
        if (dialog.ShowDialog(this) != true) return;
        FileDialogDefaults.RememberExportDirectory(dialog.FileName);

        var outPath = dialog.FileName;
        // For 1234 OIDs the N0 format gives "1,234" (culture-dependent separator).
        var scopeLabel = exportAll ? "全部要素" : $"{oids.Count:N0} 个选中要素";
        try
        {
            _statusText.Text = "正在导出" + scopeLabel + "，请稍候...";
            DiagnosticsLog.Info($"开始属性表空间导出：{_layerName} {scopeLabel} -> {outPath}");
            using (DiagnosticsLog.Measure("导出属性表空间数据 " + _layerName))
            {
                using var session = PreviewerRuntime.Kernel.Open(_gdbPath);
                // A new geodatabase also gets safeName as a dataset name, and a null OID list
                // stands for the whole layer together with the Layer scope.
                var request = new ExportRequestDescriptor(
                    exportAll ? PreviewerExportScope.Layer : PreviewerExportScope.SelectedFeatures,
                    _gdbPath,
                    outPath,
                    isShp ? PreviewerExportFormat.Shapefile : PreviewerExportFormat.FileGeodatabase,
                    _layerIndex,
                    _layerName,
                    isShp ? null : safeName,
                    exportAll ? null : oids);
                // The plan is built against the same session that later executes it, with this
                // window passed in as the first argument.
                var plan = ExportPlanCoordinator.CreateWithCrsDecision(this, session, request);
                if (!plan.CanExecute)
                {
                    // Only the first Error-severity issue is shown; warnings alone never block,
                    // and the generic text covers a plan that fails without an error issue.
                    var message = plan.Issues.FirstOrDefault(issue =>
                        issue.Severity == DataSourceIssueSeverity.Error)?.Message
                        ?? "当前导出计划不可执行。";
                    ShowTransientStatus(message, Theme.Warning);
                    return;
                }
                var result = session.ExecuteExportPlan(plan);
                DiagnosticsLog.Info("属性表空间导出结果："
                    + result.Message.Replace(Environment.NewLine, " "));
            }
            DiagnosticsLog.Info("属性表空间导出完成：" + outPath);
            ShowTransientStatus("已导出" + scopeLabel + "：" + outPath, Theme.Success);
        }
        catch (Exception ex)
        {
            _statusText.Text = "导出失败。";
            DiagnosticsLog.Error($"属性表空间导出失败：{_layerName} -> {outPath} - {ex.Message}");
            MessageBox.Show(this,
                "导出时发生错误：\n" + ex.Message,
                "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', so "a/b" becomes "a_b";
    /// blank input or a blank result after trimming becomes "export".
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "export";
        }
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }
        var safe = sb.ToString().Trim();
        return string.IsNullOrEmpty(safe) ? "export" : safe;
    }

    private async void ExportSelectedToCsv_Click(object sender, RoutedEventArgs e)
    {
        await ExportToCsvAsync(CsvExportScope.Selected);
    }

    private async void ExportAllToCsv_Click(object sender, RoutedEventArgs e)
    {
        await ExportToCsvAsync(CsvExportScope.All);
    }

    private async Task ExportToCsvAsync(CsvExportScope scope)
    {
        await ExportVisibleTableAsync(TabularExportFormat.Csv, scope);
    }

    /// <summary>
    /// One timer is created lazily and reused; stopping before restarting resets the countdown, so
    /// the newest transient message always gets the full delay.
    /// </summary>
    private void ScheduleStatusRestore(TimeSpan delay)
    {
        if (_statusRestoreTimer is null)
        {
            _statusRestoreTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
            // The tick stops the timer first so the restore runs once per schedule.
            _statusRestoreTimer.Tick += (_, _) =>
            {
                _statusRestoreTimer?.Stop();
                UpdateViewStatus();
            };
        }
        _statusRestoreTimer.Stop();
        _statusRestoreTimer.Interval = delay;
        _statusRestoreTimer.Start();
    }

    /// <summary>
    /// Does nothing before _statusText exists; otherwise the message stays for five seconds before
    /// UpdateViewStatus restores the normal status.
    /// </summary>
    private void ShowTransientStatus(string message, Brush foreground)
    {
        if (_statusText is null)
        {
            return;
        }

        _statusText.Text = message;
        _statusText.Foreground = foreground;
        ScheduleStatusRestore(TimeSpan.FromSeconds(5));
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // 提示未保存的编辑
        if (!_isCommittingEdits && _editSession.PendingCount > 0)
        {
            var result = MessageBox.Show(this,
                $"当前有 {_editSession.PendingCount} 处修改尚未保存。\n\n是否保存这些修改？",
                "未保存的修改",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                base.OnClosing(e);
                return;
            }
            if (result == MessageBoxResult.Yes)
            {
                // If pending edits remain after saving, closing is cancelled so those edits are
                // not lost.
                SavePendingEdits();
                if (_editSession.PendingCount > 0)
                {
                    e.Cancel = true;
                    base.OnClosing(e);
                    return;
                }
            }
            else
            {
                // Choosing No clears both the edit session and the journal before the window
                // closes.
                _editSession.DiscardAll();
                _editJournal?.DiscardEdits();
            }
        }

        // Persist the window's size / field-display state.
        SaveWindowSettings();

        base.OnClosing(e);
    }

    private void SaveWindowSettings()
    {
        try
        {
            // Current is a process-wide snapshot; it is saved as is, without reloading.
            var settings = AppSettings.Current;
            // Size is stored only in the Normal state, so a maximized or minimized size is never
            // persisted.
            if (WindowState == WindowState.Normal)
            {
                // store the table width without the preview panel when it is open
                var tableWidth = Width;
                if (IsPreviewPanelOpen)
                {
                    // Uses the saved column width when layout has not yet given an ActualWidth
                    // above 1; with Width 1200, panel 400 and splitter 5 the stored width is 795,
                    // never below 320.
                    var panelWidth = (_previewColumn.ActualWidth > 1 ? _previewColumn.ActualWidth : _previewColumnWidth)
                                     + _previewSplitter.Width;
                    tableWidth = Math.Max(320, Width - panelWidth);
                }
                settings.AttrWindowWidth = tableWidth;
                settings.AttrWindowHeight = Height;
            }
            settings.AttrPreviewOpen = IsPreviewPanelOpen;

            var showNames = _chkName.IsChecked == true;
            var showAliases = _chkAlias.IsChecked == true;
            // When both boxes are unchecked, field names are stored as shown so the table never
            // reopens with neither.
            if (!showNames && !showAliases)
            {
                showNames = true;
            }
            settings.AttributeTableShowFieldNames = showNames;
            settings.AttributeTableShowAliases = showAliases;

            settings.Save();
        }
        catch
        {
            // Persisting UI state must never block closing the window.
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _editSession.Changed -= EditSession_Changed;
        _attributePageRequests.Dispose();
        // Stopped and dropped so no restore tick touches the closed window.
        _statusRestoreTimer?.Stop();
        _statusRestoreTimer = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// Yields the grid's rows in view order; with a non-DataView source only DataRowView items are
    /// kept and other items are skipped.
    /// </summary>
    private IEnumerable<DataRow> GetDisplayedRows()
    {
        if (_dataGrid.ItemsSource is DataView sourceView)
        {
            foreach (DataRowView row in sourceView)
            {
                yield return row.Row;
            }
            yield break;
        }

        if (_dataGrid.ItemsSource is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item is DataRowView rowView)
                {
                    yield return rowView.Row;
                }
            }
        }
    }

    /// <summary>
    /// All gives every row in sort order; Selected gives selected rows in that same order, or, when
    /// only fields are selected, the rows currently displayed; with neither, an empty list.
    /// </summary>
    private List<DataRow> GetExportRows(CsvExportScope scope)
    {
        if (_fullTable is null)
        {
            return new List<DataRow>();
        }

        if (scope == CsvExportScope.All)
        {
            return GetAllRowsInCurrentSortOrder().ToList();
        }

        if (_selectedRows.Count > 0)
        {
            return GetAllRowsInCurrentSortOrder()
                .Where(row => _selectedRows.Contains(row))
                .ToList();
        }

        if (_selectedFieldNames.Count > 0)
        {
            return GetDisplayedRows().ToList();
        }

        return new List<DataRow>();
    }

    private IEnumerable<DataRow> GetAllRowsInCurrentSortOrder()
    {
        if (_fullTable is null)
        {
            yield break;
        }

        // Copies only the Sort of the default view, so any row filter on it does not limit the
        // export; the default row state filter still leaves deleted rows out.
        var view = new DataView(_fullTable)
        {
            Sort = _fullTable.DefaultView.Sort
        };

        foreach (DataRowView row in view)
        {
            yield return row.Row;
        }
    }

    /// <summary>
    /// Selected-field scope keeps display order and drops names missing from the table and internal
    /// columns; otherwise all visible non-internal columns in table order.
    /// </summary>
    private List<DataColumn> GetExportColumns(CsvExportScope scope)
    {
        if (_fullTable is null)
        {
            return new List<DataColumn>();
        }

        if (scope == CsvExportScope.Selected && _selectedFieldNames.Count > 0)
        {
            return GetSelectedFieldNamesInDisplayOrder()
                .Where(fieldName => _fullTable.Columns.Contains(fieldName))
                .Select(fieldName => _fullTable.Columns[fieldName])
                .Where(column => column is not null && !IsInternalColumn(column.ColumnName))
                .Select(column => column!)
                .ToList();
        }

        return _fullTable.Columns
            .Cast<DataColumn>()
            .Where(column => !IsInternalColumn(column.ColumnName) && IsFieldVisible(column.ColumnName))
            .ToList();
    }

    /// <summary>
    /// Copies name and data type only; reading row[column] needs the rows and columns to come from
    /// _fullTable, since a DataRow rejects a column of another table. Numeric fields, held as
    /// text, are exported as numbers (decimal) wherever the text parses, so Excel gets number
    /// cells; text that does not parse is kept as it is.
    /// </summary>
    private DataTable CreateExportTable(IEnumerable<DataRow> rows, IReadOnlyList<DataColumn> columns)
    {
        if (_fullTable is null)
        {
            return new DataTable();
        }

        var table = new DataTable(_fullTable.TableName);
        var numeric = columns.Select(column => _numericFieldNames.Contains(column.ColumnName)).ToArray();
        for (var index = 0; index < columns.Count; index++)
        {
            table.Columns.Add(columns[index].ColumnName, numeric[index] ? typeof(object) : columns[index].DataType);
        }

        foreach (var row in rows)
        {
            var values = columns.Select((column, index) => numeric[index] && row[column] is string text
                && decimal.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number)
                ? number
                : row[column]).ToArray();
            table.Rows.Add(values);
        }

        return table;
    }

    /// <summary>
    /// Writes the headers as given, independent of dt's column names, then one line per row;
    /// cancellation from either source stops the loop and the count written so far is returned,
    /// header excluded.
    /// </summary>
    private long ExportDataTableToCsv(DataTable dt, string filePath, List<string> headers,
                                     ProgressController? progress = null,
                                     CancellationToken cancellationToken = default)
    {
        // UTF8Encoding(true) emits a byte-order mark, and false overwrites any existing file.
        using var writer = new StreamWriter(filePath, false, new UTF8Encoding(true));

        // Write header
        writer.WriteLine(string.Join(",", headers.Select(EscapeCsvField)));

        // Write data rows
        int total = dt.Rows.Count;
        long exported = 0;
        foreach (DataRow row in dt.Rows)
        {
            if (cancellationToken.IsCancellationRequested) break;
            if (progress is { IsCancellationRequested: true }) break;
            var values = dt.Columns.Cast<DataColumn>()
                .Select((column, index) => EscapeCsvField(FormatCsvValue(row[index], column)));
            writer.WriteLine(string.Join(",", values));
            exported++;
            // Progress is reported every 1000 rows, and the count is clamped to int for the
            // report.
            if (progress is not null && exported % 1000 == 0)
            {
                progress.Report((int)Math.Min(int.MaxValue, exported), total,
                    "正在写入第 " + exported.ToString("N0") + " / " + total.ToString("N0") + " 行...");
            }
        }
        return exported;
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote, CR or LF, doubling inner quotes: He said
    /// "hi" becomes "He said ""hi""".
    /// </summary>
    internal static string EscapeCsvField(string? field)
    {
        if (string.IsNullOrEmpty(field)) return "";
        if (field.Contains(",") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
        return field;
    }

    /// <summary>
    /// Null and DBNull become null, which EscapeCsvField turns into an empty field; other values
    /// use invariant culture.
    /// </summary>
    internal static string? FormatCsvValue(object? value, DataColumn column)
    {
        if (value == null || value == DBNull.Value)
        {
            return null;
        }

        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        if (column.DataType != typeof(string) || !HasExcelSensitiveLeadingZero(text))
        {
            return text;
        }

        // A string column value "007" becomes ="007", which EscapeCsvField then writes as
        // "=""007""" so a spreadsheet keeps the leading zero.
        return "=\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// True only for two or more characters, a leading '0', and digits after it: "007" is true, "0"
    /// and "0.5" are false.
    /// </summary>
    private static bool HasExcelSensitiveLeadingZero(string value)
    {
        if (value.Length < 2 || value[0] != '0')
        {
            return false;
        }
        for (var index = 1; index < value.Length; index++)
        {
            if (!char.IsDigit(value[index]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Passes a token already cancelled; true when OperationCanceledException (or a subclass) comes
    /// out, false when the read returns normally, and any other exception propagates.
    /// </summary>
    internal static bool RunAttributePageCancellationPropagationSmoke()
    {
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        try
        {
            // The path does not have to exist: the cancelled token must fail
            // before an invalid path handle or allocation can be observed.
            GdbReadNative.ReadAttributePage(
                "attribute-page-cancellation-probe.shp",
                0, 0, 0, 1, cancellation.Token);
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }

    internal static Task<bool> RunLayerSnapshotBackgroundRefreshSmokeAsync()
    {
        // Delegates to the session type's own background-refresh smoke routine.
        return NativeDataSourceSession.RunLayerSnapshotBackgroundRefreshSmokeAsync();
    }
}
