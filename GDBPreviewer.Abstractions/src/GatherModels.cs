/*
 * Records describe a gather plan with a per-item decision for each object, progress updates and
 * the final result, and NewFileGdbPathPolicy checks a destination before any gathering. Validate
 * resolves the destination to a full path once and runs every check against it. It collects all
 * failures rather than stopping at the first. An empty list means the destination passed.
 */
using GDBPreviewer.Abstractions;

namespace GDBPreviewer.Abstractions;

public sealed record GatherPlanItemDescriptor(string StableId, string SourcePath, string SourceCatalogPath, string SourceName, GeodatabaseObjectKind Kind, string TargetCatalogPath, string TargetName, GatherPlanItemState State, string DecisionReason, IReadOnlyList<string> DependencyStableIds, string SourceNativeName = "", string SourceDefinitionXml = "");
public sealed record GatherPlanDescriptor(GatherRequestDescriptor Request, bool CanExecute, IReadOnlyList<GatherPlanItemDescriptor> Items, IReadOnlyList<DataSourceIssueDescriptor> Issues, string Summary);
public sealed record GatherProgressDescriptor(int CompletedItemCount, int TotalItemCount, string CurrentStableId, string Message);
public sealed record GatherResultDescriptor(bool Succeeded, string DestinationPath, int GatheredItemCount, int SkippedItemCount, IReadOnlyList<DataSourceIssueDescriptor> Issues, string Message, bool Committed = false);

public static class NewFileGdbPathPolicy
{
    public static IReadOnlyList<DataSourceIssueDescriptor> Validate(string destinationPath, IEnumerable<string> sourcePaths)
    {
        List<DataSourceIssueDescriptor> issues = [];
        string target;
        // A null path becomes empty before trimming, and GetFullPath rejects it. Any resolution
        // failure returns that single error at once, since the later checks need a resolved path.
        try { target = Path.GetFullPath((destinationPath ?? string.Empty).Trim()); }
        catch (Exception e) { return [Error("gather.destination.invalid", "目标路径无效：" + e.Message)]; }
        if (!target.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)) issues.Add(Error("gather.destination.extension", "目标必须是以 .gdb 结尾的全新目录。"));
        if (Directory.Exists(target) || File.Exists(target)) issues.Add(Error("gather.destination.exists", "目标已存在；汇集只允许创建全新 GDB，禁止覆盖。"));
        // Each source is checked on its own: an unresolvable source adds an error and the loop
        // goes on. A source equal to the target is not also tested for containment.
        foreach (string source in sourcePaths)
        {
            try
            {
                string full = Path.GetFullPath(source);
                if (string.Equals(full, target, StringComparison.OrdinalIgnoreCase)) issues.Add(Error("gather.destination.is-source", "目标不能与任何源数据相同。"));
                else if (full.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase) && IsInside(target, full)) issues.Add(Error("gather.destination.inside-source", "目标不能创建在任何源 GDB 目录内部。"));
            }
            catch { issues.Add(Error("gather.source.invalid", "源数据路径无效：" + source)); }
        }
        string? parent = Path.GetDirectoryName(target);
        // GetDirectoryName returns null for a root such as C:\, which fails this check too.
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)) issues.Add(Error("gather.destination.parent-missing", "目标 GDB 的父目录不存在。"));
        return issues;
    }

    /// <summary>
    /// With parent C:\a.gdb, the candidate C:\a.gdb\b.gdb gives "b.gdb", which is inside. C:\c.gdb
    /// gives "..\c.gdb", which is outside. A rooted result means the two paths share no common
    /// root.
    /// </summary>
    private static bool IsInside(string candidate, string parent)
    {
        string relative = Path.GetRelativePath(parent, candidate);
        return !Path.IsPathRooted(relative) && !string.Equals(relative, "..", StringComparison.Ordinal) && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Every issue raised here is an Error with Export scope.
    /// </summary>
    private static DataSourceIssueDescriptor Error(string code, string message) => new(DataSourceIssueSeverity.Error, code, DataSourceIssueScope.Export, message);
}
