using System.Diagnostics;

namespace GDBPreviewer.Core.Tests;

/// <summary>
/// Test data made at test time: a temporary folder, GeoJSON written into it and converted by GDAL's
/// ogr2ogr to any driver and path. Dispose removes the folder.
/// </summary>
public sealed class TestData : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("gdbp-data-").FullName;

    public string PathOf(string name) => Path.Combine(Root, name);

    /// <summary>
    /// Writes the GeoJSON next to the target and runs <c>ogr2ogr -f driver target source args...</c>
    /// (add "-update" to append a layer to an existing dataset). Returns the target path.
    /// </summary>
    public string Ogr2Ogr(string geoJson, string driver, string target, params string[] args)
    {
        var source = PathOf(Guid.NewGuid().ToString("N") + ".geojson");
        File.WriteAllText(source, geoJson);
        var start = new ProcessStartInfo("ogr2ogr") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "-f", driver, target, source }.Concat(args)) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ogr2ogr failed: " + error.Result);
        return target;
    }

    /// <summary>A FeatureCollection in the given EPSG code from feature JSON objects.</summary>
    public static string FeatureCollection(int epsg, params string[] features) =>
        "{\"type\":\"FeatureCollection\",\"crs\":{\"type\":\"name\",\"properties\":{\"name\":\"urn:ogc:def:crs:EPSG::" +
        epsg + "\"}},\"features\":[" + string.Join(",", features) + "]}";

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
