using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Core.Tests;

public sealed class SpatialProjectionTests
{
    // A southern UTM point (zone 50S, 500 km E, 6,000 km N) lies near 117°E, 36°S: negative Web Mercator y.
    // Named only by its EPSG code, it must not be projected as northern (about 10,000 km off); named by a bare
    // WGS 84 UTM name, it must not be taken as degrees. A Gauss-Kruger name on the Xian 1980 or Beijing 1954
    // datum is parsed for its zone (3-degree zone 39 and 6-degree zone 20 both have their meridian at 117°E).
    [Theory]
    [InlineData("EPSG:32750", 6000000, -36.2, -36.0)]
    [InlineData("WGS_1984_UTM_Zone_50S", 6000000, -36.2, -36.0)]
    [InlineData("Xian_1980_3_Degree_GK_Zone_39", 3000000, 27.0, 27.2)]
    [InlineData("Beijing_1954_GK_Zone_20", 3000000, 27.0, 27.2)]
    public void Projected_layers_named_by_epsg_code_or_bare_name_are_projected_from_their_zone(string name, double northing, double minLatitude, double maxLatitude)
    {
        var projection = SpatialProjectionFactory.CreateDefaultViewportProjection(name, 400000, northing - 100000, 600000, northing + 100000);

        Assert.True(projection.TryProject(500000, northing, out var x, out var y));
        Assert.InRange(x / 6378137.0 * 180 / Math.PI, 116.9, 117.1);
        Assert.InRange(Math.Atan(Math.Sinh(y / 6378137.0)) * 180 / Math.PI, minLatitude, maxLatitude);
    }
}
