namespace GDBPreviewer.Abstractions;

/// <summary>
/// 出力された単一レイヤの情報を表します。
/// </summary>
public sealed record ExportLayerResultDescriptor(
    string SourcePath,
    string SourceLayerName,
    string OutputLayerName,
    long FeatureCount,
    int FieldCount,
    ExportCrsStatus CrsStatus,
    bool WasRenamed);
