/*
 * Builds the editor and legend for four renderer kinds: unique values over up to three fields,
 * classified ranges, two-field bivariate matrices and unclassed color ramps. Each Build method
 * fills the configuration panel with rows whose callbacks change the renderer definition directly,
 * then adds a legend whose editable rows write back into the same items. Structural changes such
 * as swapping, adding or removing a field rebuild the whole editor with BuildEditor and then start
 * automatic analysis for that kind. Class counts the user asks for live in _requestedClassCounts
 * per kind, so they survive rebuilds until analysis produces new classes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : System.Windows.Window
{
    private void BuildUnique(
        System.Windows.Controls.Panel configuration,
        System.Windows.Controls.Panel legend,
        UniqueValueRendererDefinition renderer)
    {
        // The separator is reset to a comma on every build, so legend values are always joined and
        // split on commas, and RemoveUniqueField's automatic-label check assumes the same comma.
        renderer.FieldSeparator = ",";
        Section(configuration, "字段");
        // At most three fields are shown, which matches the limit of three that
        // NextUniqueFieldName enforces.
        for (int i = 0; i < Math.Min(3, renderer.Fields.Count); i++)
        {
            // A C# for loop shares one variable across iterations, so each closure needs its own
            // copy or every row would act on the final index.
            int fieldIndex = i;
            FrameworkElement fieldRow = FieldRow($"字段 {i + 1}", renderer.Fields[i].Name, false, false, name =>
            {
                renderer.Fields[fieldIndex] = FieldReference(name, false);
                BuildEditor();
                StartAutomaticAnalysis(SymbologyRendererKind.UniqueValue);
            });
            // The first field gets no remove button, and RemoveUniqueField also refuses index 0,
            // so a unique renderer always keeps at least one field.
            if (i > 0)
            {
                Grid row = new()
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(),
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
                };
                row.Children.Add(fieldRow);
                Button remove = LayerToolButton("\uE74D", "移除字段");
                remove.Margin = new Thickness(6, 0, 0, 8);
                remove.Click += (_, _) =>
                {
                    // When the index is rejected, nothing is rebuilt and no analysis starts.
                    if (!RemoveUniqueField(renderer, fieldIndex)) return;
                    BuildEditor();
                    StartAutomaticAnalysis(SymbologyRendererKind.UniqueValue);
                };
                Grid.SetColumn(remove, 1);
                row.Children.Add(remove);
                configuration.Children.Add(row);
            }
            else
            {
                configuration.Children.Add(fieldRow);
            }
        }

        var addField = Button("添加字段", (_, _) =>
        {
            if (!AddUniqueField(renderer)) return;
            BuildEditor();
            StartAutomaticAnalysis(SymbologyRendererKind.UniqueValue);
        });
        // The button is disabled when three fields are already chosen or when every field of the
        // layer is already in use.
        addField.IsEnabled = !(renderer.Fields.Count >= 3 || NextUniqueFieldName(renderer) is null);
        addField.Margin = new Thickness(124, 0, 0, 8);
        configuration.Children.Add(addField);
        // Turning the option on always creates a new default symbol for the geometry, so edits to
        // an earlier other-value symbol are lost after turning it off and on again.
        configuration.Children.Add(CheckRow("其他值", renderer.OtherSymbol is not null, value => renderer.OtherSymbol = value ? SymbolDefinition.CreateDefault(_context.Geometry) : null, BuildEditor));

        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
        actions.Children.Add(AnalysisButton("添加全部值", SymbologyRendererKind.UniqueValue, () => renderer.Fields.Select(x => x.Name).ToArray(), () => renderer.Items.Count));
        actions.Children.Add(Button("添加值", (_, _) =>
        {
            // Every new item has one value slot per field and at least one slot even with no
            // fields, which is the same width the legend parser pads to.
            int count = Math.Max(1, renderer.Fields.Count);
            renderer.Items.Add(new UniqueValueItem
            {
                Values = Enumerable.Repeat((string?)null, count).ToList(),
                Label = "新值",
                Symbol = SymbolDefinition.CreateDefault(_context.Geometry)
            });
            BuildEditor();
        }, 8));
        configuration.Children.Add(actions);

        List<LegendClassRow> rows = renderer.Items
            .Select(item => new LegendClassRow(
                item.Symbol,
                string.Join(renderer.FieldSeparator, item.Values.Select(value => value ?? string.Empty)),
                item.Label,
                text =>
                {
                    // Example with two fields: the text "A" becomes ["A", null], and "A,B,C"
                    // becomes ["A", "B"]. A value that itself contains a comma is split as well.
                    item.Values = text
                        .Split(renderer.FieldSeparator, StringSplitOptions.None)
                        .Cast<string?>()
                        .Take(Math.Max(1, renderer.Fields.Count))
                        .ToList();
                    while (item.Values.Count < Math.Max(1, renderer.Fields.Count)) item.Values.Add(null);
                },
                text => item.Label = text))
            .ToList();
        if (renderer.OtherSymbol is not null)
        {
            // The other-value row is passed no value or label callbacks.
            rows.Add(new LegendClassRow(renderer.OtherSymbol, "其他值", "其他值", null, null));
        }
        legend.Children.Add(BuildLegendGrid(rows, ShowSymbolDetail));
    }


    /// <summary>
    /// Returns the first layer field, in _context.Fields order, whose name differs
    /// case-insensitively from every chosen field. It returns null at three fields or when none is
    /// left.
    /// </summary>
    private string? NextUniqueFieldName(UniqueValueRendererDefinition renderer)
        => renderer.Fields.Count >= 3
           ? null
           : _context.Fields.Select(field => field.Name)
               .FirstOrDefault(name => renderer.Fields.All(field => !string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)));

    private bool AddUniqueField(UniqueValueRendererDefinition renderer)
    {
        string? name = NextUniqueFieldName(renderer);
        if (string.IsNullOrWhiteSpace(name)) return false;
        renderer.Fields.Add(FieldReference(name, false));
        // Every item is padded with nulls or trimmed to the new field count, so value slot i stays
        // aligned with field i.
        foreach (UniqueValueItem item in renderer.Items)
        {
            while (item.Values.Count < renderer.Fields.Count) item.Values.Add(null);
            if (item.Values.Count > renderer.Fields.Count)
                item.Values.RemoveRange(renderer.Fields.Count, item.Values.Count - renderer.Fields.Count);
        }
        return true;
    }

    private static bool RemoveUniqueField(UniqueValueRendererDefinition renderer, int index)
    {
        // Rejects removal of the first field, removal when only one field exists, and any index
        // that is out of range.
        if (renderer.Fields.Count <= 1 || index <= 0 || index >= renderer.Fields.Count) return false;
        renderer.FieldSeparator = ",";
        renderer.Fields.RemoveAt(index);
        HashSet<string> keys = new(StringComparer.Ordinal);
        for (int i = 0; i < renderer.Items.Count; i++)
        {
            UniqueValueItem item = renderer.Items[i];
            // The label is captured before the value is removed. If it equals the joined values,
            // it was automatic and is regenerated in the same form. Example: values ["A","B"] with
            // label "A,B", removing index 1, gives ["A"] with label "A"; the analysis form
            // "A, B" (nulls as <NULL>) becomes "A". A custom label is left alone.
            string automaticLabel = string.Join(",", item.Values.Select(value => value ?? string.Empty));
            string analysisLabel = string.Join(", ", item.Values.Select(value => value ?? "<NULL>"));
            if (index < item.Values.Count) item.Values.RemoveAt(index);
            while (item.Values.Count > renderer.Fields.Count) item.Values.RemoveAt(item.Values.Count - 1);
            while (item.Values.Count < renderer.Fields.Count) item.Values.Add(null);
            if (string.Equals(item.Label, automaticLabel, StringComparison.Ordinal))
                item.Label = string.Join(",", item.Values.Select(value => value ?? string.Empty));
            else if (string.Equals(item.Label, analysisLabel, StringComparison.Ordinal))
                item.Label = string.Join(", ", item.Values.Select(value => value ?? "<NULL>"));
            // Dropping a field can make items collide. For example, ["A","B"] and ["A","C"] both
            // become ["A"], and the first occurrence is kept. The i-- keeps the loop on the item
            // that shifted into the removed position.
            string key = PrestyleClassification.NormalizeUniqueValueKey(item.Values);
            if (!keys.Add(key)) renderer.Items.RemoveAt(i--);
        }
        return true;
    }

    private void BuildClassified(
        System.Windows.Controls.Panel configuration,
        System.Windows.Controls.Panel legend,
        ClassifiedRendererDefinition renderer,
        SymbologyRendererKind kind)
    {
        // Unlike the other field rows, changing the classified field neither rebuilds the editor
        // nor starts analysis.
        configuration.Children.Add(FieldRow("字段", renderer.Field.Name, true, false, name => renderer.Field = FieldReference(name, true)));
        configuration.Children.Add(MethodRow("分类方法", renderer.Method, value => renderer.Method = value));
        // The shown count is the stored request for this kind, or else the current class count
        // clamped to 2–64. For example, 0 classes shows 2 and 100 classes shows 64.
        int classes = _requestedClassCounts.GetValueOrDefault(kind, Math.Clamp(renderer.Classes.Count, 2, 64));
        // Input is rounded and clamped, so 7.6 becomes 8 and 1 becomes 2. Only the request is
        // stored, and renderer.Classes stays unchanged until analysis runs.
        configuration.Children.Add(NumberRow("类别数", classes, value => _requestedClassCounts[kind] = Math.Clamp((int)Math.Round(value), 2, 64)));
        var analysisButton = AnalysisButton("生成分级", kind, () => [renderer.Field.Name], () => _requestedClassCounts.GetValueOrDefault(kind, Math.Clamp(renderer.Classes.Count, 2, 64)));
        configuration.Children.Add(analysisButton);
        // Bounds are shown with six significant digits, so 0.1234567 appears as 0.123457, and
        // committing that text stores the rounded value.
        var rows = renderer.Classes.Select(item => new LegendClassRow(item.Symbol,
            $"{item.LowerBound:G6} – {item.UpperBound:G6}",
            item.Label,
            text =>
            {
                // The en dash is the separator, so a leading hyphen-minus on a negative lower
                // bound still parses. An index of 0 or less means the dash is missing or leading.
                // Text that cannot be parsed, or where lower is not less than upper, is silently
                // ignored.
                int split = text.IndexOf('–');
                if (split <= 0) return;
                if (double.TryParse(text[..split].Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var lower)
                    && double.TryParse(text[(split + 1)..].Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var upper)
                    && lower < upper)
                {
                    item.LowerBound = lower;
                    item.UpperBound = upper;
                }
            },
            text => item.Label = text)).ToArray();
        legend.Children.Add(BuildLegendGrid(rows, ShowSymbolDetail));
    }

    private void BuildBivariate(
        System.Windows.Controls.Panel configuration,
        System.Windows.Controls.Panel legend,
        BivariateColorRendererDefinition renderer)
    {
        configuration.Children.Add(FieldRow("横向字段", renderer.XField.Name, true, false, name =>
        {
            renderer.XField = FieldReference(name, true);
            BuildEditor();
            StartAutomaticAnalysis(SymbologyRendererKind.BivariateColor);
        }));
        configuration.Children.Add(MethodRow("横向方法", renderer.XMethod, value =>
        {
            renderer.XMethod = value;
            StartAutomaticAnalysis(SymbologyRendererKind.BivariateColor);
        }));
        configuration.Children.Add(FieldRow("纵向字段", renderer.YField.Name, true, false, name =>
        {
            renderer.YField = FieldReference(name, true);
            BuildEditor();
            StartAutomaticAnalysis(SymbologyRendererKind.BivariateColor);
        }));
        configuration.Children.Add(MethodRow("纵向方法", renderer.YMethod, value =>
        {
            renderer.YMethod = value;
            StartAutomaticAnalysis(SymbologyRendererKind.BivariateColor);
        }));
        // Without a stored request, the matrix size is the break count plus one. For example, two
        // X breaks give "3 × 3".
        int classes = _requestedClassCounts.GetValueOrDefault(SymbologyRendererKind.BivariateColor, renderer.XBreaks.Count + 1);
        configuration.Children.Add(ChoiceRow("矩阵大小", ["2 × 2", "3 × 3", "4 × 4"], $"{classes} × {classes}",
            value =>
            {
                // Only the first character of the choice is read, so "4 × 4" gives 4. The analysis
                // runs at once and its task is discarded.
                if (!int.TryParse(value.AsSpan(0, 1), out var count)) return;
                _requestedClassCounts[SymbologyRendererKind.BivariateColor] = count;
                _ = RunAnalysisAsync(SymbologyRendererKind.BivariateColor, [renderer.XField.Name, renderer.YField.Name], count, true);
            }));
        configuration.Children.Add(AnalysisButton("生成矩阵", SymbologyRendererKind.BivariateColor,
            () => [renderer.XField.Name, renderer.YField.Name],
            () => _requestedClassCounts.GetValueOrDefault(SymbologyRendererKind.BivariateColor, renderer.XBreaks.Count + 1)));
        legend.Children.Add(BuildBivariateLegend(renderer));
    }

    private void BuildUnclassed(
        System.Windows.Controls.Panel configuration,
        System.Windows.Controls.Panel legend,
        UnclassedColorRendererDefinition renderer)
    {
        configuration.Children.Add(FieldRow("字段", renderer.Field.Name, true, false, name =>
        {
            // The cached distribution of the previous field is dropped so a stale range is not
            // reused, and the status text marks the range as pending.
            string previous = renderer.Field.Name;
            renderer.Field = FieldReference(name, true);
            _fieldDistributions.Remove(previous);
            _status.Text = "范围待确认";
            BuildEditor();
            StartAutomaticAnalysis(SymbologyRendererKind.UnclassedColor);
        }));
        configuration.Children.Add(UnclassedRangeRow(renderer));
        ConfigureUnclassedSchemeActions(renderer);
        // The appearance section then edits the renderer's base symbol.
        _appearanceSymbol = renderer.BaseSymbol;
        _appearanceLabel = "基本符号";
        legend.Children.Add(BuildUnclassedLegend(renderer));
    }

    private FrameworkElement UnclassedRangeRow(UnclassedColorRendererDefinition renderer)
    {
        Grid row = FormRow("数值范围");
        Grid fields = new Grid();
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The round-trip format with invariant culture shows the full stored double without group
        // separators that depend on culture.
        TextBox minimum = new TextBox { Style = DialogTextBoxStyle(), Text = renderer.Minimum.ToString("R", CultureInfo.InvariantCulture) };
        TextBox maximum = new TextBox { Style = DialogTextBoxStyle(), Text = renderer.Maximum.ToString("R", CultureInfo.InvariantCulture) };
        _unclassedMinimumBox = minimum;
        _unclassedMaximumBox = maximum;
        fields.Children.Add(minimum);
        TextBlock separator = new TextBlock
        {
            Text = "—",
            Foreground = Theme.TextSecondary,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(separator, 1);
        fields.Children.Add(separator);
        Grid.SetColumn(maximum, 2);
        fields.Children.Add(maximum);
        Button fetch = AnalysisButton("读取范围", SymbologyRendererKind.UnclassedColor,
            () => [renderer.Field.Name],
            () => 0);
        fetch.MinWidth = 78;
        fetch.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(fetch, 3);
        fields.Children.Add(fetch);
        // Each edit in either box reapplies the range from the box text.
        minimum.TextChanged += (_, _) => ApplyUnclassedDistributionFromBoxes(renderer, false);
        maximum.TextChanged += (_, _) => ApplyUnclassedDistributionFromBoxes(renderer, false);
        // Called once at build time so the initial box values are applied before any edit.
        ApplyUnclassedDistributionFromBoxes(renderer, false);
        Grid.SetColumn(fields, 1);
        row.Children.Add(fields);
        return row;
    }

    private void ConfigureUnclassedSchemeActions(UnclassedColorRendererDefinition renderer)
    {
        // The shared host is cleared first so repeated rebuilds do not stack duplicate buttons.
        _schemeActionsHost.Children.Clear();
        _schemeActionsHost.Visibility = Visibility.Visible;
        Button reverse = Button("反转", (_, _) => ReverseUnclassedRamp(renderer));
        reverse.MinWidth = 52;
        reverse.Height = 28;
        Button edit = Button("编辑", (_, _) => EditUnclassedRamp(renderer));
        edit.MinWidth = 52;
        edit.Height = 28;
        edit.Margin = new Thickness(6, 0, 0, 0);
        _schemeActionsHost.Children.Add(reverse);
        _schemeActionsHost.Children.Add(edit);
    }

    private void ReverseUnclassedRamp(UnclassedColorRendererDefinition renderer)
    {
        // Reverses the color list in place and then refreshes the scheme display and preview.
        renderer.Colors.Reverse();
        RefreshSchemeAndPreview();
    }

    private void EditUnclassedRamp(UnclassedColorRendererDefinition renderer)
    {
        // Reset colors come from the stored reset scheme, else the catalog entry with that id,
        // else the current colors.
        IReadOnlyList<string> reset = _unclassedResetScheme?.Colors
            ?? SymbologyColorSchemeCatalog.For(renderer)
                .FirstOrDefault(definition => string.Equals(definition.Id, "pcs.seq.sea.7", StringComparison.Ordinal))
                ?.Colors
            ?? renderer.Colors;
        var dialog = new UnclassedColorRampDialog(
            renderer.Colors,
            PrimaryLayer(renderer.BaseSymbol).OpacityValue(),
            reset)
        {
            Owner = this
        };
        // Cancelling or closing the dialog leaves the colors and opacity unchanged.
        if (dialog.ShowDialog() != true) return;
        // The chosen colors are copied into a new collection, and the chosen opacity is written to
        // the primary layer of the base symbol.
        renderer.Colors = [.. dialog.SelectedColors];
        PrimaryLayer(renderer.BaseSymbol).SetOpacity(dialog.SelectedOpacity);
        RefreshSchemeAndPreview();
    }
}
