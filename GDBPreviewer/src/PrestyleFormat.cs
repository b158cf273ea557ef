/*
 * Holds the constants of the .prestyle style file format and the enums shared by symbology,
 * classification, layout state and preview caching. None of these types has logic. Other code uses
 * them to tag renderer kinds, fill styles, comparison operators, load outcomes and layout stages.
 * PreviewCacheKinds is the only bit set meant for combining; each other enum is a single choice.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GdbSchemaParser;

/// <summary>
/// Groups the format identifiers, the file extension, the schema version and the file dialog
/// filter. Because they are const fields, their values are compiled into each place that uses them.
/// </summary>
internal static class PrestyleFormat
{
    internal const string LegacyFormatId = "gdbpreviewer.prestyle";
    internal const string FormatId = "gdbpreviewer.symbology";
    internal const string FileExtension = ".prestyle";
    internal const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Uses the file dialog filter syntax: display text, a vertical bar, then the match pattern.
    /// The pattern must agree with FileExtension.
    /// </summary>
    internal const string FileDialogFilter = "GDB Previewer 样式 (*.prestyle)|*.prestyle";
}

/// <summary>
/// Members are numbered from 0 in declaration order, so Any is the default value. Inserting or
/// reordering members here, or in the enums below, shifts the numbers of the members that follow.
/// </summary>
internal enum PrestyleFieldType
{
    Any,
    Text,
    Number,
    Date,
    Boolean,
    Numeric = Number
}

internal enum PrestyleFingerprintScope
{
    Render,
    Legend,
    Document
}

internal enum ResolvedSymbolLayerKind
{
    ShapeMarker,
    SolidStroke,
    SolidFill
}

internal enum ResolvedFillKind
{
    Solid,
    Hatch,
    LinearGradient,
    RadialGradient
}

internal enum HatchPattern
{
    Horizontal,
    Vertical,
    ForwardDiagonal,
    BackwardDiagonal,
    Cross,
    DiagonalCross
}

internal enum StrokeDashCap
{
    Butt,
    Round
}

internal enum GradientFillType
{
    Linear,
    Radial
}

internal enum SymbolGeometryKind
{
    Point,
    Line,
    Polygon
}

internal enum SymbolMarkerShape
{
    Circle,
    Square,
    Triangle,
    Diamond
}

internal enum SymbolMarkerPlacement
{
    Point,
    InteriorPoint,
    Centroid = InteriorPoint,
    Vertices = Point
}

internal enum DictionaryOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    IsNull,
    IsNotNull,
    In,
    NotIn,
    StartsWith,
    Contains
}

internal enum ChartSymbolType
{
    Pie,
    Bar
}

internal enum NorthArrowFillRole
{
    None,
    Primary,
    Secondary
}

internal enum PrestyleSizeScale
{
    Linear,
    SquareRoot,
    Logarithmic
}

internal enum ClassificationMethod
{
    NaturalBreaks,
    Quantile,
    EqualInterval,
    StandardDeviation,
    Manual
}

internal enum DictionaryMatchMode
{
    All,
    Any
}

internal enum SymbologyColorSchemeFamily
{
    Custom,
    Solid,
    Qualitative,
    Sequential,
    Diverging,
    Continuous,
    Bivariate,
    Chart
}

internal enum SymbologyRendererKind
{
    SingleSymbol,
    UniqueValue,
    GraduatedColor,
    BivariateColor,
    UnclassedColor,
    GraduatedSymbol,
    ProportionalSymbol,
    Chart,
    Dictionary
}

internal enum SymbologyLibraryCompatibilityStatus
{
    Compatible,
    GeometryMismatch,
    MissingField,
    AmbiguousField,
    FieldTypeMismatch,
    RendererMismatch,
    BasisMismatch,
    UnsupportedRenderer
}

internal enum SymbologyAssignmentLoadStatus
{
    Missing,
    Loaded,
    Migrated,
    Recovered,
    RecoveredAndMigrated,
    Corrupt,
    Incompatible,
    LoadedAfterMigration = Migrated,
    RecoveredFromBackupAfterMigration = RecoveredAndMigrated,
    RecoveredFromBackup = Recovered,
    IncompatibleVersion = Incompatible
}

// LayoutSessionState.cs holds the built copies of these layout enums, so they stay out of the build.
#if PRESTYLE_FORMAT_LAYOUT_COPIES
internal enum LayoutCatalogState
{
    NoRecords,
    HasRecords
}

internal enum LayoutCreationState
{
    None,
    NewPendingFirstCommit,
    Existing
}
#endif

internal enum LayoutSourceStatus
{
    Resolved,
    Changed,
    Missing,
    AccessDenied,
    Unavailable,
    Mismatch,
    // Not yet determined; nothing sets it.
    Unverified,
    Bound = Resolved,
    Available = Resolved,
    Unknown = Unverified
}

// LayoutSessionState.cs holds the built copies of these layout enums, so they stay out of the build.
#if PRESTYLE_FORMAT_LAYOUT_COPIES
internal enum LayoutOpenState
{
    None,
    Opening,
    Open
}

internal enum LayoutTransitionState
{
    Idle,
    Switching
}

internal enum LayoutPersistenceState
{
    Clean,
    Dirty,
    Saving,
    SaveFailed
}
#endif

internal enum LayoutSceneRefreshState
{
    Idle,
    Rendering,
    Provisional,
    Committed,
    Failed,
    Pending = Rendering
}

internal enum LayoutSceneSyncMode
{
    ViewportAndContent,
    ContentOnly
}

// LayoutSessionState.cs holds the built copies of these layout enums, so they stay out of the build.
#if PRESTYLE_FORMAT_LAYOUT_COPIES
internal enum LayoutSceneState
{
    Empty,
    Ready,
    Rendering,
    Unavailable
}
#endif

internal enum PrestyleLibraryEntryStatus
{
    Ready,
    Corrupt,
    Incompatible,
    Unreadable
}

/// <summary>
/// Each member is a separate bit, so kinds combine with bitwise OR. For example, Native | Legend
/// gives 5, and All is 1 | 2 | 4 = 7.
/// </summary>
[Flags]
internal enum PreviewCacheKinds
{
    /// <summary>
    /// Because None is zero, HasFlag(None) is true for every value. Test for no kinds by comparing
    /// for equality with None.
    /// </summary>
    None = 0,
    Native = 1 << 0,
    Annotation = 1 << 1,
    Legend = 1 << 2,
    All = Native | Annotation | Legend
}

internal enum EditStatus
{
    Pending,
    Committed,
    Failed,
    Recovered
}
