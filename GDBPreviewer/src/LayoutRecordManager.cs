/*
 * Stores several named layout records for each data source under one layouts root, each in a
 * folder `<first 24 characters of the source reference id>/records/<layout id>/` holding a JSON
 * metadata file, plus a per-source pointer file that names the active record. A
 * LayoutRecordManager is bound to one source reference. Static entry points resolve that reference
 * from a data-source path or from a stored record, and every call that changes a record first
 * checks that the record belongs to the bound source. Reads fall back to a ".bak" sibling and
 * swallow failures, while writes go through AtomicFileWriter. A layout document found directly in
 * the source folder becomes a "默认布局" record once no records exist. LayoutRecordManagerSmoke drives
 * creation, renaming, activation, relinking, archiving and that conversion end to end in a scratch
 * folder.
 */
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GDBPreviewer.Abstractions;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;

namespace GdbSchemaParser;

internal sealed class LayoutRecordManager
{
    private const string RecordMetadataFileName = "layout-record.json";
    private const string ActiveRecordFileName = "active-record.json";
    private static readonly JsonSerializerOptions s_jsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Absolute root shared by all sources; ListAllRecords scans every subfolder of it, not only
    /// the bound source's folder.
    /// </summary>
    private readonly string _layoutsRoot;
    /// <summary>
    /// Folder of the bound source only: the active pointer, deleted-records and records live here,
    /// and HasLegacyLayoutDocument looks for the old single document directly in it.
    /// </summary>
    private readonly string _sourceRoot;
    private readonly LayoutSourceReferenceStore _referenceStore;
    /// <summary>
    /// Not readonly because RefreshSourceState, TryRelink and SaveRecord replace it with the copy
    /// the reference store returns; SourceIdentity, SourcePath and SourceStatus always read through
    /// it.
    /// </summary>
    private LayoutSourceReferenceV1 _sourceReference;

    private LayoutRecordManager(
        string layoutsRoot,
        LayoutSourceReferenceV1 sourceReference)
    {
        _layoutsRoot = Path.GetFullPath(layoutsRoot);
        _referenceStore = new LayoutSourceReferenceStore(_layoutsRoot);
        _sourceReference = sourceReference;
        // The folder name is the first 24 characters of the reference id, so this slice throws for
        // a shorter id; ValidateRecord uses the same prefix to decide whether a stored record sits
        // in the right folder.
        _sourceRoot = Path.Combine(
            _layoutsRoot,
            sourceReference.SourceReferenceId[..24]);
    }

    internal string SourceIdentity => _sourceReference.SourceReferenceId;
    internal string SourcePath => _sourceReference.LastKnownPath;
    internal LayoutSourceStatus SourceStatus => _sourceReference.Status;
    internal string LayoutsRoot => _layoutsRoot;

    /// <summary>
    /// Builds a manager only to call ListAllRecords, then reorders purely by ModifiedUtc, which
    /// drops the current-source-first ordering that ListAllRecords applies.
    /// </summary>
    internal static IReadOnlyList<LayoutRecordInfoV1> ListStoredRecords(string? root = null)
    {
        var resolvedRoot = root ?? Path.Combine(
            StoragePathManager.ConfigurationRoot,
            "layouts");
        var manager = new LayoutRecordManager(
            resolvedRoot,
            new LayoutSourceReferenceV1
            {
                SourceReferenceId = new string('0', 64),
                LastKnownPath = Path.Combine(resolvedRoot, "catalog"),
                Status = LayoutSourceStatus.Unavailable
            });
        return manager.ListAllRecords()
            .OrderByDescending(static record => record.ModifiedUtc)
            .ToList();
    }

    /// <summary>
    /// Resolves the reference for the record's own source first, so the manager built from it
    /// passes ArchiveRecord's ownership check; the root defaults to the layouts folder under the
    /// configuration root.
    /// </summary>
    internal static void ArchiveStoredRecord(
        LayoutRecordInfoV1 record,
        string? root = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        var resolvedRoot = root ?? Path.Combine(
            StoragePathManager.ConfigurationRoot,
            "layouts");
        var referenceStore = new LayoutSourceReferenceStore(resolvedRoot);
        var reference = referenceStore.Ensure(record);
        var manager = new LayoutRecordManager(resolvedRoot, reference);
        manager.ArchiveRecord(record);
    }

    /// <summary>
    /// SHA-256 of the normalized path gives 32 bytes, written as 64 lowercase hex characters, and
    /// the store resolves that into a reference; the self-test expects that creating a manager and
    /// querying a fresh source leaves the file count under the root unchanged.
    /// </summary>
    internal static LayoutRecordManager ForDataSource(
        string dataSourcePath,
        string? root = null)
    {
        var normalized = LayoutSourceReferenceStore.NormalizePath(dataSourcePath);
        var sourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
        var resolvedRoot = root ?? Path.Combine(
            StoragePathManager.ConfigurationRoot,
            "layouts");
        var referenceStore = new LayoutSourceReferenceStore(resolvedRoot);
        var reference = referenceStore.ResolveExistingOrTransient(normalized, sourceHash);
        return new LayoutRecordManager(resolvedRoot, reference);
    }

    /// <summary>
    /// Returns a manager for the record's own source on the same root; use it before OpenStore or
    /// SetActive on a record from another source, since those calls throw on a source mismatch.
    /// </summary>
    internal LayoutRecordManager ForRecord(LayoutRecordInfoV1 record)
    {
        var reference = _referenceStore.Ensure(record);
        return new LayoutRecordManager(_layoutsRoot, reference);
    }

    /// <summary>
    /// Replaces the cached reference with the store's checked copy so SourcePath and SourceStatus
    /// match the disk now; the self-test expects Missing once the source folder has been moved
    /// away.
    /// </summary>
    internal LayoutSourceReferenceV1 RefreshSourceState()
    {
        _sourceReference = _referenceStore.Check(_sourceReference);
        return _sourceReference;
    }

    /// <summary>
    /// On success it reloads the reference by id, keeping the current one if that load returns
    /// null, and re-saves every record of this source, because SaveRecord stamps each record's
    /// SourcePath and SourceStatus from the manager's reference. On failure this method writes
    /// nothing and failureStatus carries the store's reason; the self-test expects Mismatch for a
    /// folder with different content.
    /// </summary>
    internal bool TryRelink(
        string candidatePath,
        out LayoutSourceStatus failureStatus)
    {
        var relinked = _referenceStore.TryRelink(
            _sourceReference,
            candidatePath,
            out failureStatus);
        if (!relinked)
        {
            return false;
        }
        _sourceReference = _referenceStore.Load(
            _sourceReference.SourceReferenceId) ?? _sourceReference;
        foreach (var record in ListCurrentSourceRecords())
        {
            SaveRecord(record);
        }
        return true;
    }

    /// <summary>
    /// Hashes the path exactly as ForDataSource does but calls ResolveOrCreate instead, and returns
    /// only the id.
    /// </summary>
    internal string ResolveSourceReferenceId(string sourcePath)
    {
        var normalized = LayoutSourceReferenceStore.NormalizePath(sourcePath);
        var sourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
        return _referenceStore.ResolveOrCreate(normalized, sourceHash).SourceReferenceId;
    }

    /// <summary>
    /// Yields an empty string when the store has no reference with that id.
    /// </summary>
    internal string ResolveSourcePath(string sourceReferenceId)
    {
        return _referenceStore.Load(sourceReferenceId)?.LastKnownPath ?? string.Empty;
    }

    /// <summary>
    /// Returns whatever TryGetActiveRecord finds or picks. Otherwise it builds a default record
    /// from the source-folder document store even when no old file exists there, and activates it,
    /// which also overrides the explicit no-active marker that ArchiveRecord leaves.
    /// </summary>
    internal LayoutRecordInfoV1 EnsureActiveRecord()
    {
        var active = TryGetActiveRecord();
        if (active is not null)
        {
            return active;
        }
        var created = CreateDefaultRecordFromLegacy();
        SetActive(created.LayoutId);
        return created;
    }

    internal LayoutRecordInfoV1? TryGetActiveRecord()
    {
        var records = ListCurrentSourceRecords().ToList();
        var active = TryReadWithBackup<LayoutActiveRecordV1>(
            Path.Combine(_sourceRoot, ActiveRecordFileName));
        // A pointer whose LayoutId is null or empty is the marker SetNoActiveRecord writes, so
        // this returns null at once without falling back to other records or converting the old
        // document.
        if (active is not null && string.IsNullOrEmpty(active.LayoutId))
        {
            return null;
        }

        // A pointer naming a record that is gone or fails validation matches nothing here and
        // falls through to the newest record.
        var selected = active is null
            ? null
            : records.FirstOrDefault(record => string.Equals(
                record.LayoutId,
                active.LayoutId,
                StringComparison.Ordinal));
        if (selected is not null)
        {
            return selected;
        }

        selected = records.OrderByDescending(record => record.ModifiedUtc).FirstOrDefault();
        // The old document is converted only when this source has no records at all, so a source
        // that already has records never gets another default record from it.
        if (selected is null && HasLegacyLayoutDocument())
        {
            selected = CreateDefaultRecordFromLegacy();
        }
        if (selected is null)
        {
            return null;
        }
        // Saving the fallback choice lets later calls take the direct match; when nothing is found
        // no file is written.
        SetActive(selected.LayoutId);
        return selected;
    }

    /// <summary>
    /// Converts the old document only when the bound source has no records, then returns the
    /// records of every source with the bound source's records first.
    /// </summary>
    internal IReadOnlyList<LayoutRecordInfoV1> EnsureCatalogRecords()
    {
        if (ListCurrentSourceRecords().Count == 0 && HasLegacyLayoutDocument())
        {
            CreateDefaultRecordFromLegacy();
        }
        return ListAllRecords();
    }

    /// <summary>
    /// The store is rooted at the source folder itself rather than a record folder; the V1 or V2
    /// document or either ".bak" copy counts.
    /// </summary>
    private bool HasLegacyLayoutDocument()
    {
        var legacyStore = new LayoutDocumentStore(
            _sourceRoot,
            SourceIdentity,
            SourcePath);
        return File.Exists(legacyStore.DocumentPath) ||
               File.Exists(legacyStore.DocumentPath + ".bak") ||
               File.Exists(legacyStore.V2DocumentPath) ||
               File.Exists(legacyStore.V2DocumentPath + ".bak");
    }

    internal IReadOnlyList<LayoutRecordInfoV1> ListAllRecords()
    {
        // A root that does not exist yet gives an empty list and is not created.
        if (!Directory.Exists(_layoutsRoot))
        {
            return Array.Empty<LayoutRecordInfoV1>();
        }

        List<LayoutRecordInfoV1> records = [];
        foreach (var hashDirectory in Directory.EnumerateDirectories(_layoutsRoot))
        {
            var recordsDirectory = Path.Combine(hashDirectory, "records");
            if (!Directory.Exists(recordsDirectory))
            {
                continue;
            }

            foreach (
                var recordDirectory in Directory.EnumerateDirectories(recordsDirectory))
            {
                var record = TryReadWithBackup<LayoutRecordInfoV1>(
                    Path.Combine(recordDirectory, RecordMetadataFileName));
                // Metadata that cannot be read, or whose ids do not match the folder it was found
                // in, is skipped silently instead of failing the whole listing.
                if (!ValidateRecord(record, recordDirectory))
                {
                    continue;
                }

                // Each record's source fields are refreshed from the reference store in memory
                // only; the metadata file keeps its old path and status until SaveRecord runs.
                var reference = _referenceStore.Ensure(record);
                reference = _referenceStore.Check(reference);
                record!.SourceReferenceId = reference.SourceReferenceId;
                record.SourceIdentity = reference.SourceReferenceId;
                record.SourcePath = reference.LastKnownPath;
                record.SourceStatus = reference.Status;
                records.Add(record);
            }
        }

        // A descending sort on the match puts the bound source's records first (true above false),
        // then newest first, then by name in the current culture.
        return records
            .OrderByDescending(record => string.Equals(
                GetRecordSourceReferenceId(record),
                SourceIdentity,
                StringComparison.Ordinal))
            .ThenByDescending(static record => record.ModifiedUtc)
            .ThenBy(static record => record.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Filters the full listing, so it still reads and validates the metadata of every source.
    /// </summary>
    internal IReadOnlyList<LayoutRecordInfoV1> ListCurrentSourceRecords()
    {
        return ListAllRecords()
            .Where(record => string.Equals(GetRecordSourceReferenceId(record), SourceIdentity, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// Converts the V1 seed to V2 and delegates to the V2 overload.
    /// </summary>
    internal LayoutRecordInfoV1 CreateRecord(
        string? requestedName,
        LayoutDocumentV1 seed,
        BitmapSource? snapshot)
    {
        return CreateRecord(
            requestedName,
            LayoutDocumentV2Migration.FromV1(seed),
            snapshot);
    }

    internal LayoutRecordInfoV1 CreateRecord(
        string? requestedName,
        LayoutDocumentV2 seed,
        BitmapSource? snapshot)
    {
        ArgumentNullException.ThrowIfNull(seed);
        // Unlike Rename, creation rejects a name that LayoutNameRules cannot normalize instead of
        // falling back to a default name.
        if (!LayoutNameRules.TryNormalize(requestedName, out var normalized))
        {
            throw new ArgumentException("正式布局必须使用有效名称。", nameof(requestedName));
        }
        // An N-format GUID (32 lowercase hex digits) is the only shape NormalizeLayoutId accepts,
        // and it names the record folder.
        var id = Guid.NewGuid().ToString("N");
        var record = new LayoutRecordInfoV1
        {
            LayoutId = id,
            Name = MakeUniqueName(normalized, null),
            SourceReferenceId = SourceIdentity,
            SourceIdentity = SourceIdentity,
            SourcePath = SourcePath,
            ModifiedUtc = DateTimeOffset.UtcNow
        };
        var store = OpenStore(record);
        // The JSON round trip makes a deep copy, so stamping source fields below never alters the
        // caller's seed; a null result from deserializing or from Validate throws
        // InvalidDataException.
        var clone = JsonSerializer.Deserialize<LayoutDocumentV2>(
                            JsonSerializer.SerializeToUtf8Bytes(seed, s_jsonOptions),
                            s_jsonOptions)?.Validate()
                            ?? throw new InvalidDataException("新建布局时无法复制当前场景。");
        clone.SourceIdentity = SourceIdentity;
        clone.SourcePath = SourcePath;
        clone.LastMode = "Layout";
        clone.HasMapSnapshot = snapshot is not null;
        clone.MapReference.PrimarySourceReferenceId = SourceIdentity;
        // With a snapshot, the document and image are saved together through SaveSynchronized;
        // without one, HasMapSnapshot is false and only the document is saved.
        if (snapshot is not null)
        {
            store.SaveSynchronized(clone, snapshot);
        }
        else
        {
            store.Save(clone);
        }
        // Metadata is written after the document and before SetActive, because SetActive reads the
        // record back and throws if it is missing.
        SaveRecord(record);
        SetActive(id);
        return record;
    }

    /// <summary>
    /// Creates the record under the first free numbered automatic name for this source.
    /// </summary>
    internal LayoutRecordInfoV1 CreateAutoNamedRecord(
        LayoutDocumentV2 seed,
        BitmapSource? snapshot = null)
    {
        return CreateRecord(MakeAutomaticLayoutName(), seed, snapshot);
    }

    internal LayoutRecordInfoV1 Rename(
        LayoutRecordInfoV1 record,
        string? requestedName)
    {
        if (!string.Equals(GetRecordSourceReferenceId(record), SourceIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("不能修改其他数据库的布局记录。");
        }
        // Re-reads the stored copy so a stale caller object cannot overwrite newer fields, and
        // excludes this record's own id from the name clash check; a blank name becomes the
        // default new-layout name instead of an error.
        var updated = ReadRecord(record.LayoutId) ?? record;
        updated.Name = MakeUniqueName(requestedName, updated.LayoutId);
        updated.ModifiedUtc = DateTimeOffset.UtcNow;
        SaveRecord(updated);
        return updated;
    }

    /// <summary>
    /// Saves the caller's object as it is with a new ModifiedUtc, which moves it to the front of
    /// newest-first orderings and makes it the fallback pick in TryGetActiveRecord and
    /// ArchiveRecord.
    /// </summary>
    internal LayoutRecordInfoV1 Touch(LayoutRecordInfoV1 record)
    {
        if (!string.Equals(GetRecordSourceReferenceId(record), SourceIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("不能修改其他数据库的布局记录。");
        }
        record.ModifiedUtc = DateTimeOffset.UtcNow;
        SaveRecord(record);
        return record;
    }

    /// <summary>
    /// Moves the record folder into deleted-records instead of deleting it, then repairs the active
    /// pointer; if that repair throws, the folder is moved back and the exception is rethrown.
    /// </summary>
    internal void ArchiveRecord(LayoutRecordInfoV1 record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var existing = ReadRecord(record.LayoutId) ??
                       throw new InvalidOperationException("要删除的布局记录不存在。");
        if (!string.Equals(GetRecordSourceReferenceId(existing), SourceIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("不能删除其他数据库的布局记录。");
        }

        var recordDirectory = GetRecordDirectory(existing.LayoutId);
        var deletedRoot = Path.Combine(_sourceRoot, "deleted-records");
        Directory.CreateDirectory(deletedRoot);
        // The archive folder is named with the id, a hyphen and a UTC stamp down to milliseconds
        // (yyyyMMddHHmmssfff, 17 digits).
        var archived = Path.Combine(
            deletedRoot,
            $"{existing.LayoutId}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
        // Refuses to move when the record folder has vanished or an archive with the same stamp
        // already exists, so an earlier archive is never overwritten.
        if (!Directory.Exists(recordDirectory) || Directory.Exists(archived))
        {
            throw new IOException("布局记录无法移动到回收目录。");
        }
        Directory.Move(recordDirectory, archived);

        try
        {
            var remaining = ListCurrentSourceRecords();
            var active = TryReadWithBackup<LayoutActiveRecordV1>(
                Path.Combine(_sourceRoot, ActiveRecordFileName));
            // With no records left, the no-active marker is written. If the pointer was unreadable
            // or named the archived record, the newest remaining record becomes active; a pointer
            // to another record is left alone.
            if (remaining.Count == 0)
            {
                SetNoActiveRecord();
            }
            else if (active is null ||
                     string.Equals(
                         active.LayoutId,
                         existing.LayoutId,
                         StringComparison.Ordinal))
            {
                SetActive(remaining.OrderByDescending(item => item.ModifiedUtc).First().LayoutId);
            }
        }
        catch
        {
            if (Directory.Exists(archived) && !Directory.Exists(recordDirectory))
            {
                Directory.Move(archived, recordDirectory);
            }
            throw;
        }
    }

    /// <summary>
    /// TryGetActiveRecord treats a pointer with an empty LayoutId as "no active layout", unlike a
    /// missing pointer, which falls back to the newest record.
    /// </summary>
    private void SetNoActiveRecord()
    {
        AtomicFileWriter.Write(
            Path.Combine(_sourceRoot, ActiveRecordFileName),
            JsonSerializer.SerializeToUtf8Bytes(
                new LayoutActiveRecordV1 { LayoutId = string.Empty },
                s_jsonOptions));
    }

    internal void SetActive(string layoutId)
    {
        // The record must exist in this source's folder and belong to the bound source before the
        // pointer is written; an id that is not an N-format GUID throws InvalidDataException from
        // NormalizeLayoutId first.
        var record = ReadRecord(layoutId);
        if (record is null || !string.Equals(GetRecordSourceReferenceId(record), SourceIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("布局记录不属于当前数据库。");
        }
        AtomicFileWriter.Write(
            Path.Combine(_sourceRoot, ActiveRecordFileName),
            JsonSerializer.SerializeToUtf8Bytes(
                new LayoutActiveRecordV1 { LayoutId = layoutId },
                s_jsonOptions));
    }

    /// <summary>
    /// The returned store writes into the record's own folder and is stamped with the bound source,
    /// so a record from another source must go through ForRecord first.
    /// </summary>
    internal LayoutDocumentStore OpenStore(LayoutRecordInfoV1 record)
    {
        if (!string.Equals(GetRecordSourceReferenceId(record), SourceIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("不能把其他数据库的布局应用到当前数据库。");
        }

        return new LayoutDocumentStore(
            GetRecordDirectory(record.LayoutId),
            SourceIdentity,
            SourcePath);
    }

    private LayoutRecordInfoV1 CreateDefaultRecordFromLegacy()
    {
        var record = new LayoutRecordInfoV1
        {
            LayoutId = Guid.NewGuid().ToString("N"),
            Name = "默认布局",
            SourceReferenceId = SourceIdentity,
            SourceIdentity = SourceIdentity,
            SourcePath = SourcePath,
            ModifiedUtc = DateTimeOffset.UtcNow
        };
        // This store reads the source folder itself: a stored V2 document wins, otherwise the V1
        // document is converted, and any snapshot is copied along with it.
        var legacyStore = new LayoutDocumentStore(
            _sourceRoot,
            SourceIdentity,
            SourcePath);
        var store = OpenStore(record);
        var legacyDocument = legacyStore.Load();
        var v2 = legacyStore.GetActiveV2() ?? LayoutDocumentV2Migration.FromV1(legacyDocument);
        var snapshot = legacyStore.LoadSnapshot();
        if (snapshot is not null)
        {
            store.SaveSynchronized(v2, snapshot);
        }
        else
        {
            store.Save(v2);
        }
        SaveRecord(record);
        return record;
    }

    private string MakeUniqueName(
        string? requestedName,
        string? excludedLayoutId)
    {
        // Blank input becomes "新布局", and names are trimmed and cut to 80 characters before the
        // clash check.
        var baseName = string.IsNullOrWhiteSpace(requestedName)
            ? "新布局"
            : requestedName.Trim();
        if (baseName.Length > 80)
        {
            baseName = baseName[..80];
        }

        // Clashes compare case-insensitively in the current culture and ignore the excluded id.
        // Example: with "Report" and "report (2)" taken, a request for "Report" tries "Report
        // (2)", finds it taken, and returns "Report (3)".
        var existing = ListCurrentSourceRecords()
            .Where(record => !string.Equals(
                record.LayoutId,
                excludedLayoutId,
                StringComparison.Ordinal))
            .Select(static record => record.Name)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!existing.Contains(baseName))
        {
            return baseName;
        }

        var index = 2;
        while (existing.Contains($"{baseName} ({index})"))
        {
            index++;
        }
        return $"{baseName} ({index})";
    }

    /// <summary>
    /// Counts up from 1 and returns the first "布局 N" not used by this source, ignoring case; with
    /// 布局 1 and 布局 3 taken it returns 布局 2. Other sources' names are not considered.
    /// </summary>
    private string MakeAutomaticLayoutName()
    {
        var existing = ListCurrentSourceRecords()
            .Select(static record => record.Name)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        for (var index = 1; index < int.MaxValue; index++)
        {
            var candidate = $"布局 {index}";
            if (!existing.Contains(candidate))
            {
                return candidate;
            }
        }
        throw new InvalidOperationException("无法生成新的布局名称。");
    }

    /// <summary>
    /// Returns null when neither the metadata file nor its ".bak" parses.
    /// </summary>
    private LayoutRecordInfoV1? ReadRecord(string layoutId)
    {
        return TryReadWithBackup<LayoutRecordInfoV1>(
            Path.Combine(GetRecordDirectory(layoutId), RecordMetadataFileName));
    }

    private void SaveRecord(LayoutRecordInfoV1 record)
    {
        // The reference is persisted before the record is written, and the manager keeps the copy
        // the store returns.
        _sourceReference = _referenceStore.Persist(_sourceReference);
        record.SchemaVersion = 1;
        // The id is normalized to lowercase N format or throws; a blank name falls back to "默认布局";
        // every source field is then overwritten from the manager, which is how TryRelink updates
        // stored paths.
        record.LayoutId = NormalizeLayoutId(record.LayoutId);
        record.Name = string.IsNullOrWhiteSpace(record.Name)
            ? "默认布局"
            : record.Name.Trim();
        record.SourceReferenceId = SourceIdentity;
        record.SourceIdentity = SourceIdentity;
        record.SourcePath = SourcePath;
        record.SourceStatus = SourceStatus;
        AtomicFileWriter.Write(
            Path.Combine(GetRecordDirectory(record.LayoutId), RecordMetadataFileName),
            JsonSerializer.SerializeToUtf8Bytes(record, s_jsonOptions));
    }

    private bool ValidateRecord(
        LayoutRecordInfoV1? record,
        string recordDirectory)
    {
        if (record is null ||
            string.IsNullOrWhiteSpace(record.LayoutId) ||
            string.IsNullOrWhiteSpace(GetRecordSourceReferenceId(record)) ||
            string.IsNullOrWhiteSpace(record.SourcePath))
        {
            return false;
        }

        // The expected folder is rebuilt from the grandparent of recordDirectory (the source
        // folder) and the record's own LayoutId, so a metadata file copied into a folder named for
        // another id is rejected.
        var expectedDirectory = Path.GetFullPath(GetRecordDirectoryFor(
            Path.GetDirectoryName(Path.GetDirectoryName(recordDirectory))!,
            record.LayoutId));
        var hashName = Path.GetFileName(Path.GetDirectoryName(
            Path.GetDirectoryName(recordDirectory)));
        var sourceReferenceId = GetRecordSourceReferenceId(record);
        // The source folder's name must also equal the first 24 characters of the reference id,
        // ignoring case; ids shorter than 24 are rejected before slicing, so a record moved under
        // another source's folder is not listed.
        return sourceReferenceId.Length >= 24 &&
               string.Equals(
                   hashName,
                   sourceReferenceId[..24],
                   StringComparison.OrdinalIgnoreCase) &&
               string.Equals(
                   expectedDirectory.TrimEnd(Path.DirectorySeparatorChar),
                   Path.GetFullPath(recordDirectory).TrimEnd(Path.DirectorySeparatorChar),
                   StringComparison.OrdinalIgnoreCase);
    }

    private string GetRecordDirectory(string layoutId)
    {
        return GetRecordDirectoryFor(_sourceRoot, NormalizeLayoutId(layoutId));
    }

    private static string GetRecordDirectoryFor(
        string sourceRoot,
        string layoutId)
    {
        return Path.Combine(sourceRoot, "records", layoutId);
    }

    private static string NormalizeLayoutId(string layoutId)
    {
        // Only the 32-hex-digit N format parses, and the output is lowercase, so upper- and
        // lowercase spellings of one id map to the same folder.
        if (Guid.TryParseExact(layoutId, "N", out var parsed))
        {
            return parsed.ToString("N");
        }
        throw new InvalidDataException("布局记录 ID 无效。");
    }

    private static string GetRecordSourceReferenceId(
        LayoutRecordInfoV1 record)
    {
        // Prefers SourceReferenceId and falls back to SourceIdentity when it is blank, so records
        // that carry only SourceIdentity still match their source.
        return string.IsNullOrWhiteSpace(record.SourceReferenceId)
            ? record.SourceIdentity
            : record.SourceReferenceId;
    }

    private static T? TryRead<T>(string path) where T : class
    {
        // Any failure, including a missing file, unreadable bytes or invalid JSON, yields null
        // instead of an exception.
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), s_jsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static T? TryReadWithBackup<T>(string path) where T : class
    {
        // The ".bak" sibling is read only when the main file is missing or fails to parse.
        return TryRead<T>(path) ?? TryRead<T>(path + ".bak");
    }

}

internal static class LayoutRecordManagerSmoke
{
    /// <summary>
    /// Builds sources under root (a .gdb folder, an .mdb file, one with an old single document, and
    /// moved and mismatched copies) and returns true only when every expectation holds.
    /// </summary>
    internal static bool Run(string root)
    {
        var layoutRoot = Path.Combine(root, "record-manager");
        var gdbA = Path.Combine(root, "A.gdb");
        var gdbB = Path.Combine(root, "B.mdb");
        Directory.CreateDirectory(gdbA);
        File.WriteAllText(Path.Combine(gdbA, "a00000001.gdbtable"), "source-a");
        File.WriteAllText(gdbB, "source-b");
        // Counts the files already under the layout root so the no-write check still works when
        // the folder is reused between runs.
        var existingFilesBefore = Directory.Exists(layoutRoot)
            ? Directory.EnumerateFiles(layoutRoot, "*", SearchOption.AllDirectories).Count()
            : 0;
        var sourceA = LayoutRecordManager.ForDataSource(gdbA, layoutRoot);
        var sourceAIdentity = sourceA.SourceIdentity;
        // A fresh source must have no active record and no records, and querying it must not add
        // files.
        var noActiveQueryIsReadOnly = sourceA.TryGetActiveRecord() is null &&
                                      sourceA.ListCurrentSourceRecords().Count is 0 &&
                                      (Directory.Exists(layoutRoot)
                                          ? Directory.EnumerateFiles(
                                                layoutRoot,
                                                "*",
                                                SearchOption.AllDirectories).Count()
                                          : 0) == existingFilesBefore;
        var recordA = sourceA.CreateAutoNamedRecord(
            LayoutDocumentV2Migration.FromV1(new LayoutDocumentV1
            {
                Title = "A 默认布局"
            }),
            null);
        // Saving a V1 document through OpenStore replaces the document that was created from the
        // seed for that record.
        sourceA.OpenStore(recordA).Save(new LayoutDocumentV1 { Title = "A 默认布局" });
        var recordA2 = sourceA.CreateRecord(
            "汇报布局",
            LayoutDocumentV2Migration.FromV1(new LayoutDocumentV1
            {
                Title = "A 汇报布局",
                ScaleDenominator = 25000,
                LegendItems = [new LayoutLegendItemV1 { Name = "范围", Color = "#2F80ED" }]
            }),
            null);
        recordA2 = sourceA.Rename(recordA2, "汇报布局");
        sourceA.SetActive(recordA.LayoutId);
        var activeA = sourceA.TryGetActiveRecord();
        // Source B has its own folder and name set, so its first automatic name is again 布局 1.
        var sourceB = LayoutRecordManager.ForDataSource(gdbB, layoutRoot);
        var recordB = sourceB.CreateAutoNamedRecord(
            LayoutDocumentV2Migration.FromV1(new LayoutDocumentV1
            {
                Title = "B 默认布局"
            }),
            null);
        sourceB.OpenStore(recordB).Save(new LayoutDocumentV1 { Title = "B 默认布局" });

        var legacyGdb = Path.Combine(root, "legacy.gdb");
        Directory.CreateDirectory(legacyGdb);
        File.WriteAllText(
            Path.Combine(legacyGdb, "a00000001.gdbtable"),
            "legacy-source");
        // The document is written straight into the source folder, where HasLegacyLayoutDocument
        // looks; TryGetActiveRecord on the next manager then turns it into a record.
        LayoutDocumentStore
            .ForDataSource(legacyGdb, layoutRoot)
            .Save(new LayoutDocumentV1 { Title = "旧布局迁移" });
        var legacyManager = LayoutRecordManager.ForDataSource(legacyGdb, layoutRoot);
        var legacyActive = legacyManager.TryGetActiveRecord();
        var movedGdb = Path.Combine(root, "A-moved.gdb");
        // After the move A's reference should read Missing, relinking to the moved folder should
        // succeed with status Resolved, and a new manager for the moved path should resolve to the
        // same identity.
        Directory.Move(gdbA, movedGdb);
        var missingChecked = sourceA.RefreshSourceState().Status == LayoutSourceStatus.Missing;
        var relinked = sourceA.TryRelink(movedGdb, out var relinkFailure);
        var relinkedManager = LayoutRecordManager.ForDataSource(movedGdb, layoutRoot);
        var mismatchedGdb = Path.Combine(root, "mismatch.gdb");
        Directory.CreateDirectory(mismatchedGdb);
        File.WriteAllText(
            Path.Combine(mismatchedGdb, "a00000001.gdbtable"),
            "different-source");
        // A folder whose table file has different content must be refused with Mismatch.
        var mismatchRejected = !sourceA.TryRelink(
            mismatchedGdb,
            out var mismatchFailure);
        // Expects four records in all (two for A, one for B, one converted) and exactly two for A.
        var allRecords = sourceA.ListAllRecords();
        var currentOnly = sourceA.ListCurrentSourceRecords();
        var renamedReading = sourceA.OpenStore(recordA2).Load();
        var renamedTitleAndScale = renamedReading.Title == "A 汇报布局" &&
                                   renamedReading.ScaleDenominator == 25000 &&
                                   renamedReading.LegendItems.Count == 1;
        // Archiving the inactive record leaves the active one. Archiving the last record writes
        // the no-active marker, and a new manager for the moved path must also see no active
        // record.
        sourceA.SetActive(recordA.LayoutId);
        sourceA.ArchiveRecord(recordA2);
        var archiveLeavesActiveRecord = sourceA.ListCurrentSourceRecords().Count == 1 &&
                                        sourceA.ListCurrentSourceRecords()[0].LayoutId == recordA.LayoutId;
        sourceA.ArchiveRecord(recordA);
        var archiveLastLeavesNoActive = sourceA.ListCurrentSourceRecords().Count == 0 &&
                                        sourceA.TryGetActiveRecord() is null;
        var relinkedLastManager = LayoutRecordManager.ForDataSource(movedGdb, layoutRoot);
        var relinkedLastIsNoActive = relinkedLastManager.ListCurrentSourceRecords().Count == 0 &&
                                     relinkedLastManager.TryGetActiveRecord() is null;
        // A new automatic record then reuses 布局 1 and becomes active.
        var automaticName = relinkedLastManager.CreateAutoNamedRecord(
            LayoutDocumentV2Migration.FromV1(new LayoutDocumentV1()),
            null);
        var replacementCreatedActive = automaticName.Name == "布局 1" &&
                                       relinkedLastManager.ListCurrentSourceRecords().Count == 1 &&
                                       relinkedLastManager.TryGetActiveRecord()?.LayoutId ==
                                       automaticName.LayoutId;

        return (noActiveQueryIsReadOnly &&
                recordA.Name == "布局 1" &&
                recordB.Name == "布局 1" &&
                recordA.LayoutId != recordA2.LayoutId &&
                activeA!.LayoutId == recordA.LayoutId &&
                currentOnly.Count == 2 &&
                allRecords.Count == 4 &&
                allRecords.Count(record => record.SourceIdentity == sourceA.SourceIdentity) == 2 &&
                missingChecked &&
                relinked &&
                relinkFailure == LayoutSourceStatus.Resolved &&
                mismatchRejected &&
                mismatchFailure == LayoutSourceStatus.Mismatch &&
                sourceA.SourceIdentity == sourceAIdentity &&
                relinkedManager.SourceIdentity == sourceAIdentity &&
                LayoutSourceReferenceStore.PathsEqual(sourceA.SourcePath, movedGdb) &&
                renamedTitleAndScale &&
                archiveLeavesActiveRecord &&
                archiveLastLeavesNoActive &&
                relinkedLastIsNoActive &&
                replacementCreatedActive &&
                legacyManager.OpenStore(legacyActive!).Load().Title == "旧布局迁移");
    }
}
