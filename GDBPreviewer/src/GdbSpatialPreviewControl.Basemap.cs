/*
 * Renders the map backdrop for the preview. UpdateBasemapLayer turns the current pan and zoom
 * (scale and screen offsets) into map-unit view bounds and asks for tile placements. It then adds
 * one Image per base tile, plus a label tile when enabled, onto the basemap canvas. Each Image is
 * cropped to the canvas and then filled in one of three ways: from the in-memory cache, left empty
 * while a recent failure is cooling down, or loaded asynchronously through a shared per-key task,
 * a throttling gate and one retry. _basemapRequestId ties each async result to the draw that
 * started it, so any later redraw or clear makes stale tiles drop their result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// Bumping the request id before clearing makes any tile load still in flight discard its
    /// result instead of painting onto the emptied canvas.
    /// </summary>
    private void ClearBasemap()
    {
        _basemapRequestId++;
        if (_basemapCanvas != null)
        {
            _basemapCanvas.Children.Clear();
            _basemapCanvas.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns true when the basemap layer is shown, even with no tiles, and false whenever it was
    /// cleared. Screen space maps to map units as screenX = offsetX + x*scale and screenY = offsetY
    /// - y*scale, so y grows upward in map units.
    /// </summary>
    private bool UpdateBasemapLayer(double viewW, double viewH, double scale, double offsetX, double offsetY)
    {
        // Called before the early exits, so it runs on every update whether or not a basemap is
        // drawn.
        EnsureBasemapCanvas(viewW, viewH);
        UpdateWebMercatorState(_data);
        if (_shapeOnlyPreviewMode)
        {
            ClearBasemap();
            return false;
        }
        if (!FeatureGate.IsEnabled("gdbpreviewer.intrinsic.basemap"))
        {
            ClearBasemap();
            return false;
        }

        var settings = AppSettings.Current;
        if (settings.BasemapEnabled)
            BasemapProfiles.EnsureConfigured(settings);
        var profile = BasemapProfiles.Get(settings.BasemapLayerKind);
        var labelProfile = BasemapProfiles.GetLabel(settings.BasemapLabelLayerKind);

        if (!settings.BasemapEnabled || string.IsNullOrWhiteSpace(profile.BaseTemplate) || _data == null || !_data.HasBounds || scale <= 0)
        {
            ClearBasemap();
            return false;
        }

        // Inverts the screen mapping at the canvas corners. Example: scale 2, offsetX 100, offsetY
        // 300 and a 400x300 view give x from (0-100)/2 = -50 to (400-100)/2 = 150, and y from
        // (300-300)/2 = 0 to 300/2 = 150.
        var mapBounds = new BasemapMapBounds(
            (0 - offsetX) / scale,
            (offsetY - viewH) / scale,
            (viewW - offsetX) / scale,
            offsetY / scale);
        // The view spatial reference wins when set; otherwise the data's own one is used.
        var spatialRefName = string.IsNullOrWhiteSpace(_data.ViewSpatialRefName)
            ? _data.SpatialRefName
            : _data.ViewSpatialRefName;
        var result = BasemapTileProjection.BuildPlacements(
            profile,
            mapBounds,
            spatialRefName,
            viewW,
            viewH,
            scale,
            offsetX,
            offsetY,
            settings.BasemapMinZoom,
            settings.BasemapMaxZoom,
            96);
        // A view that cannot be rendered is logged for diagnostics only, not shown in the status
        // text, and the coordinate status is updated with null.
        if (!result.CanRender)
        {
            ClearBasemap();
            if (!string.IsNullOrWhiteSpace(result.StatusText))
                DiagnosticsLog.Perf("底图未渲染：" + result.StatusText);
            UpdateCoordinateStatus(null);
            return false;
        }

        // Each draw captures its own id. Tile loads compare it with the field on completion, so
        // only tiles belonging to the newest draw are applied.
        var requestId = ++_basemapRequestId;
        // Clearing the last failure text lets the same error be reported again for this draw.
        _lastBasemapFailureMessage = string.Empty;
        _basemapCanvas.Children.Clear();
        _basemapCanvas.Visibility = Visibility.Visible;
        _basemapCanvas.Opacity = settings.BasemapOpacity;
        // Zero tiles still counts as success: the canvas is visible but empty.
        if (result.Tiles.Count <= 0)
            return true;
        foreach (var tile in result.Tiles)
        {
            AddBasemapTileImage(profile, settings, BasemapTileLayerKind.Base, tile.ScreenRect, tile.Z, tile.X, tile.Y, requestId);
            // Label tiles share the base tile's z/x/y and screen rect and are added after it, so
            // they stack above it in canvas order.
            if (settings.BasemapShowLabels && labelProfile.HasLabels)
                AddBasemapTileImage(labelProfile, settings, BasemapTileLayerKind.Label, tile.ScreenRect, tile.Z, tile.X, tile.Y, requestId);
        }

        if (!string.IsNullOrWhiteSpace(result.StatusText))
            AddBasemapWarning(result.StatusText, viewW);
        return true;
    }

    private static readonly DependencyPropertyKey IsWebMercatorPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IsWebMercator), typeof(bool), typeof(GdbSpatialPreviewControl), new PropertyMetadata(false));

    public static readonly DependencyProperty IsWebMercatorProperty = IsWebMercatorPropertyKey.DependencyProperty;

    /// <summary>
    /// True while the shown frame lies in a system the basemap can be drawn under (degrees or Web
    /// Mercator); the basemap buttons bind their IsEnabled to it.
    /// </summary>
    public bool IsWebMercator => (bool)GetValue(IsWebMercatorProperty);

    private void UpdateWebMercatorState(GeometryData? frame)
    {
        var supported = false;
        if (frame != null && frame.HasBounds)
        {
            var spatialRefName = string.IsNullOrWhiteSpace(frame.ViewSpatialRefName) ? frame.SpatialRefName : frame.ViewSpatialRefName;
            supported = BasemapTileProjection.ResolveViewportCrs(spatialRefName, frame.MinX, frame.MinY, frame.MaxX, frame.MaxY)
                is BasemapViewportCrs.Geographic or BasemapViewportCrs.WebMercator;
        }
        if (IsWebMercator != supported)
            SetValue(IsWebMercatorPropertyKey, supported);
    }

    /// <summary>
    /// Data whose extents all fall within ±180/±90, with a tiny rounding tolerance, is treated as
    /// longitude/latitude. Extents up to 2% beyond the Web Mercator half-width count as Web
    /// Mercator only if the spatial reference name also matches. Anything else gets no basemap.
    /// </summary>
    private static BasemapCoordinateMode DetectBasemapCoordinateMode(GeometryData data)
    {
        var maxAbs = Math.Max(Math.Abs(data.MinX), Math.Abs(data.MaxX));
        var maxOrd = Math.Max(Math.Abs(data.MinY), Math.Abs(data.MaxY));
        if (maxAbs <= 180.000001 && maxOrd <= 90.000001)
            return BasemapCoordinateMode.Geographic;

        if (maxAbs <= WebMercatorOrigin * 1.02 && maxOrd <= WebMercatorOrigin * 1.02 &&
            SpatialProjectionFactory.LooksLikeWebMercator(string.IsNullOrWhiteSpace(data.ViewSpatialRefName) ? data.SpatialRefName : data.ViewSpatialRefName))
            return BasemapCoordinateMode.WebMercator;

        return BasemapCoordinateMode.None;
    }

    /// <summary>
    /// Case-insensitive substring match on common Web Mercator names and identifiers; null or blank
    /// names never match.
    /// </summary>
    private static bool LooksLikeWebMercator(string spatialRefName)
    {
        if (string.IsNullOrWhiteSpace(spatialRefName))
            return false;
        return spatialRefName.IndexOf("web mercator", StringComparison.OrdinalIgnoreCase) >= 0
            || spatialRefName.IndexOf("web_mercator", StringComparison.OrdinalIgnoreCase) >= 0
            || spatialRefName.IndexOf("pseudo-mercator", StringComparison.OrdinalIgnoreCase) >= 0
            || spatialRefName.IndexOf("3857", StringComparison.OrdinalIgnoreCase) >= 0
            || spatialRefName.IndexOf("102100", StringComparison.OrdinalIgnoreCase) >= 0
            || spatialRefName.IndexOf("102113", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// At zoom z a tile spans world/2^z map units across TileSize pixels, so the best zoom is
    /// log2(world / TileSize / unitsPerPixel), where world is 360 degrees or twice the Mercator
    /// origin. Example in degrees with a TileSize of 256: scale 1000 px per degree gives
    /// log2(360/256/0.001) ≈ 10.46. That rounds to 10 and is then clamped to [minZoom, maxZoom].
    /// </summary>
    private static int PickTileZoom(BasemapCoordinateMode mode, double scale, int minZoom, int maxZoom)
    {
        // Despite the name, this is map units per screen pixel; the 1e-9 floor keeps a zero or
        // negative scale from dividing by zero.
        var metersPerMapUnit = 1.0 / Math.Max(scale, 1e-9);
        var rawZoom = mode == BasemapCoordinateMode.WebMercator
            ? Math.Log(WebMercatorOrigin * 2 / TileSize / Math.Max(metersPerMapUnit, 1e-12), 2)
            : Math.Log(360.0 / TileSize / Math.Max(metersPerMapUnit, 1e-12), 2);
        var zoom = (int)Math.Round(rawZoom);
        return Math.Max(minZoom, Math.Min(maxZoom, zoom));
    }

    /// <summary>
    /// Returns the inclusive tile index range covering the view at this zoom, with every index
    /// clamped to 0..2^zoom-1. Tile rows count downward from the top, so the view's max Y gives the
    /// smaller row; the Min/Max pairing keeps the range ordered either way.
    /// </summary>
    private static TileRange BuildTileRange(BasemapCoordinateMode mode, Bounds view, int zoom)
    {
        var maxTile = (1 << zoom) - 1;
        if (mode == BasemapCoordinateMode.WebMercator)
        {
            var minX = Math.Max(-WebMercatorOrigin, Math.Min(WebMercatorOrigin, view.MinX));
            var maxX = Math.Max(-WebMercatorOrigin, Math.Min(WebMercatorOrigin, view.MaxX));
            var minY = Math.Max(-WebMercatorOrigin, Math.Min(WebMercatorOrigin, view.MinY));
            var maxY = Math.Max(-WebMercatorOrigin, Math.Min(WebMercatorOrigin, view.MaxY));
            // Normalizes x from [-origin, origin] to [0, 1] and scales by 2^zoom. A view edge
            // exactly at +origin yields 2^zoom, which ClampTile pulls back to the last column.
            var x0 = ClampTile((int)Math.Floor((minX + WebMercatorOrigin) / (WebMercatorOrigin * 2) * (1 << zoom)), maxTile);
            var x1 = ClampTile((int)Math.Floor((maxX + WebMercatorOrigin) / (WebMercatorOrigin * 2) * (1 << zoom)), maxTile);
            // Row 0 is at the top, so rows are measured downward from +origin.
            var y0 = ClampTile((int)Math.Floor((WebMercatorOrigin - maxY) / (WebMercatorOrigin * 2) * (1 << zoom)), maxTile);
            var y1 = ClampTile((int)Math.Floor((WebMercatorOrigin - minY) / (WebMercatorOrigin * 2) * (1 << zoom)), maxTile);
            return new TileRange(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
        }

        // Latitude is clamped to the Mercator limit because the row formula diverges toward the
        // poles.
        var minLon = Math.Max(-180, Math.Min(180, view.MinX));
        var maxLon = Math.Max(-180, Math.Min(180, view.MaxX));
        var minLat = Math.Max(-WebMercatorMaxLat, Math.Min(WebMercatorMaxLat, view.MinY));
        var maxLat = Math.Max(-WebMercatorMaxLat, Math.Min(WebMercatorMaxLat, view.MaxY));
        var lonX0 = ClampTile(LonToTileX(minLon, zoom), maxTile);
        var lonX1 = ClampTile(LonToTileX(maxLon, zoom), maxTile);
        // OSM tile y 增加向南（纬度减小）。
        var tileYForSouth = ClampTile(LatToTileY(minLat, zoom), maxTile);
        var tileYForNorth = ClampTile(LatToTileY(maxLat, zoom), maxTile);
        return new TileRange(
            Math.Min(lonX0, lonX1),
            Math.Min(tileYForSouth, tileYForNorth),
            Math.Max(lonX0, lonX1),
            Math.Max(tileYForSouth, tileYForNorth));
    }

    private static int ClampTile(int value, int maxTile)
    {
        return Math.Max(0, Math.Min(maxTile, value));
    }

    private static int LonToTileX(double lon, int zoom)
    {
        return (int)Math.Floor((lon + 180.0) / 360.0 * (1 << zoom));
    }

    /// <summary>
    /// Web Mercator row formula: y = (1 - ln(tan φ + sec φ)/π)/2 · 2^zoom. Example: latitude 0 at
    /// zoom 1 gives (1 - 0)/2 · 2 = 1, the boundary between the two rows, so row 1.
    /// </summary>
    private static int LatToTileY(double lat, int zoom)
    {
        lat = Math.Max(-WebMercatorMaxLat, Math.Min(WebMercatorMaxLat, lat));
        var latRad = lat * Math.PI / 180.0;
        return (int)Math.Floor((1 - Math.Log(Math.Tan(latRad) + 1 / Math.Cos(latRad)) / Math.PI) / 2 * (1 << zoom));
    }

    /// <summary>
    /// Inverts the tile math. Row y's top edge is its north latitude and row y+1's top edge is its
    /// south latitude, which is why maxY comes from y and minY from y+1.
    /// </summary>
    private static Bounds GeographicTileBounds(int x, int y, int zoom)
    {
        var scale = 1 << zoom;
        var minX = x / (double)scale * 360.0 - 180.0;
        var maxX = (x + 1) / (double)scale * 360.0 - 180.0;
        var maxY = TileYToLat(y, zoom);
        var minY = TileYToLat(y + 1, zoom);
        return new Bounds(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Latitude of the top edge of row y, atan(sinh(π - 2πy/2^zoom)) in degrees. Row 0 gives the
    /// northern limit, y = 2^zoom gives the southern limit, and the middle boundary gives 0.
    /// </summary>
    private static double TileYToLat(int y, int zoom)
    {
        var n = Math.PI - 2.0 * Math.PI * y / (1 << zoom);
        return 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
    }

    /// <summary>
    /// Web Mercator tiles are uniform squares of worldMeters/2^zoom, with columns counted from
    /// -origin and rows counted downward from +origin.
    /// </summary>
    private static Bounds WebMercatorTileBounds(int x, int y, int zoom)
    {
        var scale = 1 << zoom;
        var worldMeters = WebMercatorOrigin * 2;
        var minX = x / (double)scale * worldMeters - WebMercatorOrigin;
        var maxX = (x + 1) / (double)scale * worldMeters - WebMercatorOrigin;
        var maxY = WebMercatorOrigin - y / (double)scale * worldMeters;
        var minY = WebMercatorOrigin - (y + 1) / (double)scale * worldMeters;
        return new Bounds(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Applies the same screen transform as the view bounds, flipping y; Min and Abs keep the
    /// rectangle positive-sized whatever the sign of scale.
    /// </summary>
    private static Rect ScreenRectForBounds(Bounds b, double scale, double offsetX, double offsetY)
    {
        var left = offsetX + b.MinX * scale;
        var right = offsetX + b.MaxX * scale;
        var top = offsetY - b.MaxY * scale;
        var bottom = offsetY - b.MinY * scale;
        return new Rect(Math.Min(left, right), Math.Min(top, bottom), Math.Abs(right - left), Math.Abs(bottom - top));
    }

    /// <summary>
    /// The Image is added to the canvas right away and filled later, so the tile takes its place in
    /// draw order before any download finishes.
    /// </summary>
    private void AddBasemapTileImage(
        BasemapProfile profile,
        AppSettings settings,
        BasemapTileLayerKind layerKind,
        Rect rect,
        int z,
        int x,
        int y,
        int requestId)
    {
        if (_basemapCanvas == null)
            return;
        // A profile that cannot build a request for this layer skips the tile without adding an
        // Image.
        if (!BasemapTileSource.TryCreateRequest(profile, settings, layerKind, z, x, y, out var tileRequest) || tileRequest == null)
            return;

        // Only the part of the tile inside the canvas is placed; slivers one pixel or thinner are
        // dropped.
        var visibleRect = new Rect(0, 0, Math.Max(0, _basemapCanvas.Width), Math.Max(0, _basemapCanvas.Height));
        var intersection = Rect.Intersect(rect, visibleRect);
        if (intersection.IsEmpty || intersection.Width <= 1 || intersection.Height <= 1)
            return;

        var image = new Image
        {
            Width = intersection.Width,
            Height = intersection.Height,
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.LowQuality);
        Canvas.SetLeft(image, intersection.X);
        Canvas.SetTop(image, intersection.Y);
        _basemapCanvas.Children.Add(image);

        var cacheKey = tileRequest.CacheKey;
        // Cached sources are already decoded and frozen, so they are applied synchronously.
        if (_tileImageCache.TryGetValue(cacheKey, out var cached))
        {
            ApplyTileSource(image, cached, rect, intersection);
            return;
        }

        // A key that failed within its cooldown window gets no new request, leaving its Image
        // empty.
        if (_tileFailureUntil.TryGetValue(cacheKey, out var failedUntil) && failedUntil > DateTime.UtcNow)
            return;

        // Not awaited: the load task catches its own exceptions and reports through the
        // dispatcher.
        _ = LoadTileIntoImageAsync(image, tileRequest, cacheKey, requestId, rect, intersection);
    }

    private async System.Threading.Tasks.Task LoadTileIntoImageAsync(
        Image image,
        BasemapTileRequest tileRequest,
        string key,
        int requestId,
        Rect tileRect,
        Rect visibleRect)
    {
        try
        {
            // Callers wanting the same key share one load task, so two draws needing the same tile
            // trigger one download.
            if (!_tileLoadTasks.TryGetValue(key, out var loadTask))
            {
                loadTask = LoadTileImageAsync(tileRequest);
                _tileLoadTasks[key] = loadTask;
            }
            // After ConfigureAwait(false) the rest may run off the UI thread, which is why every
            // touch of the shared dictionaries and the Image goes through Dispatcher.InvokeAsync.
            var source = await loadTask.ConfigureAwait(false);
            if (source == null)
            {
                await Dispatcher.InvokeAsync(() => _tileLoadTasks.Remove(key));
                return;
            }
            await Dispatcher.InvokeAsync(() =>
            {
                _tileLoadTasks.Remove(key);
                // A result for an older draw returns here before being cached or applied.
                if (requestId != _basemapRequestId)
                    return;
                _tileImageCache[key] = source;
                // Once the cache passes 256 entries it is emptied entirely rather than trimmed.
                if (_tileImageCache.Count > 256)
                    _tileImageCache.Clear();
                ApplyTileSource(image, source, tileRect, visibleRect);
            });
        }
        catch (Exception ex)
        {
            // While the dispatcher is shutting down, the failure is swallowed without being
            // recorded or reported.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;
            await Dispatcher.InvokeAsync(() =>
            {
                _tileLoadTasks.Remove(key);
                // Marks the key as failed for 45 seconds, which AddBasemapTileImage checks before
                // starting another load.
                _tileFailureUntil[key] = DateTime.UtcNow.AddSeconds(45);
                ReportBasemapFailure(BuildTileFailureMessage(ex));
            });
        }
    }

    private static void ApplyTileSource(Image image, ImageSource source, Rect tileRect, Rect visibleRect)
    {
        image.Source = CreateVisibleTileSource(source, tileRect, visibleRect);
    }

    /// <summary>
    /// The source is returned unchanged when it is not a bitmap, the tile rect is degenerate, or
    /// the visible rect matches the tile within half a pixel; otherwise the bitmap is cropped to
    /// the visible fraction. Example: a 256-pixel tile drawn 512 wide at x -128 and visible from 0
    /// to 384 maps to pixels floor(128/512·256) = 64 through ceil(512/512·256) = 256, a width of
    /// 192.
    /// </summary>
    private static ImageSource CreateVisibleTileSource(ImageSource source, Rect tileRect, Rect visibleRect)
    {
        if (source is not BitmapSource bitmap ||
            tileRect.Width <= 0 || tileRect.Height <= 0 ||
            (Math.Abs(tileRect.X - visibleRect.X) < 0.5 &&
             Math.Abs(tileRect.Y - visibleRect.Y) < 0.5 &&
             Math.Abs(tileRect.Width - visibleRect.Width) < 0.5 &&
             Math.Abs(tileRect.Height - visibleRect.Height) < 0.5))
        {
            return source;
        }

        var pixelWidth = Math.Max(1, bitmap.PixelWidth);
        var pixelHeight = Math.Max(1, bitmap.PixelHeight);
        var left = ClampInt((int)Math.Floor((visibleRect.X - tileRect.X) / tileRect.Width * pixelWidth), 0, pixelWidth - 1);
        var top = ClampInt((int)Math.Floor((visibleRect.Y - tileRect.Y) / tileRect.Height * pixelHeight), 0, pixelHeight - 1);
        // Right and bottom are clamped to at least one past left and top, so the crop is never
        // empty.
        var right = ClampInt((int)Math.Ceiling((visibleRect.Right - tileRect.X) / tileRect.Width * pixelWidth), left + 1, pixelWidth);
        var bottom = ClampInt((int)Math.Ceiling((visibleRect.Bottom - tileRect.Y) / tileRect.Height * pixelHeight), top + 1, pixelHeight);

        var cropped = new CroppedBitmap(bitmap, new Int32Rect(left, top, right - left, bottom - top));
        // Frozen so the cropped bitmap can be used from any thread.
        cropped.Freeze();
        return cropped;
    }

    private static int ClampInt(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Download and decode run off the UI thread; freezing the BitmapImage lets the UI thread use
    /// it and lets the cache share it.
    /// </summary>
    private static async System.Threading.Tasks.Task<ImageSource?> LoadTileImageAsync(BasemapTileRequest tileRequest)
    {
        var bytes = await DownloadTileBytesWithRetryAsync(tileRequest, tileRequest.Url).ConfigureAwait(false);

        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the stream can be disposed when the method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Makes at most two attempts with a 180 ms pause between them. The gate is held only around
    /// each download, not across the delay. The exception filter catches only the first attempt, so
    /// a second failure propagates unchanged.
    /// </summary>
    private static async System.Threading.Tasks.Task<byte[]> DownloadTileBytesWithRetryAsync(BasemapTileRequest tileRequest, string url)
    {
        Exception? firstError = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // The gate is a static field shared by every instance of the control, so it
                // throttles tile downloads across all previews.
                await s_tileLoadGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    return await DownloadTileBytesAsync(tileRequest, url).ConfigureAwait(false);
                }
                finally
                {
                    s_tileLoadGate.Release();
                }
            }
            catch (Exception ex) when (attempt == 0)
            {
                firstError = ex;
                await System.Threading.Tasks.Task.Delay(180).ConfigureAwait(false);
            }
        }

        throw firstError ?? new HttpRequestException("瓦片下载失败。");
    }

    private static async System.Threading.Tasks.Task<byte[]> DownloadTileBytesAsync(BasemapTileRequest tileRequest, string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        BasemapTileSource.ApplyHeaders(request, tileRequest);
        // ResponseHeadersRead lets the status check happen before the body is read.
        using var response = await s_tileHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(BasemapDiagnostics.DescribeHttpFailure(tileRequest.Profile, response.StatusCode));

        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        // Bodies of 32 bytes or fewer, and bodies failing the image check, become exceptions
        // instead of broken images, so they go through the failure cooldown and reporting.
        if (bytes.Length <= 32)
            throw new InvalidOperationException("底图服务返回空白瓦片。");
        if (!BasemapDiagnostics.LooksLikeImage(bytes))
            throw new InvalidOperationException("底图服务返回的内容不是图片，可能是 Key、限额或服务配置问题。");
        return bytes;
    }

    /// <summary>
    /// Timeouts get a fixed message, and HTTP and invalid-content errors keep their own text. Any
    /// message that does not already name one of the two fallback basemaps gets a hint appended
    /// suggesting a switch to them.
    /// </summary>
    private static string BuildTileFailureMessage(Exception ex)
    {
        var message = ex switch
        {
            System.Threading.Tasks.TaskCanceledException => "底图请求超时，请检查网络或切换 Esri/高德备用底图。",
            HttpRequestException http when !string.IsNullOrWhiteSpace(http.Message) => http.Message,
            InvalidOperationException invalid when !string.IsNullOrWhiteSpace(invalid.Message) => invalid.Message,
            _ => string.IsNullOrWhiteSpace(ex.Message) ? "底图瓦片加载失败。" : ex.Message
        };
        if (message.IndexOf("Esri", StringComparison.OrdinalIgnoreCase) < 0 &&
            message.IndexOf("高德", StringComparison.OrdinalIgnoreCase) < 0)
            message += " 可切换 Esri/高德备用底图。";
        return message;
    }

    /// <summary>
    /// Blank text and exact repeats of the last message are skipped, so many tiles failing the same
    /// way update the status line once per draw.
    /// </summary>
    private void ReportBasemapFailure(string message)
    {
        if (string.IsNullOrWhiteSpace(message) || string.Equals(_lastBasemapFailureMessage, message, StringComparison.Ordinal))
            return;
        _lastBasemapFailureMessage = message;
        TxtPreviewStatus.Text = "底图加载失败：" + message;
    }

    /// <summary>
    /// Pins a semi-transparent attribution box 8 px from the canvas's bottom-right corner; nothing
    /// is added when the attribution setting is blank.
    /// </summary>
    private void AddAttribution(AppSettings settings, double viewW, double viewH)
    {
        if (_basemapCanvas == null || string.IsNullOrWhiteSpace(settings.BasemapAttribution))
            return;
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new TextBlock { Text = settings.BasemapAttribution, FontSize = 10, Foreground = Theme.TextSecondary }
        };
        Canvas.SetRight(border, 8);
        Canvas.SetBottom(border, 8);
        _basemapCanvas.Children.Add(border);
    }
}
