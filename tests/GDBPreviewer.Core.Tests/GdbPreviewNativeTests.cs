/*
 * Exercises the native preview renderer end to end. Each test builds a real data source with the
 * ogr2ogr command-line tool, opens it through GdbPreviewNative.TryOpenDataSource, and then renders
 * frames, hit-tests or reads lazy statistics from the resulting session. Request fixes a 100x100
 * viewport at one map unit per pixel, so PixelAt can turn map coordinates straight into buffer
 * offsets and compare colours. Every generated file lives under a temporary folder made per test
 * instance and deleted in Dispose.
 */
using System.Diagnostics;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Core.Tests;

// gdbpreview_native.dll (the renderer stand-in) driven through GdbPreviewNative and its sessions the
// way the map control calls them. Needs LD_LIBRARY_PATH set to native/build/bin.
public sealed class GdbPreviewNativeTests : IDisposable
{
    /// <summary>
    /// The four colours are all distinct, so a single pixel's value read back as a little-endian
    /// UInt32 tells whether background, outline, fill or point was drawn there.
    /// </summary>
    private const uint Background = 0xFFFFFFFF, Line = 0xFF0000FF, Fill = 0xFFFF0000, Point = 0xFF00FF00;

    /// <summary>
    /// Each test instance gets its own folder, so the fixed file names the helpers use cannot
    /// collide between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gdbp-native-").FullName;

    /// <summary>
    /// A recursive delete is needed because the helpers leave a .gdb folder and shapefile side
    /// files, not just single files.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    // A square polygon (10..40) and points at (70,70), (20,80) and (500,500) in one plane.
    private const string Features = """
        {"type":"FeatureCollection","features":[
        {"type":"Feature","properties":{"n":1},"geometry":{"type":"Polygon","coordinates":[[[10,10],[40,10],[40,40],[10,40],[10,10]]]}},
        {"type":"Feature","properties":{"n":2},"geometry":{"type":"Point","coordinates":[70,70]}},
        {"type":"Feature","properties":{"n":3},"geometry":{"type":"Point","coordinates":[20,80]}},
        {"type":"Feature","properties":{"n":4},"geometry":{"type":"Point","coordinates":[500,500]}}
        ]}
        """;

    // Layer 0 "poly" holds the polygon, layer 1 "pts" the three points.
    private string MakeGdb()
    {
        var json = Path.Combine(_root, "in.geojson");
        File.WriteAllText(json, Features);
        var gdb = Path.Combine(_root, "t.gdb");
        // Both layers come from the same GeoJSON, split with -where on property n: n=1 keeps the
        // polygon, and n>1 keeps the three points.
        Ogr2Ogr("-f", "OpenFileGDB", gdb, json, "-nln", "poly", "-nlt", "POLYGON", "-where", "n=1");
        // -update opens the .gdb written just above, so the points become its second layer and the
        // tests can rely on poly being index 0 and pts index 1.
        Ogr2Ogr("-f", "OpenFileGDB", "-update", gdb, json, "-nln", "pts", "-nlt", "POINT", "-where", "n>1");
        return gdb;
    }

    private string MakeShapefile()
    {
        var json = Path.Combine(_root, "in.geojson");
        File.WriteAllText(json, Features);
        var shp = Path.Combine(_root, "pts.shp");
        // Only the three points are kept; the polygon is filtered out with -where.
        Ogr2Ogr("-f", "ESRI Shapefile", shp, json, "-where", "n>1");
        return shp;
    }

    /// <summary>
    /// Arguments go through ArgumentList one by one, so paths need no quoting. A non-zero exit
    /// fails the test, with the tool's stderr as the message.
    /// </summary>
    private static void Ogr2Ogr(params string[] args)
    {
        var start = new ProcessStartInfo("ogr2ogr") { RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // stderr is read to its end before WaitForExit, so a full pipe cannot block the child
        // while the test waits on it.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    /// <summary>
    /// A refused open fails the test with the native error text; after a successful open the
    /// session is non-null, hence the null-forgiving return.
    /// </summary>
    private static GdbPreviewNativeSession Open(string path, int sourceKind)
    {
        Assert.True(GdbPreviewNative.TryOpenDataSource(path, sourceKind, out var session, out var error), error);
        return session!;
    }

    // A 100x100 frame over 0..100 at one map unit per pixel, with the tile-cache flag the viewport sets.
    private static NativePreviewFrameRequestV4 Request(int requestId, uint background, params NativePreviewLayerV2[] layers) =>
        new(requestId, layers, 0, 0, 100, 100, 100, 100, 1.0, 200_000, 2_000_000, 10_000, 128,
            GdbPreviewNative.ViewportFlagEnableTileCache, background, Line, Fill, Point);

    /// <summary>
    /// Row 0 of the buffer is the top of the map, so y is flipped with 100 - y. Example: (25.5,
    /// 25.5) reads row (int)74.5 = 74 at byte 74 * Stride + 25 * 4.
    /// </summary>
    private static uint PixelAt(NativePreviewFrameResult frame, double x, double y) =>
        BitConverter.ToUInt32(frame.Pixels, (int)(100 - y) * frame.Stride + (int)x * 4);

    [Fact]
    public void Runtime_is_available_and_reports_a_version()
    {
        Assert.True(GdbPreviewNative.IsAvailable);
        Assert.False(string.IsNullOrWhiteSpace(GdbPreviewNative.Version));
    }

    [Fact]
    public void Viewport_frame_has_the_requested_size_and_draws_each_feature_in_its_colour_over_the_background()
    {
        using var session = Open(MakeGdb(), 0);

        // Layer 0 (polygon) and layer 1 (points) of the same session are drawn into one frame.
        Assert.True(GdbPreviewNative.TryRenderViewportFrameV5(
            Request(7, Background, new(session, 0, 0), new(session, 1, 0)), out var frame), frame.ErrorMessage);

        Assert.Equal((7, 100, 100), (frame.RequestId, frame.Width, frame.Height));
        Assert.True(frame.Stride >= 400 && frame.Pixels.Length >= frame.Stride * frame.Height);
        // Samples sit half a pixel in: (25.5,25.5) is inside the square, (10.5,25.5) on its left
        // edge at x=10, (70.5,70.5) on a point, and (55.5,55.5) on empty map.
        Assert.Equal(Fill, PixelAt(frame, 25.5, 25.5));
        Assert.Equal(Line, PixelAt(frame, 10.5, 25.5));
        Assert.Equal(Point, PixelAt(frame, 70.5, 70.5));
        Assert.Equal(Background, PixelAt(frame, 55.5, 55.5));
        // The counts the map control's frame checks read: nothing folded or degraded, everything in view drawn.
        Assert.False(frame.Degraded);
        Assert.Equal(0, frame.FoldedGeometries + frame.PolygonRenderedAsBox + frame.PolygonRenderedAsPoint + frame.SkippedBudgetFeatures);
        // Three features are drawn: the square plus the points at (70,70) and (20,80); the point
        // at (500,500) lies outside 0..100.
        Assert.Equal((3L, 3L, 1L), (frame.DrawnFeatures, frame.VisibleFeatures, frame.PolygonRenderedAsFill));
        // Every 4-byte chunk of the buffer that differs from the background must be counted in
        // WrittenPixels.
        Assert.Equal(frame.Pixels.Chunk(4).Count(p => BitConverter.ToUInt32(p) != Background), frame.WrittenPixels);
        // The drawn pixel extent must cover the extent the renderer expected, so nothing in view
        // was left out.
        Assert.True(frame.RenderedPixelMinX <= frame.ExpectedPixelMinX && frame.RenderedPixelMinY <= frame.ExpectedPixelMinY &&
                    frame.RenderedPixelMaxX >= frame.ExpectedPixelMaxX && frame.RenderedPixelMaxY >= frame.ExpectedPixelMaxY);
    }

    [Fact]
    public void Composite_layer_frame_keeps_undrawn_pixels_transparent_and_blends_a_translucent_fill()
    {
        using var session = Open(MakeGdb(), 0);
        // The with-expression copies the request and changes only the fill to one with alpha 0x80,
        // over a fully transparent zero background; only the polygon layer is drawn.
        var request = Request(8, 0x00000000, new NativePreviewLayerV2(session, 0, 0)) with { FillBgra = 0x80FF0000 };

        Assert.True(GdbPreviewNative.TryRenderViewportFrameV5(request, out var frame), frame.ErrorMessage);

        Assert.Equal(0u, PixelAt(frame, 55.5, 55.5));
        // Over a transparent background, the translucent fill is expected back unchanged rather
        // than mixed with another colour.
        Assert.Equal(0x80FF0000u, PixelAt(frame, 25.5, 25.5));
    }

    [Fact]
    public void Hit_test_returns_the_fid_of_the_point_under_the_cursor_and_no_hit_elsewhere()
    {
        using var session = Open(MakeShapefile(), 1);

        // (20.4,79.7) with tolerance 1.0 lies next to the point at (20,80), the second of the
        // shapefile's n>1 features and so FID 1.
        Assert.True(session.TryHitTestPoint(0, 20.4, 79.7, 1.0, out var hit));
        Assert.True(hit.Hit && hit.DirectRead);
        Assert.Equal(1, hit.Fid);

        // At (50,50) no point is within tolerance, yet the call still succeeds, reporting Hit
        // false and Fid -1.
        Assert.True(session.TryHitTestPoint(0, 50, 50, 1.0, out var miss));
        Assert.False(miss.Hit);
        Assert.Equal(-1, miss.Fid);
    }

    [Fact]
    public void Lazy_statistics_count_the_features_of_the_last_rendered_viewport()
    {
        using var session = Open(MakeGdb(), 0);
        // Before any render the session has no viewport to report on, so the query fails.
        Assert.False(session.TryQueryViewportLazyStats(1, out var before));
        Assert.False(before.Succeeded);

        Assert.True(GdbPreviewNative.TryRenderViewportFrameV5(Request(9, Background, new NativePreviewLayerV2(session, 1, 0)), out var frame));
        Assert.True(session.TryQueryViewportLazyStats(1, out var lazy), lazy.ErrorMessage);

        // Two of the three points lie in the viewport; the one at (500,500) does not count.
        Assert.Equal(1, lazy.LayerIndex);
        Assert.Equal((2L, 2L, 2L), (lazy.ScannedFeatures, lazy.ParticipatedFeatures, lazy.VisibleFeatures));
        // The statistics describe the frame just rendered, so the written-pixel counts must agree.
        Assert.Equal(frame.WrittenPixels, lazy.WrittenPixels);
        // This echoes the 128 tile size passed in Request.
        Assert.Equal(128, lazy.TileSize);
    }

    [Fact]
    public void Failures_come_back_with_the_native_error_text()
    {
        // A failed open returns false with a null session and an error that names the path.
        Assert.False(GdbPreviewNative.TryOpenDataSource(Path.Combine(_root, "missing.gdb"), 0, out var none, out var openError));
        Assert.Null(none);
        Assert.Contains("missing.gdb", openError);

        using var session = Open(MakeShapefile(), 1);
        // The shapefile has a single layer, so index 3 is out of range for both rendering and hit
        // testing.
        Assert.False(GdbPreviewNative.TryRenderViewportFrameV5(Request(10, Background, new NativePreviewLayerV2(session, 3, 1)), out var badLayer));
        Assert.Contains("layer index 3", badLayer.ErrorMessage);
        Assert.False(session.TryHitTestPoint(3, 70, 70, 1.0, out var badHit));
        Assert.Contains("layer index 3", badHit.Reason);
    }
}
