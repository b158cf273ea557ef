/*
 * Declares three immutable result records nested in the preview control. Each record starts with a
 * Passed flag, then the sample file, layer, scale denominator and cache paths. The prebuild record
 * nests a whole activation record, so one prebuild run also carries that activation's timings and
 * cache snapshots.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using GDBPreviewer.Abstractions;
using Microsoft.Win32;

namespace GdbSchemaParser;

/// <summary>
/// GdbSpatialPreviewControl.xaml 的交互逻辑
/// </summary>
public partial class GdbSpatialPreviewControl : UserControl
{
    /// <summary>
    /// Being a readonly record struct, its equality compares every field, including the three cache
    /// snapshots taken before, after the first pass and after the second pass. The First/Hot and
    /// FirstOverlay/SecondOverlay field pairs set a first pass against a repeated one.
    /// </summary>
    internal readonly record struct AnnotationPersistentActivationSmokeResult(
        bool Passed,
        string SamplePath,
        string LayerName,
        long ScaleDenominator,
        string CacheRoot,
        string CachePath,
        bool CacheExistedBeforeRun,
        bool CacheExistsAfterRun,
        long CacheBytes,
        long CacheStageMilliseconds,
        int LabelCount,
        long LoadActivationMilliseconds,
        long OverlayFirstMilliseconds,
        long OverlayHotMilliseconds,
        long FirstTargetMilliseconds,
        long HotTargetMilliseconds,
        AnnotationDisplayCacheDebugSnapshot Before,
        AnnotationDisplayCacheDebugSnapshot AfterFirst,
        AnnotationDisplayCacheDebugSnapshot AfterSecond,
        int FirstOverlayChildren,
        int SecondOverlayChildren,
        bool ActivationSkippedFullRead,
        int DataAnnotationCount,
        int HitDataAnnotationCount,
        int SelectedOidCount);

    /// <summary>
    /// ActivationResult nests a complete activation record by value, so copying this struct copies
    /// that record with it.
    /// </summary>
    internal readonly record struct AnnotationPrebuildActivationSmokeResult(
        bool Passed,
        string SamplePath,
        string LayerName,
        long ScaleDenominator,
        string CacheRoot,
        string CachePath,
        bool CacheExistedBeforePrebuild,
        bool CacheExistsAfterPrebuild,
        long CacheBytes,
        long PrebuildMilliseconds,
        int PrebuildLabelCount,
        AnnotationPersistentActivationSmokeResult ActivationResult);

    /// <summary>
    /// Keeps WaitMilliseconds next to WaitTargetMilliseconds so both travel in one value. Unlike
    /// the prebuild record, it nests no activation record and holds its own annotation and
    /// selection counts.
    /// </summary>
    internal readonly record struct AutomaticPrebuildSmokeResult(
        bool Passed,
        string SamplePath,
        string LayerName,
        long ScaleDenominator,
        string CacheRoot,
        string CachePath,
        bool CacheExistedBefore,
        bool CacheExistsAfter,
        long CacheBytes,
        int LabelCount,
        bool AutomaticKeyBuilt,
        long WaitMilliseconds,
        long WaitTargetMilliseconds,
        bool InFlightCleared,
        int DataAnnotationCount,
        int HitDataAnnotationCount,
        int SelectedOidCount);
}
