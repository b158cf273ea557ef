/*
 * Runs one build of the native tile cache for the current viewport in the background and reports
 * its progress. The caller supplies the build step (the preview control captures its viewport and
 * layers and drives the native renderer); the service only sequences it, reports start and end,
 * and turns cancellation and errors into a result.
 */
namespace GdbSchemaParser;

internal sealed record PreviewNativeLayerCacheResult(bool Succeeded, bool Canceled, string Message);

internal static class PreviewNativeLayerCacheService
{
    public static async Task<PreviewNativeLayerCacheResult> GenerateCurrentViewportAsync(
        Func<CancellationToken, PreviewNativeLayerCacheResult> prebuild,
        Action<string, int, string> progress,
        CancellationToken cancellationToken)
    {
        try
        {
            progress("prepare", 0, "正在准备当前视口");
            var result = await Task.Run(() => prebuild(cancellationToken), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            progress(result.Succeeded ? "completed" : "failed", 100, result.Message);
            return result;
        }
        catch (OperationCanceledException)
        {
            return new PreviewNativeLayerCacheResult(false, true, "缓存生成已取消");
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("native viewport cache prebuild failed: " + ex.Message);
            return new PreviewNativeLayerCacheResult(false, false, ex.Message);
        }
    }
}
