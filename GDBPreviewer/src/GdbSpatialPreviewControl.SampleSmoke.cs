/*
 * Smoke-test and styling helpers for the spatial preview control: they read layer rows inside a
 * viewport through data-source sessions, turn WKB and attribute strings into points, parts and
 * annotation labels in a GeometryData frame, and rasterize frames to check the rendered output.
 * The annotation path resolves field positions first, reads rows with those fields (optionally
 * spread over a tile grid), then appends labels. The two self-checks swap the control's selection
 * and layer state for a test frame and always restore it, and they hold _rasterLock around every
 * use of the shared _fastRenderer. BuildFeatureRenderFacts evaluates per-feature style values for
 * each active layer, with a cached full-extent fallback when the viewport read returns nothing.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser
{
    public partial class GdbSpatialPreviewControl : UserControl
    {
        /// <summary>
        /// Builds a viewport of the given device size centred on the middle of dataBounds, not
        /// fitted to it, so the extent depends only on the scale and the view size. Scale
        /// denominators of zero or less are clamped to 1. For example, an 800 by 600 view gives
        /// half-extents of 400 and 300 device pixels multiplied by the metres per pixel at that
        /// scale.
        /// </summary>
        private static Bounds BuildScaleViewport(Bounds dataBounds, long scaleDenominator, double viewW, double viewH)
        {
            // Ground metres covered by one device pixel, which grows linearly with the scale
            // denominator.
            double metersPerDevicePixel = Math.Max(1L, scaleDenominator) * CssMetersPerPixelAt96Dpi;
            double halfW = viewW * metersPerDevicePixel * 0.5;
            double halfH = viewH * metersPerDevicePixel * 0.5;
            double cx = (dataBounds.MinX + dataBounds.MaxX) * 0.5;
            double cy = (dataBounds.MinY + dataBounds.MaxY) * 0.5;
            return new Bounds(
                cx - halfW,
                cy - halfH,
                cx + halfW,
                cy + halfH);
        }

        /// <summary>
        /// Parses each record's WKB, appends its geometry to data while drawing down the shared
        /// vertexBudget, and tags the new entries with layerId. The return value is rows.Count,
        /// which includes skipped rows. The number of rejected rows is reported separately through
        /// skippedWkb.
        /// </summary>
        private static int AppendSmokeGeometryRows(
            IReadOnlyList<FeatureRecord> rows,
            GeometryData data,
            int layerId,
            ref int vertexBudget,
            out int skippedWkb,
            out long appendMilliseconds)
        {
            skippedWkb = 0;
            var stopwatch = Stopwatch.StartNew();
            foreach (FeatureRecord record in rows)
            {
                WkbReader.Geometry geometry = WkbReader.Parse(record.Wkb);
                // Unparseable WKB is counted as skipped and adds nothing to the frame.
                if (geometry == null)
                {
                    skippedWkb++;
                    continue;
                }

                // Counts are captured before the append, so the loops below relabel only the
                // entries this record added and leave earlier layers' ids alone.
                int beforePointCount = data.Points.Count;
                int beforeLineCount = data.PolylineParts.Count;
                int beforePolygonCount = data.PolygonParts.Count;
                // A false result, such as an exhausted vertex budget, skips the record without
                // counting it as a feature.
                if (!AppendWkbGeometry(data, geometry, ref vertexBudget))
                {
                    skippedWkb++;
                    continue;
                }

                data.FeatureCount++;
                data.TagFeature(record.Fid);
                for (int i = beforePointCount; i < data.PointLayerIds.Count; i++)
                {
                    data.PointLayerIds[i] = layerId;
                }
                for (int i = beforeLineCount; i < data.PolylineLayerIds.Count; i++)
                {
                    data.PolylineLayerIds[i] = layerId;
                }
                for (int i = beforePolygonCount; i < data.PolygonLayerIds.Count; i++)
                {
                    data.PolygonLayerIds[i] = layerId;
                }
            }
            stopwatch.Stop();
            appendMilliseconds = stopwatch.ElapsedMilliseconds;
            return rows.Count;
        }

        /// <summary>
        /// Turns point-WKB annotation rows into AnnotationLabel entries tagged with layerId and
        /// grows the frame bounds to cover each anchor. Missing or unparseable attributes fall
        /// back: the text becomes "L-" plus the FID, the angle 0, the font size 12, the font name
        /// "Arial" and the class 0. fields holds positions into record.Values, as produced by
        /// ResolveAnnotationSmokeFieldIndexes.
        /// </summary>
        private static int AppendSmokeAnnotationRows(
            IReadOnlyList<FeatureRecord> rows,
            AnnotationSmokeFieldIndexes fields,
            GeometryData data,
            int layerId,
            out int skippedWkb,
            out long appendMilliseconds)
        {
            skippedWkb = 0;
            var stopwatch = Stopwatch.StartNew();
            foreach (FeatureRecord record in rows)
            {
                // Only 2D point WKB with finite coordinates is accepted. Any other geometry is
                // counted as skipped.
                if (!TryReadPointWkb(record.Wkb, out double x, out double y))
                {
                    skippedWkb++;
                    continue;
                }

                data.AnnotationLabels.Add(new AnnotationLabel(
                    x,
                    y,
                    ReadString(record.Values, fields.TextValueIndex) ?? ("L-" + record.Fid.ToString(CultureInfo.InvariantCulture)),
                    record.Fid,
                    ReadDouble(record.Values, fields.AngleValueIndex, 0),
                    ReadDouble(record.Values, fields.FontSizeValueIndex, 12),
                    ReadString(record.Values, fields.FontNameValueIndex) ?? "Arial",
                    false,
                    false,
                    false,
                    null,
                    null,
                    0,
                    0,
                    ReadInt(record.Values, fields.ClassValueIndex, 0),
                    layerId));
                // Keeps the frame extent covering every label anchor, so later fitting and
                // viewport counts include annotation-only layers.
                data.Expand(x, y);
            }
            // Only accepted rows count as features. For example, 50 rows with 3 skipped add 47.
            data.FeatureCount += rows.Count - skippedWkb;
            stopwatch.Stop();
            appendMilliseconds = stopwatch.ElapsedMilliseconds;
            return rows.Count;
        }

        /// <summary>
        /// Maps the five annotation attributes to positions in the compact value array that a read
        /// returns when it asks only for the requested source fields. Each distinct source field
        /// index is requested once, and an attribute's value is its position in that request list.
        /// For example, if TextString is field 7 and Angle is field 3, requested becomes [7, 3],
        /// text resolves to 0 and angle to 1. An attribute that is not found stays at -1, so
        /// ReadString yields null for it.
        /// </summary>
        private static AnnotationSmokeFieldIndexes ResolveAnnotationSmokeFieldIndexes(LayerDescriptor layer)
        {
            var requested = new List<int>(5);
            int Add(string name)
            {
                int index = FindFieldIndex(layer, name);
                if (index < 0)
                {
                    return -1;
                }
                // A repeated source index is not requested twice. Both names then share one value
                // position.
                if (!requested.Contains(index))
                {
                    requested.Add(index);
                }

                return requested.IndexOf(index);
            }

            int textValueIndex = Add("TextString");
            int classValueIndex = Add("AnnotationClassID");
            int angleValueIndex = Add("Angle");
            int fontSizeValueIndex = Add("FontSize");
            int fontNameValueIndex = Add("FontName");
            return new AnnotationSmokeFieldIndexes(
                requested.ToArray(),
                textValueIndex,
                classValueIndex,
                angleValueIndex,
                fontSizeValueIndex,
                fontNameValueIndex);
        }

        /// <summary>
        /// Opens a fresh session for this single read and disposes it when the method returns. The
        /// stopwatch starts after the open, so the reported milliseconds cover only the bounded
        /// read.
        /// </summary>
        private static SmokeRowsInBoundsResult ReadSmokeRowsInBounds(string samplePath, int layerIndex, Bounds viewport, int fieldCount, bool geometryOnly)
        {
            using IDataSourceSession session = NativeDataSourceGateway.Open(samplePath, PreviewerDataSourceKind.Gdb);
            var stopwatch = Stopwatch.StartNew();
            IReadOnlyList<FeatureRecord> rows = session.ReadFeaturesInBounds(
                layerIndex,
                viewport.MinX,
                viewport.MinY,
                viewport.MaxX,
                viewport.MaxY,
                fieldCount,
                geometryOnly,
                0);
            stopwatch.Stop();
            return new SmokeRowsInBoundsResult(rows, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Reads with the annotation field subset and passes 0 as maxFeatures, the same value that
        /// ReadSmokeRowsInBoundsDistributed hands off for a non-positive cap.
        /// </summary>
        private static SmokeRowsInBoundsResult ReadSmokeRowsInBounds(
            string samplePath,
            int layerIndex,
            Bounds viewport,
            AnnotationSmokeFieldIndexes fields)
        {
            return ReadSmokeRowsInBounds(samplePath, layerIndex, viewport, fields, 0);
        }

        /// <summary>
        /// Like the field-count overload, but it requests only fields.SourceFieldIndexes, so
        /// record.Values lines up with the positions in fields.
        /// </summary>
        private static SmokeRowsInBoundsResult ReadSmokeRowsInBounds(
            string samplePath,
            int layerIndex,
            Bounds viewport,
            AnnotationSmokeFieldIndexes fields,
            int maxFeatures)
        {
            using IDataSourceSession session = NativeDataSourceGateway.Open(samplePath, PreviewerDataSourceKind.Gdb);
            var stopwatch = Stopwatch.StartNew();
            IReadOnlyList<FeatureRecord> rows = session.ReadFeaturesInBounds(
                layerIndex,
                viewport.MinX,
                viewport.MinY,
                viewport.MaxX,
                viewport.MaxY,
                fields.SourceFieldIndexes,
                maxFeatures);
            stopwatch.Stop();
            return new SmokeRowsInBoundsResult(rows, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Spreads a capped read over a 16 by 16 grid of tiles, so the cap samples the whole
        /// viewport instead of filling up from one area. Each tile asks for at most
        /// ceil(maxFeatures / 256) rows; for example, maxFeatures 1000 gives 4 per tile. Rows are
        /// deduplicated by FID because features that cross tile edges come back from several tiles.
        /// Cancellation is checked before every tile and every row.
        /// </summary>
        private static SmokeRowsInBoundsResult ReadSmokeRowsInBoundsDistributed(
            string samplePath,
            int layerIndex,
            Bounds viewport,
            AnnotationSmokeFieldIndexes fields,
            int maxFeatures,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A non-positive cap skips tiling and does a single read of the whole viewport.
            if (maxFeatures <= 0)
            {
                return ReadSmokeRowsInBounds(samplePath, layerIndex, viewport, fields);
            }

            const int tilesPerAxis = 16;
            // The 256 tiles share the cap evenly, rounded up, with at least one row per tile.
            int perTileLimit = Math.Max(1, (int)Math.Ceiling(maxFeatures / 256d));
            var rows = new List<FeatureRecord>(maxFeatures);
            var observedFeatureIds = new HashSet<long>();
            using IDataSourceSession session = NativeDataSourceGateway.Open(samplePath, PreviewerDataSourceKind.Gdb);
            var stopwatch = Stopwatch.StartNew();
            // A minimum span of 1e-9 keeps the tile edges distinct when the viewport is a point or
            // a line.
            double width = Math.Max(viewport.MaxX - viewport.MinX, 1e-9);
            double height = Math.Max(viewport.MaxY - viewport.MinY, 1e-9);
            // Both loops stop as soon as the cap is reached, so remaining tiles are never queried.
            for (int yTile = 0; yTile < tilesPerAxis && rows.Count < maxFeatures; yTile++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Tile edges are computed from the tile index instead of by adding steps, so the
                // last tile ends exactly at viewport.MaxY without rounding drift.
                double y0 = viewport.MinY + height * yTile / tilesPerAxis;
                double y1 = viewport.MinY + height * (yTile + 1) / tilesPerAxis;
                for (int xTile = 0; xTile < tilesPerAxis && rows.Count < maxFeatures; xTile++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    double x0 = viewport.MinX + width * xTile / tilesPerAxis;
                    double x1 = viewport.MinX + width * (xTile + 1) / tilesPerAxis;
                    IReadOnlyList<FeatureRecord> tileRows = session.ReadFeaturesInBounds(
                        layerIndex,
                        x0,
                        y0,
                        x1,
                        y1,
                        fields.SourceFieldIndexes,
                        perTileLimit);
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (FeatureRecord row in tileRows)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // HashSet.Add returns false for an FID already taken from an earlier tile.
                        if (!observedFeatureIds.Add(row.Fid))
                        {
                            continue;
                        }
                        rows.Add(row);
                        if (rows.Count >= maxFeatures)
                        {
                            break;
                        }
                    }
                }
            }
            stopwatch.Stop();
            return new SmokeRowsInBoundsResult(rows, stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Matches the field name case-insensitively and returns the first match's Index, or -1
        /// when there is none.
        /// </summary>
        private static int FindFieldIndex(LayerDescriptor layer, string name)
        {
            return layer.Fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;
        }

        /// <summary>
        /// Out-of-range indexes, including the -1 for an unresolved field, yield null instead of
        /// throwing.
        /// </summary>
        private static string ReadString(IReadOnlyList<string> values, int index)
        {
            return index >= 0 && index < values.Count ? values[index] : null;
        }

        /// <summary>
        /// Parses with the invariant culture, so "12.5" reads as 12.5 on any locale. Null, empty or
        /// unparseable text returns fallback.
        /// </summary>
        private static double ReadDouble(IReadOnlyList<string> values, int index, double fallback)
        {
            return double.TryParse(ReadString(values, index), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
        }

        /// <summary>
        /// Parses with the invariant culture and integer style. Null, empty, decimal or
        /// out-of-range text returns fallback.
        /// </summary>
        private static int ReadInt(IReadOnlyList<string> values, int index, int fallback)
        {
            return int.TryParse(ReadString(values, index), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
        }

        /// <summary>
        /// Reads a WKB point: 1 byte order, 4 bytes type and two 8-byte doubles, which is why fewer
        /// than 21 bytes is rejected. Returns false with x and y at 0 for anything that is not a
        /// point. A point that has NaN or infinite coordinates returns false but keeps the parsed
        /// values in x and y.
        /// </summary>
        private static bool TryReadPointWkb(byte[] wkb, out double x, out double y)
        {
            x = 0;
            y = 0;
            if (wkb == null || wkb.Length < 21)
            {
                return false;
            }

            // Byte order flag 1 means little-endian. Any other value is treated as big-endian.
            bool little = wkb[0] == 1;
            // Taking the type modulo 1000 maps the ISO Z, M and ZM point codes (1001, 2001, 3001)
            // to 1. Extra ordinates are never read, because x and y always sit at offsets 5 and
            // 13.
            uint type = ReadUInt32(wkb, 1, little) % 1000;
            if (type != 1)
            {
                return false;
            }

            x = ReadDouble64(wkb, 5, little);
            y = ReadDouble64(wkb, 13, little);
            return double.IsFinite(x) && double.IsFinite(y);
        }

        private static uint ReadUInt32(byte[] bytes, int offset, bool little)
        {
            // When the data order matches the host, BitConverter reads the bytes directly.
            if (little == BitConverter.IsLittleEndian)
            {
                return BitConverter.ToUInt32(bytes, offset);
            }
            return (uint)(bytes[offset]
                | (bytes[offset + 1] << 8)
                | (bytes[offset + 2] << 16)
                | (bytes[offset + 3] << 24));
        }

        /// <summary>
        /// Reads an 8-byte double at offset, reversing the bytes into a stack buffer when the
        /// data's byte order differs from the host's.
        /// </summary>
        private static double ReadDouble64(byte[] bytes, int offset, bool little)
        {
            if (little == BitConverter.IsLittleEndian)
            {
                return BitConverter.ToDouble(bytes, offset);
            }
            Span<byte> reversed = stackalloc byte[8];
            for (int i = 0; i < 8; i++)
            {
                reversed[i] = bytes[offset + 7 - i];
            }
            return BitConverter.ToDouble(reversed);
        }

        /// <summary>
        /// Counts labels whose anchor lies inside the viewport. Both edges are inclusive, so a
        /// label exactly on MaxX is counted.
        /// </summary>
        private static int CountViewportAnnotationLabels(GeometryData frame, Bounds viewport)
        {
            int count = 0;
            foreach (AnnotationLabel label in frame.AnnotationLabels)
            {
                if (label.X >= viewport.MinX && label.X <= viewport.MaxX &&
                    label.Y >= viewport.MinY && label.Y <= viewport.MaxY)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Records the part and label counts of the main, hit-test and selection frames together
        /// with the selection state. A null frame is recorded as -1 so that it can be told apart
        /// from an empty one.
        /// </summary>
        private AnnotationDisplayFactChainSnapshot CaptureFactChainSnapshot()
        {
            return new AnnotationDisplayFactChainSnapshot(
                _data?.Points.Count ?? -1,
                _data?.PolygonParts.Count ?? -1,
                _data?.PolylineParts.Count ?? -1,
                _data?.AnnotationLabels.Count ?? -1,
                _hitData?.Points.Count ?? -1,
                _hitData?.PolygonParts.Count ?? -1,
                _hitData?.PolylineParts.Count ?? -1,
                _hitData?.AnnotationLabels.Count ?? -1,
                _selectionData?.Points.Count ?? -1,
                _selectionData?.PolygonParts.Count ?? -1,
                _selectionData?.PolylineParts.Count ?? -1,
                _selectionData?.AnnotationLabels.Count ?? -1,
                _selectedOids.Count,
                _focusedSelectionOids.Count,
                _selectedOid);
        }

        /// <summary>
        /// Self-check for selection dimming on one layer. It loads the layer overview, selects the
        /// first feature with a non-negative OID, and requires four things:
        /// ShouldDimUnselectedFeatures is true both before and after selection data is set, reading
        /// the selected feature yields drawable geometry, and the dimmed raster contains no colored
        /// pixels. All selection and layer fields it changes are restored in the finally block,
        /// even if rendering throws.
        /// </summary>
        internal bool RunLayerActivationGeometrySmoke(
            LayerActivationEventArgs activation,
            string dimmedRasterOutputPath = null)
        {
            GeometryData frame = InitializeLayerOverview(activation);
            if (!HasDrawableGeometry(frame))
            {
                return false;
            }

            // Candidates are taken from polygons first, then polylines, then points, and negative
            // OIDs are skipped. Only the first is kept.
            long[] oids = frame.PolygonOids
                .Concat(frame.PolylineOids)
                .Concat(frame.PointOids)
                .Where(candidate => candidate >= 0)
                .Take(1)
                .ToArray();
            if (oids.Length == 0)
            {
                return false;
            }

            long primaryOid = oids[0];
            // The selection set is copied to an array because the same set object is cleared and
            // refilled below.
            long[] previousSelection = _selectedOids.ToArray();
            var previousData = _data;
            var previousHitData = _hitData;
            var previousSelectionData = _selectionData;
            var previousSelectionActivation = _selectionActivation;
            bool previousSelectionOnly = _selectionOnlyPreviewMode;
            LayerActivationEventArgs previousCurrent = _current;
            IReadOnlyList<LayerActivationEventArgs> previousActiveLayers = _activeLayers;
            try
            {
                // The test frame serves as both the display and hit-test data, and it is the only
                // active layer, so the dimming check sees just this layer.
                _data = frame;
                _hitData = frame;
                _selectionData = null;
                _selectionActivation = activation;
                _selectionOnlyPreviewMode = false;
                _current = activation;
                _activeLayers = new[] { activation };
                _selectedOids.Clear();
                _selectedOids.Add(primaryOid);

                // Checked before _selectionData is set, so dimming must already be in effect from
                // the selected OIDs alone.
                bool sessionGuardUnselected = ShouldDimUnselectedFeatures();
                GeometryData selectedFrame = ReadSelectedFeatures(activation, new[] { primaryOid });
                bool selectedGeometryPresent = HasDrawableGeometry(selectedFrame);
                _selectionData = selectedFrame;
                // Checked again after the selected frame is attached, so both states must report
                // dimming.
                bool sessionGuardSelected = ShouldDimUnselectedFeatures();
                bool rasterUnselectedDimmed = RenderDimmedRasterForSmoke(
                    frame,
                    activation,
                    dimmedRasterOutputPath);
                return sessionGuardUnselected
                    && selectedGeometryPresent
                    && sessionGuardSelected
                    && rasterUnselectedDimmed;
            }
            finally
            {
                // The saved OIDs go back into the same set instance rather than being replaced, so
                // anything holding a reference to _selectedOids keeps seeing it.
                _selectedOids.Clear();
                foreach (long oid in previousSelection)
                {
                    _selectedOids.Add(oid);
                }
                _data = previousData;
                _hitData = previousHitData;
                _selectionData = previousSelectionData;
                _selectionActivation = previousSelectionActivation;
                _selectionOnlyPreviewMode = previousSelectionOnly;
                _current = previousCurrent;
                _activeLayers = previousActiveLayers;
            }
        }

        /// <summary>
        /// Rasterizes the frame into a 640 by 420 image with a transparent background and the last
        /// RasterizeFrame flag set to true. It passes only if at least one pixel is visible and
        /// every visible pixel is neutral, meaning its RGB channels differ by at most 16. When
        /// outputPath is given, it also lays out PreviewCanvas at that size and saves a PNG of the
        /// canvas over white. It returns false when nothing was rasterized, and in that case no
        /// file is written.
        /// </summary>
        private bool RenderDimmedRasterForSmoke(
            GeometryData frame,
            LayerActivationEventArgs activation,
            string outputPath)
        {
            const int width = 640;
            const int height = 420;
            double dataWidth = Math.Max(frame.MaxX - frame.MinX, 1e-9);
            double dataHeight = Math.Max(frame.MaxY - frame.MinY, 1e-9);
            // Fits the data inside a 12-pixel margin on every side, using the smaller axis scale
            // so the aspect ratio is kept. For example, data 100 by 50 units gives min(616/100,
            // 396/50), which is 6.16 pixels per unit.
            double scale = Math.Min((width - 24.0) / dataWidth, (height - 24.0) / dataHeight);
            double offsetX = (width - dataWidth * scale) * 0.5 - frame.MinX * scale;
            // Centres the data on both axes. The y offset adds MinY times scale where x subtracts
            // MinX times scale, because the y axis is flipped between map and screen.
            double offsetY = (height + dataHeight * scale) * 0.5 + frame.MinY * scale;
            var viewport = new Bounds(frame.MinX, frame.MinY, frame.MaxX, frame.MaxY);
            // Half a device pixel expressed in map units. At 6.16 pixels per unit that is about
            // 0.081 units.
            double mapTolerance = 0.5 / Math.Max(scale, 1e-9);
            SymbolDefinition symbol = SymbologySystem.Resolve(activation, out _);
            BitmapSource image;
            // _fastRenderer is shared, so palette setup, rasterizing and Present run under one
            // lock and cannot interleave with another render.
            lock (_rasterLock)
            {
                ConfigureRendererPalette(true);
                _fastRenderer.SetBackgroundAlpha(0);
                long rasterized = RasterizeFrame(
                    frame,
                    viewport,
                    mapTolerance,
                    scale,
                    offsetX,
                    offsetY,
                    width,
                    height,
                    CancellationToken.None,
                    new RenderPerfInfo(),
                    new[] { symbol.Resolve() },
                    null,
                    true);
                if (rasterized <= 0)
                {
                    return false;
                }
                image = _fastRenderer.Present() as BitmapSource
                    ?? throw new InvalidOperationException("选择降饱和 smoke 未生成最终位图。");
            }

            int stride = image.PixelWidth * 4;
            var pixels = new byte[stride * image.PixelHeight];
            image.CopyPixels(pixels, stride, 0);
            int visiblePixels = 0;
            int chromaticPixels = 0;
            // Pixels are 4 bytes each with alpha at offset 3, the layout the alpha test relies on.
            // Fully transparent pixels are ignored, so the empty background does not count.
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                if (pixels[i + 3] == 0)
                {
                    continue;
                }
                visiblePixels++;
                int max = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
                int min = Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2]));
                // A channel spread above 16 marks a pixel as colored. One such pixel fails the
                // check.
                if (max - min > 16)
                {
                    chromaticPixels++;
                }
            }

            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                string fullOutputPath = Path.GetFullPath(outputPath);
                Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath));
                // Points the preview image and overlays at the same projection used for the
                // raster, so the canvas snapshot matches what was checked.
                EnsurePreviewImage(width, height);
                if (_previewImage != null)
                {
                    _previewImage.Source = image;
                }
                UpdateProjectionState(scale, offsetX, offsetY, width, height);
                UpdateSelectionOverlay(width, height, scale, offsetX, offsetY);
                // Measure, Arrange and UpdateLayout give the canvas a real size before it is
                // captured. Without them a canvas that is not on screen can render empty.
                PreviewCanvas.Measure(new Size(width, height));
                PreviewCanvas.Arrange(new Rect(0, 0, width, height));
                PreviewCanvas.UpdateLayout();

                var wysiwyg = new RenderTargetBitmap(
                    width,
                    height,
                    96,
                    96,
                    PixelFormats.Pbgra32);
                var visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    context.DrawRectangle(
                        Brushes.White,
                        null,
                        new Rect(0, 0, width, height));
                    // The canvas is painted through a VisualBrush over a white fill, so
                    // transparent areas come out white in the PNG.
                    context.DrawRectangle(
                        new VisualBrush(PreviewCanvas),
                        null,
                        new Rect(0, 0, width, height));
                }
                wysiwyg.Render(visual);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wysiwyg));
                using var stream = File.Create(fullOutputPath);
                encoder.Save(stream);
            }

            // Pure neutral gray is reserved for selection dimming.
            return visiblePixels > 0 && chromaticPixels == 0;
        }


        /// <summary>
        /// For each active layer, compiles its styling document and, if that document depends on
        /// attributes, evaluates a styling result for every OID of that layer present in the frame.
        /// The arrays are indexed by layer position, and every layer gets a dictionary even when it
        /// is skipped, so lookups by index never go out of range. The viewport is converted to
        /// source coordinates before reading. If that read returns no rows, a cached full-extent
        /// evaluation is used instead.
        /// </summary>
        /// <summary>
        /// Selected oids keyed by the index of the selection's layer in the render list; a
        /// single-layer list owns the selection when no selection layer is recorded. Call on the UI
        /// thread.
        /// </summary>
        private HashSet<(int Layer, long Oid)> CaptureSelectedFeatures(IReadOnlyList<LayerActivationEventArgs> layers)
        {
            var selected = new HashSet<(int Layer, long Oid)>();
            int layer = -1;
            for (int i = 0; i < layers.Count; i++)
            {
                if (ReferenceEquals(layers[i], _selectionActivation))
                {
                    layer = i;
                    break;
                }
            }
            if (layer < 0 && _selectionActivation is null && layers.Count == 1)
                layer = 0;
            if (layer < 0)
                return selected;
            foreach (long oid in _selectedOids)
                selected.Add((layer, oid));
            return selected;
        }

        private static FeatureRenderFacts BuildFeatureRenderFacts(
            GeometryData frame,
            Bounds displayViewport,
            IReadOnlyList<LayerActivationEventArgs> layers,
            IReadOnlySet<(int Layer, long Oid)> selectedFeatures,
            CancellationToken token)
        {
            var renderers = new CompiledPrestyleRenderer[layers.Count];
            var values = new Dictionary<long, PrestyleEvaluation>[layers.Count];
            for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++)
            {
                token.ThrowIfCancellationRequested();
                LayerActivationEventArgs activation = layers[layerIndex];
                PrestyleDocument document = SymbologySystem.ResolveDocument(
                    activation,
                    out _);
                var compiled = new CompiledPrestyleRenderer(document);
                renderers[layerIndex] = compiled;
                values[layerIndex] = new Dictionary<long, PrestyleEvaluation>();
                // Layers whose styling ignores attributes need no reads, and their empty
                // dictionary is left as is.
                if (!compiled.RequiresFeatureValues)
                {
                    continue;
                }

                // Only OIDs of this layer that are actually in the frame are evaluated. Rows for
                // other features are ignored below.
                HashSet<long> visibleOids = CollectLayerOids(frame, layerIndex);
                if (visibleOids.Count == 0)
                {
                    continue;
                }

                using IDataSourceSession session = PreviewerRuntime.Kernel.Open(activation.GdbPath);
                // Metadata already attached to the activation is preferred, so the session is
                // queried only when it is missing.
                LayerMetadataDescriptor metadata = activation.LayerMetadata
                    ?? session.GetLayerMetadata(activation.LayerIndex);
                // Field types are checked before binding, so a renderer that does not match the
                // layer schema fails here instead of while evaluating.
                ValidateRendererFieldTypes(document.Renderer, metadata.Fields);
                int[] requiredFieldIndexes = BindFields(compiled.RequiredFields, metadata.Fields);
                ISpatialProjection projection =
                    CreateDefaultProjectionForLayer(activation, displayViewport);
                // The display viewport is in display coordinates, and the read needs the layer's
                // own coordinates, so it is unprojected first.
                Bounds sourceBounds = UnprojectBoundsForSource(displayViewport, projection);
                IReadOnlyList<FeatureRecord> rows = session.ReadFeaturesInBounds(
                    activation.LayerIndex,
                    sourceBounds.MinX,
                    sourceBounds.MinY,
                    sourceBounds.MaxX,
                    sourceBounds.MaxY,
                    requiredFieldIndexes,
                    int.MaxValue);
                // An empty read while the frame still shows this layer's features triggers the
                // fallback. The whole layer extent is evaluated once and cached, so later calls
                // with the same key skip the full read.
                if (rows.Count == 0 && visibleOids.Count > 0)
                {
                    string cacheKey = BuildFeatureEvaluationCacheKey(activation, compiled);
                    var fallbackValues = MemoryManager.Instance
                        .Get<Dictionary<long, PrestyleEvaluation>>(cacheKey);
                    if (fallbackValues == null)
                    {
                        LayerExtent extent = session.GetLayerExtent(activation.LayerIndex);
                        IReadOnlyList<FeatureRecord> sourceRows = session.ReadFeaturesInBounds(
                            activation.LayerIndex,
                            extent.MinX,
                            extent.MinY,
                            extent.MaxX,
                            extent.MaxY,
                            requiredFieldIndexes,
                            int.MaxValue);
                        fallbackValues = EvaluateFeatureRows(
                            activation,
                            compiled,
                            sourceRows,
                            token);
                        if (fallbackValues.Count > 0)
                        {
                            // The cache cost is estimated at 160 bytes per entry, with a floor of
                            // 1024. For example, 10,000 evaluations are reported as 1,600,000
                            // bytes. Empty results are not cached, so the next call tries the full
                            // read again.
                            MemoryManager.Instance.TryCache(
                                cacheKey,
                                fallbackValues,
                                Math.Max(1024L, fallbackValues.Count * 160L),
                                CachePriority.Normal);
                        }

                        DiagnosticsLog.RuntimeHealth(
                            "symbology viewport attribute fallback: " +
                            $"layer={activation.LayerName}, visibleOids={visibleOids.Count:N0}, fullRows={sourceRows.Count:N0}");
                    }

                    // Only visible OIDs are copied out of the full-layer results, so this layer's
                    // dictionary has the same scope as the normal path.
                    foreach (long oid in visibleOids)
                    {
                        if (fallbackValues.TryGetValue(oid, out PrestyleEvaluation evaluation))
                        {
                            values[layerIndex][oid] = evaluation;
                        }
                    }
                    continue;
                }

                foreach (FeatureRecord record in rows)
                {
                    token.ThrowIfCancellationRequested();
                    if (!visibleOids.Contains(record.Fid))
                    {
                        continue;
                    }

                    // Values are keyed case-insensitively, so the compiled renderer finds a field
                    // whatever case it uses.
                    var rendererValues = new Dictionary<string, string>(
                        compiled.RequiredFields.Count,
                        StringComparer.OrdinalIgnoreCase);
                    for (int requiredIndex = 0;
                         requiredIndex < compiled.RequiredFields.Count;
                         requiredIndex++)
                    {
                        // requiredIndex is passed along with the name. It is the field's position
                        // in the bound requiredFieldIndexes order used for the read.
                        rendererValues[compiled.RequiredFields[requiredIndex]] =
                            ResolveFeatureRenderValue(
                                activation,
                                record,
                                compiled.RequiredFields[requiredIndex],
                                requiredIndex);
                    }
                    values[layerIndex][record.Fid] = compiled.Evaluate(rendererValues);
                }
            }

            return new FeatureRenderFacts(renderers, values, selectedFeatures);
        }

        /// <summary>
        /// Builds the cache key from the layer's symbology identity, a source fingerprint, the
        /// compiled renderer's fingerprint and the attribute edit overlay version. A change to any
        /// of these, including a new attribute edit, produces a new key, so stale evaluations are
        /// never reused.
        /// </summary>
        private static string BuildFeatureEvaluationCacheKey(
            LayerActivationEventArgs layer,
            CompiledPrestyleRenderer renderer)
        {
            // Keep memory fallback keyed by the persisted prestyle renderer,
            // source identity, and the attribute edit overlay version.
            string sourceFingerprint;
            try
            {
                sourceFingerprint = GetSourceFingerprint(layer);
            }
            catch
            {
                // If fingerprinting the source throws, the session cache identity is used instead,
                // so a key is always produced.
                sourceFingerprint = GetSessionCacheIdentity(layer).ToString(CultureInfo.InvariantCulture);
            }
            return "sym_eval_" + SymbologySystem.Identity(layer) + "|" +
                sourceFingerprint + "|" +
                renderer.Fingerprint + "|edit:" +
                AttributeEditSessionRegistry.OverlayVersion.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Evaluates every row with no visibility filter. This is the full-extent evaluation cached
        /// by BuildFeatureRenderFacts. When two rows share an FID, the later one wins.
        /// </summary>
        private static Dictionary<long, PrestyleEvaluation> EvaluateFeatureRows(
            LayerActivationEventArgs layer,
            CompiledPrestyleRenderer renderer,
            IReadOnlyList<FeatureRecord> rows,
            CancellationToken token)
        {
            var result = new Dictionary<long, PrestyleEvaluation>(rows.Count);
            foreach (FeatureRecord record in rows)
            {
                token.ThrowIfCancellationRequested();
                var values = new Dictionary<string, string>(
                    renderer.RequiredFields.Count,
                    StringComparer.OrdinalIgnoreCase);
                for (int requiredIndex = 0;
                     requiredIndex < renderer.RequiredFields.Count;
                     requiredIndex++)
                {
                    values[renderer.RequiredFields[requiredIndex]] =
                        ResolveFeatureRenderValue(
                            layer,
                            record,
                            renderer.RequiredFields[requiredIndex],
                            requiredIndex);
                }

                result[record.Fid] = renderer.Evaluate(values);
            }

            return result;
        }
    }
}
