/*
 * Contract for attribute editing: enums for values and statuses, paged reads and single-row field
 * writes. The default members work out the capability from CanEditAttributes alone and report any
 * change set as Unsupported without writing anything. A session that implements only WriteFields
 * therefore still answers both calls.
 */
namespace GDBPreviewer.Abstractions;

public enum AttributeValueKind
{
    Null, String, Int64, Double, Decimal, Boolean, DateTime, Guid, Binary,
    Integer = Int64, Float = Double, Float64 = Double, Text = String, Unknown = Null
}

public enum AttributeCommitStatus
{
    Committed, Rejected, RolledBack, NeedsReconciliation, Unsupported,
    Succeeded = Committed, Failed = Rejected, ReadOnly = Unsupported, UnknownAfterFailure = NeedsReconciliation,
    ResultUnknown = NeedsReconciliation, CompensationFailed = RolledBack
}

public enum AttributeItemCommitStatus
{
    Committed, Unchanged, Conflict, ValidationFailed, Failed, RolledBack, Skipped, Unknown,
    UnknownAfterFailure = Unknown
}

public enum AttributeEditAtomicity
{
    None, Compensating, Atomic,
    AtomicChangeSet = 3, SequentialFileSetWithSchemaValidation = 4
}

public interface IDataSourceAttributeSession
{
    bool CanEditAttributes { get; }

    AttributePageResult ReadAttributePage(
        AttributePageRequest request,
        CancellationToken cancellationToken = default);

    void WriteFields(
        int layerIndex,
        string layerName,
        long fid,
        IReadOnlyList<FieldEditDescriptor> edits);

    /// <summary>
    /// The first flag is CanEditAttributes; the other flags are false and atomicity is None. The
    /// message depends on whether single-row edits are possible.
    /// </summary>
    AttributeEditCapabilityDescriptor GetAttributeEditCapability(int layerIndex)
        => new(CanEditAttributes, false, false, false, AttributeEditAtomicity.None,
            CanEditAttributes
                ? "当前实现仅支持旧版单行字段写回。"
                : "当前数据源不支持属性编辑。");

    AttributeChangeSetCommitResultDescriptor ApplyAttributeChangeSet(
        AttributeChangeSetDescriptor changeSet,
        CancellationToken cancellationToken = default)
    {
        // A null change set throws before cancellation is checked.
        ArgumentNullException.ThrowIfNull(changeSet);
        cancellationToken.ThrowIfCancellationRequested();
        return new AttributeChangeSetCommitResultDescriptor(
            changeSet.ChangeSetId,
            AttributeCommitStatus.Unsupported,
            false,
            Array.Empty<AttributeItemCommitResultDescriptor>(),
            Array.Empty<AttributeChangeConflictDescriptor>(),
            "当前数据源会话尚未实现 ChangeSet 提交；未写入任何数据。",
            string.Empty);
    }
}
