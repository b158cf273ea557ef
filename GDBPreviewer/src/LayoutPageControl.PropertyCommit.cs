/*
 * Commits property-panel edits for the selected layout element into the V2 document, then rebuilds
 * the V1 document from it, refreshes the canvas and panels and autosaves. Text edits keep a list
 * of styled runs whose joined text must equal the content: styling a selection splits runs, and
 * merging joins neighbors whose style is identical. Title elements can take their text from a
 * layer, database or layout name, which is stored in ResolvedContent rather than Content. The
 * common-property commit snapshots the element first and restores that snapshot if page placement
 * fails. Multi-selection handlers set a dirty flag for the control that changed before each
 * commit, and unloading commits every open editor before the final save flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using System.Globalization;
using System.Collections;
using Microsoft.Win32;
namespace GdbSchemaParser;

/// <summary>
/// LayoutPageControl.xaml 的交互逻辑
/// </summary>
public sealed partial class LayoutPageControl : UserControl
{
    /// <summary>
    /// Reads every text editor control into the selected element's text properties. It does nothing
    /// while _suppressChanges is set, which covers the panel being filled by code, and nothing when
    /// the selection has no string tag.
    /// </summary>
    private void CommitTextProperties()
    {
        if (_suppressChanges || _selectedElement?.Tag is not string elementId)
        {
            return;
        }

        LayoutElementV2? element = FindV2Element(elementId);
        LayoutTextPropertiesV2? text = element?.Text;
        // Elements without text properties, and elements CanMutateElement refuses, are left
        // untouched.
        if (text == null || !CanMutateElement(elementId))
        {
            return;
        }

        // Only titles use the content-source combo; every other text element is forced to Custom
        // below.
        bool isTitle = string.Equals(element!.Kind, "Title", StringComparison.Ordinal);
        int selectionStart = TitleTextBox.SelectionStart;
        int selectionLength = TitleTextBox.SelectionLength;
        // Styling a selection needs runs to split. EnsureTextRuns seeds a single run covering the
        // whole content, so ApplyTextRunStyle has something to work on.
        if (selectionLength > 0)
        {
            EnsureTextRuns(text);
        }
        // The textbox text is copied into Content only when the source was already Custom. On the
        // commit that switches to Custom, Content keeps its stored value.
        string previousSource = text.ContentSource;
        if (isTitle &&
            TitleContentSourceCombo.SelectedItem is ComboBoxItem contentSource)
        {
            text.ContentSource = contentSource.Tag?.ToString() ?? "Custom";
        }
        else if (!isTitle)
        {
            text.ContentSource = "Custom";
        }

        if (string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal))
        {
            if (string.Equals(previousSource, "Custom", StringComparison.Ordinal))
            {
                text.Content = TitleTextBox.Text;
            }
            text.AutoUpdateSource = false;
        }
        else
        {
            text.AutoUpdateSource = TitleAutoUpdateCheckBox.IsChecked == true;
            // The layer ids change only when a layer item is actually selected; otherwise the
            // previous pair stays.
            if (text.ContentSource == "LayerName" && TitleSourceLayerCombo.SelectedItem is TitleSourceLayerItem selectedLayer)
            {
                text.SourceReferenceId = selectedLayer.SourceReferenceId;
                text.SourceStableLayerId = selectedLayer.StableLayerId;
            }
            if (isTitle)
            {
                // force: true re-resolves the title even when auto-update is off. The result goes
                // into ResolvedContent, not Content.
                RefreshDynamicTitleContent(force: true);
            }
        }
        text.FontFamily = TextFontFamilyTextBox.Text;
        // Each numeric field overwrites its value only when parsing succeeds, so invalid text
        // keeps the old value.
        if (TryParseNumber(TitleFontSizeTextBox.Text, out double fontSize)) text.FontSizePt = fontSize;
        if (TextFontWeightCombo.SelectedItem is ComboBoxItem { Tag: var fw }) text.FontWeight = fw?.ToString() ?? "Normal";
        text.Italic = TextItalicCheckBox.IsChecked == true;
        text.Underline = TextUnderlineCheckBox.IsChecked == true;
        // The current color is passed as the fallback for text NormalizeHexColor cannot use.
        text.Color = NormalizeHexColor(TextColorTextBox.Text, text.Color);
        // This runs after the element-level font fields are set because ApplyTextRunStyle copies
        // those fields into the selected range. Run styling applies only to Custom content, since
        // runs describe Content.
        if (string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal) && selectionLength > 0)
        {
            ApplyTextRunStyle(text, selectionStart, selectionLength);
        }
        if (TryParseNumber(TextCharacterSpacingTextBox.Text, out double cs)) text.CharacterSpacingPt = cs;
        if (TryParseNumber(TextLineSpacingTextBox.Text, out double ls)) text.LineSpacing = ls;
        if (TextHorizontalAlignmentCombo.SelectedItem is ComboBoxItem { Tag: var ha }) text.HorizontalAlignment = ha?.ToString() ?? "Center";
        if (TextVerticalAlignmentCombo.SelectedItem is ComboBoxItem { Tag: var va }) text.VerticalAlignment = va?.ToString() ?? "Center";
        text.Wrap = TextWrapCheckBox.IsChecked == true;
        text.AutoHeight = TextAutoHeightCheckBox.IsChecked == true;
        // MaxLines is parsed as an invariant-culture integer. For example, "3" sets 3, while "3.5"
        // fails and leaves the old value.
        if (int.TryParse(TextMaxLinesTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxLines))
        {
            text.MaxLines = maxLines;
        }
        if (TextOverflowCombo.SelectedItem is ComboBoxItem { Tag: var ov }) text.Overflow = ov?.ToString() ?? "Clip";
        // _document is always regenerated from _documentV2 after validation, so the V1 copy never
        // carries its own edits.
        _documentV2!.Validate();
        ApplyTextSpecificState(elementId, updateAutoHeight: true);
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshElementProperties();
        UpdateSelectionAdorner();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Does nothing when runs already exist or the content is empty. Otherwise it adds one run
    /// carrying the element-level style, so Runs then covers Content exactly.
    /// </summary>
    private static void EnsureTextRuns(LayoutTextPropertiesV2 text)
    {
        if (text.Runs.Count > 0 || text.Content.Length == 0)
        {
            return;
        }
        text.Runs.Add(new LayoutTextRunV2
        {
            Text = text.Content,
            FontFamily = text.FontFamily,
            FontSizePt = text.FontSizePt,
            FontWeight = text.FontWeight,
            Italic = text.Italic,
            Underline = text.Underline,
            Color = text.Color
        });
    }

    /// <summary>
    /// Maps a plain-text edit onto the runs using the longest common prefix and suffix. Example:
    /// old "Hello", new "Hexlo" gives prefix 2 and suffix 2, so the runs keep "He", insert "x" and
    /// keep "lo" from the old tail. Without runs there is nothing to reconcile.
    /// </summary>
    private static void ReconcileTextRunsAfterEdit(LayoutTextPropertiesV2 text, string newContent)
    {
        if (text.Runs.Count == 0)
        {
            return;
        }
        // The old content is taken from the runs, not from text.Content, so the diff matches the
        // run offsets.
        string oldContent = string.Concat(text.Runs.Select(run => run.Text));
        if (string.Equals(oldContent, newContent, StringComparison.Ordinal))
        {
            return;
        }
        int prefix = 0;
        int maxPrefix = Math.Min(oldContent.Length, newContent.Length);
        while (prefix < maxPrefix && oldContent[prefix] == newContent[prefix])
        {
            prefix++;
        }
        int suffix = 0;
        // The suffix is bounded by length minus prefix so the two never overlap. For example, old
        // "aa" and new "aaa" give prefix 2 and suffix 0, which inserts a single "a".
        while (suffix < oldContent.Length - prefix &&
               suffix < newContent.Length - prefix &&
               oldContent[oldContent.Length - suffix - 1] == newContent[newContent.Length - suffix - 1])
        {
            suffix++;
        }
        var result = new List<LayoutTextRunV2>();
        result.AddRange(ExtractTextRunRange(text.Runs, 0, prefix));
        int insertLength = newContent.Length - prefix - suffix;
        if (insertLength > 0)
        {
            // Inserted text takes the style of the character just before it, at offset prefix - 1.
            // At the very start that offset is clamped to 0, so the first run's style is used.
            LayoutTextRunV2 style = FindTextRunAt(text.Runs, Math.Max(0, prefix - 1)) ?? text.Runs[0];
            result.Add(CloneTextRun(style, newContent.Substring(prefix, insertLength)));
        }
        // The suffix is cut from the old content's tail, so the run styles after the edit are
        // kept.
        result.AddRange(ExtractTextRunRange(text.Runs, oldContent.Length - suffix, suffix));
        // Merging drops empty pieces and joins pieces whose styles now match.
        text.Runs = MergeAdjacentTextRuns(result);
    }

    /// <summary>
    /// Lazily yields clones of the run pieces that overlap the range [start, start + length).
    /// Example: runs "ab" and "cde" with start 1 and length 3 yield "b" and "cd", then stop. A zero
    /// length yields nothing.
    /// </summary>
    private static IEnumerable<LayoutTextRunV2> ExtractTextRunRange(IReadOnlyList<LayoutTextRunV2> runs, int start, int length)
    {
        int end = start + length;
        int offset = 0;
        foreach (LayoutTextRunV2 run in runs)
        {
            int runStart = offset;
            int runEnd = offset + run.Text.Length;
            int intersectionStart = Math.Max(start, runStart);
            int intersectionEnd = Math.Min(end, runEnd);
            if (intersectionEnd > intersectionStart)
            {
                yield return CloneTextRun(run, run.Text.Substring(intersectionStart - runStart, intersectionEnd - intersectionStart));
            }
            offset = runEnd;
            // Stops at the first run that reaches the range end, so later runs are never visited.
            if (offset >= end)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns the run that contains the character at offset. An offset past the end returns the
    /// last run, and an empty list returns null. Zero-length runs never match because the cursor
    /// does not move past them.
    /// </summary>
    private static LayoutTextRunV2? FindTextRunAt(IReadOnlyList<LayoutTextRunV2> runs, int offset)
    {
        int cursor = 0;
        foreach (LayoutTextRunV2 run in runs)
        {
            cursor += run.Text.Length;
            if (offset < cursor)
            {
                return run;
            }
        }
        return runs.LastOrDefault();
    }

    /// <summary>
    /// Gives the selected range the element-level style by splitting each overlapping run into
    /// before, selected and after pieces. This assumes the joined run text equals Content. Example:
    /// one run "abcdef" with selection 2 and length 2 becomes "ab", then restyled "cd", then "ef".
    /// </summary>
    private static void ApplyTextRunStyle(LayoutTextPropertiesV2 text, int selectionStart, int selectionLength)
    {
        // The selection is clamped to the content. For example, start 4 with length 10 on six
        // characters becomes the range 4 to 6. An empty result leaves the runs unchanged.
        int selectionEnd = Math.Clamp(selectionStart + selectionLength, 0, text.Content.Length);
        selectionStart = Math.Clamp(selectionStart, 0, selectionEnd);
        if (selectionEnd <= selectionStart)
        {
            return;
        }
        var result = new List<LayoutTextRunV2>();
        int offset = 0;
        foreach (LayoutTextRunV2 run in text.Runs)
        {
            int runStart = offset;
            int runEnd = offset + run.Text.Length;
            if (runEnd <= selectionStart || runStart >= selectionEnd)
            {
                result.Add(CloneTextRun(run, run.Text));
            }
            else
            {
                // start and end are converted to positions inside this run.
                int start = Math.Max(0, selectionStart - runStart);
                int end = Math.Min(run.Text.Length, selectionEnd - runStart);
                if (start > 0)
                {
                    result.Add(CloneTextRun(run, run.Text.Substring(0, start)));
                }
                result.Add(new LayoutTextRunV2
                {
                    Text = run.Text.Substring(start, end - start),
                    FontFamily = text.FontFamily,
                    FontSizePt = text.FontSizePt,
                    FontWeight = text.FontWeight,
                    Italic = text.Italic,
                    Underline = text.Underline,
                    Color = text.Color
                });
                if (end < run.Text.Length)
                {
                    result.Add(CloneTextRun(run, run.Text.Substring(end)));
                }
            }
            offset = runEnd;
        }
        // If the new style equals a neighbor's style, the split pieces collapse back into one run.
        text.Runs = MergeAdjacentTextRuns(result);
    }

    /// <summary>
    /// Always builds a new run instance. MergeAdjacentTextRuns appends to its last run, and working
    /// on clones keeps that change from altering the source runs.
    /// </summary>
    private static LayoutTextRunV2 CloneTextRun(LayoutTextRunV2 source, string content)
    {
        return new LayoutTextRunV2
        {
            Text = content,
            FontFamily = source.FontFamily,
            FontSizePt = source.FontSizePt,
            FontWeight = source.FontWeight,
            Italic = source.Italic,
            Underline = source.Underline,
            Color = source.Color
        };
    }

    /// <summary>
    /// Joins consecutive non-empty runs whose style fields all match. Font sizes count as equal
    /// within 0.001 so that small floating-point differences do not split runs. If every run is
    /// empty, the result is an empty list.
    /// </summary>
    private static List<LayoutTextRunV2> MergeAdjacentTextRuns(IEnumerable<LayoutTextRunV2> runs)
    {
        var merged = new List<LayoutTextRunV2>();
        foreach (LayoutTextRunV2 run in runs.Where(item => item.Text.Length > 0))
        {
            LayoutTextRunV2? last = merged.LastOrDefault();
            if (last != null &&
                last.FontFamily == run.FontFamily &&
                Math.Abs(last.FontSizePt - run.FontSizePt) < 0.001 &&
                last.FontWeight == run.FontWeight &&
                last.Italic == run.Italic &&
                last.Underline == run.Underline &&
                last.Color == run.Color)
            {
                // last is a clone owned by merged, so appending to its text leaves the caller's
                // runs unchanged.
                last.Text += run.Text;
            }
            else
            {
                merged.Add(CloneTextRun(run, run.Text));
            }
        }
        return merged;
    }

    /// <summary>
    /// Grows the element's bounds, and never shrinks them, so the rotated north-arrow symbol and
    /// its optional label fit. The symbol's axis-aligned extent is size × (|cos| + |sin|) plus the
    /// outline on both sides; for example, 10 mm at 45° with a 0.5 mm outline gives about 15.14 mm.
    /// </summary>
    private void EnsureNorthArrowBounds(LayoutElementV2 element)
    {
        LayoutNorthArrowPropertiesV2? north = element.NorthArrow;
        if (north == null)
        {
            return;
        }
        // The label height converts points to millimetres (× 25.4 / 72) and applies the line
        // spacing. For example, 10 pt at spacing 1.2 gives about 4.23 mm.
        double label = north.ShowLabel ? north.LabelStyle.FontSizePt * 25.4 / 72.0 * north.LabelStyle.LineSpacing : 0;
        double radians = ResolveNorthArrowRotation(north) * Math.PI / 180.0;
        double symbol = north.SymbolSizeMm * (Math.Abs(Math.Cos(radians)) + Math.Abs(Math.Sin(radians))) + north.OutlineWidthMm * 2;
        element.BoundsMm.Width = Math.Max(element.BoundsMm.Width, symbol);
        element.BoundsMm.Height = Math.Max(element.BoundsMm.Height, symbol + label);
    }

    /// <summary>
    /// Works like the north-arrow case but without a label, and applies the same rotated extent to
    /// both width and height, so the bounds stay large enough for a square.
    /// </summary>
    private static void EnsureMarkerBounds(LayoutElementV2 element)
    {
        LayoutMarkerPropertiesV2? marker = element.Marker;
        if (marker == null)
        {
            return;
        }
        double radians = marker.SymbolRotationDegrees * Math.PI / 180.0;
        double rotatedSize = marker.SymbolSizeMm * (Math.Abs(Math.Cos(radians)) + Math.Abs(Math.Sin(radians)));
        double contentSize = rotatedSize + marker.OutlineWidthMm * 2;
        element.BoundsMm.Width = Math.Max(element.BoundsMm.Width, contentSize);
        element.BoundsMm.Height = Math.Max(element.BoundsMm.Height, contentSize);
    }

    /// <summary>
    /// Returns false when a dynamic source cannot produce non-blank text. Unknown sources and
    /// Custom return Content and true.
    /// </summary>
    private bool TryResolveDynamicTitleContent(LayoutTextPropertiesV2 text, out string resolved)
    {
        resolved = string.Empty;
        switch (text.ContentSource)
        {
            case "LayerName":
                // The layer must match both the reference id and the stable layer id under ordinal
                // comparison.
                LayoutMapLayerReferenceV1? reference = (_documentV2!.MapReference?.Layers ?? new List<LayoutMapLayerReferenceV1>())
                    .FirstOrDefault(item => string.Equals(item.SourceReferenceId, text.SourceReferenceId, StringComparison.Ordinal) &&
                                             string.Equals(item.StableLayerId, text.SourceStableLayerId, StringComparison.Ordinal));
                if (reference == null || string.IsNullOrWhiteSpace(reference.LayerName))
                {
                    return false;
                }
                resolved = reference.LayerName;
                return true;
            case "DatabaseName":
                // The record manager's path takes precedence over the document's path.
                string sourcePath = _recordManager?.SourcePath ?? _document!.SourcePath ?? string.Empty;
                // Trailing separators are trimmed so that Path.GetFileName returns the last folder
                // name. For example, "C:\data\city.gdb\" gives "city.gdb" instead of an empty
                // string.
                sourcePath = sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                resolved = Path.GetFileName(sourcePath);
                return !string.IsNullOrWhiteSpace(resolved);
            case "LayoutName":
                resolved = _activeRecord?.Name ?? string.Empty;
                return !string.IsNullOrWhiteSpace(resolved);
            default:
                resolved = text.Content;
                return true;
        }
    }

    /// <summary>
    /// Updates only the element with id "title". It returns true only when ResolvedContent actually
    /// changed. Without force, a title with auto-update off keeps any non-blank resolved text it
    /// already has.
    /// </summary>
    private bool RefreshDynamicTitleContent(bool force)
    {
        LayoutTextPropertiesV2? text = FindV2Element("title")?.Text;
        if (text == null ||
            string.Equals(text.ContentSource, "Custom", StringComparison.Ordinal) ||
            (!force && !text.AutoUpdateSource && !string.IsNullOrWhiteSpace(text.ResolvedContent)))
        {
            return false;
        }

        // A layer source with no layer chosen adopts the first map layer that has both ids. That
        // choice is stored on the text permanently.
        if (text.ContentSource == "LayerName" &&
            (string.IsNullOrWhiteSpace(text.SourceReferenceId) ||
             string.IsNullOrWhiteSpace(text.SourceStableLayerId)))
        {
            LayoutMapLayerReferenceV1? first = (_documentV2!.MapReference?.Layers ?? new List<LayoutMapLayerReferenceV1>())
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.SourceReferenceId) &&
                                         !string.IsNullOrWhiteSpace(item.StableLayerId));
            if (first != null)
            {
                text.SourceReferenceId = first.SourceReferenceId;
                text.SourceStableLayerId = first.StableLayerId;
            }
        }

        // When resolution fails, the previous ResolvedContent is kept.
        if (!TryResolveDynamicTitleContent(text, out string resolved) ||
            string.Equals(text.ResolvedContent, resolved, StringComparison.Ordinal))
        {
            return false;
        }

        text.ResolvedContent = resolved;
        return true;
    }
    private void CommonElementProperties_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitPendingCommonPropertyEditors();
    }

    /// <summary>
    /// Writes the geometry, transform and appearance editors into the selected element. If X, Y,
    /// width or height does not parse, RefreshElementProperties restores the panel values and
    /// nothing changes.
    /// </summary>
    private void CommitPendingCommonPropertyEditors()
    {
        if (_suppressChanges || _selectedElement == null)
        {
            return;
        }
        string elementId = _selectedElement.Tag?.ToString() ?? string.Empty;
        LayoutElementV2? element = FindV2Element(elementId);
        if (element == null || !CanMutateElement(elementId))
        {
            RefreshElementProperties();
            return;
        }
        if (!TryParseNumber(ElementXTextBox.Text, out double x) ||
            !TryParseNumber(ElementYTextBox.Text, out double y) ||
            !TryParseNumber(ElementWidthTextBox.Text, out double width) ||
            !TryParseNumber(ElementHeightTextBox.Text, out double height))
        {
            RefreshElementProperties();
            return;
        }
        int elementIndex = _documentV2!.Elements.IndexOf(element);
        // A JSON round trip makes a detached copy of the element. If placement fails, the copy
        // replaces the element at the same index, which undoes every change made below.
        LayoutElementV2 previousElement = JsonSerializer.Deserialize<LayoutElementV2>(JsonSerializer.Serialize(element))!;
        element.Name = NormalizeUiText(ElementNameTextBox.Text, LayoutDocumentV2.DefaultElementName(element.Kind), 80);
        if (TryParseNumber(ElementOpacityTextBox.Text, out double opacity))
        {
            // Opacity is entered as a percentage. For example, 75 gives 0.75, and 150 is clamped
            // to 1.
            element.Opacity = Math.Clamp(opacity / 100.0, 0, 1);
        }
        if (TryParseNumber(ElementRotationTextBox.Text, out double rotation))
        {
            element.Transform.RotationDegrees = rotation;
        }
        if (ElementAnchorCombo.SelectedItem is ComboBoxItem { Tag: var anchor })
        {
            element.Transform.Anchor = anchor?.ToString() ?? "TopLeft";
        }
        element.Transform.LockAspectRatio = ElementAspectLockCheckBox.IsChecked == true;
        element.Transform.FlipHorizontal = ElementFlipHorizontalCheckBox.IsChecked == true;
        element.Transform.FlipVertical = ElementFlipVerticalCheckBox.IsChecked == true;

        LayoutShapePropertiesV2? shape = element.Shape;
        if (shape != null)
        {
            bool isLinear = shape.ShapeType is "Line" or "Arrow";
            // Lines and arrows never get a fill, whatever the checkbox says.
            shape.FillEnabled = !isLinear && ElementBackgroundEnabledCheckBox.IsChecked == true;
            shape.FillColor = NormalizeHexColor(ElementBackgroundColorTextBox.Text, shape.FillColor);
            if (TryParseNumber(ElementBackgroundOpacityTextBox.Text, out double fillOpacity))
            {
                shape.FillOpacity = Math.Clamp(fillOpacity / 100.0, 0, 1);
            }
            shape.StrokeEnabled = ElementBorderEnabledCheckBox.IsChecked == true;
            shape.StrokeColor = NormalizeHexColor(ElementBorderColorTextBox.Text, shape.StrokeColor);
            if (TryParseNumber(ElementBorderWidthTextBox.Text, out double strokeWidth))
            {
                // The minimum shape stroke width is 0.01 mm, while the plain appearance border
                // below allows 0.
                shape.StrokeWidthMm = Math.Clamp(strokeWidth, 0.01, 20);
            }
            // Corner radius applies only to rectangle shapes.
            if (shape.ShapeType == "Rectangle" &&
                TryParseNumber(ElementCornerRadiusTextBox.Text, out double radius))
            {
                shape.CornerRadiusMm = Math.Clamp(radius, 0, 100);
            }
        }
        else
        {
            element.Appearance.BackgroundEnabled = ElementBackgroundEnabledCheckBox.IsChecked == true;
            element.Appearance.BackgroundColor = NormalizeHexColor(
                ElementBackgroundColorTextBox.Text,
                element.Appearance.BackgroundColor);
            if (TryParseNumber(ElementBackgroundOpacityTextBox.Text, out double fillOpacity))
            {
                element.Appearance.BackgroundOpacity = Math.Clamp(fillOpacity / 100.0, 0, 1);
            }
            element.Appearance.BorderEnabled = ElementBorderEnabledCheckBox.IsChecked == true;
            element.Appearance.BorderColor = NormalizeHexColor(ElementBorderColorTextBox.Text, element.Appearance.BorderColor);
            if (TryParseNumber(ElementBorderWidthTextBox.Text, out double border))
            {
                element.Appearance.BorderWidthMm = Math.Clamp(border, 0, 20);
            }
            if (TryParseNumber(ElementCornerRadiusTextBox.Text, out double radius))
            {
                element.Appearance.CornerRadiusMm = Math.Clamp(radius, 0, 100);
            }
            if (TryParseNumber(ElementPaddingTextBox.Text, out double padding))
            {
                element.Appearance.PaddingMm = Math.Clamp(padding, 0, 100);
            }
        }

        element.BoundsMm.X = x;
        element.BoundsMm.Y = y;
        // Width and height never drop below 0.1 mm.
        element.BoundsMm.Width = Math.Max(0.1, width);
        element.BoundsMm.Height = Math.Max(0.1, height);
        if (!TryResolveVisualPagePlacement(element, out double pageWidth, out double pageHeight))
        {
            _documentV2.Elements[elementIndex] = previousElement;
            RefreshElementProperties();
            return;
        }
        // The two out values from the placement call are added to X and Y as offsets.
        element.BoundsMm.X += pageWidth;
        element.BoundsMm.Y += pageHeight;
        _documentV2.Validate();
        // _document must be rebuilt before GetElementBounds reads the bounds from it.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);

        LayoutElementBoundsV1? bounds = GetElementBounds(elementId);
        if (bounds == null)
        {
            return;
        }
        // The visual is positioned from the stored bounds, scaled against the current canvas size.
        ApplyBounds(_selectedElement, bounds, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
        ApplyCommonElementState(elementId);
        if (element.Shape != null)
        {
            LayoutCustomElementV1? legacy = FindCustomElement(elementId);
            if (legacy != null)
            {
                ApplyCustomElementAppearance(legacy, _selectedElement);
            }
        }
        ApplyTextSpecificState(elementId, updateAutoHeight: true);
        // _document is regenerated again after the visual updates, so it is taken from _documentV2
        // as it stands right before saving.
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        UpdateSelectionAdorner();
        RefreshLayersPanel();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// 页面卸载时确保所有待保存的更改都被提交
    /// </summary>
    private void LayoutPageControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // 1. 提交文本属性的任何挂起的更改
        CommitTextProperties();

        // 2. 如果当前选中了图例，提交图例属性的任何挂起的更改
        if (_selectedElement?.Tag?.ToString() == "legend")
        {
            // 提交所有图例相关属性
            CommitLegendProperties(refreshInspector: false);
        }
        
        // 3. 如果当前选中了比例尺，提交比例尺属性的任何挂起的更改
        if (_selectedElement?.Tag?.ToString() == "scale")
        {
            // 提交所有比例尺相关属性
            CommitScaleBarProperties(refreshInspector: false);
        }
        
        // 4. 如果当前选中了指北针，提交指北针属性的任何挂起的更改
        if (_selectedElement?.Tag?.ToString() == "north")
        {
            // 提交所有指北针相关属性
            CommitNorthProperties(refreshInspector: false);
        }
        
        // 5. 提交 marker 属性的任何挂起的更改
        string elemId = _selectedElement?.Tag?.ToString() ?? string.Empty;
        // A marker is detected from the element's data rather than its tag, so any element with
        // marker properties is committed here.
        LayoutElementV2? markerElement = FindV2Element(elemId);
        if (markerElement?.Marker != null)
        {
            CommitMarkerProperties(refreshInspector: false);
        }
        
        // 6. 提交通用元素属性的任何挂起的更改
        CommitPendingCommonPropertyEditors();
        
        // The flush runs after every commit above, so the last edits are included.
        FlushPendingSave();
    }

    /// <summary>
    /// The multi-selection handlers for focus loss, Enter, stepping and toggles all mark which
    /// field changed, then commit.
    /// </summary>
    private void MultiSelectionProperty_LostFocus(object sender, RoutedEventArgs e)
    {
        MarkMultiSelectionPatch(sender);
        CommitMultiSelectionProperties(true);
    }

    private void MultiSelectionProperty_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Return commits. Setting Handled stops the key from being processed further.
        if (e.Key != Key.Return)
        {
            return;
        }
        MarkMultiSelectionPatch(sender);
        CommitMultiSelectionProperties(true);
        e.Handled = true;
    }

    private void MultiSelectionNumeric_ValueStepped(object sender, EventArgs e)
    {
        MarkMultiSelectionPatch(sender);
        CommitMultiSelectionProperties(true);
    }

    private void MultiOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The textbox may not exist yet when the slider's value is set during XAML loading.
        if (MultiOpacityTextBox == null) return;
        MultiOpacityTextBox.Text = FormatNumber(e.NewValue);
        // The textbox mirrors the slider even during updates made by code. Only user changes set
        // the dirty flag and commit.
        if (_suppressChanges) return;
        _multiOpacityDirty = true;
        CommitMultiSelectionProperties(true);
    }

    private void MultiSelectionToggle_Click(object sender, RoutedEventArgs e)
    {
        MarkMultiSelectionPatch(sender);
        CommitMultiSelectionProperties(true);
    }

    /// <summary>
    /// Flags are OR-ed, so they build up until ResetMultiSelectionPatch clears them. X and Y share
    /// the position flag, and an unrecognised sender sets nothing.
    /// </summary>
    private void MarkMultiSelectionPatch(object sender)
    {
        _multiNameDirty |= ReferenceEquals(sender, GroupNameTextBox);
        _multiVisibleDirty |= ReferenceEquals(sender, MultiVisibleCheckBox);
        _multiLockedDirty |= ReferenceEquals(sender, MultiLockedCheckBox);
        _multiOpacityDirty |= ReferenceEquals(sender, MultiOpacityTextBox);
        _multiPositionDirty |= ReferenceEquals(sender, MultiXTextBox) || ReferenceEquals(sender, MultiYTextBox);
    }

    private void ResetMultiSelectionPatch()
    {
        // Clears all five dirty flags in a single chained assignment.
        _multiNameDirty = _multiVisibleDirty = _multiLockedDirty = _multiOpacityDirty = _multiPositionDirty = false;
    }
}
