/*
 * Builds the WPF editor panels for one symbol layer at a time: fills (solid, hatch, gradient),
 * solid strokes with dash patterns, and shape markers, plus variants that show a colour-ramp
 * preview instead of a fixed colour. Every editor writes straight into the layer object it is
 * given and then calls the caller's changed callback. Structural edits, such as switching the
 * gradient type or adding or removing a stop, also call refreshEditor so the caller can rebuild
 * the panel from the updated layer. The shared colour and opacity rows read and write through
 * getter and setter delegates, so they hold no copy of the colour. The last few methods start
 * field analyses for the current renderer and ask before adding a large set of unique values.
 */
using GdbSchemaParser;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

using PathFigure = System.Windows.Media.PathFigure;
using PathSegment = System.Windows.Media.PathSegment;
using TextBox = System.Windows.Controls.TextBox;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    /// <summary>
    /// Picks the rows from the layer's runtime type. Solid and hatch layers return early, a
    /// gradient layer falls through to the stop editor, and any other fill type gets only the type
    /// selector. The selector reports the chosen label through changeType and does not change the
    /// layer itself.
    /// </summary>
    private FrameworkElement FillLayerEditor(SymbolLayerDefinition layer, Action changed, Action<string> changeType,
                                             Action refreshEditor)
    {
        var stack = new StackPanel();
        // The selected label comes from the layer's runtime type, so a layer that is neither hatch
        // nor gradient shows as solid.
        stack.Children.Add(ChoiceRow("填充类型", new[] { "实心填充", "影线填充", "渐变填充" },
                                     layer is HatchFillLayerDefinition ? "影线填充" :
                                     layer is GradientFillLayerDefinition ? "渐变填充" : "实心填充",
                                     changeType));
        if (layer is SolidFillLayerDefinition solid)
        {
            stack.Children.Add(ColorOpacityRows(() => solid.Color, value => solid.Color = value,
                                                () => solid.Opacity, value => solid.Opacity = value, changed));
            return stack;
        }

        if (layer is HatchFillLayerDefinition hatch)
        {
            stack.Children.Add(EnumChoiceRow("影线", new Dictionary<HatchPattern, string>
            {
                [HatchPattern.Horizontal] = "横线",
                [HatchPattern.Vertical] = "竖线",
                [HatchPattern.ForwardDiagonal] = "正斜线",
                [HatchPattern.BackwardDiagonal] = "反斜线",
                [HatchPattern.Cross] = "十字",
                [HatchPattern.DiagonalCross] = "斜十字"
            }, hatch.Pattern, value =>
            {
                hatch.Pattern = value;
                changed();
            }));
            stack.Children.Add(ColorOpacityRows("前景色", () => hatch.ForegroundColor,
                                                value => hatch.ForegroundColor = value,
                                                () => hatch.ForegroundOpacity,
                                                value => hatch.ForegroundOpacity = value,
                                                changed));
            stack.Children.Add(ColorOpacityRows("背景色", () => hatch.BackgroundColor,
                                                value => hatch.BackgroundColor = value,
                                                () => hatch.BackgroundOpacity,
                                                value => hatch.BackgroundOpacity = value,
                                                changed));
            // Spacing is kept within 2 to 64 and line width within 0.5 to 8, whatever is typed.
            stack.Children.Add(NumberRow("间距", hatch.Spacing,
                                         value => hatch.Spacing = Math.Clamp(value, 2, 64), changed));
            stack.Children.Add(NumberRow("线宽", hatch.StrokeWidth,
                                         value => hatch.StrokeWidth = Math.Clamp(value, 0.5, 8), changed));
            return stack;
        }

        if (layer is not GradientFillLayerDefinition gradient)
        {
            return stack;
        }

        stack.Children.Add(EnumChoiceRow("渐变类型", new Dictionary<GradientFillType, string>
        {
            [GradientFillType.Linear] = "线性",
            [GradientFillType.Radial] = "径向"
        }, gradient.GradientType, value =>
        {
            gradient.GradientType = value;
            changed();
            // Linear and radial gradients show different rows, so the panel is rebuilt after the
            // type changes.
            refreshEditor();
        }));
        if (gradient.GradientType == GradientFillType.Linear)
        {
            // An angle is limited to 0 to 360. The radial centre is a fraction from 0 to 1 on each
            // axis, and the radius is limited to 0.05 to 2.
            stack.Children.Add(NumberRow("角度", gradient.Angle,
                                         value => gradient.Angle = Math.Clamp(value, 0, 360), changed));
        }
        else
        {
            stack.Children.Add(NumberRow("中心 X", gradient.CenterX,
                                         value => gradient.CenterX = Math.Clamp(value, 0, 1), changed));
            stack.Children.Add(NumberRow("中心 Y", gradient.CenterY,
                                         value => gradient.CenterY = Math.Clamp(value, 0, 1), changed));
            stack.Children.Add(NumberRow("半径", gradient.Radius,
                                         value => gradient.Radius = Math.Clamp(value, 0.05, 2), changed));
        }

        Section(stack, "色标");
        // A copy of the loop variable is captured in `index` so each row's callback refers to its
        // own stop.
        for (var i = 0; i < gradient.Stops.Count; i++)
        {
            var index = i;
            var stop = gradient.Stops[index];
            // Only interior stops get an offset row, so the first and last stops keep their
            // offsets. The clamp keeps offsets strictly increasing: with neighbours at 0.2 and
            // 0.6, typing 0.9 stores 0.599 and typing 0.1 stores 0.201. The neighbour offsets are
            // read when the value is edited, not when the row is built.
            if (index > 0 && index < gradient.Stops.Count - 1)
            {
                stack.Children.Add(NumberRow($"位置 {index + 1}", stop.Offset,
                                             value => stop.Offset = Math.Clamp(
                                                 value, gradient.Stops[index - 1].Offset + 0.001,
                                                 gradient.Stops[index + 1].Offset - 0.001), changed));
            }

            stack.Children.Add(ColorOpacityRows($"颜色 {index + 1}", () => stop.Color,
                                                value => stop.Color = value,
                                                () => stop.Opacity, value => stop.Opacity = value, changed));
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(124, 0, 0, 6)
        };
        var add = LayerToolButton("\uE710", "添加色标");
        // Adding stops is capped at eight.
        add.IsEnabled = gradient.Stops.Count < 8;
        add.Click += (_, _) =>
        {
            // Inserts the new stop at the midpoint of the widest gap between adjacent stops. The
            // strict comparison keeps the earliest gap on a tie. For offsets 0, 0.3 and 1 the
            // spans are 0.3 and 0.7, so the new stop goes after index 1 at offset 0.65. This
            // relies on there being at least two stops, which the remove handler keeps.
            var insertAfterIndex = 0;
            var largestSpan = -1.0;
            for (var i = 0; i + 1 < gradient.Stops.Count; i++)
            {
                var span = gradient.Stops[i + 1].Offset - gradient.Stops[i].Offset;
                if (span > largestSpan)
                {
                    largestSpan = span;
                    insertAfterIndex = i;
                }
            }

            var before = gradient.Stops[insertAfterIndex];
            var after = gradient.Stops[insertAfterIndex + 1];
            // The colour is the halfway point between the two neighbours, interpolated in OKLCH,
            // and the opacity is the plain average of the two.
            gradient.Stops.Insert(insertAfterIndex + 1, new GradientStopDefinition
            {
                Offset = (before.Offset + after.Offset) / 2,
                Color = PrestyleClassification.InterpolateOklchColor(before.Color, after.Color, 0.5),
                Opacity = (before.Opacity + after.Opacity) / 2
            });
            changed();
            // The panel is rebuilt so the stop rows and their captured indexes match the new list,
            // and the buttons' enabled states are recomputed.
            refreshEditor();
        };
        var remove = LayerToolButton("\uE74D", "删除色标");
        remove.Margin = new Thickness(6, 0, 0, 0);
        remove.IsEnabled = gradient.Stops.Count > 2;
        remove.Click += (_, _) =>
        {
            // The check is repeated here because IsEnabled was set only when the panel was built.
            if (gradient.Stops.Count <= 2)
            {
                return;
            }

            // Removes the second-to-last stop, so the first and last stops are never removed.
            gradient.Stops.RemoveAt(gradient.Stops.Count - 2);
            changed();
            refreshEditor();
        };
        actions.Children.Add(add);
        actions.Children.Add(remove);
        stack.Children.Add(actions);
        return stack;
    }

    /// <summary>
    /// Puts a preview of the mapped colour ramp above the normal fill editor for the same layer.
    /// </summary>
    private FrameworkElement MappedFillLayerEditor(SymbolLayerDefinition layer,
                                                   IReadOnlyList<string> colors, Action changed,
                                                   Action<string> changeType, Action refreshEditor)
    {
        var panel = new StackPanel();
        panel.Children.Add(RampPreviewRow(colors, layer.OpacityValue()));
        panel.Children.Add(FillLayerEditor(layer, changed, changeType, refreshEditor));
        return panel;
    }

    /// <summary>
    /// The stroke colour comes from the ramp, so this editor has no colour picker. It has only the
    /// preview, an opacity slider and the shared stroke rows.
    /// </summary>
    private FrameworkElement MappedStrokeLayerEditor(SolidStrokeLayerDefinition layer,
                                                     IReadOnlyList<string> colors, Action changed)
    {
        var panel = new StackPanel();
        panel.Children.Add(RampPreviewRow(colors, layer.Opacity));
        // The slider works in percent and the layer stores a fraction, so 50 on the slider is
        // stored as 0.5.
        panel.Children.Add(SliderNumberRow("不透明度", layer.Opacity * 100, 0, 100,
                                           value => layer.Opacity = value / 100, changed, "%"));
        AppendStrokeRows(panel, layer, changed);
        return panel;
    }

    /// <summary>
    /// Works like the mapped stroke editor for shape markers: a ramp preview and opacity slider
    /// replace the colour rows.
    /// </summary>
    private FrameworkElement MappedMarkerLayerEditor(ShapeMarkerLayerDefinition layer,
                                                     IReadOnlyList<string> colors, Action changed)
    {
        var panel = new StackPanel();
        panel.Children.Add(EnumChoiceRow("形状", new Dictionary<SymbolMarkerShape, string>
        {
            [SymbolMarkerShape.Circle] = "圆形",
            [SymbolMarkerShape.Square] = "方形",
            [SymbolMarkerShape.Triangle] = "三角形",
            [SymbolMarkerShape.Diamond] = "菱形"
        }, layer.Shape, value =>
        {
            layer.Shape = value;
            changed();
        }));
        panel.Children.Add(RampPreviewRow(colors, layer.Opacity));
        panel.Children.Add(SliderNumberRow("不透明度", layer.Opacity * 100, 0, 100,
                                           value => layer.Opacity = value / 100, changed, "%"));
        panel.Children.Add(NumberRow("大小", layer.Size, value => layer.Size = value, changed));
        return panel;
    }

    /// <summary>
    /// Places the compact ramp in the row's second column and changes its height to 24 so it fits a
    /// form row.
    /// </summary>
    private FrameworkElement RampPreviewRow(IReadOnlyList<string> colors, double opacity)
    {
        var row = FormRow("色带映射");
        var ramp = CompactRamp(colors, opacity);
        ramp.Height = 24;
        ramp.Width = double.NaN;
        ramp.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        Grid.SetColumn(ramp, 1);
        row.Children.Add(ramp);
        return row;
    }

    /// <summary>
    /// Draws the colours as an evenly spaced horizontal gradient. A single opacity replaces the
    /// alpha of every colour.
    /// </summary>
    private static Border CompactRamp(IReadOnlyList<string> colors, double opacity)
    {
        // An empty list falls back to a two-colour default so the preview is never blank.
        var stops = colors.Count == 0 ? new[] { "#EFF6FF", "#174A8B" } : colors.ToArray();
        var gradient = new LinearGradientBrush
        { StartPoint = new System.Windows.Point(0, 0.5), EndPoint = new System.Windows.Point(1, 0.5) };
        for (var index = 0; index < stops.Length; index++)
        {
            var color = (Color)ColorConverter.ConvertFromString(
                SymbolDefinition.NormalizeHex(stops[index]))!;
            // Alpha is the clamped opacity scaled to 255 and rounded, so 0.5 becomes 127.5, which
            // Math.Round turns into 128. Stop offsets are index divided by (count minus 1): three
            // colours sit at 0, 0.5 and 1. A single colour sits at 0, which avoids dividing by
            // zero.
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(
                                                            (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255),
                                                            color.R, color.G, color.B),
                                                        stops.Length == 1 ? 0 : index / (double)(stops.Length - 1)));
        }

        // Freezing makes the brush immutable, which lets WPF skip change tracking for it.
        gradient.Freeze();
        return new Border
        {
            Width = 24,
            Height = 16,
            Background = gradient,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
    }

    private FrameworkElement StrokeLayerEditor(SolidStrokeLayerDefinition layer, Action changed)
    {
        var panel = new StackPanel();
        panel.Children.Add(ColorOpacityRows(() => layer.Color, value => layer.Color = value,
                                            () => layer.Opacity, value => layer.Opacity = value, changed));
        AppendStrokeRows(panel, layer, changed);
        return panel;
    }

    /// <summary>
    /// Adds width, dash type, dash sequence, dash offset and dash cap rows. Width is limited to 0.5
    /// to 24.
    /// </summary>
    private void AppendStrokeRows(Panel panel, SolidStrokeLayerDefinition layer, Action changed)
    {
        panel.Children.Add(NumberRow("宽度", layer.Width, value => layer.Width = Math.Clamp(value, 0.5, 24), changed));
        var dashPreset = DashPresetName(layer.DashArray);
        // The dash row is created before the type selector so the selector's callback can update
        // its text box. It is added afterwards so it appears below the selector.
        var dashRow = DashArrayRow(layer, changed, out var dashBox);
        panel.Children.Add(ChoiceRow("笔划类型", new[] { "实线", "长划", "短划", "点线", "点划线", "双点划线", "自定义" },
                                     dashPreset, value =>
                                     {
                                         // A preset replaces the dash array and rewrites the text
                                         // box to match. Solid gives an empty array and an empty
                                         // box. Choosing custom leaves the array unchanged so it
                                         // can be edited in the text box.
                                         if (value != "自定义")
                                         {
                                             layer.DashArray = DashPreset(value);
                                             dashBox.Text = string.Join(", ", layer.DashArray.Select(
                                                                            item =>
                                                                                item.ToString("0.###",
                                                                                    CultureInfo.InvariantCulture)));
                                         }

                                         changed();
                                     }));
        panel.Children.Add(dashRow);
        // The dash offset is limited to 0 to 10000.
        panel.Children.Add(NumberRow("偏移量", layer.DashOffset,
                                     value => layer.DashOffset = Math.Clamp(value, 0, 10000), changed));
        panel.Children.Add(EnumChoiceRow("端点", new Dictionary<StrokeDashCap, string>
        {
            [StrokeDashCap.Round] = "圆头",
            [StrokeDashCap.Butt] = "平头"
        }, layer.DashCap, value =>
        {
            layer.DashCap = value;
            changed();
        }));
    }

    /// <summary>
    /// The sequence is committed only when the text box loses focus. The box is passed out so the
    /// preset selector can keep it in sync.
    /// </summary>
    private FrameworkElement DashArrayRow(SolidStrokeLayerDefinition layer, Action changed, out TextBox box)
    {
        var row = FormRow("Dash 序列");
        var input = new TextBox
        {
            Style = DialogTextBoxStyle(),
            Text = string.Join(", ", layer.DashArray.Select(value =>
                                                           value.ToString("0.###", CultureInfo.InvariantCulture)))
        };
        input.LostFocus += (_, _) =>
        {
            // Commas, full-width commas, spaces and semicolons all separate values. The invariant
            // culture is used so a comma is never read as a decimal separator.
            var tokens = input.Text.Split([',', '，', ' ', ';'], StringSplitOptions.RemoveEmptyEntries |
                                                                 StringSplitOptions.TrimEntries);
            // A valid sequence has an even number of values, from 2 to 16, each finite and between
            // 0.1 and 100. Values are stored rounded to four decimals. For example, "4, 2, 1" has
            // three values and is rejected.
            var valid = tokens.Length is >= 2 and <= 16 && tokens.Length % 2 == 0;
            var parsed = new List<double>(tokens.Length);
            foreach (var token in tokens)
            {
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                    !double.IsFinite(value) || value < 0.1 || value > 100)
                {
                    valid = false;
                    break;
                }

                parsed.Add(Math.Round(value, 4));
            }

            // A valid sequence replaces the array as a new list and reports the change.
            if (valid)
            {
                layer.DashArray = parsed;
                changed();
                return;
            }

            // Any invalid input, including an empty box, puts back the text of the current array.
            // A solid line can therefore be chosen only through the preset selector.
            input.Text = string.Join(", ",
                                     layer.DashArray.Select(value =>
                                                                value.ToString("0.###",
                                                                    CultureInfo.InvariantCulture)));
        };
        Grid.SetColumn(input, 1);
        row.Children.Add(input);
        box = input;
        return row;
    }

    /// <summary>
    /// Maps an array back to a preset label by exact element-by-element match. An empty array is
    /// solid, [6, 3] is the long dash preset, and [4, 2] matches nothing and is shown as custom.
    /// </summary>
    private static string DashPresetName(IReadOnlyList<double> dash)
    {
        if (dash.Count == 0)
        {
            return "实线";
        }

        foreach (var name in new[] { "长划", "短划", "点线", "点划线", "双点划线" })
        {
            if (dash.SequenceEqual(DashPreset(name)))
            {
                return name;
            }
        }

        return "自定义";
    }

    /// <summary>
    /// Returns a new list on each call so layers never share one preset instance. Any unknown name,
    /// including the solid label, gives an empty list, which means no dashing.
    /// </summary>
    private static List<double> DashPreset(string name)
        => name switch
        {
            "长划" => [6, 3],
            "短划" => [3, 2],
            "点线" => [1, 2],
            "点划线" => [6, 2, 1, 2],
            "双点划线" => [6, 2, 1, 2, 1, 2],
            _ => []
        };

    private FrameworkElement MarkerLayerEditor(ShapeMarkerLayerDefinition layer, Action changed)
    {
        var panel = new StackPanel();
        panel.Children.Add(EnumChoiceRow("形状", new Dictionary<SymbolMarkerShape, string>
        {
            [SymbolMarkerShape.Circle] = "圆形",
            [SymbolMarkerShape.Square] = "方形",
            [SymbolMarkerShape.Triangle] = "三角形",
            [SymbolMarkerShape.Diamond] = "菱形"
        }, layer.Shape, value =>
        {
            layer.Shape = value;
            changed();
        }));
        panel.Children.Add(ColorOpacityRows(() => layer.Color, value => layer.Color = value,
                                            () => layer.Opacity, value => layer.Opacity = value, changed));
        panel.Children.Add(NumberRow("大小", layer.Size, value => layer.Size = value, changed));
        return panel;
    }

    /// <summary>
    /// Uses the default colour title.
    /// </summary>
    private FrameworkElement ColorOpacityRows(Func<string> getColor,
                                              Action<string> setColor,
                                              Func<double> getOpacity,
                                              Action<double> setOpacity,
                                              Action changed)
        => ColorOpacityRows("颜色", getColor, setColor, getOpacity, setOpacity, changed);

    /// <summary>
    /// Builds a colour row, with a button showing a swatch and a hex-and-percent label, and an
    /// opacity slider beneath it. Both read and write only through the delegates passed in.
    /// </summary>
    private FrameworkElement ColorOpacityRows(string colorTitle,
                                              Func<string> getColor,
                                              Action<string> setColor,
                                              Func<double> getOpacity,
                                              Action<double> setOpacity,
                                              Action changed)
    {
        var rows = new StackPanel();
        var colorRow = FormRow(colorTitle);
        var swatch = new Border
        {
            Width = 28,
            Height = 22,
            CornerRadius = new CornerRadius(4),
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1)
        };
        var valueText = new TextBlock
        {
            Foreground = Theme.TextPrimary,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        var colorContent = new StackPanel { Orientation = Orientation.Horizontal };
        colorContent.Children.Add(swatch);
        colorContent.Children.Add(valueText);
        var button = new Button
        {
            Content = colorContent,
            Style = DialogColorButtonStyle(),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left
        };

        // The picker opens with the normalised current colour and opacity, with its opacity
        // slider shown. Cancelling leaves the layer and the swatch unchanged.
        button.Click += (_, _) =>
        {
            var dialog = new SymbologyColorDialog(SymbolDefinition.NormalizeHex(getColor()),
                                                  getOpacity(), null, true)
            {
                Owner = this,
                Title = colorTitle == "颜色" ? "选择颜色" : $"选择{colorTitle}"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            setColor(dialog.SelectedHex);
            // The picker gives opacity as a fraction, as the layer stores it.
            setOpacity(dialog.SelectedOpacity);
            UpdateSwatch();
            changed();
        };
        Grid.SetColumn(button, 1);
        colorRow.Children.Add(button);
        rows.Children.Add(colorRow);
        rows.Children.Add(SliderNumberRow("不透明度", getOpacity() * 100, 0, 100,
                                          value => setOpacity(value / 100), changed, "%"));
        // Fills in the swatch once at build time; the picker handler refreshes it after each
        // accepted choice.
        UpdateSwatch();
        return rows;

        // Reads the current colour through the getter each time, so it shows whatever the layer
        // holds now.
        void UpdateSwatch()
        {
            try
            {
                swatch.Background = (Brush)new BrushConverter().ConvertFromString(
                                              SymbolDefinition.NormalizeHex(getColor()))!;
                valueText.Text = $"{getColor()}  {(int)Math.Round(getOpacity() * 100)}%";
            }
            catch
            {
                swatch.Background = Brushes.Transparent;
                valueText.Text = "无效颜色";
            }
        }
    }

    /// <summary>
    /// The fields and the class count are delegates, evaluated on each click, so the analysis uses
    /// the selections at click time. The button is disabled when no analysis service is present.
    /// </summary>
    private Button AnalysisButton(string text, SymbologyRendererKind kind,
                                  Func<IReadOnlyList<string>> fields,
                                  Func<int> classCount)
    {
        var button = Button(text, async (_, _) => await RunAnalysisAsync(
                                kind, fields(), classCount(), requireSuccess: false));
        button.IsEnabled = _analysisService is not null;
        return button;
    }

    /// <summary>
    /// Starts an analysis only when the current renderer's type matches the requested kind;
    /// otherwise nothing runs. The returned task is discarded.
    /// </summary>
    private void StartAutomaticAnalysis(SymbologyRendererKind kind)
    {
        switch (_working.Renderer)
        {
            case UniqueValueRendererDefinition unique when kind == SymbologyRendererKind.UniqueValue:
                // Unique-value analysis uses every configured field and passes a class count of
                // zero.
                _ = RunAnalysisAsync(kind, unique.Fields.Select(field => field.Name).ToArray(), 0,
                                     requireSuccess: false);
                break;
            case UnclassedColorRendererDefinition unclassed when kind == SymbologyRendererKind.UnclassedColor:
                // Unclassed colour analysis uses its single field and resolves the full value
                // range.
                _ = RunAnalysisAsync(kind, [unclassed.Field.Name], 0, requireSuccess: true);
                break;
            case BivariateColorRendererDefinition bivariate when kind == SymbologyRendererKind.BivariateColor:
                // The class count is taken from an earlier request for this kind if there is one.
                // Otherwise it is the number of X breaks plus one, so three breaks give four
                // classes.
                var fallbackCount = _requestedClassCounts.GetValueOrDefault(
                    kind, bivariate.XBreaks.Count + 1);
                _ = RunAnalysisAsync(kind,
                                     [bivariate.XField.Name, bivariate.YField.Name],
                                     fallbackCount, requireSuccess: true);
                break;
        }
    }

    /// <summary>
    /// An injected confirmation callback, when set, replaces the message box.
    /// </summary>
    private bool ConfirmLargeUniqueValueSet(int count)
    {
        if (_confirmLargeUniqueValueSet is not null)
        {
            return _confirmLargeUniqueValueSet(count);
        }

        // The count is shown with thousands separators, for example 12,345. Only a Yes answer
        // returns true.
        return MessageBox.Show(
                   this,
                   $"检测到 {count:N0} 个唯一值。继续添加？",
                   "添加全部值",
                   MessageBoxButton.YesNo,
                   MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}
