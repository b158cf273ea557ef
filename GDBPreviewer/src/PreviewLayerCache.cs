/*
 * Status text of the layer cache work shown in the preview's render-state line.
 */
namespace GdbSchemaParser;

internal static class PreviewLayerCache
{
    /// <summary>
    /// "head" alone, or "head：detail" when there is a detail.
    /// </summary>
    public static string BuildRenderStatus(string head, string detail)
        => string.IsNullOrWhiteSpace(detail) ? head : head + "：" + detail.Trim();
}
