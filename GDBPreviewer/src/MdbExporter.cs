/*
 * Exports feature classes from Access Jet geodatabases by reading rows through the managed readers
 * and passing them to the gdbedit.dll writer functions. Each public entry point clears the
 * destination, opens a native data source with GdbWrite_Create, calls WriteLayer once per layer,
 * and closes the data source in a finally block. WriteLayer loads the rows and can filter them by
 * FID. It then picks a geometry code, sizes the text columns, adds the fields, and sends each
 * feature as WKB plus a length-prefixed UTF-8 field blob. Native failures come back as
 * NUL-terminated UTF-8 text in an error buffer and are rethrown as GdbEditException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static GdbSchemaParser.GdbReadNative;

namespace GdbSchemaParser
{
    /// <summary>
    /// Access Jet MDB 要素类导出 —— 复用既有 gdbedit.dll 的 OGR 写出能力。
    /// </summary>
    internal static class MdbExporter
    {
        /// <summary>
        /// Every writer entry point below binds to this library with the cdecl convention.
        /// </summary>
        private const string Dll = "gdbedit.dll";
        /// <summary>
        /// Capacity of each native error buffer, passed alongside the buffer on every call.
        /// </summary>
        private const int BufSize = 4096;

        /// <summary>
        /// Describes one layer to copy in a multi-source export. LayerIndex is tried first when it
        /// is non-negative, SourceLayerName is the fallback match, and a blank OutLayerName keeps
        /// the source layer's name.
        /// </summary>
        internal sealed class LayerExportRequest
        {
            public LayerExportRequest(string sourcePath, int layerIndex, string sourceLayerName, string outLayerName)
            {
                SourcePath = sourcePath;
                LayerIndex = layerIndex;
                SourceLayerName = sourceLayerName;
                OutLayerName = outLayerName;
            }

            public string SourcePath { get; }
            public int LayerIndex { get; }
            public string SourceLayerName { get; }
            public string OutLayerName { get; }
        }

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GdbWrite_Create(byte[] destPath, byte[] destFormat, byte[] errBuf, int errBufSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GdbWrite_AddLayer(IntPtr ds, byte[] layerName, int ogrGeomType, byte[] errBuf, int errBufSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GdbWrite_AddField(IntPtr layer, byte[] name, int ogrFieldType, int width, byte[] errBuf, int errBufSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GdbWrite_AddFeature(IntPtr layer, byte[] wkb, int wkbLen, byte[] fieldsBlob, int fieldsBlobLen, int fieldCount, byte[] errBuf, int errBufSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GdbWrite_Close(IntPtr ds, byte[] errBuf, int errBufSize);

        /// <summary>
        /// Encodes the text into an array one byte longer than its UTF-8 length. The
        /// zero-initialised last byte is the terminator the native side receives, so "ab" becomes
        /// three bytes.
        /// </summary>
        private static byte[] Utf8(string s)
        {
            byte[] n = new byte[Encoding.UTF8.GetByteCount(s) + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, n, 0);
            return n;
        }

        /// <summary>
        /// Decodes up to the first zero byte, or the whole buffer if there is none, so unused
        /// trailing buffer bytes never reach the exception text.
        /// </summary>
        private static string ReadUtf8(byte[] buf)
        {
            int end = Array.IndexOf(buf, (byte)0);
            if (end < 0) end = buf.Length;
            return Encoding.UTF8.GetString(buf, 0, end);
        }

        /// <summary>
        /// Writes one named layer to a .gdb when the format is "gdb" or "filegdb" in any case, and
        /// to a shapefile for any other format string. A non-empty fids list narrows the output to
        /// those features; null or empty exports them all.
        /// </summary>
        public static void ExportMdbLayer(string srcPath, string srcLayerName, IReadOnlyList<long> fids, string destPath,
                                          string destFormat, string outLayerName)
        {
            bool isGdb = string.Equals(destFormat, "gdb", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(destFormat, "filegdb", StringComparison.OrdinalIgnoreCase);
            var layers = MdbReader.ReadLayers(srcPath);
            int srcIndex = -1; LayerInfo? srcLayer = null;
            // Matching is exact and case-sensitive, and the layer's own Index, not the loop
            // position, is what gets recorded for the reader.
            for (int i = 0; i < layers.Count; i++)
                if (string.Equals(layers[i].Name, srcLayerName, StringComparison.Ordinal)) { srcIndex = layers[i].Index; break; }
            if (srcIndex < 0) throw new GdbEditException("源图层未找到：" + srcLayerName + "。");
            srcLayer = layers[srcIndex];

            // Existing output at the destination is removed before the writer creates it.
            CleanDestination(destPath, isGdb);

            byte[] err = new byte[BufSize];
            IntPtr ds = GdbWrite_Create(Utf8(destPath), Utf8(isGdb ? "gdb" : "shp"), err, err.Length);
            if (ds == IntPtr.Zero) throw new GdbEditException("创建目标数据源失败：" + ReadUtf8(err));

            // Close runs in finally, so the native data source is released even when WriteLayer
            // throws partway through.
            try
            {
                string outName = string.IsNullOrEmpty(outLayerName) ? srcLayerName : outLayerName;
                WriteLayer(ds, srcLayer, srcPath, srcIndex, outName, fids);
            }
            finally { GdbWrite_Close(ds, err, err.Length); }
        }

        /// <summary>
        /// Copies every geometry layer of one .mdb into a fresh .gdb under its source name and
        /// returns how many layers were written.
        /// </summary>
        public static int ExportWholeMdbToGdb(string srcPath, string destPath)
        {
            var layers = MdbReader.ReadLayers(srcPath);
            if (layers.Count == 0) throw new GdbEditException("该 .mdb 中没有可导出的要素类。");

            CleanDestination(destPath, isGdb: true);

            byte[] err = new byte[BufSize];
            IntPtr ds = GdbWrite_Create(Utf8(destPath), Utf8("gdb"), err, err.Length);
            if (ds == IntPtr.Zero) throw new GdbEditException("创建目标 .gdb 失败：" + ReadUtf8(err));

            int written = 0;
            try
            {
                foreach (var layer in layers)
                {
                    // Layers without geometry are skipped and not counted, so a database holding
                    // only attribute tables reaches the error below.
                    if (layer.GeomType == OgrGeomType.None) continue;
                    WriteLayer(ds, layer, srcPath, layer.Index, layer.Name, null);
                    written++;
                }
            }
            finally { GdbWrite_Close(ds, err, err.Length); }

            if (written == 0) throw new GdbEditException("该 .mdb 中没有带几何的要素类可导出。");
            return written;
        }

        /// <summary>
        /// Merges layers from one or more source files into one .gdb. Unusable requests are skipped
        /// instead of failing the whole batch, and the return value counts only the layers actually
        /// written.
        /// </summary>
        public static int ExportLayersToGdb(IReadOnlyList<LayerExportRequest> requests, string destPath)
        {
            if (requests is null || requests.Count == 0)
                throw new GdbEditException("没有可导出的要素类。");

            CleanDestination(destPath, isGdb: true);

            byte[] err = new byte[BufSize];
            IntPtr ds = GdbWrite_Create(Utf8(destPath), Utf8("gdb"), err, err.Length);
            if (ds == IntPtr.Zero) throw new GdbEditException("创建目标 .gdb 失败：" + ReadUtf8(err));

            int written = 0;
            // Each source path's layer list is read once and reused for later requests on the same
            // path; paths are compared case-insensitively.
            var layerCache = new Dictionary<string, List<LayerInfo>>(StringComparer.OrdinalIgnoreCase);
            // Holds the output names already used in this .gdb, compared case-insensitively, so
            // two requests both named Roads produce Roads and Roads_2.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var request in requests)
                {
                    // Null requests and requests with a blank source path are skipped silently.
                    if (request is null || string.IsNullOrWhiteSpace(request.SourcePath))
                        continue;

                    if (!layerCache.TryGetValue(request.SourcePath, out var layers))
                    {
                        layers = GdbReadNative.ReadLayers(request.SourcePath);
                        layerCache[request.SourcePath] = layers;
                    }

                    // A request whose layer cannot be found, or whose layer has no geometry, is
                    // skipped without being reported.
                    LayerInfo? layer = ResolveRequestedLayer(layers, request);
                    if (layer is null || layer.GeomType == OgrGeomType.None)
                        continue;

                    string outName = MakeUniqueLayerName(
                        string.IsNullOrWhiteSpace(request.OutLayerName) ? layer.Name : request.OutLayerName,
                        usedNames);
                    WriteLayer(ds, layer, request.SourcePath, layer.Index, outName, null);
                    written++;
                }
            }
            finally { GdbWrite_Close(ds, err, err.Length); }

            if (written == 0) throw new GdbEditException("没有带几何的要素类可导出。");
            return written;
        }

        /// <summary>
        /// Resolves in three passes: by index when LayerIndex is non-negative, then by exact name,
        /// then by case-insensitive name. For example, index -1 with the name "roads" matches a
        /// layer named "Roads" only in the third pass. An index that matches no layer falls through
        /// to the name passes.
        /// </summary>
        private static LayerInfo? ResolveRequestedLayer(IReadOnlyList<LayerInfo> layers, LayerExportRequest request)
        {
            if (request.LayerIndex >= 0)
            {
                foreach (var layer in layers)
                    if (layer.Index == request.LayerIndex)
                        return layer;
            }

            foreach (var layer in layers)
                if (string.Equals(layer.Name, request.SourceLayerName, StringComparison.Ordinal))
                    return layer;
            foreach (var layer in layers)
                if (string.Equals(layer.Name, request.SourceLayerName, StringComparison.OrdinalIgnoreCase))
                    return layer;

            return null;
        }

        /// <summary>
        /// Registers and returns a name not yet in usedNames. Blank names become "layer", other
        /// names are trimmed, and collisions get _2, _3 and so on, so "a", "a", "A" yield "a",
        /// "a_2", "a_3".
        /// </summary>
        private static string MakeUniqueLayerName(string name, HashSet<string> usedNames)
        {
            string baseName = string.IsNullOrWhiteSpace(name) ? "layer" : name.Trim();
            string candidate = baseName;
            int suffix = 2;
            while (!usedNames.Add(candidate))
                candidate = baseName + "_" + suffix++.ToString(CultureInfo.InvariantCulture);
            return candidate;
        }

        /// <summary>
        /// Creates one output layer and fills it. The native calls must run in this order:
        /// AddLayer, then every AddField, then AddFeature for each row, because each feature's
        /// field blob is laid out in the order the fields were added.
        /// </summary>
        private static void WriteLayer(IntPtr ds, LayerInfo layer, string srcPath, int layerIndex,
                                       string outLayerName, IReadOnlyList<long>? fids)
        {
            byte[] err = new byte[BufSize];
            // All features of the source layer are loaded into memory before the FID filter is
            // applied.
            var rows = GdbReadNative.ReadFeatures(srcPath, layerIndex, layer.Fields.Count, geometryOnly: false, maxFeatures: 0);

            List<FeatureRow> writeRows;
            // FIDs missing from the source are ignored, and duplicate FIDs collapse in the set, so
            // each matching row is written once.
            if (fids != null && fids.Count > 0)
            {
                var wanted = new HashSet<long>(fids);
                writeRows = new List<FeatureRow>();
                foreach (var r in rows) if (wanted.Contains(r.Fid)) writeRows.Add(r);
            }
            else writeRows = rows;

            // 几何类型：取首个有效 WKB 的类型码，否则按图层声明类型回退。
            int geomCode = ResolveGeomCode(layer.GeomType, writeRows);

            IntPtr lyr = GdbWrite_AddLayer(ds, Utf8(outLayerName), geomCode, err, err.Length);
            if (lyr == IntPtr.Zero) throw new GdbEditException("创建图层失败（" + outLayerName + "）：" + ReadUtf8(err));

            int fieldCount = layer.Fields.Count;
            var widths = new int[fieldCount];
            // Width pass: each column written as String, including DateTime columns remapped by
            // MapOgrType, gets the longest UTF-8 byte count among the rows being written, clamped
            // to 1..254. For example, the values "ab" and "北京" give a width of 6. All other types
            // send a width of 0.
            for (int f = 0; f < fieldCount; f++)
            {
                int ogrType = MapOgrType(layer.Fields[f].OgrType);
                if (ogrType == 4)
                {
                    int maxBytes = 1;
                    foreach (var r in writeRows)
                    {
                        string? v = f < r.Values.Length ? r.Values[f] : null;
                        if (v is null) continue;
                        int b = Encoding.UTF8.GetByteCount(v);
                        if (b > maxBytes) maxBytes = b;
                    }
                    widths[f] = Math.Min(254, Math.Max(1, maxBytes));
                }
                else widths[f] = 0;
            }

            // Fields are added in source column order, and BuildFieldsBlob relies on that same
            // order.
            for (int f = 0; f < fieldCount; f++)
            {
                var fi = layer.Fields[f];
                int ogrType = MapOgrType(fi.OgrType);
                if (GdbWrite_AddField(lyr, Utf8(fi.Name), ogrType, widths[f], err, err.Length) != 0)
                    throw new GdbEditException("创建字段失败（" + fi.Name + "）：" + ReadUtf8(err));
            }

            foreach (var row in writeRows)
            {
                byte[]? fieldsBlob = BuildFieldsBlob(row, fieldCount);
                // A row without geometry is sent as a null WKB with length 0, and a layer with no
                // fields sends a null blob with length 0.
                int wl = row.Wkb?.Length ?? 0;
                int fbl = fieldsBlob?.Length ?? 0;
                int rc = GdbWrite_AddFeature(lyr, row.Wkb, wl, fieldsBlob, fbl, fieldCount, err, err.Length);
                if (rc != 0)
                    throw new GdbEditException($"写出要素失败（FID={row.Fid}）：" + ReadUtf8(err));
            }
        }

        /// <summary>
        /// DateTime (11) is written as String (4) and every other code passes through unchanged.
        /// The width pass and field creation both call this, so they always agree on the type.
        /// </summary>
        private static int MapOgrType(int ogrType) => ogrType == 11 /* DateTime */ ? 4 /* String */ : ogrType;

        // 由首个有效 WKB 的几何类型码（偏移 1 处的 uint32）推断 OGR 类型；不足 5 字节的 WKB 跳过。
        private static int ResolveGeomCode(OgrGeomType layerType, List<FeatureRow> rows)
        {
            // Row codes outside 1..6 are ignored and the next row is tried. The fallback maps
            // single lines and single polygons to the multi codes 5 and 6 while a point stays 1,
            // and an unrecognised layer type gives 0.
            foreach (var r in rows)
            {
                if (r.Wkb is null || r.Wkb.Length < 5) continue;
                uint raw = BitConverter.ToUInt32(r.Wkb, 1);
                if (raw is >= 1 and <= 6) return (int)raw;   // 标准 Point/Line/Polygon/Multi*
            }
            // 回退：按图层声明类型推（基础类型码）。
            return layerType switch
            {
                OgrGeomType.Point => 1,
                OgrGeomType.LineString => 5,
                OgrGeomType.Polygon => 6,
                OgrGeomType.MultiPoint => 4,
                OgrGeomType.MultiLineString => 5,
                OgrGeomType.MultiPolygon => 6,
                _ => 0,
            };
        }

        // 4 字节小端 ogr_len（-1 = NULL）+ UTF-8 字节串，依字段顺序拼接
        private static byte[]? BuildFieldsBlob(FeatureRow r, int fieldCount)
        {
            // With no fields there is no blob, and the caller passes a null pointer with length 0.
            if (fieldCount <= 0) return null;
            using var ms = new MemoryStream();
            // Values past the end of the row's array count as NULL. For example, ["ab", null]
            // becomes length 2, the two bytes, then -1, which is ten bytes in all.
            for (int f = 0; f < fieldCount; f++)
            {
                string? v = f < r.Values.Length ? r.Values[f] : null;
                if (v is null) WriteInt32LE(ms, -1);
                else
                {
                    byte[] b = Encoding.UTF8.GetBytes(v);
                    WriteInt32LE(ms, b.Length);
                    ms.Write(b, 0, b.Length);
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the bytes in little-endian order explicitly, so the layout does not depend on the
        /// host's byte order; -1 becomes four 0xFF bytes.
        /// </summary>
        private static void WriteInt32LE(Stream s, int v)
        {
            s.WriteByte((byte)(v & 0xFF));
            s.WriteByte((byte)((v >> 8) & 0xFF));
            s.WriteByte((byte)((v >> 16) & 0xFF));
            s.WriteByte((byte)((v >> 24) & 0xFF));
        }

        /// <summary>
        /// A .gdb destination is a directory and is deleted recursively. For a shapefile, each
        /// companion file with the same base name in the same folder is deleted, so Roads.shp also
        /// clears Roads.dbf and Roads.prj. Any failure is rethrown as GdbEditException carrying the
        /// original message.
        /// </summary>
        private static void CleanDestination(string destPath, bool isGdb)
        {
            try
            {
                if (isGdb)
                {
                    if (Directory.Exists(destPath)) Directory.Delete(destPath, recursive: true);
                }
                else
                {
                    string dir = Path.GetDirectoryName(destPath) ?? ".";
                    string baseName = Path.GetFileNameWithoutExtension(destPath);
                    foreach (string ext in new[] { ".shp", ".shx", ".dbf", ".prj", ".cpg", ".sbn", ".sbx", ".qix" })
                    {
                        string f = Path.Combine(dir, baseName + ext);
                        if (File.Exists(f)) File.Delete(f);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GdbEditException("无法清理已存在的目标，请关闭占用程序后重试：" + ex.Message);
            }
        }
    }
}
