/*
 * Gathers per-item results and conflicts for one change set, with an overall status and an
 * atomicity flag.
 */
namespace GDBPreviewer.Abstractions;

public sealed record AttributeChangeSetCommitResultDescriptor(
    Guid ChangeSetId,
    AttributeCommitStatus Status,
    bool IsAtomic,
    IReadOnlyList<AttributeItemCommitResultDescriptor> ItemResults,
    IReadOnlyList<AttributeChangeConflictDescriptor> Conflicts,
    string Message,
    string CommittedDataSourceFingerprint = "");
