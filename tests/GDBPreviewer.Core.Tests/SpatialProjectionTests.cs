using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Core.Tests;

public sealed class SpatialProjectionTests
{
    // A southern UTM point (zone 50S, 500 km E, 6,000 km N) lies near 116.9°E, 36°S: negative Web Mercator y.
    // Named only by its EPSG code, it must not be projected as northern (about 10,000 km off).
    [Fact]
    public void Southern_utm_named_by_its_epsg_code_is_projected_into_the_southern_hemisphere()
    {
        var projection = SpatialProjectionFactory.CreateDefaultViewportProjection("EPSG:32750", 400000, 5900000, 600000, 6100000);

        Assert.True(projection.TryProject(500000, 6000000, out var x, out var y));
        Assert.InRange(x / 6378137.0 * 180 / Math.PI, 116.9, 117.1);
        Assert.InRange(y, -4.4e6, -4.2e6);
    }
}
