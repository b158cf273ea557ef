/*
 * Lays out the symbology dialog and rebuilds its editor: the renderer and colour-scheme rows at the
 * top, the library buttons, a three-column work area (editor card, gutter, detail pane) and the
 * footer with status, Apply, OK and Cancel. Selecting a renderer kind swaps in the cached or a new
 * renderer of that kind and rebuilds the editor, which resets the per-renderer state and dispatches
 * to the Build method of the renderer. The colour-scheme list follows the renderer, and every edit
 * goes through RefreshSchemeAndPreview so the scheme selection, legend previews, special legends
 * and the detail preview show the current renderer.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2
{
    private void BuildUi()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(UiKit.DialogHeader(Title, _context.LayerName));

        var top = new StackPanel { Margin = new Thickness(18, 14, 18, 0) };
        Grid rendererRow = FormRow("符号系统");
        _rendererBox.Style = DialogComboBoxStyle();
        _rendererBox.ItemsSource = BuildRendererChoices().Where(choice => choice.Enabled).ToArray();
        _rendererBox.SelectionChanged += (_, _) =>
        {
            if (!_switchingRenderer && _rendererBox.SelectedItem is RendererChoice choice) SelectRenderer(choice.Kind);
        };
        Grid.SetColumn(_rendererBox, 1);
        rendererRow.Children.Add(_rendererBox);
        top.Children.Add(rendererRow);

        Grid schemeRow = FormRow("色彩方案");
        _schemeControlHost.ColumnDefinitions.Add(new ColumnDefinition());
        _schemeControlHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _schemeBox.Style = DialogComboBoxStyle();
        _schemeBox.ItemTemplate = SchemeTemplate();
        _schemeBox.SelectionChanged += (_, _) =>
        {
            if (_switchingScheme || _schemeBox.SelectedItem is not SchemeChoice choice) return;
            SymbologyColorSchemeCatalog.Apply(_working.Renderer, choice.Definition);
            // The ramp editor's reset goes back to the scheme chosen last.
            if (_working.Renderer is UnclassedColorRendererDefinition) _unclassedResetScheme = choice.Definition;
            BuildEditor();
        };
        _schemeControlHost.Children.Add(_schemeBox);
        _schemeActionsHost.Orientation = Orientation.Horizontal;
        _schemeActionsHost.Margin = new Thickness(6, 0, 0, 0);
        _schemeActionsHost.Visibility = Visibility.Collapsed;
        Grid.SetColumn(_schemeActionsHost, 1);
        _schemeControlHost.Children.Add(_schemeActionsHost);
        Grid.SetColumn(_schemeControlHost, 1);
        schemeRow.Children.Add(_schemeControlHost);
        _schemeRow = schemeRow;
        top.Children.Add(schemeRow);
        top.Children.Add(_topFieldsHost);

        // Library edit mode edits a library entry itself, so the library is not offered there.
        if (!_libraryEditMode)
        {
            var library = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(124, 0, 0, 6) };
            library.Children.Add(Button("样式库", (_, _) => OpenLibrary(false)));
            library.Children.Add(Button("快速匹配样式", (_, _) => OpenLibrary(true), 8));
            top.Children.Add(library);
        }

        Grid.SetRow(top, 1);
        root.Children.Add(top);

        _work.Margin = new Thickness(18, 8, 18, 14);
        _work.ColumnDefinitions.Add(new ColumnDefinition());
        _work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        _work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        _editorCard.Background = Theme.Surface;
        _editorCard.BorderBrush = Theme.Divider;
        _editorCard.BorderThickness = new Thickness(1);
        _editorCard.CornerRadius = new CornerRadius(8);
        _editorCard.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(14, 12, 14, 12),
            Content = _editor
        };
        _work.Children.Add(_editorCard);
        _preview.Background = Theme.Surface;
        _preview.BorderBrush = Theme.Divider;
        _preview.BorderThickness = new Thickness(1);
        _preview.CornerRadius = new CornerRadius(8);
        _preview.Visibility = Visibility.Collapsed;
        Grid.SetColumn(_preview, 2);
        _work.Children.Add(_preview);
        Grid.SetRow(_work, 2);
        root.Children.Add(_work);

        Border footer = UiKit.DialogFooter();
        var footerGrid = new Grid();
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _status.Foreground = Theme.TextSecondary;
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        footerGrid.Children.Add(_status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var cancel = new Button { Content = "取消", Style = UiKit.ButtonStyle(), MinWidth = 72 };
        cancel.Click += (_, _) => DialogResult = false;
        _apply.Content = "应用";
        _apply.Style = UiKit.ButtonStyle();
        _apply.MinWidth = 72;
        _apply.Margin = new Thickness(8, 0, 0, 0);
        _apply.Click += (_, _) => Apply();
        _ok.Content = "确定";
        _ok.Style = UiKit.PrimaryButtonStyle();
        _ok.MinWidth = 72;
        _ok.Margin = new Thickness(8, 0, 0, 0);
        _ok.Click += (_, _) =>
        {
            if (ValidateDocument()) DialogResult = true;
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_apply);
        buttons.Children.Add(_ok);
        Grid.SetColumn(buttons, 1);
        footerGrid.Children.Add(buttons);
        footer.Child = footerGrid;
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        Content = root;
    }

    /// <summary>
    /// Opens the style library (or its compatible-only view) for this layer and loads the chosen
    /// style. A style that does not fit leaves the working document as it was.
    /// </summary>
    private void OpenLibrary(bool compatibleOnly)
    {
        try
        {
            var window = new SymbologyLibraryWindow(_context, _working, compatibleOnly) { Owner = this };
            if (window.ShowDialog() != true || window.SelectedDocument is null) return;
            LoadWorkingDocument(window.SelectedDocument);
        }
        catch (InvalidDataException exception)
        {
            _status.Text = "设置无效";
            MessageBox.Show(this, exception.Message, "样式库", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// One choice per kind the catalog offers for the geometry. A kind is enabled when the layer has
    /// the fields it needs: any field for unique values, one numeric field for the graduated,
    /// unclassed and proportional kinds, two for bivariate; single symbol always.
    /// </summary>
    private IEnumerable<RendererChoice> BuildRendererChoices()
    {
        int numeric = NumericFields().Count;
        bool anyField = _context.Fields.Count > 0;
        return SymbologyRendererCatalog.ForGeometry(_context.Geometry)
            .Select(category => new RendererChoice(category.Kind, category.Text, category.Kind switch
            {
                SymbologyRendererKind.SingleSymbol => true,
                SymbologyRendererKind.UniqueValue => anyField,
                SymbologyRendererKind.BivariateColor => numeric >= 2,
                _ => numeric >= 1
            }))
            .ToArray();
    }

    /// <summary>
    /// Each kind keeps its own renderer while the dialog is open, so switching back restores the
    /// earlier edits. A renderer made fresh for unique values, unclassed colour or bivariate colour
    /// starts its analysis at once.
    /// </summary>
    private void SelectRenderer(SymbologyRendererKind kind)
    {
        bool created = false;
        // A running analysis belongs to the renderer being left; its late result must not
        // replace this one.
        _analysisCancellation?.Cancel();
        _switchingRenderer = true;
        try
        {
            _rendererBox.SelectedItem = ((IEnumerable<RendererChoice>)_rendererBox.ItemsSource).FirstOrDefault(choice => choice.Kind == kind);
            if (!_rendererCache.TryGetValue(kind, out PrestyleRendererDefinition? renderer))
            {
                renderer = CreateRenderer(kind);
                _rendererCache[kind] = renderer;
                created = true;
            }

            _working.Renderer = renderer;
        }
        finally
        {
            _switchingRenderer = false;
        }

        HideSymbolDetail();
        BuildEditor();
        if (created && kind is SymbologyRendererKind.UniqueValue or SymbologyRendererKind.UnclassedColor or SymbologyRendererKind.BivariateColor)
            StartAutomaticAnalysis(kind);
    }

    /// <summary>
    /// Clears the editor and every piece of state a renderer's editor sets, then builds the
    /// configuration rows and the legend of the working renderer.
    /// </summary>
    private void BuildEditor()
    {
        _editor.Children.Clear();
        _legendGrid = null;
        _legendEditAction = null;
        _legendClassesVisible = false;
        _inlineSingleSymbolEditorVisible = false;
        _specialLegendTabHeaders = [];
        _bivariateMatrixCellCount = 0;
        _unclassedContinuousLegendVisible = false;
        _unclassedMinimumBox = null;
        _unclassedMaximumBox = null;
        _editFirstSpecialLegendForSmoke = null;
        _refreshSpecialLegendVisuals = null;
        _schemeActionsHost.Children.Clear();
        _schemeActionsHost.Visibility = Visibility.Collapsed;
        _unclassedLegendSectionTitle = string.Empty;
        _unclassedRangeValid = true;

        var configuration = new StackPanel();
        var legend = new StackPanel();
        string legendTitle = "图例";
        switch (_working.Renderer)
        {
            case SingleSymbolRendererDefinition single:
                legendTitle = "符号";
                BuildSingle(configuration, legend, single);
                break;
            case UniqueValueRendererDefinition unique:
                BuildUnique(configuration, legend, unique);
                break;
            case ClassifiedRendererDefinition classified:
                BuildClassified(configuration, legend, classified, KindOf(classified));
                break;
            case BivariateColorRendererDefinition bivariate:
                BuildBivariate(configuration, legend, bivariate);
                break;
            case UnclassedColorRendererDefinition unclassed:
                _unclassedLegendSectionTitle = "数值分布";
                legendTitle = _unclassedLegendSectionTitle;
                BuildUnclassed(configuration, legend, unclassed);
                break;
            case ProportionalSymbolRendererDefinition proportional:
                BuildProportional(configuration, legend, proportional);
                break;
            case ChartRendererDefinition chart:
                BuildChart(configuration, legend, chart);
                break;
            case DictionaryRendererDefinition dictionary:
                BuildDictionary(configuration, legend, dictionary);
                break;
        }

        var content = new StackPanel();
        if (configuration.Children.Count > 0)
        {
            configuration.Margin = new Thickness(0, 0, 0, 8);
            content.Children.Add(configuration);
        }

        Section(content, legendTitle);
        content.Children.Add(legend);
        _editor.Children.Add(content);
        ConfigureColorSchemes();
        // The unclassed range boxes have already set both buttons from their own check.
        if (_working.Renderer is not UnclassedColorRendererDefinition)
        {
            _apply.IsEnabled = true;
            _ok.IsEnabled = true;
        }
    }

    private void RefreshSchemeAndPreview()
    {
        SelectCurrentScheme();
        _legendGrid?.Items.Refresh();
        _refreshSpecialLegendVisuals?.Invoke();
        RefreshDetailPreview();
    }

    /// <summary>
    /// Lists the schemes the catalog offers for the renderer, with the renderer's own colours first
    /// as a custom entry when they match none. Renderers without schemes, such as the single
    /// symbol, hide the row.
    /// </summary>
    private void ConfigureColorSchemes()
    {
        _switchingScheme = true;
        try
        {
            _schemeBox.Items.Clear();
            IReadOnlyList<SymbologyColorSchemeDefinition> schemes = SymbologyColorSchemeCatalog.For(_working.Renderer);
            foreach (SymbologyColorSchemeDefinition scheme in schemes)
                _schemeBox.Items.Add(SchemeChoiceFor(scheme));
            if (_schemeRow is not null)
                _schemeRow.Visibility = schemes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _switchingScheme = false;
        }

        SelectCurrentScheme();
    }

    /// <summary>
    /// Selects the scheme the renderer's colours match. A custom entry is added, or replaced, when
    /// they match none.
    /// </summary>
    private void SelectCurrentScheme()
    {
        if (_schemeBox.Items.Count == 0) return;
        _switchingScheme = true;
        try
        {
            SymbologyColorSchemeDefinition current = SymbologyColorSchemeCatalog.CurrentOrCustom(_working.Renderer);
            foreach (SchemeChoice stale in _schemeBox.Items.OfType<SchemeChoice>()
                         .Where(choice => choice.Definition.Family == SymbologyColorSchemeFamily.Custom).ToArray())
                _schemeBox.Items.Remove(stale);
            SchemeChoice? match = _schemeBox.Items.OfType<SchemeChoice>()
                .FirstOrDefault(choice => string.Equals(choice.Definition.Id, current.Id, StringComparison.Ordinal));
            if (match is null)
            {
                match = SchemeChoiceFor(current);
                _schemeBox.Items.Insert(0, match);
            }

            _schemeBox.SelectedItem = match;
        }
        finally
        {
            _switchingScheme = false;
        }
    }

    private SchemeChoice SchemeChoiceFor(SymbologyColorSchemeDefinition scheme)
        => new(scheme, scheme.Name, HorizontalGradient(SymbologyColorSchemeCatalog.ColorsForPreview(_working.Renderer, scheme)));

    /// <summary>
    /// A gradient bar of the scheme's colours followed by its name.
    /// </summary>
    private static DataTemplate SchemeTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var ramp = new FrameworkElementFactory(typeof(Border));
        ramp.SetValue(WidthProperty, 72d);
        ramp.SetValue(HeightProperty, 14d);
        ramp.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        ramp.SetValue(Border.BorderBrushProperty, Theme.Divider);
        ramp.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        ramp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        ramp.SetBinding(Border.BackgroundProperty, new Binding(nameof(SchemeChoice.Preview)));
        panel.AppendChild(ramp);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(SchemeChoice.Text)));
        panel.AppendChild(text);
        return new DataTemplate(typeof(SchemeChoice)) { VisualTree = panel };
    }

    /// <summary>
    /// A grid of legend rows: symbol preview, value, label and an edit button that opens the row's
    /// detail. Value and label cells are editable only on rows that accept them.
    /// </summary>
    private FrameworkElement BuildLegendGrid(IReadOnlyList<LegendClassRow> rows, Action<LegendClassRow> edit)
    {
        DataGrid grid = EditableGrid(rows);
        var image = new FrameworkElementFactory(typeof(Image));
        image.SetValue(WidthProperty, 32d);
        image.SetValue(HeightProperty, 20d);
        image.SetValue(Image.StretchProperty, Stretch.Uniform);
        image.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        image.SetBinding(Image.SourceProperty, new Binding(nameof(LegendClassRow.Preview)));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "符号",
            CellTemplate = new DataTemplate(typeof(LegendClassRow)) { VisualTree = image },
            Width = 52,
            IsReadOnly = true
        });
        DataGridTextColumn value = TextColumn("值", nameof(LegendClassRow.Value), 170d);
        DataGridTextColumn label = TextColumn("标签", nameof(LegendClassRow.Label), 170d);
        value.IsReadOnly = rows.All(row => !row.CanEditValue);
        label.IsReadOnly = rows.All(row => !row.CanEditLabel);
        grid.Columns.Add(value);
        grid.Columns.Add(label);
        grid.Columns.Add(new DataGridTemplateColumn { Header = string.Empty, CellTemplate = LegendEditTemplate(grid, edit), Width = 44, IsReadOnly = true });
        // Rows such as "其他值" take no value or label; their cells refuse to enter edit mode.
        grid.BeginningEdit += (_, args) =>
        {
            if (args.Row.Item is LegendClassRow row
                && (ReferenceEquals(args.Column, value) && !row.CanEditValue || ReferenceEquals(args.Column, label) && !row.CanEditLabel))
                args.Cancel = true;
        };
        _legendGrid = grid;
        _legendEditAction = edit;
        _legendClassesVisible = true;
        return grid;
    }

    /// <summary>
    /// The overview tab of a legend row's symbol: the row's value and label when they can be
    /// edited, the primary colour and opacity, and the size, width or outline rows that fit the
    /// geometry and the bound layers.
    /// </summary>
    private FrameworkElement BuildStandardSymbolOverview(LegendClassRow row, SymbolDefinition symbol)
    {
        var panel = new StackPanel();
        if (row.CanEditValue || row.CanEditLabel)
        {
            Section(panel, "类别");
            if (row.CanEditValue)
                panel.Children.Add(TextRow("值", row.Value, text =>
                {
                    row.Value = text;
                    _legendGrid?.Items.Refresh();
                }));
            if (row.CanEditLabel)
                panel.Children.Add(TextRow("标签", row.Label, text =>
                {
                    row.Label = text;
                    _legendGrid?.Items.Refresh();
                }));
        }

        Section(panel, "符号");
        SymbolLayerDefinition main = PrimaryLayer(symbol);
        panel.Children.Add(ColorOpacityRows("主体颜色", main.ColorValue, main.SetColor, main.OpacityValue, main.SetOpacity, RefreshSchemeAndPreview));
        if (symbol.Geometry == SymbolGeometryKind.Point
            && symbol.FindLayer(symbol.Bindings.SizeLayerId) is ShapeMarkerLayerDefinition marker)
            panel.Children.Add(NumberRow("大小", marker.Size, value => marker.Size = value, RefreshSchemeAndPreview));
        else if (symbol.Geometry == SymbolGeometryKind.Line
                 && symbol.FindLayer(symbol.Bindings.SizeLayerId) is SolidStrokeLayerDefinition line)
            panel.Children.Add(NumberRow("宽度", line.Width, value => line.Width = value, RefreshSchemeAndPreview));
        else if (symbol.Geometry == SymbolGeometryKind.Polygon)
        {
            var outline = symbol.FindLayer(symbol.Bindings.OutlineLayerId) as SolidStrokeLayerDefinition;
            var outlinePanel = new StackPanel { IsEnabled = outline?.Enabled == true };
            _overviewOutlineEnabled = outlinePanel.IsEnabled;
            if (outline != null)
            {
                outlinePanel.Children.Add(ColorOpacityRows("轮廓颜色", () => outline.Color, value => outline.Color = value,
                    () => outline.Opacity, value => outline.Opacity = value, RefreshSchemeAndPreview));
                outlinePanel.Children.Add(NumberRow("轮廓宽度", outline.Width, value => outline.Width = value, RefreshSchemeAndPreview));
            }

            panel.Children.Add(outlinePanel);
        }

        return panel;
    }

    /// <summary>
    /// Checks the two range boxes (invariant numbers, minimum strictly below maximum). A valid range
    /// is written to the renderer; an invalid one marks both boxes and disables Apply and OK until
    /// it is corrected, while the renderer keeps its last valid range.
    /// </summary>
    private void ApplyUnclassedDistributionFromBoxes(UnclassedColorRendererDefinition renderer, bool manual)
    {
        if (_unclassedMinimumBox is null || _unclassedMaximumBox is null) return;
        bool validMinimum = double.TryParse(_unclassedMinimumBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double minimum) && double.IsFinite(minimum);
        bool validMaximum = double.TryParse(_unclassedMaximumBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double maximum) && double.IsFinite(maximum);
        _unclassedRangeValid = validMinimum && validMaximum && minimum < maximum;
        _unclassedMinimumBox.BorderBrush = _unclassedRangeValid ? Theme.Border : Theme.Danger;
        _unclassedMaximumBox.BorderBrush = _unclassedRangeValid ? Theme.Border : Theme.Danger;
        _apply.IsEnabled = _unclassedRangeValid;
        _ok.IsEnabled = _unclassedRangeValid;
        if (!_unclassedRangeValid) return;
        renderer.Minimum = minimum;
        renderer.Maximum = maximum;
        if (manual) _status.Text = "手动范围";
        _refreshSpecialLegendVisuals?.Invoke();
    }

    /// <summary>
    /// Structure callback of the bivariate cell editor: refreshes the matrix swatches and axis
    /// ramps, and opens the first cell's detail when no detail is showing.
    /// </summary>
    private void OpenSpecialLegendTabs()
    {
        _refreshSpecialLegendVisuals?.Invoke();
        if (IsLegendDetailVisible || _working.Renderer is not BivariateColorRendererDefinition { Symbols.Count: > 0 } bivariate) return;
        ShowBivariateLayerDetail(
            new LegendClassRow(bivariate.Symbols[0], "1, 1", bivariate.XField.Name + " × " + bivariate.YField.Name),
            OpenSpecialLegendTabs);
    }

    /// <summary>
    /// The same default symbol as CreateDefaultSymbol, under the short name CreateRenderer uses.
    /// </summary>
    private SymbolDefinition Symbol(string color) => CreateDefaultSymbol(color);
}
