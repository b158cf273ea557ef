/*
 * Builds and tears down the styling dialog's right-hand detail pane and the edit buttons in the
 * legend grid that open it. Each Show method fills the pane, then calls
 * SetDetailPaneExpanded(true) to make room for it. HideSymbolDetail remembers the widened width,
 * clears the state and collapses the pane. The Show methods and BuildSymbolTabs set the shared
 * fields _selectedSymbol, _appearanceSymbol and _appearanceLabel, and the preview refreshers read
 * them later. Editors get callbacks that rebuild the overview tab and the preview after a change,
 * so both tabs stay in step with the edited symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    /// <summary>
    /// Returns a cell template that gives each legend row one icon button; the factory is applied
    /// per row, so every row gets its own button whose DataContext is that row.
    /// </summary>
    private static DataTemplate LegendEditTemplate(DataGrid grid, Action<LegendClassRow> edit)
    {
        var template = new DataTemplate(typeof(LegendClassRow));
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, "\uE70F");
        button.SetValue(WidthProperty, 30d);
        button.SetValue(HeightProperty, 26d);
        button.SetValue(FontFamilyProperty, new FontFamily("Segoe Fluent Icons"));
        button.SetValue(FontSizeProperty, 13d);
        button.SetValue(PaddingProperty, new Thickness(0));
        button.SetValue(StyleProperty, DialogButtonStyle());
        button.SetValue(ToolTipService.ToolTipProperty, "编辑");
        button.SetValue(AutomationProperties.NameProperty, "编辑符号");
        button.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        button.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The handler is attached to the factory, so it runs for the button in every generated
        // row; the grid is captured from the call that built the template.
        button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, args) =>
        {
            // Clicks on a button whose DataContext is not a LegendClassRow are ignored, so edit
            // never receives null.
            if (sender is not Button { DataContext: LegendClassRow row }) return;
            // The row is made the grid's selected item before edit runs, so the edit callback sees
            // the clicked row as the current selection.
            grid.SelectedItem = row;
            edit(row);
            // Marking the click handled stops it from bubbling on to the grid and other handlers
            // up the visual tree.
            args.Handled = true;
        }));
        template.VisualTree = button;
        return template;
    }

    /// <summary>
    /// Clears all detail-pane state and collapses it; the close button in DetailHeader calls it.
    /// </summary>
    private void HideSymbolDetail()
    {
        // The width is recorded only while the pane is showing, because only then is Width the
        // expanded width. If a user widened the dialog to 1200 and that is more than
        // ExpandedDialogWidth, 1200 is kept and restored on the next expand.
        if (_preview.Visibility == Visibility.Visible)
            _expandedDialogWidth = Math.Max(ExpandedDialogWidth, Width);
        _editingLegendRow = null;
        _visibleSymbolLayerNames = Array.Empty<string>();
        _overviewOutlineEnabled = null;
        // The smoke hooks for adding, removing, duplicating and moving symbol layers are dropped
        // here, so none of them can act on a symbol that is no longer shown.
        _addSymbolLayerForSmoke = null;
        _removeSelectedSymbolLayerForSmoke = null;
        _duplicateSelectedSymbolLayerForSmoke = null;
        _moveSelectedSymbolLayerForSmoke = null;
        _selectedSymbol = null;
        _detailPreviewImage = null;
        _preview.Child = null;
        _preview.Visibility = Visibility.Collapsed;
        SetDetailPaneExpanded(false);
    }

    /// <summary>
    /// Switches the three-column work grid between editor-plus-detail and editor-only layouts;
    /// grids with fewer than three columns are left as they are.
    /// </summary>
    private void SetDetailPaneExpanded(bool expanded)
    {
        if (_work.ColumnDefinitions.Count < 3) return;
        if (expanded)
        {
            MinWidth = 920;
            // Expanded layout: a fixed 560 left column, a 14 gutter and the detail pane taking the
            // remaining star space.
            _work.ColumnDefinitions[0].Width = new GridLength(560);
            _work.ColumnDefinitions[1].Width = new GridLength(14);
            _work.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            // The window grows to the larger of the default expanded width and the width
            // remembered by HideSymbolDetail, so a user's wider setting survives a close and
            // reopen.
            Width = Math.Max(ExpandedDialogWidth, _expandedDialogWidth);
            return;
        }

        MinWidth = 600;
        // Collapsed layout gives the left column all the star space and zeroes the gutter and
        // detail columns, so the pane takes no room.
        _work.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        _work.ColumnDefinitions[1].Width = new GridLength(0);
        _work.ColumnDefinitions[2].Width = new GridLength(0);
        Width = CollapsedDialogWidth;
    }

    /// <summary>
    /// Builds the pane title row: the title stretches and trims with an ellipsis in the star
    /// column, and the optional close button sits in the auto column.
    /// </summary>
    private Grid DetailHeader(string title, bool canClose = true)
    {
        var header = new Grid { Margin = new Thickness(18, 10, 10, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!canClose) return header;
        var close = new Button
        {
            Content = "×",
            Style = DialogButtonStyle(),
            Width = 28,
            Height = 28,
            MinWidth = 28,
            FontSize = 17,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0)
        };
        close.Click += delegate { HideSymbolDetail(); };
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        return header;
    }

    /// <summary>
    /// Opens the symbol pane for a legend row; a row without a symbol returns at once and leaves
    /// the pane and state untouched.
    /// </summary>
    private void ShowSymbolDetail(LegendClassRow row)
    {
        if (row.Symbol == null) return;
        var symbol = row.Symbol;
        var label = row.Label;
        _editingLegendRow = row;
        _selectedSymbol = symbol;
        _appearanceSymbol = symbol;
        _appearanceLabel = label;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        // A blank or whitespace label falls back to the generic title.
        root.Children.Add(DetailHeader(string.IsNullOrWhiteSpace(label) ? "符号属性" : label));
        var tabs = BuildSymbolTabs(row, symbol, new Thickness(14, 0, 14, 14));
        _detailPreviewImage = null;
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);
        _preview.Child = root;
        _preview.Visibility = Visibility.Visible;
        SetDetailPaneExpanded(true);
        RefreshDetailPreview();
    }

    /// <summary>
    /// Opens the pane for the unclassed renderer's base symbol; there is no legend row, so
    /// _editingLegendRow is cleared.
    /// </summary>
    private void ShowUnclassedSymbolDetail(UnclassedColorRendererDefinition renderer)
    {
        var symbol = renderer.BaseSymbol;
        _editingLegendRow = null;
        _selectedSymbol = symbol;
        _appearanceSymbol = symbol;
        _appearanceLabel = "基本符号";

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(DetailHeader("基本符号"));
        var tabs = DetailTabs();
        tabs.Margin = new Thickness(14, 0, 14, 14);

        var overviewScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(4, 8, 4, 4)
        };
        // Rebuilds the whole overview content in place. The layer editor gets this as a callback,
        // so edits made on the layer tab show up in the overview.
        void RefreshOverview()
        {
            overviewScroll.Content = BuildUnclassedSymbolOverview(renderer);
        }

        RefreshOverview();
        tabs.Items.Add(new TabItem { Header = "总览", Content = overviewScroll });
        tabs.Items.Add(new TabItem
        {
            Header = "图层",
            Content = BuildSymbolEditor(symbol, RefreshSchemeAndPreview, RefreshOverview,
                PrimaryLayer(symbol), () => renderer.Colors)
        });
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);
        _preview.Child = root;
        _preview.Visibility = Visibility.Visible;
        SetDetailPaneExpanded(true);
    }

    /// <summary>
    /// Builds the overview controls for the base symbol; which size or outline row appears depends
    /// on the geometry and on the type of the layer the bindings point to.
    /// </summary>
    private FrameworkElement BuildUnclassedSymbolOverview(UnclassedColorRendererDefinition renderer)
    {
        var symbol = renderer.BaseSymbol;
        var panel = new StackPanel();
        var main = PrimaryLayer(symbol);
        Section(panel, "符号");
        // The slider works in percent while the layer stores 0 to 1. An opacity of 0.35 shows as
        // 35, and moving the slider to 80 stores 0.8.
        panel.Children.Add(SliderNumberRow("主体不透明度", main.OpacityValue() * 100, 0, 100,
            value => main.SetOpacity(value / 100d), RefreshSchemeAndPreview, "%"));
        // The size or width row is shown only when the bound size layer is a shape marker for
        // points or a solid stroke for lines; otherwise no row appears.
        if (symbol.Geometry == SymbolGeometryKind.Point
            && symbol.FindLayer(symbol.Bindings.SizeLayerId) is ShapeMarkerLayerDefinition marker)
            panel.Children.Add(NumberRow("大小", marker.Size, value => marker.Size = value, RefreshSchemeAndPreview));
        else if (symbol.Geometry == SymbolGeometryKind.Line
            && symbol.FindLayer(symbol.Bindings.SizeLayerId) is SolidStrokeLayerDefinition line)
            panel.Children.Add(NumberRow("宽度", line.Width, value => line.Width = value, RefreshSchemeAndPreview));
        else if (symbol.Geometry == SymbolGeometryKind.Polygon)
        {
            var outline = symbol.FindLayer(symbol.Bindings.OutlineLayerId) as SolidStrokeLayerDefinition;
            // The outline panel is disabled when the outline layer is missing, is not a solid
            // stroke, or is turned off. The same flag is kept in _overviewOutlineEnabled.
            var outlinePanel = new StackPanel { IsEnabled = outline?.Enabled == true };
            _overviewOutlineEnabled = outlinePanel.IsEnabled;
            if (outline != null)
            {
                outlinePanel.Children.Add(ColorOpacityRows("轮廓颜色", () => outline.Color, value => outline.Color = value,
                    () => outline.Opacity, value => outline.Opacity = value, RefreshSchemeAndPreview));
                outlinePanel.Children.Add(NumberRow("轮廓宽度", outline.Width, value => outline.Width = value, RefreshSchemeAndPreview));
            }

            // The panel is added even when there is no outline, in which case it stays empty and
            // disabled.
            panel.Children.Add(outlinePanel);
        }
        return panel;
    }

    /// <summary>
    /// Builds the overview and layer tabs for a symbol. It sets the shared appearance fields
    /// itself, so BuildSingle can use it without going through ShowSymbolDetail.
    /// </summary>
    private TabControl BuildSymbolTabs(LegendClassRow row, SymbolDefinition symbol, Thickness margin)
    {
        _selectedSymbol = symbol;
        _appearanceSymbol = symbol;
        _appearanceLabel = row.Label;
        var tabs = DetailTabs();
        tabs.Margin = margin;
        var overviewScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(4, 8, 4, 4)
        };
        void RefreshOverview()
        {
            overviewScroll.Content = BuildStandardSymbolOverview(row, symbol);
        }

        RefreshOverview();
        tabs.Items.Add(new TabItem { Header = "总览", Content = overviewScroll });
        // Unlike the unclassed editor, no primary layer and no visible-name source are passed.
        tabs.Items.Add(new TabItem { Header = "图层", Content = BuildSymbolEditor(symbol, RefreshSchemeAndPreview, RefreshOverview, null, null) });
        return tabs;
    }

    /// <summary>
    /// Renders the selected symbol as a single-symbol document into the preview image; it does
    /// nothing unless both the image and a selected symbol are set.
    /// </summary>
    private void RefreshDetailPreview()
    {
        if (_detailPreviewImage == null || _selectedSymbol == null) return;
        try
        {
            var document = new PrestyleDocument
            {
                Name = _appearanceLabel,
                Geometry = _selectedSymbol.Geometry,
                Renderer = new SingleSymbolRendererDefinition { Symbol = _selectedSymbol.Clone() }
            };
            // Fixed 320 by 260 output at 96 DPI; any rendering exception below clears the image
            // instead of reaching the dialog.
            _detailPreviewImage.Source = _previewRenderer.Render(document, 320, 260, 96d);
        }
        catch
        {
            _detailPreviewImage.Source = null;
        }
    }

    /// <summary>
    /// Opens the pane for one chart series. _selectedSymbol is cleared, so RefreshDetailPreview
    /// does nothing while a chart series is shown.
    /// </summary>
    private void ShowChartDetail(LegendClassRow row, ChartRendererDefinition renderer, int index)
    {
        _editingLegendRow = row;
        _selectedSymbol = null;
        _appearanceLabel = row.Label;
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(DetailHeader(string.IsNullOrWhiteSpace(row.Label) ? "图表系列" : row.Label));
        var tabs = DetailTabs();
        var overview = new StackPanel { Margin = new Thickness(4, 12, 4, 4) };
        // A row without a colour starts the picker at a default blue. Every change writes both the
        // renderer's colour at index and the legend row, so the two stay in step; Colors is padded
        // with the default blue until index exists.
        overview.Children.Add(ColorRow("颜色", row.Color ?? "#2F80ED", value =>
        {
            while (renderer.Colors.Count <= index) renderer.Colors.Add("#2F80ED");
            renderer.Colors[index] = value;
            row.Color = value;
        }, () => RefreshChartPreview(renderer)));
        tabs.Items.Add(new TabItem { Header = "总览", Content = overview });
        // The image is created before the first RefreshChartPreview, which returns early while the
        // field is null.
        _detailPreviewImage = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(18) };
        tabs.Items.Add(new TabItem
        {
            Header = "预览",
            Content = new Border
            {
                Background = Theme.SurfaceSubtle,
                BorderBrush = Theme.Divider,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4, 12, 4, 4),
                Child = _detailPreviewImage
            }
        });
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);
        _preview.Child = root;
        _preview.Visibility = Visibility.Visible;
        SetDetailPaneExpanded(true);
        RefreshChartPreview(renderer);
    }

    private void RefreshChartPreview(ChartRendererDefinition renderer)
    {
        if (_detailPreviewImage == null) return;
        try
        {
            // Unlike the symbol preview, this renders the live renderer object with the context's
            // geometry, so it shows all series as currently edited.
            var document = new PrestyleDocument
            {
                Name = _appearanceLabel,
                Geometry = _context.Geometry,
                Renderer = renderer
            };
            _detailPreviewImage.Source = _previewRenderer.Render(document, 320, 260, 96d);
        }
        catch
        {
            _detailPreviewImage.Source = null;
        }
    }

    /// <summary>
    /// Opens the normal symbol pane, then adds a rules tab in front of its tabs and selects it. If
    /// ShowSymbolDetail builds no tabs, the method stops after it.
    /// </summary>
    private void ShowDictionaryDetail(LegendClassRow row, DictionaryRuleDefinition rule, DictionaryRendererDefinition renderer)
    {
        ShowSymbolDetail(row);
        var tabs = Descendants<TabControl>(_preview).FirstOrDefault();
        if (tabs == null) return;
        var panel = new StackPanel { Margin = new Thickness(4, 12, 4, 4) };
        panel.Children.Add(EnumChoiceRow("匹配方式", new Dictionary<DictionaryMatchMode, string>
        {
            [DictionaryMatchMode.All] = "全部条件",
            [DictionaryMatchMode.Any] = "任一条件"
        }, rule.MatchMode, value => rule.MatchMode = value));
        // A new condition uses the renderer's first field, or FirstFieldName(false) when the
        // renderer has none, with the IsNotNull operator. The whole pane is then rebuilt so the
        // grid shows the new row.
        panel.Children.Add(Button("添加条件", delegate
        {
            rule.Conditions.Add(new DictionaryConditionDefinition
            {
                Field = renderer.Fields.FirstOrDefault()?.Name ?? FirstFieldName(false),
                Operator = DictionaryOperator.IsNotNull
            });
            ShowDictionaryDetail(row, rule, renderer);
        }, 0d));
        var conditions = EditableGrid(rule.Conditions);
        conditions.Columns.Add(TextColumn("字段", "Field", 130d));
        IReadOnlyList<EnumOption<DictionaryOperator>> operators = DictionaryOperatorOptions();
        conditions.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "运算符",
            ItemsSource = operators,
            DisplayMemberPath = nameof(EnumOption<DictionaryOperator>.Text),
            SelectedValuePath = nameof(EnumOption<DictionaryOperator>.Value),
            SelectedValueBinding = new System.Windows.Data.Binding(nameof(DictionaryConditionDefinition.Operator))
        });
        panel.Children.Add(conditions);
        var conditionValue = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(conditionValue);
        // The value editor is rebuilt on each selection change and stays empty when the selection
        // is not a condition.
        conditions.SelectionChanged += delegate
        {
            conditionValue.Children.Clear();
            if (conditions.SelectedItem is not DictionaryConditionDefinition condition) return;
            // Values are edited as comma-joined text, with null entries shown as empty. On input,
            // "a, b ,c" becomes a, b and c; "a,,b" keeps an empty middle entry, because only
            // trimming is requested.
            conditionValue.Children.Add(TextRow("值",
                string.Join(", ", condition.Values.Select(value => value ?? string.Empty)),
                text => condition.Values = text.Split(',', StringSplitOptions.TrimEntries).Cast<string>().ToList()));
        };
        tabs.Items.Insert(0, new TabItem { Header = "规则", Content = panel });
        tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// Places the single-symbol tabs directly in the legend panel instead of the detail pane, using
    /// a made-up legend row labelled with the context's layer name.
    /// </summary>
    private void BuildSingle(Panel configuration, Panel legend, SingleSymbolRendererDefinition renderer)
    {
        _appearanceSymbol = renderer.Symbol;
        _appearanceLabel = "单一符号";
        var legendRow = new LegendClassRow(renderer.Symbol, _context.LayerName, "单一符号",
            null, null, null);
        legend.Children.Add(BuildSymbolTabs(legendRow, renderer.Symbol, new Thickness(0)));
        _inlineSingleSymbolEditorVisible = true;
    }
}
