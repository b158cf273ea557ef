/*
 * Reads layer geometry and annotation labels from a data source session, keeps each result inside
 * feature and vertex budgets, and caches whole-layer results in the shared MemoryManager under a
 * key that includes a source revision. LoadGeometryCached is the whole-layer path: it builds the
 * key, looks it up under s_cacheLock, and on a miss streams features through ReadSessionGeometry,
 * builds the spatial index and stores the result. Selections are read by FID through
 * ReadSelectedFeatures, and annotation layers branch into ReadAnnotationGeometry, which turns each
 * feature into one label placed at the centre of its bounding box. InvalidateCache clears the
 * fingerprint maps and the cached entries, then advances a version counter. A fallback overview
 * merges bounded provider frames from several layers, and a helper puts warning text on the
 * basemap canvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using GDBPreviewer.Kernel;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

public partial class GdbSpatialPreviewControl
{
    /// <summary>
    /// Adds a wrapping warning box to the basemap canvas. Nothing is added when the canvas does not
    /// exist yet or the message is blank.
    /// </summary>
    private void AddBasemapWarning(string message, double viewW)
    {
        if (_basemapCanvas == null || string.IsNullOrWhiteSpace(message)) return;
        // MaxWidth keeps 32 px of margin but never drops below 220: an 800 px view gives 768,
        // while a 200 px view still gives 220, which is wider than the view.
        var warn = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(210, 255, 247, 232)),
            BorderBrush = Theme.Warning, BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4, 8, 4),
            MaxWidth = Math.Max(220, viewW - 32),
            Child = new TextBlock
            {
                Text = message, FontSize = 11,
                Foreground = Theme.Warning, TextWrapping = TextWrapping.Wrap,
            },
        };
        // The box is anchored 8 px from the left and bottom edges. Each call adds a new Border, so
        // repeated calls stack boxes on the same spot.
        Canvas.SetLeft(warn, 8); Canvas.SetBottom(warn, 8);
        _basemapCanvas.Children.Add(warn);
    }

    // ---- 缓存（有界 MemoryManager 适配层执行全部淘汰） ----
    private static GeometryData LoadGeometryCached(
        LayerActivationEventArgs e,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the cache lookup, so a cancelled request neither reads
        // data nor returns a cached hit.
        cancellationToken.ThrowIfCancellationRequested();
        // A null key means there is no path, no fingerprint, or the fingerprint lookup threw. It
        // turns off both the lookup and the store, so the layer is read fresh every time.
        string key = BuildCacheKey(e);
        if (key != null)
        {
            // The lock covers only the lookup. The read below runs outside it, so two calls for
            // the same key can both read, and the Contains check before storing keeps only the
            // first result.
            lock (s_cacheLock)
                if (MemoryManager.Instance.Get<GeometryData>(CachePrefix + key) is { } c)
                {
                    PerfLog($"整层缓存命中 {DescribeLayerForPerf(e)}: features={c.FeatureCount:N0}");
                    return c;
                }
        }

        // Read time and index-build time are timed separately so the summary can report both.
        var sw = Stopwatch.StartNew();
        GeometryData data = ReadGeometry(e, cancellationToken);
        sw.Stop();
        // The streaming read has usually set its own summary already. Index time is appended to
        // it, and a generic read/index line is used only when that summary is blank.
        string loadSummary = data.LoadPerfSummary;
        // A second check after the read means a cancelled load skips indexing and is never cached.
        cancellationToken.ThrowIfCancellationRequested();
        var indexSw = Stopwatch.StartNew();
        // The index is built before caching, so cache hits come back already indexed.
        data.BuildIndex();
        indexSw.Stop();
        data.LoadPerfSummary = string.IsNullOrWhiteSpace(loadSummary)
            ? $"读取 {sw.ElapsedMilliseconds}ms / 索引 {indexSw.ElapsedMilliseconds}ms"
            : $"{loadSummary} / 索引 {indexSw.ElapsedMilliseconds}ms";
        // The parts total adds polygon parts, polyline parts and single points together.
        PerfLog($"整层 {DescribeLayerForPerf(e)}: features={data.FeatureCount:N0}, parts={data.PolygonParts.Count + data.PolylineParts.Count + data.Points.Count:N0}, {data.LoadPerfSummary}");

        // Only results with bounds are stored, so empty layers or layers with no finite
        // coordinates are read again next time. The byte estimate gives the bounded MemoryManager
        // the size it needs to decide about eviction.
        if (key != null && data.HasBounds)
        {
            lock (s_cacheLock)
                if (!MemoryManager.Instance.Contains(CachePrefix + key))
                    MemoryManager.Instance.TryCache(
                        CachePrefix + key,
                        data,
                        GeometryMemoryEstimator.EstimateBytes(data));
        }
        return data;
    }

    private static string BuildCacheKey(LayerActivationEventArgs e)
    {
        // A blank path never produces a key.
        if (string.IsNullOrWhiteSpace(e.GdbPath))
            return null;

        // An example key is "path|Kind|3|token": a different layer index or DataSourceKind gets
        // its own entry. Any exception from fingerprinting yields a null key, and the load then
        // runs uncached.
        try
        {
            string fingerprint = GetSourceFingerprint(e);
            if (string.IsNullOrWhiteSpace(fingerprint))
                return null;

            // 包含 fingerprint，确保源数据区变化（如保存编辑）即使触发不到
            // 显式缓存失效也只会命中新键，不会读到旧渲染结果
            return $"{e.GdbPath}|{e.DataSourceKind}|{e.LayerIndex}|{fingerprint}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the revision token already recorded for this source when one exists. Otherwise it
    /// computes a fingerprint once per activation object and reuses it on later calls with the same
    /// object.
    /// </summary>
    private static string GetSourceFingerprint(LayerActivationEventArgs activation)
    {
        // 已从该数据源读出的修订令牌优先作为稳定键。
        if (TryGetLoadedSourceRevision(activation, out var loadedRevision)
            && !string.IsNullOrWhiteSpace(loadedRevision))
            return loadedRevision;

        // 否则保留激活事件首次取得的数据源指纹。
        string fingerprint = s_sourceFingerprints.GetValue(
            activation,
            static item => new SourceFingerprint(
                PreviewCacheManager.GetDataSourceFingerprint(item.GdbPath))).Value;
        // A non-blank fingerprint is also recorded under the activation's revision key. A blank
        // one is not recorded and leads BuildCacheKey to return null.
        if (!string.IsNullOrWhiteSpace(fingerprint))
            s_loadedSourceRevisions[BuildLoadedSourceRevisionKey(activation)] = fingerprint;
        return fingerprint;
    }

    /// <summary>
    /// Drops all cached layer and viewport data and both fingerprint maps.
    /// </summary>
    public static void InvalidateCache()
    {
        // This is the same lock used for cache lookup and store, so no store can land between the
        // clearing and the version bump.
        lock (s_cacheLock)
        {
            s_sourceFingerprints.Clear();
            s_loadedSourceRevisions.Clear();
            MemoryManager.Instance.RemoveByPrefix(CachePrefix);
            MemoryManager.Instance.RemoveByPrefix(ViewportCachePrefix);
            // Entries under the "sym_eval_" prefix are removed together with the geometry and
            // viewport entries.
            MemoryManager.Instance.RemoveByPrefix("sym_eval_");
            // 推移代标记，使迟到的布局/视口结果无法覆盖修改后的图层。
            Interlocked.Increment(ref s_cacheInvalidationVersion);
        }
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit processes.
    /// </summary>
    internal static long CacheInvalidationVersionForSmoke
        => Interlocked.Read(ref s_cacheInvalidationVersion);

    /// <summary>
    /// Picks the first usable frame for one layer. A blank path gives empty data, and the native
    /// extent frame is used directly when ShouldUseNativeExtentFrame allows it.
    /// </summary>
    private static GeometryData InitializeLayerOverview(
        LayerActivationEventArgs e,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(e.GdbPath))
            return new GeometryData();

        if (ShouldUseNativeExtentFrame(e))
            return CreateNativeExtentFrame(e);

        // The cached vector read comes first. The native raster frame is tried only when that read
        // has nothing drawable, native support is available, and the layer allows it.
        GeometryData vector = LoadGeometryCached(e, cancellationToken);
        if (HasDrawableGeometry(vector) || !GdbPreviewNative.IsAvailable
            || !CanUseNativeRasterLayer(e))
        {
            return vector;
        }

        // If the raster frame is not drawable either, the vector result is returned, keeping its
        // skipped and truncated state.
        GeometryData raster = CreateNativeExtentFrame(e);
        return HasDrawableGeometry(raster) ? raster : vector;
    }

    // 用 provider 自己的有界视口读取补一张低成本概览。
    private static GeometryData ReadManagedFallbackOverview(
        IReadOnlyList<LayerActivationEventArgs> layers,
        CancellationToken cancellationToken)
    {
        // The merged frame turns off native raster and is not refinable, whatever the individual
        // layers report.
        var data = new GeometryData
        {
            FrameKind = GeometryFrameKind.Overview,
            DisableNativeRaster = true,
            IsRefinableOverview = false,
        };

        // Layers get priority 0, 1, 2 and so on in input order when merged by AppendGeometryData.
        int priorityIndex = 0;
        foreach (LayerActivationEventArgs layer in layers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var layerData = new GeometryData
            {
                FrameKind = GeometryFrameKind.Overview,
                DisableNativeRaster = true,
                TotalFeatureCount = layer.RowCount,
                SpatialRefName = layer.SpatialRefName,
            };

            // A session is opened and disposed for each layer, even when several layers share the
            // same path.
            using var session = PreviewerRuntime.Kernel.Open(layer.GdbPath);
            // The NaN extent and zero arguments are passed as they stand. Feature and vertex caps
            // use the viewport limits, which PopulateGeometryFromRows applies again.
            var fallbackRequest = new PreviewFrameRequest(
                layer.LayerIndex,
                PreviewFrameKind.Overview,
                new LayerExtent(double.NaN, double.NaN, double.NaN, double.NaN),
                0,
                0,
                0,
                MaxViewportFeatures,
                MaxViewportVertices,
                true);

            PreviewFrameResult frame = session.ReadPreviewFrame(fallbackRequest);
            PopulateGeometryFromRows(
                layerData,
                frame.Features,
                MaxViewportFeatures,
                MaxViewportVertices);
            // The layer is marked truncated if either the provider frame or the population step
            // cut it short.
            layerData.Truncated |= frame.Truncated;
            // Each layer is projected and indexed on its own before merging.
            ApplyLayerPreviewProjection(layerData, layer);
            layerData.BuildIndex();
            AppendGeometryData(data, layerData, priorityIndex++);
            // For each name or status field, the first layer with a non-blank value wins. If layer
            // 1 has no spatial reference name and layer 2 has one, the merged frame takes layer
            // 2's.
            if (string.IsNullOrWhiteSpace(data.SpatialRefName))
                data.SpatialRefName = layerData.SpatialRefName;
            if (string.IsNullOrWhiteSpace(data.SourceSpatialRefName))
                data.SourceSpatialRefName = layerData.SourceSpatialRefName;
            if (string.IsNullOrWhiteSpace(data.ViewSpatialRefName))
                data.ViewSpatialRefName = layerData.ViewSpatialRefName;
            if (string.IsNullOrWhiteSpace(data.ProjectionStatusText))
                data.ProjectionStatusText = layerData.ProjectionStatusText;
        }

        // After all layers are appended, the index is rebuilt over the merged data.
        data.BuildIndex();
        data.LoadPerfSummary = $"provider 概览回退 {layers.Count:N0} 层";
        return data;
    }

    /// <summary>
    /// Streams one layer. With no oid it reads the whole layer; with an oid it scans until that
    /// single FID is found and marks the frame as a selection.
    /// </summary>
    private static GeometryData ReadSessionGeometry(
        LayerActivationEventArgs e,
        long? oid,
        CancellationToken cancellationToken = default)
    {
        if (IsAnnotationLayer(e))
            return ReadAnnotationGeometry(e, oid.HasValue ? new HashSet<long> { oid.Value } : null, cancellationToken);

        var data = new GeometryData();
        if (string.IsNullOrWhiteSpace(e.GdbPath))
            return data;

        data.FrameKind = oid.HasValue
            ? GeometryFrameKind.Selection
            : GeometryFrameKind.Layer;
        data.SpatialRefName = e.SpatialRefName;
        // Every point and ring vertex appended spends one unit of this budget. Polyline vertices
        // do not spend it.
        int vBudget = MaxVertices;
        long parseTicks = 0;
        var readSw = Stopwatch.StartNew();
        using IDataSourceSession session = PreviewerRuntime.Kernel.Open(e.GdbPath);
        // The callback returns true to keep streaming and false to stop. The return value is the
        // number of rows scanned, which is logged.
        long tableRows = session.ReadFeaturesStreaming(
            e.LayerIndex,
            0,
            geometryOnly: true,
            feature =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A single-oid read still visits earlier rows and skips every one whose FID does
                // not match.
                if (oid.HasValue && feature.Fid != oid.Value) return true;
                // This pre-check catches budgets already used up before this feature, for example
                // when the feature limit is zero.
                if (data.FeatureCount >= MaxFeatures || vBudget <= 0)
                {
                    data.Truncated = true;
                    return false;
                }
                long parseStart = Stopwatch.GetTimestamp();
                WkbReader.Geometry geo = WkbReader.Parse(feature.Wkb);
                parseTicks += Stopwatch.GetTimestamp() - parseStart;
                // Unparseable WKB counts as skipped. A layer scan moves on, while a single-oid
                // scan stops because its target was found but cannot be shown.
                if (geo == null)
                {
                    data.SkippedGeometryCount++;
                    return !oid.HasValue;
                }
                // False means no finite coordinate was added. Such a feature is counted as skipped
                // and its FID is not tagged.
                if (AppendWkbGeometry(data, geo, ref vBudget))
                {
                    data.FeatureCount++;
                    data.TagFeature(feature.Fid);
                }
                else
                {
                    data.SkippedGeometryCount++;
                }
                // A single-oid read stops after its one match, whether or not it was appended.
                if (oid.HasValue) return false;
                // The scan stops as soon as either budget is spent, and the frame is marked
                // truncated.
                if (data.FeatureCount >= MaxFeatures || vBudget <= 0)
                {
                    data.Truncated = true;
                    return false;
                }
                return true;
            });
        readSw.Stop();
        // Ticks become milliseconds through the timer frequency: 25,000,000 ticks at 10,000,000
        // per second gives 2500 ms.
        double parseMs = parseTicks * 1000.0 / Stopwatch.Frequency;
        data.LoadPerfSummary = $"流式读 {readSw.ElapsedMilliseconds}ms / WKB解析 {parseMs:0.#}ms";
        PerfLog($"流式读取 {DescribeLayerForPerf(e)}: scanned={tableRows:N0}, features={data.FeatureCount:N0}, {data.LoadPerfSummary}");

        // Projection is applied once, after every feature has been appended.
        ApplyLayerPreviewProjection(data, e);
        return data;
    }

    /// <summary>
    /// 解析装入一个几何的 WKB，区段与点落入对应坐标序列并计入包围盒；
    /// 超出剩余顶点预算时截断并标记 Truncated。
    /// </summary>
    private static bool AppendWkbGeometry(GeometryData data, WkbReader.Geometry geo,
        ref int vertexBudget)
    {
        // Points spend one budget unit each. With a budget of 3, a five-point multipoint adds 3
        // points and sets Truncated.
        bool any = false;
        foreach (var p in geo.Points)
        {
            if (vertexBudget <= 0) { data.Truncated = true; break; }
            // Non-finite points are dropped without spending budget.
            if (!double.IsFinite(p.x) || !double.IsFinite(p.y)) continue;
            data.Points.Add(new PointF(p.x, p.y));
            data.Expand(p.x, p.y);
            vertexBudget--; any = true;
        }
        // Lines pass consumeBudget false, so polylines are copied in full and never reduce the
        // budget. Rings pass true and do reduce it.
        if (AppendWkbParts(data, geo.Lines, data.PolylineParts, ref vertexBudget, false)) any = true;
        if (AppendWkbParts(data, geo.Rings, data.PolygonParts, ref vertexBudget, true)) any = true;
        return any;
    }

    /// <summary>
    /// Copies the finite vertices of each part into target. A part is kept only when at least 2
    /// vertices remain, and the bounds grow only from kept parts.
    /// </summary>
    private static bool AppendWkbParts(GeometryData data,
        List<List<(double x, double y)>> parts, List<List<PointF>> target,
        ref int vertexBudget, bool consumeBudget)
    {
        bool any = false;
        foreach (var part in parts)
        {
            // Null or empty parts are skipped without effect.
            if (part == null || part.Count == 0) continue;
            var pts = new List<PointF>(part.Count);
            foreach (var p in part)
            {
                // When the budget runs out partway through a part, the vertices copied so far are
                // still kept if there are at least 2. With a budget of 2 and a five-vertex ring, a
                // 2-point part is added and Truncated is set.
                if (consumeBudget && vertexBudget <= 0)
                {
                    data.Truncated = true;
                    break;
                }
                if (!double.IsFinite(p.x) || !double.IsFinite(p.y)) continue;
                pts.Add(new PointF(p.x, p.y));
                if (consumeBudget) vertexBudget--;
            }
            if (pts.Count >= 2)
            {
                target.Add(pts);
                foreach (var p in pts) data.Expand(p.X, p.Y);
                any = true;
            }
            // Once the budget is spent, the remaining parts of this geometry are not visited.
            if (consumeBudget && vertexBudget <= 0) break;
        }
        return any;
    }

    private static GeometryData ReadGeometry(
        LayerActivationEventArgs e,
        CancellationToken cancellationToken = default)
        => ReadSessionGeometry(e, null, cancellationToken);

    private static GeometryData ReadSingleFeature(
        LayerActivationEventArgs e,
        long oid,
        CancellationToken cancellationToken = default)
        => ReadSessionGeometry(e, oid, cancellationToken);

    /// <summary>
    /// An empty id collection or blank path gives empty data without opening a session.
    /// </summary>
    private static GeometryData ReadSelectedFeatures(
        LayerActivationEventArgs e,
        IReadOnlyCollection<long> oids,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(e.GdbPath) || oids.Count == 0)
            return new GeometryData();
        // A caller's HashSet is used as is, including its comparer. Any other collection is copied
        // and duplicates collapse.
        HashSet<long> set = oids as HashSet<long>
            ?? new HashSet<long>(oids);
        // 由 Session 按 FID 直读选中要素。
        return ReadSelectedSessionGeometry(e, set, cancellationToken);
    }

    /// <summary>
    /// Reads the selected FIDs directly instead of scanning. Annotation layers go to the label
    /// reader with the same id set.
    /// </summary>
    private static GeometryData ReadSelectedSessionGeometry(
        LayerActivationEventArgs e,
        HashSet<long> oidSet,
        CancellationToken cancellationToken = default)
    {
        if (IsAnnotationLayer(e))
            return ReadAnnotationGeometry(e, oidSet, cancellationToken);

        var data = new GeometryData();
        if (string.IsNullOrWhiteSpace(e.GdbPath))
            return data;
        data.FrameKind = GeometryFrameKind.Selection;
        data.SpatialRefName = e.SpatialRefName;

        int vBudget = MaxVertices;
        // At most MaxFeatures ids are requested, taken in set enumeration order and not by FID
        // value. Five ids with a limit of 3 means 3 are requested and Truncated is set.
        long[] fids = oidSet.Take(MaxFeatures).ToArray();
        if (fids.Length < oidSet.Count)
            data.Truncated = true;

        cancellationToken.ThrowIfCancellationRequested();
        var sw = Stopwatch.StartNew();
        using var session = PreviewerRuntime.Kernel.Open(e.GdbPath);
        IReadOnlyList<GDBPreviewer.Abstractions.FeatureRecord> records =
            session.ReadFeatureGeometriesByFids(e.LayerIndex, fids, cancellationToken);
        sw.Stop();

        cancellationToken.ThrowIfCancellationRequested();
        foreach (GDBPreviewer.Abstractions.FeatureRecord feature in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Records whose FID is not in the set are ignored.
            if (!oidSet.Contains(feature.Fid))
                continue;
            if (data.FeatureCount >= MaxFeatures || vBudget <= 0)
            {
                data.Truncated = true;
                break;
            }
            WkbReader.Geometry geo = WkbReader.Parse(feature.Wkb);
            // Unparseable WKB, or a geometry with no finite coordinates, counts as skipped and its
            // FID is not tagged.
            if (geo == null || !AppendWkbGeometry(data, geo, ref vBudget))
            {
                data.SkippedGeometryCount++;
                continue;
            }
            data.FeatureCount++;
            data.TagFeature(feature.Fid);
        }

        ApplyLayerPreviewProjection(data, e);
        // The elapsed time covers only the FID read, not the parsing after it.
        data.LoadPerfSummary = $"FID 直读 {sw.ElapsedMilliseconds}ms / {records.Count:N0} 条";
        PerfLog($"选中要素直读 {DescribeLayerForPerf(e)}: requested={oidSet.Count:N0}, returned={records.Count:N0}, features={data.FeatureCount:N0}, {data.LoadPerfSummary}");
        return data;
    }

    private static GeometryData ReadAnnotationGeometry(
        LayerActivationEventArgs e,
        IReadOnlySet<long> oidSet,
        CancellationToken cancellationToken = default)
    {
        // A null or empty id set gives a Layer frame, and a non-empty set gives a Selection frame.
        var data = new GeometryData
        {
            FrameKind = oidSet != null && oidSet.Count > 0
                ? GeometryFrameKind.Selection
                : GeometryFrameKind.Layer,
        };
        // When the native viewport cannot be used, only the frame kind is returned, with no
        // labels.
        if (!CanUseNativeViewport(e))
            return data;

        using var session = PreviewerRuntime.Kernel.Open(e.GdbPath);
        LayerMetadataDescriptor layer = session.GetLayerMetadata(e.LayerIndex);
        // The activation's spatial reference name takes precedence, and the layer metadata name is
        // the fallback.
        data.SpatialRefName = !string.IsNullOrWhiteSpace(e.SpatialRefName)
            ? e.SpatialRefName
            : layer.SpatialReferenceName;
        IReadOnlyList<FieldDescriptor> fields = layer.Fields;
        // An attribute with no matching field gets index -1, so GetFeatureValue returns null and
        // the label uses its default for that attribute.
        int textIndex = FindFieldIndex(fields,
            "TextString", "Text", "FEATURENAME", "Name");
        int angleIndex = FindFieldIndex(fields, "Angle", "FlipAngle");
        int fontSizeIndex = FindFieldIndex(fields, "FontSize", "Size");
        int fontNameIndex = FindFieldIndex(fields, "FontName", "Font", "TextFont");
        int boldIndex = FindFieldIndex(fields, "Bold");
        int italicIndex = FindFieldIndex(fields, "Italic");
        int underlineIndex = FindFieldIndex(fields, "Underline");
        int horizontalAlignmentIndex = FindFieldIndex(fields,
            "HorizontalAlignment", "HAlign", "HAlignment");
        int verticalAlignmentIndex = FindFieldIndex(fields,
            "VerticalAlignment", "VAlign", "VAlignment");
        int xOffsetIndex = FindFieldIndex(fields, "XOffset", "OffsetX");
        int yOffsetIndex = FindFieldIndex(fields, "YOffset", "OffsetY");
        int annotationClassIndex = FindFieldIndex(fields,
            "AnnotationClassID", "AnnotationClass", "ClassID");
        // The full field count is requested so that every attribute index found above can be read.
        int fieldCount = fields.Count;
        int featureBudget = MaxFeatures;
        int vBudget = MaxVertices;
        long parseTicks = 0;
        var readSw = Stopwatch.StartNew();
        session.ReadFeaturesStreaming(
            e.LayerIndex, fieldCount, geometryOnly: false,
            feature =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (oidSet != null && !oidSet.Contains(feature.Fid))
                    return true;
                // This stops when either budget is spent. Each label spends one unit of both.
                if (featureBudget <= 0 || vBudget <= 0)
                {
                    data.Truncated = true;
                    return false;
                }
                string text = GetFeatureValue(feature, textIndex)?.Trim() ?? string.Empty;
                // Blank text counts as skipped. With an id set, the scan continues while fewer
                // labels than requested ids have been added: for a set of 2 whose first match is
                // blank, the count is 0 < 2, so it continues.
                if (string.IsNullOrWhiteSpace(text))
                {
                    data.SkippedGeometryCount++;
                    return oidSet == null || data.FeatureCount < oidSet.Count;
                }
                long parseStart = Stopwatch.GetTimestamp();
                WkbReader.Geometry geo = WkbReader.Parse(feature.Wkb);
                parseTicks += Stopwatch.GetTimestamp() - parseStart;
                // Every style attribute is parsed per feature, and values that fail to parse
                // become null defaults inside TryAppendAnnotationLabel.
                if (geo == null || !TryAppendAnnotationLabel(data, geo, feature.Fid, text,
                        TryParseDoubleInvariant(GetFeatureValue(feature, angleIndex)),
                        TryParseDoubleInvariant(GetFeatureValue(feature, fontSizeIndex)),
                        GetFeatureValue(feature, fontNameIndex),
                        TryParseBool(GetFeatureValue(feature, boldIndex)),
                        TryParseBool(GetFeatureValue(feature, italicIndex)),
                        TryParseBool(GetFeatureValue(feature, underlineIndex)),
                        TryParseIntInvariant(GetFeatureValue(feature, horizontalAlignmentIndex)),
                        TryParseIntInvariant(GetFeatureValue(feature, verticalAlignmentIndex)),
                        TryParseDoubleInvariant(GetFeatureValue(feature, xOffsetIndex)),
                        TryParseDoubleInvariant(GetFeatureValue(feature, yOffsetIndex)),
                        TryParseIntInvariant(GetFeatureValue(feature, annotationClassIndex))))
                {
                    data.SkippedGeometryCount++;
                    return oidSet == null || data.FeatureCount < oidSet.Count;
                }
                data.FeatureCount++;
                featureBudget--;
                vBudget--;
                // The scan stops once as many labels as requested ids have been added.
                if (oidSet != null && data.FeatureCount >= oidSet.Count)
                    return false;
                return featureBudget > 0 && vBudget > 0;
            });
        readSw.Stop();
        ApplyLayerPreviewProjection(data, e);
        double parseMs = parseTicks * 1000.0 / Stopwatch.Frequency;
        data.LoadPerfSummary = $"注记读取 {readSw.ElapsedMilliseconds}ms / WKB解析 {parseMs:0.#}ms";
        PerfLog($"注记读取 {DescribeLayerForPerf(e)}: labels={data.AnnotationLabels.Count:N0}, skipped={data.SkippedGeometryCount:N0}, {data.LoadPerfSummary}");
        return data;
    }

    /// <summary>
    /// The candidate names are checked in order before field order. For fields [Name, Text] and
    /// candidates TextString, Text, FEATURENAME, Name, the result is 1 (Text). Name and alias both
    /// match without regard to case.
    /// </summary>
    private static int FindFieldIndex(
        IReadOnlyList<GDBPreviewer.Abstractions.FieldDescriptor> fields,
        params string[] names)
    {
        foreach (string name in names)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (string.Equals(fields[i].Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fields[i].Alias, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// An index of -1 or one beyond the values gives null.
    /// </summary>
    private static string GetFeatureValue(FeatureRecord feature, int index)
        => index >= 0 && index < feature.Values.Count ? feature.Values[index] : null;

    /// <summary>
    /// The invariant culture is tried first, then the current culture. "1,5" fails invariant Float
    /// parsing because thousands separators are not allowed, then yields 1.5 under a culture with a
    /// comma decimal separator.
    /// </summary>
    private static double? TryParseDoubleInvariant(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return double.TryParse(value.Trim(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out double parsed)
            || double.TryParse(value.Trim(), NumberStyles.Float,
                   CultureInfo.CurrentCulture, out parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Integers follow the same two-culture order. Blank input gives null, not zero.
    /// </summary>
    private static int? TryParseIntInvariant(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return int.TryParse(value.Trim(), NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out int parsed)
            || int.TryParse(value.Trim(), NumberStyles.Integer,
                   CultureInfo.CurrentCulture, out parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Blank input gives false, and "True"/"false" text parse directly. A number counts as true
    /// when non-zero ("0" is false, "2" is true), and "yes" or "y" in any case is true. All other
    /// text is false.
    /// </summary>
    private static bool TryParseBool(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        string text = value.Trim();
        if (bool.TryParse(text, out bool parsed))
            return parsed;
        if (int.TryParse(text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int number)
            || int.TryParse(text, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out number))
            return number != 0;
        return text.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || text.Equals("true", StringComparison.OrdinalIgnoreCase)
            || text.Equals("y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds one label at the geometry's bounding-box centre. Missing values default to angle 0,
    /// size 12, an empty font name, offsets 0 and class 0. Fails only when the geometry has no
    /// finite coordinate.
    /// </summary>
    private static bool TryAppendAnnotationLabel(
        GeometryData data,
        WkbReader.Geometry geo,
        long oid,
        string text,
        double? angle,
        double? fontSize,
        string fontName,
        bool bold,
        bool italic,
        bool underline,
        int? horizontalAlignment,
        int? verticalAlignment,
        double? xOffset,
        double? yOffset,
        int? annotationClassId)
    {
        if (!TryGetWkbGeometryCenter(geo, out double x, out double y))
            return false;

        data.AnnotationLabels.Add(new AnnotationLabel(
            x, y, text, oid,
            angle ?? 0,
            fontSize ?? 12,
            string.IsNullOrWhiteSpace(fontName) ? string.Empty : fontName.Trim(),
            bold, italic, underline,
            horizontalAlignment, verticalAlignment,
            xOffset ?? 0, yOffset ?? 0,
            annotationClassId ?? 0, 0));
        // Bounds grow only by the label anchor, not by the geometry's extent.
        data.Expand(x, y);
        return true;
    }

    /// <summary>
    /// Computes the centre of the bounding box over all finite coordinates of points, lines and
    /// rings. A line from (0,0) to (10,4) gives (5,2).
    /// </summary>
    private static bool TryGetWkbGeometryCenter(
        WkbReader.Geometry geo,
        out double x,
        out double y)
    {
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;

        void Include(double px, double py)
        {
            if (!double.IsFinite(px) || !double.IsFinite(py))
                return;
            if (px < minX) minX = px;
            if (px > maxX) maxX = px;
            if (py < minY) minY = py;
            if (py > maxY) maxY = py;
        }

        foreach (var p in geo.Points)
            Include(p.x, p.y);
        foreach (var part in geo.Lines)
            foreach (var p in part)
                Include(p.x, p.y);
        foreach (var part in geo.Rings)
            foreach (var p in part)
                Include(p.x, p.y);

        // If no finite coordinate was seen, the infinities are still in place, so the method
        // returns false with (0,0).
        if (!double.IsFinite(minX) || !double.IsFinite(minY)
            || !double.IsFinite(maxX) || !double.IsFinite(maxY))
        {
            x = y = 0;
            return false;
        }

        x = (minX + maxX) / 2.0;
        y = (minY + maxY) / 2.0;
        return true;
    }

    /// <summary>
    /// Kinds not listed fall back to the enum member name.
    /// </summary>
    private static string DescribeGeometry(GDBPreviewer.Abstractions.PreviewerGeometryKind t)
    {
        return t switch
        {
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Point => "点",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.MultiPoint => "多点",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polyline => "线",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polygon => "面",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.NoGeometry => "无几何",
            _ => t.ToString()
        };
    }

    // 注记层单独识别为“注记”，不按其几何类型描述。
    private static string DescribeGeometry(LayerActivationEventArgs e)
    {
        return IsAnnotationLayer(e) ? "注记" : DescribeGeometry(e.GeometryType);
    }

    /// <summary>
    /// Finds a public SpatialReference property on any table object by reflection and returns the
    /// first non-blank display name from the candidate properties, in order. The object's ToString
    /// is the last fallback. A null table, a missing property or any exception gives an empty
    /// string.
    /// </summary>
    private static string ReadSpatialRefName(object table)
    {
        try
        {
            var sr = table?.GetType()
                .GetProperty("SpatialReference",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                ?.GetValue(table);
            if (sr == null) return string.Empty;
            foreach (string name in new[] { "Name", "PCSName", "GCSName", "WKT", "Wkt", "WKText" })
            {
                string value = ParseSpatialRefDisplayName(
                    sr.GetType().GetProperty(name,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    ?.GetValue(sr)?.ToString());
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return ParseSpatialRefDisplayName(sr.ToString());
        }
        catch { return string.Empty; }
    }
}
