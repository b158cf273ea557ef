/*
 * Nests two immutable diagnostic records in the partial preview control. One is a snapshot of
 * counters at a single moment. The other is a smoke result that embeds three such snapshots,
 * Before, AfterFirst and AfterSecond, alongside overlay child counts for the first and second
 * pass.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;
using GDBPreviewer.Modules.FileGdb;
using Microsoft.Win32;
using Colour = System.Windows.Media.Color;
using WinFormsApp = System.Windows.Forms.Application;
using SizeF = System.Windows.Size;
namespace GdbSchemaParser
{
public partial class GdbSpatialPreviewControl : UserControl
{
        /// <summary>
        /// The counters are plain values copied into the struct, so a snapshot never changes after
        /// it is created. Subtracting one snapshot's Hits or Misses from a later one gives the
        /// activity between them. Hit, miss, store and bypass totals are long, while entry and
        /// annotation counts are int.
        /// </summary>
        internal readonly record struct AnnotationDisplayCacheDebugSnapshot(
            int EntryCount,
            long Hits,
            long Misses,
            long Stores,
            long Bypasses,
            int HitDataAnnotationCount,
            int DataAnnotationCount);

        /// <summary>
        /// Equality compares every field, including the three nested snapshots by value, so results
        /// with identical counters are equal. HitDataStable and DataStable are stored flags, not
        /// computed from the snapshots, so they must be set consistently by the caller.
        /// </summary>
        internal readonly partial record struct AnnotationDisplayCacheDebugSmokeResult(
            bool Passed,
            AnnotationDisplayCacheDebugSnapshot Before,
            AnnotationDisplayCacheDebugSnapshot AfterFirst,
            AnnotationDisplayCacheDebugSnapshot AfterSecond,
            int FirstOverlayChildren,
            int SecondOverlayChildren,
            bool HitDataStable,
            bool DataStable,
            int SelectedOidCount);
    }
}
