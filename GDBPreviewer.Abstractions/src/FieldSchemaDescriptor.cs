namespace GDBPreviewer.Abstractions;

/// <summary>
/// Describes the stable schema characteristics of a non-geometry layer field.
/// </summary>
public sealed record FieldSchemaDescriptor(
    AttributeValueKind ValueKind,
    bool IsNullable,
    bool IsReadOnly,
    bool IsSystem,
    int? MaximumLength = null,
    int? Precision = null,
    int? Scale = null,
    AttributeValueDescriptor? DefaultValue = null,
    FieldDomainDescriptor? Domain = null,
    IReadOnlyList<FieldSubtypeSchemaDescriptor>? SubtypeRules = null);
