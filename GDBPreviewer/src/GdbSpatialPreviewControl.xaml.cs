/*
 * Self-tests for the preview control's layout mode, together with the native rasterizer paths that
 * produce frames for export and on-screen preview. The layout checks seed a synthetic preview and
 * push it into LayoutEditor. They then drive the real buttons and page switches, read back UI
 * state, visibility, workspace parenting and the editor's persistence fingerprint, and throw with
 * diagnostics when a check fails. The render checks temporarily change the load request id, render
 * stage and projection flag to exercise WaitForCurrentPresentedFrameAsync. The native paths share
 * one request-id sequence, the _nativeSessionLock monitor and the same frame validation before any
 * pixels are used or presented.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaFont = System.Windows.Media.FontFamily;
using MediaPen = System.Windows.Media.Pen;
using MediaLine = System.Windows.Shapes.Line;
using MediaPath = System.Windows.Shapes.Path;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using MediaEllipse = System.Windows.Shapes.Ellipse;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        /// <summary>
        /// Binds the layout editor to a test storage root and source, draws a synthetic 640x360
        /// preview, syncs it into the layout editor and switches to layout mode. It throws if a
        /// layout snapshot already exists before the first sync, so a new source must start empty.
        /// </summary>
        internal void PrepareLayoutForSmoke(string root, string sourcePath)
        {
            // Storage must be redirected before the snapshot check below, so that the check reads
            // state from the test root for this source.
            LayoutEditor.UseStorageRootForSmoke(root, sourcePath);
            if (LayoutEditor.HasMapSnapshot)
            {
                throw new InvalidOperationException("新数据源在同步前不得继承测试布局。");
            }

            // The buffer is sized width × height × 4 because Bgra32 uses four bytes per pixel: 640
            // × 360 × 4 = 921600 bytes.
            byte[] pixels = new byte[640 * 360 * 4];
            for (int y = 0; y < 360; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    int i = (y * 640 + x) * 4;
                    // A sine wave splits the image into two colour regions. At x = 0 the boundary
                    // is row 205, so rows 206 and below take the first colour set. Near x = 55
                    // (x/35 ≈ π/2) the boundary moves down to about row 227.
                    bool land = y > 205 + Math.Sin(x / 35.0) * 22;
                    // In Bgra32 the bytes are written in blue, green, red, alpha order, so these
                    // three writes set B, G and R, and the fourth sets full opacity.
                    pixels[i] = land ? (byte)217 : (byte)182;
                    pixels[i + 1] = land ? (byte)180 : (byte)215;
                    pixels[i + 2] = land ? (byte)98 : (byte)232;
                    pixels[i + 3] = 255;
                }
            }

            // The stride is 640 × 4 bytes, which matches the tightly packed rows written above. A
            // null palette is allowed because Bgra32 is not an indexed format.
            BitmapSource bitmap = BitmapSource.Create(
                640,
                360,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixels,
                640 * 4);

            // Clearing the explicit Width and Height returns the canvas to auto sizing.
            // RunLayoutCaptureContractForSmoke later requires Width to be NaN.
            PreviewCanvas.Children.Clear();
            PreviewCanvas.ClearValue(WidthProperty);
            PreviewCanvas.ClearValue(HeightProperty);
            // The image box is deliberately larger than the bitmap, and UniformToFill scales the
            // 640x360 source to cover it, cropping whatever overflows.
            _previewImage = new Image
            {
                Source = bitmap,
                Width = 674,
                Height = 850,
                Stretch = Stretch.UniformToFill
            };
            PreviewCanvas.Children.Add(_previewImage);
            // The empty-state overlay is hidden so it does not cover the synthetic content in
            // later captures.
            EmptyOverlay.Visibility = Visibility.Collapsed;

            // Three legend entries and a title go with the bitmap. ViewportAndContent mode makes
            // the editor take both the map content and its viewport from this preview.
            LayoutEditor.SyncFromPreview(
                bitmap,
                new[]
                {
                    new LayoutLegendItemV1 { Name = "规划范围", Color = "#6FCF97" },
                    new LayoutLegendItemV1 { Name = "道路", Color = "#E84A5F" },
                    new LayoutLegendItemV1 { Name = "水系", Color = "#2F80ED" }
                },
                "规划布局图",
                OverviewFeatureThreshold,
                syncMode: LayoutSceneSyncMode.ViewportAndContent);
            ShowLayoutMode();
        }

        /// <summary>
        /// Renders the current layout page at 96 DPI, the same DPI as the synthetic bitmap, and
        /// keeps the record map in the output.
        /// </summary>
        internal BitmapSource RenderLayoutPageForSmoke()
        {
            return LayoutEditor.RenderPageBitmap(96);
        }

        /// <summary>
        /// Returns false outside layout mode. In layout mode it checks that coordinate-status
        /// updates do not overwrite the layout status text or show the footer tools. Whatever
        /// happens, the caller's status text is restored in the finally block.
        /// </summary>
        internal bool RunLayoutCoordinateStatusIsolationContractForSmoke()
        {
            if (!IsLayoutModeActive)
            {
                return false;
            }

            string layoutStatus = TxtPreviewStatus.Text;
            // The source and view references differ, so this candidate would normally produce
            // coordinate-system text in preview mode.
            var candidate = new GeometryData
            {
                SourceSpatialRefName = "WGS 84",
                ViewSpatialRefName = "WGS 84 / Pseudo-Mercator"
            };
            try
            {
                // A known marker is written first. The check below passes only if
                // BuildLoadedStatus returns exactly this marker while layout mode is active, which
                // means the layout status was left alone.
                TxtPreviewStatus.Text = "布局状态保持";
                UpdateCoordinateStatus(candidate);
                TxtPreviewStatus.Text = BuildLoadedStatus(candidate);
                return PreviewFooterTools.Visibility == Visibility.Collapsed
                    && string.Equals(
                        TxtPreviewStatus.Text,
                        "布局状态保持",
                        StringComparison.Ordinal)
                    && !TxtPreviewStatus.Text.Contains("坐标系", StringComparison.Ordinal);
            }
            finally
            {
                TxtPreviewStatus.Text = layoutStatus;
            }
        }

        /// <summary>
        /// True only when the whole layout-mode state holds together: the mode toggle buttons
        /// agree, the editor and header tools are visible, the record toolbar is hosted in the
        /// header, the preview footer and workspace are collapsed, a map snapshot exists, and the
        /// editor's stored-state and store-isolation checks pass.
        /// </summary>
        internal bool LayoutModeContractPassedForSmoke =>
            BtnLayoutMode.IsChecked == true
            && BtnPreviewMode.IsChecked != true
            && LayoutEditor.Visibility == Visibility.Visible
            && LayoutHeaderToolsHost.Visibility == Visibility.Visible
            && LayoutEditor.IsRecordToolbarHostedBy(LayoutHeaderToolsHost)
            && LayoutEditor.UnboundStoreIsSessionIsolatedForSmoke
            && PreviewFooterTools.Visibility == Visibility.Collapsed
            && PreviewWorkspace.Visibility == Visibility.Collapsed
            && LayoutEditor.HasMapSnapshot
            && LayoutEditor.StoredStatePassedForSmoke;

        /// <summary>
        /// The preview-mode counterpart: the preview tools panel is visible and the layout header
        /// host is collapsed.
        /// </summary>
        internal bool PreviewHeaderContractPassedForSmoke =>
            PreviewToolsPanel.Visibility == Visibility.Visible
            && LayoutHeaderToolsHost.Visibility == Visibility.Collapsed;

        internal bool LayoutDataSourceMatchesForSmoke(string sourcePath)
        {
            return LayoutEditor.IsBoundToDataSource(sourcePath);
        }

        /// <summary>
        /// True once the host has requested a data-source binding for the layout at least once.
        /// </summary>
        internal bool LayoutDataSourceWasBoundByHostForSmoke =>
            _layoutDataSourceBindingRequestCount > 0;

        /// <summary>
        /// Runs the map-frame activation sequence end to end and throws with a packed diagnostic
        /// string if any stage fails. The stages are: unit resolution, reference compatibility,
        /// rejected clicks, activation and restore, activation with the extent locked, and
        /// cancellation after the view has been toggled again. Shared test overrides are reset
        /// along the way.
        /// </summary>
        internal bool RunMapFrameActivationContractForSmoke()
        {
            // ResolveMapUnitsPerMeter must return 1 for Web Mercator and the inverse of the WKT
            // UNIT factor for a projected WKT: 1 / 0.3048006096012192 ≈ 3.2808333. It must return
            // 0 for plain names without WKT, for geographic references and for unknown text, so 0
            // means the units could not be resolved.
            bool unitContractPassed =
                ResolveMapUnitsPerMeter("WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)") == 1d
                && Math.Abs(
                    ResolveMapUnitsPerMeter(
                        "PROJCS[\"NAD83 / US survey foot\",GEOGCS[\"NAD83\",UNIT[\"Degree\",0.0174532925199433]],UNIT[\"US survey foot\",0.3048006096012192]]")
                    - (1d / 0.3048006096012192)) < 1e-12
                && ResolveMapUnitsPerMeter("NAD83 / US survey foot") == 0d
                && ResolveMapUnitsPerMeter("Gauss Kruger meter") == 0d
                && ResolveMapUnitsPerMeter("GCS WGS 1984 (EPSG:4326)") == 0d
                && ResolveMapUnitsPerMeter("未知") == 0d;
            // Copies field by field, so each mismatch case below can change one property without
            // affecting the shared viewport.
            static LayoutMapViewportV2 CopyViewport(LayoutMapViewportV2 source)
            {
                return new LayoutMapViewportV2
                {
                    IsDefined = source.IsDefined,
                    SpatialReferenceId = source.SpatialReferenceId,
                    MinX = source.MinX,
                    MinY = source.MinY,
                    MaxX = source.MaxX,
                    MaxY = source.MaxY,
                    MapUnitsPerMeter = source.MapUnitsPerMeter,
                    ScaleDenominator = source.ScaleDenominator
                };
            }
            // This baseline viewport is a defined 100×100 extent in Web Mercator with 1 map unit
            // per metre. It is the one configuration the compatibility checks must accept.
            var viewport = new LayoutMapViewportV2
            {
                IsDefined = true,
                SpatialReferenceId = "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)",
                MinX = 0,
                MinY = 0,
                MaxX = 100,
                MaxY = 100,
                MapUnitsPerMeter = 1,
                ScaleDenominator = 25_000
            };
            // Compatibility must hold for a matching Mercator reference with a cached Mercator
            // reference. It must fail for an empty current reference and for a geographic one.
            bool referencePassed =
                IsLayoutViewportReferenceCompatible(
                    "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)",
                    viewport,
                    manualScale: true)
                && !IsLayoutViewportReferenceCompatible(
                    string.Empty,
                    viewport,
                    manualScale: false)
                && !IsLayoutViewportReferenceCompatible(
                    "GCS WGS 1984 (EPSG:4326)",
                    viewport,
                    manualScale: false);
            // A survey-foot factor, about 3.2808 map units per metre, is set on a viewport whose
            // reference resolves to 1. The unit mismatch alone must make the check fail, and the
            // factor is then set back to 1.
            viewport.MapUnitsPerMeter = 3.280833333333333;
            referencePassed &= !IsLayoutViewportReferenceCompatible(
                "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)",
                viewport,
                manualScale: true);
            viewport.MapUnitsPerMeter = 1;
            // The persistence fingerprint and the workspace parent are captured before any
            // rejected click. A rejected activation must change neither of them.
            string persistenceBeforeRejection =
                LayoutEditor.PersistenceFingerprintForSmoke;
            var parentBeforeRejection = PreviewWorkspace.Parent;

            // Simulates a user click with a requested viewport and an overridden current
            // reference. It returns true only if the frame stayed inactive, the preview workspace
            // kept its parent and nothing was persisted.
            bool RealClickRejected(
                string currentReference,
                LayoutMapViewportV2 requestedViewport)
            {
                LayoutEditor.SetRequestedMapViewportForSmoke(
                    requestedViewport,
                    "Manual");
                _layoutSpatialReferenceOverrideEnabledForSmoke = true;
                _layoutSpatialReferenceOverrideForSmoke = currentReference;
                LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
                return !LayoutEditor.IsMapFrameActive
                    && ReferenceEquals(
                        PreviewWorkspace.Parent,
                        parentBeforeRejection)
                    && string.Equals(
                        LayoutEditor.PersistenceFingerprintForSmoke,
                        persistenceBeforeRejection,
                        StringComparison.Ordinal);
            }

            // Each case breaks one part of the match. The first has an empty current reference,
            // the second an empty target reference, the third a geographic current reference
            // against a Mercator target, and the fourth a unit factor of 3.2808 against 1.
            var targetMismatch = CopyViewport(viewport);
            targetMismatch.SpatialReferenceId = string.Empty;
            var sameTargetSourceMismatch = CopyViewport(viewport);
            var scaleMismatch = CopyViewport(viewport);
            scaleMismatch.MapUnitsPerMeter = 3.280833333333333;
            bool realClickRejectionPassed =
                RealClickRejected(string.Empty, viewport)
                && RealClickRejected(
                    "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)",
                    targetMismatch)
                && RealClickRejected(
                    "GCS WGS 1984 (EPSG:4326)",
                    sameTargetSourceMismatch)
                && RealClickRejected(
                    "WGS 1984 Web Mercator Auxiliary Sphere (EPSG:3857)",
                    scaleMismatch);
            // The reference override is turned off and the requested viewport cleared before the
            // success paths, so later activations use the control's real reference.
            _layoutSpatialReferenceOverrideEnabledForSmoke = false;
            _layoutSpatialReferenceOverrideForSmoke = string.Empty;
            LayoutEditor.SetRequestedMapViewportForSmoke(
                null,
                "MapFrame");

            // A forced successful sync result lets activation finish without a real
            // synchronization. The pending activation is then completed using the current
            // generation number.
            _layoutSyncResultOverrideForSmoke = _ => (true, string.Empty);
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            CompletePendingLayoutMapFrameActivation(
                _layoutMapFrameActivationGeneration);
            bool activeStatePassed = LayoutEditor.IsMapFrameActive;
            bool activeButtonPassed =
                LayoutEditor.MapFrameActivationButtonEnabledForSmoke;
            bool activeViewButtonPassed =
                LayoutEditor.MapViewActivationButtonEnabledForSmoke;
            string activeViewButtonText =
                LayoutEditor.MapViewActivationButtonTextForSmoke;
            string activeViewButtonAncestors =
                LayoutEditor.MapViewActivationButtonAncestorsForSmoke;
            bool activeLayoutVisualPassed =
                LayoutEditor.MapFrameLiveVisualPassedForSmoke;
            bool liveHostedPassed =
                ReferenceEquals(
                    PreviewWorkspace.Parent,
                    LayoutEditor.LiveMapHostForSmoke);
            // Once active, the frame must be active and its buttons enabled, the view button must
            // offer the exit action, the live visual must be shown, and the preview workspace must
            // be hosted inside the editor's live map host.
            bool activePassed = activeStatePassed
                && activeButtonPassed
                && activeViewButtonPassed
                && activeViewButtonText == "退出视图移动"
                && activeLayoutVisualPassed
                && liveHostedPassed;

            // Pressing the button a second time deactivates the frame. The workspace must go back
            // to ModeWorkspaceHost and stay collapsed, and the view button text must return to the
            // activate action.
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            bool restoredPassed =
                !LayoutEditor.IsMapFrameActive
                && LayoutEditor.MapViewActivationButtonTextForSmoke
                    == "激活视图移动"
                && LayoutEditor.MapFrameRestoredVisualPassedForSmoke
                && ReferenceEquals(
                    PreviewWorkspace.Parent,
                    ModeWorkspaceHost)
                && PreviewWorkspace.Visibility == Visibility.Collapsed;

            // With the sync override removed, activation runs through the real synchronization.
            // While that sequence is in progress the relink button must be disabled.
            _layoutSyncResultOverrideForSmoke = null;
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            CompletePendingLayoutMapFrameActivation(
                _layoutMapFrameActivationGeneration);
            bool relinkDisabledPassed = !LayoutEditor.RelinkButtonEnabledForSmoke;
            // With the map extent locked, the activation button must still be enabled. Raising it
            // must give an active frame in the live host without changing the persistence
            // fingerprint.
            LayoutEditor.SetMapExtentLockedForSmoke(true);
            LayoutEditor.RefreshSourceStatusForSmoke();
            bool relinkLockedPassed =
                LayoutEditor.MapFrameActivationButtonEnabledForSmoke;
            string relinkLockedFingerprint =
                LayoutEditor.PersistenceFingerprintForSmoke;
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            bool relinkLockedActivePassed =
                LayoutEditor.IsMapFrameActive
                && ReferenceEquals(
                    PreviewWorkspace.Parent,
                    LayoutEditor.LiveMapHostForSmoke)
                && string.Equals(
                    LayoutEditor.PersistenceFingerprintForSmoke,
                    relinkLockedFingerprint,
                    StringComparison.Ordinal);
            // A direct programmatic completion must end the locked activation, put the workspace
            // back in ModeWorkspaceHost and enable relink again. The lock is released after this
            // check.
            CompleteLayoutMapFrameActivation();
            bool relinkLockedRestoredPassed =
                !LayoutEditor.IsMapFrameActive
                && ReferenceEquals(
                    PreviewWorkspace.Parent,
                    ModeWorkspaceHost)
                && LayoutEditor.RelinkButtonEnabledForSmoke;
            LayoutEditor.SetMapExtentLockedForSmoke(false);

            _layoutSyncResultOverrideForSmoke = _ => (true, string.Empty);
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            // The generation number and fingerprint are captured at activation time so that the
            // completion below can arrive after the user has already pressed the button again.
            long lateCancellationGeneration =
                _layoutMapFrameActivationGeneration;
            string lateCancellationFingerprint =
                LayoutEditor.PersistenceFingerprintForSmoke;
            bool wasActive = LayoutEditor.IsMapFrameActive;
            // A second press while activation is pending must leave the frame active and persist
            // nothing.
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            bool viewCancelPassed =
                LayoutEditor.IsMapFrameActive
                && string.Equals(
                    LayoutEditor.PersistenceFingerprintForSmoke,
                    lateCancellationFingerprint,
                    StringComparison.Ordinal);
            // The completion uses the generation captured earlier. A further press must then leave
            // the frame inactive and the workspace restored and collapsed.
            CompletePendingLayoutMapFrameActivation(
                lateCancellationGeneration);
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            bool lateCancellationPassed =
                wasActive
                && viewCancelPassed
                && !LayoutEditor.IsMapFrameActive
                && ReferenceEquals(
                    PreviewWorkspace.Parent,
                    ModeWorkspaceHost)
                && PreviewWorkspace.Visibility == Visibility.Collapsed;
            LayoutEditor.RaiseMapFrameActivationButtonForSmoke();
            long programmaticCancellationGeneration =
                _layoutMapFrameActivationGeneration;
            string programmaticCancellationFingerprint =
                LayoutEditor.PersistenceFingerprintForSmoke;
            // Finishing programmatically before a delayed completion with an older generation
            // arrives: that late completion must not reactivate the frame, move the workspace or
            // persist anything.
            CompleteLayoutMapFrameActivation();
            CompletePendingLayoutMapFrameActivation(
                programmaticCancellationGeneration);
            bool programmaticCancellationPassed =
                !LayoutEditor.IsMapFrameActive
                && ReferenceEquals(
                    PreviewWorkspace.Parent,
                    ModeWorkspaceHost)
                && string.Equals(
                    LayoutEditor.PersistenceFingerprintForSmoke,
                    programmaticCancellationFingerprint,
                    StringComparison.Ordinal);
            // The sync override is cleared before the final result is evaluated, so it does not
            // leak into later tests or into normal use, whether or not the checks passed.
            _layoutSyncResultOverrideForSmoke = null;
            bool passed =
                unitContractPassed
                && referencePassed
                && realClickRejectionPassed
                && activePassed
                && restoredPassed
                && relinkDisabledPassed
                && relinkLockedPassed
                && relinkLockedActivePassed
                && relinkLockedRestoredPassed
                && lateCancellationPassed
                && programmaticCancellationPassed;
            if (!passed)
            {
                throw new InvalidOperationException(
                    "map-frame button smoke failed: "
                    + $"units={unitContractPassed}, "
                    + $"references={referencePassed}/{realClickRejectionPassed}, "
                    + $"active={activePassed}["
                    + $"{activeStatePassed}/"
                    + $"{activeButtonPassed}/"
                    + $"{activeViewButtonPassed}/"
                    + $"{activeViewButtonText}/"
                    + $"{activeLayoutVisualPassed}/"
                    + $"{liveHostedPassed}], "
                    + $"activeAncestors={activeViewButtonAncestors}, "
                    + $"isActive={LayoutEditor.IsMapFrameActive}, "
                    + $"button={LayoutEditor.MapFrameActivationButtonEnabledForSmoke}, "
                    + $"viewButton={LayoutEditor.MapViewActivationButtonEnabledForSmoke}/"
                    + $"{LayoutEditor.MapViewActivationButtonTextForSmoke}, "
                    + $"live={LayoutEditor.MapFrameLiveVisualPassedForSmoke}, "
                    + $"parent={PreviewWorkspace.Parent?.GetType().Name ?? "null"}, "
                    + $"completed={restoredPassed}, "
                    + $"exceptional={relinkLockedPassed}/"
                    + $"{relinkLockedActivePassed}/"
                    + $"{relinkLockedRestoredPassed}, "
                    + $"relinkDisabled={relinkDisabledPassed}, "
                    + $"lateCancel={lateCancellationPassed}, "
                    + $"programmaticCancel={programmaticCancellationPassed}, "
                    + $"visibility={PreviewWorkspace.Visibility}");
            }
            return passed;
        }

        /// <summary>
        /// Checks that a presented frame can be captured on the preview page, that it holds
        /// non-uniform pixels, and that capturing again on the layout page after a sync gives
        /// identical pixels. It also runs the editor's refresh state machine, the frame-key check
        /// and the stored-snapshot size check.
        /// </summary>
        internal bool RunLayoutCaptureContractForSmoke()
        {
            ActivatePreviewPage();
            // UpdateLayout forces measure and arrange so that ActualWidth and ActualHeight reflect
            // the page switch. The canvas must be auto sized and at least 100×100.
            UpdateLayout();
            if (!double.IsNaN(PreviewCanvas.Width)
                || PreviewCanvas.ActualWidth < 100
                || PreviewCanvas.ActualHeight < 100)
            {
                return false;
            }
            BitmapSource firstCapture = CapturePresentedLayoutFrameBitmap();
            // Converting to Bgra32 means the comparison below reads four bytes per pixel with no
            // padding, because the stride is exactly width × 4.
            var converted = new FormatConvertedBitmap(
                firstCapture,
                PixelFormats.Bgra32,
                null,
                0);
            int stride = converted.PixelWidth * 4;
            byte[] pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            bool visibleContent = false;
            // Each pixel is compared with the first one. A single differing pixel proves the
            // capture is not one flat colour. For example, if the first pixel is transparent
            // black, any opaque pixel sets the flag.
            for (int index = 4; index < pixels.Length; index += 4)
            {
                if (pixels[index] != pixels[0]
                    || pixels[index + 1] != pixels[1]
                    || pixels[index + 2] != pixels[2]
                    || pixels[index + 3] != pixels[3])
                {
                    visibleContent = true;
                    break;
                }
            }

            // The first capture is fed back into the layout with a single legend entry before the
            // page switch, so the second capture reflects this sync.
            LayoutEditor.SyncFromPreview(
                firstCapture,
                new[]
                {
                    new LayoutLegendItemV1 { Name = "规划范围", Color = "#6FCF97" }
                },
                "规划布局图",
                OverviewFeatureThreshold,
                syncMode: LayoutSceneSyncMode.ViewportAndContent);
            ActivateLayoutPage();
            UpdateLayout();
            BitmapSource secondCapture = CapturePresentedLayoutFrameBitmap();
            bool syncContract = LayoutEditor
                .RunLayoutSceneRefreshStateMachineSmoke(firstCapture);
            // Besides visible content, the workspace must stay collapsed in layout mode, both
            // captures must match pixel for pixel, and the stored snapshot must have the first
            // capture's dimensions.
            return firstCapture.PixelWidth >= 100
                && firstCapture.PixelHeight >= 100
                && visibleContent
                && PreviewWorkspace.Visibility == Visibility.Collapsed
                && BitmapPixelsEqual(firstCapture, secondCapture)
                && syncContract
                && RunLayoutSceneFrameKeyContractForSmoke()
                && LayoutEditor.StoredSnapshotSizePassedForSmoke(
                    firstCapture.PixelWidth,
                    firstCapture.PixelHeight);
        }

        /// <summary>
        /// Switches between the preview and layout pages twice while counting synchronization
        /// calls. It passes only if an active layout record exists, no sync ran, layout mode is
        /// active and the status does not report a completed sync. In other words, page switching
        /// alone must not resynchronize the layout.
        /// </summary>
        internal bool RunLayoutEntrySynchronizationContractForSmoke()
        {
            int synchronizationCount = 0;
            // The counting override replaces the real sync result. The finally block always
            // removes it, including when the check throws.
            _layoutSyncResultOverrideForSmoke = _ =>
            {
                synchronizationCount++;
                return (true, string.Empty);
            };
            try
            {
                ActivatePreviewPage();
                ActivateLayoutPage();
                ActivatePreviewPage();
                ActivateLayoutPage();
                if (LayoutEditor.HasActiveLayoutRecord
                    && synchronizationCount == 0
                    && IsLayoutModeActive
                    && !string.Equals(
                        TxtPreviewStatus.Text,
                        "布局已同步",
                        StringComparison.Ordinal))
                {
                    return true;
                }
                throw new InvalidOperationException(
                    "layout entry contract failed: "
                    + $"active={LayoutEditor.HasActiveLayoutRecord}, "
                    + $"sync={synchronizationCount}, "
                    + $"mode={IsLayoutModeActive}, "
                    + $"status={TxtPreviewStatus.Text}, "
                    + LayoutEditor.SessionDiagnosticForSmoke);
            }
            finally
            {
                _layoutSyncResultOverrideForSmoke = null;
            }
        }

        /// <summary>
        /// Wraps the editor's session map-availability check and turns a failure into an exception,
        /// so callers only ever see true.
        /// </summary>
        internal bool RunLayoutSessionAvailabilityContractForSmoke()
        {
            if (!LayoutEditor.RunSessionMapAvailabilityContractForSmoke())
            {
                throw new InvalidOperationException(
                    "layout session availability contract failed");
            }
            return true;
        }

        /// <summary>
        /// Checks how WaitForCurrentPresentedFrameAsync settles in three cases. A wait that sees
        /// its own frame complete returns true. A wait whose request id has been superseded returns
        /// false. A wait that ends in the Degraded stage also returns true. The original data,
        /// stage, projection flag and request id are restored afterwards.
        /// </summary>
        internal bool RunPresentedFrameWaitContractForSmoke()
        {
            GeometryData originalData = _data;
            RenderStage originalStage = _renderStage;
            bool originalProjection = _renderedProjectionReady;
            int originalRequestId = _loadRequestId;
            try
            {
                // Expanding to (0,0) and (100,100) gives the candidate non-empty bounds.
                var candidate = new GeometryData();
                candidate.Expand(0, 0);
                candidate.Expand(100, 100);
                _data = candidate;
                _renderedProjectionReady = false;
                _renderStage = RenderStage.Rasterizing;
                _loadRequestId++;

                // Each wait starts while the stage is Rasterizing and the projection is not ready,
                // so it cannot settle immediately.
                Task<bool> previousFrame = WaitForCurrentPresentedFrameAsync();
                _renderedProjectionReady = true;
                SetRenderStage(RenderStage.Completed);
                // IsCompletedSuccessfully is read straight after SetRenderStage, so the check
                // passes only if the wait settles synchronously within that call.
                bool previousFramePassed =
                    previousFrame.IsCompletedSuccessfully && previousFrame.Result;

                _renderedProjectionReady = false;
                _renderStage = RenderStage.Rasterizing;
                _loadRequestId++;
                Task<bool> missingStage = WaitForCurrentPresentedFrameAsync();
                // The request id is bumped after the wait started, so the completion belongs to a
                // newer load. The wait must settle with false instead of staying pending.
                _loadRequestId++;
                _renderedProjectionReady = true;
                SetRenderStage(RenderStage.Completed);
                bool supersededStageRejected =
                    missingStage.IsCompletedSuccessfully && !missingStage.Result;

                _renderedProjectionReady = false;
                _renderStage = RenderStage.Rasterizing;
                _loadRequestId++;
                Task<bool> degradedPresentation = WaitForCurrentPresentedFrameAsync();
                _renderedProjectionReady = true;
                SetRenderStage(RenderStage.Degraded);
                bool differentCompletionSucceeded =
                    degradedPresentation.IsCompletedSuccessfully
                    && degradedPresentation.Result;

                return previousFramePassed
                    && supersededStageRejected
                    && differentCompletionSucceeded;
            }
            finally
            {
                // Fields are written back directly, not through SetRenderStage, so restoring the
                // state does not raise stage changes or settle other waits.
                _data = originalData;
                _renderStage = originalStage;
                _renderedProjectionReady = originalProjection;
                _loadRequestId = originalRequestId;
            }
        }


        internal void SelectLayoutInspectorTabForSmoke(int index)
        {
            LayoutEditor.SelectInspectorTabForSmoke(index);
        }

        internal bool SelectLayoutElementCategoryForSmoke(
            string elementId,
            string category)
        {
            return LayoutEditor.SelectElementPropertyCategoryForSmoke(
                elementId,
                category);
        }

        /// <summary>
        /// Toggles map-frame activation directly. It reports true only when the frame became active
        /// and the preview workspace moved into the live map host.
        /// </summary>
        internal bool BeginMapFrameActivationForSmoke()
        {
            ToggleLayoutMapFrameActivation();
            return LayoutEditor.IsMapFrameActive
                && ReferenceEquals(
                    PreviewWorkspace.Parent,
                    LayoutEditor.LiveMapHostForSmoke);
        }

        /// <summary>
        /// These static helpers run LayoutPageControl's store, migration and recovery-UI tests
        /// against the given root directory.
        /// </summary>
        internal static bool RunLayoutStoreSmoke(string root)
        {
            return LayoutPageControl.RunStoreSmoke(root);
        }

        internal static bool RunLayoutMigrationSmoke(string root)
        {
            return LayoutPageControl.RunMigrationSmoke(root);
        }

        internal static bool RunLayoutRecoveryUiSmoke(string root)
        {
            return LayoutPageControl.RunRecoveryUiSmoke(root);
        }

        /// <summary>
        /// Renders one export frame synchronously through the native renderer, using a transparent
        /// background and no perf tracing. On success it returns tightly packed Bgra-style rows of
        /// width × 4 bytes. It returns false, with an empty pixel array, when there are no raster
        /// layers or the native frame is rejected. Cancellation throws OperationCanceledException.
        /// </summary>
        private bool TryRenderNativeLayoutExportFrame(
            GeometryData frame,
            Bounds viewport,
            double scale,
            int width,
            int height,
            bool dimmed,
            CancellationToken cancellationToken,
            out byte[] pixels)
        {
            pixels = Array.Empty<byte>();
            cancellationToken.ThrowIfCancellationRequested();

            // With no native raster layers there is nothing to render, so the method returns
            // before a request id is used.
            IReadOnlyList<LayerActivationEventArgs> layers =
                 GetNativeRasterLayers(frame, out _);
            if (layers.Count == 0)
            {
                return false;
            }

            // Interlocked gives each export a unique id from the sequence shared by exports on any
            // thread. The registered callback passes that id to the native Cancel, and a static
            // lambda with state avoids capturing anything.
            int requestId = Interlocked.Increment(ref _layoutExportNativeRequestId);
            CancellationTokenRegistration cancellation =
                cancellationToken.Register(
                    static state => GdbPreviewNative.Cancel((int)state!),
                    requestId);
            NativePreviewFrameResult result = default;
            int strictStride;
            try
            {
                // The native session is used under _nativeSessionLock. The inner finally exits the
                // monitor only after it was entered: if waiting for the lock is cancelled, the
                // exception skips that try.
                EnterMonitorWithCancellation(_nativeSessionLock, cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!TryBuildNativeV4ViewportRequestLocked(
                            layers,
                            viewport,
                            scale,
                            width,
                            height,
                            dimmed,
                            transparentBackground: true,
                            requestId,
                            requireVerifiedFacts: false,
                            disableFrameCacheWhenTileCache: false,
                            out NativePreviewFrameRequestV4 request)
                        || !GdbPreviewNative.TryRenderViewportFrameV5(
                            in request,
                            out result))
                    {
                        return false;
                    }
                }
                finally
                {
                    Monitor.Exit(_nativeSessionLock);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // checked arithmetic turns an overflowing stride or buffer size into an
                // OverflowException instead of a wrapped length.
                strictStride = checked(width * 4);
                // The frame must succeed, have no degradation, match the requested size exactly,
                // have rows at least width × 4 bytes long, and carry a buffer large enough for
                // stride × height bytes.
                if (!result.Succeeded
                    || !IsValidFinalNativeFrame(result)
                    || result.Width != width
                    || result.Height != height
                    || result.Stride < strictStride
                    || result.Pixels.Length < checked(result.Stride * height))
                {
                    return false;
                }
                pixels = new byte[checked(strictStride * height)];
                // When the native rows are padded, they are copied one by one to drop the padding.
                // For example, with width 3 the strict stride is 12. With a native stride of 16,
                // row y is read from byte y × 16 and written to byte y × 12.
                if (result.Stride == strictStride)
                {
                    Buffer.BlockCopy(result.Pixels, 0, pixels, 0, pixels.Length);
                }
                else
                {
                    for (int y = 0; y < height; y++)
                    {
                        Buffer.BlockCopy(
                            result.Pixels,
                            y * result.Stride,
                            pixels,
                            y * strictStride,
                            strictStride);
                    }
                }
                return true;
            }
            finally
            {
                // Disposing the registration means the native Cancel callback cannot fire for this
                // id after the method returns.
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Starts a background native render for the preview viewport and returns true as soon as
        /// it is scheduled. It returns false only when no raster layers are available, with
        /// rejectionReason filled by GetNativeRasterLayers. The frame is presented through the
        /// dispatcher only while its render request id is still current; an empty frame or an
        /// exception falls back to managed drawing, and native-only frames go to recovery.
        /// </summary>
        private bool TryScheduleNativeRasterize(
            GeometryData frame,
            Bounds viewport,
            double scale,
            double offsetX,
            double offsetY,
            double viewW,
            double viewH,
            string rasterKey,
            bool dimmed,
            bool transparentBackground,
            int requestId,
            CancellationToken token,
            out string rejectionReason)
        {
            IReadOnlyList<LayerActivationEventArgs> layers;
            int w;
            int h;
            string layerSummary;

            layers = GetNativeRasterLayers(frame, out rejectionReason);
            if (layers.Count == 0)
            {
                return false;
            }

            LogNativeRuntimeOnce();
            // Viewport sizes are rounded up and clamped to at least 1 pixel. For example, a view
            // 640.2 wide gives w = 641, and a view 0.3 wide gives w = 1.
            w = Math.Max(1, (int)Math.Ceiling(viewW));
            h = Math.Max(1, (int)Math.Ceiling(viewH));
            // This cancels the native request with the previous id, so an older in-flight render
            // of the same sequence stops when a newer one is scheduled.
            GdbPreviewNative.Cancel(requestId - 1);
            layerSummary = string.Join(", ", layers.Select(DescribeLayerForPerf));
            // The token is also passed to Task.Run. If it is already cancelled, the delegate never
            // runs, and neither does its finally block.
            // The render runs off the UI thread; presentation, the managed fallback and native-only
            // recovery run on the dispatcher, and only for the render request that is still
            // current.
            _ = Task.Run(() =>
            {
                const string nativeMode = "native-v5";
                try
                {
                    NativePreviewFrameResult nativeResult = NativePreviewFrameResult.Unavailable;
                    EnterMonitorWithCancellation(_nativeSessionLock, token);
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        if (TryBuildNativeV4ViewportRequestLocked(
                                layers,
                                viewport,
                                scale,
                                w,
                                h,
                                dimmed,
                                transparentBackground,
                                requestId,
                                requireVerifiedFacts: false,
                                disableFrameCacheWhenTileCache: false,
                                out NativePreviewFrameRequestV4 schedulerRequest))
                        {
                            GdbPreviewNative.TryRenderViewportFrameV5(in schedulerRequest, out nativeResult);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(_nativeSessionLock);
                    }
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    _ = Dispatcher.InvokeAsync(
                        () => PresentNativeResult(nativeResult),
                        DispatcherPriority.Render);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    {
                        return;
                    }
                    _ = Dispatcher.InvokeAsync(() => RecoverFromNativeException(ex));
                }

                void PresentNativeResult(NativePreviewFrameResult result)
                {
                    // A newer render request would be overwritten by this frame, so it is dropped.
                    if (requestId != _renderRequestId)
                    {
                        RecordDiscardedRasterFrame(requestId, "已有更新的渲染请求");
                        return;
                    }

                    // An empty frame falls back to managed drawing unless the frame is
                    // native-only, which is cleared and recovered instead.
                    if (result.Width <= 0
                        || result.Height <= 0
                        || result.Stride <= 0
                        || result.Pixels == null
                        || result.Pixels.Length == 0)
                    {
                        if (!frame.NativeRasterOnly)
                        {
                            FallBackToManagedRasterize();
                            return;
                        }

                        DiagnosticsLog.RuntimeHealth($"native-required frame was empty: request={requestId}");
                        ClearRejectedNativePreviewFrame(viewW, viewH, scale, offsetX, offsetY);
                        RecoverNativeRasterFailure(frame, "native-empty-frame");
                        return;
                    }

                    // An invalid or incomplete frame never falls back to managed drawing:
                    // native-only frames are recovered, all others end in Failed.
                    string? rejection = null;
                    if (!IsValidFinalNativeFrame(result))
                    {
                        rejection = "native-invalid-final-frame";
                    }
                    else if (!IsNativeFrameCompleteForPresentation(
                        frame,
                        layers,
                        result,
                        scale,
                        offsetX,
                        offsetY,
                        viewW,
                        viewH,
                        out var nativeIncompleteReason))
                    {
                        rejection = "native-incomplete-frame:" + nativeIncompleteReason;
                    }
                    if (rejection != null)
                    {
                        PerfLog(
                            $"拒绝 native 最终帧 {layerSummary}: {rejection}; " +
                            $"folded={result.FoldedGeometries:N0}, polygonBox={result.PolygonRenderedAsBox:N0}, " +
                            $"polygonPoint={result.PolygonRenderedAsPoint:N0}, budgetSkip={result.SkippedBudgetFeatures:N0}, " +
                            $"rendered=({result.RenderedPixelMinX},{result.RenderedPixelMinY})-({result.RenderedPixelMaxX},{result.RenderedPixelMaxY}), " +
                            $"expected=({result.ExpectedPixelMinX},{result.ExpectedPixelMinY})-({result.ExpectedPixelMaxX},{result.ExpectedPixelMaxY}), " +
                            $"degraded={result.Degraded}");
                        if (frame.NativeRasterOnly)
                        {
                            DiagnosticsLog.RuntimeHealth($"native-required frame rejected: request={requestId}, reason={rejection}");
                            ClearRejectedNativePreviewFrame(viewW, viewH, scale, offsetX, offsetY);
                            RecoverNativeRasterFailure(frame, rejection);
                            return;
                        }

                        SetRenderStage(
                            RenderStage.Failed,
                            "原生光栅渲染失败，当前视口没有完整地图内容",
                            showStatus: true);
                        return;
                    }

                    var wb = new WriteableBitmap(result.Width, result.Height, 96, 96, PixelFormats.Bgra32, null);
                    wb.WritePixels(new Int32Rect(0, 0, result.Width, result.Height), result.Pixels, result.Stride, 0);
                    var perfSummary = $"{nativeMode} {result.ElapsedMilliseconds}ms";
                    if (_previewImage != null)
                    {
                        _previewImage.Source = wb;
                        ApplyFeatureOpacity();
                        StoreRasterCache(rasterKey, wb, result.DrawnFeatures, perfSummary);
                    }
                    _presentedRasterKey = rasterKey;
                    _presentedDrawn = result.DrawnFeatures;
                    _presentedPerfSummary = perfSummary;
                    // Overlays follow the projection the pixels were drawn with, and the stage
                    // completes once all presented state is set.
                    CapturePresentedProjection(scale, offsetX, offsetY, viewW, viewH);
                    ClearTransientPreviewTransform(true);
                    HideFeatureOverlay();
                    UpdateSelectionOverlay(viewW, viewH, scale, offsetX, offsetY);
                    CompleteRenderStage(frame, result.DrawnFeatures, perfSummary, nativeMode);
                    PerfLog(
                        $"{nativeMode.Replace('-', ' ')} 预览 {layerSummary}: scanned={result.ScannedFeatures:N0}, " +
                        $"drawn={result.DrawnFeatures:N0}, vertices={result.DrawnVertices:N0}, pixels={result.WrittenPixels:N0}, " +
                        $"out={w}x{h}, elapsed={result.ElapsedMilliseconds:N0}ms");
                }

                // The managed fallback draws the same frame at this request's viewport and scale.
                void FallBackToManagedRasterize() =>
                    ScheduleManagedRasterize(frame, viewport, 0.5 / Math.Max(scale, 1e-9), scale, offsetX, offsetY, viewW, viewH,
                        rasterKey, dimmed, transparentBackground, requestId, token);

                void RecoverFromNativeException(Exception ex)
                {
                    // A superseded or cancelled request drops the exception; its frame would be
                    // discarded anyway.
                    if (requestId != _renderRequestId || token.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!frame.NativeRasterOnly)
                    {
                        FallBackToManagedRasterize();
                        return;
                    }

                    DiagnosticsLog.RuntimeHealth($"native-required frame threw: request={requestId}, error={ex.Message}");
                    ClearRejectedNativePreviewFrame(viewW, viewH, scale, offsetX, offsetY);
                    RecoverNativeRasterFailure(frame, "native-exception:" + ex.GetType().Name);
                }
            }, token);
            return true;
        }

        /// <summary>
        /// Writes one runtime-health line, once, describing the managed and native assemblies,
        /// native availability and version, the DLL location and the cache root. The flag is set
        /// before anything is probed, so a failure while building the line is never retried.
        /// </summary>
        private void LogNativeRuntimeOnce()
        {
            if (_nativeRuntimeLogged)
            {
                return;
            }
            _nativeRuntimeLogged = true;
            // The DLL is looked for first in the base directory and then in its lib subfolder. If
            // neither file exists, the lib path is the one reported, with nativeDllExists false.
            string nativePath = Path.Combine(AppContext.BaseDirectory, "gdbpreview_native.dll");
            if (!File.Exists(nativePath))
            {
                nativePath = Path.Combine(AppContext.BaseDirectory, "lib", "gdbpreview_native.dll");
            }
            string line =
                "native runtime: "
                + $"appAssembly={Assembly.GetExecutingAssembly().Location}, "
                + $"nativeWrapper={typeof(GdbPreviewNative).Assembly.Location}, "
                + $"nativeAvailable={GdbPreviewNative.IsAvailable}, "
                + $"nativeVersion={GdbPreviewNative.Version}, "
                + $"nativeDll={nativePath}, "
                + $"nativeDllExists={File.Exists(nativePath)}, "
                + $"cacheRoot={PreviewCacheManager.GetNativeCacheRoot()}, "
                + $"cacheSemanticVersion=screen-accurate-v5";
            DiagnosticsLog.RuntimeHealth(line);
            PerfLog(line);
        }

        /// <summary>
        /// A frame counts as final only if the renderer reports no degradation and every fold,
        /// substitution and budget-skip counter is zero. A single polygon drawn as a box is enough
        /// to reject it.
        /// </summary>
        private static bool IsValidFinalNativeFrame(NativePreviewFrameResult result)
        {
            return !result.Degraded
                && result.FoldedGeometries == 0
                && result.FoldedPolygons == 0
                && result.FoldedLines == 0
                && result.PolygonRenderedAsBox == 0
                && result.PolygonRenderedAsPoint == 0
                && result.SkippedBudgetFeatures == 0;
        }

        /// <summary>
        /// Decides whether the rendered pixel extent covers enough of the area the frame should
        /// fill. It returns true without measuring when the frame is not native-raster-only, the
        /// result is empty, or there are neither grid facts nor polygon coverage. Otherwise both
        /// axes must be at least 98% covered.
        /// </summary>
        private static bool IsNativeFrameCompleteForPresentation(
            GeometryData frame,
            IReadOnlyList<LayerActivationEventArgs> layers,
            NativePreviewFrameResult result,
            double scale,
            double offsetX,
            double offsetY,
            double viewW,
            double viewH,
            out string reason)
        {
            reason = string.Empty;
            if (frame == null
                || !frame.NativeRasterOnly
                || result.Width <= 0
                || result.Height <= 0)
            {
                return true;
            }

            // Polygon coverage needs a polygon layer and any layer at or above the tile-cache
            // feature threshold. These conditions are checked independently, so the two do not
            // have to be the same layer.
            bool polygonCoverage = layers.Any(IsPolygonLayer)
                && layers.Any(static layer => layer.RowCount.GetValueOrDefault() >= NativeL1TileCacheFeatureThreshold);
            if (!result.GridFactsAccepted && !polygonCoverage)
            {
                return true;
            }

            bool expectedAvailable = TryGetPixelBounds(
                result.ExpectedPixelMinX,
                result.ExpectedPixelMinY,
                result.ExpectedPixelMaxX,
                result.ExpectedPixelMaxY,
                out PixelBounds expected);
            bool projectedAvailable = TryProjectFrameBoundsToPixelBounds(
                frame,
                result.Width,
                result.Height,
                scale,
                offsetX,
                offsetY,
                out PixelBounds projected);
            PixelBounds required;
            // The required area is chosen in this order. With accepted grid facts, the projected
            // frame bounds are preferred. Otherwise the native expected bounds are used, with the
            // projected bounds as a fallback. If neither exists, the frame passes.
            if (result.GridFactsAccepted && projectedAvailable)
            {
                required = projected;
            }
            else if (expectedAvailable)
            {
                required = expected;
            }
            else if (projectedAvailable)
            {
                required = projected;
            }
            else
            {
                return true;
            }
            // Shrinking the required area by one pixel on each side allows for edge rounding
            // between the projected and rasterized extents.
            required = InsetPixelBounds(required, 1);

            if (!TryGetPixelBounds(
                result.RenderedPixelMinX,
                result.RenderedPixelMinY,
                result.RenderedPixelMaxX,
                result.RenderedPixelMaxY,
                out PixelBounds rendered))
            {
                reason = "renderedPixelBounds invalid";
                return false;
            }

            // Widths are inclusive pixel counts. For example, required 10..109 gives 100 pixels.
            // Rendered 12..109 covers 98 pixels, a ratio of 0.98, which passes. Rendered 13..109
            // covers 97, or 0.97, which fails.
            int requiredWidth = Math.Max(1, required.MaxX - required.MinX + 1);
            int requiredHeight = Math.Max(1, required.MaxY - required.MinY + 1);
            int coveredWidth = Math.Max(
                0,
                Math.Min(rendered.MaxX, required.MaxX) - Math.Max(rendered.MinX, required.MinX) + 1);
            int coveredHeight = Math.Max(
                0,
                Math.Min(rendered.MaxY, required.MaxY) - Math.Max(rendered.MinY, required.MinY) + 1);
            double widthRatio = (double)coveredWidth / requiredWidth;
            double heightRatio = (double)coveredHeight / requiredHeight;
            if (widthRatio >= 0.98 && heightRatio >= 0.98)
            {
                return true;
            }

            reason = $"boundsCoverage width={widthRatio:0.###}, height={heightRatio:0.###}";
            return false;
        }

        /// <summary>
        /// Measures how much of the native expected extent, shrunk by one pixel, the rendered
        /// extent covers. The ratios are output even when they fall short. True requires at least
        /// 95% on both axes. If either bounds set is invalid, it returns false with both ratios at
        /// 0.
        /// </summary>
        private static bool TryComputeNativeResultPixelCoverage(
            NativePreviewFrameResult result,
            out double widthRatio,
            out double heightRatio)
        {
            widthRatio = 0;
            heightRatio = 0;
            if (!TryGetPixelBounds(result.ExpectedPixelMinX, result.ExpectedPixelMinY, result.ExpectedPixelMaxX, result.ExpectedPixelMaxY, out PixelBounds expected)
                || !TryGetPixelBounds(result.RenderedPixelMinX, result.RenderedPixelMinY, result.RenderedPixelMaxX, result.RenderedPixelMaxY, out PixelBounds rendered))
            {
                return false;
            }
            expected = InsetPixelBounds(expected, 1);

            int expectedWidth = Math.Max(1, expected.MaxX - expected.MinX + 1);
            int expectedHeight = Math.Max(1, expected.MaxY - expected.MinY + 1);
            // Non-overlapping extents give a negative count, which is clamped to 0, so the ratio
            // is 0 instead of negative.
            int coveredWidth = Math.Max(0, Math.Min(rendered.MaxX, expected.MaxX) - Math.Max(rendered.MinX, expected.MinX) + 1);
            int coveredHeight = Math.Max(0, Math.Min(rendered.MaxY, expected.MaxY) - Math.Max(rendered.MinY, expected.MinY) + 1);
            widthRatio = (double)coveredWidth / expectedWidth;
            heightRatio = (double)coveredHeight / expectedHeight;
            return widthRatio >= 0.95 && heightRatio >= 0.95;
        }
        // ---- Layout mode hand-off: the control shows either the preview or LayoutEditor and
        // ---- forwards the host's layout calls to it.

        /// <summary>
        /// Raised with true when the layout page becomes active and false for the preview page.
        /// </summary>
        public event Action<bool>? ViewModeChanged;

        public event Action? LayoutTargetChanged;

        /// <summary>
        /// Forwarded from LayoutEditor.LayoutSceneSwitchRequested; MainWindow restores the scene.
        /// </summary>
        internal event Func<LayoutSceneSwitchRequestedEventArgs, Task<bool>>? LayoutSourceSwitchRequested;

        private bool _layoutModeActive;
        /// <summary>
        /// True between a map-frame activation and the settle of its first frame
        /// (CompletePendingLayoutMapFrameActivation).
        /// </summary>
        private bool _layoutMapFrameActivationPending;

        internal bool IsLayoutModeActive => _layoutModeActive;

        internal bool HasActiveLayoutRecord => LayoutEditor.HasActiveLayoutRecord;

        private void InitializeLayoutMode()
        {
            LayoutEditor.SyncCurrentViewRequested += () =>
                SynchronizeLayoutCoreAsync(LayoutSceneSyncMode.ViewportAndContent, null, CancellationToken.None);
            LayoutEditor.MapFrameActivationRequested += (_, _) => ToggleLayoutMapFrameActivation();
            LayoutEditor.LiveMapFrameSizeChanged += (_, _) => RefreshAfterHostResize();
            LayoutEditor.LayoutTargetChanged += (_, _) => LayoutTargetChanged?.Invoke();
            LayoutEditor.LayoutSceneSwitchRequested += args =>
                LayoutSourceSwitchRequested?.Invoke(args) ?? Task.FromResult(false);
            LayoutEditor.ExportMapSnapshotRequested += RenderLayoutExportMapSnapshotAsync;
            LayoutEditor.AttachRecordToolbar(LayoutHeaderToolsHost);
            ShowPreviewMode();
        }

        private void ShowLayoutMode()
        {
            _layoutModeActive = true;
            BtnLayoutMode.IsChecked = true;
            BtnPreviewMode.IsChecked = false;
            LayoutEditor.Visibility = Visibility.Visible;
            LayoutHeaderToolsHost.Visibility = Visibility.Visible;
            PreviewToolsPanel.Visibility = Visibility.Collapsed;
            PreviewFooterTools.Visibility = Visibility.Collapsed;
            // A live map frame hosts the workspace inside the layout: it stays visible there.
            PreviewWorkspace.Visibility = LayoutEditor.IsMapFrameActive ? Visibility.Visible : Visibility.Collapsed;
            LayoutEditor.SetModeActive(true);
        }

        private void ShowPreviewMode()
        {
            _layoutModeActive = false;
            BtnLayoutMode.IsChecked = false;
            BtnPreviewMode.IsChecked = true;
            LayoutEditor.Visibility = Visibility.Collapsed;
            LayoutHeaderToolsHost.Visibility = Visibility.Collapsed;
            PreviewToolsPanel.Visibility = Visibility.Visible;
            PreviewFooterTools.Visibility = Visibility.Visible;
            PreviewWorkspace.Visibility = Visibility.Visible;
            LayoutEditor.SetModeActive(false);
        }

        /// <summary>
        /// A page switch never synchronizes the layout.
        /// </summary>
        internal void ActivateLayoutPage()
        {
            ShowLayoutMode();
            ViewModeChanged?.Invoke(true);
        }

        internal void ActivatePreviewPage()
        {
            if (LayoutEditor.IsMapFrameActive)
                CompleteLayoutMapFrameActivation();
            ShowPreviewMode();
            ViewModeChanged?.Invoke(false);
        }

        private void BtnPreviewMode_Click(object sender, RoutedEventArgs e)
        {
            if (!_layoutModeActive)
            {
                BtnPreviewMode.IsChecked = true;
                return;
            }
            if (!ResolveUnsavedLayoutBeforeExternalTransition())
            {
                // The user kept the layout page: the toggles go back to it.
                BtnPreviewMode.IsChecked = false;
                BtnLayoutMode.IsChecked = true;
                return;
            }
            ActivatePreviewPage();
        }

        private void BtnLayoutMode_Click(object sender, RoutedEventArgs e)
        {
            ActivateLayoutPage();
        }

        internal void AttachLayoutInspector(ContentControl host) => LayoutEditor.AttachInspector(host);

        internal void SetLayoutDataSource(string? dataSourcePath)
        {
            _layoutDataSourceBindingRequestCount++;
            LayoutEditor.SetDataSource(dataSourcePath ?? string.Empty);
        }

        internal void SetLayoutSessionMapAvailable(bool available)
        {
            _layoutSessionMapAvailableByHost = available;
            LayoutEditor.SetSessionMapAvailable(available);
        }

        internal bool ResolveUnsavedLayoutBeforeExternalTransition()
            => LayoutEditor.ResolveUnsavedChangesBeforeExternalTransition();

        internal bool SelectLayoutRecord(string layoutId) => LayoutEditor.SelectLayoutRecord(layoutId);

        internal void BeginLayoutSceneRefresh(int generation) => LayoutEditor.BeginLayoutSceneRefresh(generation);

        internal void FailLayoutSceneRefresh(int generation) => LayoutEditor.FailLayoutSceneRefresh(generation);

        internal void ClearLayoutSceneMap(LayoutSceneSyncMode syncMode, int generation)
            => LayoutEditor.ClearMapScene(syncMode, generation);

        /// <summary>
        /// Shows a frame of the same scene kept from an earlier sync, while it is still alive.
        /// </summary>
        internal bool TryPresentCachedLayoutScene(int generation, IReadOnlyList<LayerActivationEventArgs> layers)
        {
            if (!TryBuildLayoutSceneFrameKey(layers, out var key) ||
                !_layoutSceneFrameCache.TryGetValue(key, out var reference) ||
                !reference.TryGetTarget(out var bitmap))
                return false;
            TouchLayoutSceneFrameCache(key);
            return LayoutEditor.TryPresentCachedLayoutScene(generation, bitmap);
        }

        /// <summary>
        /// Refresh generations of the control's own symbology and edit redraws start far above the
        /// host's, so the two never collide.
        /// </summary>
        private int BeginStandaloneLayoutSceneRefresh(IReadOnlyList<LayerActivationEventArgs> layers)
        {
            var generation = ++_standaloneLayoutRefreshGeneration;
            LayoutEditor.BeginLayoutSceneRefresh(generation);
            return generation;
        }

        internal Task<bool> SynchronizeLayoutAfterSceneContentChangeAsync(int? refreshGeneration, CancellationToken cancellationToken = default)
            => SynchronizeLayoutCoreAsync(LayoutSceneSyncMode.ContentOnly, refreshGeneration, cancellationToken);

        internal Task<bool> SynchronizeLayoutAfterSceneContentChangeAsync(CancellationToken cancellationToken)
            => SynchronizeLayoutAfterSceneContentChangeAsync(null, cancellationToken);

        internal Task<bool> SynchronizeLayoutAfterMapNavigationAsync(CancellationToken cancellationToken)
            => SynchronizeLayoutCoreAsync(LayoutSceneSyncMode.ViewportAndContent, null, cancellationToken);

        /// <summary>
        /// Pushes the presented frame, legend, viewport and layer sources into the layout. Nothing is
        /// awaited before the frame wait, so the smoke override runs synchronously.
        /// </summary>
        private async Task<bool> SynchronizeLayoutCoreAsync(
            LayoutSceneSyncMode mode,
            int? refreshGeneration,
            CancellationToken cancellationToken)
        {
            if (!IsLayoutModeActive)
                return false;
            if (mode == LayoutSceneSyncMode.ViewportAndContent && LayoutEditor.IsMapExtentLocked)
            {
                TxtPreviewStatus.Text = "地图框已锁定";
                return false;
            }
            if (_layoutSyncResultOverrideForSmoke is { } overrideResult)
            {
                var (overrideOk, overrideMessage) = overrideResult(mode);
                if (overrideOk)
                    TxtPreviewStatus.Text = "布局已同步";
                else
                    _lastLayoutSyncFailureForSmoke = overrideMessage;
                return overrideOk;
            }

            if (!await WaitForCurrentPresentedFrameAsync(cancellationToken).ConfigureAwait(true))
                return false;

            var bitmap = CapturePresentedLayoutFrameBitmap();
            var viewport = CaptureLayoutViewport(0);
            IReadOnlyList<LayerActivationEventArgs> layers = _activeLayers is { Count: > 0 } active
                ? active
                : _current != null ? new[] { _current } : Array.Empty<LayerActivationEventArgs>();
            var mapLayers = layers
                .Select(layer => new LayoutMapLayerSourceV1(
                    layer.GdbPath ?? string.Empty,
                    layer.StableLayerId,
                    layer.LayerName,
                    layer.DataSourceKind.ToString(),
                    Convert.ToBase64String(PrestyleSerializer.Serialize(SymbologySystem.ResolveDocument(layer, out _)))))
                .ToArray();
            var ok = LayoutEditor.SyncFromPreview(
                bitmap,
                BuildLayoutLegendItems(),
                _current?.LayerName ?? string.Empty,
                viewport?.ScaleDenominator ?? 0,
                mapLayers,
                viewport,
                mode,
                refreshGeneration);
            if (!ok)
                return false;
            if (TryBuildLayoutSceneFrameKey(layers, out var key))
            {
                StoreLayoutSceneFrame(key, bitmap);
                _lastCommittedLayoutSceneKey = key;
            }
            TxtPreviewStatus.Text = "布局已同步";
            return true;
        }

        internal BitmapSource? CaptureCurrentLayoutRuntimeSnapshot() => CapturePresentedLayoutFrameBitmap();

        /// <summary>
        /// Starts, keeps or ends the live map frame: inactive → activate (pending until its frame
        /// settles), pending → nothing, active → end.
        /// </summary>
        internal void ToggleLayoutMapFrameActivation()
        {
            if (LayoutEditor.IsMapFrameActive)
            {
                if (!_layoutMapFrameActivationPending)
                    CompleteLayoutMapFrameActivation();
                return;
            }
            if (!CanActivateRequestedLayoutViewport())
                return;

            var generation = ++_layoutMapFrameActivationGeneration;
            _layoutMapFrameActivationPending = true;
            ModeWorkspaceHost.Children.Remove(PreviewWorkspace);
            PreviewWorkspace.Visibility = Visibility.Visible;
            LayoutEditor.SetMapFrameActive(true, PreviewWorkspace);
            ApplyRequestedLayoutViewport();
            _ = CompleteLayoutMapFrameActivationWhenSettledAsync(generation);
        }

        private async Task CompleteLayoutMapFrameActivationWhenSettledAsync(long generation)
        {
            await WaitForCurrentPresentedFrameAsync().ConfigureAwait(true);
            CompletePendingLayoutMapFrameActivation(generation);
        }

        /// <summary>
        /// Ends a pending activation of this generation: with the extent locked the frame simply
        /// stays active; otherwise the view is synchronized and a failed sync ends the frame.
        /// </summary>
        internal void CompletePendingLayoutMapFrameActivation(long generation)
        {
            if (!_layoutMapFrameActivationPending || generation != _layoutMapFrameActivationGeneration)
                return;
            _layoutMapFrameActivationPending = false;
            if (LayoutEditor.IsMapExtentLocked)
                return;
            _ = SynchronizePendingLayoutMapFrameAsync(generation);
        }

        private async Task SynchronizePendingLayoutMapFrameAsync(long generation)
        {
            var ok = await SynchronizeLayoutCoreAsync(LayoutSceneSyncMode.ViewportAndContent, null, CancellationToken.None).ConfigureAwait(true);
            if (!ok && generation == _layoutMapFrameActivationGeneration && LayoutEditor.IsMapFrameActive)
                EndLayoutMapFrame();
        }

        /// <summary>
        /// Ends the live map frame, syncing from the view first unless the extent is locked or the
        /// activation is still pending; a late CompletePendingLayoutMapFrameActivation of the old
        /// generation then does nothing.
        /// </summary>
        internal void CompleteLayoutMapFrameActivation()
        {
            if (!LayoutEditor.IsMapFrameActive)
                return;
            if (!_layoutMapFrameActivationPending && !LayoutEditor.IsMapExtentLocked)
                _ = SynchronizeLayoutCoreAsync(LayoutSceneSyncMode.ViewportAndContent, null, CancellationToken.None);
            EndLayoutMapFrame();
        }

        private void EndLayoutMapFrame()
        {
            _layoutMapFrameActivationPending = false;
            _layoutMapFrameActivationGeneration++;
            LayoutEditor.SetMapFrameActive(false, null);
            if (PreviewWorkspace.Parent is Panel parent && !ReferenceEquals(parent, ModeWorkspaceHost))
                parent.Children.Remove(PreviewWorkspace);
            if (PreviewWorkspace.Parent == null)
                ModeWorkspaceHost.Children.Insert(0, PreviewWorkspace);
            PreviewWorkspace.Visibility = IsLayoutModeActive ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Settled: the presented frame belongs to this load and finished (also with limitations or
        /// degraded).
        /// </summary>
        private bool IsCurrentPresentedFrameSettled(int loadId)
            => loadId == Volatile.Read(ref _loadRequestId)
               && _renderedProjectionReady
               && _renderStage is RenderStage.Completed or RenderStage.CompleteWithLimitations or RenderStage.Degraded;

        /// <summary>
        /// Terminal: the load was superseded, or the stage is neither busy nor settled.
        /// </summary>
        private bool IsRenderStageTerminalFor(RenderStage stage, int loadId)
            => loadId != Volatile.Read(ref _loadRequestId)
               || (!IsBusyRenderStage(stage)
                   && stage is not (RenderStage.Completed or RenderStage.CompleteWithLimitations or RenderStage.Degraded));

        internal bool IsLayoutInspectorHostedBy(ContentControl host) => LayoutEditor.IsInspectorHostedBy(host);

        internal string LayoutSessionDiagnosticForSmoke => LayoutEditor.SessionDiagnosticForSmoke;

        internal void FlushPendingLayoutSaveForSmoke() => LayoutEditor.FlushPendingSaveForSmoke();
    }
}
