/*
 * Returns a semantic snapshot of a geodatabase, which is the type GatherPlanBuilder takes as
 * input.
 */
namespace GDBPreviewer.Abstractions;

public interface IGeodatabaseSemanticSession
{
    GeodatabaseSemanticSnapshotDescriptor ReadGeodatabaseSemantics();
}
