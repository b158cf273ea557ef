/*
 * Shared enums for data source issues, coordinate reference system handling in exports, export
 * name conflicts and field domain kinds. GatherPlanBuilder treats any issue of Error severity as
 * blocking execution.
 */
namespace GDBPreviewer.Abstractions;

public enum DataSourceIssueScope
{
    DataSource, Layer, Field, Feature, Export
}

public enum DataSourceIssueSeverity
{
    Info, Warning, Error
}

public enum ExportCrsStatus
{
    NotApplicable, Present, Missing, Assigned
}

public enum ExportMissingCrsDecision
{
    Unspecified, PreserveRawCoordinates, AssignSpatialReference, Cancel
}

public enum ExportNameConflictPolicy
{
    AutoRename, Fail
}

public enum FieldDomainKind
{
    None, CodedValue, Range
}
