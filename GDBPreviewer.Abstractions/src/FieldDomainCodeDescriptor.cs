/*
 * One entry of a coded-value domain: a typed value paired with its name.
 */
namespace GDBPreviewer.Abstractions;

public sealed record FieldDomainCodeDescriptor(AttributeValueDescriptor Value, string Name);
