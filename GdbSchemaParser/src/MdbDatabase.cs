/*
 * The program's own Jet 4 (.mdb) reader. Open hands out leases on one cached, reference-counted
 * instance per file. The constructor checks the header, reads MSysObjects (its table definition is
 * at page 2) to map table names to their definition pages, and builds one MdbLayer per
 * GDB_GeomColumns row with the WKT from GDB_SpatialRefs. Rows are found through each table's usage
 * map, cracked with the Jet 4 row layout (column count, fixed columns, variable columns, offset
 * table, null mask), and long values (memo/OLE) are followed inline, on one LVAL page or along a
 * chain of LVAL pages. Values are rendered as the strings the native reader gives for the same
 * data, so exported copies compare equal. Nothing here writes to the file.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace GdbSchemaParser;

/// <summary>纯托管 Jet 4 只读数据库（个人地理数据库 .mdb）。</summary>
internal sealed class MdbDatabase
{
    /// <summary>
    /// Page size used for every page read and offset calculation; a page number n always starts at
    /// byte n * PageSize of the file.
    /// </summary>
    private const int PageSize = MdbRandomAccessSource.JetPageSize;
    private const int MSysObjectsTdefPage = 2;
    private const int RowCountOffset = 0x0C;
    /// <summary>
    /// A row-offset slot keeps the row's start in its low 13 bits; the top bits are flags, so
    /// offsets are masked before use.
    /// </summary>
    private const int RowOffsetMask = 0x1FFF;
    private const int DeletedRowFlag = 0x8000;
    /// <summary>
    /// Marks a slot whose row bytes begin with a four-byte row pointer to where the row's data
    /// actually lives.
    /// </summary>
    private const int OverflowRowFlag = 0x4000;

    private static readonly object s_cacheLock = new();
    /// <summary>
    /// Keyed by full path, case-insensitive only on Windows, so two spellings of one path there
    /// share an instance.
    /// </summary>
    private static readonly Dictionary<string, MdbDatabase> s_cache = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private readonly string _fullPath;
    private readonly MdbRandomAccessSource _source;
    /// <summary>Table definitions by TDEF page; filled in the constructor only.</summary>
    private readonly Dictionary<int, JetTable> _tables = new();
    /// <summary>Leases held on this instance, guarded by s_cacheLock.</summary>
    private int _references;
    /// <summary>
    /// True while the instance is the one held in s_cache; a source is disposed only once this is
    /// false and no leases remain.
    /// </summary>
    private bool _cached;

    private MdbDatabase(string fullPath)
    {
        _fullPath = fullPath;
        // The source is opened before any reads; if the header, catalog or layer reading throws,
        // it is disposed here so a failed open leaves no handle behind.
        _source = MdbRandomAccessSource.Open(fullPath);
        try
        {
            ValidateHeader();
            Layers = ReadLayers(ReadCatalog());
        }
        catch
        {
            _source.Dispose();
            throw;
        }
    }

    internal IReadOnlyList<MdbLayer> Layers { get; }

    internal MdbSourceSnapshot SourceSnapshot => _source.Snapshot;

    /// <summary>
    /// Returns a lease on the cached instance for the full path, or opens the file afresh when none
    /// is cached or the cached one no longer matches the file's size and write time.
    /// </summary>
    internal static MdbDatabaseLease Open(string path)
    {
        var fullPath = Path.GetFullPath(path);
        MdbDatabase db;
        lock (s_cacheLock)
        {
            // A cached instance is reused only if the file's metadata still matches; otherwise it
            // is dropped and a new one is built while the lock is held, so other openers wait for
            // the whole catalog read.
            if (!s_cache.TryGetValue(fullPath, out var cached) || cached.HasChangedOnDisk())
            {
                if (cached is not null)
                    InvalidateCachedLocked(cached);
                db = new MdbDatabase(fullPath) { _cached = true };
                s_cache[fullPath] = db;
            }
            else
            {
                db = cached;
            }
            // The reference is taken under the same lock as the cache lookup, so a concurrent
            // invalidation cannot dispose the source between lookup and lease.
            db._references++;
        }

        try
        {
            return new MdbDatabaseLease(db);
        }
        catch
        {
            // If building the lease fails, the reference just taken is given back so the count
            // stays balanced.
            db.ReleaseReference();
            throw;
        }
    }

    internal FileStream AcquireReadGuard() => _source.AcquireReadGuard();

    internal void ValidateSourceUnchanged() => _source.EnsureSnapshotUnchanged();

    internal MdbIoDiagnostics GetIoDiagnostics() => _source.GetDiagnostics();

    internal static int GetOpenSourceCount() => MdbRandomAccessSource.OpenSourceCount;

    /// <summary>Drops the instance from the cache; its source closes once the last lease ends.</summary>
    internal static void InvalidateCached(MdbDatabase db)
    {
        lock (s_cacheLock)
            InvalidateCachedLocked(db);
    }

    internal static void ReleaseCachedDatabase()
    {
        lock (s_cacheLock)
        {
            // Copies the values first because InvalidateCachedLocked removes entries from s_cache
            // while looping.
            foreach (var db in s_cache.Values.ToList())
                InvalidateCachedLocked(db);
        }
    }

    internal void ReleaseReference()
    {
        lock (s_cacheLock)
        {
            // Guarded at zero so an extra release cannot drive the count negative.
            if (_references > 0)
                _references--;
            if (_references == 0 && !_cached)
                _source.Dispose();
        }
    }

    internal MdbLayer RequireLayer(int layerIndex)
    {
        if (layerIndex < 0 || layerIndex >= Layers.Count)
            throw new ArgumentOutOfRangeException(nameof(layerIndex),
                $"MDB 图层索引 {layerIndex} 不存在（共 {Layers.Count} 个图层）。");
        return Layers[layerIndex];
    }

    /// <summary>Live rows in table order; stops when onRow returns false.</summary>
    internal void Enumerate(MdbLayer layer, bool geometryOnly, Func<MdbFeature, bool> onRow)
    {
        // Every layer's TDEF page was loaded into _tables by ReadLayers, so the lookup does not
        // fail for layers this instance handed out.
        var table = _tables[layer.TdefPage];
        if (!geometryOnly)
            EnsureTextEncodings(table);
        // The ordinal counts live rows only, from zero, and is the fallback FID when a row has no
        // usable OID value.
        long ordinal = 0;
        ScanRows(table, bytes => onRow(ReadFeature(layer, table, new JetRow(bytes, table), ordinal++,
            readShape: true, readValues: !geometryOnly)));
    }

    /// <summary>Skips skip live rows and reads up to take rows of attributes, without geometry.</summary>
    internal void ReadAttributeSlice(MdbLayer layer, long skip, int take, int fieldCount,
        List<GdbReadNative.FeatureRow> rows, CancellationToken ct)
        => ReadSlice(layer, skip, take, rows, ct, readShape: false, readValues: fieldCount > 0);

    /// <summary>Skips skip live rows and reads up to take rows of FID and WKB only.</summary>
    internal void ReadGeometrySlice(MdbLayer layer, long skip, int take, List<GdbReadNative.FeatureRow> rows,
        CancellationToken ct)
        => ReadSlice(layer, skip, take, rows, ct, readShape: true, readValues: false);

    private void ReadSlice(MdbLayer layer, long skip, int take, List<GdbReadNative.FeatureRow> rows,
        CancellationToken ct, bool readShape, bool readValues)
    {
        ct.ThrowIfCancellationRequested();
        // With take zero or less nothing is read, not even the encoding inference scan.
        if (take <= 0)
            return;
        var table = _tables[layer.TdefPage];
        if (readValues)
            EnsureTextEncodings(table);
        long ordinal = 0;
        var taken = 0;
        ScanRows(table, bytes =>
        {
            ct.ThrowIfCancellationRequested();
            var current = ordinal++;
            // Skip counts live rows: deleted rows never reach this callback. For example skip 10,
            // take 5 adds rows with ordinals 10 to 14 and stops the scan after ordinal 14.
            if (current < skip)
                return true;
            var feature = ReadFeature(layer, table, new JetRow(bytes, table), current, readShape, readValues);
            rows.Add(new GdbReadNative.FeatureRow
            {
                Fid = feature.Fid,
                Wkb = readShape ? feature.Wkb : null,
                Values = feature.Values,
            });
            // Returning false ends ScanRows at once, so pages past the last wanted row are not
            // read.
            return ++taken < take;
        });
        ct.ThrowIfCancellationRequested();
    }

    private MdbFeature ReadFeature(MdbLayer layer, JetTable table, JetRow row, long ordinal, bool readShape,
        bool readValues)
    {
        var feature = new MdbFeature { Fid = ordinal };
        // The FID comes from the OID column's printed value; a NULL or non-integer value leaves
        // the ordinal in place.
        if (layer.OidColumn is { } oid
            && long.TryParse(FormatCell(table, oid, row), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            feature.Fid = id;

        if (readShape && layer.ShapeColumn is { } shape && row.TryLocate(shape, out var start, out var length))
        {
            var cell = row.Bytes.AsSpan(start, length);
            // Types 11 and 12 hold a long-value header that must be resolved through
            // ReadLongValue; any other type stores the blob bytes directly in the row.
            feature.ShapeBlob = shape.JetType is 11 or 12 ? ReadLongValue(cell) : cell.ToArray();
            feature.Wkb = EsriShapeBlobReader.ToWkb(feature.ShapeBlob);
        }

        if (readValues)
        {
            var values = new string[layer.Fields.Count];
            for (var i = 0; i < values.Length; i++)
                values[i] = FormatCell(table, layer.Fields[i], row)!;
            feature.Values = values;
        }
        return feature;
    }

    // ------------------------- 文件头与目录 -------------------------

    private void ValidateHeader()
    {
        // Page 2 holds the MSysObjects definition, so at least three whole pages are needed before
        // it can be read.
        if (_source.Length < 3L * PageSize)
            throw new InvalidDataException("不是有效的 Access .mdb 文件（文件过短）：" + _fullPath);
        var head = new byte[0x18];
        _source.CopyTo(0, head, 0, head.Length);
        // Fifteen ASCII bytes from offset 4 are compared with the two accepted signatures, and
        // byte 0 must be zero.
        var magic = Encoding.ASCII.GetString(head, 4, 15);
        if (head[0] != 0 || (magic != "Standard Jet DB" && magic != "Standard ACE DB"))
            throw new InvalidDataException("不是有效的 Access .mdb 文件：" + _fullPath);
        // The value at offset 0x14 selects the format: 0 is rejected with a Jet 3 message, 1 is
        // the only value accepted.
        var version = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(0x14));
        if (version == 0)
            throw new InvalidDataException(
                "不支持 Jet 3（Access 97）格式的 .mdb，请先在 Access 中转换为 Access 2000/2003（Jet 4）格式：" + _fullPath);
        if (version != 1)
            throw new InvalidDataException($"不支持的 Access 数据库版本（0x{version:X}），只支持 Jet 4 格式的 .mdb：" + _fullPath);
        // The first byte of a TDEF page is 0x02; ReadTableDefinition checks the same marker on
        // every page of a chain.
        if (_source[(long)MSysObjectsTdefPage * PageSize] != 0x02)
            throw new InvalidDataException("MDB 系统表 MSysObjects 的表定义页无效：" + _fullPath);
    }

    /// <summary>Maps every table name in MSysObjects (Type 1) to its TDEF page.</summary>
    private Dictionary<string, int> ReadCatalog()
    {
        var tables = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        ReadRows(Table(MSysObjectsTdefPage), get =>
        {
            // Only rows whose Type has 1 in its low seven bits count as tables; the low 24 bits of
            // Id are taken as the TDEF page. TryAdd keeps the first row for a name, compared
            // without case.
            if (int.TryParse(get("Type"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var type)
                && (type & 0x7F) == 1
                && get("Name") is { Length: > 0 } name
                && long.TryParse(get("Id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                tables.TryAdd(name, (int)(id & 0x00FFFFFF));
        });
        return tables;
    }

    /// <summary>One layer per GDB_GeomColumns row whose table exists, in row order.</summary>
    private List<MdbLayer> ReadLayers(Dictionary<string, int> catalog)
    {
        var layers = new List<MdbLayer>();
        // Without GDB_GeomColumns the database still opens, with no layers.
        if (!catalog.TryGetValue("GDB_GeomColumns", out var geomColumnsPage))
            return layers;

        var spatialRefs = new Dictionary<long, string>();
        if (catalog.TryGetValue("GDB_SpatialRefs", out var spatialRefsPage))
        {
            // A later row with the same SRID replaces an earlier one; a NULL SRTEXT is stored as
            // an empty string.
            ReadRows(Table(spatialRefsPage), get =>
            {
                if (TryParseLong(get("SRID"), out var srid))
                    spatialRefs[srid] = get("SRTEXT") ?? string.Empty;
            });
        }

        ReadRows(Table(geomColumnsPage), get =>
        {
            var name = get("TableName");
            // Rows naming a table absent from the catalog are skipped, so Index values stay dense
            // (0, 1, 2, ...) over the layers actually added.
            if (name is null || !catalog.TryGetValue(name, out var tdefPage))
                return;
            var table = Table(tdefPage);
            var shapeName = get("FieldName") ?? string.Empty;
            var layer = new MdbLayer
            {
                Index = layers.Count,
                Name = name,
                TdefPage = tdefPage,
                GeomType = EsriShapeBlobReader.MapEsriGeometryTypeEnum(
                    TryParseLong(get("ShapeType"), out var shapeType) ? (int)shapeType : 0),
                FeatureCount = table.RowCount,
                GeomFieldName = shapeName,
            };

            // The stored extent is used only if all four values parse and are finite; otherwise
            // HasStoredExtent stays false.
            if (TryParseDouble(get("ExtentLeft"), out var minX) && TryParseDouble(get("ExtentBottom"), out var minY)
                && TryParseDouble(get("ExtentRight"), out var maxX) && TryParseDouble(get("ExtentTop"), out var maxY)
                && double.IsFinite(minX) && double.IsFinite(minY) && double.IsFinite(maxX) && double.IsFinite(maxY))
            {
                layer.HasStoredExtent = true;
                (layer.MinX, layer.MinY, layer.MaxX, layer.MaxY) = (minX, minY, maxX, maxY);
            }

            if (TryParseLong(get("SRID"), out var layerSrid) && spatialRefs.TryGetValue(layerSrid, out var wkt))
            {
                layer.SpatialRefWkt = wkt;
                layer.SpatialRefName = SpatialProjectionFactory.NormalizeSpatialReferenceName(wkt);
            }

            // OBJECTID is preferred; ID is used only when OBJECTID is absent, and both are matched
            // without case.
            layer.OidColumn = table.Find("OBJECTID") ?? table.Find("ID");
            layer.ShapeColumn = table.Find(shapeName);
            // Columns stay in ColNum order; the OID and shape columns are left out so Values holds
            // only attribute fields.
            layer.Fields = table.Columns.Where(c => c != layer.OidColumn && c != layer.ShapeColumn).ToList();
            foreach (var field in layer.Fields)
                layer.FieldsByColNum[field.ColNum] = field;
            layers.Add(layer);
        });
        return layers;
    }

    /// <summary>Reads every live row of a small system table through a by-name accessor.</summary>
    private void ReadRows(JetTable table, Action<Func<string, string?>> onRow)
    {
        // Encodings are inferred before any text cell is printed, since FormatCell decodes by
        // column.TextEncodingKind.
        EnsureTextEncodings(table);
        ScanRows(table, bytes =>
        {
            var row = new JetRow(bytes, table);
            // The accessor gives null both for a column the table lacks and for a NULL cell.
            onRow(name => table.Find(name) is { } column ? FormatCell(table, column, row) : null);
            return true;
        });
    }

    // ------------------------- 表定义 -------------------------

    private JetTable Table(int tdefPage)
    {
        // Each TDEF page is parsed once and the JetTable is reused, so later reads share its
        // column objects and inferred encodings.
        if (!_tables.TryGetValue(tdefPage, out var table))
        {
            table = ReadTableDefinition(tdefPage);
            _tables[tdefPage] = table;
        }
        return table;
    }

    /// <summary>
    /// Joins the TDEF chain (the first page whole, each next page from offset 8) and reads the row
    /// count, the column descriptors and names, and the usage map.
    /// </summary>
    private JetTable ReadTableDefinition(int tdefPage)
    {
        using var joined = new MemoryStream();
        var seen = new HashSet<int>();
        for (var page = tdefPage; page != 0;)
        {
            var bytes = ReadPage(page);
            // A page seen twice means the chain loops, and a page without the 0x02 marker is not a
            // TDEF page; both end the read with an error instead of looping or misreading.
            if (!seen.Add(page) || bytes[0] != 0x02)
                throw new InvalidDataException($"MDB 表定义页 {page} 无效：{_fullPath}");
            if (joined.Length == 0)
                joined.Write(bytes);
            else
                joined.Write(bytes, 8, bytes.Length - 8);
            // Bytes 4 to 7 of each TDEF page give the next page; zero ends the chain.
            page = I32(bytes, 4);
        }

        var t = joined.ToArray();
        try
        {
            var table = new JetTable
            {
                TdefPage = tdefPage,
                RowCount = (uint)I32(t, 16),
                VarColumnCount = U16(t, 43),
                UsageMap = ReadRowBytes(I32(t, 55)),
            };
            var columnCount = U16(t, 45);
            // Column descriptors start after a block of 12-byte entries whose count is stored at
            // offset 51; each descriptor is 25 bytes.
            var position = 63 + I32(t, 51) * 12;
            for (var i = 0; i < columnCount; i++, position += 25)
            {
                var column = new MdbColumn
                {
                    JetType = t[position],
                    ColNum = U16(t, position + 5),
                    VarIndex = U16(t, position + 7),
                    Flags = t[position + 15],
                    FixedOffset = U16(t, position + 21),
                    Size = U16(t, position + 23),
                };
                if (column.IsFixed)
                    column.VarIndex = -1;
                if (column.JetType == 16)
                    table.NumericScales[column] = t[position + 12];
                table.Columns.Add(column);
            }

            foreach (var column in table.Columns)
            {
                // Names follow the descriptors in the same order, each as a two-byte length and
                // that many bytes.
                var length = U16(t, position);
                var name = t.AsSpan(position + 2, length).ToArray();
                // A name starting with FF FE is decoded as compressed Unicode, any other as
                // UTF-16LE.
                column.Name = name.Length >= 2 && name[0] == 0xFF && name[1] == 0xFE
                    ? MdbTextCodec.Decode(name, MdbTextEncodingKind.JetCompressedUnicode).Text
                    : Encoding.Unicode.GetString(name);
                position += 2 + length;
            }

            // Sorting by ColNum fixes the column order used for Fields and for the Values array.
            table.Columns.Sort((a, b) => a.ColNum.CompareTo(b.ColNum));
            return table;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            throw new InvalidDataException($"MDB 表定义页 {tdefPage} 已损坏：{_fullPath}", ex);
        }
    }

    /// <summary>
    /// Infers one text encoding per text column from up to 64 non-empty samples, once per table.
    /// </summary>
    private void EnsureTextEncodings(JetTable table)
    {
        // The lock makes concurrent first readers of one table infer encodings once; later callers
        // see EncodingsInferred and return.
        lock (table)
        {
            if (table.EncodingsInferred)
                return;
            var textColumns = table.Columns.Where(c => c.IsVariableText).ToList();
            if (textColumns.Count > 0)
            {
                var samples = textColumns.ToDictionary(c => c, _ => new List<byte[]>());
                ScanRows(table, bytes =>
                {
                    var row = new JetRow(bytes, table);
                    var more = false;
                    foreach (var column in textColumns)
                    {
                        var list = samples[column];
                        // A column that already has 64 samples is skipped, and only non-empty
                        // cells are sampled.
                        if (list.Count >= 64)
                            continue;
                        if (row.TryLocate(column, out var start, out var length) && length > 0)
                        {
                            var cell = row.Bytes.AsSpan(start, length);
                            // Type 12 samples are the resolved long-value bytes, so inference sees
                            // text, not the 12-byte header.
                            list.Add(column.JetType == 12 ? ReadLongValue(cell) : cell.ToArray());
                        }
                        more |= list.Count < 64;
                    }
                    // The scan stops once every text column has 64 samples; with fewer rows it
                    // runs to the end, and a column with no samples is inferred from an empty
                    // list.
                    return more;
                });
                foreach (var column in textColumns)
                    column.TextEncodingKind = MdbTextCodec.InferEncoding(samples[column]);
            }
            table.EncodingsInferred = true;
        }
    }

    // ------------------------- 数据页与行 -------------------------

    /// <summary>Live rows of a table in usage-map page order; overflow rows are followed.</summary>
    private void ScanRows(JetTable table, Func<byte[], bool> onRow)
    {
        foreach (var pageNumber in DataPages(table))
        {
            var page = ReadPage(pageNumber);
            // Pages that are not data pages (0x01) or whose bytes 4 to 7 name another TDEF page
            // are skipped, since usage-map bits alone are not trusted.
            if (page[0] != 0x01 || I32(page, 4) != table.TdefPage)
                continue;
            var rowCount = U16(page, RowCountOffset);
            for (var r = 0; r < rowCount; r++)
            {
                // Offset slots begin right after the two-byte row count, two bytes per row.
                var raw = U16(page, RowCountOffset + 2 + r * 2);
                if ((raw & DeletedRowFlag) != 0)
                    continue;
                var row = RowSlice(page, r);
                if ((raw & OverflowRowFlag) != 0)
                    row = ReadRowBytes(I32(row, 0));
                if (!onRow(row))
                    return;
            }
        }
    }

    /// <summary>Pages marked in a usage map: type 0 holds a start page and a bitmap, type 1 a list of bitmap pages.</summary>
    private IEnumerable<int> DataPages(JetTable table)
    {
        var map = table.UsageMap;
        // Type 0 map: bytes 1 to 4 give a start page, and each bit i of the bitmap from byte 5
        // marks page start + i. With start 100 and byte 5 equal to 0b00000101, pages 100 and 102
        // are yielded.
        if (map.Length >= 5 && map[0] == 0)
        {
            var first = I32(map, 1);
            for (var i = 0; i < (map.Length - 5) * 8; i++)
            {
                if ((map[5 + i / 8] & (1 << (i % 8))) != 0)
                    yield return first + i;
            }
        }
        else if (map.Length >= 1 && map[0] == 1)
        {
            // Each bitmap page keeps its bits after a 4-byte header, so one page covers (PageSize
            // - 4) * 8 pages; entry m covers pages from m * pagesPerMap.
            const int pagesPerMap = (PageSize - 4) * 8;
            for (var m = 0; m < (map.Length - 1) / 4; m++)
            {
                var mapPage = I32(map, 1 + m * 4);
                // A zero entry stands for a range with no pages in use and is skipped without
                // reading.
                if (mapPage == 0)
                    continue;
                var bits = ReadPage(mapPage);
                for (var i = 0; i < pagesPerMap; i++)
                {
                    if ((bits[4 + i / 8] & (1 << (i % 8))) != 0)
                        yield return m * pagesPerMap + i;
                }
            }
        }
        else
        {
            // The method is an iterator, so this error is raised when enumeration begins, inside
            // ScanRows; an empty map also lands here.
            throw new InvalidDataException($"MDB 表（TDEF 页 {table.TdefPage}）的页使用图无法识别：{_fullPath}");
        }
    }

    /// <summary>Bytes of the row a pointer names: row number in the low byte, page in the upper three.</summary>
    private byte[] ReadRowBytes(int rowPointer)
    {
        // The pointer is read unsigned, so a page number with its top bit set does not turn
        // negative. For example 0x00001203 names row 3 on page 0x12 (18).
        var page = ReadPage((int)((uint)rowPointer >> 8));
        var row = rowPointer & 0xFF;
        // The row number is checked against the page's row count before its offset slot is read.
        if (row >= U16(page, RowCountOffset))
            throw new InvalidDataException($"MDB 行指针无效（页 {(uint)rowPointer >> 8}，行 {row}）：{_fullPath}");
        return RowSlice(page, row);
    }

    /// <summary>Rows fill a page from the end: row r runs from its offset to the start of row r - 1.</summary>
    private byte[] RowSlice(byte[] page, int row)
    {
        var start = U16(page, RowCountOffset + 2 + row * 2) & RowOffsetMask;
        // Rows are packed from the end of the page, so row 0 ends at PageSize and row r ends where
        // row r - 1 starts. Masking removes the deleted and overflow flags from both offsets.
        var end = row == 0 ? PageSize : U16(page, RowCountOffset + row * 2) & RowOffsetMask;
        // A start inside the page header or an end before the start shows a corrupt slot and is
        // rejected.
        if (start < RowCountOffset || end > page.Length || end < start)
            throw new InvalidDataException($"MDB 数据页行偏移无效：{_fullPath}");
        return page.AsSpan(start, end - start).ToArray();
    }

    private byte[] ReadPage(int pageNumber)
    {
        var page = new byte[PageSize];
        // The page number is widened to long before multiplying so large page numbers do not
        // overflow int.
        _source.CopyTo((long)pageNumber * PageSize, page, 0, PageSize);
        return page;
    }

    /// <summary>
    /// A memo/OLE cell is a 12-byte header (length with flags 0x80 inline or 0x40 one LVAL row, a
    /// row pointer) followed by inline data; multi-page values chain LVAL rows whose first four bytes
    /// point to the next row.
    /// </summary>
    private byte[] ReadLongValue(ReadOnlySpan<byte> cell)
    {
        if (cell.Length == 0)
            return Array.Empty<byte>();
        // A non-empty cell shorter than the 12-byte header is corrupt.
        if (cell.Length < 12)
            throw new InvalidDataException($"MDB 长值字段头已损坏：{_fullPath}");
        var header = BinaryPrimitives.ReadUInt32LittleEndian(cell);
        // The low 30 bits are the length; the top two bits are the flags tested below. For example
        // 0x80000005 is five inline bytes at offsets 12 to 16 of the cell.
        var length = (int)(header & 0x3FFFFFFF);
        if ((header & 0x80000000) != 0)
        {
            if (12 + length > cell.Length)
                throw new InvalidDataException($"MDB 内联长值长度无效：{_fullPath}");
            return cell.Slice(12, length).ToArray();
        }

        var pointer = BinaryPrimitives.ReadInt32LittleEndian(cell[4..]);
        if ((header & 0x40000000) != 0)
        {
            // One LVAL row holds the whole value; only its first length bytes are returned, and a
            // shorter row is an error.
            var single = ReadRowBytes(pointer);
            if (single.Length < length)
                throw new InvalidDataException($"MDB 长值页数据不足：{_fullPath}");
            return single.AsSpan(0, length).ToArray();
        }

        var result = new byte[length];
        var filled = 0;
        while (filled < length)
        {
            // A zero pointer before length bytes have been gathered means the chain ended early.
            if (pointer == 0)
                throw new InvalidDataException($"MDB 长值页链提前结束：{_fullPath}");
            var part = ReadRowBytes(pointer);
            // Each chain row gives up to its length minus 4 bytes. For length 6 with an 8-byte
            // first row, 4 bytes come from it and 2 from the next.
            var take = Math.Min(part.Length - 4, length - filled);
            // A chain row with no data would loop without progress, so it is treated as corrupt.
            if (take <= 0)
                throw new InvalidDataException($"MDB 长值页链已损坏：{_fullPath}");
            part.AsSpan(4, take).CopyTo(result.AsSpan(filled));
            filled += take;
            pointer = I32(part, 0);
        }
        return result;
    }

    // ------------------------- 值 -------------------------

    /// <summary>
    /// The cell as the native reader would print it: booleans 1/0, invariant numbers, dates
    /// yyyy/MM/dd HH:mm:ss[.fff], GUIDs in braces, text decoded per column; null for NULL.
    /// </summary>
    private string? FormatCell(JetTable table, MdbColumn column, JetRow row)
    {
        if (column.JetType == 1)
            return row.IsPresent(column) ? "1" : "0";
        if (!row.TryLocate(column, out var start, out var length))
            return null;
        var v = row.Bytes.AsSpan(start, length);
        var inv = CultureInfo.InvariantCulture;
        return column.JetType switch
        {
            2 => v[0].ToString(inv),
            3 => BinaryPrimitives.ReadInt16LittleEndian(v).ToString(inv),
            4 => BinaryPrimitives.ReadInt32LittleEndian(v).ToString(inv),
            5 => (new decimal(BinaryPrimitives.ReadInt64LittleEndian(v)) / 10000m).ToString(inv),
            6 => BinaryPrimitives.ReadSingleLittleEndian(v).ToString(inv),
            7 => BinaryPrimitives.ReadDoubleLittleEndian(v).ToString("R", inv),
            8 => FormatDate(BinaryPrimitives.ReadDoubleLittleEndian(v)),
            9 or 10 => MdbTextCodec.Decode(v.ToArray(), column.TextEncodingKind).Text,
            11 => Convert.ToHexString(ReadLongValue(v)),
            12 => MdbTextCodec.Decode(ReadLongValue(v), column.TextEncodingKind).Text,
            15 => "{" + new Guid(v[..16]).ToString().ToUpperInvariant() + "}",
            16 => FormatNumeric(v, table.NumericScales.GetValueOrDefault(column)),
            _ => throw new InvalidDataException($"MDB 字段 [{column.Name}] 的 Jet 类型 {column.JetType} 不受支持。"),
        };
    }

    private static string FormatDate(double oaDate)
    {
        var value = DateTime.FromOADate(oaDate);
        // Milliseconds are shown only when non-zero: FromOADate(0.5) gives 1899/12/30 12:00:00
        // with no fraction.
        return value.ToString(value.Millisecond != 0 ? "yyyy/MM/dd HH:mm:ss.fff" : "yyyy/MM/dd HH:mm:ss",
            CultureInfo.InvariantCulture);
    }

    /// <summary>Jet NUMERIC: a sign byte, then four little-endian words, most significant first.</summary>
    private static string FormatNumeric(ReadOnlySpan<byte> v, int scale)
    {
        var value = BigInteger.Zero;
        for (var w = 0; w < 4; w++)
            value = (value << 32) | BinaryPrimitives.ReadUInt32LittleEndian(v[(1 + w * 4)..]);
        var digits = value.ToString(CultureInfo.InvariantCulture);
        if (scale > 0)
        {
            // Padding to scale + 1 digits keeps a zero before the point: value 5 with scale 3
            // becomes 0005 and then 0.005; value 12345 with scale 2 becomes 123.45.
            digits = digits.PadLeft(scale + 1, '0');
            digits = digits[..^scale] + "." + digits[^scale..];
        }
        // The sign comes only from the top bit of the first byte; the magnitude stays unsigned.
        return (v[0] & 0x80) != 0 ? "-" + digits : digits;
    }

    // ------------------------- 工具 -------------------------

    private bool HasChangedOnDisk()
    {
        try
        {
            // A change is signalled by MdbSourceChangedException; any other exception passes to
            // the caller.
            _source.EnsureMetadataUnchanged();
            return false;
        }
        catch (MdbSourceChangedException)
        {
            return true;
        }
    }

    private static void InvalidateCachedLocked(MdbDatabase db)
    {
        // The entry is removed only if it is still this instance, so a newer instance cached for
        // the same path is left alone.
        if (s_cache.TryGetValue(db._fullPath, out var current) && ReferenceEquals(current, db))
            s_cache.Remove(db._fullPath);
        db._cached = false;
        // With leases still held, the source stays open until the last ReleaseReference, which
        // sees _cached false and disposes it.
        if (db._references == 0)
            db._source.Dispose();
    }

    private static bool TryParseLong(string? text, out long value)
        => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    private static bool TryParseDouble(string? text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static int U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset));

    private static int I32(byte[] bytes, int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));

    private sealed class JetTable
    {
        public int TdefPage;
        /// <summary>
        /// Taken from the TDEF as an unsigned 32-bit value, so it is never negative.
        /// </summary>
        public long RowCount;
        /// <summary>
        /// Zero makes every JetRow skip the variable offset table.
        /// </summary>
        public int VarColumnCount;
        public byte[] UsageMap = Array.Empty<byte>();
        public readonly List<MdbColumn> Columns = new();
        /// <summary>
        /// Holds scales only for type 16 columns; others fall back to scale 0 in FormatCell.
        /// </summary>
        public readonly Dictionary<MdbColumn, int> NumericScales = new();
        /// <summary>
        /// Set after inference, or at once for tables without text columns, and read under the
        /// table's lock.
        /// </summary>
        public bool EncodingsInferred;

        public MdbColumn? Find(string name)
            => Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// One Jet 4 row: column count (2 bytes), fixed data, variable data, the variable offset table
    /// stored backwards ending in the variable count (2 bytes), and the null mask at the very end.
    /// </summary>
    private sealed class JetRow
    {
        private readonly int _columnCount;
        private readonly int _maskStart;
        private readonly int _varCount;

        public JetRow(byte[] bytes, JetTable table)
        {
            Bytes = bytes;
            if (bytes.Length < 2)
                throw new InvalidDataException("MDB 行数据已损坏（长度不足）。");
            _columnCount = U16(bytes, 0);
            // The null mask has one bit per column in the row's own count, rounded up to whole
            // bytes: 10 columns take 2 bytes at the end of the row.
            _maskStart = bytes.Length - (_columnCount + 7) / 8;
            // The variable count sits just before the mask; it is read only when the table has
            // variable columns and the row is long enough to hold it.
            _varCount = table.VarColumnCount > 0 && _maskStart >= 4 ? U16(bytes, _maskStart - 2) : 0;
        }

        public byte[] Bytes { get; }

        /// <summary>Null-mask bit: set means not null (for booleans, true). Columns added after the row was written read as unset.</summary>
        public bool IsPresent(MdbColumn column)
            => column.ColNum < _columnCount
               && (Bytes[_maskStart + column.ColNum / 8] & (1 << (column.ColNum % 8))) != 0;

        /// <summary>False for NULL; otherwise the cell's place within Bytes.</summary>
        public bool TryLocate(MdbColumn column, out int start, out int length)
        {
            start = length = 0;
            if (!IsPresent(column))
                return false;
            if (column.IsFixed)
            {
                // Fixed data starts after the two-byte column count, so FixedOffset is relative to
                // byte 2.
                start = 2 + column.FixedOffset;
                length = column.JetType switch
                {
                    2 => 1, 3 => 2, 4 or 6 => 4, 5 or 7 or 8 => 8, 15 => 16, 16 => 17, _ => column.Size,
                };
            }
            else
            {
                // A variable index outside the row's variable count is treated as NULL rather than
                // read.
                if (column.VarIndex < 0 || column.VarIndex >= _varCount)
                    return false;
                start = VarOffset(column.VarIndex);
                // The length is the next offset minus this one, so the table holds one more offset
                // than there are variable columns.
                length = VarOffset(column.VarIndex + 1) - start;
            }

            // A cell must lie between the column count and the null mask; anything else throws
            // instead of reading foreign bytes.
            if (start < 2 || length < 0 || start + length > _maskStart)
                throw new InvalidDataException($"MDB 行数据已损坏（字段 [{column.Name}]）。");
            return true;
        }

        /// <summary>
        /// Offsets are stored backwards from just below the variable count: entry 0 is at
        /// _maskStart - 4 and entry i two bytes lower per step.
        /// </summary>
        private int VarOffset(int index) => U16(Bytes, _maskStart - 4 - index * 2);
    }
}
