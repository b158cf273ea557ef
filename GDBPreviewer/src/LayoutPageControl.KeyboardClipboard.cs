/*
 * Renders the layout page canvas to a bitmap and routes the editor's keyboard shortcuts. It also
 * copies, pastes and duplicates shape elements of the V2 document, points the page at a storage
 * folder and runs self-checks. Shape insertion edits _documentV2, rebuilds the V1 _document from
 * it, refreshes views and selection, and then queues an auto-save. Loading follows a fixed order:
 * open store, load V1, take stored V2 or migrate it, load the snapshot, bind the session, apply,
 * reset history, and apply the recovery state. Copy and paste share the JSON string in
 * _shapeClipboardJson, so a paste only does something after a copy in the same control.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    /// <summary>
    /// Clamps the index to one of three tabs, so 5 selects tab 2 and -1 selects tab 0.
    /// </summary>
    internal void SelectInspectorTabForSmoke(int index) => LayoutInspectorTabs.SelectedIndex = Math.Clamp(index, 0, 2);
    /// <summary>
    /// Returns false at once for an unknown element id. Otherwise it returns whether the section
    /// tab whose Tag equals the category ended up selected, so an unknown category also yields
    /// false.
    /// </summary>
    internal bool SelectElementPropertyCategoryForSmoke(string elementId, string category)
    {
        var element = GetElement(elementId);
        if (element == null) return false;
        SelectElement(element);
        RefreshElementProperties();
        SelectElementPropertyCategory(category);
        // Forces a layout pass so the selected section exists before the check. For Common, the
        // appearance cards are then scrolled into view and laid out again.
        LayoutEditorRoot.UpdateLayout();
        if (string.Equals(category, "Common", StringComparison.Ordinal))
        {
            ElementAppearanceCards.BringIntoView();
            LayoutEditorRoot.UpdateLayout();
        }
        return (ElementPropertySectionTabs.SelectedItem as TabItem)?.Tag?.ToString() == category;
    }
    /// <summary>
    /// Renders the page at the given dpi with the selection adorner hidden, optionally using a
    /// different map snapshot and a transparent background. The finally block restores all three
    /// values even if rendering throws.
    /// </summary>
    internal BitmapSource RenderPageBitmap(int dpi = 96, bool transparentBackground = false,
        BitmapSource? mapSnapshotOverride = null)
    {
        // Captured before anything changes, so finally can put back exactly what was there.
        var selectionVisibility = SelectionAdorner.Visibility;
        var background = LayoutPageCanvas.Background;
        var mapSnapshotSource = LayoutMapImage.Source;
        SelectionAdorner.Visibility = Visibility.Collapsed;
        try
        {
            if (mapSnapshotOverride != null)
                LayoutMapImage.Source = mapSnapshotOverride;
            if (transparentBackground)
                LayoutPageCanvas.Background = Brushes.Transparent;
            // Measure and Arrange at the canvas's own Width and Height so the visual has current
            // sizes before Render reads it.
            LayoutPageCanvas.Measure(new Size(LayoutPageCanvas.Width, LayoutPageCanvas.Height));
            LayoutPageCanvas.Arrange(new Rect(0, 0, LayoutPageCanvas.Width, LayoutPageCanvas.Height));
            LayoutPageCanvas.UpdateLayout();
            var (pageWidthMm, pageHeightMm, _, _) = LayoutDocumentV2Migration.GetPageMetrics(
                _documentV2.Page.Size,
                _documentV2.Page.Orientation);
            // The bitmap size comes from the page size in millimetres at the requested dpi, not
            // from the canvas's on-screen size.
            var (pixelWidth, pixelHeight) = ResolveExportPixelSize(pageWidthMm, pageHeightMm, dpi);
            var bitmap = new RenderTargetBitmap(
                pixelWidth,
                pixelHeight,
                dpi, dpi,
                PixelFormats.Pbgra32);
            bitmap.Render(LayoutPageCanvas);
            // A frozen bitmap is read-only and can be used from other threads.
            if (bitmap.CanFreeze)
                bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            LayoutMapImage.Source = mapSnapshotSource;
            LayoutPageCanvas.Background = background;
            SelectionAdorner.Visibility = selectionVisibility;
        }
    }
    private void UndoLayout_Click(object sender, RoutedEventArgs e) => UndoLayout();

    private void RedoLayout_Click(object sender, RoutedEventArgs e) => RedoLayout();

    private void LayoutPageControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, which is how
        // Alt+Home is detected below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // While a shape is being drawn, only Escape (cancel) and Enter (commit, only for the
        // node-based kinds Line, Arrow and Polygon) are handled. Every other key returns early
        // without reaching the shortcuts.
        if (_shapeDrawKind != null)
        {
            if (key == Key.Escape)
            {
                CancelShapeDrawing();
                e.Handled = true;
            }
            else if (key == Key.Enter &&
                _shapeDrawKind is "Line" or "Arrow" or "Polygon")
            {
                CommitNodeShape();
                e.Handled = true;
            }
            return;
        }
        var focused = Keyboard.FocusedElement;
        // Shortcuts are skipped while a text box or combo box has focus, so Ctrl+C, Ctrl+Z or
        // Delete keep their text-editing meaning there.
        if (focused is TextBoxBase or ComboBox)
            return;

        // Modifiers are compared exactly, so Ctrl+Shift+Z does not match the Ctrl+Z case.
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.Control && key == Key.N)
        {
            CreateLayoutRecord_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key == Key.S)
        {
            TrySaveCurrentLayout();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key == Key.Z)
        {
            UndoLayout();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key == Key.Y)
        {
            RedoLayout();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key == Key.C)
        {
            CopySelectedShapes();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key == Key.V)
        {
            PasteCopiedShapes();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Control && key == Key.D)
        {
            DuplicateSelectedShapes();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.None && key == Key.F2)
        {
            RenameLayoutRecord_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.None && key == Key.Delete)
        {
            DeleteSelectedLayoutLayers();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.Alt && key == Key.Home)
        {
            ReturnToLayoutHome();
            e.Handled = true;
        }
        else if (modifiers == ModifierKeys.None && key == Key.Escape)
        {
            // Escape first asks to leave an active map frame. Only when no frame is active does it
            // clear the selection.
            if (_mapFrameActive)
                MapFrameActivationRequested?.Invoke(this, EventArgs.Empty);
            else
                SelectElement(null);
            e.Handled = true;
        }
    }
    /// <summary>
    /// Captures only live shape elements as JSON, so later edits to the originals do not change the
    /// clipboard. An empty selection leaves the earlier clipboard content in place.
    /// </summary>
    private void CopySelectedShapes()
    {
        var selection = GetSelectedV2Elements()
            .Where(item => item.Shape != null && !item.Deleted)
            .ToArray();
        if (selection.Length == 0)
            return;
        _shapeClipboardJson = JsonSerializer.Serialize(selection);
    }

    private void PasteCopiedShapes()
    {
        if (string.IsNullOrWhiteSpace(_shapeClipboardJson))
            return;
        // Deserializing on each paste yields fresh objects, so one copy can be pasted many times.
        // The stored positions never change, so every paste lands 3 mm from the copied originals.
        var copies = JsonSerializer.Deserialize<LayoutElementV2[]>(_shapeClipboardJson);
        if (copies == null || copies.Length == 0)
            return;
        InsertShapeCopies(copies, 3);
    }

    private void DuplicateSelectedShapes()
    {
        // Clones the live selected shapes and places them with the same 3 mm offset that paste
        // uses.
        var copies = GetSelectedV2Elements()
            .Where(item => item.Shape != null && !item.Deleted)
            .Select(CloneLayoutElement)
            .ToArray();
        if (copies.Length == 0)
            return;
        InsertShapeCopies(copies, 3);
    }

    /// <summary>
    /// Adds copies with new ids, unique names and positions shifted by offsetMm but kept on the
    /// page. It then selects exactly the new elements, refreshes the panels and auto-saves.
    /// </summary>
    private void InsertShapeCopies(
        IReadOnlyList<LayoutElementV2> source,
        double offsetMm)
    {
        var createdIds = new List<string>();
        var (pageWidthMm, pageHeightMm, _, _) = LayoutDocumentV2Migration.GetPageMetrics(
            _documentV2.Page.Size,
            _documentV2.Page.Orientation);
        // Names of non-deleted elements, compared by current culture. Each new name is added at
        // once, so copies in one batch cannot collide with each other.
        var usedNames = _documentV2.Elements
            .Where(item => !item.Deleted)
            .Select(item => item.Name)
            .ToHashSet(StringComparer.CurrentCulture);
        foreach (var item in source)
        {
            var copy = CloneLayoutElement(item);
            copy.Id = $"shape-{Guid.NewGuid():N}";
            copy.Name = CreateUniqueCopyName(item.Name, usedNames);
            usedNames.Add(copy.Name);
            // X is held within [0, page width − element width]. Example: page 210 mm, width 50 mm
            // and X 159 gives 162, which is clamped to 160. Math.Max(0, …) keeps the upper bound
            // from dropping below 0 when the element is wider than the page, since Math.Clamp
            // throws if max < min; such an element lands at 0.
            copy.BoundsMm.X = Math.Clamp(
                copy.BoundsMm.X + offsetMm,
                0,
                Math.Max(0, pageWidthMm - copy.BoundsMm.Width));
            copy.BoundsMm.Y = Math.Clamp(
                copy.BoundsMm.Y + offsetMm,
                0,
                Math.Max(0, pageHeightMm - copy.BoundsMm.Height));
            _documentV2.Elements.Add(copy);
            createdIds.Add(copy.Id);
        }
        // Validates V2 and then rebuilds V1 from it, so both documents agree before the views read
        // them.
        _documentV2.Validate();
        _document = LayoutDocumentV2Migration.ToV1(_documentV2);
        RefreshCustomElementViews();
        ApplyElementOrder();
        _selectedLayoutLayerKeys.Clear();
        foreach (var id in createdIds)
            _selectedLayoutLayerKeys.Add(id);
        _primarySelectedLayoutLayerKey = createdIds.LastOrDefault();
        // A single element is set as selected only when exactly one copy was made. With several
        // copies, only the key set carries the selection, and the last created copy becomes
        // primary.
        _selectedElement = createdIds.Count == 1 ? GetElement(createdIds[0]) : null;
        RefreshLayersPanel();
        UpdateSelectionAdorner();
        RefreshElementProperties();
        SaveDocument("已自动保存");
    }

    /// <summary>
    /// Deep copy by JSON round-trip, so only the properties System.Text.Json serializes are carried
    /// over. A null result throws instead of returning a missing element.
    /// </summary>
    private static LayoutElementV2 CloneLayoutElement(LayoutElementV2 source)
    {
        var json = JsonSerializer.Serialize(source);
        return JsonSerializer.Deserialize<LayoutElementV2>(json) ??
            throw new InvalidDataException("布局元素副本不可读取。");
    }

    /// <summary>
    /// Appends the copy suffix, and a fixed base is used when the source name is blank. If that
    /// name is taken, it tries " 2", " 3" and so on: with "X suffix" and "X suffix 2" present, it
    /// returns "X suffix 3".
    /// </summary>
    private static string CreateUniqueCopyName(
        string sourceName,
        IReadOnlySet<string> names)
    {
        var baseName = string.IsNullOrWhiteSpace(sourceName)
            ? "图形 副本"
            : sourceName + " 副本";
        if (!names.Contains(baseName))
            return baseName;
        var index = 2;
        while (names.Contains($"{baseName} {index}")) index++;
        return $"{baseName} {index}";
    }

    /// <summary>
    /// Trims the value and replaces every invalid file-name character with '_'. A blank input, or a
    /// blank result, falls back to a fixed default name.
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? "布局" : value.Trim();
        foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
            trimmed = trimmed.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(trimmed) ? "布局" : trimmed;
    }

    internal void UseStorageRootForSmoke(string root, string? sourcePath = null, bool createInitialRecord = true)
    {
        // Flushes the pending save first, so the current store receives its outstanding changes
        // before the store and record fields are replaced.
        FlushPendingSave();
        _dataSourcePath = sourcePath ?? System.IO.Path.Combine(root, "规划示例.gdb");
        Directory.CreateDirectory(_dataSourcePath);
        var referenceFile = System.IO.Path.Combine(_dataSourcePath, "a00000001.gdbtable");
        // The reference file is written only if it is missing, so repeated runs keep the existing
        // one.
        if (!File.Exists(referenceFile))
            File.WriteAllText(referenceFile, "layout-reference-smoke");
        _recordManager = LayoutRecordManager.ForDataSource(_dataSourcePath, root);
        var records = _recordManager.EnsureCatalogRecords();
        _activeRecord = null;
        // Reuses the record whose SourceReferenceId matches this source (ordinal), or else creates
        // an auto-named record from the default seed. When createInitialRecord is false, no record
        // is bound and the unbound state is told whether any records exist.
        if (createInitialRecord)
        {
            _activeRecord = records.FirstOrDefault(record =>
                string.Equals(
                    record.SourceReferenceId,
                    _recordManager.SourceIdentity,
                    StringComparison.Ordinal));
            _activeRecord ??= _recordManager.CreateAutoNamedRecord(
                CreateDefaultLayoutSeed());
        }
        if (_activeRecord == null)
        {
            ResetToUnboundLayoutState(records.Count > 0);
            RefreshLayoutRecords();
            UpdateSourceStatus();
            return;
        }
        _store = _recordManager.OpenStore(_activeRecord);
        _document = _store.Load();
        // A stored V2 document wins, and migration from V1 is only the fallback.
        _documentV2 = _store.GetActiveV2() ??
            LayoutDocumentV2Migration.FromV1(_document);
        var snapshot = _store.LoadSnapshot();
        LayoutMapImage.Source = snapshot;
        // HasMapSnapshot follows whether a snapshot actually loaded, not what the stored document
        // claims.
        _document.HasMapSnapshot = snapshot != null;
        _session.BindExisting(_activeRecord.LayoutId, snapshot != null);
        _selectedElement = null;
        _selectedLayoutLayerKeys.Clear();
        ApplyDocument();
        ResetLayoutHistory();
        RefreshLayoutRecords();
        // Runs last, so a blocked store leaves the editor disabled after every other refresh has
        // run.
        ApplyRecoveryState();
    }

    /// <summary>
    /// When blocked, it disables the editor root and editing, stops the save timer so no queued
    /// auto-save fires, and shows the fixed unreadable status. When not blocked, it only enables
    /// the root.
    /// </summary>
    private void ApplyRecoveryState()
    {
        var blocked = _store.IsV2RecoveryBlocked;
        LayoutEditorRoot.IsEnabled = !blocked;
        if (!blocked) return;
        SetLayoutEditingEnabled(false);
        _saveTimer.Stop();
        LayoutStatusText.Text = "布局不可读取";
    }

    /// <summary>
    /// True only when all three visible effects of the blocked state are present together.
    /// </summary>
    internal bool RecoveryBlockedForSmoke =>
        _store.IsV2RecoveryBlocked && !LayoutEditorRoot.IsEnabled && LayoutStatusText.Text == "布局不可读取";

    /// <summary>
    /// The checks are joined with &amp;&amp;, so the first failure skips the remaining ones.
    /// </summary>
    internal static bool RunStoreSmoke(string root)
    {
        return LayoutDocumentStore.RunSmoke(root) &&
               LayoutRecordManagerSmoke.Run(root) &&
               RunNewLayoutLifecycleSmoke(root) &&
               RunLegendWhitelistSyncSmoke(root) &&
               RunLockedSceneContentRefreshSmoke(root) &&
               RunShapeLayerSmoke(root);
    }

    /// <summary>
    /// Checks three things about a map frame with lock and extent lock set. A ViewportAndContent
    /// sync that would move it is rejected. A ContentOnly sync replaces the layers and snapshot but
    /// keeps viewport MinX 10 and the scale. Clearing content keeps the locks and viewport once
    /// reloaded.
    /// </summary>
    private static bool RunLockedSceneContentRefreshSmoke(string root)
    {
        var path = System.IO.Path.Combine(root, "locked-scene-content-refresh");
        var source = System.IO.Path.Combine(path, "source.gdb");
        var page = new LayoutPageControl();
        page.UseStorageRootForSmoke(path, source);
        if (!page.SyncFromPreview(
            SolidBitmap(32),
            Array.Empty<LayoutLegendItemV1>(),
            "锁定场景刷新",
            50000,
            new[] { new LayoutMapLayerSourceV1(source, "layer-a", "初始图层", "FileGdb") },
            Viewport(10),
            LayoutSceneSyncMode.ViewportAndContent)) return false;
        var element = page.FindV2Element("map");
        // Sets the locks, rebuilds V1, saves and flushes, so the locked state is on disk before
        // either sync runs.
        element.Locked = true;
        element.Map!.ExtentLocked = true;
        page._document = LayoutDocumentV2Migration.ToV1(page._documentV2);
        page.SaveDocument("已自动保存");
        page.FlushPendingSave();

        // Expected to fail, because the viewport at MinX 1000 would move the locked extent.
        var extentBlocked = !page.SyncFromPreview(
            SolidBitmap(96),
            Array.Empty<LayoutLegendItemV1>(),
            "不得改范围",
            90000,
            new[] { new LayoutMapLayerSourceV1(source, "layer-b", "调整后图层", "FileGdb") },
            Viewport(1000),
            LayoutSceneSyncMode.ViewportAndContent);
        var contentRefreshed = page.SyncFromPreview(
            SolidBitmap(160),
            Array.Empty<LayoutLegendItemV1>(),
            "允许改内容",
            90000,
            new[] { new LayoutMapLayerSourceV1(source, "layer-b", "调整后图层", "FileGdb") },
            Viewport(1000),
            LayoutSceneSyncMode.ContentOnly);
        page.FlushPendingSave();
        var reloaded = page._store.GetActiveV2()!;
        var reloadedMap = reloaded.Elements.Single(element => element.Id == "map");
        // Reads back the flushed store and requires the new layer, a snapshot, both locks still
        // set, MinX still 10 and the same manual scale.
        var contentUpdated = contentRefreshed && reloaded.HasMapSnapshot &&
            reloaded.MapReference.Layers.Count == 1 &&
            reloaded.MapReference.Layers[0].StableLayerId == "layer-b" &&
            reloadedMap.Locked &&
            reloadedMap.Map?.ExtentLocked == true &&
            reloadedMap.Map.Viewport.MinX == 10 &&
            reloadedMap.Map.ManualScaleDenominator == element.Map.ManualScaleDenominator;

        page.ClearMapScene(LayoutSceneSyncMode.ContentOnly);
        page.FlushPendingSave();
        // A new control over the same folder proves the cleared state was persisted, not just held
        // in memory.
        var clearedPage = new LayoutPageControl();
        clearedPage.UseStorageRootForSmoke(path, source);
        var cleared = clearedPage._store.GetActiveV2()!;
        var clearedMap = cleared.Elements.Single(element => element.Id == "map");
        var contentCleared = !clearedPage.HasMapSnapshot &&
            clearedPage._store.LoadSnapshot() == null &&
            !cleared.HasMapSnapshot && cleared.MapReference.Layers.Count == 0 &&
            string.IsNullOrEmpty(cleared.MapReference.SnapshotGenerationId) &&
            string.IsNullOrEmpty(cleared.MapReference.SnapshotSha256) &&
            clearedMap.Locked && clearedMap.Map?.ExtentLocked == true &&
            clearedMap.Map.Viewport.MinX == 10;
        return extentBlocked && contentUpdated && contentCleared;

        // A 16×16 BGRA bitmap with every colour channel set to value and full alpha (stride 16×4 =
        // 64 bytes), so each call's value gives a distinct snapshot.
        static System.Windows.Media.Imaging.BitmapSource SolidBitmap(byte value)
        {
            var pixels = new byte[16 * 16 * 4];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = value;
                pixels[i + 1] = value;
                pixels[i + 2] = value;
                pixels[i + 3] = 255;
            }
            return System.Windows.Media.Imaging.BitmapSource.Create(
                16, 16, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                null, pixels, 16 * 4);
        }
        // A defined viewport 100 units wide starting at minX, with Y fixed from 20 to 120.
        // Viewport(10) spans X 10–110.
        static LayoutMapViewportV2 Viewport(double minX) => new()
        {
            IsDefined = true,
            SpatialReferenceId = "EPSG:3857",
            MinX = minX,
            MinY = 20,
            MaxX = minX + 100,
            MaxY = 120,
            MapUnitsPerMeter = 1,
            ScaleDenominator = 50000
        };
    }
}
