/*
 * Packs one preview render's inputs into immutable value types: map-unit extent, pixel output
 * size, work limits and colours.
 */
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

/// <summary>
/// The generated value equality compares Layers by array reference, so two requests whose layers
/// match but sit in different arrays are unequal.
/// </summary>
public readonly record struct NativePreviewFrameRequestV2(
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
    uint BackgroundBgra,
    uint LineBgra,
    uint FillBgra,
    uint PointBgra);

/// <summary>
/// Declares the same fields and types as NativePreviewFrameRequestV2, including its
/// NativePreviewLayerV2 layers.
/// </summary>
public readonly record struct NativePreviewFrameRequestV3(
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
    uint BackgroundBgra,
    uint LineBgra,
    uint FillBgra,
    uint PointBgra);
