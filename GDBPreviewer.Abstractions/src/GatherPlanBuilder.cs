/*
 * Builds a gather plan from a request and the semantic snapshots of its sources. Items are ordered
 * by their root's StableOrder and given destination names. Each item gets a first state, then
 * skips caused by dependencies are spread until the states stop changing. The plan can execute
 * only when no preflight issue is an Error and every item's state allows execution.
 */
namespace GDBPreviewer.Abstractions;

public static class GatherPlanBuilder
{
    public static GatherPlanDescriptor Build(
        GatherRequestDescriptor request,
        IEnumerable<GeodatabaseSemanticSnapshotDescriptor> snapshots)
    {
        // Roots and snapshots are matched by full path, ignoring case. ToDictionary throws if two
        // roots resolve to the same path. A snapshot with no matching root is sorted last.
        var rootOrder = request.Roots.ToDictionary(
            root => Path.GetFullPath(root.SourcePath),
            root => root.StableOrder,
            StringComparer.OrdinalIgnoreCase);

        var items = snapshots
            .OrderBy(snapshot => rootOrder.TryGetValue(Path.GetFullPath(snapshot.SourcePath), out var order) ? order : int.MaxValue)
            .SelectMany(snapshot => snapshot.Items)
            .ToArray();
        var preflightIssues = snapshots.SelectMany(snapshot => snapshot.Issues).ToList();
        preflightIssues.AddRange(NewFileGdbPathPolicy.Validate(
            request.DestinationPath,
            request.Roots.Select(root => root.SourcePath)));
        var domains = items.Where(x => x.CanGather &&
            x.Kind is GeodatabaseObjectKind.CodedValueDomain or GeodatabaseObjectKind.RangeDomain);
        var objects = items.Where(x => x.CanGather &&
            x.Kind is not (GeodatabaseObjectKind.CodedValueDomain or GeodatabaseObjectKind.RangeDomain));
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // Domains and other objects are named in separate passes, so a domain can share a name
        // with a table. Items that cannot gather only get a normalized name and claim nothing.
        foreach (var item in FileGdbNameAllocator.Allocate(domains.Select(x => (x.StableId, x.Name))))
            names[item.Key] = item.Value;
        foreach (var item in FileGdbNameAllocator.Allocate(objects.Select(x => (x.StableId, x.Name))))
            names[item.Key] = item.Value;
        foreach (var item in items.Where(x => !x.CanGather))
            names[item.StableId] = FileGdbNameAllocator.Normalize(item.Name);

        var skips = request.ConfirmedSkipStableIds ?? new HashSet<string>();
        var byId = items.ToDictionary(x => x.StableId, StringComparer.Ordinal);
        var states = new Dictionary<string, GatherPlanItemState>(StringComparer.Ordinal);
        var dependencyForcedSkip = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var renamed = !string.Equals(item.Name, names[item.StableId], StringComparison.Ordinal);
            // False is passed for dependency blocking, so this call never yields Blocked. The loop
            // below applies dependency effects instead.
            states[item.StableId] = GatherDecisionReducer.ResolveState(
                item.CanGather, renamed, skips.Contains(item.StableId), false);
        }

        // Iterate to a fixed point so blockers that become skipped can cascade through dependent objects.
        bool changed;
        do
        {
            changed = false;
            foreach (var item in items.Where(x => x.CanGather))
            {
                // Only dependencies that are items in this plan count. Example: A depends on B,
                // and B cannot gather. A becomes NeedsSkipConfirmation, or SkippedConfirmed if A's
                // id was confirmed, and the next pass carries this on to items that depend on A.
                if (!item.DependencyStableIds.Any(dependency => byId.ContainsKey(dependency) &&
                    states.TryGetValue(dependency, out var state) &&
                    state is GatherPlanItemState.Blocked or GatherPlanItemState.NeedsSkipConfirmation or GatherPlanItemState.SkippedConfirmed))
                    continue;

                var next = skips.Contains(item.StableId)
                    ? GatherPlanItemState.SkippedConfirmed
                    : GatherPlanItemState.NeedsSkipConfirmation;
                dependencyForcedSkip.Add(item.StableId);
                // The item is marked as forced by a dependency even when its state already
                // matches, so its reason names the dependency. States only move into skip states,
                // so the loop ends.
                if (states[item.StableId] == next) continue;
                states[item.StableId] = next;
                changed = true;
            }
        } while (changed);

        var executableItems = items.Select(item =>
        {
            var name = names[item.StableId];
            string? parentName = null;
            if (!string.IsNullOrEmpty(item.ParentStableId)
                && names.TryGetValue(item.ParentStableId!, out var parent))
                parentName = parent;
            // Example: Roads under a parent named Transport becomes Transport/Roads. With no
            // parent, or a parent id that has no name, it is just Roads.
            var destinationParent = parentName is null ? name : parentName + "/" + name;
            var state = states[item.StableId];
            var reason = state switch
            {
                GatherPlanItemState.Renamed => "目标同名冲突，确定性改名为 " + name + "。",
                GatherPlanItemState.NeedsSkipConfirmation => dependencyForcedSkip.Contains(item.StableId) ? "依赖对象不能汇集或已跳过。" : item.CapabilityReason,
                GatherPlanItemState.SkippedConfirmed => dependencyForcedSkip.Contains(item.StableId) ? "已确认跳过：依赖对象不能汇集或已跳过。" : "已确认跳过：" + item.CapabilityReason,
                GatherPlanItemState.Blocked => "依赖对象不能汇集或已跳过。",
                _ => item.CapabilityReason
            };

            return new GatherPlanItemDescriptor(
                item.StableId,
                item.SourcePath,
                item.CatalogPath,
                item.Name,
                item.Kind,
                destinationParent,
                name,
                state,
                reason,
                item.DependencyStableIds,
                string.IsNullOrWhiteSpace(item.NativeName) ? item.Name : item.NativeName,
                item.DefinitionXml);
        }).ToArray();
        var canExecute = preflightIssues.All(x => x.Severity != DataSourceIssueSeverity.Error) && GatherDecisionReducer.CanExecute(executableItems);
        var renamedCount = executableItems.Count(x => x.State == GatherPlanItemState.Renamed);
        var skippedCount = executableItems.Count(x => x.State == GatherPlanItemState.SkippedConfirmed);
        var summary = $"根数据源 {request.Roots.Count:N0} 个；对象 {executableItems.Length:N0} 个；改名 {renamedCount:N0} 个；确认跳过 {skippedCount:N0} 个。";
        return new GatherPlanDescriptor(request, canExecute, executableItems, preflightIssues, summary);
    }
}
