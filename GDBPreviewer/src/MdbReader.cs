/*
 * Reads Access Jet geodatabases in managed code and converts them to the LayerInfo and FeatureRow
 * shapes the rest of the reader uses. Every method opens the database afresh with
 * MdbDatabase.Open, resolves the layer with RequireLayer, and walks the rows with Enumerate.
 * Enumerate's callback returns true to continue and false to stop. The feature readers differ only
 * in that callback: a row cap, a bounding-box test, evenly spaced sampling or a FID set.
 * WriteFields instead loads the raw file bytes, validates the header and passes the edits to
 * MdbDatabase.
 */
using System;
using System.Collections.Generic;
using static GdbSchemaParser.GdbReadNative;

namespace GdbSchemaParser
{
    /// <summary>
    /// Access Jet MDB 数据源的纯托管读取实现。
    /// </summary>
    internal static class MdbReader
    {
        /// <summary>
        /// Field indexes follow the position in the layer's column list, and Jet types are mapped
        /// to OGR codes here, so DateTime columns report code 11.
        /// </summary>
        public static List<LayerInfo> ReadLayers(string path)
        {
            var db = MdbDatabase.Open(path);
            var result = new List<LayerInfo>(db.Layers.Count);
            foreach (var layer in db.Layers)
            {
                var info = new LayerInfo
                {
                    Index = layer.Index,
                    Name = layer.Name,
                    GeomType = layer.GeomType,
                    FeatureCount = layer.FeatureCount,
                    SpatialRefName = layer.SpatialRefName,
                };
                for (int i = 0; i < layer.Fields.Count; i++)
                {
                    info.Fields.Add(new FieldInfo
                    {
                        Index = i,
                        Name = layer.Fields[i].Name,
                        OgrType = MdbColumn.MapJetToOgr(layer.Fields[i].JetType),
                    });
                }
                result.Add(info);
            }
            return result;
        }

        /// <summary>
        /// Returns the stored extent when the layer has one. Otherwise it scans the geometry rows
        /// and unions the bounds read from each Shape blob. Rows with no WKB, or whose blob yields
        /// no bounds, are left out. If no row contributes, all four values are NaN.
        /// </summary>
        public static LayerExtent GetLayerExtent(string path, int layerIndex)
        {
            var db = MdbDatabase.Open(path);
            var layer = db.RequireLayer(layerIndex);
            if (layer.HasStoredExtent)
                return new LayerExtent(layer.MinX, layer.MinY, layer.MaxX, layer.MaxY);

            bool any = false;
            // These sentinels let the first contributing row replace all four values.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            db.Enumerate(layer, geometryOnly: true, row =>
            {
                if (row.Wkb is null) return true;
                if (row.ShapeBlob is not null &&
                    EsriShapeBlobReader.TryGetBounds(row.ShapeBlob, out double x0, out double y0, out double x1, out double y1))
                {
                    any = true;
                    if (x0 < minX) minX = x0;
                    if (y0 < minY) minY = y0;
                    if (x1 > maxX) maxX = x1;
                    if (y1 > maxY) maxY = y1;
                }
                return true;
            });

            if (!any) return new LayerExtent(double.NaN, double.NaN, double.NaN, double.NaN);
            return new LayerExtent(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// The callback adds the row before checking the cap, so maxFeatures 3 stops right after
        /// the third row. Zero or a negative value reads every row.
        /// </summary>
        public static List<FeatureRow> ReadFeatures(
            string path, int layerIndex, int fieldCount, bool geometryOnly, int maxFeatures)
        {
            var db = MdbDatabase.Open(path);
            var layer = db.RequireLayer(layerIndex);
            var rows = new List<FeatureRow>();
            db.Enumerate(layer, geometryOnly, row =>
            {
                rows.Add(row.ToFeatureRow());
                return maxFeatures <= 0 || rows.Count < maxFeatures;
            });
            return rows;
        }

        /// <summary>
        /// Hands each row to onRow without collecting them. The count includes the row on which
        /// onRow returned false, so stopping at the first row returns 1.
        /// </summary>
        public static long ReadFeaturesStreaming(
            string path, int layerIndex, int fieldCount, bool geometryOnly, Func<FeatureRow, bool> onRow)
        {
            if (onRow is null) throw new ArgumentNullException(nameof(onRow));
            var db = MdbDatabase.Open(path);
            var layer = db.RequireLayer(layerIndex);
            long count = 0;
            db.Enumerate(layer, geometryOnly, row =>
            {
                count++;
                return onRow(row.ToFeatureRow());
            });
            return count;
        }

        /// <summary>
        /// Only rows whose Shape blob overlaps the box are kept, and rows with no blob are skipped.
        /// The cap counts kept rows, not scanned ones.
        /// </summary>
        public static List<FeatureRow> ReadFeaturesInBounds(
            string path, int layerIndex, double minX, double minY, double maxX, double maxY,
            int fieldCount, bool geometryOnly, int maxFeatures)
        {
            var db = MdbDatabase.Open(path);
            var layer = db.RequireLayer(layerIndex);
            var rows = new List<FeatureRow>();
            db.Enumerate(layer, geometryOnly, row =>
            {
                if (row.ShapeBlob is not null && EsriShapeBlobReader.Overlaps(row.ShapeBlob, minX, minY, maxX, maxY))
                    rows.Add(row.ToFeatureRow());
                return maxFeatures <= 0 || rows.Count < maxFeatures;
            });
            return rows;
        }

        /// <summary>
        /// Takes every step-th row, where step is featureCount / maxFeatures with a minimum of 1.
        /// For example, 1000 features with a cap of 100 give a step of 10, picking rows 0, 10, 20
        /// and so on until 100 are collected.
        /// </summary>
        public static List<FeatureRow> ReadSampledFeatures(string path, int layerIndex, long featureCount, int maxFeatures)
        {
            if (featureCount <= 0 || maxFeatures <= 0) return new List<FeatureRow>();
            var db = MdbDatabase.Open(path);
            var layer = db.RequireLayer(layerIndex);
            long step = Math.Max(1, featureCount / maxFeatures);
            var rows = new List<FeatureRow>();
            long idx = 0, nextPick = 0;
            db.Enumerate(layer, geometryOnly: true, row =>
            {
                if (idx >= nextPick)
                {
                    rows.Add(row.ToFeatureRow());
                    nextPick += step;
                }
                idx++;
                return rows.Count < maxFeatures;
            });
            return rows;
        }

        /// <summary>
        /// Duplicate FIDs collapse in the set, and the scan stops once every distinct wanted FID
        /// has been found. A FID that never appears forces a full scan.
        /// </summary>
        public static List<FeatureRow> ReadFeaturesByFids(string path, int layerIndex, IReadOnlyCollection<long> fids)
        {
            var rows = new List<FeatureRow>();
            if (fids is null || fids.Count == 0) return rows;
            var wanted = new HashSet<long>(fids);
            var db = MdbDatabase.Open(path);
            var layer = db.RequireLayer(layerIndex);
            db.Enumerate(layer, geometryOnly: true, row =>
            {
                if (wanted.Contains(row.Fid))
                {
                    rows.Add(row.ToFeatureRow());
                    return rows.Count < wanted.Count;
                }
                return true;
            });
            return rows;
        }

        /// <summary>
        /// A read failure is wrapped in GdbEditException. The header is validated before the bytes
        /// are modelled, and the path is passed on to MdbDatabase for the write itself.
        /// </summary>
        public static void WriteFields(string path, int layerIndex, long fid, IReadOnlyList<GdbEditNative.FieldEdit> edits)
        {
            byte[] data;
            try { data = System.IO.File.ReadAllBytes(path); }
            catch (Exception ex) { throw new GdbEditException("MDB 属性表写回失败：无法读取文件（" + ex.Message + "）。"); }
            MdbDatabase.ValidateHeader(data);
            var db = new MdbDatabase(data);
            var layer = db.RequireLayer(layerIndex);
            db.WriteFields(path, layer, fid, edits);
        }
    }

    /// <summary>
    /// One enumerated row. ToFeatureRow carries over the FID, WKB and values but not ShapeBlob,
    /// which here serves only the extent and bounding-box reads.
    /// </summary>
    internal sealed class MdbFeature
    {
        public long Fid;
        public byte[]? Wkb;
        /// <summary>Esri Shape 字段原始字节，用于空间/范围过滤。</summary>
        public byte[]? ShapeBlob;
        /// <summary>
        /// Defaults to an empty array, so every field of a row without values reads as NULL under
        /// the exporter's bounds checks.
        /// </summary>
        public string[] Values = Array.Empty<string>();

        public FeatureRow ToFeatureRow() => new() { Fid = Fid, Wkb = Wkb, Values = Values };
    }

    /// <summary>MDB 列描述（与 Access 列字典对应）。</summary>
    internal sealed class MdbColumn
    {
        public int JetType;
        public int ColNum;
        public int VarIndex;        // 变长列序号（仅变长列有效）
        public int FixedOffset;     // 定长列在行中的字节偏移
        public int Flags;           // bit0 = FIXED
        public int Size;            // 文本列为字符数，其余为固定字节长
        public MdbTextEncodingKind TextEncodingKind;
        public string Name = string.Empty;

        public bool IsFixed => (Flags & 0x01) != 0;
        /// <summary>
        /// Variable text means a non-fixed column of Jet type 9, 10 or 12, which MapJetToOgr labels
        /// Binary, Text and Memo.
        /// </summary>
        public bool IsVariableText => !IsFixed && (JetType == 9 || JetType == 10 || JetType == 12);

        /// <summary>Jet 列类型 → OGR 字段类型码。</summary>
        public static int MapJetToOgr(int jetType) => jetType switch
        {
            0x01 => 0,       // Bool → Integer
            0x02 => 0,       // Byte → Integer
            0x03 => 0,       // Int16 → Integer
            0x04 => 0,       // Int32 → Integer
            0x05 => 2,       // Money → Real
            0x06 => 2,       // Float32 → Real
            0x07 => 2,       // Double → Real
            0x08 => 11,      // DateTime → DateTime
            0x09 => 4,       // Binary → String
            0x0A => 4,       // Text → String
            0x0B => 4,       // OLE → String
            0x0C => 4,       // Memo → String
            0x10 => 4,       // Numeric → String
            _ => 4,
        };
    }
}
