namespace GdbSchemaParser;

/// <summary>一次 annotation label cache 读取的期望键。</summary>
internal sealed record AnnotationLabelCacheExpectedKey(
    string DatasourceIdentity,
    string DatasourceFingerprint,
    string LayerName,
    int LayerIndex,
    long LayerFeatureCount,
    double LayerMinX,
    double LayerMinY,
    double LayerMaxX,
    double LayerMaxY,
    string AnnotationFieldSchemaFingerprint,
    string SpatialReferenceIdentity,
    string LabelDisplayDtoVersion,
    string LabelStylePolicyVersion,
    string CollisionBudgetPolicyVersion,
    long ScaleDenominator,
    double ViewportMinX,
    double ViewportMinY,
    double ViewportMaxX,
    double ViewportMaxY);
