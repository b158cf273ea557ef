/*
 * Builds a starting renderer definition for each symbology kind from the dialog context's fields,
 * and supplies the helpers the dialog's panels use: numeric field filtering, field references,
 * brushes from hex colors, and WPF styles built in code for a tabbed detail area and section
 * headers. CreateRenderer looks up the first field and the first numeric field once and passes
 * them to the per-kind builders, while the bivariate and chart builders query the numeric fields
 * themselves. A single native-type test decides field eligibility for NumericFields,
 * FirstFieldName and the smoke check. The styling helpers keep no state and return new objects on
 * every call.
 */
using GDBPreviewer.Abstractions;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;

namespace GdbSchemaParser;

internal sealed partial class SymbologyDialogV2 : Window
{
    /// <summary>
    /// Maps each kind to a new definition seeded with placeholder fields and symbols, and throws
    /// ArgumentOutOfRangeException for any kind not listed. KindOf performs the reverse mapping,
    /// from definition type back to kind.
    /// </summary>
    private PrestyleRendererDefinition CreateRenderer(SymbologyRendererKind kind)
    {
        // Both names fall back to an empty string when the context has no fields, or no numeric
        // ones, so every renderer still builds with an empty field reference instead of throwing.
        string firstField = FirstFieldName(false);
        string numericField = FirstFieldName(true);
        // Unique value and dictionary renderers use the first field of any type as an any-type
        // reference. Graduated, unclassed and proportional renderers use the first numeric field
        // and mark the reference numeric.
        return kind switch
        {
            SymbologyRendererKind.SingleSymbol => new SingleSymbolRendererDefinition { Symbol = Symbol("#2F80ED") },
            SymbologyRendererKind.UniqueValue => new UniqueValueRendererDefinition { Fields = [FieldReference(firstField)], Items = [new UniqueValueItem { Values = [null], Label = "空值", Symbol = Symbol("#2F80ED") }] },
            SymbologyRendererKind.GraduatedColor => new GraduatedColorRendererDefinition { Field = FieldReference(numericField, true), Classes = Classes() },
            SymbologyRendererKind.BivariateColor => CreateBivariate(Symbol),
            SymbologyRendererKind.UnclassedColor => CreateUnclassed(numericField, Symbol("#2F80ED")),
            SymbologyRendererKind.GraduatedSymbol => new GraduatedSymbolRendererDefinition { Field = FieldReference(numericField, true), Classes = Classes() },
            SymbologyRendererKind.ProportionalSymbol => new ProportionalSymbolRendererDefinition { Field = FieldReference(numericField, true), BaseSymbol = Symbol("#2F80ED") },
            SymbologyRendererKind.Chart => CreateChart(),
            SymbologyRendererKind.Dictionary => new DictionaryRendererDefinition
            {
                Fields = [FieldReference(firstField)],
                Rules = [new DictionaryRuleDefinition { Id = "rule-1", Label = "规则 1", Conditions = [new DictionaryConditionDefinition { Field = firstField, Operator = DictionaryOperator.IsNotNull }], Symbol = Symbol("#2F80ED") }]
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

        // The two starter classes split 0 to 1 at 0.5. The first class excludes its upper bound,
        // so a value of exactly 0.5 falls in the second class, which includes 1. Each call builds
        // a new list, so the graduated color and graduated symbol definitions never share class
        // objects.
        List<NumericClassItem> Classes() => [new() { LowerBound = 0, UpperBound = 0.5, IncludeUpperBound = false, Label = "0 – 0.5", Symbol = Symbol("#CFE8FF") }, new() { LowerBound = 0.5, UpperBound = 1, IncludeUpperBound = true, Label = "0.5 – 1", Symbol = Symbol("#2F80ED") }];
    }

    private static UnclassedColorRendererDefinition CreateUnclassed(string fieldName, SymbolDefinition symbol)
    {
        // The catalog is queried with the definition itself, so the definition must exist before a
        // scheme can be chosen.
        var definition = new UnclassedColorRendererDefinition { Field = FieldReference(fieldName, true), BaseSymbol = symbol };
        // Prefers the scheme whose id matches exactly under ordinal comparison and otherwise takes
        // the first scheme offered. If the catalog offers none, the base symbol stays as passed
        // in.
        var scheme = SymbologyColorSchemeCatalog.For(definition)
            .FirstOrDefault(item => string.Equals(item.Id, "pcs.seq.sea.7", StringComparison.Ordinal))
            ?? SymbologyColorSchemeCatalog.For(definition).FirstOrDefault();
        // Apply is called for its effect on definition, which is then returned.
        if (scheme is not null) SymbologyColorSchemeCatalog.Apply(definition, scheme);
        return definition;
    }

    /// <summary>
    /// The symbol parameter turns each hex string into a symbol, and CreateRenderer passes its own
    /// Symbol method for it.
    /// </summary>
    private BivariateColorRendererDefinition CreateBivariate(Func<string, SymbolDefinition> symbol)
    {
        var fields = NumericFields();
        // With fewer than two numeric fields, the missing axis gets an empty name. For example,
        // with one numeric field X uses it and Y is empty.
        string first = fields.ElementAtOrDefault(0)?.Name ?? string.Empty;
        string second = fields.ElementAtOrDefault(1)?.Name ?? string.Empty;
        // Two breaks per axis give three bands each, and 3 × 3 = 9 cells, so the nine colors map
        // to the symbols in the order listed here.
        string[] colors = ["#E8E8E8", "#B5C0DA", "#6C83B5", "#B8D6BE", "#90B2B3", "#567994", "#73AE80", "#5A9178", "#2A5A5B"];
        return new BivariateColorRendererDefinition
        {
            XField = FieldReference(first, true),
            YField = FieldReference(second, true),
            XBreaks = [0.33, 0.66],
            YBreaks = [0.33, 0.66],
            Symbols = colors.Select(symbol).ToList()
        };
    }

    private ChartRendererDefinition CreateChart()
    {
        var fields = NumericFields();
        // Take(2) keeps at most the first two numeric fields. With no numeric fields the chart
        // gets an empty field list, while Colors still holds two entries.
        return new ChartRendererDefinition
        {
            Fields = fields.Take(2).Select(field => FieldReference(field.Name, true)).ToList(),
            Colors = ["#2F80ED", "#F2994A"]
        };
    }

    /// <summary>
    /// Returns the numeric fields of the dialog context, in the context's own field order.
    /// </summary>
    private IReadOnlyList<FieldDescriptor> NumericFields() => EligibleFields(_context.Fields, numericOnly: true);

    /// <summary>
    /// Both branches copy into a new array, so callers get a snapshot that does not track later
    /// changes to the source list.
    /// </summary>
    private static IReadOnlyList<FieldDescriptor> EligibleFields(IReadOnlyList<FieldDescriptor> fields, bool numericOnly) =>
        numericOnly ? fields.Where(IsNumericField).ToArray() : fields.ToArray();

    /// <summary>
    /// Only native type codes 0, 2 and 12 count as numeric. Every other code, such as the 4 used in
    /// the smoke check, is excluded.
    /// </summary>
    private static bool IsNumericField(FieldDescriptor field) => field.NativeType is 0 or 2 or 12;

    /// <summary>
    /// Runs a self-check of the eligibility rule. It returns true only when the unfiltered list
    /// keeps all five sample fields in order and the numeric filter drops just the type-4 field.
    /// </summary>
    internal static bool RunFieldEligibilityContractForSmoke()
    {
        var fields = new[]
        {
            new FieldDescriptor(0, "OBJECTID", "OBJECTID", 0),
            new FieldDescriptor(1, "面积", "面积", 2),
            new FieldDescriptor(2, "级别", "级别", 4),
            new FieldDescriptor(3, "Shape_Length", "Shape_Length", 2),
            new FieldDescriptor(4, "Shape_Area", "Shape_Area", 2),
        };
        var classifiable = EligibleFields(fields, numericOnly: false).Select(field => field.Name).ToArray();
        var numeric = EligibleFields(fields, numericOnly: true).Select(field => field.Name).ToArray();
        // The final clause checks that the sample holds no field named FID in any letter case.
        return classifiable.SequenceEqual(["OBJECTID", "面积", "级别", "Shape_Length", "Shape_Area"])
            && numeric.SequenceEqual(["OBJECTID", "面积", "Shape_Length", "Shape_Area"])
            && !fields.Any(field => string.Equals(field.Name, "FID", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the context list directly, without the copy EligibleFields makes. Field order decides
    /// which field counts as first.
    /// </summary>
    private string FirstFieldName(bool numeric) => (numeric ? NumericFields() : _context.Fields).FirstOrDefault()?.Name ?? string.Empty;

    /// <summary>
    /// Defaults to a reference of any type (unique-value and dictionary fields), so numeric callers
    /// must pass true.
    /// </summary>
    private static PrestyleFieldReference FieldReference(string name, bool numeric = false) => new() { Name = name, ExpectedType = numeric ? PrestyleFieldType.Numeric : PrestyleFieldType.Any };

    /// <summary>
    /// Resolves the layer named by the symbol's primary color binding. It throws
    /// InvalidDataException when FindLayer returns null for that id.
    /// </summary>
    private static SymbolLayerDefinition PrimaryLayer(SymbolDefinition symbol) => symbol.FindLayer(symbol.Bindings.PrimaryColorLayerId) ?? throw new InvalidDataException("主体颜色绑定无效。");

    /// <summary>
    /// Shows the alias followed by the name in parentheses; for example, alias 面积 and name AREA
    /// give "面积 (AREA)". When the alias is blank, or equals the name ignoring case, only the name
    /// is shown.
    /// </summary>
    private static string FieldDisplay(FieldDescriptor field) => string.Equals(field.Name, field.Alias, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(field.Alias) ? field.Name : field.Alias + " (" + field.Name + ")";

    /// <summary>
    /// The type patterns are tested in order, and an unrecognised definition type throws instead of
    /// mapping to a default kind.
    /// </summary>
    private static SymbologyRendererKind KindOf(PrestyleRendererDefinition renderer) => renderer switch
    {
        SingleSymbolRendererDefinition => SymbologyRendererKind.SingleSymbol,
        UniqueValueRendererDefinition => SymbologyRendererKind.UniqueValue,
        GraduatedColorRendererDefinition => SymbologyRendererKind.GraduatedColor,
        BivariateColorRendererDefinition => SymbologyRendererKind.BivariateColor,
        UnclassedColorRendererDefinition => SymbologyRendererKind.UnclassedColor,
        GraduatedSymbolRendererDefinition => SymbologyRendererKind.GraduatedSymbol,
        ProportionalSymbolRendererDefinition => SymbologyRendererKind.ProportionalSymbol,
        ChartRendererDefinition => SymbologyRendererKind.Chart,
        DictionaryRendererDefinition => SymbologyRendererKind.Dictionary,
        _ => throw new InvalidDataException("不支持的符号系统类型。")
    };

    /// <summary>
    /// Makes a deep copy by serializing the document and reading it back, so edits to the copy do
    /// not reach the source. The copy holds only what the serializer round-trips.
    /// </summary>
    private static PrestyleDocument CloneDocument(PrestyleDocument document) => PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(document));

    /// <summary>
    /// Normalizes the hex string first and then parses it with WPF's ColorConverter, which throws
    /// on text it cannot read.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(SymbolDefinition.NormalizeHex(hex))!);

    private static SolidColorBrush Brush(string hex, double opacity)
    {
        var color = (Color)ColorConverter.ConvertFromString(SymbolDefinition.NormalizeHex(hex))!;
        // Replaces the parsed alpha with the opacity, clamped to the range 0 to 1 and scaled to a
        // byte. For example, 0.5 gives Math.Round(127.5), which rounds to even and yields 128.
        return new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), color.R, color.G, color.B));
    }

    /// <summary>
    /// Applies both styles to a new TabControl; the item container style is what draws each tab
    /// header.
    /// </summary>
    private static TabControl DetailTabs() => new() { Style = DetailTabControlStyle(), ItemContainerStyle = DetailTabItemStyle(), Margin = new Thickness(14, 0, 14, 14) };

    /// <summary>
    /// Replaces the TabControl template with a DockPanel. The headers sit in a rounded muted strip
    /// docked at the top, and the selected content fills the rest.
    /// </summary>
    private static Style DetailTabControlStyle()
    {
        var style = new Style(typeof(TabControl));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));

        var root = new FrameworkElementFactory(typeof(DockPanel));
        // LastChildFill lets the content border, which is appended last, take all the remaining
        // space.
        root.SetValue(DockPanel.LastChildFillProperty, true);

        var tabsHost = new FrameworkElementFactory(typeof(Border));
        tabsHost.SetValue(DockPanel.DockProperty, Dock.Top);
        tabsHost.SetValue(Border.BackgroundProperty, Theme.SurfaceMuted);
        tabsHost.SetValue(Border.BorderBrushProperty, Theme.Divider);
        tabsHost.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        tabsHost.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        tabsHost.SetValue(Border.PaddingProperty, new Thickness(2));
        var tabPanel = new FrameworkElementFactory(typeof(TabPanel));
        // IsItemsHost makes this TabPanel the container that receives the generated TabItems;
        // without it, no tab headers would appear.
        tabPanel.SetValue(Panel.IsItemsHostProperty, true);
        tabsHost.AppendChild(tabPanel);
        root.AppendChild(tabsHost);

        var selectedContentHost = new FrameworkElementFactory(typeof(Border));
        selectedContentHost.SetValue(Border.BackgroundProperty, Theme.Surface);
        selectedContentHost.SetValue(Border.BorderBrushProperty, Theme.Divider);
        selectedContentHost.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        selectedContentHost.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        selectedContentHost.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // PART_SelectedContentHost is the template part name TabControl looks for. The
        // ContentSource of SelectedContent shows the selected tab's content.
        content.Name = "PART_SelectedContentHost";
        content.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
        selectedContentHost.AppendChild(content);
        root.AppendChild(selectedContentHost);

        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(TabControl)) { VisualTree = root }));
        return style;
    }

    private static Style DetailTabItemStyle()
    {
        var style = new Style(typeof(TabItem));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.TextSecondary));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 5, 14, 5)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(1)));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 30.0));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // A null FocusVisualStyle removes the dashed keyboard focus rectangle around tab headers.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));

        var root = new FrameworkElementFactory(typeof(Border));
        // Template bindings pass the control's Background, BorderBrush, BorderThickness and
        // Padding to the border, so the triggers below, which set those control properties, take
        // visible effect.
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(content);
        var template = new ControlTemplate(typeof(TabItem)) { VisualTree = root };

        // Both triggers set Background. The selected trigger is added later, so it wins on a
        // selected tab that the mouse is over.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Selection));
        template.Triggers.Add(hover);

        // Foreground and FontWeight are set on the TabItem and inherited by the header text inside
        // the ContentPresenter.
        var selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Surface));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Theme.AccentText));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Divider));
        selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        template.Triggers.Add(selected);

        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Creates a single-line label in primary text color at 11.5 with medium weight, vertically
    /// centred so it lines up beside other controls in a row.
    /// </summary>
    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Theme.TextPrimary,
        FontSize = 11.5,
        FontWeight = FontWeights.Medium,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Appends a header row to the panel, with the title in an auto-width column and a one-pixel
    /// divider filling the rest of the width.
    /// </summary>
    private static void Section(Panel panel, string text)
    {
        var header = new Grid { Margin = new Thickness(0, 4, 0, 6) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.Children.Add(new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        // The 12-pixel left margin keeps the divider from touching the title, and vertical
        // centring lines it up with the text's middle.
        var rule = new Border { Height = 1, Background = Theme.Divider, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rule, 1);
        header.Children.Add(rule);
        panel.Children.Add(header);
    }

}
