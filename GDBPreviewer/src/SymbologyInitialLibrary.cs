/*
 * Seeds a default set of style presets for one geometry type into a preset store, at most once per
 * geometry and seed version. Ensure checks for a marker file in the library root. It saves the
 * presets built by Create only when the store has no ready preset of that geometry, and it writes
 * the marker in either case. Create builds the presets with local helpers that share the geometry
 * and validates every document before returning.
 */
using System.IO;

namespace GdbSchemaParser;

internal static class SymbologyInitialLibrary
{
    /// <summary>
    /// This value forms part of each marker's file name and is also its content. A new value gives
    /// new marker names, so every geometry would be checked again.
    /// </summary>
    private const string SeedVersion = "v1";

    /// <summary>
    /// For geometry Point the marker is ".initial-point-v1" in the library root. The marker is
    /// written even when seeding was skipped because ready presets already existed, so later calls
    /// never seed that geometry again, even if those presets are later removed.
    /// </summary>
    internal static void Ensure(PrestyleLibraryStore store, SymbolGeometryKind geometry)
    {
        ArgumentNullException.ThrowIfNull(store);

        string marker = Path.Combine(store.LibraryRoot, $".initial-{geometry.ToString().ToLowerInvariant()}-{SeedVersion}");
        if (File.Exists(marker))
        {
            return;
        }

        bool hasReady = store.Enumerate().Any(entry => entry.IsReady && entry.Geometry == geometry);
        if (!hasReady)
        {
            foreach (PrestyleDocument document in Create(geometry))
            {
                store.Save(document);
            }
        }

        // CreateDirectory does nothing when the root exists, and otherwise gives the marker a
        // directory when no preset was saved.
        Directory.CreateDirectory(store.LibraryRoot);
        AtomicFileWriter.Write(marker, System.Text.Encoding.UTF8.GetBytes(SeedVersion));
    }

    /// <summary>
    /// Fourteen presets are shared by all geometries, and points and lines get two size-based ones
    /// as well. The whole list is validated before returning, so a Validate failure throws before
    /// Ensure saves any of them.
    /// </summary>
    internal static IReadOnlyList<PrestyleDocument> Create(SymbolGeometryKind geometry)
    {
        List<PrestyleDocument> documents =
        [
            Named("深海蓝", new SingleSymbolRendererDefinition { Symbol = Symbol("#2563EB") }),
            Named("珊瑚红", new SingleSymbolRendererDefinition { Symbol = Symbol("#E45756") }),
            Named("松柏绿", new SingleSymbolRendererDefinition { Symbol = Symbol("#2A9D8F") }),
            Named("A", UniqueValues("A", ["#264653", "#2A9D8F", "#E9C46A", "#F4A261"])),
            Named("B", UniqueValues("B", ["#457B9D", "#E63946"])),
            Named("C", UniqueValues("C", ["#7B2CBF"])),
            Named("海岚分级", Graduated(["#E8F3F8", "#B9DDE7", "#72B7C5", "#368A9B", "#145B6B"])),
            Named("暖阳分级", Graduated(["#FFF3D6", "#FFD58A", "#F6A84B", "#E56B35", "#B9382A"])),
            Named("紫雾分级", Graduated(["#F3EEF8", "#D8C7E8", "#B295CE", "#865EB0", "#5C2D91"])),
            Named("蓝绿二元", Bivariate(["#E8E8E8", "#B5C0DA", "#6C83B5", "#B8D6BE", "#90B2B3", "#567994", "#73AE80", "#5A9178", "#2A5A5B"])),
            Named("紫橙二元", Bivariate(["#F1F1F1", "#D7C0D9", "#B27DB6", "#F0D4B8", "#CFA0A5", "#9F648E", "#E5A45C", "#C27659", "#7F3B68"])),
            Named("海岸连续", Continuous(["#E8F3F8", "#9FD3DC", "#45A5B5", "#145B6B"])),
            Named("熔岩连续", Continuous(["#FFF4D6", "#FDB863", "#E66101", "#8C2D04"])),
            Named("暮紫连续", Continuous(["#F3EEF8", "#C2A5CF", "#9970AB", "#5C2D91"]))
        ];

        if (geometry is SymbolGeometryKind.Point or SymbolGeometryKind.Line)
        {
            // Three equal-interval classes over 0–100 use sizes 4, 8 and 13. Only the last class
            // includes its upper bound, so 100 falls into it.
            documents.Add(Named("递增符号", new GraduatedSymbolRendererDefinition
            {
                Field = new PrestyleFieldReference { Name = "value", ExpectedType = PrestyleFieldType.Number },
                Method = ClassificationMethod.EqualInterval,
                Classes =
                [
                    new NumericClassItem { LowerBound = 0, UpperBound = 33, Symbol = Symbol("#2563EB", 4) },
                    new NumericClassItem { LowerBound = 33, UpperBound = 66, Symbol = Symbol("#2563EB", 8) },
                    new NumericClassItem { LowerBound = 66, UpperBound = 100, IncludeUpperBound = true, Symbol = Symbol("#2563EB", 13) }
                ]
            }));
            // Maps values 0–100 onto symbol sizes 4 to 20.
            documents.Add(Named("比例符号", new ProportionalSymbolRendererDefinition
            {
                Field = new PrestyleFieldReference { Name = "value", ExpectedType = PrestyleFieldType.Number },
                MinimumValue = 0,
                MaximumValue = 100,
                MinimumSize = 4,
                MaximumSize = 20,
                BaseSymbol = Symbol("#2563EB")
            }));
        }

        foreach (PrestyleDocument document in documents)
        {
            document.Validate();
        }
        return documents;

        // Each symbol starts from the geometry's default and gets the primary colour. A size is
        // applied only for points and lines, so polygon symbols ignore it.
        SymbolDefinition Symbol(string color, double? size = null)
        {
            SymbolDefinition symbol = SymbolDefinition.CreateDefault(geometry);
            symbol.ApplyPrimaryColor(color);
            if (size is not null && geometry is SymbolGeometryKind.Point or SymbolGeometryKind.Line)
            {
                symbol.ApplySizeMetric(size.Value);
            }

            return symbol;
        }

        PrestyleDocument Named(string name, PrestyleRendererDefinition renderer) =>
            new() { Name = name, Geometry = geometry, Renderer = renderer };

        // Builds one item per colour, with value and label made from the prefix and a 1-based
        // index. Prefix "B" with two colours gives B1 and B2 on the text field "category".
        UniqueValueRendererDefinition UniqueValues(string prefix, IReadOnlyList<string> colors) =>
            new()
            {
                Fields = [new PrestyleFieldReference { Name = "category", ExpectedType = PrestyleFieldType.Text }],
                Items = colors.Select((color, index) => new UniqueValueItem
                {
                    Values = [$"{prefix}{index + 1}"],
                    Label = $"{prefix}{index + 1}",
                    Symbol = Symbol(color)
                }).ToList()
            };

        // Each colour becomes a 20-wide class starting at 0, so five colours cover 0–20 through
        // 80–100. Only the last class includes its upper bound, so exactly 100 is classed.
        GraduatedColorRendererDefinition Graduated(IReadOnlyList<string> colors) =>
            new()
            {
                Field = new PrestyleFieldReference { Name = "value", ExpectedType = PrestyleFieldType.Number },
                Method = ClassificationMethod.EqualInterval,
                Classes = colors.Select((color, index) => new NumericClassItem
                {
                    LowerBound = index * 20,
                    UpperBound = (index + 1) * 20,
                    IncludeUpperBound = index == colors.Count - 1,
                    Label = $"{index * 20} – {(index + 1) * 20}",
                    Symbol = Symbol(color)
                }).ToList()
            };

        // Both numeric fields use quantile classification with breaks at 33 and 66, and the nine
        // colours become symbols in list order.
        BivariateColorRendererDefinition Bivariate(IReadOnlyList<string> colors) =>
            new()
            {
                XField = new PrestyleFieldReference { Name = "value_x", ExpectedType = PrestyleFieldType.Number },
                YField = new PrestyleFieldReference { Name = "value_y", ExpectedType = PrestyleFieldType.Number },
                XBreaks = [33, 66],
                YBreaks = [33, 66],
                XMethod = ClassificationMethod.Quantile,
                YMethod = ClassificationMethod.Quantile,
                Symbols = colors.Select(color => Symbol(color)).ToList()
            };

        // The base symbol takes the last colour, so the list must not be empty; each call here
        // passes four.
        UnclassedColorRendererDefinition Continuous(IReadOnlyList<string> colors) =>
            new()
            {
                Field = new PrestyleFieldReference { Name = "value", ExpectedType = PrestyleFieldType.Number },
                Minimum = 0,
                Maximum = 100,
                Colors = colors.ToList(),
                BaseSymbol = Symbol(colors[^1])
            };
    }
}
