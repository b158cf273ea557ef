/*
 * Supplies the application's shared brushes and font, each looked up by resource key and stored in
 * a static property during type initialization. Because the lookup happens only once, resources
 * added or replaced later are not picked up. When no matching resource exists, or there is no
 * current Application, a fixed hex color or font list is used. Brushes are returned frozen.
 */
using System.Windows;
using System.Windows.Media;

namespace GdbSchemaParser;

/// <summary>Application colors and font resolved from application resources, with built-in fallbacks.</summary>
internal static class Theme
{
    /// <summary>
    /// A brush found in resources is frozen in place when possible, which also freezes that shared
    /// resource instance. A brush that cannot be frozen is returned as is.
    /// </summary>
    private static Brush ResolveBrush(string resourceKey, string fallbackHex)
    {
        if (Application.Current?.TryFindResource(resourceKey) is Brush brush)
        {
            if (brush.CanFreeze && !brush.IsFrozen) brush.Freeze();
            return brush;
        }
        // A fallback hex that ColorConverter cannot parse throws here, which fails type
        // initialization of the whole class.
        var fallback = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
        fallback.Freeze();
        return fallback;
    }

    /// <summary>
    /// A resource under the key that is not a FontFamily is ignored. The comma-separated fallback
    /// list then lets WPF use the first installed family.
    /// </summary>
    private static FontFamily ResolveFont(string resourceKey, string fallback)
        => Application.Current?.TryFindResource(resourceKey) is FontFamily family ? family : new FontFamily(fallback);

    public static FontFamily FontFamily { get; } = ResolveFont("AppFontFamily", "Microsoft YaHei UI, Segoe UI");

    // Layout and separator surfaces
    public static Brush Canvas { get; } = ResolveBrush("CanvasBrush", "#F3F3F3");
    /// <summary>
    /// Besides layout surfaces, Surface outlines the cells of the bivariate legend grid.
    /// </summary>
    public static Brush Surface { get; } = ResolveBrush("SurfaceBrush", "#FFFFFF");
    public static Brush SurfaceSubtle { get; } = ResolveBrush("SurfaceSubtleBrush", "#FAFAFA");
    public static Brush SurfaceMuted { get; } = ResolveBrush("SurfaceMutedBrush", "#F5F5F5");
    public static Brush SurfacePressed { get; } = ResolveBrush("SurfacePressedBrush", "#EBEBEB");
    public static Brush SurfaceDisabled { get; } = ResolveBrush("SurfaceDisabledBrush", "#F9F9F9");
    /// <summary>
    /// Divider also outlines legend ramps and colors the dark squares of their checkerboard.
    /// </summary>
    public static Brush Divider { get; } = ResolveBrush("DividerBrush", "#E5E5E5");
    public static Brush Border { get; } = ResolveBrush("BorderBrush", "#D1D1D1");
    public static Brush BorderHover { get; } = ResolveBrush("BorderHoverBrush", "#B0B0B0");
    public static Brush BorderPressed { get; } = ResolveBrush("BorderPressedBrush", "#999999");
    public static Brush GridLine { get; } = ResolveBrush("GridLineBrush", "#EBEBEB");

    // Typography
    public static Brush TextPrimary { get; } = ResolveBrush("TextPrimaryBrush", "#1A1A1A");
    public static Brush TextSecondary { get; } = ResolveBrush("TextSecondaryBrush", "#767676");
    public static Brush TextTertiary { get; } = ResolveBrush("TextTertiaryBrush", "#ABABAB");

    // State and semantic colors
    public static Brush Accent { get; } = ResolveBrush("AccentBrush", "#0063D1");
    public static Brush AccentText { get; } = ResolveBrush("AccentTextBrush", "#005A9E");
    public static Brush Selection { get; } = ResolveBrush("SelectionBrush", "#E8F0FE");
    public static Brush SelectionBorder { get; } = ResolveBrush("SelectionBorderBrush", "#7BAAF7");
    public static Brush SelectionPressed { get; } = ResolveBrush("SelectionPressedBrush", "#DDEBFF");
    public static Brush Success { get; } = ResolveBrush("SuccessBrush", "#107C10");
    public static Brush Warning { get; } = ResolveBrush("WarningBrush", "#C47A00");
    public static Brush Danger { get; } = ResolveBrush("DangerBrush", "#A80000");
}
