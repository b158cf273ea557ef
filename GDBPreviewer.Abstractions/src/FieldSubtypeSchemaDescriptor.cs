/*
 * Per-subtype field schema: subtype code, optional name, and an optional default value and domain.
 */
namespace GDBPreviewer.Abstractions;

public sealed record FieldSubtypeSchemaDescriptor(
    AttributeValueDescriptor SubtypeCode,
    string? SubtypeName,
    AttributeValueDescriptor? DefaultValue = null,
    FieldDomainDescriptor? Domain = null);
