/*
 * Builds a styling scheme for one layer from the values of the requested fields, together with a
 * report of value distributions for charting. A request runs on a worker thread and opens the
 * source. It binds each field name to a column index and reads every row. It then narrows each row
 * to the requested fields in request order, so position i in a row holds FieldNames[i]. The
 * renderer builder chosen by RendererKind reads those positions, parses numbers where it needs
 * them, and carries settings over from the current renderer when it is of the same type.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed class SymbologyFieldAnalysisService : ISymbologyFieldAnalysisService
{
    private readonly string _sourcePath;
    private readonly int _layerIndex;

    internal SymbologyFieldAnalysisService(string sourcePath, int layerIndex)
    {
        _sourcePath = sourcePath;
        _layerIndex = layerIndex;
    }

    /// <summary>
    /// Task.Run receives the token, so a token that is already cancelled ends the task before
    /// Analyze starts; later cancellation surfaces as an OperationCanceledException thrown from the
    /// work.
    /// </summary>
    public Task<SymbologyAnalysisResult> AnalyzeAsync(SymbologyAnalysisRequest request, CancellationToken cancellationToken)
    {
        return Task.Run(() => Analyze(request, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Invalid field lists and unknown renderer kinds return a failed result with a message.
    /// Missing or ambiguous fields, unusable data and cancellation all surface as exceptions. The
    /// session opened here is disposed when the method returns or throws.
    /// </summary>
    private SymbologyAnalysisResult Analyze(SymbologyAnalysisRequest request, CancellationToken token)
    {
        if (request.FieldNames.Count == 0 || request.FieldNames.Any(string.IsNullOrWhiteSpace))
        {
            return new SymbologyAnalysisResult(false, null, "请选择字段", null);
        }

        using var session = PreviewerRuntime.Kernel.Open(_sourcePath);
        var metadata = session.GetLayerMetadata(_layerIndex);
        var indexes = request.FieldNames.Select(name => Bind(name, metadata.Fields)).ToArray();
        var rows = ReadAttributeRows(session, indexes, token);
        // Checked again after reading because reading can end normally on its last page even after
        // cancellation was requested.
        token.ThrowIfCancellationRequested();
        PrestyleRendererDefinition renderer = request.RendererKind switch
        {
            SymbologyRendererKind.UniqueValue => Unique(request, rows, token),
            SymbologyRendererKind.GraduatedColor => Classified(request, rows, false, token),
            SymbologyRendererKind.GraduatedSymbol => Classified(request, rows, true, token),
            SymbologyRendererKind.BivariateColor => Bivariate(request, rows, token),
            SymbologyRendererKind.UnclassedColor => Unclassed(request, rows),
            SymbologyRendererKind.ProportionalSymbol => Proportional(request, rows),
            _ => null!,
        };
        // Only the discard arm of the switch above yields null, so this branch covers renderer
        // kinds with no builder.
        if (renderer is null)
        {
            return new SymbologyAnalysisResult(false, null, "无需分析", null);
        }
        renderer.Validate(request.Geometry);
        // Histograms are produced only for bivariate (both fields) and unclassed colour (first
        // field); every other kind returns an empty list.
        IReadOnlyList<SymbologyFieldDistribution> distributions = request.RendererKind is
            SymbologyRendererKind.BivariateColor
                ? [Distribution(request.FieldNames[0], Numbers(rows, 0)), Distribution(request.FieldNames[1], Numbers(rows, 1))]
                : request.RendererKind == SymbologyRendererKind.UnclassedColor
                    ? [Distribution(request.FieldNames[0], Numbers(rows, 0))]
                    : Array.Empty<SymbologyFieldDistribution>();
        return new SymbologyAnalysisResult(true, renderer, $"共 {rows.Count:N0} 条", distributions);
    }

    /// <summary>
    /// Returns one projected row per feature with the geometry dropped. Paged reading is used when
    /// the session supports it; otherwise all features are streamed through ReadFeatures.
    /// </summary>
    private IReadOnlyList<FeatureRecord> ReadAttributeRows(IDataSourceSession session, IReadOnlyList<int> fieldIndexes, CancellationToken token)
    {
        // Columns are read up to the highest bound index. For example, indexes [2, 5] request 6
        // columns, and ProjectFields then keeps only positions 2 and 5.
        int projectionCount = fieldIndexes.Count == 0 ? 0 : fieldIndexes.Max() + 1;
        List<FeatureRecord> rows = [];

        if (session is IDataSourceAttributeSession attributeSession)
        {
            const int MaxAttributePageSize = 10_000;
            int knownOffset = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var pageRequest = new AttributePageRequest(_layerIndex, knownOffset, MaxAttributePageSize, projectionCount, null, null);
                AttributePageResult page = attributeSession.ReadAttributePage(pageRequest, token);
                foreach (FeatureRecord row in page.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    rows.Add(ProjectFields(row, fieldIndexes));
                }
                // Stops either when no further page is reported or when a page comes back empty,
                // so a page that keeps claiming more data but returns no rows cannot loop forever.
                if (!page.HasNextPage || page.Rows.Count == 0)
                {
                    break;
                }
                // Advances by one after each page that is followed by another page.
                knownOffset++;
            }

            return rows;
        }

        foreach (FeatureRecord row in session.ReadFeatures(_layerIndex, projectionCount, false, 0))
        {
            token.ThrowIfCancellationRequested();
            rows.Add(ProjectFields(row, fieldIndexes));
        }
        return rows;
    }

    /// <summary>
    /// The result holds one value per requested field, in request order. An index beyond the row's
    /// values becomes null rather than throwing.
    /// </summary>
    private static FeatureRecord ProjectFields(FeatureRecord row, IReadOnlyList<int> fieldIndexes)
    {
        return new FeatureRecord(
            row.Fid,
            (byte[]?)null,
            fieldIndexes.Select(index => index < row.Values.Count ? row.Values[index] : null).ToArray());
    }

    /// <summary>
    /// Each distinct combination of field values becomes one item, ordered by its joined text.
    /// Colours run along the palette by sorted position, so the first and last items get the end
    /// colours.
    /// </summary>
    private static PrestyleRendererDefinition Unique(SymbologyAnalysisRequest request, IReadOnlyList<FeatureRecord> rows, CancellationToken token)
    {
        Dictionary<string, string[]> keys = new(StringComparer.Ordinal);
        int seen = 0;
        foreach (FeatureRecord row in rows)
        {
            // The mask checks cancellation once every 16384 rows, when seen is 0, 16384, 32768 and
            // so on.
            if ((seen++ & 0x3fff) == 0)
            {
                token.ThrowIfCancellationRequested();
            }
            string[] values = Enumerable.Range(0, request.FieldNames.Count)
                .Select(i => i < row.Values.Count ? row.Values[i] : null)
                .ToArray();
            string key = PrestyleClassification.NormalizeUniqueValueKey(values.Cast<object?>());
            // TryAdd keeps the first row's values for a key, so rows whose values normalise to the
            // same key collapse into one item.
            keys.TryAdd(key, values);
        }
        if (keys.Count == 0)
        {
            throw new InvalidDataException("字段没有可用值。");
        }
        List<PrestyleFieldReference> fields = request.FieldNames.Select(name => new PrestyleFieldReference
        {
            Name = name,
            ExpectedType = PrestyleFieldType.Any,
        }).ToList();
        List<UniqueValueItem> items = keys.Values
            .OrderBy(values => string.Join('\u001f', values.Select(value => value ?? "\0")), StringComparer.Ordinal)
            .Select((values, index) => new UniqueValueItem
            {
                Values = [.. values],
                Label = UniqueLabel(values),
                Symbol = ColoredSymbol(request.Geometry, Palette(index, Math.Max(1, keys.Count))),
            })
            .ToList();
        return new UniqueValueRendererDefinition
        {
            Fields = fields,
            Items = items,
            OtherSymbol = request.CurrentRenderer is UniqueValueRendererDefinition current ? current.OtherSymbol?.Clone() : null,
        };
    }

    private static string UniqueLabel(IEnumerable<string?> values)
    {
        string text = string.Join(", ", values.Select(value => value ?? "<NULL>"));
        // Long labels are cut to 255 characters plus an ellipsis, 256 characters in total.
        return text.Length > 256 ? text[..255] + "…" : text;
    }

    /// <summary>
    /// Builds classes from the first field's finite numbers. Each class's upper bound is a break,
    /// and its lower bound is the previous break, or the minimum value for the first class. Only
    /// the first class includes its lower bound, so adjacent classes do not overlap.
    /// </summary>
    private static PrestyleRendererDefinition Classified(SymbologyAnalysisRequest request, IReadOnlyList<FeatureRecord> rows, bool graduatedSymbol, CancellationToken token)
    {
        double[] values = Numbers(rows, 0);
        if (values.Length < 2 || values.Distinct().Count() < 2)
        {
            throw new InvalidDataException("字段没有足够的数值。");
        }
        // The class count is limited by the number of distinct values and by 64. For example, a
        // request for 7 classes over values with 3 distinct numbers gives 3 classes.
        int count = Math.Clamp(request.ClassCount, 2, Math.Min(64, values.Distinct().Count()));
        // Reuses the method of the current classified renderer, or natural breaks when there is
        // none. Manual breaks are refused here because they are edited directly.
        ClassificationMethod method = request.CurrentRenderer is ClassifiedRendererDefinition current ? current.Method : ClassificationMethod.NaturalBreaks;
        if (method == ClassificationMethod.Manual)
        {
            throw new InvalidDataException("手动分级请直接编辑断点。");
        }
        double[] breaks = Breaks(values, count, method);
        double min = values.Min();
        List<NumericClassItem> classes = new(breaks.Length);
        for (int index = 0; index < breaks.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            SymbolDefinition symbol = ColoredSymbol(request.Geometry, Palette(index, breaks.Length));
            if (graduatedSymbol)
            {
                // Sizes step evenly from 4 to 24. With 5 breaks they are 4, 9, 14, 19 and 24.
                // Sizes are applied only to point and multipoint geometry; other geometries differ
                // by colour only.
                double size = 4 + 20d * index / Math.Max(1, breaks.Length - 1);
                switch (request.Geometry) { case SymbolGeometryKind.Point: symbol.ApplySizeMetric(size); break; }
            }
            double lower = index == 0 ? min : breaks[index - 1];
            classes.Add(new NumericClassItem
            {
                LowerBound = lower,
                UpperBound = breaks[index],
                IncludeLowerBound = index == 0,
                IncludeUpperBound = true,
                Label = $"{lower:G6} – {breaks[index]:G6}",
                Symbol = symbol,
            });
        }
        PrestyleFieldReference field = new()
        {
            Name = request.FieldNames[0],
            ExpectedType = PrestyleFieldType.Number,
        };
        return graduatedSymbol
            ? new GraduatedSymbolRendererDefinition
            {
                Field = field,
                Method = method,
                Classes = classes,
            }
            : new GraduatedColorRendererDefinition
            {
                Field = field,
                Method = method,
                Classes = classes,
            };
    }

    /// <summary>
    /// Requires exactly two fields. It builds a size×size grid with size clamped to 2..4, and each
    /// axis needs at least size distinct finite values.
    /// </summary>
    private static PrestyleRendererDefinition Bivariate(SymbologyAnalysisRequest request, IReadOnlyList<FeatureRecord> rows, CancellationToken token)
    {
        if (request.FieldNames.Count != 2)
        {
            throw new InvalidDataException("二元色彩需要两个字段。");
        }
        int size = Math.Clamp(request.ClassCount, 2, 4);
        double[] xValues = Numbers(rows, 0);
        double[] yValues = Numbers(rows, 1);
        if (xValues.Distinct().Count() < size || yValues.Distinct().Count() < size)
        {
            throw new InvalidDataException("字段没有足够的不同数值。");
        }
        BivariateColorRendererDefinition? current = request.CurrentRenderer as BivariateColorRendererDefinition;
        var xMethod = current?.XMethod ?? ClassificationMethod.NaturalBreaks;
        var yMethod = current?.YMethod ?? ClassificationMethod.NaturalBreaks;
        double[] xBreaks = BivariateBreaks(xValues, size, xMethod, current?.XBreaks);
        double[] yBreaks = BivariateBreaks(yValues, size, yMethod, current?.YBreaks);
        // Without a current bivariate renderer, the size² colours are interpolated in sequence
        // between two fixed stops. For example, size 3 gives 9 colours at steps 0, 1/8, …, 1.
        // Otherwise the existing scheme is resampled to the new size.
        IReadOnlyList<string> colors = current is null
            ? Enumerable.Range(0, size * size)
                .Select(index => PrestyleClassification.InterpolateColor("#E8E8E8", "#3B4994", (double)index / Math.Max(1, size * size - 1)))
                .ToArray()
            : SymbologyColorSchemeCatalog.ResampleBivariateColors(current, size, size);
        List<SymbolDefinition> symbols = new(size * size);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                token.ThrowIfCancellationRequested();
                // Symbols are stored row by row, so the cell at (x, y) is index y*size + x.
                symbols.Add(ColoredSymbol(request.Geometry, colors[y * size + x]));
            }
        }
        return new BivariateColorRendererDefinition
        {
            XField = NumberField(request.FieldNames[0]),
            YField = NumberField(request.FieldNames[1]),
            XMethod = xMethod,
            YMethod = yMethod,
            XBreaks = [.. xBreaks],
            YBreaks = [.. yBreaks],
            Symbols = symbols,
        };
    }

    /// <summary>
    /// Returns exactly size-1 ascending, distinct inner breaks. Manual breaks are copied as they
    /// are, provided their count matches.
    /// </summary>
    private static double[] BivariateBreaks(double[] values, int size, ClassificationMethod method, IReadOnlyList<double>? currentBreaks)
    {
        if (method == ClassificationMethod.Manual)
        {
            if (currentBreaks is null || currentBreaks.Count != size - 1)
            {
                throw new InvalidDataException("手动断点数量与矩阵大小不一致。");
            }
            return [.. currentBreaks];
        }
        // Keeps the first size-1 breaks produced by the automatic method. Ties from heavily
        // repeated values can collapse them below the count needed.
        double[] replicated = Breaks(values, size, method).Take(size - 1).Distinct().Order().ToArray();
        if (replicated.Length == size - 1)
        {
            return replicated;
        }
        // 自动方法在重复值很多时可能生成不足的断点，此时改用去重后的等间距断点。
        double[] fallback = PrestyleClassification.EqualIntervalBreaks(values, size).Take(size - 1).Distinct().Order().ToArray();
        if (fallback.Length != size - 1)
        {
            throw new InvalidDataException("字段没有足够的不同数值。");
        }
        return fallback;
    }

    /// <summary>
    /// Only the value range comes from the data. The colour ramp and base symbol are copied from
    /// the current unclassed renderer, or from a new default one.
    /// </summary>
    private static PrestyleRendererDefinition Unclassed(SymbologyAnalysisRequest request, IReadOnlyList<FeatureRecord> rows)
    {
        double[] values = Numbers(rows, 0);
        if (values.Length == 0)
        {
            throw new InvalidDataException("无有效数值。");
        }
        if (values.Length < 2 || values.Min() == values.Max())
        {
            throw new InvalidDataException("字段没有有效范围。");
        }
        UnclassedColorRendererDefinition current = request.CurrentRenderer as UnclassedColorRendererDefinition ?? new UnclassedColorRendererDefinition();
        return new UnclassedColorRendererDefinition
        {
            Field = NumberField(request.FieldNames[0]),
            Minimum = values.Min(),
            Maximum = values.Max(),
            Colors = [.. current.Colors],
            BaseSymbol = EnsureGeometry(current.BaseSymbol, request.Geometry),
        };
    }

    /// <summary>
    /// The minimum and maximum values come from the data. The normalisation field and the minimum
    /// and maximum sizes are copied from the current proportional renderer or its defaults.
    /// </summary>
    private static PrestyleRendererDefinition Proportional(SymbologyAnalysisRequest request, IReadOnlyList<FeatureRecord> rows)
    {
        double[] values = Numbers(rows, 0);
        if (values.Length < 2 || values.Min() == values.Max())
        {
            throw new InvalidDataException("字段没有有效范围。");
        }
        ProportionalSymbolRendererDefinition current = request.CurrentRenderer as ProportionalSymbolRendererDefinition ?? new ProportionalSymbolRendererDefinition();
        return new ProportionalSymbolRendererDefinition
        {
            Field = NumberField(request.FieldNames[0]),
            NormalizationField = current.NormalizationField,
            MinimumValue = values.Min(),
            MaximumValue = values.Max(),
            MinimumSize = current.MinimumSize,
            MaximumSize = current.MaximumSize,
            BaseSymbol = EnsureGeometry(current.BaseSymbol, request.Geometry),
        };
    }

    /// <summary>
    /// Values that are missing, unparseable, infinite or NaN are dropped. The result can therefore
    /// be shorter than rows, and its indices no longer line up with rows.
    /// </summary>
    private static double[] Numbers(IReadOnlyList<FeatureRecord> rows, int position)
    {
        return rows.Select(row => position < row.Values.Count && TryNumber(row.Values[position], out double value) ? value : double.NaN)
            .Where(double.IsFinite)
            .ToArray();
    }

    private static bool TryNumber(string? text, out double value)
    {
        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign;
        // Tries invariant culture first, without group separators, and falls back to the current
        // culture. A decimal comma such as "12,5" is therefore read by the current culture, as the
        // renderer reads it, rather than as 125.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, styles, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Produces an equal-width histogram with the bin count clamped to 8..64. An empty input
    /// returns zero bounds and no bins, and constant values all go into the first bin.
    /// </summary>
    internal static SymbologyFieldDistribution Distribution(string fieldName, double[] values, int binCount = 32)
    {
        if (values.Length == 0)
        {
            return new SymbologyFieldDistribution(fieldName, 0, 0, []);
        }
        double min = values.Min();
        double max = values.Max();
        int[] bins = new int[Math.Clamp(binCount, 8, 64)];
        if (min == max)
        {
            bins[0] = values.Length;
        }
        else
        {
            double scale = bins.Length / (max - min);
            foreach (double value in values)
            {
                // For example, with min 0, max 10 and 32 bins the scale is 3.2. A value of 5 lands
                // in bin 16, and the maximum value 10 would give 32, so it is clamped into the
                // last bin, 31.
                int index = Math.Clamp((int)((value - min) * scale), 0, bins.Length - 1);
                bins[index]++;
            }
        }
        return new SymbologyFieldDistribution(fieldName, min, max, bins);
    }

    /// <summary>
    /// Natural breaks runs on at most 4096 sampled values to bound its cost; the other methods use
    /// every value.
    /// </summary>
    private static double[] Breaks(double[] values, int count, ClassificationMethod method) => method switch
    {
        ClassificationMethod.EqualInterval => PrestyleClassification.EqualIntervalBreaks(values, count),
        ClassificationMethod.Quantile => PrestyleClassification.QuantileBreaks(values, count),
        ClassificationMethod.StandardDeviation => StandardDeviationBreaks(values, count),
        ClassificationMethod.Manual => throw new InvalidDataException("手动分级不自动生成断点。"),
        _ => PrestyleClassification.NaturalBreaks(DeterministicSample(values, 4096), count),
    };

    /// <summary>
    /// Breaks are placed one population standard deviation apart, centred on the mean, with the
    /// last break forced to the maximum. For mean 50, sd 10 and count 4 they are 40, 50, 60 and
    /// max. Clamping to the data range can create duplicates, which Distinct removes, so fewer than
    /// count breaks may come back.
    /// </summary>
    private static double[] StandardDeviationBreaks(double[] values, int count)
    {
        double mean = values.Average();
        double sd = Math.Sqrt(values.Sum(value => (value - mean) * (value - mean)) / values.Length);
        if (sd == 0)
        {
            return PrestyleClassification.EqualIntervalBreaks(values, count);
        }
        double min = values.Min();
        double max = values.Max();
        return Enumerable.Range(1, count).Select(i => i == count ? max : Math.Clamp(mean + (i - count / 2d) * sd, min, max)).Distinct().Order().ToArray();
    }

    /// <summary>
    /// Takes evenly spaced order statistics from the sorted values, always including the smallest
    /// and largest, so repeated runs give the same sample. The long cast keeps i*(n-1) from
    /// overflowing for large inputs.
    /// </summary>
    private static double[] DeterministicSample(double[] values, int maximum)
    {
        if (values.Length <= maximum)
        {
            return values;
        }
        double[] sorted = values.Order().ToArray();
        return Enumerable.Range(0, maximum)
            .Select(i => sorted[(int)((long)i * (sorted.Length - 1) / (maximum - 1))])
            .ToArray();
    }

    /// <summary>
    /// Matches names case-insensitively and requires exactly one match, so a name that matches two
    /// fields differing only by case is rejected as ambiguous.
    /// </summary>
    private static int Bind(string name, IReadOnlyList<FieldDescriptor> fields)
    {
        FieldDescriptor[] matches = fields
            .Where(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidDataException(matches.Length == 0 ? "字段不存在：" + name : "字段名称不唯一：" + name);
        }
        return matches[0].Index;
    }

    private static PrestyleFieldReference NumberField(string name)
    {
        return new PrestyleFieldReference
        {
            Name = name,
            ExpectedType = PrestyleFieldType.Number,
        };
    }

    private static SymbolDefinition ColoredSymbol(SymbolGeometryKind geometry, string color)
    {
        SymbolDefinition symbol = SymbolDefinition.CreateDefault(geometry);
        symbol.ApplyPrimaryColor(color);
        return symbol;
    }

    /// <summary>
    /// Returns a clone when the geometry matches, so the new renderer never shares a symbol
    /// instance with the current one. A mismatched symbol is replaced by the geometry's default.
    /// </summary>
    private static SymbolDefinition EnsureGeometry(SymbolDefinition symbol, SymbolGeometryKind geometry)
    {
        return symbol.Geometry != geometry ? SymbolDefinition.CreateDefault(geometry) : symbol.Clone();
    }

    /// <summary>
    /// Spreads index across three fixed colour stops from 0 to 1. A count of 1 or less always
    /// yields the first stop.
    /// </summary>
    private static string Palette(int index, int count)
    {
        return PrestyleClassification.InterpolateColor(
            ["#EFF3FF", "#6BAED6", "#08519C"],
            count <= 1 ? 0d : (double)index / (count - 1));
    }
}
