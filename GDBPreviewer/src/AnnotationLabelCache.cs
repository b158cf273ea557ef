/*
 * Two positional records carry annotation label cache data: one gathers every value a cache write
 * takes, the other pairs stored metadata with labels on read.
 */
using static GdbSchemaParser.GdbSpatialPreviewControl;
using System.Buffers;
using System.Collections.Generic;

namespace GdbSchemaParser;

/// <summary>
/// Layer extent and viewport each arrive as separate minimum and maximum X and Y doubles, and no
/// check here keeps minimums below maximums.
/// </summary>
internal sealed record AnnotationLabelCacheWriteInput(
    string DatasourceIdentity,
    string DatasourceFingerprint,
    string SamplePath,
    string LayerName,
    int LayerIndex,
    long LayerFeatureCount,
    double LayerMinX,
    double LayerMinY,
    double LayerMaxX,
    double LayerMaxY,
    string AnnotationFieldSchemaFingerprint,
    string SpatialReferenceIdentity,
    long ScaleDenominator,
    double ViewportMinX,
    double ViewportMinY,
    double ViewportMaxX,
    double ViewportMaxY,
    int ReadRowCount,
    int SkippedWkb,
    long SourceReadElapsedMilliseconds,
    IReadOnlyList<AnnotationDisplayCacheInputLabel> Labels);

/// <summary>
/// Labels share their element type with the write input's labels.
/// </summary>
internal sealed record AnnotationLabelCacheReadResult(
    AnnotationLabelCacheMetadata Metadata,
    IReadOnlyList<AnnotationDisplayCacheInputLabel> Labels);
