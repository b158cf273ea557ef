/*
 * Enums for gather planning: the states a plan item can be in, and the kinds of geodatabase object
 * a snapshot can hold.
 */
namespace GDBPreviewer.Abstractions;

public enum GatherPlanItemState
{
    Ready, Renamed, NeedsSkipConfirmation, SkippedConfirmed, Blocked,
    Copy = Ready, Create = Ready, Alias = Renamed, Align = Renamed, Affected = NeedsSkipConfirmation,
    Skipped = SkippedConfirmed, Missing = SkippedConfirmed
}

public enum GeodatabaseObjectKind
{
    FeatureDataset, FeatureClass, Table, CodedValueDomain, RangeDomain, Subtype,
    RelationshipClass, AttachmentTable, AttachmentRelationship, RasterDataset, Topology,
    NetworkDataset, Terrain, ParcelFabric, MosaicDataset, Other,
    Relationship = RelationshipClass, Raster = RasterDataset, Parcel = ParcelFabric, Mosaic = MosaicDataset,
    Unsupported = Other, Domain = CodedValueDomain, AttachmentRelationshipClass = AttachmentRelationship,
    OpenGeodatabaseRelationship = RelationshipClass, ClosedGeodatabaseRelationship = AttachmentRelationship,
    AttributeRule = 16
}
