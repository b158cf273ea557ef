/*
 * Turns a viewport extent and the map's screen transform into the list of basemap tiles to draw
 * and the pixel rectangle each tile covers. BuildPlacements first classifies the viewport's
 * coordinate system. It then picks a zoom from the screen scale and computes the inclusive range
 * of tile columns and rows covering the extent, lowering the zoom until that range fits the tile
 * budget. Finally it maps each tile's bounds to screen pixels with the same scale and offsets the
 * data uses. Three grids are handled: square Web Mercator in metres, the same grid expressed in
 * degrees, and a TiandituGeographic grid with twice as many columns as rows.
 */
using System.Windows;

namespace GdbSchemaParser;

/// <summary>
/// Computes tile PLACEMENTS (tile coordinates + screen-space rects) for the
/// currently displayed viewport. The viewport's extent is provided by the caller;
/// the map's internal screen scale picks the zoom level and sizes each tile's
/// on-screen rect so the basemap lines up with the data.
/// </summary>
internal static class BasemapTileProjection
{
    /// <summary>
    /// Pixel width and height of one tile image; the zoom-zero resolution is the full grid width
    /// divided by this.
    /// </summary>
    public const int TileSize = 256;
    /// <summary>
    /// Half the Web Mercator world width in metres, so projected X and Y both run from minus to
    /// plus this value.
    /// </summary>
    public const double WebMercatorOrigin = 20037508.342789244;
    /// <summary>
    /// Latitude where the square Mercator grid ends; degree extents are clamped to it before rows
    /// are picked.
    /// </summary>
    public const double WebMercatorMaxLat = 85.05112878;

    public static BasemapViewportCrs ResolveViewportCrs(string? spatialRefName, double minX, double minY, double maxX, double maxY)
    {
        var extentMaxAbsX = Math.Max(Math.Abs(minX), Math.Abs(maxX));
        var extentMaxAbsY = Math.Max(Math.Abs(minY), Math.Abs(maxY));

        // The extent alone decides first, with a tiny tolerance for rounding: (100, 20)-(120, 40)
        // is Geographic whatever the name says.
        if (extentMaxAbsX <= 180.000001 && extentMaxAbsY <= 90.000001)
        {
            return BasemapViewportCrs.Geographic;
        }

        var canonicalName = spatialRefName ?? string.Empty;
        // Larger extents count as Web Mercator only within 2% beyond the grid bound and with a
        // matching name; otherwise a geographic-looking name still gives Geographic, and anything
        // else is UnsupportedProjected.
        if (extentMaxAbsX <= WebMercatorOrigin * 1.02 &&
            extentMaxAbsY <= WebMercatorOrigin * 1.02 &&
            SpatialProjectionFactory.LooksLikeWebMercator(canonicalName))
        {
            return BasemapViewportCrs.WebMercator;
        }

        if (SpatialProjectionFactory.LooksLikeGeographic(canonicalName))
        {
            return BasemapViewportCrs.Geographic;
        }

        return BasemapViewportCrs.UnsupportedProjected;
    }

    public static BasemapTileProjectionResult BuildPlacements(
        BasemapProfile profile,
        BasemapMapBounds view,
        string? viewSpatialRefName,
        double viewW,
        double viewH,
        double scale,
        double offsetX,
        double offsetY,
        int minZoom,
        int maxZoom,
        int maxTiles)
    {
        // Unsupported systems get no tiles, zoom 0 and a user-facing message in place of a
        // warning.
        var mode = ResolveViewportCrs(viewSpatialRefName, view.MinX, view.MinY, view.MaxX, view.MaxY);
        if (mode == BasemapViewportCrs.UnsupportedProjected)
        {
            return new BasemapTileProjectionResult(
                mode,
                0,
                Array.Empty<BasemapTilePlacement>(),
                "当前坐标系暂不能自动重投影到底图，请使用经纬度或 WebMercator 数据。外部投影桥接接口已预留。");
        }

        if (mode == BasemapViewportCrs.Unknown)
        {
            return new BasemapTileProjectionResult(
                mode,
                0,
                Array.Empty<BasemapTilePlacement>(),
                "无可用视口坐标系。");
        }

        var desiredZoom = PickDesiredZoom(profile.TileMatrixSet, mode, scale);
        // The scale-based zoom is clamped to the caller's range, e.g. a desired 11 with maxZoom 9
        // becomes 9.
        var zoom = Math.Max(minZoom, Math.Min(maxZoom, desiredZoom));
        var range = BuildTileRange(profile.TileMatrixSet, mode, view, zoom);

        // Each lower zoom halves the tile count along each axis, roughly quartering the total. The
        // loop stops at minZoom even if the range still exceeds maxTiles, and every tile of that
        // range is then placed.
        while (range.Count > maxTiles && zoom > minZoom)
        {
            zoom--;
            range = BuildTileRange(profile.TileMatrixSet, mode, view, zoom);
        }

        var placements = new List<BasemapTilePlacement>(Math.Min(range.Count, maxTiles));
        if (range.Count <= 0)
        {
            return new BasemapTileProjectionResult(mode, zoom, placements, string.Empty);
        }

        for (var x = range.MinX; x <= range.MaxX; x++)
        {
            for (var y = range.MinY; y <= range.MaxY; y++)
            {
                // Tile bounds come out in the viewport's own units, metres or degrees, so the
                // data's transform applies to them unchanged.
                var tileBounds = TileBoundsForViewportCrs(profile.TileMatrixSet, mode, x, y, zoom);
                var rect = ScreenRectForBounds(tileBounds, scale, offsetX, offsetY);
                // Tiles one pixel wide or high, or smaller, are dropped instead of being drawn as
                // slivers.
                if (rect.Width <= 1 || rect.Height <= 1)
                {
                    continue;
                }

                placements.Add(new BasemapTilePlacement(x, y, zoom, rect));
            }
        }

        // Only GCJ-02 profiles attach a warning that other data may appear offset; all other
        // profiles return an empty warning.
        var warning = profile.CoordinateSystem == BasemapCoordinateSystem.Gcj02WebMercator
            ? "高德底图使用 GCJ-02 坐标体系，非 GCJ-02 数据可能存在偏移。"
            : string.Empty;
        return new BasemapTileProjectionResult(mode, zoom, placements, warning);
    }

    private static int PickZoom(BasemapTileMatrixSet tileMatrixSet, BasemapViewportCrs mode, double scale, int minZoom, int maxZoom)
    {
        return Math.Max(minZoom, Math.Min(maxZoom, PickDesiredZoom(tileMatrixSet, mode, scale)));
    }

    /// <summary>
    /// Scale is pixels per map unit, so its inverse is map units per pixel, and the zoom is the
    /// rounded base-2 log of the zoom-zero resolution over that. Example for WebMercator: scale
    /// 0.01 gives 100 m per pixel, and 40075016.69 / 256 ≈ 156543 m per pixel at zoom 0. Then
    /// 156543 / 100 ≈ 1565, whose log2 ≈ 10.6 rounds to 11.
    /// </summary>
    private static int PickDesiredZoom(BasemapTileMatrixSet tileMatrixSet, BasemapViewportCrs mode, double scale)
    {
        // The floors keep a zero or negative scale from dividing by zero and keep the logarithm
        // finite.
        var metersPerPixel = 1.0 / Math.Max(scale, 1e-09);
        const double earthEquatorMeters = 40075016.6855785;
        const double webMercatorMetersPerPixelAtZoomZero = earthEquatorMeters / TileSize;
        const double geographicDegreesPerPixelAtZoomZero = 360.0 / TileSize;
        const double tiandituGeographicDegreesPerPixelAtZoomZero = 360.0 / TileSize;

        // Geographic viewports measure in degrees, so this value is in degrees per pixel: 1.40625
        // for both the Mercator grid in degrees and TiandituGeographic.
        var metersPerPixelAtZoomZero = tileMatrixSet == BasemapTileMatrixSet.TiandituGeographic
            ? tiandituGeographicDegreesPerPixelAtZoomZero
            : mode == BasemapViewportCrs.WebMercator
                ? webMercatorMetersPerPixelAtZoomZero
                : geographicDegreesPerPixelAtZoomZero;
        var desiredZoom = (int)Math.Round(Math.Log(metersPerPixelAtZoomZero / Math.Max(metersPerPixel, 1e-12), 2));
        // TiandituGeographic never goes below zoom 1 here, before the caller's clamp is applied.
        if (tileMatrixSet == BasemapTileMatrixSet.TiandituGeographic)
        {
            desiredZoom = Math.Max(1, desiredZoom);
        }

        return desiredZoom;
    }

    /// <summary>
    /// Bounds are clamped to the grid first and indices to 0..2^zoom−1 afterwards, because an edge
    /// lying exactly on the grid's far side maps to index 2^zoom.
    /// </summary>
    private static TileRange BuildTileRange(BasemapTileMatrixSet tileMatrixSet, BasemapViewportCrs mode, BasemapMapBounds view, int zoom)
    {
        if (tileMatrixSet == BasemapTileMatrixSet.TiandituGeographic)
        {
            return BuildTiandituGeographicTileRange(view, zoom);
        }

        var max = (1 << zoom) - 1;
        if (mode == BasemapViewportCrs.WebMercator)
        {
            var minX = Clamp(view.MinX, -WebMercatorOrigin, WebMercatorOrigin);
            var maxX = Clamp(view.MaxX, -WebMercatorOrigin, WebMercatorOrigin);
            var minY = Clamp(view.MinY, -WebMercatorOrigin, WebMercatorOrigin);
            var maxY = Clamp(view.MaxY, -WebMercatorOrigin, WebMercatorOrigin);
            // Columns count from the west edge and rows from the north edge, hence origin minus Y.
            // At zoom 2, X = 0 gives floor(0.5 × 4) = 2, and minY = −origin gives row 4, clamped
            // to 3.
            var xMin = ClampTile((int)Math.Floor((minX + WebMercatorOrigin) / (WebMercatorOrigin * 2.0) * (1 << zoom)), max);
            var xMax = ClampTile((int)Math.Floor((maxX + WebMercatorOrigin) / (WebMercatorOrigin * 2.0) * (1 << zoom)), max);
            var yMin = ClampTile((int)Math.Floor((WebMercatorOrigin - maxY) / (WebMercatorOrigin * 2.0) * (1 << zoom)), max);
            var yMax = ClampTile((int)Math.Floor((WebMercatorOrigin - minY) / (WebMercatorOrigin * 2.0) * (1 << zoom)), max);
            // Min and Max keep the range ordered even if the view's bounds arrive swapped.
            return new TileRange(Math.Min(xMin, xMax), Math.Min(yMin, yMax), Math.Max(xMin, xMax), Math.Max(yMin, yMax));
        }

        var minLon = Clamp(view.MinX, -180.0, 180.0);
        var maxLon = Clamp(view.MaxX, -180.0, 180.0);
        var minLat = Clamp(view.MinY, -WebMercatorMaxLat, WebMercatorMaxLat);
        var maxLat = Clamp(view.MaxY, -WebMercatorMaxLat, WebMercatorMaxLat);

        var geoXMin = ClampTile(LonToTileX(minLon, zoom), max);
        var geoXMax = ClampTile(LonToTileX(maxLon, zoom), max);
        var geoYMin = ClampTile(LatToTileY(maxLat, zoom), max);
        var geoYMax = ClampTile(LatToTileY(minLat, zoom), max);
        return new TileRange(Math.Min(geoXMin, geoXMax), Math.Min(geoYMin, geoYMax), Math.Max(geoXMin, geoXMax), Math.Max(geoYMin, geoYMax));
    }

    /// <summary>
    /// Mirrors the grid and unit choice made in BuildTileRange so that indices and bounds agree.
    /// </summary>
    private static BasemapMapBounds TileBoundsForViewportCrs(BasemapTileMatrixSet tileMatrixSet, BasemapViewportCrs viewportCrs, int x, int y, int zoom)
    {
        return tileMatrixSet == BasemapTileMatrixSet.TiandituGeographic
            ? TiandituGeographicTileBounds(x, y, zoom)
            : viewportCrs == BasemapViewportCrs.WebMercator
                ? WebMercatorTileBounds(x, y, zoom)
                : GeographicTileBounds(x, y, zoom);
    }

    /// <summary>
    /// Equal-angle grid with 2^zoom columns over 360° and 2^(zoom−1) rows over 180°, so tiles are
    /// square in degrees. At zoom 3 there are 8 × 4 tiles of 45°: longitude 100 gives floor(280 /
    /// 360 × 8) = 6, and latitude 30 gives floor(60 / 180 × 4) = 1.
    /// </summary>
    private static TileRange BuildTiandituGeographicTileRange(BasemapMapBounds view, int zoom)
    {
        var columns = 1 << zoom;
        // Zoom 0 still gets one row, so a single 360° × 180° tile covers the globe.
        var rows = 1 << Math.Max(0, zoom - 1);
        var maxX = columns - 1;
        var maxY = rows - 1;
        var minLon = Clamp(view.MinX, -180.0, 180.0);
        var maxLon = Clamp(view.MaxX, -180.0, 180.0);
        var minLat = Clamp(view.MinY, -90.0, 90.0);
        var maxLat = Clamp(view.MaxY, -90.0, 90.0);

        var xMin = ClampTile((int)Math.Floor((minLon + 180.0) / 360.0 * columns), maxX);
        var xMax = ClampTile((int)Math.Floor((maxLon + 180.0) / 360.0 * columns), maxX);
        var yMin = ClampTile((int)Math.Floor((90.0 - maxLat) / 180.0 * rows), maxY);
        var yMax = ClampTile((int)Math.Floor((90.0 - minLat) / 180.0 * rows), maxY);
        return new TileRange(Math.Min(xMin, xMax), Math.Min(yMin, yMax), Math.Max(xMin, xMax), Math.Max(yMin, yMax));
    }

    /// <summary>
    /// Inverse of the range calculation: columns start at −180 and rows at the north pole, so zoom
    /// 1 tile (1, 0) spans longitude 0..180 and latitude −90..90.
    /// </summary>
    private static BasemapMapBounds TiandituGeographicTileBounds(int x, int y, int zoom)
    {
        var columns = 1 << zoom;
        var rows = 1 << Math.Max(0, zoom - 1);
        var lonStep = 360.0 / columns;
        var latStep = 180.0 / rows;
        var minLon = -180.0 + x * lonStep;
        var maxLon = minLon + lonStep;
        var maxLat = 90.0 - y * latStep;
        var minLat = maxLat - latStep;
        return new BasemapMapBounds(minLon, minLat, maxLon, maxLat);
    }

    private static int ClampTile(int value, int maxTile)
    {
        return Math.Max(0, Math.Min(maxTile, value));
    }

    private static double Clamp(double value, double min, double max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    private static int LonToTileX(double lon, int zoom)
    {
        return (int)Math.Floor((lon + 180.0) / 360.0 * (1 << zoom));
    }

    /// <summary>
    /// At latitude 0, tan + sec is 1 and its log is 0, so the row is half the grid, e.g. 2 at zoom
    /// 2; the clamp keeps the log finite near the poles.
    /// </summary>
    private static int LatToTileY(double lat, int zoom)
    {
        lat = Clamp(lat, -WebMercatorMaxLat, WebMercatorMaxLat);
        var rad = lat * Math.PI / 180.0;
        return (int)Math.Floor((1 - Math.Log(Math.Tan(rad) + 1 / Math.Cos(rad)) / Math.PI) / 2 * (1 << zoom));
    }

    /// <summary>
    /// Rows are unevenly tall in latitude, so on a degree-scaled screen each tile sits at its true
    /// latitudes; the bottom edge comes from row y + 1 because rows grow southward.
    /// </summary>
    private static BasemapMapBounds GeographicTileBounds(int x, int y, int zoom)
    {
        var n = (double)(1 << zoom);
        var minLon = x / n * 360.0 - 180.0;
        var maxLon = (x + 1) / n * 360.0 - 180.0;
        var minLat = TileYToLat(y + 1, zoom);
        var maxLat = TileYToLat(y, zoom);
        return new BasemapMapBounds(minLon, minLat, maxLon, maxLat);
    }

    /// <summary>
    /// Inverse of LatToTileY: row 0 gives atan(sinh π) ≈ 85.0511°, the grid's north edge.
    /// </summary>
    private static double TileYToLat(int y, int zoom)
    {
        var n = Math.PI - 2.0 * Math.PI * y / (1 << zoom);
        return 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
    }

    /// <summary>
    /// Zoom 1 tile (0, 0) is the north-west quadrant, with X from −origin to 0 and Y from 0 to
    /// origin.
    /// </summary>
    private static BasemapMapBounds WebMercatorTileBounds(int x, int y, int zoom)
    {
        var n = (double)(1 << zoom);
        var extent = WebMercatorOrigin * 2.0;
        var xMin = x / n * extent - WebMercatorOrigin;
        var xMax = (x + 1) / n * extent - WebMercatorOrigin;
        var yTop = WebMercatorOrigin - y / n * extent;
        var yBottom = WebMercatorOrigin - (y + 1) / n * extent;
        return new BasemapMapBounds(xMin, yBottom, xMax, yTop);
    }

    /// <summary>
    /// Screen X grows with map X, while screen Y is flipped so that north is up. With scale 2,
    /// offsets (100, 300) and bounds (0, 0)-(10, 10), this gives x 100..120 and y 280..300, a 20 ×
    /// 20 rect. Min and Abs keep the rect valid under a negative scale.
    /// </summary>
    private static Rect ScreenRectForBounds(BasemapMapBounds b, double scale, double offsetX, double offsetY)
    {
        var x0 = offsetX + b.MinX * scale;
        var x1 = offsetX + b.MaxX * scale;
        var y0 = offsetY - b.MaxY * scale;
        var y1 = offsetY - b.MinY * scale;
        return new Rect(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0));
    }

    /// <summary>
    /// Inclusive index range whose Count is columns times rows, e.g. (2, 1)-(4, 3) holds 9 tiles;
    /// an inverted range counts as 0.
    /// </summary>
    private readonly struct TileRange
    {
        public TileRange(int minX, int minY, int maxX, int maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            Count = maxX >= minX && maxY >= minY ? (maxX - minX + 1) * (maxY - minY + 1) : 0;
        }

        public int MinX { get; }
        public int MinY { get; }
        public int MaxX { get; }
        public int MaxY { get; }
        public int Count { get; }
    }
}
