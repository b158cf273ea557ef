/*
 * Modal dialog of the attribute table's "自定义排列" command: a list of sort keys, each a field and
 * a direction, in priority order from top to bottom. It starts with the field the column menu was
 * opened on, ascending. Rows can be added (up to one per field) and removed. OK turns the rows
 * that name a field into SortRules, dropping later repeats of a field; the table applies them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

internal sealed class CustomSortWindow : Window
{
    private readonly List<FieldOption> _fieldOptions;
    /// <summary>
    /// Each entry holds a row's field box, direction box and grid, and must stay in the same order
    /// as _rowsPanel.Children. RefreshRows labels index 0 as the first key, and Accept builds the
    /// rules in this order, so AddRow and RemoveRow always change both lists together.
    /// </summary>
    private readonly List<(ComboBox Field, ComboBox Direction, Grid Row)> _rows = new();
    private readonly StackPanel _rowsPanel = new() { Margin = new Thickness(10, 8, 10, 8) };
    private readonly Button _addButton = new();
    private readonly TextBlock _messageText = new();

    public CustomSortWindow(
        string layerName,
        IReadOnlyList<(string Name, string Alias)> fields,
        string initialFieldName,
        Func<string, string?, string> headerText)
    {
        Title = "自定义排列";
        Width = 460;
        Height = 420;
        MinWidth = 380;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Theme.Canvas;
        FontFamily = Theme.FontFamily;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        WindowIcon.Apply(this);

        // Fields with blank names are dropped before headerText is called. The remaining fields
        // keep their given order. This count also caps how many rows can be added.
        _fieldOptions = fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Name))
            .Select(field => new FieldOption(field.Name, headerText(field.Name, field.Alias)))
            .ToList();
        BuildUi(layerName);
        // _fieldOptions must be filled before this call, because both the initial selection and
        // the add-button limit read it. If initialFieldName is not among the options, the first
        // row starts with an empty field box.
        AddRow(initialFieldName, ListSortDirection.Ascending);
    }

    /// <summary>
    /// The sort keys in priority order; filled when OK is pressed.
    /// </summary>
    public IReadOnlyList<SortRule> SortRules { get; private set; } = Array.Empty<SortRule>();

    private void BuildUi(string layerName)
    {
        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Only the list row takes the leftover height, so a long list scrolls while the header,
        // add button and footer keep their size.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = UiKit.DialogHeader("自定义排列", $"按从上到下的优先级排列图层“{layerName}”的记录。");
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var listBorder = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 12, 0, 0),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _rowsPanel
            }
        };
        Grid.SetRow(listBorder, 1);
        root.Children.Add(listBorder);

        _addButton.Content = "添加排列字段";
        _addButton.Style = UiKit.ButtonStyle();
        _addButton.HorizontalAlignment = HorizontalAlignment.Left;
        _addButton.Margin = new Thickness(0, 8, 0, 0);
        _addButton.Click += (_, _) => AddRow(null, ListSortDirection.Ascending);
        Grid.SetRow(_addButton, 2);
        root.Children.Add(_addButton);

        var footer = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 14, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var cancel = new Button { Content = "取消", Style = UiKit.ButtonStyle(), MinWidth = 72 };
        // Setting DialogResult closes the modal window; SortRules stays the empty array.
        cancel.Click += (_, _) => DialogResult = false;
        var ok = new Button
        {
            Content = "确定",
            Style = UiKit.PrimaryButtonStyle(),
            MinWidth = 72,
            Margin = new Thickness(8, 0, 0, 0),
            IsDefault = true
        };
        ok.Click += (_, _) => Accept();
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        // The actions are docked right before the message text is added, so LastChildFill gives
        // the message whatever width remains on the left.
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        _messageText.Foreground = Theme.Warning;
        _messageText.FontSize = 12;
        _messageText.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_messageText);
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        Content = root;
    }

    /// <summary>
    /// A null or unknown field leaves the new row's field box empty; the user picks one.
    /// </summary>
    private void AddRow(string? fieldName, ListSortDirection direction)
    {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            FontSize = 12,
            Foreground = Theme.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(label, 0);
        row.Children.Add(label);

        var fieldBox = new ComboBox
        {
            Style = UiKit.ComboBoxStyle(),
            Height = 30,
            ItemsSource = _fieldOptions
        };
        // The match ignores case. A null fieldName becomes an empty string, and no option can have
        // an empty name after the blank-name filter, so the box starts with nothing selected.
        fieldBox.SelectedItem = _fieldOptions.FirstOrDefault(option =>
            option.Name.Equals(fieldName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        Grid.SetColumn(fieldBox, 1);
        row.Children.Add(fieldBox);

        var directionBox = new ComboBox
        {
            Style = UiKit.ComboBoxStyle(),
            Height = 30,
            Margin = new Thickness(6, 0, 0, 0),
            ItemsSource = new[] { "升序", "降序" },
            SelectedIndex = direction == ListSortDirection.Ascending ? 0 : 1
        };
        Grid.SetColumn(directionBox, 2);
        row.Children.Add(directionBox);

        var remove = new Button
        {
            Content = "移除",
            Style = UiKit.ButtonStyle(),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "移除此排列字段"
        };
        // The lambda captures this row's own grid, so the button removes exactly its row.
        remove.Click += (_, _) => RemoveRow(row);
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);

        _rows.Add((fieldBox, directionBox, row));
        _rowsPanel.Children.Add(row);
        // This recomputes the labels, the remove buttons and the add limit for the new row count.
        RefreshRows();
    }

    private void RemoveRow(Grid row)
    {
        // Rows carry no other identity, so they are found by reference to their grid.
        _rows.RemoveAll(item => ReferenceEquals(item.Row, row));
        _rowsPanel.Children.Remove(row);
        RefreshRows();
    }

    /// <summary>
    /// Numbers the rows by priority; at most one row per field can be added, and the last row
    /// cannot be removed.
    /// </summary>
    private void RefreshRows()
    {
        for (int index = 0; index < _rows.Count; index++)
        {
            // Children[0] and Children[3] depend on the order AddRow adds children: label, field
            // box, direction box, remove button. Reordering them would break the labels and the
            // remove buttons.
            if (_rows[index].Row.Children[0] is TextBlock label)
                label.Text = index == 0 ? "首先按" : "然后按";
            if (_rows[index].Row.Children[3] is Button remove)
                remove.IsEnabled = _rows.Count > 1;
        }
        // This counts rows, not distinct fields. For example, with three options and three rows,
        // adding is disabled even if two rows pick the same field.
        _addButton.IsEnabled = _rows.Count < _fieldOptions.Count;
        _messageText.Text = string.Empty;
    }

    private void Accept()
    {
        var rules = new List<SortRule>();
        foreach (var (fieldBox, directionBox, _) in _rows)
        {
            // Rows with no field chosen are skipped without a message.
            if (fieldBox.SelectedItem is not FieldOption option)
                continue;
            // The first row for a field wins, compared without regard to case. For example, rows A
            // ascending, B descending, a descending give the rules A ascending, B descending.
            if (rules.Any(rule => rule.FieldName.Equals(option.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            rules.Add(new SortRule(option.Name,
                directionBox.SelectedIndex == 1 ? ListSortDirection.Descending : ListSortDirection.Ascending));
        }

        // When every row is empty or repeated, the message appears and the dialog stays open.
        if (rules.Count == 0)
        {
            _messageText.Text = "请至少选择一个排列字段。";
            return;
        }

        // SortRules is assigned before DialogResult, because setting DialogResult closes the
        // dialog and the caller then reads the rules.
        SortRules = rules;
        DialogResult = true;
    }

    /// <summary>
    /// Shown through ToString: WPF bindings cannot read properties of a private type.
    /// </summary>
    private sealed record FieldOption(string Name, string Display)
    {
        public override string ToString() => Display;
    }
}
