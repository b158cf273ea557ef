/*
 * Exports the window's attribute rows, either the current selection or all of them, to a CSV or
 * Excel file. ExportVisibleTableAsync gets rows and columns from GetExportRows and
 * GetExportColumns, asks for a path, builds a DataTable, maps its column names to the grid's
 * header text, and runs the writer on a background thread. A ProgressController shows progress and
 * supplies the cancellation token. Cancellation, whether seen after the writer returns or thrown
 * as OperationCanceledException, deletes the partial file, while other failures are logged and
 * shown. Small enums, the field metadata, statistics and resolved-clause records, a
 * cell-selection comparer, a field option type and layout helpers for the statistics window sit
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using System.Data;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser;

internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// Immutable bundle of row counts, preview OIDs and export facts; record-struct equality
    /// compares every field, and the list is compared by reference.
    /// </summary>
    internal readonly record struct AnnotationCacheAttributeTableSyncSmokeResult(
        bool Passed,
        int Rows,
        int FakeSelectSelectedRows,
        int FakeSelectFocusedRows,
        int FactSelectSelectedRows,
        int FactSelectFocusedRows,
        IReadOnlyList<long> PreviewOids,
        int ExportRows,
        long? ExportRowOid,
        int ExportTableRows,
        bool ExportContainsDisplayOid);

    /// <summary>
    /// Treats two cells as the same when they share the same DataRow instance and their field
    /// names differ at most in case, so "NAME" and "name" on one row collapse to one set entry.
    /// </summary>
    private sealed class CellSelectionComparer : IEqualityComparer<(DataRow Row, string Field)>
    {
        public bool Equals((DataRow Row, string Field) x, (DataRow Row, string Field) y)
        {
            return ReferenceEquals(x.Row, y.Row)
                && string.Equals(x.Field, y.Field, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((DataRow Row, string Field) obj)
        {
            // The identity hash matches the ReferenceEquals test above. Field must not be
            // null here, because the ordinal ignore-case comparer throws on null.
            return HashCode.Combine(RuntimeHelpers.GetHashCode(obj.Row), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Field));
        }
    }

    private enum TabularExportFormat
    {
        Csv,
        Excel
    }

    private enum CsvExportScope
    {
        Selected,
        All
    }

    private enum FieldKind
    {
        Numeric,
        Identifier,
        DateTime,
        BooleanLike,
        CategoricalText,
        FreeText,
        Empty,
        Mixed,
        GeometryLike,
        BinaryLike,
        Number = Numeric
    }

    /// <summary>
    /// What the window knows of one column: the header alias, the source type name ("OID" for the
    /// FID column), the kind the loader inferred and the schema, when the source supplied one.
    /// </summary>
    private sealed record FieldMetadata(
        string Name,
        string Alias,
        string OriginalTypeName,
        FieldKind InitialKind,
        FieldSchemaDescriptor? Schema);

    /// <summary>
    /// Figures of one field over the rows CalculateFieldStatistics was given.
    /// </summary>
    private sealed record FieldStatistics(
        string FieldName,
        string OriginalTypeName,
        FieldKind FieldKind,
        int TotalCount,
        int NonEmptyCount,
        int EmptyCount,
        int UniqueCount,
        bool HasNumeric,
        decimal? Min,
        decimal? Max,
        decimal? Sum,
        decimal? Average,
        int NumericCount,
        int NumericParseFailureCount,
        DateTime? EarliestDate,
        DateTime? LatestDate,
        int DateCount,
        int DateParseFailureCount,
        int MaxTextLength,
        double AverageTextLength,
        IReadOnlyList<(string Value, int Count)> TopValues)
    {
        /// <summary>
        /// Distinct values as a percentage of non-empty values; 0 when there are none.
        /// </summary>
        public double UniqueRate => NonEmptyCount == 0 ? 0d : UniqueCount * 100.0 / NonEmptyCount;

        public int DuplicateCount => Math.Max(0, NonEmptyCount - UniqueCount);
    }

    /// <summary>
    /// A selection clause together with the table column its field name resolved to.
    /// </summary>
    private sealed record ResolvedAttributeClause(DataColumn Column, AttributeSelectionClause Clause);

    private enum EditValueCategory
    {
        Text,
        Integer,
        Float,
        DateTime,
        Guid,
        Boolean
    }

    private sealed class AttributeFieldOption
    {
        public AttributeFieldOption(string name, string alias, string display)
        {
            Name = name;
            Alias = alias;
            Display = display;
        }

        public string Name { get; }

        public string Alias { get; }

        public string Display { get; }

        /// <summary>
        /// Lists that show this object without a template display the Display text, not the field
        /// name.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }
    }

    private sealed partial class AttributeStatisticsWindow : Window
    {
        /// <summary>
        /// Column 0 wraps and keeps a 12-pixel right gap before the next column, while other
        /// columns stay on one line and end in an ellipsis. The grid must already define the target
        /// column.
        /// </summary>
        private static void AddTopValueText(Grid grid, string text, int column, Brush foreground, FontWeight weight, TextAlignment alignment = TextAlignment.Left)
        {
            var block = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = foreground,
                FontWeight = weight,
                TextAlignment = alignment,
                TextWrapping = column == 0 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = column == 0 ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                Margin = column == 0
                    ? new Thickness(0, 0, 12, 0)
                    : new Thickness(0)
            };
            Grid.SetColumn(block, column);
            grid.Children.Add(block);
        }

        /// <summary>
        /// Appends a bordered note to the end of _statsPanel, so call order decides where it
        /// appears.
        /// </summary>
        private void AddHint(string text)
        {
            _statsPanel.Children.Add(new Border
            {
                Background = Theme.SurfaceSubtle,
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 8, 0, 0),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    Foreground = Theme.TextSecondary,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }

        private static string FormatDecimal(decimal? value)
        {
            if (!value.HasValue)
            {
                return "—";
            }

            // "0.######" rounds to six decimals and drops trailing zeros, so 2.5000m gives "2.5"
            // and 2.0000001m gives "2".
            return TrimDecimalZeros(value.Value.ToString("0.######", CultureInfo.CurrentCulture));
        }
    }

    private async Task ExportVisibleTableAsync(TabularExportFormat format, CsvExportScope scope)
    {
        if (_fullTable == null) return;
        var exportRows = GetExportRows(scope);
        var columns = GetExportColumns(scope);
        // Rows and columns are gathered first, but a selection export with neither rows nor fields
        // selected stops here with a prompt.
        if (scope == CsvExportScope.Selected && _selectedRows.Count == 0 && _selectedFieldNames.Count == 0)
        {
            MessageBox.Show(this, "请先选择要导出的记录或字段。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (exportRows.Count == 0 || columns.Count == 0)
        {
            MessageBox.Show(this, "当前没有可导出的数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Removes the window-title suffix so the default file name starts with the layer's base
        // title.
        var currentTitle = Title.Replace(" - 属性表", "").Trim();
        var excel = format == TabularExportFormat.Excel;
        var extension = excel ? ".xlsx" : ".csv";
        var filterName = excel ? "Excel" : "CSV";
        var dlg = new SaveFileDialog
        {
            Title = scope == CsvExportScope.All ? "导出全部属性表" : "导出当前所选",
            Filter = excel ? "Excel 工作簿 (*.xlsx)|*.xlsx" : "CSV 逗号分隔文件 (*.csv)|*.csv",
            FileName = scope == CsvExportScope.All ? $"{currentTitle}_全部{extension}" : $"{currentTitle}_当前所选{extension}",
            DefaultExt = extension
        };
        // Trimming a trailing backslash makes a path like C:\data\a.gdb\ give C:\data, not
        // C:\data\a.gdb, as the starting folder.
        FileDialogDefaults.ApplyExportDirectory(dlg, Path.GetDirectoryName(_gdbPath.TrimEnd('\\')));
        if (dlg.ShowDialog(this) != true) return;
        FileDialogDefaults.RememberExportDirectory(dlg.FileName);
        var exportProgress = new ProgressController(this, $"导出 {filterName}");
        var filePath = dlg.FileName;

        try
        {
            _statusText.Text = "正在导出数据，请稍候...";
            exportProgress.Show();
            _statusText.Foreground = Theme.TextPrimary;

            var exportTable = CreateExportTable(exportRows, columns);
            var visualHeaders = new List<string>();
            foreach (DataColumn col in exportTable.Columns)
            {
                // Grid columns are matched by SortMemberPath. When no grid column matches or its
                // header is null, the raw column name becomes the header.
                var displayColumn = _dataGrid.Columns.FirstOrDefault(c => c.SortMemberPath == col.ColumnName);
                visualHeaders.Add(displayColumn?.Header?.ToString() ?? col.ColumnName);
            }

            // Capture the token once, before the background export starts.
            var token = exportProgress.Token;

            long rows;
            using (DiagnosticsLog.Measure($"导出 {filterName} {_layerName}", true))
            {
                // Both writers return the number of rows written. If the token is already
                // cancelled, Task.Run throws OperationCanceledException, which the first catch
                // handles.
                rows = await Task.Run(() => excel
                    ? ExcelWorkbookWriter.Write(exportTable, filePath, visualHeaders, exportProgress, token)
                    : ExportDataTableToCsv(exportTable, filePath, visualHeaders, exportProgress, token), token);
            }

            // A writer may return normally after cancellation is requested, so the token is
            // checked again instead of relying only on the exception.
            bool cancelled = token.IsCancellationRequested;
            exportProgress.Complete(cancelled ? "已取消" : "导出完成");

            if (cancelled)
            {
                // A failed delete is only logged and the cancelled status is still shown.
                try { if (File.Exists(filePath)) File.Delete(filePath); } catch (Exception ex) { DiagnosticsLog.Error($"导出临时文件清理失败：path={filePath}, error={ex.Message}"); }
                _statusText.Text = "已取消导出。";
                _statusText.Foreground = Theme.TextSecondary;
            }
            else
            {
                _statusText.Text = $"成功导出 {rows:N0} 行、{columns.Count:N0} 个字段到：{filePath}";
                _statusText.Foreground = Theme.Success;
                DiagnosticsLog.Info($"{filterName} 导出完成：{filePath}，rows={rows:N0}，columns={columns.Count:N0}");
            }

            // Only the completed and cancelled outcomes in this block schedule the status restore;
            // the catch branches leave their status text in place.
            ScheduleStatusRestore(TimeSpan.FromSeconds(5));
        }
        catch (OperationCanceledException)
        {
            exportProgress.Complete("已取消");
            // Mirrors the cancellation branch above for a cancellation that arrives as an
            // exception.
            try { if (File.Exists(filePath)) File.Delete(filePath); } catch (Exception ex) { DiagnosticsLog.Error($"导出临时文件清理失败：path={filePath}, error={ex.Message}"); }
            _statusText.Text = "已取消导出。";
            _statusText.Foreground = Theme.TextSecondary;
        }
        catch (Exception ex)
        {
            exportProgress.Complete("导出失败");
            _statusText.Text = "导出失败。";
            _statusText.Foreground = Theme.Danger;
            DiagnosticsLog.Error($"{filterName} 导出失败：{filePath} - {ex.Message}");
            MessageBox.Show(this, $"导出时发生错误：\n{ex.Message}", "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
