/*
 * Page export of the layout editor (BtnExportPng) and the unit constants and point rotation the
 * canvas code shares. Export asks for a target file in the chosen format, lets the host render a
 * sharper map when the shown snapshot is smaller than the export needs, renders the page at the
 * chosen dpi (transparent background for PNG/TIFF when asked), encodes, checks the encoded size
 * and writes the file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    /// <summary>96-DPI page pixels per millimetre.</summary>
    private const double MmToDip = 96d / 25.4d;
    private const double DipPerMm = MmToDip;

    /// <summary>
    /// Maps a canvas point of an element's unrotated frame to where the element's transform
    /// (rotation about its anchor, flips) puts it. A null element, or one without a view, leaves
    /// the point as it is.
    /// </summary>
    private Point RotatePoint(Point canvasPoint, LayoutElementV2? element)
    {
        if (element is null)
        {
            return canvasPoint;
        }
        var view = GetElement(element.Id);
        if (view is null)
        {
            return canvasPoint;
        }
        var left = Canvas.GetLeft(view);
        var top = Canvas.GetTop(view);
        left = double.IsFinite(left) ? left : 0;
        top = double.IsFinite(top) ? top : 0;
        var width = double.IsFinite(view.Width) ? view.Width : view.ActualWidth;
        var height = double.IsFinite(view.Height) ? view.Height : view.ActualHeight;
        var local = TransformResizePoint(canvasPoint.X - left, canvasPoint.Y - top, width, height, element.Transform);
        return new Point(local.X + left, local.Y + top);
    }

    private async void ExportLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_activeRecord == null || !_session.HasOpenLayout || _store.IsV2RecoveryBlocked)
        {
            return;
        }
        CommitPendingCommonPropertyEditors();
        FlushPendingSaveSynchronously();

        var export = _documentV2.Export;
        var dialog = new SaveFileDialog
        {
            Title = "导出布局",
            Filter = ResolveExportFilter(export.Format),
            FileName = MakeSafeFileName(_activeRecord.Name) + ResolveExportExtension(export.Format),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        var (path, extension) = ResolveExportTarget(dialog.FileName, export.Format);

        // A new export replaces a running one; the previous map render is cancelled.
        _layoutExportCts?.Cancel();
        using var cancellation = new CancellationTokenSource(LayoutExportMapTimeout);
        _layoutExportCts = cancellation;
        try
        {
            BitmapSource? hiResMap = null;
            var (mapWidth, mapHeight) = ResolveExportMapPixelSize(export.Dpi);
            var renderMap = ExportMapSnapshotRequested;
            var currentSnapshot = LayoutMapImage.Source as BitmapSource;
            if (renderMap != null && CanUsePreviewSource(_dataSourcePath) &&
                ShouldRequestExportMapSnapshot(currentSnapshot, mapWidth, mapHeight))
            {
                LayoutStatusText.Text = "正在渲染导出地图…";
                try
                {
                    // Null keeps the current map image.
                    hiResMap = await AwaitExportMapSnapshotAsync(
                        renderMap,
                        new LayoutExportMapSnapshotRequest(mapWidth, mapHeight, currentSnapshot, cancellation.Token),
                        cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    LayoutStatusText.Text = ReferenceEquals(_layoutExportCts, cancellation)
                        ? "导出地图渲染超时，已取消导出"
                        : "导出已取消";
                    return;
                }
            }
            if (!ReferenceEquals(_layoutExportCts, cancellation))
            {
                return;
            }

            var bitmap = RenderPageBitmap(export.Dpi, export.BackgroundMode == "Transparent", hiResMap);
            var payload = EncodeLayoutBitmap(bitmap, extension, export.JpegQuality, export.TiffCompression);
            ValidateEncodedLayout(payload, bitmap.PixelWidth, bitmap.PixelHeight);
            await File.WriteAllBytesAsync(path, payload);
            LayoutStatusText.Text = $"已导出：{Path.GetFileName(path)}";
        }
        catch (Exception exception)
        {
            LayoutStatusText.Text = "导出失败";
            MessageBox.Show(Window.GetWindow(this), $"导出布局失败：{exception.Message}", "导出布局",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (ReferenceEquals(_layoutExportCts, cancellation))
            {
                _layoutExportCts = null;
            }
        }
    }
}
