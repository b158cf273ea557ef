/*
 * The renderer kinds of a style document besides the single symbol: unique values over up to three
 * fields, classified (graduated colour and graduated symbol) ranges, a two-field bivariate matrix,
 * an unclassed colour ramp, proportional symbols, charts and attribute-rule dictionaries. Like
 * SingleSymbolRendererDefinition, each class has public get/set properties for System.Text.Json,
 * checks itself against the document geometry in Validate (InvalidDataException with a path), and
 * writes its canonical form for the fingerprints: its type tag first, then fields, structural
 * values, symbols through AddSymbol and labels through AddLegendText, so a label edit moves only the
 * legend and document fingerprints.
 */
using System.IO;

namespace GdbSchemaParser;

internal sealed class UniqueValueRendererDefinition : PrestyleRendererDefinition
{
    public List<PrestyleFieldReference> Fields { get; set; } = [];
    /// <summary>
    /// Joins the values of one item for display, e.g. "A,B" for two fields.
    /// </summary>
    public string FieldSeparator { get; set; } = ",";
    public List<UniqueValueItem> Items { get; set; } = [];
    /// <summary>
    /// Drawn for values that match no item; without it those features are hidden.
    /// </summary>
    public SymbolDefinition? OtherSymbol { get; set; }

    /// <summary>
    /// Fields may be of any type. Every item needs one value per field and its own key, because the
    /// compiled renderer looks items up by NormalizeUniqueValueKey(Values).
    /// </summary>
    internal override void Validate(SymbolGeometryKind geometry)
    {
        PrestyleValidation.Fields(Fields, "fields", 1, 3);
        PrestyleValidation.Text(FieldSeparator, "fieldSeparator", 0, 16);
        PrestyleValidation.Count(Items, "items", 0, 10000);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < Items.Count; index++)
        {
            string path = $"items[{index}]";
            UniqueValueItem item = Items[index] ?? throw new InvalidDataException(path + " 不能为空。");
            PrestyleValidation.Count(item.Values, path + ".values", Fields.Count, Fields.Count);
            PrestyleValidation.Text(item.Label, path + ".label", 0, 256);
            PrestyleValidation.Symbol(item.Symbol, geometry, path + ".symbol");
            if (!keys.Add(PrestyleClassification.NormalizeUniqueValueKey(item.Values)))
                throw new InvalidDataException(path + " 的值重复。");
        }

        if (OtherSymbol is not null)
            PrestyleValidation.Symbol(OtherSymbol, geometry, "otherSymbol");
    }

    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
    {
        builder.Add("uniqueValue").Add(Fields.Count);
        foreach (PrestyleFieldReference field in Fields)
            field.AppendCanonical(builder);
        builder.AddLegendText(FieldSeparator).Add(Items.Count);
        foreach (UniqueValueItem item in Items)
        {
            builder.Add(item.Values.Count);
            foreach (string? value in item.Values)
                builder.AddNullable(value);
            builder.AddLegendText(item.Label).AddSymbol(item.Symbol);
        }

        builder.Add(OtherSymbol is not null);
        if (OtherSymbol is not null)
            builder.AddSymbol(OtherSymbol);
    }
}

internal sealed class UniqueValueItem
{
    /// <summary>
    /// One value per renderer field, in field order; null stands for a missing value.
    /// </summary>
    public List<string?> Values { get; set; } = [];
    public string Label { get; set; } = string.Empty;
    public SymbolDefinition Symbol { get; set; } = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
}

/// <summary>
/// Common base of the graduated colour and graduated symbol renderers: one numeric field split into
/// classes that are tested in list order.
/// </summary>
internal abstract class ClassifiedRendererDefinition : PrestyleRendererDefinition
{
    public PrestyleFieldReference Field { get; set; } = new();
    public ClassificationMethod Method { get; set; }
    public List<NumericClassItem> Classes { get; set; } = [];

    private protected abstract string TypeTag { get; }

    internal override void Validate(SymbolGeometryKind geometry)
    {
        (Field ?? throw new InvalidDataException("field 不能为空。")).Validate("field", PrestyleFieldType.Number);
        PrestyleValidation.Count(Classes, "classes", 1, 64);
        for (int index = 0; index < Classes.Count; index++)
        {
            string path = $"classes[{index}]";
            NumericClassItem item = Classes[index] ?? throw new InvalidDataException(path + " 不能为空。");
            PrestyleValidation.Finite(item.LowerBound, path + ".lowerBound");
            PrestyleValidation.Finite(item.UpperBound, path + ".upperBound");
            if (item.LowerBound > item.UpperBound)
                throw new InvalidDataException(path + ".lowerBound 不能大于 upperBound。");
            PrestyleValidation.Text(item.Label, path + ".label", 0, 256);
            PrestyleValidation.Symbol(item.Symbol, geometry, path + ".symbol");
        }
    }

    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
    {
        builder.Add(TypeTag);
        Field.AppendCanonical(builder);
        builder.Add(Method).Add(Classes.Count);
        foreach (NumericClassItem item in Classes)
        {
            builder.Add(item.LowerBound).Add(item.UpperBound).Add(item.IncludeLowerBound).Add(item.IncludeUpperBound)
                .AddLegendText(item.Label).AddSymbol(item.Symbol);
        }
    }
}

internal sealed class GraduatedColorRendererDefinition : ClassifiedRendererDefinition
{
    private protected override string TypeTag => "graduatedColor";
}

internal sealed class GraduatedSymbolRendererDefinition : ClassifiedRendererDefinition
{
    private protected override string TypeTag => "graduatedSymbol";
}

/// <summary>
/// One class of a classified renderer. By default the lower bound is inclusive and the upper bound
/// exclusive, so adjacent classes meeting at a value do not both claim it.
/// </summary>
internal sealed class NumericClassItem
{
    public double LowerBound { get; set; }
    public double UpperBound { get; set; }
    public bool IncludeLowerBound { get; set; } = true;
    public bool IncludeUpperBound { get; set; }
    public string Label { get; set; } = string.Empty;
    public SymbolDefinition Symbol { get; set; } = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
}

/// <summary>
/// Two numeric fields, each split by 1 to 3 breaks into 2 to 4 classes. Symbols are stored row by
/// row with X varying fastest, one per cell.
/// </summary>
internal sealed class BivariateColorRendererDefinition : PrestyleRendererDefinition
{
    public PrestyleFieldReference XField { get; set; } = new();
    public PrestyleFieldReference YField { get; set; } = new();
    public ClassificationMethod XMethod { get; set; }
    public ClassificationMethod YMethod { get; set; }
    public List<double> XBreaks { get; set; } = [];
    public List<double> YBreaks { get; set; } = [];
    public List<SymbolDefinition> Symbols { get; set; } = [];

    /// <summary>
    /// The symbol count must fill the matrix exactly, because evaluation indexes Symbols by the two
    /// class indexes without a bound check.
    /// </summary>
    internal override void Validate(SymbolGeometryKind geometry)
    {
        (XField ?? throw new InvalidDataException("xField 不能为空。")).Validate("xField", PrestyleFieldType.Number);
        (YField ?? throw new InvalidDataException("yField 不能为空。")).Validate("yField", PrestyleFieldType.Number);
        PrestyleValidation.Breaks(XBreaks, "xBreaks", 3);
        PrestyleValidation.Breaks(YBreaks, "yBreaks", 3);
        int cells = (XBreaks.Count + 1) * (YBreaks.Count + 1);
        PrestyleValidation.Count(Symbols, "symbols", cells, cells);
        for (int index = 0; index < Symbols.Count; index++)
            PrestyleValidation.Symbol(Symbols[index], geometry, $"symbols[{index}]");
    }

    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
    {
        builder.Add("bivariateColor");
        XField.AppendCanonical(builder);
        YField.AppendCanonical(builder);
        builder.Add(XMethod).Add(YMethod).Add(XBreaks.Count);
        foreach (double value in XBreaks)
            builder.Add(value);
        builder.Add(YBreaks.Count);
        foreach (double value in YBreaks)
            builder.Add(value);
        builder.Add(Symbols.Count);
        foreach (SymbolDefinition symbol in Symbols)
            builder.AddSymbol(symbol);
    }
}

/// <summary>
/// Colours each feature from a ramp by where its value falls between Minimum and Maximum; the
/// base symbol supplies everything but the primary colour.
/// </summary>
internal sealed class UnclassedColorRendererDefinition : PrestyleRendererDefinition
{
    public PrestyleFieldReference Field { get; set; } = new();
    public double Minimum { get; set; }
    public double Maximum { get; set; } = 1;
    public List<string> Colors { get; set; } = ["#F4F8FF", "#D9E8FF", "#ADCFFF", "#75AEF6", "#3E88DD", "#1F62B5", "#123B78"];
    public SymbolDefinition BaseSymbol { get; set; } = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);

    /// <summary>
    /// Minimum must be below Maximum, since evaluation divides by their difference, and the ramp
    /// needs at least two colours to interpolate.
    /// </summary>
    internal override void Validate(SymbolGeometryKind geometry)
    {
        (Field ?? throw new InvalidDataException("field 不能为空。")).Validate("field", PrestyleFieldType.Number);
        PrestyleValidation.Range(Minimum, Maximum, "minimum", "maximum");
        PrestyleValidation.Colors(Colors, "colors", 2, 16);
        PrestyleValidation.Symbol(BaseSymbol, geometry, "baseSymbol");
    }

    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
    {
        builder.Add("unclassedColor");
        Field.AppendCanonical(builder);
        builder.Add(Minimum).Add(Maximum).Add(Colors.Count);
        foreach (string color in Colors)
            builder.Add(SymbolDefinition.NormalizeHex(color));
        builder.AddSymbol(BaseSymbol);
    }
}

/// <summary>
/// Sizes the base symbol between MinimumSize and MaximumSize by where the value, divided by the
/// optional normalization field, falls between MinimumValue and MaximumValue.
/// </summary>
internal sealed class ProportionalSymbolRendererDefinition : PrestyleRendererDefinition
{
    public PrestyleFieldReference Field { get; set; } = new();
    public PrestyleFieldReference? NormalizationField { get; set; }
    public double MinimumValue { get; set; }
    public double MaximumValue { get; set; } = 1;
    public double MinimumSize { get; set; } = 4;
    public double MaximumSize { get; set; } = 20;
    public SymbolDefinition BaseSymbol { get; set; } = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);

    /// <summary>
    /// Sizes stay inside the marker size range 1 to 64.
    /// </summary>
    internal override void Validate(SymbolGeometryKind geometry)
    {
        (Field ?? throw new InvalidDataException("field 不能为空。")).Validate("field", PrestyleFieldType.Number);
        NormalizationField?.Validate("normalizationField", PrestyleFieldType.Number);
        PrestyleValidation.Range(MinimumValue, MaximumValue, "minimumValue", "maximumValue");
        PrestyleValidation.Range(MinimumSize, MaximumSize, "minimumSize", "maximumSize", 1, 64);
        PrestyleValidation.Symbol(BaseSymbol, geometry, "baseSymbol");
    }

    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
    {
        builder.Add("proportionalSymbol");
        Field.AppendCanonical(builder);
        builder.Add(NormalizationField is not null);
        NormalizationField?.AppendCanonical(builder);
        builder.Add(MinimumValue).Add(MaximumValue).Add(MinimumSize).Add(MaximumSize).AddSymbol(BaseSymbol);
    }
}

/// <summary>
/// Draws a pie or bar chart per feature from numeric fields, coloured by position from Colors.
/// </summary>
internal sealed class ChartRendererDefinition : PrestyleRendererDefinition
{
    public ChartSymbolType ChartType { get; set; }
    public List<PrestyleFieldReference> Fields { get; set; } = [];
    public List<string> Colors { get; set; } = [];
    public double Size { get; set; } = 24;
    /// <summary>
    /// When set, the chart size runs from MinimumSize to MaximumSize with the field total instead
    /// of using Size.
    /// </summary>
    public bool ScaleBySum { get; set; }
    public double MinimumSize { get; set; } = 12;
    public double MaximumSize { get; set; } = 48;

    internal override void Validate(SymbolGeometryKind geometry)
    {
        PrestyleValidation.Fields(Fields, "fields", 1, 16, PrestyleFieldType.Number);
        PrestyleValidation.Colors(Colors, "colors", 1, 16);
        PrestyleValidation.Finite(Size, "size");
        if (Size <= 0)
            throw new InvalidDataException("size 必须大于 0。");
        PrestyleValidation.Range(MinimumSize, MaximumSize, "minimumSize", "maximumSize", 0);
    }

    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
    {
        builder.Add("chart").Add(ChartType).Add(Fields.Count);
        foreach (PrestyleFieldReference field in Fields)
            field.AppendCanonical(builder);
        builder.Add(Colors.Count);
        foreach (string color in Colors)
            builder.Add(SymbolDefinition.NormalizeHex(color));
        builder.Add(Size).Add(ScaleBySum).Add(MinimumSize).Add(MaximumSize);
    }
}

/// <summary>
/// Tries attribute rules in order; the first matching rule's symbol is drawn, else DefaultSymbol,
/// else nothing.
/// </summary>
internal sealed class DictionaryRendererDefinition : PrestyleRendererDefinition
{
    public List<PrestyleFieldReference> Fields { get; set; } = [];
    public List<DictionaryRuleDefinition> Rules { get; set; } = [];
    public SymbolDefinition? DefaultSymbol { get; set; }

    internal override void Validate(SymbolGeometryKind geometry)
    {
        PrestyleValidation.Fields(Fields, "fields", 1, 3);
        PrestyleValidation.Count(Rules, "rules", 0, 256);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < Rules.Count; index++)
        {
            string path = $"rules[{index}]";
            DictionaryRuleDefinition rule = Rules[index] ?? throw new InvalidDataException(path + " 不能为空。");
            PrestyleValidation.Text(rule.Id, path + ".id", 1, 128);
            if (!ids.Add(rule.Id.Trim()))
                throw new InvalidDataException(path + ".id 重复。");
            PrestyleValidation.Text(rule.Label, path + ".label", 0, 256);
            PrestyleValidation.Count(rule.Conditions, path + ".conditions", 0, 64);
            for (int conditionIndex = 0; conditionIndex < rule.Conditions.Count; conditionIndex++)
            {
                string conditionPath = $"{path}.conditions[{conditionIndex}]";
                DictionaryConditionDefinition condition = rule.Conditions[conditionIndex]
                    ?? throw new InvalidDataException(conditionPath + " 不能为空。");
                PrestyleValidation.Text(condition.Field, conditionPath + ".field", 1, 256);
                PrestyleValidation.Count(condition.Values, conditionPath + ".values", 0, 1024);
            }

            PrestyleValidation.Symbol(rule.Symbol, geometry, path + ".symbol");
        }

        if (DefaultSymbol is not null)
            PrestyleValidation.Symbol(DefaultSymbol, geometry, "defaultSymbol");
    }

    /// <summary>
    /// Rule ids identify rules but do not change drawing, so they count only in the document
    /// fingerprint.
    /// </summary>
    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
    {
        builder.Add("dictionary").Add(Fields.Count);
        foreach (PrestyleFieldReference field in Fields)
            field.AppendCanonical(builder);
        builder.Add(Rules.Count);
        foreach (DictionaryRuleDefinition rule in Rules)
        {
            builder.AddDocumentText(rule.Id).AddLegendText(rule.Label).Add(rule.MatchMode).Add(rule.Conditions.Count);
            foreach (DictionaryConditionDefinition condition in rule.Conditions)
            {
                builder.Add(condition.Field).Add(condition.Operator).Add(condition.Values.Count);
                foreach (string? value in condition.Values)
                    builder.AddNullable(value);
            }

            builder.AddSymbol(rule.Symbol);
        }

        builder.Add(DefaultSymbol is not null);
        if (DefaultSymbol is not null)
            builder.AddSymbol(DefaultSymbol);
    }
}

internal sealed class DictionaryRuleDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public DictionaryMatchMode MatchMode { get; set; }
    public List<DictionaryConditionDefinition> Conditions { get; set; } = [];
    public SymbolDefinition Symbol { get; set; } = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
}

/// <summary>
/// Field and Operator are also bound by the rule editor's grid.
/// </summary>
internal sealed class DictionaryConditionDefinition
{
    public string Field { get; set; } = string.Empty;
    public DictionaryOperator Operator { get; set; }
    public List<string?> Values { get; set; } = [];
}
