/*
 * Carries the viewport, size, limits and colours for native drawing, and returns per-feature probe
 * and click hit-test results whose factory values zero every flag and count and put the cause in
 * the reason string.
 */
using System.Runtime.InteropServices;

namespace GdbSchemaParser;

/// <summary>
/// Sequential layout keeps fields in declaration order, so reordering parameters changes the layout
/// any native reader sees.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct NativePreviewFrameRequestV4(
    int RequestId,
    NativePreviewLayerV2[] Layers,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    int PixelWidth,
    int PixelHeight,
    double MapUnitsPerPixel,
    int MaxFeatures,
    int MaxVertices,
    int PixelBudget,
    int TileSize,
    int Flags,
    uint BackgroundBgra,
    uint LineBgra,
    uint FillBgra,
    uint PointBgra);

public readonly record struct NativeFeatureProbeResult(
    long Fid,
    bool DirectRead,
    bool IndexHit,
    bool ViewportExpected,
    bool NativeCovered,
    bool FinalPixels,
    long WrittenSegments,
    long WrittenPixels,
    int PartCount,
    int CurveSegments,
    string MissingReason)
{
    public static NativeFeatureProbeResult Unavailable(long fid)
    {
        // Keeps the caller's fid so the unavailable probe still names its feature.
        return new NativeFeatureProbeResult(fid, false, false, false, false, false, 0, 0, 0, 0, "native-unavailable");
    }

    public static NativeFeatureProbeResult Failed(long fid, int errorCode, string message)
    {
        // A blank or whitespace message falls back to a code-based reason, so error code 5 gives
        // native-error-5.
        return new NativeFeatureProbeResult(fid, false, false, false, false, false, 0, 0, 0, 0, string.IsNullOrWhiteSpace(message) ? $"native-error-{errorCode}" : message);
    }
}

public readonly record struct NativeHitTestResult(
    long Fid,
    bool Hit,
    bool DirectRead,
    bool FactsUsed,
    long CandidateCount,
    long ElapsedMilliseconds,
    string Reason)
{
    /// <summary>
    /// Fid -1 means no feature was hit; the expression body builds a fresh value on every read.
    /// </summary>
    public static NativeHitTestResult Unavailable => new(-1, false, false, false, 0, 0, "native-unavailable");

    public static NativeHitTestResult Failed(int errorCode, string message)
    {
        return new NativeHitTestResult(-1, false, false, false, 0, 0, string.IsNullOrWhiteSpace(message) ? $"native-error-{errorCode}" : message);
    }
}
