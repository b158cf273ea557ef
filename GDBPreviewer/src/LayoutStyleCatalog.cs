/*
 * Holds two fixed, ordered lists of layout style options, one for scale bars and one for north
 * arrows, plus sets of their ids for quick membership checks. The id sets are built once from the
 * lists when the class is first used, so they always hold exactly the listed ids. Each option is
 * an immutable record whose GalleryGlyph shows the preview text only when the option carries no
 * north arrow style id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GdbSchemaParser;

/// <summary>
/// 布局比例尺与指北针样式选项目录。
/// </summary>
internal static class LayoutStyleCatalog
{
    /// <summary>
    /// This value equals the id of the SolidBasic entry in NorthArrows, so it is always found in
    /// NorthArrowIds.
    /// </summary>
    internal const string DefaultNorthArrowId = "SolidBasic";
    /// <summary>
    /// Scale bar entries omit NorthArrowStyleId, so their GalleryGlyph is always their
    /// PreviewGlyph. DualBand's preview holds a newline and so spans two lines. Group splits the
    /// entries into three groups.
    /// </summary>
    internal static IReadOnlyList<LayoutStyleOption> ScaleBars { get; } = new[]
    {
        new LayoutStyleOption("Alternating", "交替分段", "▰▱▰▱", "条带"),
        new LayoutStyleOption("AlternatingReverse", "反向分段", "▱▰▱▰", "条带"),
        new LayoutStyleOption("DualBand", "双层交替", "▰▱\n▱▰", "条带"),
        new LayoutStyleOption("HollowBlocks", "空心分段", "▣□▣□", "条带"),
        new LayoutStyleOption("SolidBlocks", "实心分段", "■■■■", "条带"),
        new LayoutStyleOption("CenterBlocks", "悬浮分段", " ▪ ▫ ▪ ", "条带"),
        new LayoutStyleOption("SingleLineTicks", "单线刻度", "┬─┬─┬", "刻度"),
        new LayoutStyleOption("DoubleLineTicks", "双线刻度", "╫═╫═╫", "刻度"),
        new LayoutStyleOption("SteppedLine", "阶梯刻度", "└┐└┐", "刻度"),
        new LayoutStyleOption("Railroad", "轨道刻度", "╞╪╪╡", "刻度"),
        new LayoutStyleOption("Bracket", "括号刻度", "└────┘", "刻度"),
        new LayoutStyleOption("EndCaps", "端点刻度", "├────┤", "刻度"),
        new LayoutStyleOption("MetricCompact", "紧凑标尺", "0│1│2", "简约"),
        new LayoutStyleOption("RatioRail", "比例轨线", "•━•━•", "简约"),
        new LayoutStyleOption("MinimalHairline", "细线标尺", "╷───╷", "简约"),
        new LayoutStyleOption("SplitZero", "零点细分", "╫┆───", "简约"),
        new LayoutStyleOption("OffsetTicks", "错位刻度", "┬─┴─┬", "简约"),
        new LayoutStyleOption("Ladder", "梯级标尺", "╞═╪═╡", "简约")
    };

    /// <summary>
    /// Every north arrow passes its own Id as NorthArrowStyleId, so GalleryGlyph is empty for all
    /// of them. PreviewGlyph repeats across entries (several share ▲ or △), so only Id tells them
    /// apart.
    /// </summary>
    internal static IReadOnlyList<LayoutStyleOption> NorthArrows { get; } = new[]
    {
        new LayoutStyleOption("Classic", "基础指北针", "↑", "箭头", "Classic"),
        new LayoutStyleOption("Simple", "线框指北针", "△", "箭头", "Simple"),
        new LayoutStyleOption("Triangle", "实心指北针", "▲", "箭头", "Triangle"),
        new LayoutStyleOption("SolidBasic", "基础实心指北针", "▲", "箭头", "SolidBasic"),
        new LayoutStyleOption("SolidBasicN", "基础实心指北针 N", "▲", "箭头", "SolidBasicN"),
        new LayoutStyleOption("OutlineBasic", "基础空心指北针", "△", "箭头", "OutlineBasic"),
        new LayoutStyleOption("OutlineBasicN", "基础空心指北针 N", "△", "箭头", "OutlineBasicN"),
        new LayoutStyleOption("ProjectedBasic", "基础投影指北针", "▲", "箭头", "ProjectedBasic"),
        new LayoutStyleOption("ProjectedBasicN", "基础投影指北针 N", "▲", "箭头", "ProjectedBasicN"),
        new LayoutStyleOption("LineBasic", "基础线条指北针", "↑", "箭头", "LineBasic"),
        new LayoutStyleOption("LineBasicN", "基础线条指北针 N", "↑", "箭头", "LineBasicN"),
        new LayoutStyleOption("SplitNeedle", "双向指针", "↕", "箭头", "SplitNeedle"),
        new LayoutStyleOption("Kite", "菱形指针", "◆", "箭头", "Kite"),
        new LayoutStyleOption("Chevron", "双线箭头", "⌃", "箭头", "Chevron"),
        new LayoutStyleOption("TwinWing", "开口箭头", "⋀", "箭头", "TwinWing"),
        new LayoutStyleOption("Faceted", "双色指针", "◈", "箭头", "Faceted"),
        new LayoutStyleOption("Compass", "圆形指北针", "◉", "圆形", "Compass"),
        new LayoutStyleOption("Orbit", "双环指北针", "⊙", "圆形", "Orbit"),
        new LayoutStyleOption("FourPoint", "四向指针", "+", "圆形", "FourPoint"),
        new LayoutStyleOption("EightPoint", "八向刻度", "✣", "圆形", "EightPoint"),
        new LayoutStyleOption("RingNeedle", "圆环指针", "◒", "圆形", "RingNeedle"),
        new LayoutStyleOption("Polar", "十字指北针", "⊕", "圆形", "Polar"),
        new LayoutStyleOption("Halo", "内环指北针", "⊚", "圆形", "Halo"),
        new LayoutStyleOption("Crown", "轮廓箭头", "△", "线形", "Crown"),
        new LayoutStyleOption("Meridian", "刻度箭头", "↟", "线形", "Meridian"),
        new LayoutStyleOption("Beacon", "圆点箭头", "↑", "线形", "Beacon")
    };

    /// <summary>
    /// Static initializers run in textual order, so this set must stay below ScaleBars or it would
    /// read a null list. The comparison is ordinal, so "alternating" does not match "Alternating".
    /// </summary>
    internal static IReadOnlySet<string> ScaleBarIds { get; } = ScaleBars
        .Select(item => item.Id)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The same order rule and case-sensitive ordinal match apply here, built from NorthArrows.
    /// </summary>
    internal static IReadOnlySet<string> NorthArrowIds { get; } = NorthArrows
        .Select(item => item.Id)
        .ToHashSet(StringComparer.Ordinal);
}

/// <summary>
/// As a record, two options are equal only when all five members match, including the optional
/// NorthArrowStyleId.
/// </summary>
internal sealed record LayoutStyleOption(
    string Id,
    string Name,
    string PreviewGlyph,
    string Group,
    string NorthArrowStyleId = "")
{
    /// <summary>
    /// For example, Alternating has no style id and yields "▰▱▰▱", while Classic has "Classic" and
    /// yields an empty string. A whitespace-only style id counts as none.
    /// </summary>
    public string GalleryGlyph => string.IsNullOrWhiteSpace(NorthArrowStyleId) ? PreviewGlyph : string.Empty;
}
