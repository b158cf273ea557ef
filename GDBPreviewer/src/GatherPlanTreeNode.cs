/*
 * Holds the display state of one gather-plan item for a WPF tree. ApplyItem copies a
 * GatherPlanItemDescriptor into the label, tooltip, icon, colour and status properties, using
 * either the source or the target name. Icons are resolved in two steps: ItemIcon picks a pack URI
 * from the item kind, and LoadIcon turns that URI into a frozen bitmap whenever IconPath is set.
 * ConfirmSkip is the only property that raises PropertyChanged. It accepts changes only after
 * ApplyItem has set an item whose state is Affected or Skipped.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal sealed class GatherPlanTreeNode : INotifyPropertyChanged
{
    private bool _confirmSkip;
    private string? _iconPath;
    /// <summary>
    /// Cached image that only the IconPath setter rebuilds, so reading IconSource never reloads the
    /// resource.
    /// </summary>
    private ImageSource? _iconSource;

    public string Key { get; set; } = string.Empty;

    public string DisplayText { get; set; } = string.Empty;

    public string TooltipText { get; set; } = string.Empty;

    public string? IconPath
    {
        get => _iconPath;
        set
        {
            _iconPath = value;
            // Setting the path loads the image immediately, and a null or blank path gives a null
            // image.
            _iconSource = LoadIcon(value);
        }
    }

    public ImageSource? IconSource => _iconSource;

    /// <summary>
    /// Visibility follows the path, not the loaded image, so a path that fails to load still leaves
    /// a visible but empty icon slot.
    /// </summary>
    public Visibility IconVisibility => string.IsNullOrWhiteSpace(IconPath) ? Visibility.Collapsed : Visibility.Visible;

    public FontWeight TextWeight { get; set; } = FontWeights.Normal;

    public Brush TextBrush { get; set; } = Theme.TextPrimary;

    public ObservableCollection<GatherPlanTreeNode> Children { get; } = [];

    public string StatusText { get; set; } = string.Empty;

    public Brush StatusBrush { get; set; } = Theme.TextSecondary;

    public Visibility StatusVisibility { get; set; } = Visibility.Collapsed;

    public Visibility ConfirmSkipVisibility { get; private set; } = Visibility.Collapsed;

    public bool IsExpanded { get; set; }

    public GatherPlanItemDescriptor? Item { get; private set; }

    public bool ConfirmSkip
    {
        get => _confirmSkip;
        set
        {
            // A change is dropped when no item is applied or the item's state is neither Affected
            // nor Skipped. Setting the value it already holds raises no event.
            if (Item?.State is not (GatherPlanItemState.Affected or GatherPlanItemState.Skipped)
                || _confirmSkip == value)
            {
                return;
            }

            _confirmSkip = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Writes every display property directly and raises no PropertyChanged for any of them.
    /// </summary>
    public void ApplyItem(GatherPlanItemDescriptor item, bool confirmSkip, bool useTargetName)
    {
        Item = item;
        DisplayText = useTargetName ? item.TargetName : item.SourceName;
        TooltipText = useTargetName
            ? $"源：{item.SourcePath} | {item.SourceCatalogPath}\n目标：{item.TargetCatalogPath}\n{item.DecisionReason}"
            : $"源：{item.SourcePath} | {item.SourceCatalogPath}\n{item.DecisionReason}";
        IconPath = ItemIcon(item);
        TextBrush = item.State == GatherPlanItemState.Skipped ? Theme.TextSecondary : Theme.TextPrimary;
        TextWeight = item.Kind == GeodatabaseObjectKind.FeatureDataset ? FontWeights.SemiBold : FontWeights.Normal;
        StatusText = StateText(item);
        StatusBrush = StateBrush(item.State);
        StatusVisibility = string.IsNullOrWhiteSpace(StatusText) ? Visibility.Collapsed : Visibility.Visible;
        ConfirmSkipVisibility = item.State is GatherPlanItemState.Affected or GatherPlanItemState.Skipped
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Writes the field instead of the property, so no event is raised. A requested
        // confirmation is discarded for states that cannot show the checkbox: for example,
        // confirmSkip true on a Create item stores false.
        _confirmSkip = confirmSkip && ConfirmSkipVisibility == Visibility.Visible;
    }

    private static string KindLabel(GeodatabaseObjectKind kind) => kind switch
    {
        GeodatabaseObjectKind.FeatureDataset => "要素数据集",
        GeodatabaseObjectKind.FeatureClass => "要素类",
        GeodatabaseObjectKind.Table => "表",
        GeodatabaseObjectKind.CodedValueDomain => "编码值域",
        GeodatabaseObjectKind.RangeDomain => "范围值域",
        GeodatabaseObjectKind.Subtype => "子类型",
        GeodatabaseObjectKind.RelationshipClass => "关系类",
        GeodatabaseObjectKind.AttachmentTable => "附件表",
        GeodatabaseObjectKind.AttachmentRelationship => "附件关系",
        GeodatabaseObjectKind.RasterDataset => "栅格数据集",
        GeodatabaseObjectKind.Topology => "拓扑",
        GeodatabaseObjectKind.NetworkDataset => "网络数据集",
        GeodatabaseObjectKind.Terrain => "地形",
        GeodatabaseObjectKind.ParcelFabric => "宗地结构",
        GeodatabaseObjectKind.MosaicDataset => "镶嵌数据集",
        _ => "其他"
    };

    /// <summary>
    /// Create yields an empty string, which ApplyItem turns into a collapsed status. An Affected
    /// item shows 受影响 when its reason contains 依赖对象, and its kind label otherwise. Any state not
    /// listed here falls to the last branch.
    /// </summary>
    private static string StateText(GatherPlanItemDescriptor item) => item.State switch
    {
        GatherPlanItemState.Create => string.Empty,
        GatherPlanItemState.Renamed => "已改名",
        GatherPlanItemState.Affected => item.DecisionReason.Contains("依赖对象", StringComparison.Ordinal) ? "受影响" : KindLabel(item.Kind),
        GatherPlanItemState.Skipped => "已跳过",
        _ => "阻断"
    };

    private static Brush StateBrush(GatherPlanItemState state) => state switch
    {
        GatherPlanItemState.Create => Theme.Success,
        GatherPlanItemState.Renamed => Theme.AccentText,
        GatherPlanItemState.Affected => Theme.Warning,
        GatherPlanItemState.Skipped => Theme.TextSecondary,
        _ => Theme.Danger
    };

    /// <summary>
    /// Most kinds map straight to an icon. Feature classes are classified by a case-insensitive
    /// search of the source definition XML for geometry tokens, where the first match wins in
    /// point, polyline, polygon order. Kinds without an icon, and definitions that are missing or
    /// match nothing, return null.
    /// </summary>
    private static string? ItemIcon(GatherPlanItemDescriptor item)
    {
        if (item.Kind == GeodatabaseObjectKind.FeatureDataset)
        {
            return "pack://application:,,,/icons/Feature Dataset_256.ico";
        }
        if (item.Kind is GeodatabaseObjectKind.Table or GeodatabaseObjectKind.CodedValueDomain or GeodatabaseObjectKind.RangeDomain
            or GeodatabaseObjectKind.RelationshipClass or GeodatabaseObjectKind.AttachmentTable or GeodatabaseObjectKind.AttachmentRelationship)
        {
            return "pack://application:,,,/icons/Table_256.ico";
        }
        if (item.Kind == GeodatabaseObjectKind.RasterDataset)
        {
            return "pack://application:,,,/icons/Raster Dataset_256.ico";
        }
        if (item.Kind != GeodatabaseObjectKind.FeatureClass)
        {
            return null;
        }

        // A null definition becomes empty, so Contains cannot throw and the method ends at null.
        var definition = item.SourceDefinitionXml ?? string.Empty;
        if (definition.Contains("esriGeometryPoint", StringComparison.OrdinalIgnoreCase))
        {
            return "pack://application:,,,/icons/Point_256.ico";
        }
        if (definition.Contains("esriGeometryPolyline", StringComparison.OrdinalIgnoreCase))
        {
            return "pack://application:,,,/icons/Polyline_256.ico";
        }
        if (definition.Contains("esriGeometryPolygon", StringComparison.OrdinalIgnoreCase))
        {
            return "pack://application:,,,/icons/Polygon_256.ico";
        }

        return null;
    }

    private static ImageSource? LoadIcon(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var relative = path.StartsWith("pack://application:,,,/", StringComparison.OrdinalIgnoreCase)
                ? path["pack://application:,,,/".Length..]
                : path;
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/GDBPreviewer;component/{relative}", UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so load errors are raised inside this
            // try block.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            if (image.CanFreeze)
            {
                // A frozen bitmap is read-only and can be used from any thread.
                image.Freeze();
            }

            return image;
        }
        catch
        {
            // Any failure, such as a missing resource or a malformed URI, yields no image instead
            // of an exception.
            return null;
        }
    }

    /// <summary>
    /// CallerMemberName supplies the caller's name, so the ConfirmSkip setter raises the event for
    /// ConfirmSkip.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
