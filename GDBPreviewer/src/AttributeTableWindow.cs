/*
 * Holds the window's limits, shared state and construction. The constructor records which layer
 * and data source it shows, attaches to the edit session registered for that layer, reads window
 * size and paging settings, and builds the UI. It then opens an edit journal to recover unsaved
 * edits and reopens the preview panel if settings ask for it. Paging settings are clamped once
 * into readonly fields, and ShouldUsePagedAttributeRead later combines the mode with a feature
 * count to choose between a paged read and a full read. Selection, editing and preview fields
 * declared here are state that the rest of the class reads and updates.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser
{
    internal sealed partial class AttributeTableWindow : Window
    {
        // ------------------------------------------------------------------
        // Limits
        // ------------------------------------------------------------------
        private const int MaxRows = 10_000_000;
        private const double MemoryLoadAbortThreshold = 0.85;
        /// <summary>
        /// Internal column names; the double-underscore prefix makes a clash with a real field name
        /// of the layer unlikely.
        /// </summary>
        private const string VisibleFilterColumnName = "__GDBPreviewerVisible";
        private const string FeatureIdColumnName = "__GDBPreviewerFeatureId";
        private const string RawValueColumnPrefix = "__GDBPreviewerRaw:";
        private const string SortValueColumnPrefix = "__GDBPreviewerSort:";

        // ------------------------------------------------------------------
        // State
        // ------------------------------------------------------------------
        private readonly string _gdbPath;
        /// <summary>
        /// Set from the same test as IsShapefileDataSource, and both are readonly inputs, so the
        /// two always agree.
        /// </summary>
        private readonly bool _isShp;
        private readonly DataSourceKind _dataSourceKind;
        private readonly int _layerIndex;
        private readonly string _layerName;
        private readonly string _displayName;
        private readonly LayerActivationEventArgs _activation;
        private DataRow _focusedPreviewRow;

        private DataGrid _dataGrid;
        private TextBlock _statusText;
        private TextBlock _rowLimitText;
        private TextBox _searchBox;
        private ToggleButton _allRowsToggle;
        private ToggleButton _selectedRowsToggle;
        private DataTable _fullTable;
        private readonly int _attributePageSize;
        private readonly int _attributePagedThreshold;
        private readonly string _attributePagingMode;
        private string _activeFieldName;
        private string _columnSelectionAnchorFieldName;
        private ContextMenu _columnContextMenu;
        private bool _showSelectedOnly;
        /// <summary>
        /// While true, selection changes made by the code itself are not fed back into another sync
        /// round.
        /// </summary>
        private bool _isSyncingSelection;           // re-entrancy guard for selection sync
        private int _displayedRowCount;             // rows currently in the grid
        private bool _isPagedMode;                  // true when the data comes from a page reader
        private int _attributePageIndex;              // 0-based current page
        private long _totalFeatureCount;
        private bool _hasNextAttributePage;
        private Button _prevPageBtn;
        private Button _nextPageBtn;
        private TextBox _pageJumpBox;
        private Button _pageJumpBtn;
        private TextBlock _pageInfoText;

        // Search field selector
        private List<(string Name, string Alias)> _layerFields;
        private CheckBox _chkName;
        private CheckBox _chkAlias;

        // Graphic preview
        private ToggleButton _graphicPreviewBtn;
        private GdbSpatialPreviewControl _spatialPreview;

        private readonly Brush _selectedRowBrush = Theme.Selection;
        private readonly Brush _focusedRowBrush = new SolidColorBrush(Color.FromRgb(255, 244, 194));
        private readonly HashSet<DataRow> _focusedPreviewRows = new HashSet<DataRow>();
        private readonly HashSet<DataRow> _selectedRows = new HashSet<DataRow>();
        /// <summary>
        /// Field-name sets and the metadata map compare names ignoring case, so "NAME" and "Name"
        /// count as one field.
        /// </summary>
        private readonly HashSet<string> _visibleFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _selectedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _numericFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FieldMetadata> _fieldMetadata =
            new Dictionary<string, FieldMetadata>(StringComparer.OrdinalIgnoreCase);
        private string _currentSortDescription = string.Empty;
        private string _currentSortExpression = string.Empty;
        private readonly HashSet<AttributeStatisticsWindow> _statisticsWindows =
            new HashSet<AttributeStatisticsWindow>();
        private readonly AttributePageRequestCoordinator _attributePageRequests = new AttributePageRequestCoordinator();

        private DispatcherTimer _statusRestoreTimer;
        private string _baseStatusText = string.Empty;
        private Brush _baseStatusForeground = Theme.TextSecondary;

        // Spatial preview panel (right side of DataGrid)
        private Border _previewPanel;
        private GridSplitter _previewSplitter;
        private ColumnDefinition _previewColumn;
        private double _previewColumnWidth = 360;

        // ------------------------------------------------------------------
        // Editing state
        // ------------------------------------------------------------------
        // Guards re-entrancy while re-applying the display filter after a commit so the
        // DataGrid's CellEditEnding handlers don't loop.
        private bool _suppressCellCommit;

        /// <summary>
        /// Taken from AttributeEditSessionRegistry by path, layer index and layer name rather than
        /// created here, so windows that pass the same three values get the session the registry
        /// hands back for that key.
        /// </summary>
        private readonly AttributeEditSession _editSession;
        private readonly Dictionary<AttributeCellKey, AttributeCellEdit> _observedEditSnapshot = new();
        private bool _sharedSessionProjectionQueued;
        private AttributeEditSessionChangeKind _pendingSharedSessionChangeKind;
        private IReadOnlyList<AttributeCellEdit> _pendingCommittedSharedEdits = Array.Empty<AttributeCellEdit>();
        private bool _isCommittingEdits;
        private Button _saveEditBtn;
        private Button _undoEditBtn;
        private Button _exportBtn;
        private EditJournal _editJournal;
        private const string EXPORT_LABEL = "导出";
        private const string EXPORT_TOOLTIP = "导出所选/全部行为 CSV、Shapefile 或新 GDB";
        private IReadOnlyList<AttributeCellEdit> _recoveredSessionEdits = Array.Empty<AttributeCellEdit>();

        private bool IsShapefileDataSource => _dataSourceKind == DataSourceKind.Shapefile;

        private bool IsPersonalGdbMdbDataSource => _dataSourceKind == DataSourceKind.PersonalGdbMdb;

        /// <summary>
        /// Always true, so any branch that tests it for false never runs.
        /// </summary>
        private bool UsesFeatureStreamReader => true;

        /// <summary>
        /// Personal geodatabase (.mdb) sources are read-only here; for them no edit journal is
        /// created either.
        /// </summary>
        private bool CanEditAttributes => !IsPersonalGdbMdbDataSource;

        public event EventHandler<FeaturePickedEventArgs> FeatureLocateRequested;
        public event EventHandler<FeatureSelectionPreviewEventArgs> FeatureSelectionPreviewRequested;

        public AttributeTableWindow(string gdbPath, int layerIndex, string layerName,
            DataSourceKind dataSourceKind = DataSourceKind.Shapefile,
            LayerActivationEventArgs activation = null,
            string displayName = null)
        {
            _gdbPath = gdbPath;
            _dataSourceKind = dataSourceKind;
            _isShp = dataSourceKind == DataSourceKind.Shapefile;
            _layerIndex = layerIndex;
            _layerName  = layerName;
            // A blank or whitespace-only displayName falls back to the layer name; otherwise it is
            // trimmed, e.g. "  Roads  " becomes "Roads" and the title becomes "Roads - 属性表".
            _displayName = string.IsNullOrWhiteSpace(displayName) ? layerName : displayName.Trim();
            _activation = activation;
            _editSession = AttributeEditSessionRegistry.Get(_gdbPath, _layerIndex, _layerName);
            _editSession.Changed += EditSession_Changed;
            Title = _displayName + " - 属性表";

            var cfg = AppSettings.Current;
            // The three paging values are clamped once here and stored in readonly fields, so
            // changes to settings after the window opens do not affect it.
            _attributePageSize = GetConfiguredAttributePageSize(cfg);
            _attributePagedThreshold = GetConfiguredAttributePagedThreshold(cfg);
            _attributePagingMode = GetConfiguredAttributePagingMode(cfg);
            Width  = cfg.AttrWindowWidth;
            Height = cfg.AttrWindowHeight;
            MinWidth  = 400;
            MinHeight = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Theme.Canvas;
            FontFamily = Theme.FontFamily;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            WindowIcon.Apply(this);
            // BuildUi runs before the journal recovery and the preview restore below.
            BuildUi();
            // For read-only sources the journal is null; the null-conditional call then yields
            // null, which is not equal to true, so recovery is skipped.
            _editJournal = CanEditAttributes ? new EditJournal(_gdbPath, _layerName) : null;
            if (_editJournal?.HasPendingJournal() == true)
                _recoveredSessionEdits = _editJournal.TryRecoverSessionEdits();

            // Restore spatial preview panel if configured
            if (AppSettings.Current.AttrPreviewOpen && !IsPreviewPanelOpen)
                ExpandPreviewPanel();
        }

        /// <summary>
        /// Keeps the page size between 500 and 100,000 rows: a setting of 200 becomes 500, 250,000
        /// becomes 100,000, and 2,000 is kept.
        /// </summary>
        private static int GetConfiguredAttributePageSize(AppSettings settings)
            => Math.Max(500, Math.Min(100000, settings.AttributeTablePageSize));

        /// <summary>
        /// Keeps the threshold between 1,000 and MaxRows (10,000,000), e.g. a setting of 0 becomes
        /// 1,000.
        /// </summary>
        private static int GetConfiguredAttributePagedThreshold(AppSettings settings)
            => Math.Max(1000, Math.Min(MaxRows, settings.AttributeTablePagedThreshold));

        private static string GetConfiguredAttributePagingMode(AppSettings settings)
        {
            // A null setting becomes an empty string; the value is then trimmed and lower-cased,
            // so " Always " matches "always".
            var mode = (settings.AttributeTablePagingMode ?? string.Empty).Trim().ToLowerInvariant();
            // Any value other than "always" or "off", including an empty one, falls back to
            // "auto".
            return mode is "always" or "off" ? mode : "auto";
        }

        /// <summary>
        /// "always" and "off" ignore the count. Under "auto" the read is paged only when the count
        /// strictly exceeds the threshold: with a threshold of 50,000, a layer of 50,000 features
        /// loads in full and one of 50,001 is paged.
        /// </summary>
        private bool ShouldUsePagedAttributeRead(long featureCount)
        {
            if (_attributePagingMode == "always")
                return true;
            if (_attributePagingMode == "off")
                return false;
            return featureCount > _attributePagedThreshold;
        }
    }
}
