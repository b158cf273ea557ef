/*
 * Runs a finished gather plan and returns its result, with optional progress reporting and
 * cancellation.
 */
namespace GDBPreviewer.Abstractions;

public interface IGeodatabaseGatherExecutor
{
    GatherResultDescriptor ExecuteGatherPlan(GatherPlanDescriptor plan, IProgress<GatherProgressDescriptor>? progress = null, CancellationToken cancellationToken = default);
}
