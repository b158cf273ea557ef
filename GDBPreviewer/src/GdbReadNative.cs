/*
 * Wraps a native reader library in static methods that list layers and fields, read a layer's
 * extent, read features, and export selected features. Features can be read by full cursor,
 * streaming callback, bounding box, evenly spaced sample or FID list. Every public method first
 * sends paths ending in .mdb to the Access-based code. Otherwise it opens its own native handle
 * and closes it in a finally block, so no handle or cursor outlives a call and calls share no
 * state. Strings cross the boundary as NUL-terminated UTF-8 byte arrays built by Utf8 and read
 * back by ReadUtf8, and native failures are raised as GdbEditException with the error buffer's
 * text.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GdbSchemaParser;

internal static class GdbReadNative
{
    private const string Dll = "gdbedit.dll";
    /// <summary>
    /// Byte length of every error, name and field-value buffer handed to the native calls, each of
    /// which is told this length.
    /// </summary>
    private const int BufSize = 4096;

    // ---- P/Invoke ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbRead_Open(byte[] path, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_HasDriver(byte[] driverName);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetLayerCount(IntPtr handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetLayerInfo(IntPtr handle, int layerIndex,
        byte[] nameBuf, int nameBufSize, out int geomType, out long featureCount);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetLayerExtent(IntPtr handle, int layerIndex,
        out double minX, out double minY, out double maxX, out double maxY, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetFieldCount(IntPtr handle, int layerIndex);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetFieldInfo(IntPtr handle, int layerIndex, int fieldIndex,
        byte[] nameBuf, int nameBufSize, out int fieldType);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbRead_OpenCursor(IntPtr handle, int layerIndex, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbRead_OpenSpatialCursor(IntPtr handle, int layerIndex,
        double minX, double minY, double maxX, double maxY, byte[] errBuf, int errBufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_NextFeature(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern long GdbRead_GetFID(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetWkbSize(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetWkb(IntPtr cursor, byte[] buf, int bufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetFeatureWkbSizeByFid(IntPtr handle, int layerIndex, long fid, out long actualFid);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetFeatureWkbByFid(IntPtr handle, int layerIndex, long fid,
        byte[] buf, int bufSize, out long actualFid);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbRead_GetFieldString(IntPtr cursor, int fieldIndex, byte[] buf, int bufSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void GdbRead_CloseCursor(IntPtr cursor);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void GdbRead_Close(IntPtr handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbEdit_ExportFeatures(byte[] srcPath, byte[] srcLayerName,
        long[]? fids, int fidCount, byte[] destPath, byte[]? destFormat, byte[]? outLayerName,
        byte[] errBuf, int errBufSize);

    /// <summary>
    /// Adds one spare byte to the encoded length; the new array is zero-filled, so that last byte
    /// stays as the NUL terminator the native side reads up to. Example: "ab" gives three bytes,
    /// 0x61 0x62 0x00.
    /// </summary>
    private static byte[] Utf8(string s)
    {
        byte[] buf = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, buf, 0);
        return buf;
    }

    /// <summary>
    /// Decodes up to the first NUL byte, or the whole buffer if the native side filled it with no
    /// terminator; a buffer whose first byte is NUL gives an empty string.
    /// </summary>
    private static string ReadUtf8(byte[] buf)
    {
        int len = Array.IndexOf(buf, (byte)0);
        if (len < 0) len = buf.Length;
        return Encoding.UTF8.GetString(buf, 0, len);
    }

    /// <summary>
    /// A library build without this export throws EntryPointNotFoundException, which is reported as
    /// false instead of failing the caller.
    /// </summary>
    public static bool HasDriver(string driverName)
    {
        try { return GdbRead_HasDriver(Utf8(driverName)) != 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    // ---- 高层封装（无 WPF 依赖）----

    public enum OgrGeomType : int
    {
        /// <summary>
        /// ReadLayers casts the native geometry code straight to this enum, so these numbers must
        /// match the native ones; a code not listed still casts, just to an unnamed value.
        /// </summary>
        Unknown = 0,
        Point = 1,
        LineString = 2,
        Polygon = 3,
        MultiPoint = 4,
        MultiLineString = 5,
        MultiPolygon = 6,
        None = 100,
    }

    /// <summary>
    /// Index is the native layer index that every later call needs, and it can differ from the
    /// position in ReadLayers' list when an earlier layer was skipped. SpatialRefName is filled
    /// only for shapefiles with a readable sidecar file, and Fields is filled after construction.
    /// </summary>
    public sealed class LayerInfo
    {
        public int Index { get; init; }
        public string Name { get; init; } = string.Empty;
        public OgrGeomType GeomType { get; init; }
        public long FeatureCount { get; init; }
        public string SpatialRefName { get; init; } = string.Empty;
        public List<FieldInfo> Fields { get; } = new();
    }

    /// <summary>
    /// Index is the native field position; ReadFeatures reads values by position from 0 up to
    /// fieldCount, so fieldCount should match this list. OgrType holds the native type code
    /// unchanged.
    /// </summary>
    public sealed class FieldInfo
    {
        public int Index { get; init; }
        public string Name { get; init; } = string.Empty;
        public int OgrType { get; init; }
    }

    /// <summary>
    /// Routing test used by every public reader and by ExportFeatures: a case-insensitive .mdb
    /// extension sends the call away from the native library.
    /// </summary>
    private static bool IsMdb(string path) =>
        path != null && path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Layers or fields whose info call returns nonzero are skipped instead of failing the whole
    /// read. Example: a layer whose first field fails ends up with one FieldInfo, and its Index is
    /// 1.
    /// </summary>
    public static List<LayerInfo> ReadLayers(string path)
    {
        if (IsMdb(path)) return MdbReader.ReadLayers(path);

        var list = new List<LayerInfo>();
        byte[] err = new byte[BufSize];
        IntPtr h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            int cnt = GdbRead_GetLayerCount(h);
            for (int i = 0; i < cnt; i++)
            {
                // A fresh zeroed buffer per layer keeps a shorter name from picking up leftover
                // bytes of an earlier one.
                byte[] nameBuf = new byte[BufSize];
                if (GdbRead_GetLayerInfo(h, i, nameBuf, nameBuf.Length, out int gt, out long fc) != 0) continue;
                var li = new LayerInfo
                {
                    Index = i,
                    Name = ReadUtf8(nameBuf),
                    GeomType = (OgrGeomType)gt,
                    FeatureCount = fc,
                    SpatialRefName = ReadSidecarSpatialReference(path),
                };
                int fieldCount = GdbRead_GetFieldCount(h, i);
                for (int f = 0; f < fieldCount; f++)
                {
                    byte[] fieldName = new byte[BufSize];
                    if (GdbRead_GetFieldInfo(h, i, f, fieldName, fieldName.Length, out int ft) != 0) continue;
                    li.Fields.Add(new FieldInfo { Index = f, Name = ReadUtf8(fieldName), OgrType = ft });
                }
                list.Add(li);
            }
        }
        finally { GdbRead_Close(h); }
        return list;
    }

    /// <summary>
    /// Works only for .shp paths. It looks beside the file for the same base name with .prj and
    /// then .qpj, so roads.shp checks roads.prj first. The first file whose normalized text is not
    /// blank wins, and a file that fails to read or normalize is passed over. ReadLayers calls this
    /// once per layer, so every layer of a shapefile gets the same name.
    /// </summary>
    private static string ReadSidecarSpatialReference(string path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            !path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        string basePath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path));
        foreach (string extension in new[] { ".prj", ".qpj" })
        {
            string sidecar = basePath + extension;
            if (!File.Exists(sidecar)) continue;
            try
            {
                string wkt = SpatialProjectionFactory.NormalizeSpatialReferenceName(File.ReadAllText(sidecar, Encoding.UTF8));
                if (!string.IsNullOrWhiteSpace(wkt)) return wkt;
            }
            catch { }
        }
        return string.Empty;
    }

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
        /// False when any bound is NaN or infinite, or when max is below min on either axis; a
        /// single point with MinX equal to MaxX still counts as valid.
        /// </summary>
        public bool IsValid => double.IsFinite(MinX) && double.IsFinite(MinY)
            && double.IsFinite(MaxX) && double.IsFinite(MaxY)
            && MaxX >= MinX && MaxY >= MinY;
    }

    /// <summary>
    /// A nonzero native return code is raised with the code and native message. Values returned on
    /// success are passed through as they are, so they can still fail IsValid.
    /// </summary>
    public static LayerExtent GetLayerExtent(string path, int layerIndex)
    {
        if (IsMdb(path)) return MdbReader.GetLayerExtent(path, layerIndex);

        byte[] err = new byte[BufSize];
        IntPtr h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            int rc = GdbRead_GetLayerExtent(h, layerIndex, out double minX, out double minY, out double maxX, out double maxY, err, err.Length);
            if (rc != 0) throw new GdbEditException($"读取图层范围失败（码 {rc}）：{ReadUtf8(err)}");
            return new LayerExtent(minX, minY, maxX, maxY);
        }
        finally { GdbRead_Close(h); }
    }

    /// <summary>
    /// Wkb is null when the feature has no geometry or the copy came back short. Values has one
    /// slot per requested field, where a null slot means a null attribute. It is empty when only
    /// geometry was requested or the row came from an FID lookup.
    /// </summary>
    public sealed class FeatureRow
    {
        public long Fid { get; init; }
        public byte[]? Wkb { get; init; }
        public string[] Values { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Reads features in cursor order into a list. A maxFeatures of zero or less means no limit;
    /// otherwise the loop stops once the list holds that many rows.
    /// </summary>
    public static List<FeatureRow> ReadFeatures(string path, int layerIndex, int fieldCount, bool geometryOnly, int maxFeatures)
    {
        if (IsMdb(path)) return MdbReader.ReadFeatures(path, layerIndex, fieldCount, geometryOnly, maxFeatures);

        var rows = new List<FeatureRow>();
        byte[] err = new byte[BufSize];
        IntPtr h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            // The cursor is closed in its own finally before the handle's, so it is always
            // released while the handle it came from is still open, even when a read throws.
            IntPtr cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length);
            if (cur == IntPtr.Zero) throw new GdbEditException("打开图层游标失败：" + ReadUtf8(err));
            try
            {
                // A return of 1 means a feature is current; any other value ends the loop.
                while (GdbRead_NextFeature(cur) == 1)
                {
                    long fid = GdbRead_GetFID(cur);
                    byte[]? wkb = null;
                    int wkbSize = GdbRead_GetWkbSize(cur);
                    if (wkbSize > 0)
                    {
                        wkb = new byte[wkbSize];
                        // Geometry is kept only if the native copy wrote exactly the reported
                        // size; otherwise it becomes null instead of a partly filled array.
                        if (GdbRead_GetWkb(cur, wkb, wkb.Length) != wkbSize) wkb = null;
                    }
                    string[] vals;
                    if (geometryOnly || fieldCount <= 0) vals = Array.Empty<string>();
                    else
                    {
                        vals = new string[fieldCount];
                        byte[] buf = new byte[BufSize];
                        for (int f = 0; f < fieldCount; f++)
                        {
                            // Clearing before each field stops bytes of a longer earlier value
                            // from trailing a shorter one, since ReadUtf8 reads up to the first
                            // NUL.
                            Array.Clear(buf, 0, buf.Length);
                            int isNull = GdbRead_GetFieldString(cur, f, buf, buf.Length);
                            // A return of 1 marks a null attribute, which is stored as null
                            // despite the non-nullable array type.
                            vals[f] = isNull == 1 ? null! : ReadUtf8(buf);
                        }
                    }
                    rows.Add(new FeatureRow { Fid = fid, Wkb = wkb, Values = vals });
                    if (maxFeatures > 0 && rows.Count >= maxFeatures) break;
                }
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }
        return rows;
    }

    /// <summary>
    /// 流式读取图层，适合导入、SQL 和统计。onRow 返回 false 可提前停止。
    /// </summary>
    public static long ReadFeaturesStreaming(
        string path,
        int layerIndex,
        int fieldCount,
        bool geometryOnly,
        Func<FeatureRow, bool> onRow)
    {
        if (IsMdb(path)) return MdbReader.ReadFeaturesStreaming(path, layerIndex, fieldCount, geometryOnly, onRow);

        // This check runs only after the .mdb dispatch, so it covers just the native path.
        if (onRow == null)
            throw new ArgumentNullException(nameof(onRow));

        // Counts every row passed to onRow, including the one that returned false. Example:
        // stopping on the third row returns 3.
        long total = 0;
        byte[] err = new byte[BufSize];
        IntPtr h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            IntPtr cur = GdbRead_OpenCursor(h, layerIndex, err, err.Length);
            if (cur == IntPtr.Zero) throw new GdbEditException("打开图层游标失败：" + ReadUtf8(err));
            try
            {
                // One value buffer serves the whole stream instead of one per row; null here also
                // stands for the geometry-only case tested in the loop.
                byte[]? valBuf = geometryOnly || fieldCount <= 0 ? null : new byte[BufSize];
                while (GdbRead_NextFeature(cur) == 1)
                {
                    long fid = GdbRead_GetFID(cur);
                    byte[]? wkb = null;
                    int wkbSize = GdbRead_GetWkbSize(cur);
                    if (wkbSize > 0)
                    {
                        wkb = new byte[wkbSize];
                        if (GdbRead_GetWkb(cur, wkb, wkb.Length) != wkbSize) wkb = null;
                    }
                    string[] vals;
                    if (valBuf == null) vals = Array.Empty<string>();
                    else
                    {
                        vals = new string[fieldCount];
                        for (int f = 0; f < fieldCount; f++)
                        {
                            Array.Clear(valBuf, 0, valBuf.Length);
                            int isNull = GdbRead_GetFieldString(cur, f, valBuf, valBuf.Length);
                            vals[f] = isNull == 1 ? null! : ReadUtf8(valBuf);
                        }
                    }
                    total++;
                    var row = new FeatureRow { Fid = fid, Wkb = wkb, Values = vals };
                    if (!onRow(row)) break;
                }
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }
        return total;
    }

    /// <summary>
    /// Builds rows and applies the limit as ReadFeatures does. The native spatial cursor decides
    /// which features match the box and in what order they come.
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

        var rows = new List<FeatureRow>();
        byte[] err = new byte[BufSize];
        IntPtr h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            IntPtr cur = GdbRead_OpenSpatialCursor(h, layerIndex, minX, minY, maxX, maxY, err, err.Length);
            if (cur == IntPtr.Zero) throw new GdbEditException("打开空间过滤游标失败：" + ReadUtf8(err));
            try
            {
                while (GdbRead_NextFeature(cur) == 1)
                {
                    long fid = GdbRead_GetFID(cur);
                    byte[]? wkb = null;
                    int wkbSize = GdbRead_GetWkbSize(cur);
                    if (wkbSize > 0)
                    {
                        wkb = new byte[wkbSize];
                        if (GdbRead_GetWkb(cur, wkb, wkb.Length) != wkbSize) wkb = null;
                    }
                    string[] vals;
                    if (geometryOnly || fieldCount <= 0) vals = Array.Empty<string>();
                    else
                    {
                        vals = new string[fieldCount];
                        byte[] buf = new byte[BufSize];
                        for (int f = 0; f < fieldCount; f++)
                        {
                            Array.Clear(buf, 0, buf.Length);
                            int isNull = GdbRead_GetFieldString(cur, f, buf, buf.Length);
                            vals[f] = isNull == 1 ? null! : ReadUtf8(buf);
                        }
                    }
                    rows.Add(new FeatureRow { Fid = fid, Wkb = wkb, Values = vals });
                    if (maxFeatures > 0 && rows.Count >= maxFeatures) break;
                }
            }
            finally { GdbRead_CloseCursor(cur); }
        }
        finally { GdbRead_Close(h); }
        return rows;
    }

    /// <summary>
    /// Samples feature IDs evenly across the contiguous FID range. The existing spatial
    /// cursor path is deliberately bypassed because Esri File GDB FIDs are treated as
    /// contiguous in this app and FID lookup is much cheaper than a full geometry scan.
    /// </summary>
    public static List<FeatureRow> ReadSampledFeatures(string path, int layerIndex, long featureCount, int maxFeatures)
    {
        if (IsMdb(path)) return MdbReader.ReadSampledFeatures(path, layerIndex, featureCount, maxFeatures);

        var rows = new List<FeatureRow>();
        // Zero or negative counts return an empty list before any native handle is opened.
        if (featureCount <= 0 || maxFeatures <= 0) return rows;

        byte[] err = new byte[BufSize];
        IntPtr h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            // GDB FIDs may be 0-based or 1-based; try observed value first, then the
            // immediately previous candidate so known datasets do not need a full scan.
            long step = Math.Max(1L, featureCount / maxFeatures);
            // The step spreads targets across the FID range. Example: 1000 features and 100 wanted
            // give step 10 and targets 1, 11, 21 … 991. A one-feature layer starts at 0, so FID 0
            // is tried first.
            long start = featureCount > 1 ? 1 : 0;
            var seenFids = new HashSet<long>();
            // The loop ends at featureCount or once maxFeatures rows are collected, whichever
            // comes first; a target with no readable feature adds nothing, so fewer rows can come
            // back.
            for (long target = start; target <= featureCount && rows.Count < maxFeatures; target += step)
            {
                // With requireExactFid off, a row whose actual FID differs from the target is
                // still accepted and keeps the FID actually read.
                if ((TryReadFeatureByFid(h, layerIndex, target, out FeatureRow row, false) ||
                    (target > 0 && TryReadFeatureByFid(h, layerIndex, target - 1, out row, false))) &&
                    seenFids.Add(row.Fid))
                {
                    rows.Add(row);
                }
            }
        }
        finally { GdbRead_Close(h); }
        return rows;
    }

    /// <summary>
    /// Rows come back in the order of fids, with geometry only and no attribute values. Negative
    /// and repeated FIDs are skipped, and an FID whose lookup fails is left out with no error.
    /// </summary>
    public static List<FeatureRow> ReadFeaturesByFids(string path, int layerIndex, IReadOnlyCollection<long> fids)
    {
        if (IsMdb(path)) return MdbReader.ReadFeaturesByFids(path, layerIndex, fids);

        var rows = new List<FeatureRow>();
        if (fids == null || fids.Count == 0) return rows;

        byte[] err = new byte[BufSize];
        IntPtr h = GdbRead_Open(Utf8(path), err, err.Length);
        if (h == IntPtr.Zero) throw new GdbEditException("打开数据源失败：" + ReadUtf8(err));
        try
        {
            var seen = new HashSet<long>();
            foreach (long fid in fids)
            {
                if (fid < 0 || !seen.Add(fid)) continue;
                if (TryReadFeatureByFid(h, layerIndex, fid, out FeatureRow row))
                    rows.Add(row);
            }
        }
        finally { GdbRead_Close(h); }
        return rows;
    }

    /// <summary>
    /// Each lookup makes two native calls. The first gives the WKB size, and zero or less means
    /// nothing to return, so a feature without geometry counts as not found. The second fills a
    /// buffer of that size and must report the same size back. With requireExactFid set, the FID
    /// read must equal the one asked for. On false, row is an empty FeatureRow, not null.
    /// </summary>
    private static bool TryReadFeatureByFid(IntPtr handle, int layerIndex, long fid, out FeatureRow row, bool requireExactFid = true)
    {
        row = new FeatureRow();

        int wkbSize = GdbRead_GetFeatureWkbSizeByFid(handle, layerIndex, fid, out long actualFid);
        if (wkbSize <= 0) return false;

        byte[] wkb = new byte[wkbSize];
        if (GdbRead_GetFeatureWkbByFid(handle, layerIndex, fid, wkb, wkb.Length, out actualFid) != wkbSize)
            return false;
        if (requireExactFid && actualFid != fid)
            return false;

        row = new FeatureRow { Fid = actualFid, Wkb = wkb, Values = Array.Empty<string>() };
        return true;
    }

    /// <summary>
    /// Writes features of the named source layer to destPath; .mdb sources go to MdbExporter. A
    /// null or empty fids list reaches the native call as a null array with count 0, and an empty
    /// outLayerName reaches it as a null pointer.
    /// </summary>
    public static void ExportFeatures(string srcPath, string srcLayerName,
        IReadOnlyList<long>? fids, string destPath, string? destFormat, string? outLayerName)
    {
        if (IsMdb(srcPath)) { MdbExporter.ExportMdbLayer(srcPath, srcLayerName, fids, destPath, destFormat, outLayerName); return; }

        long[]? fidArr = null;
        int fidCount = 0;
        if (fids != null && fids.Count > 0)
        {
            // Copied into a long[] because P/Invoke marshals arrays, not IReadOnlyList.
            fidArr = new long[fids.Count];
            for (int i = 0; i < fids.Count; i++) fidArr[i] = fids[i];
            fidCount = fidArr.Length;
        }
        byte[] err = new byte[BufSize];
        int rc = GdbEdit_ExportFeatures(
            Utf8(srcPath), Utf8(srcLayerName),
            fidArr, fidCount,
            Utf8(destPath), destFormat == null ? null : Utf8(destFormat),
            string.IsNullOrEmpty(outLayerName) ? null : Utf8(outLayerName!),
            err, err.Length);
        // Any nonzero code becomes a GdbEditException carrying the code and the native message.
        if (rc != 0)
            throw new GdbEditException($"导出失败（码 {rc}）：{ReadUtf8(err)}");
    }
}
