/*
 * Runs an end-to-end check of the layout page's title text and throws InvalidOperationException if
 * any part fails. It first snapshots the title's text, bounds, visibility and opacity, the
 * selection, and the map layer list. It then drives the title two ways: through the property
 * controls with commit calls, and by editing the V2 model directly and re-applying it. Each
 * behaviour ends up as a boolean flag, and any false flag produces one exception whose message
 * lists every flag and measurement. A finally block always puts the snapshot back, saves it, and
 * confirms that the view, the document and the store agree; two static helpers compare bitmap
 * pixels as straight BGRA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        /// <summary>
        /// Returns true only when every flag passes and otherwise throws. An exception thrown by
        /// the restoring finally block replaces any failure raised in the try block, so the first
        /// message seen may be the restoration one.
        /// </summary>
        private bool RunTextPropertiesContractForSmoke()
        {
            // The title is fetched again after each commit instead of reusing this reference, so
            // each check reads whatever element the document holds at that moment.
            LayoutElementV2 title = FindV2Element("title");
            // Takes a field-by-field copy because later steps mutate title.Text in place; keeping
            // the reference would let those edits leak into the snapshot that the finally block
            // assigns back. CopyText is a local function declared below, which C# allows.
            LayoutTextPropertiesV2 originalText = CopyText(title.Text);
            // Copies the bounds by value because later steps both change BoundsMm in place and
            // replace it, and a shared reference would be restored already modified.
            var originalBounds = new LayoutBoundsMmV2
            {
                X = title.BoundsMm.X,
                Y = title.BoundsMm.Y,
                Width = title.BoundsMm.Width,
                Height = title.BoundsMm.Height
            };
            bool originalVisible = title.Visible;
            double originalOpacity = title.Opacity;
            Border originalSelectedElement = _selectedElement;
            // ToArray takes a snapshot because the finally block clears and refills the live
            // collection.
            string[] originalLayerKeys = _selectedLayoutLayerKeys.ToArray();
            // Builds new layer reference objects so the restore reinstates these exact values,
            // whatever the run does to the list or its items.
            List<LayoutMapLayerReferenceV1> originalLayers = _documentV2.MapReference.Layers
                .Select(item => new LayoutMapLayerReferenceV1
                {
                    SourceReferenceId = item.SourceReferenceId,
                    StableLayerId = item.StableLayerId,
                    LayerName = item.LayerName,
                    DataSourceKind = item.DataSourceKind,
                    SymbologyJsonBase64 = item.SymbologyJsonBase64
                })
                .ToList();
            // A shallow copy of every listed text property. A property of LayoutTextPropertiesV2
            // that is missing here is not restored by the finally block.
            LayoutTextPropertiesV2 CopyText(LayoutTextPropertiesV2 source)
            {
                return new LayoutTextPropertiesV2
                {
                    Content = source.Content,
                    ResolvedContent = source.ResolvedContent,
                    ContentSource = source.ContentSource,
                    AutoUpdateSource = source.AutoUpdateSource,
                    SourceReferenceId = source.SourceReferenceId,
                    SourceStableLayerId = source.SourceStableLayerId,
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
            }
            // Does nothing without an active record. With a record manager it adopts the record
            // returned by Rename. It then sets Name directly in both cases, so the new name holds
            // even when no manager exists.
            void RenameActiveRecordForSmoke(string name)
            {
                if (_activeRecord == null) return;
                _activeRecord = _recordManager != null
                    ? _recordManager.Rename(_activeRecord, name)
                    : _activeRecord;
                _activeRecord.Name = name;
            }
            // Read after the local functions and used only in finally. The empty fallback is never
            // applied, because the restore renames only when a record is active.
            string originalRecordName = _activeRecord?.Name ?? string.Empty;
            try
            {
                // Both layers share one SourceReferenceId but have distinct StableLayerIds and
                // names. The title must therefore bind by stable id, and a binding by source id or
                // by position would pick the wrong name.
                _documentV2.MapReference.Layers = new List<LayoutMapLayerReferenceV1>
                {
                    new LayoutMapLayerReferenceV1 { SourceReferenceId = "text-source", StableLayerId = "layer-a", LayerName = "图层甲" },
                    new LayoutMapLayerReferenceV1 { SourceReferenceId = "text-source", StableLayerId = "layer-b", LayerName = "图层乙" }
                };
                // Regenerates the V1 document from V2 after each model change; this pattern
                // repeats throughout so that code reading _document sees the same state.
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                SelectElement(LayoutTitleElement);
                RefreshElementProperties();
                // Commits custom text before switching the source, so the check at 98 can confirm
                // that Content keeps the user's text while ResolvedContent holds the layer name.
                TitleTextBox.Text = "用户自定义原文";
                CommitTextProperties();
                // Selects the combo item by its Tag. Single throws if no item, or more than one
                // item, carries that tag.
                TitleContentSourceCombo.SelectedItem = TitleContentSourceCombo.Items
                    .OfType<ComboBoxItem>().Single(item => item.Tag?.ToString() == "LayerName");
                RefreshElementProperties();
                // The check at 98 expects index 1 to resolve to layer-b, the second layer in the
                // list set above.
                TitleSourceLayerCombo.SelectedIndex = 1;
                TitleAutoUpdateCheckBox.IsChecked = true;
                CommitTextProperties();
                title = FindV2Element("title");
                // Keeps a reference to the text object. The checks at 108 and 112 read it after
                // refreshes, so they depend on the refresh updating this same object rather than
                // replacing it.
                LayoutTextPropertiesV2 text = title.Text;
                bool stableLayerContent = text.Content == "用户自定义原文" &&
                    text.ResolvedContent == "图层乙" &&
                    text.SourceReferenceId == "text-source" &&
                    text.SourceStableLayerId == "layer-b";

                // Reordering keeps each stable layer's own name, so the title's
                // selected stable layer remains the source. An actual rename,
                // below, updates that name.
                _documentV2.MapReference.Layers.Reverse();
                // After the reverse, layer-b sits at index 0, so a title bound to index 1 would
                // now show layer-a's name instead of the renamed one.
                _documentV2.MapReference.Layers.Single(item => item.StableLayerId == "layer-b").LayerName = "图层乙（更新）";
                // Passes only if the refresh reports a change and the resolved name follows the
                // rename while the stable id stays layer-b.
                bool automaticallyUpdated = RefreshDynamicTitleContent(force: false) &&
                    text.ResolvedContent == "图层乙（更新）" && text.SourceStableLayerId == "layer-b";
                // Removes the source layer entirely. The refresh is then expected to report no
                // change and keep the last resolved name as a cache.
                _documentV2.MapReference.Layers
                    .RemoveAll(item => item.StableLayerId == "layer-b");
                bool missingLayerUsesCache = !RefreshDynamicTitleContent(force: false) &&
                    text.ResolvedContent == "图层乙（更新）";
                // Saves, flushes and reloads through a separate store on the same directory, so
                // the cached name is confirmed on disk and not just in memory.
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                SaveDocument("已自动保存");
                FlushPendingSave();
                var layerCacheStore = new LayoutDocumentStore(Path.GetDirectoryName(_store.DocumentPath),
                    _document.SourceIdentity, _document.SourcePath);
                layerCacheStore.Load();
                LayoutElementV2 layerCachedTitle = layerCacheStore.GetActiveV2().Elements
                    .Single(item => item.Id == "title");
                missingLayerUsesCache = missingLayerUsesCache &&
                    layerCachedTitle.Text?.ResolvedContent == "图层乙（更新）" &&
                    layerCachedTitle.Text.SourceStableLayerId == "layer-b";

                // Switches back to Custom without a commit. The check then requires the model, the
                // rendered TextBlock and the TextBox to all show the original custom text again.
                TitleContentSourceCombo.SelectedItem = TitleContentSourceCombo.Items
                    .OfType<ComboBoxItem>().Single(item => item.Tag?.ToString() == "Custom");
                title = FindV2Element("title");
                bool customOriginalRestored = title.Text.Content == "用户自定义原文" &&
                    LayoutTitleText.Text == "用户自定义原文" &&
                    TitleTextBox.Text == "用户自定义原文";

                // Layout-name checks need an active record to rename, so they are skipped without
                // one.
                if (_activeRecord != null)
                {
                    RenameActiveRecordForSmoke("布局原名");
                    TitleContentSourceCombo.SelectedItem = TitleContentSourceCombo.Items
                        .OfType<ComboBoxItem>().Single(item => item.Tag?.ToString() == "LayoutName");
                    // With auto update off, renaming the record must leave ResolvedContent
                    // unchanged and the refresh must report no change.
                    TitleAutoUpdateCheckBox.IsChecked = false;
                    CommitTextProperties();
                    title = FindV2Element("title");
                    string beforeDisabledRename = title.Text.ResolvedContent;
                    RenameActiveRecordForSmoke("布局新名");
                    bool disabledUpdateIgnored = !RefreshDynamicTitleContent(force: false) &&
                        title.Text.ResolvedContent == beforeDisabledRename;
                    // Turning auto update back on and committing must pick up the record's current
                    // name.
                    TitleAutoUpdateCheckBox.IsChecked = true;
                    CommitTextProperties();
                    title = FindV2Element("title");
                    // These results are folded into stableLayerContent, so a failure here appears
                    // as stable=False in the message.
                    stableLayerContent = stableLayerContent && disabledUpdateIgnored &&
                        title.Text.ResolvedContent == "布局新名";
                }

                TitleContentSourceCombo.SelectedItem = TitleContentSourceCombo.Items
                    .OfType<ComboBoxItem>().Single(item => item.Tag?.ToString() == "DatabaseName");
                CommitTextProperties();
                title = FindV2Element("title");
                // The expected value is the source path's last segment after trailing separators
                // are trimmed. For "data/sample.gdb/", Path.GetFileName alone would return an
                // empty string, while the trimmed path yields "sample.gdb".
                bool databaseTokenRecognized = title.Text.ResolvedContent ==
                    Path.GetFileName((_recordManager?.SourcePath ?? _document.SourcePath)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

                // Auto height on custom multi-line text may change only the height.
                TitleContentSourceCombo.SelectedItem = TitleContentSourceCombo.Items
                    .OfType<ComboBoxItem>().Single(item => item.Tag?.ToString() == "Custom");
                title = FindV2Element("title");
                // All controls are set first and committed once at 177, so a single commit must
                // apply the text, size, spacing, wrap, auto height, line limit and overflow
                // together.
                TitleTextBox.Text = "第一行\n第二行\n第三行";
                TitleFontSizeTextBox.Text = "18";
                TextLineSpacingTextBox.Text = "1.4";
                TextCharacterSpacingTextBox.Text = "1";
                TextWrapCheckBox.IsChecked = true;
                TextAutoHeightCheckBox.IsChecked = true;
                TextMaxLinesTextBox.Text = "3";
                TextOverflowCombo.SelectedItem = TextOverflowCombo.Items
                    .OfType<ComboBoxItem>().Single(item => item.Tag?.ToString() == "Ellipsis");
                // Captures the bounds before the commit so the check can prove that only the
                // height moved.
                double beforeX = title.BoundsMm.X;
                double beforeY = title.BoundsMm.Y;
                double beforeWidth = title.BoundsMm.Width;
                double beforeHeight = title.BoundsMm.Height;
                CommitTextProperties();
                title = FindV2Element("title");
                // Requires growth in height only. X, Y and width must stay within 0.0001 mm, and
                // the control height must equal the height in mm times 96/25.4; for example, 20 mm
                // gives 75.59 px.
                bool autoHeightChanged = title.BoundsMm.Height > beforeHeight &&
                    Math.Abs(title.BoundsMm.X - beforeX) < 0.0001 &&
                    Math.Abs(title.BoundsMm.Y - beforeY) < 0.0001 &&
                    Math.Abs(title.BoundsMm.Width - beforeWidth) < 0.0001 &&
                    Math.Abs(LayoutTitleElement.Height - title.BoundsMm.Height *
                        96.0 / 25.4) < 0.01;
                FlushPendingSave();
                // Reads the store after the flush so the comparison uses saved values, including
                // the auto height produced by the commit.
                LayoutTextPropertiesV2 persistedText = _store.GetActiveV2().Elements
                    .Single(item => item.Id == "title").Text;
                bool textPersisted = persistedText.Content == "第一行\n第二行\n第三行" &&
                    persistedText.ContentSource == "Custom" && persistedText.AutoHeight &&
                    persistedText.Wrap && persistedText.MaxLines == 3 &&
                    persistedText.Overflow == "Ellipsis" &&
                    Math.Abs(persistedText.FontSizePt - 18) < 0.001 &&
                    Math.Abs(persistedText.LineSpacing - 1.4) < 0.001 &&
                    Math.Abs(persistedText.CharacterSpacingPt - 1) < 0.001 &&
                    Math.Abs(_store.GetActiveV2().Elements.Single(item => item.Id == "title")
                        .BoundsMm.Height - title.BoundsMm.Height) < 0.0001;

                // A focused TextBox can still hold uncommitted text when the page
                // unloads. Close flushes it into the completed save snapshot.
                TitleTextBox.Text = "保持焦点直接关闭";
                // Calls the unload handler directly, then reloads through a new store to confirm
                // the uncommitted TextBox text reached the saved snapshot.
                LayoutPageControl_Unloaded(this, new RoutedEventArgs());
                var closeStore = new LayoutDocumentStore(Path.GetDirectoryName(_store.DocumentPath),
                    _document.SourceIdentity, _document.SourcePath);
                closeStore.Load();
                LayoutElementV2 closedTitle = closeStore.GetActiveV2().Elements
                    .Single(item => item.Id == "title");
                // Requires both the text and the auto height to survive the close, matching the
                // in-memory element.
                bool closeFocusPersisted =
                    closedTitle.Text?.Content == "保持焦点直接关闭" &&
                    Math.Abs(closedTitle.BoundsMm.Height -
                        FindV2Element("title").BoundsMm.Height) < 0.0001;

                // A wrapping auto-height title grows when character spacing widens
                // its lines, and repeated application does not drift.
                title = FindV2Element("title");
                // Edits the model directly, bypassing the controls, so the later Apply calls are
                // the only path that recomputes height.
                title.Text.Content = "测测测测测测测测测测测测";
                title.Text.ContentSource = "Custom";
                title.Text.FontFamily = "Microsoft YaHei UI";
                title.Text.FontSizePt = 18;
                title.Text.Wrap = true;
                title.Text.AutoHeight = true;
                title.Text.MaxLines = 0;
                title.Text.Overflow = "Clip";
                title.Text.CharacterSpacingPt = 0;
                // 26.45 mm is 26.45 × 96 / 25.4 ≈ 99.97 px, a narrow width that forces the
                // repeated characters to wrap; the height of 10 is a starting value that auto
                // height then replaces.
                title.BoundsMm.Width = 26.45;
                title.BoundsMm.Height = 10;
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                ApplyBounds(LayoutTitleElement, _document.TitleElement,
                    LayoutPageCanvas.Width, LayoutPageCanvas.Height);
                // The first apply sets the baseline height at zero spacing. Spacing 3 is then
                // applied twice: the first application must grow the height and the second must
                // not change it.
                ApplyTextSpecificState("title", updateAutoHeight: true);
                double baselineSpacingHeight = title.BoundsMm.Height;
                title.Text.CharacterSpacingPt = 3;
                ApplyTextSpecificState("title", updateAutoHeight: true);
                double spacedHeight = title.BoundsMm.Height;
                ApplyTextSpecificState("title", updateAutoHeight: true);
                double repeatedWithoutDriftHeight = title.BoundsMm.Height;
                SelectElement(LayoutTitleElement);
                // Sets the width through the bounds text box, calling the LostFocus handler
                // directly as the commit path: first wide, then narrow, then wide again.
                ElementWidthTextBox.Text = "55";
                ElementBoundsTextBox_LostFocus(ElementWidthTextBox, new RoutedEventArgs());
                double propertyWideHeight = FindV2Element("title").BoundsMm.Height;
                ElementWidthTextBox.Text = "26.45";
                ElementBoundsTextBox_LostFocus(ElementWidthTextBox, new RoutedEventArgs());
                double propertyBaseline = FindV2Element("title").BoundsMm.Height;
                ElementWidthTextBox.Text = "55";
                ElementBoundsTextBox_LostFocus(ElementWidthTextBox, new RoutedEventArgs());
                double beforeDragHeight = FindV2Element("title").BoundsMm.Height;
                double beforeDragWidth = FindV2Element("title").BoundsMm.Width;
                // Resizes from the "SE" handle by -100 horizontally and 0 vertically. The check
                // expects the width to fall and the auto height to rise.
                ResizeSelectedElement("SE", -100, 0);
                double afterDragHeight = FindV2Element("title").BoundsMm.Height;
                double afterDragWidth = FindV2Element("title").BoundsMm.Width;
                // Narrowing the title, by property or by dragging, makes it taller.
                bool freeResizeDidNotPersistOldProfile =
                    propertyBaseline > propertyWideHeight &&
                    afterDragWidth < beforeDragWidth &&
                    afterDragHeight > beforeDragHeight;
                // Saves and reloads so the check can compare the stored height with the height
                // after the drag.
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                SaveDocument("已自动保存");
                FlushPendingSave();
                var spacingStore = new LayoutDocumentStore(Path.GetDirectoryName(_store.DocumentPath),
                        _document.SourceIdentity, _document.SourcePath);
                    spacingStore.Load();
                LayoutElementV2 spacingElement = spacingStore.GetActiveV2().Elements
                    .Single(item => item.Id == "title");
                bool spacingLayoutPersisted =
                    spacedHeight > baselineSpacingHeight &&
                    Math.Abs(repeatedWithoutDriftHeight - spacedHeight) < 0.0001 &&
                    freeResizeDidNotPersistOldProfile &&
                    Math.Abs(spacingElement.BoundsMm.Height - afterDragHeight) < 0.0001;

                // Keep the multi-line control bounds fixed and confirm that
                // MaxLines+Ellipsis truncates the text to two visible lines.
                title = FindV2Element("title");
                // A long red string with MaxLines 2, Ellipsis and no auto height. The 60 mm height
                // leaves far more room than two lines, so only the line limit can stop the text at
                // two lines.
                title.Text.Content = "最大行数省略验证最大行数省略验证最大行数省略验证";
                title.Text.Color = "#FF0000";
                title.Text.Wrap = true;
                title.Text.AutoHeight = false;
                title.Text.MaxLines = 2;
                title.Text.Overflow = "Ellipsis";
                title.Text.CharacterSpacingPt = 2;
                title.Text.VerticalAlignment = "Top";
                title.BoundsMm = new LayoutBoundsMmV2 { X = 20, Y = 20, Width = 26.45, Height = 60 };
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                ApplyBounds(LayoutTitleElement, _document.TitleElement,
                    LayoutPageCanvas.Width, LayoutPageCanvas.Height);
                ApplyCommonElementState("title");
                // The text's available width is the control width minus padding and borders on
                // both sides. It is clamped to at least 1 so the layout query never gets zero or a
                // negative width.
                double renderWidth = Math.Max(1,
                    LayoutTitleElement.Width - LayoutTitleElement.Padding.Left -
                    LayoutTitleElement.Padding.Right - LayoutTitleElement.BorderThickness.Left -
                    LayoutTitleElement.BorderThickness.Right);
                // Item1 is read as the visible line count and Item2 as the truncation flag, as the
                // check at 323 uses them.
                var singleLineState = LayoutTitleText.GetLayoutStateForSmoke(renderWidth,
                    LayoutTitleElement.Height);
                int singleLineVisibleLines = singleLineState.Item1;
                bool singleLineTruncated = singleLineState.Item2;

                // An exact two-visible-line control must still show both lines while
                // retaining the Ellipsis contract.
                double twoLineRenderHeight = LayoutTitleText.LineHeight * 2 + 0.5;
                title.BoundsMm.Height = twoLineRenderHeight * 25.4 / 96;
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                ApplyBounds(LayoutTitleElement, _document.TitleElement,
                    LayoutPageCanvas.Width, LayoutPageCanvas.Height);
                // With MaxLines 0 and then 5, both cases must still show two lines and report
                // truncation, so here the control height is what limits the lines.
                title.Text.MaxLines = 0;
                ApplyTextSpecificState("title", updateAutoHeight: false);
                var unlimitedTwoLineState = LayoutTitleText.GetLayoutStateForSmoke(renderWidth,
                    twoLineRenderHeight);
                int unlimitedTwoLineVisibleLines = unlimitedTwoLineState.Item1;
                bool unlimitedTwoLineTruncated = unlimitedTwoLineState.Item2;
                title.Text.MaxLines = 5;
                ApplyTextSpecificState("title", updateAutoHeight: false);
                var explicitTwoLineState = LayoutTitleText.GetLayoutStateForSmoke(renderWidth,
                    twoLineRenderHeight);
                int explicitTwoLineVisibleLines = explicitTwoLineState.Item1;
                bool explicitTwoLineTruncated = explicitTwoLineState.Item2;

                (double pageWidthPoints, double pageHeightPoints,
                    double pageWidthPixels, double pageHeightPixels) =
                    LayoutDocumentV2Migration.GetPageMetrics(_document.PageSize, _document.Orientation);
                // Scales each bound by the pixel-to-point ratio from GetPageMetrics. The origin is
                // floored and the size is ceilinged so the rectangle covers every pixel the
                // element touches.
                var elementBounds = new Int32Rect(
                    (int)Math.Floor(title.BoundsMm.X * pageWidthPixels / pageWidthPoints),
                    (int)Math.Floor(title.BoundsMm.Y * pageHeightPixels / pageHeightPoints),
                    (int)Math.Ceiling(title.BoundsMm.Width * pageWidthPixels / pageWidthPoints),
                    (int)Math.Ceiling(title.BoundsMm.Height * pageHeightPixels / pageHeightPoints));
                // Renders the page at 96 dpi and looks for the red text's bounds inside the
                // element rectangle. Red is used because the search looks for dominant red pixels.
                bool redTextRendered = TryFindDominantRedBounds(RenderPageBitmap(96), elementBounds, out Int32Rect singleLineBounds);
                // Besides the line counts, the red ink must end no lower than two line heights
                // plus 2 px below the element's top.
                bool ellipsisRendered =
                    singleLineVisibleLines == 2 && singleLineTruncated &&
                    unlimitedTwoLineVisibleLines == 2 && unlimitedTwoLineTruncated &&
                    explicitTwoLineVisibleLines == 2 && explicitTwoLineTruncated &&
                    redTextRendered &&
                    singleLineBounds.Y + singleLineBounds.Height <=
                        elementBounds.Y + Math.Ceiling(LayoutTitleText.LineHeight * 2) + 2;

                // Keep the element bounds, page, color and font size fixed; vary
                // only the character spacing and the alignment, and check that the
                // rendered red text moves accordingly inside the element bounds.
                title.Text.Content = "ABCD";
                title.Text.ContentSource = "Custom";
                title.Text.FontFamily = "Arial";
                title.Text.FontSizePt = 28;
                title.Text.Color = "#FF0000";
                title.Text.Wrap = false;
                title.Text.AutoHeight = false;
                title.Text.MaxLines = 1;
                title.Text.Overflow = "Clip";
                title.Text.CharacterSpacingPt = 0;
                title.Text.HorizontalAlignment = "Left";
                title.Text.VerticalAlignment = "Top";
                title.Visible = true;
                title.Opacity = 1;
                _document.ShowTitle = true;
                LayoutTitleElement.Visibility = Visibility.Visible;
                title.BoundsMm = new LayoutBoundsMmV2 { X = 20, Y = 20, Width = 70, Height = 25 };
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                ApplyBounds(LayoutTitleElement, _document.TitleElement,
                    LayoutPageCanvas.Width, LayoutPageCanvas.Height);
                ApplyCommonElementState("title");
                (double exportWidthPoints, double exportHeightPoints,
                    double exportWidthPixels, double exportHeightPixels) =
                    LayoutDocumentV2Migration.GetPageMetrics(_document.PageSize, _document.Orientation);
                var spacingLeftBounds = new Int32Rect(
                    (int)Math.Floor(title.BoundsMm.X * exportWidthPixels / exportWidthPoints),
                    (int)Math.Floor(title.BoundsMm.Y * exportHeightPixels / exportHeightPoints),
                    (int)Math.Ceiling(title.BoundsMm.Width * exportWidthPixels / exportWidthPoints),
                    (int)Math.Ceiling(title.BoundsMm.Height * exportHeightPixels / exportHeightPoints));
                // All three renders search the same element rectangle, so their bounds can be
                // compared directly.
                bool spacedLeftRendered = TryFindDominantRedBounds(
                    RenderPageBitmap(96), spacingLeftBounds, out Int32Rect spacedLeftBounds);
                title.Text.CharacterSpacingPt = 2;
                ApplyTextSpecificState("title", updateAutoHeight: false);
                bool widerSpacedLeftRendered = TryFindDominantRedBounds(
                    RenderPageBitmap(96), spacingLeftBounds, out Int32Rect widerSpacedLeftBounds);
                title.Text.HorizontalAlignment = "Right";
                title.Text.VerticalAlignment = "Bottom";
                ApplyTextSpecificState("title", updateAutoHeight: false);
                bool spacedRightRendered = TryFindDominantRedBounds(
                    RenderPageBitmap(96), spacingLeftBounds, out Int32Rect spacedRightBounds);
                // Wider spacing must widen the ink. Right/bottom alignment must move it more than
                // 50 px right and 20 px down, keep it inside the rectangle, and leave at most 8 px
                // on the right and 16 px at the bottom.
                bool spacedAlignmentChangedPixels =
                    spacedLeftRendered && widerSpacedLeftRendered && spacedRightRendered &&
                    widerSpacedLeftBounds.Width > spacedLeftBounds.Width &&
                    spacedRightBounds.X > spacedLeftBounds.X + 50 &&
                    spacedRightBounds.Y > spacedLeftBounds.Y + 20 &&
                    spacedRightBounds.X + spacedRightBounds.Width <=
                        spacingLeftBounds.X + spacingLeftBounds.Width &&
                    spacedRightBounds.Y + spacedRightBounds.Height <=
                        spacingLeftBounds.Y + spacingLeftBounds.Height &&
                    spacingLeftBounds.X + spacingLeftBounds.Width -
                        (spacedRightBounds.X + spacedRightBounds.Width) <= 8 &&
                    spacingLeftBounds.Y + spacingLeftBounds.Height -
                        (spacedRightBounds.Y + spacedRightBounds.Height) <= 16;
                // Any false flag throws one exception whose message lists every flag plus the
                // measured heights, widths and pixel bounds, so one run shows all failures.
                if (!stableLayerContent || !automaticallyUpdated || !missingLayerUsesCache ||
                    !customOriginalRestored || !databaseTokenRecognized ||
                    !autoHeightChanged || !textPersisted || !closeFocusPersisted ||
                    !spacingLayoutPersisted || !ellipsisRendered || !spacedAlignmentChangedPixels)
                {
                    throw new InvalidOperationException("text properties smoke failed: " +
                        $"stable={stableLayerContent}, " +
                        $"layerUpdate={automaticallyUpdated}, missingCache={missingLayerUsesCache}, " +
                        $"customRestore={customOriginalRestored}, database={databaseTokenRecognized}, " +
                        $"autoHeight={autoHeightChanged} ({beforeHeight:0.###}->{title.BoundsMm.Height:0.###}), " +
                        $"persistence={textPersisted}, closeFocus={closeFocusPersisted}, " +
                        $"spacingLayout={spacingLayoutPersisted} " +
                        $"({baselineSpacingHeight:0.###}->{spacedHeight:0.###}; " +
                        $"property={propertyWideHeight:0.###}->{propertyBaseline:0.###}; " +
                        $"drag={beforeDragWidth:0.###}/{beforeDragHeight:0.###}->{afterDragWidth:0.###}/{afterDragHeight:0.###}), " +
                        $"ellipsis={ellipsisRendered} " +
                        $"({singleLineVisibleLines}/{singleLineTruncated}," +
                        $"{unlimitedTwoLineVisibleLines}/{unlimitedTwoLineTruncated}," +
                        $"{explicitTwoLineVisibleLines}/{explicitTwoLineTruncated}), " +
                        $"pixel={spacedAlignmentChangedPixels} " +
                        $"[{spacedLeftBounds.X},{spacedLeftBounds.Y},{spacedLeftBounds.Width},{spacedLeftBounds.Height}]" +
                        $"->[{widerSpacedLeftBounds.X},{widerSpacedLeftBounds.Y},{widerSpacedLeftBounds.Width},{widerSpacedLeftBounds.Height}]" +
                        $"->[{spacedRightBounds.X},{spacedRightBounds.Y},{spacedRightBounds.Width},{spacedRightBounds.Height}], " +
                        $"source={title.Text?.ContentSource}, " +
                        $"content={title.Text?.Content}, resolved={title.Text?.ResolvedContent}, " +
                        $"view={LayoutTitleText.Text}/{LayoutTitleText.Foreground}/{LayoutTitleElement.Visibility}" +
                        $"/{LayoutTitleElement.ActualWidth:0.#}x{LayoutTitleElement.ActualHeight:0.#}" +
                        $"/z{Panel.GetZIndex(LayoutTitleElement)}");
                }
                // Reached only when every flag is true; the finally block still runs afterwards.
                return true;
            }
            finally
            {
                // Restore the original title, layers and selection, then verify
                // that the view and the saved state agree with the document.
                if (_activeRecord != null)
                    RenameActiveRecordForSmoke(originalRecordName);
                // Order matters: the model is restored and validated before V1 is regenerated, the
                // document is applied to the view, and then the selection keys, the selected
                // element, the adorner and the property panel are rebuilt from that state.
                LayoutElementV2 restored = FindV2Element("title");
                restored.Text = originalText;
                restored.BoundsMm = originalBounds;
                restored.Visible = originalVisible;
                restored.Opacity = originalOpacity;
                _documentV2.MapReference.Layers = originalLayers;
                // Validate runs on the restored model before conversion, so the conversion and
                // save use the reinstated layers and title.
                _documentV2.Validate();
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                ApplyDocument();
                _selectedLayoutLayerKeys.Clear();
                foreach (string key in originalLayerKeys)
                    _selectedLayoutLayerKeys.Add(key);
                _selectedElement = originalSelectedElement;
                UpdateSelectionAdorner();
                RefreshElementProperties();
                // Saved and flushed so the store comparison below reads the restored state.
                SaveDocument("已自动保存");
                FlushPendingSave();
                LayoutElementV2 restoredElement = FindV2Element("title");
                (double restoredPageWidthPoints, double restoredPageHeightPoints,
                    double restoredPageWidthPixels, double restoredPageHeightPixels) =
                    LayoutDocumentV2Migration.GetPageMetrics(_document.PageSize, _document.Orientation);
                // Converts the restored bounds with the same pixel-to-point ratio used earlier,
                // for comparison with the control's width and height.
                double restoredWidth = restoredElement.BoundsMm.Width *
                    restoredPageWidthPixels / restoredPageWidthPoints;
                double restoredHeight = restoredElement.BoundsMm.Height *
                    restoredPageHeightPixels / restoredPageHeightPoints;
                LayoutElementV2 restoredPersisted = _store.GetActiveV2().Elements
                    .Single(item => item.Id == "title");
                // Requires the rendered text to equal the document's effective text, the control
                // size to match within 0.01 px, and the stored width and content to match the
                // document.
                if (LayoutTitleText.Text != LayoutDocumentV2.EffectiveTextContent(restoredElement.Text) ||
                    Math.Abs(LayoutTitleElement.Width - restoredWidth) > 0.01 ||
                    Math.Abs(LayoutTitleElement.Height - restoredHeight) > 0.01 ||
                    Math.Abs(restoredPersisted.BoundsMm.Width - restoredElement.BoundsMm.Width) > 0.0001 ||
                    restoredPersisted.Text?.Content != restoredElement.Text?.Content)
                {
                    throw new InvalidOperationException(
                        "text restoration smoke failed: final document, view, and persisted state diverged.");
                }
            }
        }

        /// <summary>
        /// Reads one pixel as B, G, R, A bytes and passes when every channel is within the
        /// tolerance. For example, with tolerance 8, red (255,0,0,255) matches (250,6,0,255) but
        /// not (240,0,0,255).
        /// </summary>
        private static bool PixelNear(BitmapSource bitmap, int x, int y,
            Color expected, int tolerance = 8)
        {
            // Compare straight BGRA values rather than premultiplied ones.
            var straight = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            var pixel = new byte[4];
            straight.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            return Math.Abs(pixel[0] - expected.B) <= tolerance &&
                Math.Abs(pixel[1] - expected.G) <= tolerance &&
                Math.Abs(pixel[2] - expected.R) <= tolerance && Math.Abs(pixel[3] - expected.A) <= tolerance;
        }

        /// <summary>
        /// Returns true when the two bitmaps differ anywhere in the region, compared as straight
        /// BGRA bytes.
        /// </summary>
        private static bool BitmapRegionsDiffer(BitmapSource first, BitmapSource second, Int32Rect requestedRegion)
        {
            var firstStraight = new FormatConvertedBitmap(first, PixelFormats.Bgra32, null, 0);
            var secondStraight = new FormatConvertedBitmap(second, PixelFormats.Bgra32, null, 0);
            // Limits the comparison to the area both bitmaps cover, so a size mismatch alone never
            // counts as a difference.
            int width = Math.Min(firstStraight.PixelWidth, secondStraight.PixelWidth);
            int height = Math.Min(firstStraight.PixelHeight, secondStraight.PixelHeight);
            // Clamps the region into that shared area. For example, a request of (-5, 10, 20, 20)
            // on two 100×50 bitmaps becomes left 0, top 10, right 15, bottom 30.
            int left = Math.Clamp(requestedRegion.X, 0, width);
            int top = Math.Clamp(requestedRegion.Y, 0, height);
            int right = Math.Clamp(requestedRegion.X + requestedRegion.Width, left, width);
            int bottom = Math.Clamp(requestedRegion.Y + requestedRegion.Height, top, height);
            // An empty region, whether fully outside the bitmaps or zero in size, reports no
            // difference.
            if (right <= left || bottom <= top) return false;
            var region = new Int32Rect(left, top, right - left, bottom - top);
            // Four bytes per Bgra32 pixel make each copied row exactly region.Width × 4 bytes
            // long, which is the stride both buffers use.
            int stride = region.Width * 4;
            var firstPixels = new byte[stride * region.Height];
            var secondPixels = new byte[firstPixels.Length];
            firstStraight.CopyPixels(region, firstPixels, stride, 0);
            secondStraight.CopyPixels(region, secondPixels, stride, 0);
            return !firstPixels.SequenceEqual(secondPixels);
        }
    }
}
