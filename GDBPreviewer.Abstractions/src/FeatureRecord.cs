namespace GDBPreviewer.Abstractions;

/// <summary>
/// 一件分のフィーチャー情報を表します。
/// </summary>
public sealed record FeatureRecord(
    long Fid,
    byte[]? Wkb,
    IReadOnlyList<string?> Values);
