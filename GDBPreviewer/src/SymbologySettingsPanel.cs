/*
 * Lists the renderer kinds offered for each geometry, and builds a settings panel that holds a
 * working copy of the default and selection symbols for point, line and polygon. The panel lays
 * out a three-by-two grid of preview buttons. Clicking one opens SymbologyDialogV2 on a
 * single-symbol document; an accepted result is written into the working copy and only that
 * preview is redrawn. Previews are rasterised at the image element's own DPI, and the whole set is
 * redrawn whenever the panel's DPI moves away from the value recorded at the last full refresh.
 * The ForSmoke members expose counts, titles and layout and DPI checks.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed record SymbologyRendererCategory(SymbologyRendererKind Kind, string Text)
{
    /// <summary>
    /// Returning Text means anything that formats the record through ToString shows the Chinese
    /// label rather than the record syntax.
    /// </summary>
    public override string ToString()
    {
        return Text;
    }
}

internal static class SymbologyRendererCatalog
{
    /// <summary>
    /// The list order is the display order. Chart and Dictionary have no entry, so they are never
    /// offered, and NameOf and IsSelectable handle them separately.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyRendererCategory> All =
    [
        new(SymbologyRendererKind.SingleSymbol, "单一符号"),
        new(SymbologyRendererKind.UniqueValue, "唯一值"),
        new(SymbologyRendererKind.GraduatedColor, "分级色彩"),
        new(SymbologyRendererKind.BivariateColor, "二元色彩"),
        new(SymbologyRendererKind.UnclassedColor, "未分类色彩"),
        new(SymbologyRendererKind.GraduatedSymbol, "分级符号"),
        new(SymbologyRendererKind.ProportionalSymbol, "比例符号")
    ];

    /// <summary>
    /// Polygons get five entries, with graduated and proportional symbol removed, as a new array.
    /// Every other geometry gets the shared seven-entry list itself.
    /// </summary>
    internal static IReadOnlyList<SymbologyRendererCategory> ForGeometry(SymbolGeometryKind geometry)
    {
        return geometry switch
        {
            SymbolGeometryKind.Polygon => All.Where(category =>
                    category.Kind is not SymbologyRendererKind.GraduatedSymbol and not SymbologyRendererKind.ProportionalSymbol)
                .ToArray(),
            _ => All
        };
    }

    /// <summary>
    /// Any renderer type not listed here throws InvalidDataException, and NameOf and IsSelectable
    /// pass that exception on.
    /// </summary>
    internal static SymbologyRendererKind KindOf(PrestyleRendererDefinition renderer)
    {
        return renderer switch
        {
            SingleSymbolRendererDefinition => SymbologyRendererKind.SingleSymbol,
            UniqueValueRendererDefinition => SymbologyRendererKind.UniqueValue,
            GraduatedColorRendererDefinition => SymbologyRendererKind.GraduatedColor,
            BivariateColorRendererDefinition => SymbologyRendererKind.BivariateColor,
            UnclassedColorRendererDefinition => SymbologyRendererKind.UnclassedColor,
            GraduatedSymbolRendererDefinition => SymbologyRendererKind.GraduatedSymbol,
            ProportionalSymbolRendererDefinition => SymbologyRendererKind.ProportionalSymbol,
            ChartRendererDefinition => SymbologyRendererKind.Chart,
            DictionaryRendererDefinition => SymbologyRendererKind.Dictionary,
            _ => throw new InvalidDataException("不支持的符号系统类型。")
        };
    }

    /// <summary>
    /// For the seven catalogued kinds the catalog text is used; only Chart and Dictionary renderers
    /// fall through to DescribeRenderer.
    /// </summary>
    internal static string NameOf(PrestyleRendererDefinition renderer)
    {
        return All.FirstOrDefault(category => category.Kind == KindOf(renderer))?.Text
            ?? PrestyleLibraryStore.DescribeRenderer(renderer);
    }

    /// <summary>
    /// Returns true for the seven catalogued kinds and false for Chart and Dictionary.
    /// </summary>
    internal static bool IsSelectable(PrestyleRendererDefinition renderer)
    {
        return All.Any(category => category.Kind == KindOf(renderer));
    }
}

internal sealed class SymbologySettingsPanel : StackPanel
{
    internal int SymbolPreviewCountForSmoke => _previews.Count;
    internal int CollapsibleSectionCountForSmoke => _sectionExpanders.Count;
    internal IReadOnlyList<string> SectionTitlesForSmoke => _sectionExpanders
        .Select(section => (section.Header as TextBlock)?.Text ?? string.Empty)
        .ToArray();
    internal bool CollapsibleSectionsLayoutPassedForSmoke => _sectionExpanders.Count == 1
        && _sectionExpanders.All(section => section.IsExpanded && section.Margin.Bottom >= 28d);
    /// <summary>
    /// Callers get _working.Clone() rather than the field itself.
    /// </summary>
    internal SymbologyDefaultsDocument WorkingSnapshot => _working.Clone();
    internal bool SymbolPreviewLayoutPassedForSmoke => _previewButtons.Values.All(button =>
        button.ActualHeight >= 56d
        && button.Content is Image image
        && image.ActualHeight >= 44d);
    internal bool SymbolPreviewDpiContractPassedForSmoke
    {
        get
        {
            var bitmap = _previewRenderer.Render(new PrestyleDocument
            {
                Geometry = SymbolGeometryKind.Point,
                Renderer = new SingleSymbolRendererDefinition { Symbol = _working.Default(SymbolGeometryKind.Point) }
            }.Validate(), 150, 46, 144d);
            // A 150×46 DIP preview at 144 DPI is a scale of 144/96 = 1.5, so the bitmap must come
            // back as 225×69 pixels with 144 stamped on both axes.
            return bitmap.PixelWidth == 225 && bitmap.PixelHeight == 69
                && Math.Abs(bitmap.DpiX - 144d) < 0.01 && Math.Abs(bitmap.DpiY - 144d) < 0.01;
        }
    }
    private readonly PrestylePreviewRenderer _previewRenderer = new();
    /// <summary>
    /// Holds six entries, keyed by (selection, geometry), filled while the UI is built;
    /// RefreshPreviews walks exactly these keys.
    /// </summary>
    private readonly Dictionary<(bool Selection, SymbolGeometryKind Geometry), Image> _previews = new();
    private readonly Dictionary<(bool Selection, SymbolGeometryKind Geometry), Button> _previewButtons = new();
    /// <summary>
    /// Starts as factory defaults until the first Loaded event replaces it with the stored
    /// snapshot. Edits land only here and are read out through WorkingSnapshot.
    /// </summary>
    private SymbologyDefaultsDocument _working = SymbologyDefaults.FactoryDefaults();
    private readonly List<Expander> _sectionExpanders = [];
    /// <summary>
    /// The panel's PixelsPerInchX at the last full refresh, and 0 before the first one.
    /// </summary>
    private double _lastPreviewDpi;
    /// <summary>
    /// Set by Refresh or LoadFactoryDefaults. Once it is true, later Loaded events stop reloading
    /// the snapshot, so a factory reset done before the panel is shown is not overwritten.
    /// </summary>
    private bool _initialized;

    internal SymbologySettingsPanel()
    {
        BuildUi();
        // On the first load the stored snapshot is pulled in; on re-loads, for example after
        // reparenting, previews are redrawn only if the DPI changed.
        Loaded += (_, _) =>
        {
            if (!_initialized) Refresh();
            else RefreshPreviewsWhenDpiChanges();
        };
        // LayoutUpdated fires on every layout pass, so this relies on
        // RefreshPreviewsWhenDpiChanges returning early unless the DPI actually moved.
        LayoutUpdated += (_, _) => RefreshPreviewsWhenDpiChanges();
    }

    /// <summary>
    /// Replaces the working copy, dropping any edits made since the last snapshot, then redraws all
    /// six previews.
    /// </summary>
    internal void Refresh()
    {
        _working = SymbologyDefaults.Snapshot();
        _initialized = true;
        RefreshPreviews();
    }

    /// <summary>
    /// Resets only the working copy in memory; nothing is written back by this method.
    /// </summary>
    internal void LoadFactoryDefaults()
    {
        _working = SymbologyDefaults.FactoryDefaults();
        _initialized = true;
        RefreshPreviews();
    }

    private void BuildUi()
    {
        AddSection("默认与点选符号", BuildSymbolDefaults());
    }

    private void AddSection(string title, UIElement content)
    {
        // 默认/点选符号统一放进折叠区；标题由折叠区头部承担。
        var expander = UiKit.SettingsSection(title, content);
        _sectionExpanders.Add(expander);
        Children.Add(expander);
    }

    private UIElement BuildSymbolDefaults()
    {
        var panel = new StackPanel();
        var grid = new Grid();
        // A fixed 42-unit label column, then two equal star columns for default and selection
        // symbols.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 holds the column headers; rows 1 to 3 hold point, line and polygon.
        for (var index = 0; index < 3; index++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddCell(grid, new TextBlock { Text = "默认符号系统", FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPrimary,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center }, 0, 1);
        AddCell(grid, new TextBlock { Text = "点选符号系统", FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPrimary,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center }, 0, 2);
        AddSymbolRow(grid, 1, "点", SymbolGeometryKind.Point);
        AddSymbolRow(grid, 2, "线", SymbolGeometryKind.Line);
        AddSymbolRow(grid, 3, "面", SymbolGeometryKind.Polygon);
        panel.Children.Add(grid);
        return panel;
    }

    private void AddSymbolRow(Grid grid, int row, string label, SymbolGeometryKind geometry)
    {
        AddCell(grid, new TextBlock { Text = label, Foreground = Theme.TextSecondary, VerticalAlignment = System.Windows.VerticalAlignment.Center }, row, 0);
        AddCell(grid, SymbolButton(false, geometry), row, 1);
        AddCell(grid, SymbolButton(true, geometry), row, 2);
    }

    private Button SymbolButton(bool selection, SymbolGeometryKind geometry)
    {
        // 150×46 matches the DIP size passed to Render, so Uniform stretch shows the bitmap at its
        // native size.
        var image = new Image { Width = 150, Height = 46, Stretch = Stretch.Uniform };
        _previews[(selection, geometry)] = image;
        // Each button gets 6 on the side facing its neighbour, which leaves a 12-unit gap between
        // the two columns. Auto height with MinHeight 56 is what SymbolPreviewLayoutPassedForSmoke
        // checks.
        var button = new Button { Content = image, Style = UiKit.ButtonStyle(), Margin = new Thickness(selection ? 6 : 0, 6, selection ? 0 : 6, 0),
            Padding = new Thickness(8, 4, 8, 4), Height = double.NaN, MinHeight = 56, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center };
        _previewButtons[(selection, geometry)] = button;
        button.Click += (_, _) => EditSymbol(selection, geometry);
        return button;
    }

    private void EditSymbol(bool selection, SymbolGeometryKind geometry)
    {
        // The dialog opens on the symbol currently in the working copy, not on the stored one.
        var symbol = selection ? _working.Selection(geometry) : _working.Default(geometry);
        var title = geometry switch { SymbolGeometryKind.Point => "点", SymbolGeometryKind.Line => "线", _ => "面" };
        var document = new PrestyleDocument
        {
            Name = selection ? $"点选符号 · {title}" : $"默认符号 · {title}",
            Geometry = geometry,
            Renderer = new SingleSymbolRendererDefinition { Symbol = symbol }
        }.Validate();
        // No attribute fields are passed. The owner is the window hosting the panel.
        var window = new SymbologyDialogV2(new SymbologyDialogContext(document.Name, geometry, Array.Empty<FieldDescriptor>(), document), null, null, false)
        {
            Owner = Window.GetWindow(this)
        };
        // Cancelling, or a result whose renderer is not a single symbol, leaves the working copy
        // untouched.
        if (window.ShowDialog() != true || window.Result.Renderer is not SingleSymbolRendererDefinition resolved) return;
        if (selection) _working.SetSelection(geometry, resolved.Symbol);
        else _working.SetDefault(geometry, resolved.Symbol);
        RefreshPreview(selection, geometry);
    }

    private void RefreshPreviews()
    {
        // The panel DPI is recorded before redrawing, so later DPI checks compare against this
        // refresh.
        _lastPreviewDpi = VisualTreeHelper.GetDpi(this).PixelsPerInchX;
        foreach (var key in _previews.Keys) RefreshPreview(key.Selection, key.Geometry);
    }

    private void RefreshPreviewsWhenDpiChanges()
    {
        // 符号预览栅格会固化 BitmapImage.DpiX/DpiY。Loaded 后 Per-Monitor DPI 版本可能换源，
        // 只有 DPI 实际改变时才重画，避免每次布局都重建预览。
        if (!IsLoaded) return;
        if (Math.Abs(VisualTreeHelper.GetDpi(this).PixelsPerInchX - _lastPreviewDpi) < 0.01) return;
        RefreshPreviews();
    }

    private void RefreshPreview(bool selection, SymbolGeometryKind geometry)
    {
        // A key that was never built is skipped without error.
        if (!_previews.TryGetValue((selection, geometry), out var image)) return;
        var symbol = selection ? _working.Selection(geometry) : _working.Default(geometry);
        var document = new PrestyleDocument { Geometry = geometry, Renderer = new SingleSymbolRendererDefinition { Symbol = symbol } }.Validate();
        // 符号系统刚打开的头几帧 Image 可能仍处于测量阶段、还没有 DPI 信息。
        // 对尚未附着到可视树的元素，WPF 会回退到 96 DPI，导致一张 2x 栅格被偷偷放大
        // 成小图里的大点。预览必须始终按真实 pixels-per-DIP 生成一次性不可变 BitmapSource。
        var dpi = VisualTreeHelper.GetDpi(image).PixelsPerInchX;
        image.Source = _previewRenderer.Render(document, 150, 46, dpi);
    }

    private static void AddCell(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
