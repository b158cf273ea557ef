/*
 * Shows every entry in a style library store as a card, scored against a private copy of the
 * layer's current document, and filtered by a renderer-kind category list and a search box.
 * RefreshLibrary reads the store into _allItems, optionally seeding it first. ApplyFilter turns
 * those items into LibraryChoice values through BuildChoices and rebuilds the list, and
 * UpdateSelectionState enables the buttons from the selected card's Tag. Under the single-symbol
 * category, each symbol of a same-geometry unique-value entry is also offered as its own choice.
 * Using a choice sets SelectedDocument to a fresh document and closes with a true DialogResult;
 * save and delete write through the store and then reload.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed partial class SymbologyLibraryWindow : Window
{
    private readonly SymbologyDialogContext _context;
    /// <summary>
    /// Copy made in the constructor, so the caller's document is never changed here; compatibility
    /// scoring, symbol extraction and saving the current style all start from this copy.
    /// </summary>
    private readonly PrestyleDocument _currentDocument;
    /// <summary>
    /// When true, ApplyFilter drops every choice whose CanUse is false, and the window title
    /// changes.
    /// </summary>
    private readonly bool _compatibleOnly;
    private readonly PrestyleLibraryStore _store;
    /// <summary>
    /// When true, every refresh asks SymbologyInitialLibrary.Ensure to fill the store for the layer
    /// geometry before the store is enumerated.
    /// </summary>
    private readonly bool _seedInitialLibrary;
    /// <summary>
    /// One renderer draws every preview and symbol image in the dialog; DeleteClick clears its
    /// cache after removing an entry.
    /// </summary>
    private readonly PrestylePreviewRenderer _previewRenderer = new();
    /// <summary>
    /// Holds SymbologyRendererCategory items; its selection is the kind filter, and changing it
    /// reruns ApplyFilter.
    /// </summary>
    private readonly ListBox _categories = new();
    /// <summary>
    /// Items are FrameworkElement cards whose Tag carries the LibraryChoice; SelectedChoice reads
    /// the choice back from that Tag.
    /// </summary>
    private readonly ListBox _list = new();
    private readonly TextBox _search = new();
    private readonly TextBlock _count = new();
    private readonly TextBlock _state = new();
    /// <summary>
    /// These buttons are fields because UpdateSelectionState toggles them after every selection
    /// change.
    /// </summary>
    private readonly Button _export = ActionButton("导出");
    private readonly Button _edit = ActionButton("编辑");
    private readonly Button _rename = ActionButton("重命名");
    private readonly Button _delete = ActionButton("删除");
    /// <summary>
    /// Starts disabled and is enabled only while the selected choice has CanUse set.
    /// </summary>
    private readonly Button _use = new()
    {
        Content = "使用",
        Style = UiKit.PrimaryButtonStyle(),
        MinWidth = 82d,
        IsEnabled = false
    };
    /// <summary>
    /// Result of the last RefreshLibrary, already filtered and sorted; BuildChoices reads only from
    /// this list.
    /// </summary>
    private IReadOnlyList<LibraryItem> _allItems = Array.Empty<LibraryItem>();
    /// <summary>
    /// Choices shown by the last ApplyFilter, in the same order as the cards in _list.
    /// </summary>
    private IReadOnlyList<LibraryChoice> _visibleChoices = Array.Empty<LibraryChoice>();

    /// <summary>
    /// The store defaults to one rooted at SymbologyPaths.Root. The store is not read here; reading
    /// waits for the Loaded event.
    /// </summary>
    internal SymbologyLibraryWindow(
        SymbologyDialogContext context,
        PrestyleDocument currentDocument,
        bool compatibleOnly,
        PrestyleLibraryStore? store = null,
        bool seedInitialLibrary = true)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // A null document throws before the clone is attempted.
        _currentDocument = CloneDocument(currentDocument ?? throw new ArgumentNullException(nameof(currentDocument)));
        _compatibleOnly = compatibleOnly;
        _store = store ?? new PrestyleLibraryStore(SymbologyPaths.Root);
        _seedInitialLibrary = seedInitialLibrary;
        Title = compatibleOnly ? "快速匹配样式" : "样式库";
        Width = 900d;
        Height = 620d;
        MinWidth = 760d;
        MinHeight = 480d;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Theme.Surface;
        WindowIcon.Apply(this);
        // BuildUi selects an initial category, which already runs ApplyFilter once with an empty
        // _allItems.
        BuildUi();
        Loaded += (_, _) => RefreshLibrary();
    }

    /// <summary>
    /// Stays null until UseSelection or ApplySelectedForSmoke produces a document; callers read it
    /// after a true DialogResult.
    /// </summary>
    internal PrestyleDocument? SelectedDocument { get; private set; }
    /// <summary>
    /// Captions are typed out here apart from the buttons, in toolbar order then footer order, so a
    /// changed caption has to be changed in both places.
    /// </summary>
    internal IReadOnlyList<string> ActionTextsForSmoke => ["导入", "保存当前", "编辑", "重命名", "导出", "删除", "取消", "使用"];
    internal bool CompatibleOnlyForSmoke => _compatibleOnly;
    internal int VisibleItemCountForSmoke => _list.Items.Count;
    /// <summary>
    /// This and the counts below run over _visibleChoices, so they reflect the search text and the
    /// compatibleOnly filter of the last ApplyFilter.
    /// </summary>
    internal int UsableItemCountForSmoke => _visibleChoices.Count(item => item.CanUse);
    internal int VisibleExtractedSymbolCountForSmoke => _visibleChoices.Count(item => item.UsesExtractedSymbol);
    internal IReadOnlyList<string> VisibleTitlesForSmoke => _visibleChoices.Select(item => item.Title).ToArray();
    internal bool SelectedUsesExtractedSymbolForSmoke => SelectedChoice()?.UsesExtractedSymbol == true;

    /// <summary>
    /// Setting SelectedIndex raises SelectionChanged, which runs UpdateSelectionState just as a
    /// click would.
    /// </summary>
    internal bool SelectFirstVisibleForSmoke()
    {
        if (_list.Items.Count == 0)
        {
            return false;
        }

        _list.SelectedIndex = 0;
        return true;
    }

    /// <summary>
    /// Extracted-symbol cards exist only while the single-symbol category is selected, so this
    /// returns false under any other category.
    /// </summary>
    internal bool SelectFirstExtractedForSmoke()
    {
        FrameworkElement? element = _list.Items.OfType<FrameworkElement>().FirstOrDefault(item => item.Tag is LibraryChoice { UsesExtractedSymbol: true });
        if (element == null)
        {
            return false;
        }

        _list.SelectedItem = element;
        return true;
    }

    /// <summary>
    /// Unlike UseSelection this leaves the dialog open. It returns a second copy, so the caller
    /// cannot change SelectedDocument through the result.
    /// </summary>
    internal PrestyleDocument? ApplySelectedForSmoke()
    {
        SelectedDocument = SelectionDocument(SelectedChoice());
        return SelectedDocument == null ? null : CloneDocument(SelectedDocument);
    }

    internal IReadOnlyList<string> CategoryTextsForSmoke =>
        _categories.Items.OfType<SymbologyRendererCategory>().Select(category => category.Text).ToArray();

    internal string SelectedCategoryForSmoke => (_categories.SelectedItem as SymbologyRendererCategory)?.Text ?? string.Empty;

    /// <summary>
    /// Returns false when the catalog for this geometry has no category of that kind. Setting
    /// SelectedItem raises SelectionChanged, which reruns ApplyFilter with no path to keep.
    /// </summary>
    internal bool SelectCategoryForSmoke(SymbologyRendererKind kind)
    {
        SymbologyRendererCategory? category = _categories.Items.OfType<SymbologyRendererCategory>()
            .FirstOrDefault(item => item.Kind == kind);
        if (category == null)
        {
            return false;
        }

        _categories.SelectedItem = category;
        return true;
    }

    internal void RefreshLibraryForSmoke() => RefreshLibrary();

    /// <summary>
    /// Builds four grid rows: header, toolbar with search and actions, body with categories and
    /// cards, and footer with Cancel and Use.
    /// </summary>
    private void BuildUi()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(UiKit.DialogHeader(Title));

        var tools = new Grid { Margin = new Thickness(18d, 14d, 18d, 10d) };
        tools.ColumnDefinitions.Add(new ColumnDefinition());
        tools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _search.Style = UiKit.TextBoxStyle();
        _search.MinWidth = 220d;
        _search.MaxWidth = 340d;
        _search.HorizontalAlignment = HorizontalAlignment.Left;
        _search.ToolTip = "搜索";
        // Every keystroke rebuilds the whole card list.
        _search.TextChanged += (_, _) => ApplyFilter();
        tools.Children.Add(_search);

        var actionsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Button import = ActionButton("导入");
        Button save = ActionButton("保存当前");
        import.Click += ImportClick;
        save.Click += SaveCurrentClick;
        _edit.Click += EditClick;
        _rename.Click += RenameClick;
        _export.Click += ExportClick;
        _delete.Click += DeleteClick;
        actionsPanel.Children.Add(import);
        actionsPanel.Children.Add(save);
        actionsPanel.Children.Add(_edit);
        actionsPanel.Children.Add(_rename);
        actionsPanel.Children.Add(_export);
        actionsPanel.Children.Add(_delete);
        Grid.SetColumn(actionsPanel, 1);
        tools.Children.Add(actionsPanel);
        Grid.SetRow(tools, 1);
        root.Children.Add(tools);

        var body = new Grid { Margin = new Thickness(18d, 0d, 18d, 14d) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142d) });
        body.ColumnDefinitions.Add(new ColumnDefinition());

        var categoryHost = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(8d),
            Padding = new Thickness(6d)
        };
        _categories.BorderThickness = new Thickness(0d);
        _categories.Background = Theme.Surface;
        // Only categories that the catalog offers for the layer's geometry appear.
        _categories.ItemsSource = SymbologyRendererCatalog.ForGeometry(_context.Geometry);
        _categories.ItemContainerStyle = CategoryItemStyle();
        _categories.SelectionChanged += (_, _) => ApplyFilter();
        categoryHost.Child = _categories;
        body.Children.Add(categoryHost);

        var content = new Grid { Margin = new Thickness(12d, 0d, 0d, 0d) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        var countLine = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(2d, 0d, 0d, 8d)
        };
        _count.Foreground = Theme.TextSecondary;
        _state.Foreground = Theme.TextSecondary;
        _state.Margin = new Thickness(16d, 0d, 0d, 0d);
        countLine.Children.Add(_count);
        countLine.Children.Add(_state);
        content.Children.Add(countLine);
        _list.BorderBrush = Theme.Divider;
        _list.BorderThickness = new Thickness(1d);
        _list.Background = Theme.Surface;
        _list.Padding = new Thickness(8d);
        _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Virtualization with recycling needs CanContentScroll set to true, as done two lines
        // below.
        _list.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
        _list.SetValue(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);
        _list.SetValue(ScrollViewer.CanContentScrollProperty, true);
        _list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        _list.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        _list.ItemContainerStyle = LibraryItemContainerStyle();
        _list.SelectionChanged += (_, _) => UpdateSelectionState();
        // Double-click goes through the same path as the Use button, so it does nothing on a card
        // that cannot be used.
        _list.MouseDoubleClick += (_, _) => UseSelection();
        Grid.SetRow(_list, 1);
        content.Children.Add(_list);
        Grid.SetColumn(content, 1);
        body.Children.Add(content);
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        Border footer = UiKit.DialogFooter();
        var footerGrid = new Grid();
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rightButtons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Button cancel = ActionButton("取消");
        // Setting DialogResult on a dialog shown modally closes it.
        cancel.Click += (_, _) => DialogResult = false;
        _use.Margin = new Thickness(8d, 0d, 0d, 0d);
        _use.Click += (_, _) => UseSelection();
        rightButtons.Children.Add(cancel);
        rightButtons.Children.Add(_use);
        Grid.SetColumn(rightButtons, 1);
        footerGrid.Children.Add(rightButtons);
        footer.Child = footerGrid;
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        Content = root;

        // The initial category matches the current renderer's kind, else the first category. First
        // throws if the catalog returns no categories for the geometry.
        SymbologyRendererKind currentKind = SymbologyRendererCatalog.KindOf(_currentDocument.Renderer);
        _categories.SelectedItem = _categories.Items.OfType<SymbologyRendererCategory>()
            .FirstOrDefault(category => category.Kind == currentKind)
            ?? _categories.Items.OfType<SymbologyRendererCategory>().First();
    }

    /// <summary>
    /// selectedPath names an entry to keep selected after the reload; completionState replaces the
    /// status text that would otherwise be computed.
    /// </summary>
    private void RefreshLibrary(string? selectedPath = null, string? completionState = null)
    {
        try
        {
            _state.Text = "正在读取";
            if (_seedInitialLibrary)
            {
                SymbologyInitialLibrary.Ensure(_store, _context.Geometry);
            }

            IReadOnlyList<PrestyleLibraryEntry> entries = _store.Enumerate();
            // Entries that are not ready are kept so they can still be selected and deleted. Ready
            // entries survive only with a document whose renderer the catalog still marks
            // selectable (&& binds tighter than ||). The sort puts usable entries first, then
            // ready but unusable ones, then unreadable ones, each group by name ignoring case.
            // Example: usable "b", incompatible "A", unreadable "c" sort as b, A, c.
            _allItems = entries
                .Select(CreateItem)
                .Where(item => !item.Entry.IsReady || item.Entry.Document != null
                    && SymbologyRendererCatalog.IsSelectable(item.Entry.Document.Renderer))
                .OrderBy(item => item.CanUse ? 0 : item.Entry.IsReady ? 1 : 2)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A null selectedPath matches no entry, so nothing is preselected.
            LibraryItem? selected = _allItems.FirstOrDefault(item => string.Equals(item.Entry.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
            if (selected?.Entry.Document != null)
            {
                // Switching to the saved entry's category reruns ApplyFilter without a path. The
                // call below then rebuilds once more, this time selecting that entry.
                SelectCategoryForSmoke(SymbologyRendererCatalog.KindOf(selected.Entry.Document.Renderer));
            }

            ApplyFilter(selectedPath);
            // The count covers all enumerated entries, not only those that passed the filter.
            // Example: two unreadable entries give the count text ending in 2; with none, the
            // status is empty.
            _state.Text = completionState ?? new Func<string>(() =>
            {
                int unreadable = entries.Count(entry => !entry.IsReady);
                return unreadable > 0 ? $"无法读取 {unreadable}" : string.Empty;
            })();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only store and format errors land here. They leave an empty list and an error
            // status, while other exceptions propagate out of the refresh.
            _allItems = Array.Empty<LibraryItem>();
            ApplyFilter();
            _state.Text = "无法读取";
        }
    }

    /// <summary>
    /// Entries that are not ready get no compatibility result and no preview, so their CanUse is
    /// always false.
    /// </summary>
    private LibraryItem CreateItem(PrestyleLibraryEntry entry)
    {
        if (!entry.IsReady || entry.Document == null)
        {
            return new LibraryItem(entry, null, null);
        }

        // Strict compatibility is judged against the current document, the layer geometry and the
        // layer fields.
        SymbologyLibraryCompatibilityResult? compatibility = SymbologyLibraryCompatibility.EvaluateStrictBasis(
            entry.Document,
            _currentDocument,
            _context.Geometry,
            _context.Fields);
        BitmapSource? preview = null;
        try
        {
            // The 180 by 104 preview is drawn at a fixed 96 DPI. A format error leaves the preview
            // null, so the card shows no image instead of the whole refresh failing.
            preview = _previewRenderer.Render(entry.Document, 180, 104, 96d);
        }
        catch (InvalidDataException)
        {
        }

        return new LibraryItem(entry, compatibility, preview);
    }

    /// <summary>
    /// When no category is selected, the kind falls back to the current renderer's kind.
    /// </summary>
    private void ApplyFilter(string? selectedPath = null)
    {
        string query = _search.Text.Trim();
        SymbologyRendererKind selectedKind = (_categories.SelectedItem as SymbologyRendererCategory)?.Kind
            ?? SymbologyRendererCatalog.KindOf(_currentDocument.Renderer);
        SymbologyRendererKind currentKind = SymbologyRendererCatalog.KindOf(_currentDocument.Renderer);
        // The trimmed query matches title, entry name or summary, ignoring case; an empty query
        // keeps every choice. Example: "road" matches an entry named "Roads".
        LibraryChoice[] choices = BuildChoices(selectedKind, currentKind)
            .Where(choice => !_compatibleOnly || choice.CanUse)
            .Where(choice => query.Length == 0
                || choice.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || choice.Item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || choice.Item.Summary.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        _visibleChoices = choices;
        // Single-symbol tiles and bivariate cards wrap into rows; every other kind stacks
        // full-width cards.
        SetListLayout(selectedKind == SymbologyRendererKind.SingleSymbol || selectedKind == SymbologyRendererKind.BivariateColor);
        // The list is rebuilt from scratch, so the old selection is gone. It is restored by path,
        // else the first card is selected.
        _list.Items.Clear();
        foreach (LibraryChoice choice in choices)
        {
            _list.Items.Add(CreateChoiceCard(choice, selectedKind));
        }

        _count.Text = $"样式 {choices.Length}";
        // Several extracted choices can share one entry path; the first of them is the one
        // selected.
        FrameworkElement? element = _list.Items.OfType<FrameworkElement>()
            .FirstOrDefault(item => item.Tag is LibraryChoice value
                && string.Equals(value.Item.Entry.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
        if (element != null)
        {
            _list.SelectedItem = element;
        }
        else if (choices.Length > 0)
        {
            _list.SelectedIndex = 0;
        }

        // Called directly because an empty list that stays empty raises no SelectionChanged, and
        // the buttons would keep their old state.
        UpdateSelectionState();
    }

    /// <summary>
    /// Runs lazily as an iterator, so it yields results only when ApplyFilter enumerates it.
    /// </summary>
    private IEnumerable<LibraryChoice> BuildChoices(
        SymbologyRendererKind selectedKind,
        SymbologyRendererKind currentKind)
    {
        if (selectedKind == SymbologyRendererKind.SingleSymbol)
        {
            foreach (LibraryItem item in _allItems.Where(item => item.Entry.Document?.Renderer is SingleSymbolRendererDefinition
                || item.Entry.Document == null && currentKind == SymbologyRendererKind.SingleSymbol))
            {
                // Whole single-symbol entries are usable only if their entry is compatible.
                yield return new LibraryChoice(item, null, item.Name, item.CanUse);
            }

            // Extracted symbols are usable only when the current renderer is itself single-symbol,
            // whatever the source entry's compatibility says.
            bool canExtract = currentKind == SymbologyRendererKind.SingleSymbol;
            // Only ready unique-value entries of the layer's own geometry supply symbols.
            foreach (LibraryItem item in _allItems.Where(item => item.Entry.IsReady
                && item.Entry.Geometry == _context.Geometry
                && item.Entry.Document?.Renderer is UniqueValueRendererDefinition))
            {
                var unique = (UniqueValueRendererDefinition)item.Entry.Document!.Renderer;
                foreach (UniqueValueItem value in unique.Items)
                {
                    // The label wins when present; otherwise the values are joined with " · ", and
                    // null values show a placeholder. Example: values A and null with no label
                    // give "A · " followed by that placeholder.
                    string title = string.IsNullOrWhiteSpace(value.Label)
                        ? string.Join(" · ", value.Values.Select(valueItem => valueItem ?? "空值"))
                        : value.Label;
                    yield return new LibraryChoice(item, value.Symbol, title, canExtract);
                }

                // The fallback symbol for unmatched values becomes one more choice with a fixed
                // title.
                if (unique.OtherSymbol != null)
                {
                    yield return new LibraryChoice(item, unique.OtherSymbol, "其他值", canExtract);
                }
            }

            yield break;
        }

        // Entries with a document are matched by renderer kind. Entries without one appear only
        // under the current renderer's kind, which keeps them reachable for deletion.
        foreach (LibraryItem item in _allItems.Where(item => item.Entry.Document != null
            ? SymbologyRendererCatalog.KindOf(item.Entry.Document.Renderer) == selectedKind
            : selectedKind == currentKind))
        {
            yield return new LibraryChoice(item, null, item.Name, item.CanUse);
        }
    }

    /// <summary>
    /// The card shape follows the selected category, not the entry. An unreadable entry listed
    /// under a category gets that category's card with only its title and state.
    /// </summary>
    private FrameworkElement CreateChoiceCard(LibraryChoice choice, SymbologyRendererKind kind) => kind switch
    {
        SymbologyRendererKind.SingleSymbol => CreateSymbolTile(choice),
        SymbologyRendererKind.UniqueValue => CreateUniqueValueGroup(choice),
        SymbologyRendererKind.GraduatedColor or SymbologyRendererKind.GraduatedSymbol => CreateClassifiedGroup(choice),
        SymbologyRendererKind.BivariateColor => CreateBivariateCard(choice),
        SymbologyRendererKind.UnclassedColor => CreateUnclassedCard(choice),
        _ => CreateItemCard(choice)
    };

    /// <summary>
    /// Fallback layout for kinds without their own card: the preview drawn in CreateItem on the
    /// left, and name, state and summary on the right.
    /// </summary>
    private FrameworkElement CreateItemCard(LibraryChoice choice)
    {
        LibraryItem item = choice.Item;
        var border = new Border
        {
            Tag = choice,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            CornerRadius = new CornerRadius(8d),
            Padding = new Thickness(8d)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150d) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new System.Windows.Controls.Image
        {
            Source = item.Preview,
            Width = 140d,
            Height = 72d,
            Stretch = System.Windows.Media.Stretch.Uniform
        });
        var text = new StackPanel { Margin = new Thickness(14d, 8d, 10d, 6d) };
        text.Children.Add(new TextBlock
        {
            Text = item.Name,
            Foreground = Theme.TextPrimary,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The state line appears only for ready entries whose compatibility result has a non-empty
        // short label.
        if (!string.IsNullOrWhiteSpace(item.State))
        {
            text.Children.Add(CreateStateText(choice, TextAlignment.Left));
        }

        text.Children.Add(new TextBlock
        {
            Text = item.Summary,
            Foreground = Theme.TextSecondary,
            Margin = new Thickness(0d, 6d, 0d, 0d)
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// An extracted symbol takes precedence over the entry's own single symbol; with neither, the
    /// tile shows only its title and state.
    /// </summary>
    private FrameworkElement CreateSymbolTile(LibraryChoice choice)
    {
        SymbolDefinition? symbol = choice.ExtractedSymbol
            ?? (choice.Item.Entry.Document?.Renderer as SingleSymbolRendererDefinition)?.Symbol;
        var panel = new StackPanel();
        if (symbol != null)
        {
            panel.Children.Add(SymbolImage(symbol, 106, 46));
        }

        panel.Children.Add(new TextBlock
        {
            Text = choice.Title,
            Foreground = Theme.TextPrimary,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4d, 3d, 4d, 0d)
        });
        if (!string.IsNullOrWhiteSpace(choice.Item.State))
        {
            panel.Children.Add(CreateStateText(choice, TextAlignment.Center));
        }

        var border = new Border
        {
            Tag = choice,
            Width = 122d,
            MinHeight = 78d,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            CornerRadius = new CornerRadius(7d),
            Padding = new Thickness(6d),
            Child = panel
        };
        return border;
    }

    /// <summary>
    /// Draws one cell per category, plus one for the fallback symbol, using the same label rule as
    /// BuildChoices, so the cell labels match the extracted choice titles.
    /// </summary>
    private FrameworkElement CreateUniqueValueGroup(LibraryChoice choice)
    {
        StackPanel panel = GroupPanel(choice);
        if (choice.Item.Entry.Document?.Renderer is UniqueValueRendererDefinition unique)
        {
            var cells = new WrapPanel { Margin = new Thickness(0d, 8d, 0d, 0d) };
            IEnumerable<(SymbolDefinition Symbol, string Label)> entries = unique.Items.Select(item => (
                item.Symbol,
                string.IsNullOrWhiteSpace(item.Label)
                    ? string.Join(" · ", item.Values.Select(value => value ?? "空值"))
                    : item.Label));
            if (unique.OtherSymbol != null)
            {
                entries = entries.Concat([(unique.OtherSymbol, "其他值")]);
            }

            foreach ((SymbolDefinition symbol, string label) in entries)
            {
                cells.Children.Add(SymbolCell(symbol, label));
            }

            panel.Children.Add(cells);
        }

        return GroupBorder(choice, panel);
    }

    /// <summary>
    /// Draws one cell per numeric class, labelled with the class label.
    /// </summary>
    private FrameworkElement CreateClassifiedGroup(LibraryChoice choice)
    {
        StackPanel panel = GroupPanel(choice);
        if (choice.Item.Entry.Document?.Renderer is ClassifiedRendererDefinition classified)
        {
            var cells = new WrapPanel { Margin = new Thickness(0d, 8d, 0d, 0d) };
            foreach (NumericClassItem item in classified.Classes)
            {
                cells.Children.Add(SymbolCell(item.Symbol, item.Label));
            }

            panel.Children.Add(cells);
        }

        return GroupBorder(choice, panel);
    }

    /// <summary>
    /// The preview is drawn again each time the card is built, at the window's current horizontal
    /// DPI, not the fixed 96 used in CreateItem.
    /// </summary>
    private FrameworkElement CreateBivariateCard(LibraryChoice choice)
    {
        StackPanel panel = GroupPanel(choice);
        PrestyleDocument? document = choice.Item.Entry.Document;
        if (document != null)
        {
            var image = new System.Windows.Controls.Image
            {
                Source = _previewRenderer.Render(document, 170, 150, VisualTreeHelper.GetDpi(this).PixelsPerInchX),
                Width = 158d,
                Height = 108d,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0d, 6d, 0d, 0d)
            };
            panel.Children.Add(image);
        }

        var border = new Border
        {
            Tag = choice,
            Width = 184d,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            CornerRadius = new CornerRadius(8d),
            Padding = new Thickness(8d),
            Child = panel
        };
        return border;
    }

    /// <summary>
    /// A wide 640 by 82 strip is stretched with Fill to the card width at a height of 62, so the
    /// ramp spans the card.
    /// </summary>
    private FrameworkElement CreateUnclassedCard(LibraryChoice choice)
    {
        StackPanel panel = GroupPanel(choice);
        PrestyleDocument? document = choice.Item.Entry.Document;
        if (document != null)
        {
            var image = new System.Windows.Controls.Image
            {
                Source = _previewRenderer.Render(document, 640, 82, VisualTreeHelper.GetDpi(this).PixelsPerInchX),
                Height = 62d,
                Stretch = System.Windows.Media.Stretch.Fill,
                Margin = new Thickness(0d, 6d, 0d, 0d)
            };
            panel.Children.Add(image);
        }

        return GroupBorder(choice, panel);
    }

    /// <summary>
    /// Title plus an optional state line; the group card builders append their cells or images
    /// below.
    /// </summary>
    private StackPanel GroupPanel(LibraryChoice choice)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = choice.Title,
            Foreground = Theme.TextPrimary,
            FontSize = 14d,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrWhiteSpace(choice.Item.State))
        {
            panel.Children.Add(CreateStateText(choice, TextAlignment.Left));
        }

        return panel;
    }

    /// <summary>
    /// Colour follows the choice's CanUse while the text is the entry's compatibility label, so an
    /// extracted symbol can show a warning label in accent colour when extraction is allowed.
    /// </summary>
    private static TextBlock CreateStateText(LibraryChoice choice, TextAlignment alignment) => new()
    {
        Text = choice.Item.State,
        Foreground = choice.CanUse ? Theme.Accent : Theme.Danger,
        TextAlignment = alignment,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0d, 2d, 0d, 0d)
    };

    /// <summary>
    /// The Tag is what SelectedChoice reads; a card without it could never be used, edited or
    /// deleted.
    /// </summary>
    private static Border GroupBorder(LibraryChoice choice, System.Windows.UIElement child) =>
        new()
        {
            Tag = choice,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            CornerRadius = new CornerRadius(8d),
            Padding = new Thickness(9d),
            Child = child
        };

    /// <summary>
    /// Fixed 94-wide cells, so a WrapPanel lays them out as a regular grid of swatches.
    /// </summary>
    private FrameworkElement SymbolCell(SymbolDefinition symbol, string label)
    {
        var panel = new StackPanel { Width = 94d, Margin = new Thickness(0d, 0d, 8d, 4d) };
        panel.Children.Add(SymbolImage(symbol, 84, 42));
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Theme.TextPrimary,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2d, 4d, 2d, 0d)
        });
        return panel;
    }

    /// <summary>
    /// Wraps the symbol in a throwaway single-symbol document so the shared renderer can draw it.
    /// It passes a Clone rather than the library's own symbol instance.
    /// </summary>
    private System.Windows.Controls.Image SymbolImage(SymbolDefinition symbol, int width, int height)
    {
        var document = new PrestyleDocument
        {
            Name = string.Empty,
            Geometry = symbol.Geometry,
            Renderer = new SingleSymbolRendererDefinition { Symbol = symbol.Clone() }
        };
        return new System.Windows.Controls.Image
        {
            Source = _previewRenderer.Render(document, width, height, VisualTreeHelper.GetDpi(this).PixelsPerInchX),
            Width = width,
            Height = height,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
    }

    /// <summary>
    /// A new items panel template replaces the old one on every call; IsItemsHost is what makes the
    /// ListBox place its cards in that panel.
    /// </summary>
    private void SetListLayout(bool wrap)
    {
        var factory = new System.Windows.FrameworkElementFactory(wrap ? typeof(WrapPanel) : typeof(StackPanel));
        factory.SetValue(Panel.IsItemsHostProperty, true);
        _list.ItemsPanel = new System.Windows.Controls.ItemsPanelTemplate(factory);
    }

    /// <summary>
    /// Use needs a usable choice. Edit, rename and export need a ready entry. Delete needs only
    /// some selection, so unreadable entries can still be removed.
    /// </summary>
    private void UpdateSelectionState()
    {
        LibraryChoice? choice = SelectedChoice();
        bool selected = choice?.Item.Entry.IsReady == true;
        _use.IsEnabled = choice?.CanUse == true;
        _edit.IsEnabled = selected;
        _rename.IsEnabled = selected;
        _export.IsEnabled = selected;
        _delete.IsEnabled = choice != null;
    }

    /// <summary>
    /// Null when nothing is selected or the selected element carries no LibraryChoice.
    /// </summary>
    private LibraryChoice? SelectedChoice() =>
        (_list.SelectedItem as FrameworkElement)?.Tag as LibraryChoice;

    /// <summary>
    /// Does nothing for an unusable choice; otherwise stores the document, and setting DialogResult
    /// to true closes the dialog.
    /// </summary>
    private void UseSelection()
    {
        LibraryChoice? choice = SelectedChoice();
        PrestyleDocument? document = SelectionDocument(choice);
        if (document == null)
        {
            return;
        }

        SelectedDocument = document;
        DialogResult = true;
    }

    /// <summary>
    /// Returns a copy of the entry's whole document, or, for an extracted symbol, the current
    /// document with that symbol swapped in. Returns null when the choice is unusable or has no
    /// document.
    /// </summary>
    private PrestyleDocument? SelectionDocument(LibraryChoice? choice)
    {
        if (choice?.CanUse != true || choice.Item.Entry.Document == null)
        {
            return null;
        }

        if (choice.ExtractedSymbol == null)
        {
            return CloneDocument(choice.Item.Entry.Document);
        }

        return ApplyExtractedSymbol(_currentDocument, choice.ExtractedSymbol);
    }

    /// <summary>
    /// Works on a copy of the current document. Returns null when that copy's renderer is not
    /// single-symbol or the symbol's geometry differs, for example a line symbol on a polygon
    /// layer. Otherwise it returns whatever Validate gives for the modified copy.
    /// </summary>
    internal static PrestyleDocument? ApplyExtractedSymbol(PrestyleDocument currentDocument, SymbolDefinition symbol)
    {
        ArgumentNullException.ThrowIfNull(currentDocument);
        ArgumentNullException.ThrowIfNull(symbol);
        PrestyleDocument document = CloneDocument(currentDocument);
        if (document.Renderer is not SingleSymbolRendererDefinition renderer || symbol.Geometry != document.Geometry)
        {
            return null;
        }

        renderer.Symbol = symbol.Clone();
        return document.Validate();
    }

    /// <summary>
    /// Saves a copy of the current style. Renderers the catalog no longer offers are refused, and a
    /// blank name takes the layer name. The reload then selects the saved entry and reports whether
    /// it was new or already present.
    /// </summary>
    private void SaveCurrentClick(object sender, RoutedEventArgs e)
    {
        try
        {
            PrestyleDocument document = CloneDocument(_currentDocument);
            if (!SymbologyRendererCatalog.IsSelectable(document.Renderer))
            {
                throw new InvalidDataException("该符号系统类型已不再提供。");
            }

            if (string.IsNullOrWhiteSpace(document.Name))
            {
                document.Name = _context.LayerName;
            }

            PrestyleLibrarySaveResult result = _store.Save(document);
            RefreshLibrary(result.Entry.Path, result.AlreadyExisted ? "样式已存在" : "已保存");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Store and format errors are shown in a message box and leave the dialog open.
            MessageBox.Show(this, exception.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Asks for confirmation first. On success the preview cache is cleared and the library is
    /// reloaded with no path, so the first card becomes selected.
    /// </summary>
    private void DeleteClick(object sender, RoutedEventArgs e)
    {
        LibraryItem? item = SelectedChoice()?.Item;
        if (item == null)
        {
            return;
        }

        if (MessageBox.Show(this, $"删除“{item.Name}”？", "删除样式", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _store.Delete(item.Entry.Path);
            _previewRenderer.ClearCache();
            RefreshLibrary(null, "已删除");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, exception.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Static so it works in field initializers and inside the nested name dialog.
    /// </summary>
    private static Button ActionButton(string text) => new()
    {
        Content = text,
        Style = UiKit.ButtonStyle(),
        MinWidth = 76d,
        Margin = new Thickness(8d, 0d, 0d, 0d)
    };

    private static IReadOnlyList<FieldDescriptor> SyntheticFields(PrestyleRendererDefinition renderer)
    {
        var fields = new List<FieldDescriptor>();
        foreach (PrestyleFieldReference field in SymbologyLibraryCompatibility.RequiredFields(renderer)
            .GroupBy(item => item.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()))
        {
            int type = field.ExpectedType switch
            {
                PrestyleFieldType.Number => 2,
                PrestyleFieldType.Date => 9,
                PrestyleFieldType.Boolean => 0,
                _ => 4
            };
            fields.Add(new FieldDescriptor(fields.Count, field.Name, field.Name, type));
        }

        return fields;
    }

    /// <summary>
    /// Replaces the ListBoxItem template with a rounded Border bound to the item's Background,
    /// BorderBrush and Padding, so the triggers below can recolour it. The selected trigger is
    /// added after the hover trigger, so it wins when both apply.
    /// </summary>
    private static Style LibraryItemContainerStyle()
    {
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Theme.SurfaceSubtle));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, Theme.Divider));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(1d)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(0d)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0d, 0d, 10d, 10d)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // A null focus visual removes the dashed keyboard-focus rectangle around cards.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));

        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8d));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
        var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border }));

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Theme.SurfaceMuted));
        style.Triggers.Add(hover);
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Theme.Selection));
        selected.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, Theme.Accent));
        style.Triggers.Add(selected);
        return style;
    }

    /// <summary>
    /// Same pattern as the card style but without a border; a selected category turns bold in
    /// accent text.
    /// </summary>
    private static Style CategoryItemStyle()
    {
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Theme.TextPrimary));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(10d, 8d, 10d, 8d)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0d, 0d, 0d, 4d)));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6d));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
        var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border }));

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Theme.SurfaceMuted));
        style.Triggers.Add(hover);
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Theme.Selection));
        selected.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Theme.AccentText));
        selected.Setters.Add(new Setter(System.Windows.Controls.Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(selected);
        return style;
    }

    /// <summary>
    /// Deep copy by a round trip through PrestyleSerializer, so the copy holds only what the
    /// serializer writes, and any serializer exception reaches the caller.
    /// </summary>
    private static PrestyleDocument CloneDocument(PrestyleDocument document) =>
        PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(document));

    private static string SafeFileName(string value)
    {
        string name = string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
        return string.IsNullOrWhiteSpace(name) ? "style" : name;
    }

    /// <summary>
    /// Null and any other geometry give an empty string, which leaves the summary starting with the
    /// separator.
    /// </summary>
    private static string GeometryText(SymbolGeometryKind? geometry) => geometry switch
    {
        SymbolGeometryKind.Point => "点",
        SymbolGeometryKind.Line => "线",
        SymbolGeometryKind.Polygon => "面",
        _ => string.Empty
    };

    /// <summary>
    /// One library entry with its compatibility result and preview, built once per refresh by
    /// CreateItem.
    /// </summary>
    private sealed record LibraryItem(
        PrestyleLibraryEntry Entry,
        SymbologyLibraryCompatibilityResult? Compatibility,
        BitmapSource? Preview)
    {
        /// <summary>
        /// False whenever the entry is not ready or has no compatibility result.
        /// </summary>
        internal bool CanUse => Entry.IsReady && Compatibility?.IsCompatible == true;

        internal string Name => Entry.Name;

        /// <summary>
        /// Ready entries show geometry and renderer type. Others show a message picked from their
        /// status; any status besides the two named ones gets the damaged-file text.
        /// </summary>
        internal string Summary => Entry.IsReady
            ? $"{GeometryText(Entry.Geometry)}  ·  {Entry.RendererType}"
            : Entry.Status switch
            {
                PrestyleLibraryEntryStatus.Incompatible => "版本不兼容",
                PrestyleLibraryEntryStatus.Unreadable => "无法读取",
                _ => "文件损坏"
            };

        /// <summary>
        /// Always empty for entries that are not ready, so their cards show no state line.
        /// </summary>
        internal string State => Entry.IsReady ? Compatibility?.ShortLabel ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Carries its own CanUse because extracted symbols follow a different rule from whole entries:
    /// the current renderer must be single-symbol.
    /// </summary>
    private sealed record LibraryChoice(
        LibraryItem Item,
        SymbolDefinition? ExtractedSymbol,
        string Title,
        bool CanUse)
    {
        internal bool UsesExtractedSymbol => ExtractedSymbol != null;
    }

    /// <summary>
    /// Modal name prompt. Enter and Save close it with a true result only when the text is not
    /// blank, and Value returns the trimmed text.
    /// </summary>
    private sealed class StyleNameDialog : Window
    {
        private readonly TextBox _name = new();

        internal StyleNameDialog(string value)
        {
            Title = "重命名";
            Width = 380d;
            Height = 180d;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Theme.Surface;
            WindowIcon.Apply(this);
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var content = new StackPanel { Margin = new Thickness(20d, 18d, 20d, 12d) };
            _name.Style = UiKit.TextBoxStyle();
            _name.Text = value;
            // The text is selected here and focus is given on Loaded, so typing replaces the old
            // name.
            _name.SelectAll();
            _name.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(_name.Text))
                {
                    DialogResult = true;
                }
            };
            content.Children.Add(_name);
            root.Children.Add(content);
            Border footer = UiKit.DialogFooter();
            var footerButtons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button cancel = ActionButton("取消");
            Button save = new()
            {
                Content = "保存",
                Style = UiKit.PrimaryButtonStyle(),
                MinWidth = 76d,
                Margin = new Thickness(8d, 0d, 0d, 0d)
            };
            cancel.Click += (_, _) => DialogResult = false;
            save.Click += (_, _) =>
            {
                if (!string.IsNullOrWhiteSpace(_name.Text))
                {
                    DialogResult = true;
                }
            };
            footerButtons.Children.Add(cancel);
            footerButtons.Children.Add(save);
            footer.Child = footerButtons;
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);
            Content = root;
            Loaded += (_, _) => _name.Focus();
        }

        internal string Value => _name.Text.Trim();
    }
}
