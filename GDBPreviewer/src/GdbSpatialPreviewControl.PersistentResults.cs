/*
 * Declares two immutable result records nested in the partial preview control, each holding what
 * one stored-annotation cache self-check measured. They carry only data, with no behaviour. As
 * readonly record structs they compare by value across every field, including the three nested
 * cache snapshots.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Core;
using GDBPreviewer.Infrastructure.Native;
using GDBPreviewer.Modules.PersonalGdb.Reader;
using Microsoft.Win32;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        /// <summary>
        /// Describes a run that draws the overlay twice. The first and second elapsed times sit
        /// beside separate first and hot targets. Cache snapshots are taken before the run and
        /// after each draw, and the overlay child counts of both draws can be compared.
        /// </summary>
        internal readonly record struct AnnotationPersistentOverlaySmokeResult(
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
            int SelectedOidCount);

        /// <summary>
        /// Extends the overlay record's fields with a load-activation timing and a flag for whether
        /// activation skipped a full read. It also adds counts of data annotations and of hit data
        /// annotations, and it uses overlay first and hot timings in place of the plain elapsed
        /// pair.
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
    }
}
