/*
 * Pairs the expected and actual values for one field of one feature.
 */
namespace GDBPreviewer.Abstractions;

public sealed record AttributeChangeConflictDescriptor(
    long Fid,
    string FieldName,
    AttributeValueDescriptor ExpectedValue,
    AttributeValueDescriptor ActualValue,
    string Code,
    string Message);
