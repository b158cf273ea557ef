/*
 * Immutable record contracts for two reads: features within a view at a pixel size, and one page
 * of attribute rows. Each result embeds the request it answers.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Only GeometryOnly, FieldCount and RequestId have defaults (true, 0, 0), so every earlier value
/// must be supplied.
/// </summary>
public sealed record PreviewFrameRequest(
    int LayerIndex,
    PreviewFrameKind Kind,
    LayerExtent ViewBounds,
    int PixelWidth,
    int PixelHeight,
    double MapUnitsPerPixel,
    int MaxFeatures,
    int MaxVertices,
    bool GeometryOnly = true,
    int FieldCount = 0,
    int RequestId = 0);

public sealed record PreviewFrameResult(
    PreviewFrameRequest Request,
    IReadOnlyList<FeatureRecord> Features,
    int ReturnedFeatureCount,
    int SkippedFeatureCount,
    bool Truncated,
    long ReadElapsedMilliseconds,
    IReadOnlyList<DataSourceIssueDescriptor> Issues);

/// <summary>
/// FieldIndexes and FeatureIds default to null, which stays distinct from an empty list.
/// </summary>
public sealed record AttributePageRequest(
    int LayerIndex,
    int PageIndex,
    int PageSize,
    int FieldCount,
    IReadOnlyList<int>? FieldIndexes = null,
    IReadOnlyList<long>? FeatureIds = null);

public sealed record AttributePageResult(
    AttributePageRequest Request,
    IReadOnlyList<FeatureRecord> Rows,
    long TotalFeatureCount,
    bool HasPreviousPage,
    bool HasNextPage,
    long ReadElapsedMilliseconds,
    IReadOnlyList<DataSourceIssueDescriptor> Issues);
