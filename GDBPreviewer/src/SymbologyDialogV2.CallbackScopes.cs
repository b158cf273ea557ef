/*
 * Holds small state objects whose methods are bound as event handlers and callbacks in the
 * symbology dialog. Each one captures the owning dialog plus the renderer, controls or legend rows
 * it works on, so later edits can refresh overviews, previews and legend visuals. The range scope
 * checks typed minimum and maximum text and enables or disables the dialog's Apply and OK buttons
 * based on the result. The bivariate scope tracks one selected grid cell and drives its highlight,
 * overview and detail pane. The layer editor scope owns a symbol's layer stack: each structural
 * edit changes symbol.Layers, then calls changed, structureChanged and RebuildList in that order,
 * so the list and its selection follow the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    /// <summary>
    /// Keeps one shared instance whose EntryName method is the projection RebuildList uses to turn
    /// layer entries into their display names.
    /// </summary>
    [Serializable]
    private sealed class CachedLambdas
    {
        public static readonly CachedLambdas Instance = new();
        internal string EntryName(SymbologyDialogV2.SymbolLayerEntry entry) => entry.Name;
    }

    /// <summary>
    /// Rebuilds the unclassed overview by replacing the scroll viewer's whole content on each call,
    /// not by updating it in place; GetColors returns the renderer's current colour list.
    /// </summary>
    private sealed class UnclassedOverviewScope
    {
        public System.Windows.Controls.ScrollViewer overviewScroll;
        public SymbologyDialogV2 owner;
        public UnclassedColorRendererDefinition renderer;
        internal void RefreshOverview() => overviewScroll.Content = owner.BuildUnclassedSymbolOverview(renderer);
        internal System.Collections.Generic.IReadOnlyList<System.String> GetColors() => renderer.Colors;
    }

    /// <summary>
    /// Rebuilds a legend row's symbol overview and passes owner.RefreshSchemeAndPreview as the
    /// callback, so edits made inside the overview also refresh the scheme and preview.
    /// </summary>
    private sealed class SymbolOverviewScope
    {
        public System.Windows.Controls.ScrollViewer overviewScroll;
        public SymbologyDialogV2 owner;
        public SymbologyDialogV2.LegendClassRow row;
        public SymbolDefinition symbol;
        internal void RefreshOverview() => overviewScroll.Content = owner.BuildSymbolOverview(row, symbol, owner.RefreshSchemeAndPreview);
    }

    /// <summary>
    /// Ties one chart colour slot, at index, to its legend row so the renderer and the row show the
    /// same colour.
    /// </summary>
    private sealed class ChartColorScope
    {
        public ChartRendererDefinition renderer;
        public System.Int32 index;
        public SymbologyDialogV2.LegendClassRow row;
        public SymbologyDialogV2 owner;
        internal void SetColor(System.String color)
        {
            // Pads Colors with a fixed default until index exists, so the assignment below cannot
            // go out of range; with Count 2 and index 4, three entries are added, slots 2 and 3
            // keep the default and slot 4 gets the chosen colour.
            while (renderer.Colors.Count <= index)
                renderer.Colors.Add("#2F80ED");
            renderer.Colors[index] = color;
            row.Color = color;
        }
        /// <summary>
        /// Reconfigures the schemes, then refreshes the legend grid items (skipped while the grid
        /// is null), then redraws the chart preview for this renderer.
        /// </summary>
        internal void RefreshScheme()
        {
            owner.ConfigureColorSchemes();
            owner._legendGrid?.Items.Refresh();
            owner.RefreshChartPreview(renderer);
        }
    }

    /// <summary>
    /// Checks the minimum and maximum text boxes of an unclassed colour renderer and writes the
    /// range into the renderer only when both values are valid.
    /// </summary>
    private sealed class UnclassedRangeScope
    {
        public UnclassedColorRendererDefinition renderer;
        public System.Windows.Controls.TextBox minimum;
        public System.Windows.Controls.TextBox maximum;
        public SymbologyDialogV2 owner;
        /// <summary>
        /// Returns a one-item list that holds only the renderer's field name.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<System.String> GetFieldNames() => [renderer.Field.Name];
        internal void ApplyRange(System.Boolean manual)
        {
            // Parses with the invariant culture and float style, so "1.5" and "1e3" are read the
            // same under any UI locale; IsFinite rejects NaN and infinite results.
            var validMinimum = Double.TryParse(minimum.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var minimumValue) && Double.IsFinite(minimumValue);
            var validMaximum = Double.TryParse(maximum.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var maximumValue) && Double.IsFinite(maximumValue);
            // The range is valid only when both values are finite and the minimum is strictly
            // below the maximum; "10" and "2", or "5" and "5", are both invalid.
            owner._unclassedRangeValid = validMinimum && validMaximum && minimumValue < maximumValue;
            // Invalid input colours both boxes with the danger brush and disables Apply and OK, so
            // the dialog cannot be confirmed while the range is bad.
            minimum.BorderBrush = owner._unclassedRangeValid ? Theme.Border : Theme.Danger;
            maximum.BorderBrush = owner._unclassedRangeValid ? Theme.Border : Theme.Danger;
            owner._apply.IsEnabled = owner._unclassedRangeValid;
            owner._ok.IsEnabled = owner._unclassedRangeValid;
            // On invalid input the renderer keeps its last valid range, so it never holds a
            // reversed or non-finite range.
            if (!owner._unclassedRangeValid)
                return;
            renderer.Minimum = minimumValue;
            renderer.Maximum = maximumValue;
            // The manual flag only changes the status text; the range is applied either way.
            if (manual)
                owner._status.Text = "手动范围";
            // The special-legend refresh is an optional hook and is skipped when it is not set.
            owner._refreshSpecialLegendVisuals?.Invoke();
        }
        /// <summary>
        /// Both text handlers pass manual as true, so every edit to either box is reported as a
        /// manual range.
        /// </summary>
        internal void OnMinimumTextChanged(
            System.Object sender,
            System.Windows.Controls.TextChangedEventArgs e) => ApplyRange(true);

        internal void OnMaximumTextChanged(
            System.Object sender,
            System.Windows.Controls.TextChangedEventArgs e) => ApplyRange(true);
    }

    /// <summary>
    /// Drives a bivariate grid whose cells are stored row-major, columns wide, with cellButtons
    /// pairing each button with its index into legendRows.
    /// </summary>
    private sealed class BivariateScope
    {
        public BivariateColorRendererDefinition renderer;
        public System.Int32 columns;
        public System.Windows.Controls.ContentControl overviewHost;
        public SymbologyDialogV2.LegendClassRow selected;
        public SymbologyDialogV2 owner;
        public System.Collections.Generic.List<(System.Windows.Controls.Button button, System.Int32 index)> cellButtons;
        public SymbologyDialogV2.LegendClassRow[] legendRows;
        public (System.Windows.FrameworkElement button, System.Windows.Controls.TextBlock name, System.Windows.Controls.Border gradient) fieldOne;
        public (System.Windows.FrameworkElement button, System.Windows.Controls.TextBlock name, System.Windows.Controls.Border gradient) fieldTwo;
        public SymbologyHistogramPlot xPlot;
        public SymbologyHistogramPlot yPlot;
        /// <summary>
        /// Builds a 1-based "column, row" label from the flat index; with 3 columns, index 5 gives
        /// "3, 2".
        /// </summary>
        internal SymbologyDialogV2.LegendClassRow CreateRow(System.Int32 index) => new(renderer.Symbols[index], $"{index % columns + 1}, {index / columns + 1}", renderer.XField.Name + " × " + renderer.YField.Name);
        internal System.Collections.Generic.IReadOnlyList<System.String> GetXColors() => SymbologyDialogV2.BivariateAxisColors(renderer, true);
        internal System.Collections.Generic.IReadOnlyList<System.Double> GetXBreaks() => renderer.XBreaks;
        /// <summary>
        /// Both axis ranges come from their break lists through BivariateRange.
        /// </summary>
        internal (System.Double minimum, System.Double maximum) GetXRange() => SymbologyDialogV2.BivariateRange(renderer.XBreaks);
        internal System.Collections.Generic.IReadOnlyList<System.String> GetYColors() => SymbologyDialogV2.BivariateAxisColors(renderer, false);
        internal System.Collections.Generic.IReadOnlyList<System.Double> GetYBreaks() => renderer.YBreaks;
        internal (System.Double minimum, System.Double maximum) GetYRange() => SymbologyDialogV2.BivariateRange(renderer.YBreaks);
        /// <summary>
        /// Clears the overview when no cell is selected.
        /// </summary>
        internal void RefreshOverview() => overviewHost.Content = selected == null ? null : owner.BuildBivariateOverview(selected);
        internal void ShowDetail()
        {
            if (selected == null)
                return;
            owner.ShowBivariateLayerDetail(selected, RefreshOverview);
        }
        /// <summary>
        /// Highlights the selected cell by reference equality, using the accent brush and a
        /// thickness of 2 against 1 for the rest, then refreshes the overview and shows the detail
        /// pane.
        /// </summary>
        internal void SelectRow(SymbologyDialogV2.LegendClassRow row)
        {
            selected = row;
            foreach (var (button, item) in cellButtons)
            {
                button.BorderBrush = ReferenceEquals(legendRows[item], selected) ? Theme.Accent : Theme.Divider;
                button.BorderThickness = new Thickness(ReferenceEquals(legendRows[item], selected) ? 2 : 1);
            }
            RefreshOverview();
            ShowDetail();
        }
        /// <summary>
        /// Does nothing on an empty grid, so the selection stays as it was.
        /// </summary>
        internal void SelectFirst()
        {
            if (legendRows.Length > 0)
                SelectRow(legendRows[0]);
        }
        /// <summary>
        /// After renderer edits, reloads field names, axis gradients and cell swatches, refreshes
        /// the overview and forces both histogram plots to redraw.
        /// </summary>
        internal void RefreshVisuals()
        {
            fieldOne.name.Text = renderer.XField.Name;
            fieldTwo.name.Text = renderer.YField.Name;
            fieldOne.gradient.Background = SymbologyDialogV2.HorizontalGradient(SymbologyDialogV2.BivariateAxisColors(renderer, true));
            fieldTwo.gradient.Background = SymbologyDialogV2.HorizontalGradient(SymbologyDialogV2.BivariateAxisColors(renderer, false));
            foreach (var (button, index) in cellButtons)
                button.Background = legendRows[index].Swatch;
            RefreshOverview();
            xPlot.InvalidateVisual();
            yPlot.InvalidateVisual();
        }
    }

    /// <summary>
    /// One instance per grid cell, so a click selects exactly that cell's row.
    /// </summary>
    private sealed class CellClickScope
    {
        public SymbologyDialogV2.LegendClassRow row;
        public SymbologyDialogV2.BivariateScope scope;
        internal void OnCellClick(
            System.Object sender,
            System.Windows.RoutedEventArgs e) => scope.SelectRow(row);
    }

    /// <summary>
    /// Exposes a stroke layer's colour and opacity as getters, so callers read the current values
    /// at each call.
    /// </summary>
    private sealed class OutlineScope
    {
        public SolidStrokeLayerDefinition outline;
        internal System.String GetColor() => outline.Color;
        internal System.Double GetOpacity() => outline.Opacity;
    }

    /// <summary>
    /// Keeps the unclassed histogram plot and the symbol preview image in step with the renderer.
    /// </summary>
    private sealed class UnclassedPreviewScope
    {
        public SymbologyDialogV2 owner;
        public UnclassedColorRendererDefinition renderer;
        public SymbologyHistogramPlot plot;
        public System.Windows.Controls.Image symbolPreview;
        internal void ShowDetail() => owner.ShowUnclassedSymbolDetail(renderer);
        internal System.Collections.Generic.IReadOnlyList<System.String> GetColors() => renderer.Colors;
        internal (System.Double minimum, System.Double maximum) GetRange() => (renderer.Minimum, renderer.Maximum);
        /// <summary>
        /// Opacity is read from the primary layer of the renderer's base symbol.
        /// </summary>
        internal System.Double GetOpacity() => SymbolLayerCompatibilityExtensions.OpacityValue(SymbologyDialogV2.PrimaryLayer(renderer.BaseSymbol));
        /// <summary>
        /// Redraws the plot, then renders a Clone of the base symbol painted with the ramp colour
        /// at position 0.5, the midpoint of the colour range.
        /// </summary>
        internal void RefreshPreview()
        {
            plot.InvalidateVisual();
            var preview = renderer.BaseSymbol.Clone();
            preview.ApplyPrimaryColor(PrestyleClassification.InterpolateColor(renderer.Colors, 0.5));
            symbolPreview.Source = SymbologySystem.CreateLegendBitmap(preview);
        }
        internal void ShowSymbolDetail() => owner.ShowUnclassedSymbolDetail(renderer);
    }

    private sealed partial class SymbolLayerEditorScope
    {
        public SymbolDefinition symbol;
        /// <summary>
        /// The layer whose colour follows the colour ramp; it cannot be deleted, it gets the mapped
        /// editors and row style, and it is reassigned when its fill type is replaced.
        /// </summary>
        public SymbolLayerDefinition mappedPrimary;
        /// <summary>
        /// Supplies the ramp colours; while null, no layer is treated as mapped even if
        /// mappedPrimary is set.
        /// </summary>
        public System.Func<System.Collections.Generic.IReadOnlyList<System.String>> mappedColors;
        public SymbologyDialogV2 owner;
        /// <summary>
        /// changed runs after every model edit; structureChanged is optional and runs only after
        /// edits that add, remove, replace or reorder layers.
        /// </summary>
        public System.Action changed;
        public System.Windows.Controls.ListBox layerList;
        public System.Windows.Controls.Button addButton;
        public System.Action structureChanged;
        public System.Windows.Controls.ScrollViewer propertyScroll;
        public System.Windows.Controls.Button deleteButton;
        public System.Windows.Controls.Button duplicateButton;
        public System.Windows.Controls.Button upButton;
        public System.Windows.Controls.Button downButton;
        /// <summary>
        /// Names each layer by its kind and numbers a kind only when it appears more than once;
        /// with kinds A, B, A the names are "A 1", "B", "A 2" in list order.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<SymbologyDialogV2.SymbolLayerEntry> BuildEntries()
        {
            var entries = new System.Collections.Generic.List<SymbologyDialogV2.SymbolLayerEntry>();
            var types = symbol.Layers.GroupBy(SymbologyDialogV2.LayerKindName).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            var seen = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var layer in symbol.Layers)
            {
                var type = SymbologyDialogV2.LayerKindName(layer);
                seen[type] = seen.GetValueOrDefault(type) + 1;
                var name = types[type] > 1 ? $"{type} {seen[type]}" : type;
                var prestyleMapped = ReferenceEquals(layer, mappedPrimary) && mappedColors != null;
                // Each entry's property editor refreshes only its own row, found again by LayerId.
                Action layerChanged = () => RefreshLayerRow(layer.LayerId);
                // Fill kinds, solid strokes and shape markers each get a matching property
                // builder, and the mapped layer gets mapped labels; any other layer type throws
                // InvalidDataException and stops the whole list build.
                entries.Add(
                    layer is SolidFillLayerDefinition or HatchFillLayerDefinition or GradientFillLayerDefinition
                        ? prestyleMapped
                            ? new SymbologyDialogV2.SymbolLayerEntry(layer, name, "色带映射" + SymbologyDialogV2.LayerTypeName(layer), () => SymbologyDialogV2.BuildFillProperties(layer, symbol, layerChanged, null, null, "色带映射填充"))
                            : new SymbologyDialogV2.SymbolLayerEntry(layer, name, SymbologyDialogV2.LayerTypeName(layer), () => SymbologyDialogV2.BuildFillProperties(layer, symbol, layerChanged))
                        : layer is SolidStrokeLayerDefinition outline
                            ? prestyleMapped
                                ? new SymbologyDialogV2.SymbolLayerEntry(layer, name, "色带映射笔划", () => SymbologyDialogV2.BuildStrokeLayerProperties(outline, symbol, layerChanged, null, null, "色带映射笔划"))
                                : new SymbologyDialogV2.SymbolLayerEntry(layer, name, SymbologyDialogV2.StrokeTypeName(outline), () => SymbologyDialogV2.BuildStrokeLayerProperties(outline, symbol, layerChanged))
                            : layer is ShapeMarkerLayerDefinition marker
                                ? prestyleMapped
                                    ? new SymbologyDialogV2.SymbolLayerEntry(layer, name, "色带映射标记", () => BuildMarkerProperties(marker, symbol, layerChanged, null, null, "色带映射标记"))
                                    : new SymbologyDialogV2.SymbolLayerEntry(layer, name, "形状标记", () => BuildMarkerProperties(marker, symbol, layerChanged))
                            : throw new InvalidDataException("不支持的符号图层类型。"));
            }
            return entries;
        }

        /// <summary>
        /// Point symbols offer only markers, line symbols only strokes, and all other geometries
        /// all three; these strings must match the cases in AddLayer.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<System.String> AvailableLayerTypes() => symbol.Geometry switch
        {
            SymbolGeometryKind.Point => ["标记"],
            SymbolGeometryKind.Line => ["笔划"],
            _ => ["标记", "笔划", "填充"]
        };

        /// <summary>
        /// Calls changed first, then rebuilds the content of the list item whose LayerId matches;
        /// if no item matches, only changed runs.
        /// </summary>
        internal void RefreshLayerRow(System.String layerId)
        {
            changed();
            if (layerList.Items.OfType<ListBoxItem>().FirstOrDefault(item => item.Tag is SymbologyDialogV2.SymbolLayerEntry entry && entry.Layer.LayerId == layerId) is { } item && item.Tag is SymbologyDialogV2.SymbolLayerEntry affected)
                item.Content = SymbologyDialogV2.SymbolLayerListRow(affected, symbol, () => SymbologyDialogV2.CopyPrimaryColor(symbol, changed), ReferenceEquals(affected.Layer, mappedPrimary) ? mappedColors : null);
        }
        /// <summary>
        /// Recreates every list item, publishes the entry names to the owner in list order,
        /// disables Add at 16 entries, then selects preferredKey, else the mapped layer, else the
        /// first item.
        /// </summary>
        internal void RebuildList(System.String preferredKey = null)
        {
            var entries = BuildEntries();
            layerList.Items.Clear();
            foreach (var entry in entries)
            {
                var item = new ListBoxItem
                {
                    Tag = entry,
                    Content = SymbologyDialogV2.SymbolLayerListRow(entry, symbol, () => SymbologyDialogV2.CopyPrimaryColor(symbol, changed), ReferenceEquals(entry.Layer, mappedPrimary) ? mappedColors : null),
                    Style = SymbologyDialogV2.SymbolLayerListItemStyle()
                };
                layerList.Items.Add(item);
            }
            owner._visibleSymbolLayerNames = entries.Select(CachedLambdas.Instance.EntryName).ToArray();
            addButton.IsEnabled = entries.Count < 16;
            var selectionKey = preferredKey ?? mappedPrimary?.LayerId;
            var selected = layerList.Items.OfType<ListBoxItem>().FirstOrDefault(item =>
                item.Tag is SymbologyDialogV2.SymbolLayerEntry entry && entry.Layer.LayerId == selectionKey);
            layerList.SelectedItem = selected ?? layerList.Items.OfType<ListBoxItem>().FirstOrDefault();
        }
        internal void AddLayer(System.String name)
        {
            // Refuses to add when 16 layers already exist or when the name is not offered for this
            // geometry.
            if (symbol.Layers.Count >= 16 || !AvailableLayerTypes().Contains(name, StringComparer.Ordinal))
                return;
            SymbolLayerDefinition layer = name switch
            {
                "填充" => new SolidFillLayerDefinition { LayerId = symbol.NextLayerId("fill") },
                "笔划" => new SolidStrokeLayerDefinition { LayerId = symbol.NextLayerId("stroke") },
                "标记" => new ShapeMarkerLayerDefinition { LayerId = symbol.NextLayerId("marker"), Placement = symbol.Geometry == SymbolGeometryKind.Polygon ? SymbolMarkerPlacement.Random : SymbolMarkerPlacement.Vertex },
                _ => throw new InvalidDataException("不支持的符号图层类型。")
            };
            // A new layer goes to index 0, the top of the stack, and bindings are repaired before
            // anything is notified.
            symbol.Layers.Insert(0, layer);
            symbol.RepairBindings();
            changed();
            structureChanged?.Invoke();
            RebuildList(layer.LayerId);
        }
        internal void ChangeFillType(
            SymbolLayerDefinition source,
            System.String type)
        {
            var index = symbol.Layers.IndexOf(source);
            // Ignores layers not in this symbol, layers that are not fills, and requests for the
            // type the layer already has.
            if (index < 0 || !source.IsFillLayer() || string.Equals(SymbologyDialogV2.LayerTypeName(source), type, StringComparison.Ordinal))
                return;
            var color = source.ColorValue();
            var opacity = source.OpacityValue();
            // Keeps LayerId, Enabled, colour and opacity; a hatch gets a fully transparent
            // background, a gradient runs from a 0.45 blend between white and the colour to the
            // colour itself, and any other type name gives a solid fill.
            SymbolLayerDefinition replacement = type switch
            {
                "影线填充" => new HatchFillLayerDefinition { LayerId = source.LayerId, Enabled = source.Enabled, ForegroundColor = color, ForegroundOpacity = opacity, BackgroundColor = "#FFFFFF", BackgroundOpacity = 0, Pattern = HatchPattern.DiagonalCross, Spacing = 8, StrokeWidth = 1 },
                "渐变填充" => new GradientFillLayerDefinition { LayerId = source.LayerId, Enabled = source.Enabled, GradientType = GradientFillType.Linear, Angle = 0, Stops = [new GradientStopDefinition { Offset = 0, Color = PrestyleClassification.InterpolateOklchColor("#FFFFFF", color, 0.45), Opacity = opacity }, new GradientStopDefinition { Offset = 1, Color = color, Opacity = opacity }] },
                _ => new SolidFillLayerDefinition { LayerId = source.LayerId, Enabled = source.Enabled, Color = color, Opacity = opacity }
            };
            // Replaces the layer at the same index, so its place in the stack is kept.
            symbol.Layers[index] = replacement;
            // Moves mappedPrimary to the replacement; without this the ramp mapping would still
            // point at the removed layer.
            if (ReferenceEquals(source, mappedPrimary))
                mappedPrimary = replacement;
            changed();
            structureChanged?.Invoke();
            RebuildList(replacement.LayerId);
        }
        internal System.Boolean DeleteSelected()
        {
            // Fails when nothing is selected, when only one layer is left, when the selection is
            // the mapped layer, or when removal fails, so a symbol always keeps at least one layer
            // and its mapped layer.
            if (layerList.SelectedItem is not ListBoxItem { Tag: SymbologyDialogV2.SymbolLayerEntry entry } || symbol.Layers.Count <= 1 || ReferenceEquals(entry.Layer, mappedPrimary) || !symbol.Layers.Remove(entry.Layer))
                return false;
            symbol.RepairBindings();
            changed();
            structureChanged?.Invoke();
            RebuildList();
            return true;
        }
        internal System.Boolean DuplicateSelected()
        {
            if (symbol.Layers.Count >= 16 || layerList.SelectedItem is not ListBoxItem { Tag: SymbologyDialogV2.SymbolLayerEntry entry })
                return false;
            var index = symbol.Layers.IndexOf(entry.Layer);
            var copy = entry.Layer.Clone();
            // The new id prefix follows the layer kind, and the copy is inserted at the original's
            // index, which puts it directly above the original.
            copy.LayerId = symbol.NextLayerId(entry.Layer switch { ShapeMarkerLayerDefinition => "marker", SolidStrokeLayerDefinition => "stroke", SolidFillLayerDefinition or HatchFillLayerDefinition or GradientFillLayerDefinition => "fill", _ => "layer" });
            symbol.Layers.Insert(Math.Max(0, index), copy);
            changed();
            structureChanged?.Invoke();
            RebuildList(copy.LayerId);
            return true;
        }
        /// <summary>
        /// A negative delta moves the layer toward index 0, the top; with 3 layers, moving index 2
        /// by +1 targets 3, which is out of range, so nothing changes and false is returned.
        /// </summary>
        internal System.Boolean MoveSelected(System.Int32 delta)
        {
            if (layerList.SelectedItem is not ListBoxItem { Tag: SymbologyDialogV2.SymbolLayerEntry entry })
                return false;
            var index = symbol.Layers.IndexOf(entry.Layer);
            var target = index + delta;
            if (index < 0 || target < 0 || target >= symbol.Layers.Count)
                return false;
            // Removing and then inserting at a target computed from the original index makes a
            // move by one step a swap with the neighbour.
            symbol.Layers.RemoveAt(index);
            symbol.Layers.Insert(target, entry.Layer);
            changed();
            structureChanged?.Invoke();
            RebuildList(entry.Layer.LayerId);
            return true;
        }
    }
}
