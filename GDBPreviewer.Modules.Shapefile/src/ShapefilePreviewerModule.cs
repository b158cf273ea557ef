/*
 * Accepts resolved .shp paths that exist on disk, and hands opening to the native gateway tagged
 * with this module's Shapefile kind.
 */
using System;
using System.IO;
using GDBPreviewer.Abstractions;
using GdbSchemaParser;

namespace GDBPreviewer.Modules.Shapefile;

public sealed class ShapefilePreviewerModule : IPreviewerModule
{
    public string Id => "shapefile";
    public string DisplayName => "Esri Shapefile";
    public PreviewerDataSourceKind Kind => PreviewerDataSourceKind.Shapefile;

    public bool CanOpen(string path)
    {
        var normalized = GdbPathResolver.Resolve(path);
        if (normalized.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
        {
            // This runs whenever the extension matches, before the existence check, so CanOpen has
            // a side effect even when it returns false.
            NativeDataSourceGateway.RecoverPendingShapefileTransaction(normalized);
        }
        // The case-insensitive test means "Roads.SHP" qualifies.
        return File.Exists(normalized) && normalized.EndsWith(".shp", StringComparison.OrdinalIgnoreCase);
    }

    public IDataSourceSession Open(string path) =>
        NativeDataSourceGateway.Open(path, Kind);
}
