/*
 * Builds the content of a field statistics view from a FieldStatistics object and formats its
 * figures as display text. GetTypeSummaryRows picks a set of label/value/note rows for the field's
 * kind, and AddKeyValueGrid lays those rows out two per line. The instance methods
 * (AddSectionHeader, AddStatisticRow, AddKeyValueGrid, AddTopValueRows, AddTopValueTable) append
 * straight to the shared _statsPanel, so the order in which they are called is the order shown on
 * screen. The static Create* methods only build and return elements for a caller to place. The
 * Format* helpers turn nullable or zero-total figures into a dash or "0%" instead of failing.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfTextAlignment = System.Windows.TextAlignment;

namespace GdbSchemaParser;

internal sealed partial class AttributeTableWindow : Window
{
    private sealed partial class AttributeStatisticsWindow : Window
    {
        /// <summary>
        /// Returns six rows for each recognised kind and three for any other kind, including Empty.
        /// Each row is shown as a cell with Label and Value on one line and Note beneath it.
        /// BooleanLike and CategoricalText share one layout. Where a note carries a share, it is
        /// the parsed count over NonEmptyCount, so 80 numeric values out of 100 non-empty values
        /// gives "80%".
        /// </summary>
        private static List<(string Label, string Value, string Note)> GetTypeSummaryRows(FieldStatistics stats)
        {
            // The collection expressions in each arm build a new List each call, so callers may
            // change the result without affecting later calls.
            return stats.FieldKind switch
            {
                FieldKind.Numeric =>
                [
                    ("最小值", FormatDecimal(stats.Min), "Min"),
                    ("最大值", FormatDecimal(stats.Max), "Max"),
                    ("平均值", FormatDecimal(stats.Average), "Avg"),
                    ("合计", FormatDecimal(stats.Sum), "Sum"),
                    ("数值数", $"{stats.NumericCount:N0}", $"{FormatPercent(stats.NumericCount, stats.NonEmptyCount)} 可解析"),
                    ("未解析", $"{stats.NumericParseFailureCount:N0}", "非空值")
                ],
                FieldKind.Identifier =>
                [
                    ("唯一率", $"{stats.UniqueRate:0.#}%", "ID 质量"),
                    ("重复值", $"{stats.DuplicateCount:N0}", "非空重复"),
                    ("空值", $"{stats.EmptyCount:N0}", "缺失"),
                    ("范围", FormatRange(stats.Min, stats.Max), "数值 ID"),
                    ("最长长度", $"{stats.MaxTextLength:N0}", "字符"),
                    ("唯一值", $"{stats.UniqueCount:N0}", "去重后")
                ],
                FieldKind.DateTime =>
                [
                    ("最早", FormatDate(stats.EarliestDate), "Start"),
                    ("最晚", FormatDate(stats.LatestDate), "End"),
                    ("跨度", FormatDateSpan(stats.EarliestDate, stats.LatestDate), "Range"),
                    ("日期数", $"{stats.DateCount:N0}", $"{FormatPercent(stats.DateCount, stats.NonEmptyCount)} 可解析"),
                    ("未解析", $"{stats.DateParseFailureCount:N0}", "非空值"),
                    ("唯一值", $"{stats.UniqueCount:N0}", "去重后")
                ],
                FieldKind.BooleanLike or FieldKind.CategoricalText =>
                [
                    ("类别数", $"{stats.UniqueCount:N0}", "唯一值"),
                    ("最高频", FormatTopValue(stats), "Top 1"),
                    ("集中度", FormatTopShare(stats), "Top 1 占比"),
                    ("最长长度", $"{stats.MaxTextLength:N0}", "字符"),
                    ("平均长度", $"{stats.AverageTextLength:0.#}", "字符"),
                    ("空值", $"{stats.EmptyCount:N0}", "缺失")
                ],
                FieldKind.FreeText =>
                [
                    ("唯一率", $"{stats.UniqueRate:0.#}%", "文本离散度"),
                    ("重复值", $"{stats.DuplicateCount:N0}", "非空重复"),
                    ("最长长度", $"{stats.MaxTextLength:N0}", "字符"),
                    ("平均长度", $"{stats.AverageTextLength:0.#}", "字符"),
                    ("空值", $"{stats.EmptyCount:N0}", "缺失"),
                    ("非空值", $"{stats.NonEmptyCount:N0}", "文本")
                ],
                FieldKind.Mixed =>
                [
                    ("数值可解析", $"{stats.NumericCount:N0}", FormatPercent(stats.NumericCount, stats.NonEmptyCount) ?? ""),
                    ("日期可解析", $"{stats.DateCount:N0}", FormatPercent(stats.DateCount, stats.NonEmptyCount) ?? ""),
                    ("未归类", $"{Math.Max(0, stats.NonEmptyCount - Math.Max(stats.NumericCount, stats.DateCount)):N0}", "混合值"),
                    ("最长长度", $"{stats.MaxTextLength:N0}", "字符"),
                    ("唯一率", $"{stats.UniqueRate:0.#}%", "离散度"),
                    ("空值", $"{stats.EmptyCount:N0}", "缺失")
                ],
                _ =>
                [
                    ("非空值", $"{stats.NonEmptyCount:N0}", "当前范围"),
                    ("唯一值", $"{stats.UniqueCount:N0}", "去重后"),
                    ("空值", $"{stats.EmptyCount:N0}", "缺失")
                ]
            };
        }

        /// <summary>
        /// Appends a two-line title block to _statsPanel. The top margin is 0 only while the panel
        /// is still empty, so the first section sits flush at the top and every later one gets 14
        /// px of space above it.
        /// </summary>
        private void AddSectionHeader(string title, string subtitle)
        {
            var panel = new StackPanel { Margin = new Thickness(0, _statsPanel.Children.Count == 0 ? 0 : 14, 0, 8) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.TextPrimary,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            panel.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11,
                Foreground = Theme.TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            });
            _statsPanel.Children.Add(panel);
        }

        /// <summary>
        /// Builds a label over a bold value. The value wraps instead of trimming and repeats its
        /// full text as a tooltip. ClipToBounds keeps long values from drawing outside the cell.
        /// The caption parameter is not placed in the panel.
        /// </summary>
        private static StackPanel CreateCompactMetricCell(string label, string value, string caption)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 14, 10),
                ClipToBounds = true
            };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = Theme.TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                ToolTip = value,
                Margin = new Thickness(0, 2, 0, 0)
            });
            return panel;
        }

        /// <summary>
        /// Returns a "no data" box when there are no top values. Otherwise it returns a header and
        /// at most the first five entries.
        /// </summary>
        private static UIElement CreateDistributionContent(FieldStatistics stats)
        {
            if (stats.TopValues.Count == 0)
            {
                return CreateEmptyState("无数据");
            }

            // The bar scale uses the largest count across all TopValues, not just the five shown,
            // and is at least 1. This Max call is only reached after the empty check above, since
            // Max throws on an empty sequence.
            var maxCount = Math.Max(1, stats.TopValues.Max(item => item.Count));
            var panel = new StackPanel { ClipToBounds = true };
            panel.Children.Add(CreateTopValueHeader());
            foreach (var (value, count) in stats.TopValues.Take(5))
            {
                // Percentages are taken against NonEmptyCount, not against the sum of the listed
                // counts, so the shown rows need not add up to 100%.
                panel.Children.Add(CreateTopValueRow(value, count, maxCount, stats.NonEmptyCount));
            }

            return panel;
        }

        /// <summary>
        /// Builds a bordered, padded box with wrapping secondary-colour text, used in place of
        /// content that has nothing to show.
        /// </summary>
        private static Border CreateEmptyState(string text)
        {
            return new Border
            {
                Background = Theme.Surface,
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    Foreground = Theme.TextSecondary,
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }

        /// <summary>
        /// Maps each FieldKind to its display label. Any value not listed falls through to a
        /// generic field label.
        /// </summary>
        private static string GetFieldKindLabel(FieldKind kind)
        {
            return kind switch
            {
                FieldKind.Numeric => "数值字段",
                FieldKind.Identifier => "ID/编码",
                FieldKind.DateTime => "日期时间",
                FieldKind.BooleanLike => "布尔/二值",
                FieldKind.CategoricalText => "枚举/分类文本",
                FieldKind.FreeText => "文本字段",
                FieldKind.Empty => "空字段",
                FieldKind.Mixed => "混合值",
                _ => "字段"
            };
        }

        /// <summary>
        /// Formats value/total as a percentage with at most one decimal, for example 3 of 8 gives
        /// 37.5% and 2 of 4 gives 50%. A zero total returns "0%" instead of dividing by zero.
        /// </summary>
        private static string? FormatPercent(int value, int total)
        {
            return total == 0 ? "0%" : $"{value * 100.0 / total:0.#}%";
        }

        /// <summary>
        /// Appends one bordered row to _statsPanel, with fixed 96 px label and note columns around
        /// a star-sized value column. The value is a selectable text box so it can be copied, while
        /// the label and note are plain text.
        /// </summary>
        private void AddStatisticRow(string label, string value, string note)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });

            AddStatisticCellText(row, label, 0, Theme.TextSecondary, FontWeights.Normal);
            var valueText = CreateSelectableValue(value, FontWeights.SemiBold, WpfTextAlignment.Left);
            Grid.SetColumn(valueText, 1);
            row.Children.Add(valueText);
            AddStatisticCellText(row, note, 2, Theme.TextTertiary, FontWeights.Normal, WpfTextAlignment.Right);

            // The 1 px bottom border acts as the separator between consecutive rows.
            _statsPanel.Children.Add(new Border
            {
                BorderBrush = Theme.GridLine,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 7, 0, 7),
                Child = row
            });
        }

        /// <summary>
        /// Returns a dash unless both ends are present, so a field with only a minimum still shows
        /// a dash.
        /// </summary>
        private static string FormatRange(decimal? min, decimal? max)
        {
            return min is null || max is null ? "—" : $"{FormatDecimal(min)} - {FormatDecimal(max)}";
        }

        /// <summary>
        /// Values at exactly midnight show the date only. Any other time shows hours and minutes,
        /// so seconds are never shown.
        /// </summary>
        private static string FormatDate(DateTime? value)
        {
            return value is null
                ? "—"
                : value.Value.TimeOfDay == TimeSpan.Zero
                    ? value.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture)
                    : value.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Reports the span in the largest unit that reaches 1, with one optional decimal. For
        /// example, 08:00 to 09:30 on the same day gives 1.5 hours, and 36 hours gives 1.5 days.
        /// </summary>
        private static string FormatDateSpan(DateTime? start, DateTime? end)
        {
            if (start is null || end is null)
            {
                return "—";
            }

            var span = end.Value - start.Value;
            if (span.TotalDays >= 1)
            {
                return $"{span.TotalDays:0.#} 天";
            }

            if (span.TotalHours >= 1)
            {
                return $"{span.TotalHours:0.#} 小时";
            }

            if (span.TotalMinutes >= 1)
            {
                return $"{span.TotalMinutes:0.#} 分钟";
            }

            // Reached for spans under a minute and also for any negative span. Math.Max turns a
            // negative span into "0 秒".
            return $"{Math.Max(0, span.TotalSeconds):0.#} 秒";
        }

        /// <summary>
        /// Treats TopValues[0] as the top value. A blank or whitespace-only value is shown as the
        /// placeholder text so the cell is never visually empty.
        /// </summary>
        private static string FormatTopValue(FieldStatistics stats)
        {
            return stats.TopValues.Count == 0
                ? "—"
                : string.IsNullOrWhiteSpace(stats.TopValues[0].Value) ? "（空文本）" : stats.TopValues[0].Value;
        }

        /// <summary>
        /// Divides the first entry's count by NonEmptyCount, for example 45 of 60 gives 75%. It
        /// returns "0%" when there are no entries or no non-empty values.
        /// </summary>
        private static string FormatTopShare(FieldStatistics stats)
        {
            return stats.TopValues.Count == 0 || stats.NonEmptyCount == 0
                ? "0%"
                : $"{stats.TopValues[0].Count * 100.0 / stats.NonEmptyCount:0.#}%";
        }

        /// <summary>
        /// Appends a header grid and then one bordered row per entry in TopValues, with no limit on
        /// the count. Columns are a star-sized value column and two fixed 76 px columns.
        /// </summary>
        private void AddTopValueRows(FieldStatistics stats)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            AddStatisticCellText(grid, "值", 0, Theme.TextSecondary, FontWeights.Normal);
            AddStatisticCellText(grid, "次数", 1, Theme.TextSecondary, FontWeights.Normal, WpfTextAlignment.Right);
            AddStatisticCellText(grid, "占比", 2, Theme.TextSecondary, FontWeights.Normal, WpfTextAlignment.Right);
            _statsPanel.Children.Add(grid);

            foreach (var (value, count) in stats.TopValues)
            {
                // Guards against a zero denominator, so a field with no non-empty values shows 0%
                // instead of NaN or infinity.
                var percent = stats.NonEmptyCount == 0 ? 0 : count * 100.0 / stats.NonEmptyCount;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });

                // Blank values are replaced by the placeholder so the row still has visible text.
                // The count and percent cells are selectable text boxes like the value.
                var valueText = CreateSelectableValue(string.IsNullOrWhiteSpace(value) ? "（空文本）" : value, FontWeights.Normal, WpfTextAlignment.Left);
                Grid.SetColumn(valueText, 0);
                row.Children.Add(valueText);
                var countText = CreateSelectableValue($"{count:N0}", FontWeights.SemiBold, WpfTextAlignment.Right);
                Grid.SetColumn(countText, 1);
                row.Children.Add(countText);
                var percentText = CreateSelectableValue($"{percent:0.#}%", FontWeights.Normal, WpfTextAlignment.Right, Theme.TextSecondary);
                Grid.SetColumn(percentText, 2);
                row.Children.Add(percentText);

                _statsPanel.Children.Add(new Border
                {
                    BorderBrush = Theme.GridLine,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 7, 0, 7),
                    Child = row
                });
            }
        }

        /// <summary>
        /// Adds a trimmed, vertically centred text cell to the given column of an existing grid.
        /// Column 0 gets a 12 px right gap, and later columns get an 8 px left gap that separates
        /// them from the previous column.
        /// </summary>
        private static void AddStatisticCellText(
            Grid grid,
            string text,
            int column,
            Brush foreground,
            FontWeight weight,
            WpfTextAlignment alignment = WpfTextAlignment.Left)
        {
            var cell = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = foreground,
                FontWeight = weight,
                TextAlignment = alignment,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = column == 0 ? new Thickness(0, 0, 12, 0) : new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Uses a read-only, borderless, transparent TextBox so the value looks like a label but
        /// can still be selected and copied. Left-aligned values get no margin, and others get an 8
        /// px left gap. The horizontal scrollbar is hidden and the vertical one disabled, so long
        /// text scrolls inside the box without showing bars. A null foreground falls back to the
        /// primary text brush.
        /// </summary>
        private static TextBox CreateSelectableValue(string value, FontWeight weight, WpfTextAlignment alignment, Brush? foreground = null)
        {
            return new TextBox
            {
                Text = value,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = foreground ?? Theme.TextPrimary,
                FontSize = 12,
                FontWeight = weight,
                TextAlignment = alignment,
                Padding = new Thickness(0),
                Margin = alignment == WpfTextAlignment.Left ? new Thickness(0) : new Thickness(8, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MinHeight = 20
            };
        }

        /// <summary>
        /// Lays items out two per row, filling left then right. For example, 5 items give
        /// Ceiling(5/2.0) = 3 rows, and item index 3 lands in row 1, column 1. With an odd count,
        /// the last row has only a left cell.
        /// </summary>
        private void AddKeyValueGrid(IReadOnlyList<(string Label, string Value, string Note)> items)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The row definitions must exist before cells are assigned rows. Otherwise every cell
            // would stack in a single row.
            var rowCount = (int)Math.Ceiling(items.Count / 2.0);
            for (var i = 0; i < rowCount; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                var cell = CreateKeyValueCell(item.Label, item.Value, item.Note);
                Grid.SetRow(cell, index / 2);
                Grid.SetColumn(cell, index % 2);
                grid.Children.Add(cell);
            }

            _statsPanel.Children.Add(grid);
        }

        /// <summary>
        /// Builds a 2×2 grid with the label in a fixed 78 px first column. The value sits beside
        /// the label in row 0, and the caption sits under the value in row 1. The label column is
        /// empty in row 1.
        /// </summary>
        private static Grid CreateKeyValueCell(string label, string value, string caption)
        {
            var cell = new Grid { Margin = new Thickness(0, 0, 22, 10) };
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = Theme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(labelText, 0);
            Grid.SetColumn(labelText, 0);
            cell.Children.Add(labelText);

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.TextPrimary,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(valueText, 0);
            Grid.SetColumn(valueText, 1);
            cell.Children.Add(valueText);

            var captionText = new TextBlock
            {
                Text = caption,
                FontSize = 11,
                Foreground = Theme.TextTertiary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(captionText, 1);
            Grid.SetColumn(captionText, 1);
            cell.Children.Add(captionText);

            return cell;
        }

        /// <summary>
        /// Appends a header and a bar row for every entry in TopValues, with no cap. Max throws on
        /// an empty sequence, so TopValues must hold at least one entry before this is called.
        /// </summary>
        private void AddTopValueTable(FieldStatistics stats)
        {
            var maxCount = Math.Max(1, stats.TopValues.Max(item => item.Count));
            var table = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            table.Children.Add(CreateTopValueHeader());

            foreach (var (value, count) in stats.TopValues)
            {
                table.Children.Add(CreateTopValueRow(value, count, maxCount, stats.NonEmptyCount));
            }

            _statsPanel.Children.Add(table);
        }

        /// <summary>
        /// Builds the header from the same column layout as each row, so the header aligns with the
        /// data beneath it.
        /// </summary>
        private static Grid CreateTopValueHeader()
        {
            var header = CreateTopValueGrid();
            header.Margin = new Thickness(0, 0, 0, 2);
            AddTopValueText(header, "值", 0, Theme.TextSecondary, FontWeights.Normal);
            AddTopValueText(header, "次数", 1, Theme.TextSecondary, FontWeights.Normal, WpfTextAlignment.Right);
            AddTopValueText(header, "占比", 2, Theme.TextSecondary, FontWeights.Normal, WpfTextAlignment.Right);
            return header;
        }

        /// <summary>
        /// Returns a block with the value, count and percentage of nonEmptyCount, followed by a 3
        /// px bar scaled to count/maxCount. For example, count 50 with maxCount 200 gives a ratio
        /// of 0.25.
        /// </summary>
        private static Border CreateTopValueRow(string value, int count, int maxCount, int nonEmptyCount)
        {
            var percent = nonEmptyCount == 0 ? 0 : count * 100.0 / nonEmptyCount;
            // The 0.03 floor keeps very small counts visible as a sliver. For example, 2 of 200
            // would be 0.01 and is raised to 0.03.
            var barRatio = Math.Max(0.03, count / (double)Math.Max(1, maxCount));
            var row = new StackPanel();

            var grid = CreateTopValueGrid();
            AddTopValueText(grid, string.IsNullOrWhiteSpace(value) ? "（空文本）" : value, 0, Theme.TextPrimary, FontWeights.Normal);
            AddTopValueText(grid, $"{count:N0}", 1, Theme.TextPrimary, FontWeights.SemiBold, WpfTextAlignment.Right);
            AddTopValueText(grid, $"{percent:0.#}%", 2, Theme.TextSecondary, FontWeights.Normal, WpfTextAlignment.Right);
            row.Children.Add(grid);

            var bar = new Grid { Height = 3, Margin = new Thickness(0, 4, 0, 0), Background = Theme.SurfaceMuted };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barRatio, GridUnitType.Star) });
            // The remainder weight never drops below 0.01. When count equals maxCount the ratio is
            // 1, so the fill takes 1/(1+0.01), about 99% of the width.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, 1 - barRatio), GridUnitType.Star) });
            var fill = new Border { Background = Theme.Accent, CornerRadius = new CornerRadius(2) };
            Grid.SetColumn(fill, 0);
            bar.Children.Add(fill);
            row.Children.Add(bar);

            return new Border
            {
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 5, 0, 5),
                Child = row
            };
        }

        /// <summary>
        /// Builds the shared three-column layout: a star-sized value column and two fixed 72 px
        /// columns for count and share, used by both the header and the rows.
        /// </summary>
        private static Grid CreateTopValueGrid()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            return grid;
        }
    }
}
