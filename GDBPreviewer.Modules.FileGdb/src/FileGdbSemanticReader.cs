/*
 * Reads the catalog system tables of a file geodatabase and turns each catalog item into a
 * descriptor with a kind, a parent, sorted dependency ids and a gathering verdict with a reason.
 * Type UUIDs are first resolved to names, then items and item relationships are read into raw
 * records. A UUID-keyed adjacency map and a child-to-feature-dataset parent map are built from
 * catalog relationships and from relationship-class endpoint names found in definition XML. Items
 * are then emitted in table order with capability overrides and subtype children, and a last pass
 * disables feature datasets that have no gatherable member. Any exception yields an empty snapshot
 * carrying one error issue.
 */
using System.IO;
using System.Xml.Linq;
using GDBPreviewer.Abstractions;
using static GDBPreviewer.Abstractions.GeodatabaseSemanticRules;

namespace GDBPreviewer.Modules.FileGdb;

/// <summary>
/// Keeps no state: each call to Read opens its own handle and builds fresh lookups.
/// </summary>
internal static class FileGdbSemanticReader
{
    /// <summary>
    /// Type is already resolved to a name when known, and missing optional columns hold empty
    /// strings. Order is the zero-based position among kept rows and drives output order.
    /// </summary>
    private sealed record RawItem(string Uuid, string TypeName, string Name, string PhysicalName, string Path, string Definition, string Documentation, int Order);
    /// <summary>
    /// Ids are not validated here; rows whose ends are not known items are dropped in Read.
    /// </summary>
    private sealed record RawRelationship(string OriginId, string DestinationId, string TypeName);
    /// <summary>
    /// Never throws for failures inside the try: errors become an issue in the returned snapshot.
    /// On success the issues list stays empty.
    /// </summary>
    public static GeodatabaseSemanticSnapshotDescriptor Read(string sourcePath)
    {
        var issues = new List<DataSourceIssueDescriptor>();
        try
        {
            using var gdb = FileGDB.Core.FileGDB.Open(sourcePath);
            // Both lookups must exist before items and relationships are read, because those
            // readers translate type UUIDs through them.
            var typeNames = ReadTypeNames(gdb, "GDB_ItemTypes");
            var relationshipTypeNames = ReadTypeNames(gdb, "GDB_ItemRelationshipTypes");
            var items = ReadItems(gdb, typeNames);
            var relationships = ReadRelationships(gdb, relationshipTypeNames);
            // ToDictionary throws on a UUID repeated case-insensitively, and the catch below turns
            // that into a read-failed snapshot.
            var byId = items.ToDictionary(x => x.Uuid, StringComparer.OrdinalIgnoreCase);
            // Holds one set per item. An edge runs from the dependent item to the item it needs,
            // and the set removes duplicate edges.
            var adjacency = items.ToDictionary(x => x.Uuid, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            // Maps a member UUID to its feature dataset UUID. If a member appears in several such
            // rows, the last row wins.
            var parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var unresolvedRelationshipUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Filtering on both ends keeps the adjacency indexers below from ever missing a key.
            foreach (var relationship in relationships.Where(x => byId.ContainsKey(x.OriginId) && byId.ContainsKey(x.DestinationId)))
            {
                if (relationship.TypeName.Equals("DatasetInFeatureDataset", StringComparison.OrdinalIgnoreCase))
                {
                    // Origin is the feature dataset and destination the member, so the edge is
                    // reversed: the member depends on its dataset.
                    parents[relationship.DestinationId] = relationship.OriginId;
                    adjacency[relationship.DestinationId].Add(relationship.OriginId);
                }
                else if (relationship.TypeName.Equals("DomainInDataset", StringComparison.OrdinalIgnoreCase))
                {
                    // Adds the same origin-to-destination edge as the general case, kept as a
                    // branch of its own.
                    adjacency[relationship.OriginId].Add(relationship.DestinationId);
                }
                else if (!relationship.TypeName.Contains("Folder", StringComparison.OrdinalIgnoreCase) && !relationship.TypeName.Equals("DatasetsRelatedThrough", StringComparison.OrdinalIgnoreCase))
                {
                    // Folder links and DatasetsRelatedThrough add no edge; every other catalog
                    // relationship makes the origin depend on the destination.
                    adjacency[relationship.OriginId].Add(relationship.DestinationId);
                }
            }
            foreach (var relationshipClass in items.Where(x => x.TypeName.Equals("Relationship Class", StringComparison.OrdinalIgnoreCase)))
            {
                // Relationship-class endpoints are stored by name in the definition, not by UUID,
                // so they must be matched against item names.
                var endpointNames = RelationshipEndpointNames(relationshipClass.Definition);
                var foundEndpointCount = 0;
                foreach (var endpointName in endpointNames)
                {
                    // Only items typed Feature Class or Table qualify, matched by Name,
                    // PhysicalName or last path segment, and the first match in table order wins.
                    // For example, path "\Roads\Streets" matches endpoint "streets".
                    var endpoint = items.FirstOrDefault(x => x.TypeName is "Feature Class" or "Table"
                        && (string.Equals(x.Name, endpointName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(x.PhysicalName, endpointName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Leaf(x.Path), endpointName, StringComparison.OrdinalIgnoreCase)));
                    if (endpoint is null)
                        continue;
                    foundEndpointCount++;
                    adjacency[relationshipClass.Uuid].Add(endpoint.Uuid);
                    // Attachment relationships get an edge back from the attachment table, so the
                    // table and the relationship class depend on each other and must travel
                    // together.
                    if (IsAttachmentRelationshipDefinition(relationshipClass.Definition)
                        && IsAttachmentTableDefinition(endpoint.Definition))
                    {
                        adjacency[endpoint.Uuid].Add(relationshipClass.Uuid);
                    }
                }
                // Unresolved if any name had no match or fewer than two distinct names exist. A
                // class whose origin and destination are the same table collapses to one name
                // after Distinct and is marked unresolved.
                if (endpointNames.Count < 2 || foundEndpointCount != endpointNames.Count)
                    unresolvedRelationshipUuids.Add(relationshipClass.Uuid);
            }
            var descriptors = new List<GeodatabaseItemDescriptor>();
            // Sorting by row order keeps the output in catalog order, independent of dictionary
            // enumeration.
            foreach (var item in items.OrderBy(x => x.Order))
            {
                // Infrastructure items get no descriptor, but edges pointing at them stay in other
                // items' dependency lists.
                if (IsCatalogInfrastructure(item.TypeName)) continue;
                var kind = MapKind(item.TypeName, item.Definition);
                // This base verdict can be overridden by the checks that follow.
                var (canGather, reason) = Capability(kind, item.Definition);
                if (kind is GeodatabaseObjectKind.Relationship or GeodatabaseObjectKind.AttachmentRelationship
                    && unresolvedRelationshipUuids.Contains(item.Uuid))
                {
                    canGather = false;
                    reason = "关系端点无法从源目录完整解析，计划中默认跳过。";
                }
                // A feature dataset counts as empty when no DatasetInFeatureDataset row named it
                // as origin.
                if (kind == GeodatabaseObjectKind.FeatureDataset && !parents.Values.Contains(item.Uuid, StringComparer.OrdinalIgnoreCase))
                {
                    canGather = false;
                    reason = "空 Feature Dataset 无法通过公开 OpenFileGDB API 无损创建，计划中默认跳过。";
                }
                // Prefixing the source path makes the same UUID in two sources produce two
                // distinct ids.
                var stable = Stable(sourcePath, item.Uuid);
                // Only members of a feature dataset get a parent; every other item has null.
                var parent = parents.TryGetValue(item.Uuid, out var parentUuid) ? Stable(sourcePath, parentUuid) : null;
                // A blank Name falls back to the last path segment. Dependency ids are sorted
                // ordinally so the output is deterministic.
                descriptors.Add(new GeodatabaseItemDescriptor(
                    stable, sourcePath, NormalizePath(item.Path), string.IsNullOrWhiteSpace(item.Name) ? Leaf(item.Path) : item.Name,
                    kind, parent, adjacency[item.Uuid].Select(x => Stable(sourcePath, x)).OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                    canGather, reason, item.Definition, item.Documentation, item.Name));
                // Attachment tables are a separate kind, so they never produce subtype
                // descriptors.
                if (kind is GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.Table)
                {
                    foreach (var subtype in ExtractArcGisSubtypes(item.Definition))
                    {
                        // Each subtype is a child of its owning class, with the owner as parent
                        // and sole dependency, and is never gatherable. The code appears in the
                        // reason only when it is non-empty.
                        descriptors.Add(new GeodatabaseItemDescriptor(
                            stable + "|subtype:" + subtype.StableKey,
                            sourcePath,
                            NormalizePath(item.Path) + "/Subtypes/" + subtype.Name,
                            subtype.Name,
                            GeodatabaseObjectKind.Subtype,
                            stable,
                            [stable],
                            false,
                            "ArcGIS 子类型“" + subtype.Name + "”" + (subtype.Code.Length == 0 ? string.Empty : "（代码 " + subtype.Code + "）") + "当前无法通过公开 GDAL 写入 API 可靠重建，必须单独确认后跳过。",
                            subtype.DefinitionXml,
                            string.Empty,
                            subtype.Code));
                    }
                }
            }
            // Runs after every descriptor exists, because members may come before or after their
            // dataset in table order. Records are replaced through with expressions rather than
            // changed in place.
            for (var index = 0; index < descriptors.Count; index++)
            {
                var featureDataset = descriptors[index];
                if (featureDataset.Kind != GeodatabaseObjectKind.FeatureDataset || !featureDataset.CanGather) continue;
                // Only gatherable feature classes and tables count, so a dataset holding only
                // skipped or attachment members is disabled too.
                var hasGatherableChild = descriptors.Any(child => string.Equals(child.ParentStableId, featureDataset.StableId, StringComparison.Ordinal)
                    && child.CanGather
                    && child.Kind is GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.Table);
                if (!hasGatherableChild)
                    descriptors[index] = featureDataset with
                    {
                        CanGather = false,
                        CapabilityReason = "Feature Dataset 不含可汇集的子对象，计划中默认跳过。"
                    };
            }
            return new GeodatabaseSemanticSnapshotDescriptor(sourcePath, descriptors, issues);
        }
        catch (Exception ex)
        {
            // Covers a missing system table, a missing required field, a duplicate UUID or any
            // read error. Partial results are discarded.
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "filegdb.semantics.read-failed", DataSourceIssueScope.DataSource, Message: "FileGDB 完整语义目录读取失败：" + ex.Message));
            return new GeodatabaseSemanticSnapshotDescriptor(sourcePath, [], issues);
        }
    }
    /// <summary>
    /// Maps each type UUID to its Name. Rows with an empty UUID are skipped, and for a repeated
    /// UUID the later row wins.
    /// </summary>
    private static Dictionary<string, string> ReadTypeNames(FileGDB.Core.FileGDB gdb, string tableName)
    {
        using var table = gdb.OpenTable(tableName);
        var fields = FieldIndexes(table);
        var uuid = Required(fields, "UUID"); var name = Required(fields, "Name");
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rows = table.ReadRows();
        while (rows.Step()) { var id = Read(rows, uuid); if (id.Length > 0) result[id] = Read(rows, name); }
        return result;
    }
    /// <summary>
    /// UUID, Type, Name and Path are required. Missing optional columns get index -1, which Read
    /// turns into empty strings.
    /// </summary>
    private static List<RawItem> ReadItems(FileGDB.Core.FileGDB gdb, IReadOnlyDictionary<string, string> typeNames)
    {
        using var table = gdb.OpenTable("GDB_Items");
        var fields = FieldIndexes(table);
        var uuid = Required(fields, "UUID"); var type = Required(fields, "Type"); var name = Required(fields, "Name"); var path = Required(fields, "Path");
        var physicalName = Optional(fields, "PhysicalName"); var definition = Optional(fields, "Definition"); var documentation = Optional(fields, "Documentation");
        var result = new List<RawItem>(); var rows = table.ReadRows(); var order = 0;
        while (rows.Step())
        {
            var id = Read(rows, uuid); var rawType = Read(rows, type);
            if (id.Length == 0) continue;
            // An unknown type UUID keeps its raw text as the type name, so MapKind sees that text
            // instead.
            typeNames.TryGetValue(rawType, out var typeName);
            result.Add(new RawItem(id, typeName ?? rawType, Read(rows, name), Read(rows, physicalName), Read(rows, path), Read(rows, definition), Read(rows, documentation), order++));
        }
        return result;
    }
    private static List<RawRelationship> ReadRelationships(FileGDB.Core.FileGDB gdb, IReadOnlyDictionary<string, string> typeNames)
    {
        using var table = gdb.OpenTable("GDB_ItemRelationships");
        var fields = FieldIndexes(table);
        var origin = Required(fields, "OriginID"); var destination = Required(fields, "DestID"); var type = Required(fields, "Type");
        var result = new List<RawRelationship>(); var rows = table.ReadRows();
        // Empty or unknown ids are kept here and removed later by the lookup filter in Read.
        while (rows.Step()) { var rawType = Read(rows, type); typeNames.TryGetValue(rawType, out var typeName); result.Add(new RawRelationship(Read(rows, origin), Read(rows, destination), typeName ?? rawType)); }
        return result;
    }
    /// <summary>
    /// Matching is exact and case-insensitive except for Parcel, where any type name containing
    /// "Parcel" matches. Table and Relationship Class are refined further by their definition.
    /// </summary>
    private static GeodatabaseObjectKind MapKind(string typeName, string definition)
    {
        if (typeName.Equals("Feature Dataset", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.FeatureDataset;
        if (typeName.Equals("Feature Class", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.FeatureClass;
        if (typeName.Equals("Table", StringComparison.OrdinalIgnoreCase)) return IsAttachmentTableDefinition(definition) ? GeodatabaseObjectKind.AttachmentTable : GeodatabaseObjectKind.Table;
        if (typeName.Equals("Coded Value Domain", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.CodedValueDomain;
        if (typeName.Equals("Range Domain", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.RangeDomain;
        if (typeName.Equals("Relationship Class", StringComparison.OrdinalIgnoreCase)) return IsAttachmentRelationshipDefinition(definition) ? GeodatabaseObjectKind.AttachmentRelationship : GeodatabaseObjectKind.Relationship;
        if (typeName.Equals("Raster Dataset", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.Raster;
        if (typeName.Equals("Topology", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.Topology;
        if (typeName.Equals("Network Dataset", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.NetworkDataset;
        if (typeName.Equals("Terrain", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.Terrain;
        if (typeName.Contains("Parcel", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.Parcel;
        if (typeName.Equals("Mosaic Dataset", StringComparison.OrdinalIgnoreCase)) return GeodatabaseObjectKind.Mosaic;
        return GeodatabaseObjectKind.Unsupported;
    }
    /// <summary>
    /// Relationships are judged from their definition; every kind not listed, such as Topology or
    /// Terrain, is not gatherable and its name goes into the reason.
    /// </summary>
    private static (bool CanGather, string Reason) Capability(GeodatabaseObjectKind kind, string definition) => kind switch
    {
        GeodatabaseObjectKind.FeatureDataset => (true, "支持保留 Feature Dataset 层级。"),
        GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.Table => (true, "支持复制模式与记录。"),
        GeodatabaseObjectKind.CodedValueDomain or GeodatabaseObjectKind.RangeDomain => (true, "支持重建字段域及绑定。"),
        GeodatabaseObjectKind.Subtype => (false, "ArcGIS 子类型必须单独确认后跳过。"),
        GeodatabaseObjectKind.Relationship => RelationshipCapability(definition),
        GeodatabaseObjectKind.AttachmentTable or GeodatabaseObjectKind.AttachmentRelationship => (true, "支持按附件表、BLOB 与 media 关系依赖簇汇集。"),
        GeodatabaseObjectKind.Raster => (false, "不支持汇集栅格数据集，计划中默认跳过。"),
        _ => (false, $"暂不支持无损汇集 {kind}，计划中默认跳过。")
    };
    /// <summary>
    /// Rejects ManyToOne cardinality and aggregate markers. The two raw-text searches still catch
    /// those markers when the XML does not parse or the marker sits outside the Notification
    /// element.
    /// </summary>
    private static (bool, string) RelationshipCapability(string definition)
    {
        var cardinality = XmlValue(definition, "Cardinality"); var notification = XmlValue(definition, "Notification");
        if (cardinality.Contains("ManyToOne", StringComparison.OrdinalIgnoreCase) || notification.Contains("Aggregate", StringComparison.OrdinalIgnoreCase) ||
            definition.Contains("esriRelTypeAggregate", StringComparison.OrdinalIgnoreCase) || definition.Contains(">Aggregate<", StringComparison.OrdinalIgnoreCase))
            return (false, "关系类型超出 OpenFileGDB 可写能力，计划中默认跳过。");
        return (true, "支持重建关系端点、键、基数与标签。");
    }
    /// <summary>
    /// A plain substring test on the raw definition, not on parsed fields. "DATA" matches
    /// case-insensitively anywhere, even inside longer words.
    /// </summary>
    private static bool IsAttachmentTableDefinition(string definition)
        => (definition.Contains("REL_OBJECTID", StringComparison.OrdinalIgnoreCase) ||
           definition.Contains("REL_GLOBALID", StringComparison.OrdinalIgnoreCase)) &&
           definition.Contains("DATA", StringComparison.OrdinalIgnoreCase) &&
           definition.Contains("CONTENT_TYPE", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Either flag is enough, and XmlValue reads only the first element with that local name.
    /// </summary>
    private static bool IsAttachmentRelationshipDefinition(string definition)
        => XmlValue(definition, "IsAttachmentRelationship").Equals("true", StringComparison.OrdinalIgnoreCase) ||
           XmlValue(definition, "RelatedTableType").Equals("media", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Origin and destination names are merged into one list, trimmed, stripped of blanks and
    /// deduplicated case-insensitively. Malformed XML yields an empty list, which Read treats as
    /// unresolved.
    /// </summary>
    private static IReadOnlyList<string> RelationshipEndpointNames(string definition)
    {
        if (string.IsNullOrWhiteSpace(definition))
            return [];
        try
        {
            return XDocument.Parse(definition).Descendants()
                .Where(x => x.Name.LocalName is "OriginClassNames" or "DestinationClassNames")
                .SelectMany(x => x.Descendants())
                .Where(x => x.Name.LocalName is "String" or "Name")
                .Select(x => x.Value.Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }
    /// <summary>
    /// Unlike the other type checks, this comparison is exact and case-sensitive.
    /// </summary>
    private static bool IsCatalogInfrastructure(string typeName) => typeName is "Workspace" or "Folder" or "Domain" or "Item" or "Resource" or "Dataset" or "AbstractTable" or "Extension Dataset";
    private static Dictionary<string, int> FieldIndexes(FileGDB.Core.Table table)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Blank field names are skipped, and when names repeat case-insensitively the last index
        // wins.
        for (var i = 0; i < table.Fields.Count; i++) if (!string.IsNullOrWhiteSpace(table.Fields[i].Name)) result[table.Fields[i].Name] = i;
        return result;
    }
    /// <summary>
    /// The thrown InvalidDataException reaches the catch in Read, which reports it as a read
    /// failure.
    /// </summary>
    private static int Required(IReadOnlyDictionary<string, int> fields, string name) => fields.TryGetValue(name, out var index) ? index : throw new InvalidDataException("系统表缺少字段：" + name);
    private static int Optional(IReadOnlyDictionary<string, int> fields, string name) => fields.TryGetValue(name, out var index) ? index : -1;
    /// <summary>
    /// An index of -1 and a null value both read as an empty string; other values are converted
    /// with ToString and trimmed.
    /// </summary>
    private static string Read(FileGDB.Core.IRowValues row, int index) => index < 0 ? string.Empty : row.GetValue(index)?.ToString()?.Trim() ?? string.Empty;
    private static string Stable(string sourcePath, string uuid) => sourcePath + "|item:" + uuid;
    /// <summary>
    /// Example: "\A\B\" becomes "A/B".
    /// </summary>
    private static string NormalizePath(string value) => (value ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
    /// <summary>
    /// Example: "A/B" gives "B"; a value with no slash is returned whole.
    /// </summary>
    private static string Leaf(string value) { var normalized = NormalizePath(value); var separator = normalized.LastIndexOf('/'); return separator >= 0 ? normalized[(separator + 1)..] : normalized; }
    private static string XmlValue(string xml, string localName)
    {
        if (string.IsNullOrWhiteSpace(xml)) return string.Empty;
        // Value joins the text of all descendants of the matched element, and any parse failure
        // returns an empty string.
        try { return XDocument.Parse(xml).Descendants().FirstOrDefault(x => x.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty; }
        catch { return string.Empty; }
    }
}
