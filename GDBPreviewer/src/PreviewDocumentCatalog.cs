/*
 * Holds the data shapes for the layer tree and for layer activation. GdbTreeNode is a bindable
 * tree row, and only its batch-selection and visibility checkbox states raise change
 * notifications; CloneShallow copies a row without its children. LayerActivationEventArgs is an
 * immutable snapshot built by one of two constructors, which fill any missing capability, preview
 * geometry and stable id from the metadata descriptor, then the catalog descriptor, then local
 * fallbacks. HasLayer and HasGeometry derive from those values and tell consumers whether an
 * activation points at a real layer and whether that layer has drawable geometry.
 */
using GDBPreviewer.Abstractions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace GdbSchemaParser;

/// <summary>
/// Positional record, so two keys are equal only when all thirteen components match by value;
/// changing the extent, the scale, the pixel size or any configuration string gives a different
/// key.
/// </summary>
internal sealed record LayoutSceneFrameKey(string OrderedLayerIdentity, string OrderedSourceRevision, string SymbologyFingerprint, string SpatialReference, double MinX, double MinY, double MaxX, double MaxY, long ScaleDenominator, int PixelWidth, int PixelHeight, string BasemapConfiguration, string DisplayConfiguration);

public sealed class SpatialPreviewRenderStateChangedEventArgs(bool isBusy, string stage, string detail, int loadRequestId) : EventArgs
{
    public bool IsBusy { get; } = isBusy;
    /// <summary>
    /// Load the state belongs to, so a waiter can ignore the states of another load.
    /// </summary>
    public int LoadRequestId { get; } = loadRequestId;
    public string Stage { get; } = stage;
    public string Detail { get; } = detail;
}

/// <summary>
/// Only IsBatchSelected, IsVisibleChecked and VisibilityCheckVisibility raise PropertyChanged;
/// every other property is a plain auto property, so a bound view does not see later changes to it.
/// </summary>
public class GdbTreeNode : System.ComponentModel.INotifyPropertyChanged
{
    public string Key { get; set; } = "";
    public string DisplayText { get; set; } = "";
    public string Name { get; set; } = "";
    public string SearchText { get; set; } = "";
    public string? IconPath { get; set; }
    public string? TooltipText { get; set; }
    public ImageSource? LegendPreviewSource { get; set; }
    public Brush TextColor { get; set; } = Brushes.Black;
    public FontWeight TextWeight { get; set; } = FontWeights.Normal;
    public Visibility PrimaryRowVisibility { get; set; } = Visibility.Visible;
    /// <summary>
    /// Computed on read and never announced, so replacing LegendPreviewSource after binding does
    /// not update this value in the view.
    /// </summary>
    public Visibility LegendPreviewVisibility => LegendPreviewSource is not null ? Visibility.Visible : Visibility.Collapsed;
    public int? CatalogObjectId { get; set; }
    public string? ItemType { get; set; }
    public string? GdbPath { get; set; }
    public string? SourceLayerName { get; set; }
    public string SpatialRefName { get; set; } = string.Empty;
    public long? RowCount { get; set; }
    public PreviewerGeometryKind GeometryType { get; set; } = PreviewerGeometryKind.None;
    public PreviewerGeometryKind PreviewGeometryKind { get; set; } = PreviewerGeometryKind.Unknown;
    public string StableLayerId { get; set; } = string.Empty;
    public LayerCatalogDescriptor? LayerCatalog { get; set; }
    public LayerMetadataDescriptor? LayerMetadata { get; set; }
    public LayerCapabilityDescriptor? LayerCapability { get; set; }
    public IReadOnlyList<DataSourceIssueDescriptor> LayerIssues { get; set; } = Array.Empty<DataSourceIssueDescriptor>();
    public DataSourceKind DataSourceKind { get; set; }
    /// <summary>
    /// Stores nothing of its own: it reads and writes DataSourceKind. Setting false always gives
    /// FileGdb, so assigning false to a PersonalGdbMdb node changes its kind to FileGdb.
    /// </summary>
    public bool IsShapefile
    {
        get => DataSourceKind == DataSourceKind.Shapefile;
        set => DataSourceKind = value ? DataSourceKind.Shapefile : DataSourceKind.FileGdb;
    }

    public bool IsOgrReadOnly => DataSourceKind is DataSourceKind.Shapefile or DataSourceKind.PersonalGdbMdb;
    /// <summary>
    /// -1 is the default when no layer index has been assigned.
    /// </summary>
    public int LayerIndex { get; set; } = -1;
    public int OriginalIndex { get; set; }
    /// <summary>
    /// Only a null ItemType marks a container; an empty string still counts as a leaf.
    /// </summary>
    public bool IsContainer => ItemType == null;
    public bool IsExpanded { get; set; }
    public bool IsSourceRoot { get; set; }
    private bool _isBatchSelected;
    public bool IsBatchSelected
    {
        get => _isBatchSelected;
        set
        {
            // The equality guard keeps a repeated assignment from raising PropertyChanged, so
            // listeners that write back the same value do not loop.
            if (_isBatchSelected == value)
            {
                return;
            }

            _isBatchSelected = value;
            OnPropertyChanged();
        }
    }

    private bool _isVisibleChecked;
    public bool IsVisibleChecked
    {
        get => _isVisibleChecked;
        set
        {
            if (_isVisibleChecked == value)
            {
                return;
            }

            _isVisibleChecked = value;
            OnPropertyChanged();
        }
    }

    private Visibility _visibilityCheckVisibility = Visibility.Collapsed;
    public Visibility VisibilityCheckVisibility
    {
        get => _visibilityCheckVisibility;
        set
        {
            if (_visibilityCheckVisibility == value)
            {
                return;
            }

            _visibilityCheckVisibility = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Writes the backing field directly and skips both the equality check and PropertyChanged, so
    /// bound views are not told of the change.
    /// </summary>
    internal void SetVisibleCheckedWithoutNotificationForSmoke(bool value) => _isVisibleChecked = value;

    public List<GdbTreeNode> Children { get; set; } = new();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Copies every settable property except Children, so the clone starts with a new empty list.
    /// Reference values such as LayerIssues, the descriptors, the brushes and LegendPreviewSource
    /// are shared with the source node, and PropertyChanged subscribers are not carried over.
    /// </summary>
    public GdbTreeNode CloneShallow() => new()
    {
        Key=Key, IconPath=IconPath, DisplayText=DisplayText, Name=Name, SearchText=SearchText, TooltipText=TooltipText, LegendPreviewSource=LegendPreviewSource, PrimaryRowVisibility=PrimaryRowVisibility, TextColor=TextColor, TextWeight=TextWeight,
        CatalogObjectId=CatalogObjectId, ItemType=ItemType, GdbPath=GdbPath, SourceLayerName=SourceLayerName, SpatialRefName=SpatialRefName, RowCount=RowCount, GeometryType=GeometryType, PreviewGeometryKind=PreviewGeometryKind, StableLayerId=StableLayerId,
        LayerCatalog=LayerCatalog, LayerMetadata=LayerMetadata, LayerCapability=LayerCapability, LayerIssues=LayerIssues, DataSourceKind=DataSourceKind, LayerIndex=LayerIndex, OriginalIndex=OriginalIndex, IsExpanded=IsExpanded,
        IsSourceRoot=IsSourceRoot, IsBatchSelected=IsBatchSelected, IsVisibleChecked=IsVisibleChecked, VisibilityCheckVisibility=VisibilityCheckVisibility
    };
}

public sealed class LayerActivationEventArgs : EventArgs
{
    private readonly int? _catalogObjectId;
    public string LayerName { get; } = string.Empty;
    public string ItemType { get; } = string.Empty;
    public PreviewerGeometryKind GeometryType { get; } = PreviewerGeometryKind.None;
    public string SpatialRefName { get; } = string.Empty;
    public string StableLayerId { get; } = string.Empty;

    /// <summary>
    /// Leaves GdbPath null and DataSourceKind at its default value, so HasLayer is false; Empty
    /// uses this form.
    /// </summary>
    public LayerActivationEventArgs() { }

    /// <summary>
    /// Catalog-based form, in which DataSourceKind is always FileGdb. A plain int argument binds
    /// exactly to the other constructor's int layerIndex, so the second argument must be typed int?
    /// to select this constructor.
    /// </summary>
    public LayerActivationEventArgs(
        string gdbPath,
        int? catalogObjectId,
        string layerName,
        string itemType,
        PreviewerGeometryKind geometryType,
        long? rowCount,
        int layerIndex = -1,
        string? message = null,
        string? spatialRefName = null,
        LayerMetadataDescriptor? layerMetadata = null,
        LayerCapabilityDescriptor? layerCapability = null,
        PreviewerGeometryKind? previewGeometryKind = null,
        string? stableLayerId = null,
        LayerCatalogDescriptor? layerCatalog = null)
    {
        GdbPath = gdbPath;
        _catalogObjectId = catalogObjectId;
        LayerName = layerName ?? string.Empty;
        ItemType = itemType ?? string.Empty;
        GeometryType = geometryType;
        RowCount = rowCount;
        LayerIndex = layerIndex;
        Message = message;
        SpatialRefName = spatialRefName ?? string.Empty;
        DataSourceKind = DataSourceKind.FileGdb;
        LayerCatalog = layerCatalog;
        LayerMetadata = layerMetadata;
        // The first non-null value wins: the explicit argument, then the metadata descriptor's
        // value, then the catalog descriptor's value.
        LayerCapability = layerCapability ?? layerMetadata?.Capability ?? layerCatalog?.Capability;
        // If no source supplies a preview kind, it is mapped from geometryType, and any kind
        // outside the five listed becomes Unknown.
        PreviewGeometryKind = previewGeometryKind ?? layerMetadata?.GeometryKind ?? layerCatalog?.GeometryKind ?? MapGeometryKind(geometryType);
        // Example of the last fallback: path a.gdb with catalog id 7 gives "a.gdb|catalog:7",
        // whatever the layer index is.
        StableLayerId = stableLayerId ?? layerMetadata?.StableId ?? layerCatalog?.StableId ?? BuildStableLayerId(gdbPath, layerIndex, catalogObjectId);
    }

    public LayerActivationEventArgs(
        string gdbPath,
        int layerIndex,
        string layerName,
        string itemType,
        PreviewerGeometryKind geometryType,
        long? rowCount,
        string? message = null,
        DataSourceKind dataSourceKind = DataSourceKind.Shapefile,
        string? spatialRefName = null,
        LayerMetadataDescriptor? layerMetadata = null,
        LayerCapabilityDescriptor? layerCapability = null,
        PreviewerGeometryKind? previewGeometryKind = null,
        string? stableLayerId = null,
        LayerCatalogDescriptor? layerCatalog = null)
    {
        GdbPath = gdbPath;
        // This form never carries a catalog id, so for a FileGdb kind HasLayer depends on a
        // metadata or catalog descriptor being supplied.
        _catalogObjectId = null;
        DataSourceKind = dataSourceKind;
        LayerIndex = layerIndex;
        LayerName = layerName ?? string.Empty;
        ItemType = itemType ?? string.Empty;
        GeometryType = geometryType;
        RowCount = rowCount;
        Message = message;
        SpatialRefName = spatialRefName ?? string.Empty;
        LayerCatalog = layerCatalog;
        LayerMetadata = layerMetadata;
        LayerCapability = layerCapability ?? layerMetadata?.Capability ?? layerCatalog?.Capability;
        PreviewGeometryKind = previewGeometryKind ?? layerMetadata?.GeometryKind ?? layerCatalog?.GeometryKind ?? MapGeometryKind(geometryType);
        StableLayerId = stableLayerId ?? layerMetadata?.StableId ?? layerCatalog?.StableId ?? BuildStableLayerId(gdbPath, layerIndex, null);
    }

    public string GdbPath { get; }
    public int? CatalogObjectId => _catalogObjectId;
    public long? RowCount { get; }
    public string? Message { get; }
    public DataSourceKind DataSourceKind { get; }
    public LayerCatalogDescriptor? LayerCatalog { get; }
    public LayerMetadataDescriptor? LayerMetadata { get; }
    public LayerCapabilityDescriptor? LayerCapability { get; }
    public PreviewerGeometryKind PreviewGeometryKind { get; }
    public bool IsShapefile => DataSourceKind == DataSourceKind.Shapefile;
    public bool IsPersonalGdbMdb => DataSourceKind == DataSourceKind.PersonalGdbMdb;
    public bool IsOgrReadOnly => DataSourceKind is DataSourceKind.Shapefile or DataSourceKind.PersonalGdbMdb;
    public int LayerIndex { get; }
    /// <summary>
    /// True only with a non-blank GdbPath plus some layer reference: a catalog id, a Shapefile or
    /// PersonalGdbMdb kind, or a descriptor.
    /// </summary>
    public bool HasLayer => (_catalogObjectId.HasValue || IsOgrReadOnly || LayerMetadata is not null || LayerCatalog is not null) && !string.IsNullOrWhiteSpace(GdbPath);
    /// <summary>
    /// ItemType is never null here, because both constructors coalesce it to empty and the
    /// parameterless one keeps its empty initializer.
    /// </summary>
    public bool IsRaster => ItemType.Equals("raster", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The named drawable kinds give true, None and MultiPatch give false, and any other preview
    /// kind, such as Unknown, falls back to GeometryType. For example, Unknown with GeometryType
    /// Polygon gives true.
    /// </summary>
    public bool HasGeometry => HasLayer && !IsRaster && PreviewGeometryKind switch
    {
        PreviewerGeometryKind.Point or PreviewerGeometryKind.Polyline or PreviewerGeometryKind.Polygon or PreviewerGeometryKind.MultiPoint or PreviewerGeometryKind.Annotation => true,
        PreviewerGeometryKind.None or PreviewerGeometryKind.MultiPatch => false,
        _ => GeometryType != PreviewerGeometryKind.None
    };

    private static PreviewerGeometryKind MapGeometryKind(PreviewerGeometryKind geometryType) => geometryType switch
    {
        PreviewerGeometryKind.Point => PreviewerGeometryKind.Point,
        PreviewerGeometryKind.Multipoint => PreviewerGeometryKind.Multipoint,
        PreviewerGeometryKind.Polyline => PreviewerGeometryKind.Polyline,
        PreviewerGeometryKind.Polygon => PreviewerGeometryKind.Polygon,
        PreviewerGeometryKind.Annotation => PreviewerGeometryKind.Annotation,
        PreviewerGeometryKind.None => PreviewerGeometryKind.None,
        _ => PreviewerGeometryKind.Unknown
    };

    /// <summary>
    /// A blank path gives an empty id; otherwise a catalog id takes precedence over the layer
    /// index.
    /// </summary>
    private static string BuildStableLayerId(string path, int layerIndex, int? catalogId)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        return catalogId.HasValue
            ? $"{path}|catalog:{catalogId.Value}"
            : $"{path}|layer:{layerIndex}";
    }

    /// <summary>
    /// A single shared instance whose properties are all read-only; its HasLayer is false.
    /// </summary>
    public static LayerActivationEventArgs Empty { get; } = new();
}
