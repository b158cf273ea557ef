/*
 * The fixed list of online basemaps the preview can show, looked up by the ids stored in
 * AppSettings.BasemapLayerKind and BasemapLabelLayerKind. A label profile carries the same id as
 * the base profile whose label layer it draws. Unknown or blank ids fall back to the defaults.
 */
namespace GdbSchemaParser;

internal static class BasemapProfiles
{
    private const string TiandituWmts =
        "https://t{s}.tianditu.gov.cn/{layer}_{set}/wmts?SERVICE=WMTS&REQUEST=GetTile&VERSION=1.0.0&LAYER={layer}&STYLE=default&TILEMATRIXSET={set}&FORMAT=tiles&TILEMATRIX={level}&TILEROW={row}&TILECOL={col}&tk={apikey}";

    private static string Tianditu(string layer, string set)
        => TiandituWmts.Replace("{layer}", layer, StringComparison.Ordinal).Replace("{set}", set, StringComparison.Ordinal);

    private static BasemapProfile TiandituProfile(string id, string name, string mapType, string baseLayer, string labelLayer, int maxZoom, bool geographic = false)
        => new()
        {
            Id = id,
            DisplayName = name,
            ProviderName = "天地图",
            MapTypeText = mapType,
            DetailText = "天地图 · " + mapType + " · " + (geographic ? "经纬度 (CGCS2000)" : "WebMercator"),
            KeyStatusText = "需要天地图 Key",
            CoordinateSystemText = geographic ? "经纬度 (CGCS2000)" : "WebMercator",
            BaseTemplate = Tianditu(baseLayer, geographic ? "c" : "w"),
            LabelTemplate = Tianditu(labelLayer, geographic ? "c" : "w"),
            MinZoom = 1,
            MaxZoom = maxZoom,
            HasLabels = true,
            RequiresApiKey = true,
            Provider = BasemapProvider.Tianditu,
            CoordinateSystem = geographic ? BasemapCoordinateSystem.Geographic : BasemapCoordinateSystem.WebMercator,
            TileMatrixSet = geographic ? BasemapTileMatrixSet.TiandituGeographic : BasemapTileMatrixSet.WebMercator,
            KeyMode = BasemapKeyMode.Query
        };

    private static readonly BasemapProfile[] s_profiles =
    [
        TiandituProfile("tianditu-vector", "天地图 矢量", "矢量", "vec", "cva", 18),
        TiandituProfile("tianditu-image", "天地图 影像", "影像", "img", "cia", 18),
        TiandituProfile("tianditu-terrain", "天地图 地形", "地形", "ter", "cta", 14),
        TiandituProfile("tianditu-vector-geographic", "天地图 矢量（经纬度）", "矢量", "vec", "cva", 18, geographic: true),
        new()
        {
            Id = "amap-vector",
            DisplayName = "高德 矢量",
            ProviderName = "高德",
            MapTypeText = "矢量",
            DetailText = "高德 · 矢量 · GCJ-02",
            KeyStatusText = "无需 Key",
            CoordinateSystemText = "GCJ-02 WebMercator",
            BaseTemplate = "https://webrd0{s}.is.autonavi.com/appmaptile?lang=zh_cn&size=1&scale=1&style=8&x={x}&y={y}&z={z}",
            MinZoom = 3,
            MaxZoom = 18,
            Provider = BasemapProvider.Amap,
            CoordinateSystem = BasemapCoordinateSystem.Gcj02WebMercator,
            TileMatrixSet = BasemapTileMatrixSet.WebMercator,
            KeyMode = BasemapKeyMode.None
        },
        new()
        {
            Id = "amap-image",
            DisplayName = "高德 影像",
            ProviderName = "高德",
            MapTypeText = "影像",
            DetailText = "高德 · 影像 · GCJ-02",
            KeyStatusText = "无需 Key",
            CoordinateSystemText = "GCJ-02 WebMercator",
            BaseTemplate = "https://webst0{s}.is.autonavi.com/appmaptile?style=6&x={x}&y={y}&z={z}",
            LabelTemplate = "https://webst0{s}.is.autonavi.com/appmaptile?style=8&x={x}&y={y}&z={z}",
            MinZoom = 3,
            MaxZoom = 18,
            HasLabels = true,
            Provider = BasemapProvider.Amap,
            CoordinateSystem = BasemapCoordinateSystem.Gcj02WebMercator,
            TileMatrixSet = BasemapTileMatrixSet.WebMercator,
            KeyMode = BasemapKeyMode.None
        },
        new()
        {
            Id = "google-vector",
            DisplayName = "Google 矢量",
            ProviderName = "Google",
            MapTypeText = "矢量",
            DetailText = "Google · 矢量 · WebMercator",
            KeyStatusText = "无需 Key",
            CoordinateSystemText = "WebMercator",
            BaseTemplate = "https://mt{s}.google.com/vt/lyrs=m&x={x}&y={y}&z={z}",
            MinZoom = 0,
            MaxZoom = 20,
            Provider = BasemapProvider.Google,
            CoordinateSystem = BasemapCoordinateSystem.WebMercator,
            TileMatrixSet = BasemapTileMatrixSet.WebMercator,
            KeyMode = BasemapKeyMode.None
        },
        new()
        {
            Id = "google-image",
            DisplayName = "Google 影像",
            ProviderName = "Google",
            MapTypeText = "影像",
            DetailText = "Google · 影像 · WebMercator",
            KeyStatusText = "无需 Key",
            CoordinateSystemText = "WebMercator",
            BaseTemplate = "https://mt{s}.google.com/vt/lyrs=s&x={x}&y={y}&z={z}",
            LabelTemplate = "https://mt{s}.google.com/vt/lyrs=h&x={x}&y={y}&z={z}",
            MinZoom = 0,
            MaxZoom = 20,
            HasLabels = true,
            Provider = BasemapProvider.Google,
            CoordinateSystem = BasemapCoordinateSystem.WebMercator,
            TileMatrixSet = BasemapTileMatrixSet.WebMercator,
            KeyMode = BasemapKeyMode.None
        }
    ];

    public static IReadOnlyList<BasemapProfile> BaseProfiles { get; } = s_profiles;

    public static IReadOnlyList<BasemapProfile> LabelProfiles { get; } = s_profiles.Where(p => p.HasLabels).ToArray();

    public static BasemapProfile Default => s_profiles[0];

    public static BasemapProfile Get(string? id)
        => s_profiles.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Default;

    /// <summary>
    /// Blank or unknown ids, and profiles without a label layer, give the default's label layer.
    /// </summary>
    public static BasemapProfile GetLabel(string? id)
        => LabelProfiles.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Default;

    /// <summary>
    /// Replaces stored ids that name no profile with the defaults and mirrors the chosen templates
    /// into the settings.
    /// </summary>
    public static void EnsureConfigured(AppSettings s)
    {
        var baseProfile = Get(s.BasemapLayerKind);
        var labelProfile = GetLabel(string.IsNullOrWhiteSpace(s.BasemapLabelLayerKind) ? s.BasemapLayerKind : s.BasemapLabelLayerKind);
        s.BasemapLayerKind = baseProfile.Id;
        s.BasemapLabelLayerKind = labelProfile.Id;
        s.BasemapUrlTemplate = baseProfile.BaseTemplate;
        s.BasemapLabelUrlTemplate = labelProfile.LabelTemplate;
    }

    /// <summary>
    /// An explicit key wins, then the custom key when the user chose to use one, then a key read
    /// from an old settings file. No key gives an empty string.
    /// </summary>
    public static string ResolveApiKey(AppSettings s, BasemapProfile p, string? overrideKey)
    {
        if (!string.IsNullOrWhiteSpace(overrideKey))
            return overrideKey.Trim();
        if (!p.RequiresApiKey)
            return string.Empty;
        if (s.BasemapUseCustomApiKey && !string.IsNullOrWhiteSpace(s.BasemapCustomApiKey))
            return s.BasemapCustomApiKey.Trim();
        return s.BasemapApiKey?.Trim() ?? string.Empty;
    }

    public static void ApplyChoice(AppSettings s, string baseId, string labelId, bool enabled, bool showLabels)
    {
        s.BasemapLayerKind = Get(baseId).Id;
        s.BasemapLabelLayerKind = GetLabel(labelId).Id;
        s.BasemapEnabled = enabled;
        s.BasemapShowLabels = showLabels;
        EnsureConfigured(s);
    }
}
