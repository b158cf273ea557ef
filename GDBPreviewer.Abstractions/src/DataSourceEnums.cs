/*
 * Shared enums for data source issues, coordinate reference system handling in exports, export
 * name conflicts and field domain kinds. GatherPlanBuilder treats any issue of Error severity as
 * blocking execution.
 */
namespace GDBPreviewer.Abstractions;

public enum DataSourceIssueScope
{
    DataSource, Layer, Field, Feature, Export,
    Archive = DataSource, Session = DataSource
}

public enum DataSourceIssueSeverity
{
    Info, Warning, Error,
    Blocking = Error
}

public enum ExportCrsStatus
{
    NotApplicable, Present, Missing, Assigned,
    Preserved = Present, UndefinedSourceCrs = Missing
}

public enum ExportMissingCrsDecision
{
    Unspecified, PreserveRawCoordinates, AssignSpatialReference, Cancel,
    Undecided = Unspecified, PreserveRaw = PreserveRawCoordinates, PreserveUndefined = PreserveRawCoordinates,
    CancelExport = Cancel, AssignWkt = AssignSpatialReference
}

public enum ExportNameConflictPolicy
{
    AutoRename, Fail,
    Reject = Fail
}

public enum FieldDomainKind
{
    None, CodedValue, Range,
    CodedValues = CodedValue
}
