/*
 * Builds the whole attribute table window in code: a four-row root grid holds a title bar, a
 * wrapping toolbar, the data grid with a resizable preview side panel, and a status bar. Controls
 * that other parts of the class read or change later are kept in fields, and purely local ones
 * stay as variables. Every button, box and grid event is wired here to handlers defined elsewhere
 * in the class, so this method must run before any of those fields are used. Each column is set up
 * as the grid auto-generates it from the bound records, and editability is applied once generation
 * finishes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace GdbSchemaParser;

internal sealed partial class AttributeTableWindow : Window
{
    /// <summary>
    /// The only step that touches the window itself is the last one, assigning Content.
    /// CanEditAttributes and _displayName are read here while the controls are built, and
    /// _layerFields is read later, each time columns are generated.
    /// </summary>
    private void BuildUi()
    {
        // 工具栏按钮通用样式
        var toolbarButtonStyle = UiKit.ButtonStyle();

        var root = new Grid
        {
            Background = Theme.Canvas,
            SnapsToDevicePixels = true,
        };

        // Only row 2 is star-sized, so the grid area takes all the height left after the three
        // Auto rows measure themselves; a toolbar that wraps onto extra lines shrinks the table,
        // not the bars.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 标题栏
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 交互工具栏色带
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 网格
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 状态栏

        // ---------- 标题栏 ----------
        var titleBorder = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // Column 0 is star and column 1 is Auto, so the buttons keep their natural width and a
        // long layer name is cut with an ellipsis instead of pushing them out of view.
        var titleGrid = new Grid { Margin = new Thickness(20, 14, 12, 14) };
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameBlock = new TextBlock
        {
            Text = _displayName,
            FontSize = 14,
            FontFamily = Theme.FontFamily,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(nameBlock, 0);
        titleGrid.Children.Add(nameBlock);

        var titleRight = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };

        _graphicPreviewBtn = new ToggleButton
        {
            Content = UiKit.IconLabel("\uE71E", "图形预览"),
            Style = UiKit.ToggleButtonStyle(),
            ToolTip = "展开/收起右侧图形预览侧栏，预览当前选中行对应要素的几何图形",
        };
        _graphicPreviewBtn.Click += GraphicPreview_Click;
        titleRight.Children.Add(_graphicPreviewBtn);

        // Save and undo start disabled, and nothing in this method enables them. When
        // CanEditAttributes is false they are collapsed and take no space in the title bar.
        _saveEditBtn = new Button
        {
            Content = UiKit.IconLabel("\uE74E", "保存编辑"), // Save
            Style = toolbarButtonStyle,
            Margin = new Thickness(6, 0, 0, 0),
            IsEnabled = false,
            ToolTip = "把暂存的属性修改统一写回当前数据源",
            Visibility = CanEditAttributes ? Visibility.Visible : Visibility.Collapsed,
        };
        _saveEditBtn.Click += (_, _) => SavePendingEdits();
        titleRight.Children.Add(_saveEditBtn);

        _undoEditBtn = new Button
        {
            Content = UiKit.IconLabel("\uE7A7", "撤销修改"), // Undo
            Style = toolbarButtonStyle,
            Margin = new Thickness(6, 0, 0, 0),
            IsEnabled = false,
            ToolTip = "放弃所有未保存的修改，恢复到上次保存的状态",
            Visibility = CanEditAttributes ? Visibility.Visible : Visibility.Collapsed,
        };
        _undoEditBtn.Click += (_, _) => DiscardPendingEdits(showStatus: true);
        titleRight.Children.Add(_undoEditBtn);

        _exportBtn = new Button
        {
            Content = UiKit.IconLabel("\uEDE1", EXPORT_LABEL),
            Style = toolbarButtonStyle,
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = EXPORT_TOOLTIP,
        };
        _exportBtn.Click += ExportButton_Click;
        titleRight.Children.Add(_exportBtn);

        Grid.SetColumn(titleRight, 1);
        titleGrid.Children.Add(titleRight);

        titleBorder.Child = titleGrid;
        Grid.SetRow(titleBorder, 0);
        root.Children.Add(titleBorder);

        // ---------- 工具栏（选择 / 搜索 / 分页） ----------
        var toolBar = new Border
        {
            Background = Theme.SurfaceSubtle,
            BorderBrush = Theme.GridLine,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 6, 20, 6),
        };

        // A WrapPanel lets the toolbar items flow onto further lines in a narrow window; row 1 is
        // Auto, so it grows to fit them.
        var toolBarRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var selectLabel = new TextBlock
        {
            Text = "选择：",
            FontSize = 12,
            Foreground = Theme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };

        // The three selection buttons share size and padding; the last one's larger right margin
        // of 16 separates the selection group from search.
        var selBtn1 = new Button { Content = "按属性选择", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0), ToolTip = "打开按属性选择窗口" };
        selBtn1.Click += SelectByAttribute_Click;

        var selBtn2 = new Button { Content = "切换选择", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0), ToolTip = "反选当前已加载记录" };
        selBtn2.Click += InvertSelection_Click;

        var selBtn3 = new Button { Content = "清除选择", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 16, 0), ToolTip = "清除当前已选择的记录" };
        selBtn3.Click += ClearSelection_Click;

        var searchLabel = new TextBlock
        {
            Text = "搜索",
            FontSize = 11,
            Foreground = Theme.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        _searchBox = new TextBox
        {
            Width = 240,
            Style = UiKit.TextBoxStyle(),
            Margin = new Thickness(0, 0, 6, 0),
        };
        // ApplyFilter runs on every text change, including the one raised by Clear below, so there
        // is no separate apply step for the search.
        _searchBox.TextChanged += (_, _) => ApplyFilter();

        var clearSearchBtn = new Button { Content = "清除", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 16, 0), ToolTip = "清除搜索" };
        clearSearchBtn.Click += (_, _) =>
        {
            // Clear raises TextChanged, so the filter is applied again with an empty term; focus
            // then returns to the box so the user can type a new one.
            _searchBox.Clear();
            _searchBox.Focus();
        };

        var fieldCfgBtn = new Button { Content = "字段显隐", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 16, 0), ToolTip = "选择属性表中显示的字段" };
        fieldCfgBtn.Click += ChooseFields_Click;

        // Paging controls start collapsed, and this method never shows them. Each click reads
        // _attributePageIndex at that moment, so from page 3 the two buttons request pages 2 and
        // 4.
        _prevPageBtn = new Button { Content = "上一页", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Collapsed, ToolTip = "读取上一页属性记录" };
        _prevPageBtn.Click += async (_, _) => await LoadAttributePageAsync(_attributePageIndex - 1);

        _nextPageBtn = new Button { Content = "下一页", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed, ToolTip = "读取下一页属性记录" };
        _nextPageBtn.Click += async (_, _) => await LoadAttributePageAsync(_attributePageIndex + 1);

        _pageJumpBox = new TextBox
        {
            Width = 56,
            Height = 24,
            Style = UiKit.TextBoxStyle(),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Visibility = Visibility.Collapsed,
            ToolTip = "输入页码后按 Enter 或点击跳转",
        };
        // Only Enter triggers a jump; all other keys pass through to the box unchanged.
        _pageJumpBox.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Handled is set before the await because a routed event finishes routing at the first
            // await, and setting it afterwards would come too late to stop the key.
            e.Handled = true;
            await JumpToAttributePageAsync();
        };

        _pageJumpBtn = new Button { Content = "跳转", Style = toolbarButtonStyle, Height = 24, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed, ToolTip = "跳转到指定属性页" };
        _pageJumpBtn.Click += async (_, _) => await JumpToAttributePageAsync();

        _pageInfoText = new TextBlock
        {
            FontSize = 12,
            Foreground = Theme.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            Visibility = Visibility.Collapsed,
        };

        // The header check boxes are created here but placed in the status bar further down. Their
        // initial state is applied before Click is wired, and Click is raised only by user clicks,
        // so UpdateHeaders runs only for user changes.
        _chkName = CreateHeaderCheckBox("字段名");
        _chkAlias = CreateHeaderCheckBox("别名");
        ApplyHeaderDisplaySettings();
        _chkName.Click += (_, _) => UpdateHeaders();
        _chkAlias.Click += (_, _) => UpdateHeaders();

        // Children are added in display order, since the WrapPanel lays them out left to right:
        // selection, search, field choice, then paging.
        toolBarRow.Children.Add(selectLabel);
        toolBarRow.Children.Add(selBtn1);
        toolBarRow.Children.Add(selBtn2);
        toolBarRow.Children.Add(selBtn3);
        toolBarRow.Children.Add(searchLabel);
        toolBarRow.Children.Add(_searchBox);
        toolBarRow.Children.Add(clearSearchBtn);
        toolBarRow.Children.Add(fieldCfgBtn);
        toolBarRow.Children.Add(_prevPageBtn);
        toolBarRow.Children.Add(_nextPageBtn);
        toolBarRow.Children.Add(_pageJumpBox);
        toolBarRow.Children.Add(_pageJumpBtn);
        toolBarRow.Children.Add(_pageInfoText);

        toolBar.Child = toolBarRow;
        Grid.SetRow(toolBar, 1);
        root.Children.Add(toolBar);

        // ---------- 数据网格：常驻右侧预览容器 ----------
        _dataGrid = new DataGrid
        {
            AutoGenerateColumns = true,
            IsReadOnly = !CanEditAttributes,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            HeadersVisibility = DataGridHeadersVisibility.All,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Background = Theme.Surface,
            Foreground = Theme.TextPrimary,
            RowBackground = Theme.Surface,
            AlternatingRowBackground = Theme.SurfaceSubtle,
            AlternationCount = 2,
            HorizontalGridLinesBrush = Theme.GridLine,
            VerticalGridLinesBrush = Theme.GridLine,
            FontFamily = Theme.FontFamily,
            FontSize = 12,
            ColumnHeaderHeight = 28,
            RowHeight = 26,
            RowHeaderWidth = 36,
            ColumnWidth = DataGridLength.Auto,
            MinColumnWidth = 58,
            MaxColumnWidth = 260,
            ColumnHeaderStyle = UiKit.ColumnHeaderStyle(false),
            RowHeaderStyle = UiKit.RowHeaderStyle(),
            RowStyle = UiKit.RowStyle(),
            CellStyle = UiKit.CellStyle(false, false, false),
        };

        _dataGrid.AutoGeneratingColumn += (s, e) =>
        {
            // Internal columns are cancelled, so they are never added to the grid's Columns and
            // never shown.
            if (IsInternalColumn(e.PropertyName))
            {
                e.Cancel = true;
                return;
            }

            // HasValue is false when _layerFields is null, and a failed match yields a default
            // entry whose null Name the second check rejects; in both cases the header stays the
            // raw property name.
            var field = _layerFields?.FirstOrDefault(f => f.Name == e.PropertyName);
            if (field.HasValue && field.Value.Name != null)
                e.Column.Header = GetHeaderString(field.Value.Name, field.Value.Alias);
            // Every non-internal field gets a column whether or not it is shown; hidden fields are
            // only collapsed.
            e.Column.Visibility = IsFieldVisible(e.PropertyName)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Sets the grid-wide limits of 58 and 260 again on each column, so an auto-sized
            // column with long text stops at 260 and an empty one still gets 58.
            e.Column.MinWidth = 58;
            e.Column.MaxWidth = 260;

            if (e.Column is DataGridBoundColumn bound &&
                bound.Binding is System.Windows.Data.Binding binding)
            {
                // A null value shows as （空）, and the same text appears when the binding cannot
                // produce a value at all.
                binding.TargetNullValue = "（空）";
                binding.FallbackValue = "（空）";
                // Only text columns get the custom display and editing styles, and the editing
                // style depends on whether the field is numeric. Other generated kinds, such as
                // check box columns, keep the default look but still get the null text.
                if (bound is DataGridTextColumn textColumn)
                {
                    textColumn.ElementStyle = BuildCellTextElementStyle(e.PropertyName);
                    textColumn.EditingElementStyle = UiKit.AttributeCellEditingStyle(
                        IsNumericField(e.PropertyName));
                }
            }
        };

        _dataGrid.SelectionChanged += DataGrid_SelectionChanged;
        _dataGrid.CellEditEnding += DataGrid_CellEditEnding;
        _dataGrid.AutoGeneratedColumns += (_, _) => ApplyColumnEditability();
        _dataGrid.LoadingRow += DataGrid_LoadingRow;
        // Preview mouse and key events tunnel, so these handlers see input before the grid's own
        // selection and editing logic does.
        _dataGrid.PreviewMouseLeftButtonDown += DataGrid_PreviewMouseLeftButtonDown;
        _dataGrid.PreviewMouseRightButtonDown += DataGrid_PreviewMouseRightButtonDown;
        _dataGrid.MouseDoubleClick += DataGrid_MouseDoubleClick;
        _dataGrid.PreviewMouseWheel += DataGrid_PreviewMouseWheel;
        _dataGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;

        // 数据网格区域：左侧表格 + 可拖拽分隔条 + 右侧常驻预览容器
        var gridArea = new Grid();
        // Three columns: the table (star, at least 280), the splitter (Auto, so zero width while
        // collapsed), and the preview (fixed at 0). A panel in a zero-width column cannot be seen,
        // so showing the side panel takes a new width for _previewColumn as well as making the
        // panel and splitter visible.
        gridArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 });
        gridArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _previewColumn = new ColumnDefinition { Width = new GridLength(0), MinWidth = 0 };
        gridArea.ColumnDefinitions.Add(_previewColumn);

        var gridBorder = new Border
        {
            Background = Theme.Surface,
            Child = _dataGrid,
        };
        Grid.SetColumn(gridBorder, 0);
        gridArea.Children.Add(gridBorder);

        // PreviousAndNext makes a drag move width between the table column and _previewColumn; the
        // table column's MinWidth of 280 stops a drag from squeezing the table shut.
        _previewSplitter = new GridSplitter
        {
            Width = 5,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Theme.Divider,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = GridResizeDirection.Columns,
        };
        Grid.SetColumn(_previewSplitter, 1);
        gridArea.Children.Add(_previewSplitter);

        // Shape-only mode is set before the control is placed. Its selection preview requests are
        // raised again as this window's event, with the window as sender, so listeners subscribe
        // to the window and not to the inner control.
        _spatialPreview = new GdbSpatialPreviewControl();
        _spatialPreview.EnableShapeOnlyPreviewMode();
        _spatialPreview.FeatureSelectionPreviewRequested += (_, e) =>
            FeatureSelectionPreviewRequested?.Invoke(this, e);

        // The panel starts collapsed and sits in column 2, whose width starts at 0.
        _previewPanel = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Visibility = Visibility.Collapsed,
            Child = _spatialPreview,
        };
        Grid.SetColumn(_previewPanel, 2);
        gridArea.Children.Add(_previewPanel);

        Grid.SetRow(gridArea, 2);
        root.Children.Add(gridArea);

        // ---------- 状态栏 ----------
        _statusText = new TextBlock
        {
            Text = "正在加载…",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.TextSecondary,
        };

        var statusBarOuter = new Border
        {
            Background = Theme.Surface,
            BorderBrush = Theme.Divider,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 6, 20, 6),
        };
        // Same star-then-Auto split as the title bar: the view toggles and status text take the
        // left, and the row count and header check boxes keep their natural width on the right.
        var statusGrid = new Grid();
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var statusLeft = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The two view toggles call SwitchRecordView with false for all records and true for
        // selected records only.
        _allRowsToggle = CreateRecordViewToggle("全部");
        _allRowsToggle.Click += (_, _) => SwitchRecordView(false);
        statusLeft.Children.Add(_allRowsToggle);

        _selectedRowsToggle = CreateRecordViewToggle("选取");
        _selectedRowsToggle.Margin = new Thickness(4, 0, 12, 0);
        _selectedRowsToggle.Click += (_, _) => SwitchRecordView(true);
        statusLeft.Children.Add(_selectedRowsToggle);

        _statusText.Margin = new Thickness(0, 0, 12, 0);
        statusLeft.Children.Add(_statusText);
        Grid.SetColumn(statusLeft, 0);
        statusGrid.Children.Add(statusLeft);

        var statusRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The count starts at 0 rows.
        _rowLimitText = new TextBlock
        {
            Text = $"共 {0} 行",
            FontSize = 11,
            Foreground = Theme.TextTertiary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0),
        };
        statusRow.Children.Add(_rowLimitText);

        var hdrLabel = new TextBlock
        {
            Text = "表头显示",
            FontSize = 11,
            Foreground = Theme.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        statusRow.Children.Add(hdrLabel);
        // The check boxes built for the toolbar section are placed here, next to their label in
        // the status bar.
        statusRow.Children.Add(_chkName);
        statusRow.Children.Add(_chkAlias);
        Grid.SetColumn(statusRow, 1);
        statusGrid.Children.Add(statusRow);

        statusBarOuter.Child = statusGrid;
        Grid.SetRow(statusBarOuter, 3);
        root.Children.Add(statusBarOuter);

        // Content is set last, so the window receives the tree only after every field above is
        // assigned and every handler is attached.
        this.Content = root;
    }
}
