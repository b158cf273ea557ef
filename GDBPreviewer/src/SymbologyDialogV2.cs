/*
 * Holds the editing state of the symbology dialog and its test hooks. The constructor clones the
 * context's starting document into the working document, rejects a geometry mismatch, and replaces
 * a renderer that cannot be selected with a single-symbol one. It then stores that renderer in the
 * per-kind cache, builds the UI and selects the starting renderer kind. The remaining members read
 * flags, controls and the working renderer, or drive the same controls a user would and report
 * whether the expected state followed. Hooks backed by delegate fields do nothing, or return
 * false, while those fields are null.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    // 符号库和样式库保持相同的主对话框结构：单色系统默认只露出关键配置，只有菜单需要辅助侧栏时才加宽窗口。
    private const double CollapsedDialogWidth = 620;
    /// <summary>
    /// Only the starting value of _expandedDialogWidth; the constructor always opens the window at
    /// the collapsed width.
    /// </summary>
    private const double ExpandedDialogWidth = 1040;
    /// <summary>
    /// Required: the constructor throws ArgumentNullException on null, and both the starting
    /// document and the geometry check come from it.
    /// </summary>
    private readonly SymbologyDialogContext _context;
    private readonly ISymbologyFieldAnalysisService? _analysisService;
    private readonly Func<int, bool>? _confirmLargeUniqueValueSet;
    private readonly ComboBox _rendererBox = new();
    private readonly ComboBox _schemeBox = new();
    private FrameworkElement? _schemeRow;
    private readonly Grid _schemeControlHost = new();
    private readonly StackPanel _schemeActionsHost = new();
    private readonly StackPanel _topFieldsHost = new();
    private readonly Grid _editor = new();
    private readonly Grid _work = new();
    private readonly Border _editorCard = new();
    private readonly Border _preview = new();
    private Image? _detailPreviewImage;
    private DataGrid? _legendGrid;
    private LegendClassRow? _editingLegendRow;
    private Action<LegendClassRow>? _legendEditAction;
    private IReadOnlyList<string> _visibleSymbolLayerNames = [];
    private bool? _overviewOutlineEnabled;
    private Action<string>? _addSymbolLayerForSmoke;
    private Func<bool>? _removeSelectedSymbolLayerForSmoke;
    private Func<bool>? _duplicateSelectedSymbolLayerForSmoke;
    private Func<int, bool>? _moveSelectedSymbolLayerForSmoke;
    private SymbolDefinition? _selectedSymbol;
    private readonly TextBlock _status = new();
    private readonly Button _apply = new();
    private readonly Button _ok = new();
    private readonly PrestylePreviewRenderer _previewRenderer = new();
    /// <summary>
    /// Keeps one renderer definition per kind; the constructor seeds it with the starting renderer
    /// under its own kind.
    /// </summary>
    private readonly Dictionary<SymbologyRendererKind, PrestyleRendererDefinition> _rendererCache = new();
    /// <summary>
    /// Class counts requested per renderer kind; GenerateBivariateForSmoke writes the grid size
    /// here before it runs the analysis.
    /// </summary>
    private readonly Dictionary<SymbologyRendererKind, int> _requestedClassCounts = new();
    /// <summary>
    /// Keyed by field name without regard to case, so two distributions whose names differ only in
    /// case share one entry and the later one wins.
    /// </summary>
    private readonly Dictionary<string, SymbologyFieldDistribution> _fieldDistributions = new(StringComparer.OrdinalIgnoreCase);
    private readonly bool _libraryEditMode;
    private CancellationTokenSource? _analysisCancellation;
    private bool _switchingRenderer;
    private bool _switchingScheme;
    private bool _legendClassesVisible;
    private bool _inlineSingleSymbolEditorVisible;
    private IReadOnlyList<string> _specialLegendTabHeaders = [];
    private int _bivariateMatrixCellCount;
    private bool _unclassedContinuousLegendVisible;
    /// <summary>
    /// Starts true, so it reads as valid until a range commit changes it.
    /// </summary>
    private bool _unclassedRangeValid = true;
    private string _unclassedLegendSectionTitle = string.Empty;
    private TextBox? _unclassedMinimumBox;
    private TextBox? _unclassedMaximumBox;
    private SymbologyColorSchemeDefinition? _unclassedResetScheme;
    private Action? _editFirstSpecialLegendForSmoke;
    private Action? _refreshSpecialLegendVisuals;
    private bool _bivariateInlineOverviewVisible;
    private bool _bivariateLayerOnlyDetailVisible;
    /// <summary>
    /// Starts at the expanded constant but is a field, so the expanded width can differ from it per
    /// instance.
    /// </summary>
    private double _expandedDialogWidth = ExpandedDialogWidth;

    /// <summary>
    /// The document every edit goes to; Result hands out this same object rather than a copy.
    /// </summary>
    private PrestyleDocument _working;
    private SymbolDefinition _appearanceSymbol = null!;
    private string _appearanceLabel = "符号";

    internal SymbologyDialogV2(
        SymbologyDialogContext context,
        ISymbologyFieldAnalysisService? analysisService = null,
        Func<int, bool>? confirmLargeUniqueValueSet = null,
        bool libraryEditMode = false)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _analysisService = analysisService;
        _confirmLargeUniqueValueSet = confirmLargeUniqueValueSet;
        _libraryEditMode = libraryEditMode;
        // The starting document goes through CloneDocument before any check or replacement, so the
        // steps below change _working and not context.InitialDocument directly.
        _working = CloneDocument(context.InitialDocument);
        // A style made for another geometry type cannot be edited here, so construction fails with
        // InvalidDataException instead of opening the dialog.
        if (_working.Geometry != context.Geometry)
        {
            throw new InvalidDataException("样式与图层几何类型不一致。");
        }

        // A renderer the catalog does not offer becomes a single-symbol renderer. Its symbol is
        // RepresentativeSymbol of the old renderer and geometry, so the dialog opens on a
        // selectable kind.
        if (!SymbologyRendererCatalog.IsSelectable(_working.Renderer))
        {
            _working.Renderer = new SingleSymbolRendererDefinition
            {
                Symbol = SymbologySystem.RepresentativeSymbol(_working.Renderer, _working.Geometry)
            };
        }

        Title = libraryEditMode ? "编辑样式" : "符号系统";
        // The window always opens at the collapsed width; the height and minimum sizes are fixed
        // values.
        Width = CollapsedDialogWidth;
        Height = 800;
        MinWidth = 600;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Theme.Canvas;
        FontFamily = Theme.FontFamily;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        WindowIcon.ApplySettings(this);

        // Storing the starting renderer under its kind happens before the UI is built and before
        // the starting kind is selected.
        _rendererCache[KindOf(_working.Renderer)] = _working.Renderer;
        BuildUi();
        SelectRenderer(KindOf(_working.Renderer));
        // Result is the live working document, so an analysis still running must not change it
        // after the dialog closes.
        Closed += (_, _) => _analysisCancellation?.Cancel();
    }

    /// <summary>
    /// The live working object: a caller reading it while the dialog is open sees later edits too.
    /// </summary>
    internal PrestyleDocument Result => _working;
    internal event EventHandler? ResultApplied;
    /// <summary>
    /// Rebuilds the renderer choices on every read and keeps only the texts of enabled ones.
    /// </summary>
    internal IReadOnlyList<string> AvailableRendererNames
        => BuildRendererChoices()
            .Where(choice => choice.Enabled)
            .Select(choice => choice.Text)
            .ToArray();

    internal int AvailableColorSchemeCount => _schemeBox.Items.Count;
    /// <summary>
    /// Empty when nothing is selected or the selected item is not a SchemeChoice.
    /// </summary>
    internal string SelectedColorSchemeName => (_schemeBox.SelectedItem as SchemeChoice)?.Definition.Name ?? string.Empty;
    /// <summary>
    /// False while _schemeRow is null as well as when it is collapsed or hidden.
    /// </summary>
    internal bool IsColorSchemeVisibleForSmoke => _schemeRow is { Visibility: Visibility.Visible };
    /// <summary>
    /// The legend detail counts as shown exactly when the _preview border is visible.
    /// </summary>
    internal bool IsLegendDetailVisible => _preview.Visibility == Visibility.Visible;
    internal bool AreLegendClassesVisibleForSmoke => _legendClassesVisible;
    internal bool IsInlineSingleSymbolEditorVisibleForSmoke => _inlineSingleSymbolEditorVisible;
    internal IReadOnlyList<string> SpecialLegendTabHeadersForSmoke => _specialLegendTabHeaders;
    internal int BivariateMatrixCellCountForSmoke => _bivariateMatrixCellCount;
    internal bool IsBivariateInlineOverviewVisibleForSmoke => _bivariateInlineOverviewVisible;
    internal bool IsBivariateLayerOnlyDetailVisibleForSmoke => _bivariateLayerOnlyDetailVisible;
    internal bool IsUnclassedContinuousLegendVisibleForSmoke => _unclassedContinuousLegendVisible;
    internal bool IsUnclassedRangeValidForSmoke => _unclassedRangeValid;
    internal string UnclassedLegendSectionTitleForSmoke => _unclassedLegendSectionTitle;
    /// <summary>
    /// An empty list for any renderer other than unclassed color.
    /// </summary>
    internal IReadOnlyList<string> UnclassedRampColorsForSmoke
        => (_working.Renderer as UnclassedColorRendererDefinition)?.Colors.ToArray() ?? [];
    /// <summary>
    /// Reads the opacity of the primary layer of the unclassed base symbol, and reports 1 for any
    /// other renderer.
    /// </summary>
    internal double UnclassedRampOpacityForSmoke
        => _working.Renderer is UnclassedColorRendererDefinition unclassed
            ? PrimaryLayer(unclassed.BaseSymbol).OpacityValue()
            : 1;

    internal void ReverseUnclassedRampForSmoke()
    {
        if (_working.Renderer is UnclassedColorRendererDefinition unclassed)
        {
            ReverseUnclassedRamp(unclassed);
        }
    }

    internal bool ApplyUnclassedRampForSmoke(IReadOnlyList<string> colors, double opacity)
    {
        // Rejects other renderers and ramps of fewer than 2 or more than 16 colors without
        // changing anything.
        if (_working.Renderer is not UnclassedColorRendererDefinition unclassed || colors.Count is < 2 or > 16)
        {
            return false;
        }

        // Each color is normalized through NormalizeHex before it replaces the ramp.
        unclassed.Colors = colors.Select(SymbolDefinition.NormalizeHex).ToList();
        // Opacity is clamped into 0..1, so 1.4 is stored as 1 and -0.2 as 0.
        PrimaryLayer(unclassed.BaseSymbol).SetOpacity(Math.Clamp(opacity, 0, 1));
        RefreshSchemeAndPreview();
        return true;
    }

    internal string StatusForSmoke => _status.Text;

    /// <summary>
    /// Fixed texts, not read from any control.
    /// </summary>
    internal IReadOnlyList<string> LibraryActionTextsForSmoke
        => ["样式库", "快速匹配样式"];

    internal bool TryLoadLibraryDocumentForSmoke(PrestyleDocument document)
    {
        // Only InvalidDataException becomes false; any other exception from loading reaches the
        // caller.
        try
        {
            LoadWorkingDocument(document);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    internal bool CommitUnclassedRangeForSmoke(string minimum, string maximum)
    {
        // False until both range boxes exist, which only happens while an unclassed range editor
        // is in place.
        if (_unclassedMinimumBox is null || _unclassedMaximumBox is null)
        {
            return false;
        }

        // Both texts are written, minimum first, and the result is the validity flag as it stands
        // afterwards.
        _unclassedMinimumBox.Text = minimum;
        _unclassedMaximumBox.Text = maximum;
        return _unclassedRangeValid;
    }

    internal bool SelectRendererForSmoke(SymbologyRendererKind kind)
    {
        // Disabled or missing choices never change the renderer.
        if (!((IEnumerable<RendererChoice>)_rendererBox.ItemsSource).Any(choice => choice.Kind == kind && choice.Enabled))
        {
            return false;
        }

        // Setting SelectedItem goes through the box's normal selection path; success is judged by
        // the working renderer's kind afterwards, not by the selection itself.
        _rendererBox.SelectedItem = ((IEnumerable<RendererChoice>)_rendererBox.ItemsSource).First(choice => choice.Kind == kind);
        return KindOf(_working.Renderer) == kind;
    }

    internal ImageSource? FirstLegendPreviewForSmoke
        => _legendGrid?.Items.Count > 0 && _legendGrid.Items[0] is LegendClassRow row ? row.Preview : null;

    internal void RefreshLegendForSmoke()
    {
        // Makes the grid re-read its items so a preview can be compared after a change.
        _legendGrid?.Items.Refresh();
    }

    internal void SetFieldDistributionsForSmoke(params SymbologyFieldDistribution[] distributions)
    {
        // Clearing first means the call replaces every distribution; calling it with no arguments
        // leaves none before the editor is rebuilt.
        _fieldDistributions.Clear();
        foreach (SymbologyFieldDistribution distribution in distributions)
        {
            _fieldDistributions[distribution.FieldName] = distribution;
        }
        BuildEditor();
    }

    internal bool SelectSpecialLegendTabForSmoke(string header)
    {
        // Searches under _editor for the first TabControl that has a tab whose header text equals
        // the given header, compared ordinally.
        TabControl? tabs = Descendants<TabControl>(_editor).FirstOrDefault(control
            => control.Items.OfType<TabItem>().Any(item => string.Equals(item.Header?.ToString(), header, StringComparison.Ordinal)));
        if (tabs is null)
        {
            return false;
        }

        TabItem? item = tabs.Items.OfType<TabItem>()
            .FirstOrDefault(candidate => string.Equals(candidate.Header?.ToString(), header, StringComparison.Ordinal));
        if (item is null)
        {
            return false;
        }

        tabs.SelectedItem = item;
        return ReferenceEquals(tabs.SelectedItem, item);
    }

    internal async Task<bool> GenerateBivariateForSmoke(int size)
    {
        if (_working.Renderer is not BivariateColorRendererDefinition bivariate)
        {
            return false;
        }
        // The requested size is stored before the analysis runs on the X and Y fields.
        _requestedClassCounts[SymbologyRendererKind.BivariateColor] = size;
        await RunAnalysisAsync(
            SymbologyRendererKind.BivariateColor,
            [bivariate.XField.Name, bivariate.YField.Name],
            size);
        // Success needs size - 1 breaks on each axis and size squared symbols; for size 3 that is
        // 2 X breaks, 2 Y breaks and 9 symbols.
        return _working.Renderer is BivariateColorRendererDefinition result
               && result.XBreaks.Count + 1 == size
               && result.YBreaks.Count + 1 == size
               && result.Symbols.Count == size * size;
    }

    internal double DialogWidthForSmoke => Width;
    internal double DialogHeightForSmoke => Height;
    internal IReadOnlyList<string> VisibleSymbolLayerNamesForSmoke => _visibleSymbolLayerNames;
    internal bool? IsOverviewOutlineEnabledForSmoke => _overviewOutlineEnabled;

    internal bool AddSymbolLayerForSmoke(string name)
    {
        _addSymbolLayerForSmoke?.Invoke(name);
        // Matches the exact name or the name followed by a space, so "Fill" matches "Fill 2" but
        // not "Fill2".
        return _visibleSymbolLayerNames.Any(value => string.Equals(value, name, StringComparison.Ordinal) || value.StartsWith(name + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// False while no remove callback is set; the same holds for duplicate and move below.
    /// </summary>
    internal bool RemoveSelectedSymbolLayerForSmoke()
        => _removeSelectedSymbolLayerForSmoke?.Invoke() ?? false;

    internal bool DuplicateSelectedSymbolLayerForSmoke()
        => _duplicateSelectedSymbolLayerForSmoke?.Invoke() ?? false;

    internal bool MoveSelectedSymbolLayerForSmoke(int delta)
        => _moveSelectedSymbolLayerForSmoke?.Invoke(delta) ?? false;

    internal int UniqueFieldCountForSmoke
        => (_working.Renderer as UniqueValueRendererDefinition)?.Fields.Count ?? 0;

    internal string UniqueFieldSeparatorForSmoke
        => (_working.Renderer as UniqueValueRendererDefinition)?.FieldSeparator ?? string.Empty;

    internal IReadOnlyList<int> UniqueItemValueCountsForSmoke
        => (_working.Renderer as UniqueValueRendererDefinition)?.Items
            .Select(item => item.Values.Count).ToArray() ?? [];
    internal int UniqueItemCountForSmoke
        => (_working.Renderer as UniqueValueRendererDefinition)?.Items.Count ?? 0;
    internal (double, double)? UnclassedRangeForSmoke
        => _working.Renderer is UnclassedColorRendererDefinition unclassed
            ? (unclassed.Minimum, unclassed.Maximum)
            : null;

    internal bool AddUniqueFieldForSmoke()
    {
        // False for other renderers or when AddUniqueField reports no change; the editor is
        // rebuilt only after a change.
        if (_working.Renderer is not UniqueValueRendererDefinition definition || !AddUniqueField(definition))
        {
            return false;
        }

        BuildEditor();
        return true;
    }

    internal bool RemoveUniqueFieldForSmoke(int index)
    {
        if (_working.Renderer is not UniqueValueRendererDefinition definition || !RemoveUniqueField(definition, index))
        {
            return false;
        }

        BuildEditor();
        return true;
    }

    internal async Task<bool> AnalyzeUniqueForSmoke()
    {
        if (_working.Renderer is not UniqueValueRendererDefinition definition)
        {
            return false;
        }
        // Analyzes every unique-value field together, passing 0 as the class count.
        await RunAnalysisAsync(
            SymbologyRendererKind.UniqueValue,
            definition.Fields.Select(static field => field.Name).ToArray(),
            0);
        // Success means the analysis left at least one unique-value item.
        return _working.Renderer is UniqueValueRendererDefinition result && result.Items.Count > 0;
    }

    internal async Task<bool> AnalyzeUnclassedForSmoke()
    {
        if (_working.Renderer is not UnclassedColorRendererDefinition definition)
        {
            return false;
        }
        // Unlike the other analyses it passes a trailing true, and success requires a non-empty
        // range with minimum below maximum.
        await RunAnalysisAsync(SymbologyRendererKind.UnclassedColor, [definition.Field.Name], 0, true);
        return _working.Renderer is UnclassedColorRendererDefinition result && result.Minimum < result.Maximum;
    }

    internal bool SelectFirstLegendForSmoke()
    {
        if (_legendGrid is null || _legendGrid.Items.Count == 0)
        {
            return false;
        }

        _legendGrid.SelectedIndex = 0;
        return _legendGrid.SelectedItem is LegendClassRow;
    }

    internal bool EditFirstLegendForSmoke()
    {
        // Special legends have no grid; their stored edit action is used instead.
        if (_legendGrid is null && _editFirstSpecialLegendForSmoke is not null)
        {
            _editFirstSpecialLegendForSmoke();
            return IsLegendDetailVisible;
        }

        // The grid path needs a grid, at least one row and an edit action; it selects the first
        // row and edits that.
        if (_legendGrid is null || _legendGrid.Items.Count == 0 || _legendEditAction is null)
        {
            return false;
        }

        _legendGrid.SelectedIndex = 0;
        if (_legendGrid.SelectedItem is not LegendClassRow row)
        {
            return false;
        }
        _legendEditAction(row);
        return IsLegendDetailVisible;
    }

    internal bool CloseLegendDetailForSmoke()
    {
        // Success means the detail panel is hidden after HideSymbolDetail.
        HideSymbolDetail();
        return IsLegendDetailVisible == false;
    }

    internal bool SelectLegendDetailTabForSmoke(string header)
    {
        // Only the first TabControl inside the detail panel is searched.
        TabControl? tabs = Descendants<TabControl>(_preview).FirstOrDefault();
        if (tabs is null)
        {
            return false;
        }

        TabItem? item = tabs.Items.OfType<TabItem>()
            .FirstOrDefault(candidate => string.Equals(candidate.Header?.ToString(), header, StringComparison.Ordinal));
        if (item is null)
        {
            return false;
        }

        tabs.SelectedItem = item;
        return ReferenceEquals(tabs.SelectedItem, item);
    }

    internal bool SelectInlineSingleSymbolTabForSmoke(string header)
    {
        // False unless the inline single-symbol editor is shown; then the first TabControl under
        // _editor is used.
        if (!_inlineSingleSymbolEditorVisible)
        {
            return false;
        }
        TabControl? tabs = Descendants<TabControl>(_editor).FirstOrDefault();
        if (tabs is null)
        {
            return false;
        }
        TabItem? item = tabs.Items.OfType<TabItem>()
            .FirstOrDefault(candidate => string.Equals(candidate.Header?.ToString(), header, StringComparison.Ordinal));
        if (item is null)
        {
            return false;
        }
        tabs.SelectedItem = item;
        return ReferenceEquals(tabs.SelectedItem, item);
    }

    /// <summary>
    /// Collects the ToString text of each selected item in every ComboBox under the window; boxes
    /// with no selection are skipped and a null text becomes empty.
    /// </summary>
    internal IReadOnlyList<string> ComboSelectionTextContract
        => Descendants<ComboBox>(this)
            .Where(combo => combo.SelectedItem is not null)
            .Select(combo => combo.SelectedItem!.ToString() ?? string.Empty)
            .ToArray();
}
