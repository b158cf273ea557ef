/*
 * Builds a modal dialog in code that edits the basemap part of AppSettings.Current: whether the
 * base and label layers are shown, which BasemapProfile each uses, the opacity, and an optional
 * custom key for the Tianditu provider. The constructor builds the controls first and then loads
 * settings, so LoadSettings fills controls that already exist and attaches change handlers only
 * after the initial values are in place. Every selection or checkbox change reruns
 * RefreshProfileInfo and RefreshKeyState, which recompute detail text, enablement, the coordinate
 * warning and the key block's visibility from the current control state. BuildPendingSettings is
 * the one place where control values become settings: the connection test applies it to a
 * throwaway AppSettings, while Save applies it to AppSettings.Current and persists it.
 * BasemapDiagnosticResult carries the test's pass flag and message back to the dialog.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GdbSchemaParser;

internal sealed class BasemapChoiceWindow : Window
{
    private readonly CheckBox _enableBaseCheck = new();
    private readonly CheckBox _enableLabelCheck = new();
    private readonly ComboBox _baseBox = new();
    private readonly ComboBox _labelBox = new();
    private readonly TextBlock _baseDetailText = new();
    private readonly TextBlock _labelDetailText = new();
    private readonly TextBlock _warningText = new();
    private readonly Slider _opacitySlider = new();
    private readonly TextBlock _opacityValueText = new();
    private readonly CheckBox _customKeyCheck = new();
    private readonly TextBox _customKeyBox = new();
    private readonly TextBlock _diagnosticText = new();
    /// <summary>
    /// Set only by BuildKeyBlock, so it stays null until BuildUi has run; RefreshKeyState checks
    /// for null before using it.
    /// </summary>
    private Border? _keyBlock;

    public BasemapChoiceWindow()
    {
        Title = "选择底图";
        Width = 450;
        MinWidth = 450;
        MinHeight = 0;
        // The height cap is never below 520 and otherwise follows the work area minus 48: a
        // 1040-high work area gives 992, while a 500-high one still gives 520.
        MaxHeight = Math.Max(520, SystemParameters.WorkArea.Height - 48);
        // Sizing to content lets the window grow or shrink as RefreshKeyState shows or collapses
        // the key block.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Theme.Canvas;
        FontFamily = Theme.FontFamily;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        WindowIcon.Apply(this);
        // BuildUi must run before LoadSettings, because the refresh calls at the end of loading
        // rely on _keyBlock and on the controls already being placed.
        BuildUi();
        LoadSettings();
    }

    private void BuildUi()
    {
        Grid root = new()
        {
            Margin = new Thickness(18)
        };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = UiKit.DialogHeader("选择底图", "底图、注记和透明度可以分别设置。");
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        StackPanel content = new() { Margin = new Thickness(0, 16, 0, 0) };
        content.Children.Add(BuildSourceBlock("影像/矢量", _enableBaseCheck, "打开底图", _baseBox, _baseDetailText));
        content.Children.Add(BuildSourceBlock("注记", _enableLabelCheck, "打开注记", _labelBox, _labelDetailText));
        content.Children.Add(BuildKeyBlock());
        content.Children.Add(BuildOpacityBlock());

        _warningText.Foreground = Theme.Warning;
        _warningText.FontSize = 12;
        _warningText.TextWrapping = TextWrapping.Wrap;
        _warningText.Margin = new Thickness(0, 2, 0, 0);
        content.Children.Add(_warningText);

        Grid.SetRow(content, 1);
        root.Children.Add(content);

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };

        Button cancel = new()
        {
            Content = "取消",
            Style = UiKit.ButtonStyle(),
            MinWidth = 72
        };
        cancel.Click += (_, _) =>
        {
            // Setting DialogResult closes the window, which requires it to have been opened with
            // ShowDialog.
            DialogResult = false;
        };

        Button save = new()
        {
            Content = "保存",
            Style = UiKit.PrimaryButtonStyle(),
            MinWidth = 72,
            Margin = new Thickness(8, 0, 0, 0)
        };
        save.Click += (_, _) => SaveSettings();

        Button test = new()
        {
            Content = "测试连接",
            Style = UiKit.ButtonStyle(),
            MinWidth = 86,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The handler awaits the test, so the UI thread stays free while the request runs, and the
        // code after the await resumes on the UI thread to update the text.
        test.Click += async (_, _) => await TestBasemapAsync();

        actions.Children.Add(test);
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);

        Content = root;
    }

    /// <summary>
    /// Shared by the base and label blocks, so both combo boxes get the same binding setup.
    /// </summary>
    private static UIElement BuildSourceBlock(string title, CheckBox checkBox, string checkText, ComboBox combo, TextBlock detail)
    {
        Border border = new()
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10)
        };

        StackPanel panel = new();
        DockPanel header = new() { LastChildFill = true };
        checkBox.Content = checkText;
        checkBox.Foreground = Theme.TextPrimary;
        checkBox.VerticalAlignment = VerticalAlignment.Center;
        // The checkbox is docked right and added before the title, so that with LastChildFill the
        // title takes the remaining width.
        DockPanel.SetDock(checkBox, Dock.Right);
        header.Children.Add(checkBox);
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);

        combo.Style = UiKit.ComboBoxStyle();
        combo.Height = 32;
        // Items are shown by DisplayName, but SelectedValue works with Id, which LoadSettings
        // relies on when it assigns saved ids.
        combo.DisplayMemberPath = nameof(BasemapProfile.DisplayName);
        combo.SelectedValuePath = nameof(BasemapProfile.Id);
        combo.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(combo);

        detail.Foreground = Theme.TextSecondary;
        detail.FontSize = 12;
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(detail);

        border.Child = panel;
        return border;
    }

    /// <summary>
    /// The whole border is kept in _keyBlock so RefreshKeyState can collapse the key section as one
    /// unit.
    /// </summary>
    private UIElement BuildKeyBlock()
    {
        Border border = new()
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10)
        };

        StackPanel panel = new();
        _customKeyCheck.Content = "使用自定义天地图 Key";
        _customKeyCheck.Foreground = Theme.TextPrimary;
        _customKeyCheck.Margin = new Thickness(0, 0, 0, 8);
        _customKeyCheck.Checked += (_, _) => RefreshKeyState();
        _customKeyCheck.Unchecked += (_, _) => RefreshKeyState();
        panel.Children.Add(_customKeyCheck);

        _customKeyBox.Height = 30;
        _customKeyBox.Margin = new Thickness(0, 0, 0, 6);
        _customKeyBox.BorderBrush = Theme.Border;
        _customKeyBox.Foreground = Theme.TextPrimary;
        _customKeyBox.Background = Brushes.White;
        _customKeyBox.ToolTip = "留空时使用内置天地图 Key";
        panel.Children.Add(_customKeyBox);

        _diagnosticText.Foreground = Theme.TextSecondary;
        _diagnosticText.FontSize = 12;
        _diagnosticText.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(_diagnosticText);

        border.Child = panel;
        _keyBlock = border;
        return border;
    }

    private UIElement BuildOpacityBlock()
    {
        Border border = new()
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10)
        };

        StackPanel panel = new();
        DockPanel header = new() { LastChildFill = true };
        _opacityValueText.Foreground = Theme.TextSecondary;
        _opacityValueText.FontSize = 12;
        _opacityValueText.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(_opacityValueText, Dock.Right);
        header.Children.Add(_opacityValueText);
        header.Children.Add(new TextBlock
        {
            Text = "底图透明度",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);

        // The 0.1 to 1.0 range matches the clamping in LoadSettings and BuildPendingSettings; with
        // snapping off, values between the 0.05 ticks are allowed.
        _opacitySlider.Minimum = 0.1;
        _opacitySlider.Maximum = 1.0;
        _opacitySlider.TickFrequency = 0.05;
        _opacitySlider.IsSnapToTickEnabled = false;
        _opacitySlider.Margin = new Thickness(0, 10, 0, 0);
        _opacitySlider.ValueChanged += (_, _) => RefreshOpacityText();
        panel.Children.Add(_opacitySlider);

        border.Child = panel;
        return border;
    }

    private void LoadSettings()
    {
        AppSettings settings = AppSettings.Current;
        // Both lists are sorted by provider and then by map type, and materialised once so that
        // later selections refer to stable items.
        _baseBox.ItemsSource = BasemapProfiles.BaseProfiles
            .OrderBy(p => p.ProviderName)
            .ThenBy(p => p.MapTypeText)
            .ToList();
        _labelBox.ItemsSource = BasemapProfiles.LabelProfiles
            .OrderBy(p => p.ProviderName)
            .ThenBy(p => p.MapTypeText)
            .ToList();

        // A blank saved id selects the default profile. An id that matches no item leaves
        // SelectedIndex at -1, which the check below turns into the default.
        _baseBox.SelectedValue = string.IsNullOrWhiteSpace(settings.BasemapLayerKind)
            ? BasemapProfiles.Default.Id
            : settings.BasemapLayerKind;
        if (_baseBox.SelectedIndex < 0)
        {
            _baseBox.SelectedValue = BasemapProfiles.Default.Id;
        }

        // With no saved label id, the label combo tries the Id of the profile that
        // BasemapProfiles.Get returns for the saved base kind. If no label item has that Id, it
        // falls back to GetLabel(null).
        _labelBox.SelectedValue = string.IsNullOrWhiteSpace(settings.BasemapLabelLayerKind)
            ? BasemapProfiles.Get(settings.BasemapLayerKind).Id
            : settings.BasemapLabelLayerKind;
        if (_labelBox.SelectedIndex < 0)
        {
            _labelBox.SelectedValue = BasemapProfiles.GetLabel(null).Id;
        }

        _enableBaseCheck.IsChecked = settings.BasemapEnabled;
        _enableLabelCheck.IsChecked = settings.BasemapShowLabels;
        _customKeyCheck.IsChecked = settings.BasemapUseCustomApiKey;
        _customKeyBox.Text = settings.BasemapCustomApiKey ?? string.Empty;
        _diagnosticText.Text = string.IsNullOrWhiteSpace(settings.BasemapLastDiagnostic)
            ? "默认使用内置天地图 Key；需要备用 Key 时再启用自定义。"
            : settings.BasemapLastDiagnostic;
        // Out-of-range saved opacity is clamped before assignment: 0.05 becomes 0.1 and 1.4
        // becomes 1.0.
        _opacitySlider.Value = Math.Max(_opacitySlider.Minimum, Math.Min(_opacitySlider.Maximum, settings.BasemapOpacity));

        // The handlers are attached only after the initial values are set, so loading does not
        // fire refreshes for each control; the three calls at the end do the initial refresh once.
        _baseBox.SelectionChanged += (_, _) =>
        {
            RefreshProfileInfo();
            RefreshKeyState();
        };
        _labelBox.SelectionChanged += (_, _) =>
        {
            RefreshProfileInfo();
            RefreshKeyState();
        };
        _enableBaseCheck.Checked += (_, _) =>
        {
            RefreshProfileInfo();
            RefreshKeyState();
        };
        _enableBaseCheck.Unchecked += (_, _) =>
        {
            RefreshProfileInfo();
            RefreshKeyState();
        };
        _enableLabelCheck.Checked += (_, _) =>
        {
            RefreshProfileInfo();
            RefreshKeyState();
        };
        _enableLabelCheck.Unchecked += (_, _) =>
        {
            RefreshProfileInfo();
            RefreshKeyState();
        };

        RefreshOpacityText();
        RefreshKeyState();
        RefreshProfileInfo();
    }

    private void RefreshProfileInfo()
    {
        // When nothing is selected, each combo falls back to the same default profiles used by
        // CurrentSelectionUsesTianditu and BuildPendingSettings.
        BasemapProfile baseProfile = _baseBox.SelectedItem as BasemapProfile ?? BasemapProfiles.Default;
        BasemapProfile labelProfile = _labelBox.SelectedItem as BasemapProfile ?? BasemapProfiles.GetLabel(null);

        _baseDetailText.Text = $"{baseProfile.DetailText} · {baseProfile.KeyStatusText} · 缩放 {baseProfile.MinZoom}-{baseProfile.MaxZoom}";
        _labelDetailText.Text = $"{labelProfile.ProviderName} · 注记 · {labelProfile.CoordinateSystemText} · {labelProfile.KeyStatusText}";

        // Turning a layer off only disables its combo box; the selection is kept and is still
        // saved.
        _baseBox.IsEnabled = _enableBaseCheck.IsChecked == true;
        _labelBox.IsEnabled = _enableLabelCheck.IsChecked == true;

        // The GCJ-02 warning depends only on the two selected profiles, whether or not their
        // layers are turned on.
        _warningText.Text = (baseProfile.CoordinateSystem == BasemapCoordinateSystem.Gcj02WebMercator
            || labelProfile.CoordinateSystem == BasemapCoordinateSystem.Gcj02WebMercator)
            ? "高德底图使用 GCJ-02 坐标体系，WGS84/CGCS2000 数据可能存在偏移。"
            : string.Empty;
    }

    private void RefreshOpacityText()
    {
        // The P0 format shows the fraction as a whole percentage in the current culture; for
        // example, 0.756 shows as 76% under en-US.
        _opacityValueText.Text = $"{_opacitySlider.Value:P0}";
    }

    private void RefreshKeyState()
    {
        // The key section is shown only while an enabled layer uses the Tianditu provider.
        bool usesTianditu = CurrentSelectionUsesTianditu();
        if (_keyBlock != null)
        {
            _keyBlock.Visibility = usesTianditu ? Visibility.Visible : Visibility.Collapsed;
        }
        // The key box appears only when the section is visible and the checkbox is ticked. Its
        // text is kept while hidden and is still saved.
        bool useCustom = usesTianditu && _customKeyCheck.IsChecked == true;
        _customKeyBox.Visibility = useCustom ? Visibility.Visible : Visibility.Collapsed;
        _customKeyBox.IsEnabled = useCustom;
        _diagnosticText.Visibility = usesTianditu ? Visibility.Visible : Visibility.Collapsed;
        // Reassigning SizeToContent makes the window fit its height again after sections collapse,
        // even if a manual resize had switched it to Manual.
        SizeToContent = SizeToContent.Height;
    }

    private bool CurrentSelectionUsesTianditu()
    {
        BasemapProfile baseProfile = _baseBox.SelectedItem as BasemapProfile ?? BasemapProfiles.Default;
        BasemapProfile labelProfile = _labelBox.SelectedItem as BasemapProfile ?? BasemapProfiles.GetLabel(null);
        // A layer whose checkbox is off does not count, even if its selected profile is a Tianditu
        // one.
        return (_enableBaseCheck.IsChecked == true && baseProfile.Provider == BasemapProvider.Tianditu)
            || (_enableLabelCheck.IsChecked == true && labelProfile.Provider == BasemapProvider.Tianditu);
    }

    private async Task TestBasemapAsync()
    {
        BasemapProfile baseProfile = _baseBox.SelectedItem as BasemapProfile ?? BasemapProfiles.Default;
        BasemapProfile labelProfile = _labelBox.SelectedItem as BasemapProfile ?? BasemapProfiles.GetLabel(null);
        // The test reads its settings from a fresh AppSettings, so the current settings are not
        // changed by testing, apart from the last diagnostic written below.
        AppSettings pending = BuildPendingSettings(new AppSettings());

        _diagnosticText.Foreground = Theme.TextSecondary;
        _diagnosticText.Text = "正在测试当前底图连接…";
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(Math.Max(3, pending.BasemapRequestTimeoutSeconds + 2)));
            BasemapDiagnosticResult result = await BasemapDiagnostics.TestAsync(
                baseProfile,
                labelProfile,
                _enableLabelCheck.IsChecked == true,
                pending,
                cts.Token);
            _diagnosticText.Foreground = result.Ok ? Theme.Success : Theme.Warning;
            _diagnosticText.Text = result.Message;
            // The message is stored in the in-memory current settings; this dialog writes it to
            // disk only when Save is clicked.
            AppSettings.Current.BasemapLastDiagnostic = result.Message;
        }
        catch (Exception ex)
        {
            // Any exception from the test, whatever its type, is shown with its message and
            // recorded just like a normal result.
            string message = "测试连接失败：" + ex.Message;
            _diagnosticText.Foreground = Theme.Warning;
            _diagnosticText.Text = message;
            AppSettings.Current.BasemapLastDiagnostic = message;
        }
    }

    private void SaveSettings()
    {
        // Applies the control values directly to AppSettings.Current, then persists them, and only
        // then closes the dialog with a positive result.
        BuildPendingSettings(AppSettings.Current);
        AppSettings.Current.Save();
        DialogResult = true;
    }

    /// <summary>
    /// Changes the given instance in place and returns that same instance, so callers can pass
    /// either a fresh object or the current settings.
    /// </summary>
    private AppSettings BuildPendingSettings(AppSettings settings)
    {
        BasemapProfile baseProfile = _baseBox.SelectedItem as BasemapProfile ?? BasemapProfiles.Default;
        BasemapProfile labelProfile = _labelBox.SelectedItem as BasemapProfile ?? BasemapProfiles.GetLabel(null);
        BasemapProfiles.ApplyChoice(
            settings,
            baseProfile.Id,
            labelProfile.Id,
            _enableBaseCheck.IsChecked == true,
            _enableLabelCheck.IsChecked == true);
        // Clamped again here, independently of the slider's own range, so the stored opacity
        // always stays between 0.1 and 1.0.
        settings.BasemapOpacity = Math.Max(0.1, Math.Min(1.0, _opacitySlider.Value));
        settings.BasemapUseCustomApiKey = _customKeyCheck.IsChecked == true;
        // The key is trimmed and saved even when the custom-key checkbox is off.
        settings.BasemapCustomApiKey = _customKeyBox.Text?.Trim() ?? string.Empty;
        // A timeout outside 2 to 30 seconds is reset to 5: 0 or 45 becomes 5, while 2 and 30 are
        // kept.
        if (settings.BasemapRequestTimeoutSeconds < 2 || settings.BasemapRequestTimeoutSeconds > 30)
        {
            settings.BasemapRequestTimeoutSeconds = 5;
        }
        return settings;
    }
}

/// <summary>
/// An immutable pair made of the test's pass flag, which picks the success or warning colour, and
/// the message shown to the user.
/// </summary>
internal readonly struct BasemapDiagnosticResult
{
    public BasemapDiagnosticResult(bool ok, string message)
    {
        Ok = ok;
        Message = message;
    }

    public bool Ok { get; }

    public string Message { get; }
}
