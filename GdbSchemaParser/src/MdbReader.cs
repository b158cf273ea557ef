// ============================ MDB 读取器 主狺 ============================
// 职责：
//   1. 枚举 MDB 系统表获取所有图层元数据（名称、类型、字段、SRS）；
//   2. 分批读取图层要素（属性 + WKB 转换后的几何）；
//   3. 维持小型缓存减少重复读文件；
//   4. 严格转换失败，避免把坏数据伪装成成功读取。
//
// 与 GDB 后端的区别：
//   · 没有要素索引（OffsetTable 系统不同），只能顺序扫描数据页；
//   · 没有 Domain/Subtype；
//   · 没有字典编码字段；
//   · 字段读不准就直接失败，绝不伪装成空值。


namespace GdbSchemaParser;

/// <summary>
/// MDB 文件读取器。静态类设计 —— 没有实例状态。
/// </summary>
internal static class MdbReader
{
    // ------------------------- 对外方法 -------------------------

    /// <summary>枚举所有图层的元数据。</summary>
    public static List<GdbReadNative.LayerInfo> ReadLayers(string path)
    {
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        // Each read opens a lease and validates the source twice: once before any work and once
        // just before returning. A file change anywhere between the two checks is therefore
        // caught, and no partly read result is returned.
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        var list = new List<GdbReadNative.LayerInfo>(db.Layers.Count);
        foreach (var lyr in db.Layers)
        {
            var info = new GdbReadNative.LayerInfo
            {
                Index = lyr.Index,
                Name = lyr.Name,
                GeomType = lyr.GeomType,
                FeatureCount = lyr.FeatureCount,
                SpatialRefName = lyr.SpatialRefName,
                SpatialRefWkt = lyr.SpatialRefWkt,
            };
            // The reported field Index is the position in lyr.Fields, not the column's ColNum, so
            // it stays dense (0, 1, 2…) even when column numbers have gaps.
            for (int i = 0; i < lyr.Fields.Count; i++)
            {
                info.Fields.Add(new GdbReadNative.FieldInfo
                {
                    Index = i,
                    Name = lyr.Fields[i].Name,
                    OgrType = MdbColumn.MapJetToOgr(lyr.Fields[i].JetType),
                });
            }
            list.Add(info);
        }
        lease.ValidateUnchanged();
        return list;
    }

    /// <summary>读取图层空间范围。</summary>
    public static GdbReadNative.LayerExtent GetLayerExtent(string path, int layerIndex)
    {
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);

        // 尝试从 Geometry_Properties 或 box 读取预计算范围
        if (lyr.HasStoredExtent)
        {
            var extent = new GdbReadNative.LayerExtent(lyr.MinX, lyr.MinY, lyr.MaxX, lyr.MaxY);
            lease.ValidateUnchanged();
            return extent;
        }

        bool any = false;
        // The minimums start at MaxValue and the maximums at MinValue, so the first accepted box
        // replaces all four values.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        db.Enumerate(lyr, geometryOnly: true, row =>
        {
            // A row must have WKB to count, but its bounds are read from ShapeBlob. Rows lacking
            // either, or whose blob yields no bounds, add nothing to the extent.
            if (row.Wkb is null) return true;
            if (row.ShapeBlob is not null
                && EsriShapeBlobReader.TryGetBounds(row.ShapeBlob, out double bMinX, out double bMinY,
                    out double bMaxX, out double bMaxY))
            {
                any = true;
                if (bMinX < minX) minX = bMinX;
                if (bMinY < minY) minY = bMinY;
                if (bMaxX > maxX) maxX = bMaxX;
                if (bMaxY > maxY) maxY = bMaxY;
            }
            return true;
        });
        // If no row contributed a box, the extent is all NaN rather than the untouched
        // MaxValue/MinValue sentinels. Callers can test for NaN to detect an empty or unknown
        // extent.
        var result = any
            ? new GdbReadNative.LayerExtent(minX, minY, maxX, maxY)
            : new GdbReadNative.LayerExtent(double.NaN, double.NaN, double.NaN, double.NaN);
        lease.ValidateUnchanged();
        return result;
    }

    /// <summary>
    /// 读取图层要素（非流式 —— 整个 Rows 在内存里。只用于属性表的初始加载）。
    /// </summary>
    /// <param name="fieldCount">额外属性字段数。</param>
    /// <param name="geometryOnly">true 时跳过属性只读几何（预览首次加载用）。</param>
    public static List<GdbReadNative.FeatureRow> ReadFeatures(
        string path, int layerIndex, int fieldCount, bool geometryOnly, int maxFeatures)
    {
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);
        var rows = new List<GdbReadNative.FeatureRow>();
        db.Enumerate(lyr, geometryOnly, row =>
        {
            rows.Add(row.ToFeatureRow());
            // maxFeatures of zero or less means no limit. Otherwise the scan stops right after the
            // row that brings the list to the limit, so maxFeatures 100 yields exactly 100 rows
            // when the layer has that many.
            return maxFeatures <= 0 || rows.Count < maxFeatures;
        });
        lease.ValidateUnchanged();
        return rows;
    }

    /// <summary>
    /// 流式读取图层要素（回调到上游，上游可选择在内存里累积或只做统计，
    /// 避免 5 万行全部堆积）。
    /// </summary>
    /// <returns>实际读取到的行数；上游回调返回 false 时提前终止。</returns>
    public static long ReadFeaturesStreaming(
        string path, int layerIndex, int fieldCount, bool geometryOnly,
        Func<GdbReadNative.FeatureRow, bool> onRow)
    {
        ArgumentNullException.ThrowIfNull(onRow);
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);
        long count = 0;
        db.Enumerate(lyr, geometryOnly, row =>
        {
            // The counter is bumped before the callback runs, so the returned count includes the
            // row for which onRow returned false.
            count++;
            return onRow(row.ToFeatureRow());
        });
        lease.ValidateUnchanged();
        return count;
    }

    /// <summary>范围内读取要素（用于视口加载 / Full Extent 预览）。</summary>
    public static List<GdbReadNative.FeatureRow> ReadFeaturesInBounds(
        string path, int layerIndex,
        double minX, double minY, double maxX, double maxY,
        int fieldCount, bool geometryOnly, int maxFeatures)
    {
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);
        var rows = new List<GdbReadNative.FeatureRow>();
        db.Enumerate(lyr, geometryOnly, row =>
        {
            // Rows without a ShapeBlob never match. The limit test runs on every scanned row but
            // counts only matched rows, so a sparse area can still scan the whole layer.
            if (row.ShapeBlob is not null
                && EsriShapeBlobReader.Overlaps(row.ShapeBlob, minX, minY, maxX, maxY))
                rows.Add(row.ToFeatureRow());
            return maxFeatures <= 0 || rows.Count < maxFeatures;
        });
        lease.ValidateUnchanged();
        return rows;
    }

    /// <summary>顺序跳过指定行后读取一页属性，供表格按页懒加载。</summary>
    public static List<GdbReadNative.FeatureRow> ReadAttributePage(
        string path, int layerIndex, int fieldCount,
        long skip, int take, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);
        // The capacity is clamped because the List constructor throws on a negative capacity, and
        // take may be negative.
        var rows = new List<GdbReadNative.FeatureRow>(Math.Max(0, take));
        // A zero or negative take returns an empty page after the second validation, without
        // calling the slice reader.
        if (take <= 0)
        {
            lease.ValidateUnchanged();
            return rows;
        }

        // A negative skip is treated as starting from the first row.
        skip = Math.Max(0, skip);
        db.ReadAttributeSlice(lyr, skip, take, fieldCount, rows, cancellationToken);
        lease.ValidateUnchanged();
        return rows;
    }

    /// <summary>顺序跳过指定行后读取一页几何（只解析空间坐标，不读属性）。供表格按可见页取几何。</summary>
    internal static List<GdbReadNative.FeatureRow> ReadGeometryPage(
        string path, int layerIndex, long skip, int take,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);
        var rows = new List<GdbReadNative.FeatureRow>(Math.Max(0, take));
        db.ReadGeometrySlice(lyr, skip, take, rows, cancellationToken);
        lease.ValidateUnchanged();
        return rows;
    }

    /// <summary>采样读取（均匀抽 maxFeatures 行）—— 超大图层快速预览。</summary>
    public static List<GdbReadNative.FeatureRow> ReadSampledFeatures(
        string path, int layerIndex, long featureCount, int maxFeatures)
    {
        // Nothing to sample: the empty list is returned without opening the file.
        if (featureCount <= 0 || maxFeatures <= 0) return new List<GdbReadNative.FeatureRow>();
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);
        // Integer division gives the stride between picks, at least 1. For example, featureCount
        // 10,500 and maxFeatures 1,000 give step 10, picking rows 0, 10, 20…. With featureCount
        // 500 the step is 1 and every row is taken.
        long step = Math.Max(1, featureCount / maxFeatures);
        var rows = new List<GdbReadNative.FeatureRow>();
        long idx = 0;
        long nextPick = 0;
        db.Enumerate(lyr, geometryOnly: true, row =>
        {
            // nextPick moves forward from the previous pick by step, so picks are spaced evenly by
            // row position rather than by feature ID.
            if (idx >= nextPick)
            {
                rows.Add(row.ToFeatureRow());
                nextPick += step;
            }
            idx++;
            // The scan ends as soon as maxFeatures rows are held. If featureCount overstates the
            // real row count, fewer rows may be returned.
            return rows.Count < maxFeatures;
        });
        lease.ValidateUnchanged();
        return rows;
    }

    /// <summary>
    /// 按 OID 列表读取要素行（属性 + 几何 WKB），用于表格行选中后高亮、
    /// 缩放定位、闪烁等操作时按需补识别几何。
    /// 通过扫全表过滤实现。
    /// </summary>
    /// <param name="fids">属性表 OBJECTID 列表。</param>
    public static List<GdbReadNative.FeatureRow> ReadFeaturesByFids(
        string path, int layerIndex, IReadOnlyCollection<long> fids)
    {
        var rows = new List<GdbReadNative.FeatureRow>();
        if (fids is null || fids.Count == 0) return rows;
        // Duplicate IDs collapse in the set, so the early stop below compares against the number
        // of distinct IDs wanted.
        var wanted = new HashSet<long>(fids);
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        MdbDatabase db = lease.Database;
        lease.ValidateUnchanged();
        MdbLayer lyr = db.RequireLayer(layerIndex);
        db.Enumerate(lyr, geometryOnly: false, row =>
        {
            if (wanted.Contains(row.Fid))
            {
                rows.Add(row.ToFeatureRow());
                // Rows come back in file order, not in the order of fids. If any wanted ID is
                // absent, the scan runs to the end of the layer.
                return rows.Count < wanted.Count;   // 找齐就立即终止扫描
            }
            return true;
        });
        lease.ValidateUnchanged();
        return rows;
    }

    /// <summary>
    /// Diagnostics are taken between the two validations, like every other read, so figures from a
    /// changing file are not returned.
    /// </summary>
    internal static MdbIoDiagnostics GetIoDiagnostics(string path)
    {
        using MdbDatabaseLease lease = MdbDatabase.Open(path);
        lease.ValidateUnchanged();
        MdbIoDiagnostics value = lease.Database.GetIoDiagnostics();
        lease.ValidateUnchanged();
        return value;
    }

    internal static void ReleaseCachedDatabase()
        => MdbDatabase.ReleaseCachedDatabase();

    internal static int GetOpenSourceCount()
        => MdbDatabase.GetOpenSourceCount();
}

/// <summary>从 MDB 读到的一行原始数据（在本类内部保留，避免泄到 P/Invoke 层）。</summary>
internal sealed class MdbFeature
{
    /// <summary>
    /// ToFeatureRow hands over these array references without copying and leaves ShapeBlob out.
    /// Only Fid, Wkb and Values reach the caller.
    /// </summary>
    public long Fid;
    public byte[]? Wkb;
    public byte[]? ShapeBlob;
    public string[] Values = Array.Empty<string>();

    public GdbReadNative.FeatureRow ToFeatureRow() => new()
    {
        Fid = Fid,
        Wkb = Wkb,
        Values = Values,
    };
}
