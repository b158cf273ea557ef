using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.App.Tests;

/// <summary>
/// The parts of the map preview that run without the WPF runtime. Tile placement
/// (BasemapTileProjection.BuildPlacements, whose placements carry a System.Windows.Rect) and the
/// annotation label cache store (its label type is nested in the WPF control) load WPF assemblies
/// and cannot run on this host.
/// </summary>
public sealed class SpatialTests
{
    private const string WebMercatorName = "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)";

    [Fact]
    public void Viewport_crs_decides_between_web_mercator_degrees_and_unsupported_systems()
    {
        const double origin = BasemapTileProjection.WebMercatorOrigin;

        // Degree-sized extents are geographic whatever the name says.
        Assert.Equal(BasemapViewportCrs.Geographic, BasemapTileProjection.ResolveViewportCrs(WebMercatorName, 100, 20, 120, 40));
        // Metre extents count as Web Mercator only with a matching name and within 2% of the grid.
        Assert.Equal(BasemapViewportCrs.WebMercator, BasemapTileProjection.ResolveViewportCrs(WebMercatorName, -5e6, 2e6, -4e6, 3e6));
        Assert.Equal(BasemapViewportCrs.WebMercator, BasemapTileProjection.ResolveViewportCrs(WebMercatorName, -origin * 1.01, 0, 0, 1e6));
        Assert.Equal(BasemapViewportCrs.UnsupportedProjected, BasemapTileProjection.ResolveViewportCrs("Unnamed metres", -5e6, 2e6, -4e6, 3e6));
        Assert.Equal(BasemapViewportCrs.UnsupportedProjected,
            BasemapTileProjection.ResolveViewportCrs("CGCS2000_3_Degree_GK_CM_117E", 500_000, 3_000_000, 510_000, 3_010_000));
        Assert.Equal(BasemapViewportCrs.Geographic,
            BasemapTileProjection.ResolveViewportCrs("GCS_WGS_1984", 500_000, 3_000_000, 510_000, 3_010_000));
    }

    [Fact]
    public void Memory_manager_evicts_lower_priority_entries_first()
    {
        var manager = MemoryManager.Instance;
        var prefix = "spatial-test-" + Guid.NewGuid().ToString("N") + "-";
        try
        {
            Assert.True(manager.TryCache(prefix + "normal", new object(), 1024, CachePriority.Normal));
            Assert.True(manager.TryCache(prefix + "low", new object(), 1024, CachePriority.Low));
            // A huge high-priority entry pushes the total over the eviction target; one entry of
            // three may go, and it is the low one.
            Assert.True(manager.TryCache(prefix + "high", new object(), 1L << 42, CachePriority.High));

            Assert.False(manager.Contains(prefix + "low"));
            Assert.True(manager.Contains(prefix + "normal"));
            Assert.True(manager.Contains(prefix + "high"));
        }
        finally
        {
            manager.RemoveByPrefix(prefix);
        }
    }
}
