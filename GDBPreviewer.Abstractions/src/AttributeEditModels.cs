/*
 * Describes what an attribute editor may do, and nests edits as a change set of rows, each holding
 * field changes, with expected revisions or fingerprints at each level.
 */
using System;
using System.Collections.Generic;

namespace GDBPreviewer.Abstractions;

public sealed record AttributeEditCapabilityDescriptor(
    bool CanEdit,
    bool SupportsChangeSets,
    bool SupportsOptimisticConcurrency,
    bool SupportsCrashRecovery,
    AttributeEditAtomicity Atomicity,
    string Reason);

/// <summary>
/// Keeps the field's prior value beside its new one.
/// </summary>
public sealed record AttributeFieldChangeDescriptor(
    string FieldName,
    AttributeValueDescriptor OriginalValue,
    AttributeValueDescriptor NewValue);

public sealed record AttributeRowChangeDescriptor(
    long Fid,
    string ExpectedRevision,
    IReadOnlyList<AttributeFieldChangeDescriptor> Fields);

public sealed record AttributeChangeSetDescriptor(
    Guid ChangeSetId,
    int LayerIndex,
    string LayerName,
    string ExpectedSchemaFingerprint,
    IReadOnlyList<AttributeRowChangeDescriptor> Rows,
    string ExpectedDataSourceFingerprint = "",
    string LayerStableId = "");
