/*
 * Left out of the build (README): self-test members of MainWindow moved here unchanged from
 * MainWindow.xaml.cs. They need members that exist nowhere: SpatialCore.LayoutSnapshotPixelHashForSmoke(),
 * .LayoutPersistenceHardeningContractPassedForSmoke, .RunLayoutExportResolutionSmoke(int),
 * .RunSyntheticLayoutExportResolutionSmoke(), .LayoutLiveRefreshDiagnosticForSmoke and
 * NavigationCore.LoadDataSourceForVisibilitySmoke/ToggleLayerVisibilityForSmoke/
 * RunLayoutSceneRestoreContractForSmoke, and SpatialCore.RunLayoutInspectorContractForSmoke, which is left out
 * with LayoutPageControl.InspectorSmoke.cs. Nothing in the program calls them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser
{
    public partial class MainWindow
    {
        /// <summary>
        /// Switches a real layer on, off and on again in layout mode. It expects the first refresh
        /// to start within 100 ms with progress shown and to commit; hiding to commit an empty
        /// snapshot; the second showing to be provisional within 250 ms; and both committed
        /// snapshots to have the same 64-character pixel hash.
        /// </summary>
        internal RealLayoutLiveRefreshSmokeResult RunRealLayoutLiveRefreshSmoke(string sourcePath, string layerName, TimeSpan timeout)
        {
            try
            {
                NavigationCore.LoadDataSourceForVisibilitySmoke(sourcePath);
                SpatialCore.ActivateLayoutPage();
                UpdateSpatialViewChrome();
                UpdateLayout();

                int initialGeneration = SpatialCore.LayoutSceneRefreshTelemetryForSmoke.Generation;
                Stopwatch stopwatch = Stopwatch.StartNew();
                if (!NavigationCore.ToggleLayerVisibilityForSmoke(layerName, true))
                {
                    return new RealLayoutLiveRefreshSmokeResult(false, 0d, null, null, null, string.Empty, string.Empty, false, "layer-not-found");
                }

                // A refresh counts as started once the telemetry generation passes the value read
                // before the toggle.
                if (!PumpLayoutRefreshUntilStarted(initialGeneration, TimeSpan.FromMilliseconds(100d), out LayoutSceneRefreshTelemetry coldStart))
                {
                    stopwatch.Stop();
                    return new RealLayoutLiveRefreshSmokeResult(false, stopwatch.Elapsed.TotalMilliseconds, null, null, null, string.Empty, string.Empty, false, "cold-start-timeout: " + LayoutLiveRefreshDiagnosticForSmoke());
                }

                stopwatch.Stop();
                // The cold start passes only if it is pending, provisional or committed with
                // progress visible, within 100 ms of the toggle.
                bool coldStartedWithProgress =
                    (coldStart.State == LayoutSceneRefreshState.Pending
                        || coldStart.State == LayoutSceneRefreshState.Provisional
                        || coldStart.State == LayoutSceneRefreshState.Committed)
                    && coldStart.ProgressVisible
                    && stopwatch.Elapsed.TotalMilliseconds <= 100d;

                if (!PumpLayoutRefreshUntilTerminal(coldStart.Generation, timeout, out LayoutSceneRefreshTelemetry coldEnd))
                {
                    return new RealLayoutLiveRefreshSmokeResult(false, stopwatch.Elapsed.TotalMilliseconds, null, null, null, string.Empty, string.Empty, false, "cold-timeout: " + LayoutLiveRefreshDiagnosticForSmoke());
                }

                if (coldEnd.State != LayoutSceneRefreshState.Committed)
                {
                    return new RealLayoutLiveRefreshSmokeResult(false, stopwatch.Elapsed.TotalMilliseconds, null, coldEnd.CommitMilliseconds, null, string.Empty, string.Empty, false, "cold-not-committed: " + LayoutLiveRefreshDiagnosticForSmoke());
                }

                string coldHash = SpatialCore.LayoutSnapshotPixelHashForSmoke();
                int coldGeneration = coldEnd.Generation;
                if (!NavigationCore.ToggleLayerVisibilityForSmoke(layerName, false))
                {
                    throw new InvalidOperationException("关闭真实图层失败。");
                }

                // An empty pixel hash after the committed hide refresh shows that the layout
                // snapshot was cleared.
                bool hiddenCleared = PumpLayoutRefreshUntilStarted(coldGeneration, TimeSpan.FromMilliseconds(100d), out LayoutSceneRefreshTelemetry hideStart)
                    && PumpLayoutRefreshUntilTerminal(hideStart.Generation, timeout, out LayoutSceneRefreshTelemetry hideEnd)
                    && hideEnd.State == LayoutSceneRefreshState.Committed
                    && string.IsNullOrEmpty(SpatialCore.LayoutSnapshotPixelHashForSmoke());

                int hiddenGeneration = SpatialCore.LayoutSceneRefreshTelemetryForSmoke.Generation;
                if (!NavigationCore.ToggleLayerVisibilityForSmoke(layerName, true))
                {
                    throw new InvalidOperationException("重开真实图层失败。");
                }

                if (!PumpLayoutRefreshUntilStarted(hiddenGeneration, TimeSpan.FromMilliseconds(100d), out LayoutSceneRefreshTelemetry hotStart))
                {
                    return new RealLayoutLiveRefreshSmokeResult(false, stopwatch.Elapsed.TotalMilliseconds, null, coldEnd.CommitMilliseconds, null, coldHash, string.Empty, false, "hot-start-timeout: " + LayoutLiveRefreshDiagnosticForSmoke());
                }

                if (!PumpLayoutRefreshUntilTerminal(hotStart.Generation, timeout, out LayoutSceneRefreshTelemetry hotEnd))
                {
                    return new RealLayoutLiveRefreshSmokeResult(false, stopwatch.Elapsed.TotalMilliseconds, hotStart.ProvisionalMilliseconds, coldEnd.CommitMilliseconds, null, coldHash, string.Empty, false, "hot-timeout: " + LayoutLiveRefreshDiagnosticForSmoke());
                }

                string hotHash = SpatialCore.LayoutSnapshotPixelHashForSmoke();
                bool integrityPassed = SpatialCore.CommittedLayoutSnapshotIntegrityPassedForSmoke(layerName);
                bool passed = coldStartedWithProgress
                    && coldEnd.State == LayoutSceneRefreshState.Committed
                    && hiddenCleared
                    && hotEnd.State == LayoutSceneRefreshState.Committed
                    && hotEnd.ProvisionalMilliseconds <= 250d
                    && coldHash.Length == 64
                    && string.Equals(coldHash, hotHash, StringComparison.Ordinal)
                    && integrityPassed;
                return new RealLayoutLiveRefreshSmokeResult(
                    passed,
                    stopwatch.Elapsed.TotalMilliseconds,
                    hotEnd.ProvisionalMilliseconds,
                    coldEnd.CommitMilliseconds,
                    hotEnd.CommitMilliseconds,
                    coldHash,
                    hotHash,
                    integrityPassed,
                    passed ? string.Empty : "contract-failed");
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result that carries its message, so the caller
                // gets a result instead of a throw.
                return new RealLayoutLiveRefreshSmokeResult(false, 0d, null, null, null, string.Empty, string.Empty, false, ex.Message);
            }
        }

        internal bool LayoutPersistenceHardeningContractPassedForSmoke => SpatialCore.LayoutPersistenceHardeningContractPassedForSmoke;

        internal bool RunRealLayoutExportResolutionSmoke()
        {
            return SpatialCore.RunLayoutExportResolutionSmoke(2);
        }

        internal bool RunSyntheticLayoutExportResolutionSmoke()
        {
            return SpatialCore.RunSyntheticLayoutExportResolutionSmoke();
        }

        private string LayoutLiveRefreshDiagnosticForSmoke()
        {
            return SpatialCore.LayoutLiveRefreshDiagnosticForSmoke
                + ", gate=" + _previewRequestGate.Diagnostic
                + ", handler=" + _layoutRefreshHandlerStageForSmoke
                + $", visible={_visibleActivations.Count}:"
                + string.Join(",", _visibleActivations.Select(layer => layer.LayerName));
        }

        /// <summary>
        /// Pumps the dispatcher until a refresh with a newer generation and a non-default state
        /// appears. After the timeout it checks once more, so a refresh that started during the
        /// last pump still counts.
        /// </summary>
        private bool PumpLayoutRefreshUntilStarted(int previousGeneration, TimeSpan timeout, out LayoutSceneRefreshTelemetry telemetry)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                telemetry = SpatialCore.LayoutSceneRefreshTelemetryForSmoke;
                if (telemetry.Generation > previousGeneration && telemetry.State != default(LayoutSceneRefreshState))
                {
                    return true;
                }

                PumpDispatcherOnce();
            }

            telemetry = SpatialCore.LayoutSceneRefreshTelemetryForSmoke;
            return telemetry.Generation > previousGeneration && telemetry.State != default(LayoutSceneRefreshState);
        }

        /// <summary>
        /// Waits until the given generation is committed or failed. A newer generation does not
        /// count, because only an exact generation match passes.
        /// </summary>
        private bool PumpLayoutRefreshUntilTerminal(int generation, TimeSpan timeout, out LayoutSceneRefreshTelemetry telemetry)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                telemetry = SpatialCore.LayoutSceneRefreshTelemetryForSmoke;
                if (IsTerminalRefresh(telemetry, generation))
                {
                    return true;
                }

                PumpDispatcherOnce();
            }

            telemetry = SpatialCore.LayoutSceneRefreshTelemetryForSmoke;
            return IsTerminalRefresh(telemetry, generation);
        }

        private static bool IsTerminalRefresh(LayoutSceneRefreshTelemetry telemetry, int generation)
        {
            return telemetry.Generation == generation
                && (telemetry.State == LayoutSceneRefreshState.Committed || telemetry.State == LayoutSceneRefreshState.Failed);
        }

        internal bool RunLayoutSceneRestoreContractForSmoke()
        {
            return NavigationCore.RunLayoutSceneRestoreContractForSmoke();
        }

        internal bool RunLayoutInspectorContractForSmoke()
        {
            return SpatialCore.RunLayoutInspectorContractForSmoke();
        }
    }
}
