/*
 * Runs an end-to-end self-check of the layout inspector inside the live control, calling the real
 * editor methods and event handlers directly. It snapshots the document, applies layer, group,
 * custom-element and property edits, then reads back the in-memory V1 and V2 models, the visuals
 * and the files the store writes. After each section it puts the original state back. Record
 * creation, cross-source switching, persistence on unload, rejection of an oversized edit and
 * resize-handle geometry are checked in turn, and further sub-contracts run on the state left
 * behind. Every result is a boolean, and any false one raises one exception that lists all of
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Automation;

namespace GdbSchemaParser;

public partial class LayoutPageControl
{
    /// <summary>
    /// Returns true only when every check passes; any failure throws instead, so callers never see
    /// false. The method changes the live document, records and files and restores them at several
    /// checkpoints, so the steps must keep their order: later sections assume the map frame is
    /// selected and the original layout record is active.
    /// </summary>
    internal bool RunInspectorContractForSmoke()
    {
        // Selecting the map frame first gives the NW resize below a defined target. The following
        // lines snapshot the frame bounds, element order, groups, custom elements and title
        // visibility for the restore that follows the layer checks.
        SelectElement(LayoutMapFrameElement);
        CaptureSmokeFailure("inspector-start");
        var initial = _document.MapFrame.Clone();
        var initialOrder = _document.ElementOrder.ToList();
        // Each group is rebuilt as a new object with its own copied ID list, so the grouping and
        // ungrouping below cannot alter the snapshot that is written back afterwards.
        var initialGroups = _document.ElementGroups.Select(group => new LayoutElementGroupV1
        {
            Id = group.Id,
            Name = group.Name,
            ElementIds = group.ElementIds.ToList()
        }).ToList();
        var initialCustomElements = _document.CustomElements.Select(element => element.Clone()).ToList();
        bool initialTitleShown = _document.ShowTitle;
        // Drags the NW handle by 10 and 12. The check expects the top-left corner to move inward
        // while the right and bottom edges hold within 0.01. Example: starting from X 20 and Width
        // 100, X must end above 20, Width below 100, and X + Width must still be 120.
        ResizeSelectedElement("NW", 10, 12);
        var resized = _document.MapFrame.Clone();
        bool resize = resized.X > initial.X && resized.Y > initial.Y &&
                      Math.Abs(resized.X + resized.Width - (initial.X + initial.Width)) < 0.01 &&
                      Math.Abs(resized.Y + resized.Height - (initial.Y + initial.Height)) < 0.01 &&
                      resized.Width < initial.Width && resized.Height < initial.Height;
        // Moving legend by +1 must raise its index in ElementOrder by exactly one. Hiding title
        // must collapse its visual, and it is shown again at once so that later checks start with
        // it visible.
        int legendIndex = _document.ElementOrder.IndexOf("legend");
        MoveElement("legend", 1);
        bool order = _document.ElementOrder.IndexOf("legend") == legendIndex + 1;
        SetElementVisible("title", false);
        bool visibility = LayoutTitleElement.Visibility == Visibility.Collapsed;
        SetElementVisible("title", true);
        // The selection set is filled directly instead of through list clicks, so grouping acts on
        // exactly title and legend. FindGroup on title must then return a group that also lists
        // legend.
        _selectedLayoutLayerKeys.Clear();
        _selectedLayoutLayerKeys.Add("title");
        _selectedLayoutLayerKeys.Add("legend");
        GroupSelectedLayoutLayers();
        var group = FindGroup("title");
        bool group2D = group != null && group.ElementIds.Contains("legend", StringComparer.Ordinal);
        // Reorders both grouped layers relative to north. ElementOrder is read reversed to get
        // top-to-bottom positions. The check only needs title and legend to end up adjacent, for
        // example at indices 2 and 3, not at any fixed position.
        ReorderLayoutLayers(new[] { "title", "legend" }, "north");
        var topToBottom = _document.ElementOrder.AsEnumerable().Reverse().ToList();
        int smokeTitleIndex = topToBottom.IndexOf("title");
        int smokeLegendIndex = topToBottom.IndexOf("legend");
        bool moveNorth = smokeTitleIndex >= 0 && smokeLegendIndex >= 0 &&
                         Math.Abs(smokeTitleIndex - smokeLegendIndex) == 1;
        // The context menu is built while the group still exists, and its non-null headers are
        // collected. It must offer both 解除分组 and 删除, and it must actually open when anchored to
        // the layers list before it is closed again.
        var smokeMenu = BuildLayoutLayerContextMenu();
        var smokeMenuHeaders = smokeMenu.Items.OfType<MenuItem>()
            .Select(item => item.Header?.ToString())
            .Where(header => header != null)
            .ToList();
        bool group2DMenu = smokeMenuHeaders.Contains("解除分组", StringComparer.Ordinal) &&
                           smokeMenu.Items.OfType<MenuItem>().Any(item => string.Equals(
                               item.Header?.ToString(), "删除", StringComparison.Ordinal));
        smokeMenu.PlacementTarget = LayoutLayersList;
        smokeMenu.IsOpen = true;
        group2DMenu &= smokeMenu.IsOpen;
        smokeMenu.IsOpen = false;
        // The add-layer menu is checked only for its two custom entries, 文字图层 and 标记图层. A missing
        // header becomes an empty string, so Contains never compares against null.
        var addMenuHeaders = BuildAddLayoutLayerMenu().Items
            .OfType<MenuItem>().Select(item => item.Header?.ToString() ?? string.Empty)
            .ToArray();
        bool smokeCustomAdd = addMenuHeaders.Contains("文字图层", StringComparer.Ordinal) &&
                              addMenuHeaders.Contains("标记图层", StringComparer.Ordinal);
        // After ungrouping, neither layer may belong to a group. Deleting built-in layers is
        // expected only to hide them, not to remove them. The Deleted flags are then cleared on
        // the V2 elements and visibility is turned back on, and restored checks that both changes
        // took effect.
        UngroupSelectedLayoutLayers();
        bool ungrouped = FindGroup("title") == null && FindGroup("legend") == null;
        DeleteSelectedLayoutLayers();
        bool hiddenNotDeleted = !IsElementVisible("title") && !IsElementVisible("legend");
        FindV2Element("title").Deleted = false;
        FindV2Element("legend").Deleted = false;
        SetElementVisible("title", true);
        SetElementVisible("legend", true);
        bool restored = IsElementVisible("title") && IsElementVisible("legend") &&
                        !FindV2Element("title").Deleted && !FindV2Element("legend").Deleted;
        // Two text elements and one marker are added, and each new Id is read from the tail of the
        // list. The count must rise by exactly three, the two text Ids must differ, each element
        // needs a view in _customElementViews, and the marker's layer icon glyph must be ●.
        int customBeforeAdd = _document.CustomElements.Count;
        AddCustomElement("Text");
        var firstCustomId = _document.CustomElements[^1].Id;
        AddCustomElement("Text");
        var secondCustomId = _document.CustomElements[^1].Id;
        AddCustomElement("Marker");
        var markerCustomId = _document.CustomElements[^1].Id;
        bool customAdd = _document.CustomElements.Count == customBeforeAdd + 3 &&
                         firstCustomId != secondCustomId &&
                         _customElementViews.ContainsKey(firstCustomId) &&
                         _customElementViews.ContainsKey(secondCustomId) &&
                         _customElementViews.ContainsKey(markerCustomId) &&
                         GetElementIconGlyph(markerCustomId) == "●";
        // Selection and _selectedElement are set by hand, then the panel is refreshed and the Text
        // category chosen. For a custom text element the expected panel layout is: the title
        // property panel visible, with its content-source panel and the common, custom-text and
        // custom-marker panels all collapsed.
        _selectedLayoutLayerKeys.Clear();
        _selectedLayoutLayerKeys.Add(firstCustomId);
        _selectedElement = GetElement(firstCustomId);
        RefreshElementProperties();
        SelectElementPropertyCategory("Text");
        bool[] customPropertyStates =
        {
            CustomElementCommonProperties.Visibility == Visibility.Collapsed,
            TitleElementProperties.Visibility == Visibility.Visible,
            TitleContentSourcePanel.Visibility == Visibility.Collapsed,
            CustomTextElementProperties.Visibility == Visibility.Collapsed,
            CustomMarkerElementProperties.Visibility == Visibility.Collapsed
        };
        // All five panel states must hold; a single false entry fails customProperties.
        bool customProperties = customPropertyStates.All(state => state);
        // Every text editor is filled before a single CommitTextProperties call, so the check
        // below sees the whole set applied together. Combo items are matched by Tag, and Single
        // throws if a tag is missing or appears twice.
        TitleTextBox.Text = "重点范围";
        TextFontFamilyTextBox.Text = "Arial";
        TitleFontSizeTextBox.Text = "22.5";
        TextFontWeightCombo.SelectedItem = TextFontWeightCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Bold");
        TextItalicCheckBox.IsChecked = true;
        TextUnderlineCheckBox.IsChecked = true;
        TextColorTextBox.Text = "#445566";
        TextCharacterSpacingTextBox.Text = "1";
        TextLineSpacingTextBox.Text = "1.5";
        TextHorizontalAlignmentCombo.SelectedItem = TextHorizontalAlignmentCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Left");
        TextVerticalAlignmentCombo.SelectedItem = TextVerticalAlignmentCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Top");
        TextWrapCheckBox.IsChecked = true;
        TextAutoHeightCheckBox.IsChecked = false;
        TextMaxLinesTextBox.Text = "2";
        TextOverflowCombo.SelectedItem = TextOverflowCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Ellipsis");
        CommitTextProperties();
        // The rename is driven by calling the common-properties LostFocus handler directly, with
        // the name box as sender.
        ElementNameTextBox.Text = "说明 1";
        CommonElementProperties_LostFocus(ElementNameTextBox, new RoutedEventArgs());
        // customEdit reads three places: the V1 custom element (name, text, size, color), the
        // rendered LayoutTextBlock inside the element's Border, and the V2 text properties.
        // Weight, italic and underline must also reach the block's FontWeight, FontStyle and
        // TextDecorations.
        var customTitle = FindCustomElement(firstCustomId);
        var titleV2 = FindV2Element(firstCustomId).Text;
        var block = (GetElement(firstCustomId) as Border)?.Child as LayoutTextBlock;
        bool customEdit = customTitle?.Name == "说明 1" && customTitle.Text == "重点范围" &&
                          Math.Abs(customTitle.FontSize - 30) < 0.01 &&
                          customTitle.Color == "#445566" &&
                          block != null && block.Text == "重点范围" &&
                          titleV2.ContentSource == "Custom" &&
                          titleV2.FontFamily == "Arial" && titleV2.FontWeight == "Bold" &&
                          titleV2.Italic && titleV2.Underline &&
                          Math.Abs(titleV2.CharacterSpacingPt - 1) < 0.001 &&
                          Math.Abs(titleV2.LineSpacing - 1.5) < 0.001 &&
                          titleV2.HorizontalAlignment == "Left" &&
                          titleV2.VerticalAlignment == "Top" && titleV2.Wrap &&
                          titleV2.AutoHeight == false && titleV2.MaxLines == 2 &&
                          titleV2.Overflow == "Ellipsis" &&
                          block.FontWeight == FontWeights.Bold &&
                          block.FontStyle == FontStyles.Italic &&
                          block.TextDecorations == TextDecorations.Underline;
        // Selecting the first two characters and then committing size 30 and color #AA2200 must
        // split the text into styled runs. Worked case: 重点范围 becomes run 0, 重点 at 30 pt in
        // #AA2200, and run 1, 范围, which stays at 22.5 pt in #445566. The JSON round trip makes a
        // detached copy whose run count is checked too, and the rendered block must carry two
        // StyledRuns.
        TitleTextBox.SelectionStart = 0;
        TitleTextBox.SelectionLength = 2;
        TitleFontSizeTextBox.Text = "30";
        TextColorTextBox.Text = "#AA2200";
        CommitTextProperties();
        var runsBeforeReload = FindV2Element(firstCustomId).Text;
        var runSnapshot = JsonSerializer.Deserialize<LayoutTextPropertiesV2>(
            JsonSerializer.Serialize(runsBeforeReload))!;
        bool styledRuns = runsBeforeReload.Runs.Count == 2 &&
                          runsBeforeReload.Runs[0].Text == "重点" &&
                          runsBeforeReload.Runs[0].Color == "#AA2200" &&
                          Math.Abs(runsBeforeReload.Runs[0].FontSizePt - 30) < 0.001 &&
                          runsBeforeReload.Runs[1].Text == "范围" &&
                          runsBeforeReload.Runs[1].Color == "#445566" &&
                          Math.Abs(runsBeforeReload.Runs[1].FontSizePt - 22.5) < 0.001 &&
                          runSnapshot.Runs.Count == 2 &&
                          (GetElement(firstCustomId) as Border)?.Child is LayoutTextBlock csvRenderedBlock &&
                          csvRenderedBlock.StyledRuns?.Count == 2;
        // Setting the text box alone, with no commit call, must update the runs. Inserting 新 at
        // the end of the styled span extends run 0 to 重点新 with its color kept, while run 1 stays
        // 范围 in #445566.
        TitleTextBox.Text = "重点新范围";
        var runsAfterPlainEndEdit = FindV2Element(firstCustomId).Text;
        styledRuns &= runsAfterPlainEndEdit.Runs.Count == 2 &&
                      runsAfterPlainEndEdit.Runs[0].Text == "重点新" &&
                      runsAfterPlainEndEdit.Runs[0].Color == "#AA2200" &&
                      runsAfterPlainEndEdit.Runs[1].Text == "范围" &&
                      runsAfterPlainEndEdit.Runs[1].Color == "#445566";
        // With the marker selected and the Marker category chosen, the custom marker panel is
        // expected to be visible and the common and custom-text panels collapsed. The section tabs
        // are then reset to the first tab for the visibility checks.
        _selectedLayoutLayerKeys.Clear();
        _selectedLayoutLayerKeys.Add(markerCustomId);
        _selectedElement = GetElement(markerCustomId);
        RefreshElementProperties();
        SelectElementPropertyCategory("Marker");
        bool markerProperties = CustomElementCommonProperties.Visibility == Visibility.Collapsed &&
                                CustomTextElementProperties.Visibility == Visibility.Collapsed &&
                                CustomMarkerElementProperties.Visibility == Visibility.Visible;
        ElementPropertySectionTabs.SelectedIndex = 0;
        // A hidden custom layer must still be listed in the layers panel. It is then locked and
        // shown again; the check expects visibility to change even while the layer is locked, and
        // the lock is cleared afterwards.
        SetElementVisible(secondCustomId, false);
        RefreshLayersPanel();
        bool hiddenCustom = LayoutLayersList.Items.OfType<LayoutLayerListItem>()
            .Any(item => item.Key == secondCustomId);
        FindV2Element(secondCustomId).Locked = true;
        SetElementVisible(secondCustomId, true);
        hiddenCustom &= IsElementVisible(secondCustomId);
        FindV2Element(secondCustomId).Locked = false;
        // Content follows the opposite rule. With the first text element locked, an edit sent
        // through its content box's LostFocus handler must leave the stored text unchanged.
        FindV2Element(firstCustomId).Locked = true;
        var textBeforeLockedEdit = FindCustomElement(firstCustomId)!.Text;
        CustomTextContentTextBox.Text = "锁定后禁止";
        CustomElementProperties_LostFocus(CustomTextContentTextBox, new RoutedEventArgs());
        bool lockedCustom = FindCustomElement(firstCustomId)!.Text == textBeforeLockedEdit;
        FindV2Element(firstCustomId).Locked = false;
        // Unlike built-in layers, custom layers are removed outright. Deleting all three must
        // bring the count back to its value before the adds and drop all three views.
        _selectedLayoutLayerKeys.Clear();
        _selectedLayoutLayerKeys.Add(firstCustomId);
        _selectedLayoutLayerKeys.Add(secondCustomId);
        _selectedLayoutLayerKeys.Add(markerCustomId);
        DeleteSelectedLayoutLayers();
        bool customDelete = _document.CustomElements.Count == customBeforeAdd &&
                            !_customElementViews.ContainsKey(firstCustomId) &&
                            !_customElementViews.ContainsKey(secondCustomId) &&
                            !_customElementViews.ContainsKey(markerCustomId);
        // Restores the snapshot. Bounds are reapplied to the frame on the page canvas; order,
        // groups and custom elements are written back and their views rebuilt; title visibility is
        // set directly. The map is then reselected, and order, layers panel, adorner and
        // properties are refreshed, so the next section starts from the original layout.
        _document.MapFrame = initial;
        ApplyBounds(LayoutMapFrameElement, _document.MapFrame,
            LayoutPageCanvas.Width, LayoutPageCanvas.Height);
        _document.ElementOrder = initialOrder;
        _document.ElementGroups = initialGroups;
        _document.CustomElements = initialCustomElements;
        RefreshCustomElementViews();
        _document.ShowTitle = initialTitleShown;
        LayoutTitleElement.Visibility = initialTitleShown ? Visibility.Visible : Visibility.Collapsed;
        _selectedLayoutLayerKeys.Clear();
        _selectedLayoutLayerKeys.Add("map");
        _selectedElement = LayoutMapFrameElement;
        ApplyElementOrder();
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        RefreshElementProperties();
        CaptureSmokeFailure("layer-operations-restored");

        // The record checks start by saving and flushing, so the active record is on disk before a
        // new one is made. The naming override answers the first request with 验收布局 and every later
        // one with null, and smokeNamingRequests counts how many requests were made.
        var activeBeforeCreate = _activeRecord;
        // With no record manager the count falls back to 0, and immediateCreate then fails on its
        // own null check.
        int recordCountBeforeCreate = _recordManager?.ListCurrentSourceRecords().Count ?? 0;
        SaveDocument("已自动保存");
        FlushPendingSave();
        int smokeNamingRequests = 0;
        _layoutNameRequestOverrideForSmoke = _ => ++smokeNamingRequests == 1 ? "验收布局" : null;
        // Creating a record must not ask for a name. The new record keeps a default name beginning
        // with "布局 ", opens at once with saving enabled, and adds exactly one record for the
        // current source.
        CreateLayoutRecord_Click(this, new RoutedEventArgs());
        var createdSmokeRecord = _activeRecord;
        bool immediateCreate = _recordManager != null && createdSmokeRecord != null &&
                               _session.HasOpenLayout &&
                               BtnSaveLayout.IsEnabled &&
                               createdSmokeRecord.Name.StartsWith("布局 ", StringComparison.Ordinal) &&
                               _recordManager.ListCurrentSourceRecords().Count == recordCountBeforeCreate + 1;
        // Naming happens at the first manual save. The checks expect exactly one name request, the
        // active record renamed to 验收布局, creation state Existing and no unsaved changes. The
        // override is removed straight after, so no later step is answered by it.
        SaveLayoutRecord_Click(this, new RoutedEventArgs());
        bool firstManualSaveNaming = smokeNamingRequests == 1 &&
                                     _activeRecord?.Name == "验收布局" &&
                                     _session.Creation == LayoutCreationState.Existing &&
                                     !_session.HasUnsavedChanges;
        _layoutNameRequestOverrideForSmoke = null;
        // formalRecordCreated additionally requires the new record's LayoutId to differ from that
        // of the record active before, with the record count still one above the starting count.
        bool formalRecordCreated = _recordManager != null && activeBeforeCreate != null &&
                                   createdSmokeRecord != null &&
                                   createdSmokeRecord.LayoutId !=
                                       activeBeforeCreate.LayoutId &&
                                   _activeRecord?.Name == "验收布局" &&
                                   _recordManager.ListCurrentSourceRecords().Count ==
                                       recordCountBeforeCreate + 1 &&
                                   _session.HasOpenLayout;
        // Switching back to the original record is skipped only when no record was active; in that
        // case recordSwitchRestored is false as well.
        if (activeBeforeCreate != null)
            SwitchLayoutRecord(activeBeforeCreate, false);
        SelectElement(LayoutMapFrameElement);
        CaptureSmokeFailure("record-switch-restored");

        // After the switch back, the undo and redo histories must be empty and the record toolbar
        // must be in its resting state. That means the editable combo visible, rename and delete
        // buttons collapsed, undo, redo and relink hidden, and icon paths as button content.
        // Toolbar columns 2, 4, 6 and 7 must have width 0 and column 5 width 30. Inspector width,
        // row placement, button height, one label and one automation name are checked too.
        bool recordSwitchRestored = activeBeforeCreate != null &&
                                    _activeRecord?.LayoutId == activeBeforeCreate.LayoutId &&
                                    _undoHistory.Count == 0 && _redoHistory.Count == 0 &&
                                    LayoutRecordCombo.Visibility == Visibility.Visible &&
                                    LayoutRecordCombo.IsEditable &&
                                    LayoutRecordRenameTextBox.Visibility == Visibility.Collapsed &&
                                    BtnRenameLayout.Visibility == Visibility.Collapsed &&
                                    BtnDeleteLayout.Visibility == Visibility.Collapsed &&
                                    BtnSaveLayout.Content is System.Windows.Shapes.Path &&
                                    BtnSaveLayout.IsEnabled &&
                                    BtnDeleteLayout.Content is System.Windows.Shapes.Path &&
                                    BtnDeleteLayout.IsEnabled &&
                                    BtnRelinkLayoutSource.Content is System.Windows.Shapes.Path &&
                                    BtnLayoutHome.Visibility == Visibility.Visible &&
                                    BtnUndoLayout.Visibility == Visibility.Collapsed &&
                                    BtnRedoLayout.Visibility == Visibility.Collapsed &&
                                    BtnRelinkLayoutSource.Visibility == Visibility.Collapsed &&
                                    LayoutRecordToolbar.ColumnDefinitions[2].Width.Value == 0 &&
                                    LayoutRecordToolbar.ColumnDefinitions[4].Width.Value == 0 &&
                                    LayoutRecordToolbar.ColumnDefinitions[5].Width.Value == 30 &&
                                    LayoutRecordToolbar.ColumnDefinitions[6].Width.Value == 0 &&
                                    LayoutRecordToolbar.ColumnDefinitions[7].Width.Value == 0 &&
                                    LayoutInspectorPanel.MinWidth >= 300 &&
                                    Grid.GetRow(ElementPropertySectionTabs) == 1 &&
                                    Grid.GetRow(ElementPropertiesScrollViewer) == 2 &&
                                    BtnCreateLayoutHome.Height >= 40 &&
                                    BtnActivateMapView.Content?.ToString() == "激活视图移动" &&
                                    AutomationProperties.GetName(BtnCreateLayout) == "从当前数据快照新建布局";
        // crossSourceSwitchEvidence stays "not-run" when there is no manager or no active record;
        // otherwise it holds the detail shown in the failure message.
        bool crossSourceSwitchRestored = false;
        string crossSourceSwitchEvidence = "not-run";
        if (_recordManager != null && activeBeforeCreate != null)
        {
            // A folder ending in .gdb is created under LayoutsRoot so that a manager can be built
            // for a second data source. Directory.CreateDirectory does nothing if the folder
            // already exists.
            var foreignGdb = Path.Combine(_recordManager.LayoutsRoot, "布局引用切换验收.gdb");
            Directory.CreateDirectory(foreignGdb);
            var foreignManager = LayoutRecordManager.ForDataSource(
                foreignGdb, _recordManager.LayoutsRoot);
            // A JSON round trip copies the current document, so its map reference can be replaced
            // without touching _document. The single layer carries a default polygon symbology,
            // serialized and Base64-encoded, and names the foreign manager's SourceIdentity.
            var foreignDocument = JsonSerializer.Deserialize<LayoutDocumentV1>(
                JsonSerializer.Serialize(_document))!;
            foreignDocument.MapReference.Layers = new List<LayoutMapLayerReferenceV1>
            {
                new()
                {
                    SourceReferenceId = foreignManager.SourceIdentity,
                    StableLayerId = "smoke-layer",
                    LayerName = "样式快照图层",
                    DataSourceKind = DataSourceKind.FileGdb.ToString(),
                    SymbologyJsonBase64 = Convert.ToBase64String(
                        PrestyleSerializer.Serialize(
                            SymbologySystem.DefaultDocument(SymbolGeometryKind.Polygon, "样式快照图层")))
                }
            };
            // The record is created from the V1 document. Its V2 document, or one migrated from V1
            // when the store has none, then gets the same layer references and is saved. The saved
            // Base64 length is read back for the evidence string.
            var foreignRecord = foreignManager.CreateRecord("跨源布局", foreignDocument);
            var foreignStore = foreignManager.OpenStore(foreignRecord);
            var foreignActive = foreignStore.GetActiveV2() ?? LayoutDocumentV2Migration.FromV1(foreignDocument);
            foreignActive.MapReference.Layers = foreignDocument.MapReference.Layers.Select(
                layer => new LayoutMapLayerReferenceV1
                {
                    SourceReferenceId = layer.SourceReferenceId,
                    StableLayerId = layer.StableLayerId,
                    LayerName = layer.LayerName,
                    DataSourceKind = layer.DataSourceKind,
                    SymbologyJsonBase64 = layer.SymbologyJsonBase64
                }).ToList();
            foreignStore.Save(foreignActive);
            int foreignSymbologyLength = foreignStore.GetActiveV2()!.MapReference.Layers[0]
                .SymbologyJsonBase64.Length;
            // Probe values that the handler fills in; -1 and empty strings show that no request
            // was seen.
            int requestCount = 0, promptCount = 0;
            string requestedPath = string.Empty;
            bool symbologySnapshotCarried = false;
            int carriedLayerCount = -1;
            string carriedStableId = string.Empty;
            int carriedSymbologyLength = -1;
            // The current map image is kept so the checks can confirm that the old frame stays on
            // screen while a switch is pending.
            var snapshotBeforeSwitch = LayoutMapImage.Source as BitmapSource;
            bool progressVisibleAtRequest = false;
            bool previousFrameHeldDuringSwitch = false;
            var incompleteRuntimeSnapshot = new WriteableBitmap(12, 12, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null);
            // Replacement switch handler that records what the request carried: the path, the
            // carried layer count, the stable Id and the symbology length. It also records whether
            // the progress indicator was showing and the old frame was still displayed. It then
            // hands back the incomplete snapshot as the restored frame and answers true at once.
            System.Func<LayoutSceneSwitchRequestedEventArgs, Task<bool>> previousHandler =
                async args =>
                {
                    requestCount++;
                    requestedPath = args.DataSourcePath;
                    symbologySnapshotCarried = args.CarriedLayerCount == 1 &&
                        args.SymbolOverride?.Scheme?.Name == "样式快照图层";
                    carriedLayerCount = args.CarriedLayerCount;
                    carriedStableId = args.CarriedStableLayerId;
                    carriedSymbologyLength = args.CarriedSymbologyJsonBase64Length;
                    progressVisibleAtRequest = LayoutRecordSwitchProgressVisibleForSmoke;
                    previousFrameHeldDuringSwitch = ReferenceEquals(
                        LayoutMapImage.Source, snapshotBeforeSwitch);
                    if (progressVisibleAtRequest && previousFrameHeldDuringSwitch)
                        LayoutMapFrameElement.UpdateLayout();
                    args.RestoredRuntimeSnapshot = incompleteRuntimeSnapshot;
                    args.IsIncompleteRestore = true;
                    return true;
                };
            // The existing handlers are saved and replaced, and the finally block puts them back.
            // The decision override answers the first prompt with Cancel and every later prompt
            // with Yes.
            var previousHandlers = LayoutSceneSwitchRequested;
            LayoutSceneSwitchRequested = previousHandler;
            _sourceSwitchDecisionOverrideForSmoke = () =>
            {
                promptCount++;
                return promptCount == 1 ? MessageBoxResult.Cancel : MessageBoxResult.Yes;
            };
            try
            {
                // First attempt: the prompt is cancelled, so no switch request may be raised, the
                // progress indicator must be hidden and the original record must stay active. The
                // list is refreshed before each selection so the target is found among the current
                // items; Single requires exactly one match.
                RefreshLayoutRecords();
                var targetItem = LayoutRecordCombo.Items.OfType<LayoutRecordListItem>()
                    .Single(item => item.Record?.LayoutId == foreignRecord.LayoutId);
                LayoutRecordCombo.SelectedItem = targetItem;
                bool cancellationRestored = promptCount == 1 && requestCount == 0 &&
                    !LayoutRecordSwitchProgressVisibleForSmoke &&
                    _activeRecord?.LayoutId == activeBeforeCreate.LayoutId;
                // Second attempt is accepted. The prompt count reaches 2 and exactly one request
                // is raised for the foreign .gdb path, carrying the style snapshot. The checks
                // then expect the progress indicator hidden, the scene Unavailable, no snapshot
                // saved in the foreign store, and the foreign record active.
                RefreshLayoutRecords();
                targetItem = LayoutRecordCombo.Items.OfType<LayoutRecordListItem>()
                    .Single(item => item.Record?.LayoutId == foreignRecord.LayoutId);
                LayoutRecordCombo.SelectedItem = targetItem;
                bool confirmationStarted = promptCount == 2 && requestCount == 1 &&
                    LayoutSourceReferenceStore.PathsEqual(requestedPath, foreignGdb) &&
                    symbologySnapshotCarried && progressVisibleAtRequest &&
                    previousFrameHeldDuringSwitch && !LayoutRecordSwitchProgressVisibleForSmoke &&
                    ReferenceEquals(LayoutMapImage.Source, incompleteRuntimeSnapshot) &&
                    _session.Scene == LayoutSceneState.Unavailable &&
                    foreignStore.LoadSnapshot() == null &&
                    _activeRecord?.LayoutId == foreignRecord.LayoutId;
                crossSourceSwitchRestored = cancellationRestored && confirmationStarted;
                // Evidence for the failure report. Each slash-separated group compares the
                // document's layer count and Base64 length with what was saved and what the
                // request carried.
                crossSourceSwitchEvidence = $"rejected={cancellationRestored},accepted={confirmationStarted}," +
                    $"requests={requestCount},snapshot={symbologySnapshotCarried}," +
                    $"progress={progressVisibleAtRequest}/{LayoutRecordSwitchProgressVisibleForSmoke}," +
                    $"frameHeld={previousFrameHeldDuringSwitch}," +
                    $"layers={foreignDocument.MapReference.Layers.Count}/{carriedLayerCount}," +
                    $"stable={carriedStableId}," +
                    $"json={foreignDocument.MapReference.Layers[0].SymbologyJsonBase64.Length}/" +
                    $"{foreignSymbologyLength}/{carriedSymbologyLength}";
            }
            finally
            {
                // Runs even if a check throws. The overrides are cleared, the saved handlers are
                // returned and the original record is reactivated, so a failure here does not
                // leave the control on the foreign source.
                _sourceSwitchDecisionOverrideForSmoke = null;
                LayoutSceneSwitchRequested = previousHandlers;
                SwitchLayoutRecord(activeBeforeCreate, false);
            }
            SelectElement(LayoutMapFrameElement);
        }
        bool lastLayoutDeleteGuard = false;
        // The record created earlier is archived. Afterwards only one record may remain for the
        // source, the original must still be active, and the delete button must still be enabled.
        if (_recordManager != null && activeBeforeCreate != null && createdSmokeRecord != null)
        {
            _recordManager.ArchiveRecord(createdSmokeRecord);
            RefreshLayoutRecords();
            lastLayoutDeleteGuard = _recordManager.ListCurrentSourceRecords().Count == 1 &&
                                    _activeRecord?.LayoutId == activeBeforeCreate.LayoutId &&
                                    BtnDeleteLayout.IsEnabled;
        }

        // The three inspector tabs must use the left, middle and right segment styles. Colors must
        // be shown as 44 by 22 swatch buttons, with the color text boxes collapsed. Swatch brushes
        // must match the parsed text values, and the background swatch opacity must follow the
        // map's BackgroundOpacity, or 1 when there is no map element. Each element kind must
        // expose its listed property categories.
        var leftTabStyle = (Style)FindResource("UiKit.HeaderSegmentLeftTabItem");
        var middleTabStyle = (Style)FindResource("UiKit.HeaderSegmentMiddleTabItem");
        var rightTabStyle = (Style)FindResource("UiKit.HeaderSegmentRightTabItem");
        bool inspector = LayoutInspectorTabs.Items.Count == 3 &&
                         ((TabItem)LayoutInspectorTabs.Items[0]).Style == leftTabStyle &&
                         ((TabItem)LayoutInspectorTabs.Items[1]).Style == middleTabStyle &&
                         ((TabItem)LayoutInspectorTabs.Items[2]).Style == rightTabStyle &&
                         ElementBackgroundColorTextBox.Visibility == Visibility.Collapsed &&
                         ElementBorderColorTextBox.Visibility == Visibility.Collapsed &&
                         ElementBackgroundColorButton.Visibility == Visibility.Visible &&
                         ElementBorderColorButton.Visibility == Visibility.Visible &&
                         Math.Abs(ElementBackgroundColorButton.Width - 44) < .001 &&
                         Math.Abs(ElementBackgroundColorButton.Height - 22) < .001 &&
                         Math.Abs(ElementBorderColorButton.Width - 44) < .001 &&
                         Math.Abs(ElementBorderColorButton.Height - 22) < .001 &&
                         ElementBackgroundColorButton.Background is SolidColorBrush backgroundSwatch &&
                         backgroundSwatch.Color == ParseColor(ElementBackgroundColorTextBox.Text) &&
                         Math.Abs(backgroundSwatch.Opacity -
                                  (FindV2Element("map")?.Appearance.BackgroundOpacity ?? 1)) < .001 &&
                         ElementBorderColorButton.Background is SolidColorBrush borderSwatch &&
                         borderSwatch.Color == ParseColor(ElementBorderColorTextBox.Text) &&
                         ReferenceEquals(ElementBackgroundColorButton.Style, FindResource("UiKit.ColorSwatchButton")) &&
                         ReferenceEquals(ElementBorderColorButton.Style, FindResource("UiKit.ColorSwatchButton")) &&
                         HasElementPropertyCategoriesForSmoke("map", new[] { "Common", "Display", "Placement" }) &&
                         HasElementPropertyCategoriesForSmoke("scale", new[] { "Common", "Ticks", "Values" }) &&
                         HasElementPropertyCategoriesForSmoke("legend",
                             new[] { "Common", "Items", "Layout", "Typography", "Format" }) &&
                         HasElementPropertyCategoriesForSmoke("title", new[] { "Common", "Text", "Format" }) &&
                         HasElementPropertyCategoriesForSmoke("north", new[] { "Common", "North" });
        // Resets the category list to the map's after the per-kind probes above.
        ConfigureElementPropertyCategories(FindV2Element("map"));
        // When the inspector is hosted in an external ContentControl, the inline width splitter
        // and its columns must be collapsed to zero; otherwise the splitter is dragged.
        bool externalColumn = LayoutInspectorPanel.Parent is ContentControl;
        // The row splitter between inspector sections must resize the neighbouring rows with
        // preview, show the vertical resize cursor and be at least 8 units high.
        bool split = InspectorSectionSplitter.ResizeDirection == GridResizeDirection.Rows &&
                     InspectorSectionSplitter.ResizeBehavior == GridResizeBehavior.PreviousAndNext &&
                     InspectorSectionSplitter.ShowsPreview &&
                     InspectorSectionSplitter.Cursor == Cursors.SizeNS &&
                     InspectorSectionSplitter.ActualHeight >= 8;
        if (externalColumn)
        {
            split &= InspectorWidthSplitter.Visibility == Visibility.Collapsed &&
                     LayoutInspectorSplitterColumn.Width.Value == 0 &&
                     LayoutInspectorColumn.Width.Value == 0;
        }
        else
        {
            split &= InspectorWidthSplitter.ResizeDirection == GridResizeDirection.Columns &&
                     InspectorWidthSplitter.ResizeBehavior == GridResizeBehavior.PreviousAndNext &&
                     InspectorWidthSplitter.ShowsPreview &&
                     InspectorWidthSplitter.Cursor == Cursors.SizeWE &&
                     InspectorWidthSplitter.ActualWidth >= 8;
            var canvasColumnWidth = LayoutCanvasColumn.Width;
            var inspectorColumnWidth = LayoutInspectorColumn.Width;
            double inspectorActualWidth = LayoutInspectorColumn.ActualWidth;
            // Raising DragStarted, a DragDelta of -24 and DragCompleted in that order simulates a
            // drag on the width splitter. After a layout pass the inspector column must have
            // changed by at least 20 and stay within its MinWidth and MaxWidth. The saved column
            // widths are then put back and laid out again.
            InspectorWidthSplitter.RaiseEvent(new DragStartedEventArgs(0, 0)
            {
                RoutedEvent = Thumb.DragStartedEvent
            });
            InspectorWidthSplitter.RaiseEvent(new DragDeltaEventArgs(-24, 0)
            {
                RoutedEvent = Thumb.DragDeltaEvent
            });
            InspectorWidthSplitter.RaiseEvent(new DragCompletedEventArgs(-24, 0, false)
            {
                RoutedEvent = Thumb.DragCompletedEvent
            });
            LayoutEditorRoot.UpdateLayout();
            split &= Math.Abs(LayoutInspectorColumn.ActualWidth - inspectorActualWidth) >= 20 &&
                     LayoutInspectorColumn.ActualWidth >= LayoutInspectorColumn.MinWidth &&
                     LayoutInspectorColumn.ActualWidth <= LayoutInspectorColumn.MaxWidth;
            LayoutCanvasColumn.Width = canvasColumnWidth;
            LayoutInspectorColumn.Width = inspectorColumnWidth;
            LayoutEditorRoot.UpdateLayout();
        }
        // Collects ComboBoxes from both logical trees plus the record combo, and Distinct drops
        // any control found twice. At least 25 are required, each with a style that sets a
        // ControlTemplate and with an ItemContainerStyle.
        var comboBoxes = EnumerateLogicalDescendants<ComboBox>(LayoutEditorRoot)
            .Concat(EnumerateLogicalDescendants<ComboBox>(LayoutInspectorPanel))
            .Append(LayoutRecordCombo)
            .Distinct()
            .ToArray();
        bool comboBoxStyle = comboBoxes.Length >= 25 &&
                             comboBoxes.All(combo => combo.Style != null &&
                                 combo.Style.Setters.OfType<Setter>().Any(setter =>
                                     setter.Property == Control.TemplateProperty &&
                                     setter.Value is ControlTemplate) &&
                                 combo.ItemContainerStyle != null);
        // The layers list must show one row per ElementOrder entry, allow extended selection and
        // drops, and use path icons on its add and sort buttons. The item template needs at least
        // one trigger, and the selection adorner must be visible with exactly four resize thumbs.
        bool layerOps = LayoutLayersList.Items.Count == _document.ElementOrder.Count &&
                        LayoutLayersList.SelectionMode == SelectionMode.Extended &&
                        LayoutLayersList.AllowDrop &&
                        BtnAddLayoutLayer.Content is System.Windows.Shapes.Path &&
                        BtnSortLayoutLayers.Content is System.Windows.Shapes.Path;
        bool hoverDelete = FindResource("LayoutLayerItemTemplate") is DataTemplate itemTemplate &&
                           itemTemplate.Triggers.Count > 0;
        bool handles = SelectionAdorner.Children.OfType<Thumb>().Count() == 4 &&
                       SelectionAdorner.Visibility == Visibility.Visible;
        // Section tabs: tab 0 must show the common section and hide the map panel, and tab 1 the
        // reverse. ApplyElementPropertySectionVisibility is called after each index change, and
        // tab 0 is left selected.
        SelectElement(LayoutMapFrameElement);
        ElementPropertySectionTabs.SelectedIndex = 0;
        RefreshElementProperties();
        bool commonActive = ElementPropertySectionTabs.Visibility == Visibility.Visible &&
                            CommonElementPropertiesSection.Visibility == Visibility.Visible &&
                            MapElementProperties.Visibility == Visibility.Collapsed;
        ElementPropertySectionTabs.SelectedIndex = 1;
        ApplyElementPropertySectionVisibility();
        bool specificInactive = CommonElementPropertiesSection.Visibility == Visibility.Collapsed &&
                                MapElementProperties.Visibility == Visibility.Visible;
        ElementPropertySectionTabs.SelectedIndex = 0;
        ApplyElementPropertySectionVisibility();
        bool properties = commonActive && specificInactive;
        // Snapshots the map element's name, opacity, bounds, transform, appearance and map
        // properties field by field into new objects. They are used to put the map back after the
        // edits and sub-contracts below.
        var map = FindV2Element("map");
        string propertyName = map.Name;
        double propertyOpacity = map.Opacity;
        var propertyBounds = new LayoutBoundsMmV2
        {
            X = map.BoundsMm.X,
            Y = map.BoundsMm.Y,
            Width = map.BoundsMm.Width,
            Height = map.BoundsMm.Height
        };
        var propertyTransform = new LayoutTransformV2
        {
            RotationDegrees = map.Transform.RotationDegrees,
            Anchor = map.Transform.Anchor,
            LockAspectRatio = map.Transform.LockAspectRatio,
            FlipHorizontal = map.Transform.FlipHorizontal,
            FlipVertical = map.Transform.FlipVertical
        };
        var propertyAppearance = new LayoutAppearanceV2
        {
            BackgroundEnabled = map.Appearance.BackgroundEnabled,
            BackgroundColor = map.Appearance.BackgroundColor,
            BackgroundOpacity = map.Appearance.BackgroundOpacity,
            BorderEnabled = map.Appearance.BorderEnabled,
            BorderColor = map.Appearance.BorderColor,
            BorderWidthMm = map.Appearance.BorderWidthMm,
            BorderStyle = map.Appearance.BorderStyle,
            CornerRadiusMm = map.Appearance.CornerRadiusMm,
            PaddingMm = map.Appearance.PaddingMm
        };
        var propertyMap = new LayoutMapPropertiesV2
        {
            Fit = map.Map.Fit,
            ContentOpacity = map.Map.ContentOpacity,
            MapRotationDegrees = map.Map.MapRotationDegrees,
            ClipShape = map.Map.ClipShape,
            ScaleMode = map.Map.ScaleMode,
            ManualScaleDenominator = map.Map.ManualScaleDenominator,
            ExtentLocked = map.Map.ExtentLocked,
            Viewport = new LayoutMapViewportV2
            {
                IsDefined = map.Map.Viewport.IsDefined,
                SpatialReferenceId = map.Map.Viewport.SpatialReferenceId,
                MinX = map.Map.Viewport.MinX,
                MinY = map.Map.Viewport.MinY,
                MaxX = map.Map.Viewport.MaxX,
                MaxY = map.Map.Viewport.MaxY,
                MapUnitsPerMeter = map.Map.Viewport.MapUnitsPerMeter,
                ScaleDenominator = map.Map.Viewport.ScaleDenominator
            }
        };
        // All common editors are filled while _suppressChanges is raised, then applied together by
        // one call to the LostFocus handler. Values used: opacity 65 percent, rotation 30 about
        // Center, bounds 30, 50, 100 by 140 mm, background #112233 at 40, border #445566 at 0.5
        // mm.
        _suppressChanges = true;
        ElementNameTextBox.Text = "主地图框";
        ElementOpacityTextBox.Text = "65";
        ElementRotationTextBox.Text = "30";
        ElementAnchorCombo.SelectedItem = ElementAnchorCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Center");
        ElementAspectLockCheckBox.IsChecked = true;
        ElementFlipHorizontalCheckBox.IsChecked = true;
        ElementBackgroundEnabledCheckBox.IsChecked = true;
        ElementBackgroundColorTextBox.Text = "#112233";
        ElementBackgroundOpacityTextBox.Text = "40";
        ElementBorderEnabledCheckBox.IsChecked = true;
        ElementBorderColorTextBox.Text = "#445566";
        ElementBorderWidthTextBox.Text = "0.5";
        ElementCornerRadiusTextBox.Text = "2";
        ElementPaddingTextBox.Text = "1.5";
        ElementXTextBox.Text = "30";
        ElementYTextBox.Text = "50";
        ElementWidthTextBox.Text = "100";
        ElementHeightTextBox.Text = "140";
        _suppressChanges = false;
        CommonElementProperties_LostFocus(ElementNameTextBox, new RoutedEventArgs());
        // Locking through the toggle handler must freeze the map. A SE resize by 20 and a change
        // of the fit combo to Fit must leave width, height and MapFit as they were.
        ElementLockedCheckBox.IsChecked = true;
        CommonElementToggle_Click(ElementLockedCheckBox, new RoutedEventArgs());
        var smokeMapBeforeResize = _document.MapFrame.Clone();
        var smokeMapFitBeforeResize = _document.MapFit;
        var fitComboItem = MapFitCombo.Items.OfType<ComboBoxItem>()
            .First(item => item.Tag?.ToString() == "Fit");
        MapFitCombo.SelectedItem = fitComboItem;
        ResizeSelectedElement("SE", 20, 20);
        bool lockedMapResize = Math.Abs(_document.MapFrame.Width - smokeMapBeforeResize.Width) < 0.0001 &&
                               Math.Abs(_document.MapFrame.Height - smokeMapBeforeResize.Height) < 0.0001 &&
                               _document.MapFit == smokeMapFitBeforeResize;
        // Once unlocked, hiding through the same handler must collapse the frame. It is shown
        // again before saving, so the persisted copy is visible.
        ElementLockedCheckBox.IsChecked = false;
        CommonElementToggle_Click(ElementLockedCheckBox, new RoutedEventArgs());
        ElementVisibleCheckBox.IsChecked = false;
        CommonElementToggle_Click(ElementVisibleCheckBox, new RoutedEventArgs());
        bool hidden = LayoutMapFrameElement.Visibility == Visibility.Collapsed;
        ElementVisibleCheckBox.IsChecked = true;
        CommonElementToggle_Click(ElementVisibleCheckBox, new RoutedEventArgs());
        // Saving and flushing writes the edits, so the store's active V2 document can be compared
        // with the in-memory one.
        SaveDocument("已自动保存");
        FlushPendingSave();
        var persistedSmokeMap = _store.GetActiveV2().Elements
            .Single(item => item.Id == "map");
        map = FindV2Element("map");
        // Checks that the model, the frame and the editors agree. Opacity 65 in the box is stored
        // as 0.65 and shown as 65 on the slider. Border width converts millimetres to WPF units at
        // 96 per inch: 0.5 / 25.4 × 96 ≈ 1.89. The persisted name and X must match too, and the
        // locked and hidden results are folded in.
        bool set = map.Name == "主地图框" &&
                   GetElementDisplayName("map") == "主地图框" &&
                   Math.Abs(map.Opacity - .65) < .0001 &&
                   Math.Abs(LayoutMapFrameElement.Opacity - .65) < .0001 &&
                   Math.Abs(ElementOpacitySlider.Value - 65) < .0001 &&
                   Math.Abs(map.BoundsMm.X - 30) < .0001 &&
                   Math.Abs(map.BoundsMm.Y - 50) < .0001 &&
                   Math.Abs(map.BoundsMm.Width - 100) < .0001 &&
                   Math.Abs(map.BoundsMm.Height - 140) < .0001 &&
                   Math.Abs(map.Transform.RotationDegrees - 30) < .0001 &&
                   map.Transform.Anchor == "Center" &&
                   map.Transform.LockAspectRatio &&
                   map.Transform.FlipHorizontal &&
                   map.Appearance.BackgroundColor == "#112233" &&
                   Math.Abs(map.Appearance.BackgroundOpacity - .4) < .0001 &&
                   map.Appearance.BorderColor == "#445566" &&
                   Math.Abs(map.Appearance.BorderWidthMm - .5) < .0001 &&
                   Math.Abs(map.Appearance.CornerRadiusMm - 2) < .0001 &&
                   Math.Abs(map.Appearance.PaddingMm - 1.5) < .0001 &&
                   LayoutMapFrameElement.RenderTransform is TransformGroup &&
                   Math.Abs(LayoutMapFrameElement.BorderThickness.Left - 0.5 / 25.4 * 96) < .0001 &&
                   persistedSmokeMap.Name == "主地图框" &&
                   Math.Abs(persistedSmokeMap.BoundsMm.X - 30) < .0001 &&
                   lockedMapResize && hidden;
        // Detail string for the common check's entry in the failure report.
        string smokeV2 =
            $"name={map.Name},opacity={map.Opacity:0.###},bounds={map.BoundsMm.X:0.###}/{map.BoundsMm.Y:0.###}/{map.BoundsMm.Width:0.###}/{map.BoundsMm.Height:0.###},rotation={map.Transform.RotationDegrees:0.###},anchor={map.Transform.Anchor},lock={lockedMapResize},hidden={hidden},persistedX={persistedSmokeMap.BoundsMm.X:0.###}";

        // Records the element and document JSON, the history counts, and the full geometry of the
        // frame and the adorner after the valid edit. They are used to show that the next edit
        // changes none of them.
        var smokeElementAfterEdit = FindV2Element("map");
        var smokeElementEditJson = JsonSerializer.Serialize(smokeElementAfterEdit);
        var smokeDocumentEditJson = JsonSerializer.Serialize(_documentV2);
        int smokeUndoCountAfterEdit = _undoHistory.Count;
        int smokeRedoCountAfterEdit = _redoHistory.Count;
        double smokePreviousFrameLeft = Canvas.GetLeft(LayoutMapFrameElement);
        double smokePreviousFrameTop = Canvas.GetTop(LayoutMapFrameElement);
        double smokePreviousFrameWidth = LayoutMapFrameElement.Width;
        double smokePreviousFrameHeight = LayoutMapFrameElement.Height;
        double smokePreviousFrameOpacity = LayoutMapFrameElement.Opacity;
        Visibility smokePreviousFrameVisibility = LayoutMapFrameElement.Visibility;
        var smokePreviousFrameTransform =
            LayoutMapFrameElement.RenderTransform.Value;
        var smokePreviousFrameTransformOrigin =
            LayoutMapFrameElement.RenderTransformOrigin;
        Thickness smokePreviousFrameBorderThickness = LayoutMapFrameElement.BorderThickness;
        CornerRadius smokePreviousFrameCornerRadius = LayoutMapFrameElement.CornerRadius;
        Thickness smokePreviousFramePadding = LayoutMapFrameElement.Padding;
        string smokePreviousFrameBackground =
            LayoutMapFrameElement.Background?.ToString() ?? string.Empty;
        string smokePreviousFrameBorder =
            LayoutMapFrameElement.BorderBrush?.ToString() ?? string.Empty;
        double smokePreviousAdornerLeft = Canvas.GetLeft(SelectionAdorner);
        double smokePreviousAdornerTop = Canvas.GetTop(SelectionAdorner);
        double smokePreviousAdornerWidth = SelectionAdorner.Width;
        double smokePreviousAdornerHeight = SelectionAdorner.Height;
        Visibility smokePreviousAdornerVisibility = SelectionAdorner.Visibility;
        var smokePreviousAdornerTransform = SelectionAdorner.RenderTransform.Value;
        var smokePreviousAdornerTransformOrigin = SelectionAdorner.RenderTransformOrigin;

        // Requests a 210 by 297 frame at the origin, rotated 45 degrees about its center; the
        // checks below expect the whole edit to be refused.
        ElementXTextBox.Text = "0";
        ElementYTextBox.Text = "0";
        ElementWidthTextBox.Text = "210";
        ElementHeightTextBox.Text = "297";
        ElementRotationTextBox.Text = "45";
        ElementAnchorCombo.SelectedItem = ElementAnchorCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Center");
        CommitPendingCommonPropertyEditors();
        // 闭环验收读取的是落盘文件；这里排空普通编辑的防抖保存，避免
        // 把“旧落盘 + 草稿最终状态都合法”误判为已持久化。
        FlushPendingSave();
        // A new store loaded from the V2 document's folder reads the file itself, so the
        // comparison is with what is on disk, not with the control's own store.
        var smokeCleanStore = new LayoutDocumentStore(Path.GetDirectoryName(_store.V2DocumentPath)!);
        smokeCleanStore.Load();
        // Rejection must be complete: unchanged document JSON, no new undo or redo entries,
        // unchanged frame geometry, brushes and transform, an unchanged adorner, an unchanged file
        // and unchanged map element JSON.
        bool persistedOversizedReject =
            JsonSerializer.Serialize(_documentV2) == smokeDocumentEditJson;
        bool persistedOversizedHistory =
            _undoHistory.Count == smokeUndoCountAfterEdit &&
            _redoHistory.Count == smokeRedoCountAfterEdit;
        bool[] previousFrameGeometry =
        {
            Math.Abs(Canvas.GetLeft(LayoutMapFrameElement) -
                     smokePreviousFrameLeft) < .001,
            Math.Abs(Canvas.GetTop(LayoutMapFrameElement) -
                     smokePreviousFrameTop) < .001,
            Math.Abs(LayoutMapFrameElement.Width -
                     smokePreviousFrameWidth) < .001,
            Math.Abs(LayoutMapFrameElement.Height -
                     smokePreviousFrameHeight) < .001,
            Math.Abs(LayoutMapFrameElement.Opacity -
                     smokePreviousFrameOpacity) < .001,
            LayoutMapFrameElement.Visibility == smokePreviousFrameVisibility,
            LayoutMapFrameElement.RenderTransform.Value ==
                smokePreviousFrameTransform,
            LayoutMapFrameElement.RenderTransformOrigin ==
                smokePreviousFrameTransformOrigin,
            LayoutMapFrameElement.BorderThickness ==
                smokePreviousFrameBorderThickness,
            LayoutMapFrameElement.CornerRadius ==
                smokePreviousFrameCornerRadius,
            LayoutMapFrameElement.Padding == smokePreviousFramePadding,
            (LayoutMapFrameElement.Background?.ToString() ?? string.Empty) ==
                smokePreviousFrameBackground,
            (LayoutMapFrameElement.BorderBrush?.ToString() ?? string.Empty) ==
                smokePreviousFrameBorder
        };
        bool[] previousAdornerGeometry =
        {
            Math.Abs(Canvas.GetLeft(SelectionAdorner) -
                     smokePreviousAdornerLeft) < .001,
            Math.Abs(Canvas.GetTop(SelectionAdorner) -
                     smokePreviousAdornerTop) < .001,
            Math.Abs(SelectionAdorner.Width -
                     smokePreviousAdornerWidth) < .001,
            Math.Abs(SelectionAdorner.Height -
                     smokePreviousAdornerHeight) < .001,
            SelectionAdorner.Visibility == smokePreviousAdornerVisibility,
            SelectionAdorner.RenderTransform.Value ==
                smokePreviousAdornerTransform,
            SelectionAdorner.RenderTransformOrigin ==
                smokePreviousAdornerTransformOrigin
        };
        bool persistedOversizedCanvas = previousFrameGeometry.All(state => state);
        bool persistedOversizedAdorner = previousAdornerGeometry.All(state => state);
        bool persistedAfterOversized =
            JsonSerializer.Serialize(smokeCleanStore.GetActiveV2()) ==
            smokeDocumentEditJson;
        bool editorAfterOversized =
            JsonSerializer.Serialize(FindV2Element("map")) ==
            smokeElementEditJson;
        bool smokePersistedOversizedRejected =
            editorAfterOversized && persistedOversizedReject &&
            persistedOversizedHistory && persistedOversizedCanvas &&
            persistedOversizedAdorner && persistedAfterOversized;
        // The partial results go into the report, so a failure shows which part of the rejection
        // did not hold.
        smokeV2 +=
            $",oversizedRejected={smokePersistedOversizedRejected}" +
            $"(doc={persistedOversizedReject},history={persistedOversizedHistory}," +
            $"canvas={persistedOversizedCanvas},adorner={persistedOversizedAdorner}," +
            $"persisted={persistedAfterOversized})";
        set = set && smokePersistedOversizedRejected;

        // 销毁控件时也必须强制落盘。
        ElementNameTextBox.Text = "关闭草稿";
        ElementXTextBox.Text = "31";
        ElementYTextBox.Text = "51";
        ElementWidthTextBox.Text = "98";
        ElementHeightTextBox.Text = "138";
        // The unload handler is called directly after name and bounds are typed, with no commit in
        // between. The stored map must then carry 关闭草稿 and bounds 31, 51, 98 by 138.
        LayoutPageControl_Unloaded(this, new RoutedEventArgs());
        var smokeCloseV2 = _store.GetActiveV2()
            .Elements.Single(item => item.Id == "map");
        set = set && smokeCloseV2.Name == "关闭草稿" &&
              Math.Abs(smokeCloseV2.BoundsMm.X - 31) < .0001 &&
              Math.Abs(smokeCloseV2.BoundsMm.Y - 51) < .0001 &&
              Math.Abs(smokeCloseV2.BoundsMm.Width - 98) < .0001 &&
              Math.Abs(smokeCloseV2.BoundsMm.Height - 138) < .0001;
        smokeV2 += $",close={smokeCloseV2.Name}/{smokeCloseV2.BoundsMm.X:0.###}/" +
            $"{smokeCloseV2.BoundsMm.Y:0.###}/{smokeCloseV2.BoundsMm.Width:0.###}/" +
            $"{smokeCloseV2.BoundsMm.Height:0.###}";

        // A defined viewport is written straight onto the model, so the map checks can confirm
        // that later steps keep it. MinX 100 must survive both the commit and the rejected sync
        // below.
        map = FindV2Element("map");
        map.Map.Viewport = new LayoutMapViewportV2
        {
            IsDefined = true,
            SpatialReferenceId = "EPSG:3857",
            MinX = 100,
            MinY = 200,
            MaxX = 500,
            MaxY = 800,
            MapUnitsPerMeter = 1,
            ScaleDenominator = 25000
        };
        // Map editors are filled with changes suppressed, and the earlier flag value is put back
        // rather than forced to false. CommitMapProperties then applies the values and the flush
        // writes them out.
        bool previousMapSuppressed = _suppressChanges;
        _suppressChanges = true;
        MapFitCombo.SelectedItem = MapFitCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Fit");
        MapRotationTextBox.Text = "90";
        MapContentOpacityTextBox.Text = "35";
        MapClipShapeCombo.SelectedItem = MapClipShapeCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "RoundedRectangle");
        MapScaleModeCombo.SelectedItem = MapScaleModeCombo.Items.OfType<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == "Manual");
        MapManualScaleTextBox.Text = "50000";
        MapExtentLockedCheckBox.IsChecked = true;
        _suppressChanges = previousMapSuppressed;
        CommitMapProperties();
        FlushPendingSave();
        var mapPropertyV2 = _store.GetActiveV2()
            .Elements.Single(item => item.Id == "map");
        // Fit must map to Uniform stretch, content opacity 35 to 0.35, rotation to a 90-degree
        // RotateTransform, and the rounded clip to a RectangleGeometry with a positive corner
        // radius. The source, layer count and sync fields must be read-only, and activation and
        // view sync disabled. The file must hold the manual scale of 50000, the extent lock and
        // the defined viewport.
        bool mapProperties =
            map.Map.Fit == "Fit" &&
            Math.Abs(map.Map.ContentOpacity - .35) < .0001 &&
            Math.Abs(MapContentOpacitySlider.Value - 35) < .0001 &&
            Math.Abs(map.Map.MapRotationDegrees - 90) < .0001 &&
            map.Map.ClipShape == "RoundedRectangle" &&
            map.Map.ScaleMode == "Manual" &&
            map.Map.ManualScaleDenominator == 50000 &&
            map.Map.ExtentLocked &&
            map.Map.Viewport.IsDefined &&
            map.Map.Viewport.MinX == 100 &&
            LayoutMapImage.Stretch == Stretch.Uniform &&
            Math.Abs(LayoutMapContent.Opacity - .35) < .0001 &&
            LayoutMapContent.RenderTransform is RotateTransform mapRotation &&
            mapRotation.Angle == 90 &&
            LayoutMapContentClip.Clip is RectangleGeometry mapClip &&
            mapClip.RadiusX > 0 &&
            MapSourceTextBox.IsReadOnly &&
            MapLayerCountTextBox.IsReadOnly &&
            MapLastSyncTextBox.IsReadOnly &&
            !BtnActivateMapFrame.IsEnabled &&
            !BtnSyncCurrentView.IsEnabled &&
            mapPropertyV2.Map?.ManualScaleDenominator == 50000 &&
            mapPropertyV2.Map.ExtentLocked &&
            mapPropertyV2.Map.Viewport.IsDefined;

        // SHA-256 hashes of the V2 document and snapshot files are taken before the sync attempt,
        // so unchanged here means byte for byte.
        byte[] beforeSuccessfulSyncV2 = SHA256.HashData(File.ReadAllBytes(_store.V2DocumentPath));
        byte[] beforeSuccessfulSyncSnapshot = SHA256.HashData(File.ReadAllBytes(_store.SnapshotPath));
        // A 16 by 16 Bgra32 bitmap needs 16 × 16 × 4 = 1024 bytes with a stride of 16 × 4 = 64;
        // every byte is set to 127.
        byte[] smokeBgra = new byte[16 * 16 * 4];
        Array.Fill(smokeBgra, (byte)127);
        BitmapSource smokePreview = BitmapSource.Create(
            16, 16, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, smokeBgra, 64);
        // The sync offers a new image, legend, title, scale 99999 and a different viewport in Full
        // mode. At this point manual scale and extent lock are set, and the checks expect the call
        // to return false and leave both files identical, with viewport MinX still 100 and scale
        // still 50000.
        bool acceptedRenderAndMetadata = SyncFromPreview(
            smokePreview,
            new[] { new LayoutLegendItemV1 { Name = "不得写入", Color = "#FF0000" } },
            "不得写入",
            99999,
            System.Array.Empty<LayoutMapLayerSourceV1>(),
            new LayoutMapViewportV2
            {
                IsDefined = true,
                SpatialReferenceId = "EPSG:3857",
                MinX = 1000,
                MinY = 2000,
                MaxX = 3000,
                MaxY = 4000,
                MapUnitsPerMeter = 1,
                ScaleDenominator = 99999
            },
            LayoutSceneSyncMode.Full);
        FlushPendingSave();
        var smokeSyncElement = _store.GetActiveV2()
            .Elements.Single(item => item.Id == "map");
        mapProperties = mapProperties && !acceptedRenderAndMetadata &&
              beforeSuccessfulSyncV2.SequenceEqual(
                  SHA256.HashData(File.ReadAllBytes(_store.V2DocumentPath))) &&
              beforeSuccessfulSyncSnapshot.SequenceEqual(
                  SHA256.HashData(File.ReadAllBytes(_store.SnapshotPath))) &&
              smokeSyncElement.Map?.Viewport.MinX == 100 &&
              smokeSyncElement.Map?.ManualScaleDenominator == 50000;

        // The sub-contracts run on the current state in this order. The text-properties contracts
        // start with section tab 1 selected, and tab 0 is selected again once they finish.
        bool mapVisual = RunMapVisualContractForSmoke();
        CaptureSmokeFailure("before-text-properties");
        ElementPropertySectionTabs.SelectedIndex = 1;
        bool textProperties = RunTextPropertiesContractForSmoke();
        bool legendProperties = RunLegendPropertiesContractForSmoke();
        bool scaleBarProperties = RunScaleBarPropertiesContractForSmoke();
        bool northMarkerProperties = RunNorthMarkerPropertiesContractForSmoke();
        bool groupMultiProperties = RunGroupMultiPropertiesContractForSmoke();
        bool layoutHistory = RunLayoutHistoryContractForSmoke();
        bool v2InteractionTruth = RunV2InteractionTruthContractForSmoke();
        ElementPropertySectionTabs.SelectedIndex = 0;
        // Writes the saved map snapshot back onto the V2 element, visible and unlocked, and
        // rebuilds _document from _documentV2 so MapFrame follows the restored BoundsMm. Bounds
        // and state are then reapplied, the panels refreshed and the document saved.
        map = FindV2Element("map");
        map.Name = propertyName;
        map.Opacity = propertyOpacity;
        map.BoundsMm = new LayoutBoundsMmV2
        {
            X = propertyBounds.X,
            Y = propertyBounds.Y,
            Width = propertyBounds.Width,
            Height = propertyBounds.Height
        };
        map.Transform = new LayoutTransformV2
        {
            RotationDegrees = propertyTransform.RotationDegrees,
            Anchor = propertyTransform.Anchor,
            LockAspectRatio = propertyTransform.LockAspectRatio,
            FlipHorizontal = propertyTransform.FlipHorizontal,
            FlipVertical = propertyTransform.FlipVertical
        };
        map.Appearance = propertyAppearance;
        map.Map = propertyMap;
        map.Visible = true;
        map.Locked = false;
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyBounds(LayoutMapFrameElement, _document.MapFrame,
            LayoutPageCanvas.Width, LayoutPageCanvas.Height);
        ApplyCommonElementState("map");
        RefreshLayersPanel();
        RefreshElementProperties();
        UpdateSelectionAdorner();
        SaveDocument("已自动保存");
        FlushPendingSave();

        // 9 anchors × 4 flip combinations × 4 handles = 144 resize cases, all at 30 degrees with
        // aspect lock on. Each case starts from a 240 by 180 frame at (200, 240), a 4:3 ratio.
        bool resizeAnchorsStable = true;
        string[] anchors = ["TopLeft", "Top", "TopRight", "Left", "Center", "Right", "BottomLeft", "Bottom", "BottomRight"];
        for (int anchorIndex = 0; anchorIndex < anchors.Length; anchorIndex++)
        foreach (var flipState in new[] { (Horizontal: false, Vertical: false),
                                          (Horizontal: true, Vertical: false),
                                          (Horizontal: false, Vertical: true),
                                          (Horizontal: true, Vertical: true) })
        foreach (string handle in new[] { "NW", "NE", "SW", "SE" })
        {
            // Every case resets the transform and the frame's canvas position and size, then syncs
            // the document bounds and the element state, so no case starts from the previous
            // case's drag.
            var mapElement = FindV2Element("map");
            mapElement.Transform.Anchor = anchors[anchorIndex];
            mapElement.Transform.RotationDegrees = 30;
            mapElement.Transform.FlipHorizontal = flipState.Horizontal;
            mapElement.Transform.FlipVertical = flipState.Vertical;
            mapElement.Transform.LockAspectRatio = true;
            Canvas.SetLeft(LayoutMapFrameElement, 200);
            Canvas.SetTop(LayoutMapFrameElement, 240);
            LayoutMapFrameElement.Width = 240;
            LayoutMapFrameElement.Height = 180;
            UpdateDocumentBounds(LayoutMapFrameElement);
            ApplyCommonElementState("map");
            // The corner opposite the dragged handle must stay put. A handle containing W keeps x
            // = width, and one containing N keeps y = height; for NW the fixed point is local
            // (240, 180). TransformResizePoint maps that point through the element's transform
            // before the canvas origin is added.
            double intentionalTargetX = handle.Contains('W') ? 240 : 0;
            double intentionalTargetY = handle.Contains('N') ? 180 : 0;
            var initialLocalPoint = TransformResizePoint(intentionalTargetX, intentionalTargetY,
                240, 180, mapElement.Transform);
            var expectedInitial = new Point(200 + initialLocalPoint.X,
                                            240 + initialLocalPoint.Y);
            // A new Thumb tagged with the handle name is the sender passed to the drag handler,
            // with a delta of (12, 8).
            var thumb = new Thumb { Tag = handle };
            SelectionResizeThumb_DragDelta(thumb,
                new DragDeltaEventArgs(12, 8));
            double width = LayoutMapFrameElement.Width;
            double height = LayoutMapFrameElement.Height;
            double targetX = handle.Contains('W') ? width : 0;
            double targetY = handle.Contains('N') ? height : 0;
            var localPoint = TransformResizePoint(targetX, targetY, width, height, mapElement.Transform);
            var actualPoint = new Point(Canvas.GetLeft(LayoutMapFrameElement) + localPoint.X,
                                        Canvas.GetTop(LayoutMapFrameElement) + localPoint.Y);
            // After the drag, the same fixed corner, recomputed from the new size and position,
            // must be within 0.5 of where it started, and width / height must still equal 4/3
            // within 1e-6.
            resizeAnchorsStable &=
                (actualPoint - expectedInitial).Length <= .5 &&
                Math.Abs((width / height) - (4.0 / 3.0)) <= 1e-6;
        }
        // Extreme ratios, about 12.5:1 and 10:1 in both orientations, are centred on the page,
        // rotated 30 degrees with both flips, and dragged from NW by 10000 on each axis. The SE
        // corner must stay within 0.5 of its start and the starting ratio must hold, for example
        // 674 / 54 ≈ 12.48.
        bool extremeAspectResize = true;
        foreach ((double width, double height) in new[]
                 {
                     (674.0, 54.0), (54.0, 674.0), (500.0, 50.0), (50.0, 500.0)
                 })
        {
            var mapElement = FindV2Element("map");
            mapElement.Transform.Anchor = "Center";
            mapElement.Transform.RotationDegrees = 30;
            mapElement.Transform.FlipHorizontal = true;
            mapElement.Transform.FlipVertical = true;
            mapElement.Transform.LockAspectRatio = true;
            double left = (LayoutPageCanvas.Width - width) / 2;
            double top = (LayoutPageCanvas.Height - height) / 2;
            Canvas.SetLeft(LayoutMapFrameElement, left);
            Canvas.SetTop(LayoutMapFrameElement, top);
            LayoutMapFrameElement.Width = width;
            LayoutMapFrameElement.Height = height;
            UpdateDocumentBounds(LayoutMapFrameElement);
            ApplyCommonElementState("map");
            var localAnchor = TransformResizePoint(width, height, width, height, mapElement.Transform);
            var expectedAnchor = new Point(left + localAnchor.X, top + localAnchor.Y);
            ResizeSelectedElement("NW", 10000, 10000);
            double actualWidth = LayoutMapFrameElement.Width;
            double actualHeight = LayoutMapFrameElement.Height;
            var localPoint = TransformResizePoint(
                actualWidth, actualHeight, actualWidth, actualHeight, mapElement.Transform);
            var actualAnchor = new Point(Canvas.GetLeft(LayoutMapFrameElement) + localPoint.X,
                                         Canvas.GetTop(LayoutMapFrameElement) + localPoint.Y);
            extremeAspectResize &=
                (actualAnchor - expectedAnchor).Length <= .5 &&
                Math.Abs((actualWidth / actualHeight) - (width / height)) <= 1e-6;
        }
        resizeAnchorsStable &= extremeAspectResize;
        // Puts the map's name, opacity, bounds, transform and appearance back from the snapshot
        // and re-derives _document. Bounds and state are then reapplied and the adorner and
        // properties refreshed.
        map = FindV2Element("map");
        map.Name = propertyName;
        map.Opacity = propertyOpacity;
        map.BoundsMm = propertyBounds;
        map.Transform = propertyTransform;
        map.Appearance = propertyAppearance;
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        ApplyBounds(LayoutMapFrameElement, _document.MapFrame,
            LayoutPageCanvas.Width, LayoutPageCanvas.Height);
        ApplyCommonElementState("map");
        UpdateSelectionAdorner();
        RefreshElementProperties();

        // The resize, map and sub-contract results are folded into set, so the report shows them
        // both under common and individually.
        set = set && resizeAnchorsStable && mapProperties && mapVisual &&
              textProperties && legendProperties && scaleBarProperties &&
              northMarkerProperties && groupMultiProperties && layoutHistory && v2InteractionTruth;
        // Export formats and export settings are checked last, after the map has been restored.
        bool exportFormatsAvailable = RunExportFormatsSmoke() &&
                                      RunExportSettingsContractForSmoke();
        // Every flag must be true. If any is false, the exception message carries every flag, the
        // cross-source evidence, the common detail, the combo count, and the map bounds before and
        // after the first resize, so one report shows all failing areas at once.
        if (!(inspector && split && comboBoxStyle && layerOps && handles && properties &&
              set && resize && order && visibility && group2D && ungrouped && moveNorth &&
              hiddenNotDeleted && restored && smokeCustomAdd && customAdd &&
              customProperties && customEdit && styledRuns && markerProperties &&
              hiddenCustom && lockedCustom && customDelete &&
              immediateCreate && firstManualSaveNaming &&
              formalRecordCreated && recordSwitchRestored &&
              crossSourceSwitchRestored && lastLayoutDeleteGuard &&
              group2DMenu && hoverDelete && exportFormatsAvailable))
        {
            throw new InvalidOperationException(
                $"layout inspector smoke failed: tabs={inspector}, layers={layerOps}, " +
                $"splitter={split}/external={externalColumn}, " +
                $"comboBoxStyle={comboBoxStyle}/{comboBoxes.Length}, " +
                $"group={group2D}, ungroup={ungrouped}, drag={moveNorth}, " +
                $"delete={hiddenNotDeleted}, add={restored}, menu={group2DMenu}, " +
                $"addMenu={smokeCustomAdd}, " +
                $"customAdd={customAdd}, customProperties={customProperties}, " +
                $"customEdit={customEdit}, richText={styledRuns}, markerProperties={markerProperties}, " +
                $"hiddenCustom={hiddenCustom}, lockedCustom={lockedCustom}, " +
                $"customDelete={customDelete}, " +
                $"immediateRecordCreate={immediateCreate}, " +
                $"firstManualSaveNaming={firstManualSaveNaming}, " +
                $"formalRecord={formalRecordCreated}, recordSwitch={recordSwitchRestored}, " +
                $"crossSourceSwitch={crossSourceSwitchRestored}({crossSourceSwitchEvidence}), " +
                $"lastLayoutDeleteEnabled={lastLayoutDeleteGuard}, " +
                $"hoverDelete={hoverDelete}, " +
                $"handles={handles}, properties={properties}, resize={resize}, " +
                $"common={set}({smokeV2}), " +
                $"anchorResize={resizeAnchorsStable}, " +
                $"extremeAspectResize={extremeAspectResize}, " +
                $"mapProperties={mapProperties}, " +
                $"mapVisual={mapVisual}, " +
                $"textProperties={textProperties}, " +
                $"legendProperties={legendProperties}, " +
                $"scaleBarProperties={scaleBarProperties}, " +
                $"northMarkerProperties={northMarkerProperties}, " +
                $"groupMultiProperties={groupMultiProperties}, " +
                $"layoutHistory={layoutHistory}, " +
                $"v2InteractionTruth={v2InteractionTruth}, " +
                $"order={order}, visibility={visibility}, export={exportFormatsAvailable}, " +
                $"bounds={initial.X:0.##},{initial.Y:0.##},{initial.Width:0.##},{initial.Height:0.##}->" +
                $"{resized.X:0.##},{resized.Y:0.##},{resized.Width:0.##},{resized.Height:0.##}");
        }
        // Reached only when no check failed.
        return true;
    }
}
