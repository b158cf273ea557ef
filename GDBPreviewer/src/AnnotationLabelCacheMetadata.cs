namespace GdbSchemaParser;

/// <summary>
/// Metadata stored alongside the raw annotation label cache payload.
/// </summary>
internal sealed record AnnotationLabelCacheMetadata(
    int CacheSchemaVersion,
    int AppCacheFormatVersion,
    string CacheGeneratorVersion,
    string DatasourceIdentity,
    string DatasourceFingerprint,
    string? SamplePath,
    string? LayerName,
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
    string LabelDisplayDtoVersion,
    string LabelStylePolicyVersion,
    string CollisionBudgetPolicyVersion,
    int ReadRowCount,
    int SkippedWkb,
    long SourceReadElapsedMilliseconds,
    int LabelCount,
    long BuildTimestampUnixMs,
    long PayloadByteLength,
    string? PayloadChecksum);
