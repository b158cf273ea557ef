/*
 * Declares three immutable result records, nested in the preview control's partial class, that
 * each hold the outcome of one self-check run: a pass flag, the sample path and scale used,
 * elapsed times, three cache debug snapshots taken at successive stages, overlay child counts and
 * a selected object count. The records carry no logic. Callers set every positional field when
 * they build one and read the fields back afterwards, and as readonly record structs they compare
 * by value across all fields.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using GDBPreviewer.Abstractions;
using GdbPreviewer.Application;
using GdbPreviewer.Infrastructure.Native;
using GdbSchemaParser.Kernel;
using GdbSchemaParser.Modules;
using GdbPreviewer.Modules.FileGdb;
using GdbPreviewer.Modules.PersonalGdb;
using GdbPreviewer.Modules.Shapefile;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Besides the shared fields, this record keeps the viewport as min and max X and Y, and native
    /// render counters with the elapsed time split into cursor, parse and raster parts. It also
    /// keeps degradation and polygon fallback counts, annotation row, label and skipped WKB counts,
    /// and pixel coverage flags with width and height ratios.
    /// </summary>
    internal readonly record struct NativeOrdinaryAnnotationAppUiSmokeResult(
        bool Passed,
        string SamplePath,
        long ScaleDenominator,
        double ViewportMinX,
        double ViewportMinY,
        double ViewportMaxX,
        double ViewportMaxY,
        bool NativeAttempted,
        bool NativeSucceeded,
        long NativeElapsedMilliseconds,
        long NativeDrawnFeatures,
        long NativeVisibleFeatures,
        long NativeCursorMilliseconds,
        long NativeParseMilliseconds,
        long NativeRasterMilliseconds,
        bool NativeDegraded,
        long NativePolygonRenderedAsBox,
        long NativePolygonRenderedAsPoint,
        long NativeSkippedBudgetFeatures,
        int AnnotationRows,
        int AnnotationLabels,
        int SkippedWkb,
        long AnnotationQueryMilliseconds,
        long AnnotationAppendMilliseconds,
        long FirstElapsedMilliseconds,
        long SecondElapsedMilliseconds,
        long FirstTargetMilliseconds,
        long HotTargetMilliseconds,
        AnnotationDisplayCacheDebugSnapshot Before,
        AnnotationDisplayCacheDebugSnapshot AfterFirst,
        AnnotationDisplayCacheDebugSnapshot AfterSecond,
        int FirstOverlayChildren,
        int SecondOverlayChildren,
        int SelectedOidCount,
        bool NativePixelCoverageRequired,
        bool NativePixelCoverageProven,
        double NativePixelCoverageWidthRatio,
        double NativePixelCoverageHeightRatio);

    /// <summary>
    /// This record holds one cache file's path, its existence after the run, its size and its stage
    /// time. It sets two timed runs beside first and hot targets, and adds flags for unchanged data
    /// and for whether the activation had a layer and metadata.
    /// </summary>
    internal readonly record struct AnnotationLayerActivationCacheOverlaySmokeResult(
        bool Passed,
        string SamplePath,
        string LayerName,
        long ScaleDenominator,
        string CachePath,
        bool CacheExistsAfterRun,
        long CacheBytes,
        long CacheStageMilliseconds,
        int LabelCount,
        long FirstElapsedMilliseconds,
        long SecondElapsedMilliseconds,
        long FirstTargetMilliseconds,
        long HotTargetMilliseconds,
        AnnotationDisplayCacheDebugSnapshot Before,
        AnnotationDisplayCacheDebugSnapshot AfterFirst,
        AnnotationDisplayCacheDebugSnapshot AfterSecond,
        int FirstOverlayChildren,
        int SecondOverlayChildren,
        bool DataUnchanged,
        int SelectedOidCount,
        bool ActivationHasLayer,
        bool ActivationHasMetadata);

    /// <summary>
    /// This record keeps two separate cache paths with their existence flags and sizes. Its
    /// snapshots are taken before the run, after the initial pass and after the native pass,
    /// instead of after a first and a second run.
    /// </summary>
    internal readonly record struct AnnotationPersistentOverlaySmokeResult(
        bool Passed,
        string SamplePath,
        string LayerName,
        long ScaleDenominator,
        string LookupCachePath,
        string OverlayCachePath,
        bool LookupCacheExistsAfterWarm,
        bool OverlayCacheExistsAfterWarm,
        long LookupCacheBytes,
        long OverlayCacheBytes,
        int LabelCount,
        long WarmElapsedMilliseconds,
        long LookupStageMilliseconds,
        long OverlayStageMilliseconds,
        long NativeElapsedMilliseconds,
        AnnotationDisplayCacheDebugSnapshot Before,
        AnnotationDisplayCacheDebugSnapshot AfterInitial,
        AnnotationDisplayCacheDebugSnapshot AfterNative,
        int InitialOverlayChildren,
        int NativeOverlayChildren,
        bool DataUnchanged,
        int SelectedOidCount);
}
