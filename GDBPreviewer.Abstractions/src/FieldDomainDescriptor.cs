/*
 * Domain description whose coded values and minimum and maximum bounds are optional and default to
 * null when omitted.
 */
namespace GDBPreviewer.Abstractions;

public sealed record FieldDomainDescriptor(
    string? Name,
    FieldDomainKind Kind,
    IReadOnlyList<FieldDomainCodeDescriptor>? CodedValues = null,
    AttributeValueDescriptor? MinimumValue = null,
    AttributeValueDescriptor? MaximumValue = null);
