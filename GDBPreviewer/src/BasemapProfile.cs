/*
 * One online basemap source: its provider, the tile URL templates of its base and label layers,
 * the zoom range, how its key is passed and which tile grid and coordinate system it uses.
 * BasemapProfiles holds the fixed list; BasemapTileSource fills the templates.
 */
namespace GdbSchemaParser;

internal sealed class BasemapProfile
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string ProviderName { get; init; } = string.Empty;
    public string MapTypeText { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;
    public string KeyStatusText { get; init; } = string.Empty;
    public string CoordinateSystemText { get; init; } = string.Empty;
    /// <summary>
    /// Templates use {z}/{x}/{y} or {level}/{col}/{row}, {s} for the host number and {apikey}.
    /// </summary>
    public string BaseTemplate { get; init; } = string.Empty;
    public string LabelTemplate { get; init; } = string.Empty;
    public int MinZoom { get; init; }
    public int MaxZoom { get; init; } = 18;
    public bool HasLabels { get; init; }
    public bool RequiresApiKey { get; init; }
    public BasemapProvider Provider { get; init; }
    public BasemapCoordinateSystem CoordinateSystem { get; init; }
    public BasemapTileMatrixSet TileMatrixSet { get; init; }
    public BasemapKeyMode KeyMode { get; init; }
}

internal enum BasemapProvider
{
    Google,
    Amap,
    Tianditu
}

/// <summary>
/// Query: the key sits in the URL ({apikey}); Header: it is also sent in the configured header.
/// </summary>
internal enum BasemapKeyMode
{
    None,
    Query,
    Header
}

internal enum BasemapCoordinateSystem
{
    WebMercator,
    Gcj02WebMercator,
    Geographic
}

internal enum BasemapTileMatrixSet
{
    WebMercator,
    TiandituGeographic
}
