/*
 * Turns the facts about one item into a gather state, and decides whether a whole plan can run: it
 * can run only when every item is Ready, Renamed or SkippedConfirmed.
 */
namespace GDBPreviewer.Abstractions;

public static class GatherDecisionReducer
{
    public static bool CanExecute(IEnumerable<GatherPlanItemDescriptor> items)
        => items.All(item => item.State is
            GatherPlanItemState.Ready or
            GatherPlanItemState.Renamed or
            GatherPlanItemState.SkippedConfirmed);

    public static GatherPlanItemState ResolveState(
        bool canGather,
        bool wasRenamed,
        bool skipConfirmed,
        bool dependencyBlocked)
    {
        // A dependency block wins over everything else. An item that cannot gather needs an
        // explicit skip confirmation.
        if (dependencyBlocked) return GatherPlanItemState.Blocked;
        if (!canGather) return skipConfirmed ? GatherPlanItemState.SkippedConfirmed : GatherPlanItemState.NeedsSkipConfirmation;
        return wasRenamed ? GatherPlanItemState.Renamed : GatherPlanItemState.Ready;
    }
}
