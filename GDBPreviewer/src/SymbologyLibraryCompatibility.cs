/*
 * Decides whether a saved styling document can be applied to a layer, given the layer's geometry
 * kind and its field list. Evaluate checks the geometry, then asks TryGetRequiredFields which
 * field references the renderer reads. It then matches each reference by name against the layer
 * and checks its native type code with IsNativeTypeCompatible. EvaluateStrictBasis runs Evaluate
 * first and, only when that passes, also requires the current document to share the geometry, the
 * exact renderer type and the classification basis compared by BasisEquals. RunSmoke and
 * StrictBasisCoverage build documents in memory for each renderer kind and report every check as a
 * flag.
 */
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

/// <summary>
/// Holds no state; each method works only on its arguments.
/// </summary>
internal static class SymbologyLibraryCompatibility
{
    /// <summary>
    /// Returns at the first document-level failure, geometry and then renderer kind, with an empty
    /// issue list. Otherwise it collects one issue per failing required field without stopping
    /// early, so the result lists every field problem. Throws ArgumentNullException for a null
    /// document or a null field list.
    /// </summary>
    internal static SymbologyLibraryCompatibilityResult Evaluate(
        PrestyleDocument document,
        SymbolGeometryKind targetGeometry,
        IReadOnlyList<FieldDescriptor> targetFields)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(targetFields);

        // Geometry must match exactly: a line document checked against a point layer fails here
        // before any field is looked at.
        if (document.Geometry != targetGeometry)
            return new SymbologyLibraryCompatibilityResult(SymbologyLibraryCompatibilityStatus.GeometryMismatch, []);

        // Renderer kinds outside TryGetRequiredFields' switch end up here, and so does a null
        // renderer, because type patterns never match null.
        if (!TryGetRequiredFields(document.Renderer, out var requiredFields))
        {
            return new SymbologyLibraryCompatibilityResult(
                SymbologyLibraryCompatibilityStatus.UnsupportedRenderer,
                []);
        }

        var issues = new List<SymbologyLibraryFieldIssue>();
        // Each reference is checked on its own, so a name the renderer lists twice yields two
        // separate issues.
        foreach (var reference in requiredFields)
        {
            // Names match ignoring case but not surrounding spaces: the reference CATEGORY finds
            // the layer field category, while a reference written as ' category' would not.
            var matches = targetFields.Where(field =>
                    string.Equals(field.Name, reference.Name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (matches.Length == 0)
            {
                issues.Add(new SymbologyLibraryFieldIssue(
                    reference.Name,
                    reference.ExpectedType,
                    SymbologyLibraryCompatibilityStatus.MissingField,
                    0,
                    null));
                continue;
            }

            // Example: layer fields Value and VALUE checked against the reference value give
            // AmbiguousField with MatchCount 2. No type is checked, because there is no single
            // field to check.
            if (matches.Length > 1)
            {
                issues.Add(new SymbologyLibraryFieldIssue(
                    reference.Name,
                    reference.ExpectedType,
                    SymbologyLibraryCompatibilityStatus.AmbiguousField,
                    matches.Length,
                    null));
                continue;
            }

            var field = matches[0];
            // Only a unique match reaches the type check. Its issue records the count 1 and the
            // layer's native type code, so a caller can show what was found.
            if (!IsNativeTypeCompatible(reference.ExpectedType, field.NativeType))
            {
                issues.Add(new SymbologyLibraryFieldIssue(
                    reference.Name,
                    reference.ExpectedType,
                    SymbologyLibraryCompatibilityStatus.FieldTypeMismatch,
                    1,
                    field.NativeType));
            }
        }

        // The overall status is the first issue's status, so it follows the renderer's field
        // order. For required fields [missing, value] where both fail, the result is MissingField
        // even though a type mismatch follows.
        var status = issues.Count == 0
            ? SymbologyLibraryCompatibilityStatus.Compatible
            : issues[0].Status;
        return new SymbologyLibraryCompatibilityResult(status, issues);
    }

    /// <summary>
    /// Checks a library document against a layer and also against the document currently on it. The
    /// field checks run first, and their result is returned unchanged on failure. Only then is the
    /// current document validated and required to match the target geometry, the same runtime
    /// renderer type and an equal basis. On success the original Evaluate result is returned.
    /// </summary>
    internal static SymbologyLibraryCompatibilityResult EvaluateStrictBasis(
        PrestyleDocument document,
        PrestyleDocument currentDocument,
        SymbolGeometryKind targetGeometry,
        IReadOnlyList<FieldDescriptor> targetFields)
    {
        ArgumentNullException.ThrowIfNull(currentDocument);

        var strictLibrary = Evaluate(document, targetGeometry, targetFields);
        if (!strictLibrary.IsCompatible)
            return strictLibrary;

        // Only the current document is validated here; the library document never is.
        currentDocument.Validate();
        if (currentDocument.Geometry != targetGeometry)
        {
            return new SymbologyLibraryCompatibilityResult(
                SymbologyLibraryCompatibilityStatus.GeometryMismatch,
                []);
        }

        // GetType compares exact runtime types, so a derived renderer type counts as different
        // here, unlike with a type pattern.
        if (document.Renderer.GetType() != currentDocument.Renderer.GetType())
        {
            return new SymbologyLibraryCompatibilityResult(
                SymbologyLibraryCompatibilityStatus.RendererMismatch,
                []);
        }

        return !BasisEquals(document.Renderer, currentDocument.Renderer)
            ? new SymbologyLibraryCompatibilityResult(
                SymbologyLibraryCompatibilityStatus.BasisMismatch,
                [])
            : strictLibrary;
    }

    /// <summary>
    /// Returns the same list as TryGetRequiredFields, but throws NotSupportedException naming the
    /// renderer type for an unknown kind. A null renderer throws ArgumentNullException instead.
    /// </summary>
    internal static IReadOnlyList<PrestyleFieldReference> RequiredFields(PrestyleRendererDefinition renderer)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        return TryGetRequiredFields(renderer, out var fields)
            ? fields
            : throw new NotSupportedException($"不支持的符号系统渲染器：{renderer.GetType().Name}");
    }

    /// <summary>
    /// Maps each expected type to the native type codes it accepts. Any accepts every code, and an
    /// unknown expected type accepts none. Code 0 passes both Number and Boolean, so one field can
    /// satisfy either. Text accepts only 4, so a field of type 2 fails a Text reference.
    /// </summary>
    internal static bool IsNativeTypeCompatible(PrestyleFieldType expectedType, int nativeType) =>
        expectedType switch
        {
            PrestyleFieldType.Any => true,
            PrestyleFieldType.Number => nativeType is 0 or 2 or 12,
            PrestyleFieldType.Date => nativeType is 9 or 10 or 11,
            PrestyleFieldType.Text => nativeType == 4,
            PrestyleFieldType.Boolean => nativeType == 0,
            _ => false,
        };

    /// <summary>
    /// Runs each check on documents built in memory and returns every outcome as its own flag, plus
    /// an overall flag that is true only when all of them pass. The layer used throughout has four
    /// fields with native types 4, 2, 12 and 9, which fall under the Text, Number, Number and Date
    /// cases of IsNativeTypeCompatible.
    /// </summary>
    internal static SymbologyLibraryCompatibilitySmokeResult RunSmoke()
    {
        var fields = new[]
        {
            new FieldDescriptor(0, "category", "分类", 4),
            new FieldDescriptor(1, "value", "数值", 2),
            new FieldDescriptor(2, "normalizer", "标准化", 12),
            new FieldDescriptor(3, "event_date", "日期", 9),
        };

        // Passes only because name matching ignores case and the category field's type 4 satisfies
        // Text.
        var uniqueStrict = Evaluate(
            Document(new UniqueValueRendererDefinition { Fields = [Field("CATEGORY", PrestyleFieldType.Text)] }),
            SymbolGeometryKind.Point,
            fields).IsCompatible;

        // The reference is typed Any so that only the name can fail. The pattern below then
        // requires exactly one issue, with MatchCount 0.
        var unique = new UniqueValueRendererDefinition { Fields = [Field("missing", PrestyleFieldType.Any)] };
        var missingEvaluation = Evaluate(
            Document(unique), SymbolGeometryKind.Point, fields);
        var missingField = missingEvaluation.Status == SymbologyLibraryCompatibilityStatus.MissingField &&
                           missingEvaluation.FieldIssues is [{ FieldName: "missing", MatchCount: 0 }];

        // The field value exists once with native type 2, which Text rejects. The issue must carry
        // that 2 as its actual type.
        var mismatch = new UniqueValueRendererDefinition
        {
            Fields = [Field("value", PrestyleFieldType.Text)],
        };
        var typeEvaluation = Evaluate(
            Document(mismatch), SymbolGeometryKind.Point, fields);
        var typeMismatch = typeEvaluation.Status == SymbologyLibraryCompatibilityStatus.FieldTypeMismatch &&
                           typeEvaluation.FieldIssues is [{ ActualNativeType: 2 }];

        // The document is built for lines and evaluated for points, so it fails before fields
        // matter.
        var geometryMismatch =
            Evaluate(
                Document(new SingleSymbolRendererDefinition(), SymbolGeometryKind.Line),
                SymbolGeometryKind.Point,
                fields).Status ==
            SymbologyLibraryCompatibilityStatus.GeometryMismatch;

        // An empty layer field list still passes, because a single-symbol renderer requires no
        // fields.
        var singleSymbolNeedsNoFields =
            Evaluate(Document(new SingleSymbolRendererDefinition()), SymbolGeometryKind.Point, []).IsCompatible;

        // Checks that each renderer kind reports its required field names in a fixed order,
        // compared ordinally. Examples are X before Y for the bivariate renderer, and value before
        // normalizer for the proportional and chart renderers.
        var requiredFieldCatalog =
            RequiredFieldNames(new SingleSymbolRendererDefinition()).Length == 0 &&
            RequiredFieldNames(new UniqueValueRendererDefinition
            {
                Fields = [Field("category", PrestyleFieldType.Any)],
            }).SequenceEqual(["category"], StringComparer.Ordinal) &&
            RequiredFieldNames(new GraduatedColorRendererDefinition
            {
                Field = Field("value", PrestyleFieldType.Number),
            }).SequenceEqual(["value"], StringComparer.Ordinal) &&
            RequiredFieldNames(new BivariateColorRendererDefinition
            {
                XField = Field("value", PrestyleFieldType.Number),
                YField = Field("normalizer", PrestyleFieldType.Number),
            }).SequenceEqual(["value", "normalizer"], StringComparer.Ordinal) &&
            RequiredFieldNames(new UnclassedColorRendererDefinition
            {
                Field = Field("value", PrestyleFieldType.Number),
            }).SequenceEqual(["value"], StringComparer.Ordinal) &&
            RequiredFieldNames(new GraduatedSymbolRendererDefinition
            {
                Field = Field("value", PrestyleFieldType.Number),
            }).SequenceEqual(["value"], StringComparer.Ordinal) &&
            RequiredFieldNames(new ProportionalSymbolRendererDefinition
            {
                Field = Field("value", PrestyleFieldType.Number),
                NormalizationField = Field("normalizer", PrestyleFieldType.Number),
            }).SequenceEqual(["value", "normalizer"], StringComparer.Ordinal) &&
            RequiredFieldNames(new ChartRendererDefinition
            {
                Fields = [Field("value", PrestyleFieldType.Number), Field("normalizer", PrestyleFieldType.Number)],
            }).SequenceEqual(["value", "normalizer"], StringComparer.Ordinal) &&
            RequiredFieldNames(new DictionaryRendererDefinition
            {
                Fields = [Field("category", PrestyleFieldType.Any)],
            }).SequenceEqual(["category"], StringComparer.Ordinal);

        // Existing exact numeric visual state must not block compatible field-library replacement.
        var strictDocument = Document(new UniqueValueRendererDefinition
        {
            Fields = [Field("category", PrestyleFieldType.Text)],
            Items =
            [
                new UniqueValueItem
                {
                    Values = ["A"],
                    Label = "当前",
                    Symbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point),
                },
            ],
        });
        // Building the replacement from the current document's serialized form means the two
        // differ only by the recolor below. The check is meaningful only if the round trip returns
        // a separate object.
        var strictReplacement = PrestyleSerializer.Deserialize(
            PrestyleSerializer.Serialize(strictDocument));
        var strictUnique = (UniqueValueRendererDefinition)strictReplacement.Renderer;
        strictUnique.Items[0].Symbol.ApplyPrimaryColor("#EB5757");
        var strictReplacementCompatible =
            EvaluateStrictBasis(strictReplacement, strictDocument, SymbolGeometryKind.Point, fields)
                .IsCompatible;

        // A single-symbol library passes the field checks against this layer but fails on renderer
        // type, so RendererMismatch is expected rather than a field status.
        var strictRendererReplacement = EvaluateStrictBasis(
                Document(new SingleSymbolRendererDefinition()),
                strictDocument,
                SymbolGeometryKind.Point,
                fields)
            .Status == SymbologyLibraryCompatibilityStatus.RendererMismatch;

        // Changing the only item's value from A to B changes the set of unique keys, which
        // BasisEquals compares, so the status must be BasisMismatch.
        var changedBasis = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(strictDocument));
        var uniqueBasis = (UniqueValueRendererDefinition)changedBasis.Renderer;
        uniqueBasis.Items[0].Values = ["B"];
        var strictBasisMismatch =
            EvaluateStrictBasis(changedBasis, strictDocument, SymbolGeometryKind.Point, fields).Status ==
            SymbologyLibraryCompatibilityStatus.BasisMismatch;
        var exhaustiveStrictBasis = StrictBasisCoverage(fields);

        // The first argument is the conjunction of all flags; the remaining arguments pass each
        // flag on its own.
        return new SymbologyLibraryCompatibilitySmokeResult(
            uniqueStrict && missingField && typeMismatch && geometryMismatch &&
            singleSymbolNeedsNoFields && requiredFieldCatalog && strictRendererReplacement &&
            strictBasisMismatch && strictReplacementCompatible && exhaustiveStrictBasis,
            uniqueStrict,
            missingField,
            typeMismatch,
            geometryMismatch,
            singleSymbolNeedsNoFields,
            requiredFieldCatalog,
            strictRendererReplacement,
            strictBasisMismatch,
            strictReplacementCompatible,
            exhaustiveStrictBasis);
    }

    /// <summary>
    /// For every renderer kind, builds a valid point document and checks two things. A copy with
    /// only visual state changed must stay compatible under EvaluateStrictBasis. A copy with one
    /// basis value changed must yield BasisMismatch. Returns false at the first failure. Single
    /// symbol skips the second check, since it has no basis beyond its type.
    /// </summary>
    private static bool StrictBasisCoverage(IReadOnlyList<FieldDescriptor> fields)
    {
        // A local function rather than a shared list, so each classified document gets its own
        // class objects and an edit to one copy cannot reach another.
        List<NumericClassItem> Classes() =>
        [
            new NumericClassItem
            {
                // Two adjacent classes, 0 to 10 and 10 to 20, with the second excluding its lower
                // bound. Their bounds and inclusion flags are what ClassifiedBasisEquals compares.
                LowerBound = 0,
                UpperBound = 10,
                IncludeUpperBound = true,
                Symbol = Symbol("#CFE8FF"),
            },
            new NumericClassItem
            {
                LowerBound = 10,
                UpperBound = 20,
                IncludeLowerBound = false,
                IncludeUpperBound = true,
                Symbol = Symbol("#2F80ED"),
            },
        ];
        // Each helper returns a new reference per call, and the names match the test layer's
        // fields, so every fixture passes Evaluate.
        PrestyleFieldReference Category() => Field("category", PrestyleFieldType.Text);
        PrestyleFieldReference Value() => Field("value", PrestyleFieldType.Number);
        PrestyleFieldReference Normalizer() => Field("normalizer", PrestyleFieldType.Number);
        var documents = new[]
        {
            Document(new SingleSymbolRendererDefinition { Symbol = Symbol() }),
            Document(new UniqueValueRendererDefinition
            {
                Fields = [Category()],
                Items = [new UniqueValueItem { Values = ["A"], Symbol = Symbol() }],
                OtherSymbol = Symbol("#BDBDBD"),
            }),
            Document(new GraduatedColorRendererDefinition
            {
                Field = Value(),
                Classes = Classes(),
            }),
            Document(new GraduatedSymbolRendererDefinition
            {
                Field = Value(),
                Classes = Classes(),
            }),
            Document(new BivariateColorRendererDefinition
            {
                XField = Value(),
                YField = Normalizer(),
                XBreaks = [10],
                YBreaks = [10],
                Symbols = [Symbol("#E8E8E8"), Symbol("#B5C0DA"), Symbol("#73AE80"), Symbol("#2A5A5B")],
            }),
            Document(new UnclassedColorRendererDefinition
            {
                Field = Value(),
                Minimum = 0,
                Maximum = 20,
                Colors = ["#CFE8FF", "#2F80ED"],
                BaseSymbol = Symbol(),
            }),
            Document(new ProportionalSymbolRendererDefinition
            {
                Field = Value(),
                NormalizationField = Normalizer(),
                MinimumValue = 0,
                MaximumValue = 20,
                BaseSymbol = Symbol(),
            }),
            Document(new ChartRendererDefinition
            {
                Fields = [Value(), Normalizer()],
                Colors = ["#2F80ED", "#F2994A"],
            }),
            Document(new DictionaryRendererDefinition
            {
                Fields = [Category()],
                Rules =
                [
                    new DictionaryRuleDefinition
                    {
                        // Only the rule's match mode and its conditions count toward the basis;
                        // its Id and Symbol do not.
                        Id = "rule-a",
                        Conditions =
                        [
                            new DictionaryConditionDefinition
                            {
                                Field = "category",
                                Operator = DictionaryOperator.Equals,
                                Values = ["A"],
                            },
                        ],
                        Symbol = Symbol(),
                    },
                ],
                DefaultSymbol = Symbol("#BDBDBD"),
            }),
        };
        foreach (var original in documents)
        {
            // The original is validated, as EvaluateStrictBasis also does to its current document.
            original.Validate();
            var replacement = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(original));
            // Chart documents are recolored through Colors, which the chart basis ignores. Every
            // other kind has the first symbol from PrestyleSymbolTraversal recolored, and First
            // would throw if a renderer exposed none.
            if (replacement.Renderer is ChartRendererDefinition chart)
                chart.Colors[0] = "#EB5757";
            else
            {
                PrestyleSymbolTraversal.Enumerate(replacement.Renderer).First()
                    .ApplyPrimaryColor("#EB5757");
            }
            if (!EvaluateStrictBasis(replacement, original, SymbolGeometryKind.Point, fields).IsCompatible)
                return false;

            if (original.Renderer is SingleSymbolRendererDefinition)
                continue;
            var changedBasis = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(original));
            // Each case alters one value that BasisEquals compares for that kind: the unique key
            // set, the classification method, an X break, the unclassed maximum, the proportional
            // maximum, the chart type, or a dictionary condition's values. The classified case
            // covers both graduated kinds, and it relies on EqualInterval differing from the
            // fixtures' method.
            switch (changedBasis.Renderer)
            {
                case UniqueValueRendererDefinition unique:
                    unique.Items[0].Values = ["B"];
                    break;
                case ClassifiedRendererDefinition classified:
                    classified.Method = ClassificationMethod.EqualInterval;
                    break;
                case BivariateColorRendererDefinition bivariate:
                    bivariate.XBreaks[0] = 11;
                    break;
                case UnclassedColorRendererDefinition unclassed:
                    unclassed.Maximum = 21;
                    break;
                case ProportionalSymbolRendererDefinition proportional:
                    proportional.MaximumValue = 21;
                    break;
                case ChartRendererDefinition fixedChart:
                    fixedChart.ChartType = ChartSymbolType.Bar;
                    break;
                case DictionaryRendererDefinition dictionary:
                    dictionary.Rules[0].Conditions[0].Values = ["B"];
                    break;
            }
            if (EvaluateStrictBasis(changedBasis, original, SymbolGeometryKind.Point, fields).Status !=
                SymbologyLibraryCompatibilityStatus.BasisMismatch)
                return false;
        }
        return true;
    }

    private static bool BasisEquals(PrestyleRendererDefinition left, PrestyleRendererDefinition right)
    {
        // Compares only what decides how features are grouped: fields, keys, breaks, ranges,
        // methods and rule conditions. Symbols, colors and labels are ignored, except that an
        // other or default symbol must be present on both sides or on neither. Mismatched renderer
        // types fall through to false.
        return (left, right) switch
        {
            (SingleSymbolRendererDefinition, SingleSymbolRendererDefinition) => true,
            (UniqueValueRendererDefinition a, UniqueValueRendererDefinition b) =>
                FieldsEqual(a.Fields, b.Fields) && UniqueKeys(a).SetEquals(UniqueKeys(b)) &&
                (a.OtherSymbol is null) == (b.OtherSymbol is null),
            (GraduatedColorRendererDefinition a, GraduatedColorRendererDefinition b) =>
                ClassifiedBasisEquals(a, b),
            (GraduatedSymbolRendererDefinition a, GraduatedSymbolRendererDefinition b) =>
                ClassifiedBasisEquals(a, b),
            (BivariateColorRendererDefinition a, BivariateColorRendererDefinition b) =>
                FieldEquals(a.XField, b.XField) && FieldEquals(a.YField, b.YField) &&
                a.XMethod == b.XMethod && a.YMethod == b.YMethod &&
                DoublesEqual(a.XBreaks, b.XBreaks) && DoublesEqual(a.YBreaks, b.YBreaks),
            (UnclassedColorRendererDefinition a, UnclassedColorRendererDefinition b) =>
                FieldEquals(a.Field, b.Field) && DoubleEquals(a.Minimum, b.Minimum) &&
                DoubleEquals(a.Maximum, b.Maximum),
            (ProportionalSymbolRendererDefinition a, ProportionalSymbolRendererDefinition b) =>
                FieldEquals(a.Field, b.Field) && NullableFieldEquals(a.NormalizationField, b.NormalizationField) &&
                DoubleEquals(a.MinimumValue, b.MinimumValue) && DoubleEquals(a.MaximumValue, b.MaximumValue),
            (ChartRendererDefinition a, ChartRendererDefinition b) =>
                a.ChartType == b.ChartType && FieldsEqual(a.Fields, b.Fields) &&
                a.ScaleBySum == b.ScaleBySum,
            (DictionaryRendererDefinition a, DictionaryRendererDefinition b) =>
                FieldsEqual(a.Fields, b.Fields) && DictionaryRulesEqual(a.Rules, b.Rules) &&
                (a.DefaultSymbol is null) == (b.DefaultSymbol is null),
            _ => false,
        };
    }

    /// <summary>
    /// Field and method must match, then the classes are compared pairwise in order. Classes 0–10
    /// and 10–20 against a single class 0–20 fail on count before any bound is compared.
    /// </summary>
    private static bool ClassifiedBasisEquals(
        ClassifiedRendererDefinition left,
        ClassifiedRendererDefinition right)
    {
        return FieldEquals(left.Field, right.Field) && left.Method == right.Method &&
               left.Classes.Count == right.Classes.Count && left.Classes.Zip(right.Classes).All(pair =>
                   DoubleEquals(pair.First.LowerBound, pair.Second.LowerBound) &&
                   DoubleEquals(pair.First.UpperBound, pair.Second.UpperBound) &&
                   pair.First.IncludeLowerBound == pair.Second.IncludeLowerBound &&
                   pair.First.IncludeUpperBound == pair.Second.IncludeUpperBound);
    }

    /// <summary>
    /// Each item's value list becomes one key through NormalizeUniqueValueKey. Comparing the keys
    /// as an ordinal set ignores item order and collapses items that share a key.
    /// </summary>
    private static HashSet<string> UniqueKeys(UniqueValueRendererDefinition renderer) =>
        renderer.Items.Select(item => PrestyleClassification.NormalizeUniqueValueKey(item.Values))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Pairwise and in order, so [value, normalizer] and [normalizer, value] are not equal.
    /// </summary>
    private static bool FieldsEqual(
        IReadOnlyList<PrestyleFieldReference> left,
        IReadOnlyList<PrestyleFieldReference> right) =>
        left.Count == right.Count && left.Zip(right).All(pair => FieldEquals(pair.First, pair.Second));

    /// <summary>
    /// Trims the name and ignores its case, but requires the same expected type. ' Value ' equals
    /// value when both are Number, while a Text reference to the same name does not.
    /// </summary>
    private static bool FieldEquals(PrestyleFieldReference left, PrestyleFieldReference right) =>
        string.Equals(left.Name.Trim(), right.Name.Trim(), StringComparison.OrdinalIgnoreCase) &&
        left.ExpectedType == right.ExpectedType;

    /// <summary>
    /// Null equals only null; otherwise FieldEquals decides.
    /// </summary>
    private static bool NullableFieldEquals(PrestyleFieldReference? left, PrestyleFieldReference? right) =>
        left is null ? right is null : right is not null && FieldEquals(left, right);

    /// <summary>
    /// Rules are compared pairwise in order, by match mode and conditions only.
    /// </summary>
    private static bool DictionaryRulesEqual(
        IReadOnlyList<DictionaryRuleDefinition> left,
        IReadOnlyList<DictionaryRuleDefinition> right) =>
        left.Count == right.Count && left.Zip(right).All(pair =>
            pair.First.MatchMode == pair.Second.MatchMode &&
            ConditionsEqual(pair.First.Conditions, pair.Second.Conditions));

    /// <summary>
    /// Condition fields are trimmed and compared without case. Condition values are compared
    /// ordinally and in order, so A and a differ.
    /// </summary>
    private static bool ConditionsEqual(
        IReadOnlyList<DictionaryConditionDefinition> left,
        IReadOnlyList<DictionaryConditionDefinition> right) =>
        left.Count == right.Count && left.Zip(right).All(pair =>
            string.Equals(pair.First.Field.Trim(), pair.Second.Field.Trim(), StringComparison.OrdinalIgnoreCase) &&
            pair.First.Operator == pair.Second.Operator &&
            pair.First.Values.SequenceEqual(pair.Second.Values, StringComparer.Ordinal));

    private static bool DoublesEqual(IReadOnlyList<double> left, IReadOnlyList<double> right) =>
        left.Count == right.Count && left.Zip(right).All(pair => DoubleEquals(pair.First, pair.Second));

    /// <summary>
    /// Compares exact bit patterns instead of using ==, with no tolerance. So 0.0 and -0.0 count as
    /// different, and two NaN values with the same bits count as equal.
    /// </summary>
    private static bool DoubleEquals(double left, double right) =>
        BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);

    /// <summary>
    /// Lists, in a fixed order, the field references a renderer reads. Returns false with an empty
    /// list for unknown kinds or null. Evaluate and RequiredFields both rely on this one switch, so
    /// a new renderer kind must be added here to be accepted.
    /// </summary>
    private static bool TryGetRequiredFields(
        PrestyleRendererDefinition renderer,
        out IReadOnlyList<PrestyleFieldReference> fields)
    {
        switch (renderer)
        {
            case SingleSymbolRendererDefinition:
                fields = [];
                return true;
            case UniqueValueRendererDefinition unique:
                fields = unique.Fields;
                return true;
            case GraduatedColorRendererDefinition color:
                fields = [color.Field];
                return true;
            case BivariateColorRendererDefinition bivariate:
                fields = [bivariate.XField, bivariate.YField];
                return true;
            case UnclassedColorRendererDefinition unclassed:
                fields = [unclassed.Field];
                return true;
            case GraduatedSymbolRendererDefinition graduated:
                fields = [graduated.Field];
                return true;
            case ProportionalSymbolRendererDefinition proportional:
                // Example: field value with normalization field normalizer gives [value,
                // normalizer]; with no normalizer set, it gives [value].
                IReadOnlyList<PrestyleFieldReference> proportionalFields =
                    proportional.NormalizationField is { } normalizer
                        ? [proportional.Field, normalizer]
                        : [proportional.Field];
                fields = proportionalFields;
                return true;
            case ChartRendererDefinition chart:
                fields = chart.Fields;
                return true;
            case DictionaryRendererDefinition dictionary:
                fields = dictionary.Fields;
                return true;
        }

        fields = [];
        return false;
    }

    /// <summary>
    /// Defaults to point geometry, matching the target geometry used throughout the tests.
    /// </summary>
    private static PrestyleDocument Document(
        PrestyleRendererDefinition renderer,
        SymbolGeometryKind geometry = SymbolGeometryKind.Point) =>
        new() { Geometry = geometry, Renderer = renderer };

    private static PrestyleFieldReference Field(
        string name,
        PrestyleFieldType expectedType = PrestyleFieldType.Any) =>
        new() { Name = name, ExpectedType = expectedType };

    private static string[] RequiredFieldNames(PrestyleRendererDefinition renderer) =>
        RequiredFields(renderer).Select(field => field.Name).ToArray();

    /// <summary>
    /// Builds a default point symbol and applies the given primary color.
    /// </summary>
    internal static SymbolDefinition Symbol(string color = "#2F80ED")
    {
        var symbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
        symbol.ApplyPrimaryColor(color);
        return symbol;
    }
}
