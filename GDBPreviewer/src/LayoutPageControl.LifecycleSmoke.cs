/*
 * Runs headless self-checks on LayoutPageControl by driving its click handlers and internal
 * methods directly, with override delegates answering the name, leave and delete prompts. Each
 * check builds a control on a storage folder under the given root and records the outcome of each
 * stage in a bool. The life-cycle check reuses one folder across two controls, so what the first
 * control persists is exactly what the second must find. Stages run in a fixed order because each
 * relies on the records and session state the previous one left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GdbSchemaParser;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        /// <summary>
        /// Walks one storage folder through the whole layout life cycle. It returns false early
        /// only when no record manager exists or the second layout was not created, because later
        /// stages look records up by id. Otherwise every stage flag is computed and all must be
        /// true.
        /// </summary>
        private static bool RunNewLayoutLifecycleSmoke(string root)
        {
            // Combo and recent-list items can hold entries other than layout records; OfType keeps
            // only LayoutRecordListItem, so counts and lookups ignore the rest.
            static IEnumerable<LayoutRecordListItem> RecordItems(ItemsControl items) => items.Items.OfType<LayoutRecordListItem>();

            string storageRoot = Path.Combine(root, "new-layout-lifecycle");
            string sourcePath = Path.Combine(storageRoot, "source.gdb");
            LayoutPageControl control = new LayoutPageControl();
            control.UseStorageRootForSmoke(storageRoot, sourcePath, false);
            // Without a record manager none of the record checks below can run.
            if (control._recordManager == null)
            {
                return false;
            }

            // Fresh folder: expects the home page with no records, the empty panel instead of the
            // recent list, and a disabled picker showing its placeholder text. The accent brush
            // must resolve to exactly RGB 0,99,209; if the resource is missing or is not a
            // SolidColorBrush, the flag stays false.
            bool homeEmptyOk = false;
            if (control._activeRecord == null
                && control._session.Catalog == LayoutCatalogState.Empty
                && control._session.Open == LayoutOpenState.None
                && control.LayoutEmptyState.Visibility == Visibility.Visible
                && control.LayoutEmptyStateTitle.Text == "布局首页"
                && control.LayoutHomeEmptyPanel.Visibility == Visibility.Visible
                && control.LayoutHomeRecentSection.Visibility == Visibility.Collapsed
                && control._recordManager.ListCurrentSourceRecords().Count == 0
                && !control.LayoutRecordCombo.IsEnabled
                && control.LayoutRecordCombo.SelectedItem == null
                && control.LayoutRecordCombo.Text == "选择布局")
            {
                if (control.FindResource("LayoutHomeAccentBrush") is SolidColorBrush accent)
                {
                    Color color = accent.Color;
                    homeEmptyOk = color.R == 0 && color.G == 99 && color.B == 209;
                }
            }

            // With no records, creating yields the default name "布局 1". The layout is open,
            // pending its first commit and unsaved. Its picker label carries "首次未保存" but not
            // "空布局", and the page starts in Portrait.
            control.CreateLayoutRecord_Click(control, new RoutedEventArgs());
            string firstLayoutId = control._activeRecord?.LayoutId ?? string.Empty;
            bool firstCreatedOk = false;
            if (control._activeRecord?.Name == "布局 1"
                && control._session.HasOpenLayout
                && control._session.IsNewPendingFirstCommit
                && control._session.HasUnsavedChanges
                && control.LayoutEmptyState.Visibility == Visibility.Collapsed
                && control.LayoutMapEmpty.Visibility == Visibility.Visible
                && control._recordManager.ListCurrentSourceRecords().Count == 1
                && RecordItems(control.LayoutRecordCombo).Any(item =>
                    item.Record?.LayoutId == firstLayoutId
                    && item.DisplayLabel.Contains("首次未保存", StringComparison.Ordinal)
                    && !item.DisplayLabel.Contains("空布局", StringComparison.Ordinal))
                && string.Equals(control._documentV2.Page.Orientation, "Portrait", StringComparison.Ordinal))
            {
                // The default scale bar must hide its ratio text, and no separate "scale-text"
                // element may exist.
                LayoutElementV2 scale = control.FindV2Element("scale");
                if (scale != null && scale.ScaleBar?.ShowRatioText == false)
                {
                    firstCreatedOk = control.FindV2Element("scale-text") == null;
                }
            }

            // An autosave followed by a flush writes the active document to the store, so
            // GetActiveV2 is non-null. It must not count as the first commit: the layout stays
            // pending and unsaved.
            control.SaveDocument("已自动保存");
            control.FlushPendingSave();
            bool autoSaveKeepsPendingOk = control._session.IsNewPendingFirstCommit
                && control._session.HasUnsavedChanges
                && control._store.GetActiveV2() != null;

            // Answering No to the leave prompt discards the changes, yet the first layout's record
            // remains. It is now marked Existing, has nothing unsaved, and shows an empty map.
            control._unsavedLeaveDecisionOverrideForSmoke = () => MessageBoxResult.No;
            bool discardFirstOk = control.ResolveUnsavedChangesBeforeExternalTransition()
                && control._recordManager.ListCurrentSourceRecords().Count == 1
                && control._activeRecord?.LayoutId == firstLayoutId
                && control._session.Creation == LayoutCreationState.Existing
                && !control._session.HasUnsavedChanges
                && control.LayoutMapEmpty.Visibility == Visibility.Visible;

            // A second create gets the name "布局 2". The first layout's label must then show
            // neither "未打开" nor "当前", and the new one carries "首次未保存".
            control.CreateLayoutRecord_Click(control, new RoutedEventArgs());
            string secondLayoutId = control._activeRecord?.LayoutId ?? string.Empty;
            bool secondCreatedOk = control._activeRecord?.Name == "布局 2"
                && control._session.HasOpenLayout
                && control._session.IsNewPendingFirstCommit
                && control._recordManager.ListCurrentSourceRecords().Count == 2
                && RecordItems(control.LayoutRecordCombo).Any(item =>
                    item.Record?.LayoutId == firstLayoutId
                    && !item.DisplayLabel.Contains("未打开", StringComparison.Ordinal)
                    && !item.DisplayLabel.Contains("当前", StringComparison.Ordinal))
                && RecordItems(control.LayoutRecordCombo).Any(item =>
                    item.Record?.LayoutId == secondLayoutId
                    && item.DisplayLabel.Contains("首次未保存", StringComparison.Ordinal));
            // Later stages look up the second layout by id, so stop here if it was not created.
            if (!secondCreatedOk)
            {
                return false;
            }

            string requestedInitialName = string.Empty;
            // Replaces the name dialog: it captures the suggested name and answers "工作布局". Saving
            // must offer the current name "布局 2", and the commit makes the record Existing with
            // nothing unsaved. The override is cleared right after so no later step reuses it.
            control._layoutNameRequestOverrideForSmoke = initialName =>
            {
                requestedInitialName = initialName;
                return "工作布局";
            };
            control.SaveLayoutRecord_Click(control, new RoutedEventArgs());
            control._layoutNameRequestOverrideForSmoke = null;
            bool saveNamedOk = requestedInitialName == "布局 2"
                && control._activeRecord?.Name == "工作布局"
                && control._session.Creation == LayoutCreationState.Existing
                && !control._session.HasUnsavedChanges;

            // Drives the filter through its fields rather than a search box, and exactly one
            // record item must match: the renamed second layout. Clearing both fields and
            // reapplying restores the full list before the rename step.
            control._layoutRecordSearchActive = true;
            control._layoutRecordSearchText = "工作布局";
            control.ApplyLayoutRecordSearchFilter();
            bool searchOk = RecordItems(control.LayoutRecordCombo).Count(item => item.Record != null) == 1
                && RecordItems(control.LayoutRecordCombo).Any(item => item.Record?.LayoutId == secondLayoutId);
            control._layoutRecordSearchActive = false;
            control._layoutRecordSearchText = string.Empty;
            control.ApplyLayoutRecordSearchFilter();

            string renameInitialName = string.Empty;
            control._layoutNameRequestOverrideForSmoke = initialName =>
            {
                renameInitialName = initialName;
                return "工作布局重命名";
            };
            // The rename handler reads the record from the sender's Tag, so a detached Button with
            // the record as Tag is enough. The dialog must open with the current name "工作布局".
            Button renameButton = new Button { Tag = control._activeRecord };
            control.LayoutRecordItemRename_Click(renameButton, new RoutedEventArgs(ButtonBase.ClickEvent));
            control._layoutNameRequestOverrideForSmoke = null;
            bool renameOk = renameInitialName == "工作布局" && control._activeRecord?.Name == "工作布局重命名";

            // Changing orientation and autosaving makes the layout unsaved again. The three leave
            // answers are then tried in turn. Cancel returns false and keeps Landscape, and No
            // returns true and rolls back to the committed Portrait. After another change, Yes
            // commits, so the store loads Landscape.
            control._documentV2.Page.Orientation = "Landscape";
            control.SaveDocument("已自动保存");
            control._unsavedLeaveDecisionOverrideForSmoke = () => MessageBoxResult.Cancel;
            bool cancelLeaveOk = !control.ResolveUnsavedChangesBeforeExternalTransition()
                && control._session.HasUnsavedChanges
                && control._documentV2.Page.Orientation == "Landscape";

            control._unsavedLeaveDecisionOverrideForSmoke = () => MessageBoxResult.No;
            bool discardLeaveOk = control.ResolveUnsavedChangesBeforeExternalTransition()
                && !control._session.HasUnsavedChanges
                && control._documentV2.Page.Orientation == "Portrait";

            control._documentV2.Page.Orientation = "Landscape";
            control.SaveDocument("已自动保存");
            control._unsavedLeaveDecisionOverrideForSmoke = () => MessageBoxResult.Yes;
            bool saveLeaveOk = control.ResolveUnsavedChangesBeforeExternalTransition()
                && !control._session.HasUnsavedChanges
                && control._store.Load().Orientation == "Landscape";
            control._unsavedLeaveDecisionOverrideForSmoke = null;

            // A new control on the same folder must start at the home page with both saved layouts
            // in the recent list. The picker must be enabled with nothing selected, and no record
            // label may be marked "未打开" or "当前".
            LayoutPageControl reopened = new LayoutPageControl();
            reopened.UseStorageRootForSmoke(storageRoot, sourcePath, false);
            bool reopenHomeOk = reopened._recordManager != null
                && reopened._activeRecord == null
                && reopened._session.Catalog == LayoutCatalogState.HasRecords
                && reopened._session.Open == LayoutOpenState.None
                && reopened.LayoutEmptyState.Visibility == Visibility.Visible
                && reopened.LayoutEmptyStateTitle.Text == "布局首页"
                && reopened.LayoutHomeEmptyPanel.Visibility == Visibility.Collapsed
                && reopened.LayoutHomeRecentSection.Visibility == Visibility.Visible
                && reopened.LayoutHomeRecentItems.Items.Count == 2
                && reopened.LayoutRecordCombo.IsEnabled
                && reopened.LayoutRecordCombo.SelectedItem == null
                && reopened.LayoutRecordCombo.Text == "选择布局"
                && RecordItems(reopened.LayoutRecordCombo)
                    .Where(item => item.Record != null)
                    .All(item => !item.DisplayLabel.Contains("未打开", StringComparison.Ordinal)
                        && !item.DisplayLabel.Contains("当前", StringComparison.Ordinal));

            bool homeSwitchProgressVisible = false;
            // The handler runs during the switch, so it captures whether the progress indicator
            // was shown while the home page was still visible. Returning true lets the switch
            // proceed, and after the click the indicator must be hidden again.
            reopened.LayoutSceneSwitchRequested += _ =>
            {
                homeSwitchProgressVisible = reopened.LayoutRecordSwitchProgressVisibleForSmoke
                    && reopened.LayoutEmptyState.Visibility == Visibility.Visible;
                return Task.FromResult(true);
            };
            LayoutRecordListItem secondItem = RecordItems(reopened.LayoutHomeRecentItems)
                .First(item => item.Record?.LayoutId == secondLayoutId);
            // The home handler takes the list item itself from Tag, whereas rename and delete take
            // the record.
            Button openButton = new Button { Tag = secondItem };
            reopened.LayoutHomeRecord_Click(openButton, new RoutedEventArgs());
            bool openFromHomeOk = homeSwitchProgressVisible
                && !reopened.LayoutRecordSwitchProgressVisibleForSmoke
                && reopened._activeRecord?.LayoutId == secondLayoutId
                && reopened._session.HasOpenLayout
                && reopened._session.Creation == LayoutCreationState.Existing
                && !reopened._session.HasUnsavedChanges
                && reopened.LayoutEmptyState.Visibility == Visibility.Collapsed
                && reopened.LayoutMapEmpty.Visibility == Visibility.Visible
                && RecordItems(reopened.LayoutRecordCombo).Any(item =>
                    item.Record?.LayoutId == secondLayoutId
                    && !item.DisplayLabel.Contains("当前", StringComparison.Ordinal)
                    && !item.DisplayLabel.Contains("未打开", StringComparison.Ordinal)
                    && !item.DisplayLabel.Contains("空布局", StringComparison.Ordinal));

            // After a change on the reopened layout, its picker label must show "未保存".
            reopened._documentV2.Page.Orientation = "Landscape";
            reopened.SaveDocument("已自动保存");
            bool unsavedLabelOk = reopened._session.HasUnsavedChanges
                && RecordItems(reopened.LayoutRecordCombo).Any(item =>
                    item.Record?.LayoutId == secondLayoutId
                    && item.DisplayLabel.Contains("未保存", StringComparison.Ordinal));

            // ReturnToLayoutHome returns false when the prompt is cancelled, leaving the layout
            // open and selected in the picker.
            reopened._unsavedLeaveDecisionOverrideForSmoke = () => MessageBoxResult.Cancel;
            bool cancelHomeOk = !reopened.ReturnToLayoutHome()
                && reopened._activeRecord?.LayoutId == secondLayoutId
                && reopened.LayoutEmptyState.Visibility == Visibility.Collapsed
                && reopened.LayoutRecordCombo.SelectedItem is LayoutRecordListItem;

            // Answering No discards, returns true and shows the home page again with the recent
            // list and the placeholder text.
            reopened._unsavedLeaveDecisionOverrideForSmoke = () => MessageBoxResult.No;
            bool discardHomeOk = reopened.ReturnToLayoutHome()
                && reopened._activeRecord == null
                && reopened._session.Open == LayoutOpenState.None
                && reopened.LayoutEmptyState.Visibility == Visibility.Visible
                && reopened.LayoutHomeRecentSection.Visibility == Visibility.Visible
                && reopened.LayoutRecordCombo.SelectedItem == null
                && reopened.LayoutRecordCombo.Text == "选择布局";

            LayoutRecordListItem firstItem = RecordItems(reopened.LayoutHomeRecentItems)
                .First(item => item.Record?.LayoutId == firstLayoutId);
            // Deletes the first layout, which is not open, with the delete prompt answered Yes.
            // One record must remain, and the recent list must no longer contain the deleted id.
            reopened._layoutDeleteDecisionOverrideForSmoke = () => MessageBoxResult.Yes;
            Button deleteButton = new Button { Tag = firstItem.Record };
            reopened.LayoutRecordItemDelete_Click(deleteButton, new RoutedEventArgs(ButtonBase.ClickEvent));
            reopened._layoutDeleteDecisionOverrideForSmoke = null;
            bool deleteOk = reopened._recordManager?.ListAllRecords().Count == 1
                && reopened.LayoutHomeRecentItems.Items.Count == 1
                && RecordItems(reopened.LayoutHomeRecentItems).All(item => item.Record?.LayoutId != firstLayoutId);

            // The second item is fetched again from the recent list as it stands after the delete,
            // then opened to confirm the remaining layout still loads.
            secondItem = RecordItems(reopened.LayoutHomeRecentItems)
                .First(item => item.Record?.LayoutId == secondLayoutId);
            Button reopenButton = new Button { Tag = secondItem };
            reopened.LayoutHomeRecord_Click(reopenButton, new RoutedEventArgs());
            bool reopenAfterDeleteOk = reopened._activeRecord?.LayoutId == secondLayoutId
                && reopened.LayoutEmptyState.Visibility == Visibility.Collapsed;

            // Clearing the data source must drop the record manager and the active record, reset
            // both session states, blank the map image and disable the picker.
            reopened._unsavedLeaveDecisionOverrideForSmoke = null;
            reopened.SetDataSource(null);
            bool clearSourceOk = reopened._recordManager == null
                && reopened._activeRecord == null
                && reopened._session.Catalog == LayoutCatalogState.Empty
                && reopened._session.Open == LayoutOpenState.None
                && reopened.LayoutMapImage.Source == null
                && !reopened.LayoutRecordCombo.IsEnabled;

            // Uses & so every flag is combined, and a single false fails the whole check.
            return homeEmptyOk & firstCreatedOk & autoSaveKeepsPendingOk & discardFirstOk & secondCreatedOk
                & saveNamedOk & searchOk & renameOk & cancelLeaveOk & discardLeaveOk & saveLeaveOk
                & reopenHomeOk & openFromHomeOk & unsavedLabelOk & cancelHomeOk & discardHomeOk
                & deleteOk & reopenAfterDeleteOk & clearSourceOk;
        }

        /// <summary>
        /// Migration checks live entirely in the store; this only forwards the root folder.
        /// </summary>
        internal static bool RunMigrationSmoke(string root)
        {
            return LayoutDocumentStore.RunMigrationSmoke(root);
        }

        /// <summary>
        /// Confirms that a layout in recovery state blocks export, preview use, the save timer and
        /// snapshot writes.
        /// </summary>
        internal static bool RunRecoveryUiSmoke(string root)
        {
            Directory.CreateDirectory(root);
            // 16 × 16 pixels × 4 bytes of Bgra32 gives 1024 bytes, with a stride of 16 × 4 = 64
            // bytes per row.
            byte[] pixels = Enumerable.Repeat((byte)127, 1024).ToArray();
            BitmapSource snapshot = BitmapSource.Create(16, 16, 96d, 96d, PixelFormats.Bgra32, null, pixels, 64);
            // A separate store writes the snapshot first and its SHA-256 is kept. The final
            // comparison can then tell whether anything rewrote the file.
            LayoutDocumentStore snapshotStore = new LayoutDocumentStore(root, null, null);
            snapshotStore.SaveSnapshot(snapshot);
            byte[] snapshotHash = SHA256.HashData(File.ReadAllBytes(snapshotStore.SnapshotPath));
            // Overwrites the active layout file with a document declaring SchemaVersion 3 and no
            // elements. The assertions expect the control loaded from it to end up blocked for
            // recovery.
            File.WriteAllText(Path.Combine(root, "active-layout.v2.json"), "{\"SchemaVersion\":3,\"Elements\":[]}");

            // The control is wired by hand in order: store, V1 document, then the V2 document.
            // When the store has no active V2, the V1 document is migrated instead. Only after
            // that are the document and then the recovery state applied.
            LayoutPageControl control = new LayoutPageControl { _store = new LayoutDocumentStore(root, null, null) };
            control._document = control._store.Load();
            control._documentV2 = control._store.GetActiveV2() ?? LayoutDocumentV2Migration.FromV1(control._document);
            control.ApplyDocument();
            control.ApplyRecoveryState();
            // A preview sync attempted while blocked; the snapshot hash check below shows whether
            // it rewrote the snapshot file.
            control.SyncFromPreview(snapshot, Array.Empty<LayoutLegendItemV1>(), "禁止同步", 1000L, null, null, LayoutSceneSyncMode.ViewportAndContent, default(int?), null);

            // All five conditions must hold: the blocked flag is set, export is disabled, the
            // preview source is refused, the save timer is stopped and the snapshot bytes are
            // unchanged.
            return control.RecoveryBlockedForSmoke
                && !control.BtnExportPng.IsEnabled
                && !control.CanUsePreviewSource(null)
                && !control._saveTimer.IsEnabled
                && snapshotHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(snapshotStore.SnapshotPath)));
        }
    }
}
