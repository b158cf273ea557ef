/*
 * Handles attribute-based selection over the loaded layer table. The selection dialog gets two
 * callbacks: one returns sorted, deduplicated and paged field values, and one previews match
 * counts and total shape area. Applying criteria resolves each clause's field to a column and
 * evaluates every row. The matches are then merged into the shared selected-row set according to
 * the mode. All entry points share _fullTable, _layerFields, _selectedRows and the focused preview
 * rows, and each one stops early while _fullTable is still null. After the selection changes, the
 * focused preview state is cleared first, then the grid is refreshed, and the preview is reloaded
 * when its panel is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using GDBPreviewer.Abstractions;


namespace GdbSchemaParser
{
    /// <summary>
    /// 图层属性表窗口
    /// </summary>
    internal sealed partial class AttributeTableWindow : Window
    {
        /// <summary>
        /// Text shorter than six characters is never treated as a date. Otherwise one separator or
        /// one year/month/day character is enough, and failing that, exactly eight digits qualify,
        /// for example "12345678".
        /// </summary>
        private static bool LooksLikeDateTimeText(string text)
        {
            if (text.Length < 6)
            {
                return false;
            }

            // Any one listed character is enough, so a six-character decimal such as "123.45" also
            // returns true here.
            if (text.IndexOfAny(new[] { '-', '/', '.', ':', 'T', '年', '月', '日' }) >= 0)
            {
                return true;
            }

            return text.Length == 8 && text.All(char.IsDigit);
        }

        private static bool IsBooleanLikeValue(string text)
        {
            // The value is trimmed and lower-cased before matching, so " YES " and "Y" both count,
            // as do the numeric flags "0" and "1".
            return text.Trim().ToLowerInvariant() is "true" or "false" or "yes" or "no" or "0" or "1" or "n" or "y" or "假" or "否" or "是" or "真";
        }
        // ===== 属性选择按钮事件 =====
        private void SelectByAttribute_Click(object sender, RoutedEventArgs e)
        {
            // Both the table and the field list must be present, because the dialog is built from
            // the field list and its callbacks read the table.
            if (_fullTable == null || _layerFields == null)
            {
                _statusText.Text = "属性表尚未加载完成。";
                _statusText.Foreground = Theme.TextSecondary;
                return;
            }
            // The dialog calls back into this window for value suggestions and previews, so both
            // callbacks always see the current table and selection.
            var selectionWindow = new AttributeSelectionWindow(
                _layerName, _layerFields,
                GetUniqueValueSuggestions,
                PreviewAttributeSelection)
            { Owner = this };
            // Every ApplyRequested raised by the dialog replaces or merges the selection
            // immediately, even while the modal dialog is still open.
            selectionWindow.ApplyRequested += (_, criteria) => ApplyAttributeSelection(criteria);
            selectionWindow.ShowDialog();
        }

        private void InvertSelection_Click(object sender, RoutedEventArgs e)
        {
            if (_fullTable == null)
            {
                _statusText.Text = "属性表尚未加载完成。";
                _statusText.Foreground = Theme.TextSecondary;
                return;
            }

            // A snapshot is taken before clearing, because membership has to be tested against the
            // old selection while the live set is refilled.
            var previouslySelected = _selectedRows.ToHashSet();
            _selectedRows.Clear();
            // Every table row not previously selected is added, so inverting twice restores the
            // original selection.
            foreach (DataRow row in _fullTable.Rows)
            {
                if (!previouslySelected.Contains(row))
                    _selectedRows.Add(row);
            }

            _focusedPreviewRow = null;
            _focusedPreviewRows.Clear();
            RefreshGridView();
            if (IsPreviewPanelOpen)
            {
                LoadSelectedRowPreview();
            }
            _statusText.Text = $"已切换选择：已选择 {_selectedRows.Count:N0} / {_fullTable.Rows.Count:N0} 条";
            _statusText.Foreground = Theme.TextSecondary;
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e)
        {
            if (_fullTable == null)
            {
                _statusText.Text = "属性表尚未加载完成。";
                _statusText.Foreground = Theme.TextSecondary;
                return;
            }
            // When nothing is selected, the method returns before the grid refresh and leaves the
            // preview state untouched.
            if (_selectedRows.Count == 0)
            {
                _statusText.Text = "当前没有已选择记录。";
                _statusText.Foreground = Theme.TextSecondary;
                return;
            }

            _selectedRows.Clear();
            // Focused preview rows are dropped together with the selection, so the preview panel
            // cannot keep showing rows that are no longer selected.
            _focusedPreviewRow = null;
            _focusedPreviewRows.Clear();
            RefreshGridView();
            if (IsPreviewPanelOpen)
            {
                LoadSelectedRowPreview();
            }

            _statusText.Text = $"已清除选择，共 {_fullTable.Rows.Count:N0} 条记录";
            _statusText.Foreground = Theme.TextSecondary;
        }

        /// <summary>
        /// Scans every row of the column and skips DBNull, blank text and text that lacks the
        /// filter. It keeps the first occurrence of each text, ignoring case, sorts by the column
        /// type (numeric fields as numbers), then returns one page. For example, with 25 distinct values, Offset 20 and Limit
        /// 10 return 5 items with hasMore false, because 25 &gt; 30 is false. Offset 0 returns 10
        /// items with hasMore true.
        /// </summary>
        private UniqueValueResult GetUniqueValueSuggestions(UniqueValueRequest request)
        {
            // A non-positive Limit returns an empty page without scanning.
            if (_fullTable == null || request.Limit <= 0)
            {
                return new UniqueValueResult(Array.Empty<string>(), false);
            }

            // The requested name may be either a column name or a field alias.
            var column = FindColumnByNameOrAlias(request.FieldName);
            if (column == null)
            {
                return new UniqueValueResult(Array.Empty<string>(), false);
            }

            var filterText = request.FilterText.Trim();
            var values = new List<(object Value, string Text)>();
            // Deduplication uses the displayed text, ignoring case under the current culture, so
            // "Road" and "ROAD" produce one suggestion.
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (DataRow row in _fullTable.Rows)
            {
                var value = row[column];
                if (value == DBNull.Value)
                {
                    continue;
                }

                var text = Convert.ToString(value) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(filterText)
                    && text.IndexOf(filterText, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    continue;
                }

                if (!seen.Add(text))
                {
                    continue;
                }

                values.Add((value, text));
            }

            // Sorting happens after filtering and deduplication, so the same table and request
            // always produce the same page boundaries.
            // Field columns hold text, so numeric fields are compared as numbers by their name.
            values.Sort((left, right) => CompareUniqueValues(
                _numericFieldNames.Contains(column.ColumnName) ? typeof(double) : column.DataType, left, right));
            // The offset is clamped to the list length, so an offset past the end yields an empty
            // page instead of failing.
            var offset = Math.Clamp(request.Offset, 0, values.Count);
            var hasMore = values.Count > offset + request.Limit;
            return new UniqueValueResult(
                values.Skip(offset).Take(request.Limit).Select(item => item.Text).ToArray(),
                hasMore);
        }

        /// <summary>
        /// Numeric columns compare as double and DateTime columns compare as current-culture dates;
        /// everything else compares as case-insensitive text. Ties fall back to a case-sensitive
        /// culture comparison of the text, which keeps the order deterministic, for example when
        /// 1.0 and 1.00 hold equal values but different text.
        /// </summary>
        private static int CompareUniqueValues(Type dataType, (object Value, string Text) left, (object Value, string Text) right)
        {
            int comparison;
            if (IsNumericType(dataType))
            {
                comparison = Convert.ToDouble(left.Value, CultureInfo.InvariantCulture)
                    .CompareTo(Convert.ToDouble(right.Value, CultureInfo.InvariantCulture));
            }
            else if (dataType == typeof(DateTime))
            {
                comparison = Convert.ToDateTime(left.Value, CultureInfo.CurrentCulture)
                    .CompareTo(Convert.ToDateTime(right.Value, CultureInfo.CurrentCulture));
            }
            else
            {
                comparison = StringComparer.CurrentCultureIgnoreCase.Compare(left.Text, right.Text);
            }

            return comparison != 0
                ? comparison
                : StringComparer.CurrentCulture.Compare(left.Text, right.Text);
        }

        /// <summary>
        /// Nullable types are unwrapped first, so int? counts as numeric just like int.
        /// </summary>
        private static bool IsNumericType(Type type)
        {
            return Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) is
                TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16
                or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64
                or TypeCode.Single or TypeCode.Double or TypeCode.Decimal;
        }

        /// <summary>
        /// Returns true only if numbers sort by value (-1, 2, 10 rather than text order -1, 10, 2)
        /// and text sorts ignoring case (a, B, C).
        /// </summary>
        internal static bool RunUniqueValueOrderingSmoke()
        {
            var numericValues = new List<(object Value, string Text)>
            {
                (10d, "10"), (2d, "2"), (-1d, "-1")
            };
            numericValues.Sort((left, right) => CompareUniqueValues(typeof(double), left, right));

            var textValues = new List<(object Value, string Text)>
            {
                ("C", "C"), ("a", "a"), ("B", "B")
            };
            textValues.Sort((left, right) => CompareUniqueValues(typeof(string), left, right));

            return numericValues.Select(item => item.Text).SequenceEqual(new[] { "-1", "2", "10" })
                && textValues.Select(item => item.Text).SequenceEqual(new[] { "a", "B", "C" });
        }

        private void ApplyAttributeSelection(AttributeSelectionCriteria criteria)
        {
            if (_fullTable == null)
            {
                return;
            }

            // An empty result means either a named field was not found, with missingField set, or
            // every clause had a blank field name.
            var resolvedClauses = ResolveAttributeClauses(criteria, out var missingField);
            if (resolvedClauses.Count == 0)
            {
                _statusText.Text = string.IsNullOrWhiteSpace(missingField) ? "请选择有效的字段。" : "未找到字段：" + missingField;
                _statusText.Foreground = Theme.Danger;
                return;
            }

            // Matching runs over the whole table, independent of the current selection. The mode
            // merges the two afterwards.
            var matchedRows = _fullTable.Rows.Cast<DataRow>().Where(row =>
                EvaluateRow(row, resolvedClauses, criteria.Invert)).ToHashSet();

            var targetRows = ComputeTargetRows(criteria.Mode, matchedRows);

            // The set is refilled in place rather than replaced, because other code holds this
            // same _selectedRows instance.
            _selectedRows.Clear();
            foreach (var row in targetRows)
                _selectedRows.Add(row);

            _focusedPreviewRow = null;
            _focusedPreviewRows.Clear();
            RefreshGridView();
            if (IsPreviewPanelOpen)
            {
                LoadSelectedRowPreview();
            }

            _statusText.Text = $"按属性选择：已选择 {_selectedRows.Count:N0} / {_fullTable.Rows.Count:N0} 条";
            _statusText.Foreground = Theme.TextSecondary;
        }

        /// <summary>
        /// With the current selection {A,B} and matches {B,C}, Add gives {A,B,C}, Remove gives {A},
        /// SelectFromCurrent gives {B}, and any other mode gives {B,C}.
        /// </summary>
        private HashSet<DataRow> ComputeTargetRows(AttributeSelectionMode mode, HashSet<DataRow> matchedRows)
        {
            var current = _selectedRows.ToHashSet();
            return mode switch
            {
                AttributeSelectionMode.Add => current.Concat(matchedRows).ToHashSet(),
                AttributeSelectionMode.Remove => current.Where(r => !matchedRows.Contains(r)).ToHashSet(),
                AttributeSelectionMode.SelectFromCurrent => current.Where(matchedRows.Contains).ToHashSet(),
                _ => matchedRows // NewSelection
            };
        }

        /// <summary>
        /// Runs the same resolution, matching and merge as ApplyAttributeSelection but never
        /// touches _selectedRows, so the dialog can show the outcome before it is applied.
        /// </summary>
        private AttributeSelectionPreview PreviewAttributeSelection(AttributeSelectionCriteria criteria)
        {
            if (_fullTable == null)
                return new AttributeSelectionPreview(false, 0, _selectedRows.Count, 0);

            var totalRows = _fullTable.Rows.Count;
            var resolvedClauses = ResolveAttributeClauses(criteria, out _);
            // When the clauses cannot be resolved, the preview reports the current selection size
            // as the resulting count.
            if (resolvedClauses.Count == 0)
                return new AttributeSelectionPreview(false, 0, _selectedRows.Count, totalRows);

            var matchedRows = _fullTable.Rows.Cast<DataRow>().Where(row =>
                EvaluateRow(row, resolvedClauses, criteria.Invert)).ToHashSet();
            var targetRows = ComputeTargetRows(criteria.Mode, matchedRows);

            return new AttributeSelectionPreview(
                true, matchedRows.Count, targetRows.Count, totalRows, SumShapeArea(targetRows));
        }

        /// <summary>
        /// Returns null when there is no table or no shape-area column, and returns 0 for an empty
        /// row set. Each value is formatted as invariant text and reparsed as a double. Values that
        /// cannot be parsed are skipped rather than failing the sum.
        /// </summary>
        private double? SumShapeArea(IEnumerable<DataRow> rows)
        {
            if (_fullTable == null)
            {
                return null;
            }

            // Only the first column whose normalised name is "shapearea" is used, for example
            // "Shape_Area" or "SHAPE.AREA".
            var areaColumn = _fullTable.Columns.Cast<DataColumn>().FirstOrDefault(IsShapeAreaColumn);
            if (areaColumn == null)
            {
                return null;
            }

            double sum = 0d;
            foreach (var row in rows)
            {
                var value = row[areaColumn];
                if (value == null || value == DBNull.Value)
                {
                    continue;
                }

                if (value is IConvertible convertible)
                {
                    var text = convertible.ToString(CultureInfo.InvariantCulture);
                    if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var area))
                    {
                        sum += area;
                    }
                }
            }

            return sum;
        }

        private static bool IsShapeAreaColumn(DataColumn column)
        {
            return NormalizeShapeMeasureName(column.ColumnName) == "shapearea";
        }

        /// <summary>
        /// Keeps only letters and digits and lower-cases them, so punctuation and case differences
        /// in column names are ignored.
        /// </summary>
        private static string NormalizeShapeMeasureName(string name)
        {
            return new string((name ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        private List<ResolvedAttributeClause> ResolveAttributeClauses(AttributeSelectionCriteria criteria, out string missingField)
        {
            missingField = string.Empty;
            // When no clause list is given, the single-clause properties of the criteria are
            // wrapped into one clause.
            var clauses = criteria.Clauses.Count > 0
                ? criteria.Clauses
                : [new AttributeSelectionClause { FieldName = criteria.FieldName, Operator = criteria.Operator, Value = criteria.Value, Values = criteria.Values }];

            var resolved = new List<ResolvedAttributeClause>();
            foreach (var clause in clauses)
            {
                // Clauses with a blank field name are skipped silently rather than treated as
                // missing.
                if (string.IsNullOrWhiteSpace(clause.FieldName)) continue;
                var column = FindColumnByNameOrAlias(clause.FieldName);
                if (column == null)
                {
                    // The first unknown field aborts the whole resolution with an empty list, so a
                    // partly resolved clause set is never applied.
                    missingField = clause.FieldName;
                    return new List<ResolvedAttributeClause>();
                }
                resolved.Add(new ResolvedAttributeClause(column, clause));
            }
            return resolved;
        }

        /// <summary>
        /// Connectors are applied strictly left to right with no precedence. "A And B Or C" becomes
        /// (A &amp;&amp; B) || C, and "A Or B And C" becomes (A || B) &amp;&amp; C. The first
        /// clause's connector is ignored, any connector other than "Or" acts as And, and the
        /// inversion applies to the combined result.
        /// </summary>
        private static bool EvaluateRow(DataRow row, IReadOnlyList<ResolvedAttributeClause> clauses, bool invert)
        {
            if (clauses.Count == 0) return false;
            var result = EvaluateCellMatch(row[clauses[0].Column], clauses[0].Clause);
            for (int i = 1; i < clauses.Count; i++)
            {
                var match = EvaluateCellMatch(row[clauses[i].Column], clauses[i].Clause);
                result = clauses[i].Clause.Connector.Equals("Or", StringComparison.OrdinalIgnoreCase) ? result || match : result && match;
            }
            return invert ? !result : result;
        }

        private static bool EvaluateCellMatch(object value, AttributeSelectionClause criteria)
        {
            var op = criteria.Operator;

            // The row matches when any keyword occurs in the text, ignoring case, and notcontains
            // negates that.
            if (op == "contains" || op == "notcontains")
            {
                // 优先使用 Values 列表（多值 OR 匹配），向后兼容 Value
                var keywords = criteria.Values is { Count: > 0 }
                    ? criteria.Values
                    : string.IsNullOrEmpty(criteria.Value) ? [] : (IReadOnlyList<string>)[criteria.Value];

                bool isEmpty = value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(Convert.ToString(value));
                // An empty cell fails both contains and notcontains, and so does an empty keyword
                // list.
                if (isEmpty) return false;
                if (keywords.Count == 0) return false;
                var text = Convert.ToString(value) ?? string.Empty;
                bool found = keywords.Any(v => text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
                return op == "contains" ? found : !found;
            }

            return EvaluateCell(value, op, criteria.Value);
        }

        private static bool EvaluateCell(object value, string op, string expected)
        {
            // A cell counts as empty when it is null, DBNull or whitespace after conversion to
            // text.
            bool isEmpty = value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(Convert.ToString(value));

            if (op == "isnull") return isEmpty;
            if (op == "notnull") return !isEmpty;
            if (isEmpty) return false; // 非空操作下空值不匹配

            var text = Convert.ToString(value) ?? string.Empty;

            if (op == "contains") return text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            if (op == "notcontains") return text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;

            // "=" and "<>" compare text ignoring case, while the ordering operators use
            // CompareValues. Any unrecognised operator never matches.
            int cmp = CompareValues(text, expected);
            return op switch
            {
                "=" => string.Equals(text, expected, StringComparison.OrdinalIgnoreCase),
                "<>" => !string.Equals(text, expected, StringComparison.OrdinalIgnoreCase),
                ">" => cmp > 0,
                ">=" => cmp >= 0,
                "<" => cmp < 0,
                "<=" => cmp <= 0,
                _ => false
            };
        }

        /// <summary>
        /// Both sides must parse as the same kind before a numeric or date comparison is used, and
        /// parsing follows the current culture. For example, "10" against "9" compares as decimals
        /// and gives a positive result, whereas text comparison would put "10" first. "10" against
        /// "abc" falls through to a culture text comparison.
        /// </summary>
        private static int CompareValues(string left, string right)
        {
            if (decimal.TryParse(left, out var ld) && decimal.TryParse(right, out var rd))
                return ld.CompareTo(rd);
            if (DateTime.TryParse(left, out var ldt) && DateTime.TryParse(right, out var rdt))
                return ldt.CompareTo(rdt);
            return string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// An exact column name, ignoring case, always wins over an alias. Only if no column name
        /// matches is the field list searched for an alias that maps to an existing column.
        /// </summary>
        private DataColumn FindColumnByNameOrAlias(string fieldName)
        {
            if (_fullTable == null) return null;

            // 先按字段ColumnName精确匹配
            foreach (DataColumn col in _fullTable.Columns)
            {
                if (col.ColumnName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                    return col;
            }

            // 如果字段名表中存在，按别名查找映射回实际字段名
            if (_layerFields != null)
            {
                var actual = _layerFields.FirstOrDefault(f => f.Alias.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(actual.Name) && _fullTable.Columns.Contains(actual.Name))
                    return _fullTable.Columns[actual.Name];
            }

            return null;
        }

        /// <summary>
        /// Returns at the first column whose text contains the query, ignoring case. Null cells are
        /// treated as empty text, so they match only an empty query, and an empty query matches
        /// every row.
        /// </summary>
        private bool RowContainsText(DataRow row, string query)
        {
            foreach (DataColumn col in row.Table.Columns)
            {
                if (CellContainsText(row[col], query))
                    return true;
            }
            return false;
        }
        private static bool CellContainsText(object value, string query)
        {
            var text = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value) ?? string.Empty;
            return text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Whitespace is trimmed first, then any run of quotes and square brackets at either end,
        /// so "[Name]" and "'Name'" both become Name.
        /// </summary>
        private static string TrimQueryToken(string value)
        {
            return value.Trim().Trim('"', '\'', '[', ']');
        }
        /// <summary>
        /// Layers are matched by index alone, so a candidate with the same index is treated as the
        /// current layer whatever its name.
        /// </summary>
        private bool IsCurrentLayer(LayerDescriptor candidate)
        {
            return candidate.Index == _layerIndex;
        }

        /// <summary>
        /// As a record struct, two paging states are equal when page index, total count and
        /// next-page flag all match.
        /// </summary>
        private readonly record struct AttributePagingState(
            int PageIndex,
            long TotalFeatureCount,
            bool HasNextPage);

        private sealed partial record AttributeDataReadResult(
            DataTable Table,
            bool Truncated,
            (string Name, string Alias)[] Fields,
            string[] NumericFieldNames,
            FieldMetadata[] FieldMetadata,
            AttributePagingState? Paging);
    }
}
