/*
 * The main window's left layer tree (NavigationCore). Each opened data source becomes a root node
 * built from the kernel session's catalog: feature datasets as folders, layers with a visibility
 * checkbox, a legend patch and a record-count row that opens the attribute table, and the layer's
 * fields. Loading reads the catalog and metadata on a worker thread and builds the rows on the UI
 * thread. Selecting a layer activates it, Ctrl+click collects a batch, the checkboxes publish the
 * visible layers in tree order, and the layer menu zooms, opens the attribute table or the
 * symbology dialog. Open attribute table windows are kept so a map selection can select their
 * rows, and their locate and selection-preview requests are passed on to the main window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class GdbPreviewControl : UserControl
{
    /// <summary>
    /// Pack URI prefix for the application's icon resources; icon file names are appended to it,
    /// and LoadIcon parses the whole string as an absolute URI.
    /// </summary>
    private const string IconRoot = "pack://application:,,,/icons/";

    private readonly TextBox _searchBox = new();
    private readonly TreeView _tree = new();
    /// <summary>
    /// Source roots in load order; the tree shows them in this order.
    /// </summary>
    private readonly List<GdbTreeNode> _sources = new();
    /// <summary>
    /// Maps each node to its current row. Every RebuildTree clears and refills it, so lookups
    /// always reach rows of the latest build.
    /// </summary>
    private readonly Dictionary<GdbTreeNode, TreeViewItem> _items = new();
    /// <summary>
    /// Attribute windows that are open now; each window removes itself when it closes.
    /// </summary>
    private readonly List<AttributeTableWindow> _attributeWindows = new();
    /// <summary>
    /// While set, checkbox changes made by code do not publish VisibleLayersChanged.
    /// </summary>
    private bool _suppressVisibilityEvents;

    public event EventHandler<LayerActivationEventArgs>? LayerActivated;
    internal event EventHandler<LayerSymbologyChangedEventArgs>? SymbologyChanged;
    /// <summary>
    /// Raised after a Ctrl+click toggles a layer, carrying every batch-selected layer in tree
    /// order, and only when the batch is not empty.
    /// </summary>
    public event EventHandler<IReadOnlyList<LayerActivationEventArgs>>? BatchLayersActivated;
    public event EventHandler<IReadOnlyList<LayerActivationEventArgs>>? BatchLayerPreviewRequested;
    public event EventHandler<IReadOnlyList<LayerActivationEventArgs>>? VisibleLayersChanged;
    public event EventHandler<IReadOnlyList<string>>? DataSourcesChanged;
    /// <summary>
    /// Asked before sources are removed; false vetoes the removal.
    /// </summary>
    public event Func<IReadOnlyList<string>, bool>? DataSourcesRemoving;
    public event EventHandler<LayerActivationEventArgs>? LayerZoomRequested;
    public event EventHandler<FeaturePickedEventArgs>? AttributeFeatureLocateRequested;
    public event EventHandler<FeatureSelectionPreviewEventArgs>? AttributeFeatureSelectionPreviewRequested;

    public GdbPreviewControl()
    {
        Background = Theme.Canvas;
        FontFamily = Theme.FontFamily;
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _searchBox.Style = UiKit.TextBoxStyle();
        _searchBox.Margin = new Thickness(8, 8, 8, 6);
        _searchBox.ToolTip = "搜索图层";
        // Every text change re-filters all rows against the trimmed search text.
        _searchBox.TextChanged += (_, _) => ApplySearchFilter();
        Grid.SetRow(_searchBox, 0);
        root.Children.Add(_searchBox);

        _tree.BorderThickness = new Thickness(0);
        _tree.Background = Theme.Canvas;
        _tree.Padding = new Thickness(4, 0, 4, 4);
        _tree.SelectedItemChanged += Tree_SelectedItemChanged;
        // The preview handler runs before the tree acts on the click, so marking e.Handled there
        // keeps a Ctrl+click or a click on the record-count row from changing the tree selection.
        _tree.PreviewMouseLeftButtonDown += Tree_PreviewMouseLeftButtonDown;
        Grid.SetRow(_tree, 1);
        root.Children.Add(_tree);
        Content = root;
    }

    /// <summary>
    /// Replaces every loaded source with this one. False means the source could not be read; the
    /// tree is then left as it was.
    /// </summary>
    public Task<bool> TryLoadGdbAsync(string path, bool activateDefault, CancellationToken ct)
        => LoadSourceAsync(path, true, activateDefault, ct);

    /// <summary>
    /// Adds the source next to the ones already loaded. A path that is already open replaces its
    /// old root, which then moves to the end of the list.
    /// </summary>
    public Task<bool> TryAppendGdbAsync(string path, bool activateDefault, CancellationToken ct)
        => LoadSourceAsync(path, false, activateDefault, ct);

    private async Task<bool> LoadSourceAsync(string path, bool replace, bool activateDefault, CancellationToken ct)
    {
        // The resolved path is used for building, for the error log and for matching an already
        // loaded source.
        string resolved = GdbPathResolver.Resolve(path);
        GdbTreeNode? source;
        try
        {
            // Catalog and metadata reads run on the thread pool. Passing ct to Task.Run as well
            // means a token cancelled before the work starts throws without running it.
            source = await Task.Run(() => BuildSourceNode(resolved, ct), ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being logged and reported as a
            // failed load.
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("图层树加载失败：" + resolved + "，" + ex.Message);
            return false;
        }

        // Checked again after the await, because the worker may finish after cancellation; a
        // cancelled load leaves _sources and the rows untouched.
        ct.ThrowIfCancellationRequested();
        if (replace)
        {
            // Clearing happens only after the new source was built, so a failed replacing load
            // keeps the current tree.
            _sources.Clear();
        }
        else
        {
            // Appending a source that is already open reloads it in place of the old root.
            _sources.RemoveAll(existing => LayoutSourceReferenceStore.PathsEqual(existing.GdbPath ?? string.Empty, resolved));
        }

        _sources.Add(source);
        // All rows are recreated from the nodes; expansion, check and batch state live on the
        // nodes and survive.
        RebuildTree();
        // A replacing load leaves the new primary source to the caller, which binds the layout to
        // it or, in a layout scene restore, keeps the layout's own binding. Only appends publish.
        if (!replace)
        {
            DataSourcesChanged?.Invoke(this, GetLoadedDataSourcePaths());
        }

        if (activateDefault)
        {
            TryActivateDefaultLayer();
        }

        return true;
    }

    /// <summary>
    /// Activates the first layer with geometry. When no layer is checked it is checked too, and
    /// the checked layers are published, so a fresh tree does not leave stale visible layers with
    /// the listeners.
    /// </summary>
    public bool TryActivateDefaultLayer()
    {
        // EnumerateLayers walks the tree top to bottom, so this is the first geometry layer as
        // displayed; tables and layers without geometry are skipped.
        GdbTreeNode? layer = EnumerateLayers().FirstOrDefault(node => BuildActivation(node).HasGeometry);
        // A layer is checked only when nothing is checked yet, so checks the user already made are
        // kept.
        if (layer is not null && !EnumerateLayers().Any(node => node.IsVisibleChecked))
        {
            SetVisibleChecked(new[] { layer }, Array.Empty<GdbTreeNode>());
        }

        // Raised even when no geometry layer exists, so listeners then receive the current checked
        // list, possibly empty.
        VisibleLayersChanged?.Invoke(this, GetVisibleLayerActivations());
        if (layer is null)
        {
            return false;
        }

        // If the row is missing or already selected, SelectedItemChanged would not fire, so
        // control falls through to the direct raise below.
        if (_items.TryGetValue(layer, out TreeViewItem? item) && !item.IsSelected)
        {
            // Selecting the row raises LayerActivated through Tree_SelectedItemChanged.
            item.IsSelected = true;
            item.BringIntoView();
            // When the tree did not take the new selection, no event came from it and
            // LayerActivated is raised directly instead.
            if (_tree.SelectedItem == item)
            {
                return true;
            }
        }

        LayerActivated?.Invoke(this, BuildActivation(layer));
        return true;
    }

    public IReadOnlyList<string> GetLoadedDataSourcePaths()
        => _sources.Select(source => source.GdbPath ?? string.Empty).ToArray();

    public IReadOnlyList<LayerActivationEventArgs> GetVisibleLayerActivations()
        => EnumerateLayers().Where(node => node.IsVisibleChecked).Select(BuildActivation).ToArray();

    /// <summary>
    /// Checks exactly the given layers, matched by source path and stable layer id, and unchecks
    /// every other one. Nothing changes when any layer is not found. With publish false no
    /// VisibleLayersChanged is raised, because a new preview request would cancel the scene
    /// restore that called this.
    /// </summary>
    internal bool TryRestoreVisibleLayoutScene(IReadOnlyList<LayoutSceneLayerState> layers, out string error,
        out IReadOnlyList<LayerActivationEventArgs> restored, bool publish)
    {
        var matched = new List<GdbTreeNode>();
        foreach (LayoutSceneLayerState layer in layers)
        {
            // Each entry needs both an equal source path and a stable id equal ignoring case; the
            // first such layer in tree order is used.
            GdbTreeNode? node = EnumerateLayers().FirstOrDefault(candidate =>
                LayoutSourceReferenceStore.PathsEqual(candidate.GdbPath ?? string.Empty, layer.SourcePath)
                && AreLayoutLayerStableIdsEquivalent(candidate.StableLayerId, layer.StableLayerId));
            // The first unmatched entry aborts before any checkbox changes, and the error names
            // that layer and its source path.
            if (node is null)
            {
                error = "布局图层不在已打开的数据源中：" + layer.LayerName + "（" + layer.SourcePath + "）";
                restored = Array.Empty<LayerActivationEventArgs>();
                return false;
            }

            matched.Add(node);
        }

        // Layers not in the matched list are unchecked. An entry listed twice is simply checked
        // once.
        SetVisibleChecked(matched, EnumerateLayers().Except(matched).ToArray());
        // The restored list follows tree order, not the order of the layers argument.
        restored = GetVisibleLayerActivations();
        error = string.Empty;
        if (publish)
        {
            VisibleLayersChanged?.Invoke(this, restored);
        }

        return true;
    }

    public void SelectFeatureInOpenAttributeTables(FeaturePickedEventArgs e)
    {
        // The loop runs over a copy, so a window that closes during the loop and removes itself
        // from _attributeWindows does not break the enumeration.
        foreach (AttributeTableWindow window in _attributeWindows.ToArray())
        {
            if (window.MatchesLayer(e.Activation))
            {
                window.SelectFeatureByOid(e.Oid);
            }
        }
    }

    /// <summary>
    /// Rebuilds the rows, so layer names follow the display mode, counts the number format and
    /// legends the stored symbology.
    /// </summary>
    public void ApplySettingsChanged()
    {
        foreach (GdbTreeNode node in EnumerateLayers())
        {
            // Display names are recomputed on the nodes first, because RebuildTree only reads
            // them.
            LayerDisplayNamePolicy.Apply(node);
        }

        RebuildTree();
    }

    /// <summary>
    /// Ordinal and case-insensitive: "Layer_A" and "LAYER_A" are treated as the same layer.
    /// </summary>
    internal static bool AreLayoutLayerStableIdsEquivalent(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // ═══════════════════════════════════════════════════════════
    // Catalog → nodes (worker thread)
    // ═══════════════════════════════════════════════════════════

    private static GdbTreeNode BuildSourceNode(string path, CancellationToken ct)
    {
        // No module for the path throws here; LoadSourceAsync catches it, logs it and returns
        // false.
        IPreviewerModule module = PreviewerRuntime.Kernel.ResolveModule(path)
            ?? throw new InvalidDataException("没有模块可处理该路径：" + path);
        // Any module kind other than Shapefile or personal GDB is treated as a file geodatabase.
        DataSourceKind kind = module.Kind switch
        {
            PreviewerDataSourceKind.Shapefile => DataSourceKind.Shapefile,
            PreviewerDataSourceKind.PersonalGdbMdb => DataSourceKind.PersonalGdbMdb,
            _ => DataSourceKind.FileGdb
        };
        var root = new GdbTreeNode
        {
            Key = "source:" + path,
            Name = Path.GetFileName(path.TrimEnd('\\', '/')),
            GdbPath = path,
            DataSourceKind = kind,
            IsSourceRoot = true,
            IsExpanded = true,
            TooltipText = path,
            TextWeight = FontWeights.SemiBold
        };
        root.DisplayText = root.Name;
        root.SearchText = root.Name;

        using IDataSourceSession session = PreviewerRuntime.Kernel.Open(path);
        IReadOnlyList<LayerCatalogDescriptor> catalog = session.GetLayerCatalog();
        // Containers are created in a first pass, so a layer listed before its container in the
        // catalog can still be placed under it.
        var containers = new Dictionary<string, GdbTreeNode>(StringComparer.Ordinal);
        foreach (LayerCatalogDescriptor item in catalog.Where(item => item.IsContainer))
        {
            containers[item.StableId] = new GdbTreeNode
            {
                Key = "container:" + item.StableId,
                Name = item.DisplayName ?? item.Name,
                DisplayText = item.DisplayName ?? item.Name,
                SearchText = item.Name,
                GdbPath = path,
                DataSourceKind = kind,
                StableLayerId = item.StableId,
                LayerCatalog = item,
                IconPath = IconRoot + "Feature Dataset_256.ico",
                IsExpanded = true
            };
        }

        // The second pass places every catalog item in catalog order. An item whose ParentStableId
        // names no known container goes directly under the source root.
        foreach (LayerCatalogDescriptor item in catalog)
        {
            // Cancellation is checked per item, because each layer may read metadata.
            ct.ThrowIfCancellationRequested();
            GdbTreeNode node = item.IsContainer
                ? containers[item.StableId]
                : BuildLayerNode(session, path, kind, item);
            GdbTreeNode parent = item.ParentStableId is not null && containers.TryGetValue(item.ParentStableId, out GdbTreeNode? container)
                ? container
                : root;
            parent.Children.Add(node);
        }

        return root;
    }

    private static GdbTreeNode BuildLayerNode(IDataSourceSession session, string path, DataSourceKind kind, LayerCatalogDescriptor item)
    {
        // An item without LayerIndex gets -1; no metadata is read for it and its key becomes
        // "layer:-1".
        int layerIndex = item.LayerIndex ?? -1;
        LayerMetadataDescriptor? metadata = null;
        if (layerIndex >= 0)
        {
            try
            {
                // Metadata is read from the session opened in BuildSourceNode, which is disposed
                // when that method returns, so every read happens during the catalog loop.
                metadata = session.GetLayerMetadata(layerIndex);
            }
            catch (Exception ex)
            {
                // The layer is still listed; its catalog issues and this log tell why it has no
                // fields.
                DiagnosticsLog.Error("图层元数据读取失败：" + item.Name + "，" + ex.Message);
            }
        }

        PreviewerGeometryKind geometry = item.GeometryKind;
        // The metadata's feature count is preferred over the catalog's; the count stays null when
        // neither has one.
        long? rowCount = metadata?.FeatureCount ?? item.FeatureCount;
        var node = new GdbTreeNode
        {
            Key = "layer:" + layerIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Name = item.Name,
            DisplayText = item.Name,
            SourceLayerName = item.Name,
            ItemType = ItemTypeOf(geometry),
            GdbPath = path,
            DataSourceKind = kind,
            LayerIndex = layerIndex,
            OriginalIndex = layerIndex,
            RowCount = rowCount,
            GeometryType = geometry,
            PreviewGeometryKind = geometry,
            SpatialRefName = metadata?.SpatialReferenceName ?? string.Empty,
            StableLayerId = item.StableId,
            LayerCatalog = item,
            LayerMetadata = metadata,
            LayerCapability = metadata?.Capability ?? item.Capability,
            LayerIssues = item.Issues,
            IconPath = IconOf(geometry)
        };
        LayerDisplayNamePolicy.Apply(node);
        // The tooltip has one line each for the catalog path, the spatial reference and every
        // issue message, with blank ones dropped.
        node.TooltipText = string.Join(Environment.NewLine, new[] { item.CatalogPath, node.SpatialRefName }
            .Concat(item.Issues.Select(issue => issue.Message))
            .Where(text => !string.IsNullOrWhiteSpace(text)));
        // Raster layers get no record-count row, so no attribute table can be opened from the tree
        // for them.
        if (geometry != PreviewerGeometryKind.Raster)
        {
            node.Children.Add(new GdbTreeNode
            {
                Key = node.Key + ":count",
                Name = "打开属性表",
                ItemType = "count",
                GdbPath = path,
                SourceLayerName = item.Name,
                LayerIndex = layerIndex,
                RowCount = rowCount
            });
        }

        foreach (FieldDescriptor field in metadata?.Fields ?? Array.Empty<FieldDescriptor>())
        {
            // The alias is shown only when it differs from the name ignoring case. For example,
            // Name "DLMC" with Alias "地类名称" shows "DLMC（地类名称）", while Alias "dlmc" shows just
            // "DLMC".
            string text = string.IsNullOrWhiteSpace(field.Alias) || string.Equals(field.Alias, field.Name, StringComparison.OrdinalIgnoreCase)
                ? field.Name
                : field.Name + "（" + field.Alias + "）";
            node.Children.Add(new GdbTreeNode
            {
                Key = node.Key + ":field:" + field.Name,
                Name = field.Name,
                DisplayText = text,
                SearchText = text,
                ItemType = "field",
                GdbPath = path,
                LayerIndex = layerIndex
            });
        }

        return node;
    }

    /// <summary>
    /// Geometry kinds not listed, including none, map to "table".
    /// </summary>
    private static string ItemTypeOf(PreviewerGeometryKind geometry) => geometry switch
    {
        PreviewerGeometryKind.Point or PreviewerGeometryKind.Multipoint => "point",
        PreviewerGeometryKind.Polyline => "line",
        PreviewerGeometryKind.Polygon or PreviewerGeometryKind.MultiPatch => "polygon",
        PreviewerGeometryKind.Annotation => "annotation",
        PreviewerGeometryKind.Raster => "raster",
        _ => "table"
    };

    /// <summary>
    /// Annotation layers use the polygon icon; unlisted kinds use the table icon.
    /// </summary>
    private static string? IconOf(PreviewerGeometryKind geometry) => geometry switch
    {
        PreviewerGeometryKind.Point or PreviewerGeometryKind.Multipoint => IconRoot + "Point_256.ico",
        PreviewerGeometryKind.Polyline => IconRoot + "Polyline_256.ico",
        PreviewerGeometryKind.Polygon or PreviewerGeometryKind.MultiPatch or PreviewerGeometryKind.Annotation => IconRoot + "Polygon_256.ico",
        PreviewerGeometryKind.Raster => IconRoot + "Raster Dataset_256.ico",
        _ => IconRoot + "Table_256.ico"
    };

    /// <summary>
    /// The layer name falls back to the node's Name when SourceLayerName is null, and the seventh
    /// argument is always null here.
    /// </summary>
    private static LayerActivationEventArgs BuildActivation(GdbTreeNode node)
        => new(node.GdbPath ?? string.Empty, node.LayerIndex, node.SourceLayerName ?? node.Name, node.ItemType ?? string.Empty,
            node.GeometryType, node.RowCount, null, node.DataSourceKind, node.SpatialRefName, node.LayerMetadata,
            node.LayerCapability, node.PreviewGeometryKind, node.StableLayerId, node.LayerCatalog);

    // ═══════════════════════════════════════════════════════════
    // Rows (UI thread)
    // ═══════════════════════════════════════════════════════════

    private IEnumerable<GdbTreeNode> EnumerateLayers()
    {
        // The stack is seeded with the sources reversed, and children are pushed in reverse, so
        // nodes pop in depth-first pre-order, matching the rows from top to bottom.
        var stack = new Stack<GdbTreeNode>(Enumerable.Reverse(_sources));
        while (stack.Count > 0)
        {
            GdbTreeNode node = stack.Pop();
            // A layer is yielded without descending into it. Its count and field children share
            // the "layer:" key prefix, so ItemType keeps them out; source roots and containers are
            // descended into.
            if (node.Key.StartsWith("layer:", StringComparison.Ordinal) && node.ItemType is not ("count" or "field"))
            {
                yield return node;
                continue;
            }

            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                stack.Push(node.Children[i]);
            }
        }
    }

    private void RebuildTree()
    {
        // The setting is read on every rebuild, so a change takes effect through
        // ApplySettingsChanged.
        bool showSourceCheck = AppSettings.Current.DataSourceCheckboxSelectsAllPreviewLayers;
        _items.Clear();
        _tree.Items.Clear();
        foreach (GdbTreeNode source in _sources)
        {
            source.VisibilityCheckVisibility = showSourceCheck ? Visibility.Visible : Visibility.Collapsed;
            _tree.Items.Add(CreateItem(source));
        }

        // Source checkboxes have no binding, so their state is set once their rows exist. The
        // current search text is then applied to the new rows.
        UpdateSourceChecks();
        ApplySearchFilter();
    }

    private TreeViewItem CreateItem(GdbTreeNode node)
    {
        var item = new TreeViewItem { Tag = node, IsExpanded = node.IsExpanded, Header = CreateHeader(node) };
        // Expanded and Collapsed bubble up from child items; without the OriginalSource check,
        // collapsing a child would also mark its ancestors as collapsed.
        item.Expanded += (_, e) => { if (e.OriginalSource == item) node.IsExpanded = true; };
        item.Collapsed += (_, e) => { if (e.OriginalSource == item) node.IsExpanded = false; };
        if (node.ItemType is not ("count" or "field") && !node.IsContainer)
        {
            // Only layers with geometry show a checkbox. Tables therefore can't be shown on the
            // map, and the source checkbox ignores them because it filters on this visibility.
            node.VisibilityCheckVisibility = BuildActivation(node).HasGeometry ? Visibility.Visible : Visibility.Collapsed;
            node.LegendPreviewSource = node.VisibilityCheckVisibility == Visibility.Visible ? CreateLegend(BuildActivation(node)) : null;
            item.ContextMenu = BuildLayerMenu(node);
        }
        else if (node.IsSourceRoot)
        {
            item.ContextMenu = BuildSourceMenu(node);
        }

        foreach (GdbTreeNode child in node.Children)
        {
            item.Items.Add(CreateItem(child));
        }

        // Registered after the children, so _items ends up holding every row of the tree.
        _items[node] = item;
        return item;
    }

    private FrameworkElement CreateHeader(GdbTreeNode node)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        var border = new Border { Child = row, CornerRadius = new CornerRadius(3), Padding = new Thickness(2, 0, 4, 0), ToolTip = node.TooltipText };
        // && binds tighter than ||: source roots, plus layer rows that are neither count nor field
        // rows, get a checkbox.
        if (node.IsSourceRoot || node.Key.StartsWith("layer:", StringComparison.Ordinal) && node.ItemType is not ("count" or "field"))
        {
            var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            // Bound, so the checkbox hides when VisibilityCheckVisibility is Collapsed.
            check.SetBinding(VisibilityProperty, new Binding(nameof(GdbTreeNode.VisibilityCheckVisibility)) { Source = node });
            if (node.IsSourceRoot)
            {
                // Shows the state of its layers (UpdateSourceChecks); a click sets all of them.
                check.Click += (_, _) => CheckAllLayersOfSource(node, check.IsChecked == true);
            }
            else
            {
                // TwoWay writes a click back to IsVisibleChecked. Its PropertyChanged reaches
                // LayerNode_PropertyChanged, which publishes the visible layers.
                check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(GdbTreeNode.IsVisibleChecked)) { Source = node, Mode = BindingMode.TwoWay });
            }

            row.Children.Add(check);
        }

        ImageSource? icon = LoadIcon(node.IconPath);
        if (icon is not null)
        {
            row.Children.Add(new Image { Source = icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        }

        if (node.LegendPreviewSource is not null)
        {
            row.Children.Add(new Image { Source = node.LegendPreviewSource, Width = 24, Height = 15, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        }

        var text = new TextBlock
        {
            Text = node.ItemType == "count" ? $"[打开属性表] - 共{node.RowCount ?? 0:N0}条记录" : node.DisplayText,
            Foreground = node.ItemType switch { "count" => Theme.AccentText, "field" => Theme.TextSecondary, _ => node.TextColor },
            FontWeight = node.TextWeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (node.ItemType == "count")
        {
            // The count row's DisplayText is replaced by the text actually shown.
            node.DisplayText = text.Text;
            text.Cursor = Cursors.Hand;
            text.TextDecorations = TextDecorations.Underline;
        }

        row.Children.Add(text);
        if (node.Key.StartsWith("layer:", StringComparison.Ordinal) && node.ItemType is not ("count" or "field"))
        {
            // Sets the batch highlight when the row is built; later changes come through
            // LayerNode_PropertyChanged.
            border.Background = node.IsBatchSelected ? Theme.Selection : Brushes.Transparent;
            // Removed first, so rebuilding the rows leaves one subscription per node.
            node.PropertyChanged -= LayerNode_PropertyChanged;
            node.PropertyChanged += LayerNode_PropertyChanged;
        }

        return border;
    }

    private void LayerNode_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not GdbTreeNode node)
        {
            return;
        }

        // The row is looked up in _items, so the highlight goes to the row of the latest rebuild,
        // not to one already discarded.
        if (e.PropertyName == nameof(GdbTreeNode.IsBatchSelected)
            && _items.TryGetValue(node, out TreeViewItem? item) && item.Header is Border border)
        {
            border.Background = node.IsBatchSelected ? Theme.Selection : Brushes.Transparent;
        }
        else if (e.PropertyName == nameof(GdbTreeNode.IsVisibleChecked))
        {
            // Each single checkbox change leads here; SetVisibleChecked suppresses the publishing
            // during bulk changes.
            OnLayerVisibilityChanged();
        }
    }

    private static ImageSource? LoadIcon(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // A URI or image that fails to load gives null, and the row is then drawn without an
            // icon.
            return BitmapFrame.Create(new Uri(path, UriKind.Absolute));
        }
        catch
        {
            // Icons are decoration only.
            return null;
        }
    }

    /// <summary>
    /// Continuous and two-field renderers get their own legend pictures; every other renderer
    /// shows its representative symbol.
    /// </summary>
    private static ImageSource CreateLegend(LayerActivationEventArgs activation)
    {
        PrestyleDocument document = SymbologySystem.ResolveDocument(activation, out _);
        return document.Renderer switch
        {
            BivariateColorRendererDefinition bivariate => SymbologyTreeLegendPreview.CreateBivariate(bivariate),
            UnclassedColorRendererDefinition unclassed => SymbologyTreeLegendPreview.CreateUnclassed(unclassed),
            _ => SymbologySystem.CreateLegendBitmap(SymbologySystem.RepresentativeSymbol(document.Renderer, document.Geometry))
        };
    }

    private void ApplySearchFilter()
    {
        // Surrounding spaces are ignored, and an empty term shows every row.
        string term = _searchBox.Text.Trim();
        foreach (TreeViewItem item in _tree.Items.OfType<TreeViewItem>())
        {
            ApplySearchFilter(item, term);
        }
    }

    /// <summary>
    /// A layer matches on its search text; a folder stays visible while any row below it does.
    /// Rows under a layer (count, fields) follow their layer.
    /// </summary>
    private static bool ApplySearchFilter(TreeViewItem item, string term)
    {
        var node = (GdbTreeNode)item.Tag;
        bool visible;
        if (node.IsSourceRoot || node.IsContainer)
        {
            visible = false;
            foreach (TreeViewItem child in item.Items.OfType<TreeViewItem>())
            {
                // |= evaluates the call every time, so every child is filtered even after an
                // earlier child has matched.
                visible |= ApplySearchFilter(child, term);
            }

            // With an empty term a folder stays visible even when it has no rows below it.
            visible |= term.Length == 0;
        }
        else
        {
            // The rows below a layer are not visited: they keep their own visibility and are shown
            // or hidden along with their layer's row.
            visible = term.Length == 0 || node.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase);
        }

        item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        return visible;
    }

    // ═══════════════════════════════════════════════════════════
    // Selection, visibility and menus
    // ═══════════════════════════════════════════════════════════

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only layer rows activate; source roots, containers, count rows and field rows are
        // ignored.
        if (e.NewValue is not TreeViewItem { Tag: GdbTreeNode node } || node.ItemType is "count" or "field" || node.IsSourceRoot || node.IsContainer)
        {
            return;
        }

        LayerActivated?.Invoke(this, BuildActivation(node));
    }

    /// <summary>
    /// Ctrl+click toggles a layer in the batch and activates the batch; a plain click clears the
    /// batch; a click on the record-count row opens the attribute table.
    /// </summary>
    private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        TreeViewItem? item = FindItem(e.OriginalSource as DependencyObject);
        // Clicks on a checkbox pass through untouched, so toggling visibility neither clears nor
        // changes the batch.
        if (item?.Tag is not GdbTreeNode node || e.OriginalSource is CheckBox || FindParent<CheckBox>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        if (node.ItemType == "count")
        {
            // The layer that owns the count row is found by searching every layer's children.
            GdbTreeNode? layer = EnumerateLayers().FirstOrDefault(candidate => candidate.Children.Contains(node));
            if (layer is not null)
            {
                // Marked handled so the count row does not become the selected item.
                e.Handled = true;
                // Not awaited; OpenAttributeTableAsync logs its own failures while building or
                // loading the window.
                _ = OpenAttributeTableAsync(layer);
            }

            return;
        }

        // Any layer row counts here, including tables and rasters.
        bool isLayer = node.Key.StartsWith("layer:", StringComparison.Ordinal) && node.ItemType != "field";
        if (isLayer && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            node.IsBatchSelected = !node.IsBatchSelected;
            // Handled, so the Ctrl+click does not also change the tree selection and raise
            // LayerActivated.
            e.Handled = true;
            IReadOnlyList<LayerActivationEventArgs> batch = GetBatchActivations();
            // Unchecking the last batch layer raises nothing.
            if (batch.Count > 0)
            {
                BatchLayersActivated?.Invoke(this, batch);
            }

            return;
        }

        // A plain click on any other row clears the whole batch; the tree then handles the click
        // normally.
        foreach (GdbTreeNode layer in EnumerateLayers())
        {
            layer.IsBatchSelected = false;
        }
    }

    private IReadOnlyList<LayerActivationEventArgs> GetBatchActivations()
        => EnumerateLayers().Where(node => node.IsBatchSelected).Select(BuildActivation).ToArray();

    private static TreeViewItem? FindItem(DependencyObject? source) => FindParent<TreeViewItem>(source);

    private static T? FindParent<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null and not T)
        {
            // Elements that are not Visuals, such as text content, have no visual parent, so the
            // logical parent is used for them.
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }

        return source as T;
    }

    private void OnLayerVisibilityChanged()
    {
        // Source checkboxes are refreshed even while publishing is suppressed.
        UpdateSourceChecks();
        if (!_suppressVisibilityEvents)
        {
            VisibleLayersChanged?.Invoke(this, GetVisibleLayerActivations());
        }
    }

    /// <summary>
    /// The publishing flag is raised while nodes change, because each change would otherwise
    /// publish on its own; the finally block lowers it even if a setter throws. Unchecks run first,
    /// so a node in both lists ends up checked.
    /// </summary>
    private void SetVisibleChecked(IEnumerable<GdbTreeNode> check, IEnumerable<GdbTreeNode> uncheck)
    {
        _suppressVisibilityEvents = true;
        try
        {
            foreach (GdbTreeNode node in uncheck)
            {
                node.IsVisibleChecked = false;
            }

            foreach (GdbTreeNode node in check)
            {
                node.IsVisibleChecked = true;
            }
        }
        finally
        {
            _suppressVisibilityEvents = false;
        }

        // Refreshed once after all changes instead of once per node.
        UpdateSourceChecks();
    }

    private void CheckAllLayersOfSource(GdbTreeNode source, bool isChecked)
    {
        // Only layers with a visible checkbox are affected, so tables stay unchecked.
        GdbTreeNode[] layers = LayersOf(source).Where(node => node.VisibilityCheckVisibility == Visibility.Visible).ToArray();
        // With WPF's default two-state CheckBox, a click on an indeterminate box makes it
        // unchecked, which clears every layer of the source.
        SetVisibleChecked(isChecked ? layers : Array.Empty<GdbTreeNode>(), isChecked ? Array.Empty<GdbTreeNode>() : layers);
        // Published once after the bulk change, since SetVisibleChecked suppresses per-node
        // events.
        VisibleLayersChanged?.Invoke(this, GetVisibleLayerActivations());
    }

    /// <summary>
    /// A source's checkbox shows checked when all its checkable layers are, unchecked when none
    /// are, and indeterminate otherwise.
    /// </summary>
    private void UpdateSourceChecks()
    {
        foreach (GdbTreeNode source in _sources)
        {
            GdbTreeNode[] layers = LayersOf(source).Where(node => node.VisibilityCheckVisibility == Visibility.Visible).ToArray();
            if (_items.TryGetValue(source, out TreeViewItem? item)
                && item.Header is Border { Child: StackPanel row }
                && row.Children.OfType<CheckBox>().FirstOrDefault() is { } check)
            {
                int checkedCount = layers.Count(node => node.IsVisibleChecked);
                // For example, 3 checkable layers with 1 checked gives null (indeterminate), and a
                // source with no checkable layers shows unchecked.
                check.IsChecked = checkedCount == 0 ? false : checkedCount == layers.Length ? true : null;
            }
        }
    }

    private IEnumerable<GdbTreeNode> LayersOf(GdbTreeNode source)
        => EnumerateLayers().Where(node => ReferenceEquals(SourceOf(node), source));

    private GdbTreeNode? SourceOf(GdbTreeNode layer)
        => _sources.FirstOrDefault(source => LayoutSourceReferenceStore.PathsEqual(source.GdbPath ?? string.Empty, layer.GdbPath ?? string.Empty));

    private ContextMenu BuildLayerMenu(GdbTreeNode node)
    {
        var menu = new ContextMenu { Style = UiKit.ContextMenuStyle() };
        AddMenuItem(menu, "打开属性表", () => _ = OpenAttributeTableAsync(node));
        AddMenuItem(menu, "缩放至图层", () => LayerZoomRequested?.Invoke(this, BuildActivation(node)));
        AddMenuItem(menu, "预览所选图层", () =>
        {
            IReadOnlyList<LayerActivationEventArgs> batch = GetBatchActivations();
            // Previews the batch when there is one, otherwise only the clicked layer.
            BatchLayerPreviewRequested?.Invoke(this, batch.Count > 0 ? batch : new[] { BuildActivation(node) });
        });
        menu.Items.Add(UiKit.MenuSeparator());
        AddMenuItem(menu, "符号系统…", () => OpenSymbologyDialog(node));
        return menu;
    }

    private ContextMenu BuildSourceMenu(GdbTreeNode source)
    {
        var menu = new ContextMenu { Style = UiKit.ContextMenuStyle() };
        AddMenuItem(menu, "移除数据源", () => RemoveSource(source));
        return menu;
    }

    private static void AddMenuItem(ContextMenu menu, string header, Action action)
    {
        var item = new MenuItem { Header = header, Style = UiKit.MenuItemStyle() };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private void RemoveSource(GdbTreeNode source)
    {
        IReadOnlyList<string> paths = new[] { source.GdbPath ?? string.Empty };
        // With several handlers subscribed, only the last handler's return value decides, as for
        // any multicast delegate that returns a value.
        if (DataSourcesRemoving is not null && !DataSourcesRemoving(paths))
        {
            return;
        }

        // Worked out before removal, because afterwards LayersOf can no longer find this source's
        // layers.
        bool hadVisibleLayers = LayersOf(source).Any(node => node.IsVisibleChecked);
        _sources.Remove(source);
        RebuildTree();
        if (hadVisibleLayers)
        {
            VisibleLayersChanged?.Invoke(this, GetVisibleLayerActivations());
        }

        // Published on every removal, whether or not layers were visible.
        DataSourcesChanged?.Invoke(this, GetLoadedDataSourcePaths());
    }

    // ═══════════════════════════════════════════════════════════
    // Attribute tables and symbology
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// An open window for the same layer is brought forward instead of opening a second one. A new
    /// window is shown before LoadAsync, because loading makes it the owner of a progress dialog.
    /// </summary>
    private async Task OpenAttributeTableAsync(GdbTreeNode node)
    {
        LayerActivationEventArgs activation = BuildActivation(node);
        // A second request for the same layer only activates the open window.
        AttributeTableWindow? existing = _attributeWindows.FirstOrDefault(window => window.MatchesLayer(activation));
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        try
        {
            var window = new AttributeTableWindow(activation.GdbPath, activation.LayerIndex, activation.LayerName,
                activation.DataSourceKind, activation, node.DisplayText)
            {
                Owner = Window.GetWindow(this)
            };
            window.FeatureLocateRequested += (_, e) => AttributeFeatureLocateRequested?.Invoke(this, e);
            window.FeatureSelectionPreviewRequested += (_, e) => AttributeFeatureSelectionPreviewRequested?.Invoke(this, e);
            // Removed on close, so closed windows no longer take map selections or block opening a
            // new one.
            window.Closed += (_, _) => _attributeWindows.Remove(window);
            // Registered before loading starts, so a repeated request during the load brings this
            // window forward instead of opening another.
            _attributeWindows.Add(window);
            window.Show();
            await window.LoadAsync();
        }
        catch (Exception ex)
        {
            // A failure is only logged; the window may already be on screen.
            DiagnosticsLog.Error("属性表加载失败：" + activation.LayerName + "，" + ex.Message);
        }
    }

    /// <summary>
    /// Apply and OK both store the working document and raise SymbologyChanged; the legend patch
    /// is redrawn afterwards.
    /// </summary>
    private void OpenSymbologyDialog(GdbTreeNode node)
    {
        LayerActivationEventArgs activation = BuildActivation(node);
        PrestyleDocument document = SymbologySystem.ResolveDocument(activation, out _);
        var context = new SymbologyDialogContext(
            activation.LayerName,
            SymbologySystem.GeometryOf(activation),
            activation.LayerMetadata?.Fields ?? Array.Empty<FieldDescriptor>(),
            document);
        var dialog = new SymbologyDialogV2(context, new SymbologyFieldAnalysisService(activation.GdbPath, activation.LayerIndex))
        {
            Owner = Window.GetWindow(this)
        };
        // Apply saves through ResultApplied while the dialog stays open; OK saves after ShowDialog
        // returns true.
        dialog.ResultApplied += (_, _) => SaveSymbology(activation, dialog.Result);
        if (dialog.ShowDialog() == true)
        {
            SaveSymbology(activation, dialog.Result);
        }
    }

    private void SaveSymbology(LayerActivationEventArgs activation, PrestyleDocument working)
    {
        // The dialog keeps editing its working document, so listeners get a copy.
        PrestyleDocument document = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(working));
        string identity = SymbologySystem.Identity(activation);
        // The fingerprint of the stored document is taken before saving, so listeners learn
        // whether the rendering changed, for example false when only non-rendering settings were
        // edited.
        string before = SymbologySystem.ResolveDocument(activation, out _).RenderFingerprint();
        SymbologySystem.SaveDocument(identity, activation.LayerName, document);
        SymbologyChanged?.Invoke(this, new LayerSymbologyChangedEventArgs(identity, document, before != document.RenderFingerprint()));
        // Rows are rebuilt so the legend patch shows the new symbology.
        RebuildTree();
    }
}
