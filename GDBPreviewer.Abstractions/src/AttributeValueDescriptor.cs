/*
 * Pairs a value kind with that value held as a nullable canonical string.
 */
namespace GDBPreviewer.Abstractions;

public sealed record AttributeValueDescriptor(AttributeValueKind Kind, string? CanonicalValue = null);
