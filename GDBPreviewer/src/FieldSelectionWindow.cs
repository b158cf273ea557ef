/*
 * Modal dialog of the attribute table's "字段显隐" button: one check box per layer field, checked
 * when the field is visible now, with "全选"/"全不选" shortcuts. OK requires at least one checked
 * field. SelectedFieldNames is a new list built when OK is pressed, so the caller may clear the
 * set it passed in before it reads the result.
 */
using System.Windows;
using System.Windows.Controls;

namespace GdbSchemaParser;

internal sealed class FieldSelectionWindow : Window
{
    /// <summary>
    /// Pairs each field name with its check box in field-list order. Accept reads the names back in
    /// this order, and SetAll walks the same list.
    /// </summary>
    private readonly List<(string Name, CheckBox Box)> _fieldChecks = new();
    private readonly TextBlock _messageText = new();

    public FieldSelectionWindow(
        string layerName,
        IReadOnlyList<(string Name, string Alias)> fields,
        IEnumerable<string> visibleFieldNames,
        Func<string, string?, string> headerText)
    {
        Title = "字段显隐";
        Width = 420;
        Height = 560;
        MinWidth = 340;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Theme.Canvas;
        FontFamily = Theme.FontFamily;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        WindowIcon.Apply(this);

        // The comparison ignores case, so a visible name "SHAPE" checks the field listed as
        // "Shape". Duplicate names passed in collapse into one entry.
        var visible = new HashSet<string>(visibleFieldNames, StringComparer.OrdinalIgnoreCase);
        BuildUi(layerName, fields, visible, headerText);
    }

    /// <summary>
    /// The checked fields in the order of the field list; filled when OK is pressed.
    /// </summary>
    public IReadOnlyList<string> SelectedFieldNames { get; private set; } = Array.Empty<string>();

    private void BuildUi(
        string layerName,
        IReadOnlyList<(string Name, string Alias)> fields,
        HashSet<string> visible,
        Func<string, string?, string> headerText)
    {
        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Only the list row takes the remaining height; the header, shortcut and footer rows size
        // to their content, so resizing the window grows or shrinks just the scrolling field list.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = UiKit.DialogHeader("字段显隐", $"选择图层“{layerName}”在属性表中显示的字段。");
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var shortcuts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 8) };
        var all = new Button { Content = "全选", Style = UiKit.ButtonStyle(), MinWidth = 64 };
        all.Click += (_, _) => SetAll(true);
        var none = new Button { Content = "全不选", Style = UiKit.ButtonStyle(), MinWidth = 64, Margin = new Thickness(6, 0, 0, 0) };
        none.Click += (_, _) => SetAll(false);
        shortcuts.Children.Add(all);
        shortcuts.Children.Add(none);
        Grid.SetRow(shortcuts, 1);
        root.Children.Add(shortcuts);

        var list = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        foreach (var field in fields)
        {
            // Fields with blank names get no check box, so the dialog can show fewer boxes than
            // fields passed in, and such a field never comes back in SelectedFieldNames.
            if (string.IsNullOrWhiteSpace(field.Name))
                continue;
            // The label comes from the caller's headerText(name, alias), while the tooltip is
            // always the raw field name, so a box labelled by its alias still shows which field it
            // is.
            var box = new CheckBox
            {
                Content = headerText(field.Name, field.Alias),
                IsChecked = visible.Contains(field.Name),
                Style = UiKit.CheckBoxStyle(),
                Margin = new Thickness(0, 3, 0, 3),
                ToolTip = field.Name
            };
            _fieldChecks.Add((field.Name, box));
            list.Children.Add(box);
        }
        var listBorder = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = list
            }
        };
        Grid.SetRow(listBorder, 2);
        root.Children.Add(listBorder);

        var footer = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 14, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var cancel = new Button { Content = "取消", Style = UiKit.ButtonStyle(), MinWidth = 72 };
        // Setting DialogResult closes the modal window and makes ShowDialog return false;
        // SelectedFieldNames then stays empty.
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
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        // The warning text fills the footer to the left of the buttons, because DockPanel's last
        // child takes the remaining space.
        _messageText.Foreground = Theme.Warning;
        _messageText.FontSize = 12;
        _messageText.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_messageText);
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        Content = root;
    }

    private void SetAll(bool isChecked)
    {
        foreach (var (_, box) in _fieldChecks)
            box.IsChecked = isChecked;
        // Any earlier "at least one field" warning is cleared. After "全不选" it only reappears when
        // OK is pressed with nothing checked.
        _messageText.Text = string.Empty;
    }

    private void Accept()
    {
        // The comparison is to true because IsChecked is a nullable bool; a null (indeterminate)
        // box counts as unchecked.
        var selected = _fieldChecks
            .Where(item => item.Box.IsChecked == true)
            .Select(item => item.Name)
            .ToList();
        if (selected.Count == 0)
        {
            // The window stays open with DialogResult unset, so the user can fix the selection.
            _messageText.Text = "请至少选择一个字段。";
            return;
        }

        // The result is stored before DialogResult is set, because setting DialogResult closes the
        // window and returns control to the caller of ShowDialog.
        SelectedFieldNames = selected;
        DialogResult = true;
    }
}
