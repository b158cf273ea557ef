/*
 * Supports the symbology dialog's layer panel and its property editors. The row controls keep the
 * add, delete, duplicate and move buttons in step with the selected list item, and they cap a
 * symbol at 16 layers. Small context classes each hold a layer, a row or a picker's delegates, and
 * they expose handlers as methods, so UI events and editor builders route back to the row's
 * methods. ColorPickerContext keeps an RGBA label and a swatch matched to getter and setter
 * delegates. NumericInputSync keeps a slider and a text box at one rounded, clamped value, and it
 * guards against feedback with its syncing flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GDBPreviewer.Abstractions;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    private sealed partial class SymbolLayerRowControls
    {
        internal void OnLayerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The property area shows the editor built by the selected entry; no selection, or an
            // item whose Tag is not a SymbolLayerEntry, clears it.
            propertyScroll.Content = layerList.SelectedItem is ListBoxItem { Tag: SymbolLayerEntry entry }
                ? entry.Editor()
                : null;

            bool hasSelection = layerList.SelectedItem is ListBoxItem;
            // Delete is enabled only while more than one layer remains and the selection is not
            // the mapped primary layer, so this button can never empty the symbol or remove the
            // primary.
            deleteButton.IsEnabled = hasSelection
                && symbol.Layers.Count > 1
                && layerList.SelectedItem is ListBoxItem { Tag: SymbolLayerEntry selected }
                && !ReferenceEquals(selected.Layer, mappedPrimary);
            // Duplicate needs room under the 16-layer cap; at 16 layers it stays disabled.
            duplicateButton.IsEnabled = hasSelection && symbol.Layers.Count < 16;

            if (layerList.SelectedItem is ListBoxItem { Tag: SymbolLayerEntry current })
            {
                // IndexOf gives -1 when the entry's layer is no longer in symbol.Layers, which
                // disables both moves. For example, with three layers and the middle one selected,
                // index is 1, so up and down are both enabled.
                int index = symbol.Layers.IndexOf(current.Layer);
                upButton.IsEnabled = index > 0;
                downButton.IsEnabled = index >= 0 && index < symbol.Layers.Count - 1;
                return;
            }

            // With no layer entry selected, neither move button can be used.
            upButton.IsEnabled = downButton.IsEnabled = false;
        }

        internal void OnAddClicked(object sender, RoutedEventArgs e)
        {
            // The menu lists whatever types AvailableLayerTypes returns; an empty list or a full
            // symbol makes the click do nothing.
            IReadOnlyList<string> types = AvailableLayerTypes();
            if (types.Count == 0 || symbol.Layers.Count >= 16)
            {
                return;
            }

            // The menu is opened from code under the add button instead of by a right-click.
            var menu = new ContextMenu
            {
                Style = UiKit.ContextMenuStyle(),
                PlacementTarget = addButton,
                Placement = PlacementMode.Bottom,
            };

            foreach (string type in types)
            {
                // Each item gets its own context holding its type name, so a click passes to
                // AddLayer the type that item was built for.
                var context = new AddLayerMenuContext { row = this, name = type };
                var item = new MenuItem
                {
                    Header = "添加" + context.name + "图层",
                    Style = UiKit.MenuItemStyle(),
                };
                item.Click += context.OnClick;
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        internal void OnDeleteClicked(object sender, RoutedEventArgs e)
        {
            DeleteSelected();
        }

        internal void OnDuplicateClicked(object sender, RoutedEventArgs e)
        {
            DuplicateSelected();
        }

        internal void OnUpClicked(object sender, RoutedEventArgs e)
        {
            // Up and down share MoveSelected and differ only in the sign of the step, -1 or 1.
            MoveSelected(-1);
        }

        internal void OnDownClicked(object sender, RoutedEventArgs e)
        {
            MoveSelected(1);
        }
    }

    /// <summary>
    /// Holds one layer and its row. The four optional delegates start null, are filled lazily by
    /// FillLayerEditorContext, and are then reused by later editor builds for this layer.
    /// </summary>
    private sealed class LayerEditorContext
    {
        public SymbolLayerDefinition layer = null!;
        public SymbolLayerRowControls row = null!;
        public Action<string>? mappedTypeChanged;
        public Action? mappedLayerAction;
        public Action<string>? typeChanged;
        public Action? layerAction;

        /// <summary>
        /// Only the layer id is passed on, so RefreshLayerRow works from the id rather than from
        /// the layer object.
        /// </summary>
        internal void NotifyLayerChanged()
        {
            row.RefreshLayerRow(layer.LayerId);
        }

        /// <summary>
        /// The mapped and unmapped methods call the same row methods with the same arguments.
        /// </summary>
        internal void ChangeMappedLayerType(string type)
        {
            row.ChangeFillType(layer, type);
        }

        internal void HandleMappedLayerAction()
        {
            row.RefreshLayerEditor(layer.LayerId);
        }

        internal void ChangeLayerType(string type)
        {
            row.ChangeFillType(layer, type);
        }

        internal void HandleLayerAction()
        {
            row.RefreshLayerEditor(layer.LayerId);
        }
    }

    /// <summary>
    /// Pairs the shared layer context with the change callback that every editor built through it
    /// receives.
    /// </summary>
    private sealed class FillLayerEditorContext
    {
        public Action layerChanged = null!;
        public LayerEditorContext context = null!;

        internal FrameworkElement CreateMappedFillEditor()
        {
            SymbologyDialogV2 dialog = context.row.owner;
            SymbolLayerDefinition layer = context.layer;
            IReadOnlyList<string> colors = context.row.mappedColors();
            Action changed = layerChanged;
            // ??= stores the delegate on the shared context the first time, so rebuilding the
            // mapped editor hands out the same instances. The unmapped slots are filled
            // separately.
            Action<string> typeChanged = context.mappedTypeChanged ??= type => context.row.ChangeFillType(context.layer, type);
            Action layerAction = context.mappedLayerAction ??= () => context.row.RefreshLayerEditor(context.layer.LayerId);
            return dialog.MappedFillLayerEditor(layer, colors, changed, typeChanged, layerAction);
        }

        internal FrameworkElement CreateFillEditor()
        {
            SymbologyDialogV2 dialog = context.row.owner;
            SymbolLayerDefinition layer = context.layer;
            Action changed = layerChanged;
            Action<string> typeChanged = context.typeChanged ??= type => context.row.ChangeFillType(context.layer, type);
            Action layerAction = context.layerAction ??= () => context.row.RefreshLayerEditor(context.layer.LayerId);
            return dialog.FillLayerEditor(layer, changed, typeChanged, layerAction);
        }
    }

    /// <summary>
    /// Holds the typed layer for each editor kind; only the field for the editor being built needs
    /// to be set. All four editors share fillContext's change callback.
    /// </summary>
    private sealed class LayerEditorFactory
    {
        public SolidStrokeLayerDefinition mappedStroke = null!;
        public ShapeMarkerLayerDefinition mappedMarker = null!;
        public SolidStrokeLayerDefinition stroke = null!;
        public ShapeMarkerLayerDefinition marker = null!;
        public FillLayerEditorContext fillContext = null!;

        internal FrameworkElement CreateMappedStrokeEditor()
        {
            // The mapped editors also read the row's mapped colour list fresh on each build.
            return fillContext.context.row.owner.MappedStrokeLayerEditor(mappedStroke, fillContext.context.row.mappedColors(), fillContext.layerChanged);
        }

        internal FrameworkElement CreateMappedMarkerEditor()
        {
            return fillContext.context.row.owner.MappedMarkerLayerEditor(mappedMarker, fillContext.context.row.mappedColors(), fillContext.layerChanged);
        }

        internal FrameworkElement CreateStrokeEditor()
        {
            return fillContext.context.row.owner.StrokeLayerEditor(stroke, fillContext.layerChanged);
        }

        internal FrameworkElement CreateMarkerEditor()
        {
            return fillContext.context.row.owner.MarkerLayerEditor(marker, fillContext.layerChanged);
        }
    }

    private sealed class LayerIdFilter
    {
        public string layerId = null!;
        public SymbolLayerRowControls row = null!;

        /// <summary>
        /// Matching is by LayerId with ordinal comparison, so ids that differ only in case do not
        /// match.
        /// </summary>
        internal bool Matches(ListBoxItem item)
        {
            return item.Tag is SymbolLayerEntry entry
                && string.Equals(entry.Layer.LayerId, layerId, StringComparison.Ordinal);
        }

        internal void Reselect()
        {
            row.RefreshLayerRow(layerId);
        }
    }

    private sealed class SelectionKeyFilter
    {
        public string selectionKey = null!;
        public SymbolLayerRowControls row = null!;

        /// <summary>
        /// Matches on the entry's Key rather than on its layer id, unlike LayerIdFilter.
        /// </summary>
        internal bool Matches(ListBoxItem item)
        {
            return item.Tag is SymbolLayerEntry entry
                && string.Equals(entry.Key, selectionKey, StringComparison.Ordinal);
        }
    }

    private sealed class EntrySelection
    {
        public SymbolLayerEntry entry = null!;
        public SelectionKeyFilter keyFilter = null!;

        /// <summary>
        /// The entry is found by its key, but reselection goes through its layer id.
        /// </summary>
        internal void Reselect()
        {
            keyFilter.row.RefreshLayerRow(entry.Layer.LayerId);
        }
    }

    private sealed class AddLayerMenuContext
    {
        public string name = null!;
        public SymbolLayerRowControls row = null!;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            row.AddLayer(name);
        }
    }

    private sealed class LegendRowContext
    {
        public LegendClassRow row = null!;
        public SymbologyDialogV2 dialog = null!;
        public SymbolLayerDefinition primary = null!;

        internal void SetValue(string value)
        {
            row.Value = value;
            // Items.Refresh makes the legend grid read the edited row again; when the grid is
            // null, only the row changes.
            dialog._legendGrid?.Items.Refresh();
        }

        internal void SetLabel(string value)
        {
            row.Label = value;
            dialog._legendGrid?.Items.Refresh();
        }

        internal void SetColor(string value)
        {
            // Colour and opacity go to the primary layer through the compatibility extensions, not
            // to the legend row, and they leave the grid alone.
            SymbolLayerCompatibilityExtensions.SetColor(primary, value);
        }

        internal void SetOpacity(double value)
        {
            SymbolLayerCompatibilityExtensions.SetOpacity(primary, value);
        }
    }

    private sealed class MarkerSizeSetter
    {
        public ShapeMarkerLayerDefinition marker = null!;

        internal void SetSize(double value)
        {
            marker.Size = value;
        }
    }

    private sealed class StrokeWidthSetter
    {
        public SolidStrokeLayerDefinition stroke = null!;

        internal void SetWidth(double value)
        {
            stroke.Width = value;
        }
    }

    /// <summary>
    /// Exposes the outline layer's fields as getter and setter pairs, in the form the colour picker
    /// and the numeric inputs take.
    /// </summary>
    private sealed class OutlineAccessors
    {
        public SolidStrokeLayerDefinition outlineLayer = null!;

        internal string GetColor()
        {
            return outlineLayer.Color;
        }

        internal void SetColor(string value)
        {
            outlineLayer.Color = value;
        }

        internal double GetOpacity()
        {
            return outlineLayer.Opacity;
        }

        internal void SetOpacity(double value)
        {
            outlineLayer.Opacity = value;
        }

        internal void SetWidth(double value)
        {
            outlineLayer.Width = value;
        }
    }

    private sealed class ColorPickerContext
    {
        public Func<double> getOpacity = null!;
        public TextBlock rgba = null!;
        public Func<string> getColor = null!;
        public Border swatch = null!;
        public SymbologyDialogV2 dialog = null!;
        public Action<string> setColor = null!;
        public Action<double> setOpacity = null!;
        public Action changed = null!;

        internal void Refresh()
        {
            // Opacity is clamped to 0..1, then scaled. For example, 0.5 gives 127.5, which
            // Math.Round's default to-even rounding turns into 128, shown as "80"; 1.2 clamps to 1
            // and shows "FF". The swatch gets the unclamped opacity.
            byte alpha = (byte)Math.Round(Math.Clamp(getOpacity(), 0d, 1d) * 255d);
            rgba.Text = SymbolDefinition.NormalizeHex(getColor()) + alpha.ToString("X2", CultureInfo.InvariantCulture);
            swatch.Background = SymbologyDialogV2.Brush(getColor(), getOpacity());
        }

        internal void OnSwatchClicked(object sender, RoutedEventArgs e)
        {
            var colorDialog = new SymbologyColorDialog(getColor(), getOpacity(), null, true)
            {
                Owner = dialog,
            };
            // A cancelled or closed dialog leaves colour and opacity as they were.
            if (colorDialog.ShowDialog() != true)
            {
                return;
            }

            // Colour is set before opacity, and Refresh reads both back through the getters, so
            // the label and swatch show what the setters stored.
            setColor(colorDialog.SelectedHex);
            setOpacity(colorDialog.SelectedOpacity);
            Refresh();
            changed();
        }

        internal void OnOpacityPercentChanged(double value)
        {
            // The input is a percentage: 50 becomes 0.5.
            setOpacity(value / 100d);
            Refresh();
        }
    }

    private sealed class NumericInputSync
    {
        public double minimum;
        public double maximum;
        public bool syncing;
        public Slider slider = null!;
        public TextBox box = null!;
        public Action<double> changed = null!;
        public Action? after;

        internal void Apply(double number)
        {
            // Rounding happens before clamping. For example, with a 0..100 range, 104.6 rounds to
            // 105 and then clamps to 100.
            double value = Math.Clamp(Math.Round(number), minimum, maximum);
            // While syncing is true, the slider's ValueChanged handler returns early, so it
            // neither rewrites the box nor calls changed a second time.
            syncing = true;
            slider.Value = value;
            box.Text = value.ToString(CultureInfo.InvariantCulture);
            syncing = false;
            changed(value);
            after?.Invoke();
        }

        internal void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (syncing)
            {
                return;
            }

            syncing = true;
            // The box shows the rounded value, but changed gets the raw slider value, which may be
            // fractional.
            box.Text = Math.Round(slider.Value).ToString(CultureInfo.InvariantCulture);
            syncing = false;
            changed(slider.Value);
            after?.Invoke();
        }

        internal void Commit()
        {
            // NumberStyles.Integer accepts whitespace and a sign but rejects text like "12.5".
            // Text that fails to parse restores the box to the slider's rounded value without
            // calling changed.
            if (double.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out double number))
            {
                Apply(number);
                return;
            }

            box.Text = Math.Round(slider.Value).ToString(CultureInfo.InvariantCulture);
        }

        internal void OnBoxLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        internal void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                // After an Enter commit, keyboard focus leaves the box.
                Keyboard.ClearFocus();
            }
        }
    }

    /// <summary>
    /// Static slots shared by every dialog instance; each starts null until something assigns it.
    /// </summary>
    private static class CachedDelegates
    {
        public static Func<string, string>? stringSelector;
        public static Func<SymbolLayerDefinition, string>? layerSelector;
        public static Func<FieldDescriptor, bool>? fieldFilter;
    }
}
