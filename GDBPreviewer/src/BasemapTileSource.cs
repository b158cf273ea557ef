/*
 * Turns a basemap profile, the app settings and one tile address into a request description
 * holding the URL, optional header and cache key. TryCreateRequest must run first; ApplyHeaders
 * then copies only the header pair it stored onto an outgoing HTTP message. The cache key lets
 * callers reuse tiles fetched with the same profile, layer and key.
 */
using System.Globalization;
using System.Net.Http;

namespace GdbSchemaParser;

/// <summary>
/// Immutable result of TryCreateRequest; HeaderName and HeaderValue are empty when no key header
/// applies.
/// </summary>
internal sealed class BasemapTileRequest
{
    public BasemapTileRequest(BasemapProfile profile, BasemapTileLayerKind layerKind, string url, string cacheKey, string headerName, string headerValue)
    {
        Profile = profile;
        LayerKind = layerKind;
        Url = url;
        CacheKey = cacheKey;
        HeaderName = headerName;
        HeaderValue = headerValue;
    }

    public BasemapProfile Profile { get; }
    public BasemapTileLayerKind LayerKind { get; }
    public string Url { get; }
    public string CacheKey { get; }
    public string HeaderName { get; }
    public string HeaderValue { get; }
}

internal static class BasemapTileSource
{
    public static bool TryCreateRequest(
        BasemapProfile profile,
        AppSettings settings,
        BasemapTileLayerKind layerKind,
        int z,
        int x,
        int y,
        out BasemapTileRequest? request)
    {
        request = null;
        // Label layers use their own template; a blank template for the requested layer yields
        // false and leaves request null.
        var template = layerKind == BasemapTileLayerKind.Label ? profile.LabelTemplate : profile.BaseTemplate;
        if (string.IsNullOrWhiteSpace(template))
        {
            return false;
        }

        // Profiles that require a key resolve it through BasemapProfiles; other profiles still
        // pass the optional settings key, so a template containing {apikey} gets it.
        var keyText = profile.RequiresApiKey
            ? BasemapProfiles.ResolveApiKey(settings, profile, null)
            : settings.BasemapApiKey ?? string.Empty;
        var subdomain = PickSubdomain(profile, z, x, y);
        // Both the {z}/{x}/{y} and the {level}/{col}/{row} spellings are filled in any letter case
        // with invariant digits. The key is URL-escaped here but goes into the header value raw.
        var url = template
            .Replace("{z}", z.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{x}", x.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{y}", y.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{level}", z.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{col}", x.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{row}", y.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{s}", subdomain, StringComparison.OrdinalIgnoreCase)
            .Replace("{apikey}", Uri.EscapeDataString(keyText), StringComparison.OrdinalIgnoreCase);

        var headerName = string.Empty;
        var headerValue = string.Empty;
        // A key header is set only in Header key mode and only when a header name is configured.
        if (profile.KeyMode == BasemapKeyMode.Header && !string.IsNullOrWhiteSpace(settings.BasemapHeaderName))
        {
            headerName = settings.BasemapHeaderName;
            headerValue = (settings.BasemapHeaderValue ?? string.Empty).Replace("{apikey}", keyText, StringComparison.OrdinalIgnoreCase);
        }

        // The key enters the cache key only as a hash, so tiles fetched under different keys stay
        // apart without storing the key text; no key gives nokey.
        var keyFingerprint = string.IsNullOrEmpty(keyText)
            ? "nokey"
            : keyText.GetHashCode(StringComparison.Ordinal).ToString("X", CultureInfo.InvariantCulture);
        // A keyless label tile at z 3, x 6, y 1 gets a key ending Label|nokey|3|6|1.
        var cacheKey = string.Join("|", new[]
        {
            profile.Id,
            layerKind.ToString(),
            keyFingerprint,
            z.ToString(CultureInfo.InvariantCulture),
            x.ToString(CultureInfo.InvariantCulture),
            y.ToString(CultureInfo.InvariantCulture),
        });

        request = new BasemapTileRequest(profile, layerKind, url, cacheKey, headerName, headerValue);
        return true;
    }

    /// <summary>
    /// The header is added without format checks, and the success result is ignored.
    /// </summary>
    public static void ApplyHeaders(HttpRequestMessage message, BasemapTileRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.HeaderName) || string.IsNullOrWhiteSpace(request.HeaderValue))
        {
            return;
        }

        message.Headers.TryAddWithoutValidation(request.HeaderName, request.HeaderValue);
    }

    /// <summary>
    /// Spreads neighbouring tiles across a provider's host numbers by summing the indices. For x 6,
    /// y 1, z 3 the seed is 10, so Google and the default pick 2, Amap picks 3 (hosts 1–4) and
    /// Tianditu picks 2 (hosts 0–7).
    /// </summary>
    private static string PickSubdomain(BasemapProfile profile, int z, int x, int y)
    {
        var seed = Math.Abs(x + y + z);
        return profile.Provider switch
        {
            BasemapProvider.Google => (seed % 4).ToString(CultureInfo.InvariantCulture),
            BasemapProvider.Amap => (seed % 4 + 1).ToString(CultureInfo.InvariantCulture),
            BasemapProvider.Tianditu => (seed % 8).ToString(CultureInfo.InvariantCulture),
            _ => (seed % 4).ToString(CultureInfo.InvariantCulture),
        };
    }
}
