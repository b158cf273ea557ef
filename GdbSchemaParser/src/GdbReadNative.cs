/*
 * Wraps a native reader library through P/Invoke and turns its handles, byte buffers and return
 * codes into managed layer, field, extent and feature objects, sending any path ending in .mdb to
 * MdbReader or MdbExporter instead. Every public entry opens its own data source handle, opens at
 * most one cursor at a time on it, and closes both in finally blocks, so no native state lasts
 * past a call. Strings go out as zero-terminated UTF-8 and come back from fixed buffers that are
 * cut at the first zero byte. Optional native exports are probed by catching
 * EntryPointNotFoundException, and each has a slower fallback: sidecar .prj files, name
 * comparison, or a sequential cursor scan.
 */
using System.Runtime.InteropServices;

namespace GdbSchemaParser;

/// <summary>只读 P/Invoke：适配 gdbedit.dll（含编辑导出能力）。</summary>
internal static class GdbReadNative
{
    /// <summary>
    /// Every DllImport below binds to this one library name, so all entry points must come from the
    /// same native build.
    /// </summary>
    private const string Dll = "gdbedit.dll";
    /// <summary>
    /// Shared size for error messages, layer and field names and each field value buffer; longer
    /// native text has to fit in 4096 bytes including its terminating zero.
    /// </summary>
    private const int BufSize = 4096;
    /// <summary>投影 WKT 可超过常规 4 KiB。</summary>
    private const int SpatialRefBufferSize = 65536;

    // OGRwkbGeometryType（OGR 常量 → 可读名）
    public enum OgrGeomType
    {
        /// <summary>
        /// Values follow OGR's geometry type codes, and ReadLayers casts the native integer
        /// straight to this enum, so a code not listed here still becomes an enum value, just
        /// without a name.
        /// </summary>
        Unknown = 0,
        Point = 1,
        LineString = 2,
        Polygon = 3,
        MultiPoint = 4,
        MultiLineString = 5,
        MultiPolygon = 6,
        GeometryCollection = 7,
        CircularString = 8,
        CompoundCurve = 9,
        CurvePolygon = 10,
        MultiCurve = 11,
        MultiSurface = 12,
        Curve = 13,
        Surface = 14,
        PolyhedralSurface = 15,
        Tin = 16,
        Triangle = 17,
        None = 100,
    }

    // OGRFieldType（OGR 字段类型常量）
    public enum OgrFieldType
    {
        Integer = 0,
        IntegerList = 1,
        Real = 2,
        RealList = 3,
        String = 4,
        StringList = 5,
        WideString = 6,
        WideStringList = 7,
        Binary = 8,
        Date = 9,
        Time = 10,
        DateTime = 11,
        Integer64 = 12,
        Integer64List = 13,
    }

    /// <summary>
    /// One readable layer as reported by ReadLayers, holding everything the previewer needs without
    /// opening the data source again.
    /// </summary>
    public sealed class LayerInfo
    {
        /// <summary>
        /// Native layer position, which is what every other method takes as layerIndex; a layer
        /// whose info call fails is left out, so this may differ from the object's position in the
        /// returned list.
        /// </summary>
        public int Index { get; init; }
        public string Name { get; init; } = string.Empty;
        public OgrGeomType GeomType { get; init; }
        public long FeatureCount { get; init; }
        /// <summary>图层 SRS 的轻量归一名，例如 WGS 84 或 CGCS2000 / 3-degree Gauss-Kruger zone 39。</summary>
        public string SpatialRefName { get; init; } = string.Empty;
        /// <summary>图层 SRS 原始 WKT；不可读取时为空。</summary>
        public string SpatialRefWkt { get; init; } = string.Empty;
        /// <summary>
        /// Only fields whose native info call succeeded are added, so Fields[k].Index is not always
        /// k.
        /// </summary>
        public List<FieldInfo> Fields { get; } = new();
    }

    /// <summary>
    /// Field description whose Index is the native field position passed to GdbRead_GetFieldString.
    /// </summary>
    public sealed class FieldInfo
    {
        public int Index { get; init; }
        public string Name { get; init; } = string.Empty;
        public int OgrType { get; init; }   // OGRFieldType
    }

    /// <summary>
    /// Bounding box returned by GetLayerExtent, stored exactly as the native call filled it; check
    /// IsValid before use.
    /// </summary>
    public readonly struct LayerExtent
    {
        public LayerExtent(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        /// <summary>
        /// Zero width or height still counts as valid, so a single-point layer passes, while any
        /// NaN or infinity, or a box with max below min, fails.
        /// </summary>
        public bool IsValid =>
            double.IsFinite(MinX)
            && double.IsFinite(MinY)
            && double.IsFinite(MaxX)
            && double.IsFinite(MaxY)
            && MaxX >= MinX
            && MaxY >= MinY;
    }

    /// <summary>
    /// One feature as returned by all read methods; which parts are filled depends on the method
    /// that built it.
    /// </summary>
    public sealed class FeatureRow
    {
        public long Fid { get; init; }
        /// <summary>
        /// Null when the feature has no geometry, when the native size call reports zero or less,
        /// or when the bytes could not be copied in full.
        /// </summary>
        public byte[]? Wkb { get; init; }
        /// <summary>
        /// Empty when attributes were not requested or not yet read; otherwise holds one entry per
        /// requested field, with null where the native call reported a null value.
        /// </summary>
        public string[] Values { get; init; } = Array.Empty<string>();
    }

    // ---------------- P/Invoke ----------------
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_Open")]
    private static extern IntPtr GdbRead_Open(
        [MarshalAs(UnmanagedType.LPArray)] byte[] path,
        [MarshalAs(UnmanagedType.LPArray)] byte[] errBuf, int errBufSize);

    /// <summary>探测当前 gdbedit.dll 是否带指定驱动（ESRI Shapefile、GML …）。</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_HasDriver")]
    private static extern int GdbRead_HasDriver([MarshalAs(UnmanagedType.LPArray)] byte[] driverName);

    /// <summary>
    /// Returns false instead of throwing when the library does not export the probe, so callers can
    /// hide export formats the build cannot write.
    /// </summary>
    public static bool HasDriver(string driverName)
    {
        // 旧 native 库缺少这个可选导出时应安静降级为"不可用"。
        try
        {
            return GdbRead_HasDriver(Utf8(driverName)) != 0;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetLayerCount")]
    private static extern int GdbRead_GetLayerCount(IntPtr handle);

    /// <summary>
    /// Returns 0 on success; ReadLayers skips the layer on any other value.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetLayerInfo")]
    private static extern int GdbRead_GetLayerInfo(
        IntPtr handle, int layerIndex,
        [MarshalAs(UnmanagedType.LPArray)] byte[] nameBuf, int nameBufSize,
        out int geomType, out long featureCount);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetLayerSpatialRefWkt")]
    private static extern int GdbRead_GetLayerSpatialRefWkt(
        IntPtr handle, int layerIndex,
        [MarshalAs(UnmanagedType.LPArray)] byte[] wktBuf, int wktBufSize);

    // 由原生层比较两个 SRS 是否等价；返回负值表示无法判断。
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbSpatialRef_AreEquivalent")]
    private static extern int GdbSpatialRef_AreEquivalent(
        [MarshalAs(UnmanagedType.LPArray)] byte[] left,
        [MarshalAs(UnmanagedType.LPArray)] byte[] right);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetLayerExtent")]
    private static extern int GdbRead_GetLayerExtent(
        IntPtr handle, int layerIndex,
        out double minX, out double minY, out double maxX, out double maxY,
        [MarshalAs(UnmanagedType.LPArray)] byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetFieldCount")]
    private static extern int GdbRead_GetFieldCount(IntPtr handle, int layerIndex);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetFieldInfo")]
    private static extern int GdbRead_GetFieldInfo(
        IntPtr handle, int layerIndex, int fieldIndex,
        [MarshalAs(UnmanagedType.LPArray)] byte[] nameBuf, int nameBufSize,
        out int fieldType);

    /// <summary>
    /// Returns IntPtr.Zero on failure and writes the reason into errBuf; a non-zero cursor must be
    /// released with GdbRead_CloseCursor.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_OpenCursor")]
    private static extern IntPtr GdbRead_OpenCursor(
        IntPtr handle, int layerIndex,
        [MarshalAs(UnmanagedType.LPArray)] byte[] errBuf, int errBufSize);

    /// <summary>按序号定位游标；旧 native 库可能不导出该函数，调用方保留顺序扫描回退。</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_OpenCursorAtIndex")]
    private static extern IntPtr GdbRead_OpenCursorAtIndex(
        IntPtr handle, int layerIndex, long startIndex, out int fastSeek,
        [MarshalAs(UnmanagedType.LPArray)] byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_OpenSpatialCursor")]
    private static extern IntPtr GdbRead_OpenSpatialCursor(
        IntPtr handle,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        [MarshalAs(UnmanagedType.LPArray)] byte[] errBuf,
        int errBufSize);

    /// <summary>
    /// 1 means the cursor now sits on a feature whose FID, WKB and fields can be read; every loop
    /// stops on any other value.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_NextFeature")]
    private static extern int GdbRead_NextFeature(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetFID")]
    private static extern long GdbRead_GetFID(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetWkbSize")]
    private static extern int GdbRead_GetWkbSize(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetWkb")]
    private static extern int GdbRead_GetWkb(IntPtr cursor,
        [MarshalAs(UnmanagedType.LPArray)] byte[] buf, int bufSize);

    /// <summary>
    /// Writes the FID of the feature it actually found into actualFid, which may differ from the
    /// requested fid; TryReadFeatureByFid compares the two.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetFeatureWkbSizeByFid")]
    private static extern int GdbRead_GetFeatureWkbSizeByFid(
        IntPtr handle,
        int layerIndex,
        long fid,
        ref long actualFid);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetFeatureWkbByFid")]
    private static extern int GdbRead_GetFeatureWkbByFid(
        IntPtr handle,
        int layerIndex,
        long fid,
        [MarshalAs(UnmanagedType.LPArray)] byte[] buf,
        int bufSize,
        ref long actualFid);

    /// <summary>
    /// Callers treat a return of 1 as a null field value; ReadCursorFieldValues also treats a
    /// negative return as an error.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_GetFieldString")]
    private static extern int GdbRead_GetFieldString(
        IntPtr cursor, int fieldIndex,
        [MarshalAs(UnmanagedType.LPArray)] byte[] buf, int bufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_CloseCursor")]
    private static extern void GdbRead_CloseCursor(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbRead_Close")]
    private static extern void GdbRead_Close(IntPtr handle);

    /// <summary>
    /// Returns 0 on success and a non-zero code with a message in errBuf otherwise; a null fids
    /// array with count 0 is what ExportFeatures passes when no ids were given.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GdbEdit_ExportFeatures")]
    private static extern int GdbEdit_ExportFeatures(
        [MarshalAs(UnmanagedType.LPArray)] byte[] srcPath,
        [MarshalAs(UnmanagedType.LPArray)] byte[] srcLayerName,
        [MarshalAs(UnmanagedType.LPArray)] long[]? fids, int fidCount,
        [MarshalAs(UnmanagedType.LPArray)] byte[] destPath,
        [MarshalAs(UnmanagedType.LPArray)] byte[] destFormat,
        [MarshalAs(UnmanagedType.LPArray)] byte[]? outLayerName,
        [MarshalAs(UnmanagedType.LPArray)] byte[] errBuf, int errBufSize);

    // ---------------- 托管封装 ----------------
    private static byte[] Utf8(string s)
    {
        // The extra byte stays zero and acts as the C string terminator; for example "a.shp"
        // becomes 6 bytes. A null string throws from GetByteCount.
        var b = new byte[System.Text.Encoding.UTF8.GetByteCount(s) + 1];
        System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    private static string ReadUtf8(byte[] buf)
    {
        // Text ends at the first zero byte the native side wrote; with no zero at all the whole
        // buffer is decoded.
        var n = Array.IndexOf<byte>(buf, 0);
        if (n < 0) n = buf.Length;
        return System.Text.Encoding.UTF8.GetString(buf, 0, n);
    }

    /// <summary>
    /// Routing depends only on the extension, case-insensitive, so "DATA.MDB" goes to MdbReader; a
    /// null path returns false and falls through to the native reader.
    /// </summary>
    private static bool IsMdb(string path) =>
        path != null && path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the source, walks every layer index from 0 to the native count, and collects name,
    /// geometry type, feature count, spatial reference and fields for each one that reports
    /// successfully.
    /// </summary>
    public static List<LayerInfo> ReadLayers(string path)
    {
        if (IsMdb(path))
            return MdbReader.ReadLayers(path);

        var list = new List<LayerInfo>();
        var err = new byte[BufSize];
        // The same err buffer carries the native failure message into the exception text.
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            var n = GdbRead_GetLayerCount(h);
            for (var i = 0; i < n; i++)
            {
                var nameBuf = new byte[BufSize];
                // A failing layer is skipped rather than aborting the whole listing, which leaves
                // gaps in the Index values.
                if (GdbRead_GetLayerInfo(h, i, nameBuf, nameBuf.Length, out var gt, out var fc) != 0) continue;
                // Read once here and reused for both the normalized display name and the raw WKT,
                // so later equivalence checks need not reopen the source.
                var spatialRefWkt = ReadLayerSpatialReferenceWkt(h, i, path);
                var li = new LayerInfo
                {
                    Index = i,
                    Name = ReadUtf8(nameBuf),
                    GeomType = (OgrGeomType)gt,
                    FeatureCount = fc,
                    SpatialRefName = SpatialProjectionFactory.NormalizeSpatialReferenceName(spatialRefWkt),
                    SpatialRefWkt = spatialRefWkt,
                };
                // A negative field count simply means the loop runs zero times.
                var fcount = GdbRead_GetFieldCount(h, i);
                for (var f = 0; f < fcount; f++)
                {
                    var fb = new byte[BufSize];
                    if (GdbRead_GetFieldInfo(h, i, f, fb, fb.Length, out var ft) != 0) continue;
                    li.Fields.Add(new FieldInfo { Index = f, Name = ReadUtf8(fb), OgrType = ft });
                }
                list.Add(li);
            }
        }
        finally { GdbRead_Close(h); }
        return list;
    }

    /// <summary>
    /// Tries the native WKT export first; when it returns non-zero or is not exported, falls back
    /// to a sidecar file next to the source.
    /// </summary>
    private static string ReadLayerSpatialReferenceWkt(IntPtr handle, int layerIndex, string path)
    {
        try
        {
            var buffer = new byte[SpatialRefBufferSize];
            // The 64 KiB buffer exists because projected WKT can exceed BufSize; a 0 return means
            // the buffer holds the full terminated string.
            if (GdbRead_GetLayerSpatialRefWkt(handle, layerIndex, buffer, buffer.Length) == 0)
                return ReadUtf8(buffer).Trim();
        }
        catch (EntryPointNotFoundException)
        {
            // 旧 native 库不导出该函数时仍尝试 Shapefile .prj 旁路。
        }

        // For anything other than a .shp path this yields an empty string, which LayerInfo
        // documents as "not readable".
        return ReadSidecarSpatialReferenceWkt(path);
    }

    /// <summary>
    /// Only applies to shapefiles: builds the sibling name from the directory and base name and
    /// returns the first non-blank .prj, then .qpj, content.
    /// </summary>
    private static string ReadSidecarSpatialReferenceWkt(string path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            !path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // For "C:\data\roads.shp" this gives "C:\data\roads", so the candidates are
        // "C:\data\roads.prj" and then "C:\data\roads.qpj".
        var baseName = Path.Combine(
            Path.GetDirectoryName(path) ?? string.Empty,
            Path.GetFileNameWithoutExtension(path));
        // Order matters: a non-blank .prj wins and the .qpj is only consulted when the .prj is
        // missing, blank or unreadable.
        foreach (var extension in new[] { ".prj", ".qpj" })
        {
            var sidecarPath = baseName + extension;
            if (!File.Exists(sidecarPath)) continue;
            try
            {
                // Any read failure is swallowed so a broken sidecar only costs the spatial
                // reference, not the layer listing.
                var wkt = File.ReadAllText(sidecarPath, System.Text.Encoding.UTF8);
                if (!string.IsNullOrWhiteSpace(wkt))
                    return wkt.Trim();
            }
            catch
            {
                // ignore unreadable sidecars
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Decides whether two WKT strings describe the same spatial reference, first by asking the
    /// native library and then by comparing normalized names.
    /// </summary>
    public static bool AreSpatialReferencesEquivalent(string left, string right)
    {
        var leftEmpty = string.IsNullOrWhiteSpace(left);
        var rightEmpty = string.IsNullOrWhiteSpace(right);
        // Two blank references count as equal, one blank and one non-blank as different, and the
        // native call is never reached in either case.
        if (leftEmpty || rightEmpty)
            return leftEmpty && rightEmpty;

        try
        {
            // Native result 1 means equivalent and 0 means different; a negative value means it
            // could not decide and drops to the name comparison.
            var result = GdbSpatialRef_AreEquivalent(Utf8(left), Utf8(right));
            if (result >= 0)
                return result == 1;
        }
        catch (EntryPointNotFoundException)
        {
            // 旧 native 库使用下方的归一名比较回退。
        }

        // Fallback rule: both names must normalize to the same non-blank text, ignoring case, so
        // two WKTs that yield no name are never reported equal.
        var leftName = SpatialProjectionFactory.NormalizeSpatialReferenceName(left);
        var rightName = SpatialProjectionFactory.NormalizeSpatialReferenceName(right);
        return !string.IsNullOrWhiteSpace(leftName)
               && string.Equals(leftName, rightName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the layer's bounding box through one short-lived handle; MDB sources are answered by
    /// MdbReader.
    /// </summary>
    public static LayerExtent GetLayerExtent(string path, int layerIndex)
    {
        if (IsMdb(path)) return MdbReader.GetLayerExtent(path, layerIndex);

        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            // The err buffer from the open call is reused, so its content on failure comes from
            // this extent call.
            var rc = GdbRead_GetLayerExtent(
                h,
                layerIndex,
                out var minX,
                out var minY,
                out var maxX,
                out var maxY,
                err,
                err.Length);
            // A non-zero code throws with both the code and the native message; the returned
            // extent is not checked, which is what LayerExtent.IsValid is for.
            if (rc != 0)
                throw new GdbEditException($"读取图层范围失败（码 {rc}）：{ReadUtf8(err)}");

            return new LayerExtent(minX, minY, maxX, maxY);
        }
        finally { GdbRead_Close(h); }
    }

    /// <summary>
    /// Reads the whole layer in cursor order into memory, optionally with the first fieldCount
    /// attributes, stopping early once maxFeatures rows are collected.
    /// </summary>
    public static List<FeatureRow> ReadFeatures(string path, int layerIndex, int fieldCount, bool geometryOnly, int maxFeatures)
    {
        if (IsMdb(path)) return MdbReader.ReadFeatures(path, layerIndex, fieldCount, geometryOnly, maxFeatures);

        var list = new List<FeatureRow>();
        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            var cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length);
            if (cur == IntPtr.Zero)
                throw new GdbEditException("打开图层游标失败：" + ReadUtf8(err));
            try
            {
                while (GdbRead_NextFeature(cur) == 1)
                {
                    var fid = GdbRead_GetFID(cur);
                    var wkb = TryReadCursorWkb(cur);

                    string[] values;
                    // Either flag skips attribute reads entirely, so geometry-only previews avoid
                    // one native call per field per feature.
                    if (geometryOnly || fieldCount <= 0)
                    {
                        values = Array.Empty<string>();
                    }
                    else
                    {
                        values = new string[fieldCount];
                        var vb = new byte[BufSize];
                        for (var f = 0; f < fieldCount; f++)
                        {
                            // Clearing before each call guarantees ReadUtf8 finds a terminator
                            // even if the native side writes a shorter string than the previous
                            // field.
                            Array.Clear(vb, 0, vb.Length);
                            var rc = GdbRead_GetFieldString(cur, f, vb, vb.Length);
                            // Fields are read by position 0..fieldCount-1, so fieldCount must not
                            // exceed the layer's real field count.
                            values[f] = rc == 1 ? null : ReadUtf8(vb); 
                        }
                    }

                    list.Add(new FeatureRow { Fid = fid, Wkb = wkb, Values = values });
                    // maxFeatures of zero or less means no limit; for example 500 stops right
                    // after the 500th row is added.
                    if (maxFeatures > 0 && list.Count >= maxFeatures) break;
                }
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }

        return list;
    }

    /// <summary>
    /// 流式读取：不累积全层 FeatureRow。
    /// 字段缓冲区每层分配一次，读取循环内复用并清空。
    /// </summary>
    public static long ReadFeaturesStreaming(string path, int layerIndex, int fieldCount, bool geometryOnly,
        Func<FeatureRow, bool> onRow)
    {
        // Streaming variant: each row goes to onRow as soon as it is built and nothing is kept, so
        // memory stays flat for large layers.
        if (IsMdb(path)) return MdbReader.ReadFeaturesStreaming(path, layerIndex, fieldCount, geometryOnly, onRow);
        if (onRow == null) throw new ArgumentNullException(nameof(onRow));

        long count = 0;
        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            var cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length);
            if (cur == IntPtr.Zero)
                throw new GdbEditException("打开图层游标失败：" + ReadUtf8(err));
            try
            {
                // A null buffer doubles as the "no attributes" flag for the loop below, so the
                // branch is decided once per layer instead of per feature.
                var vb = geometryOnly || fieldCount <= 0 ? null : new byte[BufSize];
                while (GdbRead_NextFeature(cur) == 1)
                {
                    var fid = GdbRead_GetFID(cur);
                    var wkb = TryReadCursorWkb(cur);

                    string[] values;
                    if (vb == null)
                    {
                        values = Array.Empty<string>();
                    }
                    else
                    {
                        values = new string[fieldCount];
                        for (var f = 0; f < fieldCount; f++)
                        {
                            Array.Clear(vb, 0, vb.Length);
                            var rc = GdbRead_GetFieldString(cur, f, vb, vb.Length);
                            values[f] = rc == 1 ? null : ReadUtf8(vb);
                        }
                    }

                    count++;
                    // The row handed to onRow is already counted, so when onRow returns false
                    // after the third row the method returns 3, and the finally blocks still close
                    // the cursor and handle.
                    if (!onRow(new FeatureRow { Fid = fid, Wkb = wkb, Values = values })) return count;
                }
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }

        return count;
    }

    /// <summary>
    /// Same as ReadFeatures but the native cursor only yields features the library matches against
    /// the given box.
    /// </summary>
    public static List<FeatureRow> ReadFeaturesInBounds(
        string path,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        int fieldCount,
        bool geometryOnly,
        int maxFeatures)
    {
        if (IsMdb(path)) return MdbReader.ReadFeaturesInBounds(path, layerIndex, minX, minY, maxX, maxY, fieldCount, geometryOnly, maxFeatures);

        var list = new List<FeatureRow>();
        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            // The cursor receives the box as given; no ordering of min and max is checked here.
            var cur = GdbRead_OpenSpatialCursor(h, layerIndex, minX, minY, maxX, maxY, err, err.Length);
            if (cur == IntPtr.Zero)
                throw new GdbEditException("打开空间过滤游标失败：" + ReadUtf8(err));
            try
            {
                while (GdbRead_NextFeature(cur) == 1)
                {
                    var fid = GdbRead_GetFID(cur);
                    var wkb = TryReadCursorWkb(cur);

                    string[] values;
                    if (geometryOnly || fieldCount <= 0)
                    {
                        values = Array.Empty<string>();
                    }
                    else
                    {
                        values = new string[fieldCount];
                        var vb = new byte[BufSize];
                        for (var f = 0; f < fieldCount; f++)
                        {
                            Array.Clear(vb, 0, vb.Length);
                            var rc = GdbRead_GetFieldString(cur, f, vb, vb.Length);
                            values[f] = rc == 1 ? null : ReadUtf8(vb);
                        }
                    }

                    list.Add(new FeatureRow { Fid = fid, Wkb = wkb, Values = values });
                    if (maxFeatures > 0 && list.Count >= maxFeatures) break;
                }
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }

        return list;
    }

    /// <summary>
    /// Reads features in a box but only the listed field positions, returning Values in the order
    /// of the cleaned index list.
    /// </summary>
    public static List<FeatureRow> ReadFeaturesInBounds(
        string path,
        int layerIndex,
        double minX,
        double minY,
        double maxX,
        double maxY,
        IReadOnlyList<int> fieldIndexes,
        int maxFeatures)
    {
        // Negative indexes are dropped and duplicates collapsed, keeping first-seen order; for
        // example {3, -1, 3, 1} becomes {3, 1}, so each row has two values, field 3 then field 1.
        fieldIndexes ??= Array.Empty<int>();
        var validFieldIndexes = fieldIndexes
            .Where(index => index >= 0)
            .Distinct()
            .ToArray();
        // With nothing left to read, this becomes a geometry-only spatial read through the other
        // overload.
        if (validFieldIndexes.Length == 0)
            return ReadFeaturesInBounds(path, layerIndex, minX, minY, maxX, maxY, 0, true, maxFeatures);

        if (IsMdb(path))
        {
            // MdbReader reads a leading run of fields, so it is asked for one past the largest
            // index; for {3, 1} it reads fields 0..3 and the rows are remapped to [3] and [1],
            // with null for any index the row does not have.
            var mdbFieldCount = validFieldIndexes.Max() + 1;
            return MdbReader.ReadFeaturesInBounds(
                    path,
                    layerIndex,
                    minX,
                    minY,
                    maxX,
                    maxY,
                    mdbFieldCount,
                    false,
                    maxFeatures)
                .Select(row => new FeatureRow
                {
                    Fid = row.Fid,
                    Wkb = row.Wkb,
                    Values = validFieldIndexes.Select(index => index < row.Values.Length ? row.Values[index] : null).ToArray(),
                })
                .ToList();
        }

        var result = new List<FeatureRow>();
        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            var cur = GdbRead_OpenSpatialCursor(h, layerIndex, minX, minY, maxX, maxY, err, err.Length);
            if (cur == IntPtr.Zero)
                throw new GdbEditException("打开空间过滤游标失败：" + ReadUtf8(err));
            try
            {
                var vb = new byte[BufSize];
                while (GdbRead_NextFeature(cur) == 1)
                {
                    var fid = GdbRead_GetFID(cur);
                    var wkb = TryReadCursorWkb(cur);
                    // Values follow the cleaned index order, not field order, so Values[i] belongs
                    // to validFieldIndexes[i].
                    var values = new string[validFieldIndexes.Length];
                    for (var i = 0; i < validFieldIndexes.Length; i++)
                    {
                        Array.Clear(vb, 0, vb.Length);
                        // Each requested field is read by its own native position, so indexes
                        // beyond the layer's field count go straight to the native call.
                        var rc = GdbRead_GetFieldString(cur, validFieldIndexes[i], vb, vb.Length);
                        values[i] = rc == 1 ? null : ReadUtf8(vb);
                    }

                    result.Add(new FeatureRow { Fid = fid, Wkb = wkb, Values = values });
                    if (maxFeatures > 0 && result.Count >= maxFeatures) break;
                }
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }

        return result;
    }

    /// <summary>
    /// 从第 skip 个要素起按游标顺序读取一页属性值，不读取几何。
    /// </summary>
    public static List<FeatureRow> ReadAttributePage(string path, int layerIndex, int fieldCount, long skip, int take, CancellationToken cancellationToken = default)
    {
        // Returns one page of attributes starting at the skip-th feature in cursor order; geometry
        // is never read, so Wkb is always null here.
        cancellationToken.ThrowIfCancellationRequested();
        if (IsMdb(path)) return MdbReader.ReadAttributePage(path, layerIndex, fieldCount, skip, take, cancellationToken);
        // The capacity is clamped because a negative take would make the List constructor throw;
        // take of zero or less then returns this empty list.
        var list = new List<FeatureRow>(Math.Max(0, take));
        if (take <= 0) return list;
        // A negative skip is read as zero, so skip = -5 returns the first page.
        skip = Math.Max(0, skip);

        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            IntPtr cur;
            bool fastSeekSucceeded = false;
            try
            {
                // 优先把游标直接定位到所请求的要素序号；失败或旧 native 库时回退到从头扫描。
                cur = GdbRead_OpenCursorAtIndex(h, layerIndex, skip, out var fastSeek, err, err.Length);
                // Success is judged only by a non-zero cursor; the fastSeek output is not
                // consulted here, so a cursor the library opened by scanning is treated the same
                // as a direct seek.
                fastSeekSucceeded = cur != IntPtr.Zero;
                if (!fastSeekSucceeded)
                {
                    // Clearing the error buffer keeps a stale seek message from appearing if the
                    // plain cursor open also fails.
                    Array.Clear(err, 0, err.Length);
                    cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length);
                }
            }
            catch (EntryPointNotFoundException)
            {
                // When the seek export is missing, the page is found by counting features from the
                // start of the layer.
                cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length);
            }
            if (cur == IntPtr.Zero)
                throw new GdbEditException("打开图层游标失败：" + ReadUtf8(err));
            try
            {
                // The counter starts where the cursor is known to be: with skip = 50 and a seek,
                // the first feature read is number 50 and is taken at once; without a seek,
                // features 0..49 are read and thrown away before collecting.
                long feature = fastSeekSucceeded ? skip : 0;
                var vb = fieldCount <= 0 ? null : new byte[BufSize];
                while (GdbRead_NextFeature(cur) == 1)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The post-increment compares before counting, so the feature numbered exactly
                    // skip is the first one kept.
                    if (feature++ >= skip)
                    {
                        var fid = GdbRead_GetFID(cur);
                        string[] values;
                        if (vb == null)
                        {
                            values = Array.Empty<string>();
                        }
                        else
                        {
                            values = new string[fieldCount];
                            for (var i = 0; i < fieldCount; i++)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                Array.Clear(vb, 0, vb.Length);
                                var rc = GdbRead_GetFieldString(cur, i, vb, vb.Length);
                                values[i] = rc == 1 ? null : ReadUtf8(vb);
                            }
                        }

                        list.Add(new FeatureRow { Fid = fid, Wkb = null, Values = values });
                        // Stops as soon as the page is full; with take = 20 the 21st feature is
                        // never read.
                        if (list.Count >= take) break;
                    }
                }

                // A last check so that cancellation arriving on the final feature still throws
                // instead of returning a partial page.
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }

        return list;
    }

    /// <summary>
    /// Geometry counterpart of ReadAttributePage: the same seek-or-scan positioning and skip
    /// counting, but rows carry only FID and WKB.
    /// </summary>
    internal static List<FeatureRow> ReadGeometryPage(string path, int layerIndex, long skip, int take, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsMdb(path)) return MdbReader.ReadGeometryPage(path, layerIndex, skip, take, cancellationToken);
        var list = new List<FeatureRow>(Math.Max(0, take));
        if (take <= 0) return list;
        skip = Math.Max(0, skip);

        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            IntPtr cur;
            bool fastSeekSucceeded = false;
            try {
                // The same rule applies as in ReadAttributePage: a non-zero cursor counts as a
                // seek whatever fastSeek says, and the error buffer is cleared before the fallback
                // open.
                cur = GdbRead_OpenCursorAtIndex(h, layerIndex, skip, out var fastSeek, err, err.Length);
                fastSeekSucceeded = cur != IntPtr.Zero;
                if (!fastSeekSucceeded) { Array.Clear(err, 0, err.Length); cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length); }
            } catch (EntryPointNotFoundException) { cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length); }
            if (cur == IntPtr.Zero) throw new GdbEditException("打开图层游标失败：" + ReadUtf8(err));
            try
            {
                // The counter again starts at skip only after a seek; with a plain cursor the
                // first skip features are counted and dropped.
                long feature = fastSeekSucceeded ? skip : 0;
                while (GdbRead_NextFeature(cur) == 1)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (feature++ >= skip) {
                        // Values is an explicit empty array so callers can tell these rows carry
                        // no attributes.
                        list.Add(new FeatureRow { Fid = GdbRead_GetFID(cur), Wkb = TryReadCursorWkb(cur), Values = Array.Empty<string>() });
                        if (list.Count >= take) break;
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
            } finally { GdbRead_CloseCursor(cur); }
        } finally { GdbRead_Close(h); }
        return list;
    }

    /// <summary>
    /// Picks up to maxFeatures features spread evenly across the FID range, reading each by id
    /// instead of scanning the layer; rows carry geometry only.
    /// </summary>
    public static List<FeatureRow> ReadSampledFeatures(string path, int layerIndex, long featureCount, int maxFeatures)
    {
        if (IsMdb(path)) return MdbReader.ReadSampledFeatures(path, layerIndex, featureCount, maxFeatures);

        var list = new List<FeatureRow>();
        if (featureCount <= 0 || maxFeatures <= 0) return list;

        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            // Integer division sets the stride: featureCount 1000 with maxFeatures 300 gives step
            // 3, so FIDs 1, 4, 7, ... are tried until 300 rows are collected; when maxFeatures
            // exceeds featureCount the step is 1.
            var step = Math.Max(1, featureCount / maxFeatures);
            var seenFids = new HashSet<long>();
            // FIDs start at 1 except for a single-feature layer, where 0 is tried first; the bound
            // is featureCount inclusive, so with featureCount 1 both 0 and 1 are tried.
            for (long fid = featureCount > 1 ? 1 : 0; fid <= featureCount && list.Count < maxFeatures; fid += step)
            {
                // Exact FID matching is turned off so the row carries whatever feature the library
                // returns; if the FID itself fails, the one just below it is tried, covering
                // sources that number from 0.
                if ((TryReadFeatureByFid(h, layerIndex, fid, out var row, false) ||
                    (fid > 0 && TryReadFeatureByFid(h, layerIndex, fid - 1, out row, false))) &&
                    seenFids.Add(row.Fid))
                    list.Add(row);
            }
        }
        finally { GdbRead_Close(h); }

        return list;
    }

    /// <summary>
    /// Reads specific features by FID, geometry first and then attributes through up to three paths
    /// of decreasing speed, keeping request order.
    /// </summary>
    public static List<FeatureRow> ReadFeaturesByFids(
        string path,
        int layerIndex,
        IReadOnlyCollection<long> fids,
        bool geometryOnly = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // MDB rows come from MdbReader with whatever attributes it returns; geometryOnly only
        // strips them afterwards.
        if (IsMdb(path))
        {
            var mdbRows = MdbReader.ReadFeaturesByFids(path, layerIndex, fids);
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked only before and after the MDB read, not during it.
            return geometryOnly
                ? mdbRows.Select(row => new FeatureRow { Fid = row.Fid, Wkb = row.Wkb, Values = Array.Empty<string>() }).ToList()
                : mdbRows;
        }

        var list = new List<FeatureRow>();
        // For native sources a null or empty id list returns an empty list without opening the
        // data source.
        if (fids == null || fids.Count == 0) return list;

        var err = new byte[BufSize];
        var h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero)
            throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            // Tracks FIDs already handled so each id yields at most one row even when the request
            // repeats it.
            var seen = new HashSet<long>();
            // Field count is taken from the layer itself, so attribute rows always cover every
            // field; geometryOnly forces 0 and skips all attribute work.
            var fieldCount = geometryOnly ? 0 : Math.Max(0, GdbRead_GetFieldCount(h, layerIndex));
            // 请求数量较少时逐要素尝试快速定位读取属性。
            var canBatchAttributes = fieldCount > 0 && fids.Count <= 256;
            // Rows come back in request order, minus ids that are negative, repeated or not found.
            foreach (var fid in fids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Negative ids are dropped silently, and so is the second occurrence of any FID.
                if (fid < 0 || !seen.Add(fid)) continue;
                // Exact FID matching is required here, so a feature the library maps to a
                // different id is left out instead of being returned under the wrong FID.
                if (!TryReadFeatureByFid(h, layerIndex, fid, out var row)) continue;
                // The seek-based try runs first, and the envelope search runs only when it fails;
                // a row where both fail keeps empty Values and is left for the scan below.
                if (canBatchAttributes &&
                    (TryReadFeatureValuesByApproximateIndex(h, layerIndex, row.Fid, fieldCount, cancellationToken, out var batchValues) ||
                     TryReadFeatureValuesBySpatialEnvelope(h, layerIndex, row.Fid, row.Wkb, fieldCount, cancellationToken, out batchValues)))
                {
                    row = new FeatureRow { Fid = row.Fid, Wkb = row.Wkb, Values = batchValues };
                }

                cancellationToken.ThrowIfCancellationRequested();
                list.Add(row);
            }

            // 仍缺属性的行由顺序扫描补齐。
            if (fieldCount > 0 && list.Any(row => row.Values.Length != fieldCount))
            {
                // One sequential pass fills every row still missing attributes, instead of one
                // scan per row.
                FillMissingFeatureValuesBySequentialScan(h, layerIndex, fieldCount, list, cancellationToken);
            }
        }
        finally { GdbRead_Close(h); }

        return list;
    }

    /// <summary>
    /// Fills attributes for rows whose Values length differs from fieldCount by walking the whole
    /// layer once and matching features by FID.
    /// </summary>
    private static void FillMissingFeatureValuesBySequentialScan(
        IntPtr handle,
        int layerIndex,
        int fieldCount,
        List<FeatureRow> rows,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Maps each pending FID to its position in rows so a match can replace that row in place;
        // FIDs are unique here because ReadFeaturesByFids already removed duplicates.
        var pending = new Dictionary<long, int>();
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Values.Length != fieldCount)
                pending[rows[i].Fid] = i;
        }

        if (pending.Count == 0) return;

        var err = new byte[BufSize];
        var cur = IntPtr.Zero;
        try
        {
            cur = GdbRead_OpenCursor(handle, layerIndex, err, err.Length);
            // If no cursor can be opened, the rows are returned with geometry only, without
            // raising an error.
            if (cur == IntPtr.Zero) return;

            // The scan ends as soon as every pending row is filled, so requested features near the
            // start of the layer finish early.
            while (pending.Count > 0 && GdbRead_NextFeature(cur) == 1)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fid = GdbRead_GetFID(cur);
                if (!pending.TryGetValue(fid, out var rowIndex)) continue;

                var row = rows[rowIndex];
                // Geometry already read by FID is kept; the cursor's WKB is only read when the row
                // had none.
                var wkb = row.Wkb ?? TryReadCursorWkb(cur);
                var values = ReadCursorFieldValues(cur, fieldCount);
                rows[rowIndex] = new FeatureRow { Fid = fid, Wkb = wkb, Values = values };
                pending.Remove(fid);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown on purpose so it is not swallowed by the catch-all below,
            // which keeps any rows filled so far and leaves the rest without attributes.
            throw;
        }
        catch
        {
            // best-effort fallback: return geometry rows even when attribute scan is unavailable
        }
        finally
        {
            if (cur != IntPtr.Zero) GdbRead_CloseCursor(cur);
        }
    }

    /// <summary>
    /// Reads fields 0..fieldCount-1 from the cursor's current feature; unlike the inline loops
    /// elsewhere, a negative native code throws here, which the attribute fast paths catch and
    /// treat as a miss.
    /// </summary>
    private static string[] ReadCursorFieldValues(IntPtr cursor, int fieldCount)
    {
        if (fieldCount <= 0) return Array.Empty<string>();
        var values = new string[fieldCount];
        var vb = new byte[BufSize];
        for (var i = 0; i < fieldCount; i++)
        {
            Array.Clear(vb, 0, vb.Length);
            var rc = GdbRead_GetFieldString(cursor, i, vb, vb.Length);
            // The exception names the field position and native code so a failed field is reported
            // instead of read from a stale buffer.
            if (rc < 0)
                throw new GdbEditException($"读取字段索引 {i} 失败（码 {rc}）。");
            values[i] = rc == 1 ? null : ReadUtf8(vb);
        }
        return values;
    }

    /// <summary>
    /// Tries to reach a feature by treating its FID as a row position: seeks to position fid-1 and
    /// then fid, and accepts the result only if the feature found there has exactly that FID.
    /// </summary>
    private static bool TryReadFeatureValuesByApproximateIndex(
        IntPtr handle,
        int layerIndex,
        long fid,
        int fieldCount,
        CancellationToken cancellationToken,
        out string[] values)
    {
        values = Array.Empty<string>();
        if (fieldCount <= 0 || fid < 0) return false;

        // 依次尝试序号 fid-1 与 fid，命中 FID 相同的要素即读取其属性。
        var firstPosition = fid > 0 ? fid - 1 : 0;
        var secondPosition = fid;
        // For fid 10 this tries positions 9 and then 10; for fid 0 both positions are 0, so the
        // second try is skipped by the check below.
        for (var candidate = 0; candidate < 2; candidate++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var position = candidate == 0 ? firstPosition : secondPosition;
            // Avoids opening a second cursor at the same position when fid is 0.
            if (candidate == 1 && position == firstPosition) break;
            var err = new byte[BufSize];
            var cursor = IntPtr.Zero;
            try
            {
                cursor = GdbRead_OpenCursorAtIndex(handle, layerIndex, position, out var fastSeek, err, err.Length);
                // Unlike the paging methods, a cursor the library reports as not truly seeked
                // (fastSeek 0) is rejected, since reading from the start would return the wrong
                // feature.
                if (cursor == IntPtr.Zero || fastSeek == 0) continue;
                if (GdbRead_NextFeature(cursor) != 1) continue;
                // The FID check is what makes the guess correct: a position that holds another
                // feature is never accepted.
                if (GdbRead_GetFID(cursor) != fid) continue;

                cancellationToken.ThrowIfCancellationRequested();
                values = ReadCursorFieldValues(cursor, fieldCount);
                return true;
            }
            catch (EntryPointNotFoundException)
            {
                // Older native libraries do not expose the optional acceleration entrypoint.
                return false;
            }
            catch
            {
                // 顺序扫描回退会处理
                continue;
            }
            finally
            {
                // Every tried cursor is closed before the next position is attempted, including
                // after continue and return.
                if (cursor != IntPtr.Zero) GdbRead_CloseCursor(cursor);
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a feature's attributes by opening a spatial cursor on its own geometry's bounding box
    /// and scanning the matches for the FID.
    /// </summary>
    private static bool TryReadFeatureValuesBySpatialEnvelope(
        IntPtr handle,
        int layerIndex,
        long fid,
        byte[]? wkb,
        int fieldCount,
        CancellationToken cancellationToken,
        out string[] values)
    {
        cancellationToken.ThrowIfCancellationRequested();
        values = Array.Empty<string>();
        // A missing or unparsable geometry, or one with no finite coordinates, ends the attempt at
        // once and leaves the row to the sequential scan.
        if (fieldCount <= 0 || !TryGetWkbExtent(wkb, out var minX, out var minY, out var maxX, out var maxY))
            return false;

        // 以几何外包框（略微外扩）打开空间游标，在结果中按 FID 查找要素。
        var err = new byte[BufSize];
        // Math.Max keeps width and height non-negative before they feed the padding.
        var width = Math.Max(maxX - minX, 0d);
        var height = Math.Max(maxY - minY, 0d);
        // Padding is one millionth of the larger side but never below 1e-7, so a point (width 0)
        // still gets a non-empty box; for a 200 by 50 extent the padding is 0.0002.
        var spatialPadding = Math.Max(Math.Max(width, height) * 1e-6, 1e-7);
        var cursor = IntPtr.Zero;
        try
        {
            cursor = GdbRead_OpenSpatialCursor(
                handle,
                layerIndex,
                minX - spatialPadding,
                minY - spatialPadding,
                maxX + spatialPadding,
                maxY + spatialPadding,
                err,
                err.Length);
            if (cursor == IntPtr.Zero) return false;

            var scanned = 0;
            while (GdbRead_NextFeature(cursor) == 1)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Caps the scan at 100,000 features so a box that matches most of a dense layer
                // does not turn into a full layer scan here; the sequential fallback handles that
                // case.
                if (++scanned > 100_000) return false;
                if (GdbRead_GetFID(cursor) == fid)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    values = ReadCursorFieldValues(cursor, fieldCount);
                    return true;
                }
            }

            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // 顺序扫描回退会处理
            return false;
        }
        finally
        {
            if (cursor != IntPtr.Zero) GdbRead_CloseCursor(cursor);
        }
    }

    /// <summary>
    /// Computes the bounding box of a WKB geometry from the points, line vertices and ring vertices
    /// WkbReader exposes, and returns false with NaN outputs when there is none.
    /// </summary>
    private static bool TryGetWkbExtent(byte[]? wkb, out double minX, out double minY, out double maxX, out double maxY)
    {
        var localMinX = double.PositiveInfinity;
        var localMinY = double.PositiveInfinity;
        var localMaxX = double.NegativeInfinity;
        var localMaxY = double.NegativeInfinity;
        // A local function keeps the running min and max in local variables, since out parameters
        // cannot be captured by a lambda or local function.
        void Include(double x, double y)
        {
            // Non-finite vertices are ignored, so one NaN coordinate does not spoil a box built
            // from the others.
            if (!double.IsFinite(x) || !double.IsFinite(y)) return;
            if (x < localMinX) localMinX = x;
            if (x > localMaxX) localMaxX = x;
            if (y < localMinY) localMinY = y;
            if (y > localMaxY) localMaxY = y;
        }
        // A null result from WkbReader, including for null input, is treated as "no extent".
        var geometry = WkbReader.Parse(wkb);
        if (geometry == null)
        {
            minX = minY = maxX = maxY = double.NaN;
            return false;
        }

        // All three vertex collections feed one box, so mixed geometries get a box around every
        // part.
        foreach (var (x, y) in geometry.Points) Include(x, y);
        foreach (var line in geometry.Lines) foreach (var (x, y) in line) Include(x, y);
        foreach (var ring in geometry.Rings) foreach (var (x, y) in ring) Include(x, y);

        // All four bounds must be finite; they stay infinite only when no finite vertex was seen.
        var valid = double.IsFinite(localMinX) && double.IsFinite(localMinY)
                    && double.IsFinite(localMaxX) && double.IsFinite(localMaxY);
        minX = valid ? localMinX : double.NaN;
        minY = valid ? localMinY : double.NaN;
        maxX = valid ? localMaxX : double.NaN;
        maxY = valid ? localMaxY : double.NaN;
        return valid;
    }

    /// <summary>
    /// Copies the current feature's WKB from the cursor, returning null for no geometry, a short
    /// copy or any exception, so one bad geometry never stops a read loop.
    /// </summary>
    private static byte[]? TryReadCursorWkb(IntPtr cursor)
    {
        try
        {
            var size = GdbRead_GetWkbSize(cursor);
            if (size <= 0) return null;
            var buffer = new byte[size];
            // The copy counts only when the native call reports the exact byte count it announced;
            // a partial copy is discarded instead of returned truncated.
            return GdbRead_GetWkb(cursor, buffer, buffer.Length) == size ? buffer : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one feature's geometry by FID through the handle, without a cursor, and returns a row
    /// with no attributes.
    /// </summary>
    private static bool TryReadFeatureByFid(IntPtr handle, int layerIndex, long fid, out FeatureRow row, bool requireExactFid = true)
    {
        row = new FeatureRow();
        // long.MinValue marks "the library reported no FID"; if it is still there after the call,
        // the feature is treated as not found.
        long actualFid = long.MinValue;
        byte[]? wkb = null;

        try
        {
            var size = GdbRead_GetFeatureWkbSizeByFid(handle, layerIndex, fid, ref actualFid);
            // A negative size means the lookup failed.
            if (size < 0 || actualFid == long.MinValue) return false;
            // With exact matching on, a feature returned under another FID is rejected; sampling
            // turns this off and accepts the nearby feature instead.
            if (requireExactFid && actualFid != fid) return false;
            // A size of 0 is success with no geometry, so the row is returned with Wkb null.
            if (size > 0)
            {
                wkb = new byte[size];
                // The second call asks for the same requested fid, and the copied length must
                // equal the announced size or the feature is treated as not found.
                if (GdbRead_GetFeatureWkbByFid(handle, layerIndex, fid, wkb, wkb.Length, ref actualFid) != size)
                    return false;
                if (requireExactFid && actualFid != fid) return false;
            }
        }
        catch
        {
            return false;
        }

        // The row carries the FID the library reported, which differs from the requested one only
        // when exact matching is off.
        row = new FeatureRow { Fid = actualFid, Wkb = wkb, Values = Array.Empty<string>() };
        return true;
    }

    /// <summary>
    /// Exports the listed features of a named layer to a new file in the given driver format, or
    /// passes no id list when fids is null or empty; MDB sources go to MdbExporter instead.
    /// </summary>
    public static void ExportFeatures(string srcPath, string srcLayerName,
        IReadOnlyList<long> fids, string destPath, string destFormat, string outLayerName)
    {
        if (IsMdb(srcPath))
        {
            MdbExporter.ExportMdbLayer(srcPath, srcLayerName, fids, destPath, destFormat, outLayerName);
            return;
        }

        // The id list is copied into a long[] because the native call takes a contiguous array
        // plus a count; with no ids both stay null and 0.
        long[]? arr = null;
        var cnt = 0;
        if (fids != null && fids.Count > 0)
        {
            arr = new long[fids.Count];
            for (var i = 0; i < fids.Count; i++) arr[i] = fids[i];
            cnt = arr.Length;
        }

        var err = new byte[BufSize];
        // An empty or null output layer name is passed as a null pointer instead of an empty
        // string.
        var rc = GdbEdit_ExportFeatures(Utf8(srcPath), Utf8(srcLayerName), arr, cnt,
            Utf8(destPath), Utf8(destFormat),
            string.IsNullOrEmpty(outLayerName) ? null : Utf8(outLayerName),
            err, err.Length);
        // Any non-zero code throws with both the code and the native message; the method returns
        // nothing on success.
        if (rc != 0)
            throw new GdbEditException($"导出失败（码 {rc}）：{ReadUtf8(err)}");
    }
}
