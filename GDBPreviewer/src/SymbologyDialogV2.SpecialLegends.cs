/*
 * Builds the WPF panels for the special renderer kinds in the symbology dialog: a bivariate colour
 * matrix with two field histograms, an unclassed colour histogram with a base-symbol preview, and
 * the configuration rows and legends for proportional and chart renderers. Each builder writes
 * edits straight back into the renderer definition through setter callbacks, so the definition is
 * changed in place. The bivariate and unclassed builders also set shared dialog state that the
 * rest of the dialog reads after the panel is returned: the tab headers, visibility flags, and the
 * _editFirstSpecialLegendForSmoke and _refreshSpecialLegendVisuals delegates. Colour helpers turn
 * resolved symbol colours into hex strings and gradient brushes for the axis headers.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    /// <summary>
    /// Returns a tab control with one histogram tab per field and a legend tab. The legend tab
    /// holds the axis headers and a clickable colour matrix whose cells open the symbol editor for
    /// that cell.
    /// </summary>
    private FrameworkElement BuildBivariateLegend(BivariateColorRendererDefinition renderer)
    {
        // N breaks split an axis into N + 1 classes, so two X breaks and one Y break give a 3 × 2
        // matrix.
        var columns = renderer.XBreaks.Count + 1;
        var rows = renderer.YBreaks.Count + 1;
        // Only min(symbols, cells) legend rows are built. If there are fewer symbols than cells,
        // the matrix has holes. If there are more, the extra symbols are ignored.
        var cellCount = Math.Min(renderer.Symbols.Count, columns * rows);
        // Symbols are read row-major, with X varying fastest. With 3 columns, index 4 is labelled
        // "2, 2" (1-based column, then row); the value is the cell's tooltip and detail header.
        var legendRows = Enumerable.Range(0, cellCount).Select(index => new LegendClassRow(
            renderer.Symbols[index], $"{index % columns + 1}, {index / columns + 1}", renderer.XField.Name + " × " + renderer.YField.Name)).ToArray();
        _specialLegendTabHeaders = ["字段 1 直方图", "字段 2 直方图", "图例"];
        // Records how many cells were actually built, which can be fewer than columns × rows.
        _bivariateMatrixCellCount = legendRows.Length;
        var graph = DetailTabs();
        graph.Margin = new(0);
        var fieldOneDistribution = DistributionFor(renderer.XField.Name); var fieldTwoDistribution = DistributionFor(renderer.YField.Name);
        var fieldOnePlot = new SymbologyHistogramPlot(
            renderer.XField.Name,
            fieldOneDistribution,
            () => BivariateAxisColors(renderer, true),
            () => renderer.XBreaks,
            () => BivariateRange(renderer.XBreaks),
            false,
            null,
            true);
        var fieldTwoPlot = new SymbologyHistogramPlot(
            renderer.YField.Name,
            fieldTwoDistribution,
            () => BivariateAxisColors(renderer, false),
            () => renderer.YBreaks,
            () => BivariateRange(renderer.YBreaks),
            false,
            null,
            true);
        graph.Items.Add(new TabItem { Header = _specialLegendTabHeaders[0], Content = fieldOnePlot });
        graph.Items.Add(new TabItem { Header = _specialLegendTabHeaders[1], Content = fieldTwoPlot });
        var legend = new StackPanel { Margin = new(14, 12, 14, 14) };
        var fieldOne = BuildBivariateFieldHeader("字段 1", renderer.XField.Name, BivariateAxisColors(renderer, true));
        var fieldTwo = BuildBivariateFieldHeader("字段 2", renderer.YField.Name, BivariateAxisColors(renderer, false));
        legend.Children.Add(fieldOne.Row); legend.Children.Add(fieldTwo.Row);

        var matrixLayout = new Grid { Margin = new(0,12,0,0) };
        matrixLayout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        matrixLayout.ColumnDefinitions.Add(new());
        var matrix = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        for (var column = 0; column < columns; column++) matrix.ColumnDefinitions.Add(new() { Width = new(54) });
        for (var row = 0; row < rows; row++) matrix.RowDefinitions.Add(new() { Height = new(42) });
        var cellButtons = new List<(Button Button, int Index)>();
        var selected = legendRows.FirstOrDefault();
        var overviewHost = new ContentControl { Margin = new(14, 0, 0, 0) };
        _bivariateInlineOverviewVisible = selected != null;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Flips the row order so that Y class 0 is drawn at the bottom. With 3 rows and 3
                // columns, the top grid row (row 0) shows indices 6–8 and the bottom row shows
                // indices 0–2.
                var index = (rows - row - 1) * columns + column;
                // Leaves the grid slot empty when no symbol exists for this index.
                if (index >= legendRows.Length) continue;
                var item = legendRows[index];
                // Cell 0, the lowest class on both axes at bottom-left, gets the accent border and
                // 2 px thickness. This matches the first row that is opened in the detail pane.
                var button = new Button { Background = item.Swatch, BorderBrush = index == 0 ? Theme.Accent : Theme.Divider, BorderThickness = new(index == 0 ? 2 : 1), Margin = new(2), Padding = new(0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = item.Value };
                // OpenSpecialLegendTabs is passed as the structure-changed callback, so editor
                // changes that affect structure go back through it.
                button.Click += (_, _) => ShowBivariateLayerDetail(item, OpenSpecialLegendTabs);
                Grid.SetColumn(button, column); Grid.SetRow(button, row); matrix.Children.Add(button);
                cellButtons.Add((button, index));
            }
        }
        matrixLayout.Children.Add(matrix);
        Grid.SetColumn(overviewHost, 1);
        matrixLayout.Children.Add(overviewHost);
        legend.Children.Add(matrixLayout);
        graph.Items.Add(new TabItem { Header = _specialLegendTabHeaders[2], Content = legend });
        // Opens on the legend tab (index 2) rather than on the histograms.
        graph.SelectedIndex = 2;
        _editFirstSpecialLegendForSmoke = OpenSpecialLegendTabs;
        _refreshSpecialLegendVisuals = RefreshBivariateLegendVisuals;
        // Opens the first cell's editor right away so the detail pane is filled when the dialog
        // first shows it. With no symbols, nothing is shown and the inline overview flag stays
        // false.
        if (selected != null) ShowBivariateLayerDetail(selected, OpenSpecialLegendTabs);
        return graph;

        // After renderer edits, reloads the field names, axis gradients and cell swatches and
        // redraws both histograms.
        void RefreshBivariateLegendVisuals()
        {
            fieldOne.Name.Text = renderer.XField.Name;
            fieldTwo.Name.Text = renderer.YField.Name;
            fieldOne.Swatch.Background = HorizontalGradient(BivariateAxisColors(renderer, true));
            fieldTwo.Swatch.Background = HorizontalGradient(BivariateAxisColors(renderer, false));
            foreach (var (button, index) in cellButtons)
                button.Background = legendRows[index].Swatch;
            fieldOnePlot.InvalidateVisual();
            fieldTwoPlot.InvalidateVisual();
        }
    }

    /// <summary>
    /// Builds a two-column row: a 72 px label and a value that ends in an ellipsis when it is too
    /// long.
    /// </summary>
    private static FrameworkElement BivariateSummaryRow(string title, string value)
    {
        var grid = new Grid { Margin = new(0,0,0,7) };
        grid.ColumnDefinitions.Add(new() { Width = new(72) }); grid.ColumnDefinitions.Add(new());
        grid.Children.Add(Label(title)); var text = new TextBlock { Text = value, Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(text, 1); grid.Children.Add(text); return grid;
    }

    /// <summary>
    /// getColor is called twice, once for the swatch brush and once for the hex text. Both values
    /// are read when the row is built, so the row does not update on its own afterwards.
    /// </summary>
    private static FrameworkElement BivariateColorSummaryRow(string title, Func<string> getColor, Func<double> getOpacity)
    {
        var grid = new Grid { Margin = new(0,0,0,7) };
        grid.ColumnDefinitions.Add(new() { Width = new(72) }); grid.ColumnDefinitions.Add(new() { Width = new(26) }); grid.ColumnDefinitions.Add(new());
        grid.Children.Add(Label(title));
        var swatch = new Border { Width = 20, Height = 14, Background = Brush(getColor(), getOpacity()), BorderBrush = Theme.Border, BorderThickness = new(1), CornerRadius = new(2), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(swatch, 1); grid.Children.Add(swatch);
        var value = new TextBlock { Text = SymbolDefinition.NormalizeHex(getColor()), Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(value, 2); grid.Children.Add(value); return grid;
    }

    /// <summary>
    /// Makes the row the current editing target by setting the shared selection and appearance
    /// fields. It then replaces the preview pane's content with a header and a symbol editor, and
    /// expands the detail pane.
    /// </summary>
    private void ShowBivariateLayerDetail(LegendClassRow row, Action structureChanged)
    {
        // Rows without a symbol cannot be edited, so the pane and the selection state are left
        // unchanged.
        if (row.Symbol is null) return;
        _editingLegendRow = row; _selectedSymbol = row.Symbol; _appearanceSymbol = row.Symbol; _appearanceLabel = row.Label;
        var grid = new Grid(); grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new());
        // A blank or whitespace value falls back to the generic layer caption.
        grid.Children.Add(DetailHeader(string.IsNullOrWhiteSpace(row.Value) ? "图层" : row.Value, false));
        var editor = BuildSymbolEditor(row.Symbol, RefreshSchemeAndPreview, structureChanged);
        editor.Margin = new(14, 0, 14, 14); Grid.SetRow(editor, 1); grid.Children.Add(editor);
        _preview.Child = grid; _preview.Visibility = Visibility.Visible; _bivariateLayerOnlyDetailVisible = true; SetDetailPaneExpanded(true);
    }

    /// <summary>
    /// Builds a header with the field name and a preview of the base symbol, plus a histogram with
    /// no breaks over the renderer's minimum–maximum range.
    /// </summary>
    private FrameworkElement BuildUnclassedLegend(UnclassedColorRendererDefinition renderer)
    {
        _unclassedContinuousLegendVisible = true;
        var panel = new Grid { MinHeight = 330 };
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto }); panel.RowDefinitions.Add(new());
        var rows = new Grid { Margin = new(4,0,4,6) }; rows.ColumnDefinitions.Add(new()); rows.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        rows.Children.Add(new TextBlock { Text = DisplayFieldName(renderer.Field.Name), Foreground = Theme.TextPrimary, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var symbol = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var preview = new Image { Width = 32, Height = 24, Stretch = System.Windows.Media.Stretch.Uniform };
        // Redraws the preview from a copy of renderer.BaseSymbol painted with the ramp colour at
        // the middle of the range. It is run once here and also stored, with the histogram
        // redraw, as the shared refresh delegate.
        Action updatePreview = () =>
        {
            var sample = renderer.BaseSymbol.Clone();
            sample.ApplyPrimaryColor(PrestyleClassification.InterpolateColor(renderer.Colors, 0.5));
            preview.Source = SymbologySystem.CreateLegendBitmap(sample);
        };
        symbol.Children.Add(preview);
        symbol.Children.Add(new TextBlock { Text = "基本符号", Foreground = Theme.TextSecondary, Margin = new(7,0,4,0), VerticalAlignment = VerticalAlignment.Center });
        var edit = EditIcon(() => ShowUnclassedSymbolDetail(renderer));
        symbol.Children.Add(edit); Grid.SetColumn(symbol, 1); rows.Children.Add(symbol); panel.Children.Add(rows);
        var plot = new SymbologyHistogramPlot(renderer.Field.Name, DistributionFor(renderer.Field.Name), () => renderer.Colors, () => Array.Empty<double>(), () => (renderer.Minimum, renderer.Maximum), true,
            () => PrimaryLayer(renderer.BaseSymbol).OpacityValue(), false);
        Grid.SetRow(plot, 1); panel.Children.Add(plot);
        // Run once at build time, because the Image has no source until this call.
        updatePreview();
        _editFirstSpecialLegendForSmoke = () => ShowUnclassedSymbolDetail(renderer);
        _refreshSpecialLegendVisuals = () =>
        {
            updatePreview();
            plot.InvalidateVisual();
        };
        return panel;
    }

    /// <summary>
    /// Matches field names case-insensitively against the context fields. An unknown name is
    /// returned unchanged.
    /// </summary>
    private string DisplayFieldName(string fieldName)
    {
        var field = _context.Fields.FirstOrDefault(candidate => string.Equals(candidate.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        return field is null ? fieldName : FieldDisplay(field);
    }

    /// <summary>
    /// A field with no computed distribution yields the type's default value rather than throwing.
    /// </summary>
    private SymbologyFieldDistribution DistributionFor(string fieldName) => _fieldDistributions.GetValueOrDefault(fieldName);

    /// <summary>
    /// Builds a three-column row (58 px title, 96 px gradient swatch, name). The name TextBlock and
    /// the swatch Border are returned with the row.
    /// </summary>
    private static (FrameworkElement Row, TextBlock Name, Border Swatch) BuildBivariateFieldHeader(string title, string name, IReadOnlyList<string> colors)
    {
        var grid = new Grid { Margin = new(0,0,0,7) };
        grid.ColumnDefinitions.Add(new() { Width = new(58) }); grid.ColumnDefinitions.Add(new() { Width = new(96) }); grid.ColumnDefinitions.Add(new());
        grid.Children.Add(Label(title));
        var swatch = new Border { Height = 16, Background = HorizontalGradient(colors), BorderBrush = Theme.Divider, BorderThickness = new(1), Margin = new(0,0,10,0) };
        Grid.SetColumn(swatch, 1); grid.Children.Add(swatch);
        var text = new TextBlock { Text = name, Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(text, 2); grid.Children.Add(text);
        return (grid, text, swatch);
    }

    /// <summary>
    /// Picks the colour ramp along one axis from the row-major symbol list. Horizontal takes
    /// indices 0..columns−1, which is the bottom row. Vertical takes 0, columns, 2·columns…, which
    /// is the first column. With 3 columns and 3 rows, these are 0, 1, 2 and 0, 3, 6.
    /// </summary>
    private static IReadOnlyList<string> BivariateAxisColors(BivariateColorRendererDefinition renderer, bool horizontal)
    {
        var columns = renderer.XBreaks.Count + 1; var rows = renderer.YBreaks.Count + 1;
        // With no symbols, a fixed two-colour ramp is returned, so the header gradient is never
        // empty.
        if (renderer.Symbols.Count == 0) return ["#E8E8E8", "#3B4994"];
        // Indices past the end of Symbols are dropped, so a short list gives a shorter ramp. With
        // 5 symbols and 3 columns, the vertical ramp is only 0 and 3.
        return horizontal ? Enumerable.Range(0, columns).Where(index => index < renderer.Symbols.Count).Select(index => SymbolColor(renderer.Symbols[index])).ToArray() : Enumerable.Range(0, rows).Select(row => row * columns).Where(index => index < renderer.Symbols.Count).Select(index => SymbolColor(renderer.Symbols[index])).ToArray();
    }
    /// <summary>
    /// Widens the range to cover at least 0–1, using the first and last breaks as the ends. Breaks
    /// [0.3, 2.5] give (0, 2.5), and [−4, 0.5] give (−4, 1). Empty breaks give (0, 1).
    /// </summary>
    private static (double Minimum, double Maximum) BivariateRange(IReadOnlyList<double> breaks)
    {
        return breaks.Count == 0 ? (0.0, 1.0) : (Math.Min(0.0, breaks[0]), Math.Max(1.0, breaks[^1]));
    }
    private static string SymbolColor(SymbolDefinition symbol)
    {
        // Formats the resolved main colour as #RRGGBB. The alpha channel is dropped.
        var color = symbol.Resolve().Main; return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
    /// <summary>
    /// Spreads the colours evenly from left to right at offsets index / (n − 1). Three colours sit
    /// at 0, 0.5 and 1, and a single colour sits at 0.
    /// </summary>
    private static System.Windows.Media.LinearGradientBrush HorizontalGradient(IReadOnlyList<string> colors)
    {
        // An empty list falls back to a fixed two-colour ramp.
        var values = colors.Count == 0 ? new[] { "#EFF6FF", "#174A8B" } : colors.ToArray();
        var brush = new System.Windows.Media.LinearGradientBrush { StartPoint = new(0, .5), EndPoint = new(1, .5) };
        for (var index = 0; index < values.Length; index++) brush.GradientStops.Add(new((System.Windows.Media.Color)ColorConverter.ConvertFromString(SymbolDefinition.NormalizeHex(values[index]))!, values.Length == 1 ? 0 : index / (double)(values.Length - 1)));
        // Freezing makes the brush immutable in WPF, so it can be shared and cannot be changed
        // later.
        brush.Freeze(); return brush;
    }

    /// <summary>
    /// Builds a small icon-font button that runs the given action on each click.
    /// </summary>
    private static Button EditIcon(Action click)
    {
        var button = new Button { Content = "\uE70F", Width = 30, Height = 26, FontFamily = new("Segoe Fluent Icons"), FontSize = 13, Padding = new(0), Style = DialogButtonStyle(), ToolTip = "编辑" };
        // Gives assistive technologies a readable name, because the visible content is only a
        // glyph.
        System.Windows.Automation.AutomationProperties.SetName(button, "编辑符号");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Adds rows that write field, normalization field, value range and size range straight back
    /// into the renderer. It also adds a single legend row for the base symbol.
    /// </summary>
    private void BuildProportional(Panel configuration, Panel legend, ProportionalSymbolRendererDefinition renderer)
    {
        configuration.Children.Add(FieldRow("字段", renderer.Field.Name, true, false, fieldName => renderer.Field = FieldReference(fieldName, true)));
        // A blank selection clears the normalization field to null rather than storing an empty
        // reference.
        configuration.Children.Add(FieldRow("标准化字段", renderer.NormalizationField?.Name, true, true, fieldName => renderer.NormalizationField = string.IsNullOrWhiteSpace(fieldName) ? null : FieldReference(fieldName, true)));
        configuration.Children.Add(NumberRow("最小值", renderer.MinimumValue, value => renderer.MinimumValue = value));
        configuration.Children.Add(NumberRow("最大值", renderer.MaximumValue, value => renderer.MaximumValue = value));
        configuration.Children.Add(NumberRow("最小尺寸", renderer.MinimumSize, value => renderer.MinimumSize = value));
        configuration.Children.Add(NumberRow("最大尺寸", renderer.MaximumSize, value => renderer.MaximumSize = value));
        configuration.Children.Add(AnalysisButton("读取范围", SymbologyRendererKind.ProportionalSymbol, () => [renderer.Field.Name], () => 0));
        _appearanceSymbol = renderer.BaseSymbol; _appearanceLabel = "基本符号";
        // The min–max label is formatted with G6 when the legend is built, so later edits in the
        // number rows do not change it here.
        legend.Children.Add(BuildLegendGrid([new LegendClassRow(renderer.BaseSymbol, $"{renderer.MinimumValue:G6} – {renderer.MaximumValue:G6}", "比例符号", null, null, null)], ShowSymbolDetail));
    }

    /// <summary>
    /// Adds chart type, size and scaling rows, then one field row and one legend row per chart
    /// field, each coloured from the renderer's colour list.
    /// </summary>
    private void BuildChart(Panel configuration, Panel legend, ChartRendererDefinition renderer)
    {
        configuration.Children.Add(EnumChoiceRow("图表类型", new Dictionary<ChartSymbolType, string> { [ChartSymbolType.Pie] = "饼图", [ChartSymbolType.Bar] = "柱状图" }, renderer.ChartType, value => renderer.ChartType = value));
        configuration.Children.Add(NumberRow("固定大小", renderer.Size, value => renderer.Size = value));
        configuration.Children.Add(CheckRow("按总量缩放", renderer.ScaleBySum, value => renderer.ScaleBySum = value));
        configuration.Children.Add(NumberRow("最小尺寸", renderer.MinimumSize, value => renderer.MinimumSize = value));
        configuration.Children.Add(NumberRow("最大尺寸", renderer.MaximumSize, value => renderer.MaximumSize = value));
        Section(configuration, "字段");
        for (var index = 0; index < renderer.Fields.Count; index++)
        {
            // Copies the loop variable because a C# for loop shares one variable across
            // iterations. Without the copy, every setter would write to renderer.Fields[Count]
            // once the loop ended.
            var fieldIndex = index;
            configuration.Children.Add(FieldRow($"字段 {index + 1}", renderer.Fields[index].Name, true, false, fieldName => renderer.Fields[fieldIndex] = FieldReference(fieldName, true)));
        }
        // A field with no matching entry in Colors gets a fixed fallback colour.
        var rows = renderer.Fields.Select((field, index) => new LegendClassRow(null, field.Name, field.Name, null, null, renderer.Colors.ElementAtOrDefault(index) ?? "#2F80ED")).ToArray();
        // The clicked row's position in rows is its field index, because rows are built in field
        // order. A row that is not found is ignored.
        legend.Children.Add(BuildLegendGrid(rows, row => { var index = Array.IndexOf(rows, row); if (index >= 0) ShowChartDetail(row, renderer, index); }));
    }
}
