/*
 * Builds the symbology dialog's editors: a dictionary renderer panel that edits up to three match
 * fields, a default symbol and a rule list, plus a stacked-layer symbol editor with a layer list
 * and a property pane. BuildDictionary writes edits straight into the renderer definition and
 * calls BuildEditor to redraw after structural changes. Legend rows link back to their rules so a
 * click opens the right detail view. In the symbol editor, the selection-changed handler, the
 * toolbar buttons and the exposed delegates all share one set of local functions. After each
 * change, those functions report upward through the callbacks and then rebuild the list.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    private void BuildDictionary(Panel configuration, Panel legend, DictionaryRendererDefinition renderer)
    {
        Section(configuration, "字段");
        // Shows at least one and at most three field rows. With 0 fields this is one row, with 2
        // fields two rows, and with 5 fields only the first three.
        for (var fieldIndex = 0; fieldIndex < Math.Min(3, Math.Max(1, renderer.Fields.Count)); fieldIndex++)
        {
            // Copies the loop variable so each row's callback keeps its own position.
            var index = fieldIndex;
            // Only rows after the first offer removal. A blank name deletes the field at this
            // position, and later fields shift down one slot. A name at an existing position
            // replaces that field, and a name past the end is appended.
            configuration.Children.Add(FieldRow($"字段 {fieldIndex + 1}", renderer.Fields.ElementAtOrDefault(fieldIndex)?.Name, false, fieldIndex > 0, name =>
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    if (index < renderer.Fields.Count)
                    {
                        renderer.Fields.RemoveAt(index);
                        BuildEditor();
                    }
                }
                else if (index < renderer.Fields.Count)
                {
                    renderer.Fields[index] = FieldReference(name);
                }
                else
                {
                    renderer.Fields.Add(FieldReference(name));
                }
            }));
        }
        // Unchecking drops the default symbol entirely. Checking it again makes a fresh default
        // for the current geometry rather than restoring the earlier one.
        configuration.Children.Add(CheckRow("默认符号", renderer.DefaultSymbol is not null, value => renderer.DefaultSymbol = value ? SymbolDefinition.CreateDefault(_context.Geometry) : null, BuildEditor));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
        actions.Children.Add(Button("添加规则", (_, _) =>
        {
            // The id is numbered from the current rule count: with 2 rules the new one gets
            // rule-3. Its only condition is IsNotNull on the first configured field, or on
            // FirstFieldName(false) when no field is set yet.
            renderer.Rules.Add(new DictionaryRuleDefinition
            {
                Id = $"rule-{renderer.Rules.Count + 1}",
                Label = "新规则",
                Conditions =
                [
                    new DictionaryConditionDefinition
                    {
                        Field = renderer.Fields.FirstOrDefault()?.Name ?? FirstFieldName(false),
                        Operator = DictionaryOperator.IsNotNull
                    }
                ],
                Symbol = SymbolDefinition.CreateDefault(_context.Geometry)
            });
            // Rebuilds the whole editor so the new rule appears in the legend.
            BuildEditor();
        }));
        configuration.Children.Add(actions);
        // The second column joins the field names of all the rule's conditions with a full-width
        // semicolon. The label callback writes edits straight back to the rule.
        var rows = renderer.Rules.Select(rule => new LegendClassRow(rule.Symbol, string.Join("；", rule.Conditions.Select(condition => condition.Field)), rule.Label, null, text => rule.Label = text)).ToArray();
        // Rows come from Rules in the same order, so zipping pairs each row with its own rule. The
        // row instances are the keys, so the lookup works by reference.
        var byRow = rows.Zip(renderer.Rules).ToDictionary(pair => pair.First, pair => pair.Second);
        var displayRows = rows.ToList();
        if (renderer.DefaultSymbol is not null)
        {
            // The default row is added after the map is built and is not in it, so clicking it
            // falls through to ShowSymbolDetail.
            displayRows.Add(new LegendClassRow(renderer.DefaultSymbol, "默认", "默认符号"));
        }
        legend.Children.Add(BuildLegendGrid(displayRows, row =>
        {
            if (byRow.TryGetValue(row, out var rule))
            {
                ShowDictionaryDetail(row, rule, renderer);
            }
            else
            {
                ShowSymbolDetail(row);
            }
        }));
    }

    private FrameworkElement BuildSymbolEditor(SymbolDefinition symbol, Action changed, Action? structureChanged = null, SymbolLayerDefinition? mappedPrimary = null, Func<IReadOnlyList<string>>? mappedColors = null)
    {
        // Runs first so every layer read below, and by the callbacks, sees the current schema.
        symbol.PromoteToCurrentSchema();
        // Row 0 holds the layer list card and row 1 the property card, which takes the remaining
        // height.
        var root = new Grid { Margin = new Thickness(4, 8, 4, 4) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        var addButton = LayerToolButton("\uE710", "添加图层");
        var deleteButton = LayerToolButton("\uE74D", "删除图层");
        var duplicateButton = LayerToolButton("\uE8C8", "复制图层");
        var upButton = LayerToolButton("\uE74A", "上移图层");
        var downButton = LayerToolButton("\uE74B", "下移图层");
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(addButton);
        // Only the buttons after the add button get a left gap, so the toolbar's left edge stays
        // flush.
        foreach (var layerAction in new[] { duplicateButton, upButton, downButton, deleteButton })
        {
            layerAction.Margin = new Thickness(4, 0, 0, 0);
            toolbar.Children.Add(layerAction);
        }

        var layerHeader = new Grid { Margin = new Thickness(10, 7, 8, 6) };
        layerHeader.ColumnDefinitions.Add(new ColumnDefinition());
        layerHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layerHeader.Children.Add(new TextBlock { Text = "图层清单", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(toolbar, 1);
        layerHeader.Children.Add(toolbar);

        // The height range keeps roughly a few rows visible and makes longer layer stacks scroll
        // inside the list.
        var layerList = new ListBox { Background = Theme.Surface, BorderThickness = new Thickness(0), Padding = new Thickness(6, 0, 6, 6), MinHeight = 104, MaxHeight = 152, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
        var listPanel = new Grid();
        listPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        listPanel.RowDefinitions.Add(new RowDefinition());
        listPanel.Children.Add(layerHeader);
        Grid.SetRow(layerList, 1);
        listPanel.Children.Add(layerList);
        var listCard = new Border
        {
            Child = listPanel,
            Background = Theme.Surface,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        root.Children.Add(listCard);

        var propertyScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(12, 8, 12, 10)
        };
        var detailPanel = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        detailPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detailPanel.RowDefinitions.Add(new RowDefinition());
        var propertyHeader = new Grid { Margin = new Thickness(2, 0, 0, 6) };
        propertyHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        propertyHeader.ColumnDefinitions.Add(new ColumnDefinition());
        propertyHeader.Children.Add(new TextBlock { Text = "图层属性", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        var propertyRule = new Border { Height = 1, Background = Theme.Divider, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(propertyRule, 1);
        propertyHeader.Children.Add(propertyRule);
        detailPanel.Children.Add(propertyHeader);
        var detailCard = new Border
        {
            Child = propertyScroll,
            Background = Theme.SurfaceSubtle,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        Grid.SetRow(detailCard, 1);
        detailPanel.Children.Add(detailCard);
        Grid.SetRow(detailPanel, 1);
        root.Children.Add(detailPanel);
        var ignoreSelection = false;
        SymbolLayerDefinition? selectedLayer = null;
        // Records the chosen layer and opens its property editor. The editor gets the same add,
        // delete and duplicate functions used by the toolbar, plus the move buttons.
        layerList.SelectionChanged += (_, _) =>
        {
            if (ignoreSelection)
            {
                return;
            }
            if (layerList.SelectedItem is ListBoxItem { Tag: SymbolLayerEntry entry })
            {
                selectedLayer = entry.Layer;
                ShowLayerEditor(entry.Layer, symbol, changed, AddLayer, DeleteSelectedLayer, DuplicateSelectedLayer, upButton, downButton);
            }
        };
        // The add button opens a menu of the layer types this geometry accepts.
        addButton.Click += (_, _) =>
        {
            var menu = new ContextMenu { Style = UiKit.ContextMenuStyle(), PlacementTarget = addButton, Placement = PlacementMode.Bottom };
            foreach (var type in AvailableLayerTypes())
            {
                var item = new MenuItem { Header = "添加" + type + "图层", Style = UiKit.MenuItemStyle() };
                item.Click += (_, _) => AddLayer(type);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        deleteButton.Click += (_, _) => DeleteSelectedLayer();
        duplicateButton.Click += (_, _) => DuplicateSelectedLayer();
        upButton.Click += (_, _) => MoveSelectedLayer(-1);
        downButton.Click += (_, _) => MoveSelectedLayer(1);
        // Stores the local functions in instance fields so other code can drive the same
        // operations. Each call to BuildSymbolEditor replaces them with functions bound to this
        // symbol and list.
        _addSymbolLayerForSmoke = AddLayer;
        _removeSelectedSymbolLayerForSmoke = DeleteSelectedLayer;
        _duplicateSelectedSymbolLayerForSmoke = DuplicateSelectedLayer;
        _moveSelectedSymbolLayerForSmoke = MoveSelectedLayer;
        // Fills the list and selects the mapped layer, else the first one, so its properties show
        // at once.
        RefreshLayers(null);
        return root;

        void AddLayer(string kind)
        {
            // kind is one of the names AvailableLayerTypes offers for this geometry ("标记",
            // "笔划", "填充"); other names, or a symbol that already has 16 layers, add nothing.
            if (symbol.Layers.Count >= 16 || !AvailableLayerTypes().Contains(kind, StringComparer.Ordinal))
            {
                return;
            }
            SymbolLayerDefinition layer = kind switch
            {
                "笔划" => SolidStrokeLayerDefinition.CreateDefault(),
                "填充" => new SolidFillLayerDefinition(),
                _ => ShapeMarkerLayerDefinition.CreateDefault()
            };
            // Each new layer gets a free id, and a marker sits at the centroid of a polygon or on
            // the vertices of a point.
            layer.LayerId = symbol.NextLayerId(LayerIdStem(layer));
            if (layer is ShapeMarkerLayerDefinition marker)
            {
                marker.Placement = symbol.Geometry == SymbolGeometryKind.Polygon ? SymbolMarkerPlacement.Centroid : SymbolMarkerPlacement.Vertices;
            }
            if (layer is SolidStrokeLayerDefinition added)
            {
                // Caps the new stroke at 2 with a floor of 0.5. Existing stroke widths of 0.5 and 1
                // give 1.5, a single width of 3 gives 2, and a symbol without strokes gives 0.5.
                added.Width = Math.Max(0.5, Math.Min(2, symbol.Layers.OfType<SolidStrokeLayerDefinition>().Sum(item => item.Width)));
            }
            symbol.Layers.Add(layer);
            // A polygon that gains its first marker needs a size binding.
            symbol.RepairBindings();
            AfterStructureChange(layer);
        }

        bool DeleteSelectedLayer()
        {
            // Refuses when no row is selected, when only one layer is left or when the row is the
            // mapped layer, so a symbol never drops below one layer or loses its mapped layer.
            if (layerList.SelectedItem is not ListBoxItem { Tag: SymbolLayerEntry { Layer: var layer } } || symbol.Layers.Count <= 1
                || ReferenceEquals(layer, mappedPrimary))
            {
                return false;
            }
            var index = symbol.Layers.IndexOf(layer);
            symbol.Layers.RemoveAt(index);
            // Bindings that named the removed layer move to the remaining layers.
            symbol.RepairBindings();
            // After removal the topmost remaining layer is selected, not the neighbour of the
            // deleted one.
            AfterStructureChange(symbol.Layers[^1]);
            return true;
        }

        bool DuplicateSelectedLayer()
        {
            if (symbol.Layers.Count >= 16 || layerList.SelectedItem is not ListBoxItem { Tag: SymbolLayerEntry selected })
            {
                return false;
            }
            var index = symbol.Layers.IndexOf(selected.Layer);
            var layer = CloneLayer(selected.Layer);
            // Places the copy directly after the original and selects the copy.
            symbol.Layers.Insert(index + 1, layer);
            AfterStructureChange(layer);
            return true;
        }

        bool MoveSelectedLayer(int offset)
        {
            if (layerList.SelectedItem is not ListBoxItem { Tag: SymbolLayerEntry selected })
            {
                return false;
            }
            var from = symbol.Layers.IndexOf(selected.Layer);
            var to = from + offset;
            // Rejects moves past either end: offset -1 at index 0 gives -1, and offset +1 on the
            // last layer gives Count. Both return false with no change.
            if (to < 0 || to >= symbol.Layers.Count)
            {
                return false;
            }
            (symbol.Layers[from], symbol.Layers[to]) = (symbol.Layers[to], symbol.Layers[from]);
            // Selection follows the moved layer to its new position.
            AfterStructureChange(selected.Layer);
            return true;
        }

        // Order matters: both callbacks see the final layer list before the list view is rebuilt
        // around the new selection.
        void AfterStructureChange(SymbolLayerDefinition? selected)
        {
            selectedLayer = selected;
            structureChanged?.Invoke();
            changed();
            RefreshLayers(selected);
        }

        // Point symbols take only markers, line symbols only strokes, polygons all three kinds.
        IReadOnlyList<string> AvailableLayerTypes() => symbol.Geometry switch
        {
            SymbolGeometryKind.Point => ["标记"],
            SymbolGeometryKind.Line => ["笔划"],
            _ => ["标记", "笔划", "填充"]
        };

        static string LayerIdStem(SymbolLayerDefinition layer) => layer switch
        {
            ShapeMarkerLayerDefinition => "marker",
            SolidStrokeLayerDefinition => "stroke",
            _ => "fill"
        };

        // The copy gets a free id with its kind's stem, so ids stay unique within the symbol.
        SymbolLayerDefinition CloneLayer(SymbolLayerDefinition layer)
        {
            var copy = layer.Clone();
            copy.LayerId = symbol.NextLayerId(LayerIdStem(layer));
            return copy;
        }

        // Rebuilds every row from symbol.Layers. A kind is numbered only when it appears more than
        // once, so kinds A, B, A are named "A 1", "B", "A 2". The names are published to the
        // dialog, Add is disabled at 16 layers, and the selection goes to selected, else the
        // mapped layer, else the first row, whose editor is then shown.
        void RefreshLayers(SymbolLayerDefinition? selected)
        {
            var counts = symbol.Layers.GroupBy(LayerKindName).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var entries = new List<SymbolLayerEntry>();
            foreach (var layer in symbol.Layers)
            {
                var kind = LayerKindName(layer);
                seen[kind] = seen.GetValueOrDefault(kind) + 1;
                var name = counts[kind] > 1 ? $"{kind} {seen[kind]}" : kind;
                // The mapped layer takes its colour from the ramp, so it gets the mapped editors.
                var mapped = ReferenceEquals(layer, mappedPrimary) && mappedColors is not null;
                entries.Add(layer switch
                {
                    SolidStrokeLayerDefinition stroke => new SymbolLayerEntry(layer, name, mapped ? "色带映射笔划" : StrokeTypeName(stroke),
                        () => mapped ? MappedStrokeLayerEditor(stroke, mappedColors!(), LayerChanged) : StrokeLayerEditor(stroke, LayerChanged)),
                    ShapeMarkerLayerDefinition marker => new SymbolLayerEntry(layer, name, mapped ? "色带映射标记" : "形状标记",
                        () => mapped ? MappedMarkerLayerEditor(marker, mappedColors!(), LayerChanged) : MarkerLayerEditor(marker, LayerChanged)),
                    _ => new SymbolLayerEntry(layer, name, (mapped ? "色带映射" : string.Empty) + FillTypeName(layer),
                        () => mapped
                            ? MappedFillLayerEditor(layer, mappedColors!(), LayerChanged, type => ChangeFillType(layer, type), RefreshEditor)
                            : FillLayerEditor(layer, LayerChanged, type => ChangeFillType(layer, type), RefreshEditor))
                });
            }

            ignoreSelection = true;
            try
            {
                layerList.Items.Clear();
                foreach (var entry in entries)
                {
                    layerList.Items.Add(new ListBoxItem
                    {
                        Tag = entry,
                        Content = SymbolLayerListRow(entry, symbol, changed, ReferenceEquals(entry.Layer, mappedPrimary) ? mappedColors : null),
                        Style = SymbolLayerListItemStyle()
                    });
                }
                _visibleSymbolLayerNames = entries.Select(entry => entry.Name).ToArray();
                addButton.IsEnabled = entries.Count < 16;
                var target = selected ?? mappedPrimary;
                layerList.SelectedItem = layerList.Items.OfType<ListBoxItem>()
                        .FirstOrDefault(item => item.Tag is SymbolLayerEntry entry && ReferenceEquals(entry.Layer, target))
                    ?? layerList.Items.OfType<ListBoxItem>().FirstOrDefault();
            }
            finally
            {
                ignoreSelection = false;
            }

            if (layerList.SelectedItem is ListBoxItem { Tag: SymbolLayerEntry current })
            {
                selectedLayer = current.Layer;
                ShowLayerEditor(current.Layer, symbol, changed, AddLayer, DeleteSelectedLayer, DuplicateSelectedLayer, upButton, downButton);
            }
        }

        // Puts the layer's editor in the property pane and sets the toolbar: delete needs more than
        // one layer and never takes the mapped layer, duplicate needs room under the 16-layer cap,
        // and up and down follow the layer's index.
        void ShowLayerEditor(SymbolLayerDefinition layer, SymbolDefinition owner, Action layerChanged, Action<string> add,
            Func<bool> delete, Func<bool> duplicate, Button up, Button down)
        {
            var entry = layerList.Items.OfType<ListBoxItem>().Select(item => item.Tag).OfType<SymbolLayerEntry>()
                .FirstOrDefault(candidate => ReferenceEquals(candidate.Layer, layer));
            propertyScroll.Content = entry?.Editor();
            deleteButton.IsEnabled = owner.Layers.Count > 1 && !ReferenceEquals(layer, mappedPrimary);
            duplicateButton.IsEnabled = owner.Layers.Count < 16;
            var index = owner.Layers.IndexOf(layer);
            up.IsEnabled = index > 0;
            down.IsEnabled = index >= 0 && index < owner.Layers.Count - 1;
        }

        // Rebuilds the pane for the selected layer, for editors whose rows depend on the values.
        void RefreshEditor()
        {
            if (selectedLayer is not null)
            {
                ShowLayerEditor(selectedLayer, symbol, changed, AddLayer, DeleteSelectedLayer, DuplicateSelectedLayer, upButton, downButton);
            }
        }

        // Reports a property edit and redraws the selected row's thumbnail.
        void LayerChanged()
        {
            changed();
            if (layerList.SelectedItem is ListBoxItem { Tag: SymbolLayerEntry entry } item)
            {
                item.Content = SymbolLayerListRow(entry, symbol, changed, ReferenceEquals(entry.Layer, mappedPrimary) ? mappedColors : null);
            }
        }

        // Replaces a fill with another fill type at the same index. LayerId, Enabled, colour and
        // opacity are kept; a hatch gets a transparent background and a gradient runs from a 0.45
        // blend of white and the colour to the colour. The mapped layer follows its replacement.
        void ChangeFillType(SymbolLayerDefinition source, string type)
        {
            var index = symbol.Layers.IndexOf(source);
            if (index < 0 || !source.IsFillLayer() || string.Equals(FillTypeName(source), type, StringComparison.Ordinal))
            {
                return;
            }
            var color = source.ColorValue();
            var opacity = source.OpacityValue();
            SymbolLayerDefinition replacement = type switch
            {
                "影线填充" => new HatchFillLayerDefinition { LayerId = source.LayerId, Enabled = source.Enabled, ForegroundColor = color, ForegroundOpacity = opacity, BackgroundColor = "#FFFFFF", BackgroundOpacity = 0, Pattern = HatchPattern.DiagonalCross, Spacing = 8, StrokeWidth = 1 },
                "渐变填充" => new GradientFillLayerDefinition { LayerId = source.LayerId, Enabled = source.Enabled, GradientType = GradientFillType.Linear, Angle = 0, Stops = [new GradientStopDefinition { Offset = 0, Color = PrestyleClassification.InterpolateOklchColor("#FFFFFF", color, 0.45), Opacity = opacity }, new GradientStopDefinition { Offset = 1, Color = color, Opacity = opacity }] },
                _ => new SolidFillLayerDefinition { LayerId = source.LayerId, Enabled = source.Enabled, Color = color, Opacity = opacity }
            };
            symbol.Layers[index] = replacement;
            if (ReferenceEquals(source, mappedPrimary))
            {
                mappedPrimary = replacement;
            }
            AfterStructureChange(replacement);
        }
    }

    /// <summary>
    /// The content is an icon glyph, so the label is set as both tooltip and automation name. That
    /// gives screen readers text instead of the glyph.
    /// </summary>
    private static Button LayerToolButton(string glyph, string label)
    {
        var button = new Button
        {
            Content = glyph,
            Style = DialogButtonStyle(),
            Width = 28,
            MinWidth = 28,
            Height = 28,
            Padding = new Thickness(0),
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons"),
            FontSize = 13,
            ToolTip = label
        };
        AutomationProperties.SetName(button, label);
        return button;
    }

    private static FrameworkElement SymbolLayerListRow(SymbolLayerEntry entry, SymbolDefinition symbol, Action changed, Func<IReadOnlyList<string>>? mappedColors = null)
    {
        var row = new Grid { Height = 42 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // The box is disabled when this layer is the only enabled one. With layer A on and layer B
        // off, A's box is locked and B's stays usable.
        var enabled = new CheckBox
        {
            IsChecked = entry.Layer.Enabled,
            IsEnabled = !entry.Layer.Enabled || symbol.Layers.Count(layer => layer.Enabled) > 1,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // Rechecks the enabled count at click time, because other layers may have changed since
        // the row was built. Unchecking the last visible layer is reverted without calling
        // changed.
        enabled.Click += (_, _) =>
        {
            var checkedNow = enabled.IsChecked == true;
            if (!checkedNow && symbol.Layers.Count(layer => layer.Enabled) <= 1)
            {
                enabled.IsChecked = true;
                return;
            }
            entry.Layer.Enabled = checkedNow;
            changed();
        };
        row.Children.Add(enabled);
        // With mapped colors the thumb shows the whole color ramp at this layer's opacity. The
        // ramp colors are read once, when the row is built. Without them it shows the layer's own
        // preview.
        var thumb = new Border
        {
            Width = 50,
            Height = 26,
            Background = Theme.SurfaceSubtle,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = mappedColors is null
                ? SymbolLayerPreview(entry.Layer)
                : CompactRamp(mappedColors(), entry.Layer.OpacityValue())
        };
        Grid.SetColumn(thumb, 1);
        row.Children.Add(thumb);
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = entry.Name, Foreground = Theme.TextPrimary, FontSize = 12, FontWeight = FontWeights.SemiBold });
        labels.Children.Add(new TextBlock { Text = entry.Type, Foreground = Theme.TextSecondary, FontSize = 10.5, Margin = new Thickness(0, 1, 0, 0) });
        Grid.SetColumn(labels, 2);
        row.Children.Add(labels);
        return row;
    }

    private static FrameworkElement SymbolLayerPreview(SymbolLayerDefinition layer)
    {
        var resolved = layer.Resolve();
        if (layer.IsFillLayer())
        {
            // The rectangle is offset by half a pixel so the 1-pixel border sits on pixel centres,
            // then stretched to fill the 42×16 image.
            return new Image
            {
                Width = 42,
                Height = 16,
                Stretch = Stretch.Fill,
                Source = new DrawingImage(new GeometryDrawing(SymbolDrawingFactory.FillBrush(resolved), new Pen(Theme.Border, 1), new RectangleGeometry(new Rect(.5, .5, 41, 15))))
            };
        }
        if (layer is SolidStrokeLayerDefinition strokeLayer)
        {
            var geometry = new LineGeometry(new Point(1, 12), new Point(21, 4));
            // The preview width is clamped to 1–5, so a stored width of 8 draws at 5 and 0.3 draws
            // at 1, keeping the line visible inside the thumbnail.
            var drawing = new GeometryDrawing(null, SymbolDrawingFactory.StrokePen(resolved, Math.Clamp(strokeLayer.Width, 1, 5)), geometry);
            return new Image { Width = 42, Height = 16, Stretch = Stretch.Fill, Source = new DrawingImage(drawing), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        // Any layer that is neither a fill nor a solid stroke must be a shape marker; otherwise
        // this cast throws.
        var marker = (ShapeMarkerLayerDefinition)layer;
        // Disabled markers are drawn at a fixed 0.2 opacity instead of their own.
        var fill = Brush(marker.Color, marker.Enabled ? marker.Opacity : .2);
        if (marker.Shape == SymbolMarkerShape.Square)
        {
            return new Rectangle { Width = 11, Height = 11, Fill = fill, Stroke = Theme.Border, StrokeThickness = 1, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        if (marker.Shape == SymbolMarkerShape.Triangle)
        {
            return new Polygon { Width = 11, Height = 11, Stretch = Stretch.Fill, Points = new PointCollection { new Point(5.5, 0), new Point(11, 11), new Point(0, 11) }, Fill = fill, Stroke = Theme.Border, StrokeThickness = 1, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        // Every shape value other than square, triangle and circle falls through to the diamond
        // drawn here.
        if (marker.Shape != SymbolMarkerShape.Circle)
        {
            return new Polygon { Width = 11, Height = 11, Stretch = Stretch.Fill, Points = new PointCollection { new Point(5.5, 0), new Point(11, 5.5), new Point(5.5, 11), new Point(0, 5.5) }, Fill = fill, Stroke = Theme.Border, StrokeThickness = 1, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        return new Ellipse { Width = 11, Height = 11, Fill = fill, Stroke = Theme.Border, StrokeThickness = 1, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    private static Style SymbolLayerListItemStyle()
    {
        // Replaces the default item template with a rounded border whose colors come from the
        // item's own properties, so the triggers below decide the look.
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
        // A 1-pixel transparent border keeps item size the same when the selected border color
        // appears.
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 2, 8, 2)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // Removes the dashed focus rectangle; the selected state shows which row is current.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, Theme.SurfaceMuted));
        template.Triggers.Add(hover);
        // Added after the hover trigger, so a selected row under the mouse keeps the selection
        // background.
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Selection));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.SelectionBorder));
        template.Triggers.Add(selected);
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }
}
