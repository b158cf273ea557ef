/*
 * Presents a file geodatabase as a nested catalog by wrapping an inner session. Most calls go
 * straight to _inner. Catalog, layer-property and binary-digest requests reopen the geodatabase at
 * _path with FileGDB.Core and read the GDB_Items table. GetLayerCatalog merges the inner layer
 * list and metadata with GDB_Items rows, adds a container entry for each path segment and appends
 * raster entries. If that merge throws, or yields nothing while layers exist, it returns the inner
 * flat catalog with a degraded warning and renaming turned off. Each method opens and disposes its
 * own geodatabase handle, so only _path and _inner persist between calls.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using GDBPreviewer.Abstractions;

namespace GDBPreviewer.Modules.FileGdb;

/// <summary>
/// Only catalog building, layer properties, the binary digest, renaming and semantics have logic of
/// their own here; every other member forwards to _inner unchanged.
/// </summary>
internal sealed class FileGdbDataSourceSession : IDataSourceSession, ILayerCatalogMaintenance, IGeodatabaseSemanticSession, IGeodatabaseBinaryContentSession
{
    /// <summary>
    /// Used both to reopen the geodatabase and as the prefix of every synthesized stable id, so ids
    /// from sessions on different paths cannot coincide.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Supplies layers, metadata and the flat catalog; the catalog's layer indexes always come from
    /// this session's GetLayers.
    /// </summary>
    private readonly IDataSourceSession _inner;

    public FileGdbDataSourceSession(string path, IDataSourceSession inner)
    {
        _path = path;
        _inner = inner;
    }

    public DataSourceDescriptor Descriptor => _inner.Descriptor;
    public bool CanEditAttributes => _inner.CanEditAttributes;

    public IReadOnlyList<LayerDescriptor> GetLayers() => _inner.GetLayers();

    /// <summary>
    /// Returns an uppercase hex SHA-256 over one field of every row, in the order ReadRows yields
    /// them, so the same bytes stored in a different row order give a different digest.
    /// </summary>
    public string ComputeBinaryFieldDigest(
        string nativeTableName,
        string fieldName,
        CancellationToken cancellationToken = default)
    {
        using var gdb = FileGDB.Core.FileGDB.Open(_path);
        using var table = gdb.OpenTable(nativeTableName);
        // Field names match case-insensitively and the first match wins; a missing field throws
        // before any rows are read.
        var fieldIndex = -1;
        for (var i = 0; i < table.Fields.Count; i++)
        {
            if (table.Fields[i].Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
            {
                fieldIndex = i;
                break;
            }
        }
        if (fieldIndex < 0)
        {
            throw new InvalidDataException("二进制字段不存在：" + nativeTableName + "." + fieldName);
        }

        // Each value is framed by a 4-byte little-endian length so row boundaries stay in the
        // hashed stream: rows [01 02],[03] hash as 02000000 0102 01000000 03, which differs from
        // [01],[02 03].
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var lengthBytes = new byte[sizeof(int)];
        var rows = table.ReadRows(string.Empty);
        while (rows.Step())
        {
            // Cancellation is checked once per row after Step; the using declarations still
            // dispose the hash and table when it throws.
            cancellationToken.ThrowIfCancellationRequested();
            var value = rows.GetValue(fieldIndex);
            if (value is null)
            {
                // Null is written as length -1 with no payload, so a null row hashes differently
                // from an empty array, which writes length 0.
                BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, -1);
                hash.AppendData(lengthBytes);
                continue;
            }

            // Any non-null value that is not a byte array aborts the whole digest instead of being
            // skipped.
            if (value is not byte[] bytes)
            {
                throw new InvalidDataException("字段未返回二进制内容：" + nativeTableName + "." + fieldName);
            }

            BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, bytes.Length);
            hash.AppendData(lengthBytes);
            hash.AppendData(bytes);
        }

        // SHA-256 yields 32 bytes, so the result is always 64 hex characters.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Builds the catalog in three passes: containers for feature datasets, then one entry per
    /// inner layer, then rasters not already present. It then copies any GDB_Items row warnings
    /// onto every entry.
    /// </summary>
    public IReadOnlyList<LayerCatalogDescriptor> GetLayerCatalog()
    {
        try
        {
            var layers = _inner.GetLayers();
            // Only catalog entries with a LayerIndex are kept; ToDictionary throws on a repeated
            // index, which lands in the catch and gives the flat fallback.
            var metadataByIndex = _inner.GetLayerCatalog()
                .Where(x => x.LayerIndex is not null)
                .ToDictionary(x => x.LayerIndex!.Value);
            using var gdb = FileGDB.Core.FileGDB.Open(_path);
            var itemsResult = ReadItems(gdb);
            var items = itemsResult.Items;
            var output = new List<LayerCatalogDescriptor>();
            var stableIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Feature datasets are walked first in GDB_Items row order, so their container entries
            // come before the layers placed inside them.
            foreach (var item in items.Where(IsFeatureDataset).OrderBy(x => x.Order))
            {
                AddContainers(output, stableIds, item.Path);
            }

            foreach (var layer in layers)
            {
                // When no single item matches, the layer's own name is used as its path, which
                // puts it at top level unless the name holds a slash.
                var item = FindLayerItem(items, layer.Name);
                var path = NormalizePath(item?.Path);
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = NormalizePath(layer.Name);
                }
                // Returns the id of the deepest container, creating any missing ones, or null for
                // a top-level layer.
                var parent = AddContainers(output, stableIds, ParentPath(path));
                metadataByIndex.TryGetValue(layer.Index, out var catalogMetadata);
                var metadata = _inner.GetLayerMetadata(layer.Index);
                // The inner catalog id is preferred over the metadata id; if it is already taken,
                // the layer falls back to "<_path>|layer:<index>", so two layers both reporting
                // "roads" keep distinct ids.
                var stableId = catalogMetadata?.StableId ?? metadata.StableId;
                if (!stableIds.Add(stableId))
                {
                    stableId = _path + "|layer:" + layer.Index;
                }
                output.Add(new LayerCatalogDescriptor(
                    stableId,
                    parent,
                    layer.Index,
                    layer.Name,
                    ExtractAlias(item?.Definition ?? string.Empty, layer.Name),
                    metadata.GeometryKind,
                    false,
                    layer.FeatureCount,
                    metadata.Capability,
                    metadata.Issues,
                    path,
                    DescribeItemKind(metadata.GeometryKind),
                    item?.Oid.ToString(CultureInfo.InvariantCulture) ?? string.Empty));
            }

            // Rasters whose normalized path already belongs to a layer or container are skipped;
            // the comparison ignores case.
            foreach (var raster in items.Where(IsRaster).OrderBy(x => x.Order))
            {
                var catalogPath = NormalizePath(raster.Path);
                if (output.Any(x => string.Equals(x.CatalogPath, catalogPath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var parent = AddContainers(output, stableIds, ParentPath(catalogPath));
                // Raster ids are keyed by GDB_Items OID, and an id already present means the
                // raster is silently left out.
                var stableId = _path + "|catalog:" + raster.Oid;
                if (stableIds.Add(stableId))
                {
                    output.Add(new LayerCatalogDescriptor(
                        stableId,
                        parent,
                        null,
                        string.IsNullOrWhiteSpace(raster.Name) ? Leaf(catalogPath) : raster.Name,
                        string.IsNullOrWhiteSpace(raster.Name) ? Leaf(catalogPath) : raster.Name,
                        PreviewerGeometryKind.Raster,
                        false,
                        null,
                        null,
                        Array.Empty<DataSourceIssueDescriptor>(),
                        catalogPath,
                        "raster",
                        raster.Oid.ToString(CultureInfo.InvariantCulture)));
                }
            }

            // Row-read warnings are per table, not per row, so the same issues are appended to
            // every entry, containers included.
            if (itemsResult.Issues.Count > 0)
            {
                for (var i = 0; i < output.Count; i++)
                {
                    output[i] = output[i] with
                    {
                        Issues = output[i].Issues.Concat(itemsResult.Issues).ToArray()
                    };
                }
            }

            // GDB_Items 是文件地理数据库目录表的正式来源，避免依赖第三方库的顶层枚举语义。
            return output.Count > 0 || layers.Count == 0
                ? output
                : AddCatalogFallbackIssue(
                    _inner.GetLayerCatalog(),
                    new InvalidDataException("GDB_Items 未生成可用目录项。"));
        }
        catch (Exception ex)
        {
            // Any failure, including a GDB_Items table without a Path field or an unopenable file,
            // returns the inner catalog with one warning instead of throwing.
            return AddCatalogFallbackIssue(_inner.GetLayerCatalog(), ex);
        }
    }

    /// <summary>
    /// Each entry is copied with the warning appended and CanRename set to false; the input list is
    /// left unchanged because `with` makes new records.
    /// </summary>
    private static IReadOnlyList<LayerCatalogDescriptor> AddCatalogFallbackIssue(
        IReadOnlyList<LayerCatalogDescriptor> catalog,
        Exception error)
    {
        var issue = new DataSourceIssueDescriptor(
            DataSourceIssueSeverity.Warning,
            "filegdb.catalog.degraded",
            DataSourceIssueScope.Archive,
            "FileGDB 目录元数据读取失败，已降级为平面图层目录：" + error.Message);
        return catalog.Select(item => item with
        {
            Issues = item.Issues.Append(issue).ToArray(),
            CanRename = false
        }).ToArray();
    }

    /// <summary>
    /// For "A/B/C", ensures containers "A", "A/B" and "A/B/C" exist, each parented to the previous
    /// one, and returns the id of "A/B/C". A blank path returns null.
    /// </summary>
    private string? AddContainers(List<LayerCatalogDescriptor> output, HashSet<string> stableIds, string path)
    {
        var normalized = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }
        // Empty segments are dropped, so "A//B" yields the same containers as "A/B".
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var current = string.Empty;
        string? lastParent = null;
        foreach (var part in parts)
        {
            current = string.IsNullOrEmpty(current) ? part : current + "/" + part;
            var stableId = _path + "|container:" + current;
            // An existing container is not added again, but lastParent still advances, so later
            // calls reuse the chain already built.
            if (stableIds.Add(stableId))
            {
                output.Add(new LayerCatalogDescriptor(
                    stableId,
                    lastParent,
                    null,
                    part,
                    part,
                    PreviewerGeometryKind.Table,
                    true,
                    null,
                    null,
                    Array.Empty<DataSourceIssueDescriptor>(),
                    current,
                    "feature-dataset",
                    string.Empty));
            }
            lastParent = stableId;
        }
        return lastParent;
    }

    /// <summary>
    /// Reads every GDB_Items row that has a non-blank Path into ItemInfo and collects one warning
    /// summarising unreadable rows.
    /// </summary>
    private static ItemReadResult ReadItems(FileGDB.Core.FileGDB gdb)
    {
        using var table = gdb.OpenTable("GDB_Items");
        // Field names are matched case-insensitively; if two fields share a name, the later index
        // overwrites the earlier one.
        var fields = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < table.Fields.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(table.Fields[i].Name))
            {
                fields[table.Fields[i].Name] = i;
            }
        }

        // Path is mandatory and throws when absent; the other columns return -1 when absent and
        // then read as empty strings.
        var pathIndex = Required(fields, "Path");
        var nameIndex = Optional(fields, "Name");
        // PhysicalName is used when present; DatasetName is read only when PhysicalName is absent.
        var nativeNameIndex = Optional(fields, "PhysicalName", "DatasetName");
        var typeIndex = Optional(fields, "Type");
        var definitionIndex = Optional(fields, "Definition");
        var items = new List<ItemInfo>();
        var issues = new List<DataSourceIssueDescriptor>();
        // Counts only rows actually added, giving each item a stable position that later sorts and
        // tie-breaks rely on.
        var order = 0;
        var failedRows = 0;
        string? firstError = null;
        var rows = table.ReadRows(string.Empty);
        // GDB_Items 可能遇到底层库的异常记录单元；按行隔离异常，保留仍可展示的数据集目录。
        while (true)
        {
            bool hasRow;
            try
            {
                // An exception from Step ends the loop and counts as one failed row; items read
                // before it are kept.
                hasRow = rows.Step();
            }
            catch (Exception ex)
            {
                failedRows++;
                firstError ??= ex.Message;
                break;
            }
            if (!hasRow)
            {
                break;
            }
            try
            {
                // An exception while reading values skips only this row, and the loop continues
                // with the next Step.
                var path = rows.GetValue(pathIndex)?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(path))
                {
                    // Rows with a blank Path are dropped without counting as failures.
                    continue;
                }
                items.Add(new ItemInfo(
                    rows.OID,
                    path,
                    Read(rows, nameIndex),
                    Read(rows, nativeNameIndex),
                    Read(rows, typeIndex),
                    Read(rows, definitionIndex),
                    order++));
            }
            catch (Exception ex)
            {
                failedRows++;
                firstError ??= ex.Message;
            }
        }

        // A single warning carries the total and only the first error message; N0 gives group
        // separators in the current culture, e.g. 1234 becomes "1,234" under en-US.
        if (failedRows > 0)
        {
            issues.Add(new DataSourceIssueDescriptor(
                DataSourceIssueSeverity.Warning,
                "filegdb.catalog.row-read-failed",
                DataSourceIssueScope.Archive,
                $"GDB_Items 有 {failedRows:N0} 条目录记录读取失败；首个错误：{firstError}"));
        }

        return new ItemReadResult(items, issues);
    }

    /// <summary>
    /// Tries four matchers in order: physical name, full path, display name, then the last path
    /// segment. Only table-backed items take part. The first matcher with exactly one hit wins, and
    /// any matcher with several hits returns null at once without trying the weaker ones. For
    /// example, items "Transport/Roads" and "Archive/Roads" both match "roads" by last segment, so
    /// the result is null.
    /// </summary>
    private static ItemInfo? FindLayerItem(IEnumerable<ItemInfo> items, string layerName)
    {
        var key = NormalizePath(layerName);
        var candidates = items.Where(IsTableBacked).ToArray();
        foreach (var matcher in new Func<ItemInfo, bool>[]
        {
            x => string.Equals(NormalizePath(x.PhysicalName), key, StringComparison.OrdinalIgnoreCase),
            x => string.Equals(NormalizePath(x.Path), key, StringComparison.OrdinalIgnoreCase),
            x => string.Equals(NormalizePath(x.Name), key, StringComparison.OrdinalIgnoreCase),
            x => string.Equals(Leaf(x.Path), Leaf(key), StringComparison.OrdinalIgnoreCase)
        })
        {
            var matches = candidates.Where(matcher).OrderBy(x => x.Order).ToArray();
            if (matches.Length == 1)
            {
                return matches[0];
            }
            if (matches.Length > 1)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Classification looks for substrings anywhere in Type plus Definition, so text inside the
    /// definition XML also counts.
    /// </summary>
    private static bool IsFeatureDataset(ItemInfo x) => Text(x).Contains("FeatureDataset", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Items whose text mentions RasterBand are excluded even when RasterDataset also appears.
    /// </summary>
    private static bool IsRaster(ItemInfo x)
    {
        var text = Text(x);
        return !text.Contains("RasterBand", StringComparison.OrdinalIgnoreCase)
            && text.Contains("RasterDataset", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Feature datasets are excluded first, even if their definition mentions FeatureClass.
    /// </summary>
    private static bool IsTableBacked(ItemInfo x)
    {
        var text = Text(x);
        return !IsFeatureDataset(x)
            && (text.Contains("FeatureClass", StringComparison.OrdinalIgnoreCase)
                || text.Contains("DETable", StringComparison.OrdinalIgnoreCase)
                || text.Contains("ObjectClass", StringComparison.OrdinalIgnoreCase));
    }

    private static string Text(ItemInfo x) => x.Type + " " + x.Definition;

    /// <summary>
    /// Point and MultiPoint both map to "point"; any kind not listed, including Table, maps to
    /// "table".
    /// </summary>
    private static string DescribeItemKind(PreviewerGeometryKind kind) => kind switch
    {
        PreviewerGeometryKind.MultiPoint => "point",
        PreviewerGeometryKind.Point => "point",
        PreviewerGeometryKind.Polyline => "line",
        PreviewerGeometryKind.Polygon => "polygon",
        PreviewerGeometryKind.Annotation => "annotation",
        PreviewerGeometryKind.Raster => "raster",
        _ => "table"
    };

    private sealed record ItemReadResult(
        List<ItemInfo> Items,
        IReadOnlyList<DataSourceIssueDescriptor> Issues);

    private sealed record ItemInfo(
        long Oid,
        string Path,
        string Name,
        string PhysicalName,
        string Type,
        string Definition,
        int Order);

    /// <summary>
    /// Trims whitespace, turns backslashes into slashes and strips outer slashes: " \A\B\ " becomes
    /// "A/B", and null becomes "".
    /// </summary>
    private static string NormalizePath(string? value) => (value ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
    /// <summary>
    /// "A/B/C" gives "A/B", and "C" gives "" (top level).
    /// </summary>
    private static string ParentPath(string value)
    {
        var path = NormalizePath(value);
        var index = path.LastIndexOf('/');
        return index <= 0 ? string.Empty : path[..index];
    }
    /// <summary>
    /// "A/B/C" gives "C"; a path without a slash is returned whole.
    /// </summary>
    private static string Leaf(string value)
    {
        var path = NormalizePath(value);
        var index = path.LastIndexOf('/');
        return index < 0 ? path : path[(index + 1)..];
    }

    private static int Required(IReadOnlyDictionary<string, int> fields, string name)
        => fields.TryGetValue(name, out var index) ? index : throw new InvalidOperationException("GDB_Items 缺少字段：" + name);
    /// <summary>
    /// Returns the index of the first listed name present, so the order of names sets the priority.
    /// </summary>
    private static int Optional(IReadOnlyDictionary<string, int> fields, params string[] names)
    {
        foreach (var name in names)
        {
            if (fields.TryGetValue(name, out var index))
            {
                return index;
            }
        }
        return -1;
    }
    /// <summary>
    /// An index of -1 or a null value gives an empty string; other values are trimmed.
    /// </summary>
    private static string Read(FileGDB.Core.IRowValues row, int index) => index < 0 ? string.Empty : row.GetValue(index)?.ToString()?.Trim() ?? string.Empty;
    /// <summary>
    /// Returns the first field named OBJECTID or FID, ignoring case, or an empty string when
    /// neither exists.
    /// </summary>
    private static string FindObjectIdField(IEnumerable<FieldDescriptor> fields) => fields.FirstOrDefault(x => x.Name.Equals("OBJECTID", StringComparison.OrdinalIgnoreCase) || x.Name.Equals("FID", StringComparison.OrdinalIgnoreCase))?.Name ?? string.Empty;
    /// <summary>
    /// For each name in turn, takes the first element at any depth with that local name; if its
    /// text is blank, the next name is tried. Unparseable XML gives an empty string.
    /// </summary>
    private static string XmlValue(string xml, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return string.Empty;
        }

        try
        {
            var document = XDocument.Parse(xml);
            foreach (var name in names)
            {
                var value = document.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?
                    .Value?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
            // 原始 XML 可作为详情摘要展示，但不得冒充结构化数据。
        }

        return string.Empty;
    }

    /// <summary>
    /// Looks only at direct children of the root and takes the first AliasName, Alias or ModelName
    /// in document order. It returns the fallback when the definition is blank, the alias is blank
    /// or the XML does not parse.
    /// </summary>
    private static string ExtractAlias(string definition, string fallback)
    {
        if (string.IsNullOrWhiteSpace(definition))
        {
            return fallback;
        }
        try
        {
            var root = XDocument.Parse(definition).Root;
            var alias = root?.Elements().FirstOrDefault(element => element.Name.LocalName.Equals("AliasName", StringComparison.OrdinalIgnoreCase) || element.Name.LocalName.Equals("Alias", StringComparison.OrdinalIgnoreCase) || element.Name.LocalName.Equals("ModelName", StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
            return string.IsNullOrWhiteSpace(alias) ? fallback : alias;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Sets the text of the first direct child named AliasName, Alias or ModelName, or inserts
    /// AliasName as the root's first child in the root's default namespace. Blank, rootless or
    /// unparseable input is returned unchanged.
    /// </summary>
    private static string UpdateAlias(string definition, string alias)
    {
        if (string.IsNullOrWhiteSpace(definition))
        {
            return definition;
        }
        try
        {
            var document = XDocument.Parse(definition, LoadOptions.PreserveWhitespace);
            var root = document.Root;
            if (root is null)
            {
                return definition;
            }

            var element = root.Elements().FirstOrDefault(x => x.Name.LocalName is "AliasName" or "Alias" or "ModelName");
            if (element is null)
            {
                root.AddFirst(new XElement(root.GetDefaultNamespace() + "AliasName", alias));
            }
            else
            {
                element.Value = alias;
            }
            return document.ToString(SaveOptions.DisableFormatting);
        }
        catch
        {
            return definition;
        }
    }

    /// <summary>
    /// Metadata, reads, edits and exports pass to _inner unchanged; no GDB_Items data is added to
    /// them.
    /// </summary>
    public LayerMetadataDescriptor GetLayerMetadata(int layerIndex) => _inner.GetLayerMetadata(layerIndex);
    public LayerCapabilityDescriptor GetLayerCapabilities(int layerIndex) => _inner.GetLayerCapabilities(layerIndex);
    public LayerExtent GetLayerExtent(int layerIndex) => _inner.GetLayerExtent(layerIndex);
    public IReadOnlyList<FeatureRecord> ReadFeatures(int layerIndex, int fieldCount, bool geometryOnly, int maxFeatures) => _inner.ReadFeatures(layerIndex, fieldCount, geometryOnly, maxFeatures);
    public long ReadFeaturesStreaming(int layerIndex, int fieldCount, bool geometryOnly, Func<FeatureRecord, bool> onRow) => _inner.ReadFeaturesStreaming(layerIndex, fieldCount, geometryOnly, onRow);
    public IReadOnlyList<FeatureRecord> ReadFeaturesByFids(int layerIndex, IReadOnlyCollection<long> fids) => _inner.ReadFeaturesByFids(layerIndex, fids);
    public IReadOnlyList<FeatureRecord> ReadFeaturesByFids(int layerIndex, IReadOnlyCollection<long> fids, CancellationToken cancellationToken) => _inner.ReadFeaturesByFids(layerIndex, fids, cancellationToken);
    public IReadOnlyList<FeatureRecord> ReadFeatureGeometriesByFids(int layerIndex, IReadOnlyCollection<long> fids) => _inner.ReadFeatureGeometriesByFids(layerIndex, fids);
    public IReadOnlyList<FeatureRecord> ReadFeatureGeometriesByFids(int layerIndex, IReadOnlyCollection<long> fids, CancellationToken cancellationToken) => _inner.ReadFeatureGeometriesByFids(layerIndex, fids, cancellationToken);
    public IReadOnlyList<FeatureRecord> ReadSampledFeatures(int layerIndex, long featureCount, int maxFeatures) => _inner.ReadSampledFeatures(layerIndex, featureCount, maxFeatures);
    public IReadOnlyList<FeatureRecord> ReadFeaturesInBounds(int layerIndex, double minX, double minY, double maxX, double maxY, int fieldCount, bool geometryOnly, int maxFeatures) => _inner.ReadFeaturesInBounds(layerIndex, minX, minY, maxX, maxY, fieldCount, geometryOnly, maxFeatures);
    public IReadOnlyList<FeatureRecord> ReadFeaturesInBounds(int layerIndex, double minX, double minY, double maxX, double maxY, IReadOnlyList<int> fieldIndexes, int maxFeatures) => _inner.ReadFeaturesInBounds(layerIndex, minX, minY, maxX, maxY, fieldIndexes, maxFeatures);
    public PreviewFrameResult ReadPreviewFrame(PreviewFrameRequest request) => _inner.ReadPreviewFrame(request);
    public AttributePageResult ReadAttributePage(AttributePageRequest request, CancellationToken cancellationToken = default) => _inner.ReadAttributePage(request, cancellationToken);
    public AttributeEditCapabilityDescriptor GetAttributeEditCapability(int layerIndex) => _inner.GetAttributeEditCapability(layerIndex);
    public AttributeChangeSetCommitResultDescriptor ApplyAttributeChangeSet(AttributeChangeSetDescriptor changeSet, CancellationToken cancellationToken = default) => _inner.ApplyAttributeChangeSet(changeSet, cancellationToken);
    public ExportPlanDescriptor CreateExportPlan(ExportRequestDescriptor request) => _inner.CreateExportPlan(request);
    public ExportResultDescriptor ExecuteExportPlan(ExportPlanDescriptor plan) => _inner.ExecuteExportPlan(plan);

    public void WriteFields(int layerIndex, string layerName, long fid, IReadOnlyList<FieldEditDescriptor> edits)
        => _inner.WriteFields(layerIndex, layerName, fid, edits);

    /// <summary>
    /// Unlike GetLayerCatalog, this throws when the layer cannot be matched to exactly one
    /// GDB_Items row or the table lacks a Path field.
    /// </summary>
    public LayerPropertySnapshotDescriptor GetLayerProperties(int layerIndex, string layerName)
    {
        var metadata = _inner.GetLayerMetadata(layerIndex);
        using var gdb = FileGDB.Core.FileGDB.Open(_path);
        var items = ReadItems(gdb).Items;
        var item = FindLayerItem(items, layerName)
            ?? throw new InvalidOperationException("未能在 GDB_Items 中定位对象：" + layerName);
        var definition = item.Definition ?? string.Empty;
        // Flags read from the definition are empty strings when no matching element exists;
        // HasSpatialIndex falls back to the GridSize0 text.
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PhysicalName"] = item.PhysicalName,
            ["Type"] = item.Type,
            ["Definition"] = definition,
            ["HasZ"] = XmlValue(definition, "HasZ", "ZAware"),
            ["HasM"] = XmlValue(definition, "HasM", "MAware"),
            ["HasAttachments"] = XmlValue(definition, "HasAttachments", "Attachments"),
            ["HasSpatialIndex"] = XmlValue(definition, "HasSpatialIndex", "GridSize0"),
            ["ObjectIdField"] = FindObjectIdField(metadata.Fields)
        };
        return new LayerPropertySnapshotDescriptor(
            metadata.StableId,
            layerIndex,
            layerName,
            ExtractAlias(definition, layerName),
            NormalizePath(item.Path),
            DescribeItemKind(metadata.GeometryKind),
            metadata.SpatialReferenceName,
            metadata.FeatureCount,
            metadata.Fields,
            properties);
    }

    /// <summary>
    /// Nothing is written; both name fields echo SourceLayerName, so callers see the name unchanged
    /// alongside the failure flag.
    /// </summary>
    public RenameLayerResultDescriptor RenameLayer(RenameLayerRequestDescriptor request)
    {
        // 字段写入是 FileGDB 已验证的真实写入路径；物理图层重命名需要同步目录、依赖与删除语义，
        // 当前驱动无法提供可验证的安全事务，因此必须明确拒绝，而不是把显示别名或推断信息伪装成成功写入。
        return new RenameLayerResultDescriptor(
            false,
            request.SourceLayerName,
            request.SourceLayerName,
            "当前 FileGDB 驱动不提供可验证的物理数据集重命名事务；为避免破坏目录和依赖关系，已安全禁用重命名。");
    }

    /// <summary>
    /// Reads by path through FileGdbSemanticReader rather than through _inner.
    /// </summary>
    public GeodatabaseSemanticSnapshotDescriptor ReadGeodatabaseSemantics() => FileGdbSemanticReader.Read(_path);

    /// <summary>
    /// Only _inner is released; this class holds no geodatabase handle between calls.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}
