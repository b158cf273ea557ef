/*
 * Runs a gather plan into a new file geodatabase as one transaction. A lock file keyed by the
 * target name serializes work on that target, and an abandoned staging copy is verified and
 * committed if one exists; otherwise the native writer fills a fresh hidden staging directory.
 * Verify then reopens the staging copy and compares catalog structure, record counts, spatial
 * references, attribute values page by page, full geometry and attachment binary digests against
 * each source. Only a copy with no Error issues is moved to the final path, and any staging
 * directory left behind is deleted. Progress is reported on one scale: the plan's objects plus two
 * units for verifying and committing.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal static class GatherExecutionService
{
    /// <summary>
    /// Moves the whole synchronous transaction onto the thread pool. A token that is already
    /// cancelled before the work starts yields a cancelled task instead of running Execute.
    /// </summary>
    public static Task<GatherResultDescriptor> ExecuteAsync(
        GatherPlanDescriptor plan,
        IProgress<GatherProgressDescriptor>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => Execute(plan, progress, cancellationToken), cancellationToken);
    }

    private static GatherResultDescriptor Execute(
        GatherPlanDescriptor plan,
        IProgress<GatherProgressDescriptor>? progress,
        CancellationToken cancellationToken)
    {
        // A plan that says it cannot run is a caller error and throws. Path problems, by contrast,
        // come back as a failed result.
        if (!plan.CanExecute) throw new InvalidOperationException("汇集计划不可执行。");

        // Checks the destination against every source root before anything touches the disk. Any
        // Error-severity issue returns a failed result carrying the first issue's message, and
        // nothing is created.
        var pathIssues = NewFileGdbPathPolicy.Validate(plan.Request.DestinationPath, plan.Request.Roots.Select(x => x.SourcePath));
        if (pathIssues.Any(x => x.Severity == DataSourceIssueSeverity.Error))
            return Failed(plan, pathIssues, pathIssues[0].Message);

        // Every name is derived from the full path, so the lock file and staging directories sit
        // beside the target. For a target named City.gdb the lock is ".City.gather.lock" and
        // staging directories are ".City.gather-<32 hex digits>.gdb" in the same folder.
        var finalPath = Path.GetFullPath(plan.Request.DestinationPath);
        var parent = Path.GetDirectoryName(finalPath)!;
        // CreateDirectory does nothing when the folder already exists. It must run before the lock
        // file is opened there.
        Directory.CreateDirectory(parent);
        var finalStem = Path.GetFileNameWithoutExtension(finalPath);
        var lockPath = Path.Combine(parent, $".{finalStem}.gather.lock");
        FileStream transactionLock;
        try
        {
            // FileShare.None makes the lock exclusive: while this handle is held, a second gather
            // for the same target, in this process or another, gets an IOException and is turned
            // into a busy result. Other exceptions from the open are not caught here.
            transactionLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return Failed(plan, [Error("gather.destination.busy", "另一个汇集任务正在写入同一目标。")], "另一个汇集任务正在写入同一目标。");
        }

        // The lock is held across both recovery and the fresh write, so one run can't recover a
        // staging directory while another run is still writing it.
        try
        {
            // A non-null result means an earlier staging copy was either committed or the
            // destination was rejected. In both cases no new write happens.
            var recovered = TryRecoverStaging(plan, finalPath, parent, finalStem, progress, cancellationToken);
            if (recovered is not null) return recovered;

            return ExecuteFresh(plan, finalPath, parent, finalStem, progress, cancellationToken);
        }
        finally
        {
            // The handle is closed before the delete because the file can't be removed while this
            // exclusive handle is open. A failed delete is only logged, and the next run reopens
            // the leftover file through OpenOrCreate.
            transactionLock.Dispose();
            try
            {
                File.Delete(lockPath);
            }
            catch (Exception ex)
            {
                DiagnosticsLog.RuntimeHealth($"清理汇集事务锁失败：{lockPath} - {ex.Message}");
            }
        }
    }

    private static GatherResultDescriptor ExecuteFresh(
        GatherPlanDescriptor plan,
        string finalPath,
        string parent,
        string finalStem,
        IProgress<GatherProgressDescriptor>? progress,
        CancellationToken cancellationToken)
    {
        // The N format gives 32 hex digits with no dashes, which is exactly the token
        // IsOwnedStagingPath accepts. That is how TryRecoverStaging later finds the directory of
        // an interrupted run.
        var stagingPath = Path.Combine(parent, $".{finalStem}.gather-{Guid.NewGuid():N}.gdb");
        // Only Create and Align items are written; Missing items are counted later as skipped.
        // totalWorkUnits reserves one unit for verification and one for commit: with 3 objects the
        // total is 5, verification reports 3/5, commit 4/5 and completion 5/5.
        var objectCount = plan.Items.Count(x => x.State is GatherPlanItemState.Create or GatherPlanItemState.Align);
        var totalWorkUnits = objectCount + 2;
        var timer = Stopwatch.StartNew();
        DiagnosticsLog.RuntimeHealth($"汇集事务开始：target={finalPath}, staging={stagingPath}, items={objectCount}");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The writer's progress passes through WriteProgressAdapter, so its reports use the
            // same total as the verify and commit steps.
            var writeResult = GeodatabaseGatherNativeWriter.ExecuteToPath(
                plan,
                stagingPath,
                new WriteProgressAdapter(progress, totalWorkUnits),
                cancellationToken);
            DiagnosticsLog.RuntimeHealth($"汇集写入完成：staging={stagingPath}, elapsedMs={timer.ElapsedMilliseconds}");
            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, objectCount, totalWorkUnits, "正在核验目标 GDB");
            // Verification reopens the staging directory from disk instead of relying on the
            // writer's result, so what was written is checked against the sources.
            var issues = Verify(plan, stagingPath, progress, objectCount, totalWorkUnits, cancellationToken);
            DiagnosticsLog.RuntimeHealth($"汇集核验完成：staging={stagingPath}, elapsedMs={timer.ElapsedMilliseconds}, issues={issues.Count}");
            // Warnings do not block the commit; they are carried into the committed result's
            // Issues.
            if (issues.Any(x => x.Severity == DataSourceIssueSeverity.Error))
                return Failed(plan, issues, "汇集完整性验证失败；未提交目标 GDB。");

            // The destination is checked again right before the move, after a possibly long write
            // and verification, so the check reflects the destination as it is at commit time.
            var outputIssues = NewFileGdbPathPolicy.Validate(finalPath, plan.Request.Roots.Select(x => x.SourcePath));
            if (outputIssues.Any(x => x.Severity == DataSourceIssueSeverity.Error)) return Failed(plan, outputIssues, outputIssues[0].Message);

            Report(progress, objectCount + 1, totalWorkUnits, "正在提交目标 GDB");
            // Directory.Move is the commit step: a rename within the same parent folder.
            // Afterwards the staging path no longer exists, so the DeleteStaging call in the
            // finally block finds nothing to remove.
            Directory.Move(stagingPath, finalPath);
            Report(progress, totalWorkUnits, totalWorkUnits, "汇集完成");
            DiagnosticsLog.RuntimeHealth($"汇集事务提交：target={finalPath}, elapsedMs={timer.ElapsedMilliseconds}");
            var skippedCount = plan.Items.Count(x => x.State == GatherPlanItemState.Missing);
            // The writer's counts are kept. Only the final path, skipped count, verification
            // issues, message and Committed flag are replaced.
            return writeResult with
            {
                DestinationPath = finalPath,
                SkippedItemCount = skippedCount,
                Issues = issues,
                Message = $"汇集完成 · {writeResult.GatheredItemCount:N0} 个对象 · 跳过 {skippedCount:N0} 个对象",
                Committed = true
            };
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, is logged and rethrown unchanged, so the
            // caller sees the original exception. The staging copy is still removed by the finally
            // block.
            DiagnosticsLog.RuntimeHealth($"汇集事务失败：target={finalPath}, staging={stagingPath}, elapsedMs={timer.ElapsedMilliseconds}, error={ex.Message}");
            throw;
        }
        finally
        {
            // Runs on every exit. After a failed verification or a rejected destination it removes
            // the unverified copy; after a commit it does nothing.
            DeleteStaging(stagingPath);
        }
    }

    private static GatherResultDescriptor? TryRecoverStaging(
        GatherPlanDescriptor plan,
        string finalPath,
        string parent,
        string finalStem,
        IProgress<GatherProgressDescriptor>? progress,
        CancellationToken cancellationToken)
    {
        // A staging directory counts as abandoned only when neither it nor any of its top-level
        // files was written during the last two minutes.
        const int StaleAfterMinutes = 2;
        var stagingPattern = $".{finalStem}.gather-*.gdb";
        string[] candidates;
        try
        {
            // Only directories with the owned-name shape that are old enough are considered,
            // newest first, so the most recent abandoned copy is tried before older ones. An IO or
            // access failure while listing returns null, and the caller falls back to a fresh
            // write.
            candidates = Directory.EnumerateDirectories(parent, stagingPattern, SearchOption.TopDirectoryOnly)
                .Where(path => IsOwnedStagingPath(finalStem, path))
                .Where(path => LatestWriteUtc(path) <= DateTime.UtcNow.AddMinutes(-StaleAfterMinutes))
                .OrderByDescending(LatestWriteUtc)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Uses the same work-unit scale as ExecuteFresh. The writing units count as already done
        // because the copy exists.
        var objectCount = plan.Items.Count(x => x.State is GatherPlanItemState.Create or GatherPlanItemState.Align);
        var totalWorkUnits = objectCount + 2;
        foreach (var stagingPath in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DiagnosticsLog.RuntimeHealth($"发现可恢复汇集临时 GDB：target={finalPath}, staging={stagingPath}");
            try
            {
                Report(progress, objectCount, totalWorkUnits, "正在恢复并核验目标 GDB");
                // A recovered copy must pass the same full verification as a fresh write. A copy
                // with Error issues is deleted, and the next candidate is tried.
                var issues = Verify(plan, stagingPath, progress, objectCount, totalWorkUnits, cancellationToken);
                if (issues.Any(issue => issue.Severity == DataSourceIssueSeverity.Error))
                {
                    DiagnosticsLog.RuntimeHealth($"汇集临时 GDB 恢复核验失败：staging={stagingPath}");
                    DeleteStaging(stagingPath);
                    continue;
                }

                // A rejected destination ends the run with a failed result. The verified candidate
                // is left on disk, so a later run can try it again.
                var outputIssues = NewFileGdbPathPolicy.Validate(finalPath, plan.Request.Roots.Select(x => x.SourcePath));
                if (outputIssues.Any(issue => issue.Severity == DataSourceIssueSeverity.Error))
                    return Failed(plan, outputIssues, outputIssues[0].Message);

                Report(progress, objectCount + 1, totalWorkUnits, "正在提交恢复结果");
                // After one candidate is committed, the others are deleted. Candidates already
                // deleted after failed checks are skipped by the existence test in DeleteStaging.
                Directory.Move(stagingPath, finalPath);
                foreach (var stale in candidates.Where(path => !path.Equals(stagingPath, StringComparison.OrdinalIgnoreCase)))
                    DeleteStaging(stale);
                Report(progress, totalWorkUnits, totalWorkUnits, "汇集完成");
                var skippedCount = plan.Items.Count(x => x.State == GatherPlanItemState.Missing);
                DiagnosticsLog.RuntimeHealth($"汇集临时 GDB 已恢复提交：target={finalPath}, staging={stagingPath}");
                // The writer's result is not available here, so the gathered count is the plan's
                // Create and Align count.
                return new GatherResultDescriptor(
                    true,
                    finalPath,
                    objectCount,
                    skippedCount,
                    issues,
                    $"汇集完成 · {objectCount:N0} 个对象 · 跳过 {skippedCount:N0} 个对象",
                    true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates without deleting the current candidate, so it stays
                // available for a later recovery.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure while verifying or committing a candidate is logged, the
                // candidate is deleted, and the loop moves on to the next one.
                DiagnosticsLog.RuntimeHealth($"汇集临时 GDB 无法恢复：staging={stagingPath}, error={ex.Message}");
                DeleteStaging(stagingPath);
            }
        }

        // Null tells Execute that nothing was recovered and a fresh write must run.
        return null;
    }

    /// <summary>
    /// Compares the staging copy with the plan and the sources and returns every issue found;
    /// mismatches are returned as issues, not thrown. Progress stays at completedWorkUnits
    /// throughout, and only the message changes.
    /// </summary>
    private static IReadOnlyList<DataSourceIssueDescriptor> Verify(
        GatherPlanDescriptor plan,
        string stagingPath,
        IProgress<GatherProgressDescriptor>? progress,
        int completedWorkUnits,
        int totalWorkUnits,
        CancellationToken cancellationToken)
    {
        var issues = new List<DataSourceIssueDescriptor>();
        Report(progress, completedWorkUnits, totalWorkUnits, "正在核验目录");
        // The target session stays open for the whole check, because catalog, metadata, attribute
        // and extent reads all go through it.
        using var target = PreviewerRuntime.Kernel.Open(stagingPath);
        // Without a semantic session the structure check can't run. A single Error is returned and
        // no data is compared.
        if (target is not IGeodatabaseSemanticSession targetSemantics)
            return [Error("gather.verify.semantic-session", "目标 GDB 无法读取完整语义目录。")];

        var semantics = targetSemantics.ReadGeodatabaseSemantics();
        // Issues from reading the target's catalog are kept as they are, so an Error there also
        // blocks the commit.
        issues.AddRange(semantics.Issues);
        var expectedItems = plan.Items.Where(x => x.State is GatherPlanItemState.Create or GatherPlanItemState.Align).ToArray();
        foreach (var expected in expectedItems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, completedWorkUnits, totalWorkUnits, $"正在核验结构 · {expected.TargetCatalogPath}");
            // Objects are matched by kind and by target name, ignoring case. A missing object is
            // an Error, and the remaining structure checks for it are skipped.
            var actual = semantics.Items.FirstOrDefault(actual =>
                actual.Kind == expected.Kind &&
                string.Equals(actual.Name, expected.TargetName, StringComparison.OrdinalIgnoreCase));
            if (actual is null)
            {
                issues.Add(Error("gather.verify.object-missing", $"目标缺少对象：{expected.TargetCatalogPath}"));
                continue;
            }

            // Domains and attribute rules are compared through CanonicalDomain. Differences in XML
            // layout or in the order of coded values don't count, but any change in the extracted
            // values does.
            if (expected.Kind is GeodatabaseObjectKind.Domain or GeodatabaseObjectKind.AttributeRule &&
                !string.Equals(CanonicalDomain(expected.SourceDefinitionXml), CanonicalDomain(actual.DefinitionXml), StringComparison.Ordinal))
            {
                issues.Add(Error("gather.verify.domain-definition", $"字段域定义不一致：{expected.TargetName}"));
            }

            if (expected.Kind is GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.Table or GeodatabaseObjectKind.AttachmentTable)
            {
                // Checks that domains from the same source are still referenced after renaming. If
                // the source definition XML contains a domain's source name, the target definition
                // must contain that domain's target name. The check is a case-insensitive text
                // search, not a parse.
                foreach (var domain in expectedItems.Where(x => x.SourcePath.Equals(expected.SourcePath, StringComparison.OrdinalIgnoreCase) &&
                                                                x.Kind is GeodatabaseObjectKind.Domain or GeodatabaseObjectKind.AttributeRule))
                {
                    if (expected.SourceDefinitionXml.Contains(domain.SourceName, StringComparison.OrdinalIgnoreCase) &&
                        !actual.DefinitionXml.Contains(domain.TargetName, StringComparison.OrdinalIgnoreCase))
                        issues.Add(Error("gather.verify.domain-binding", $"字段域绑定不一致：{expected.TargetCatalogPath} -> {domain.TargetName}"));
                }
            }

            if (expected.Kind is GeodatabaseObjectKind.RelationshipClass or GeodatabaseObjectKind.AttachmentRelationshipClass)
            {
                // Applies the same text-search rule to relationship classes. Each table, feature
                // class or attachment table from the same source that the source definition names
                // must appear under its target name in the target definition.
                foreach (var relationship in expectedItems.Where(x => x.SourcePath.Equals(expected.SourcePath, StringComparison.OrdinalIgnoreCase) &&
                                                                      x.Kind is GeodatabaseObjectKind.Table or GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.AttachmentTable))
                {
                    if (expected.SourceDefinitionXml.Contains(relationship.SourceName, StringComparison.OrdinalIgnoreCase) &&
                        !actual.DefinitionXml.Contains(relationship.TargetName, StringComparison.OrdinalIgnoreCase))
                        issues.Add(Error("gather.verify.relationship-endpoint", $"关系端点映射不一致：{expected.TargetName} -> {relationship.TargetName}"));
                }
            }
        }

        // Only catalog entries with a layer index carry data. Grouping by source path below opens
        // each source geodatabase once for all of its objects.
        var targetLayers = ((IDataSourceCatalogSession)target).GetLayerCatalog().Where(x => x.LayerIndex is not null).ToArray();
        // Native layer info supplies spatial reference WKT keyed by layer index, for the
        // comparison below.
        var targetLayerInfo = GdbReadNative.ReadLayers(stagingPath).ToDictionary(x => x.Index);
        foreach (var sourceGroup in expectedItems
                     .Where(x => x.Kind is GeodatabaseObjectKind.Table or GeodatabaseObjectKind.FeatureClass or GeodatabaseObjectKind.AttachmentTable)
                     .GroupBy(x => x.SourcePath, StringComparer.OrdinalIgnoreCase))
        {
            using var source = PreviewerRuntime.Kernel.Open(sourceGroup.Key);
            var sourceLayers = ((IDataSourceCatalogSession)source).GetLayerCatalog().Where(x => x.LayerIndex is not null).ToArray();
            var sourceLayerInfo = GdbReadNative.ReadLayers(sourceGroup.Key).ToDictionary(x => x.Index);
            foreach (var expected in sourceGroup)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Report(progress, completedWorkUnits, totalWorkUnits, $"正在核验数据 · {expected.TargetCatalogPath}");
                var sourceEntry = Find(sourceLayers, expected.SourceCatalogPath, expected.SourceName);
                var targetEntry = Find(targetLayers, expected.TargetCatalogPath, expected.TargetName);
                // An item without a data layer on either side is skipped here without adding an
                // issue.
                if (sourceEntry?.LayerIndex is not int sourceIndex || targetEntry?.LayerIndex is not int targetIndex) continue;
                var sourceMetadata = ((IDataSourceCatalogSession)source).GetLayerMetadata(sourceIndex);
                var targetMetadata = ((IDataSourceCatalogSession)target).GetLayerMetadata(targetIndex);
                if (sourceMetadata.FeatureCount != targetMetadata.FeatureCount) issues.Add(Error("gather.verify.record-count", $"记录数不一致：{expected.TargetCatalogPath}"));
                if (sourceMetadata.GeometryKind != targetMetadata.GeometryKind) issues.Add(Error("gather.verify.geometry-kind", $"几何类型不一致：{expected.TargetCatalogPath}"));
                // The WKT from the native reader is preferred. The metadata's spatial reference
                // name is used only when that layer index is absent from the native info.
                var sourceSpatialReference = sourceLayerInfo.TryGetValue(sourceIndex, out var sourceInfoItem) ? sourceInfoItem.SpatialRefWkt : sourceMetadata.SpatialReferenceName;
                var targetSpatialReference = targetLayerInfo.TryGetValue(targetIndex, out var targetInfoItem) ? targetInfoItem.SpatialRefWkt : targetMetadata.SpatialReferenceName;
                if (!GdbReadNative.AreSpatialReferencesEquivalent(sourceSpatialReference, targetSpatialReference))
                    issues.Add(Error("gather.verify.spatial-reference", $"空间参考不一致：{expected.TargetCatalogPath}"));
                // Fields must agree on name and native type, in the same order. The attribute
                // comparison reads columns by position, so it runs only when this holds.
                var sourceTypes = sourceMetadata.Fields.Select(x => (x.Name, x.NativeType)).ToArray();
                var targetTypes = targetMetadata.Fields.Select(x => (x.Name, x.NativeType)).ToArray();
                if (!sourceTypes.SequenceEqual(targetTypes))
                {
                    issues.Add(Error("gather.verify.fields", $"字段模式不一致：{expected.TargetCatalogPath}"));
                }
                else
                {
                    ValidateAttributeValues(source, target, sourceIndex, targetIndex, sourceMetadata, expected.TargetCatalogPath, issues, cancellationToken,
                        (page, pages) => Report(progress, completedWorkUnits, totalWorkUnits, $"正在核验属性 · {expected.TargetCatalogPath} · {page:N0}/{pages:N0}"));
                }
                // Geometry is compared even when the fields differ, because it is read through a
                // separate native page reader.
                ValidateGeometry(sourceGroup.Key, stagingPath, source, target, sourceIndex, targetIndex, sourceMetadata, targetMetadata, expected.TargetCatalogPath, issues, cancellationToken,
                    (page, pages) => Report(progress, completedWorkUnits, totalWorkUnits, $"正在核验几何 · {expected.TargetCatalogPath} · {page:N0}/{pages:N0}"));
                // Only attachment tables get binary content checks.
                if (expected.Kind == GeodatabaseObjectKind.AttachmentTable)
                    ValidateBinaryFields(source, target, expected, sourceMetadata, targetMetadata, issues, cancellationToken);
            }
        }

        return issues;
    }

    private static void ValidateBinaryFields(
        IDataSourceSession source,
        IDataSourceSession target,
        GatherPlanItemDescriptor expected,
        LayerMetadataDescriptor sourceMetadata,
        LayerMetadataDescriptor targetMetadata,
        List<DataSourceIssueDescriptor> issues,
        CancellationToken cancellationToken)
    {
        // Both sessions must be able to digest binary content. If either can't, one Error is added
        // and no field is checked.
        if (source is not IGeodatabaseBinaryContentSession sourceBinary ||
            target is not IGeodatabaseBinaryContentSession targetBinary)
        {
            issues.Add(Error("gather.verify.binary-session", "附件二进制内容无法验证：" + expected.TargetCatalogPath));
            return;
        }
        // Fields of native type 8 are the ones digested. The target field is matched by name,
        // ignoring case, and must have the same type; otherwise a missing-field Error is added.
        foreach (var sourceField in sourceMetadata.Fields.Where(x => x.NativeType == 8))
        {
            var targetField = targetMetadata.Fields.FirstOrDefault(x =>
                x.Name.Equals(sourceField.Name, StringComparison.OrdinalIgnoreCase) && x.NativeType == 8);
            if (targetField is null)
            {
                issues.Add(Error("gather.verify.binary-field", "附件二进制字段缺失：" + expected.TargetCatalogPath + "." + sourceField.Name));
                continue;
            }
            // The source is addressed by its native name and the target by its target name,
            // because the table may have been renamed. The two digests must match as exact
            // strings.
            var sourceDigest = sourceBinary.ComputeBinaryFieldDigest(expected.SourceNativeName, sourceField.Name, cancellationToken);
            var targetDigest = targetBinary.ComputeBinaryFieldDigest(expected.TargetName, targetField.Name, cancellationToken);
            if (!string.Equals(sourceDigest, targetDigest, StringComparison.Ordinal))
            {
                issues.Add(Error("gather.verify.binary-content", "附件二进制内容不一致：" + expected.TargetCatalogPath + "." + sourceField.Name));
            }
        }
    }

    /// <summary>
    /// Compares attribute pages of 512 rows from both layers, position by position, and stops at
    /// the first problem, so at most one attribute issue is added per layer. Both sides are read
    /// with the source metadata's field count.
    /// </summary>
    private static void ValidateAttributeValues(
        IDataSourceSession source,
        IDataSourceSession target,
        int sourceIndex,
        int targetIndex,
        LayerMetadataDescriptor metadata,
        string targetCatalogPath,
        List<DataSourceIssueDescriptor> issues,
        CancellationToken cancellationToken,
        Action<int, long>? pageProgress = null)
    {
        const int PageSize = 512;
        // Ceiling division: 1,025 records give (1025 + 511) / 512 = 3 pages, and 0 records give no
        // pages and no check. The int.MaxValue guard keeps the later casts of the page number to
        // int from overflowing.
        var pageCount = (metadata.FeatureCount + PageSize - 1) / PageSize;
        if (pageCount > int.MaxValue)
        {
            issues.Add(Error("gather.verify.too-many-pages", "对象过大，无法完成全量属性验证：" + targetCatalogPath));
            return;
        }
        for (var pageNumber = 0L; pageNumber < pageCount; pageNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            pageProgress?.Invoke((int)pageNumber + 1, pageCount);
            var sourcePage = ((IDataSourceAttributeSession)source).ReadAttributePage(new AttributePageRequest(
                sourceIndex, (int)pageNumber, PageSize, metadata.Fields.Count), cancellationToken);
            var targetPage = ((IDataSourceAttributeSession)target).ReadAttributePage(new AttributePageRequest(
                targetIndex, (int)pageNumber, PageSize, metadata.Fields.Count), cancellationToken);
            // A read Error on either side ends the check with one issue naming the page, and no
            // values of that page are compared.
            if (sourcePage.Issues.Any(x => x.Severity == DataSourceIssueSeverity.Error) ||
                targetPage.Issues.Any(x => x.Severity == DataSourceIssueSeverity.Error))
            {
                issues.Add(Error("gather.verify.attribute-read", $"属性验证读取失败：{targetCatalogPath} 第 {pageNumber + 1:N0} 页"));
                return;
            }
            // Rows are paired by position, which relies on both layers returning their rows in the
            // same order.
            if (sourcePage.Rows.Count != targetPage.Rows.Count)
            {
                issues.Add(Error("gather.verify.attribute-page-count", $"属性页行数不一致：{targetCatalogPath} 第 {pageNumber + 1:N0} 页"));
                return;
            }
            for (var rowIndex = 0; rowIndex < sourcePage.Rows.Count; rowIndex++)
            {
                var sourceValues = sourcePage.Rows[rowIndex].Values;
                var targetValues = targetPage.Rows[rowIndex].Values;
                if (sourceValues.Count != targetValues.Count)
                {
                    issues.Add(Error("gather.verify.attribute-column-count", "属性列数不一致：" + targetCatalogPath));
                    return;
                }
                for (var column = 0; column < sourceValues.Count; column++)
                {
                    // Columns beyond the metadata's field list get type -1, which turns off
                    // numeric tolerance, and use their index as the name.
                    var nativeType = column < metadata.Fields.Count ? metadata.Fields[column].NativeType : -1;
                    var fieldName = column < metadata.Fields.Count ? metadata.Fields[column].Name : column.ToString();
                    // Shape_Area and Shape_Length are skipped here; geometry itself is compared in
                    // ValidateGeometry. The reported row number is 1-based across pages: the
                    // fourth row of the third page is 2 × 512 + 3 + 1 = 1,028.
                    if (!IsGeometryMeasurementField(fieldName) && !ValuesEquivalent(sourceValues[column], targetValues[column], nativeType))
                    {
                        issues.Add(Error("gather.verify.attribute-value", $"属性值不一致：{targetCatalogPath} 第 {pageNumber * PageSize + rowIndex + 1:N0} 行，字段 {fieldName}（源={sourceValues[column] ?? "<null>"}，目标={targetValues[column] ?? "<null>"}，类型={nativeType}）"));
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides whether two attribute strings match. Exact ordinal equality is tried first, then
    /// blank equivalence, then a relative numeric tolerance for native types 0, 2 and 12; every
    /// other case must match exactly.
    /// </summary>
    private static bool ValuesEquivalent(string? source, string? target, int nativeType)
    {
        if (string.Equals(source, target, StringComparison.Ordinal)) return true;
        // For every native type except 4, null, empty and whitespace-only values count as the
        // same, so null on one side and an empty string on the other pass.
        if (nativeType != 4 && string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(target)) return true;
        // For type 4, a null and an empty string get this far and count as different. The same
        // holds for null against any non-blank value.
        if (source is null || target is null) return false;
        // Values are parsed with the invariant culture. The tolerance is 1e-12 of the larger
        // magnitude, but never below 1e-9: 1000000 and 1000000.0000001 differ by 1e-7 against a
        // tolerance of 1e-6 and match, while 0.1 and 0.1000001 differ by 1e-7 against 1e-9 and
        // don't. Text that fails to parse is a mismatch.
        if (nativeType is 0 or 2 or 12 &&
            double.TryParse(source, NumberStyles.Float, CultureInfo.InvariantCulture, out var left) &&
            double.TryParse(target, NumberStyles.Float, CultureInfo.InvariantCulture, out var right))
        {
            var magnitude = Math.Max(Math.Abs(left), Math.Abs(right));
            var tolerance = Math.Max(1e-9, magnitude * 1e-12);
            return Math.Abs(left - right) <= tolerance;
        }
        return false;
    }

    private static bool IsGeometryMeasurementField(string fieldName) =>
        fieldName.Equals("Shape_Area", StringComparison.OrdinalIgnoreCase) ||
        fieldName.Equals("Shape_Length", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Skips layers without geometry, then compares every geometry row. A content mismatch is an
    /// Error and hides any extent difference; an extent difference with matching geometry is only a
    /// Warning.
    /// </summary>
    private static void ValidateGeometry(
        string sourcePath,
        string targetPath,
        IDataSourceSession source,
        IDataSourceSession target,
        int sourceIndex,
        int targetIndex,
        LayerMetadataDescriptor sourceMetadata,
        LayerMetadataDescriptor targetMetadata,
        string targetCatalogPath,
        List<DataSourceIssueDescriptor> issues,
        CancellationToken cancellationToken,
        Action<int, long>? pageProgress = null)
    {
        if (sourceMetadata.GeometryKind == PreviewerGeometryKind.None) return;

        // Extents are read before the row comparison. One side having a valid extent while the
        // other doesn't also counts as an extent mismatch.
        var sourceHasExtent = TryGetExtent(source, sourceIndex, out var sourceExtent);
        var targetHasExtent = TryGetExtent(target, targetIndex, out var targetExtent);
        var extentMismatch = sourceHasExtent != targetHasExtent ||
                             (sourceHasExtent && !ExtentsEquivalent(sourceExtent, targetExtent));

        if (!GeometryRowsEquivalent(
                sourcePath,
                targetPath,
                sourceIndex,
                targetIndex,
                sourceMetadata.FeatureCount,
                cancellationToken,
                pageProgress,
                out var geometryDetail))
        {
            issues.Add(Error("gather.verify.geometry-content", $"全量几何内容不一致：{targetCatalogPath}；{geometryDetail}"));
            return;
        }
        if (extentMismatch)
            issues.Add(Warning("gather.verify.extent-normalized", "源目录范围与全量几何不一致，目标已按真实几何重建范围：" + targetCatalogPath));
    }

    /// <summary>
    /// Any exception from the extent read is treated as having no extent. An invalid extent also
    /// returns false, although its value is still written to the out parameter.
    /// </summary>
    private static bool TryGetExtent(IDataSourceSession session, int layerIndex, out LayerExtent extent)
    {
        try
        {
            extent = ((IDataSourceCatalogSession)session).GetLayerExtent(layerIndex);
            return extent.IsValid;
        }
        catch
        {
            extent = default;
            return false;
        }
    }

    /// <summary>
    /// Reads both layers in pages of 256 features, at the same offsets, through the native reader
    /// and compares the rows by position. The first mismatch sets detail to a 1-based page or row
    /// number and returns false.
    /// </summary>
    private static bool GeometryRowsEquivalent(
        string sourcePath,
        string targetPath,
        int sourceIndex,
        int targetIndex,
        long featureCount,
        CancellationToken cancellationToken,
        Action<int, long>? pageProgress,
        out string detail)
    {
        const int PageSize = 256;
        // Uses the same ceiling division as the attribute check: 300 features give (300 + 255) /
        // 256 = 2 pages.
        var pageCount = (featureCount + PageSize - 1) / PageSize;
        if (pageCount > int.MaxValue)
        {
            detail = "对象过大，无法完成有界分页验证";
            return false;
        }
        for (var pageNumber = 0L; pageNumber < pageCount; pageNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            pageProgress?.Invoke((int)pageNumber + 1, pageCount);
            var offset = pageNumber * PageSize;
            var sourcePage = GdbReadNative.ReadGeometryPage(sourcePath, sourceIndex, offset, PageSize, cancellationToken);
            var targetPage = GdbReadNative.ReadGeometryPage(targetPath, targetIndex, offset, PageSize, cancellationToken);
            if (sourcePage.Count != targetPage.Count)
            {
                detail = $"第 {pageNumber + 1:N0} 页行数不一致";
                return false;
            }
            for (var row = 0; row < sourcePage.Count; row++)
            {
                if (!GeometryEquivalent(sourcePage[row].Wkb, targetPage[row].Wkb))
                {
                    detail = $"第 {pageNumber * PageSize + row + 1:N0} 行不一致";
                    return false;
                }
            }
        }
        // Detail is empty only on success; it is meant to be read only when false is returned.
        detail = string.Empty;
        return true;
    }

    /// <summary>
    /// Treats any WKB shorter than the 5-byte header (byte-order flag plus 4-byte type) as empty,
    /// and two empty values as equal. Family and coordinate dimension are compared from the header
    /// before the full parse, and parts are then matched without regard to order.
    /// </summary>
    private static bool GeometryEquivalent(byte[]? sourceWkb, byte[]? targetWkb)
    {
        var sourceEmpty = sourceWkb is null || sourceWkb.Length < 5;
        var targetEmpty = targetWkb is null || targetWkb.Length < 5;
        if (sourceEmpty || targetEmpty) return sourceEmpty && targetEmpty;

        if (GeometryFamily(sourceWkb!) != GeometryFamily(targetWkb!) ||
            GeometryDimensions(sourceWkb!) != GeometryDimensions(targetWkb!))
            return false;

        var source = WkbReader.Parse(sourceWkb!);
        var target = WkbReader.Parse(targetWkb!);
        // A parse failure on both sides counts as equal; a failure on one side counts as unequal.
        if (source is null || target is null) return source is null && target is null;

        // Each point is wrapped as a one-point part, so points, lines and rings all go through
        // MatchParts. Lines may run in either direction; rings may also start at any vertex.
        return MatchParts(source.Points.Select(x => (IReadOnlyList<(double X, double Y)>)[x]).ToArray(), target.Points.Select(x => (IReadOnlyList<(double X, double Y)>)[x]).ToArray(), cyclic: false)
            && MatchParts(source.Lines, target.Lines, cyclic: false)
            && MatchParts(source.Rings, target.Rings, cyclic: true);
    }

    /// <summary>
    /// Pairs each source part with the first unused target part that is equivalent. Part order
    /// doesn't matter, but each target part is used only once: source [A, B] against target [B, A]
    /// matches A to index 1 and B to index 0.
    /// </summary>
    private static bool MatchParts(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> source,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> target,
        bool cyclic)
    {
        if (source.Count != target.Count) return false;
        var used = new bool[target.Count];
        foreach (var left in source)
        {
            var match = -1;
            for (var index = 0; index < target.Count; index++)
            {
                if (used[index] || !PartEquivalent(left, target[index], cyclic)) continue;
                match = index;
                break;
            }
            if (match < 0) return false;
            used[match] = true;
        }
        return true;
    }

    /// <summary>
    /// Parts of different length never match, and two empty parts always do. Lines are tried
    /// forward first, then reversed starting from the last vertex.
    /// </summary>
    private static bool PartEquivalent(
        IReadOnlyList<(double X, double Y)> source,
        IReadOnlyList<(double X, double Y)> target,
        bool cyclic)
    {
        if (source.Count != target.Count) return false;
        if (source.Count == 0) return true;
        if (!cyclic)
            return SequenceEquivalent(source, target, 0, 1) ||
                   SequenceEquivalent(source, target, target.Count - 1, -1);

        // Each target vertex equal to the first source vertex is tried as a start, in both
        // directions. Source [p, q, r] against target [q, r, p] starts at index 2 and reads
        // indexes 2, 0, 1 going forward.
        for (var start = 0; start < target.Count; start++)
        {
            if (!PointEquivalent(source[0], target[start])) continue;
            if (SequenceEquivalent(source, target, start, 1) ||
                SequenceEquivalent(source, target, start, -1))
                return true;
        }
        return false;
    }

    private static bool SequenceEquivalent(
        IReadOnlyList<(double X, double Y)> source,
        IReadOnlyList<(double X, double Y)> target,
        int start,
        int direction)
    {
        for (var index = 0; index < source.Count; index++)
        {
            // The modulo wraps forward walks, and the correction fixes negative remainders from
            // backward walks: start 0, direction -1, index 1 gives -1 % 3 = -1, which is corrected
            // to 2.
            var targetIndex = (start + direction * index) % target.Count;
            if (targetIndex < 0) targetIndex += target.Count;
            if (!PointEquivalent(source[index], target[targetIndex])) return false;
        }
        return true;
    }

    private static bool PointEquivalent((double X, double Y) left, (double X, double Y) right)
    {
        // The tolerance scales with the largest absolute coordinate of the pair, floored at 1,
        // plus 1e-9. Near 500000 it is 5e-7 + 1e-9; for coordinates under 1 it is about 1e-9. Both
        // X and Y must fall within it.
        var magnitude = Math.Max(1d, Math.Max(Math.Max(Math.Abs(left.X), Math.Abs(left.Y)), Math.Max(Math.Abs(right.X), Math.Abs(right.Y))));
        var tolerance = magnitude * 1e-12 + 1e-9;
        return Math.Abs(left.X - right.X) <= tolerance &&
               Math.Abs(left.Y - right.Y) <= tolerance;
    }

    /// <summary>
    /// Reads the WKB type code and returns 2, 3 or 4 coordinates. Z and M are recognized both from
    /// the high flag bits and from the ISO offsets: 1001 has Z, 2001 has M, and 3001 has both.
    /// </summary>
    private static int GeometryDimensions(byte[] wkb)
    {
        var type = WkbType(wkb);
        // Clearing the top three bits leaves the base code for the range tests.
        var baseType = type & 0x1FFFFFFF;
        var hasZ = (type & 0x80000000) != 0 || (baseType is >= 1000 and < 2000) || baseType >= 3000;
        var hasM = (type & 0x40000000) != 0 || (baseType is >= 2000 and < 3000) || baseType >= 3000;
        return 2 + (hasZ ? 1 : 0) + (hasM ? 1 : 0);
    }

    /// <summary>
    /// Reduces ISO codes to their simple code with modulo 1000, then maps that code to one of four
    /// families. For example, 1 and 4 (Point and MultiPoint in WKB) both give family 1, and every
    /// unlisted code gives family 4.
    /// </summary>
    private static int GeometryFamily(byte[] wkb)
    {
        var baseType = WkbType(wkb) & 0x1FFFFFFF;
        var simple = baseType >= 1000 ? baseType % 1000 : baseType;
        return simple switch
        {
            1 or 4 => 1,
            2 or 5 or 8 or 9 or 11 => 2,
            3 or 6 or 10 or 12 or 15 or 16 or 17 => 3,
            _ => 4
        };
    }

    /// <summary>
    /// The first WKB byte selects the byte order: 1 means little-endian, and any other value is
    /// read as big-endian.
    /// </summary>
    private static uint WkbType(byte[] wkb) =>
        wkb[0] == 1
            ? BinaryPrimitives.ReadUInt32LittleEndian(wkb.AsSpan(1, 4))
            : BinaryPrimitives.ReadUInt32BigEndian(wkb.AsSpan(1, 4));

    /// <summary>
    /// The tolerance scales with the larger width or height of the two extents, floored at 1. An
    /// extent 10000 units wide gets 10000 × 1e-10 + 1e-8 ≈ 1.01e-6 on each edge.
    /// </summary>
    private static bool ExtentsEquivalent(LayerExtent left, LayerExtent right)
    {
        var scale = Math.Max(
            1d,
            Math.Max(Math.Max(Math.Abs(left.MaxX - left.MinX), Math.Abs(left.MaxY - left.MinY)),
                     Math.Max(Math.Abs(right.MaxX - right.MinX), Math.Abs(right.MaxY - right.MinY))));
        var tolerance = scale * 1e-10 + 1e-8;
        return Math.Abs(left.MinX - right.MinX) <= tolerance &&
               Math.Abs(left.MinY - right.MinY) <= tolerance &&
               Math.Abs(left.MaxX - right.MaxX) <= tolerance &&
               Math.Abs(left.MaxY - right.MaxY) <= tolerance;
    }

    /// <summary>
    /// Matches by normalized catalog path first and falls back to the bare name, both ignoring
    /// case. For example, "\Roads\Main" and "Roads/Main" resolve to the same entry.
    /// </summary>
    private static LayerCatalogDescriptor? Find(IEnumerable<LayerCatalogDescriptor> catalog, string catalogPath, string name)
        => catalog.FirstOrDefault(x => string.Equals(Normalize(x.CatalogPath), Normalize(catalogPath), StringComparison.OrdinalIgnoreCase))
           ?? catalog.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    private static string Normalize(string value) => value.Replace('\\', '/').Trim('/');

    /// <summary>
    /// Reduces a domain definition to a comparable string: the values of a fixed set of elements,
    /// followed by the coded values. XML that fails to parse is compared as trimmed raw text
    /// instead.
    /// </summary>
    private static string CanonicalDomain(string xml)
    {
        try
        {
            var document = System.Xml.Linq.XDocument.Parse(xml);
            // Value takes the first matching element at any depth and returns an empty string when
            // there is none, so a missing element and an empty one look the same.
            string Value(string localName) => document.Descendants().FirstOrDefault(element => element.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? string.Empty;
            // Coded values are sorted by code and then by name, so their order in the XML doesn't
            // matter: codes listed as 2, 1 and as 1, 2 give the same string.
            var values = document.Descendants()
                .Where(element => element.Name.LocalName.Equals("CodedValue", StringComparison.OrdinalIgnoreCase))
                .Select(element =>
                {
                    var name = element.Elements().FirstOrDefault(child => child.Name.LocalName.Equals("Name", StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? string.Empty;
                    var code = element.Elements().FirstOrDefault(child => child.Name.LocalName.Equals("Code", StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? string.Empty;
                    return (Name: name, Code: code);
                })
                .OrderBy(value => value.Code, StringComparer.Ordinal)
                .ThenBy(value => value.Name, StringComparer.Ordinal)
                .Select(value => $"{Base64(value.Code)}:{Base64(value.Name)}");
            // Every value is Base64-encoded before joining, so a "|", ":" or "," inside a value
            // can't be confused with the separators.
            return string.Join("|", [Base64(Value("FieldType")), Base64(Value("MergePolicy")), Base64(Value("SplitPolicy")), Base64(Value("Description")), Base64(Value("MinValue")), Base64(Value("MaxValue")), string.Join(",", values)]);
        }
        catch
        {
            return xml.Trim();
        }
    }

    /// <summary>
    /// Encodes the UTF-8 bytes, so equal text always gives equal output.
    /// </summary>
    internal static string Base64(string value) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Rewrites each writer report to carry the transaction's total work units and prefixes its
    /// message. The writer's completed count and other values are passed through unchanged.
    /// </summary>
    private sealed class WriteProgressAdapter : IProgress<GatherProgressDescriptor>
    {
        private readonly IProgress<GatherProgressDescriptor>? _destination;
        private readonly int _totalWorkUnits;

        public WriteProgressAdapter(IProgress<GatherProgressDescriptor>? destination, int totalWorkUnits)
        {
            _destination = destination;
            _totalWorkUnits = totalWorkUnits;
        }

        public void Report(GatherProgressDescriptor value) =>
            _destination?.Report(value with { TotalItemCount = _totalWorkUnits, Message = "正在汇集 · " + value.Message });
    }
    /// <summary>
    /// Every direct report leaves the third field empty. A null progress sink is ignored.
    /// </summary>
    private static void Report(IProgress<GatherProgressDescriptor>? progress, int completed, int total, string message)
    {
        progress?.Report(new GatherProgressDescriptor(completed, total, string.Empty, message));
    }

    /// <summary>
    /// Accepts only names of the form ".{stem}.gather-{token}.gdb" whose token is exactly 32 hex
    /// digits, the shape that Guid "N" produces. Other directories that merely match the wildcard
    /// are left alone.
    /// </summary>
    private static bool IsOwnedStagingPath(string finalStem, string path)
    {
        var name = Path.GetFileName(path);
        var prefix = $".{finalStem}.gather-";
        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !name.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
            return false;

        var token = name[prefix.Length..^".gdb".Length];
        return token.Length == 32 && token.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Returns the newest of the directory's own write time and the write times of its top-level
    /// files; nested folders are not scanned.
    /// </summary>
    private static DateTime LatestWriteUtc(string directory)
    {
        var latest = Directory.GetLastWriteTimeUtc(directory);
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
            {
                var write = File.GetLastWriteTimeUtc(file);
                if (write > latest) latest = write;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A vanished or protected child must not prevent the enclosing stale GDB from being cleaned.
        }

        return latest;
    }

    private static void DeleteStaging(string stagingPath)
    {
        // A path that was already moved or removed is skipped. IO and access failures are only
        // logged, so cleanup never replaces the run's own result or exception.
        if (!Directory.Exists(stagingPath)) return;
        try
        {
            Directory.Delete(stagingPath, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLog.RuntimeHealth($"清理汇集临时 GDB 失败：{stagingPath} - {ex.Message}");
        }
    }

    /// <summary>
    /// A failed result always reports zero gathered objects, the destination as the caller gave it,
    /// and the plan's Missing count as skipped.
    /// </summary>
    private static GatherResultDescriptor Failed(GatherPlanDescriptor plan, IReadOnlyList<DataSourceIssueDescriptor> issues, string message)
        => new(false, plan.Request.DestinationPath, 0, plan.Items.Count(x => x.State == GatherPlanItemState.Missing), issues, message);

    /// <summary>
    /// All issues from this service use Session scope; Error and Warning differ only in severity.
    /// </summary>
    private static DataSourceIssueDescriptor Error(string code, string message) => new(DataSourceIssueSeverity.Error, code, DataSourceIssueScope.Session, message);
    private static DataSourceIssueDescriptor Warning(string code, string message) => new(DataSourceIssueSeverity.Warning, code, DataSourceIssueScope.Session, message);
}
