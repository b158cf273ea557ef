/*
 * Enumerations of data-source kinds, export formats and export scopes, each with explicit integer
 * values.
 */
namespace GDBPreviewer.Abstractions;

/// <summary>
/// Modules report one of these values through their Kind property.
/// </summary>
public enum PreviewerDataSourceKind
{
    FileGdb = 0,
    Shapefile = 1,
    PersonalGdbMdb = 2,
    PersonalGdb = PersonalGdbMdb,
    PersonalGeodatabase = PersonalGdbMdb,
    Gdb = FileGdb,
    Unknown = -1
}

public enum PreviewerExportFormat
{
    Shapefile = 0,
    FileGdb = 1,
    FileGeodatabase = FileGdb
}

public enum PreviewerExportScope
{
    Layer = 0,
    SelectedFeatures = 1,
    Layers = 2,
    DataSource = 3,
    Batch = Layers
}
