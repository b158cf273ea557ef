/*
 * Lets the user pick a scale bar or north arrow style from a catalogue list grouped by
 * LayoutStyleOption.Group. Each row shows the same preview as the inspector's picker button (glyph
 * text, or the drawn north arrow) and the name. The current style is preselected; "确定" or a
 * double-click accepts, and SelectedOption is null after a cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GdbSchemaParser;

/// <summary>
/// The constructor builds every row once, and a selectable row carries its LayoutStyleOption in
/// Tag, while a group header row carries no Tag. Accept reads the selected row's Tag, so headers
/// can never be returned. The OK button, the Enter key (through IsDefault) and a left double-click
/// all go through Accept. Cancel and Escape only set DialogResult to false. The owner reads
/// SelectedOption after ShowDialog; it stays null unless Accept succeeded.
/// </summary>
internal sealed class LayoutStylePickerDialog : Window
{
    private readonly ListBox _list = new();

    internal LayoutStylePickerDialog(string title, IReadOnlyList<LayoutStyleOption> options, string selectedId)
    {
        Title = title;
        Width = 420d;
        Height = 520d;
        MinWidth = 320d;
        MinHeight = 300d;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Theme.Surface;
        WindowIcon.Apply(this);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _list.Margin = new Thickness(16d, 14d, 16d, 10d);
        // GroupBy keeps each group where its key first appears in options, and keeps the options'
        // order inside a group, so the list follows the catalogue order rather than sorting.
        foreach (var group in options.GroupBy(option => option.Group))
        {
            // A disabled, non-focusable header row can't be selected by mouse or keyboard, and its
            // missing Tag is what Accept checks to reject it.
            _list.Items.Add(new ListBoxItem
            {
                Content = new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextSecondary },
                IsEnabled = false,
                Focusable = false,
                Margin = new Thickness(0d, 6d, 0d, 2d)
            });
            foreach (var option in group)
            {
                var item = new ListBoxItem { Content = CreateOptionContent(option), Tag = option, Padding = new Thickness(4d, 3d, 4d, 3d) };
                _list.Items.Add(item);
                // The match is ordinal, so IDs must agree exactly in case. If several options
                // share the ID, the last one stays selected. If none matches, nothing is
                // preselected, and OK does nothing until the user picks a row.
                if (string.Equals(option.Id, selectedId, StringComparison.Ordinal))
                {
                    _list.SelectedItem = item;
                }
            }
        }
        // The handler tests the current selection rather than the row under the pointer, so a left
        // double-click anywhere in the list accepts whichever option row is selected.
        _list.MouseDoubleClick += (_, e) =>
        {
            if (_list.SelectedItem is ListBoxItem { Tag: LayoutStyleOption } && e.ChangedButton == MouseButton.Left)
            {
                Accept();
            }
        };
        root.Children.Add(_list);

        Border footer = UiKit.DialogFooter();
        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button cancel = new()
        {
            Content = "取消",
            Style = UiKit.ButtonStyle(),
            MinWidth = 76d,
            Margin = new Thickness(8d, 0d, 0d, 0d),
            IsCancel = true
        };
        Button ok = new()
        {
            Content = "确定",
            Style = UiKit.PrimaryButtonStyle(),
            MinWidth = 76d,
            Margin = new Thickness(8d, 0d, 0d, 0d),
            IsDefault = true
        };
        // Setting DialogResult closes the dialog and leaves SelectedOption at its initial null.
        cancel.Click += (_, _) => DialogResult = false;
        ok.Click += (_, _) => Accept();
        footerButtons.Children.Add(cancel);
        footerButtons.Children.Add(ok);
        footer.Child = footerButtons;
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;
        // The scroll waits for Loaded, when the list has laid out its rows. Focusing the list lets
        // the arrow keys move the selection straight away.
        Loaded += (_, _) =>
        {
            if (_list.SelectedItem != null)
            {
                _list.ScrollIntoView(_list.SelectedItem);
            }
            _list.Focus();
        };
    }

    internal LayoutStyleOption? SelectedOption { get; private set; }

    /// <summary>
    /// With no option row selected, this returns without closing, so OK and Enter do nothing in
    /// that state.
    /// </summary>
    private void Accept()
    {
        if (_list.SelectedItem is not ListBoxItem { Tag: LayoutStyleOption option })
        {
            return;
        }
        SelectedOption = option;
        DialogResult = true;
    }

    /// <summary>
    /// An 88-unit preview slot (the north arrow drawn 54×42 when the option has a style id,
    /// otherwise its glyph in 20-point Consolas) followed by the name.
    /// </summary>
    private static Grid CreateOptionContent(LayoutStyleOption option)
    {
        // A fixed first column lines up every name at the same x, whatever the width of its
        // preview.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88d) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A non-blank NorthArrowStyleId takes precedence, and GalleryGlyph is used only when it is
        // blank.
        FrameworkElement preview = !string.IsNullOrWhiteSpace(option.NorthArrowStyleId)
            ? new NorthArrowStylePreview
            {
                StyleId = option.NorthArrowStyleId,
                Width = 54d,
                Height = 42d,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
            : new TextBlock
            {
                Text = option.GalleryGlyph,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 20d,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        var name = new TextBlock
        {
            Text = option.Name,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10d, 0d, 0d, 0d)
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(preview);
        grid.Children.Add(name);
        return grid;
    }
}
