/*
 * Drives the symbology dialog's editing form. It runs renderer analysis in the background, turns
 * the result into the working renderer, and builds the label-plus-control rows the editor is made
 * from. Each row factory gets a grid from FormRow, puts its control in column 1, and reports edits
 * through a callback, sometimes followed by an optional after action. Analysis results replace
 * _working.Renderer and are cached per renderer kind in _rendererCache before BuildEditor rebuilds
 * the form. Apply and LoadWorkingDocument both validate before the working document is published
 * or replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    /// <summary>
    /// Runs the analysis service for one renderer kind and, on success, installs the returned
    /// renderer and rebuilds the editor. Only the latest call's token source is kept, so starting a
    /// new analysis signals the earlier one to stop. When requireSuccess is true, Apply and OK are
    /// disabled before the analysis starts.
    /// </summary>
    private async Task RunAnalysisAsync(
        SymbologyRendererKind kind,
        IReadOnlyList<string> fields,
        int classCount,
        bool requireSuccess = false)
    {
        // With no analysis service the call returns at once, leaving the status text and buttons
        // as they were.
        if (_analysisService == null) return;
        // The previous source is cancelled before it is disposed, and a fresh source is then
        // created for this request.
        _analysisCancellation?.Cancel();
        _analysisCancellation?.Dispose();
        _analysisCancellation = new CancellationTokenSource();
        _status.Text = "正在分析…";
        if (requireSuccess)
        {
            _apply.IsEnabled = false;
            _ok.IsEnabled = false;
        }
        try
        {
            // The request carries the current working renderer alongside the kind, geometry, field
            // list and class count.
            var request = new SymbologyAnalysisRequest(
                kind,
                _context.Geometry,
                fields,
                classCount,
                _working.Renderer);
            var result = await _analysisService.AnalyzeAsync(request, _analysisCancellation.Token);
            // A result that ends after the user switched renderer belongs to the renderer left.
            if (KindOf(_working.Renderer) != kind) { _status.Text = string.Empty; return; }
            _status.Text = result.Status;
            // A failed result or a missing renderer changes only the status text; the working
            // renderer, cache and editor stay untouched.
            if (!result.Succeeded || result.Renderer == null) return;
            // Unique-value results with more than 100 items need the user's confirmation: 101
            // items prompts, 100 does not. Declining discards the whole result before any
            // distribution is stored.
            if (kind == SymbologyRendererKind.UniqueValue &&
                result.Renderer is UniqueValueRendererDefinition uniqueDefinition &&
                uniqueDefinition.Items.Count > 100 &&
                !ConfirmLargeUniqueValueSet(uniqueDefinition.Items.Count))
            {
                _status.Text = "已取消";
                return;
            }
            // Distributions are keyed by field name, so a new analysis of the same field
            // overwrites the earlier one.
            if (result.Distributions != null)
                foreach (var distribution in result.Distributions)
                    _fieldDistributions[distribution.FieldName] = distribution;
            // The working renderer and the cache are set before BuildEditor so that the rebuilt
            // form reads the new renderer.
            _working.Renderer = result.Renderer;
            _rendererCache[kind] = result.Renderer;
            BuildEditor();
            // For unclassed colour, the status is replaced by a count of valid values: the first
            // distribution's bins are summed, so bins 3, 5 and 2 report 10.
            if (kind == SymbologyRendererKind.UnclassedColor && result.Distributions is { Count: > 0 } distributions)
                _status.Text = $"数据范围 · {distributions[0].Bins.Sum():N0} 个有效值";
        }
        catch (OperationCanceledException) { _status.Text = string.Empty; }
        catch (Exception ex)
        {
            // An unclassed-colour InvalidDataException whose message contains the no-valid-values
            // text gets its own status; any other error gets the generic failure status. Both
            // cases show the exception message, but cancellation is caught first and shows no box.
            _status.Text = kind == SymbologyRendererKind.UnclassedColor && ex is InvalidDataException &&
                ex.Message.Contains("无有效数值", StringComparison.Ordinal)
                ? "无有效数值"
                : "分析失败";
            System.Windows.MessageBox.Show(this, ex.Message, "分析失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Offers the fields returned by EligibleFields, filtered by numericOnly. With allowNone, an
    /// entry with an empty name is placed first, so choosing it reports an empty string, and a null
    /// selection matches that entry.
    /// </summary>
    private FrameworkElement FieldRow(string title, string selected, bool numericOnly, bool allowNone, Action<string> changed)
    {
        var fields = EligibleFields(_context.Fields, numericOnly)
            .Select(field => new FieldChoice(field.Name, FieldDisplay(field))).ToList();
        if (allowNone) fields.Insert(0, new FieldChoice(string.Empty, "无"));
        return ChoiceRow(title, fields, selected ?? string.Empty, value => changed(value),
            item => item.Display,
            item => item.Name);
    }

    /// <summary>
    /// Lists the five classification methods in a fixed order with their display labels.
    /// </summary>
    private FrameworkElement MethodRow(string title, ClassificationMethod selected, Action<ClassificationMethod> changed) =>
        EnumChoiceRow(title, new Dictionary<ClassificationMethod, string>
        {
            [ClassificationMethod.NaturalBreaks] = "自然断点",
            [ClassificationMethod.Quantile] = "分位数",
            [ClassificationMethod.EqualInterval] = "等间隔",
            [ClassificationMethod.StandardDeviation] = "标准差",
            [ClassificationMethod.Manual] = "手动"
        }, selected, changed);

    /// <summary>
    /// Uses each enum member's name as its display text, in Enum.GetValues order.
    /// </summary>
    private FrameworkElement EnumRow<T>(string title, T selected, Action<T> changed) where T : struct, Enum =>
        EnumChoiceRow(title,
            Enum.GetValues<T>().ToDictionary(value => value, value => value.ToString()),
            selected,
            changed);

    /// <summary>
    /// The initial selection is found with default equality; if no option matches, the combo starts
    /// with nothing selected. After each change the callback runs and then RefreshSchemeAndPreview.
    /// </summary>
    private FrameworkElement EnumChoiceRow<T>(string title, IReadOnlyDictionary<T, string> values, T selected, Action<T> changed)
    {
        var grid = FormRow(title); var choices = values.Select(pair => new EnumOption<T>(pair.Key, pair.Value)).ToArray();
        // SelectedItem is set in the initializer before the handler is attached, so building the
        // row never fires the callback.
        var combo = new ComboBox { Style = DialogComboBoxStyle(), ItemsSource = choices, SelectedItem = choices.FirstOrDefault(option => EqualityComparer<T>.Default.Equals(option.Value, selected)) };
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is EnumOption<T> option) { changed(option.Value); RefreshSchemeAndPreview(); } };
        Grid.SetColumn(combo, 1); grid.Children.Add(combo); return grid;
    }

    /// <summary>
    /// Returns a new array on every call, with the operators in a fixed display order.
    /// </summary>
    private static IReadOnlyList<EnumOption<DictionaryOperator>> DictionaryOperatorOptions() => new[]
    {
        new EnumOption<DictionaryOperator>(DictionaryOperator.Equals, "等于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.NotEquals, "不等于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.GreaterThan, "大于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.GreaterThanOrEqual, "大于等于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.LessThan, "小于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.LessThanOrEqual, "小于等于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.IsNull, "为空"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.IsNotNull, "不为空"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.In, "属于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.NotIn, "不属于"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.StartsWith, "开头是"),
        new EnumOption<DictionaryOperator>(DictionaryOperator.Contains, "包含")
    };

    /// <summary>
    /// The selection matches on the value key, ignoring case. The callback receives that key, not
    /// the displayed text.
    /// </summary>
    private FrameworkElement ChoiceRow<T>(string title, IReadOnlyList<T> values, string selected, Action<string> changed, Func<T, string> display, Func<T, string> value)
    {
        var grid = FormRow(title);
        var combo = new ComboBox
        {
            Style = DialogComboBoxStyle(),
            ItemsSource = values,
            SelectedItem = values.FirstOrDefault(item =>
                string.Equals(value(item), selected, StringComparison.OrdinalIgnoreCase))
        };
        // The handler is attached after the initial selection, so only later changes report back.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is T item) changed(value(item)); };
        Grid.SetColumn(combo, 1); grid.Children.Add(combo); return grid;
    }

    private FrameworkElement ChoiceRow(string title, IReadOnlyList<string> values, string selected, Action<string> changed)
    {
        var grid = FormRow(title);
        // The selection here is the string itself, and the callback receives it unchanged.
        var combo = new ComboBox { Style = DialogComboBoxStyle(), ItemsSource = values, SelectedItem = selected };
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string value) changed(value); };
        Grid.SetColumn(combo, 1); grid.Children.Add(combo); return grid;
    }

    /// <summary>
    /// Commits the text only when the box loses focus, passing it on as typed without any check.
    /// </summary>
    private FrameworkElement TextRow(string title, string value, Action<string> changed)
    {
        var grid = FormRow(title);
        var box = new TextBox { Style = DialogTextBoxStyle(), Text = value };
        box.LostFocus += (_, _) => changed(box.Text);
        Grid.SetColumn(box, 1); grid.Children.Add(box); return grid;
    }

    /// <summary>
    /// Shows the value with at most three decimals in invariant culture and commits on lost focus.
    /// Text that is not a finite invariant number, such as "1,5", is replaced with the value the
    /// row was built with, and neither callback runs.
    /// </summary>
    private FrameworkElement NumberRow(string title, double value, Action<double> changed, Action? after = null)
    {
        var grid = FormRow(title);
        var box = new TextBox { Style = DialogTextBoxStyle(), Text = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) };
        box.LostFocus += (_, _) =>
        {
            if (double.TryParse(box.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
            {
                changed(number);
                after?.Invoke();
            }
            else box.Text = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        };
        Grid.SetColumn(box, 1); grid.Children.Add(box); return grid;
    }

    /// <summary>
    /// Pairs a slider with a box holding a whole number. Snapping with tick frequency 1 keeps the
    /// slider on integer steps, the box sits in a 74-pixel second column, and a third column is
    /// added only when a suffix is given.
    /// </summary>
    private FrameworkElement SliderNumberRow(string title, double value, double minimum, double maximum,
        Action<double> changed, Action? after = null, string suffix = "")
    {
        var grid = FormRow(title);
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
        if (!string.IsNullOrEmpty(suffix))
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            Value = Math.Clamp(value, minimum, maximum),
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var box = new TextBox
        {
            Style = DialogTextBoxStyle(),
            Text = Math.Round(slider.Value).ToString(CultureInfo.InvariantCulture),
            TextAlignment = TextAlignment.Right
        };
        // The syncing flag is raised only while the slider handler writes the box text, which
        // stops that handler from re-entering during the write.
        bool syncing = false;
        slider.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            syncing = true;
            var rounded = Math.Round(slider.Value);
            box.Text = rounded.ToString(CultureInfo.InvariantCulture);
            syncing = false;
            changed(rounded);
            after?.Invoke();
        };
        box.LostFocus += (_, _) =>
        {
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
                double.IsFinite(number))
            {
                // Typed values are rounded and then clamped. With a range of 0 to 100, typing
                // 150.6 becomes 151 and then 100, and the slider moves to match.
                var bounded = Math.Clamp(Math.Round(number), minimum, maximum);
                slider.Value = bounded;
                changed(bounded);
                after?.Invoke();
            }
            else box.Text = Math.Clamp(Math.Round(slider.Value), minimum, maximum)
                .ToString(CultureInfo.InvariantCulture);
        };
        box.KeyDown += (_, args) => { if (args.Key == System.Windows.Input.Key.Enter) box.Focus(); };
        panel.Children.Add(slider);
        Grid.SetColumn(box, 1);
        panel.Children.Add(box);
        if (!string.IsNullOrEmpty(suffix))
        {
            var label = new TextBlock
            {
                Text = suffix,
                Foreground = Theme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(label, 2);
            panel.Children.Add(label);
        }
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        return grid;
    }

    /// <summary>
    /// Shows a swatch and the normalized hex code on a button that opens the colour dialog, seeded
    /// with the displayed hex. Cancelling the dialog changes nothing; accepting it updates the
    /// swatch, the label, the callback and the after action together.
    /// </summary>
    private FrameworkElement ColorRow(string title, string value, Action<string> changed, Action? after = null)
    {
        var grid = FormRow(title);
        var swatch = new Border { Width = 28, Height = 22, CornerRadius = new CornerRadius(4), Background = Brush(value), BorderBrush = Theme.Divider, BorderThickness = new Thickness(1) };
        var hex = new TextBlock { Text = SymbolDefinition.NormalizeHex(value), Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(swatch); content.Children.Add(hex);
        var button = new Button { Content = content, Style = DialogColorButtonStyle(), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left };
        button.Click += (_, _) =>
        {
            var editor = new SymbologyColorDialog(hex.Text) { Owner = this };
            if (editor.ShowDialog() != true) return;
            hex.Text = editor.SelectedHex;
            swatch.Background = Brush(editor.SelectedHex);
            changed(editor.SelectedHex);
            after?.Invoke();
        };
        Grid.SetColumn(button, 1); grid.Children.Add(button); return grid;
    }

    /// <summary>
    /// The title becomes the checkbox content, so the form's label column stays empty.
    /// </summary>
    private FrameworkElement CheckRow(string title, bool value, Action<bool> changed, Action? after = null)
    {
        var grid = FormRow(string.Empty);
        // IsChecked is set before the handlers are attached, so the initial state is not reported.
        var check = new System.Windows.Controls.CheckBox { Content = title, IsChecked = value, Style = UiKit.CheckBoxStyle() };
        check.Checked += (_, _) => { changed(true); after?.Invoke(); };
        check.Unchecked += (_, _) => { changed(false); after?.Invoke(); };
        Grid.SetColumn(check, 1); grid.Children.Add(check); return grid;
    }

    /// <summary>
    /// Gathers the symbols a renderer shows in its preview, in display order. Unique-value and
    /// dictionary renderers append their fallback symbol only when it is not null, and unrecognised
    /// renderer types yield no symbols.
    /// </summary>
    private static IEnumerable<SymbolDefinition> PreviewSymbols(PrestyleRendererDefinition renderer) => renderer switch
    {
        SingleSymbolRendererDefinition single => [single.Symbol],
        UniqueValueRendererDefinition unique => unique.Items.Select(item => item.Symbol)
            .Concat(unique.OtherSymbol == null ? Array.Empty<SymbolDefinition>() : [unique.OtherSymbol]),
        ClassifiedRendererDefinition classified => classified.Classes.Select(item => item.Symbol),
        BivariateColorRendererDefinition bivariate => bivariate.Symbols,
        UnclassedColorRendererDefinition unclassed => [unclassed.BaseSymbol],
        ProportionalSymbolRendererDefinition proportional => [proportional.BaseSymbol],
        DictionaryRendererDefinition dictionary => dictionary.Rules.Select(rule => rule.Symbol)
            .Concat(dictionary.DefaultSymbol == null ? Array.Empty<SymbolDefinition>() : [dictionary.DefaultSymbol]),
        _ => Array.Empty<SymbolDefinition>()
    };

    /// <summary>
    /// Finds a symbol's label through the first item whose symbol compares equal with ==. An
    /// unmatched symbol gets a fallback: the other-values label for unique values, empty text for
    /// classes, the default-symbol label for dictionaries. Every other renderer type gets a generic
    /// symbol label.
    /// </summary>
    private static string PreviewLabel(PrestyleRendererDefinition renderer, SymbolDefinition symbol) => renderer switch
    {
        UniqueValueRendererDefinition unique =>
            unique.Items.FirstOrDefault(item => item.Symbol == symbol)?.Label ?? "其他值",
        ClassifiedRendererDefinition classified =>
            classified.Classes.FirstOrDefault(item => item.Symbol == symbol)?.Label ?? string.Empty,
        DictionaryRendererDefinition dictionary =>
            dictionary.Rules.FirstOrDefault(rule => rule.Symbol == symbol)?.Label ?? "默认符号",
        _ => "符号"
    };

    /// <summary>
    /// ResultApplied is raised only after the document passes validation.
    /// </summary>
    private void Apply()
    {
        if (!ValidateDocument()) return;
        ResultApplied?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Checks the document's own rules and then its compatibility with the layer's geometry and
    /// fields. Incompatibility is thrown as InvalidDataException, carrying its short label plus a
    /// full stop, so a single catch reports both kinds of failure in a warning box.
    /// </summary>
    private bool ValidateDocument()
    {
        try
        {
            _working.Validate();
            var compatibility = SymbologyLibraryCompatibility.Evaluate(
                _working,
                _context.Geometry,
                _context.Fields);
            if (!compatibility.IsCompatible)
                throw new InvalidDataException(compatibility.ShortLabel + "。");
            _status.Text = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            _status.Text = "设置无效";
            System.Windows.MessageBox.Show(this, ex.Message, "符号系统", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Imports a copy of the source document. All checks run before _working is replaced, so a
    /// throw reaches the caller with the dialog's state unchanged.
    /// </summary>
    private void LoadWorkingDocument(PrestyleDocument source)
    {
        var imported = CloneDocument(source);
        imported.Validate();
        // The strict check compares the imported document against the current working document as
        // well as against the layer's geometry and fields.
        var compatibility = SymbologyLibraryCompatibility.EvaluateStrictBasis(
            imported,
            _working,
            _context.Geometry,
            _context.Fields);
        if (!compatibility.IsCompatible)
            throw new InvalidDataException(compatibility.ShortLabel + "。");
        _working = imported;
        // Clearing the cache keeps renderers from the previous document from coming back when the
        // user switches kinds; only the imported kind is seeded.
        _rendererCache.Clear();
        _rendererCache[KindOf(imported.Renderer)] = imported.Renderer;
        _unclassedResetScheme = null;
        var importedKind = KindOf(imported.Renderer);
        // The renderer list keeps the enabled choices plus the imported kind, so an imported
        // renderer still appears even when its kind would otherwise be disabled.
        _rendererBox.ItemsSource = BuildRendererChoices()
            .Where(choice => choice.Enabled || choice.Kind == importedKind).ToArray();
        SelectRenderer(importedKind);
        _status.Text = "已载入";
    }
}
