/*
 * Builds the numeric and colour pieces of a map style. Numeric values are cleaned and sorted once
 * by PrepareValues and then split into ascending upper breaks by equal intervals, quantiles or an
 * exact Fisher-Jenks search. Each breaker caps the class count at the number of distinct values
 * and passes its result through CollapseBreaks. FindClassIndex turns those breaks into class
 * indices. Colours are parsed as #RRGGBB and blended either per byte or in Oklab/Oklch.
 * Unique-value keys and proportional symbol sizes are built from plain, culture-invariant
 * arithmetic and formatting.
 */
using System.Globalization;

namespace GdbSchemaParser;

internal static class PrestyleClassification
{
    /// <summary>
    /// The Jenks tables hold (n+1)×(k+1) cells and the search runs in roughly n²·k steps, so inputs
    /// above this count are rejected instead of computed.
    /// </summary>
    private const int JenksExactValueLimit = 4096;

    /// <summary>
    /// Breaks are evenly spaced between the sorted minimum and maximum. For min 0, max 10 and four
    /// classes over at least four distinct values, the result is [2.5, 5, 7.5, 10].
    /// </summary>
    internal static double[] EqualIntervalBreaks(IEnumerable<double> values, int classCount)
    {
        var prepared = PrepareValues(values, classCount);
        var minimum = prepared[0];
        var maximum = prepared[^1];
        // With every value the same, a single class whose upper break is that value is the only
        // possible result.
        if (minimum.Equals(maximum))
        {
            return [maximum];
        }

        // The class count is capped at the distinct-value count, so {0, 10} asked for four classes
        // yields two: [5, 10].
        var effectiveCount = Math.Min(classCount, prepared.Distinct().Count());
        var breaks = new double[effectiveCount];
        for (var i = 1; i <= effectiveCount; i++)
        {
            var ratio = i / (double)effectiveCount;
            // The last break is set to the maximum itself, so rounding in the blend can never
            // leave the largest value outside every class.
            breaks[i - 1] = i == effectiveCount ? maximum : minimum * (1 - ratio) + maximum * ratio;
        }

        return CollapseBreaks(breaks);
    }

    /// <summary>
    /// Each break is the value at the rank closing its share of the sorted data. With 10 values and
    /// 4 classes, the ranks are 2, 4, 7 and 9.
    /// </summary>
    internal static double[] QuantileBreaks(IEnumerable<double> values, int classCount)
    {
        var prepared = PrepareValues(values, classCount);
        var effectiveCount = Math.Min(classCount, prepared.Distinct().Count());
        var breaks = new double[effectiveCount];
        for (var i = 1; i <= effectiveCount; i++)
        {
            // ceil(i·n/k)−1 converts the cumulative share into a zero-based index, and the clamp
            // keeps it inside the array.
            var rank = (int)Math.Ceiling(i * prepared.Length / (double)effectiveCount) - 1;
            breaks[i - 1] = prepared[Math.Clamp(rank, 0, prepared.Length - 1)];
        }

        // The top break is forced to the maximum. Tied values can produce equal breaks, which
        // CollapseBreaks then merges, so fewer classes than requested may come back.
        breaks[^1] = prepared[^1];
        return CollapseBreaks(breaks);
    }

    /// <summary>使用 Fisher-Jenks 动态规划精确求解 Natural Breaks；需在此之前完成既定抽样策略。</summary>
    internal static double[] NaturalBreaks(IEnumerable<double> values, int classCount)
    {
        var prepared = PrepareValues(values, classCount);
        // Sampling is left to the caller. Oversized input fails here with an exception.
        if (prepared.Length > JenksExactValueLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(values),
                $"自然断点精确计算最多接受 {JenksExactValueLimit} 个值；请先执行确定性抽样。");
        }

        var distinctCount = prepared.Distinct().Count();
        var effectiveCount = Math.Min(classCount, distinctCount);
        // A single effective class covers everything, and the maximum is its upper break.
        if (effectiveCount == 1)
        {
            return [prepared[^1]];
        }

        var rowCount = prepared.Length;
        // Rows are 1-based counts of sorted values. classId[row, cls] stores the 1-based first row
        // of the last class in the best split of rows 1..row into cls classes. variance[row, cls]
        // stores that split's summed squared deviation.
        var classId = new int[rowCount + 1, effectiveCount + 1];
        var variance = new double[rowCount + 1, effectiveCount + 1];
        // Row 1 costs nothing. Later rows start at positive infinity so that the first finite
        // candidate always replaces them.
        for (var cls = 1; cls <= effectiveCount; cls++)
        {
            classId[1, cls] = 1;
            variance[1, cls] = 0;
            for (var row = 2; row <= rowCount; row++)
            {
                variance[row, cls] = double.PositiveInfinity;
            }
        }

        // For each end row, the candidate last class grows downward one value at a time. It covers
        // zero-based indices lowerIndex..last-1, and the best split of the rows below it is added
        // to its cost.
        for (var last = 2; last <= rowCount; last++)
        {
            var sum = 0.0;
            var squareSum = 0.0;
            var weight = 0;
            for (var first = 1; first <= last; first++)
            {
                var lowerIndex = last - first;
                var value = prepared[lowerIndex];
                weight++;
                var delta = value - sum;
                sum += delta / weight;
                // These are Welford updates: sum holds the running mean, and squareSum the running
                // sum of squared deviations of the candidate class.
                squareSum += delta * (value - sum);

                var boundary = lowerIndex;
                // When the candidate class reaches the first value, no rows remain for earlier
                // classes, so only the one-class total below can use it.
                if (boundary == 0) continue;
                for (var cls = 2; cls <= effectiveCount; cls++)
                {
                    // Math.Max(0, …) stops tiny negative rounding residue from lowering a cost.
                    // Only a strictly smaller total replaces the stored split.
                    var candidate = Math.Max(0, squareSum) + variance[boundary, cls - 1];
                    if (candidate >= variance[last, cls]) continue;
                    classId[last, cls] = lowerIndex + 1;
                    variance[last, cls] = candidate;
                }
            }

            // The one-class cost is written after the inner loop because it is read only for later
            // end rows.
            classId[last, 1] = 1;
            variance[last, 1] = Math.Max(0, squareSum);
        }

        // Backtracking walks from the last row. Each stored start row gives the previous class's
        // upper break, which is the value just below that start.
        var breaks = new double[effectiveCount];
        breaks[^1] = prepared[^1];
        var next = rowCount;
        for (var cls = effectiveCount; cls >= 2; cls--)
        {
            var start = classId[next, cls];
            // A start of 1 or less would leave no rows for the lower classes, so backtracking
            // stops with an exception.
            if (start <= 1) throw new InvalidOperationException("自然断点计算未能生成有效分类。");
            // Start is 1-based, so the previous row's value sits at zero-based index start-2.
            breaks[cls - 2] = prepared[start - 2];
            next = start - 1;
        }

        return CollapseBreaks(breaks);
    }

    /// <summary>
    /// Breaks are taken as given and only checked: they must be finite, strictly increasing and
    /// non-empty. When a range is supplied, the first break must be at least the minimum and the
    /// last must reach the maximum. The array is returned unchanged.
    /// </summary>
    internal static double[] ValidateManualBreaks(
        IEnumerable<double> upperBreaks,
        double? dataMinimum = null,
        double? dataMaximum = null)
    {
        ArgumentNullException.ThrowIfNull(upperBreaks);
        var breaks = upperBreaks.ToArray();
        if (breaks.Length == 0) throw new ArgumentException("至少需要一个手动断点。", nameof(upperBreaks));
        if (breaks.Any(value => !double.IsFinite(value))) throw new ArgumentException("手动断点必须是有限数值。", nameof(upperBreaks));
        for (var i = 1; i < breaks.Length; i++)
        {
            if (breaks[i] <= breaks[i - 1]) throw new ArgumentException("手动断点必须严格递增。", nameof(upperBreaks));
        }
        ValidateOptionalRange(dataMinimum, dataMaximum);
        // Only the bounds that were supplied are checked; a null bound skips its test.
        if (dataMinimum is { } minimumForBreaks && breaks[0] < minimumForBreaks)
            throw new ArgumentException("第一个手动断点不能小于数据最小值。", nameof(upperBreaks));
        if (dataMaximum is { } maximumForBreaks && breaks[^1] < maximumForBreaks)
            throw new ArgumentException("最后一个手动断点必须覆盖数据最大值。", nameof(upperBreaks));
        return breaks;
    }

    /// <summary>
    /// A binary search returns the first class whose upper break is at or above the value. For
    /// breaks [10, 20, 30], 5 gives 0, 20 gives 1, 25 gives 2, and 31 gives -1.
    /// </summary>
    internal static int FindClassIndex(double value, IReadOnlyList<double> upperBreaks)
    {
        ArgumentNullException.ThrowIfNull(upperBreaks);
        if (!double.IsFinite(value) || upperBreaks.Count == 0) return -1;
        var low = 0;
        var high = upperBreaks.Count - 1;
        while (low <= high)
        {
            var mid = low + (high - low) / 2;
            if (value <= upperBreaks[mid]) high = mid - 1;
            else low = mid + 1;
        }
        // Values above the last break, non-finite values and an empty break list all return -1.
        // Values below the first break fall into class 0.
        return low >= upperBreaks.Count ? -1 : low;
    }

    /// <summary>
    /// Each channel is blended linearly in encoded sRGB and rounded half away from zero, so black
    /// to white at 0.5 gives #808080.
    /// </summary>
    internal static string InterpolateColor(string startHex, string endHex, double position)
    {
        var start = ParseRgb(startHex);
        var end = ParseRgb(endHex);
        var progress = Math.Clamp(RequireFinite(position, nameof(position)), 0, 1);
        return $"#{InterpolateByte(start.R, end.R, progress):X2}" +
               $"{InterpolateByte(start.G, end.G, progress):X2}" +
               $"{InterpolateByte(start.B, end.B, progress):X2}";
    }

    /// <summary>
    /// Lightness, chroma and hue are blended in Oklch, and the result is converted back to a
    /// clipped sRGB byte triple.
    /// </summary>
    internal static string InterpolateOklchColor(string startHex, string endHex, double position)
    {
        var start = ParseRgb(startHex);
        var end = ParseRgb(endHex);
        var (startLightness, startA, startB) = LinearSrgbToOklab(start.R, start.G, start.B);
        var (endLightness, endA, endB) = LinearSrgbToOklab(end.R, end.G, end.B);

        var startChroma = Math.Sqrt(startA * startA + startB * startB);
        var endChroma = Math.Sqrt(endA * endA + endB * endB);
        var startHue = Math.Atan2(startB, startA);
        var endHue = Math.Atan2(endB, endA);
        // A near-grey end has an unstable hue, so it borrows the other end's hue. This keeps a
        // grey-to-colour ramp from sweeping through unrelated hues.
        if (startChroma < 0.0000001) startHue = endHue;
        if (endChroma < 0.0000001) endHue = startHue;

        // 取最小角度差（-π 到 π）
        var deltaHue = endHue - startHue;
        // Atan2 lies in −π..π, so the raw difference lies in −2π..2π, and one wrap of 2π is enough
        // to reach the shorter arc.
        if (deltaHue > Math.PI) deltaHue -= 2 * Math.PI;
        else if (deltaHue < -Math.PI) deltaHue += 2 * Math.PI;

        var progress = Math.Clamp(RequireFinite(position, nameof(position)), 0, 1);
        var lightness = startLightness + (endLightness - startLightness) * progress;
        var chroma = startChroma + (endChroma - startChroma) * progress;
        var hue = startHue + deltaHue * progress;
        var (r, g, b) = OklabToLinearSrgb(
            lightness,
            chroma * Math.Cos(hue),
            chroma * Math.Sin(hue));
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// The source keeps its relation to the old primary under the new one: lightness is shifted by
    /// the same offset, chroma is scaled by the same ratio, and hue is rotated by the same angle.
    /// </summary>
    internal static string RemapOklchColor(string sourceHex, string oldPrimaryHex, string newPrimaryHex)
    {
        var source = ParseRgb(sourceHex);
        var oldPrimary = ParseRgb(oldPrimaryHex);
        var newPrimary = ParseRgb(newPrimaryHex);
        var (sourceLightness, sourceA, sourceB) = LinearSrgbToOklab(source.R, source.G, source.B);
        var (oldLightness, oldA, oldB) = LinearSrgbToOklab(oldPrimary.R, oldPrimary.G, oldPrimary.B);
        var (newLightness, newA, newB) = LinearSrgbToOklab(newPrimary.R, newPrimary.G, newPrimary.B);

        var sourceChroma = Math.Sqrt(sourceA * sourceA + sourceB * sourceB);
        var oldChroma = Math.Sqrt(oldA * oldA + oldB * oldB);
        var newChroma = Math.Sqrt(newA * newA + newB * newB);
        // Each missing hue falls back along source, old, new, so a grey anywhere does not
        // introduce an arbitrary rotation.
        var sourceHue = sourceChroma < 0.0000001 ? Math.Atan2(oldB, oldA) : Math.Atan2(sourceB, sourceA);
        var oldHue = oldChroma < 0.0000001 ? sourceHue : Math.Atan2(oldB, oldA);
        var newHue = newChroma < 0.0000001 ? oldHue : Math.Atan2(newB, newA);

        // Example: source L 0.6, old L 0.5 and new L 0.7 give 0.8. Results are clamped to 0..1.
        var lightness = Math.Clamp(newLightness + (sourceLightness - oldLightness), 0, 1);
        // Example: chromas source 0.1, old 0.2 and new 0.1 give 0.05. When the old primary is
        // grey, no ratio exists, so the new chroma is used directly.
        var chroma = oldChroma < 0.0000001 ? newChroma : Math.Max(0, sourceChroma * newChroma / oldChroma);
        var hue = sourceHue + (newHue - oldHue);
        var (red, green, blue) = OklabToLinearSrgb(lightness, chroma * Math.Cos(hue), chroma * Math.Sin(hue));
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>
    /// The position is spread evenly across consecutive stop pairs. With three stops, 0.75 scales
    /// to 1.5 and blends stops 1 and 2 halfway.
    /// </summary>
    internal static string InterpolateColor(IReadOnlyList<string> colorStops, double position)
    {
        ArgumentNullException.ThrowIfNull(colorStops);
        if (colorStops.Count == 0) throw new ArgumentException("色带至少需要一个颜色。", nameof(colorStops));
        // A single stop is returned in canonical uppercase #RRGGBB form, whatever the position.
        if (colorStops.Count == 1)
        {
            var color = ParseRgb(colorStops[0]);
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        var progress = Math.Clamp(RequireFinite(position, nameof(position)), 0, 1);
        var scaled = progress * (colorStops.Count - 1);
        // Capping the index at Count-2 makes position 1 land on the last pair with local progress
        // 1, which is exactly the final stop.
        var index = Math.Min((int)Math.Floor(scaled), colorStops.Count - 2);
        return InterpolateColor(colorStops[index], colorStops[index + 1], scaled - index);
    }

    /// <summary>
    /// Builds a key of the form count|len:token;… from typed tokens. For example, ["a", 1] gives
    /// "2|3:s:a;5:i32:1;", and an empty sequence gives "0|".
    /// </summary>
    internal static string NormalizeUniqueValueKey(IEnumerable<object> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var tokens = new System.Text.StringBuilder();
        var count = 0;
        foreach (var value in values)
        {
            var token = NormalizeUniqueToken(value);
            var byteCount = System.Text.Encoding.UTF8.GetByteCount(token);
            // The UTF-8 byte-length prefix keeps tokens that contain ':' or ';' from merging into
            // the same key as a different sequence.
            tokens.Append(byteCount.ToString(CultureInfo.InvariantCulture)).Append(':').Append(token).Append(';');
            count++;
        }
        return count.ToString(CultureInfo.InvariantCulture) + "|" + tokens;
    }

    /// <summary>
    /// Maps a value within the data range onto a symbol size. For data 0..100, sizes 4..16 and
    /// value 25, the size is 10 with square root, 7 with linear, and about 10.14 with log.
    /// </summary>
    internal static double ProportionalSize(
        double value,
        double dataMinimum,
        double dataMaximum,
        double minimumSize,
        double maximumSize,
        PrestyleSizeScale scale = PrestyleSizeScale.SquareRoot)
    {
        RequireFinite(value, nameof(value));
        RequireFinite(dataMinimum, nameof(dataMinimum));
        RequireFinite(dataMaximum, nameof(dataMaximum));
        RequireFinite(minimumSize, nameof(minimumSize));
        RequireFinite(maximumSize, nameof(maximumSize));
        if (dataMaximum < dataMinimum) throw new ArgumentOutOfRangeException(nameof(dataMaximum), "数据最大值不能小于最小值。");
        if (minimumSize <= 0 || maximumSize < minimumSize) throw new ArgumentOutOfRangeException(nameof(maximumSize), "符号尺寸范围无效。");
        // An empty data range has nothing to scale, so every value gets the minimum size.
        if (dataMaximum.Equals(dataMinimum)) return minimumSize;

        var normalized = Math.Clamp((value - dataMinimum) / (dataMaximum - dataMinimum), 0, 1);
        // All three curves map 0 to 0 and 1 to 1. The log curve does so through log10(1+9x), which
        // reaches log10(10) at x = 1.
        normalized = scale switch
        {
            PrestyleSizeScale.Linear => normalized,
            PrestyleSizeScale.SquareRoot => Math.Sqrt(normalized),
            PrestyleSizeScale.Logarithmic => Math.Log10(1 + 9 * normalized),
            _ => throw new ArgumentOutOfRangeException(nameof(scale))
        };
        return minimumSize + (maximumSize - minimumSize) * normalized;
    }

    /// <summary>
    /// Non-finite values are dropped and the rest sorted ascending. The breakers rely on this order
    /// to read the minimum at [0] and the maximum at [^1].
    /// </summary>
    private static double[] PrepareValues(IEnumerable<double> values, int classCount)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (classCount <= 0) throw new ArgumentOutOfRangeException(nameof(classCount), "分类数必须大于零。");
        var prepared = values.Where(double.IsFinite).OrderBy(value => value).ToArray();
        if (prepared.Length == 0) throw new ArgumentException("没有可参与分类的有限数值。", nameof(values));
        return prepared;
    }

    /// <summary>
    /// Input is ascending, so keeping only values above the last kept one removes repeats: [3, 3,
    /// 5] becomes [3, 5].
    /// </summary>
    private static double[] CollapseBreaks(IEnumerable<double> breaks)
    {
        var collapsed = new List<double>();
        foreach (var value in breaks)
        {
            if (collapsed.Count == 0 || value > collapsed[^1]) collapsed.Add(value);
        }
        return [.. collapsed];
    }

    /// <summary>
    /// Null bounds are allowed. Present bounds must be finite and must not be inverted.
    /// </summary>
    private static void ValidateOptionalRange(double? minimum, double? maximum)
    {
        if (minimum is { } min) RequireFinite(min, nameof(minimum));
        if (maximum is { } max) RequireFinite(max, nameof(maximum));
        if (minimum is { } lower && maximum is { } upper && upper < lower)
            throw new ArgumentOutOfRangeException(nameof(maximum), "数据最大值不能小于最小值。");
    }

    /// <summary>
    /// The type tag keeps int 1, long 1, 1.0 and "1" apart. Strings are NFC-normalised so composed
    /// and decomposed text share a key. DateTime keeps its Kind with its ticks, and DateTimeOffset
    /// is reduced to UTC so the same instant shares a key. Non-finite floats fail the guards and
    /// reach the IFormattable branch.
    /// </summary>
    private static string NormalizeUniqueToken(object? value) => value switch
    {
        null => "n",
        string text => "s:" + text.Normalize(System.Text.NormalizationForm.FormC),
        bool boolean => boolean ? "b:1" : "b:0",
        byte number => "u8:" + number.ToString(CultureInfo.InvariantCulture),
        sbyte number => "i8:" + number.ToString(CultureInfo.InvariantCulture),
        short number => "i16:" + number.ToString(CultureInfo.InvariantCulture),
        ushort number => "u16:" + number.ToString(CultureInfo.InvariantCulture),
        int number => "i32:" + number.ToString(CultureInfo.InvariantCulture),
        uint number => "u32:" + number.ToString(CultureInfo.InvariantCulture),
        long number => "i64:" + number.ToString(CultureInfo.InvariantCulture),
        ulong number => "u64:" + number.ToString(CultureInfo.InvariantCulture),
        float number when float.IsFinite(number) => "f32:" + number.ToString("R", CultureInfo.InvariantCulture),
        double number when double.IsFinite(number) => "f64:" + number.ToString("R", CultureInfo.InvariantCulture),
        decimal number => "dec:" + number.ToString(CultureInfo.InvariantCulture),
        DateTime dateTime => "dt:" + ((int)dateTime.Kind).ToString(CultureInfo.InvariantCulture) + ":" + dateTime.Ticks.ToString(CultureInfo.InvariantCulture),
        DateTimeOffset dateTimeOffset => "dto:" + dateTimeOffset.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        Guid guid => "guid:" + guid.ToString("D"),
        IFormattable formattable => "obj:" + value.GetType().FullName + ":" + formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => "obj:" + value.GetType().FullName + ":" +
             (value.ToString() ?? string.Empty).Normalize(System.Text.NormalizationForm.FormC)
    };

    /// <summary>
    /// Surrounding whitespace and one leading '#' are removed. Null becomes empty, which then fails
    /// the six-hex-digit check with ArgumentException.
    /// </summary>
    private static (byte R, byte G, byte B) ParseRgb(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.StartsWith('#')) text = text[1..];
        if (text.Length != 6 || !text.All(Uri.IsHexDigit))
            throw new ArgumentException("颜色必须为 #RRGGBB。", nameof(value));
        return (
            byte.Parse(text.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(text.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(text.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Rounding half away from zero makes exact midpoints round upward for these non-negative
    /// channels.
    /// </summary>
    private static byte InterpolateByte(byte start, byte end, double position) =>
        (byte)Math.Round((start + (end - start) * position), MidpointRounding.AwayFromZero);

    private static double RequireFinite(double value, string parameterName)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(parameterName, "数值必须为有限值。");
        return value;
    }

    // Oklch 色彩空间运算。
    internal static double SrgbToLinear(byte value)
    {
        // The sRGB transfer function, which is linear below 0.04045 and a 2.4 power curve above
        // it, turns an encoded byte into linear light in 0..1.
        var channel = value / 255d;
        return channel <= 0.04045
            ? channel / 12.92
            : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Takes encoded sRGB bytes, linearises them, and applies the Oklab forward matrices with cube
    /// roots on the cone responses.
    /// </summary>
    internal static (double L, double A, double B) LinearSrgbToOklab(byte r, byte g, byte b)
    {
        var red = SrgbToLinear(r);
        var green = SrgbToLinear(g);
        var blue = SrgbToLinear(b);
        var long0 = Math.Cbrt(0.4122214708 * red + 0.5363325363 * green + 0.0514459929 * blue);
        var medium0 = Math.Cbrt(0.2119034982 * red + 0.6806995451 * green + 0.1073969566 * blue);
        var short0 = Math.Cbrt(0.0883024619 * red + 0.2817188376 * green + 0.6299787005 * blue);
        return (
            0.2104542553 * long0 + 0.793617785 * medium0 - 0.0040720468 * short0,
            1.9779984951 * long0 - 2.428592205 * medium0 + 0.4505937099 * short0,
            0.0259040371 * long0 + 0.7827717662 * medium0 - 0.808675766 * short0);
    }

    /// <summary>
    /// Re-encodes linear light with the inverse sRGB curve. Out-of-gamut results are clipped per
    /// channel to 0..1 before scaling to a byte.
    /// </summary>
    internal static byte LinearToSrgbByte(double value)
    {
        var channel = value <= 0.0031308
            ? 12.92 * value
            : 1.055 * Math.Pow(Math.Max(0, value), 1d / 2.4) - 0.055;
        return (byte)Math.Round(Math.Clamp(channel, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Cubes the Oklab cone responses, maps them back to linear RGB, and returns encoded, clipped
    /// sRGB bytes for direct hex formatting.
    /// </summary>
    internal static (byte R, byte G, byte B) OklabToLinearSrgb(double l, double a, double b)
    {
        var longCone = Math.Pow(l + 0.3963377774 * a + 0.2158037573 * b, 3);
        var mediumCone = Math.Pow(l - 0.1055613458 * a - 0.0638541728 * b, 3);
        var shortCone = Math.Pow(l - 0.0894841775 * a - 1.291485548 * b, 3);
        return (
            LinearToSrgbByte(4.0767416621 * longCone - 3.3077115913 * mediumCone + 0.2309699292 * shortCone),
            LinearToSrgbByte(-1.2684380046 * longCone + 2.6097574011 * mediumCone - 0.3413193965 * shortCone),
            LinearToSrgbByte(-0.0041960863 * longCone - 0.7034186147 * mediumCone + 1.707614701 * shortCone));
    }
}
