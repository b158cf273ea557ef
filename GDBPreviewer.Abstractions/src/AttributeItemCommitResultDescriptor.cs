/*
 * Reports the commit status, code and message for one feature field.
 */
namespace GDBPreviewer.Abstractions;

public sealed record AttributeItemCommitResultDescriptor(
    long Fid,
    string FieldName,
    AttributeItemCommitStatus Status,
    string Code,
    string Message);
