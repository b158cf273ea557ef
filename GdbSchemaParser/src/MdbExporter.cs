/*
 * Exports map layers into file geodatabases or shapefiles by calling a native writer through
 * P/Invoke. Every export runs the same sequence: delete the old target, create a dataset, and add
 * a layer with a spatial reference and its fields. It then sends each feature as WKB plus a
 * length-prefixed field block, and closes the dataset in a finally block. Geodatabase targets
 * stream the rows once. Shapefile targets stream them twice, first to measure text widths and
 * detect the geometry type, then to write. Strings go to the native side as null-terminated UTF-8,
 * and native errors come back in a fixed-size byte buffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GdbSchemaParser;

internal static class MdbExporter
{
    private const string Dll = "gdbedit.dll";
    /// <summary>
    /// Size of each error buffer passed to native calls; the message the native side leaves in it
    /// is read back by ReadUtf8 up to the first zero byte.
    /// </summary>
    private const int BufSize = 4096;
    private static readonly object s_diagnosticsLock = new();
    /// <summary>
    /// Written only at the end of WriteLayerStreamingToShapefile and read only through
    /// LastShapefileStreamingDiagnostics, both under s_diagnosticsLock, so a reader always gets one
    /// complete snapshot; concurrent exports overwrite each other and the last to take the lock
    /// wins.
    /// </summary>
    private static MdbShapefileStreamingDiagnostics s_lastShapefileStreamingDiagnostics;

    /// <summary>
    /// WidthPassRows and WritePassRows count rows that passed the FID filter in the measuring and
    /// writing passes, equal when both passes see the same rows; PeakBufferedRows is 1 once any row
    /// was measured, else 0, as rows are never collected; FieldWidths holds the raw measured
    /// widths, 0 for non-text fields; UsedSelectionFilter tells whether a non-empty FID list was
    /// applied.
    /// </summary>
    internal readonly record struct MdbShapefileStreamingDiagnostics(
        long WidthPassRows,
        long WritePassRows,
        int PeakBufferedRows,
        IReadOnlyList<int> FieldWidths,
        bool UsedSelectionFilter);

    /// <summary>
    /// Returns a copy of the last snapshot, or the default struct with zero counts and a null
    /// FieldWidths before any shapefile export has finished.
    /// </summary>
    internal static MdbShapefileStreamingDiagnostics LastShapefileStreamingDiagnostics
    {
        get
        {
            lock (s_diagnosticsLock)
            {
                return s_lastShapefileStreamingDiagnostics;
            }
        }
    }

    // ---------------- P/Invoke：写原生入口 ----------------
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbWrite_Create(byte[] destPath, byte[] destFormat, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbWrite_AddLayer(IntPtr ds, byte[] layerName, int ogrGeomType, byte[] errBuf, int errBufSize);

    /// <summary>
    /// Every layer in this class is created through this entry; callers pass null for the WKT
    /// whenever the effective value is blank or whitespace.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbWrite_AddLayerWithSrs(IntPtr ds, byte[] layerName, int ogrGeomType, byte[]? spatialRefWkt, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddField(IntPtr layer, byte[] name, int ogrFieldType, int width, byte[] errBuf, int errBufSize);

    /// <summary>
    /// wkb may be null with length 0; fieldsBlob is the packed block from BuildFieldsBlob or
    /// BuildShapefileFieldsBlob, and fieldCount is the layer's field count, not the number of
    /// non-null values; any non-zero result is treated as failure.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddFeature(IntPtr layer, byte[] wkb, int wkbLen, byte[] fieldsBlob,
        int fieldsBlobLen, int fieldCount, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_CopyLayerFromDataset(IntPtr ds, byte[] srcPath, byte[] srcLayerName, byte[] outLayerName, byte[] errBuf, int errBufSize);

    /// <summary>
    /// Used for sources whose path does not end in .mdb, so only paths and names cross to the
    /// native side and no rows pass through managed code.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_CopyLayerFromDatasetWithSrs(IntPtr ds, byte[] srcPath, byte[] srcLayerName, byte[] outLayerName,
        byte[]? overrideSpatialRefWkt, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_Close(IntPtr ds, byte[] errBuf, int errBufSize);

    // ---------------- 工具 ----------------
    private static byte[] Utf8(string s)
    {
        // One byte more than the encoded length is allocated and left zero, so every string sent
        // to the native side is null-terminated; "abc" becomes 4 bytes ending in 0.
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    private static string ReadUtf8(byte[] buf)
    {
        // Without a zero byte the whole buffer is decoded.
        int n = Array.IndexOf(buf, (byte)0);
        if (n < 0) n = buf.Length;
        return Encoding.UTF8.GetString(buf, 0, n);
    }

    /// <summary>
    /// Describes one layer for ExportLayersToGdb: a LayerIndex of 0 or more is tried before the
    /// names, and a blank AssignedSpatialReferenceWkt keeps the source layer's coordinate system.
    /// </summary>
    internal sealed class LayerExportRequest
    {
        public LayerExportRequest(string sourcePath, int layerIndex, string sourceLayerName,
            string outLayerName, string assignedSpatialReferenceWkt = "")
        {
            SourcePath = sourcePath;
            LayerIndex = layerIndex;
            SourceLayerName = sourceLayerName;
            OutLayerName = outLayerName;
            AssignedSpatialReferenceWkt = assignedSpatialReferenceWkt;
        }

        public string SourcePath { get; }
        public int LayerIndex { get; }
        public string SourceLayerName { get; }
        public string OutLayerName { get; }
        public string AssignedSpatialReferenceWkt { get; }
    }

    /// <summary>
    /// 把 .mdb 中的某个要素类导出为 .shp / .gdb。
    /// fids 为 null 或空时全量导出；否则只导出主键落在 fids 中的要素。
    /// </summary>
    public static void ExportMdbLayer(string srcPath, string srcLayerName, IReadOnlyList<long>? fids,
                                      string destPath, string destFormat, string outLayerName)
    {
        // Only "gdb" and "filegdb", in any case, select a geodatabase; every other format string
        // produces a shapefile.
        bool isGdb = string.Equals(destFormat, "gdb", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(destFormat, "filegdb", StringComparison.OrdinalIgnoreCase);

        var layers = MdbReader.ReadLayers(srcPath);
        int layerIdx = -1;
        for (var i = 0; i < layers.Count; i++)
        {
            // The name must match exactly, case included; the matched layer's Index is then used
            // both to pick from the list and to read its features.
            if (string.Equals(layers[i].Name, srcLayerName, StringComparison.Ordinal))
            {
                layerIdx = layers[i].Index;
                break;
            }
        }

        if (layerIdx < 0)
        {
            throw new GdbEditException("源图层未找到：" + srcLayerName + "。");
        }

        GdbReadNative.LayerInfo layer = layers[layerIdx];

        // Existing output is deleted first, so an export replaces rather than appends.
        CleanDestination(destPath, isGdb);

        var err = new byte[BufSize];
        // The format sent to the native side is always normalised to "gdb" or "shp", whatever
        // string the caller passed.
        IntPtr ds = GdbWrite_Create(Utf8(destPath), Utf8(isGdb ? "gdb" : "shp"), err, err.Length);
        if (ds == IntPtr.Zero)
            throw new GdbEditException("创建目标数据源失败：" + ReadUtf8(err));

        try
        {
            string olayer = string.IsNullOrEmpty(outLayerName) ? srcLayerName : outLayerName;
            WriteLayer(ds, layer, srcPath, layerIdx, olayer, fids, isGdb);
        }
        finally
        {
            // Runs even when writing throws, so the dataset is closed before the exception
            // propagates.
            GdbWrite_Close(ds, err, err.Length);
        }
    }

    /// <summary>
    /// 全图 .mdb → 全量 .gdb。
    /// </summary>
    public static int ExportWholeMdbToGdb(string srcPath, string destPath)
    {
        var layers = MdbReader.ReadLayers(srcPath);
        if (layers.Count == 0)
        {
            throw new GdbEditException("该 .mdb 中没有可导出的要素类。");
        }

        CleanDestination(destPath, isGdb: true);

        var err = new byte[BufSize];
        IntPtr ds = GdbWrite_Create(Utf8(destPath), Utf8("gdb"), err, err.Length);
        if (ds == IntPtr.Zero)
            throw new GdbEditException("创建目标 .gdb 失败：" + ReadUtf8(err));

        int n = 0;
        try
        {
            foreach (GdbReadNative.LayerInfo l in layers)
            {
                // Layers without a geometry type are skipped and not counted, so a database
                // holding only plain tables ends with zero and throws below.
                if (l.GeomType == GdbReadNative.OgrGeomType.None) continue;
                WriteLayer(ds, l, srcPath, l.Index, l.Name, fids: null, targetIsGdb: true);
                n++;
            }
        }
        finally
        {
            GdbWrite_Close(ds, err, err.Length);
        }

        // This check runs after the dataset was created and closed, so the empty target already
        // exists when it throws.
        if (n == 0) throw new GdbEditException("该 .mdb 中没有带几何的要素类可导出。");
        return n;
    }

    public static int ExportLayersToGdb(
        IReadOnlyList<LayerExportRequest> requests,
        string destPath)
    {
        if (requests == null || requests.Count == 0)
            throw new GdbEditException("没有可导出的要素类。");

        CleanDestination(destPath, isGdb: true);

        var err = new byte[BufSize];
        IntPtr ds = GdbWrite_Create(Utf8(destPath), Utf8("gdb"), err, err.Length);
        if (ds == IntPtr.Zero)
            throw new GdbEditException("创建目标 .gdb 失败：" + ReadUtf8(err));

        int n = 0;
        // Layer lists are read once per source path, compared case-insensitively, so several
        // requests from the same .mdb share one read.
        var mdbLayerCache = new Dictionary<string, List<GdbReadNative.LayerInfo>>(StringComparer.OrdinalIgnoreCase);
        // Holds every output name already assigned in this .gdb, compared case-insensitively.
        var usedLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (LayerExportRequest req in requests)
            {
                // A null request or blank path aborts the whole batch; layers written before it
                // stay in the dataset, which finally still closes.
                if (req == null || string.IsNullOrWhiteSpace(req.SourcePath))
                    throw new GdbEditException("存在来源路径为空的待导出图层。");

                string requestedOut = string.IsNullOrWhiteSpace(req.OutLayerName)
                    ? req.SourceLayerName
                    : req.OutLayerName;
                // Names are made unique before the branch, so copied and rewritten layers share
                // one namespace.
                string outName = MakeUniqueLayerName(requestedOut, usedLayerNames);

                // The branch depends only on the path's extension, ignoring case; every other
                // source is copied natively and counted without row handling here.
                if (!req.SourcePath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
                {
                    // A blank assigned WKT is sent as null, which leaves the copy without an
                    // override.
                    byte[]? overrideSpatialRef = string.IsNullOrWhiteSpace(req.AssignedSpatialReferenceWkt)
                        ? null
                        : Utf8(req.AssignedSpatialReferenceWkt);
                    int copied = GdbWrite_CopyLayerFromDatasetWithSrs(ds, Utf8(req.SourcePath), Utf8(req.SourceLayerName),
                        Utf8(outName), overrideSpatialRef, err, err.Length);
                    if (copied != 0)
                        throw new GdbEditException($"复制图层失败（{req.SourceLayerName}）：{ReadUtf8(err)}");
                    n++;
                    continue;
                }

                if (!mdbLayerCache.TryGetValue(req.SourcePath, out var layers))
                {
                    layers = GdbReadNative.ReadLayers(req.SourcePath);
                    mdbLayerCache[req.SourcePath] = layers;
                }

                // ResolveRequestedLayer tries the request's LayerIndex, then the exact name, then
                // the name ignoring case; no match stops the batch.
                GdbReadNative.LayerInfo layer = ResolveRequestedLayer(layers, req)
                    ?? throw new GdbEditException("找不到源图层：" + req.SourceLayerName);

                WriteLayer(
                    ds,
                    layer,
                    req.SourcePath,
                    layer.Index,
                    outName,
                    fids: null,
                    targetIsGdb: true,
                    assignedSpatialReferenceWkt: req.AssignedSpatialReferenceWkt);
                n++;
            }
        }
        finally
        {
            GdbWrite_Close(ds, err, err.Length);
        }

        if (n == 0)
            throw new GdbEditException("没有带几何的要素类可导出。");

        return n;
    }

    internal static void WriteMdbLayerIntoOpenGdb(
        IntPtr dataset,
        string sourcePath,
        string sourceLayerName,
        string outputLayerName)
    {
        var layers = GdbReadNative.ReadLayers(sourcePath);
        // A LayerIndex of -1 makes ResolveRequestedLayer skip the index search and match by name
        // only.
        var request = new LayerExportRequest(sourcePath, -1, sourceLayerName, outputLayerName);
        GdbReadNative.LayerInfo layer = ResolveRequestedLayer(layers, request)
            ?? throw new GdbEditException("找不到源图层：" + sourceLayerName);
        // The caller owns dataset: it is neither created nor closed here, and outputLayerName is
        // used as given, with no uniqueness check.
        WriteLayer(dataset, layer, sourcePath, layer.Index, outputLayerName, fids: null, targetIsGdb: true,
            assignedSpatialReferenceWkt: string.Empty);
    }

    internal static void ExportRowsToShapefileForContract(
        string destination,
        GdbReadNative.LayerInfo layer,
        Func<Func<GdbReadNative.FeatureRow, bool>, long> enumerateRows)
    {
        if (enumerateRows == null)
        {
            throw new ArgumentNullException(nameof(enumerateRows));
        }

        // The old shapefile set with the same base name is removed before the dataset is created.
        CleanDestination(destination, isGdb: false);
        var error = new byte[BufSize];
        IntPtr dataset = GdbWrite_Create(Utf8(destination), Utf8("shp"), error, error.Length);
        if (dataset == IntPtr.Zero)
            throw new GdbEditException("创建目标数据源失败：" + ReadUtf8(error));

        try
        {
            // srcPath is empty because the supplied enumerateRows replaces the default reader, and
            // the layer's own WKT becomes the assigned reference; the shapefile writer calls
            // enumerateRows twice, so it must yield the same rows both times.
            WriteLayerStreamingToShapefile(dataset, layer, string.Empty, layer.Index, layer.Name,
                fids: null, layer.SpatialRefWkt, error, enumerateRows);
        }
        finally
        {
            GdbWrite_Close(dataset, error, error.Length);
        }
    }

    internal static void ExportRowsToGdbForContract(
        string destination,
        GdbReadNative.LayerInfo layer,
        Func<Func<GdbReadNative.FeatureRow, bool>, long> enumerateRows)
    {
        if (enumerateRows == null)
        {
            throw new ArgumentNullException(nameof(enumerateRows));
        }

        CleanDestination(destination, isGdb: true);
        var error = new byte[BufSize];
        IntPtr dataset = GdbWrite_Create(Utf8(destination), Utf8("gdb"), error, error.Length);
        if (dataset == IntPtr.Zero)
            throw new GdbEditException("创建目标 .gdb 失败：" + ReadUtf8(error));

        try
        {
            // Same contract as the shapefile export, but here enumerateRows is called only once.
            WriteLayerStreamingToGdb(dataset, layer, string.Empty, layer.Index, layer.Name,
                layer.SpatialRefWkt, error, enumerateRows);
        }
        finally
        {
            GdbWrite_Close(dataset, error, error.Length);
        }
    }

    private static void WriteLayerStreamingToGdb(
        IntPtr ds,
        GdbReadNative.LayerInfo layer,
        string srcPath,
        int layerIndex,
        string outLayerName,
        string assignedSpatialReferenceWkt,
        byte[] err,
        Func<Func<GdbReadNative.FeatureRow, bool>, long>? enumerateRows = null)
    {
        // Without a supplied enumerator, features are streamed from srcPath by layerIndex.
        enumerateRows ??= callback => GdbReadNative.ReadFeaturesStreaming(
            srcPath, layerIndex, layer.Fields.Count, false, callback);

        // A non-blank assigned WKT overrides the layer's own; if both are blank, null is sent.
        string effectiveSpatialRefWkt = string.IsNullOrWhiteSpace(assignedSpatialReferenceWkt)
            ? layer.SpatialRefWkt
            : assignedSpatialReferenceWkt;
        byte[]? targetSpatialRef = string.IsNullOrWhiteSpace(effectiveSpatialRefWkt)
            ? null
            : Utf8(effectiveSpatialRefWkt);

        // The layer must exist before any row streams, so with an empty row list ResolveGeomCode
        // can only use the layer metadata.
        int geomCode = ResolveGeomCode(layer.GeomType, Array.Empty<GdbReadNative.FeatureRow>());
        IntPtr targetLayer = GdbWrite_AddLayerWithSrs(ds, Utf8(outLayerName), geomCode, targetSpatialRef,
            err, err.Length);
        if (targetLayer == IntPtr.Zero)
            throw new GdbEditException("创建图层失败（" + outLayerName + "）：" + ReadUtf8(err));

        // Fields are created in source order with width 0, so each field's position in
        // layer.Fields is the slot its value takes in the field block.
        for (var i = 0; i < layer.Fields.Count; i++)
        {
            int ogr = MapOgrType(layer.Fields[i].OgrType);
            if (GdbWrite_AddField(targetLayer, Utf8(layer.Fields[i].Name), ogr, 0, err, err.Length) != 0)
                throw new GdbEditException("创建字段失败（" + layer.Fields[i].Name + "）：" + ReadUtf8(err));
        }

        // Each row is written as it arrives; a failed write throws out of the callback with the
        // native error text and the row's FID.
        enumerateRows(row =>
        {
            byte[]? blob = BuildFieldsBlob(row, layer.Fields);
            if (GdbWrite_AddFeature(targetLayer, row.Wkb, row.Wkb?.Length ?? 0, blob, blob?.Length ?? 0,
                    layer.Fields.Count, err, err.Length) != 0)
            {
                throw new GdbEditException($"写出要素失败（FID={row.Fid}）：{ReadUtf8(err)}");
            }

            return true;
        });
    }

    internal static void WriteLayerStreamingToShapefile(
        IntPtr ds,
        GdbReadNative.LayerInfo layer,
        string srcPath,
        int layerIndex,
        string outLayerName,
        IReadOnlyList<long>? fids,
        string assignedSpatialReferenceWkt,
        byte[] err,
        Func<Func<GdbReadNative.FeatureRow, bool>, long>? enumerateRows = null)
    {
        enumerateRows ??= callback => GdbReadNative.ReadFeaturesStreaming(
            srcPath, layerIndex, layer.Fields.Count, false, callback);
        // A null or empty FID list means no filter; a set keeps the membership test constant-time
        // on both passes.
        var wanted = fids is { Count: > 0 } ? new HashSet<long>(fids) : null;
        int fieldCount = layer.Fields.Count;
        var widths = new int[fieldCount];
        for (var i = 0; i < fieldCount; i++)
        {
            // Text fields (code 4, OFTString) start at width 1, so a column holding only nulls
            // still gets a valid width.
            if (MapOgrType(layer.Fields[i].OgrType) == 4) widths[i] = 1;
        }

        long widthPassRows = 0;
        int actualGeomCode = 0;
        // First pass: it only measures widths and detects geometry, writing nothing and keeping no
        // rows.
        enumerateRows(row =>
        {
            if (wanted != null && !wanted.Contains(row.Fid)) return true;

            widthPassRows++;
            // The first row whose WKB has at least 5 bytes and a type from 1 to 6 fixes the code;
            // shorter blobs or other codes are passed over, so a later row can still set it.
            if (actualGeomCode == 0 && row.Wkb is { Length: >= 5 })
            {
                // Bytes 1 to 4 follow the byte-order marker; BitConverter reads them in the
                // machine's byte order.
                uint geomType = BitConverter.ToUInt32(row.Wkb, 1);
                if (geomType is >= 1 and <= 6)
                {
                    actualGeomCode = (int)geomType;
                }
            }

            for (var i = 0; i < fieldCount; i++)
            {
                if (MapOgrType(layer.Fields[i].OgrType) != 4) continue;
                string? value = i < row.Values.Length ? row.Values[i] : null;
                if (value == null) continue;
                int byteCount = Encoding.UTF8.GetByteCount(value);
                // Width is the largest UTF-8 byte count seen, capped at 254, and never shrinks; a
                // five-character Chinese value is 15 bytes and raises width 1 to 15, while a
                // 300-byte value sets 254.
                if (byteCount > widths[i]) widths[i] = Math.Min(254, byteCount);
            }

            return true;
        });

        // Detected geometry wins over metadata: a lines layer whose rows are LineString (2) gets 2
        // instead of the metadata fallback 5.
        int geomCode = actualGeomCode != 0
            ? actualGeomCode
            : ResolveGeomCode(layer.GeomType, Array.Empty<GdbReadNative.FeatureRow>());
        string effectiveSpatialRefWkt = string.IsNullOrWhiteSpace(assignedSpatialReferenceWkt)
            ? layer.SpatialRefWkt
            : assignedSpatialReferenceWkt;
        byte[]? targetSpatialRef = string.IsNullOrWhiteSpace(effectiveSpatialRefWkt)
            ? null
            : Utf8(effectiveSpatialRefWkt);
        IntPtr targetLayer = GdbWrite_AddLayerWithSrs(ds, Utf8(outLayerName), geomCode, targetSpatialRef,
            err, err.Length);
        if (targetLayer == IntPtr.Zero)
            throw new GdbEditException("创建图层失败（" + outLayerName + "）：" + ReadUtf8(err));

        for (var i = 0; i < fieldCount; i++)
        {
            int ogr = MapOgrType(layer.Fields[i].OgrType);
            // Only text fields get a measured width, clamped again to 1..254; all other types pass
            // 0.
            if (GdbWrite_AddField(targetLayer, Utf8(layer.Fields[i].Name), ogr,
                    ogr == 4 ? Math.Clamp(widths[i], 1, 254) : 0, err, err.Length) != 0)
                throw new GdbEditException("创建字段失败（" + layer.Fields[i].Name + "）：" + ReadUtf8(err));
        }

        long writePassRows = 0;
        // Second pass: it reads the source again with the same filter and writes each row using
        // the field slots and widths fixed above.
        enumerateRows(row =>
        {
            if (wanted != null && !wanted.Contains(row.Fid)) return true;

            byte[]? blob = BuildShapefileFieldsBlob(row, layer.Fields);
            if (GdbWrite_AddFeature(targetLayer, row.Wkb, row.Wkb?.Length ?? 0, blob, blob?.Length ?? 0,
                    layer.Fields.Count, err, err.Length) != 0)
            {
                throw new GdbEditException($"写出要素失败（FID={row.Fid}）：{ReadUtf8(err)}");
            }

            writePassRows++;
            return true;
        });

        lock (s_diagnosticsLock)
        {
            // Published only after both passes complete; a throw in either pass leaves the
            // previous snapshot in place.
            s_lastShapefileStreamingDiagnostics = new MdbShapefileStreamingDiagnostics(
                widthPassRows, writePassRows, widthPassRows > 0 ? 1 : 0, (int[])widths.Clone(), wanted != null);
        }
    }

    private static GdbReadNative.LayerInfo? ResolveRequestedLayer(
        IReadOnlyList<GdbReadNative.LayerInfo> layers,
        LayerExportRequest request)
    {
        if (request.LayerIndex >= 0)
        {
            foreach (GdbReadNative.LayerInfo layer in layers)
            {
                if (layer.Index == request.LayerIndex)
                    return layer;
            }
        }

        foreach (GdbReadNative.LayerInfo layer in layers)
        {
            if (string.Equals(layer.Name, request.SourceLayerName, StringComparison.Ordinal))
                return layer;
        }

        // Runs only when no exact match exists, so with both "Roads" and "roads" present the exact
        // one wins; index -1 with name "roads" and only "Roads" present returns "Roads" here.
        foreach (GdbReadNative.LayerInfo layer in layers)
        {
            if (string.Equals(layer.Name, request.SourceLayerName, StringComparison.OrdinalIgnoreCase))
                return layer;
        }

        return null;
    }

    private static string MakeUniqueLayerName(string name, HashSet<string> usedNames)
    {
        // Blank names fall back to "layer"; other names are trimmed before the check.
        string baseName = string.IsNullOrWhiteSpace(name) ? "layer" : name.Trim();
        string candidate = baseName;
        int suffix = 2;
        // HashSet.Add returns false for a taken name, so suffixes count up from 2: after "Roads"
        // and "Roads_2", a third "Roads" becomes "Roads_3"; "roads" collides too because the set
        // ignores case.
        while (!usedNames.Add(candidate))
        {
            candidate = baseName + "_" + suffix.ToString(CultureInfo.InvariantCulture);
            suffix++;
        }

        return candidate;
    }

    // ---------------- 建图层 / 写要素 ----------------
    private static void WriteLayer(
        IntPtr ds,
        GdbReadNative.LayerInfo layer,
        string srcPath,
        int layerIndex,
        string outLayerName,
        IReadOnlyList<long>? fids,
        bool targetIsGdb,
        string assignedSpatialReferenceWkt = "")
    {
        var err = new byte[BufSize];
        // Routing: a .gdb with no FID filter streams once, and any shapefile streams twice with
        // the filter applied; only a .gdb with a non-empty FID list loads the selected rows into
        // memory below.
        if (targetIsGdb && fids is not { Count: > 0 })
        {
            WriteLayerStreamingToGdb(ds, layer, srcPath, layerIndex, outLayerName,
                assignedSpatialReferenceWkt, err);
            return;
        }

        if (!targetIsGdb)
        {
            WriteLayerStreamingToShapefile(ds, layer, srcPath, layerIndex, outLayerName, fids,
                assignedSpatialReferenceWkt, err);
            return;
        }

        var rows = fids != null && fids.Count > 0
            ? GdbReadNative.ReadFeaturesByFids(srcPath, layerIndex, fids)
            : GdbReadNative.ReadFeatures(srcPath, layerIndex, layer.Fields.Count, false, 0);

        // With the rows already loaded, the first row with a valid WKB type decides the geometry
        // code before the metadata is consulted.
        int geomCode = ResolveGeomCode(layer.GeomType, rows);
        string effectiveSpatialRefWkt = string.IsNullOrWhiteSpace(assignedSpatialReferenceWkt)
            ? layer.SpatialRefWkt
            : assignedSpatialReferenceWkt;
        byte[]? targetSpatialRef = string.IsNullOrWhiteSpace(effectiveSpatialRefWkt)
            ? null
            : Utf8(effectiveSpatialRefWkt);

        IntPtr l = GdbWrite_AddLayerWithSrs(ds, Utf8(outLayerName), geomCode, targetSpatialRef,
            err, err.Length);
        if (l == IntPtr.Zero)
            throw new GdbEditException("创建图层失败（" + outLayerName + "）：" + ReadUtf8(err));

        int n = layer.Fields.Count;
        var widths = new int[n];
        for (var i = 0; i < n; i++)
        {
            int ogr = MapOgrType(layer.Fields[i].OgrType);
            if (!targetIsGdb && ogr == 4 /* OFTString */)
            {
                // Pass 1：扫一遍取最大实测宽度（UTF-8 字节数）
                int maxBytes = 1;
                foreach (var f in rows)
                {
                    string? v = i < f.Values.Length ? f.Values[i] : null;
                    if (v == null) continue;
                    int bytes = System.Text.Encoding.UTF8.GetByteCount(v);
                    if (bytes > maxBytes) maxBytes = bytes;
                }
                widths[i] = Math.Min(254, Math.Max(1, maxBytes));
            }
            else
            {
                widths[i] = 0;
            }
        }

        for (var i = 0; i < n; i++)
        {
            int ogr = MapOgrType(layer.Fields[i].OgrType);
            if (GdbWrite_AddField(l, Utf8(layer.Fields[i].Name), ogr, widths[i], err, err.Length) != 0)
                throw new GdbEditException("创建字段失败（" + layer.Fields[i].Name + "）：" + ReadUtf8(err));
        }

        // Features are written in the order the reader returned them; the first failure throws,
        // and earlier rows stay written.
        foreach (GdbReadNative.FeatureRow f in rows)
        {
            byte[]? blob = BuildFieldsBlob(f, layer.Fields);
            if (GdbWrite_AddFeature(l, f.Wkb, f.Wkb?.Length ?? 0, blob, blob?.Length ?? 0, n,
                    err, err.Length) != 0)
                throw new GdbEditException("写出要素失败（FID=" + f.Fid + "）：" + ReadUtf8(err));
        }
    }
    /// <summary>
    /// 把 GdbReadNative.OgrFieldType 映射到 GDAL OGRFieldType。
    /// 二者当前一致，但写层始终走这里以保持解耦。
    /// </summary>
    private static int MapOgrType(int ogrType) => ogrType;

    /// <summary>
    /// 推断出正确的 GDAL OGR 几何类型码。
    /// 优先级：要素首帧 WKB byte[0..4] → 层元数据枚举 → 回退 0 (wkbNone)。
    /// </summary>
    private static int ResolveGeomCode(GdbReadNative.OgrGeomType layerType, System.Collections.Generic.IReadOnlyList<GdbReadNative.FeatureRow> rows)
    {
        // 1. 扫描 WKB blob：WKB 首字节为字节序标记 + 4字节几何类型
        foreach (var row in rows)
        {
            // A usable WKB needs at least 5 bytes: the byte-order marker and a four-byte type.
            if (row.Wkb is { Length: >= 5 } wkb)
            {
                uint geomCode = System.BitConverter.ToUInt32(wkb, 1);
                // Codes outside 1 to 6 move on to the next row; if no row qualifies, the layer
                // type decides, where single lines and polygons map to the multi codes 5 and 6 and
                // anything else to 0.
                if (geomCode is >= 1 and <= 6) // 1=Point,2=LineString,3=Polygon,4=MultiPoint,5=MultiLineString,6=MultiPolygon
                    return (int)geomCode;
            }
        }

        // 2. 从层元数据映射
        return layerType switch
        {
            GdbReadNative.OgrGeomType.Point            => 1,
            GdbReadNative.OgrGeomType.LineString       => 5,
            GdbReadNative.OgrGeomType.Polygon          => 6,
            GdbReadNative.OgrGeomType.MultiPoint       => 4,
            GdbReadNative.OgrGeomType.MultiLineString  => 5,
            GdbReadNative.OgrGeomType.MultiPolygon     => 6,
            _                                          => 0, // wkbNone
        };
    }

    /// <summary>
    /// 把一条要素的字符串属性打包为 int32 长度前缀的小端字段块（与 gdbedit 约定一致）。
    /// 保留所有字段槽位；NULL 和非字符串字段的空串统一写为长度 -1。
    /// </summary>
    private static byte[]? BuildFieldsBlob(
        GdbReadNative.FeatureRow row,
        IReadOnlyList<GdbReadNative.FieldInfo> fields)
    {
        // No fields gives a null block, which callers send with length 0.
        if (fields.Count == 0) return null;
        using var ms = new MemoryStream();
        for (var i = 0; i < fields.Count; i++)
        {
            string? s = i < row.Values.Length ? row.Values[i] : null;
            // A slot is kept for every field: nulls and missing trailing values become -1, and so
            // does a blank value in a non-text field, while an empty text value gets length 0;
            // [String "ab", Integer "", String null] packs as 02 00 00 00 61 62 followed by FF FF
            // FF FF twice, 14 bytes.
            if (s == null || (fields[i].OgrType != (int)GdbReadNative.OgrFieldType.String
                              && string.IsNullOrWhiteSpace(s)))
            {
                WriteInt32LE(ms, -1);
                continue;
            }
            byte[] b = Encoding.UTF8.GetBytes(s);
            WriteInt32LE(ms, b.Length);
            ms.Write(b, 0, b.Length);
        }
        return ms.ToArray();
    }

    private static byte[]? BuildShapefileFieldsBlob(
        GdbReadNative.FeatureRow row,
        IReadOnlyList<GdbReadNative.FieldInfo> fields)
    {
        // Same layout and null rules as BuildFieldsBlob, applied to rows in the shapefile write
        // pass.
        if (fields.Count == 0) return null;
        using var ms = new MemoryStream();
        for (var i = 0; i < fields.Count; i++)
        {
            string? value = i < row.Values.Length ? row.Values[i] : null;
            if (value == null || (fields[i].OgrType != (int)GdbReadNative.OgrFieldType.String
                                  && string.IsNullOrWhiteSpace(value)))
            {
                WriteInt32LE(ms, -1);
                continue;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32LE(ms, bytes.Length);
            ms.Write(bytes, 0, bytes.Length);
        }

        return ms.ToArray();
    }

    private static void WriteInt32LE(Stream s, int v)
    {
        // The lowest byte goes first whatever the machine's byte order, which is the layout the
        // field block uses.
        s.WriteByte((byte)(v & 0xff));
        s.WriteByte((byte)((v >> 8) & 0xff));
        s.WriteByte((byte)((v >> 16) & 0xff));
        s.WriteByte((byte)((v >> 24) & 0xff));
    }

    // ---------------- 清理目标 ----------------
    private static void CleanDestination(string destPath, bool isGdb)
    {
        try
        {
            if (isGdb)
            {
                // A .gdb is a directory, so the whole tree is removed.
                if (Directory.Exists(destPath)) Directory.Delete(destPath, recursive: true);
            }
            else
            {
                string dir = Path.GetDirectoryName(destPath) ?? ".";
                string baseName = Path.GetFileNameWithoutExtension(destPath);
                // Only the sidecar files with these extensions and the same base name in the same
                // folder are deleted; other files there are left alone.
                string[] exts = { ".shp", ".shx", ".dbf", ".prj", ".cpg", ".sbn", ".sbx", ".qix" };
                foreach (string ext in exts)
                {
                    string p = Path.Combine(dir, baseName + ext);
                    if (File.Exists(p)) File.Delete(p);
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, such as a file held open by another program, is rethrown as
            // GdbEditException carrying the original message.
            throw new GdbEditException("无法清理已存在的目标，请关闭占用程序后重试：" + e.Message);
        }
    }
}
