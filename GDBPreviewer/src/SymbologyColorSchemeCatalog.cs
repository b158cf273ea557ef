/*
 * Holds fixed colour palettes grouped by family and serves them by renderer type. For chooses the
 * list offered to a renderer. CurrentOrCustom returns the first listed palette whose expanded
 * colours equal the renderer's present colours. Apply writes a palette into the renderer's symbols
 * or colour lists. ColorsForPreview and ResampleBivariateColors build interpolated colour lists
 * for display. For each renderer type, Apply and Matches expand a palette with the same helper:
 * Sample for interpolated families, SampleDiscrete or Cycle for the others, and SampleMatrix for
 * grids. Colours are normalised with SymbolDefinition.NormalizeHex, and comparisons ignore case.
 */
namespace GdbSchemaParser;

/// <summary>
/// 符号化配色目录，按渲染器类型提供可选配色，并可识别、应用与预览配色。
/// </summary>
internal static class SymbologyColorSchemeCatalog
{
    /// <summary>
    /// Single-colour palettes are offered to graduated-symbol and proportional-symbol renderers.
    /// Apply only ever uses each palette's first colour.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Solid =
    [
        Scheme("pcs.solid.beacon-blue", "航标蓝", SymbologyColorSchemeFamily.Solid, "#2467C9"),
        Scheme("pcs.solid.jade", "青岫", SymbologyColorSchemeFamily.Solid, "#0F8A78"),
        Scheme("pcs.solid.amber", "暖砂", SymbologyColorSchemeFamily.Solid, "#D97706"),
        Scheme("pcs.solid.violet", "暮紫", SymbologyColorSchemeFamily.Solid, "#845FC5"),
        Scheme("pcs.solid.rose", "绯红", SymbologyColorSchemeFamily.Solid, "#C2415D")
    ];

    /// <summary>
    /// These entries all carry the Qualitative family, including the ordered runs further down. So
    /// they are never interpolated: they are cycled for unique values and dictionaries, and picked
    /// by nearest index through SampleDiscrete for graduated classes.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Qualitative =
    [
        Scheme("pcs.qual.beacon.8", "航标 8", SymbologyColorSchemeFamily.Qualitative,
            "#2467C9", "#D97706", "#0F8A78", "#A855B8", "#C2415D", "#4C8F2F", "#1889A6", "#6B7280"),
        Scheme("pcs.qual.beacon.12", "航标 12", SymbologyColorSchemeFamily.Qualitative,
            "#2467C9", "#D97706", "#0F8A78", "#A855B8", "#C2415D", "#4C8F2F", "#1889A6", "#6B7280",
            "#7C5BD6", "#B86A25", "#2F7F67", "#9A607D"),
        Scheme("pcs.qual.accent.4", "强调 4", SymbologyColorSchemeFamily.Qualitative,
            "#7FC97F", "#BEAED4", "#FDC086", "#FFFF99"),
        Scheme("pcs.qual.dark2.4", "深色 2（4 类）", SymbologyColorSchemeFamily.Qualitative,
            "#1B9E77", "#D95F02", "#7570B3", "#E7298A"),
        Scheme("pcs.qual.pastel1.4", "粉彩 1（4 类）", SymbologyColorSchemeFamily.Qualitative,
            "#FBB4AE", "#B3CDE3", "#CCEBC5", "#DECBE4"),
        Scheme("pcs.qual.pastel2.4", "粉彩 2（4 类）", SymbologyColorSchemeFamily.Qualitative,
            "#B3E2CD", "#FDCDAC", "#CBD5E8", "#F4CAE4"),
        Scheme("pcs.qual.paired.4", "配对 4", SymbologyColorSchemeFamily.Qualitative,
            "#A6CEE3", "#1F78B4", "#B2DF8A", "#33A02C"),
        Scheme("pcs.qual.set1.4", "集合 1（4 类）", SymbologyColorSchemeFamily.Qualitative,
            "#E41A1C", "#377EB8", "#4DAF4A", "#984EA3"),
        Scheme("pcs.qual.set2.4", "集合 2（4 类）", SymbologyColorSchemeFamily.Qualitative,
            "#66C2A5", "#FC8D62", "#8DA0CB", "#E78AC3"),
        Scheme("pcs.qual.set3.4", "集合 3（4 类）", SymbologyColorSchemeFamily.Qualitative,
            "#8DD3C7", "#FFFFB3", "#BEBADA", "#FB8072"),
        Scheme("pcs.discrete.ylorbr.4", "黄橙棕 4", SymbologyColorSchemeFamily.Qualitative,
            "#FFFFD4", "#FED98E", "#FE9929", "#CC4C02"),
        Scheme("pcs.discrete.spectral.4", "光谱 4", SymbologyColorSchemeFamily.Qualitative,
            "#D7191C", "#FDAE61", "#ABDDA4", "#2B83BA"),
        Scheme("pcs.discrete.spectral.5", "光谱 5", SymbologyColorSchemeFamily.Qualitative,
            "#D7191C", "#FDAE61", "#FFFFBF", "#ABDDA4", "#2B83BA"),
        Scheme("pcs.discrete.spectral.6", "光谱 6", SymbologyColorSchemeFamily.Qualitative,
            "#D53E4F", "#FC8D59", "#FEE08B", "#E6F598", "#99D594", "#3288BD"),
        Scheme("pcs.discrete.spectral.7", "光谱 7", SymbologyColorSchemeFamily.Qualitative,
            "#D53E4F", "#FC8D59", "#FEE08B", "#FFFFBF", "#E6F598", "#99D594", "#3288BD"),
        Scheme("pcs.discrete.spectral.8", "光谱 8", SymbologyColorSchemeFamily.Qualitative,
            "#D53E4F", "#F46D43", "#FDAE61", "#FEE08B", "#E6F598", "#ABDDA4", "#66C2A5", "#3288BD"),
        Scheme("pcs.discrete.spectral.9", "光谱 9", SymbologyColorSchemeFamily.Qualitative,
            "#D53E4F", "#F46D43", "#FDAE61", "#FEE08B", "#FFFFBF", "#E6F598", "#ABDDA4", "#66C2A5", "#3288BD"),
        Scheme("pcs.discrete.orangered.6", "橙红 6", SymbologyColorSchemeFamily.Qualitative,
            "#FEF0D9", "#FDD49E", "#FDBB84", "#FC8D59", "#E34A33", "#B30000"),
        Scheme("pcs.discrete.orangered.7", "橙红 7", SymbologyColorSchemeFamily.Qualitative,
            "#FEF0D9", "#FDD49E", "#FDBB84", "#FC8D59", "#EF6548", "#D7301F", "#990000"),
        Scheme("pcs.discrete.orangered.8", "橙红 8", SymbologyColorSchemeFamily.Qualitative,
            "#FFF7EC", "#FEE8C8", "#FDD49E", "#FDBB84", "#FC8D59", "#EF6548", "#D7301F", "#B30000"),
        Scheme("pcs.discrete.orangered.9", "橙红 9", SymbologyColorSchemeFamily.Qualitative,
            "#FFF7EC", "#FEE8C8", "#FDD49E", "#FDBB84", "#FC8D59", "#EF6548", "#D7301F", "#B30000", "#7F0000"),
        Scheme("pcs.discrete.orange.3", "橙色 3", SymbologyColorSchemeFamily.Qualitative,
            "#FEE6CE", "#FDAE6B", "#E6550D"),
        Scheme("pcs.discrete.orange.4", "橙色 4", SymbologyColorSchemeFamily.Qualitative,
            "#FEEDDE", "#FDBE85", "#FD8D3C", "#D94701"),
        Scheme("pcs.discrete.orange.5", "橙色 5", SymbologyColorSchemeFamily.Qualitative,
            "#FEEDDE", "#FDBE85", "#FD8D3C", "#E6550D", "#A63603"),
        Scheme("pcs.discrete.orange.6", "橙色 6", SymbologyColorSchemeFamily.Qualitative,
            "#FEEDDE", "#FDD0A2", "#FDAE6B", "#FD8D3C", "#E6550D", "#A63603"),
        Scheme("pcs.discrete.orange.7", "橙色 7", SymbologyColorSchemeFamily.Qualitative,
            "#FEEDDE", "#FDD0A2", "#FDAE6B", "#FD8D3C", "#F16913", "#D94801", "#8C2D04"),
        Scheme("pcs.discrete.red.3", "红色 3", SymbologyColorSchemeFamily.Qualitative,
            "#FEE0D2", "#FC9272", "#DE2D26"),
        Scheme("pcs.discrete.red.4", "红色 4", SymbologyColorSchemeFamily.Qualitative,
            "#FEE5D9", "#FCAE91", "#FB6A4A", "#CB181D"),
        Scheme("pcs.discrete.red.5", "红色 5", SymbologyColorSchemeFamily.Qualitative,
            "#FEE5D9", "#FCAE91", "#FB6A4A", "#DE2D26", "#A50F15"),
        Scheme("pcs.discrete.red.6", "红色 6", SymbologyColorSchemeFamily.Qualitative,
            "#FEE5D9", "#FCBBA1", "#FC9272", "#FB6A4A", "#DE2D26", "#A50F15"),
        Scheme("pcs.discrete.red.7", "红色 7", SymbologyColorSchemeFamily.Qualitative,
            "#FEE5D9", "#FCBBA1", "#FC9272", "#FB6A4A", "#EF3B2C", "#CB181D", "#99000D"),
        Scheme("pcs.discrete.red.8", "红色 8", SymbologyColorSchemeFamily.Qualitative,
            "#FFF5F0", "#FEE0D2", "#FCBBA1", "#FC9272", "#FB6A4A", "#EF3B2C", "#CB181D", "#99000D"),
        Scheme("pcs.discrete.red.9", "红色 9", SymbologyColorSchemeFamily.Qualitative,
            "#FFF5F0", "#FEE0D2", "#FCBBA1", "#FC9272", "#FB6A4A", "#EF3B2C", "#CB181D", "#A50F15", "#67000D"),
        Scheme("pcs.discrete.redblue.4", "红蓝 4", SymbologyColorSchemeFamily.Qualitative,
            "#CA0020", "#F4A582", "#92C5DE", "#0571B0"),
        Scheme("pcs.discrete.redblue.5", "红蓝 5", SymbologyColorSchemeFamily.Qualitative,
            "#CA0020", "#F4A582", "#F7F7F7", "#92C5DE", "#0571B0"),
        Scheme("pcs.discrete.redblue.6", "红蓝 6", SymbologyColorSchemeFamily.Qualitative,
            "#B2182B", "#EF8A62", "#FDDBC7", "#D1E5F0", "#67A9CF", "#2166AC"),
        Scheme("pcs.discrete.redblue.7", "红蓝 7", SymbologyColorSchemeFamily.Qualitative,
            "#B2182B", "#EF8A62", "#FDDBC7", "#F7F7F7", "#D1E5F0", "#67A9CF", "#2166AC"),
        Scheme("pcs.discrete.redblue.8", "红蓝 8", SymbologyColorSchemeFamily.Qualitative,
            "#B2182B", "#D6604D", "#F4A582", "#FDDBC7", "#D1E5F0", "#92C5DE", "#4393C3", "#2166AC"),
        Scheme("pcs.discrete.redblue.9", "红蓝 9", SymbologyColorSchemeFamily.Qualitative,
            "#B2182B", "#D6604D", "#F4A582", "#FDDBC7", "#F7F7F7", "#D1E5F0", "#92C5DE", "#4393C3", "#2166AC")
    ];

    /// <summary>
    /// Sequential, Diverging and Continuous palettes count as continuous in IsContinuous. Renderers
    /// therefore receive colours interpolated along the list by Sample, not the listed colours
    /// themselves.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Sequential =
    [
        Scheme("pcs.seq.sea.7", "海岚", SymbologyColorSchemeFamily.Sequential,
            "#F4F8FF", "#D9E8FF", "#ADCFFF", "#75AEF6", "#3E88DD", "#1F62B5", "#123B78"),
        Scheme("pcs.seq.jade.7", "青岫", SymbologyColorSchemeFamily.Sequential,
            "#F2FBF8", "#D3F3E8", "#A2E3D1", "#64CBB5", "#2EAA91", "#137A69", "#0B4B43"),
        Scheme("pcs.seq.amber.7", "暖砂", SymbologyColorSchemeFamily.Sequential,
            "#FFF8EE", "#FCE5C5", "#F8C98E", "#EF9F4B", "#D9791F", "#AD5412", "#71340A"),
        Scheme("pcs.seq.violet.7", "暮紫", SymbologyColorSchemeFamily.Sequential,
            "#FBF7FF", "#EADCF8", "#D1B9ED", "#AD8ADD", "#845FC5", "#603D9C", "#3D2767"),
        Scheme("pcs.seq.graphite.7", "墨阶", SymbologyColorSchemeFamily.Sequential,
            "#F7F8FA", "#E5E7EB", "#C9CDD3", "#9CA3AF", "#6B7280", "#414957", "#202733"),
        Scheme("pcs.seq.bright-orange", "亮橙色", SymbologyColorSchemeFamily.Sequential,
            "#FBEFD6", "#FDE6C5", "#FCD8AD", "#FECB94", "#FBBE7E", "#FBB266", "#F8A54D", "#F59729",
            "#F28E15"),
        Scheme("pcs.seq.bright-magenta", "亮紫红色", SymbologyColorSchemeFamily.Sequential,
            "#FED7E7", "#FEC8DC", "#FAB3CC", "#F69DBC", "#F188AD", "#EB739F", "#E45A90", "#DD3E81", "#D71577"),
        Scheme("pcs.seq.bright-violet", "亮紫色", SymbologyColorSchemeFamily.Sequential,
            "#FFD7FE", "#FDC8FA", "#FCB4F4", "#F9A0EE", "#F48BE7", "#EF76E2", "#E95DDB", "#E340D5", "#DE1DD0"),
        Scheme("pcs.seq.bright-red", "亮红色", SymbologyColorSchemeFamily.Sequential,
            "#FED7D6", "#FDC8C1", "#FEB4A6", "#FD9E89", "#FA8A70", "#F77557", "#F15D3B", "#EB3F24", "#E52015"),
        Scheme("pcs.seq.bright-green", "亮绿色", SymbologyColorSchemeFamily.Sequential,
            "#CFFCD6", "#C0FBC7", "#A9F5B1", "#90F09B", "#77EA86", "#58E570", "#26DF58", "#0BD93C",
            "#02D429"),
        Scheme("pcs.seq.warm-shadow", "暖黄色阴影", SymbologyColorSchemeFamily.Sequential,
            "#988C76", "#A79E85", "#B7AF96", "#C5BFA6", "#D5D0B8", "#E4E1CA", "#F3F3DF", "#FFFFED"),
        Scheme("pcs.seq.turquoise-green", "松石绿", SymbologyColorSchemeFamily.Sequential,
            "#491E70", "#3E4989", "#2E6F8F", "#228E8E", "#27AE81", "#62CB61", "#BDDF27", "#FEE825"),
        Scheme("pcs.seq.green-blue", "绿色到蓝色", SymbologyColorSchemeFamily.Sequential,
            "#02D430", "#11DA5C", "#14E293", "#1CEBC6", "#11F1F4", "#44C3F3", "#5D91EF", "#5B59EB",
            "#502CE7"),
        Scheme("pcs.seq.orangered.continuous", "橙红（连续）", SymbologyColorSchemeFamily.Sequential,
            "#FFF5E8", "#FEEACC", "#FDD5A0", "#FDB982", "#FB8B57", "#ED6245", "#D1281A", "#A80000",
            "#800000"),
        Scheme("pcs.seq.red.continuous", "红色（连续）", SymbologyColorSchemeFamily.Sequential,
            "#FFECE3", "#FDC9B4", "#FC9A7C", "#FB6F4F", "#EF3E2D", "#C6171C", "#940B13", "#67000D")
    ];

    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Diverging =
    [
        Scheme("pcs.div.blue-orange.7", "寒暖", SymbologyColorSchemeFamily.Diverging,
            "#275D9F", "#5A91CA", "#A3C4E3", "#F3F1EC", "#F2B779", "#DC7A32", "#9B3E10"),
        Scheme("pcs.div.teal-magenta.7", "潮花", SymbologyColorSchemeFamily.Diverging,
            "#0B6F69", "#4F9F95", "#A9CDC5", "#F1F0ED", "#D8A2BF", "#B75A91", "#7D285F"),
        Scheme("pcs.div.purple-green.7", "林雾", SymbologyColorSchemeFamily.Diverging,
            "#5B3C88", "#8C73AA", "#C5B5D4", "#F1F0EC", "#B8CFAD", "#74A66B", "#397340"),
        Scheme("pcs.div.cold-warm.diffuse", "冷色过渡到暖色扩散", SymbologyColorSchemeFamily.Diverging,
            "#FFFFFF", "#829DC4", "#AFBFC8", "#DAE3CB", "#FAF6C3", "#F9C496", "#F29168", "#E4553C"),
        Scheme("pcs.div.red-green.bright", "红色到绿色扩散·明亮", SymbologyColorSchemeFamily.Diverging,
            "#CB2E20", "#D9613D", "#EA996C", "#F5CE9D", "#F8FECB", "#CAE8A5", "#97CF7D", "#5DB552",
            "#26A331"),
        Scheme("pcs.div.red-green.deep", "红色到绿色扩散·深色", SymbologyColorSchemeFamily.Diverging,
            "#78180D", "#8B4720", "#A4773D", "#BBA85F", "#CDD57C", "#9DB562", "#679244", "#326F2A",
            "#105717"),
        Scheme("pcs.div.red-blue.bright", "红色到蓝色扩散·明亮", SymbologyColorSchemeFamily.Diverging,
            "#D25F4D", "#DD7F65", "#EAAB86", "#F4D7AA", "#F9FECC", "#D7DAD1", "#B0B3D4", "#828DD5",
            "#5D74D6"),
        Scheme("pcs.div.red-blue.deep", "红色到蓝色扩散·深色", SymbologyColorSchemeFamily.Diverging,
            "#82190E", "#944320", "#AB773D", "#BFA85F", "#CDD57C", "#A6AE7D", "#7B877B", "#465F77",
            "#1F4674"),
        Scheme("pcs.div.redblue.continuous", "红蓝（连续）", SymbologyColorSchemeFamily.Diverging,
            "#A51329", "#E0775E", "#FBCEB6", "#F2F5F6", "#B2D5E7", "#4594C4", "#144D8A")
    ];

    /// <summary>
    /// These entries are stored under the Continuous family. They are treated exactly like
    /// Sequential and Diverging entries whenever colours are sampled.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Continuous =
    [
        Scheme("pcs.cont.spectrum", "亮色全光谱", SymbologyColorSchemeFamily.Continuous,
            "#FF2B18", "#FE7D16", "#FDCA1F", "#E7FD4C", "#B6FEA1", "#5EFCE6", "#57C4FE", "#6A6DFD",
            "#5C1CFD"),
        Scheme("pcs.cont.system-order", "体系顺序", SymbologyColorSchemeFamily.Continuous,
            "#013DEA", "#1D7498", "#47A427", "#A7BF19", "#F5C925", "#F89C1C", "#F15F19", "#FF739A",
            "#FE92FB"),
        Scheme("pcs.cont.condition-number", "条件数", SymbologyColorSchemeFamily.Continuous,
            "#1D891C", "#6CAF0E", "#B0D721", "#EDFC2A", "#FBD717", "#FFA916", "#FF721A", "#FE3C19"),
        Scheme("pcs.cont.red-green.transition", "红色过渡到绿色", SymbologyColorSchemeFamily.Continuous,
            "#FA2D17", "#FC681A", "#FA9E0F", "#F5CD1E", "#EAF728", "#BFF826", "#88F821", "#2DF61E",
            "#00F51A"),
        Scheme("pcs.cont.blue-purple-orange", "翠玉绿", SymbologyColorSchemeFamily.Continuous,
            "#17078B", "#44039F", "#7B02A9", "#AA2395", "#CC4879", "#E66C5D", "#FA9840", "#FECD26",
            "#F3F526")
    ];

    /// <summary>
    /// Each grid lists nine colours in row-major order, with row r and column c at index r × 3 + c.
    /// SampleMatrix reads them that way when it stretches the grid to a renderer's breaks.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Bivariate =
    [
        Matrix("pcs.bi.tide.3", "潮汐 3×3",
            "#F2F1EC", "#E8D2A9", "#D7A568", "#AFCDD5", "#A9ACA7", "#AA8A79", "#5B9CAD", "#667F92",
            "#755E7D"),
        Matrix("pcs.bi.grove.3", "林涧 3×3",
            "#F2F2EF", "#D8C9E5", "#B399CF", "#B9D9CD", "#A8B9BE", "#9A8BAF", "#66B29A", "#668D91",
            "#6D668B")
    ];

    /// <summary>
    /// Chart palettes are only offered to chart renderers. Apply repeats them in order until every
    /// chart field has a colour.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Charts =
    [
        Scheme("pcs.chart.starmap.12.light", "星图 12·浅色", SymbologyColorSchemeFamily.Chart,
            "#2F6BFF", "#E07A1F", "#12A594", "#A65AD1", "#D44F70", "#7EA12D", "#1995C6", "#B65D3A",
            "#6D73D8", "#C59A18", "#4F8B62", "#8A657F"),
        Scheme("pcs.chart.starmap.12.dark", "星图 12·深色", SymbologyColorSchemeFamily.Chart,
            "#6EA0FF", "#FFAA5C", "#42D0BC", "#CF8CF0", "#F47F9A", "#ACCA62", "#57C5EE", "#E88C68",
            "#9FA6FF", "#E4BE55", "#7FBA92", "#BA91AE")
    ];

    /// <summary>
    /// Static field initialisers run in text order, so this field must stay below the lists it
    /// concatenates. The concatenation order is also the search order in CurrentOrCustom. When two
    /// palettes expand to the same colours, the qualitative one found first wins.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> Thematic =
        Qualitative.Concat(Sequential).Concat(Diverging).Concat(Continuous).ToArray();

    /// <summary>
    /// Grid palettes come first here, so a bivariate renderer is checked against them before the
    /// one-dimensional palettes.
    /// </summary>
    private static readonly IReadOnlyList<SymbologyColorSchemeDefinition> BivariateThematic =
        Bivariate.Concat(Thematic).ToArray();

    /// <summary>
    /// Returns a shared static list, and callers only read it. Single-symbol renderers and unknown
    /// renderer types get an empty list, which leaves CurrentOrCustom with nothing to match.
    /// </summary>
    internal static IReadOnlyList<SymbologyColorSchemeDefinition> For(PrestyleRendererDefinition renderer) =>
        renderer switch
        {
            SingleSymbolRendererDefinition => [],
            UniqueValueRendererDefinition => Thematic,
            GraduatedColorRendererDefinition => Thematic,
            BivariateColorRendererDefinition => BivariateThematic,
            UnclassedColorRendererDefinition => Thematic,
            GraduatedSymbolRendererDefinition => Solid,
            ProportionalSymbolRendererDefinition => Solid,
            ChartRendererDefinition => Charts,
            DictionaryRendererDefinition => Qualitative,
            _ => []
        };

    /// <summary>
    /// Returns the first palette from For whose colours Matches finds in the renderer. If none
    /// matches, it wraps the renderer's present colours in a palette with id "custom" and the
    /// Custom family. Apply ignores that family, so reapplying the returned value changes nothing.
    /// </summary>
    internal static SymbologyColorSchemeDefinition CurrentOrCustom(PrestyleRendererDefinition renderer)
    {
        var schemes = For(renderer);
        foreach (var candidate in schemes)
        {
            if (Matches(renderer, candidate))
            {
                return candidate;
            }
        }

        // An empty renderer yields one fixed fallback colour, so the custom palette always has at
        // least one entry.
        var colors = CurrentColors(renderer);
        return new SymbologyColorSchemeDefinition(
            "custom",
            "自定义",
            SymbologyColorSchemeFamily.Custom,
            colors.Count == 0 ? ["#9AA4AE"] : colors);
    }

    /// <summary>
    /// Writes a palette's colours into the renderer in place. A Custom palette or one with no
    /// colours is skipped. That guard also keeps the Colors[0] reads and the modulo arithmetic
    /// below away from an empty list. Renderer types not listed in the switch are left unchanged.
    /// </summary>
    internal static void Apply(PrestyleRendererDefinition renderer, SymbologyColorSchemeDefinition scheme)
    {
        if (scheme.Family == SymbologyColorSchemeFamily.Custom || scheme.Colors.Count == 0)
        {
            return;
        }

        switch (renderer)
        {
            case SingleSymbolRendererDefinition single:
                SetPrimaryColor(single.Symbol, scheme.Colors[0]);
                break;
            case UniqueValueRendererDefinition unique:
                // Unique values keep their item order. A continuous palette is spread evenly
                // across the items, and any other palette repeats, so 5 items with 4 colours get
                // colours 0, 1, 2, 3, 0.
                ApplyByFamily(unique.Items.Select(item => item.Symbol), scheme, false);
                if (unique.OtherSymbol is not null)
                {
                    // The catch-all symbol always gets the fixed fallback colour, whichever
                    // palette is chosen.
                    SetPrimaryColor(unique.OtherSymbol, "#9AA4AE");
                }

                break;
            case GraduatedColorRendererDefinition graduated:
                // Passing true selects SampleDiscrete for non-continuous palettes. For example, 4
                // classes over a 9-colour list take colours 0, 3, 5 and 8, so the light-to-dark
                // order survives instead of wrapping round.
                ApplyByFamily(graduated.Classes.Select(item => item.Symbol), scheme, true);
                break;
            case BivariateColorRendererDefinition bivariate:
                ApplyBivariate(bivariate, scheme);
                break;
            case UnclassedColorRendererDefinition unclassed:
                // Replaces the whole colour list with the palette's colours. The list length
                // follows the palette, not the previous list.
                unclassed.Colors = scheme.Colors.Select(SymbolDefinition.NormalizeHex).ToList();
                break;
            case GraduatedSymbolRendererDefinition sized:
                // Every size class gets the first palette colour, because the list given to
                // ApplyCycled holds only that colour.
                ApplyCycled(sized.Classes.Select(item => item.Symbol), [scheme.Colors[0]]);
                break;
            case ProportionalSymbolRendererDefinition proportional:
                SetPrimaryColor(proportional.BaseSymbol, scheme.Colors[0]);
                break;
            case ChartRendererDefinition chart:
                // Produces exactly one colour per chart field, repeating the palette when there
                // are more fields than colours.
                chart.Colors = Cycle(scheme.Colors, chart.Fields.Count).ToList();
                break;
            case DictionaryRendererDefinition dictionary:
                // Rules take palette colours in order and wrap round with the modulo in
                // ApplyCycled.
                ApplyCycled(dictionary.Rules.Select(rule => rule.Symbol), scheme.Colors);
                if (dictionary.DefaultSymbol is not null)
                {
                    // As with unique values, the default symbol gets the fixed fallback colour.
                    SetPrimaryColor(dictionary.DefaultSymbol, "#9AA4AE");
                }

                break;
        }
    }

    /// <summary>
    /// Gives the colours to show for a palette, sized to the renderer's present class count.
    /// Continuous families are resampled to that count clamped to 2–12. For example, 0 classes
    /// gives 2 swatches, 5 gives 5, and 20 gives 12. Other families return their stored colours
    /// unchanged.
    /// </summary>
    internal static IReadOnlyList<string> ColorsForPreview(
        PrestyleRendererDefinition renderer,
        SymbologyColorSchemeDefinition scheme)
    {
        var current = CurrentColors(renderer);
        var desiredCount = Math.Max(1, current.Count);
        return scheme.Family switch
        {
            SymbologyColorSchemeFamily.Sequential
                or SymbologyColorSchemeFamily.Diverging
                or SymbologyColorSchemeFamily.Continuous => Sample(scheme.Colors, Math.Clamp(desiredCount, 2, 12)),
            _ => scheme.Colors
        };
    }

    /// <summary>
    /// Expands the palette the same way Apply would for this renderer type. It is true only when
    /// the count and every normalised colour agree, with case ignored. A renderer with no colours
    /// never matches.
    /// </summary>
    private static bool Matches(PrestyleRendererDefinition renderer, SymbologyColorSchemeDefinition scheme)
    {
        var current = CurrentColors(renderer);
        if (current.Count == 0)
        {
            return false;
        }

        // For a bivariate renderer, the expected length comes from the breaks, (XBreaks + 1) ×
        // (YBreaks + 1). The present length comes from Symbols. If those counts differ, the count
        // check below rejects the palette.
        var expected = renderer switch
        {
            UniqueValueRendererDefinition unique => IsContinuous(scheme)
                ? Sample(scheme.Colors, current.Count)
                : Cycle(scheme.Colors, current.Count),
            GraduatedColorRendererDefinition => IsContinuous(scheme) ? Sample(scheme.Colors, current.Count) : SampleDiscrete(scheme.Colors, current.Count),
            BivariateColorRendererDefinition bivariate => scheme.Family == SymbologyColorSchemeFamily.Bivariate
                ? SampleMatrix(scheme, bivariate.XBreaks.Count + 1, bivariate.YBreaks.Count + 1)
                : IsContinuous(scheme) ? Sample(scheme.Colors, current.Count) : Cycle(scheme.Colors, current.Count),
            UnclassedColorRendererDefinition => scheme.Colors,
            ChartRendererDefinition => Cycle(scheme.Colors, current.Count),
            DictionaryRendererDefinition => Cycle(scheme.Colors, current.Count),
            _ => Enumerable.Repeat(scheme.Colors[0], current.Count).ToArray()
        };
        return current.Count == expected.Count
               && current.Zip(expected).All(pair =>
                   string.Equals(SymbolDefinition.NormalizeHex(pair.First), SymbolDefinition.NormalizeHex(pair.Second), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads one colour per symbol in the order Apply writes them. Unclassed and chart renderers
    /// expose their colour lists directly. Unknown types give an empty list, which makes Matches
    /// false and makes CurrentOrCustom use the fallback colour.
    /// </summary>
    private static IReadOnlyList<string> CurrentColors(PrestyleRendererDefinition renderer) =>
        renderer switch
        {
            SingleSymbolRendererDefinition single => [PrimaryColor(single.Symbol)],
            UniqueValueRendererDefinition unique => unique.Items.Select(item => PrimaryColor(item.Symbol)).ToArray(),
            GraduatedColorRendererDefinition graduated => graduated.Classes.Select(item => PrimaryColor(item.Symbol)).ToArray(),
            BivariateColorRendererDefinition bivariate => bivariate.Symbols.Select(PrimaryColor).ToArray(),
            UnclassedColorRendererDefinition unclassed => unclassed.Colors,
            GraduatedSymbolRendererDefinition sized => sized.Classes.Select(item => PrimaryColor(item.Symbol)).ToArray(),
            ProportionalSymbolRendererDefinition proportional => [PrimaryColor(proportional.BaseSymbol)],
            ChartRendererDefinition chart => chart.Colors,
            DictionaryRendererDefinition dictionary => dictionary.Rules.Select(rule => PrimaryColor(rule.Symbol)).ToArray(),
            _ => []
        };

    /// <summary>
    /// Assigns colours round-robin with index modulo colours.Count. The colour list must not be
    /// empty. Apply's guard and the single-colour lists it passes both ensure that.
    /// </summary>
    private static void ApplyCycled(IEnumerable<SymbolDefinition> symbols, IReadOnlyList<string> colors)
    {
        var index = 0;
        foreach (var symbol in symbols)
        {
            SetPrimaryColor(symbol, colors[index++ % colors.Count]);
        }
    }

    private static void ApplySampled(IEnumerable<SymbolDefinition> symbols, IReadOnlyList<string> colors)
    {
        var symbolList = symbols.ToArray();
        var sampled = Sample(colors, symbolList.Length);
        for (var index = 0; index < symbolList.Length; index++)
        {
            SetPrimaryColor(symbolList[index], sampled[index]);
        }
    }

    private static void ApplyByFamily(
        IEnumerable<SymbolDefinition> symbols,
        SymbologyColorSchemeDefinition scheme,
        bool preserveOrder)
    {
        // The symbols are materialised once so the colour count and the write loop see the same
        // sequence.
        var symbolList = symbols.ToArray();
        // Continuous palettes are interpolated. Otherwise preserveOrder selects nearest-index
        // sampling, which can repeat colours but never wraps, over cycling, which wraps. The
        // result always has exactly one colour per symbol.
        var colors = IsContinuous(scheme)
            ? Sample(scheme.Colors, symbolList.Length)
            : preserveOrder ? SampleDiscrete(scheme.Colors, symbolList.Length) : Cycle(scheme.Colors, symbolList.Length);
        for (var index = 0; index < symbolList.Length; index++)
        {
            SetPrimaryColor(symbolList[index], colors[index]);
        }
    }

    /// <summary>
    /// The target grid size comes from the breaks. For example, 2 X breaks and 1 Y break give 3
    /// columns × 2 rows = 6 colours. Non-grid palettes are interpolated or cycled to that length.
    /// </summary>
    private static void ApplyBivariate(BivariateColorRendererDefinition renderer, SymbologyColorSchemeDefinition scheme)
    {
        var count = (renderer.XBreaks.Count + 1) * (renderer.YBreaks.Count + 1);
        var colors = scheme.Family == SymbologyColorSchemeFamily.Bivariate
            ? SampleMatrix(scheme, renderer.XBreaks.Count + 1, renderer.YBreaks.Count + 1)
            : IsContinuous(scheme) ? Sample(scheme.Colors, count) : Cycle(scheme.Colors, count);
        // Writes only as many entries as both lists hold, so a symbol list shorter or longer than
        // the grid never causes an out-of-range index.
        for (var index = 0; index < Math.Min(renderer.Symbols.Count, colors.Count); index++)
        {
            SetPrimaryColor(renderer.Symbols[index], colors[index]);
        }
    }

    /// <summary>
    /// Stretches the renderer's present colour grid to a new size by bilinear interpolation. It
    /// returns columns × rows colours in row-major order. If the symbol list is too short to fill
    /// the source grid, every cell gets the fixed fallback colour instead.
    /// </summary>
    internal static IReadOnlyList<string> ResampleBivariateColors(
        BivariateColorRendererDefinition source,
        int columns,
        int rows)
    {
        var sourceColumns = source.XBreaks.Count + 1;
        var sourceRows = source.YBreaks.Count + 1;
        if (sourceColumns < 1 || sourceRows < 1 || source.Symbols.Count < sourceColumns * sourceRows)
        {
            return Enumerable.Repeat("#9AA4AE", Math.Max(0, columns * rows)).ToArray();
        }

        // Extra symbols beyond the grid are ignored. Cell (r, c) sits at r × sourceColumns + c.
        var matrix = source.Symbols.Take(sourceColumns * sourceRows).Select(PrimaryColor).ToArray();
        var result = new List<string>(columns * rows);
        for (var row = 0; row < rows; row++)
        {
            // Maps target row to a fractional source row so the first and last rows land exactly
            // on the source edges. For example, 5 target rows over 3 source rows give 0, 0.5, 1,
            // 1.5 and 2. A single target row takes source row 0.
            var sourceRow = rows == 1 ? 0 : row * (sourceRows - 1d) / (rows - 1d);
            var lowerRow = (int)Math.Floor(sourceRow);
            // Clamping the upper neighbour keeps the last row in range. There the fraction is 0,
            // so only the lower row contributes.
            var upperRow = Math.Min(sourceRows - 1, lowerRow + 1);
            var rowFraction = sourceRow - lowerRow;
            for (var column = 0; column < columns; column++)
            {
                var sourceColumn = columns == 1 ? 0 : column * (sourceColumns - 1d) / (columns - 1d);
                var lowerColumn = (int)Math.Floor(sourceColumn);
                var upperColumn = Math.Min(sourceColumns - 1, lowerColumn + 1);
                var columnFraction = sourceColumn - lowerColumn;
                var topLeft = matrix[lowerRow * sourceColumns + lowerColumn];
                var topRight = matrix[lowerRow * sourceColumns + upperColumn];
                var bottomLeft = matrix[upperRow * sourceColumns + lowerColumn];
                var bottomRight = matrix[upperRow * sourceColumns + upperColumn];
                // Blends horizontally along the upper and lower source rows, then blends those two
                // results vertically.
                var top = PrestyleClassification.InterpolateOklchColor(topLeft, topRight, columnFraction);
                var bottom = PrestyleClassification.InterpolateOklchColor(bottomLeft, bottomRight, columnFraction);
                result.Add(PrestyleClassification.InterpolateOklchColor(top, bottom, rowFraction));
            }
        }

        return result;
    }

    /// <summary>
    /// Does the same bilinear stretch as ResampleBivariateColors, but reads a square palette of
    /// side MatrixSize. If the side is under 2 or the colour count is not side × side, it cycles
    /// the flat list instead.
    /// </summary>
    private static IReadOnlyList<string> SampleMatrix(
        SymbologyColorSchemeDefinition scheme,
        int columns,
        int rows)
    {
        var size = scheme.MatrixSize;
        if (size < 2 || scheme.Colors.Count != size * size)
        {
            return Cycle(scheme.Colors, columns * rows);
        }

        var result = new List<string>(columns * rows);
        for (var row = 0; row < rows; row++)
        {
            // For example, a 2×2 target over a 3×3 palette maps rows and columns to 0 and 2, so it
            // takes exactly the four corner colours with fraction 0.
            var sourceRow = rows == 1 ? 0 : row * (size - 1d) / (rows - 1d);
            var lowerRow = (int)Math.Floor(sourceRow);
            var upperRow = Math.Min(size - 1, lowerRow + 1);
            var rowFraction = sourceRow - lowerRow;
            for (var column = 0; column < columns; column++)
            {
                var sourceColumn = columns == 1 ? 0 : column * (size - 1d) / (columns - 1d);
                var lowerColumn = (int)Math.Floor(sourceColumn);
                var upperColumn = Math.Min(size - 1, lowerColumn + 1);
                var columnFraction = sourceColumn - lowerColumn;
                var top = PrestyleClassification.InterpolateOklchColor(
                    scheme.Colors[lowerRow * size + lowerColumn],
                    scheme.Colors[lowerRow * size + upperColumn],
                    columnFraction);
                var bottom = PrestyleClassification.InterpolateOklchColor(
                    scheme.Colors[upperRow * size + lowerColumn],
                    scheme.Colors[upperRow * size + upperColumn],
                    columnFraction);
                result.Add(PrestyleClassification.InterpolateOklchColor(top, bottom, rowFraction));
            }
        }

        return result;
    }

    /// <summary>
    /// Spreads count samples evenly from the first colour to the last, and blends neighbours with
    /// PrestyleClassification.InterpolateColor. For example, count 3 over 8 colours gives positions
    /// 0, 3.5 and 7. The middle sample is the half-way blend of colours 3 and 4. A non-positive
    /// count gives an empty list, and count 1 gives only the first colour.
    /// </summary>
    private static IReadOnlyList<string> Sample(IReadOnlyList<string> colors, int count)
    {
        if (count <= 0)
        {
            return [];
        }

        if (count == 1)
        {
            return [SymbolDefinition.NormalizeHex(colors[0])];
        }

        var result = new string[count];
        for (var index = 0; index < count; index++)
        {
            var position = index * (colors.Count - 1d) / (count - 1d);
            var lower = (int)Math.Floor(position);
            // At the final sample the position equals the last index, so the clamp keeps upper in
            // range and the fraction is 0.
            var upper = Math.Min(colors.Count - 1, lower + 1);
            result[index] = PrestyleClassification.InterpolateColor(colors[lower], colors[upper], position - lower);
        }

        return result;
    }

    /// <summary>
    /// Picks existing colours instead of blending. Each index maps to the nearest palette position,
    /// rounding halves upward. For example, 6 classes over 4 colours give positions 0, 0.6, 1.2,
    /// 1.8, 2.4 and 3, which become colours 0, 1, 1, 2, 2 and 3. The ends always stay on the first
    /// and last colour.
    /// </summary>
    private static IReadOnlyList<string> SampleDiscrete(IReadOnlyList<string> colors, int count)
    {
        if (count <= 0)
        {
            return [];
        }

        if (count == 1)
        {
            return [SymbolDefinition.NormalizeHex(colors[0])];
        }

        return Enumerable.Range(0, count)
            .Select(index =>
            {
                var position = (int)Math.Round(index * (colors.Count - 1d) / (count - 1d), MidpointRounding.AwayFromZero);
                return SymbolDefinition.NormalizeHex(colors[Math.Clamp(position, 0, colors.Count - 1)]);
            })
            .ToArray();
    }

    /// <summary>
    /// This decides the whole family switch used by ApplyByFamily, Matches and ApplyBivariate.
    /// Qualitative, Solid, Chart, Bivariate and Custom palettes all fall outside it.
    /// </summary>
    private static bool IsContinuous(SymbologyColorSchemeDefinition scheme) =>
        scheme.Family is SymbologyColorSchemeFamily.Sequential
            or SymbologyColorSchemeFamily.Diverging
            or SymbologyColorSchemeFamily.Continuous;

    /// <summary>
    /// Repeats the palette in order to exactly count entries, normalising each one. A negative
    /// count gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Cycle(IReadOnlyList<string> colors, int count)
    {
        return Enumerable.Range(0, Math.Max(0, count))
            .Select(index => SymbolDefinition.NormalizeHex(colors[index % colors.Count]))
            .ToArray();
    }

    private static string PrimaryColor(SymbolDefinition symbol) => symbol.PrimaryColor();

    /// <summary>
    /// Every colour written to a symbol goes through this normalisation, which keeps later
    /// case-insensitive comparisons in Matches consistent.
    /// </summary>
    private static void SetPrimaryColor(SymbolDefinition symbol, string value) =>
        symbol.ApplyPrimaryColor(SymbolDefinition.NormalizeHex(value));

    /// <summary>
    /// Normalises the colours once when the palette is built, so the stored lists are already in
    /// the form Apply writes.
    /// </summary>
    private static SymbologyColorSchemeDefinition Scheme(
        string id,
        string name,
        SymbologyColorSchemeFamily family,
        params string[] colors) => new(
        id,
        name,
        family,
        colors.Select(SymbolDefinition.NormalizeHex).ToArray());

    /// <summary>
    /// Builds a Bivariate palette. The trailing 3 is the grid side that SampleMatrix checks, so
    /// each call must pass nine colours or that method falls back to cycling.
    /// </summary>
    private static SymbologyColorSchemeDefinition Matrix(string id, string name, params string[] colors) => new(
        id,
        name,
        SymbologyColorSchemeFamily.Bivariate,
        colors.Select(SymbolDefinition.NormalizeHex).ToArray(),
        3);
}
