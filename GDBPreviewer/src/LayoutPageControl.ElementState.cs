/*
 * Pushes the layout model onto the WPF views of the page. Styling, visibility, grouping and locks
 * come from `_documentV2`, while bounds and custom element records come from `_document`.
 * `ApplyCommonElementState` is the main entry point: it sets shared appearance on an element's
 * `Border`, then hands off to map, text, legend or north-arrow refreshes by key. Group membership
 * is always found by the first group whose `ElementIds` contains the key, compared ordinally. The
 * multi-selection panel is filled from `_selectedLayoutLayerKeys`, showing a value only when every
 * selected element (or the exactly selected group) agrees on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        /// <summary>
        /// Returns silently when either the model element or its view is missing. Group opacity
        /// multiplies the element's own opacity, e.g. 0.8 × 0.5 gives 0.4. A missing group counts
        /// as opacity 1 and visible, so only an explicitly hidden group collapses the view.
        /// </summary>
        private void ApplyCommonElementState(string key)
        {
            LayoutElementV2? element = FindV2Element(key);
            Border? view = GetElement(key);
            if (element == null || view == null) return;
            LayoutElementGroupV2? group = _documentV2.Groups.FirstOrDefault(item => item.ElementIds.Contains(key, StringComparer.Ordinal));
            // 96 DIP per inch divided by 25.4 mm per inch is about 3.78 DIP per mm, so a 2 mm
            // border becomes about 7.56 DIP.
            double mmToDip = 96d / 25.4d;
            view.Opacity = element.Opacity * (group?.Opacity ?? 1d);
            view.Visibility = element.Deleted || !element.Visible || group?.Visible == false ? Visibility.Collapsed : Visibility.Visible;
            view.RenderTransformOrigin = ResolveAnchorPoint(element.Transform.Anchor);
            view.RenderTransform = CreateElementTransform(element.Transform);
            // Shape elements get no background, border, corner radius or padding from the
            // appearance settings, leaving their look to the shape itself.
            bool isShape = element.Shape != null;
            view.Background = isShape || !element.Appearance.BackgroundEnabled ? Brushes.Transparent : CreateColorBrush(element.Appearance.BackgroundColor, element.Appearance.BackgroundOpacity);
            view.BorderBrush = isShape || !element.Appearance.BorderEnabled ? Brushes.Transparent : CreateColorBrush(element.Appearance.BorderColor, 1d);
            view.BorderThickness = isShape || !element.Appearance.BorderEnabled ? new Thickness(0d) : new Thickness(element.Appearance.BorderWidthMm * mmToDip);
            view.CornerRadius = isShape ? new CornerRadius(0d) : new CornerRadius(element.Appearance.CornerRadiusMm * mmToDip);
            view.Padding = isShape ? new Thickness(0d) : new Thickness(element.Appearance.PaddingMm * mmToDip);
            // Width is NaN when auto-sized, so the rendered size is used instead. Before the first
            // layout pass that can be 0, and then no clip is set.
            double clipWidth = double.IsFinite(view.Width) ? view.Width : view.ActualWidth;
            double clipHeight = double.IsFinite(view.Height) ? view.Height : view.ActualHeight;
            double clipRadius = isShape ? 0d : element.Appearance.CornerRadiusMm * mmToDip;
            // The map frame is skipped here because `ApplyMapSpecificState` clips its inner
            // content instead.
            view.Clip = key != "map" && clipRadius > 0d && clipWidth > 0d && clipHeight > 0d ? new RectangleGeometry(new Rect(0d, 0d, clipWidth, clipHeight), clipRadius, clipRadius) : null;
            if (key == "map") ApplyMapSpecificState();
            // The default `updateAutoHeight` of false means auto-height text keeps its current
            // height on this path.
            if (element.Text != null) ApplyTextSpecificState(key);
            if (key == "legend") RefreshLegend();
            if (key == "north") RefreshNorthArrow();
        }

        /// <summary>
        /// The title renders through the named `LayoutTitleText`. Other text elements must have a
        /// `LayoutTextBlock` as the border's direct child, or nothing is applied.
        /// </summary>
        private void ApplyTextSpecificState(string key, bool updateAutoHeight = false)
        {
            LayoutElementV2? element = FindV2Element(key);
            Border? view = GetElement(key);
            if (element?.Text == null || view == null) return;
            LayoutTextBlock? textView = key == "title" ? LayoutTitleText : view.Child as LayoutTextBlock;
            if (textView == null) return;
            LayoutTextPropertiesV2 text = element.Text;
            textView.Text = LayoutDocumentV2.EffectiveTextContent(text);
            // Styled runs are used only when the source is exactly "Custom" and at least one run
            // exists. Otherwise they are cleared so the plain effective text shows.
            textView.StyledRuns = string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal) && text.Runs.Count > 0
                ? text.Runs
                : null;
            // If constructing the requested family throws, a fixed fallback family is used
            // instead.
            try { textView.FontFamily = new FontFamily(text.FontFamily); }
            catch { textView.FontFamily = new FontFamily("Microsoft YaHei UI"); }
            // Points to DIP at 96/72, so 12 pt becomes 16 DIP.
            textView.FontSize = text.FontSizePt * 96d / 72d;
            // Unrecognised weight, alignment and overflow names fall back to Normal, Center and no
            // trimming.
            textView.FontWeight = text.FontWeight switch { "Light" => FontWeights.Light, "Medium" => FontWeights.Medium, "SemiBold" => FontWeights.SemiBold, "Bold" => FontWeights.Bold, _ => FontWeights.Normal };
            textView.FontStyle = text.Italic ? FontStyles.Italic : FontStyles.Normal;
            textView.TextDecorations = text.Underline ? TextDecorations.Underline : null;
            textView.Foreground = CreateColorBrush(text.Color, 1d);
            textView.TextAlignment = text.HorizontalAlignment switch { "Left" => TextAlignment.Left, "Right" => TextAlignment.Right, "Justify" => TextAlignment.Justify, _ => TextAlignment.Center };
            textView.VerticalAlignment = text.VerticalAlignment switch { "Top" => VerticalAlignment.Top, "Bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Center };
            textView.HorizontalAlignment = HorizontalAlignment.Stretch;
            textView.TextWrapping = text.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
            textView.TextTrimming = text.Overflow == "Ellipsis" ? TextTrimming.CharacterEllipsis : TextTrimming.None;
            // Line height is floored at half the font size: a spacing of 0.3 at 16 DIP gives 4.8,
            // which is raised to 8.
            textView.LineHeight = Math.Max(textView.FontSize * text.LineSpacing, textView.FontSize * 0.5d);
            // Clears any earlier height cap so only the line limit and auto-height govern the
            // text's height.
            textView.ClearValue(FrameworkElement.MaxHeightProperty);
            ApplyCharacterSpacing(textView, text.CharacterSpacingPt);
            textView.MaximumLines = text.MaxLines;
            // Height is recalculated only when the model asks for auto-height and the caller opted
            // in.
            if (text.AutoHeight && updateAutoHeight) ApplyTextAutoHeight(element, view, textView);
        }

        private static void ApplyCharacterSpacing(LayoutTextBlock textView, double spacingPt)
        {
            // Same point-to-DIP factor as font size, so 1.5 pt becomes 2 DIP.
            textView.CharacterSpacing = spacingPt * 96d / 72d;
        }

        /// <summary>
        /// Measures the text at the border's inner width with unlimited height, adds back vertical
        /// padding and border, and writes the result to both the view and the model in millimetres.
        /// For example, 40 DIP of text plus 3.78 DIP padding on each side gives 47.56 DIP, stored
        /// as about 12.58 mm.
        /// </summary>
        private static void ApplyTextAutoHeight(LayoutElementV2 element, Border view, LayoutTextBlock textView)
        {
            double mmToDip = 96d / 25.4d;
            // Horizontal padding and border are removed from the width, with a floor of 1 DIP so
            // the measure width stays positive.
            double contentWidth = Math.Max(1d, view.Width - view.Padding.Left - view.Padding.Right - view.BorderThickness.Left - view.BorderThickness.Right);
            textView.Measure(new Size(contentWidth, double.PositiveInfinity));
            double textHeight = textView.DesiredSize.Height;
            // A positive line limit caps the height, e.g. a line height of 20 with `MaxLines` 2
            // allows at most 40.
            if (element.Text!.MaxLines > 0) textHeight = Math.Min(textHeight, textView.LineHeight * element.Text.MaxLines);
            double height = Math.Max(1d, textHeight + view.Padding.Top + view.Padding.Bottom + view.BorderThickness.Top + view.BorderThickness.Bottom);
            view.Height = height;
            element.BoundsMm.Height = height / mmToDip;
        }

        /// <summary>
        /// While `_mapFrameActive` is set, content shows at full opacity with no rotation.
        /// Otherwise rotation is applied about the content centre.
        /// </summary>
        private void ApplyMapSpecificState()
        {
            var map = FindV2Element("map")?.Map;
            if (map == null) return;
            LayoutMapImage.Stretch = ResolveMapStretch(map.Fit);
            LayoutMapContent.Opacity = _mapFrameActive ? 1d : map.ContentOpacity;
            LayoutMapContent.RenderTransformOrigin = new Point(0.5d, 0.5d);
            LayoutMapContent.RenderTransform = _mapFrameActive ? Transform.Identity : new RotateTransform(map.MapRotationDegrees);
            // The size is taken from the clip host's rendered size, then the frame's rendered
            // size, then the frame's declared size.
            double clipWidth = LayoutMapContentClip.ActualWidth > 0d ? LayoutMapContentClip.ActualWidth : LayoutMapFrameElement.ActualWidth > 0d ? LayoutMapFrameElement.ActualWidth : LayoutMapFrameElement.Width;
            double clipHeight = LayoutMapContentClip.ActualHeight > 0d ? LayoutMapContentClip.ActualHeight : LayoutMapFrameElement.ActualHeight > 0d ? LayoutMapFrameElement.ActualHeight : LayoutMapFrameElement.Height;
            // The radius is capped at half the shorter side, e.g. 10 mm (about 37.8 DIP) on a
            // 60×50 area becomes 25. Any other clip shape gets square corners.
            double clipRadius = map.ClipShape == "RoundedRectangle" ? Math.Min(FindV2Element("map")!.Appearance.CornerRadiusMm * 96d / 25.4d, Math.Min(clipWidth, clipHeight) / 2d) : 0d;
            LayoutMapContentClip.Clip = clipWidth > 0d && clipHeight > 0d ? new RectangleGeometry(new Rect(0d, 0d, clipWidth, clipHeight), clipRadius, clipRadius) : null;
        }

        /// <summary>
        /// The flip is applied before rotation. Both act about the `RenderTransformOrigin` chosen
        /// from the anchor.
        /// </summary>
        private static Transform CreateElementTransform(LayoutTransformV2 transform)
        {
            TransformGroup group = new();
            group.Children.Add(new ScaleTransform(transform.FlipHorizontal ? -1d : 1d, transform.FlipVertical ? -1d : 1d));
            group.Children.Add(new RotateTransform(transform.RotationDegrees));
            return group;
        }

        private static Point ResolveAnchorPoint(string anchor)
        {
            // Points are fractions of the element's size. Any unlisted value, including a top-left
            // name, falls to (0,0).
            return anchor switch
            {
                "Top" => new Point(0.5d, 0d), "TopRight" => new Point(1d, 0d),
                "Left" => new Point(0d, 0.5d), "Center" => new Point(0.5d, 0.5d), "Right" => new Point(1d, 0.5d),
                "BottomLeft" => new Point(0d, 1d), "Bottom" => new Point(0.5d, 1d), "BottomRight" => new Point(1d, 1d),
                _ => new Point(0d, 0d)
            };
        }

        /// <summary>
        /// The opacity replaces the parsed colour's alpha rather than multiplying it, clamped to
        /// 0–1, so 0.5 gives alpha 128. An unparseable colour string makes the converter throw.
        /// </summary>
        private static System.Windows.Media.Brush CreateColorBrush(string value, double opacity)
        {
            Color color = (Color)ColorConverter.ConvertFromString(value);
            color.A = (byte)Math.Round(Math.Clamp(opacity, 0d, 1d) * 255d);
            SolidColorBrush brush = new(color);
            // Freezing makes the brush unmodifiable, so one instance can be shared by several
            // elements.
            if (brush.CanFreeze) brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Applies the same rules as `ApplyCommonElementState`, except an unknown key reports
        /// false.
        /// </summary>
        private bool IsElementVisible(string key)
        {
            LayoutElementV2? element = FindV2Element(key);
            LayoutElementGroupV2? group = _documentV2.Groups.FirstOrDefault(item => item.ElementIds.Contains(key, StringComparer.Ordinal));
            return element?.Visible == true && !element.Deleted && group?.Visible != false;
        }

        /// <summary>
        /// The element list becomes exactly the listed ids that exist, in the given order. Ids not
        /// in the document are skipped, and elements not listed leave the list. `ToDictionary`
        /// throws if two elements share an id.
        /// </summary>
        private void ReorderV2Elements(IEnumerable<string> orderedIds)
        {
            Dictionary<string, LayoutElementV2> byId = _documentV2.Elements.ToDictionary(item => item.Id, StringComparer.Ordinal);
            _documentV2.Elements = orderedIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        }

        private Border? GetElement(string key)
        {
            // The five built-in keys map to named views. Any other key is looked up among custom
            // views and yields null when absent.
            return key switch
            {
                "map" => LayoutMapFrameElement,
                "title" => LayoutTitleElement,
                "legend" => LayoutLegendElement,
                "scale" => LayoutScaleElement,
                "north" => LayoutNorthArrowElement,
                _ => _customElementViews.GetValueOrDefault(key)
            };
        }

        private LayoutElementBoundsV1? GetElementBounds(string key)
        {
            // Bounds come from the v1 document, not from the v2 `BoundsMm`.
            return key switch
            {
                "map" => _document.MapFrame,
                "title" => _document.TitleElement,
                "legend" => _document.LegendElement,
                "scale" => _document.ScaleElement,
                "north" => _document.NorthArrowElement,
                _ => FindCustomElement(key)?.Bounds
            };
        }

        private string GetElementDisplayName(string key)
        {
            // A v2 name wins, then a custom element name, then the fixed label for a built-in key,
            // and finally the key itself.
            return FindV2Element(key)?.Name ?? FindCustomElement(key)?.Name ?? key switch
            {
                "map" => "地图框", "title" => "标题", "legend" => "图例",
                "scale" => "步进比例尺", "scale-text" => "数字比例尺",
                "north" => "指北针", _ => key
            };
        }

        private LayoutCustomElementV1? FindCustomElement(string key) => _document.CustomElements.FirstOrDefault(item => item.Id == key);
        private LayoutElementV2? FindV2Element(string key) => _documentV2.Elements.FirstOrDefault(item => item.Id == key);

        private bool CanMutateElement(string key)
        {
            // An element is blocked if it is locked itself or belongs to any locked group. An
            // unknown key is blocked only through a group.
            if (FindV2Element(key)?.Locked == true) return false;
            return !_documentV2.Groups.Any(group => group.Locked && group.ElementIds.Contains(key, StringComparer.Ordinal));
        }

        /// <summary>
        /// An empty key set yields true.
        /// </summary>
        private bool CanMutateElements(IEnumerable<string> keys) => keys.All(CanMutateElement);
        private bool IsCustomElement(string key) => FindCustomElement(key) != null;

        private List<LayoutElementV2> GetSelectedV2Elements()
        {
            HashSet<string> selected = _selectedLayoutLayerKeys.ToHashSet(StringComparer.Ordinal);
            // Results follow document order, not the order in which elements were selected.
            return _documentV2.Elements.Where(item => selected.Contains(item.Id)).ToList();
        }

        private LayoutElementGroupV2? GetExactSelectedGroupV2()
        {
            HashSet<string> selected = _selectedLayoutLayerKeys.ToHashSet(StringComparer.Ordinal);
            // Matches a group whose members are exactly the selected keys, with equal counts and
            // every member selected.
            return _documentV2.Groups.FirstOrDefault(group => group.ElementIds.Count == selected.Count && group.ElementIds.All(selected.Contains));
        }

        private void PopulateMultiSelectionProperties()
        {
            // The reset runs first, so a selection of fewer than two elements still clears stale
            // values.
            ResetMultiSelectionPatch();
            List<LayoutElementV2> selected = GetSelectedV2Elements();
            if (selected.Count < 2) return;
            LayoutElementGroupV2? group = GetExactSelectedGroupV2();
            MultiSelectionTitle.Text = group?.Name ?? $"多选（{selected.Count}）";
            GroupNamePanel.Visibility = group == null ? Visibility.Collapsed : Visibility.Visible;
            GroupNameTextBox.Text = group?.Name ?? string.Empty;
            MultiVisibleCheckBox.IsChecked = group != null ? group.Visible : CommonNullable(selected.Select(item => item.Visible));
            // A locked group shows as locked. Otherwise the common element lock state is used, and
            // a mixed selection gives null, shown as indeterminate.
            MultiLockedCheckBox.IsChecked = group != null ? (group.Locked ? true : CommonNullable(selected.Select(item => item.Locked))) : CommonNullable(selected.Select(item => item.Locked));
            double? opacity = group != null ? group.Opacity : CommonNullable(selected.Select(item => item.Opacity));
            // Opacity is shown as a percent. Mixed values leave the box empty and the slider at
            // 100.
            MultiOpacityTextBox.Text = opacity.HasValue ? FormatNumber(opacity.Value * 100d) : string.Empty;
            MultiOpacitySlider.Value = opacity.HasValue ? opacity.Value * 100d : 100d;
            // Width and height are derived from the edges, e.g. left 10 and right 50 give 40.
            // Position is editable only when the selection is exactly one group.
            var (left, top, right, bottom, _, _) = GetUnitBounds(selected);
            MultiXTextBox.Text = FormatNumber(left); MultiYTextBox.Text = FormatNumber(top);
            MultiXTextBox.IsReadOnly = MultiYTextBox.IsReadOnly = group == null;
            MultiWidthTextBox.Text = FormatNumber(right - left); MultiHeightTextBox.Text = FormatNumber(bottom - top);
        }

        /// <summary>
        /// The caller guarantees at least two items, since `items[0]` on an empty array would
        /// throw.
        /// </summary>
        private static bool? CommonNullable(IEnumerable<bool> values)
        {
            bool[] items = values.ToArray();
            return items.All(item => item == items[0]) ? items[0] : (bool?)null;
        }

        private static double? CommonNullable(IEnumerable<double> values)
        {
            double[] items = values.ToArray();
            // Values within 0.0001 of the first count as equal, so 0.5 and 0.50005 share a value.
            return items.All(item => Math.Abs(item - items[0]) < 0.0001d) ? items[0] : (double?)null;
        }
    }
}
