/*
 * Immutable record tying one source layer, by path and index, to its feature count and
 * fingerprints.
 */
namespace GDBPreviewer.Abstractions;

public sealed record ExportSourceFingerprintDescriptor(
    string SourcePath,
    int LayerIndex,
    string SourceLayerName,
    long FeatureCount,
    string SchemaFingerprint,
    string DataSourceFingerprint);
