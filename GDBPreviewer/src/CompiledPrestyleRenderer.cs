/*
 * Turns a styling document into a per-feature result: the constructor takes a private copy,
 * precomputes the attribute fields the renderer reads and, for unique-value renderers, a lookup of
 * items by normalized key. Evaluate then dispatches on the renderer kind and reads attribute text
 * through Get and TryNumber. Each branch ends in Symbol, a chart payload or Hidden. Nothing is
 * mutated after construction, so one instance can be evaluated repeatedly for every feature of a
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GdbSchemaParser;

/// <summary>
/// A renderer suitable for repeated per-feature evaluation.
///
/// A serialization round-trip runs once at construction time and yields an independent copy of the document;
/// every field evaluation afterwards walks only typed metadata and primitive scalar text.
/// </summary>
internal sealed class CompiledPrestyleRenderer
{
    /// <summary>
    /// The private copy of the caller's document; every later read goes through it, so changes to
    /// the caller's object after construction cannot alter results.
    /// </summary>
    private readonly PrestyleDocument _document;
    /// <summary>
    /// Field names the active renderer reads, with duplicates removed case-insensitively; empty for
    /// single-symbol and unknown renderer kinds.
    /// </summary>
    private readonly IReadOnlyList<string> _requiredFields;
    /// <summary>
    /// Built only for unique-value renderers, otherwise null; keys come from the same
    /// NormalizeUniqueValueKey call used at evaluation time, so stored and looked-up keys compare
    /// with plain ordinal equality.
    /// </summary>
    private readonly IReadOnlyDictionary<string, UniqueValueItem>? _uniqueItems;

    internal CompiledPrestyleRenderer(PrestyleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        _document = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(document));
        // Computed from the copy, so the fingerprint stays fixed for this instance's lifetime.
        Fingerprint = _document.RenderFingerprint();
        _requiredFields = Array.AsReadOnly(CollectFields(_document.Renderer)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray());
        // ToDictionary throws at construction if two items normalize to the same key, so
        // duplicates surface here rather than during evaluation.
        _uniqueItems = _document.Renderer is UniqueValueRendererDefinition unique
            ? unique.Items.ToDictionary(item => PrestyleClassification.NormalizeUniqueValueKey(item.Values), StringComparer.Ordinal)
            : null;
    }

    internal string Fingerprint { get; }
    internal SymbolGeometryKind Geometry => _document.Geometry;
    internal PrestyleRendererDefinition Renderer => _document.Renderer;
    internal IReadOnlyList<string> RequiredFields => _requiredFields;
    internal bool RequiresFeatureValues => _requiredFields.Count > 0;
    internal bool IsSingleSymbol => _document.Renderer is SingleSymbolRendererDefinition;

    /// <summary>
    /// A null map is treated as empty, so every field lookup returns null and numeric renderers
    /// hide the feature.
    /// </summary>
    internal PrestyleEvaluation Evaluate(IReadOnlyDictionary<string, string> values)
    {
        values ??= EmptyValues.Instance;
        return _document.Renderer switch
        {
            SingleSymbolRendererDefinition single => Symbol(single.Symbol),
            UniqueValueRendererDefinition unique => EvaluateUnique(unique, values),
            GraduatedColorRendererDefinition classes => EvaluateClasses(classes, values),
            GraduatedSymbolRendererDefinition sized => EvaluateClasses(sized, values),
            BivariateColorRendererDefinition bivariate => EvaluateBivariate(bivariate, values),
            UnclassedColorRendererDefinition ramp => EvaluateUnclassed(ramp, values),
            ProportionalSymbolRendererDefinition proportional => EvaluateProportional(proportional, values),
            ChartRendererDefinition chart => EvaluateChart(chart, values),
            DictionaryRendererDefinition dictionary => EvaluateDictionary(dictionary, values),
            _ => throw new InvalidDataException("不支持的符号系统类型。")
        };
    }

    /// <summary>
    /// Fields absent from the feature contribute null entries to the key array before
    /// normalization.
    /// </summary>
    private PrestyleEvaluation EvaluateUnique(UniqueValueRendererDefinition renderer, IReadOnlyDictionary<string, string> values)
    {
        string key = PrestyleClassification.NormalizeUniqueValueKey(renderer.Fields
            .Select(field => Get(values, field.Name))
            .ToArray());
        // An unmatched key falls back to OtherSymbol, and is hidden when none is set.
        UniqueValueItem? item = _uniqueItems is not null && _uniqueItems.TryGetValue(key, out UniqueValueItem? match) ? match : null;
        if (item is null)
        {
            return renderer.OtherSymbol is null ? PrestyleEvaluation.Hidden : Symbol(renderer.OtherSymbol, "其他值");
        }

        return Symbol(item.Symbol, item.Label);
    }

    /// <summary>
    /// Shared by graduated color and graduated symbol renderers; classes are tested in list order,
    /// so where ranges overlap the first one wins, and a value outside every class is hidden.
    /// </summary>
    private PrestyleEvaluation EvaluateClasses(ClassifiedRendererDefinition renderer, IReadOnlyDictionary<string, string> values)
    {
        if (!TryNumber(Get(values, renderer.Field.Name), out double value))
        {
            return PrestyleEvaluation.Hidden;
        }

        NumericClassItem? item = renderer.Classes.FirstOrDefault(x => InClass(value, x));
        return item is null ? PrestyleEvaluation.Hidden : Symbol(item.Symbol, item.Label);
    }

    private PrestyleEvaluation EvaluateBivariate(BivariateColorRendererDefinition renderer, IReadOnlyDictionary<string, string> values)
    {
        if (!TryNumber(Get(values, renderer.XField.Name), out double x) || !TryNumber(Get(values, renderer.YField.Name), out double y))
        {
            return PrestyleEvaluation.Hidden;
        }

        // Values equal to a break stay in the lower class; with XBreaks [10, 20], x = 10 gives 0
        // and x = 15 gives 1.
        int xClass = BreakIndex(x, renderer.XBreaks);
        int yClass = BreakIndex(y, renderer.YBreaks);
        // Symbols are laid out row by row with Y as the row: XBreaks [10, 20] makes rows of 3, so
        // yClass 0 and xClass 1 pick index 1, labelled "1 × 2".
        int index = yClass * (renderer.XBreaks.Count + 1) + xClass;
        return Symbol(renderer.Symbols[index], $"{yClass + 1} × {xClass + 1}");
    }

    private PrestyleEvaluation EvaluateUnclassed(UnclassedColorRendererDefinition renderer, IReadOnlyDictionary<string, string> values)
    {
        if (!TryNumber(Get(values, renderer.Field.Name), out double value))
        {
            return PrestyleEvaluation.Hidden;
        }

        // Values outside the range are clamped to the ramp ends; with Minimum 0 and Maximum 100, a
        // value of 25 gives t = 0.25.
        double t = RangePosition(value, renderer.Minimum, renderer.Maximum);
        SymbolDefinition symbol = renderer.BaseSymbol.Clone();
        string color = InterpolateRamp(renderer.Colors, t);
        ApplyPrimaryColor(symbol, color);
        return Symbol(symbol, value.ToString("G6", CultureInfo.InvariantCulture));
    }

    private PrestyleEvaluation EvaluateProportional(ProportionalSymbolRendererDefinition renderer, IReadOnlyDictionary<string, string> values)
    {
        if (!TryNumber(Get(values, renderer.Field.Name), out double value))
        {
            return PrestyleEvaluation.Hidden;
        }

        // When a normalization field is set, a missing, unparsable or zero divisor hides the
        // feature, and the ratio replaces the raw value for both sizing and the label.
        if (renderer.NormalizationField is not null)
        {
            if (!TryNumber(Get(values, renderer.NormalizationField.Name), out double normalization) || normalization == 0)
            {
                return PrestyleEvaluation.Hidden;
            }

            value /= normalization;
        }

        double t = RangePosition(value, renderer.MinimumValue, renderer.MaximumValue);
        // The square root makes symbol area, not diameter, grow with the value: sizes 4 to 20 with
        // t = 0.25 give 4 + 16 × 0.5 = 12.
        double size = renderer.MinimumSize + (renderer.MaximumSize - renderer.MinimumSize) * Math.Sqrt(t);
        SymbolDefinition symbol = renderer.BaseSymbol.Clone();
        switch (symbol.Geometry)
        {
            case SymbolGeometryKind.Point:
            case SymbolGeometryKind.Line:
                symbol.ApplySizeMetric(size);
                break;
            default:
                // Proportional sizing only applies to point and line symbols; a polygon base symbol
                // hides the feature.
                return PrestyleEvaluation.Hidden;
        }

        return Symbol(symbol, value.ToString("G6", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Where the value lies between minimum and maximum, clamped to 0..1; a value that parsed as
    /// NaN counts as the minimum.
    /// </summary>
    private static double RangePosition(double value, double minimum, double maximum)
    {
        double t = Math.Clamp((value - minimum) / (maximum - minimum), 0, 1);
        return double.IsNaN(t) ? 0 : t;
    }

    /// <summary>
    /// Missing, unparsable and negative field values all count as 0, so each chart slot holds a
    /// non-negative number.
    /// </summary>
    private static PrestyleEvaluation EvaluateChart(ChartRendererDefinition renderer, IReadOnlyDictionary<string, string> values)
    {
        double[] fields = new double[renderer.Fields.Count];
        for (int index = 0; index < fields.Length; index++)
        {
            if (!TryNumber(Get(values, renderer.Fields[index].Name), out fields[index]))
            {
                fields[index] = 0;
            }

            if (fields[index] < 0)
            {
                fields[index] = 0;
            }
        }

        double total = fields.Sum();
        double size = renderer.Size;
        if (renderer.ScaleBySum)
        {
            // Total maps to t = total / (total + 1), which approaches 1 without reaching it; a
            // total of 3 gives t = 0.75 and a size factor of about 0.87.
            double t = total <= 0 ? 0 : total / (total + 1);
            size = renderer.MinimumSize + (renderer.MaximumSize - renderer.MinimumSize) * Math.Sqrt(t);
        }

        // Charts carry no style or label, and a feature whose values sum to zero is reported
        // invisible.
        return new PrestyleEvaluation(null, null, new ChartPayload(renderer.ChartType, fields, renderer.Colors.ToArray(), size), total > 0);
    }

    /// <summary>
    /// Rules are tried in order and the first match wins. An All rule with no conditions matches
    /// everything, while an Any rule with none never matches.
    /// </summary>
    private PrestyleEvaluation EvaluateDictionary(DictionaryRendererDefinition renderer, IReadOnlyDictionary<string, string> values)
    {
        foreach (DictionaryRuleDefinition rule in renderer.Rules)
        {
            bool matched = rule.MatchMode == DictionaryMatchMode.All
                ? rule.Conditions.All(condition => Matches(condition, values))
                : rule.Conditions.Any(condition => Matches(condition, values));
            if (matched)
            {
                return Symbol(rule.Symbol, rule.Label);
            }
        }

        return renderer.DefaultSymbol is null ? PrestyleEvaluation.Hidden : Symbol(renderer.DefaultSymbol, "默认");
    }

    /// <summary>
    /// Comparison operators use only the first listed value. In and NotIn test all of them, so
    /// NotIn with an empty list is true. A missing field reads as null, which satisfies IsNull.
    /// </summary>
    private static bool Matches(DictionaryConditionDefinition condition, IReadOnlyDictionary<string, string> values)
    {
        string? actual = Get(values, condition.Field);
        string? argument = condition.Values.FirstOrDefault();
        return condition.Operator switch
        {
            DictionaryOperator.IsNull => actual is null,
            DictionaryOperator.IsNotNull => actual is not null,
            DictionaryOperator.Equals => ScalarCompare(actual, argument) == 0,
            DictionaryOperator.NotEquals => ScalarCompare(actual, argument) != 0,
            DictionaryOperator.GreaterThan => ScalarCompare(actual, argument) > 0,
            DictionaryOperator.GreaterThanOrEqual => ScalarCompare(actual, argument) >= 0,
            DictionaryOperator.LessThan => ScalarCompare(actual, argument) < 0,
            DictionaryOperator.LessThanOrEqual => ScalarCompare(actual, argument) <= 0,
            DictionaryOperator.In => condition.Values.Any(value => ScalarCompare(actual, value) == 0),
            DictionaryOperator.NotIn => condition.Values.All(value => ScalarCompare(actual, value) != 0),
            DictionaryOperator.StartsWith => actual?.StartsWith(argument ?? string.Empty, StringComparison.OrdinalIgnoreCase) == true,
            DictionaryOperator.Contains => actual?.Contains(argument ?? string.Empty, StringComparison.OrdinalIgnoreCase) == true,
            _ => false
        };
    }

    /// <summary>
    /// Null sorts before any value and equals only null. Two numeric strings compare as numbers, so
    /// "10" is greater than "9"; otherwise the strings are compared ordinally, ignoring case.
    /// </summary>
    private static int ScalarCompare(string? left, string? right)
    {
        if (left is null)
        {
            return right is null ? 0 : -1;
        }

        if (right is null)
        {
            return 1;
        }

        return TryNumber(left, out double leftNumber) && TryNumber(right, out double rightNumber)
            ? leftNumber.CompareTo(rightNumber)
            : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the map's own comparer first, then a case-insensitive scan that returns the first
    /// match in enumeration order; an absent field yields null.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> values, string name)
    {
        if (values.TryGetValue(name, out string? value))
        {
            return value;
        }

        foreach ((string key, string? member) in values)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                return member;
            }
        }

        return null;
    }

    /// <summary>
    /// Each bound is inclusive or exclusive by its own flag, so adjacent classes can share a
    /// boundary value without both claiming it.
    /// </summary>
    private static bool InClass(double value, NumericClassItem item)
    {
        return (item.IncludeLowerBound ? value >= item.LowerBound : value > item.LowerBound)
            && (item.IncludeUpperBound ? value <= item.UpperBound : value < item.UpperBound);
    }

    private static int BreakIndex(double value, IReadOnlyList<double> breaks)
    {
        int index = 0;
        while (index < breaks.Count && value > breaks[index])
        {
            index++;
        }

        return index;
    }

    private static string InterpolateRamp(IReadOnlyList<string> colors, double t)
    {
        // Min keeps the last segment in use at t = 1. With three colors, t = 1 gives scaled 2,
        // lower 1 and local 1, which yields exactly the last color; t = 0.25 gives lower 0 and
        // local 0.5.
        double scaled = Math.Clamp(t, 0, 1) * (colors.Count - 1);
        int lower = Math.Min(colors.Count - 2, (int)Math.Floor(scaled));
        double local = scaled - lower;
        (byte ar, byte ag, byte ab) = ParseColor(colors[lower]);
        (byte br, byte bg, byte bb) = ParseColor(colors[lower + 1]);
        return $"#{Lerp(ar, br, local):X2}{Lerp(ag, bg, local):X2}{Lerp(ab, bb, local):X2}";
    }

    /// <summary>
    /// Reads characters 1–6 of the normalized text as three two-digit hex pairs for red, green and
    /// blue.
    /// </summary>
    private static (byte R, byte G, byte B) ParseColor(string color)
    {
        string normal = SymbolDefinition.NormalizeHex(color);
        return (
            byte.Parse(normal.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normal.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normal.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Math.Round uses banker's rounding: 0 to 255 at t = 0.5 gives 127.5, which becomes 128.
    /// </summary>
    private static byte Lerp(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);

    private static void ApplyPrimaryColor(SymbolDefinition symbol, string color)
    {
        symbol.ApplyPrimaryColor(color);
    }

    /// <summary>
    /// Invariant culture is tried first, without group separators, so a decimal comma such as
    /// "12,5" falls to the current culture rather than reading as 125; null never parses.
    /// </summary>
    private static bool TryNumber(string? value, out double number)
    {
        return double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out number)
               || double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out number);
    }

    /// <summary>
    /// Works on a normalized clone, not on the stored symbol, and every result it builds is
    /// visible.
    /// </summary>
    private static PrestyleEvaluation Symbol(SymbolDefinition symbol, string? label = null)
    {
        SymbolDefinition safe = symbol.Clone().Normalize();
        return new PrestyleEvaluation(safe.Resolve(), label, null, true);
    }

    /// <summary>
    /// Must list every field each renderer reads, since RequiredFields and RequiresFeatureValues
    /// come from it.
    /// </summary>
    private static IEnumerable<string> CollectFields(PrestyleRendererDefinition renderer)
    {
        return renderer switch
        {
            UniqueValueRendererDefinition u => u.Fields.Select(f => f.Name),
            ClassifiedRendererDefinition c => [c.Field.Name],
            BivariateColorRendererDefinition b => [b.XField.Name, b.YField.Name],
            UnclassedColorRendererDefinition r => [r.Field.Name],
            ProportionalSymbolRendererDefinition p => p.NormalizationField is null ? [p.Field.Name] : [p.Field.Name, p.NormalizationField.Name],
            ChartRendererDefinition ch => ch.Fields.Select(f => f.Name),
            DictionaryRendererDefinition d => d.Fields.Select(f => f.Name),
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// A shared empty map that stands in for a null argument; Evaluate only reads from it.
    /// </summary>
    private sealed class EmptyValues : Dictionary<string, string>
    {
        internal static EmptyValues Instance { get; } = new();
    }
}

/// <summary>
/// A chart result: one non-negative value per chart field, paired by position with the renderer's
/// colors and drawn at the given size.
/// </summary>
internal readonly record struct ChartPayload(ChartSymbolType Type, double[] Values, string[] Colors, double Size);

/// <summary>
/// Exactly one of Style or Chart is set on visible results; Label accompanies symbol results only.
/// </summary>
internal readonly record struct PrestyleEvaluation(
    ResolvedSymbolStyle? Style,
    string? Label,
    ChartPayload? Chart,
    bool Visible)
{
    /// <summary>
    /// Everything is null and Visible is false, which means the feature is not drawn at all.
    /// </summary>
    internal static PrestyleEvaluation Hidden => new(null, null, null, false);
}
