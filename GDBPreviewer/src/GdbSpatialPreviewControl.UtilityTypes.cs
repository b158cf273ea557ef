/*
 * Provides small helpers for the preview control: a pixel rectangle, growable scratch arrays sized
 * by vertex count, a grid filter that keeps at most one annotation label per viewport cell up to a
 * budget, a projection stub whose success flips after its first call, and records carrying
 * self-test outcomes. The label filter is fed by repeated TryAdd calls and read through ToList.
 * The scratch object is sized once at construction and grown with EnsureDouble before larger
 * inputs. These types share no state with one another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using GDBPreviewer;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {

        /// <summary>
        /// Holds per-vertex arrays that are reused across calls instead of being allocated each
        /// time; callers must call EnsureDouble before writing more vertices than the current
        /// length.
        /// </summary>
        private sealed class DpScratch
        {
            public bool[] Keep;

            public int[] Stack;

            public double[] ScreenX;

            public double[] ScreenY;

            public DpScratch(int maxVerts)
            {
                // Floors the size at four, so a zero or negative maxVerts still gives non-empty
                // arrays.
                var n = Math.Max(4, maxVerts);
                Keep = new bool[n];
                // Stack is twice the slot count plus the InteractionPreviewMinIntervalMs constant,
                // and EnsureDouble uses the same formula so both sizing paths agree.
                Stack = new int[2 * n + InteractionPreviewMinIntervalMs];
                ScreenX = new double[n];
                ScreenY = new double[n];
            }

            /// <summary>
            /// Only grows, never shrinks, and Array.Resize keeps the existing contents of each
            /// array.
            /// </summary>
            public void EnsureDouble(int count)
            {
                // ScreenX and ScreenY are always resized together, and Keep starts at the same
                // size, so a long enough ScreenX means nothing needs to grow.
                if (ScreenX.Length >= count)
                    return;
                Array.Resize(ref ScreenX, count);
                Array.Resize(ref ScreenY, count);
                if (Keep.Length < count)
                    Array.Resize(ref Keep, count);
                if (Stack.Length < 2 * count + InteractionPreviewMinIntervalMs)
                    Array.Resize(ref Stack, 2 * count + InteractionPreviewMinIntervalMs);
            }

        }

        internal readonly record struct MultiLayerPickRoutingSmokeResult(
            bool Passed,
            bool SecondLayerPicked,
            bool TopmostLayerQueriedFirst,
            bool OidCollisionIsolated,
            bool SelectionIdentityPreserved,
            int PickedLayerId,
            string SnapshotLayerName);

        internal readonly record struct RealMultiLayerSourcePickSmokeResult(
            bool Passed,
            bool TargetLayerHit,
            bool FirstLayerRejected,
            bool NativeHit,
            long ExpectedOid,
            long? TargetOid,
            long? FirstLayerOid,
            double MapX,
            double MapY,
            string ErrorMessage)
        {
            /// <summary>
            /// Builds a result with every flag false, ExpectedOid set to -1, both observed oids
            /// null and map coordinates at zero. Only the message is carried through.
            /// </summary>
            public static RealMultiLayerSourcePickSmokeResult Failed(string message)
                => new(false, false, false, false, -1, null, null, 0, 0, message);
        }

        /// <summary>
        /// Spreads labels over the viewport by giving each grid cell at most one label; the grid
        /// holds about as many cells as the budget allows.
        /// </summary>
        private sealed class AnnotationCacheCandidateSelector
        {
            private readonly Bounds _viewport;
            private readonly int _budget;
            private readonly int _cols;
            private readonly int _rows;
            private readonly bool[] _occupied;
            private readonly AnnotationDisplayCacheInputLabel[] _labels;
            private int _count;

            public AnnotationCacheCandidateSelector(Bounds viewport, int budget)
            {
                _viewport = viewport;
                // Clamps the budget to between 1 and MaxAnnotationOverlayLabels, so a zero or
                // negative budget still keeps one label.
                _budget = Math.Max(1, Math.Min(MaxAnnotationOverlayLabels, budget));
                var width = Math.Max(viewport.MaxX - viewport.MinX, 1e-9);
                var height = Math.Max(viewport.MaxY - viewport.MinY, 1e-9);
                // Clamps the aspect ratio to between 0.1 and 10. A degenerate viewport has its
                // width and height floored at 1e-9 first, which avoids dividing by zero.
                var aspect = Math.Max(0.1, Math.Min(10.0, width / height));
                // Example: budget 100 with a 200 by 100 viewport gives aspect 2 and
                // ceil(sqrt(200)) = 15 columns. Rows are then ceil(100 / 15) = 7, for 105 cells.
                _cols = Math.Max(1, Math.Min(_budget, (int)Math.Ceiling(Math.Sqrt(_budget * aspect))));
                _rows = Math.Max(1, (int)Math.Ceiling(_budget / (double)_cols));
                // Throws OverflowException instead of wrapping if the cell count overflows an int.
                var cellCount = checked(_cols * _rows);
                _occupied = new bool[cellCount];
                _labels = new AnnotationDisplayCacheInputLabel[cellCount];
            }

            public void TryAdd(AnnotationDisplayCacheInputLabel label)
            {
                // Points on the viewport edge are accepted. Once the budget is reached, later
                // labels are dropped even if their cells are still empty, as with the 5 spare
                // cells in the 105-cell example.
                if (_count >= _budget ||
                    label.X < _viewport.MinX ||
                    label.X > _viewport.MaxX ||
                    label.Y < _viewport.MinY ||
                    label.Y > _viewport.MaxY)
                {
                    return;
                }

                // Example: with viewport X from 0 to 200 and 15 columns, X = 200 normalizes to 1.0
                // and floors to 15. ClampCell then pulls it back to the last column, 14.
                var col = ClampCell((label.X - _viewport.MinX) /
                                    Math.Max(_viewport.MaxX - _viewport.MinX, 1e-9), _cols);
                var row = ClampCell((label.Y - _viewport.MinY) /
                                    Math.Max(_viewport.MaxY - _viewport.MinY, 1e-9), _rows);
                var index = row * _cols + col;
                // The first label to reach a cell keeps it, so the result depends on the order of
                // TryAdd calls.
                if (_occupied[index])
                    return;

                _occupied[index] = true;
                _labels[index] = label;
                _count++;
            }

            /// <summary>
            /// Returns labels in row-major cell order, not in the order they were added.
            /// </summary>
            public IReadOnlyList<AnnotationDisplayCacheInputLabel> ToList()
            {
                var selected = new List<AnnotationDisplayCacheInputLabel>(_count);
                for (var i = 0; i < _labels.Length; i++)
                {
                    if (_occupied[i])
                        selected.Add(_labels[i]);
                }

                return selected;
            }

            private static int ClampCell(double normalized, int count)
            {
                // A non-finite ratio is sent to cell 0 instead of raising an error.
                if (!double.IsFinite(normalized))
                    return 0;

                var cell = (int)Math.Floor(normalized * count);
                return Math.Max(0, Math.Min(count - 1, cell));
            }
        }

        /// <summary>
        /// Shifts both coordinates by +100 when projecting and by -100 when unprojecting.
        /// Projection succeeds on the first call only.
        /// </summary>
        private sealed class FailOnSecondProjection : ISpatialProjection
        {
            private int _calls;
            public string SourceName => "smoke-source";
            public string TargetName => "smoke-target";
            public string StatusText => string.Empty;
            public bool CanProject => true;
            public bool IsIdentity => false;

            public bool TryProject(double x, double y, out double projectedX, out double projectedY)
            {
                projectedX = x + 100.0;
                projectedY = y + 100.0;
                // The counter is incremented before the comparison, so the first call returns true
                // and every later call returns false. The shifted output is still written either
                // way.
                return ++_calls < 2;
            }

            /// <summary>
            /// Always succeeds, with no call limit.
            /// </summary>
            public bool TryUnproject(double x, double y, out double sourceX, out double sourceY)
            {
                sourceX = x - 100.0;
                sourceY = y - 100.0;
                return true;
            }
        }

        internal readonly record struct AdvancedSymbologyHostSmokeResult(
            bool Passed, bool IndexBuilt, long DrawnFeatures, int DistinctColors,
            bool Deterministic, string BaselineHash, string AdvancedHash);

        internal readonly record struct AnchoredZoomContractSmokeResult(
            bool Passed,
            int CursorCount,
            double MaxAnchorPixelError,
            double InteriorClampShift,
            bool DetachedViewClampedToBoundary);
    }
}
