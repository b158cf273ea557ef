/*
 * Exposes the map-frame events the hosting window handles, and the checks the page makes before
 * accepting preview sources. Most members are smoke-test probes: they verify that the committed
 * snapshot file matches the hash recorded in the document, drive the scene-refresh state machine
 * through a fixed sequence of generations, and report button states, refresh telemetry and
 * persisted-file fingerprints. Probes that read persisted data flush the pending autosave first so
 * disk reflects the current document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        /// <summary>
        /// Events that return tasks let the host answer asynchronously, for example with whether a
        /// view sync or scene switch succeeded.
        /// </summary>
        internal event Func<Task<bool>>? SyncCurrentViewRequested;
        internal event EventHandler? MapFrameActivationRequested;
        internal event EventHandler? LiveMapFrameSizeChanged;
        internal event EventHandler? LayoutTargetChanged;
        internal event Func<LayoutSceneSwitchRequestedEventArgs, Task<bool>>? LayoutSceneSwitchRequested;
        internal event Func<LayoutExportMapSnapshotRequest, Task<BitmapSource?>>? ExportMapSnapshotRequested;

        private bool _sessionMapAvailable = true;

        /// <summary>
        /// An unbound page, with no record manager, is never bound to any path.
        /// </summary>
        internal bool IsBoundToDataSource(string sourcePath) =>
            _recordManager != null && LayoutSourceReferenceStore.PathsEqual(sourcePath, _recordManager.SourcePath);

        /// <summary>
        /// True only when the unbound root is not the shared configuration folder and lies under
        /// the full temp path, compared without regard to case.
        /// </summary>
        internal bool UnboundStoreIsSessionIsolatedForSmoke =>
            !LayoutSourceReferenceStore.PathsEqual(
                _unboundSessionRoot,
                Path.Combine(StoragePathManager.ConfigurationRoot, "layouts", "unbound")) &&
            _unboundSessionRoot.StartsWith(
                Path.GetFullPath(Path.GetTempPath()),
                StringComparison.OrdinalIgnoreCase);

        internal bool HasMapSnapshot
        {
            get { return LayoutMapImage.Source != null; }
        }
        internal LayoutSceneRefreshState LayoutSceneRefreshStateForSmoke => _layoutSceneRefreshState;
        internal int LayoutSceneRefreshGenerationForSmoke => _layoutSceneRefreshGeneration;
        internal bool LayoutSceneRefreshProgressVisibleForSmoke =>
            LayoutSceneRefreshProgressBar.Visibility == Visibility.Visible;
        internal bool LayoutRecordSwitchProgressVisibleForSmoke =>
            LayoutRecordSwitchProgressBar.Visibility == Visibility.Visible;
        internal BitmapSource? LayoutMapSnapshotForSmoke => LayoutMapImage.Source as BitmapSource;
        internal LayoutSceneRefreshTelemetry LayoutSceneRefreshTelemetryForSmoke
        {
            get
            {
                var generation = _layoutSceneRefreshGeneration;
                var state = _layoutSceneRefreshState;
                // A tick value of zero or less means that stage was not reached, reported as null;
                // otherwise the milliseconds are measured from the refresh start.
                double? firstFrame = _layoutSceneProvisionalTicks <= 0 ? null
                    : Stopwatch.GetElapsedTime(_layoutSceneRefreshStartedTicks, _layoutSceneProvisionalTicks).TotalMilliseconds;
                double? commit = _layoutSceneCommittedTicks <= 0 ? null
                    : Stopwatch.GetElapsedTime(_layoutSceneRefreshStartedTicks, _layoutSceneCommittedTicks).TotalMilliseconds;
                return new LayoutSceneRefreshTelemetry(
                    generation,
                    state,
                    firstFrame,
                    commit,
                    LayoutSceneRefreshProgressVisibleForSmoke);
            }
        }
        internal string LayoutSceneLastCancelReasonForSmoke => _layoutSceneLastCancelReason;
        internal string LayoutSceneLastRejectionReasonForSmoke => _layoutSceneLastRejectionReason;

        internal bool CommittedSnapshotIntegrityPassedForSmoke(string expectedLayerName)
        {
            // Flushes first so the document and snapshot on disk reflect the latest edits.
            FlushPendingSave();
            var document = _store.GetActiveV2();
            // Requires a recorded snapshot, an existing file, a 32-character generation id and a
            // 64-character hash, the length of hex-encoded SHA-256.
            if (document?.HasMapSnapshot != true ||
                !File.Exists(_store.SnapshotPath) ||
                document.MapReference.SnapshotGenerationId.Length != 32 ||
                document.MapReference.SnapshotSha256.Length != 64)
            {
                return false;
            }

            // Rehashes the file on disk, and the recorded hash must match it and the map reference
            // must list the expected layer by ordinal name.
            var disk = Convert.ToHexString(
                    SHA256.HashData(File.ReadAllBytes(_store.SnapshotPath)))
                .ToLowerInvariant();
            return string.Equals(disk, document.MapReference.SnapshotSha256, StringComparison.OrdinalIgnoreCase)
                && document.MapReference.Layers.Any(layer =>
                    string.Equals(layer.LayerName, expectedLayerName, StringComparison.Ordinal));
        }

        internal bool RunLayoutSceneRefreshStateMachineSmoke(BitmapSource committedSnapshot)
        {
            ArgumentNullException.ThrowIfNull(committedSnapshot);
            // Keeps the committed snapshot bytes so later steps can prove that provisional and
            // failed refreshes never rewrite the file.
            var originalCommittedBytes = File.Exists(_store.SnapshotPath)
                ? File.ReadAllBytes(_store.SnapshotPath) : Array.Empty<byte>();
            // A 16 × 16 BGRA image needs a 64-byte stride and 1,024 bytes; it is frozen so it can
            // be shared across threads.
            var provisional = BitmapSource.Create(
                16, 16, 96, 96, PixelFormats.Bgra32, null,
                Enumerable.Repeat((byte)0x7F, 16 * 16 * 4).ToArray(), 16 * 4);
            provisional.Freeze();

            var openWatch = Stopwatch.StartNew();
            BeginLayoutSceneRefresh(70001);
            // Forces a layout pass so the measured time includes layout as well as the state
            // change.
            UpdateLayout();
            openWatch.Stop();
            // Starting a refresh must show Rendering with progress within 100 ms while the
            // committed image is still displayed.
            var openOk = openWatch.ElapsedMilliseconds <= 100 &&
                LayoutSceneRefreshStateForSmoke == LayoutSceneRefreshState.Rendering &&
                LayoutSceneRefreshProgressVisibleForSmoke &&
                ReferenceEquals(LayoutMapSnapshotForSmoke, committedSnapshot);

            var provisionalWatch = Stopwatch.StartNew();
            var provisionalOk = TryPresentCachedLayoutScene(70001, provisional);
            UpdateLayout();
            provisionalWatch.Stop();
            // A cached provisional frame must display within 250 ms and leave the snapshot file
            // byte-for-byte unchanged.
            var provisionalSuccess = provisionalWatch.ElapsedMilliseconds <= 250 && provisionalOk &&
                LayoutSceneRefreshStateForSmoke == LayoutSceneRefreshState.Provisional &&
                ReferenceEquals(LayoutMapSnapshotForSmoke, provisional) &&
                Enumerable.SequenceEqual(
                    originalCommittedBytes,
                    File.Exists(_store.SnapshotPath) ? File.ReadAllBytes(_store.SnapshotPath) : Array.Empty<byte>());

            // Starts a newer generation, then fails and syncs the older one: the stale sync must
            // be rejected and the newer refresh must keep loading.
            BeginLayoutSceneRefresh(70002);
            FailLayoutSceneRefresh(70001);
            var staleRejected = !SyncFromPreview(committedSnapshot, Array.Empty<LayoutLegendItemV1>(),
                "stale", 1, null, null, LayoutSceneSyncMode.ContentOnly, 70001, null);
            var newestStillLoading = LayoutSceneRefreshGenerationForSmoke == 70002 &&
                LayoutSceneRefreshStateForSmoke == LayoutSceneRefreshState.Rendering &&
                LayoutSceneRefreshProgressVisibleForSmoke &&
                ReferenceEquals(LayoutMapSnapshotForSmoke, committedSnapshot) &&
                !TryPresentCachedLayoutScene(70001, provisional);

            // Failing the current generation must hide progress, keep the committed image and
            // leave the file unchanged.
            FailLayoutSceneRefresh(70002);
            var failedRestored = LayoutSceneRefreshStateForSmoke == LayoutSceneRefreshState.Failed &&
                !LayoutSceneRefreshProgressVisibleForSmoke &&
                ReferenceEquals(LayoutMapSnapshotForSmoke, committedSnapshot) &&
                Enumerable.SequenceEqual(
                    originalCommittedBytes,
                    File.Exists(_store.SnapshotPath) ? File.ReadAllBytes(_store.SnapshotPath) : Array.Empty<byte>());

            // Cancelling must return the state machine to Idle, which the final check requires.
            CancelLayoutSceneRefresh("state-machine-smoke-complete");
            return openOk && provisionalSuccess && newestStillLoading && staleRejected && failedRestored &&
                LayoutSceneRefreshStateForSmoke == LayoutSceneRefreshState.Idle;
        }

        internal bool IsMapFrameActive => _mapFrameActive;

        internal bool IsMapExtentLocked
        {
            get
            {
                var map = FindV2Element("map");
                // False when there is no map element, no map settings, or the flag is unset.
                return map != null && map.Map?.ExtentLocked == true;
            }
        }

        /// <summary>
        /// Falls back to MapFrame when the map element or its settings are absent.
        /// </summary>
        internal string MapScaleMode => FindV2Element("map")?.Map?.ScaleMode ?? "MapFrame";
        /// <summary>
        /// The `is ... or ...` pattern binds tighter than &amp;&amp;: with a manager, the status
        /// must be Bound or Unverified and the path must equal the manager's source path.
        /// </summary>
        internal bool CanUsePreviewSource(string sourcePath) =>
            !_store.IsV2RecoveryBlocked &&
            (_recordManager == null ||
             (_recordManager.SourceStatus is LayoutSourceStatus.Bound or LayoutSourceStatus.Unverified &&
              LayoutSourceReferenceStore.PathsEqual(sourcePath, _recordManager.SourcePath)));

        /// <summary>
        /// Needs at least one non-blank path; unlike the single-source check, paths are not
        /// compared against the bound source.
        /// </summary>
        internal bool CanUsePreviewSources(IEnumerable<string> sourcePaths) =>
            !_store.IsV2RecoveryBlocked &&
            sourcePaths.Any(sourcePath => !string.IsNullOrWhiteSpace(sourcePath)) &&
            (_recordManager == null ||
             _recordManager.SourceStatus is LayoutSourceStatus.Bound or LayoutSourceStatus.Unverified);

        internal Panel LiveMapHostForSmoke => LayoutMapLiveHost;
        internal bool MapFrameActivationButtonEnabledForSmoke => BtnActivateMapFrame.IsEnabled;
        internal bool MapViewActivationButtonEnabledForSmoke => BtnActivateMapView.IsEnabled;
        internal string MapViewActivationButtonTextForSmoke =>
            BtnActivateMapView.Content?.ToString() ?? string.Empty;
        /// <summary>
        /// Lists up to 12 visual ancestors with their IsEnabled values, giving output such as
        /// Button:False&gt;Grid:False, to show which ancestor disables the button; the walk stops
        /// at the first node that is not visual.
        /// </summary>
        internal string MapViewActivationButtonAncestorsForSmoke
        {
            get
            {
                var path = new List<string>();
                DependencyObject? node = BtnActivateMapView;
                while (node != null && path.Count < 12)
                {
                    path.Add(node is UIElement element
                        ? $"{node.GetType().Name}:{element.IsEnabled}"
                        : node.GetType().Name);
                    node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(node)
                        : null;
                }
                return string.Join(">", path);
            }
        }
        internal bool RelinkButtonEnabledForSmoke => BtnRelinkLayoutSource.IsEnabled;
        internal string PersistenceFingerprintForSmoke
        {
            get
            {
                // Flushes first, then joins hashes of the V2 document and the snapshot file, with
                // "missing" for an absent file, so two calls compare persisted state.
                FlushPendingSave();
                return string.Join("|", new[]
                {
                    HashFile(_store.V2DocumentPath),
                    HashFile(_store.SnapshotPath)
                });

                static string HashFile(string path)
                {
                    if (!File.Exists(path))
                    {
                        return "missing";
                    }
                    return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
                }
            }
        }
    }
}
