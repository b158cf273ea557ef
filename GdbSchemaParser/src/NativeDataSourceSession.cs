/*
 * Wraps one opened data-source path behind the session interface. Layer listing and metadata come
 * from a cached layer snapshot. A file watcher and a 30-second fingerprint check mark that
 * snapshot stale, and a background task rebuilds it. Feature and attribute reads go straight to
 * the native reader. Attribute change sets are checked for schema, shape and value conflicts,
 * written through the native writers with a second conflict check inside the write, then read
 * back. Exports take two calls: CreateExportPlan gathers issues, field mappings, CRS plans and
 * source fingerprints; ExecuteExportPlan writes to a temporary path, verifies it and swaps it into
 * place.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

/// <summary>
/// Holds only the resolved path and the snapshot state. Every read and write passes _path to the
/// static native helpers, so apart from the snapshot cache and the optional watcher the session
/// keeps no per-call state.
/// </summary>
internal sealed class NativeDataSourceSession : IDataSourceSession
{
    /// <summary>
    /// Resolved once by GdbPathResolver in the constructor. Every native call, fingerprint and
    /// stable layer id uses this resolved form, so comparisons against paths from requests go
    /// through Path.GetFullPath.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Serializes the first snapshot build and every background refresh, so at most one thread
    /// reads the layer catalog from disk at a time. Fast-path readers never take this lock.
    /// </summary>
    private readonly object _layerSnapshotGate = new();
    /// <summary>
    /// Null until the first GetLayerSnapshot succeeds. After that the code here only replaces it
    /// and never sets it back to null, so a reader holding an older snapshot keeps a consistent set
    /// of layers, index maps and catalog.
    /// </summary>
    private LayerSnapshot? _layerSnapshot;
    /// <summary>
    /// A value of 1 means the cached snapshot may be stale. It starts at 1 and is set again by
    /// invalidation, failed builds and watcher events. A build or refresh resets it to 0 before
    /// reading disk, so a change that arrives during the rebuild sets it again and triggers another
    /// pass.
    /// </summary>
    private int _layerSnapshotDirty = 1;
    /// <summary>
    /// Stays null when the watcher cannot be created. The 30-second fingerprint check is then the
    /// only way outside changes are noticed.
    /// </summary>
    private FileSystemWatcher? _layerSnapshotWatcher;
    /// <summary>
    /// Keeps at most one background refresh running. A request made while one runs is dropped, not
    /// queued.
    /// </summary>
    private readonly BackgroundRefreshGate _layerSnapshotRefreshGate = new();
    /// <summary>
    /// Even with no watcher event, a snapshot past this age is re-fingerprinted on its next access.
    /// </summary>
    private static readonly TimeSpan LayerSnapshotFingerprintFallbackInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// UTC tick deadline for the next fingerprint check. A value of 0 forces a check on the next
    /// GetLayerSnapshot call.
    /// </summary>
    private long _nextLayerSnapshotFingerprintValidationTicks;
    /// <summary>
    /// Set to 1 by Dispose. Background refreshes check it before and after taking the gate, and
    /// they skip publishing a new snapshot once it is set.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Validates the index first, so an unknown layer throws ArgumentOutOfRangeException instead of
    /// returning a capability. Apart from that, the answer depends only on the data-source kind,
    /// not on the layer itself.
    /// </summary>
    public AttributeEditCapabilityDescriptor GetAttributeEditCapability(int layerIndex)
    {
        RequireLayer(layerIndex);
        // FileGdb and Shapefile get full edit support with different atomicity levels. Every other
        // kind, including personal geodatabases, is reported read-only.
        return Descriptor.Kind switch
        {
            PreviewerDataSourceKind.FileGdb => new(true, true, true, true,
                AttributeEditAtomicity.AtomicChangeSet, "支持 ChangeSet、提交前并发校验与失败补偿。"),
            PreviewerDataSourceKind.Shapefile => new(true, true, true, true,
                AttributeEditAtomicity.SequentialFileSetWithSchemaValidation,
                "通过临时 DBF、校验和原子替换提交整个 ChangeSet。"),
            _ => new(false, false, false, false, AttributeEditAtomicity.None, "Personal GDB（MDB）当前保持只读。"),
        };
    }

    /// <summary>
    /// Runs a fixed ladder of checks, each returning a result instead of throwing: capability,
    /// layer name, schema fingerprint, change-set shape, empty change set, then optimistic
    /// conflicts against the values on disk now. Only when all of them pass does it write. The
    /// write path rechecks conflicts inside the writer's callback and reads every edited field back
    /// afterwards. Cancellation is the only failure that leaves as an exception.
    /// </summary>
    public AttributeChangeSetCommitResultDescriptor ApplyAttributeChangeSet(
        AttributeChangeSetDescriptor changeSet,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        cancellationToken.ThrowIfCancellationRequested();
        // Also validates the layer index, so an unknown index throws here before any result is
        // built.
        var capability = GetAttributeEditCapability(changeSet.LayerIndex);
        if (!capability.CanEdit || !capability.SupportsChangeSets)
        {
            return Result(changeSet, AttributeCommitStatus.ReadOnly, false, capability.Reason);
        }

        var layer = RequireLayer(changeSet.LayerIndex);
        // A blank layer name skips this check. Otherwise it must match either the full stored name
        // or its file-name part, ignoring case, so 'roads' matches a stored 'dir/roads'.
        if (!string.IsNullOrWhiteSpace(changeSet.LayerName)
            && !layer.Name.Equals(changeSet.LayerName, StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(layer.Name).Equals(changeSet.LayerName, StringComparison.OrdinalIgnoreCase))
        {
            return Result(changeSet, AttributeCommitStatus.Failed, false, "ChangeSet 图层名称与当前图层不一致。");
        }

        // The fingerprint hashes field indexes, names, type codes, geometry type and
        // spatial-reference WKT. A caller that supplies the fingerprint it saw when opening the
        // table is refused if any of these changed since. A blank expected value skips the check.
        var schemaFingerprint = ComputeAttributeSchemaFingerprint(layer);
        if (!string.IsNullOrWhiteSpace(changeSet.ExpectedSchemaFingerprint)
            && !schemaFingerprint.Equals(changeSet.ExpectedSchemaFingerprint, StringComparison.Ordinal))
        {
            return Result(changeSet, AttributeCommitStatus.Failed, false, "字段结构已变化，请重新打开属性表后再编辑。");
        }

        // Structural problems are rejected before any feature data is read: bad or duplicate FIDs,
        // and unknown, duplicate, read-only or binary fields.
        var shapeError = ValidateChangeSetShape(changeSet, layer);
        if (shapeError is not null)
        {
            return Result(changeSet, AttributeCommitStatus.Failed, false, shapeError);
        }

        // An empty change set counts as a success reported as atomic, and nothing is written.
        if (changeSet.Rows.Count == 0)
        {
            return Result(changeSet, AttributeCommitStatus.Succeeded, true, "没有需要写入的修改。");
        }

        // First conflict pass: each row's OriginalValue must still match what is on disk. Any
        // mismatch stops the commit before writing, and the result lists every conflicting field,
        // not just the first.
        var conflicts = CollectAttributeConflicts(changeSet, layer, cancellationToken);
        if (conflicts.Count > 0)
        {
            return ConflictResult(changeSet, conflicts);
        }

        try
        {
            // Shapefile edits go through a temporary DBF and replacement of the whole file set.
            // FileGdb edits go through the compensating writer, which receives both the original
            // and the new value of each field.
            if (Descriptor.Kind == PreviewerDataSourceKind.Shapefile)
            {
                ApplyShapefileChangeSet(changeSet, cancellationToken);
            }
            else
            {
                // A Null-kind value becomes a null native value; every other kind is passed as its
                // canonical string.
                var edits = changeSet.Rows.Select(row => new GdbEditNative.CompensatingRowEdit(row.Fid,
                    row.Fields.Select(field => new GdbEditNative.CompensatingFieldEdit(field.FieldName,
                        ToNativeValue(field.OriginalValue), ToNativeValue(field.NewValue))).ToArray())).ToArray();
                // The callback reruns the conflict check from inside the writer, which narrows the
                // window between the first check and the actual write. A conflict found there
                // throws OptimisticConflictException, which the catch below turns into the same
                // conflict result as the first pass.
                GdbEditNative.WriteRowsWithCompensation(_path, layer.Name, edits, () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var currentConflicts = CollectAttributeConflicts(changeSet, layer, cancellationToken);
                    if (currentConflicts.Count > 0) throw new OptimisticConflictException(currentConflicts);
                });
            }

            // A cancellation seen here surfaces as OperationCanceledException even though the
            // write has already been applied.
            cancellationToken.ThrowIfCancellationRequested();
            // Read-back treats each NewValue as the expected current value. Any field that did not
            // land as written makes the outcome UnknownAfterFailure instead of Succeeded, with a
            // fresh data-source fingerprint.
            var postCommitConflicts = CollectPostCommitMismatches(changeSet, layer);
            if (postCommitConflicts.Count > 0)
            {
                return new AttributeChangeSetCommitResultDescriptor(changeSet.ChangeSetId,
                    AttributeCommitStatus.UnknownAfterFailure, false,
                    BuildItemResults(changeSet, AttributeItemCommitStatus.UnknownAfterFailure,
                        "verify.mismatch", "写后复读值不一致。"), postCommitConflicts,
                    "写回已执行，但复读校验不一致，需要重新加载确认。", ComputeDataSourceFingerprint(_path));
            }
            // The snapshot is marked stale only on this path. The mismatch path above returns
            // without invalidating, so it relies on the watcher or the periodic fingerprint check.
            InvalidateLayerSnapshot();
            // The atomic flag is true only for Shapefile commits and false for FileGdb. The
            // returned fingerprint reflects the files as they are after the write.
            return new AttributeChangeSetCommitResultDescriptor(changeSet.ChangeSetId, AttributeCommitStatus.Succeeded,
                Descriptor.Kind == PreviewerDataSourceKind.Shapefile,
                BuildItemResults(changeSet, AttributeItemCommitStatus.Committed, "committed", "已提交并复读确认。"),
                Array.Empty<AttributeChangeConflictDescriptor>(), "属性 ChangeSet 已提交。",
                ComputeDataSourceFingerprint(_path));
        }
        catch (OptimisticConflictException exception)
        {
            // Reports the conflicts found by the in-writer recheck in the same shape as the
            // pre-write check.
            return ConflictResult(changeSet, exception.Conflicts);
        }
        catch (GdbEditNative.CompensatingBatchWriteException exception)
        {
            // FinalStateKnown separates two cases. When it is true the status is
            // CompensationFailed and the items are RolledBack. When it is false both the status
            // and the items are UnknownAfterFailure. Either way the returned fingerprint is empty.
            var status = exception.FinalStateKnown
                ? AttributeCommitStatus.CompensationFailed
                : AttributeCommitStatus.UnknownAfterFailure;
            var itemStatus = exception.FinalStateKnown
                ? AttributeItemCommitStatus.RolledBack
                : AttributeItemCommitStatus.UnknownAfterFailure;
            return new AttributeChangeSetCommitResultDescriptor(changeSet.ChangeSetId, status, false,
                BuildItemResults(changeSet, itemStatus, "gdb.write.failed", exception.Message),
                Array.Empty<AttributeChangeConflictDescriptor>(), exception.Message, "");
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch below, so cancellation is never turned into a
            // Failed result.
            throw;
        }
        catch (Exception exception)
        {
            // Any other error becomes a Failed result carrying the exception message. The atomic
            // flag is again true only for Shapefile.
            return new AttributeChangeSetCommitResultDescriptor(changeSet.ChangeSetId, AttributeCommitStatus.Failed,
                Descriptor.Kind == PreviewerDataSourceKind.Shapefile,
                BuildItemResults(changeSet, AttributeItemCommitStatus.Failed, "write.failed", exception.Message),
                Array.Empty<AttributeChangeConflictDescriptor>(), exception.Message, "");
        }
    }

    /// <summary>
    /// Only NewValue goes to the Shapefile writer; original values are checked through the
    /// callback, not by the writer. The field-index map comes from the native catalog, so the
    /// writer resolves names to the same columns the reader reported. Building that map throws when
    /// two catalog fields share a name.
    /// </summary>
    private void ApplyShapefileChangeSet(AttributeChangeSetDescriptor changeSet, CancellationToken cancellationToken)
    {
        var rows = changeSet.Rows.Select(row => new ShapefileAttributeWriter.RowEdit(row.Fid,
            row.Fields.Select(field => new GdbEditNative.FieldEdit(field.FieldName, ToNativeValue(field.NewValue)))
                .ToArray())).ToArray();
        var fieldIndexes = BuildAuthoritativeFieldIndexes(RequireLayer(changeSet.LayerIndex));
        // The callback looks the layer up again by index in the current snapshot. If a refresh
        // happened in between, the recheck uses the newer layer info.
        ShapefileAttributeWriter.WriteRowsAtomically(_path, rows, cancellationToken, () =>
        {
            var currentConflicts = CollectAttributeConflicts(changeSet, RequireLayer(changeSet.LayerIndex), cancellationToken);
            if (currentConflicts.Count > 0) throw new OptimisticConflictException(currentConflicts);
        }, fieldIndexes);
    }

    /// <summary>
    /// Reads every FID in the change set in one call. It then compares each edited field's
    /// OriginalValue with the current text value at that field's catalog index. A FID the read does
    /// not return yields one row.missing conflict per edited field. An index outside the returned
    /// values counts as a null actual value.
    /// </summary>
    private IReadOnlyList<AttributeChangeConflictDescriptor> CollectAttributeConflicts(
        AttributeChangeSetDescriptor changeSet, GdbReadNative.LayerInfo layer,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // ToDictionary throws if the reader returns the same FID twice.
        var rows = ReadFeaturesByFids(changeSet.LayerIndex, changeSet.Rows.Select(row => row.Fid).ToArray())
            .ToDictionary(row => row.Fid);
        var fieldBySchemaName = layer.Fields.ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
        var conflicts = new List<AttributeChangeConflictDescriptor>();
        foreach (var rowChange in changeSet.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!rows.TryGetValue(rowChange.Fid, out var currentRow))
            {
                foreach (var field in rowChange.Fields)
                {
                    conflicts.Add(new AttributeChangeConflictDescriptor(rowChange.Fid, field.FieldName,
                        field.OriginalValue, null, "row.missing", "目标记录已不存在。"));
                }
                continue;
            }
            foreach (var field in rowChange.Fields)
            {
                var fieldIndex = fieldBySchemaName[field.FieldName].Index;
                var actual = fieldIndex >= 0 && fieldIndex < currentRow.Values.Count
                    ? currentRow.Values[fieldIndex]
                    : null;
                if (!MatchesNativeValue(field.OriginalValue, actual))
                {
                    // Current values come back as text, so a present value is always reported with
                    // Text kind, whatever the field's real type.
                    conflicts.Add(new AttributeChangeConflictDescriptor(rowChange.Fid, field.FieldName,
                        field.OriginalValue,
                        actual is null ? new AttributeValueDescriptor(AttributeValueKind.Null, null)
                            : new AttributeValueDescriptor(AttributeValueKind.Text, actual), "value.changed",
                        "保存前该字段已被其他写入修改。"));
                }
            }
        }
        return conflicts;
    }

    /// <summary>
    /// Copies the change set with each OriginalValue replaced by its NewValue, then runs the
    /// ordinary conflict check on the copy. Any field whose value on disk differs from what was
    /// written shows up as a conflict. Cancellation is ignored because the write has already
    /// happened; this check only decides how the outcome is reported.
    /// </summary>
    private IReadOnlyList<AttributeChangeConflictDescriptor> CollectPostCommitMismatches(
        AttributeChangeSetDescriptor changeSet, GdbReadNative.LayerInfo layer)
    {
        var applied = changeSet with
        {
            Rows = changeSet.Rows.Select(row => row with
            {
                Fields = row.Fields.Select(field => field with { OriginalValue = field.NewValue }).ToArray()
            }).ToArray()
        };
        return CollectAttributeConflicts(applied, layer, CancellationToken.None);
    }

    /// <summary>
    /// Returns the first problem as a message, or null when the whole change set is acceptable;
    /// only one problem is reported per call. FIDs must be non-negative and unique, and each row
    /// must edit at least one field. Field names must exist in the layer and appear once per row,
    /// ignoring case. System and read-only fields are refused, and binary values cannot be written.
    /// </summary>
    private static string? ValidateChangeSetShape(AttributeChangeSetDescriptor changeSet, GdbReadNative.LayerInfo layer)
    {
        var fields = layer.Fields.ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
        var rowFids = new HashSet<long>();
        foreach (var row in changeSet.Rows)
        {
            if (row.Fid < 0) return "ChangeSet 包含无效 FID。";
            if (!rowFids.Add(row.Fid)) return $"ChangeSet 中 FID {row.Fid} 重复。";
            if (row.Fields is null || row.Fields.Count == 0) return $"FID {row.Fid} 没有字段修改。";
            var fieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var edit in row.Fields)
            {
                if (!fields.TryGetValue(edit.FieldName, out var field)) return $"字段 [{edit.FieldName}] 不存在。";
                if (!fieldNames.Add(edit.FieldName)) return $"FID {row.Fid} 的字段 [{edit.FieldName}] 重复。";
                // Uses the schema derived from the field's name and type code, not the Shapefile
                // provider schema. Here only the built-in system names and binary types count as
                // read-only.
                var descriptor = MapEditableField(field);
                if (descriptor.Schema?.IsReadOnly == true || descriptor.Schema?.IsSystem == true)
                {
                    return $"字段 [{edit.FieldName}] 是系统或只读字段。";
                }

                if (edit.NewValue.Kind == AttributeValueKind.Binary)
                {
                    return $"字段 [{edit.FieldName}] 当前不支持二进制编辑。";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Underscores are removed before the names are compared, so OBJECT_ID, Shape_Area and
    /// SHAPE_LENGTH count as system fields just like OBJECTID, SHAPEAREA and SHAPELENGTH. The type
    /// code picks a value kind, and any code not listed becomes Text. A passed provider schema
    /// replaces the derived schema entirely, including its read-only and system flags.
    /// </summary>
    private static FieldDescriptor MapEditableField(
        GdbReadNative.FieldInfo field,
        FieldSchemaDescriptor? providerSchema = null)
    {
        var normalized = field.Name.Replace("_", string.Empty, StringComparison.Ordinal);
        var systemField = normalized.Equals("OBJECTID", StringComparison.OrdinalIgnoreCase)
                          || normalized.Equals("OID", StringComparison.OrdinalIgnoreCase)
                          || normalized.Equals("FID", StringComparison.OrdinalIgnoreCase)
                          || normalized.Equals("GLOBALID", StringComparison.OrdinalIgnoreCase)
                          || normalized.Equals("SHAPEAREA", StringComparison.OrdinalIgnoreCase)
                          || normalized.Equals("SHAPELENGTH", StringComparison.OrdinalIgnoreCase);
        // Code 0 or 12 maps to Integer, 2 to Float, 8 to Binary, and 9 to 11 to DateTime. For
        // example, a field with code 12 is edited and compared as an integer.
        var valueKind = field.OgrType switch
        {
            0 or 12 => AttributeValueKind.Integer,
            2 => AttributeValueKind.Float,
            8 => AttributeValueKind.Binary,
            9 or 10 or 11 => AttributeValueKind.DateTime,
            _ => AttributeValueKind.Text,
        };
        // Under the derived schema a binary field is read-only even when its name is not a system
        // name.
        var nativeDescriptor = new FieldDescriptor(field.Index, field.Name, field.Name, field.OgrType)
        {
            Schema = providerSchema ?? new FieldSchemaDescriptor(valueKind, true,
                systemField || valueKind == AttributeValueKind.Binary, systemField,
                null, null, null, null, null, null)
        };
        return nativeDescriptor;
    }

    /// <summary>
    /// The hash changes when a field's position, name or type code changes, or when the geometry
    /// type or the spatial-reference WKT changes. Feature count and values are not part of it, so
    /// ordinary edits keep it stable.
    /// </summary>
    private static string ComputeAttributeSchemaFingerprint(GdbReadNative.LayerInfo layer)
    {
        var fields = string.Join("|", layer.Fields.Select(field => $"{field.Index}:{field.Name}:{field.OgrType}"));
        return HashText($"{fields}|{layer.GeomType}|{layer.SpatialRefWkt}");
    }

    /// <summary>
    /// Compares an expected typed value with the raw text read from disk. A Null expectation
    /// matches only a null actual, and a null actual matches nothing else. Numeric, date, GUID and
    /// boolean kinds compare parsed values in the invariant culture, so '5' matches '05' as an
    /// Integer and '1.50' matches '1.5' as a Float. If either side fails to parse, the values count
    /// as different. Other kinds compare the strings ordinally.
    /// </summary>
    private static bool MatchesNativeValue(AttributeValueDescriptor expected, string? actual)
    {
        if (expected.Kind == AttributeValueKind.Null) return actual is null;
        if (actual is null) return false;
        // A missing canonical value is compared as an empty string, and that fails every typed
        // parse.
        var left = expected.CanonicalValue ?? string.Empty;
        return expected.Kind switch
        {
            AttributeValueKind.Integer => long.TryParse(left, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var expectedInteger)
                && long.TryParse(actual, NumberStyles.Integer, CultureInfo.InvariantCulture, out var actualInteger)
                && expectedInteger == actualInteger,
            AttributeValueKind.Float => double.TryParse(left, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var expectedFloat)
                && double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var actualFloat)
                && expectedFloat.Equals(actualFloat),
            AttributeValueKind.Decimal => decimal.TryParse(left, NumberStyles.Number,
                CultureInfo.InvariantCulture, out var expectedDecimal)
                && decimal.TryParse(actual, NumberStyles.Number, CultureInfo.InvariantCulture, out var actualDecimal)
                && expectedDecimal == actualDecimal,
            AttributeValueKind.DateTime => DateTime.TryParse(left, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var expectedTime)
                && DateTime.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.None, out var actualTime)
                && expectedTime == actualTime,
            AttributeValueKind.Guid => Guid.TryParse(left, out var expectedGuid)
                && Guid.TryParse(actual, out var actualGuid) && expectedGuid == actualGuid,
            AttributeValueKind.Boolean => ParseBoolean(left, out var expectedBoolean)
                && ParseBoolean(actual, out var actualBoolean) && expectedBoolean == actualBoolean,
            _ => string.Equals(left, actual, StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// Accepts 1/0, true/false and yes/no, with the words matched ignoring case. Anything else,
    /// including an empty string, returns false, which MatchesNativeValue treats as a mismatch.
    /// </summary>
    private static bool ParseBoolean(string value, out bool result)
    {
        if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }
        if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)
            || value.Equals("no", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }
        result = false;
        return false;
    }

    /// <summary>
    /// Every non-null kind is passed as its canonical string, so the native writers receive no kind
    /// information.
    /// </summary>
    private static string? ToNativeValue(AttributeValueDescriptor value) => value.Kind == AttributeValueKind.Null
        ? null
        : value.CanonicalValue;

    /// <summary>
    /// Reports isAtomic true and marks every edited field as Conflict, not only the conflicting
    /// ones, because nothing was written. The conflict list carries the per-field detail.
    /// </summary>
    private static AttributeChangeSetCommitResultDescriptor ConflictResult(
        AttributeChangeSetDescriptor changeSet,
        IReadOnlyList<AttributeChangeConflictDescriptor> conflicts) => new(changeSet.ChangeSetId,
            AttributeCommitStatus.Failed, true,
            BuildItemResults(changeSet, AttributeItemCommitStatus.Conflict, "conflict", "提交前值已变化。"),
            conflicts, "检测到并发冲突，未写入任何修改。", "");

    /// <summary>
    /// Used for outcomes decided before writing. A Succeeded status marks every field Unchanged and
    /// any other status marks them Skipped. The item code is the lower-cased status name, for
    /// example 'readonly' for ReadOnly.
    /// </summary>
    private static AttributeChangeSetCommitResultDescriptor Result(AttributeChangeSetDescriptor changeSet,
        AttributeCommitStatus status, bool isAtomic, string message) => new(changeSet.ChangeSetId, status, isAtomic,
            BuildItemResults(changeSet, status == AttributeCommitStatus.Succeeded
                    ? AttributeItemCommitStatus.Unchanged
                    : AttributeItemCommitStatus.Skipped, status.ToString().ToLowerInvariant(), message),
            Array.Empty<AttributeChangeConflictDescriptor>(), message, "");

    /// <summary>
    /// Produces one item per edited field, in change-set order, all with the same status, code and
    /// message.
    /// </summary>
    private static IReadOnlyList<AttributeItemCommitResultDescriptor> BuildItemResults(
        AttributeChangeSetDescriptor changeSet, AttributeItemCommitStatus status, string code, string message) =>
        changeSet.Rows.SelectMany(row => row.Fields.Select(field => new AttributeItemCommitResultDescriptor(
            row.Fid, field.FieldName, status, code, message))).ToArray();

    /// <summary>
    /// The path is resolved before the descriptor is built. The display name is the last segment of
    /// the resolved path with trailing separators trimmed, so '/data/roads.gdb/' gives 'roads.gdb'.
    /// The fourth descriptor argument is true for every kind except FileGdb. The watcher is created
    /// last; if that fails the session still works and relies on the periodic fingerprint check.
    /// </summary>
    public NativeDataSourceSession(string path, PreviewerDataSourceKind kind)
    {
        _path = GdbPathResolver.Resolve(path);
        Descriptor = new DataSourceDescriptor(_path, kind,
            Path.GetFileName(_path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            kind != PreviewerDataSourceKind.FileGdb);
        _layerSnapshotWatcher = TryCreateLayerSnapshotWatcher();
    }

    public DataSourceDescriptor Descriptor { get; }

    /// <summary>
    /// Personal geodatabases are the only read-only kind. WriteFields checks this property, while
    /// ApplyAttributeChangeSet uses GetAttributeEditCapability instead.
    /// </summary>
    public bool CanEditAttributes => Descriptor.Kind != PreviewerDataSourceKind.PersonalGdb;

    /// <summary>
    /// Both of these may return a snapshot that a background refresh is about to replace. A stale
    /// snapshot triggers a refresh but does not block the caller.
    /// </summary>
    public IReadOnlyList<LayerDescriptor> GetLayers() => GetLayerSnapshot().Layers;

    public IReadOnlyList<LayerCatalogDescriptor> GetLayerCatalog() => GetLayerSnapshot().Catalog;

    /// <summary>
    /// Metadata is built lazily per index and cached on the snapshot it came from. A refreshed
    /// snapshot therefore starts with an empty cache and never reuses stale extents.
    /// ExecutionAndPublication makes concurrent first callers for one index share a single build,
    /// including a single extent read.
    /// </summary>
    public LayerMetadataDescriptor GetLayerMetadata(int layerIndex)
    {
        var snapshot = GetLayerSnapshot();
        if (!snapshot.LayersByIndex.ContainsKey(layerIndex))
        {
            throw new ArgumentOutOfRangeException(nameof(layerIndex), layerIndex, "图层索引不存在。");
        }

        return snapshot.MetadataByIndex.GetOrAdd(layerIndex, index => new Lazy<LayerMetadataDescriptor>(
            () => BuildLayerMetadata(snapshot.LayersByIndex[index]),
            LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// The extent stays NaN on all sides unless the layer has geometry and the read succeeds. A
    /// failed extent read adds a warning instead of failing the whole metadata call.
    /// </summary>
    private LayerMetadataDescriptor BuildLayerMetadata(LayerDescriptor descriptor)
    {
        var capability = BuildLayerCapability(descriptor);
        var issues = BuildLayerIssues(descriptor, capability).ToList();
        var extent = new LayerExtent(double.NaN, double.NaN, double.NaN, double.NaN);
        if (capability.HasGeometry)
        {
            try
            {
                extent = GetLayerExtent(descriptor.Index);
            }
            catch (Exception exception)
            {
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "layer.extent.unavailable",
                    DataSourceIssueScope.Layer, "当前图层范围暂时无法读取，预览会在需要时降级处理：" + exception.Message,
                    descriptor.Index, descriptor.Name));
            }
        }

        return new LayerMetadataDescriptor(BuildStableLayerId(descriptor.Index), descriptor.Index, descriptor.Name,
            descriptor.Name, descriptor.GeometryKind, descriptor.FeatureCount, descriptor.Fields,
            descriptor.SpatialReferenceName, extent, capability, issues);
    }

    public LayerCapabilityDescriptor GetLayerCapabilities(int layerIndex) => GetLayerMetadata(layerIndex).Capability;

    /// <summary>
    /// Reads from disk on every call; only GetLayerMetadata caches an extent.
    /// </summary>
    public LayerExtent GetLayerExtent(int layerIndex)
    {
        var extent = GdbReadNative.GetLayerExtent(_path, layerIndex);
        return new LayerExtent(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY);
    }

    /// <summary>
    /// These read methods go straight to the native reader by index and do not consult the
    /// snapshot, so index validation is left to the native reader.
    /// </summary>
    public IReadOnlyList<FeatureRecord> ReadFeatures(int layerIndex, int fieldCount, bool geometryOnly, int maxFeatures) =>
        GdbReadNative.ReadFeatures(_path, layerIndex, fieldCount, geometryOnly, maxFeatures).Select(MapFeature).ToArray();

    /// <summary>
    /// The callback's boolean is handed back to the native reader, which decides whether to
    /// continue. The returned count comes from the native reader.
    /// </summary>
    public long ReadFeaturesStreaming(int layerIndex, int fieldCount, bool geometryOnly, Func<FeatureRecord, bool> onRow) =>
        GdbReadNative.ReadFeaturesStreaming(_path, layerIndex, fieldCount, geometryOnly, row => onRow(MapFeature(row)));

    public IReadOnlyList<FeatureRecord> ReadFeaturesByFids(int layerIndex, IReadOnlyCollection<long> fids) =>
        ReadFeaturesByFids(layerIndex, fids, CancellationToken.None);

    /// <summary>
    /// Differs from ReadFeatureGeometriesByFids only in the boolean passed to the native reader:
    /// false here, true there.
    /// </summary>
    public IReadOnlyList<FeatureRecord> ReadFeaturesByFids(int layerIndex, IReadOnlyCollection<long> fids,
        CancellationToken cancellationToken) =>
        GdbReadNative.ReadFeaturesByFids(_path, layerIndex, fids, false, cancellationToken).Select(MapFeature).ToArray();

    public IReadOnlyList<FeatureRecord> ReadFeatureGeometriesByFids(int layerIndex, IReadOnlyCollection<long> fids) =>
        ReadFeatureGeometriesByFids(layerIndex, fids, CancellationToken.None);

    public IReadOnlyList<FeatureRecord> ReadFeatureGeometriesByFids(int layerIndex, IReadOnlyCollection<long> fids,
        CancellationToken cancellationToken) =>
        GdbReadNative.ReadFeaturesByFids(_path, layerIndex, fids, true, cancellationToken).Select(MapFeature).ToArray();

    public IReadOnlyList<FeatureRecord> ReadSampledFeatures(int layerIndex, long featureCount, int maxFeatures) =>
        GdbReadNative.ReadSampledFeatures(_path, layerIndex, featureCount, maxFeatures).Select(MapFeature).ToArray();

    public IReadOnlyList<FeatureRecord> ReadFeaturesInBounds(int layerIndex, double minX, double minY, double maxX,
        double maxY, int fieldCount, bool geometryOnly, int maxFeatures) =>
        GdbReadNative.ReadFeaturesInBounds(_path, layerIndex, minX, minY, maxX, maxY, fieldCount, geometryOnly,
            maxFeatures).Select(MapFeature).ToArray();

    public IReadOnlyList<FeatureRecord> ReadFeaturesInBounds(int layerIndex, double minX, double minY, double maxX,
        double maxY, IReadOnlyList<int> fieldIndexes, int maxFeatures) =>
        GdbReadNative.ReadFeaturesInBounds(_path, layerIndex, minX, minY, maxX, maxY, fieldIndexes, maxFeatures)
            .Select(MapFeature).ToArray();

    /// <summary>
    /// Read failures do not throw: an unknown layer or a native error becomes an Error issue with
    /// an empty feature list. Overview frames sample the layer with a budget of at least one
    /// feature and ignore the view bounds. Other frames need valid view bounds and read that window
    /// with the request's field count and limit.
    /// </summary>
    public PreviewFrameResult ReadPreviewFrame(PreviewFrameRequest request)
    {
        var issues = new List<DataSourceIssueDescriptor>();
        var stopwatch = Stopwatch.StartNew();
        IReadOnlyList<FeatureRecord> features;
        try
        {
            var layer = RequireLayer(request.LayerIndex);
            if (request.Kind == PreviewFrameKind.Overview)
            {
                var budget = Math.Max(1, request.MaxFeatures);
                features = GdbReadNative.ReadSampledFeatures(_path, request.LayerIndex, layer.FeatureCount, budget)
                    .Select(MapFeature).ToArray();
            }
            else if (request.ViewBounds.IsValid)
            {
                features = ReadFeaturesInBounds(request.LayerIndex, request.ViewBounds.MinX, request.ViewBounds.MinY,
                    request.ViewBounds.MaxX, request.ViewBounds.MaxY, request.FieldCount, request.GeometryOnly,
                    request.MaxFeatures);
            }
            else
            {
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "preview.bounds.invalid",
                    DataSourceIssueScope.Layer, "空间预览请求范围无效。", request.LayerIndex, null));
                features = Array.Empty<FeatureRecord>();
            }
        }
        catch (Exception exception)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "preview.frame.failed",
                DataSourceIssueScope.Layer, "读取空间预览帧失败：" + exception.Message, request.LayerIndex, null));
            features = Array.Empty<FeatureRecord>();
        }

        stopwatch.Stop();
        // Features with null or zero-length WKB count as empty geometry.
        var emptyGeometryCount = features.Count(feature => feature.Wkb is null || feature.Wkb.Length == 0);
        // A frame is flagged truncated whenever it reached the limit, even if the layer holds
        // exactly that many features. A MaxFeatures of 0 or less never reports truncation. For
        // example, MaxFeatures 5000 with 5000 features returned adds the Info issue.
        var truncated = request.MaxFeatures > 0 && features.Count >= request.MaxFeatures;
        if (truncated)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Info, "preview.frame.truncated",
                DataSourceIssueScope.Layer, $"空间预览帧已按预算截断：{features.Count:N0} 个要素。", request.LayerIndex, null));
        }

        return new PreviewFrameResult(request, features, features.Count, emptyGeometryCount, truncated,
            stopwatch.ElapsedMilliseconds, issues);
    }

    /// <summary>
    /// Has two paging modes. With an explicit FID list, the page is a slice of that list read by
    /// FID. Without one, rows come from the native page reader at offset pageIndex × pageSize. Page
    /// size is clamped to 1..100000 and the page index to at least 0, and the returned request
    /// carries the clamped values.
    /// </summary>
    public AttributePageResult ReadAttributePage(AttributePageRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var issues = new List<DataSourceIssueDescriptor>();
        var stopwatch = Stopwatch.StartNew();
        var layer = RequireLayer(request.LayerIndex);
        var pageSize = Math.Max(1, Math.Min(request.PageSize, 100000));
        var pageIndex = Math.Max(0, request.PageIndex);
        IReadOnlyList<FeatureRecord> rows;
        if (request.FeatureIds is not null && request.FeatureIds.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Example: PageIndex 2 with PageSize 50 takes the FIDs at positions 100 to 149 of the
            // list. A slice past the end is empty.
            var pageFids = request.FeatureIds.Skip(pageIndex * pageSize).Take(pageSize).ToArray();
            rows = ReadFeaturesByFids(request.LayerIndex, pageFids, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Rows that come back from a FID read with no values are still returned, with a
            // warning, instead of failing the page.
            if (rows.Any(row => row.Values.Count == 0))
            {
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning,
                    "attribute.page.fid-values-unavailable", DataSourceIssueScope.Layer,
                    "按 FID 读取属性页时当前底层接口只能返回几何，已降级为空属性值。", request.LayerIndex, layer.Name));
            }
        }
        else
        {
            // Widened to long before multiplying so pageIndex × pageSize cannot overflow int; at
            // the 100000 cap, page 21475 would already exceed it.
            var offset = (long)pageIndex * pageSize;
            rows = GdbReadNative.ReadAttributePage(_path, request.LayerIndex, request.FieldCount, offset, pageSize,
                cancellationToken).Select(MapFeature).ToArray();
        }

        cancellationToken.ThrowIfCancellationRequested();
        stopwatch.Stop();
        var hasPrevious = pageIndex > 0;
        // Compares the end of this page with the FID list's length, or else the layer's feature
        // count. With 120 features and pageSize 50, page 1 ends at 100 < 120 so hasNext is true,
        // while page 2 ends at 150 so it is false. A negative count is treated as 0.
        var total = request.FeatureIds is { Count: > 0 } ? request.FeatureIds.Count : Math.Max(0L, layer.FeatureCount);
        var hasNext = (long)(pageIndex + 1) * pageSize < total;
        return new AttributePageResult(request with { PageIndex = pageIndex, PageSize = pageSize }, rows,
            total, hasPrevious, hasNext, stopwatch.ElapsedMilliseconds, issues);
    }

    /// <summary>
    /// Single-row write without conflict checks or read-back. Empty edits return before touching
    /// disk. Shapefile writes use the same writer as change sets with no callback. Other kinds use
    /// the native field writer, addressed by layer name, so layerIndex is only used to build the
    /// Shapefile field-index map. The snapshot is invalidated after either write.
    /// </summary>
    public void WriteFields(int layerIndex, string layerName, long fid, IReadOnlyList<FieldEditDescriptor> edits)
    {
        if (!CanEditAttributes)
        {
            throw new InvalidOperationException("当前数据源以只读方式打开，不允许写回属性。");
        }

        if (edits.Count == 0)
        {
            return;
        }

        var nativeEdits = edits.Select(edit => new GdbEditNative.FieldEdit(edit.FieldName, edit.Value)).ToArray();
        if (Descriptor.Kind == PreviewerDataSourceKind.Shapefile)
        {
            ShapefileAttributeWriter.WriteRowsAtomically(_path,
                new[] { new ShapefileAttributeWriter.RowEdit(fid, nativeEdits) }, CancellationToken.None, null,
                BuildAuthoritativeFieldIndexes(RequireLayer(layerIndex)));
            InvalidateLayerSnapshot();
            return;
        }

        GdbEditNative.WriteFields(_path, layerName, fid, nativeEdits);
        InvalidateLayerSnapshot();
    }

    /// <summary>
    /// Sets the flag first, so a queued refresh exits or skips publishing, then disposes the
    /// watcher. A refresh already building may still finish reading but will not publish. A second
    /// call finds the watcher null and does nothing more.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _disposed, 1);
        _layerSnapshotWatcher?.Dispose();
        _layerSnapshotWatcher = null;
    }

    private static IReadOnlyList<GdbReadNative.LayerInfo> ReadNativeLayers(string path) => GdbReadNative.ReadLayers(path);

    private IReadOnlyList<GdbReadNative.LayerInfo> ReadNativeLayers() => ReadNativeLayers(_path);

    /// <summary>
    /// Once a snapshot exists it is returned immediately. If it is marked dirty or past its
    /// validation deadline, a background refresh is scheduled first, and the caller does not wait
    /// for it. The first build, or any build after every earlier one failed, runs under the lock on
    /// the calling thread. A failed build marks the snapshot dirty and rethrows, so the next call
    /// tries again.
    /// </summary>
    private LayerSnapshot GetLayerSnapshot()
    {
        var now = DateTime.UtcNow.Ticks;
        var snapshot = Volatile.Read(ref _layerSnapshot);
        if (snapshot is not null)
        {
            if (Volatile.Read(ref _layerSnapshotDirty) != 0
                || now >= Volatile.Read(ref _nextLayerSnapshotFingerprintValidationTicks))
            {
                ScheduleLayerSnapshotRefresh();
            }
            return snapshot;
        }

        // Double-checked locking: another thread may have finished the first build while this one
        // waited for the lock.
        lock (_layerSnapshotGate)
        {
            snapshot = _layerSnapshot;
            if (snapshot is not null)
            {
                return snapshot;
            }

            try
            {
                var fingerprint = ComputeDataSourceFingerprint(_path);
                snapshot = BuildLayerSnapshot(fingerprint);
                // Dirty is cleared and the deadline set before the snapshot is published. A reader
                // that sees the new snapshot therefore also sees the fresh deadline and does not
                // schedule a refresh at once.
                Interlocked.Exchange(ref _layerSnapshotDirty, 0);
                Volatile.Write(ref _nextLayerSnapshotFingerprintValidationTicks,
                    DateTime.UtcNow.Ticks + LayerSnapshotFingerprintFallbackInterval.Ticks);
                Volatile.Write(ref _layerSnapshot, snapshot);
                return snapshot;
            }
            catch
            {
                Interlocked.Exchange(ref _layerSnapshotDirty, 1);
                throw;
            }
        }
    }

    /// <summary>
    /// Does nothing after Dispose. Otherwise it hands the refresh to the gate, which drops the
    /// request if one is already running.
    /// </summary>
    private void ScheduleLayerSnapshotRefresh()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _layerSnapshotRefreshGate.TrySchedule(RefreshLayerSnapshotInBackground);
    }

    /// <summary>
    /// Runs on a pool thread. The dirty flag is cleared before fingerprinting, so an event arriving
    /// mid-refresh sets it again and the next access schedules another pass. An unchanged
    /// fingerprint keeps the current snapshot and its metadata cache. Otherwise a new snapshot is
    /// built and published unless the session was disposed meanwhile. Errors are swallowed after
    /// setting dirty again, so the old snapshot keeps being served and the next access retries.
    /// </summary>
    private void RefreshLayerSnapshotInBackground()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        lock (_layerSnapshotGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            var current = _layerSnapshot;
            if (current is null)
            {
                return;
            }

            Interlocked.Exchange(ref _layerSnapshotDirty, 0);
            try
            {
                var fingerprint = ComputeDataSourceFingerprint(_path);
                // The deadline moves 30 seconds ahead whether or not the fingerprint changed, so a
                // valid snapshot is not re-hashed on every access.
                Volatile.Write(ref _nextLayerSnapshotFingerprintValidationTicks,
                    DateTime.UtcNow.Ticks + LayerSnapshotFingerprintFallbackInterval.Ticks);
                if (string.Equals(current.SourceFingerprint, fingerprint, StringComparison.Ordinal))
                {
                    return;
                }

                var refreshed = BuildLayerSnapshot(fingerprint);
                if (Volatile.Read(ref _disposed) == 0)
                {
                    Volatile.Write(ref _layerSnapshot, refreshed);
                }
            }
            catch
            {
                Interlocked.Exchange(ref _layerSnapshotDirty, 1);
            }
        }
    }

    /// <summary>
    /// Reads the native layer list once and derives both index maps and the catalog from it. If two
    /// layers report the same index, the first one wins in the maps (TryAdd) while both stay in the
    /// lists. Callers hash the files before this read, so a change landing between the two leaves
    /// an older fingerprint on the snapshot, and the next check rebuilds instead of missing the
    /// change.
    /// </summary>
    private LayerSnapshot BuildLayerSnapshot(string fingerprint)
    {
        var nativeLayers = ReadNativeLayers(_path).ToArray();
        var layers = nativeLayers.Select(MapLayer).ToArray();
        var layersByIndex = new Dictionary<int, LayerDescriptor>();
        var nativeLayersByIndex = new Dictionary<int, GdbReadNative.LayerInfo>();
        foreach (var layer in layers)
        {
            layersByIndex.TryAdd(layer.Index, layer);
        }

        foreach (var nativeLayer in nativeLayers)
        {
            nativeLayersByIndex.TryAdd(nativeLayer.Index, nativeLayer);
        }

        var catalog = layers.Select(layer =>
        {
            var capability = BuildLayerCapability(layer);
            return new LayerCatalogDescriptor(BuildStableLayerId(layer.Index), null, layer.Index, layer.Name,
                layer.Name, layer.GeometryKind, false, layer.FeatureCount, capability,
                BuildLayerIssues(layer, capability).ToArray(), "", "", "", false);
        }).ToArray();

        return new LayerSnapshot(fingerprint, Array.AsReadOnly(nativeLayers),
            new ReadOnlyDictionary<int, GdbReadNative.LayerInfo>(nativeLayersByIndex), Array.AsReadOnly(layers),
            new ReadOnlyDictionary<int, LayerDescriptor>(layersByIndex), Array.AsReadOnly(catalog));
    }

    /// <summary>
    /// A directory source is watched recursively, with every file included. A file source is
    /// watched in its parent folder for every file sharing its base name: roads.shp watches
    /// roads.*, so .dbf and .shx changes count too. Any failure to create the watcher, such as a
    /// missing folder, returns null instead of failing the constructor.
    /// </summary>
    private FileSystemWatcher? TryCreateLayerSnapshotWatcher()
    {
        try
        {
            string directory;
            string filter;
            bool includeSubdirectories;
            if (Directory.Exists(_path))
            {
                directory = _path;
                filter = "*";
                includeSubdirectories = true;
            }
            else
            {
                directory = Path.GetDirectoryName(Path.GetFullPath(_path)) ?? Environment.CurrentDirectory;
                filter = Path.GetFileNameWithoutExtension(_path) + ".*";
                includeSubdirectories = false;
            }

            // Size and LastWrite catch in-place edits; FileName and DirectoryName catch creations,
            // deletions and renames.
            var watcher = new FileSystemWatcher(directory, filter)
            {
                IncludeSubdirectories = includeSubdirectories,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                               | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // Every event, including watcher errors, only marks the snapshot stale. The rebuild
            // waits until the next snapshot access.
            watcher.Changed += OnLayerSnapshotSourceChanged;
            watcher.Created += OnLayerSnapshotSourceChanged;
            watcher.Deleted += OnLayerSnapshotSourceChanged;
            watcher.Renamed += OnLayerSnapshotSourceRenamed;
            watcher.Error += OnLayerSnapshotWatcherError;
            return watcher;
        }
        catch
        {
            return null;
        }
    }

    private void OnLayerSnapshotSourceChanged(object sender, FileSystemEventArgs e) => InvalidateLayerSnapshot();

    private void OnLayerSnapshotSourceRenamed(object sender, RenamedEventArgs e) => InvalidateLayerSnapshot();

    private void OnLayerSnapshotWatcherError(object sender, ErrorEventArgs e) => InvalidateLayerSnapshot();

    /// <summary>
    /// Sets dirty and zeroes the deadline; either one alone would trigger a refresh on the next
    /// access. It does not rebuild anything, so it is cheap enough to call from watcher threads.
    /// </summary>
    private void InvalidateLayerSnapshot()
    {
        Interlocked.Exchange(ref _layerSnapshotDirty, 1);
        Volatile.Write(ref _nextLayerSnapshotFingerprintValidationTicks, 0L);
    }

    /// <summary>
    /// Combines kind, resolved path and index. The id stays the same across snapshot rebuilds while
    /// layer order is unchanged, and changes if layers are reordered.
    /// </summary>
    private string BuildStableLayerId(int layerIndex) => $"{Descriptor.Kind}:{_path}:{layerIndex}";

    /// <summary>
    /// For Shapefiles, the DBF field schemas are read each time a layer is mapped and attached by
    /// field index. Fields without an entry, and all fields of other kinds, get the schema
    /// MapEditableField derives. A layer with a TextString or Text field plus AnnotationClassID has
    /// its geometry kind overridden to Annotation.
    /// </summary>
    private LayerDescriptor MapLayer(GdbReadNative.LayerInfo layer)
    {
        IReadOnlyDictionary<int, FieldSchemaDescriptor>? shapefileSchemas =
            Descriptor.Kind == PreviewerDataSourceKind.Shapefile ? ShapefileAttributeWriter.ReadFieldSchemas(_path) : null;
        var descriptor = new LayerDescriptor(layer.Index, layer.Name, MapGeometry(layer.GeomType), layer.FeatureCount,
            layer.SpatialRefName,
            layer.Fields.Select(field => MapEditableField(field,
                shapefileSchemas is not null && shapefileSchemas.TryGetValue(field.Index, out var schema)
                    ? schema
                    : null)).ToArray());
        return LooksLikeAnnotationLayer(descriptor)
            ? descriptor with { GeometryKind = PreviewerGeometryKind.Annotation }
            : descriptor;
    }

    /// <summary>
    /// Maps each field name to its catalog index, ignoring case. Two names that differ only in case
    /// count as duplicates and abort the write, so the Shapefile writer is never handed an
    /// ambiguous name.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BuildAuthoritativeFieldIndexes(GdbReadNative.LayerInfo layer)
    {
        var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in layer.Fields)
        {
            if (!indexes.TryAdd(field.Name, field.Index))
            {
                throw new GdbEditException($"Shapefile 字段名 [{field.Name}] 在底层字段目录中重复，已拒绝写回以避免写错字段。");
            }
        }
        return indexes;
    }

    /// <summary>
    /// Resolves through the current snapshot, so the result may be up to one refresh behind the
    /// files. An index not in the snapshot throws ArgumentOutOfRangeException.
    /// </summary>
    private GdbReadNative.LayerInfo RequireLayer(int layerIndex)
    {
        if (!GetLayerSnapshot().NativeLayersByIndex.TryGetValue(layerIndex, out var layer))
        {
            throw new ArgumentOutOfRangeException(nameof(layerIndex), layerIndex, "图层索引不存在。");
        }
        return layer;
    }

    /// <summary>
    /// Geometry counts as present for every kind except None, Unknown and Raster, so Annotation
    /// layers count as spatial. The geometry flag fills four of the seven capability slots and two
    /// more are always true. Attribute editing follows the data-source kind only.
    /// </summary>
    private LayerCapabilityDescriptor BuildLayerCapability(LayerDescriptor layer)
    {
        var kind = layer.GeometryKind;
        var hasGeometry = kind != PreviewerGeometryKind.None && kind != PreviewerGeometryKind.Unknown
                          && kind != PreviewerGeometryKind.Raster;
        return new LayerCapabilityDescriptor(hasGeometry, hasGeometry, true, CanEditAttributes, hasGeometry,
            hasGeometry, true);
    }

    /// <summary>
    /// Self-check for BackgroundRefreshGate that needs no data source. The first action is held
    /// inside the gate on an event, a TrySchedule made while it runs must be rejected, and after
    /// release a third call must be accepted and run. Returns true only when both accepted actions
    /// ran and the rejected one did not, so runs is 2. Each awaited step has a two-second limit and
    /// throws TimeoutException instead of hanging.
    /// </summary>
    internal static async Task<bool> RunLayerSnapshotBackgroundRefreshSmokeAsync()
    {
        var gate = new BackgroundRefreshGate();
        using var release = new ManualResetEventSlim(false);
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var runs = 0;
        var firstScheduled = await Task.Run(() => gate.TrySchedule(() =>
        {
            Interlocked.Increment(ref runs);
            started.SetResult();
            release.Wait();
            completed.SetResult();
        })).WaitAsync(TimeSpan.FromSeconds(2));
        await started.Task.WaitAsync(TimeSpan.FromSeconds(2));
        var duplicateRejected = !gate.TrySchedule(() => Interlocked.Increment(ref runs));
        release.Set();
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // _running is cleared in the task's finally after completed is signalled. This spin waits
        // for that reset; otherwise the third TrySchedule could still find the gate busy.
        SpinWait.SpinUntil(() => !gate.IsRunning, TimeSpan.FromSeconds(2));
        var thirdCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thirdScheduled = gate.TrySchedule(() =>
        {
            Interlocked.Increment(ref runs);
            thirdCompleted.SetResult();
        });
        await thirdCompleted.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // The non-short-circuit & evaluates all three flags. The expression is true only for the
        // exact sequence accepted, rejected, accepted, with two runs.
        return firstScheduled & duplicateRejected & thirdScheduled && runs == 2;
    }

    /// <summary>
    /// Yields independent advisory issues, and a layer can get several: an Unknown geometry layer
    /// gets both the unknown-geometry warning and the no-geometry info. The
    /// missing-spatial-reference warning applies only to spatial layers, and the read-only info
    /// follows the data-source kind.
    /// </summary>
    private IEnumerable<DataSourceIssueDescriptor> BuildLayerIssues(LayerDescriptor layer,
        LayerCapabilityDescriptor capability)
    {
        if (layer.GeometryKind == PreviewerGeometryKind.Unknown)
        {
            yield return new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "layer.geometry.unknown",
                DataSourceIssueScope.Layer, "当前图层几何类型未识别，预览和导出会按不可用处理。", layer.Index, layer.Name);
        }

        if (!capability.HasGeometry)
        {
            yield return new DataSourceIssueDescriptor(DataSourceIssueSeverity.Info, "layer.geometry.none",
                DataSourceIssueScope.Layer, "当前图层没有可预览或可导出的空间几何。", layer.Index, layer.Name);
        }

        if (LooksLikeAnnotationLayer(layer))
        {
            yield return new DataSourceIssueDescriptor(DataSourceIssueSeverity.Info, "layer.geometry.annotation",
                DataSourceIssueScope.Layer, "当前图层疑似注记要素，空间预览只按可读取几何降级显示。", layer.Index, layer.Name);
        }

        if (LooksLikeDimensionLayer(layer))
        {
            yield return new DataSourceIssueDescriptor(DataSourceIssueSeverity.Info, "layer.geometry.dimension",
                DataSourceIssueScope.Layer, "当前图层疑似尺寸要素，空间预览只按可读取几何降级显示。", layer.Index, layer.Name);
        }

        if (capability.HasGeometry && string.IsNullOrWhiteSpace(layer.SpatialReferenceName))
        {
            yield return new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "layer.spatial-reference.missing",
                DataSourceIssueScope.Layer, "当前图层缺少可识别的空间参考，预览和导出会按原始坐标处理。", layer.Index, layer.Name);
        }

        if (!CanEditAttributes)
        {
            yield return new DataSourceIssueDescriptor(DataSourceIssueSeverity.Info, "layer.attributes.read-only",
                DataSourceIssueScope.Layer, "当前数据源属性按只读方式打开。", layer.Index, layer.Name);
        }
    }

    /// <summary>
    /// Requires both a text field (TextString or Text) and AnnotationClassID; either one alone is
    /// not enough.
    /// </summary>
    private static bool LooksLikeAnnotationLayer(LayerDescriptor layer)
    {
        var hasTextField = layer.Fields.Any(field => field.Name.Equals("TextString", StringComparison.OrdinalIgnoreCase)
                                                     || field.Name.Equals("Text", StringComparison.OrdinalIgnoreCase));
        var hasAnnotationClass = layer.Fields.Any(field =>
            field.Name.Equals("AnnotationClassID", StringComparison.OrdinalIgnoreCase));
        return hasTextField && hasAnnotationClass;
    }

    /// <summary>
    /// A name containing 'dimension' or the Chinese term, anywhere and ignoring case, is enough on
    /// its own. Otherwise any field starting with DIM or named Dimension qualifies, so a field like
    /// DIMMER also matches. The result only drives an informational issue.
    /// </summary>
    private static bool LooksLikeDimensionLayer(LayerDescriptor layer)
    {
        if (layer.Name.Contains("dimension", StringComparison.OrdinalIgnoreCase)
            || layer.Name.Contains("尺寸", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return layer.Fields.Any(field => field.Name.StartsWith("DIM", StringComparison.OrdinalIgnoreCase)
                                         || field.Name.Equals("Dimension", StringComparison.OrdinalIgnoreCase));
    }

    private static FeatureRecord MapFeature(GdbReadNative.FeatureRow row) => new(row.Fid, row.Wkb, row.Values);

    /// <summary>
    /// Curved and multi variants fold into Line or Polygon, and surfaces, TINs and triangles count
    /// as Polygon. Any type not listed becomes Unknown, which BuildLayerCapability treats as having
    /// no geometry.
    /// </summary>
    private static PreviewerGeometryKind MapGeometry(GdbReadNative.OgrGeomType type) => type switch
    {
        GdbReadNative.OgrGeomType.Point => PreviewerGeometryKind.Point,
        GdbReadNative.OgrGeomType.MultiPoint => PreviewerGeometryKind.MultiPoint,
        GdbReadNative.OgrGeomType.LineString
            or GdbReadNative.OgrGeomType.MultiLineString
            or GdbReadNative.OgrGeomType.CircularString
            or GdbReadNative.OgrGeomType.CompoundCurve
            or GdbReadNative.OgrGeomType.MultiCurve
            or GdbReadNative.OgrGeomType.Curve => PreviewerGeometryKind.Line,
        GdbReadNative.OgrGeomType.Polygon
            or GdbReadNative.OgrGeomType.MultiPolygon
            or GdbReadNative.OgrGeomType.CurvePolygon
            or GdbReadNative.OgrGeomType.MultiSurface
            or GdbReadNative.OgrGeomType.Surface
            or GdbReadNative.OgrGeomType.PolyhedralSurface
            or GdbReadNative.OgrGeomType.Tin
            or GdbReadNative.OgrGeomType.Triangle => PreviewerGeometryKind.Polygon,
        GdbReadNative.OgrGeomType.None => PreviewerGeometryKind.None,
        _ => PreviewerGeometryKind.Unknown,
    };

    /// <summary>
    /// Callers pass null fids for whole-layer exports and a null outputLayerName for Shapefile
    /// targets.
    /// </summary>
    private void ExportFeatures(string sourceLayerName, IReadOnlyList<long>? fids, string destinationPath,
        string destinationFormat, string? outputLayerName)
    {
        GdbReadNative.ExportFeatures(_path, sourceLayerName, fids, destinationPath, destinationFormat, outputLayerName);
    }

    /// <summary>
    /// Throws for any kind other than a personal geodatabase; ExecuteExportPlanCore calls it only
    /// for that kind. Returns the count reported by MdbExporter.
    /// </summary>
    private int ExportWholeToGdb(string destinationPath)
    {
        if (Descriptor.Kind != PreviewerDataSourceKind.PersonalGdb)
        {
            throw new NotSupportedException("只有 Personal Geodatabase（.mdb）支持整库导出。");
        }

        return MdbExporter.ExportWholeMdbToGdb(_path, destinationPath);
    }

    /// <summary>
    /// Only an Assigned CRS plan forwards its WKT; every other status passes an empty string.
    /// </summary>
    private int ExportLayersToGdb(IReadOnlyList<LayerExportDescriptor> requests, string destinationPath) =>
        MdbExporter.ExportLayersToGdb(requests.Select(request => new MdbExporter.LayerExportRequest(
            request.SourcePath, request.LayerIndex, request.SourceLayerName, request.OutputLayerName,
            request.CrsPlan?.Status == ExportCrsStatus.Assigned
                ? request.CrsPlan.AssignedSpatialReferenceWkt
                : string.Empty)).ToArray(), destinationPath);

    /// <summary>
    /// Builds a plan without writing anything. Problems become issues, and CanExecute is false when
    /// any issue is an Error. First the destination is checked against this source, then the scope
    /// fills the layer list, then the destination is checked against every selected source. After
    /// that come Shapefile name collisions and EnrichExportLayers, which adds field mappings and
    /// CRS plans and may add errors. Fingerprints taken last are what ExecuteExportPlan compares
    /// against before and after writing.
    /// </summary>
    public ExportPlanDescriptor CreateExportPlan(ExportRequestDescriptor request)
    {
        var issues = new List<DataSourceIssueDescriptor>();
        // A null path becomes empty and raises the empty-destination error; surrounding spaces are
        // trimmed first.
        var destinationPath = request.DestinationPath?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.destination.empty",
                DataSourceIssueScope.Export, "未指定导出目标路径。", null, null));
        }
        else if (DestinationMatchesSource(destinationPath))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.destination.same-as-source",
                DataSourceIssueScope.Export, "导出目标不能与源数据相同。", null, null));
        }

        var layers = new List<LayerExportDescriptor>();
        switch (request.Scope)
        {
            case PreviewerExportScope.Layer:
            case PreviewerExportScope.SelectedFeatures:
                AddSingleLayerExportRequest(request, layers, issues);
                break;
            case PreviewerExportScope.Batch:
                AddBatchLayerExportRequests(request, layers, issues);
                break;
            case PreviewerExportScope.DataSource:
                AddDataSourceExportRequests(request, layers, issues);
                break;
            default:
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.scope.unsupported",
                    DataSourceIssueScope.Export, "当前导出范围暂不支持。", null, null));
                break;
        }

        if (!string.IsNullOrWhiteSpace(destinationPath)
            && layers.Any(layer => PathsEqual(destinationPath, layer.SourcePath)))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error,
                "export.destination.matches-selected-source", DataSourceIssueScope.Export,
                "导出目标不能与任一所选源数据相同。", null, null));
        }

        // Multi-layer Shapefile output goes into a folder named after the destination's base name,
        // one file set per layer. This is only a warning.
        if (request.Format == PreviewerExportFormat.Shapefile
            && (request.Scope == PreviewerExportScope.DataSource || layers.Count > 1))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning,
                "export.shapefile.multi-layer-folder", DataSourceIssueScope.Export,
                "多个图层导出为 Shapefile 时会写入同名文件夹。", null, null));
        }

        if (!string.IsNullOrWhiteSpace(destinationPath))
        {
            AddDestinationPathIssues(request.Format, destinationPath, issues);
        }

        AddSchemaExportIssues(request.Format, layers, issues);
        EnrichExportLayers(request, layers, issues);
        var canExecute = !issues.Any(issue => issue.Severity == DataSourceIssueSeverity.Error);
        var summary = request.Scope switch
        {
            PreviewerExportScope.SelectedFeatures => $"导出选中要素：{layers.Count:N0} 个图层",
            PreviewerExportScope.Layer => $"导出图层：{layers.Count:N0} 个图层",
            PreviewerExportScope.Batch => $"批量导出：{layers.Count:N0} 个图层",
            PreviewerExportScope.DataSource => "导出数据源：" + Descriptor.DisplayName,
            _ => "导出",
        };
        // The temporary path is fixed now with a fresh GUID and reused by ExecuteExportPlan, so
        // each plan has its own sibling of the destination.
        var temporaryPath = string.IsNullOrWhiteSpace(destinationPath)
            ? string.Empty
            : BuildTemporaryDestinationPath(request.Format, destinationPath);
        var crsSummary = BuildCrsPlanSummary(layers);
        // Counts mapped fields across all layers. A layer EnrichExportLayers could not resolve has
        // no mappings and adds 0.
        var fieldMappingSummary = $"字段映射：{layers.Sum(layer => layer.FieldMappings?.Count ?? 0):N0} 个字段";
        var sourceFingerprints = BuildSourceFingerprints(layers);
        return new ExportPlanDescriptor(request, canExecute, destinationPath, request.Format, layers, issues, summary,
            temporaryPath, request.NameConflictPolicy, crsSummary, fieldMappingSummary, sourceFingerprints);
    }

    /// <summary>
    /// Records each exported layer's feature count, a schema hash built the same way as
    /// ComputeAttributeSchemaFingerprint, and a file-level fingerprint of its source. The file
    /// fingerprint is computed once per source path, ignoring case, and shared by all layers from
    /// that source. A layer that can no longer be found by index throws, which aborts plan
    /// creation.
    /// </summary>
    private static IReadOnlyList<ExportSourceFingerprintDescriptor> BuildSourceFingerprints(
        IReadOnlyList<LayerExportDescriptor> layers)
    {
        var dataSourceFingerprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fingerprints = new List<ExportSourceFingerprintDescriptor>(layers.Count);
        foreach (var export in layers)
        {
            var source = ReadNativeLayers(export.SourcePath).FirstOrDefault(layer => layer.Index == export.LayerIndex)
                         ?? throw new InvalidDataException("无法为源图层生成指纹：" + export.SourceLayerName);
            if (!dataSourceFingerprints.TryGetValue(export.SourcePath, out var dataSourceFingerprint))
            {
                dataSourceFingerprint = ComputeDataSourceFingerprint(export.SourcePath);
                dataSourceFingerprints[export.SourcePath] = dataSourceFingerprint;
            }

            var fields = string.Join("|", source.Fields.Select(field => $"{field.Index}:{field.Name}:{field.OgrType}"));
            fingerprints.Add(new ExportSourceFingerprintDescriptor(export.SourcePath, export.LayerIndex,
                export.SourceLayerName, source.FeatureCount,
                HashText($"{fields}|{source.GeomType}|{source.SpatialRefWkt}"), dataSourceFingerprint));
        }
        return fingerprints;
    }

    /// <summary>
    /// Hashes the relative path or file name, length and last-write ticks of each file. Files are
    /// sorted ignoring case, so the result does not depend on enumeration order. Folder sources
    /// include every file in every subfolder. File sources include every sibling with the same base
    /// name, so editing roads.dbf changes the fingerprint of roads.shp.
    /// </summary>
    private static string ComputeDataSourceFingerprint(string path)
    {
        var entries = new List<string>();
        if (Directory.Exists(path))
        {
            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(file);
                entries.Add($"{Path.GetRelativePath(path, file)}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
            }
        }
        else
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? Environment.CurrentDirectory;
            var baseName = Path.GetFileNameWithoutExtension(path);
            foreach (var file in Directory.GetFiles(directory, baseName + ".*")
                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(file);
                entries.Add($"{Path.GetFileName(file)}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
            }
        }
        return HashText(string.Join("|", entries));
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, 64 characters. Fingerprints are compared ordinally,
    /// so they only compare with others produced here.
    /// </summary>
    private static string HashText(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Throws if a recorded layer disappeared, changed feature count or changed schema hash, or if
    /// its source files changed at all since planning. It is called before writing and again after
    /// writing the temporary output, so a source edited during the export also aborts it. A plan
    /// with no fingerprints passes.
    /// </summary>
    private static void ValidateSourceFingerprints(ExportPlanDescriptor plan)
    {
        foreach (var expected in plan.SourceFingerprints ?? Array.Empty<ExportSourceFingerprintDescriptor>())
        {
            var layer = ReadNativeLayers(expected.SourcePath).FirstOrDefault(item => item.Index == expected.LayerIndex);
            var fields = layer is null
                ? string.Empty
                : string.Join("|", layer.Fields.Select(field => $"{field.Index}:{field.Name}:{field.OgrType}"));
            var schemaFingerprint = layer is null
                ? string.Empty
                : HashText($"{fields}|{layer.GeomType}|{layer.SpatialRefWkt}");
            if (layer is null
                || layer.FeatureCount != expected.FeatureCount
                || !string.Equals(schemaFingerprint, expected.SchemaFingerprint, StringComparison.Ordinal)
                || !string.Equals(ComputeDataSourceFingerprint(expected.SourcePath), expected.DataSourceFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"导出计划生成后源数据已变化：[{expected.SourceLayerName}]。请重新生成导出计划。");
            }
        }
    }

    /// <summary>
    /// Resolves each planned layer by index, falling back to name ignoring case, and reads each
    /// source's layer list once. GDB output takes the layer name the GDB writer would give, keeps
    /// field names and types and writes date code 9 as 11. Shapefile output
    /// upper-cases names, cuts them to 10 characters and writes type code 11 as code 4. The CRS
    /// plan is NotApplicable without geometry and Preserved when the source has WKT; otherwise it
    /// follows the caller's decision, and several decisions add an error.
    /// </summary>
    private static void EnrichExportLayers(ExportRequestDescriptor request, List<LayerExportDescriptor> layers,
        List<DataSourceIssueDescriptor> issues)
    {
        var layersBySource = new Dictionary<string, IReadOnlyList<GdbReadNative.LayerInfo>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < layers.Count; i++)
        {
            var export = layers[i];
            if (!layersBySource.TryGetValue(export.SourcePath, out var sourceLayers))
            {
                sourceLayers = ReadNativeLayers(export.SourcePath);
                layersBySource[export.SourcePath] = sourceLayers;
            }

            var source = sourceLayers.FirstOrDefault(layer => layer.Index == export.LayerIndex)
                         ?? sourceLayers.FirstOrDefault(layer =>
                             string.Equals(layer.Name, export.SourceLayerName, StringComparison.OrdinalIgnoreCase));
            // An unresolved layer gets no mappings or CRS plan, and the error added here blocks
            // execution.
            if (source is null)
            {
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.layer.source-unresolved",
                    DataSourceIssueScope.Export, "无法解析源图层：" + export.SourceLayerName, export.LayerIndex,
                    export.SourceLayerName));
                continue;
            }

            var mappings = source.Fields.Select(field => new FieldExportMappingDescriptor(field.Index, field.Name,
                field.OgrType,
                request.Format == PreviewerExportFormat.Shapefile ? NormalizeDbfFieldName(field.Name) : field.Name,
                request.Format == PreviewerExportFormat.Shapefile && field.OgrType == 11 ? 4
                : request.Format == PreviewerExportFormat.FileGdb && field.OgrType == 9 ? 11 : field.OgrType)).ToArray();

            ExportCrsPlanDescriptor crsPlan;
            if (source.GeomType == GdbReadNative.OgrGeomType.None)
            {
                crsPlan = new ExportCrsPlanDescriptor(ExportCrsStatus.NotApplicable, ExportMissingCrsDecision.Undecided,
                    string.Empty, string.Empty, "");
            }
            else if (!string.IsNullOrWhiteSpace(source.SpatialRefWkt))
            {
                crsPlan = new ExportCrsPlanDescriptor(ExportCrsStatus.Preserved, ExportMissingCrsDecision.Undecided,
                    source.SpatialRefName, source.SpatialRefWkt, "");
            }
            else
            {
                // A per-layer decision matches on layer index and source path, and only it can
                // carry an assigned WKT. A default AssignSpatialReference decision on its own
                // therefore always ends in the assignment-empty error.
                var layerDecision = request.CrsDecisions?.FirstOrDefault(decision =>
                    decision.LayerIndex == export.LayerIndex && PathsEqual(decision.SourcePath, export.SourcePath));
                var decision = layerDecision?.Decision ?? request.MissingCrsDefaultDecision;
                var assignedWkt = layerDecision?.AssignedSpatialReferenceWkt?.Trim() ?? string.Empty;
                if (decision == ExportMissingCrsDecision.Undecided)
                {
                    issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.crs.decision-required",
                        DataSourceIssueScope.Export,
                        $"图层 [{export.SourceLayerName}] 缺少坐标系，必须选择保留原始坐标、指定坐标系或取消。",
                        export.LayerIndex, export.SourceLayerName));
                }
                else if (decision == ExportMissingCrsDecision.Cancel)
                {
                    issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.crs.cancelled",
                        DataSourceIssueScope.Export, $"已取消缺少坐标系的图层 [{export.SourceLayerName}] 导出。",
                        export.LayerIndex, export.SourceLayerName));
                }
                else if (decision == ExportMissingCrsDecision.AssignSpatialReference
                         && string.IsNullOrWhiteSpace(assignedWkt))
                {
                    issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.crs.assignment-empty",
                        DataSourceIssueScope.Export, $"图层 [{export.SourceLayerName}] 未提供要指定的坐标系 WKT。",
                        export.LayerIndex, export.SourceLayerName));
                }
                else if (decision == ExportMissingCrsDecision.AssignSpatialReference
                         && (request.Format != PreviewerExportFormat.FileGdb
                             || request.Scope == PreviewerExportScope.SelectedFeatures))
                {
                    issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error,
                        "export.crs.assignment-scope-unsupported", DataSourceIssueScope.Export,
                        $"图层 [{export.SourceLayerName}] 指定坐标系当前仅支持整图层导出到 GDB。",
                        export.LayerIndex, export.SourceLayerName));
                }
                else if (decision == ExportMissingCrsDecision.PreserveRaw)
                {
                    issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "export.crs.preserve-raw",
                        DataSourceIssueScope.Export, $"图层 [{export.SourceLayerName}] 将保留原始坐标且不写入坐标系。",
                        export.LayerIndex, export.SourceLayerName));
                }

                // Only AssignSpatialReference yields Assigned. Every other decision, including
                // Cancel and Undecided, records Missing, and those two are already blocked by
                // their Error issues.
                crsPlan = new ExportCrsPlanDescriptor(
                    decision == ExportMissingCrsDecision.AssignSpatialReference
                        ? ExportCrsStatus.Assigned
                        : ExportCrsStatus.Missing,
                    decision, string.Empty, string.Empty, assignedWkt);
            }

            layers[i] = export with
            {
                FieldMappings = mappings, CrsPlan = crsPlan,
                OutputLayerName = request.Format == PreviewerExportFormat.FileGdb
                    ? FileGdbNameAllocator.Normalize(export.OutputLayerName)
                    : export.OutputLayerName
            };
        }
    }

    /// <summary>
    /// Layers whose CRS plan is null, such as unresolved ones, fall into none of the four counts.
    /// </summary>
    private static string BuildCrsPlanSummary(IReadOnlyList<LayerExportDescriptor> layers)
    {
        var preserved = layers.Count(layer => layer.CrsPlan?.Status == ExportCrsStatus.Preserved);
        var assigned = layers.Count(layer => layer.CrsPlan?.Status == ExportCrsStatus.Assigned);
        var missing = layers.Count(layer => layer.CrsPlan?.Status == ExportCrsStatus.Missing);
        var notApplicable = layers.Count(layer => layer.CrsPlan?.Status == ExportCrsStatus.NotApplicable);
        return $"坐标系：保留 {preserved:N0}，指定 {assigned:N0}，缺失 {missing:N0}，不适用 {notApplicable:N0}";
    }

    /// <summary>
    /// Compares full paths with trailing separators removed and ignoring case, so 'roads.gdb/'
    /// equals 'ROADS.GDB'. A path GetFullPath rejects counts as different; AddDestinationPathIssues
    /// reports it separately.
    /// </summary>
    private bool DestinationMatchesSource(string destinationPath)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(_path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only what can be decided without writing. The path must resolve. It must have a
    /// parent (a root has none), and that parent must not be an existing file. A FileGdb target
    /// must not be an existing file, and a Shapefile target must not be an existing directory. An
    /// existing target of the right kind is allowed, since execution replaces it.
    /// </summary>
    private static void AddDestinationPathIssues(PreviewerExportFormat format, string destinationPath,
        List<DataSourceIssueDescriptor> issues)
    {
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(destinationPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                              or PathTooLongException)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.destination.invalid",
                DataSourceIssueScope.Export, "导出目标路径无效：" + exception.Message, null, null));
            return;
        }

        var parent = Path.GetDirectoryName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(parent))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.destination.parent-invalid",
                DataSourceIssueScope.Export, "导出目标所在目录无效。", null, null));
            return;
        }

        if (File.Exists(parent))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.destination.parent-is-file",
                DataSourceIssueScope.Export, "导出目标所在位置被同名文件占用。", null, null));
        }

        if (format == PreviewerExportFormat.FileGdb && File.Exists(fullPath))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.destination.file-conflict",
                DataSourceIssueScope.Export, "FileGDB 导出目标不能是已存在的普通文件。", null, null));
            return;
        }

        if (format == PreviewerExportFormat.Shapefile && Directory.Exists(fullPath))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error,
                "export.destination.directory-conflict", DataSourceIssueScope.Export,
                "Shapefile 导出目标不能是已存在的目录。", null, null));
        }
    }

    /// <summary>
    /// Shapefile only. Reports source fields whose names collide after DBF normalisation:
    /// RoadName_Primary and ROADNAME_PRIMARY2 both become ROADNAME_P and yield one error for that
    /// name. Here a layer matches on index or name in a single pass. A failure to read the source
    /// is downgraded to a warning.
    /// </summary>
    private static void AddSchemaExportIssues(PreviewerExportFormat format, IReadOnlyList<LayerExportDescriptor> layers,
        List<DataSourceIssueDescriptor> issues)
    {
        if (format != PreviewerExportFormat.Shapefile || layers.Count == 0)
        {
            return;
        }

        foreach (var layer in layers)
        {
            try
            {
                var source = ReadNativeLayers(layer.SourcePath).FirstOrDefault(l =>
                    l.Index == layer.LayerIndex
                    || string.Equals(l.Name, layer.SourceLayerName, StringComparison.OrdinalIgnoreCase));
                if (source is null)
                {
                    continue;
                }

                var conflictingNames = source.Fields
                    .Select(field => NormalizeDbfFieldName(field.Name))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Count() > 1)
                    .Select(group => group.Key)
                    .ToList();
                foreach (var name in conflictingNames)
                {
                    issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error,
                        "export.shapefile.field-name-conflict", DataSourceIssueScope.Field,
                        "Shapefile 字段名截断后发生冲突：" + name, layer.LayerIndex, layer.SourceLayerName));
                }
            }
            catch (Exception exception)
            {
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "export.schema-check.failed",
                    DataSourceIssueScope.Export, "导出字段检查未完成：" + exception.Message, layer.LayerIndex,
                    layer.SourceLayerName));
            }
        }
    }

    /// <summary>
    /// Trims, upper-cases in the invariant culture and cuts to 10 characters; other characters are
    /// kept as they are.
    /// </summary>
    private static string NormalizeDbfFieldName(string? fieldName)
    {
        var normalized = (fieldName ?? string.Empty).Trim().ToUpperInvariant();
        return normalized.Length > 10 ? normalized.Substring(0, 10) : normalized;
    }

    /// <summary>
    /// Refuses a non-executable plan, citing its first error. Writes everything to the temporary
    /// path, rewrites Shapefile attribute values, checks the source fingerprints again and verifies
    /// the temporary output against the sources. Only then does it replace the real destination. A
    /// failure before replacement finishes deletes the temporary output and rethrows. After
    /// replacement, summary steps only add warnings, so a committed export always returns a
    /// successful result.
    /// </summary>
    public ExportResultDescriptor ExecuteExportPlan(ExportPlanDescriptor plan)
    {
        if (!plan.CanExecute)
        {
            throw new InvalidOperationException(
                plan.Issues.FirstOrDefault(issue => issue.Severity == DataSourceIssueSeverity.Error)?.Message
                ?? "导出计划不可执行。");
        }

        ValidateSourceFingerprints(plan);
        // A plan with no stored temporary path gets a fresh one here.
        var temporaryPath = string.IsNullOrWhiteSpace(plan.TemporaryDestinationPath)
            ? BuildTemporaryDestinationPath(plan.Format, plan.DestinationPath)
            : plan.TemporaryDestinationPath;
        var temporaryParent = Path.GetDirectoryName(Path.GetFullPath(temporaryPath));
        if (!string.IsNullOrWhiteSpace(temporaryParent))
        {
            Directory.CreateDirectory(temporaryParent);
        }

        var resultIssues = plan.Issues.ToList();
        var committed = false;
        try
        {
            // The export and all verification use the temporary path. The plan itself keeps the
            // real destination for replacement and for the result.
            var temporaryPlan = plan with
            {
                DestinationPath = temporaryPath,
                Request = plan.Request with { DestinationPath = temporaryPath }
            };
            var writtenLayers = ExecuteExportPlanCore(temporaryPlan);
            if (temporaryPlan.Format == PreviewerExportFormat.Shapefile)
            {
                NormalizeShapefileAttributeValues(temporaryPlan);
            }

            // Second fingerprint check, after writing. A source edited while the export ran fails
            // here, before the real destination is touched.
            ValidateSourceFingerprints(plan);
            ValidateExportIntegrity(temporaryPlan);
            ReplaceTemporaryDestination(plan, temporaryPath, resultIssues);
            // From here on the real destination holds the new output, so nothing may be deleted on
            // failure; each summary step is wrapped so it can only add a warning.
            committed = true;

            long? featureCount = null;
            long? fieldCount = null;
            IReadOnlyList<ExportLayerResultDescriptor> layerResults = Array.Empty<ExportLayerResultDescriptor>();
            try
            {
                featureCount = EstimateExportFeatureCount(plan, resultIssues);
            }
            catch (Exception exception)
            {
                AddExportResultWarning(resultIssues, "export.result.feature-count-unavailable", "无法生成要素数摘要：", exception);
            }

            try
            {
                fieldCount = EstimateExportFieldCount(plan);
            }
            catch (Exception exception)
            {
                AddExportResultWarning(resultIssues, "export.result.field-count-unavailable", "无法生成字段数摘要：", exception);
            }

            var skipped = CountSkippedLayers(plan);
            var finalPath = GetFinalDestinationPath(plan);
            try
            {
                layerResults = BuildExportLayerResults(plan);
            }
            catch (Exception exception)
            {
                AddExportResultWarning(resultIssues, "export.result.layer-summary-unavailable", "无法生成逐图层摘要：", exception);
            }

            var renameSummary = $"重命名：{plan.Layers.Count(layer => layer.WasRenamed):N0} 个图层";
            var message = BuildExportResultMessage(finalPath, writtenLayers, featureCount, fieldCount, skipped,
                plan.CrsSummary, plan.FieldMappingSummary, renameSummary);
            // The last flag is true only when no summary step failed, detected by issue codes
            // starting with 'export.result.'. Backup and marker cleanup warnings use
            // 'export.commit.' codes and leave it true.
            return new ExportResultDescriptor(true, finalPath, writtenLayers, featureCount, resultIssues, message,
                fieldCount, skipped, layerResults, plan.CrsSummary, plan.FieldMappingSummary, renameSummary, true,
                !resultIssues.Any(issue => issue.Code.StartsWith("export.result.", StringComparison.Ordinal)));
        }
        catch
        {
            // Also runs when ReplaceTemporaryDestination itself failed; the replace routines put
            // the old destination back where they can before rethrowing.
            if (!committed)
            {
                CleanupTemporaryDestination(plan, temporaryPath);
            }
            throw;
        }
    }

    private static void AddExportResultWarning(List<DataSourceIssueDescriptor> issues, string code, string prefix,
        Exception error)
    {
        issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, code, DataSourceIssueScope.Export,
            prefix + error.Message, null, null));
    }

    /// <summary>
    /// Checks that the temporary output matches the sources before anything is replaced. For GDB
    /// output the layer count must equal the plan's (a whole-source copy may hold more). Each
    /// layer must then match in feature count,
    /// geometry family, field count, each field's expected name and type in order, attribute
    /// values, extent (whole-layer exports only) and coordinate system. The first difference throws
    /// InvalidDataException.
    /// </summary>
    private static void ValidateExportIntegrity(ExportPlanDescriptor plan)
    {
        if (plan.Layers.Count == 0)
        {
            return;
        }

        var destinationLayers = plan.Format == PreviewerExportFormat.FileGdb
            ? GdbReadNative.ReadLayers(plan.DestinationPath)
            : null;
        // A whole-source copy also carries the non-spatial layers the plan leaves out.
        if (destinationLayers is not null && (plan.Request.Scope == PreviewerExportScope.DataSource
                ? destinationLayers.Count < plan.Layers.Count
                : destinationLayers.Count != plan.Layers.Count))
        {
            throw new InvalidDataException(
                $"导出完整性校验失败：预期 {plan.Layers.Count:N0} 个图层，实际 {destinationLayers.Count:N0} 个。正式输出未替换。");
        }

        var layersBySource = new Dictionary<string, List<GdbReadNative.LayerInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var export in plan.Layers)
        {
            if (!layersBySource.TryGetValue(export.SourcePath, out var sourceLayers))
            {
                sourceLayers = GdbReadNative.ReadLayers(export.SourcePath);
                layersBySource[export.SourcePath] = sourceLayers;
            }

            var source = sourceLayers.FirstOrDefault(layer => layer.Index == export.LayerIndex)
                         ?? sourceLayers.FirstOrDefault(layer =>
                             string.Equals(layer.Name, export.SourceLayerName, StringComparison.OrdinalIgnoreCase));
            if (source is null)
            {
                throw new InvalidDataException($"导出完整性校验失败：找不到源图层 [{export.SourceLayerName}]。正式输出未替换。");
            }

            GdbReadNative.LayerInfo? target;
            var targetPath = plan.DestinationPath;
            if (plan.Format == PreviewerExportFormat.Shapefile)
            {
                // A multi-layer Shapefile export writes one file per output layer into a folder
                // named after the temporary base name; a single layer is the temporary .shp
                // itself.
                targetPath = plan.Layers.Count > 1
                    ? Path.Combine(ShapefileFolderFor(plan.DestinationPath), MakeSafeFileName(export.OutputLayerName) + ".shp")
                    : plan.DestinationPath;
                target = GdbReadNative.ReadLayers(targetPath).FirstOrDefault();
            }
            else
            {
                target = (destinationLayers
                          ?? throw new InvalidDataException("导出完整性校验失败：目标 GDB 无法读取图层。正式输出未替换。"))
                    .FirstOrDefault(layer =>
                        string.Equals(layer.Name, export.OutputLayerName, StringComparison.OrdinalIgnoreCase));
            }

            if (target is null)
            {
                throw new InvalidDataException($"导出完整性校验失败：缺少目标图层 [{export.OutputLayerName}]。正式输出未替换。");
            }

            // Whole-layer exports expect the source's full count. Selected exports expect the
            // number of requested FIDs that still read back from the source.
            var expectedCount = GetExpectedFeatureCount(plan, export, source);
            if (expectedCount != target.FeatureCount)
            {
                throw new InvalidDataException(
                    $"导出完整性校验失败：图层 [{export.OutputLayerName}] 记录数不一致（预期 {expectedCount:N0}，目标 {target.FeatureCount:N0}）。正式输出未替换。");
            }

            if (!AreGeometryTypesEquivalent(source.GeomType, target.GeomType))
            {
                throw new InvalidDataException($"导出完整性校验失败：图层 [{export.OutputLayerName}] 几何类型不一致。正式输出未替换。");
            }

            if (source.Fields.Count != target.Fields.Count)
            {
                throw new InvalidDataException($"导出完整性校验失败：图层 [{export.OutputLayerName}] 字段数不一致。正式输出未替换。");
            }

            // Fields are compared by position, so the output must keep source field order; names
            // compare ignoring case.
            for (var i = 0; i < source.Fields.Count; i++)
            {
                var sourceField = source.Fields[i];
                var targetField = target.Fields[i];
                var mapping = export.FieldMappings?.FirstOrDefault(item => item.SourceFieldIndex == sourceField.Index);
                var expectedName = mapping?.OutputFieldName ?? sourceField.Name;
                var expectedType = mapping?.OutputNativeType ?? sourceField.OgrType;
                if (!string.Equals(expectedName, targetField.Name, StringComparison.OrdinalIgnoreCase)
                    || expectedType != targetField.OgrType)
                {
                    throw new InvalidDataException(
                        $"导出完整性校验失败：图层 [{export.OutputLayerName}] 字段 [{sourceField.Name}] 定义不一致。正式输出未替换。");
                }
            }

            if (plan.Request.Scope == PreviewerExportScope.SelectedFeatures)
            {
                ValidateSelectedLayerAttributeValues(plan, export, source, target, targetPath);
            }
            else
            {
                ValidateLayerAttributeValues(export, source, target, targetPath);
            }

            if (plan.Request.Scope != PreviewerExportScope.SelectedFeatures)
            {
                ValidateLayerExtent(export, source, target, targetPath);
            }

            // An assigned CRS must be present in the target and equivalent to the assigned WKT. A
            // source without a CRS must stay without one. Otherwise the target must carry a CRS
            // equivalent to the source's. Equivalence is decided by the native helper, not by
            // string comparison.
            if (export.CrsPlan?.Status == ExportCrsStatus.Assigned)
            {
                if (string.IsNullOrWhiteSpace(target.SpatialRefWkt)
                    || !GdbReadNative.AreSpatialReferencesEquivalent(export.CrsPlan.AssignedSpatialReferenceWkt,
                        target.SpatialRefWkt))
                {
                    throw new InvalidDataException($"导出坐标系校验失败：图层 [{export.OutputLayerName}] 未写入指定坐标系。正式输出未替换。");
                }
            }
            else if (string.IsNullOrWhiteSpace(source.SpatialRefWkt))
            {
                if (!string.IsNullOrWhiteSpace(target.SpatialRefWkt))
                {
                    throw new InvalidDataException($"导出坐标系校验失败：图层 [{export.OutputLayerName}] 应保留缺失坐标系状态。正式输出未替换。");
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(target.SpatialRefWkt))
                {
                    throw new InvalidDataException($"导出坐标系校验失败：目标图层 [{export.OutputLayerName}] 缺少坐标系。正式输出未替换。");
                }

                if (!GdbReadNative.AreSpatialReferencesEquivalent(source.SpatialRefWkt, target.SpatialRefWkt))
                {
                    throw new InvalidDataException($"导出坐标系校验失败：图层 [{export.SourceLayerName}] 的源与目标坐标系不等价。正式输出未替换。");
                }
            }
        }
    }

    /// <summary>
    /// Overwrites the exported DBF rows with values read from the source, using the planned output
    /// field names. Rows are supplied in the same order the source was read. A plan with no
    /// mappings falls back to DBF-normalised names and unchanged type codes.
    /// </summary>
    private static void NormalizeShapefileAttributeValues(ExportPlanDescriptor plan)
    {
        foreach (var export in plan.Layers)
        {
            var targetPath = plan.Layers.Count > 1
                ? Path.Combine(ShapefileFolderFor(plan.DestinationPath), MakeSafeFileName(export.OutputLayerName) + ".shp")
                : plan.DestinationPath;
            var source = GdbReadNative.ReadLayers(export.SourcePath).FirstOrDefault(layer => layer.Index == export.LayerIndex)
                         ?? throw new InvalidDataException($"Shapefile 属性校准失败：找不到源图层 [{export.SourceLayerName}]。");
            var mappings = export.FieldMappings
                           ?? source.Fields.Select(field => new FieldExportMappingDescriptor(field.Index, field.Name,
                               field.OgrType, NormalizeDbfFieldName(field.Name), field.OgrType)).ToArray();
            ShapefileAttributeWriter.RewriteRowsSequential(targetPath,
                EnumerateShapefileAttributeEdits(plan, export, source, mappings));
        }
    }

    /// <summary>
    /// Lazily yields one list of field edits per source row. Selected exports read the distinct
    /// requested FIDs, keep the request order and drop FIDs that no longer exist. Whole-layer
    /// exports page through every row. Each mapping is located by its source field index among the
    /// layer's fields, and the value at that position is written under the output name. A mapping
    /// that points outside the row throws.
    /// </summary>
    private static IEnumerable<IReadOnlyList<GdbEditNative.FieldEdit>> EnumerateShapefileAttributeEdits(
        ExportPlanDescriptor plan, LayerExportDescriptor export, GdbReadNative.LayerInfo source,
        IReadOnlyList<FieldExportMappingDescriptor> mappings)
    {
        IEnumerable<GdbReadNative.FeatureRow> rows;
        if (plan.Request.Scope == PreviewerExportScope.SelectedFeatures)
        {
            var fids = plan.Request.FeatureIds?.Distinct().ToArray() ?? Array.Empty<long>();
            var byFid = GdbReadNative.ReadFeaturesByFids(export.SourcePath, source.Index, fids, false, default)
                .ToDictionary(row => row.Fid);
            // Example: FeatureIds [7, 3, 7, 9] with 9 missing yields rows 7 then 3.
            rows = fids.Where(byFid.ContainsKey).Select(fid => byFid[fid]);
        }
        else
        {
            rows = ReadAllAttributeRows(export.SourcePath, source);
        }

        foreach (var row in rows)
        {
            var edits = new List<GdbEditNative.FieldEdit>(mappings.Count);
            foreach (var mapping in mappings)
            {
                var position = -1;
                for (var i = 0; i < source.Fields.Count; i++)
                {
                    if (source.Fields[i].Index == mapping.SourceFieldIndex)
                    {
                        position = i;
                        break;
                    }
                }

                if (position < 0 || position >= row.Values.Length)
                {
                    throw new InvalidDataException($"Shapefile 属性校准失败：字段 [{mapping.SourceFieldName}] 无法映射。");
                }

                edits.Add(new GdbEditNative.FieldEdit(mapping.OutputFieldName, row.Values[position]));
            }
            yield return edits;
        }
    }

    /// <summary>
    /// Reads pages of 2048 rows until the feature count is reached or a short page appears. With
    /// 5000 features it reads at offsets 0, 2048 and 4096, and the last page returns 904 rows.
    /// </summary>
    private static IEnumerable<GdbReadNative.FeatureRow> ReadAllAttributeRows(string sourcePath,
        GdbReadNative.LayerInfo source)
    {
        const int pageSize = 2048;
        var skip = 0L;
        while (skip < source.FeatureCount)
        {
            var page = GdbReadNative.ReadAttributePage(sourcePath, source.Index, source.Fields.Count, skip, pageSize,
                default);
            foreach (var row in page)
            {
                yield return row;
            }

            if (page.Count < pageSize)
            {
                break;
            }

            skip += pageSize;
        }
    }

    /// <summary>
    /// Duplicate FIDs count once, and an empty selection falls back to the full feature count.
    /// </summary>
    private static long GetExpectedFeatureCount(ExportPlanDescriptor plan, LayerExportDescriptor export,
        GdbReadNative.LayerInfo source)
    {
        if (plan.Request.Scope != PreviewerExportScope.SelectedFeatures)
        {
            return source.FeatureCount;
        }

        var fids = plan.Request.FeatureIds?.Distinct().ToArray() ?? Array.Empty<long>();
        return fids.Length != 0
            ? GdbReadNative.ReadFeaturesByFids(export.SourcePath, source.Index, fids, false, default).Count
            : source.FeatureCount;
    }

    /// <summary>
    /// Selected output may hold rows in a different order. Each source row is matched against any
    /// remaining target row with equivalent values, and that target row is then removed. A source
    /// row with no match, or target rows left over, fails. The whole target layer is read as one
    /// page; checked throws OverflowException if its count exceeds int.MaxValue.
    /// </summary>
    private static void ValidateSelectedLayerAttributeValues(ExportPlanDescriptor plan, LayerExportDescriptor export,
        GdbReadNative.LayerInfo source, GdbReadNative.LayerInfo target, string targetPath)
    {
        var fids = plan.Request.FeatureIds?.Distinct().ToArray() ?? Array.Empty<long>();
        if (fids.Length == 0 || source.Fields.Count == 0)
        {
            return;
        }

        var sourceRows = GdbReadNative.ReadFeaturesByFids(export.SourcePath, source.Index, fids, false, default).ToList();
        var remainingTargetRows = new List<GdbReadNative.FeatureRow>(GdbReadNative.ReadAttributePage(targetPath,
            target.Index, target.Fields.Count, 0L, checked((int)target.FeatureCount), default));
        foreach (var sourceRow in sourceRows)
        {
            var dbf = targetPath.EndsWith(".shp", StringComparison.OrdinalIgnoreCase);
            var matchIndex = remainingTargetRows.FindIndex(targetRow =>
                AttributeRowsEquivalent(sourceRow, targetRow, source.Fields, dbf));
            if (matchIndex < 0)
            {
                // The reported field comes from comparing with the first remaining target row, so
                // it is a hint, not necessarily the row the source should have matched.
                var mismatch = remainingTargetRows.Count == 0
                    ? -1
                    : FindFirstAttributeMismatch(sourceRow, remainingTargetRows[0], source.Fields, dbf);
                var detail = mismatch >= 0 && mismatch < source.Fields.Count
                    ? $"，首个不一致字段 [{source.Fields[mismatch].Name}]"
                    : string.Empty;
                throw new InvalidDataException(
                    $"导出完整性校验失败：图层 [{export.OutputLayerName}] 的选中要素属性值不一致{detail}。正式输出未替换。");
            }

            remainingTargetRows.RemoveAt(matchIndex);
        }

        if (remainingTargetRows.Count != 0)
        {
            throw new InvalidDataException($"导出完整性校验失败：图层 [{export.OutputLayerName}] 包含未请求的属性记录。正式输出未替换。");
        }
    }

    /// <summary>
    /// Compares by position using the source field types. Rows with different column counts are
    /// unequal.
    /// </summary>
    private static bool AttributeRowsEquivalent(GdbReadNative.FeatureRow source, GdbReadNative.FeatureRow target,
        IReadOnlyList<GdbReadNative.FieldInfo> fields, bool dbf)
    {
        if (source.Values.Length != target.Values.Length)
        {
            return false;
        }

        for (var i = 0; i < source.Values.Length; i++)
        {
            if (!AreExportValuesEquivalent(source.Values[i], target.Values[i], fields[i].OgrType, dbf))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A return of -1 means either no difference or different lengths; the caller then leaves out
    /// the field detail.
    /// </summary>
    private static int FindFirstAttributeMismatch(GdbReadNative.FeatureRow source, GdbReadNative.FeatureRow target,
        IReadOnlyList<GdbReadNative.FieldInfo> fields, bool dbf)
    {
        if (source.Values.Length != target.Values.Length)
        {
            return -1;
        }

        for (var i = 0; i < source.Values.Length; i++)
        {
            if (!AreExportValuesEquivalent(source.Values[i], target.Values[i], fields[i].OgrType, dbf))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Reads source and target in matching 512-row pages at the same offsets and compares cell by
    /// cell, so whole-layer output must keep row order. With 1300 features, (1300 + 511) / 512 = 3
    /// pages are read, at offsets 0, 512 and 1024. Layers with no features or no fields are
    /// skipped.
    /// </summary>
    private static void ValidateLayerAttributeValues(LayerExportDescriptor export, GdbReadNative.LayerInfo source,
        GdbReadNative.LayerInfo target, string targetPath)
    {
        if (source.FeatureCount == 0L || source.Fields.Count == 0)
        {
            return;
        }

        const int pageSize = 512;
        var pageCount = (source.FeatureCount + pageSize - 1L) / pageSize;
        foreach (var page in Enumerable.Range(0, checked((int)pageCount)).Select(index => (long)index))
        {
            var offset = page * pageSize;
            var sourceRows = GdbReadNative.ReadAttributePage(export.SourcePath, source.Index, source.Fields.Count,
                offset, pageSize, default);
            var targetRows = GdbReadNative.ReadAttributePage(targetPath, target.Index, target.Fields.Count, offset,
                pageSize, default);
            if (sourceRows.Count != targetRows.Count)
            {
                throw new InvalidDataException(
                    $"导出完整性校验失败：图层 [{export.OutputLayerName}] 第 {page + 1L:N0} 个校验页行数不一致。正式输出未替换。");
            }

            for (var row = 0; row < sourceRows.Count; row++)
            {
                var sourceValues = sourceRows[row].Values;
                var targetValues = targetRows[row].Values;
                if (sourceValues.Length != targetValues.Length)
                {
                    throw new InvalidDataException($"导出完整性校验失败：图层 [{export.OutputLayerName}] 属性列数不一致。正式输出未替换。");
                }

                for (var column = 0; column < sourceValues.Length; column++)
                {
                    if (!AreExportValuesEquivalent(sourceValues[column], targetValues[column],
                            source.Fields[column].OgrType, targetPath.EndsWith(".shp", StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidDataException(
                            $"导出完整性校验失败：图层 [{export.OutputLayerName}] 字段 [{source.Fields[column].Name}] 的属性值不一致（源={sourceValues[column] ?? "<null>"}，目标={targetValues[column] ?? "<null>"}）。正式输出未替换。");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Blank values (null, empty or whitespace) on both sides are equal for every type code except
    /// 4. Under code 4 they are equal only when the target is a DBF. Otherwise a lone null never
    /// equals text. For codes 0, 2 and 12, values that both parse as doubles are equal within a
    /// tolerance. Everything else must match exactly, except a date read back as that date at
    /// midnight and DBF text cut to its field width.
    /// </summary>
    private static bool AreExportValuesEquivalent(string? source, string? target, int ogrType, bool dbf = false)
    {
        if (ogrType != 4 && string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(target))
        {
            return true;
        }

        if (dbf && string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(target))
        {
            return true;
        }

        if (source is null || target is null)
        {
            return source == target;
        }

        var numeric = ogrType is 0 or 2 or 12;
        if (numeric
            && double.TryParse(source, NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
            && double.TryParse(target, NumberStyles.Float, CultureInfo.InvariantCulture, out var right))
        {
            // The tolerance is the larger of an absolute floor and a share of the larger
            // magnitude: 1e-9 or 1e-12 × magnitude for GDB, 1e-7 for both terms in DBF. DBF
            // example: 123456.7 against 123456.71 differ by 0.01, and the tolerance is about
            // 0.0123, so they match.
            var relative = dbf ? 1e-07 : 1e-12;
            var tolerance = Math.Max(dbf ? 1e-07 : 1e-09, Math.Max(Math.Abs(left), Math.Abs(right)) * relative);
            return Math.Abs(left - right) <= tolerance;
        }

        return string.Equals(source, target, StringComparison.Ordinal)
               || ogrType == 9 && string.Equals(source + " 00:00:00", target, StringComparison.Ordinal)
               || dbf && ogrType == 4 && target.Length > 0 && source.StartsWith(target, StringComparison.Ordinal);
    }

    /// <summary>
    /// Skipped for empty or non-spatial layers. Both extents must be finite or both non-finite.
    /// When finite, each edge may differ by 1e-10 × the largest width or height (at least 1), plus
    /// 1e-8. A layer 100000 units wide therefore allows about 0.00001001 per edge.
    /// </summary>
    private static void ValidateLayerExtent(LayerExportDescriptor export, GdbReadNative.LayerInfo source,
        GdbReadNative.LayerInfo target, string targetPath)
    {
        if (source.FeatureCount == 0L || source.GeomType == GdbReadNative.OgrGeomType.None)
        {
            return;
        }

        var sourceExtent = GdbReadNative.GetLayerExtent(export.SourcePath, source.Index);
        var targetExtent = GdbReadNative.GetLayerExtent(targetPath, target.Index);
        var sourceFinite = IsFiniteExtent(sourceExtent);
        var targetFinite = IsFiniteExtent(targetExtent);
        if (sourceFinite != targetFinite)
        {
            throw new InvalidDataException($"导出完整性校验失败：图层 [{export.OutputLayerName}] 的有效几何状态不一致。正式输出未替换。");
        }

        if (!sourceFinite)
        {
            return;
        }

        var span = Math.Max(1d, Math.Max(
            Math.Max(Math.Abs(sourceExtent.MaxX - sourceExtent.MinX), Math.Abs(sourceExtent.MaxY - sourceExtent.MinY)),
            Math.Max(Math.Abs(targetExtent.MaxX - targetExtent.MinX), Math.Abs(targetExtent.MaxY - targetExtent.MinY))));
        var tolerance = span * 1e-10 + 1e-08;
        if (Math.Abs(sourceExtent.MinX - targetExtent.MinX) > tolerance
            || Math.Abs(sourceExtent.MinY - targetExtent.MinY) > tolerance
            || Math.Abs(sourceExtent.MaxX - targetExtent.MaxX) > tolerance
            || Math.Abs(sourceExtent.MaxY - targetExtent.MaxY) > tolerance)
        {
            throw new InvalidDataException($"导出完整性校验失败：图层 [{export.OutputLayerName}] 空间范围不一致。正式输出未替换。");
        }
    }

    private static bool IsFiniteExtent(GdbReadNative.LayerExtent extent) =>
        double.IsFinite(extent.MinX) && double.IsFinite(extent.MinY)
        && double.IsFinite(extent.MaxX) && double.IsFinite(extent.MaxY);

    /// <summary>
    /// Single and multi forms of point, line and polygon are interchangeable. Every other type
    /// matches only itself; its enum value is offset by 100 to keep it apart from families 1 to 3.
    /// </summary>
    private static bool AreGeometryTypesEquivalent(GdbReadNative.OgrGeomType source, GdbReadNative.OgrGeomType target)
    {
        static int Family(GdbReadNative.OgrGeomType type) => type switch
        {
            GdbReadNative.OgrGeomType.Point or GdbReadNative.OgrGeomType.MultiPoint => 1,
            GdbReadNative.OgrGeomType.LineString or GdbReadNative.OgrGeomType.MultiLineString => 2,
            GdbReadNative.OgrGeomType.Polygon or GdbReadNative.OgrGeomType.MultiPolygon => 3,
            _ => (int)type + 100,
        };

        return Family(source) == Family(target);
    }

    /// <summary>
    /// Uses the same normalisation as DestinationMatchesSource; paths that cannot be resolved
    /// compare unequal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks one of four write routes. A whole FileGdb is copied file by file. A whole personal
    /// geodatabase goes through MdbExporter. Several layers bound for one GDB also go through
    /// MdbExporter. Everything else goes through the per-layer native export. Returns the number of
    /// layers written.
    /// </summary>
    private int ExecuteExportPlanCore(ExportPlanDescriptor plan)
    {
        if (plan.Request.Scope == PreviewerExportScope.DataSource && plan.Format == PreviewerExportFormat.FileGdb
            && Descriptor.Kind == PreviewerDataSourceKind.FileGdb)
        {
            // Opening every file for shared reading first fails early, naming the file, when
            // another process holds an exclusive lock, before any copying starts.
            EnsureFileGdbSnapshotReadable(_path);
            // Deleting any existing folder at the temporary path makes the copy start from empty.
            if (Directory.Exists(plan.DestinationPath))
            {
                Directory.Delete(plan.DestinationPath, true);
            }

            CopyDirectory(_path, plan.DestinationPath);
            // The count comes from this session's cached snapshot, not from the copy.
            return GetLayers().Count;
        }

        if (plan.Request.Scope == PreviewerExportScope.DataSource && plan.Format == PreviewerExportFormat.FileGdb
            && Descriptor.Kind == PreviewerDataSourceKind.PersonalGdb)
        {
            return ExportWholeToGdb(plan.DestinationPath);
        }

        if (plan.Format == PreviewerExportFormat.FileGdb && plan.Layers.Count > 1)
        {
            return ExportLayersToGdb(plan.Layers, plan.DestinationPath);
        }

        return ExecuteLayerExports(plan);
    }

    /// <summary>
    /// Only IOException is rewrapped with the file path; access-denied errors propagate unchanged.
    /// </summary>
    private static void EnsureFileGdbSnapshotReadable(string path)
    {
        foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                _ = stream.Length;
            }
            catch (IOException exception)
            {
                throw new IOException("FileGDB 正被写入或存在独占锁，无法生成一致快照：" + file, exception);
            }
        }
    }

    /// <summary>
    /// Builds a dot-prefixed sibling of the destination with a random GUID suffix, in the same
    /// folder so it can later be moved into place. For example, /out/roads.shp becomes
    /// /out/.roads.tmp-&lt;guid&gt;.shp, and any non-Shapefile target ends in .gdb. A destination
    /// with no file name falls back to 'export'.
    /// </summary>
    private static string BuildTemporaryDestinationPath(PreviewerExportFormat format, string destinationPath)
    {
        var fullPath = Path.GetFullPath(destinationPath);
        var trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var directory = Path.GetDirectoryName(trimmed) ?? Environment.CurrentDirectory;
        var baseName = Path.GetFileNameWithoutExtension(trimmed);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "export";
        }

        var suffix = ".tmp-" + Guid.NewGuid().ToString("N");
        return format != PreviewerExportFormat.Shapefile
            ? Path.Combine(directory, "." + baseName + suffix + ".gdb")
            : Path.Combine(directory, "." + baseName + suffix + ".shp");
    }

    /// <summary>
    /// Multi-layer Shapefile output and GDB output are folders swapped by directory move. A single
    /// Shapefile is a set of sibling files swapped under a transaction marker.
    /// </summary>
    private static void ReplaceTemporaryDestination(ExportPlanDescriptor plan, string temporaryPath,
        List<DataSourceIssueDescriptor> resultIssues)
    {
        if (plan.Format == PreviewerExportFormat.Shapefile)
        {
            if (plan.Layers.Count > 1)
            {
                ReplaceDirectory(ShapefileFolderFor(temporaryPath), ShapefileFolderFor(plan.DestinationPath), resultIssues);
                return;
            }

            ReplaceShapefileSet(temporaryPath, plan.DestinationPath, resultIssues);
            return;
        }

        ReplaceDirectory(temporaryPath, plan.DestinationPath, resultIssues);
    }

    /// <summary>
    /// Best effort: errors are swallowed so they never hide the exception that triggered cleanup.
    /// For Shapefile, both the file set and a possible multi-layer folder are removed.
    /// </summary>
    private static void CleanupTemporaryDestination(ExportPlanDescriptor plan, string temporaryPath)
    {
        try
        {
            if (plan.Format == PreviewerExportFormat.Shapefile)
            {
                DeleteShapefileSet(temporaryPath);
                var folder = ShapefileFolderFor(temporaryPath);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                return;
            }

            if (Directory.Exists(temporaryPath))
            {
                Directory.Delete(temporaryPath, true);
            }
            else if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves the current destination, folder or file, aside to a .backup-GUID sibling, then moves
    /// the temporary folder into place. If either move fails and nothing now occupies the
    /// destination, the backup is moved back before rethrowing. The backup is deleted only after a
    /// successful swap, and a failure there is just a warning because the new output is already in
    /// place.
    /// </summary>
    private static void ReplaceDirectory(string temporaryPath, string destinationPath,
        List<DataSourceIssueDescriptor> resultIssues)
    {
        if (!Directory.Exists(temporaryPath))
        {
            throw new DirectoryNotFoundException("临时导出目录不存在：" + temporaryPath);
        }

        var backupPath = destinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + ".backup-" + Guid.NewGuid().ToString("N");
        var backedUpDirectory = false;
        var backedUpFile = false;
        try
        {
            if (Directory.Exists(destinationPath))
            {
                Directory.Move(destinationPath, backupPath);
                backedUpDirectory = true;
            }
            else if (File.Exists(destinationPath))
            {
                File.Move(destinationPath, backupPath);
                backedUpFile = true;
            }

            Directory.Move(temporaryPath, destinationPath);
        }
        catch
        {
            if (!Directory.Exists(destinationPath) && !File.Exists(destinationPath))
            {
                if (backedUpDirectory && Directory.Exists(backupPath))
                {
                    Directory.Move(backupPath, destinationPath);
                }
                else if (backedUpFile && File.Exists(backupPath))
                {
                    File.Move(backupPath, destinationPath);
                }
            }
            throw;
        }

        try
        {
            if (backedUpDirectory && Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
            }
            else if (backedUpFile && File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }
        }
        catch (Exception exception)
        {
            AddExportResultWarning(resultIssues, "export.commit.backup-cleanup-failed", "正式结果已提交，但旧目标备份清理失败：", exception);
        }
    }

    private static string ShapefileFolderFor(string path)
    {
        var fullPath = Path.GetFullPath(path);
        return Path.Combine(Path.GetDirectoryName(fullPath) ?? Environment.CurrentDirectory,
            Path.GetFileNameWithoutExtension(fullPath));
    }

    /// <summary>
    /// Swaps a file set such as roads.shp and roads.dbf in steps recorded in a JSON marker beside
    /// the destination. Phase prepared comes first, backed-up after the old files move into a
    /// backup folder, and committed after the new files move in. A leftover marker from an
    /// interrupted run is resolved first. On failure the marker is used to restore the old set;
    /// after commit the backup and marker are removed, with failures reported only as warnings.
    /// </summary>
    private static void ReplaceShapefileSet(string temporaryPath, string destinationPath,
        List<DataSourceIssueDescriptor> resultIssues)
    {
        var temporaryFullPath = Path.GetFullPath(temporaryPath);
        var destinationFullPath = Path.GetFullPath(destinationPath);
        var temporaryDirectory = Path.GetDirectoryName(temporaryFullPath);
        var destinationDirectory = Path.GetDirectoryName(destinationFullPath);
        if (string.IsNullOrWhiteSpace(temporaryDirectory) || string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new InvalidOperationException("Shapefile 导出路径无效。");
        }

        var temporaryBaseName = Path.GetFileNameWithoutExtension(temporaryFullPath);
        var destinationBaseName = Path.GetFileNameWithoutExtension(destinationFullPath);
        RecoverPendingShapefileTransaction(destinationFullPath, resultIssues);
        var temporaryFiles = Directory.GetFiles(temporaryDirectory, temporaryBaseName + ".*");
        if (temporaryFiles.Length == 0
            || !temporaryFiles.Any(file => file.EndsWith(".shp", StringComparison.OrdinalIgnoreCase)))
        {
            throw new FileNotFoundException("临时 Shapefile 未生成主文件。", temporaryPath);
        }

        Directory.CreateDirectory(destinationDirectory);
        var backupDirectory = Path.Combine(destinationDirectory,
            "." + destinationBaseName + ".backup-" + Guid.NewGuid().ToString("N"));
        var transactionPath = GetShapefileTransactionPath(destinationFullPath);
        var existingFiles = Directory.GetFiles(destinationDirectory, destinationBaseName + ".*");
        var movedFiles = new List<string>();
        WriteShapefileTransaction(transactionPath, new ShapefileTransaction(backupDirectory, "prepared"));
        try
        {
            if (existingFiles.Length != 0)
            {
                Directory.CreateDirectory(backupDirectory);
                foreach (var file in existingFiles)
                {
                    File.Move(file, Path.Combine(backupDirectory, Path.GetFileName(file)));
                }
            }

            WriteShapefileTransaction(transactionPath, new ShapefileTransaction(backupDirectory, "backed-up"));
            foreach (var file in temporaryFiles)
            {
                // The extension is everything after the temporary base name, so multi-part endings
                // carry over: .roads.tmp-<guid>.shp.xml becomes roads.shp.xml.
                var extension = Path.GetFileName(file).Substring(temporaryBaseName.Length);
                var target = Path.Combine(destinationDirectory, destinationBaseName + extension);
                File.Move(file, target);
                movedFiles.Add(target);
                // When the named environment variable equals 1, the move stops after the first
                // file with a simulated interruption. The marker is left in phase backed-up for
                // the next run to roll back.
                if (movedFiles.Count == 1
                    && string.Equals(Environment.GetEnvironmentVariable("GDBPREVIEWER_TEST_SHAPEFILE_COMMIT_CRASH"), "1",
                        StringComparison.Ordinal))
                {
                    throw new ShapefileCommitCrashSimulationException();
                }
            }

            WriteShapefileTransaction(transactionPath, new ShapefileTransaction(backupDirectory, "committed"));
        }
        catch (ShapefileCommitCrashSimulationException)
        {
            // The simulated interruption skips the recovery below, so the marker stays as an
            // interrupted process would leave it.
            throw;
        }
        catch
        {
            RecoverPendingShapefileTransaction(destinationFullPath, resultIssues);
            throw;
        }

        try
        {
            if (Directory.Exists(backupDirectory))
            {
                Directory.Delete(backupDirectory, true);
            }
        }
        catch (Exception exception)
        {
            AddExportResultWarning(resultIssues, "export.commit.backup-cleanup-failed", "正式结果已提交，但旧 Shapefile 备份清理失败：", exception);
        }

        try
        {
            if (File.Exists(transactionPath))
            {
                File.Delete(transactionPath);
            }
        }
        catch (Exception exception)
        {
            AddExportResultWarning(resultIssues, "export.commit.marker-cleanup-failed", "正式结果已提交，但事务标记清理失败：", exception);
        }
    }

    /// <summary>
    /// Does nothing without a marker. A committed marker only needs its backup folder and marker
    /// deleted. Any other phase is rolled back. In phase backed-up, every current file with the
    /// base name is deleted first, since new files may have been partly moved in. Then backed-up
    /// files are moved back with overwrite, the backup folder and marker are removed, and a warning
    /// is recorded. Phase prepared skips the deletion because the old files may still be in place.
    /// </summary>
    internal static void RecoverPendingShapefileTransaction(string destinationPath,
        List<DataSourceIssueDescriptor>? issues)
    {
        var fullPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullPath) ?? Environment.CurrentDirectory;
        var baseName = Path.GetFileNameWithoutExtension(fullPath);
        var transactionPath = GetShapefileTransactionPath(fullPath);
        if (!File.Exists(transactionPath))
        {
            return;
        }

        // An unreadable or null marker throws and leaves both the files and the marker as they
        // are.
        var transaction = JsonSerializer.Deserialize<ShapefileTransaction>(File.ReadAllText(transactionPath))
                          ?? throw new InvalidDataException("Shapefile 事务标记无效：" + transactionPath);
        if (string.Equals(transaction.Phase, "committed", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (Directory.Exists(transaction.BackupDirectory))
                {
                    Directory.Delete(transaction.BackupDirectory, true);
                }

                File.Delete(transactionPath);
            }
            catch (Exception exception)
            {
                // With no issue list given, this warning goes to a throwaway list and is not
                // reported.
                AddExportResultWarning(issues ?? new List<DataSourceIssueDescriptor>(),
                    "export.commit.recovery-cleanup-failed", "已提交结果可用，但上次事务残留清理失败：", exception);
                return;
            }

            issues?.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "export.commit.recovered-committed",
                DataSourceIssueScope.Export, "已完成上次中断导出的提交清理。", null, null));
            return;
        }

        if (string.Equals(transaction.Phase, "backed-up", StringComparison.OrdinalIgnoreCase))
        {
            // The marker and the backup folder start with a dot and the folder is a directory, so
            // neither matches this file search and both survive the deletion.
            foreach (var file in Directory.GetFiles(directory, baseName + ".*"))
            {
                File.Delete(file);
            }
        }

        if (Directory.Exists(transaction.BackupDirectory))
        {
            foreach (var file in Directory.GetFiles(transaction.BackupDirectory))
            {
                File.Move(file, Path.Combine(directory, Path.GetFileName(file)), true);
            }

            Directory.Delete(transaction.BackupDirectory, true);
        }

        File.Delete(transactionPath);
        issues?.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "export.commit.recovered-rollback",
            DataSourceIssueScope.Export, "已恢复上次中断前的 Shapefile 文件集合。", null, null));
    }

    /// <summary>
    /// One marker per destination base name, so exports to different Shapefiles in the same folder
    /// do not share a marker.
    /// </summary>
    private static string GetShapefileTransactionPath(string destinationPath)
    {
        var fullPath = Path.GetFullPath(destinationPath);
        return Path.Combine(Path.GetDirectoryName(fullPath) ?? Environment.CurrentDirectory,
            "." + Path.GetFileNameWithoutExtension(fullPath) + ".gdbpreviewer-transaction.json");
    }

    /// <summary>
    /// Writes the marker to a unique temporary file, flushes it to disk, then renames it over the
    /// old marker. The marker on disk is therefore replaced as a whole instead of being rewritten
    /// in place. The finally removes the temporary file only when the rename did not happen.
    /// </summary>
    private static void WriteShapefileTransaction(string path, ShapefileTransaction transaction)
    {
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(transaction);
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }

            File.Move(temporaryPath, path, true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Deletes every sibling sharing the base name; a missing folder is ignored.
    /// </summary>
    private static void DeleteShapefileSet(string shapefilePath)
    {
        var fullPath = Path.GetFullPath(shapefilePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        var baseName = Path.GetFileNameWithoutExtension(fullPath);
        foreach (var file in Directory.GetFiles(directory, baseName + ".*"))
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Whole-layer exports sum the current source feature counts, with negative counts as 0.
    /// Selected exports count the FIDs that still read back. Returns null when no planned layer
    /// resolves, and the message then leaves the figure out.
    /// </summary>
    private long? EstimateExportFeatureCount(ExportPlanDescriptor plan, List<DataSourceIssueDescriptor> resultIssues)
    {
        if (plan.Request.Scope == PreviewerExportScope.SelectedFeatures)
        {
            return CountReadableSelectedFeatures(plan, resultIssues);
        }

        var total = 0L;
        var found = false;
        var layersBySource = new Dictionary<string, IReadOnlyList<GdbReadNative.LayerInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var export in plan.Layers)
        {
            if (!layersBySource.TryGetValue(export.SourcePath, out var sourceLayers))
            {
                sourceLayers = GdbReadNative.ReadLayers(export.SourcePath);
                layersBySource[export.SourcePath] = sourceLayers;
            }

            var source = sourceLayers.FirstOrDefault(candidate => candidate.Index == export.LayerIndex)
                         ?? sourceLayers.FirstOrDefault(candidate =>
                             string.Equals(candidate.Name, export.SourceLayerName, StringComparison.OrdinalIgnoreCase));
            if (source is not null)
            {
                total += Math.Max(0L, source.FeatureCount);
                found = true;
            }
        }

        return found ? total : null;
    }

    /// <summary>
    /// Only a single-layer selection is counted. When the source is this session's own path it
    /// reads through this session; otherwise it opens a short-lived session on the other source,
    /// with the kind guessed from the extension. Read errors become a warning and null.
    /// </summary>
    private long? CountReadableSelectedFeatures(ExportPlanDescriptor plan, List<DataSourceIssueDescriptor> resultIssues)
    {
        if (plan.Layers.Count != 1 || plan.Request.FeatureIds is null || plan.Request.FeatureIds.Count == 0)
        {
            return null;
        }

        var export = plan.Layers[0];
        var fids = plan.Request.FeatureIds.Distinct().ToArray();
        try
        {
            if (string.Equals(Path.GetFullPath(export.SourcePath), Path.GetFullPath(_path),
                    StringComparison.OrdinalIgnoreCase))
            {
                return ReadFeaturesByFids(export.LayerIndex, fids).Count;
            }

            using var session = NativeDataSourceGateway.Open(export.SourcePath, GuessKind(export.SourcePath));
            return session.ReadFeaturesByFids(export.LayerIndex, fids).Count;
        }
        catch (Exception exception)
        {
            resultIssues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning,
                "export.result.feature-count-unavailable", DataSourceIssueScope.Export,
                "导出已完成，但无法核验选中要素的可读数量：" + exception.Message, export.LayerIndex, export.SourceLayerName));
            return null;
        }
    }

    /// <summary>
    /// Sums the source field counts, not the mapped output fields; null when no layer resolves.
    /// </summary>
    private long? EstimateExportFieldCount(ExportPlanDescriptor plan)
    {
        var total = 0L;
        var found = false;
        var layersBySource = new Dictionary<string, IReadOnlyList<GdbReadNative.LayerInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var export in plan.Layers)
        {
            if (!layersBySource.TryGetValue(export.SourcePath, out var sourceLayers))
            {
                sourceLayers = GdbReadNative.ReadLayers(export.SourcePath);
                layersBySource[export.SourcePath] = sourceLayers;
            }

            var source = sourceLayers.FirstOrDefault(candidate => candidate.Index == export.LayerIndex)
                         ?? sourceLayers.FirstOrDefault(candidate =>
                             string.Equals(candidate.Name, export.SourceLayerName, StringComparison.OrdinalIgnoreCase));
            if (source is not null)
            {
                total += source.Fields.Count;
                found = true;
            }
        }

        return found ? total : null;
    }

    /// <summary>
    /// Counts plan issues whose code contains skipped, invalid or not-spatial, such as
    /// export.layer.skipped-not-spatial and export.layer.invalid. It counts issues, so a layer with
    /// two matching issues counts twice.
    /// </summary>
    private static int CountSkippedLayers(ExportPlanDescriptor plan) =>
        plan.Issues.Count(issue => issue.Code.Contains("skipped", StringComparison.OrdinalIgnoreCase)
                                   || issue.Code.Contains("invalid", StringComparison.OrdinalIgnoreCase)
                                   || issue.Code.Contains("not-spatial", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Multi-layer Shapefile output is reported as its folder; everything else as the destination
    /// path.
    /// </summary>
    private static string GetFinalDestinationPath(ExportPlanDescriptor plan) =>
        plan.Format != PreviewerExportFormat.Shapefile || plan.Layers.Count <= 1
            ? plan.DestinationPath
            : ShapefileFolderFor(plan.DestinationPath);

    /// <summary>
    /// Joins the counts that are present with a Chinese comma: layers always, features and fields
    /// when known, skipped items when above 0. The CRS, mapping and rename summaries and the output
    /// path follow, one per line.
    /// </summary>
    private static string BuildExportResultMessage(string destinationPath, int writtenLayers, long? featureCount,
        long? fieldCount, int skipped, string crsSummary, string fieldMappingSummary, string renameSummary)
    {
        var parts = new List<string> { $"已导出 {writtenLayers:N0} 个图层" };
        if (featureCount.HasValue)
        {
            parts.Add($"{featureCount.Value:N0} 个要素");
        }

        if (fieldCount.HasValue)
        {
            parts.Add($"{fieldCount.Value:N0} 个字段");
        }

        if (skipped > 0)
        {
            parts.Add($"跳过 {skipped:N0} 项");
        }

        return string.Join("，", parts)
               + $"。\n{crsSummary}\n{fieldMappingSummary}\n{renameSummary}\n输出位置：{destinationPath}";
    }

    /// <summary>
    /// Per-layer counts come from the sources as they are after the export, not from reading the
    /// output again.
    /// </summary>
    private static IReadOnlyList<ExportLayerResultDescriptor> BuildExportLayerResults(ExportPlanDescriptor plan)
    {
        var layersBySource = new Dictionary<string, IReadOnlyList<GdbReadNative.LayerInfo>>(StringComparer.OrdinalIgnoreCase);
        var results = new List<ExportLayerResultDescriptor>(plan.Layers.Count);
        foreach (var export in plan.Layers)
        {
            if (!layersBySource.TryGetValue(export.SourcePath, out var sourceLayers))
            {
                sourceLayers = ReadNativeLayers(export.SourcePath);
                layersBySource[export.SourcePath] = sourceLayers;
            }

            var source = sourceLayers.FirstOrDefault(layer => layer.Index == export.LayerIndex)
                         ?? sourceLayers.FirstOrDefault(layer =>
                             string.Equals(layer.Name, export.SourceLayerName, StringComparison.OrdinalIgnoreCase));
            var featureCount = source is null ? 0L : GetExpectedFeatureCount(plan, export, source);
            var fieldCount = export.FieldMappings?.Count ?? source?.Fields.Count ?? 0;
            results.Add(new ExportLayerResultDescriptor(export.SourcePath, export.SourceLayerName,
                export.OutputLayerName, featureCount, fieldCount,
                export.CrsPlan?.Status ?? ExportCrsStatus.NotApplicable, export.WasRenamed));
        }
        return results;
    }

    /// <summary>
    /// Selected-feature exports need at least one FID. The layer is found by index, then by name,
    /// in a fresh native catalog read. It must be spatial according to the snapshot metadata. A
    /// blank output name defaults to the sanitised layer name, and a blank source path to this
    /// session's path.
    /// </summary>
    private void AddSingleLayerExportRequest(ExportRequestDescriptor request, List<LayerExportDescriptor> layers,
        List<DataSourceIssueDescriptor> issues)
    {
        if (request.Scope == PreviewerExportScope.SelectedFeatures
            && (request.FeatureIds is null || request.FeatureIds.Count == 0))
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.selected-features.empty",
                DataSourceIssueScope.Export, "未提供可导出的选中要素标识。", null, null));
            return;
        }

        var layer = ResolveRequestedLayer(request, issues);
        if (layer is null)
        {
            return;
        }

        if (!GetLayerMetadata(layer.Index).Capability.CanExportSpatial)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.layer.not-spatial",
                DataSourceIssueScope.Export, "当前图层没有可导出的空间几何。", layer.Index, layer.Name));
            return;
        }

        layers.Add(new LayerExportDescriptor(
            string.IsNullOrWhiteSpace(request.SourcePath) ? _path : request.SourcePath,
            layer.Index, layer.Name,
            string.IsNullOrWhiteSpace(request.OutputLayerName) ? MakeSafeFileName(layer.Name) : request.OutputLayerName,
            null, null, false));
    }

    /// <summary>
    /// Entries without a source path or layer name are skipped with a warning. Output names are
    /// sanitised and compared ignoring case. Under Reject a clash is an error and the entry is
    /// dropped; otherwise a suffix starting at _2 is appended. Example: entries named Roads, roads
    /// and Roads yield Roads, roads_2 and Roads_3, the last two marked renamed.
    /// </summary>
    private void AddBatchLayerExportRequests(ExportRequestDescriptor request, List<LayerExportDescriptor> layers,
        List<DataSourceIssueDescriptor> issues)
    {
        if (request.Layers is null || request.Layers.Count == 0)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.layers.empty",
                DataSourceIssueScope.Export, "没有可导出的图层。", null, null));
            return;
        }

        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in request.Layers)
        {
            if (string.IsNullOrWhiteSpace(layer.SourcePath) || string.IsNullOrWhiteSpace(layer.SourceLayerName))
            {
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Warning, "export.layer.invalid",
                    DataSourceIssueScope.Export, "已跳过来源不完整的图层。", layer.LayerIndex, layer.SourceLayerName));
                continue;
            }

            var baseName = MakeSafeFileName(layer.OutputLayerName);
            var outputName = baseName;
            var suffix = 2;
            if (!usedNames.Add(outputName))
            {
                if (request.NameConflictPolicy == ExportNameConflictPolicy.Reject)
                {
                    issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.layer.name-conflict",
                        DataSourceIssueScope.Export, "目标图层名称冲突：" + baseName, layer.LayerIndex,
                        layer.SourceLayerName));
                    continue;
                }

                do
                {
                    outputName = baseName + "_" + (suffix++).ToString(CultureInfo.InvariantCulture);
                } while (!usedNames.Add(outputName));
            }

            layers.Add(layer with
            {
                OutputLayerName = outputName,
                WasRenamed = !string.Equals(baseName, outputName, StringComparison.OrdinalIgnoreCase)
            });
        }

        if (layers.Count == 0)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.layers.none-exportable",
                DataSourceIssueScope.Export, "所选项中没有可导出的空间图层。", null, null));
        }
    }

    /// <summary>
    /// Whole-source export is GDB-only. Non-spatial layers become info issues whose codes contain
    /// skipped-not-spatial, which CountSkippedLayers later counts. An empty layer list is an error
    /// only for Shapefile sources.
    /// </summary>
    private void AddDataSourceExportRequests(ExportRequestDescriptor request, List<LayerExportDescriptor> layers,
        List<DataSourceIssueDescriptor> issues)
    {
        if (request.Format != PreviewerExportFormat.FileGdb)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.datasource.format",
                DataSourceIssueScope.Export, "整库导出当前仅支持文件地理数据库。", null, null));
            return;
        }

        foreach (var layer in GetLayers())
        {
            if (!BuildLayerCapability(layer).CanExportSpatial)
            {
                issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Info, "export.layer.skipped-not-spatial",
                    DataSourceIssueScope.Export, "已跳过非空间图层：" + layer.Name, layer.Index, layer.Name));
            }
            else
            {
                layers.Add(new LayerExportDescriptor(_path, layer.Index, layer.Name, MakeSafeFileName(layer.Name),
                    null, null, false));
            }
        }

        if (Descriptor.Kind == PreviewerDataSourceKind.Shapefile && layers.Count == 0)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.datasource.no-spatial-layers",
                DataSourceIssueScope.Export, "当前数据源没有可导出的空间图层。", null, null));
        }
    }

    /// <summary>
    /// Reads the native catalog fresh instead of using the snapshot. The index wins when it exists;
    /// the name is tried only when the index is absent or unknown.
    /// </summary>
    private GdbReadNative.LayerInfo? ResolveRequestedLayer(ExportRequestDescriptor request,
        List<DataSourceIssueDescriptor> issues)
    {
        var nativeLayers = ReadNativeLayers();
        GdbReadNative.LayerInfo? layer = null;
        if (request.LayerIndex.HasValue)
        {
            layer = nativeLayers.FirstOrDefault(l => l.Index == request.LayerIndex.Value);
        }

        if (layer is null && !string.IsNullOrWhiteSpace(request.SourceLayerName))
        {
            layer = nativeLayers.FirstOrDefault(l =>
                string.Equals(l.Name, request.SourceLayerName, StringComparison.OrdinalIgnoreCase));
        }

        if (layer is null)
        {
            issues.Add(new DataSourceIssueDescriptor(DataSourceIssueSeverity.Error, "export.layer.not-found",
                DataSourceIssueScope.Export, "无法定位要导出的图层。", request.LayerIndex, request.SourceLayerName));
        }

        return layer;
    }

    /// <summary>
    /// For multi-layer Shapefile output, each layer is exported whole into a folder named after the
    /// destination base name, ignoring the selection and output layer name. For a single layer, a
    /// whole-layer GDB export with an assigned CRS goes through MdbExporter, the only route here
    /// that is passed the assigned WKT. Everything else goes to the native exporter, with the
    /// selected FIDs when the scope is SelectedFeatures.
    /// </summary>
    private int ExecuteLayerExports(ExportPlanDescriptor plan)
    {
        if (plan.Layers.Count == 0)
        {
            return 0;
        }

        if (plan.Format == PreviewerExportFormat.Shapefile && plan.Layers.Count > 1)
        {
            var parent = Path.GetDirectoryName(plan.DestinationPath) ?? "";
            var folderName = Path.GetFileNameWithoutExtension(plan.DestinationPath);
            var folder = Path.Combine(parent, folderName);
            Directory.CreateDirectory(folder);
            foreach (var layer in plan.Layers)
            {
                GdbReadNative.ExportFeatures(layer.SourcePath, layer.SourceLayerName, null,
                    Path.Combine(folder, MakeSafeFileName(layer.OutputLayerName) + ".shp"), "shp", null);
            }
            return plan.Layers.Count;
        }

        var export = plan.Layers[0];
        var fids = plan.Request.Scope == PreviewerExportScope.SelectedFeatures ? plan.Request.FeatureIds : null;
        if (plan.Format == PreviewerExportFormat.FileGdb && (fids is null || fids.Count == 0)
            && export.CrsPlan?.Status == ExportCrsStatus.Assigned)
        {
            return ExportLayersToGdb(new[] { export }, plan.DestinationPath);
        }

        var destinationFormat = plan.Format == PreviewerExportFormat.Shapefile ? "shp" : "gdb";
        var outputLayerName = plan.Format == PreviewerExportFormat.Shapefile ? null : export.OutputLayerName;
        // Both branches reach the same native exporter; the first goes through ExportFeatures with
        // this session's path.
        if (string.Equals(Path.GetFullPath(export.SourcePath), Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase))
        {
            ExportFeatures(export.SourceLayerName, fids, plan.DestinationPath, destinationFormat, outputLayerName);
        }
        else
        {
            GdbReadNative.ExportFeatures(export.SourcePath, export.SourceLayerName, fids, plan.DestinationPath,
                destinationFormat, outputLayerName);
        }

        return 1;
    }

    /// <summary>
    /// Decided by extension only: .shp and .mdb are recognised, and anything else is treated as a
    /// FileGdb folder.
    /// </summary>
    internal static PreviewerDataSourceKind GuessKind(string path)
    {
        if (path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
        {
            return PreviewerDataSourceKind.Shapefile;
        }

        if (path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
        {
            return PreviewerDataSourceKind.PersonalGdb;
        }

        return PreviewerDataSourceKind.FileGdb;
    }

    /// <summary>
    /// Recursive copy that overwrites existing files. It copies whatever the source holds at that
    /// moment, after EnsureFileGdbSnapshotReadable has checked for locks.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
        }

        foreach (var directory in Directory.GetDirectories(sourceDir))
        {
            CopyDirectory(directory, Path.Combine(destDir, Path.GetFileName(directory)));
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in file names on the current platform with '_' and
    /// trims the result. Blank input, or a result that trims to nothing, becomes 'export'. For
    /// example, 'Roads/Main' becomes 'Roads_Main'.
    /// </summary>
    private static string MakeSafeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "export";
        }

        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim();
        return safe.Length != 0 ? safe : "export";
    }

    /// <summary>
    /// Carries the conflicts found by the in-write recheck out of the writer callbacks;
    /// ApplyAttributeChangeSet turns them into a conflict result.
    /// </summary>
    private sealed class OptimisticConflictException : Exception
    {
        internal OptimisticConflictException(IReadOnlyList<AttributeChangeConflictDescriptor> conflicts)
            : base("提交前检测到属性并发冲突。")
        {
            Conflicts = conflicts;
        }

        internal IReadOnlyList<AttributeChangeConflictDescriptor> Conflicts { get; }
    }

    /// <summary>
    /// An immutable view of one catalog read plus a metadata cache owned by this snapshot.
    /// Replacing the snapshot discards that cache with it.
    /// </summary>
    private sealed class LayerSnapshot
    {
        public LayerSnapshot(string sourceFingerprint, IReadOnlyList<GdbReadNative.LayerInfo> nativeLayers,
            IReadOnlyDictionary<int, GdbReadNative.LayerInfo> nativeLayersByIndex, IReadOnlyList<LayerDescriptor> layers,
            IReadOnlyDictionary<int, LayerDescriptor> layersByIndex, IReadOnlyList<LayerCatalogDescriptor> catalog)
        {
            SourceFingerprint = sourceFingerprint;
            NativeLayers = nativeLayers;
            NativeLayersByIndex = nativeLayersByIndex;
            Layers = layers;
            LayersByIndex = layersByIndex;
            Catalog = catalog;
        }

        /// <summary>
        /// The Lazy values allow one metadata build per index for this snapshot, even under
        /// concurrent first access.
        /// </summary>
        public ConcurrentDictionary<int, Lazy<LayerMetadataDescriptor>> MetadataByIndex { get; } = new();

        public string SourceFingerprint { get; }

        public IReadOnlyList<GdbReadNative.LayerInfo> NativeLayers { get; }

        public IReadOnlyDictionary<int, GdbReadNative.LayerInfo> NativeLayersByIndex { get; }

        public IReadOnlyList<LayerDescriptor> Layers { get; }

        public IReadOnlyDictionary<int, LayerDescriptor> LayersByIndex { get; }

        public IReadOnlyList<LayerCatalogDescriptor> Catalog { get; }
    }

    /// <summary>
    /// A single-flight flag. TrySchedule claims _running with a compare-exchange and starts the
    /// action on the thread pool, and finally releases the flag even if the action throws. A call
    /// made while the flag is set returns false, and its action is never run.
    /// </summary>
    private sealed class BackgroundRefreshGate
    {
        private int _running;

        public bool IsRunning => Volatile.Read(ref _running) != 0;

        public bool TrySchedule(Action action)
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return false;
            }

            Task.Run(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    Volatile.Write(ref _running, 0);
                }
            });
            return true;
        }
    }

    /// <summary>
    /// Serialized as the JSON marker; Phase is prepared, backed-up or committed.
    /// </summary>
    private sealed record ShapefileTransaction(string BackupDirectory, string Phase);

    /// <summary>
    /// Derives from IOException but is caught and rethrown ahead of the general catch in
    /// ReplaceShapefileSet, so no recovery runs for it.
    /// </summary>
    private sealed class ShapefileCommitCrashSimulationException : IOException
    {
        public ShapefileCommitCrashSimulationException()
            : base("Simulated process interruption during Shapefile commit.")
        {
        }
    }
}
