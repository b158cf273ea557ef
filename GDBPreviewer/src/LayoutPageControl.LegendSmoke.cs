/*
 * Runs a full self-check of the legend editor against the live page. It snapshots the legend
 * element, its bounds, its visibility and the map layer list, then swaps in a five-item fixture
 * over layers a to e. It then drives the editor handlers, drag reordering, auto-height, overflow
 * rendering, save and reload, legacy merges and identity validation, and records each outcome in
 * its own boolean. The method returns true only when every flag holds; otherwise it throws with
 * all flags listed. The finally block puts back the snapshots, selection and panels and saves
 * again, whether the check passed or threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using WpfBtn = System.Windows.Controls.Button;
using WpfBorder = System.Windows.Controls.Border;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Needs the document to contain an element with id "legend". This method never returns false:
    /// any failing flag ends in the InvalidOperationException below, and any unexpected exception
    /// also escapes after the finally block has run.
    /// </summary>
    private bool RunLegendPropertiesContractForSmoke()
    {
        var legend = FindV2Element("legend");
        // This is a deep copy, so the fixture edits below cannot reach the objects that the
        // finally block puts back.
        var originalLegend = CopyLegend(legend.Legend);
        var originalLegendVisible = legend.Visible;
        // The bounds are copied field by field because later steps change legend.BoundsMm in
        // place, through the width assignment, the bounds textbox and the resize handle.
        var originalLegendBounds = new LayoutBoundsMmV2
        {
            X = legend.BoundsMm.X,
            Y = legend.BoundsMm.Y,
            Width = legend.BoundsMm.Width,
            Height = legend.BoundsMm.Height
        };
        // Each layer reference is copied because the fixture replaces this list and later appends
        // layer "f" to it.
        var originalMapLayers = _documentV2.MapReference.Layers
            .Select(layer => new LayoutMapLayerReferenceV1
            {
                SourceReferenceId = layer.SourceReferenceId,
                StableLayerId = layer.StableLayerId,
                LayerName = layer.LayerName,
                DataSourceKind = layer.DataSourceKind,
                SymbologyJsonBase64 = layer.SymbologyJsonBase64
            })
            .ToList();
        // All fixture items share source "source-a" and differ only by stable id, name and colour.
        // Any other property keeps its default.
        LayoutLegendItemV2 NewLegendItem(string stableId, string name, string color) => new()
        {
            SourceReferenceId = "source-a",
            StableLayerId = stableId,
            CachedName = name,
            CachedColor = color
        };
        // Items are rebuilt one by one, so the restored legend shares no item objects with the
        // lists the check mutates.
        LayoutLegendPropertiesV2 CopyLegend(LayoutLegendPropertiesV2 source) => new()
        {
            ShowTitle = source.ShowTitle,
            Title = source.Title,
            TitleStyle = CopyLegendText(source.TitleStyle),
            ItemStyle = CopyLegendText(source.ItemStyle),
            Columns = source.Columns,
            ColumnSpacingMm = source.ColumnSpacingMm,
            ItemSpacingMm = source.ItemSpacingMm,
            PatchWidthMm = source.PatchWidthMm,
            PatchHeightMm = source.PatchHeightMm,
            PatchTextSpacingMm = source.PatchTextSpacingMm,
            AutoHeight = source.AutoHeight,
            Overflow = source.Overflow,
            Items = source.Items.Select(item => new LayoutLegendItemV2
            {
                SourceReferenceId = item.SourceReferenceId,
                StableLayerId = item.StableLayerId,
                Visible = item.Visible,
                NameOverride = item.NameOverride,
                CachedName = item.CachedName,
                CachedColor = item.CachedColor,
                CachedSymbolPngBase64 = item.CachedSymbolPngBase64
            }).ToList()
        };
        // Copies every text property, so the fixture's title and item styles start from the real
        // ones without aliasing them.
        LayoutTextPropertiesV2 CopyLegendText(LayoutTextPropertiesV2 source) => new()
        {
            FontFamily = source.FontFamily,
            FontSizePt = source.FontSizePt,
            FontWeight = source.FontWeight,
            Italic = source.Italic,
            Underline = source.Underline,
            Color = source.Color,
            CharacterSpacingPt = source.CharacterSpacingPt,
            LineSpacing = source.LineSpacing,
            HorizontalAlignment = source.HorizontalAlignment,
            VerticalAlignment = source.VerticalAlignment,
            Wrap = source.Wrap,
            AutoHeight = source.AutoHeight,
            MaxLines = source.MaxLines,
            Overflow = source.Overflow
        };
        // Selection is captured before SelectElement changes it. The layer keys are copied with
        // ToArray because the finally block clears the set and refills it.
        var previousSelectedElement = _selectedElement;
        var previousSelectedLayers = _selectedLayoutLayerKeys.ToArray();
        try
        {
            // Layers a and b share the same name on purpose. Every later lookup must tell them
            // apart by StableLayerId, not by name.
            _documentV2.MapReference.Layers = new()
            {
                new LayoutMapLayerReferenceV1 { SourceReferenceId = "source-a", StableLayerId = "a", LayerName = "重名" },
                new LayoutMapLayerReferenceV1 { SourceReferenceId = "source-a", StableLayerId = "b", LayerName = "重名" },
                new LayoutMapLayerReferenceV1 { SourceReferenceId = "source-a", StableLayerId = "c", LayerName = "道路" },
                new LayoutMapLayerReferenceV1 { SourceReferenceId = "source-a", StableLayerId = "d", LayerName = "水系" },
                new LayoutMapLayerReferenceV1 { SourceReferenceId = "source-a", StableLayerId = "e", LayerName = "建筑" }
            };
            // Columns, spacing, patch sizes, auto-height and overflow stay at their defaults here.
            // The editor commit below is what must set them.
            legend.Legend = new()
            {
                ShowTitle = true,
                Title = "专项图例",
                TitleStyle = CopyLegendText(originalLegend.TitleStyle),
                ItemStyle = CopyLegendText(originalLegend.ItemStyle),
                Items =
                [
                    NewLegendItem("a", "重名", "#FF0000"),
                    NewLegendItem("b", "重名", "#00AA00"),
                    NewLegendItem("c", "道路", "#0000FF"),
                    NewLegendItem("d", "水系", "#FF00FF"),
                    NewLegendItem("e", "建筑", "#00FFFF")
                ]
            };
            // Item d (index 3) gets a rendered line symbol. This gives the panel at least one
            // Image to find, and gives the save and the source sync a PNG to keep or replace.
            legend.Legend.Items[3].CachedSymbolPngBase64 = SymbologySystem.CreateLegendBitmapBase64(
                SymbolDefinition.CreateDefault(SymbolGeometryKind.Line));
            // The 18 mm height is kept small on purpose. The first check requires auto-height to
            // grow it past 18.
            legend.BoundsMm = new LayoutBoundsMmV2 { X = 15, Y = 20, Width = 75, Height = 18 };
            // The V1 document is rebuilt from the V2 model before ApplyBounds, because ApplyBounds
            // reads _document.LegendElement. The same rebuild step comes before each later
            // ApplyBounds and RefreshElementProperties.
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyBounds(LayoutLegendElement, _document.LegendElement, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            SelectElement(LayoutLegendElement);
            RefreshElementProperties();

            // Change handling is suppressed while the fields are filled, so each assignment does
            // not commit a half-edited legend. The earlier flag value is restored rather than
            // forced to false.
            var previousSuppress = _suppressChanges;
            _suppressChanges = true;
            LegendShowTitleCheckBox.IsChecked = true;
            LegendTitleTextBox.Text = "专项图例";
            LegendTitleFontFamilyTextBox.Text = "Microsoft YaHei UI";
            LegendTitleFontSizeTextBox.Text = "13";
            SelectComboTag(LegendTitleFontWeightCombo, "Bold");
            LegendTitleItalicCheckBox.IsChecked = true;
            LegendTitleUnderlineCheckBox.IsChecked = true;
            LegendTitleColorTextBox.Text = "#112233";
            LegendItemFontFamilyTextBox.Text = "Microsoft YaHei UI";
            LegendItemFontSizeTextBox.Text = "10";
            SelectComboTag(LegendItemFontWeightCombo, "Medium");
            LegendItemItalicCheckBox.IsChecked = true;
            LegendItemUnderlineCheckBox.IsChecked = false;
            LegendItemColorTextBox.Text = "#334455";
            LegendColumnsTextBox.Text = "2";
            LegendColumnSpacingTextBox.Text = "3";
            LegendItemSpacingTextBox.Text = "2";
            LegendPatchWidthTextBox.Text = "6";
            LegendPatchHeightTextBox.Text = "4";
            LegendPatchTextSpacingTextBox.Text = "2.5";
            LegendAutoHeightCheckBox.IsChecked = true;
            SelectComboTag(LegendOverflowCombo, "Ellipsis");
            _suppressChanges = previousSuppress;
            // A single commit reads every field set above.
            CommitLegendProperties(refreshInspector: true);
            // The legend is fetched again rather than reused, so the checks read whatever objects
            // the commit left in the document.
            legend = FindV2Element("legend");
            var properties = legend.Legend;
            // With 5 items in 2 columns the panel must have ceil(5/2) = 3 rows and 5 children. At
            // least one row must hold an Image (from item d). Auto-height must push the height
            // above the 18 mm fixture value.
            var propertiesPersisted = properties.ShowTitle
                && properties.Title == "专项图例"
                && properties.TitleStyle.FontSizePt == 13
                && properties.TitleStyle.FontWeight == "Bold"
                && properties.TitleStyle.Italic
                && properties.TitleStyle.Underline
                && properties.TitleStyle.Color == "#112233"
                && properties.ItemStyle.FontSizePt == 10
                && properties.ItemStyle.FontWeight == "Medium"
                && properties.Columns == 2
                && Math.Abs(properties.ColumnSpacingMm - 3.0) < 0.001
                && Math.Abs(properties.PatchWidthMm - 6.0) < 0.001
                && Math.Abs(properties.PatchHeightMm - 4.0) < 0.001
                && LayoutLegendTitleText.Text == "专项图例"
                && LegendItemsPanel.ColumnDefinitions.Count == 2
                && LegendItemsPanel.RowDefinitions.Count == 3
                && LegendItemsPanel.Children.Count == 5
                && LegendItemsPanel.Children.OfType<System.Windows.Controls.Grid>()
                    .SelectMany(row => row.Children.OfType<System.Windows.Controls.Image>())
                    .Any()
                && legend.BoundsMm.Height > 18;
            var editorUpdatesModel = propertiesPersisted;
            // Layer f is added to the map but not to the legend, so it can appear as an addable
            // candidate. The catalog refresh and the repopulate are needed before the combo lists
            // it, and Single throws if f is missing or listed twice.
            _documentV2.MapReference.Layers.Add(new LayoutMapLayerReferenceV1
            {
                SourceReferenceId = "source-a",
                StableLayerId = "f",
                LayerName = "新增候选"
            });
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            RefreshLegendSnapshotCatalog();
            PopulateLegendProperties(properties);
            LegendAvailableLayerCombo.SelectedItem = LegendAvailableLayerCombo.Items.OfType<LegendAvailableLayerItem>()
                .Single(item => item.Layer.StableLayerId == "f");
            // The add handler uses the combo's selected layer. The check expects the new item's
            // cached name to come from LayerName and an editor row to appear for it.
            LegendItemAdd_Click(BtnAddLegendItem, new System.Windows.RoutedEventArgs());
            var added = FindV2Element("legend").Legend.Items.Single(item => item.StableLayerId == "f");
            var editorAdd = added.CachedName == "新增候选"
                && LegendItemsList.Items.OfType<LegendItemEditor>().Any(item => item.Model.StableLayerId == "f");
            // The delete handler finds its item through the button's Tag, so the exact item object
            // found above is passed.
            LegendItemDelete_Click(new WpfBtn { Tag = added }, new System.Windows.RoutedEventArgs(WpfBtn.ClickEvent));
            var editorDelete = FindV2Element("legend").Legend.Items.All(item => item.StableLayerId != "f");
            // `properties` still holds the list from after the commit. Index 1 is item b. The
            // handler must update this same model object, and the panel must drop from 5 rows to
            // 4.
            var originalVisibilityItem = properties.Items[1];
            var visibilitySourceUpdates = new WpfCheckBox { Tag = originalVisibilityItem, IsChecked = false };
            LegendItemVisibility_Click(visibilitySourceUpdates, new System.Windows.RoutedEventArgs(WpfCheckBox.ClickEvent));
            var editorVisibility = !originalVisibilityItem.Visible && LegendItemsPanel.Children.Count == 4;
            legend = FindV2Element("legend");
            properties = legend.Legend;
            // Committing a name that equals the cached name must leave NameOverride empty, so item
            // a keeps following its source name. The source-sync check relies on this later.
            var authorityItem = properties.Items[0];
            var authorityEditor = new WpfTextBox { Tag = authorityItem, Text = authorityItem.CachedName };
            LegendItemName_LostFocus(authorityEditor, new System.Windows.RoutedEventArgs());
            legend = FindV2Element("legend");
            properties = legend.Legend;
            var nameAuthority = string.IsNullOrEmpty(properties.Items.Single(item => item.StableLayerId == authorityItem.StableLayerId).NameOverride);
            // Index 2 is item c. A different name must be stored as NameOverride on that same
            // object.
            var origin = properties.Items[2];
            var renamed = new WpfTextBox { Tag = origin, Text = "主干道" };
            LegendItemName_LostFocus(renamed, new System.Windows.RoutedEventArgs());
            var renameApplied = origin.NameOverride == "主干道";
            legend = FindV2Element("legend");
            properties = legend.Legend;
            // The drop sequence starts from a,b,c,d,e. Dropping e before a gives e,a,b,c,d.
            // Dropping e after index 1 (a) gives a,e,b,c,d. A null target gives a,b,c,d,e.
            // Dropping before the first item gives e,a,b,c,d again, the order that persistence
            // later expects.
            var dragSource = properties.Items[4];
            var before = properties.Items[0];
            // && short-circuits, so the first drop runs only when the editor list shows all five
            // items.
            var reordered = LegendItemsList.Items.OfType<LegendItemEditor>().Count() == 5
                && ApplyLegendItemDrop(dragSource, before, insertAfter: false);
            legend = FindV2Element("legend");
            properties = legend.Legend;
            reordered &= properties.Items[0].StableLayerId == "e";
            dragSource = properties.Items[0];
            var target = properties.Items[1];
            reordered &= ApplyLegendItemDrop(dragSource, target, insertAfter: true);
            properties = FindV2Element("legend").Legend;
            reordered &= properties.Items[1].StableLayerId == "e";
            dragSource = properties.Items[1];
            reordered &= ApplyLegendItemDrop(dragSource, null, insertAfter: true);
            properties = FindV2Element("legend").Legend;
            reordered &= properties.Items[^1].StableLayerId == "e";
            dragSource = properties.Items[^1];
            before = properties.Items[0];
            reordered &= ApplyLegendItemDrop(dragSource, before, insertAfter: false);
            legend = FindV2Element("legend");
            properties = legend.Legend;
            reordered &= properties.Items[0].StableLayerId == "e";

            // Six temporary items bring the list to 11, with 10 visible because b is hidden. Wrap
            // is off so each row is one line and height depends only on row count: 10, 5 and
            // ceil(10/3) = 4 rows for 1, 2 and 3 columns. Hiding the title must shrink the height
            // further.
            properties.AutoHeight = true;
            properties.ShowTitle = true;
            properties.ItemStyle.Wrap = false;
            var matrixItems = new List<LayoutLegendItemV2>();
            for (var index = 0; index < 6; index++)
            {
                var itemId = $"matrix-{index}";
                var item = NewLegendItem(itemId, $"矩阵项目 {index}", "#667085");
                matrixItems.Add(item);
                properties.Items.Add(item);
            }

            // Here the model is changed directly and RefreshLegend is expected to write the new
            // auto-height into legend.BoundsMm.Height. The `legend` reference is the same object
            // the heights are read from.
            properties.Columns = 1;
            RefreshLegend();
            var height1 = legend.BoundsMm.Height;
            properties.Columns = 2;
            RefreshLegend();
            var height2 = legend.BoundsMm.Height;
            properties.Columns = 3;
            RefreshLegend();
            var height3 = legend.BoundsMm.Height;
            properties.ShowTitle = false;
            RefreshLegend();
            var heightWithoutTitle = legend.BoundsMm.Height;
            var autoHeightMatrixPersisted = height1 > height2 && height2 >= height3 && heightWithoutTitle < height3;
            // Temporary items are removed by reference, which leaves the five fixture items in
            // their reordered positions.
            foreach (var item in matrixItems)
            {
                properties.Items.Remove(item);
            }

            // Properties are refreshed so the wrap checkbox shows the current model. Change
            // handling is active here, so checking it must set Wrap and clear MaxLines to 0.
            properties.ShowTitle = true;
            properties.Columns = 1;
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            RefreshElementProperties();
            LegendItemWrapCheckBox.IsChecked = true;
            legend = FindV2Element("legend");
            properties = legend.Legend;
            var wrapStateChanged = properties.ItemStyle.Wrap && properties.ItemStyle.MaxLines == 0;
            // A long override on c plus a fixed 75 mm width gives a baseline wrapped height to
            // compare against.
            properties.Items.Single(item => item.StableLayerId == "c").NameOverride = "需要验证宽度变化后自动换行高度的主干道路图例项目";
            legend.BoundsMm.Width = 75;
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyBounds(LayoutLegendElement, _document.LegendElement, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            RefreshLegend();
            var narrowHeight = legend.BoundsMm.Height;
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            RefreshElementProperties();
            // Narrowing to 40 mm through the bounds textbox forces more wrapping, so the height
            // must rise. The SE resize must then widen the element and lower the height again.
            ElementWidthTextBox.Text = "40";
            ElementBoundsTextBox_LostFocus(ElementWidthTextBox, new System.Windows.RoutedEventArgs());
            legend = FindV2Element("legend");
            properties = legend.Legend;
            var widenedHeight = legend.BoundsMm.Height;
            var widthBeforeResize = legend.BoundsMm.Width;
            ResizeSelectedElement("SE", 120, 50);
            legend = FindV2Element("legend");
            properties = legend.Legend;
            var afterResizeHeight = legend.BoundsMm.Height;
            var autoHeightResizePersisted = widenedHeight > narrowHeight
                && legend.BoundsMm.Width > widthBeforeResize
                && afterResizeHeight < widenedHeight;

            // This is the overflow setup: two columns, a fixed height, and ellipsis mode. The
            // height is built to fit the padding and borders, the title and one item row, plus 0.5
            // px, so most of the four visible items cannot fit.
            properties.Columns = 2;
            properties.AutoHeight = false;
            properties.Overflow = "Ellipsis";
            // This value is the floor of the measure width. It keeps Measure from getting a zero
            // or negative width when padding and borders exceed the element width.
            var padding = 1.0;
            var legendWidthInRender = LayoutLegendElement.Width;
            var titleMeasuredWidth = Math.Max(
                padding,
                legendWidthInRender - LayoutLegendElement.Padding.Left - LayoutLegendElement.Padding.Right
                    - LayoutLegendElement.BorderThickness.Left - LayoutLegendElement.BorderThickness.Right);
            LayoutLegendTitleText.Measure(new System.Windows.Size(titleMeasuredWidth, double.PositiveInfinity));
            var sampleItem = properties.Items.First(item => item.Visible);
            // 96/25.4 ≈ 3.78 px per mm. The row is measured at one column's share of the inner
            // width, matching a two-column layout.
            var sampleRow = CreateLegendItemRow(sampleItem, properties, 96.0 / 25.4, 0, 0, properties.Columns, 2);
            sampleRow.Measure(new System.Windows.Size(titleMeasuredWidth / properties.Columns, double.PositiveInfinity));
            var chromeHeight = LayoutLegendElement.Padding.Top + LayoutLegendElement.Padding.Bottom
                + LayoutLegendElement.BorderThickness.Top + LayoutLegendElement.BorderThickness.Bottom;
            var titleHeight = LayoutLegendTitleText.DesiredSize.Height + LayoutLegendTitleText.Margin.Bottom;
            var legendNativeHeight = chromeHeight + titleHeight + sampleRow.DesiredSize.Height
                + 0.5;
            // Pixels become millimetres as px × 25.4 / 96; for example, 60 px gives 15.875 mm.
            legend.BoundsMm.Height = legendNativeHeight * 25.4 / 96.0;
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyBounds(LayoutLegendElement, _document.LegendElement, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            RefreshLegend();
            // Ellipsis mode must show a "…" text block and fewer children than visible items.
            var overflowEllipsis = LegendItemsPanel.Children.OfType<LayoutTextBlock>().Any(item => item.Text == "…")
                                   && LegendItemsPanel.Children.Count < properties.Items.Count(item => item.Visible);
            var withEllipsis = RenderPageBitmap();
            properties.Overflow = "Clip";
            RefreshLegend();
            // Clip mode must keep every visible item as a child with no ellipsis. The two renders
            // must also differ inside the legend's pixel rectangle.
            var clippedWithoutEllipsis = RenderPageBitmap();
            var clipNoEllipsis = LegendItemsPanel.Children.Count == properties.Items.Count(item => item.Visible)
                && !LegendItemsPanel.Children.OfType<LayoutTextBlock>().Any(item => item.Text == "…");
            var (pageWidthMm, pageHeightMm, pageWidthPx, pageHeightPx)
                = LayoutDocumentV2Migration.GetPageMetrics(_document.PageSize, _document.Orientation);
            // Millimetres are scaled by each axis's px/mm ratio. Origins round down and sizes
            // round up, so partly covered pixels stay inside the compared region. For example, 15
            // mm on a 210 mm, 794 px page gives floor(56.7) = 56.
            var legendPixelBounds = new System.Windows.Int32Rect(
                (int)Math.Floor(legend.BoundsMm.X * pageWidthPx / pageWidthMm),
                (int)Math.Floor(legend.BoundsMm.Y * pageHeightPx / pageHeightMm),
                (int)Math.Ceiling(legend.BoundsMm.Width * pageWidthPx / pageWidthMm),
                (int)Math.Ceiling(legend.BoundsMm.Height * pageHeightPx / pageHeightMm));
            var clipNoEllipsisPixels = BitmapRegionsDiffer(withEllipsis, clippedWithoutEllipsis, legendPixelBounds);

            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            RefreshElementProperties();
            LegendItemWrapCheckBox.IsChecked = false;
            legend = FindV2Element("legend");
            properties = legend.Legend;
            // Unchecking wrap must turn wrap off and set MaxLines to 1.
            var confirmedWrapStateChanged = !properties.ItemStyle.Wrap && properties.ItemStyle.MaxLines == 1;
            // The short name, auto-height and ellipsis are put back before saving, so the reload
            // checks see a legend that fits.
            properties.Items.Single(item => item.StableLayerId == "c").NameOverride = "主干道";
            properties.AutoHeight = true;
            properties.Overflow = "Ellipsis";
            RefreshLegend();
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);

            // The save is flushed so the file exists on disk before a separate store reads it.
            SaveDocument("已自动保存");
            FlushPendingSave();
            legend = FindV2Element("legend");
            properties = legend.Legend;

            // This second store points at the same directory and source, so the legend comes from
            // disk rather than from this control's memory.
            var storedDocument = new LayoutDocumentStore(Path.GetDirectoryName(_store.DocumentPath)!, _document.SourceIdentity, _document.SourcePath);
            storedDocument.Load();
            var persistedLegend = storedDocument.GetActiveV2().Elements.Single(item => item.Id == "legend").Legend;
            var persistedAddedItem = persistedLegend.Items.FirstOrDefault(item => item.StableLayerId == "b");
            var persistedRenamedItem = persistedLegend.Items.FirstOrDefault(item => item.StableLayerId == "c");
            // The saved legend must keep: 5 items, e first, b hidden, c's override, and d's symbol
            // PNG.
            var persisted = persistedLegend.Title == "专项图例"
                && persistedLegend.Columns == 2
                && persistedLegend.Items.Count == 5
                && persistedLegend.Items[0].StableLayerId == "e"
                && persistedAddedItem?.Visible == false
                && persistedRenamedItem?.NameOverride == "主干道"
                && !string.IsNullOrWhiteSpace(persistedLegend.Items.Single(item => item.StableLayerId == "d").CachedSymbolPngBase64);

            // Reopen the saved document through the page UI, not merely through LayoutStore.  This catches
            // editor fields that are populated on screen but omitted from the model by save/reselect or
            // visual preview paths.
            var persistedUi = false;
            // When there is no record manager this block is skipped, persistedUi stays false and
            // the whole check fails.
            if (_recordManager != null)
            {
                var reopened = new LayoutPageControl();
                // This second control loads the saved layout from the same storage root and data
                // source.
                reopened.UseStorageRootForSmoke(_recordManager.LayoutsRoot, _dataSourcePath, createInitialRecord: true);
                var reopenedLegend = reopened.FindV2Element("legend")?.Legend;
                // The canvas is measured and arranged before the refresh so the reopened legend
                // lays out at real page size. Four panel children are expected because b stays
                // hidden.
                reopened.LayoutPageCanvas.Measure(new System.Windows.Size(reopened.LayoutPageCanvas.Width, reopened.LayoutPageCanvas.Height));
                reopened.LayoutPageCanvas.Arrange(new System.Windows.Rect(0, 0, reopened.LayoutPageCanvas.Width, reopened.LayoutPageCanvas.Height));
                reopened.RefreshLegend();
                reopened.SelectElement(reopened.LayoutLegendElement);
                reopened.RefreshElementProperties();
                persistedUi = reopenedLegend?.Items.Count == 5
                    && reopened.LayoutLegendTitleText.Text == "专项图例"
                    && reopened.LegendItemsPanel.Children.Count == 4
                    && reopened.LegendItemsPanel.Children.OfType<System.Windows.Controls.Grid>()
                        .SelectMany(row => row.Children.OfType<System.Windows.Controls.Image>())
                        .Any()
                    && reopened.LegendItemsList.Items.OfType<LegendItemEditor>()
                        .Any(item => item.Model.StableLayerId == "c" && item.EditorName == "主干道");
            }
            // The source is rebuilt from the legend items using each item's effective name, then
            // both lists are reversed. The merge must still yield five distinct ids and keep c's
            // override, so it must match items by StableLayerId, not by position.
            var sourceUpdated = LayoutDocumentV2Migration.ToV1(_documentV2);
            sourceUpdated.MapReference.Layers = properties.Items
                .Select(item => new LayoutMapLayerReferenceV1
                {
                    SourceReferenceId = item.SourceReferenceId,
                    StableLayerId = item.StableLayerId,
                    LayerName = string.IsNullOrWhiteSpace(item.NameOverride) ? item.CachedName : item.NameOverride
                })
                .ToList();
            sourceUpdated.LegendItems.Reverse();
            sourceUpdated.MapReference.Layers.Reverse();
            var merged = LayoutDocumentV2Migration.MergeLegacyEdits(_documentV2, sourceUpdated, preserveExistingLegendOrder: false);
            var mergedLegend = merged.Elements.Single(element => element.Id == "legend").Legend;
            var identityAndOverridePreserved = mergedLegend.Items.Select(item => item.StableLayerId).Distinct(StringComparer.Ordinal).Count() == 5
                && mergedLegend.Items.FirstOrDefault(item => item.StableLayerId == "c")?.NameOverride == "主干道";
            // The source lists d, c, b, a, f with new names and colours. Item e is gone and f is
            // new, and d's symbol changes to a point.
            var sourceDocument = LayoutDocumentV2Migration.ToV1(_documentV2);
            var changedCachedColorItems = new List<LayoutLegendItemV1>
            {
                new() { SourceReferenceId = "source-a", StableLayerId = "d", Name = "水系（源更新）", Color = "#440044" },
                new() { SourceReferenceId = "source-a", StableLayerId = "c", Name = "道路（源更新）", Color = "#000044" },
                new() { SourceReferenceId = "source-a", StableLayerId = "b", Name = "重名", Color = "#004400" },
                new() { SourceReferenceId = "source-a", StableLayerId = "a", Name = "重名", Color = "#440000" },
                new() { SourceReferenceId = "source-a", StableLayerId = "f", Name = "新增", Color = "#444400" }
            };
            sourceDocument.LegendItems = changedCachedColorItems;
            sourceDocument.LegendItems[0].SymbolPngBase64 = SymbologySystem.CreateLegendBitmapBase64(
                SymbolDefinition.CreateDefault(SymbolGeometryKind.Point));
            var sourceOwnedUpdated = LayoutDocumentV2Migration.MergeLegacyEdits(_documentV2, sourceDocument, preserveExistingLegendOrder: true);
            var sourceSyncedLegend = sourceOwnedUpdated.Elements.Single(element => element.Id == "legend").Legend;
            // The merged order must be a,b,c,d,f. Item b stays hidden. Item a has no override and
            // keeps its source name. Item c keeps its override but takes the new cached name. Item
            // d's editor shows the new source name and its PNG comes from the source.
            var sourceSyncPersisted = sourceSyncedLegend.Items.Select(item => item.StableLayerId).SequenceEqual(new[] { "a", "b", "c", "d", "f" }, StringComparer.Ordinal)
                && !sourceSyncedLegend.Items.Single(item => item.StableLayerId == "b").Visible
                && string.IsNullOrEmpty(sourceSyncedLegend.Items.Single(item => item.StableLayerId == "a").NameOverride)
                && sourceSyncedLegend.Items.Single(item => item.StableLayerId == "a").CachedName == "重名"
                && sourceSyncedLegend.Items.Single(item => item.StableLayerId == "c").NameOverride == "主干道"
                && sourceSyncedLegend.Items.Single(item => item.StableLayerId == "c").CachedName == "道路（源更新）"
                && string.IsNullOrEmpty(sourceSyncedLegend.Items.Single(item => item.StableLayerId == "d").NameOverride)
                && sourceSyncedLegend.Items.Single(item => item.StableLayerId == "d").CachedName == "水系（源更新）"
                && new LegendItemEditor(sourceSyncedLegend.Items.Single(item => item.StableLayerId == "d")).EditorName == "水系（源更新）"
                && sourceSyncedLegend.Items.Single(item => item.StableLayerId == "d").CachedSymbolPngBase64
                    == changedCachedColorItems[0].SymbolPngBase64;

            // The two ids share a 400-character prefix and differ only after it. Validate must
            // keep both suffixes, and the ids must stay distinct in the V1 lists and after
            // conversion to V2.
            var longId = new string('x', 400);
            var longIdentityDocument = new LayoutDocumentV1
            {
                MapReference = new LayoutMapReferenceV1
                {
                    Layers = new List<LayoutMapLayerReferenceV1>
                    {
                        new() { LayerName = "长路径一", SourceReferenceId = "source-long", StableLayerId = longId + "|catalog:101" },
                        new() { LayerName = "长路径二", SourceReferenceId = "source-long", StableLayerId = longId + "|catalog:202" }
                    }
                },
                LegendItems = new List<LayoutLegendItemV1>
                {
                    new() { Name = "长路径一", SourceReferenceId = "source-long", StableLayerId = longId + "|catalog:101" },
                    new() { Name = "长路径二", SourceReferenceId = "source-long", StableLayerId = longId + "|catalog:202" }
                }
            };
            var longIdentityStored = longIdentityDocument.Validate();
            var longIdentityV2 = LayoutDocumentV2Migration.FromV1(longIdentityStored);
            var longIdentityLegend = longIdentityV2.Elements.Single(item => item.Id == "legend").Legend;
            var longIdentityPersisted = longIdentityStored.LegendItems[0].StableLayerId.EndsWith("catalog:101", StringComparison.Ordinal)
                && longIdentityStored.MapReference.Layers[0].StableLayerId.EndsWith("catalog:101", StringComparison.Ordinal)
                && longIdentityStored.MapReference.Layers[1].StableLayerId.EndsWith("catalog:202", StringComparison.Ordinal)
                && longIdentityStored.MapReference.Layers.Select(item => item.StableLayerId).Distinct(StringComparer.Ordinal).Count() == 2
                && longIdentityLegend.Items.Select(item => item.StableLayerId).Distinct(StringComparer.Ordinal).Count() == 2;
            // Two legend items are given the same stable id. Only InvalidDataException counts as a
            // rejection; any other exception escapes through the finally block.
            var duplicateLegendIdentityRejected = false;
            try
            {
                var duplicateIdentityDocument = LayoutDocumentV2Migration.FromV1(longIdentityStored);
                var duplicateLegend = duplicateIdentityDocument.Elements.Single(item => item.Id == "legend").Legend;
                duplicateLegend.Items[1].StableLayerId = duplicateLegend.Items[0].StableLayerId;
                duplicateIdentityDocument.Validate();
            }
            catch (InvalidDataException)
            {
                duplicateLegendIdentityRejected = true;
            }

            // The variable named legendItemB holds item a. It is made visible and pure red, so a
            // red region in the render can only come from its patch.
            var legendItemB = properties.Items.FirstOrDefault(item => item.StableLayerId == "a");
            if (legendItemB != null)
            {
                legendItemB.Visible = true;
                legendItemB.CachedColor = "#FF0000";
            }
            legend.Visible = true;
            RefreshLegend();
            var renderedWithLegend = RenderPageBitmap();
            var (renderPageWidthMm, renderPageHeightMm, renderPageWidthPx, renderPageHeightPx)
                = LayoutDocumentV2Migration.GetPageMetrics(_document.PageSize, _document.Orientation);
            var legendRenderPixels = new System.Windows.Int32Rect(
                (int)Math.Floor(legend.BoundsMm.X * renderPageWidthPx / renderPageWidthMm),
                (int)Math.Floor(legend.BoundsMm.Y * renderPageHeightPx / renderPageHeightMm),
                (int)Math.Ceiling(legend.BoundsMm.Width * renderPageWidthPx / renderPageWidthMm),
                (int)Math.Ceiling(legend.BoundsMm.Height * renderPageHeightPx / renderPageHeightMm));
            // The red region must be within 5 px of the patch size, 6 mm × 4 mm ≈ 22.7 × 15.1 px
            // at 96 dpi, and must lie fully inside the legend's pixel rectangle.
            var redLegendPatchRendered = legendItemB != null
                && TryFindDominantRedBounds(renderedWithLegend, legendRenderPixels, out var redPatchBounds)
                && Math.Abs(redPatchBounds.Width - properties.PatchWidthMm * 96.0 / 25.4) <= 5
                && Math.Abs(redPatchBounds.Height - properties.PatchHeightMm * 96.0 / 25.4) <= 5
                && redPatchBounds.X >= legendRenderPixels.X
                && redPatchBounds.Y >= legendRenderPixels.Y
                && redPatchBounds.X + redPatchBounds.Width <= legendRenderPixels.X + legendRenderPixels.Width
                && redPatchBounds.Y + redPatchBounds.Height <= legendRenderPixels.Y + legendRenderPixels.Height;
            if (editorUpdatesModel && editorAdd && editorDelete && editorVisibility
                && nameAuthority && renameApplied
                && reordered
                && autoHeightMatrixPersisted
                && wrapStateChanged
                && confirmedWrapStateChanged
                && autoHeightResizePersisted
                && overflowEllipsis
                && clipNoEllipsis
                && clipNoEllipsisPixels
                && persisted
                && persistedUi
                && identityAndOverridePreserved
                && sourceSyncPersisted
                && longIdentityPersisted
                && duplicateLegendIdentityRejected
                && redLegendPatchRendered)
            {
                return true;
            }

            // The message lists every flag, the matrix heights to three decimals, and the reloaded
            // and merged item states, so one exception shows every failing step.
            throw new InvalidOperationException($"legend properties smoke failed: editor={editorUpdatesModel}, "
                                                + $"addDelete={editorAdd}/{editorDelete}, "
                                                + $"visibility={editorVisibility}, rename={renameApplied}, "
                                                + $"nameAuthority={nameAuthority}, wrapUi={wrapStateChanged}/{confirmedWrapStateChanged}, "
                                                + $"reorder={reordered}, ellipsis={overflowEllipsis}, "
                                                + $"autoHeightMatrix={autoHeightMatrixPersisted}, "
                                                + $"matrixHeights={height1:0.###}/{height2:0.###}/{height3:0.###}/{heightWithoutTitle:0.###}, "
                                                + $"autoHeightResize={autoHeightResizePersisted}, "
                                                + $"clip={clipNoEllipsis}, overflowPixels={clipNoEllipsisPixels}, "
                                                + $"persistence={persisted}, "
                                                + $"reopenedUi={persistedUi}, "
                                                + $"stableIdentity={identityAndOverridePreserved}, pixel={redLegendPatchRendered}, "
                                                + $"sourceSync={sourceSyncPersisted}, longIdentity={longIdentityPersisted}, "
                                                + $"duplicateRejected={duplicateLegendIdentityRejected}, "
                                                + $"reopened=[{string.Join(",", persistedLegend.Items.Select(item => $"{item.StableLayerId}:{item.Visible}:{item.NameOverride}"))}], "
                                                + $"merged=[{string.Join(",", mergedLegend.Items.Select(item => $"{item.StableLayerId}:{item.NameOverride}:{item.CachedName}"))}].");
        }
        finally
        {
            // The legend is fetched again and given the copies taken at the start, followed by the
            // bounds, visibility and layer list.
            legend = FindV2Element("legend");
            legend.Legend = originalLegend;
            legend.BoundsMm = originalLegendBounds;
            legend.Visible = originalLegendVisible;
            _documentV2.MapReference.Layers = originalMapLayers;
            // V1 is rebuilt before ApplyBounds and ApplyCommonElementState, so the page reflects
            // the restored model rather than the fixture.
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            ApplyBounds(LayoutLegendElement, _document.LegendElement, LayoutPageCanvas.Width, LayoutPageCanvas.Height);
            ApplyCommonElementState("legend");
            _selectedElement = previousSelectedElement;
            // The set is cleared and refilled from the array snapshot, which puts back exactly the
            // keys selected beforehand.
            _selectedLayoutLayerKeys.Clear();
            foreach (var key in previousSelectedLayers)
            {
                _selectedLayoutLayerKeys.Add(key);
            }
            RefreshLayersPanel();
            RefreshElementProperties();
            UpdateSelectionAdorner();
            // Saving and flushing again writes the restored state over the fixture state saved
            // during the check.
            SaveDocument("已自动保存");
            FlushPendingSave();
        }
    }
}
