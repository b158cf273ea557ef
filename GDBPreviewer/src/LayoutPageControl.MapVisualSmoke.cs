/*
 * Runs a visual self-check of the map frame on the layout page, plus two small helpers used by
 * other checks. The map check saves the frame's geometry, its source image, the map element's
 * settings and the other elements' visibility. It then installs a 320×180 image whose four
 * quadrants are red, blue, lime and yellow. Next it renders the page once after each setting
 * change and tests sampled pixels against expected colours. A finally block restores everything
 * and reapplies the map state. The other helpers hash a rendered visual's pixels and turn an
 * alignment name into WPF horizontal and vertical alignments.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    /// <summary>
    /// Returns true or throws InvalidOperationException with the sampled pixels, so callers never
    /// see false; the finally block restores the page either way.
    /// </summary>
    private bool RunMapVisualContractForSmoke()
    {
        var map = FindV2Element("map");
        var originalMap = map.Map;
        var originalSource = LayoutMapImage.Source as BitmapSource;
        var originalWidth = LayoutMapFrameElement.Width;
        var originalHeight = LayoutMapFrameElement.Height;
        var originalLeft = Canvas.GetLeft(LayoutMapFrameElement);
        var originalTop = Canvas.GetTop(LayoutMapFrameElement);
        var originalOpacity = map.Opacity;
        var originalVisible = map.Visible;
        var originalTitleVisibility = LayoutTitleElement.Visibility;
        var originalLegendVisibility = LayoutLegendElement.Visibility;
        var originalScaleVisibility = LayoutScaleElement.Visibility;
        var originalNorthVisibility = LayoutNorthArrowElement.Visibility;
        var originalTransform = map.Transform;
        var originalAppearance = map.Appearance;
        try
        {
            const int SourceWidth = 320;
            const int SourceHeight = 180;
            // Four bytes per pixel in BGRA order, giving a stride of SourceWidth * 4 to match
            // PixelFormats.Bgra32 below.
            var pixels = new byte[SourceWidth * SourceHeight * 4];
            for (var pixelY = 0; pixelY < SourceHeight; pixelY++)
            for (var pixelX = 0; pixelX < SourceWidth; pixelX++)
            {
                // The quadrants split at 160 and 90: top-left red, bottom-left blue, top-right
                // lime and bottom-right yellow, so any flip, rotation or crop moves a known
                // colour.
                var (red, green, blue, alpha) = pixelX < 160 && pixelY < 90
                    ? (255, 0, 0, 255)
                    : pixelX < 160
                        ? (0, 0, 255, 255)
                        : pixelY < 90
                            ? (0, 255, 0, 255)
                            : (255, 255, 0, 255);
                var index = (pixelY * SourceWidth + pixelX) * 4;
                pixels[index] = (byte)blue;
                pixels[index + 1] = (byte)green;
                pixels[index + 2] = (byte)red;
                pixels[index + 3] = (byte)alpha;
            }
            // At 96 dpi one image pixel is one device-independent unit, so the frame's coordinates
            // map directly to rendered pixels.
            LayoutMapImage.Source = BitmapSource.Create(
                SourceWidth,
                SourceHeight,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixels,
                SourceWidth * 4);
            SetSessionMapAvailable(true);
            // The frame covers pixels 300–499 horizontally and 400–599 vertically; every sample
            // point below is chosen inside or just at the edge of that square.
            LayoutMapFrameElement.Width = 200;
            LayoutMapFrameElement.Height = 200;
            Canvas.SetLeft(LayoutMapFrameElement, 300);
            Canvas.SetTop(LayoutMapFrameElement, 400);
            // The other elements are collapsed so that nothing can cover the sampled pixels.
            LayoutTitleElement.Visibility = Visibility.Collapsed;
            LayoutLegendElement.Visibility = Visibility.Collapsed;
            LayoutScaleElement.Visibility = Visibility.Collapsed;
            LayoutNorthArrowElement.Visibility = Visibility.Collapsed;
            map.Opacity = 1;
            map.Visible = true;
            map.Transform = new LayoutTransformV2();
            // An opaque magenta background with no border, padding or radius makes any uncovered
            // part of the frame show as magenta.
            map.Appearance = new LayoutAppearanceV2
            {
                BackgroundEnabled = true,
                BackgroundColor = "#FF00FF",
                BackgroundOpacity = 1,
                BorderEnabled = false,
                CornerRadiusMm = 0,
                PaddingMm = 0
            };
            map.Map = new LayoutMapPropertiesV2 { Fit = "Fit", ContentOpacity = 1, ClipShape = "Rectangle" };
            // Frame and appearance changes go through ApplyCommonElementState, while changes to
            // map.Map alone use ApplyMapSpecificState.
            ApplyCommonElementState("map");
            var fitBitmap = RenderPageBitmap(96);
            // With Fit, 320×180 scales by 0.625 to 200×112.5 and is centred vertically, leaving
            // magenta from y=400 to about 443.75. The image midline falls at y=500, so (320,470)
            // is red and (480,470) is lime.
            var fitOk = PixelNear(fitBitmap, 400, 410, Colors.Magenta, 8) &&
                        PixelNear(fitBitmap, 320, 470, Colors.Red, 8) &&
                        PixelNear(fitBitmap, 480, 470, Colors.Lime, 8);
            // The setting is changed on the new properties object assigned above, so originalMap
            // is not altered.
            map.Map.Fit = "Fill";
            ApplyMapSpecificState();
            var filledBitmap = RenderPageBitmap(96);
            // Fill scales by 200/180 to about 355.6×200 and crops the sides, so no magenta band
            // remains. Row 450 is in the top half and must still show both red and lime.
            var fillOk = !PixelNear(filledBitmap, 400, 410, Colors.Magenta, 8) &&
                         RowContainsColor(filledBitmap, 450, 300, 499, Colors.Red) &&
                         RowContainsColor(filledBitmap, 450, 300, 499, Colors.Lime);
            map.Map.Fit = "Stretch";
            map.Map.MapRotationDegrees = 90;
            ApplyMapSpecificState();
            var rotatedBitmap = RenderPageBitmap(96);
            // A single clockwise quarter turn moves red to the top-right quadrant, lime to
            // bottom-right, blue to top-left and yellow to bottom-left. A 180° result, from the
            // turn being applied twice, fails these samples.
            var rotationAppliedOncePrecisely =
                PixelNear(rotatedBitmap, 450, 450, Colors.Red, 8) &&
                PixelNear(rotatedBitmap, 450, 550, Colors.Lime, 8) &&
                PixelNear(rotatedBitmap, 350, 450, Colors.Blue, 8) &&
                PixelNear(rotatedBitmap, 350, 550, Colors.Yellow, 8);
            map.Map.MapRotationDegrees = 0;
            map.Map.Fit = "Stretch";
            ApplyMapSpecificState();
            var stretchBitmap = RenderPageBitmap(96);
            // Each sample sits at the centre of one quadrant of the frame, so the stretched image
            // must keep its original quadrant layout.
            var stretchOk = PixelNear(stretchBitmap, 350, 450, Colors.Red, 8) &&
                            PixelNear(stretchBitmap, 450, 450, Colors.Lime, 8) &&
                            PixelNear(stretchBitmap, 350, 550, Colors.Blue, 8) &&
                            PixelNear(stretchBitmap, 450, 550, Colors.Yellow, 8);
            map.Map.ContentOpacity = 0.5;
            ApplyMapSpecificState();
            var opacityBitmap = RenderPageBitmap(96);
            // Red at half opacity over the magenta background gives (255, 0, 127.5), checked
            // against (255, 0, 128) with a tolerance of 10.
            var opacityOk = PixelNear(opacityBitmap, 350, 450, Color.FromRgb(255, 0, 128), 10);
            map.Map.ContentOpacity = 1;
            map.Appearance.CornerRadiusMm = 10;
            map.Map.ClipShape = "Rectangle";
            // The corner radius belongs to the appearance, so the common state is reapplied here
            // rather than only the map state.
            ApplyCommonElementState("map");
            var squareClipBitmap = RenderPageBitmap(96);
            // With a Rectangle clip the radius must not cut the content, so a point 2 pixels
            // inside the top-left corner stays red.
            var squareClipRendered = PixelNear(squareClipBitmap, 302, 402, Colors.Red, 8);
            map.Map.ClipShape = "RoundedRectangle";
            ApplyMapSpecificState();
            var roundedClipBitmap = RenderPageBitmap(96);
            // 10 mm is about 37.8 pixels at 96 dpi. Points 2 pixels in from each corner therefore
            // fall outside the arc and must show the white page, while (350,450) remains red.
            var roundedClipOk = squareClipRendered &&
                                PixelNear(roundedClipBitmap, 302, 402, Colors.White, 8) &&
                                PixelNear(roundedClipBitmap, 498, 402, Colors.White, 8) &&
                                PixelNear(roundedClipBitmap, 302, 598, Colors.White, 8) &&
                                PixelNear(roundedClipBitmap, 498, 598, Colors.White, 8) &&
                                PixelNear(roundedClipBitmap, 350, 450, Colors.Red, 8);
            if (!(fitOk && fillOk && rotationAppliedOncePrecisely && stretchOk && opacityOk && roundedClipOk))
            {
                throw new InvalidOperationException(
                    $"map visual smoke failed: fit={fitOk} " +
                    $"[{PixelText(fitBitmap, 400, 410)},{PixelText(fitBitmap, 320, 470)},{PixelText(fitBitmap, 480, 470)}], " +
                    $"fill={fillOk} " +
                    $"[{PixelText(filledBitmap, 400, 410)},{PixelText(filledBitmap, 350, 450)},{PixelText(filledBitmap, 450, 450)}], " +
                    $"rotation={rotationAppliedOncePrecisely} " +
                    $"[{PixelText(rotatedBitmap, 450, 450)},{PixelText(rotatedBitmap, 450, 550)},{PixelText(rotatedBitmap, 350, 450)},{PixelText(rotatedBitmap, 350, 550)}], " +
                    $"stretch={stretchOk}, " +
                    $"halfOpacity={opacityOk} [{PixelText(opacityBitmap, 350, 450)}], " +
                    $"rounded={roundedClipOk} " +
                    $"[{PixelText(squareClipBitmap, 302, 402)},{PixelText(roundedClipBitmap, 302, 402)}]");
            }
            return true;
        }
        finally
        {
            LayoutMapImage.Source = originalSource;
            LayoutMapFrameElement.Width = originalWidth;
            LayoutMapFrameElement.Height = originalHeight;
            Canvas.SetLeft(LayoutMapFrameElement, originalLeft);
            Canvas.SetTop(LayoutMapFrameElement, originalTop);
            map.Opacity = originalOpacity;
            map.Visible = originalVisible;
            map.Transform = originalTransform;
            map.Appearance = originalAppearance;
            map.Map = originalMap;
            LayoutTitleElement.Visibility = originalTitleVisibility;
            LayoutLegendElement.Visibility = originalLegendVisibility;
            LayoutScaleElement.Visibility = originalScaleVisibility;
            LayoutNorthArrowElement.Visibility = originalNorthVisibility;
            // Reapplies the restored settings so the visible page matches the restored values.
            ApplyCommonElementState("map");
        }
    }

    /// <summary>
    /// Returns an uppercase hex SHA-256 of the visual's rendered pixels, so two visuals that render
    /// identically at this size give equal strings.
    /// </summary>
    private static string RenderVisualHashForSmoke(FrameworkElement visual)
    {
        // Layout is forced first so ActualWidth and ActualHeight are current. Width and Height are
        // used only when the actual size is zero.
        visual.UpdateLayout();
        var width = Math.Max(1, (int)Math.Ceiling(visual.ActualWidth > 0 ? visual.ActualWidth : visual.Width));
        // The size is rounded up and kept at least 1, because RenderTargetBitmap needs positive
        // dimensions.
        var height = Math.Max(1, (int)Math.Ceiling(visual.ActualHeight > 0 ? visual.ActualHeight : visual.Height));
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var pixels = new byte[width * height * 4];
        // The stride is width * 4 for Pbgra32, so the buffer holds exactly the rendered pixels.
        target.CopyPixels(pixels, width * 4, 0);
        return Convert.ToHexString(SHA256.HashData(pixels));
    }

    private static (HorizontalAlignment Horizontal, VerticalAlignment Vertical)
        ExpectedAlignmentForSmoke(string alignment)
    {
        // Covers the nine positions of a 3×3 grid; any other name, including null, throws
        // InvalidDataException.
        return alignment switch
        {
            "TopLeft" => (HorizontalAlignment.Left, VerticalAlignment.Top),
            "Top" => (HorizontalAlignment.Center, VerticalAlignment.Top),
            "TopRight" => (HorizontalAlignment.Right, VerticalAlignment.Top),
            "Left" => (HorizontalAlignment.Left, VerticalAlignment.Center),
            "Center" => (HorizontalAlignment.Center, VerticalAlignment.Center),
            "Right" => (HorizontalAlignment.Right, VerticalAlignment.Center),
            "BottomLeft" => (HorizontalAlignment.Left, VerticalAlignment.Bottom),
            "Bottom" => (HorizontalAlignment.Center, VerticalAlignment.Bottom),
            "BottomRight" => (HorizontalAlignment.Right, VerticalAlignment.Bottom),
            _ => throw new InvalidDataException("未知的 smoke 对齐值。")
        };
    }
}
