/*
 * Enums for gather planning: the states a plan item can be in, and the kinds of geodatabase object
 * a snapshot can hold.
 */
namespace GDBPreviewer.Abstractions;

public enum GatherPlanItemState { Ready, Renamed, NeedsSkipConfirmation, SkippedConfirmed, Blocked }

public enum GeodatabaseObjectKind
{
    FeatureDataset, FeatureClass, Table, CodedValueDomain, RangeDomain, Subtype,
    RelationshipClass, AttachmentTable, AttachmentRelationship, RasterDataset, Topology,
    NetworkDataset, Terrain, ParcelFabric, MosaicDataset, Other
}
