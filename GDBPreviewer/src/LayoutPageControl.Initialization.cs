/*
 * Hosts the layout editor surface: the constructor wires canvas drawing handlers and style
 * galleries, opens a per-instance unbound store in the temp folder, and loads the document as V2
 * (migrating from V1 when needed) before regenerating the V1 view from it. The page applies that
 * document, resets undo history and restores any saved map image. The record toolbar and inspector
 * can be moved into external hosts, and undo/redo entries are replayed by deserializing stored
 * JSON, revalidating it and reapplying selection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl : UserControl
    {
        /// <summary>
        /// Lock object for the reference to the active queued save, which the dispatcher and the
        /// smoke probes both read and replace.
        /// </summary>
        private readonly object _layoutSaveQueueGate = new();
        /// <summary>
        /// Status text shown once a finished save leaves no further edit pending; only its initial
        /// value is set here.
        /// </summary>
        private string _pendingSaveStatus = "已自动保存";
        private readonly List<(FrameworkElement Element, double Left, double Top)> _dragElementStarts = new();
        private string _layoutSceneLastCancelReason = string.Empty;
        private string _layoutSceneLastRejectionReason = string.Empty;
        private string _dataSourcePath = string.Empty;
        /// <summary>
        /// Element ids are compared ordinally, so keys differing only in case are distinct
        /// selections.
        /// </summary>
        private readonly HashSet<string> _selectedLayoutLayerKeys = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Border> _customElementViews = new(StringComparer.Ordinal);
        private string _layoutRecordSearchText = string.Empty;
        private readonly List<Point> _shapeDrawPoints = new();
        private readonly List<Thumb> _shapeNodeHandles = new();
        private readonly List<Line> _snapGuides = new();
        private readonly Dictionary<string, LayoutLegendItemV1> _legendSnapshotCatalog = new(StringComparer.Ordinal);
        private readonly LayoutSessionState _session = new();
        /// <summary>
        /// Undo and redo stacks of serialized document states; their counts alone decide whether
        /// the undo and redo buttons are enabled.
        /// </summary>
        private readonly List<LayoutHistoryState> _undoHistory = new();
        private readonly List<LayoutHistoryState> _redoHistory = new();

        public LayoutPageControl()
        {
            InitializeComponent();
            // The final true argument registers for events already marked handled, so shape
            // drawing still sees mouse input that child elements consumed.
            LayoutPageCanvas.AddHandler(
                Mouse.PreviewMouseDownEvent,
                new MouseButtonEventHandler(LayoutPageCanvas_PreviewMouseDownForShapeDrawing),
                true);
            LayoutPageCanvas.AddHandler(
                Mouse.PreviewMouseMoveEvent,
                new MouseEventHandler(LayoutPageCanvas_PreviewMouseMoveForShapeDrawing),
                true);
            LayoutPageCanvas.AddHandler(
                Mouse.PreviewMouseUpEvent,
                new MouseButtonEventHandler(LayoutPageCanvas_PreviewMouseUpForShapeDrawing),
                true);
            // An editable ComboBox has no TextChanged event of its own, so the bubbling
            // TextBoxBase event from its inner text box is caught instead.
            LayoutRecordCombo.AddHandler(
                TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler(LayoutRecordCombo_SearchTextChanged));
            InitializeLayoutStyleGalleries();
            ApplyUnifiedComboBoxStyles();
            LayoutLayersList.ContextMenu = new ContextMenu();
            // Debounce timer for autosave: each tick queues one background write, and while it is
            // enabled the save code treats an edit as still pending.
            _saveTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            _saveTimer.Tick += SaveTimer_Tick;
            Unloaded += LayoutPageControl_Unloaded;
            // Produces temp/GDBPreviewer/layout-unbound/<process id>/<32-hex guid>, so each
            // control instance gets its own unbound store that no other process or instance
            // shares.
            _unboundSessionRoot = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "GDBPreviewer",
                "layout-unbound",
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                Guid.NewGuid().ToString("N"));
            _store = new LayoutDocumentStore(_unboundSessionRoot, null, null);
            _document = _store.Load();
            // Prefers the stored V2 document and falls back to migrating the loaded V1 document.
            _documentV2 = _store.GetActiveV2() ?? LayoutDocumentV2Migration.FromV1(_document);
            // The V1 view is rebuilt from V2 so both representations agree before anything is
            // applied.
            _document = LayoutDocumentV2Migration.ToV1(_documentV2);
            RefreshLegendSnapshotCatalog();
            ApplyDocument();
            // History is reset only after the document is applied, so the loaded state becomes the
            // baseline.
            ResetLayoutHistory();
            var snapshot = _store.LoadSnapshot();
            if (snapshot != null)
            {
                LayoutMapImage.Source = snapshot;
                // Keeps the committed image separately from the displayed source, which a scene
                // refresh may temporarily replace.
                _committedMapSnapshot = snapshot;
            }
            // The flag follows whether a snapshot image actually loaded, not the value stored in
            // the document.
            _document.HasMapSnapshot = snapshot != null;
            UpdateMapEmptyState();
            UpdateLayoutSurfaceState();
            RefreshLayoutRecords();
            ApplyRecoveryState();
        }

        private void InitializeLayoutStyleGalleries()
        {
            // Each combo item shows the option name and carries its id in Tag; the galleries bind
            // to the same catalog lists, so both show identical options.
            foreach (var option in LayoutStyleCatalog.ScaleBars)
            {
                ScaleStyleCombo.Items.Add(new ComboBoxItem { Content = option.Name, Tag = option.Id });
            }

            foreach (var option in LayoutStyleCatalog.NorthArrows)
            {
                NorthStyleCombo.Items.Add(new ComboBoxItem { Content = option.Name, Tag = option.Id });
            }

            ScaleStyleGallery.ItemsSource = LayoutStyleCatalog.ScaleBars;
            NorthStyleGallery.ItemsSource = LayoutStyleCatalog.NorthArrows;
        }

        private void ApplyUnifiedComboBoxStyles()
        {
            var style = UiKit.ComboBoxStyle();
            foreach (var comboBox in EnumerateLogicalDescendants<ComboBox>(LayoutEditorRoot))
            {
                // Clears any locally set container style so it cannot override whatever the shared
                // style supplies.
                comboBox.ClearValue(ItemsControl.ItemContainerStyleProperty);
                comboBox.Style = style;
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk of the logical tree; children that are not
        /// DependencyObjects, such as plain strings, are skipped and not descended into.
        /// </summary>
        private static IEnumerable<T> EnumerateLogicalDescendants<T>(DependencyObject root)
            where T : DependencyObject
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject dependencyObject)
                {
                    if (dependencyObject is T match)
                    {
                        yield return match;
                    }

                    foreach (var descendant in EnumerateLogicalDescendants<T>(dependencyObject))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        internal void AttachRecordToolbar(ContentControl host)
        {
            ArgumentNullException.ThrowIfNull(host);
            // Already hosted here, so nothing moves.
            if (ReferenceEquals(host.Content, LayoutRecordToolbar))
            {
                return;
            }

            // A WPF element can have only one logical parent, so the toolbar is detached from its
            // panel or previous host before becoming the host's content.
            if (LayoutRecordToolbar.Parent is Panel panel)
            {
                panel.Children.Remove(LayoutRecordToolbar);
            }
            else if (LayoutRecordToolbar.Parent is ContentControl previousHost)
            {
                previousHost.Content = null;
            }
            host.Content = LayoutRecordToolbar;
        }

        internal void AttachInspector(ContentControl host)
        {
            ArgumentNullException.ThrowIfNull(host);
            if (ReferenceEquals(host.Content, LayoutInspectorPanel))
            {
                return;
            }

            if (LayoutInspectorPanel.Parent is Panel panel)
            {
                panel.Children.Remove(LayoutInspectorPanel);
            }
            else if (LayoutInspectorPanel.Parent is ContentControl previousHost)
            {
                previousHost.Content = null;
            }

            // The in-page inspector column and splitter are collapsed to zero width so the grid
            // reserves no empty space once the panel lives elsewhere.
            LayoutInspectorSplitterColumn.Width = new GridLength(0);
            LayoutInspectorColumn.MinWidth = 0;
            LayoutInspectorColumn.MaxWidth = 0;
            LayoutInspectorColumn.Width = new GridLength(0);
            InspectorWidthSplitter.Visibility = Visibility.Collapsed;
            host.Content = LayoutInspectorPanel;
        }

        internal bool IsRecordToolbarHostedBy(ContentControl host) =>
            ReferenceEquals(host.Content, LayoutRecordToolbar);

        internal bool IsInspectorHostedBy(ContentControl host) =>
            ReferenceEquals(host.Content, LayoutInspectorPanel);

        private void ApplyLayoutHistoryState(LayoutHistoryState state)
        {
            // Suppresses history recording while the restore rebuilds the scene; the finally block
            // clears it even when deserialization or validation throws, and that exception then
            // propagates.
            _suppressHistory = true;
            try
            {
                _documentV2 = JsonSerializer.Deserialize<LayoutDocumentV2>(state.DocumentJson)
                              ?? throw new InvalidDataException("布局历史状态不可读取。");
                _documentV2.Validate();
                _document = LayoutDocumentV2Migration.ToV1(_documentV2);
                _historyCurrent = state;
                ApplyDocument();
                _selectedLayoutLayerKeys.Clear();
                // Only ids that still resolve to elements are reselected: a stored selection of a
                // and b where b no longer exists becomes {a}, and _selectedElement becomes a.
                foreach (var id in state.SelectedElementIds.Where(id => GetElement(id) != null))
                {
                    _selectedLayoutLayerKeys.Add(id);
                }
                // The primary id is restored as stored, without the existence check applied to the
                // selection.
                _primarySelectedLayoutLayerKey = state.PrimaryElementId;
                _selectedElement = _selectedLayoutLayerKeys.Count == 1
                    ? GetElement(_selectedLayoutLayerKeys.First())
                    : null;
                RefreshLayersPanel();
                UpdateSelectionAdorner();
                RefreshElementProperties();
                // A restored state is also persisted like any other edit.
                SaveDocument("已自动保存");
            }
            finally
            {
                _suppressHistory = false;
                UpdateHistoryButtons();
            }
        }

        private void UpdateHistoryButtons()
        {
            // Each button is null-checked before use.
            if (BtnUndoLayout != null)
            {
                BtnUndoLayout.IsEnabled = _undoHistory.Count > 0;
            }

            if (BtnRedoLayout != null)
            {
                BtnRedoLayout.IsEnabled = _redoHistory.Count > 0;
            }
        }
    }
}
