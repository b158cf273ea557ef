/*
 * The main window's right-hand feature properties pane (FeatureCore). It shows the attribute
 * values of the features selected on the map, one feature at a time with an OID picker when
 * several are selected, or a prompt in place of the content. Rows are read through a kernel
 * session on a worker thread; field names come from the layer metadata, and values still pending
 * in an attribute edit session of the same layer are shown instead of the stored ones, marked as
 * pending. The pane stages no edits of its own, so it never holds back a window close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class SingleFeaturePanel : UserControl
{
    private readonly TextBlock _title = new();
    private readonly ComboBox _oidPicker = new();
    private readonly TextBlock _message = new();
    private readonly ScrollViewer _scroll = new();
    private readonly Grid _rows = new();
    private LayerActivationEventArgs? _activation;
    private IReadOnlyList<FieldDescriptor> _fields = Array.Empty<FieldDescriptor>();
    private IReadOnlyList<FeatureRecord> _records = Array.Empty<FeatureRecord>();
    /// <summary>
    /// Raised by every load, Clear and ShowMessage, so a read that finishes after a newer call
    /// does not overwrite it.
    /// </summary>
    private int _version;

    public SingleFeaturePanel()
    {
        Background = Theme.Surface;
        FontFamily = Theme.FontFamily;
        var root = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _title.FontSize = 14;
        _title.FontWeight = FontWeights.SemiBold;
        _title.Foreground = Theme.TextPrimary;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _title.Text = "要素属性";
        root.Children.Add(_title);

        _oidPicker.Style = UiKit.ComboBoxStyle();
        _oidPicker.Margin = new Thickness(0, 8, 0, 0);
        _oidPicker.Visibility = Visibility.Collapsed;
        _oidPicker.SelectionChanged += (_, _) => ShowSelectedRecord();
        Grid.SetRow(_oidPicker, 1);
        root.Children.Add(_oidPicker);

        _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 80 });
        _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        _scroll.Content = _rows;
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scroll.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(_scroll, 2);
        root.Children.Add(_scroll);

        _message.Foreground = Theme.TextSecondary;
        _message.TextWrapping = TextWrapping.Wrap;
        _message.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(_message, 2);
        root.Children.Add(_message);
        Content = root;
        ShowMessage("请在空间预览中选择一个要素。");
    }

    public void ShowMessage(string text)
    {
        _version++;
        ResetContent();
        _message.Text = text;
        _message.Visibility = Visibility.Visible;
    }

    public void Clear()
    {
        _version++;
        ResetContent();
        _message.Text = string.Empty;
    }

    /// <summary>
    /// Nothing is staged in this pane, so nothing can be lost by closing.
    /// </summary>
    public bool ResolvePendingEditsBeforeClose() => true;

    public async Task LoadSelectionAsync(LayerActivationEventArgs activation, IReadOnlyList<long> oids, CancellationToken ct)
    {
        int version = ++_version;
        if (activation is null || !activation.HasLayer || oids is null || oids.Count == 0)
        {
            ShowMessage("请在空间预览中选择一个要素。");
            return;
        }

        long[] requested = oids.Distinct().ToArray();
        (IReadOnlyList<FieldDescriptor> fields, IReadOnlyList<FeatureRecord> records) = await Task.Run(() =>
        {
            using IDataSourceSession session = PreviewerRuntime.Kernel.Open(activation.GdbPath);
            IReadOnlyList<FieldDescriptor> layerFields = activation.LayerMetadata?.Fields
                ?? session.GetLayerMetadata(activation.LayerIndex).Fields;
            IReadOnlyList<FeatureRecord> rows = session.ReadFeaturesByFids(activation.LayerIndex, requested, ct);
            return (layerFields, rows);
        }, ct);
        if (version != _version || ct.IsCancellationRequested)
        {
            return;
        }

        // Rows keep the order of the selection, not the order the reader returned them in.
        Dictionary<long, FeatureRecord> byOid = records.GroupBy(record => record.Fid).ToDictionary(group => group.Key, group => group.First());
        FeatureRecord[] ordered = requested.Where(byOid.ContainsKey).Select(oid => byOid[oid]).ToArray();
        if (ordered.Length == 0)
        {
            ShowMessage("未找到所选要素的属性记录。");
            return;
        }

        _activation = activation;
        _fields = fields;
        _records = ordered;
        _title.Text = activation.LayerName;
        _message.Visibility = Visibility.Collapsed;
        _oidPicker.ItemsSource = ordered.Select(record => $"OBJECTID/FID = {record.Fid}").ToArray();
        _oidPicker.Visibility = ordered.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        _oidPicker.SelectedIndex = 0;
        ShowSelectedRecord();
    }

    private void ShowSelectedRecord()
    {
        _rows.Children.Clear();
        _rows.RowDefinitions.Clear();
        int index = _oidPicker.SelectedIndex;
        if (_activation is null || index < 0 || index >= _records.Count)
        {
            return;
        }

        FeatureRecord record = _records[index];
        int row = 0;
        foreach (FieldDescriptor field in _fields)
        {
            string? value = field.Index >= 0 && field.Index < record.Values.Count ? record.Values[field.Index] : null;
            bool pending = AttributeEditSessionRegistry.TryGetOverlayValue(
                _activation.GdbPath, _activation.LayerIndex, _activation.LayerName, record.Fid, field.Name, out string? pendingValue);
            if (pending)
            {
                value = pendingValue;
            }

            _rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(field.Alias) ? field.Name : field.Alias,
                ToolTip = field.Name,
                Foreground = Theme.TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 3, 8, 3)
            };
            var text = new TextBox
            {
                Text = value ?? "<Null>",
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = pending ? Theme.Selection : Brushes.Transparent,
                Foreground = value is null ? Theme.TextTertiary : Theme.TextPrimary,
                ToolTip = pending ? "未保存的编辑" : null,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3)
            };
            Grid.SetRow(name, row);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            _rows.Children.Add(name);
            _rows.Children.Add(text);
            row++;
        }
    }

    private void ResetContent()
    {
        _activation = null;
        _fields = Array.Empty<FieldDescriptor>();
        _records = Array.Empty<FeatureRecord>();
        _title.Text = "要素属性";
        _oidPicker.ItemsSource = null;
        _oidPicker.Visibility = Visibility.Collapsed;
        _rows.Children.Clear();
        _rows.RowDefinitions.Clear();
    }
}
