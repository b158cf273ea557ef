/*
 * Describes exporting one source layer, picked by index, under an output name; field mappings and
 * the CRS plan are optional.
 */
namespace GDBPreviewer.Abstractions;

public sealed record LayerExportDescriptor(
    string SourcePath,
    int LayerIndex,
    string? SourceLayerName,
    string OutputLayerName,
    IReadOnlyList<FieldExportMappingDescriptor>? FieldMappings = null,
    ExportCrsPlanDescriptor? CrsPlan = null,
    bool WasRenamed = false);
