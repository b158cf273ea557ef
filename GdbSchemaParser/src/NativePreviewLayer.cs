/*
 * Value records that describe layer references and a frame render request. NativePreviewLayer
 * names its source by path, while NativePreviewLayerV2 holds an open session instead.
 */
namespace GdbSchemaParser;

public readonly record struct NativePreviewLayer(
    string DataSourcePath,
    int LayerIndex,
    int SourceKind);

public readonly record struct NativePreviewLayerV2(
    GdbPreviewNativeSession DataSource,
    int LayerIndex,
    int SourceKind);

/// <summary>
/// The extent bounds, pixel size and map units per pixel describe the viewport, and the four
/// colours are packed into uint values.
/// </summary>
public readonly record struct NativePreviewFrameRequest(
    int RequestId,
    NativePreviewLayer[] Layers,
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
    uint BackgroundBgra,
    uint LineBgra,
    uint FillBgra,
    uint PointBgra);
