/*
 * Values passed between the basemap layer and BasemapTileProjection: the viewport extent, its
 * coordinate-system class, the layer kind of a tile and the placed tiles with their screen rects.
 */
using System.Windows;

namespace GdbSchemaParser;

internal enum BasemapViewportCrs
{
    Unknown,
    Geographic,
    WebMercator,
    UnsupportedProjected
}

internal enum BasemapTileLayerKind
{
    Base,
    Label
}

internal readonly record struct BasemapMapBounds(double MinX, double MinY, double MaxX, double MaxY);

internal readonly record struct BasemapTilePlacement(int X, int Y, int Z, Rect ScreenRect);

/// <summary>
/// StatusText is the user message for a viewport that gets no tiles, or a warning (GCJ-02) for one
/// that does.
/// </summary>
internal sealed record BasemapTileProjectionResult(
    BasemapViewportCrs Mode,
    int Zoom,
    IReadOnlyList<BasemapTilePlacement> Tiles,
    string StatusText)
{
    public bool CanRender => Mode is BasemapViewportCrs.Geographic or BasemapViewportCrs.WebMercator;
}
