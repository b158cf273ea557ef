/*
 * Tests the symbology pre-style system without the WPF runtime. Most tests build documents with
 * the private helpers at the end of the class and check one stage in turn: PrestyleSerializer
 * round trips and validation, CompiledPrestyleRenderer evaluation, PrestyleClassification breaks,
 * the file stores, the SymbologySystem façade and field analysis. xUnit creates a new instance for
 * each test, so each test gets its own temporary folder in _root and Dispose deletes it. The
 * field-analysis test needs ogr2ogr on the PATH, because WritePoints uses it to turn GeoJSON into
 * a shapefile.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using GDBPreviewer.Abstractions;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.App.Tests;

/// <summary>
/// Symbology and pre-styles: the document format, the renderer model and its rules, evaluation,
/// the stores under a temporary folder, the symbology façade and field analysis over a shapefile
/// written by ogr2ogr. Dialogs, previews and legend bitmaps are WPF and are not run here.
/// </summary>
public sealed class SymbologyTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path with
    /// this prefix. Because each test runs on a fresh instance, stores created on _root never see
    /// another test's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-app-symbology-").FullName;

    /// <summary>
    /// The recursive delete removes everything the stores and WritePoints wrote. xUnit calls it
    /// after each test because the class implements IDisposable.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Every_renderer_kind_round_trips_through_the_prestyle_format()
    {
        // Collects each document's rendererType discriminator in Documents() order, so the final
        // assertion checks both the tag names and their order.
        var tags = new List<string>();
        foreach (PrestyleDocument document in Documents())
        {
            // Three checks make up the round trip: the renderer keeps its concrete type, the
            // document fingerprint is unchanged, and serialising the result again gives identical
            // JSON, so the output is stable.
            byte[] bytes = PrestyleSerializer.Serialize(document);
            string json = Encoding.UTF8.GetString(bytes);
            PrestyleDocument back = PrestyleSerializer.Deserialize(bytes);

            Assert.IsType(document.Renderer.GetType(), back.Renderer);
            Assert.Equal(document.DocumentFingerprint(), back.DocumentFingerprint());
            Assert.Equal(json, Encoding.UTF8.GetString(PrestyleSerializer.Serialize(back)));
            // Reads the discriminator straight from the raw JSON rather than through the model, so
            // the assertion sees the exact tag the serializer wrote.
            tags.Add(JsonDocument.Parse(bytes).RootElement.GetProperty("renderer").GetProperty("rendererType").GetString()!);
        }

        Assert.Equal(["singleSymbol", "uniqueValue", "graduatedColor", "bivariateColor", "unclassedColor", "graduatedSymbol",
            "proportionalSymbol", "chart", "dictionary"], tags);
        // camelCase names, enums as camelCase strings, indented output.
        Assert.Contains("\"chartType\": \"pie\"", Encoding.UTF8.GetString(PrestyleSerializer.Serialize(Documents()[7])));
    }

    [Fact]
    public void Unknown_properties_and_renderer_types_are_refused()
    {
        // Uses the unique-value document because the two replacements below need the
        // "fieldSeparator" and "uniqueValue" tokens in its JSON. If a token were missing, Replace
        // would leave the JSON valid and the assertion would fail.
        string json = Encoding.UTF8.GetString(PrestyleSerializer.Serialize(Documents()[1]));

        // Adds an unmapped property in front of fieldSeparator. Assert.Throws needs exactly
        // JsonException, not a subclass, so this pins down how unknown members are refused.
        Assert.Throws<JsonException>(() => PrestyleSerializer.Deserialize(
            Encoding.UTF8.GetBytes(json.Replace("\"fieldSeparator\"", "\"unknown\": 1, \"fieldSeparator\"", StringComparison.Ordinal))));
        // An unknown discriminator may surface as any JsonException subclass, so ThrowsAny is used
        // here and for the malformed input below.
        Assert.ThrowsAny<JsonException>(() => PrestyleSerializer.Deserialize(
            Encoding.UTF8.GetBytes(json.Replace("\"uniqueValue\"", "\"heatMap\"", StringComparison.Ordinal))));
        Assert.ThrowsAny<JsonException>(() => PrestyleSerializer.Deserialize("{broken"u8));
    }

    /// <summary>
    /// Each row pairs a case key with a fragment that the InvalidDataException message must
    /// contain. The keys must match the switch arms in the theory exactly, because any unmatched
    /// key falls to the default arm and tests the geometry mismatch instead.
    /// </summary>
    public static TheoryData<string, string> InvalidRenderers => new()
    {
        { "duplicate unique key", "items[1] 的值重复" },
        { "unique value count", "items[0].values 数量必须在 2 到 2 之间" },
        { "bivariate symbol count", "symbols 数量必须在 9 到 9 之间" },
        { "bivariate breaks order", "xBreaks 必须严格递增" },
        { "unclassed empty range", "minimum 必须小于 maximum" },
        { "unclassed one colour", "colors 数量必须在 2 到 16 之间" },
        { "class bounds reversed", "classes[0].lowerBound 不能大于 upperBound" },
        { "class on text field", "field 必须引用Number字段" },
        { "duplicate rule id", "rules[1].id 重复" },
        { "chart without size", "size 必须大于 0" },
        { "proportional size range", "minimumSize 必须小于 maximumSize" },
        { "symbol of another geometry", "otherSymbol 与文档几何类型不一致" },
    };

    /// <summary>
    /// Runs once per InvalidRenderers row. Each row builds a renderer that is valid except for the
    /// one rule named by its key.
    /// </summary>
    [Theory]
    [MemberData(nameof(InvalidRenderers))]
    public void Renderer_rules_refuse_documents_that_evaluation_cannot_handle(string rule, string message)
    {
        // Worked counts: two XBreaks and two YBreaks make a 3×3 grid that needs 9 symbols, so 8
        // fails. The second bivariate case has XBreaks [2, 2] and YBreaks [1], a 3×2 grid, and
        // gives it exactly 6 symbols, so only the strict-increase rule is broken. Two unique-value
        // fields mean each item needs exactly two values, and Item("A") has one.
        PrestyleRendererDefinition renderer = rule switch
        {
            "duplicate unique key" => new UniqueValueRendererDefinition { Fields = [Field("kind", PrestyleFieldType.Text)], Items = [Item("A"), Item("A")] },
            "unique value count" => new UniqueValueRendererDefinition { Fields = [Field("a"), Field("b")], Items = [Item("A")] },
            "bivariate symbol count" => new BivariateColorRendererDefinition { XField = Field("x"), YField = Field("y"), XBreaks = [1, 2], YBreaks = [1, 2], Symbols = [.. Enumerable.Range(0, 8).Select(_ => Point())] },
            "bivariate breaks order" => new BivariateColorRendererDefinition { XField = Field("x"), YField = Field("y"), XBreaks = [2, 2], YBreaks = [1], Symbols = [.. Enumerable.Range(0, 6).Select(_ => Point())] },
            "unclassed empty range" => new UnclassedColorRendererDefinition { Field = Field("v"), Minimum = 5, Maximum = 5 },
            "unclassed one colour" => new UnclassedColorRendererDefinition { Field = Field("v"), Colors = ["#FFFFFF"] },
            "class bounds reversed" => new GraduatedColorRendererDefinition { Field = Field("v"), Classes = [new NumericClassItem { LowerBound = 2, UpperBound = 1, Symbol = Point() }] },
            "class on text field" => new GraduatedSymbolRendererDefinition { Field = Field("v", PrestyleFieldType.Text), Classes = [new NumericClassItem { UpperBound = 1, Symbol = Point() }] },
            "duplicate rule id" => new DictionaryRendererDefinition { Fields = [Field("kind")], Rules = [Rule("r"), Rule("r")] },
            "chart without size" => new ChartRendererDefinition { Fields = [Field("a")], Colors = ["#2F80ED"], Size = 0 },
            "proportional size range" => new ProportionalSymbolRendererDefinition { Field = Field("v"), MinimumSize = 4, MaximumSize = 80 },
            _ => new UniqueValueRendererDefinition { Fields = [Field("kind")], Items = [Item("A")], OtherSymbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Line) }
        };
        // Every case uses a point document, so the default arm's line-geometry OtherSymbol has a
        // geometry to disagree with.
        var document = new PrestyleDocument { Geometry = SymbolGeometryKind.Point, Renderer = renderer };

        // Serialize validates before it writes, so an invalid renderer fails on the save path with
        // InvalidDataException, not JsonException.
        var error = Assert.Throws<InvalidDataException>(() => PrestyleSerializer.Serialize(document));
        // Contains matches only a fragment, so the message may carry more text around the rule's
        // own wording.
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// Renderers that set only some properties must get by on the defaults of the rest, which is
    /// all the dialog and the compatibility checks provide.
    /// </summary>
    [Fact]
    public void Renderers_built_with_only_their_fields_validate_and_pass_the_library_compatibility_checks()
    {
        // The dialog's CreateRenderer and the compatibility checks set only some properties.
        PrestyleRendererDefinition[] partial =
        [
            new UnclassedColorRendererDefinition { Field = Field("v") },
            new ProportionalSymbolRendererDefinition { Field = Field("v") },
            new ChartRendererDefinition { Fields = [Field("a"), Field("b")], Colors = ["#2F80ED", "#F2994A"] },
            new UniqueValueRendererDefinition { Fields = [Field("kind", PrestyleFieldType.Any)], Items = [new UniqueValueItem { Values = [null], Symbol = Point() }] },
        ];
        // Validate is called only for its exception: the loop passes when no document throws. One
        // case is a unique-value item whose single value is null under an Any-typed field.
        foreach (PrestyleRendererDefinition renderer in partial)
            new PrestyleDocument { Geometry = SymbolGeometryKind.Point, Renderer = renderer }.Validate();

        // RunSmoke runs the library's own compatibility checks. The test needs the strict-basis
        // flag, the dependency flag and the overall Passed flag all true.
        SymbologyLibraryCompatibilitySmokeResult checks = SymbologyLibraryCompatibility.RunSmoke();
        Assert.True(checks.StrictBasisAllRenderers);
        Assert.True(checks.AllRendererDependencies);
        Assert.True(checks.Passed);
    }

    /// <summary>
    /// Pins down which edit moves which of the three fingerprints. A label change moves the legend
    /// and document fingerprints but not the render one. Renaming a rule id moves only the document
    /// fingerprint. A colour change moves the render fingerprint.
    /// </summary>
    [Fact]
    public void Label_edits_move_only_legend_and_document_fingerprints_and_rule_ids_only_the_document()
    {
        // Documents() builds new objects on every call, and Clone makes a separate deserialised
        // copy, so the edits below never touch the baseline document.
        PrestyleDocument unique = Documents()[1];
        PrestyleDocument relabelled = Clone(unique);
        ((UniqueValueRendererDefinition)relabelled.Renderer).Items[0].Label = "仅图例变化";
        PrestyleDocument dictionary = Documents()[8];
        PrestyleDocument renamedRule = Clone(dictionary);
        ((DictionaryRendererDefinition)renamedRule.Renderer).Rules[0].Id = "renamed";
        PrestyleDocument recoloured = Clone(unique);
        ((UniqueValueRendererDefinition)recoloured.Renderer).Items[0].Symbol.ApplyPrimaryColor("#123456");

        Assert.Equal(unique.RenderFingerprint(), relabelled.RenderFingerprint());
        Assert.NotEqual(unique.LegendFingerprint(), relabelled.LegendFingerprint());
        Assert.NotEqual(unique.DocumentFingerprint(), relabelled.DocumentFingerprint());
        Assert.Equal(dictionary.RenderFingerprint(), renamedRule.RenderFingerprint());
        Assert.Equal(dictionary.LegendFingerprint(), renamedRule.LegendFingerprint());
        Assert.NotEqual(dictionary.DocumentFingerprint(), renamedRule.DocumentFingerprint());
        Assert.NotEqual(unique.RenderFingerprint(), recoloured.RenderFingerprint());
    }

    /// <summary>
    /// Worked numbers. The ranks span 1 to 10, so four equal intervals are 9/4 = 2.25 wide, giving
    /// 3.25, 5.5, 7.75 and 10. The clusters are unsorted groups {1,2,3}, {10,11,12} and {30,31,32},
    /// and natural breaks must find their upper ends 3, 12 and 32.
    /// </summary>
    [Fact]
    public void Class_breaks_follow_each_method_and_collapse_to_one_class_for_equal_values()
    {
        double[] ranks = [10, 9, 8, 7, 6, 5, 4, 3, 2, 1];
        double[] clusters = [31, 1, 12, 2, 30, 3, 10, 32, 11];

        // Breaks are class upper bounds, so the last break equals the data maximum of 10.
        Assert.Equal([3.25, 5.5, 7.75, 10], PrestyleClassification.EqualIntervalBreaks(ranks, 4));
        Assert.Equal([3, 5, 8, 10], PrestyleClassification.QuantileBreaks(ranks, 4));
        Assert.Equal([3, 12, 32], PrestyleClassification.NaturalBreaks(clusters, 3));
        double[] equal = [5, 5, 5, 5];
        // When every value is equal, each method returns the single break 5, whatever class count
        // was asked for.
        Assert.Equal([5], PrestyleClassification.EqualIntervalBreaks(equal, 3));
        Assert.Equal([5], PrestyleClassification.QuantileBreaks(equal, 3));
        Assert.Equal([5], PrestyleClassification.NaturalBreaks(equal, 3));
    }

    [Fact]
    public void Evaluation_sizes_proportional_lines_applies_class_bound_defaults_and_dictionary_match_modes()
    {
        var line = new PrestyleDocument
        {
            Geometry = SymbolGeometryKind.Line,
            Renderer = new ProportionalSymbolRendererDefinition
            {
                Field = Field("v"), MinimumValue = 0, MaximumValue = 100, BaseSymbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Line)
            }
        };
        // A value of 100 equals MaximumValue, so this is the widest case, and the line width it
        // gets is asserted as 20.
        PrestyleEvaluation widest = new CompiledPrestyleRenderer(line).Evaluate(Values(("v", "100")));
        Assert.True(widest.Visible);
        Assert.Equal(20, widest.Style!.Value.LineWidth);
        var polygon = new PrestyleDocument
        {
            Geometry = SymbolGeometryKind.Polygon,
            Renderer = new ProportionalSymbolRendererDefinition
            {
                Field = Field("v"), MaximumValue = 100, BaseSymbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Polygon)
            }
        };
        Assert.False(new CompiledPrestyleRenderer(polygon).Evaluate(Values(("v", "50"))).Visible);

        // Default bounds include the lower and exclude the upper value, so 10 belongs to 10–20.
        var classes = new CompiledPrestyleRenderer(new PrestyleDocument
        {
            Geometry = SymbolGeometryKind.Point,
            Renderer = new GraduatedColorRendererDefinition
            {
                Field = Field("v"),
                Classes =
                [
                    new NumericClassItem { LowerBound = 0, UpperBound = 10, Label = "low", Symbol = Point() },
                    new NumericClassItem { LowerBound = 10, UpperBound = 20, Label = "high", Symbol = Point() }
                ]
            }
        });
        // The classes leave the include flags unset. The value 10 is excluded from 0–10 as that
        // class's upper bound and included in 10–20 as its lower bound, so it takes the "high"
        // class.
        Assert.Equal("high", classes.Evaluate(Values(("v", "10"))).Label);
        // 20 is the excluded upper bound of the last class, so no class matches and the feature
        // comes back not visible.
        Assert.False(classes.Evaluate(Values(("v", "20"))).Visible);
        // Text written with a decimal comma is read by the current culture, not as a grouped 125.
        var previous = CultureInfo.CurrentCulture;
        // de-DE uses the comma as decimal separator and the period as group separator. This
        // culture is set for the current thread only, and the finally block below restores it.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            // "12,5" reads as 12.5 under de-DE and falls in 10–20.
            Assert.Equal("high", classes.Evaluate(Values(("v", "12,5"))).Label);
            // "1.5" must land in 0–10. It must not be read as the grouped number 15, which would
            // fall in 10–20 and give "high".
            Assert.Equal("low", classes.Evaluate(Values(("v", "1.5"))).Label);
        }
        finally
        {
            // Restores the culture so later code on this thread does not parse numbers as de-DE.
            CultureInfo.CurrentCulture = previous;
        }

        // Builds one rule with two conditions. The feature below has kind A, which meets the first
        // condition, and size 5, which fails "greater than 9".
        PrestyleDocument Dictionary(DictionaryMatchMode mode) => new()
        {
            Geometry = SymbolGeometryKind.Point,
            Renderer = new DictionaryRendererDefinition
            {
                Fields = [Field("kind"), Field("size")],
                Rules =
                [
                    new DictionaryRuleDefinition
                    {
                        Id = "r", Label = "matched", MatchMode = mode, Symbol = Point(),
                        Conditions =
                        [
                            new DictionaryConditionDefinition { Field = "kind", Operator = DictionaryOperator.Equals, Values = ["A"] },
                            new DictionaryConditionDefinition { Field = "size", Operator = DictionaryOperator.GreaterThan, Values = ["9"] }
                        ]
                    }
                ],
                DefaultSymbol = Point()
            }
        };
        var feature = Values(("kind", "A"), ("size", "5"));
        // With All, the failed size condition sinks the rule and the default symbol's label is
        // returned. With Any, the kind match alone is enough.
        Assert.Equal("默认", new CompiledPrestyleRenderer(Dictionary(DictionaryMatchMode.All)).Evaluate(feature).Label);
        Assert.Equal("matched", new CompiledPrestyleRenderer(Dictionary(DictionaryMatchMode.Any)).Evaluate(feature).Label);
    }

    [Fact]
    public void Legacy_polygon_markers_migrate_to_interior_points_and_keep_the_original_placement_names()
    {
        // A document whose single symbol is in the legacy flat polygon form, with fill, outline
        // and marker settings. Deserialising it must turn that form into layers.
        PrestyleDocument migrated = PrestyleSerializer.Deserialize("{\"format\":\"gdbpreviewer.prestyle\",\"schemaVersion\":3,\"name\":\"v3\",\"geometry\":\"polygon\",\"renderer\":{\"rendererType\":\"singleSymbol\",\"symbol\":{\"schemaVersion\":2,\"geometry\":\"polygon\",\"color\":\"#4A90D9\",\"fillVisible\":true,\"fillColor\":\"#6FCF97\",\"fillOpacity\":0.45,\"outlineVisible\":true,\"outlineColor\":\"#27845A\",\"outlineWidth\":1,\"markerVisible\":true,\"markerColor\":\"#2467C9\",\"markerSize\":8}}}"u8);
        SymbolDefinition symbol = ((SingleSymbolRendererDefinition)migrated.Renderer).Symbol;
        string json = Encoding.UTF8.GetString(PrestyleSerializer.Serialize(migrated));

        // The migrated layers come in marker, stroke, fill order, each with an id numbered per
        // kind.
        Assert.Equal(["marker-1", "stroke-1", "fill-1"], symbol.Layers.Select(layer => layer.LayerId));
        // In memory the marker placement is Centroid, but the JSON written must spell it
        // "InteriorPoint" and never contain "Centroid".
        Assert.Equal(SymbolMarkerPlacement.Centroid, ((ShapeMarkerLayerDefinition)symbol.Layers[0]).Placement);
        Assert.Contains("\"placement\": \"InteriorPoint\"", json);
        Assert.DoesNotContain("Centroid", json);
    }

    [Fact]
    public void Layer_assignments_round_trip_and_recover_from_their_backup()
    {
        // Each later Load uses a new store instance on the same folder, so results come from disk
        // and not from any state the first instance holds.
        var store = new SymbologyAssignmentStoreV2(_root);
        // Every assignment uses the same LayerIdentity, so each Save replaces the one stored entry
        // for "layer|1".
        LayerSymbologyAssignmentV2 Assignment(string color, SymbolGeometryKind geometry = SymbolGeometryKind.Point)
        {
            SymbolDefinition symbol = SymbolDefinition.CreateDefault(geometry);
            symbol.ApplyPrimaryColor(color);
            return new LayerSymbologyAssignmentV2 { LayerIdentity = "layer|1", LayerName = "roads", Geometry = geometry, Renderer = new SingleSymbolRendererDefinition { Symbol = symbol } };
        }

        LayerSymbologyAssignmentV2 first = store.Save(Assignment("#2F80ED"));
        store.Save(Assignment("#EB5757"));
        SymbologyAssignmentLoadResult loaded = new SymbologyAssignmentStoreV2(_root).Load("layer|1", SymbolGeometryKind.Point);
        Assert.Equal(SymbologyAssignmentLoadStatus.Loaded, loaded.Status);
        // The second save, not the first, is the one loaded.
        Assert.NotEqual(first.RendererFingerprint(), loaded.Assignment!.RendererFingerprint());

        // Corrupting the primary file forces Load to fall back on the backup. The backup holds the
        // previous save, which is the first colour.
        File.WriteAllText(store.GetAssignmentPath("layer|1"), "{broken");
        SymbologyAssignmentLoadResult recovered = new SymbologyAssignmentStoreV2(_root).Load("layer|1", SymbolGeometryKind.Point);
        Assert.Equal(SymbologyAssignmentLoadStatus.Recovered, recovered.Status);
        Assert.Equal(first.RendererFingerprint(), recovered.Assignment!.RendererFingerprint());

        // Asked for another geometry, the stored point assignment is incompatible.
        Assert.Equal(SymbologyAssignmentLoadStatus.Incompatible,
            new SymbologyAssignmentStoreV2(_root).Load("layer|1", SymbolGeometryKind.Line).Status);

        // A newer assignment saved with another geometry is not overwritten by recovering the older backup.
        LayerSymbologyAssignmentV2 line = store.Save(Assignment("#27AE60", SymbolGeometryKind.Line));
        // After the line assignment is saved, a point request recovers the older point backup. The
        // following load shows that this recovery left the stored line assignment in place.
        Assert.Equal(SymbologyAssignmentLoadStatus.Recovered, new SymbologyAssignmentStoreV2(_root).Load("layer|1", SymbolGeometryKind.Point).Status);
        Assert.Equal(line.RendererFingerprint(),
            new SymbologyAssignmentStoreV2(_root).Load("layer|1", SymbolGeometryKind.Line).Assignment?.RendererFingerprint());
    }

    [Fact]
    public void Library_store_deduplicates_imports_renames_and_reports_broken_and_newer_files()
    {
        var store = new PrestyleLibraryStore(_root);
        PrestyleLibrarySaveResult saved = store.Save(Documents()[1]);
        string exported = Path.Combine(_root, "exported.prestyle");
        // Writes an exported copy of the same document outside the library, so Import receives
        // content identical to the saved entry.
        PrestyleSerializer.Save(exported, Documents()[1]);
        PrestyleLibrarySaveResult imported = store.Import(exported);
        PrestyleLibraryEntry renamed = store.Rename(saved.Entry.Path, "类别");
        File.WriteAllText(Path.Combine(store.LibraryRoot, "broken.prestyle"), "{broken");
        // Raises schemaVersion from 1 to 2 in the serialised text. The search string must match
        // the serializer's indentation and "\n" newline exactly, or the file stays a valid ready
        // entry.
        File.WriteAllText(Path.Combine(store.LibraryRoot, "newer.prestyle"),
            Encoding.UTF8.GetString(PrestyleSerializer.Serialize(Documents()[0])).Replace("\"schemaVersion\": 1,\n  \"name\"", "\"schemaVersion\": 2,\n  \"name\"", StringComparison.Ordinal));

        IReadOnlyList<PrestyleLibraryEntry> entries = store.Enumerate();
        // The import is recognised as a duplicate by its content and points at the existing entry
        // rather than making a second file.
        Assert.True(imported.AlreadyExisted);
        Assert.Equal(saved.Entry.Path, imported.Entry.Path);
        Assert.Equal("类别", store.Get(renamed.Path).Name);
        Assert.Equal("唯一值", renamed.RendererType);
        Assert.Equal(PrestyleLibraryEntryStatus.Corrupt, entries.Single(entry => entry.Path.EndsWith("broken.prestyle")).Status);
        Assert.Equal(PrestyleLibraryEntryStatus.Incompatible, entries.Single(entry => entry.Path.EndsWith("newer.prestyle")).Status);
        // Only one entry is ready: the saved-then-renamed one. The import added no file, and the
        // two hand-written files are corrupt and incompatible.
        Assert.Single(entries, entry => entry.IsReady);
    }

    [Fact]
    public void Initial_library_seeds_every_preset_once_per_geometry()
    {
        var store = new PrestyleLibraryStore(_root);

        SymbologyInitialLibrary.Ensure(store, SymbolGeometryKind.Point);
        SymbologyInitialLibrary.Ensure(store, SymbolGeometryKind.Line);
        SymbologyInitialLibrary.Ensure(store, SymbolGeometryKind.Polygon);
        // A repeated call for Point must add nothing, so the counts show that seeding happens once
        // per geometry.
        SymbologyInitialLibrary.Ensure(store, SymbolGeometryKind.Point);

        IReadOnlyList<PrestyleLibraryEntry> entries = store.Enumerate();
        // Passes each entry's Detail as the failure message, so a failing preset explains itself.
        Assert.All(entries, entry => Assert.True(entry.IsReady, entry.Detail));
        Assert.Equal(16, entries.Count(entry => entry.Geometry == SymbolGeometryKind.Point));
        Assert.Equal(16, entries.Count(entry => entry.Geometry == SymbolGeometryKind.Line));
        Assert.Equal(14, entries.Count(entry => entry.Geometry == SymbolGeometryKind.Polygon));
    }

    [Fact]
    public void Defaults_store_saves_validated_documents_and_falls_back_to_its_backup()
    {
        var store = new SymbologyDefaultsStore(_root);
        SymbologyDefaultsDocument first = SymbologyDefaultsDocument.CreateFactoryDefaults();
        SymbologyDefaultsDocument second = SymbologyDefaultsDocument.CreateFactoryDefaults();
        SymbolDefinition point = second.Default(SymbolGeometryKind.Point);
        point.ApplyPrimaryColor("#123456");
        second.SetDefault(SymbolGeometryKind.Point, point);

        // Two saves leave the first document as the backup and the second as the current file.
        store.Save(first);
        store.Save(second);
        Assert.Equal("#123456", store.Load().Default(SymbolGeometryKind.Point).PrimaryColor());
        File.WriteAllText(store.FilePath, "{broken");
        // With the current file corrupted, Load falls back to the backup, the factory defaults,
        // whose point colour the test expects to be #005A9E.
        Assert.Equal("#005A9E", store.Load().Default(SymbolGeometryKind.Point).PrimaryColor());
        // A line default holding a point symbol fails validation, so Save throws before writing
        // anything.
        Assert.Throws<InvalidDataException>(() => store.Save(new SymbologyDefaultsDocument { DefaultLine = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point) }));
    }

    [Fact]
    public void Facade_resolves_saved_layer_documents_and_falls_back_to_the_defaults()
    {
        var saved = new LayerActivationEventArgs(Path.Combine(_root, "saved.shp"), 0, "saved", "Feature Class", PreviewerGeometryKind.Point, 3);
        var plain = new LayerActivationEventArgs(Path.Combine(_root, "plain.shp"), 0, "plain", "Feature Class", PreviewerGeometryKind.Polyline, 3);
        // Taken before any document is saved, so the later comparison shows that saving one
        // layer's document changes the composite fingerprint.
        string before = SymbologySystem.CompositeFingerprint([saved, plain]);

        SymbologySystem.SaveDocument(SymbologySystem.Identity(saved), "saved", Documents()[1]);
        // The out flag reports whether a saved document was found, as opposed to a default being
        // built.
        PrestyleDocument resolved = SymbologySystem.ResolveDocument(saved, out bool savedIsExplicit);
        // With nothing saved for it, the polyline layer resolves to a single-symbol document with
        // Line geometry.
        PrestyleDocument fallback = SymbologySystem.ResolveDocument(plain, out bool plainIsExplicit);

        Assert.True(savedIsExplicit);
        Assert.Equal(Documents()[1].RenderFingerprint(), resolved.RenderFingerprint());
        Assert.False(plainIsExplicit);
        Assert.Equal(SymbolGeometryKind.Line, fallback.Geometry);
        Assert.IsType<SingleSymbolRendererDefinition>(fallback.Renderer);
        Assert.NotEqual(before, SymbologySystem.CompositeFingerprint([saved, plain]));
        // The saved unique-value document needs the managed feature renderer, while the plain
        // single-symbol fallback does not.
        Assert.True(SymbologySystem.RequiresManagedFeatureRenderer(saved));
        Assert.False(SymbologySystem.RequiresManagedFeatureRenderer(plain));
        ResolvedSymbolStyle[] styles = SymbologySystem.CaptureStyles([saved, plain]);
        // Style 0 belongs to the saved layer, and its main colour is the first unique-value item's
        // colour from Documents()[1].
        Assert.Equal("#E41A1C", Hex(SymbologySystem.StyleAt(styles, 0, SymbolGeometryKind.Point).Main));
        // Index 5 is past the two captured styles, yet StyleAt still returns a style with the
        // requested geometry.
        Assert.Equal(SymbolGeometryKind.Polygon, SymbologySystem.StyleAt(styles, 5, SymbolGeometryKind.Polygon).Geometry);
    }

    [Fact]
    public async Task Field_analysis_builds_renderers_from_a_layer_and_refuses_fields_without_enough_values()
    {
        string shp = WritePoints();
        var service = new SymbologyFieldAnalysisService(shp, 0);
        // Each call sends the field names and class count for one renderer kind. Unique value
        // passes 0 classes.
        Task<SymbologyAnalysisResult> Analyze(SymbologyRendererKind kind, int classes, params string[] fields)
            => service.AnalyzeAsync(new SymbologyAnalysisRequest(kind, SymbolGeometryKind.Point, fields, classes, new SingleSymbolRendererDefinition()), CancellationToken.None);

        SymbologyAnalysisResult unique = await Analyze(SymbologyRendererKind.UniqueValue, 0, "KIND");
        SymbologyAnalysisResult sized = await Analyze(SymbologyRendererKind.GraduatedSymbol, 3, "VAL");
        SymbologyAnalysisResult matrix = await Analyze(SymbologyRendererKind.BivariateColor, 2, "VAL", "VAL2");
        var constant = await Assert.ThrowsAsync<InvalidDataException>(() => Analyze(SymbologyRendererKind.GraduatedColor, 3, "CONST"));

        var items = ((UniqueValueRendererDefinition)unique.Renderer!).Items;
        // KIND cycles b, c, a over the six features, and the items come back as a, b, c.
        Assert.Equal(["a", "b", "c"], items.Select(item => item.Values.Single()));
        var classes = ((GraduatedSymbolRendererDefinition)sized.Renderer!).Classes;
        Assert.Equal(3, classes.Count);
        // Three classes give symbol sizes 4, 14 and 24, ten apart.
        Assert.Equal([4d, 14d, 24d], classes.Select(item => item.Symbol.Size));
        // Two classes on each of two fields make a 2×2 matrix of 4 symbols, with one distribution
        // per field.
        Assert.Equal(4, ((BivariateColorRendererDefinition)matrix.Renderer!).Symbols.Count);
        Assert.Equal(2, matrix.Distributions!.Count);
        // CONST is 5 on every feature, so the field has no spread to classify and analysis refuses
        // it.
        Assert.Equal("字段没有足够的数值。", constant.Message);
    }

    private string WritePoints()
    {
        string geoJson = Path.Combine(_root, "points.geojson");
        string shp = Path.Combine(_root, "points.shp");
        // Six features numbered 1 to 6. KIND is "abc"[index % 3], giving b, c, a, b, c, a. VAL is
        // 1 to 6. VAL2 is index*10 % 7, giving 3, 6, 2, 5, 1, 4. Doubled braces write literal JSON
        // braces inside the interpolated strings.
        var features = Enumerable.Range(1, 6).Select(index =>
            $"{{\"type\":\"Feature\",\"properties\":{{\"KIND\":\"{"abc"[index % 3]}\",\"VAL\":{index},\"VAL2\":{index * 10 % 7},\"CONST\":5}}," +
            $"\"geometry\":{{\"type\":\"Point\",\"coordinates\":[{index},{index}]}}}}");
        File.WriteAllText(geoJson, "{\"type\":\"FeatureCollection\",\"features\":[" + string.Join(",", features) + "]}");
        // The argument-list constructor passes each argument separately, so paths with spaces need
        // no quoting. Standard error is redirected so that a failure can be reported.
        using var process = Process.Start(new ProcessStartInfo("ogr2ogr", ["-f", "ESRI Shapefile", shp, geoJson])
        {
            RedirectStandardError = true
        })!;
        // Reads standard error to the end before waiting, so a full pipe cannot stall the child
        // process while the test waits for it to exit.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Puts ogr2ogr's standard error in the failure message when the conversion exits non-zero.
        Assert.True(process.ExitCode == 0, error);
        return shp;
    }

    /// <summary>
    /// One point document per renderer kind, in the order of the rendererType list.
    /// </summary>
    private static List<PrestyleDocument> Documents()
    {
        // Every document is a point document, matching the Point symbols the helpers build.
        static PrestyleDocument Doc(string name, PrestyleRendererDefinition renderer) => new() { Name = name, Geometry = SymbolGeometryKind.Point, Renderer = renderer };
        // Shared by the graduated-colour and graduated-symbol documents. Here 10 belongs to the
        // first class, because that class includes its upper bound and the second excludes its
        // lower one, the reverse of the defaults tested elsewhere.
        List<NumericClassItem> Classes() =>
        [
            new NumericClassItem { LowerBound = 0, UpperBound = 10, IncludeUpperBound = true, Label = "0–10", Symbol = Point("#C6DBEF") },
            new NumericClassItem { LowerBound = 10, UpperBound = 20, IncludeLowerBound = false, IncludeUpperBound = true, Label = "10–20", Symbol = Point("#2171B5") }
        ];
        // Tests reach these by index: 0 single, 1 unique value, 7 chart, 8 dictionary.
        return
        [
            Doc("single", new SingleSymbolRendererDefinition { Symbol = Point() }),
            Doc("unique", new UniqueValueRendererDefinition { Fields = [Field("kind", PrestyleFieldType.Text)], Items = [new UniqueValueItem { Values = ["A"], Label = "A", Symbol = Point("#E41A1C") }], OtherSymbol = Point("#BDBDBD") }),
            Doc("graduated-color", new GraduatedColorRendererDefinition { Field = Field("value"), Classes = Classes() }),
            Doc("bivariate", new BivariateColorRendererDefinition { XField = Field("x"), YField = Field("y"), XBreaks = [10, 20], YBreaks = [10, 20], Symbols = [.. Enumerable.Range(0, 9).Select(index => Point(index % 2 == 0 ? "#6BAED6" : "#FD8D3C"))] }),
            Doc("unclassed", new UnclassedColorRendererDefinition { Field = Field("value"), Minimum = 0, Maximum = 100, Colors = ["#FFF5EB", "#A63603"], BaseSymbol = Point() }),
            Doc("graduated-symbol", new GraduatedSymbolRendererDefinition { Field = Field("value"), Method = ClassificationMethod.Quantile, Classes = Classes() }),
            Doc("proportional", new ProportionalSymbolRendererDefinition { Field = Field("value"), NormalizationField = Field("area"), MinimumValue = 0, MaximumValue = 100, BaseSymbol = Point() }),
            Doc("chart", new ChartRendererDefinition { Fields = [Field("a"), Field("b")], Colors = ["#4E79A7", "#F28E2B"], Size = 24 }),
            Doc("dictionary", new DictionaryRendererDefinition { Fields = [Field("kind", PrestyleFieldType.Text)], Rules = [new DictionaryRuleDefinition { Id = "kind-a", Label = "A", Conditions = [new DictionaryConditionDefinition { Field = "kind", Operator = DictionaryOperator.Equals, Values = ["A"] }], Symbol = Point("#59A14F") }], DefaultSymbol = Point("#BDBDBD") })
        ];
    }

    /// <summary>
    /// Deep-copies a document through the serializer. Because Serialize validates, only valid
    /// documents can be cloned.
    /// </summary>
    private static PrestyleDocument Clone(PrestyleDocument document) => PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(document));

    /// <summary>
    /// Without an argument, the symbol's primary colour is #2F80ED.
    /// </summary>
    private static SymbolDefinition Point(string color = "#2F80ED")
    {
        SymbolDefinition symbol = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
        symbol.ApplyPrimaryColor(color);
        return symbol;
    }

    /// <summary>
    /// Fields default to Number, which numeric renderers need. Cases that need a text field pass
    /// the type explicitly.
    /// </summary>
    private static PrestyleFieldReference Field(string name, PrestyleFieldType type = PrestyleFieldType.Number) => new() { Name = name, ExpectedType = type };

    /// <summary>
    /// One value per item, which fits a single-field unique-value renderer.
    /// </summary>
    private static UniqueValueItem Item(string value) => new() { Values = [value], Symbol = Point() };

    /// <summary>
    /// A rule with only an id and a symbol and no conditions, enough for the duplicate-id check.
    /// </summary>
    private static DictionaryRuleDefinition Rule(string id) => new() { Id = id, Symbol = Point() };

    /// <summary>
    /// ToDictionary throws on repeated names, so each field may be given only once.
    /// </summary>
    private static Dictionary<string, string> Values(params (string Name, string Value)[] values)
        => values.ToDictionary(value => value.Name, value => value.Value);

    /// <summary>
    /// Formats red, green and blue as two uppercase hex digits each and drops alpha, matching the
    /// "#RRGGBB" strings in the assertions.
    /// </summary>
    private static string Hex(RasterPaint paint) => $"#{paint.R:X2}{paint.G:X2}{paint.B:X2}";
}
