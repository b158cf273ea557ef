/*
 * Immutable records for catalogued geodatabase items, plus a per-source snapshot grouping those
 * items with their issues.
 */
using System.Collections.Generic;

namespace GDBPreviewer.Abstractions;

/// <summary>
/// Items refer to their parent and dependencies by stable id; CanGather is paired with a
/// CapabilityReason string.
/// </summary>
public sealed record GeodatabaseItemDescriptor(
    string StableId,
    string SourcePath,
    string CatalogPath,
    string Name,
    GeodatabaseObjectKind Kind,
    string? ParentStableId,
    IReadOnlyList<string> DependencyStableIds,
    bool CanGather,
    string CapabilityReason,
    string DefinitionXml = "",
    string DocumentationXml = "",
    string NativeName = "");

public sealed record GeodatabaseSemanticSnapshotDescriptor(
    string SourcePath,
    IReadOnlyList<GeodatabaseItemDescriptor> Items,
    IReadOnlyList<DataSourceIssueDescriptor> Issues);
