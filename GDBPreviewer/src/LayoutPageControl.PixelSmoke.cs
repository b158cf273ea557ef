/*
 * Checks rendered page bitmaps by turning each source into Bgra32 pixel bytes and testing those
 * bytes against fixed rules. One helper clamps a requested rectangle to both images and accepts
 * them when the share of differing pixels stays within a ratio. Three helpers scan a clamped
 * rectangle for strongly red or green pixels, either counting them or returning the tight box
 * around the red ones. The rest format one pixel as hex text or scan part of a row, and none of
 * the helpers keeps state between calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    private static bool BitmapRegionsMostlyNear(
        BitmapSource first,
        BitmapSource second,
        Int32Rect requestedRegion,
        int tolerance,
        double maximumMismatchRatio)
    {
        // Converting both sources to Bgra32 fixes the byte order as blue, green, red, alpha, four
        // bytes per pixel, whatever format the inputs had.
        var normalizedFirst = new FormatConvertedBitmap(first, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var normalizedSecond = new FormatConvertedBitmap(second, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var left = Math.Clamp(requestedRegion.X, 0, Math.Min(normalizedFirst.PixelWidth, normalizedSecond.PixelWidth));
        var top = Math.Clamp(requestedRegion.Y, 0, Math.Min(normalizedFirst.PixelHeight, normalizedSecond.PixelHeight));
        // The right and bottom edges are clamped to the smaller of the two images, so the compared
        // rectangle lies inside both bitmaps.
        var right = Math.Clamp(requestedRegion.X + requestedRegion.Width, left, Math.Min(normalizedFirst.PixelWidth, normalizedSecond.PixelWidth));
        var bottom = Math.Clamp(requestedRegion.Y + requestedRegion.Height, top, Math.Min(normalizedFirst.PixelHeight, normalizedSecond.PixelHeight));
        var width = right - left;
        var height = bottom - top;
        // An empty or fully out-of-range rectangle counts as not similar rather than as vacuously
        // equal; this also keeps the ratio below from dividing by zero.
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Only the clamped rectangle is copied, so the stride is the rectangle's width in bytes,
        // not the bitmap's.
        var stride = width * 4;
        var firstPixels = new byte[stride * height];
        var secondPixels = new byte[stride * height];
        var region = new Int32Rect(left, top, width, height);
        normalizedFirst.CopyPixels(region, firstPixels, stride, 0);
        normalizedSecond.CopyPixels(region, secondPixels, stride, 0);

        var mismatches = 0;

        var comparableSampleCount = width * height;
        // Each step covers one pixel, and a pixel mismatches when any single channel, alpha
        // included, differs by more than the tolerance; with tolerance 8, a red byte pair of 200
        // and 209 is enough.
        for (var index = 0; index < firstPixels.Length; index += 4)
        {
            var mismatch =
                Math.Abs(firstPixels[index] - secondPixels[index]) > tolerance ||
                Math.Abs(firstPixels[index + 1] - secondPixels[index + 1]) > tolerance ||
                Math.Abs(firstPixels[index + 2] - secondPixels[index + 2]) > tolerance ||
                Math.Abs(firstPixels[index + 3] - secondPixels[index + 3]) > tolerance;
            if (mismatch)
            {
                mismatches++;
            }
        }

        // For a 10 by 10 region with 3 mismatching pixels, 3 / 100 = 0.03, which passes when the
        // allowed ratio is 0.05.
        return (double)mismatches / comparableSampleCount <= maximumMismatchRatio;
    }

    private static bool TryFindDominantRedBounds(BitmapSource bitmap, Int32Rect region, out Int32Rect bounds)
    {
        bounds = Int32Rect.Empty;
        var left = Math.Clamp(region.X, 0, bitmap.PixelWidth);
        var top = Math.Clamp(region.Y, 0, bitmap.PixelHeight);
        var right = Math.Clamp(region.X + region.Width, left, bitmap.PixelWidth);
        var bottom = Math.Clamp(region.Y + region.Height, top, bitmap.PixelHeight);
        if (right <= left || bottom <= top)
        {
            return false;
        }

        var normalized = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Here the whole bitmap is copied with a full-width stride, so pixels are addressed by
        // absolute coordinates inside the clamped loops.
        var stride = normalized.PixelWidth * 4;
        var pixels = new byte[stride * normalized.PixelHeight];
        normalized.CopyPixels(pixels, stride, 0);

        // The minimums start at the far edges and the maximums at -1, so if no pixel qualifies the
        // check below sees max less than min.
        var minX = right;
        var minY = bottom;
        var maxX = -1;
        var maxY = -1;

        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var index = y * stride + x * 4;
                var blue = pixels[index];
                var green = pixels[index + 1];
                var red = pixels[index + 2];
                var alpha = pixels[index + 3];
                // A pixel counts as dominant red when it is at least half opaque, its red is at
                // least 140, and red leads green and blue by 25 or more; BGRA bytes (60, 90, 200,
                // 255) pass because 200 is at least 140, 115 and 85.
                var dominantRed = alpha >= 128 && red >= 140 && red >= green + 25 && red >= blue + 25;
                if (!dominantRed)
                {
                    continue;
                }

                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        if (maxX < minX || maxY < minY)
        {
            return false;
        }

        // The bounds are inclusive, so the box is widened by one; minX 10 and maxX 14 give a width
        // of 5.
        bounds = new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
        return true;
    }

    private static int CountDominantRedPixels(BitmapSource bitmap, Int32Rect region)
    {
        var left = Math.Clamp(region.X, 0, bitmap.PixelWidth);
        var top = Math.Clamp(region.Y, 0, bitmap.PixelHeight);
        var right = Math.Clamp(region.X + region.Width, left, bitmap.PixelWidth);
        var bottom = Math.Clamp(region.Y + region.Height, top, bitmap.PixelHeight);
        if (right <= left || bottom <= top)
        {
            return 0;
        }

        var normalized = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var stride = normalized.PixelWidth * 4;
        var pixels = new byte[stride * normalized.PixelHeight];
        normalized.CopyPixels(pixels, stride, 0);

        var count = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var index = y * stride + x * 4;
                var blue = pixels[index];
                var green = pixels[index + 1];
                var red = pixels[index + 2];
                var alpha = pixels[index + 3];
                // This uses the same red rule as the bounds search, so a zero count means that
                // search would find nothing in the same region.
                var dominantRed = alpha >= 128 && red >= 140 && red >= green + 25 && red >= blue + 25;
                if (dominantRed)
                {
                    count++;
                }
            }
        }

        return count;
    }

    private static int CountDominantGreenPixels(BitmapSource bitmap, Int32Rect region)
    {
        var left = Math.Clamp(region.X, 0, bitmap.PixelWidth);
        var top = Math.Clamp(region.Y, 0, bitmap.PixelHeight);
        var right = Math.Clamp(region.X + region.Width, left, bitmap.PixelWidth);
        var bottom = Math.Clamp(region.Y + region.Height, top, bitmap.PixelHeight);
        if (right <= left || bottom <= top)
        {
            return 0;
        }

        var normalized = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var stride = normalized.PixelWidth * 4;
        var pixels = new byte[stride * normalized.PixelHeight];
        normalized.CopyPixels(pixels, stride, 0);

        var count = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var index = y * stride + x * 4;
                var blue = pixels[index];
                var green = pixels[index + 1];
                var red = pixels[index + 2];
                var alpha = pixels[index + 3];
                // Green uses a lower floor of 120 than red's 140 but the same opacity and 25-point
                // lead over the other two channels.
                var dominantGreen = alpha >= 128 && green >= 120 && green >= red + 25 && green >= blue + 25;
                if (dominantGreen)
                {
                    count++;
                }
            }
        }

        return count;
    }

    private static string PixelText(BitmapSource bitmap, int x, int y)
    {
        var normalized = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixel = new byte[4];
        normalized.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        // The Bgra32 bytes are reordered to red, green, blue, then alpha after a slash; BGRA bytes
        // (0x10, 0x20, 0x30, 0xFF) give "#302010/FF".
        return $"#{pixel[2]:X2}{pixel[1]:X2}{pixel[0]:X2}/{pixel[3]:X2}";
    }

    private static bool RowContainsColor(BitmapSource bitmap, int y, int startX, int endX, System.Windows.Media.Color expected)
    {
        // Both ends are inclusive, the scan stops at the first x for which PixelNear returns true,
        // and if startX exceeds endX it returns false without any call.
        for (var x = startX; x <= endX; x++)
        {
            if (PixelNear(bitmap, x, y, expected, 8))
            {
                return true;
            }
        }

        return false;
    }
}
