/*
 * Handles the layout editor's events for legend items, the north arrow, custom text and marker
 * elements, shapes and the map frame, and turns control values into properties on the V2 layout
 * document. Most handlers lead into a Commit*Properties method. Each such method rereads every
 * related control at once, clamps numbers, keeps the stored value when text or a colour will not
 * parse, then validates _documentV2, rebuilds _document from it, redraws the canvas element and
 * saves. The commit methods shown here do nothing while _suppressChanges is set, so filling
 * controls under that flag does not write back into the document. Legend reordering shares
 * _legendItemDragStart, _legendItemDragSource and _legendItemDragArmed across the mouse-down,
 * mouse-move and drop handlers, which run in that order.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        /// <summary>
        /// Stores a legend row's edited display name on the model item carried in the TextBox's
        /// Tag. Text equal to CachedName (ordinal) clears NameOverride, so the item keeps showing
        /// its cached name. For example, with cached "Roads", typing "Roads" leaves the override
        /// empty and typing "Main roads" stores it. Blank text normalizes to an empty string, which
        /// also clears the override, and longer text is cut to 160 characters.
        /// </summary>
        private void LegendItemName_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_suppressChanges ||
                sender is not System.Windows.Controls.TextBox { Tag: LayoutLegendItemV2 item } ||
                !CanMutateElement("legend"))
            {
                return;
            }

            // The pattern above bound only the Tag, so the sender is cast again to read its Text.
            string value = NormalizeUiText(((System.Windows.Controls.TextBox)sender).Text, string.Empty, 160);
            item.NameOverride = string.Equals(value, item.CachedName, StringComparison.Ordinal)
                ? string.Empty
                : value;
            CommitLegendProperties();
        }

        /// <summary>
        /// Records where the press happened and arms a drag only if the press landed inside an
        /// element tagged "LegendItemDragHandle" within a ListBoxItem whose DataContext is a
        /// LegendItemEditor. A press anywhere else in a row leaves the source null. The event is
        /// not marked handled, so normal selection and editing still run.
        /// </summary>
        private void LegendItemsList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _legendItemDragStart = e.GetPosition(LegendItemsList);
            var origin = e.OriginalSource as DependencyObject;
            var row = FindVisualAncestor<ListBoxItem>(origin);
            _legendItemDragSource = FindTaggedAncestor(origin, "LegendItemDragHandle") is FrameworkElement &&
                (row?.DataContext as LegendItemEditor)?.Model is { } item
                    ? item
                    : null;
            _legendItemDragArmed = _legendItemDragSource is not null;
        }

        private void LegendItemsList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Ignores movement unless a drag was armed by the mouse-down handler and the left
            // button is still held.
            if (!_legendItemDragArmed ||
                e.LeftButton != System.Windows.Input.MouseButtonState.Pressed ||
                _legendItemDragSource is null)
            {
                return;
            }

            var current = e.GetPosition(LegendItemsList);
            // A drag starts once either axis moves past its system threshold. Both offsets must
            // stay under their limits to keep waiting, so a purely horizontal move past the
            // horizontal limit is enough.
            if (Math.Abs(current.X - _legendItemDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _legendItemDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Disarming before DoDragDrop stops further moves from the same press from starting a
            // second drag. DoDragDrop does not return until the drop ends.
            _legendItemDragArmed = false;
            // The LayoutLegendItemV2 model itself is the drag payload, and DragOver and Drop look
            // it up by that type.
            DragDrop.DoDragDrop(LegendItemsList, _legendItemDragSource, System.Windows.DragDropEffects.Move);
        }

        private void LegendItemsList_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Only a LayoutLegendItemV2 payload shows the Move effect. Marking the event handled
            // keeps the list's default drag handling from replacing the effect.
            e.Effects = e.Data.GetDataPresent(typeof(LayoutLegendItemV2))
                ? System.Windows.DragDropEffects.Move
                : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void LegendItemsList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Drag state is cleared before any check, so a rejected drop still leaves the next
            // press starting fresh.
            _legendItemDragArmed = false;
            _legendItemDragSource = null;
            if (!CanMutateElement("legend") ||
                e.Data.GetData(typeof(LayoutLegendItemV2)) is not LayoutLegendItemV2 source ||
                FindV2Element("legend")?.Legend is null)
            {
                return;
            }

            // Finds the row under the drop point to choose the insert position. A drop on the
            // lower half of a row inserts after it and the upper half inserts before it. For
            // example, with a 24-unit row, Y=15 gives after and Y=8 gives before. A drop outside
            // any row gives a null target, which appends.
            var row = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var target = (row?.DataContext as LegendItemEditor)?.Model;
            var insertAfter = target is not null &&
                e.GetPosition(row).Y >= row.ActualHeight / 2d;
            if (!ApplyLegendItemDrop(source, target, insertAfter))
            {
                return;
            }

            // The event is marked handled only when the list order actually changed.
            e.Handled = true;
        }

        /// <summary>
        /// Turns the drop target into an insertion index measured against the list before removal,
        /// moves the item, then commits and reselects the moved row. Returns false, without
        /// committing, when there is no legend or when MoveLegendItem reports no change.
        /// </summary>
        private bool ApplyLegendItemDrop(
            LayoutLegendItemV2 source,
            LayoutLegendItemV2? target,
            bool insertAfter)
        {
            var legend = FindV2Element("legend")?.Legend;
            if (legend is null)
            {
                return false;
            }

            // A null target means the end of the list. Otherwise the index is the target's own
            // position, plus one when inserting after it.
            var targetIndex = target is null
                ? legend.Items.Count
                : legend.Items.IndexOf(target) + (insertAfter ? 1 : 0);
            if (!MoveLegendItem(legend, source, targetIndex))
            {
                return false;
            }

            CommitLegendProperties();
            // The moved row is found again by its SourceReferenceId and StableLayerId rather than
            // by reference. A source with a blank StableLayerId matches no row, which leaves the
            // list with no selection.
            LegendItemsList.SelectedItem = LegendItemsList.Items
                .OfType<LegendItemEditor>()
                .FirstOrDefault(item =>
                    !string.IsNullOrWhiteSpace(source.StableLayerId) &&
                    string.Equals(item.Model.SourceReferenceId, source.SourceReferenceId, StringComparison.Ordinal) &&
                    string.Equals(item.Model.StableLayerId, source.StableLayerId, StringComparison.Ordinal));
            return true;
        }

        /// <summary>
        /// Moves source so it lands where insertionIndex pointed before source was removed. Returns
        /// false and leaves the list unchanged when source is missing or the index is negative.
        /// Example: for [A,B,C,D], dropping A after C gives index 3. Removing A leaves [B,C,D], the
        /// index shifts to 2, and the result is [B,C,A,D].
        /// </summary>
        private static bool MoveLegendItem(
            LayoutLegendPropertiesV2 legend,
            LayoutLegendItemV2 source,
            int insertionIndex)
        {
            var sourceIndex = legend.Items.IndexOf(source);
            if (sourceIndex < 0 || insertionIndex < 0)
            {
                return false;
            }

            legend.Items.RemoveAt(sourceIndex);
            // Removing an earlier item shifts every later position down by one, so a target past
            // the source moves back one slot.
            if (sourceIndex < insertionIndex)
            {
                insertionIndex--;
            }

            // Clamping keeps Insert within range when the index was computed past the end of the
            // shortened list.
            insertionIndex = Math.Clamp(insertionIndex, 0, legend.Items.Count);
            // Dropping an item next to itself works out to its own position. For example, moving B
            // (index 1) before C gives 2, which shifts to 1. The item is put back and false is
            // returned so no commit or save follows.
            if (insertionIndex == sourceIndex)
            {
                legend.Items.Insert(sourceIndex, source);
                return false;
            }

            legend.Items.Insert(insertionIndex, source);
            return true;
        }

        /// <summary>
        /// Walks the visual parents from origin up to the root and returns the nearest
        /// FrameworkElement whose Tag, converted to a string, matches tag ordinally, or null when
        /// none does.
        /// </summary>
        private static FrameworkElement? FindTaggedAncestor(DependencyObject? origin, string tag)
        {
            for (var current = origin; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement element &&
                    string.Equals(element.Tag?.ToString(), tag, StringComparison.Ordinal))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// The north-arrow text boxes commit on losing focus or on Enter, while steppers, combos
        /// and toggles commit at once. Every path rereads all north-arrow controls, so it does not
        /// matter which control fired.
        /// </summary>
        private void NorthPropertyTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitNorthProperties();
        }

        private void NorthPropertyTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            CommitNorthProperties();
            // Marking Enter as handled keeps the key from going on to other handlers once the
            // values are committed.
            e.Handled = true;
        }

        private void NorthNumericBox_ValueStepped(object sender, EventArgs e)
        {
            CommitNorthProperties();
        }

        private void NorthPropertyCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            CommitNorthProperties();
        }

        private void NorthStyleGallery_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The gallery choice is copied into NorthStyleCombo because CommitNorthProperties
            // reads the style only from the combo's selected tag.
            if (_suppressChanges || NorthStyleGallery.SelectedItem is not LayoutStyleOption option)
            {
                return;
            }

            SelectComboTag(NorthStyleCombo, option.Id);
            CommitNorthProperties();
        }

        private void NorthStylePickerButton_Click(object sender, RoutedEventArgs e)
        {
            // The picker opens on the style currently tagged in the combo, or "SolidBasic" when
            // nothing is selected. Cancelling or confirming with no option changes nothing.
            var current = (NorthStyleCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "SolidBasic";
            var dialog = new LayoutStylePickerDialog(
                "指北针样式",
                LayoutStyleCatalog.NorthArrows,
                current)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true || dialog.SelectedOption is null)
            {
                return;
            }

            SelectComboTag(NorthStyleCombo, dialog.SelectedOption.Id);
            // If this changes the gallery's selection, NorthStyleGallery_SelectionChanged also
            // fires and commits, so the commit can run twice.
            NorthStyleGallery.SelectedItem = dialog.SelectedOption;
            NorthStylePickerButton.Content = CreateStylePickerContent(dialog.SelectedOption, "选择样式");
            CommitNorthProperties();
        }

        private void NorthPropertyVisual_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitNorthProperties();
        }

        private void NorthMarkerColorPicker_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // One colour-button handler serves north-arrow, marker and shape colours. The button's
            // string Tag picks the target text box, and any unrecognised tag falls through to the
            // shape stroke box.
            if (_suppressChanges || sender is not System.Windows.Controls.Button
                { Tag: string target })
            {
                return;
            }

            TextBox textBox = target switch
            {
                "NorthLabel" => NorthLabelColorTextBox,
                "NorthPrimary" => NorthPrimaryColorTextBox,
                "NorthSecondary" => NorthSecondaryColorTextBox,
                "NorthOutline" => NorthOutlineColorTextBox,
                "MarkerFill" => CustomMarkerColorTextBox,
                "MarkerOutline" => CustomMarkerOutlineColorTextBox,
                "ShapeFill" => ShapeFillColorTextBox,
                _ => ShapeStrokeColorTextBox
            };
            // Only the two fill targets pass their current opacity into the picker. A percentage
            // box reading "75" becomes 0.75, "150" is clamped to 1, and unparseable text or a
            // non-fill target gives 1.
            var isFill = target is "MarkerFill" or "ShapeFill";
            var opacityBox = target == "ShapeFill"
                ? ShapeFillOpacityTextBox
                : CustomMarkerOpacityTextBox;
            var opacity = isFill && TryParseNumber(opacityBox.Text, out var opacityValue)
                ? Math.Clamp(opacityValue / 100d, 0d, 1d)
                : 1d;
            if (!TryPickLayoutColor(textBox, sender as Button, opacity, isFill, out var pickedOpacity))
            {
                return;
            }

            // After a successful pick, the tag prefix decides which element's commit runs. For
            // fill targets, the picked opacity is first written back as a percentage to both the
            // text box and the slider.
            if (target.StartsWith("North", StringComparison.Ordinal))
            {
                CommitNorthProperties();
                return;
            }

            if (target.StartsWith("Shape", StringComparison.Ordinal))
            {
                if (target == "ShapeFill")
                {
                    ShapeFillOpacityTextBox.Text = FormatNumber(pickedOpacity * 100d);
                    // If the slider's value changes, its ValueChanged handler also commits shape
                    // properties, in addition to the commit below.
                    ShapeFillOpacitySlider.Value = pickedOpacity * 100d;
                }

                CommitShapeProperties();
                return;
            }

            if (target == "MarkerFill")
            {
                CustomMarkerOpacityTextBox.Text = FormatNumber(pickedOpacity * 100d);
                CustomMarkerOpacitySlider.Value = pickedOpacity * 100d;
            }

            CommitMarkerProperties();
        }

        /// <summary>
        /// Copies every north-arrow control into the V2 NorthArrow properties. A combo overwrites
        /// its field only when a ComboBoxItem with a non-null Tag is selected, and a numeric box
        /// only when its text parses, so invalid input keeps the stored value. Passing
        /// refreshInspector false skips rebuilding the properties panel at the end.
        /// </summary>
        private void CommitNorthProperties(bool refreshInspector = true)
        {
            if (_suppressChanges || !CanMutateElement("north"))
            {
                return;
            }

            var element = FindV2Element("north");
            var property = element?.NorthArrow;
            if (property is null)
            {
                return;
            }

            if (NorthMapFrameCombo.SelectedItem is ComboBoxItem { Tag: { } mapTag })
            {
                property.MapFrameId = mapTag.ToString() ?? "map";
            }

            if (NorthStyleCombo.SelectedItem is ComboBoxItem { Tag: { } styleTag })
            {
                property.Style = styleTag.ToString() ?? "SolidBasic";
            }

            if (NorthAlignmentCombo.SelectedItem is ComboBoxItem { Tag: { } alignTag })
            {
                property.ContentAlignment = alignTag.ToString() ?? "Center";
            }

            if (NorthDirectionTypeCombo.SelectedItem is ComboBoxItem { Tag: { } directionTag })
            {
                property.DirectionType = directionTag.ToString() ?? "TrueNorth";
            }

            // Follow-rotation depends only on DirectionType, and only "TrueNorth" turns it on. The
            // checkbox is then set back to match the stored value.
            property.FollowMapRotation = property.DirectionType == "TrueNorth";
            NorthFollowRotationCheckBox.IsChecked = property.FollowMapRotation;
            property.ShowLabel = NorthShowLabelCheckBox.IsChecked == true;
            if (TryParseNumber(NorthRotationTextBox.Text, out var manualRotation))
            {
                property.ManualRotationDegrees = manualRotation;
            }

            if (TryParseNumber(NorthCalibrationTextBox.Text, out var calibration))
            {
                property.CalibrationDegrees = calibration;
            }

            if (TryParseNumber(NorthSizeTextBox.Text, out var size))
            {
                // Size is held between 0.1 and 1000 mm, so 0 becomes 0.1 and 2500 becomes 1000.
                property.SymbolSizeMm = Math.Clamp(size, 0.1d, 1000d);
            }

            // A blank label falls back to "N", and longer text is cut to 16 characters.
            property.Label = NormalizeUiText(NorthLabelTextBox.Text, "N", 16);
            property.LabelStyle.FontFamily = NormalizeUiText(
                NorthLabelFontFamilyTextBox.Text,
                "Microsoft YaHei UI",
                120);
            if (TryParseNumber(NorthLabelFontSizeTextBox.Text, out var labelFontSize))
            {
                property.LabelStyle.FontSizePt = Math.Clamp(labelFontSize, 1d, 400d);
            }

            if (NorthLabelFontWeightCombo.SelectedItem is ComboBoxItem { Tag: { } weightTag })
            {
                property.LabelStyle.FontWeight = weightTag.ToString() ?? "Normal";
            }

            property.LabelStyle.Italic = NorthLabelItalicCheckBox.IsChecked == true;
            property.LabelStyle.Underline = NorthLabelUnderlineCheckBox.IsChecked == true;
            // Each colour box falls back to the colour already stored, so malformed text leaves
            // that colour unchanged.
            property.LabelStyle.Color = NormalizeHexColor(NorthLabelColorTextBox.Text, property.LabelStyle.Color);
            if (TryParseNumber(NorthLabelCharacterSpacingTextBox.Text, out var labelCharacterSpacing))
            {
                property.LabelStyle.CharacterSpacingPt = Math.Clamp(labelCharacterSpacing, -20d, 100d);
            }

            if (TryParseNumber(NorthLabelLineSpacingTextBox.Text, out var labelLineSpacing))
            {
                property.LabelStyle.LineSpacing = Math.Clamp(labelLineSpacing, 0.5d, 5d);
            }

            property.PrimaryColor = NormalizeHexColor(NorthPrimaryColorTextBox.Text, property.PrimaryColor);
            property.SecondaryColor = NormalizeHexColor(NorthSecondaryColorTextBox.Text, property.SecondaryColor);
            property.OutlineColor = NormalizeHexColor(NorthOutlineColorTextBox.Text, property.OutlineColor);
            if (TryParseNumber(NorthOutlineWidthTextBox.Text, out var outlineWidth))
            {
                property.OutlineWidthMm = Math.Clamp(outlineWidth, 0d, 20d);
            }

            // Bounds are adjusted for the new symbol settings, the V2 document is validated, and
            // _document is rebuilt from it. This must happen before ApplyBounds, which reads the
            // north arrow's bounds from the rebuilt _document.
            EnsureNorthArrowBounds(FindV2Element("north"));
            _documentV2.Validate();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyBounds(
                LayoutNorthArrowElement,
                _document.NorthArrowElement,
                LayoutPageCanvas.Width,
                LayoutPageCanvas.Height);
            RefreshNorthArrow();
            ApplyCommonElementState("north");
            UpdateSelectionAdorner();
            RefreshLayersPanel();
            if (refreshInspector)
            {
                RefreshElementProperties();
            }

            // Saving comes last so the stored document includes the validated, converted state.
            SaveDocument("已自动保存");
        }

        /// <summary>
        /// Commits text-element edits for the selected custom element. If CanMutateElement refuses,
        /// the inspector is refreshed to show the stored values again. Non-text elements are passed
        /// to CommitMarkerProperties. Text falls back to its default string when blank and is cut
        /// to 500 characters. Font size is held between 8 and 144.
        /// </summary>
        private void CustomElementProperties_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_suppressChanges || _selectedElement?.Tag is not string id)
            {
                return;
            }

            if (!CanMutateElement(id))
            {
                RefreshElementProperties();
                return;
            }

            var custom = FindCustomElement(id);
            if (custom is null)
            {
                return;
            }

            if (custom.Kind == "Text")
            {
                custom.Text = NormalizeUiText(CustomTextContentTextBox.Text, "文字", 500);
                if (TryParseNumber(CustomTextFontSizeTextBox.Text, out var fontSize))
                {
                    custom.FontSize = Math.Clamp(fontSize, 8d, 144d);
                }

                custom.Color = NormalizeHexColor(CustomTextColorTextBox.Text, custom.Color);
            }
            else
            {
                CommitMarkerProperties();
                return;
            }

            ApplyCustomElementAppearance(custom, _selectedElement);
            RefreshLayersPanel();
            RefreshElementProperties();
            SaveDocument("已自动保存");
        }

        private void CustomMarkerShapeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            CommitMarkerProperties();
        }

        private void MarkerNumericBox_ValueStepped(object sender, EventArgs e)
        {
            CommitMarkerProperties();
        }

        /// <summary>
        /// The handler can run before the text box field is connected, for example while the
        /// slider's initial value is applied, so it returns early then. The text box mirrors the
        /// slider even while changes are suppressed, and only the commit is skipped.
        /// </summary>
        private void CustomMarkerOpacitySlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (CustomMarkerOpacityTextBox is null)
            {
                return;
            }

            CustomMarkerOpacityTextBox.Text = FormatNumber(e.NewValue);
            if (!_suppressChanges)
            {
                CommitMarkerProperties();
            }
        }

        private void ShapeFillOpacitySlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (ShapeFillOpacityTextBox is null)
            {
                return;
            }

            ShapeFillOpacityTextBox.Text = FormatNumber(e.NewValue);
            if (!_suppressChanges)
            {
                CommitShapeProperties();
            }
        }

        private void ShapeStrokeStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CommitShapeProperties();
        }

        private void ShapeVisualToggle_Click(object sender, RoutedEventArgs e)
        {
            CommitShapeProperties();
        }

        private void ShapeNumericBox_ValueStepped(object sender, EventArgs e)
        {
            CommitShapeProperties();
        }

        private void ShapeProperties_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitShapeProperties();
        }

        private void ShapeProperties_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            CommitShapeProperties();
            e.Handled = true;
        }

        /// <summary>
        /// Copies shape controls into the selected element's V2 Shape properties. Nothing happens
        /// unless the selection's string Tag names an element that has Shape data and may be
        /// changed.
        /// </summary>
        private void CommitShapeProperties(bool refreshInspector = true)
        {
            if (_suppressChanges ||
                _selectedElement?.Tag is not string id ||
                FindV2Element(id) is not { Shape: { } property } element ||
                !CanMutateElement(id))
            {
                return;
            }

            // "Line" and "Arrow" shapes never get a fill, whatever the fill checkbox shows.
            var isLine = property.ShapeType is "Line" or "Arrow";
            property.FillEnabled = !isLine && ShapeFillEnabledCheckBox.IsChecked == true;
            property.FillColor = NormalizeHexColor(ShapeFillColorTextBox.Text, property.FillColor);
            if (TryParseNumber(ShapeFillOpacityTextBox.Text, out var fillOpacity))
            {
                // The box holds a percentage, so "40" stores 0.4, and values outside 0 to 100 are
                // clamped.
                property.FillOpacity = Math.Clamp(fillOpacity / 100d, 0d, 1d);
            }

            property.StrokeEnabled = ShapeStrokeEnabledCheckBox.IsChecked == true;
            property.StrokeColor = NormalizeHexColor(ShapeStrokeColorTextBox.Text, property.StrokeColor);
            if (TryParseNumber(ShapeStrokeWidthTextBox.Text, out var strokeWidth))
            {
                // Stroke width is held between 0.05 and 20 mm, so 0 becomes 0.05.
                property.StrokeWidthMm = Math.Clamp(strokeWidth, 0.05d, 20d);
            }

            if (ShapeStrokeStyleCombo.SelectedItem is ComboBoxItem { Tag: { } styleTag })
            {
                property.StrokeStyle = styleTag.ToString() ?? "Solid";
            }

            _documentV2.Validate();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            // Validation and conversion come first, so the appearance is applied from the rebuilt
            // _document.
            ApplyCustomElementAppearance(FindCustomElement(id), _selectedElement);
            UpdateSelectionAdorner();
            RefreshLayersPanel();
            if (refreshInspector)
            {
                RefreshElementProperties();
            }

            SaveDocument("已自动保存");
        }

        private void CustomElementProperties_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Enter reuses the lost-focus commit instead of repeating its logic.
            CustomElementProperties_LostFocus(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Commits marker controls for the selected custom element. It needs both the V2 Marker
        /// properties and the matching custom element, and it returns without changes if either is
        /// missing. Sizes are held between 0.1 and 1000 mm, opacity is converted from percent to 0
        /// to 1, and outline width is held between 0 and 20 mm.
        /// </summary>
        private void CommitMarkerProperties(bool refreshInspector = true)
        {
            if (_suppressChanges || _selectedElement?.Tag is not string id || !CanMutateElement(id))
            {
                return;
            }

            var element = FindV2Element(id);
            var property = element?.Marker;
            var custom = FindCustomElement(id);
            if (property is null || custom is null)
            {
                return;
            }

            if (CustomMarkerShapeCombo.SelectedItem is ComboBoxItem { Tag: { } shapeTag })
            {
                property.Shape = shapeTag.ToString() ?? "Circle";
            }

            if (CustomMarkerOutlineStyleCombo.SelectedItem is ComboBoxItem { Tag: { } outlineTag })
            {
                property.OutlineStyle = outlineTag.ToString() ?? "Solid";
            }

            if (CustomMarkerAlignmentCombo.SelectedItem is ComboBoxItem { Tag: { } alignmentTag })
            {
                property.ContentAlignment = alignmentTag.ToString() ?? "Center";
            }

            if (TryParseNumber(CustomMarkerSizeTextBox.Text, out var size))
            {
                property.SymbolSizeMm = Math.Clamp(size, 0.1d, 1000d);
            }

            if (TryParseNumber(CustomMarkerRotationTextBox.Text, out var rotation))
            {
                property.SymbolRotationDegrees = rotation;
            }

            property.FillColor = NormalizeHexColor(CustomMarkerColorTextBox.Text, property.FillColor);
            if (TryParseNumber(CustomMarkerOpacityTextBox.Text, out var opacity))
            {
                property.FillOpacity = Math.Clamp(opacity / 100d, 0d, 1d);
            }

            property.OutlineColor = NormalizeHexColor(CustomMarkerOutlineColorTextBox.Text, property.OutlineColor);
            if (TryParseNumber(CustomMarkerOutlineWidthTextBox.Text, out var outlineWidth))
            {
                property.OutlineWidthMm = Math.Clamp(outlineWidth, 0d, 20d);
            }

            // Bounds are adjusted for the new size before validation and conversion to V1.
            EnsureMarkerBounds(element);
            _documentV2.Validate();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            // The custom element is looked up again after _document is replaced, so bounds and
            // appearance come from the rebuilt document and not from the object found before
            // conversion.
            custom = FindCustomElement(id)!;
            ApplyBounds(_selectedElement, custom.Bounds, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            ApplyCustomElementAppearance(custom, _selectedElement);
            ApplyCommonElementState(id);
            UpdateSelectionAdorner();
            RefreshLayersPanel();
            if (refreshInspector)
            {
                RefreshElementProperties();
            }

            SaveDocument("已自动保存");
        }

        /// <summary>
        /// Null or whitespace input gives the fallback. Other input is trimmed and then cut to
        /// maxLength UTF-16 characters. For example, "  Legend  " with a maximum of 3 gives "Leg".
        /// </summary>
        private static string NormalizeUiText(string? value, string fallback, int maxLength)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
        }

        /// <summary>
        /// After trimming, accepts only "#" followed by exactly six hex digits and returns it in
        /// upper case. For example, " #a1b2c3 " gives "#A1B2C3". Three-digit, eight-digit and named
        /// forms return the fallback.
        /// </summary>
        private static string NormalizeHexColor(string? value, string fallback)
        {
            var text = value?.Trim() ?? string.Empty;
            return text.Length == 7 &&
                   text[0] == '#' &&
                   text.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0
                    ? text.ToUpperInvariant()
                    : fallback;
        }

        private void MapFitCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Map combos ignore selection changes made while the controls are being filled.
            if (_suppressChanges)
            {
                return;
            }

            CommitMapProperties();
        }

        private void MapPropertyCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressChanges)
            {
                return;
            }

            CommitMapProperties();
        }

        private void MapPropertyToggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitMapProperties();
        }

        private void MapPropertyTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitMapProperties();
        }

        /// <summary>
        /// Same pattern as the marker slider: it waits for the text box to exist, always mirrors
        /// the value as text, and commits only when changes are not suppressed.
        /// </summary>
        private void MapContentOpacitySlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (MapContentOpacityTextBox is null)
            {
                return;
            }

            MapContentOpacityTextBox.Text = FormatNumber(e.NewValue);
            if (!_suppressChanges)
            {
                CommitMapProperties();
            }
        }

        private void MapPropertyTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            CommitMapProperties();
            // Clearing focus after Enter ends editing in the box. If the box is also wired to
            // MapPropertyTextBox_LostFocus, this raises a second commit.
            System.Windows.Input.Keyboard.ClearFocus();
            e.Handled = true;
        }
    }
}
