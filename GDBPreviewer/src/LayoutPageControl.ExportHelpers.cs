/*
 * Copies map-frame edits from the property panel into the V2 layout document, then rebuilds the V1
 * document from it and refreshes the page elements that depend on the map. It also holds the
 * export helpers, which size the map snapshot for a target DPI, pick the file extension and dialog
 * filter, encode the page bitmap and decode it again to check its size. The smoke methods run
 * these helpers on synthetic bitmaps. The export-settings smoke changes the live document and puts
 * the original export settings back in its finally block.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveEntry = System.IO.Compression.ZipArchiveEntry;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using DataTable = System.Data.DataTable;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : UserControl
{
    private void CommitMapProperties()
    {
        // Returns without writing while _suppressChanges is set, so filling the controls from code
        // does not write their values straight back to the document.
        if (_suppressChanges || !CanMutateElement("map"))
        {
            return;
        }

        var mapV2 = FindV2Element("map")?.Map;
        if (mapV2 == null)
        {
            return;
        }

        // Each control is applied only when it holds a selection or parses, so one bad text box
        // leaves that property unchanged and does not block the others.
        if (MapFitCombo.SelectedItem is ComboBoxItem fitItem)
        {
            mapV2.Fit = fitItem.Tag?.ToString() ?? "Fill";
        }
        if (TryParseNumber(MapRotationTextBox.Text, out var rotation))
        {
            mapV2.MapRotationDegrees = rotation;
        }
        // The box holds a percentage, so 50 becomes 0.5 and 150 is clamped to 1.
        if (TryParseNumber(MapContentOpacityTextBox.Text, out var opacityPercent))
        {
            mapV2.ContentOpacity = Math.Clamp(opacityPercent / 100d, 0d, 1d);
        }
        if (MapClipShapeCombo.SelectedItem is ComboBoxItem clipItem)
        {
            mapV2.ClipShape = clipItem.Tag?.ToString() ?? "Rectangle";
        }
        if (MapScaleModeCombo.SelectedItem is ComboBoxItem scaleItem)
        {
            var requested = scaleItem.Tag?.ToString() ?? "MapFrame";
            // Manual mode is kept only when the viewport is defined and has positive map units per
            // meter and a positive scale denominator; otherwise the request falls back to
            // "MapFrame".
            mapV2.ScaleMode = requested == "Manual" && mapV2.Viewport.IsDefined &&
                              mapV2.Viewport.MapUnitsPerMeter > 0 && mapV2.Viewport.ScaleDenominator > 0
                ? "Manual"
                : "MapFrame";
        }
        if (long.TryParse(MapManualScaleTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var manualScale))
        {
            // A parsed value is clamped to between 1 and 10,000,000,000, so typing 0 stores 1.
            mapV2.ManualScaleDenominator = Math.Clamp(manualScale, 1, 10_000_000_000L);
        }
        // This is reached only when the text did not parse and the stored denominator is not
        // positive; it then takes the viewport's denominator, or 1 if that is also not positive.
        if (mapV2.ScaleMode == "Manual" && mapV2.ManualScaleDenominator <= 0)
        {
            mapV2.ManualScaleDenominator = mapV2.Viewport.ScaleDenominator > 0 ? mapV2.Viewport.ScaleDenominator : 1;
        }
        // The extent can be locked only when a viewport exists, so ticking the box without one
        // stores false.
        mapV2.ExtentLocked = mapV2.Viewport.IsDefined && MapExtentLockedCheckBox.IsChecked == true;
        EnsureNorthArrowBounds(FindV2Element("north"));
        // Validation runs before ToV1 so the V1 copy is built from the normalized V2 values.
        // ApplyBounds below then reads the north-arrow bounds from that rebuilt V1 document.
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyBounds(LayoutNorthArrowElement, _document.NorthArrowElement, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
        ApplyMapSpecificState();
        RefreshScaleBar();
        RefreshNorthArrow();
        RefreshElementProperties();
        UpdateSourceStatus();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// "Fit" keeps the whole map visible, "Stretch" distorts it to fill the frame, and any other
    /// value fills the frame by cropping. That includes the "Fill" default written by
    /// CommitMapProperties.
    /// </summary>
    private static Stretch ResolveMapStretch(string value)
    {
        return value switch
        {
            "Fit" => Stretch.Uniform,
            "Stretch" => Stretch.Fill,
            _ => Stretch.UniformToFill
        };
    }

    /// <summary>
    /// Tries the user's culture first and then invariant. In a culture with a comma decimal
    /// separator, "12.5" fails the first parse because NumberStyles.Float does not allow group
    /// separators, so the invariant parse returns 12.5.
    /// </summary>
    private static bool TryParseNumber(string text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Writes at most two decimals with a dot separator: 3.14159 gives "3.14" and 2.0 gives "2".
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// WaitAsync ends the wait when the token is cancelled, even if the renderer ignores the token
    /// inside its request.
    /// </summary>
    private static async Task<BitmapSource?> AwaitExportMapSnapshotAsync(Func<LayoutExportMapSnapshotRequest, Task<BitmapSource?>> renderMap, LayoutExportMapSnapshotRequest request, CancellationToken cancellationToken)
    {
        return await renderMap(request).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Passes only if the awaited render throws OperationCanceledException, the renderer's own
    /// token callback has run, and the whole run took less than two seconds.
    /// </summary>
    internal static bool RunLayoutExportCancellationContractSmoke()
    {
        var cancellationObserved = 0;
        var source = BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
        // The token cancels itself after 75 ms; the fake renderer below never finishes unless it
        // is cancelled.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(75));
        var watch = Stopwatch.StartNew();
        try
        {
            _ = AwaitExportMapSnapshotAsync(request =>
            {
                // RunContinuationsAsynchronously keeps continuations from running inline inside
                // the Register callback.
                var completion = new System.Threading.Tasks.TaskCompletionSource<BitmapSource?>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                request.CancellationToken.Register(() =>
                {
                    System.Threading.Interlocked.Exchange(ref cancellationObserved, 1);
                    completion.TrySetCanceled(request.CancellationToken);
                });
                return completion.Task;
            }, new LayoutExportMapSnapshotRequest(32, 32, source, cancellation.Token), cancellation.Token).GetAwaiter().GetResult();
            // Reaching this line means the render finished without cancelling, which fails the
            // check.
            return false;
        }
        catch (OperationCanceledException)
        {
            watch.Stop();
            // The Register callback and WaitAsync can react to cancellation in either order, so
            // this waits up to one second for the flag.
            return SpinWait.SpinUntil(() => Volatile.Read(in cancellationObserved) == 1, TimeSpan.FromSeconds(1)) &&
                   watch.Elapsed < TimeSpan.FromSeconds(2);
        }
    }

    /// <summary>
    /// Uses the laid-out clip size, then the frame size, then the stored frame size when layout has
    /// produced nothing. For example, a 400×300 clip at 300 DPI scales by 3.125 to 1250×938,
    /// because 937.5 rounds to the even 938.
    /// </summary>
    private (int Width, int Height) ResolveExportMapPixelSize(int dpi)
    {
        var clipWidth = LayoutMapContentClip.ActualWidth > 0 ? LayoutMapContentClip.ActualWidth : LayoutMapFrameElement.ActualWidth;
        var clipHeight = LayoutMapContentClip.ActualHeight > 0 ? LayoutMapContentClip.ActualHeight : LayoutMapFrameElement.ActualHeight;
        if (clipWidth <= 0 || clipHeight <= 0)
        {
            clipWidth = _document.MapFrame.Width;
            clipHeight = _document.MapFrame.Height;
        }
        // A DPI below 1 is treated as 1, and each side is at least one pixel.
        var scale = Math.Max(1, dpi) / 96d;
        return (Math.Max(1, (int)Math.Round(clipWidth * scale)), Math.Max(1, (int)Math.Round(clipHeight * scale)));
    }

    /// <summary>
    /// Returns false for a null snapshot. A snapshot of 200×150 against a 400×300 target returns
    /// true because it is smaller on one side or both.
    /// </summary>
    private static bool ShouldRequestExportMapSnapshot(BitmapSource? current, int targetWidth, int targetHeight)
    {
        return current != null && targetWidth > 0 && targetHeight > 0 &&
               (current.PixelWidth < targetWidth || current.PixelHeight < targetHeight);
    }

    private static string ResolveExportExtension(string format)
    {
        return format switch
        {
            "Jpeg" => ".jpg",
            "Tiff" => ".tiff",
            "Bmp" => ".bmp",
            _ => ".png"
        };
    }

    private static string ResolveExportFilter(string format)
    {
        return format switch
        {
            "Jpeg" => "JPEG 图片 (*.jpg)|*.jpg",
            "Tiff" => "TIFF 图片 (*.tiff)|*.tiff",
            "Bmp" => "BMP 图片 (*.bmp)|*.bmp",
            _ => "PNG 图片 (*.png)|*.png"
        };
    }

    /// <summary>
    /// Matching ignores case and accepts both spellings for JPEG and TIFF, so "map.JPEG" keeps its
    /// path and returns ".jpeg". "布局.png" exported as Jpeg becomes "布局.jpg" with ".jpg".
    /// </summary>
    private static (string Path, string Extension) ResolveExportTarget(string path, string format)
    {
        var currentExtension = Path.GetExtension(path).ToLowerInvariant();
        var requiredExtension = ResolveExportExtension(format);
        var extensionMatches = format switch
        {
            "Jpeg" => currentExtension is ".jpg" or ".jpeg",
            "Tiff" => currentExtension is ".tif" or ".tiff",
            "Bmp" => currentExtension == ".bmp",
            _ => currentExtension == ".png"
        };
        return extensionMatches ? (path, currentExtension) : (Path.ChangeExtension(path, requiredExtension), requiredExtension);
    }

    /// <summary>
    /// Quality is clamped to 10–100, so 5 encodes at 10. Unknown TIFF compression names use Zip,
    /// and unknown extensions encode as PNG.
    /// </summary>
    private static byte[] EncodeLayoutBitmap(BitmapSource bitmap, string extension, int jpegQuality = 92, string tiffCompression = "Zip")
    {
        BitmapEncoder encoder = extension switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 10, 100) },
            ".tif" or ".tiff" => new TiffBitmapEncoder
            {
                Compression = tiffCompression switch
                {
                    "None" => TiffCompressOption.None,
                    "Lzw" => TiffCompressOption.Lzw,
                    _ => TiffCompressOption.Zip
                }
            },
            ".bmp" => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Decodes the encoded bytes and throws InvalidDataException unless there is exactly one frame
    /// of the expected size.
    /// </summary>
    private static void ValidateEncodedLayout(byte[] payload, int expectedWidth, int expectedHeight)
    {
        using var stream = new MemoryStream(payload, writable: false);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth != expectedWidth || decoder.Frames[0].PixelHeight != expectedHeight)
        {
            throw new InvalidDataException("导出图片尺寸校验失败。");
        }
    }

    private static BitmapSource DecodeLayoutBitmap(byte[] payload)
    {
        using var stream = new MemoryStream(payload, writable: false);
        // OnLoad reads all pixels before the stream is disposed, and freezing lets the bitmap be
        // used from other threads.
        var bitmap = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (bitmap.CanFreeze)
        {
            bitmap.Freeze();
        }
        return bitmap;
    }

    private static byte ReadAlphaAt(BitmapSource source, int x, int y)
    {
        // Converting to Bgra32 puts alpha in byte 3 whatever the source pixel format is.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var pixel = new byte[4];
        converted.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return pixel[3];
    }

    internal static bool RunExportFormatsSmoke()
    {
        // Blue and green follow x and y in a gradient, with peaks of 217 and 207 that fit in a
        // byte. Uniform pixels might encode to the same JPEG bytes at both quality levels.
        var pixels = new byte[32 * 24 * 4];
        for (var y = 0; y < 24; y++)
        {
            for (var x = 0; x < 32; x++)
            {
                var index = (y * 32 + x) * 4;
                pixels[index] = (byte)(x * 7);
                pixels[index + 1] = (byte)(y * 9);
                pixels[index + 2] = 128;
                pixels[index + 3] = 255;
            }
        }
        var source = BitmapSource.Create(32, 24, 96, 96, PixelFormats.Bgra32, null, pixels, 32 * 4);
        foreach (var extension in new[] { ".png", ".jpg", ".tiff", ".bmp" })
        {
            ValidateEncodedLayout(EncodeLayoutBitmap(source, extension, 87), 32, 24);
        }
        // Each TIFF compression option is checked separately, because the loop above encodes TIFF
        // only with the default Zip.
        foreach (var compression in new[] { "Zip", "Lzw", "None" })
        {
            ValidateEncodedLayout(EncodeLayoutBitmap(source, ".tiff", tiffCompression: compression), 32, 24);
        }
        var lowQuality = EncodeLayoutBitmap(source, ".jpg", 20);
        var highQuality = EncodeLayoutBitmap(source, ".jpg", 95);
        var jpegTarget = ResolveExportTarget("布局.png", "Jpeg");
        var tiffTarget = ResolveExportTarget("布局.png", "Tiff");
        // The check expects A4 at 300 DPI to come out as 2480×3508 pixels.
        var a4300 = ResolveExportPixelSize(210d, 297d, 300);
        return jpegTarget.Extension == ".jpg" &&
               Path.GetExtension(jpegTarget.Path).Equals(".jpg", StringComparison.OrdinalIgnoreCase) &&
               tiffTarget.Extension == ".tiff" &&
               Path.GetExtension(tiffTarget.Path).Equals(".tiff", StringComparison.OrdinalIgnoreCase) &&
               !lowQuality.SequenceEqual(highQuality) &&
               a4300.Width == 2480 && a4300.Height == 3508;
    }

    private bool RunExportSettingsContractForSmoke()
    {
        // Copies the current export settings so the finally block can put them back whatever the
        // checks do.
        var originalSettings = new LayoutExportSettingsV2
        {
            Format = _documentV2.Export.Format,
            Dpi = _documentV2.Export.Dpi,
            BackgroundMode = _documentV2.Export.BackgroundMode,
            JpegQuality = _documentV2.Export.JpegQuality,
            TiffCompression = _documentV2.Export.TiffCompression
        };
        try
        {
            var oldSuppress = _suppressChanges;
            // Controls are set while changes are suppressed, then committed once, so the commit
            // sees all five values together.
            _suppressChanges = true;
            try
            {
                SelectComboTag(ExportFormatCombo, "Tiff");
                SelectComboTag(ExportDpiCombo, "150");
                SelectComboTag(ExportBackgroundCombo, "Transparent");
                ExportJpegQualitySlider.Value = 73;
                SelectComboTag(ExportTiffCompressionCombo, "Lzw");
            }
            finally
            {
                _suppressChanges = oldSuppress;
            }
            CommitExportSettings();
            // Flushing pushes the pending save to the store, so GetActiveV2 reads the committed
            // settings.
            FlushPendingSave();
            var committed = _store.GetActiveV2()?.Export;
            var (pageWidth, pageHeight, _, _) = LayoutDocumentV2Migration.GetPageMetrics(_documentV2.Page.Size, _documentV2.Page.Orientation);
            var (expectedWidth, expectedHeight) = ResolveExportPixelSize(pageWidth, pageHeight, 150);
            var transparentPage = RenderPageBitmap(150, true);
            var opaquePage = RenderPageBitmap(150);
            var originalMapSource = LayoutMapImage.Source;
            var (mapDiagnosticWidth, mapDiagnosticHeight) = ResolveExportMapPixelSize(150);
            var mapDiagnostic = new WriteableBitmap(mapDiagnosticWidth, mapDiagnosticHeight, 96, 96, PixelFormats.Bgra32, null);
            // Every pixel is opaque red (byte 2 in Bgra32), so the map region of the composite
            // must differ from the normal opaque render.
            var diagnosticPixels = new byte[mapDiagnosticWidth * mapDiagnosticHeight * 4];
            for (var i = 0; i < diagnosticPixels.Length; i += 4)
            {
                diagnosticPixels[i + 2] = 255;
                diagnosticPixels[i + 3] = 255;
            }
            mapDiagnostic.WritePixels(new Int32Rect(0, 0, mapDiagnosticWidth, mapDiagnosticHeight), diagnosticPixels, mapDiagnosticWidth * 4, 0);
            var diagnosticComposite = RenderPageBitmap(150, false, mapDiagnostic);
            // Checks that a half-size snapshot asks for a new render and a full-size one does not.
            // It also checks that rendering with an override map leaves LayoutMapImage.Source
            // untouched and changes the pixels in the map frame. The frame's canvas position is
            // scaled by 150/96 to find it in the bitmap.
            var blockedLowMap = ShouldRequestExportMapSnapshot(new WriteableBitmap(Math.Max(1, mapDiagnosticWidth / 2), Math.Max(1, mapDiagnosticHeight / 2), 96, 96, PixelFormats.Bgra32, null), mapDiagnosticWidth, mapDiagnosticHeight) &&
                                !ShouldRequestExportMapSnapshot(mapDiagnostic, mapDiagnosticWidth, mapDiagnosticHeight) &&
                                ReferenceEquals(LayoutMapImage.Source, originalMapSource) &&
                                BitmapRegionsDiffer(
                                    opaquePage,
                                    diagnosticComposite,
                                    new Int32Rect(
                                        Math.Max(0, (int)Math.Round(Canvas.GetLeft(LayoutMapFrameElement) * 150d / 96d)),
                                        Math.Max(0, (int)Math.Round(Canvas.GetTop(LayoutMapFrameElement) * 150d / 96d)),
                                        mapDiagnosticWidth,
                                        mapDiagnosticHeight));
            // The PNG and LZW TIFF round trips must keep a fully transparent top-left pixel.
            var transparentPng = DecodeLayoutBitmap(EncodeLayoutBitmap(transparentPage, ".png"));
            var losslessTiff = DecodeLayoutBitmap(EncodeLayoutBitmap(transparentPage, ".tiff", tiffCompression: "Lzw"));
            var persisted = LayoutDocumentV2Migration.MergeLegacyEdits(_documentV2, _document, false);
            var legacyDefaults = LayoutDocumentV2Migration.FromV1(_document).Export;
            // The pixel-size label is compared using current-culture "N0" formatting, the same
            // formatting the width is written in.
            var settingsOk = committed != null && committed.Format == "Tiff" && committed.Dpi == 150 &&
                committed.BackgroundMode == "Transparent" && committed.JpegQuality == 73 && committed.TiffCompression == "Lzw" &&
                persisted.Export.Format == "Tiff" && persisted.Export.Dpi == 150 &&
                legacyDefaults.Format == "Png" && legacyDefaults.Dpi == 300 &&
                transparentPage.PixelWidth == expectedWidth && transparentPage.PixelHeight == expectedHeight &&
                Math.Abs(transparentPage.DpiX - 150d) < .01d && Math.Abs(transparentPage.DpiY - 150d) < .01d &&
                ReadAlphaAt(transparentPage, 0, 0) == 0 && ReadAlphaAt(opaquePage, opaquePage.PixelWidth - 1, opaquePage.PixelHeight - 1) == 255 &&
                ReadAlphaAt(transparentPng, 0, 0) == 0 && ReadAlphaAt(losslessTiff, 0, 0) == 0 &&
                ExportTiffCompressionPanel.Visibility == Visibility.Visible && ExportJpegQualityPanel.Visibility == Visibility.Collapsed &&
                ExportBackgroundCombo.IsEnabled &&
                ExportPixelSizeText.Text.Contains(expectedWidth.ToString("N0", CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
            oldSuppress = _suppressChanges;
            _suppressChanges = true;
            try
            {
                SelectComboTag(ExportFormatCombo, "Jpeg");
                SelectComboTag(ExportBackgroundCombo, "Transparent");
            }
            finally
            {
                _suppressChanges = oldSuppress;
            }
            CommitExportSettings();
            // Choosing JPEG with a transparent background must force the "Page" background, show
            // the quality slider, hide TIFF compression and disable the background choice.
            var jpegForcedOpaque = _documentV2.Export.Format == "Jpeg" && _documentV2.Export.BackgroundMode == "Page" &&
                                    ExportJpegQualityPanel.Visibility == Visibility.Visible && ExportTiffCompressionPanel.Visibility == Visibility.Collapsed && !ExportBackgroundCombo.IsEnabled;
            return settingsOk && jpegForcedOpaque && blockedLowMap;
        }
        finally
        {
            // The saved settings are restored and validated, the V1 document is rebuilt, and the
            // controls are refreshed under suppression so the refresh does not commit again.
            _documentV2.Export = originalSettings;
            _documentV2.Validate();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            var oldSuppress = _suppressChanges;
            _suppressChanges = true;
            try { RefreshExportSettings(); } finally { _suppressChanges = oldSuppress; }
            SaveDocument("已自动保存");
            FlushPendingSave();
        }
    }
}
