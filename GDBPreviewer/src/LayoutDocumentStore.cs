/*
 * Stores a print layout for each data source in a folder named from a hash of the source path. The
 * folder holds a V2 JSON document as the live copy, a V1 JSON mirror that is written once for
 * rollback, and a PNG map snapshot. Load takes the first usable generation in the order current
 * V2, V2 backup, V1, V1 backup, and caches it in _activeV2; every Save and SaveSynchronized then
 * merges into or replaces that cache. When a V2 file exists but cannot be used, _v2RecoveryBlocked
 * makes every write throw until the next Load. SaveSynchronized ties a snapshot's SHA-256 to the
 * V2 document, and a pending marker lets LoadSnapshot pick the last complete pair after an
 * interrupted publish.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GdbSchemaParser;

/// <summary>
/// 下一次打开时恢复用户布局的域级存储。
/// </summary>
internal sealed class LayoutDocumentStore
{
    /// <summary>
    /// Shared by every read, write and deep copy, so enums are stored as names and CloneV2 uses the
    /// same options on both sides of its round trip.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Every file lives directly under _root, and each has a sibling '&lt;name&gt;.bak' that the
    /// load paths read as the previous generation.
    /// </summary>
    private const string DocumentFileName = "active-layout.json";
    private const string V2DocumentFileName = "active-layout.v2.json";
    private const string SnapshotFileName = "render-cache.png";
    /// <summary>
    /// Older snapshot name: LoadSnapshot still reads it as a last candidate, but nothing here
    /// writes it.
    /// </summary>
    private const string LegacySnapshotFileName = "active-map.png";
    /// <summary>
    /// Holds 'newHash|oldHash' in ASCII while SaveSynchronized publishes. While it exists,
    /// LoadSnapshot knows render-cache.png may be ahead of the V2 document.
    /// </summary>
    private const string PendingSyncFileName = "map-sync.pending";
    /// <summary>
    /// Both encoding and decoding reject a frame narrower or shorter than this, so 16×16 passes and
    /// 15×16 fails.
    /// </summary>
    private const int MinimumSnapshotDimension = 16;

    /// <summary>
    /// _root is this store's folder. _sourceIdentity and _sourcePath are stamped into every saved
    /// document, and an empty identity turns off the MatchesSource check.
    /// </summary>
    private readonly string _root;
    private readonly string _sourceIdentity;
    private readonly string _sourcePath;
    /// <summary>
    /// The last V2 loaded or saved. Save(V1) merges into it, SaveSynchronized reads the old hash
    /// from it, and LoadSnapshot reads the expected hash from it; null means no V2 is active.
    /// </summary>
    private LayoutDocumentV2? _activeV2;
    /// <summary>
    /// Set by Load when V2 files exist but cannot be used. Every save entry point throws while it
    /// is true, and only the next Load clears it.
    /// </summary>
    private bool _v2RecoveryBlocked;

    /// <summary>
    /// A store built directly has an empty identity, so it accepts documents stamped with any
    /// SourceIdentity. The root is made absolute once, so every derived path stays the same even if
    /// the working directory changes.
    /// </summary>
    internal LayoutDocumentStore(string? root = null, string? sourceIdentity = null, string? sourcePath = null)
    {
        _root = Path.GetFullPath(root ?? Path.Combine(StoragePathManager.ConfigurationRoot, "layouts"));
        _sourceIdentity = sourceIdentity ?? string.Empty;
        _sourcePath = sourcePath ?? string.Empty;
    }

    /// <summary>
    /// Example: 'C:\Maps\city.gdb\' normalizes to 'C:\MAPS\CITY.GDB'. Its UTF-8 SHA-256 as 64
    /// lowercase hex characters becomes the identity, and the first 24 characters (96 bits) name
    /// the sub-folder. Spellings of one path that differ only in case therefore share a store.
    /// </summary>
    internal static LayoutDocumentStore ForDataSource(string dataSourcePath, string? root = null)
    {
        var normalized = NormalizeDataSourcePath(dataSourcePath);
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
        var baseRoot = Path.GetFullPath(root ?? Path.Combine(StoragePathManager.ConfigurationRoot, "layouts"));
        return new LayoutDocumentStore(Path.Combine(baseRoot, identity[..24]), identity, normalized);
    }

    /// <summary>
    /// These paths are rebuilt from _root on each access; none are cached.
    /// </summary>
    internal string DocumentPath => Path.Combine(_root, DocumentFileName);
    internal string V2DocumentPath => Path.Combine(_root, V2DocumentFileName);
    internal string SnapshotPath => Path.Combine(_root, SnapshotFileName);
    private string PendingSyncPath => Path.Combine(_root, PendingSyncFileName);

    internal LayoutDocumentV1 Load()
    {
        // The flag is cleared first so that a store can leave the blocked state once the files
        // have been repaired.
        _v2RecoveryBlocked = false;
        // A missing, unparsable or non-integer version reads as null, and null > 2 is false, so
        // only a readable number above 2 takes the branch below.
        var v2SchemaVersion = TryReadSchemaVersion(V2DocumentPath);
        // V2 当前文件为未来版本时冻结所有覆盖入口，仅回退到 V1 镜像。
        if (v2SchemaVersion > 2)
        {
            // In this state only the current V1 mirror is offered, never its .bak and never a
            // migration, so nothing new is written while the newer file is present.
            _activeV2 = null;
            _v2RecoveryBlocked = true;
            return TryLoad(DocumentPath, out var futureLegacy) &&
                   MatchesSource(futureLegacy)
                ? futureLegacy
                : CreateEmptyDocument();
        }

        // A current V2 counts only if it parses as schema 2, belongs to this source, and its
        // claimed snapshot hash is found on disk. Failing the last check sends Load to the backup
        // generation, whose snapshot may still exist.
        if (TryLoadV2(V2DocumentPath, out var currentV2) &&
            MatchesSource(currentV2) &&
            HasResolvableSnapshot(currentV2))
        {
            _activeV2 = currentV2;
            return LayoutDocumentV2Migration.ToV1(currentV2);
        }
        if (TryLoadV2(V2DocumentPath + ".bak", out var backupV2) &&
            MatchesSource(backupV2) &&
            HasResolvableSnapshot(backupV2))
        {
            _activeV2 = backupV2;
            // The backup is rewritten as the current file, so the next Load succeeds at the first
            // step. RunSmoke checks that the current file then equals the backup byte for byte.
            AtomicFileWriter.Write(V2DocumentPath, JsonSerializer.SerializeToUtf8Bytes(backupV2, s_jsonOptions), backupCurrent: false);
            return LayoutDocumentV2Migration.ToV1(backupV2);
        }
        // 只有确认两代 V2 都缺失后，才从 V1 迁移。
        if (File.Exists(V2DocumentPath) || File.Exists(V2DocumentPath + ".bak"))
        {
            // Reaching this point with a V2 file present means both generations failed, for
            // example a broken current file with a future-version backup. Migrating V1 here would
            // overwrite that file, so writes are blocked and the V1 mirror or an empty document is
            // returned instead.
            _activeV2 = null;
            _v2RecoveryBlocked = true;
            return TryLoad(DocumentPath, out var legacyBackup) &&
                   MatchesSource(legacyBackup)
                ? legacyBackup
                : CreateEmptyDocument();
        }
        // V1 is migrated only when no V2 file exists at all, current before backup. The V1 file
        // itself is read and never rewritten.
        if (TryLoad(DocumentPath, out var current) && MatchesSource(current))
            return MigrateLegacy(current);
        if (TryLoad(DocumentPath + ".bak", out var backup) && MatchesSource(backup))
            return MigrateLegacy(backup);

        // An empty document is not written to disk; the first Save creates both files.
        _activeV2 = null;
        return CreateEmptyDocument();
    }

    /// <summary>
    /// Returns true when no snapshot is claimed, or when the stored hash is not a full 64-character
    /// hex SHA-256, because then there is nothing to verify. Otherwise render-cache.png or its .bak
    /// must hash to the same value. The comparison ignores case because Convert.ToHexString yields
    /// uppercase. A read error on one candidate moves on to the next.
    /// </summary>
    private bool HasResolvableSnapshot(LayoutDocumentV2 document)
    {
        if (!document.HasMapSnapshot)
            return true;
        var expectedHash = document.MapReference?.SnapshotSha256 ?? string.Empty;
        if (expectedHash.Length != 64)
            return true;
        foreach (var path in new[] { SnapshotPath, SnapshotPath + ".bak" })
        {
            try
            {
                if (File.Exists(path) &&
                    string.Equals(
                        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))),
                        expectedHash,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch { }
        }
        return false;
    }

    private LayoutDocumentV1 MigrateLegacy(LayoutDocumentV1 legacy)
    {
        // 先原子发布 V2，再返回其 V1 投影；下一次加载只读 V2。
        var migrated = LayoutDocumentV2Migration.FromV1(legacy);
        // The write happens before the cache is set, so a failed write throws and leaves _activeV2
        // unchanged. After this, the next Load normally stops at the current V2, which is why a
        // second store sees identical V2 bytes in RunMigrationSmoke.
        AtomicFileWriter.Write(
            V2DocumentPath,
            JsonSerializer.SerializeToUtf8Bytes(migrated, s_jsonOptions),
            backupCurrent: false);
        _activeV2 = migrated;
        return LayoutDocumentV2Migration.ToV1(migrated);
    }

    internal LayoutDocumentV2? GetActiveV2()
    {
        // Returns a deep copy, so edits by the caller reach the store only through a Save call.
        return _activeV2 == null ? null : CloneV2(_activeV2);
    }

    /// <summary>
    /// Lets callers and the self-tests see that writes will be refused until the next Load.
    /// </summary>
    internal bool IsV2RecoveryBlocked => _v2RecoveryBlocked;

    internal void Save(LayoutDocumentV1 document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (_v2RecoveryBlocked)
            throw new InvalidDataException("布局 V2 当前文件与备份均不可读取，已阻止覆盖保存。");
        // Identity and path overwrite whatever the caller set. MapReference is created when null
        // so it can be stamped, and MapDocumentId keeps a non-blank caller value and otherwise
        // becomes the identity.
        document.SourceIdentity = _sourceIdentity;
        document.SourcePath = _sourcePath;
        document.MapReference ??= new LayoutMapReferenceV1();
        document.MapReference.PrimarySourceReferenceId = _sourceIdentity;
        if (string.IsNullOrWhiteSpace(document.MapReference.MapDocumentId))
            document.MapReference.MapDocumentId = _sourceIdentity;
        // From here on, both files are built from the validated result, not from the caller's
        // object.
        var normalized = document.Validate();
        // V1 文件仅在缺失时写入一次，作为同数据源的回滚镜像。
        if (!File.Exists(DocumentPath))
        {
            var v1Bytes = JsonSerializer.SerializeToUtf8Bytes(normalized, s_jsonOptions);
            AtomicFileWriter.Write(DocumentPath, v1Bytes, backupCurrent: false);
        }

        // V1 的后续编辑合并进已有 V2，不得覆盖原生 V2 语义。
        var v2 = _activeV2 == null
            ? LayoutDocumentV2Migration.FromV1(normalized)
            : LayoutDocumentV2Migration.MergeLegacyEdits(_activeV2, normalized);
        // The stamps are applied again to the V2 result, so the file always names this store's
        // source whatever the merge or migration returned.
        v2.SourceIdentity = _sourceIdentity;
        v2.SourcePath = _sourcePath;
        v2.MapReference.PrimarySourceReferenceId = _sourceIdentity;
        if (string.IsNullOrWhiteSpace(v2.MapReference.MapDocumentId))
            v2.MapReference.MapDocumentId = _sourceIdentity;
        v2.Validate();
        var v2Bytes = JsonSerializer.SerializeToUtf8Bytes(v2, s_jsonOptions);
        // Unlike the one-shot writes, this uses the writer's default. RunSmoke expects that
        // default to leave the previous V2 at '.bak' for Load's fallback.
        AtomicFileWriter.Write(V2DocumentPath, v2Bytes);
        // The cache holds a JSON round trip of the saved object, the same form a later Load would
        // rebuild.
        _activeV2 = CloneV2(v2);
    }

    /// <summary>
    /// Makes a deep copy by serializing and deserializing with s_jsonOptions, then validating.
    /// Anything the serializer does not write is absent from the copy, and a null result throws
    /// InvalidDataException.
    /// </summary>
    private static LayoutDocumentV2 CloneV2(LayoutDocumentV2 document)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, s_jsonOptions);
        return JsonSerializer.Deserialize<LayoutDocumentV2>(bytes, s_jsonOptions)?.Validate() ??
               throw new InvalidDataException("布局 V2 深拷贝失败。");
    }

    /// <summary>
    /// Takes a native V2 document. Validate runs first and the identity stamps come after it; the
    /// V1 mirror is derived from this V2 only when no V1 file exists yet.
    /// </summary>
    internal void Save(LayoutDocumentV2 document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (_v2RecoveryBlocked)
            throw new InvalidDataException("布局 V2 当前文件与备份均不可读取，已阻止覆盖保存。");
        var normalized = document.Validate();
        normalized.SourceIdentity = _sourceIdentity;
        normalized.SourcePath = _sourcePath;
        normalized.MapReference ??= new LayoutMapReferenceV1();
        normalized.MapReference.PrimarySourceReferenceId = _sourceIdentity;
        if (string.IsNullOrWhiteSpace(normalized.MapReference.MapDocumentId))
            normalized.MapReference.MapDocumentId = _sourceIdentity;
        if (!File.Exists(DocumentPath))
        {
            var legacyBytes = JsonSerializer.SerializeToUtf8Bytes(
                LayoutDocumentV2Migration.ToV1(normalized),
                s_jsonOptions);
            AtomicFileWriter.Write(DocumentPath, legacyBytes, backupCurrent: false);
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(normalized, s_jsonOptions);
        AtomicFileWriter.Write(V2DocumentPath, bytes);
        _activeV2 = CloneV2(normalized);
    }

    /// <summary>
    /// Writes only the image and leaves the V2 document and its SnapshotSha256 as they are.
    /// LoadSnapshot accepts such an image without a hash match only while the active hash is not 64
    /// characters.
    /// </summary>
    internal void SaveSnapshot(BitmapSource bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (_v2RecoveryBlocked)
            throw new InvalidDataException("布局 V2 当前文件与备份均不可读取，已阻止覆盖地图缓存。");
        // Encoding and checking finish before any write, so a rejected bitmap leaves the disk
        // unchanged.
        var bytes = EncodeAndValidateSnapshot(bitmap);
        AtomicFileWriter.Write(SnapshotPath, bytes);
    }

    internal void SaveSynchronized(LayoutDocumentV2 document, BitmapSource bitmap)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(bitmap);
        if (_v2RecoveryBlocked)
            throw new InvalidDataException("布局 V2 当前文件与备份均不可读取，已阻止同步地图。");

        // 元数据中的 SHA-256 必须描述最终发布的同一份 PNG，因此先完整编码并独立解码校验。
        var snapshotPayload = EncodeAndValidateSnapshot(bitmap);
        // The byte overload repeats the null and block checks and does all the disk work.
        SaveSynchronized(document, snapshotPayload);
    }

    /// <summary>
    /// Publishes a snapshot and the V2 document that names it as a pair. The order is: V1 mirror if
    /// missing, pending marker, PNG, V2, then marker removal. If a crash falls between the PNG and
    /// V2 writes, the marker remains and LoadSnapshot keeps using the old hash.
    /// </summary>
    internal void SaveSynchronized(LayoutDocumentV2 document, byte[] snapshotPayload)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(snapshotPayload);
        if (_v2RecoveryBlocked)
            throw new InvalidDataException("布局 V2 当前文件与备份均不可读取，已阻止同步地图。");
        // An empty payload is refused before anything is written, because its SHA-256 would still
        // be a valid 64-character value.
        if (snapshotPayload.Length == 0)
            throw new InvalidDataException("布局地图快照为空。");

        // 快照身份只能由真实像素载荷决定；调用方提供的身份、路径和旧哈希一律丢弃。
        var normalized = CloneV2(document).Validate();
        // The clone keeps the caller's document unchanged while identity, generation and hash are
        // overwritten.
        normalized.SourceIdentity = _sourceIdentity;
        normalized.SourcePath = _sourcePath;
        normalized.MapReference ??= new LayoutMapReferenceV1();
        normalized.MapReference.PrimarySourceReferenceId = _sourceIdentity;
        if (string.IsNullOrWhiteSpace(normalized.MapReference.MapDocumentId))
            normalized.MapReference.MapDocumentId = _sourceIdentity;
        // Every publish gets a fresh 32-character id (the 'N' format has no dashes), even when the
        // pixels and therefore the hash repeat.
        normalized.MapReference.SnapshotGenerationId = Guid.NewGuid().ToString("N");
        // This uppercase hex value is what HasResolvableSnapshot and LoadSnapshot later compare,
        // ignoring case.
        normalized.MapReference.SnapshotSha256 = Convert.ToHexString(SHA256.HashData(snapshotPayload));
        normalized.Validate();
        if (!File.Exists(DocumentPath))
        {
            var legacyBytes = JsonSerializer.SerializeToUtf8Bytes(
                LayoutDocumentV2Migration.ToV1(normalized),
                s_jsonOptions);
            AtomicFileWriter.Write(DocumentPath, legacyBytes, backupCurrent: false);
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(normalized, s_jsonOptions);
        // The old hash comes from the active V2 when it holds a full hash, otherwise from the file
        // now at render-cache.png; a read failure there throws before the marker exists. Example:
        // active hash A and payload hash B give the marker 'B|A'. With neither source the marker
        // ends in '|', and LoadSnapshot then refuses every candidate until V2 carries the new
        // hash.
        var oldHash = _activeV2?.MapReference.SnapshotSha256 ?? string.Empty;
        if (oldHash.Length != 64 && File.Exists(SnapshotPath))
        {
            oldHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(SnapshotPath)));
        }

        // 先写入待同步标记（新哈希|旧哈希）；发布中断时读取方据此只采用旧的完整快照。
        AtomicFileWriter.Write(
            PendingSyncPath,
            Encoding.ASCII.GetBytes(normalized.MapReference.SnapshotSha256 + "|" + oldHash),
            backupCurrent: false);
        // _activeV2 changes only after both writes succeed. If either throws, the cache still
        // holds the old hash and the finally block keeps the marker.
        try
        {
            AtomicFileWriter.Write(SnapshotPath, snapshotPayload);
            AtomicFileWriter.Write(V2DocumentPath, bytes);
            _activeV2 = CloneV2(normalized);
        }
        finally
        {
            try
            {
                // The marker is deleted only when the cache now carries the new hash. Errors are
                // swallowed so a completed publish is not reported as failed. A leftover marker
                // equal to the V2 hash is treated by LoadSnapshot as settled.
                if (File.Exists(PendingSyncPath))
                {
                    var current = _activeV2?.MapReference.SnapshotSha256;
                    if (string.Equals(current, normalized.MapReference.SnapshotSha256, StringComparison.OrdinalIgnoreCase))
                        File.Delete(PendingSyncPath);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Exposes the same encode-and-check step to callers that want the bytes before they call
    /// SaveSynchronized(document, bytes).
    /// </summary>
    internal static byte[] EncodeSnapshotForCommit(BitmapSource bitmap)
    {
        return EncodeAndValidateSnapshot(bitmap);
    }

    /// <summary>
    /// Encodes one PNG frame, then decodes the exact bytes again with OnLoad caching and requires a
    /// single frame of at least 16×16. Example: the 1×1 bitmap in RunSmoke throws
    /// InvalidDataException here, before any file is touched.
    /// </summary>
    private static byte[] EncodeAndValidateSnapshot(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        var bytes = ms.ToArray();
        using (var validated = new MemoryStream(bytes, writable: false))
        {
            var decoder = new PngBitmapDecoder(
                validated,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count != 1 ||
                decoder.Frames[0].PixelWidth < MinimumSnapshotDimension ||
                decoder.Frames[0].PixelHeight < MinimumSnapshotDimension)
            {
                throw new InvalidDataException("布局地图快照校验失败。");
            }
        }
        return bytes;
    }

    internal BitmapSource? LoadSnapshot()
    {
        // 只有活动 V2 声明存在地图快照时才允许恢复图像，防止 V1 残留单独混入旧地图。
        if (_activeV2?.HasMapSnapshot != true)
            return null;
        // The active V2 hash is normally the value to match; a pending marker can redirect
        // matching to the marker's old hash.
        var expectedHash = _activeV2?.MapReference?.SnapshotSha256 ?? string.Empty;
        var pendingExpected = string.Empty;
        var pendingOld = string.Empty;
        try
        {
            // An unreadable marker counts as absent. Splitting with a limit of 2 keeps everything
            // after the first '|' as the old hash, and text without '|' leaves the old hash empty.
            if (File.Exists(PendingSyncPath))
            {
                var parts = File.ReadAllText(PendingSyncPath).Trim().Split('|', 2);
                pendingExpected = parts[0];
                pendingOld = parts.Length == 2 ? parts[1] : string.Empty;
            }
        }
        catch { }
        // True only when the marker holds a full new hash that the active V2 does not carry yet.
        // Example: V2 hash A with marker 'B|A' gives true and recoveryExpected A; marker 'A|X'
        // gives false and recoveryExpected A.
        var pendingMatchesActive = pendingExpected.Length == 64 &&
                                  !string.Equals(expectedHash, pendingExpected, StringComparison.OrdinalIgnoreCase);
        var promoteRecoveredSnapshot = pendingMatchesActive;
        var recoveryExpected = promoteRecoveredSnapshot && pendingOld.Length == 64
            ? pendingOld
            : expectedHash;
        // Candidates are tried in this order: current cache, its backup, the older file name, then
        // that file's backup. The first one that passes every check wins.
        foreach (var path in new[]
        {
            SnapshotPath,
            SnapshotPath + ".bak",
            Path.Combine(_root, LegacySnapshotFileName),
            Path.Combine(_root, LegacySnapshotFileName) + ".bak"
        })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var bytes = File.ReadAllBytes(path);
                var actualHash = Convert.ToHexString(SHA256.HashData(bytes));
                if (pendingExpected.Length == 64 &&
                    string.Equals(actualHash, pendingExpected, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(expectedHash, pendingExpected, StringComparison.OrdinalIgnoreCase))
                {
                    // 新 PNG 只有在 V2 指向它之后才能被消费；否则继续保留未发布前的旧镜像。
                    continue;
                }
                if (promoteRecoveredSnapshot && pendingOld.Length != 64)
                {
                    // 待同步标记缺少旧哈希时无法证明候选快照的身份；不得猜测。
                    continue;
                }
                // When recoveryExpected is not 64 characters, no hash filter applies, and any
                // decodable PNG of sufficient size is accepted.
                if (recoveryExpected.Length == 64 &&
                    !string.Equals(actualHash, recoveryExpected, StringComparison.OrdinalIgnoreCase))
                {
                    // V2 身份是恢复时唯一可信身份；.bak 或旧生成镜像即使可解码也不能混入当前地图。
                    continue;
                }
                // OnLoad reads all pixels before the stream is disposed. Freezing then lets the
                // frame be used from other threads.
                using var ms = new MemoryStream(bytes, writable: false);
                var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count != 1 ||
                    decoder.Frames[0].PixelWidth < MinimumSnapshotDimension ||
                    decoder.Frames[0].PixelHeight < MinimumSnapshotDimension)
                    continue;
                var frame = decoder.Frames[0];
                if (frame.CanFreeze)
                    frame.Freeze();
                // Promotion happens during a pending recovery, or when a hash-checked image came
                // from a path other than render-cache.png. When the file is already at
                // render-cache.png, only the marker is removed. Failures in this block are ignored
                // because the frame is already usable.
                if (promoteRecoveredSnapshot ||
                    (recoveryExpected.Length == 64 &&
                     !string.Equals(
                         Path.GetFullPath(path),
                         Path.GetFullPath(SnapshotPath),
                         StringComparison.OrdinalIgnoreCase)))
                {
                    // 当前 V2 只能指向 render-cache.png。其他路径通过哈希校验时，
                    // 把同一份字节提升为当前指定路径并清除待同步标记。
                    try
                    {
                        if (!string.Equals(
                                Path.GetFullPath(path),
                                Path.GetFullPath(SnapshotPath),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            AtomicFileWriter.Write(SnapshotPath, bytes);
                        }
                        if (File.Exists(PendingSyncPath))
                            File.Delete(PendingSyncPath);
                    }
                    catch { }
                }
                return frame;
            }
            catch { }
        }
        // A null result leaves the layout document usable without its map image.
        return null;
    }

    /// <summary>
    /// Accepts a file with no readable version or with version 1. Any other number, a parse error,
    /// or a Validate exception returns false, so Load moves to the next candidate instead of
    /// throwing.
    /// </summary>
    private static bool TryLoad(string path, out LayoutDocumentV1? document)
    {
        document = null;
        try
        {
            if (!File.Exists(path))
                return false;
            var schemaVersion = TryReadSchemaVersion(path);
            if (schemaVersion != null &&
                schemaVersion != 1)
            {
                // 未来版本只读绝不猜测；不得让兼容 V1 读取器静默把它当当前布局展开。
                return false;
            }
            var bytes = File.ReadAllBytes(path);
            document = JsonSerializer.Deserialize<LayoutDocumentV1>(bytes, s_jsonOptions)?.Validate();
            return document != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Requires an explicit integer version of exactly 2, so a V2 file that lacks the field or
    /// holds 3 is rejected.
    /// </summary>
    private static bool TryLoadV2(string path, out LayoutDocumentV2? document)
    {
        document = null;
        try
        {
            if (!File.Exists(path))
                return false;
            if (TryReadSchemaVersion(path) != 2)
                return false;
            var bytes = File.ReadAllBytes(path);
            document = JsonSerializer.Deserialize<LayoutDocumentV2>(bytes, s_jsonOptions)?.Validate();
            return document != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the whole file only to read the version, accepting either 'SchemaVersion' or
    /// 'schemaVersion'. It returns null for a missing file, invalid JSON, a non-object root, a
    /// missing field, a string such as "2", a fraction, or a number outside the int32 range.
    /// </summary>
    private static int? TryReadSchemaVersion(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var json = JsonDocument.Parse(File.ReadAllBytes(path));
            if (!json.RootElement.TryGetProperty("SchemaVersion", out var version) &&
                !json.RootElement.TryGetProperty("schemaVersion", out version))
                return null;
            return version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var value)
                ? value
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Binds the new document to this store and sets both map ids to the identity, which is empty
    /// for stores built without ForDataSource.
    /// </summary>
    private LayoutDocumentV1 CreateEmptyDocument()
    {
        return new LayoutDocumentV1
        {
            SourceIdentity = _sourceIdentity,
            SourcePath = _sourcePath,
            MapReference = new LayoutMapReferenceV1
            {
                MapDocumentId = _sourceIdentity,
                PrimarySourceReferenceId = _sourceIdentity
            }
        };
    }

    /// <summary>
    /// An empty store identity matches everything. Otherwise the comparison is exact and
    /// case-sensitive against the value the Save methods stamp.
    /// </summary>
    private bool MatchesSource(LayoutDocumentV1 document)
    {
        return string.IsNullOrEmpty(_sourceIdentity) ||
               string.Equals(document.SourceIdentity, _sourceIdentity, StringComparison.Ordinal);
    }

    /// <summary>
    /// The same rule, applied to V2 documents.
    /// </summary>
    private bool MatchesSource(LayoutDocumentV2 document)
    {
        return string.IsNullOrEmpty(_sourceIdentity) ||
               string.Equals(document.SourceIdentity, _sourceIdentity, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null or whitespace throws ArgumentException. Invariant uppercasing gives paths that differ
    /// only in case one identity, and trimming trailing separators makes 'a.gdb' and 'a.gdb\'
    /// equal.
    /// </summary>
    private static string NormalizeDataSourcePath(string dataSourcePath)
    {
        if (string.IsNullOrWhiteSpace(dataSourcePath))
            throw new ArgumentException("数据源路径不能为空。", nameof(dataSourcePath));
        return Path.GetFullPath(dataSourcePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
    }

    /// <summary>
    /// Runs save, load, backup recovery, snapshot checks and per-source isolation under root,
    /// returning false at the first mismatch. Only the expected InvalidDataException is caught; any
    /// other exception propagates to the caller.
    /// </summary>
    internal static bool RunSmoke(string root)
    {
        // No identity is given, so MatchesSource accepts every document this store reads.
        var store = new LayoutDocumentStore(root);
        var document = new LayoutDocumentV1
        {
            PageSize = "A3",
            Orientation = "Landscape",
            Title = "布局 smoke",
            MapFit = "Fit",
            TitleFontSize = 32,
            LegendTitle = "专题图例",
            ScaleBarWidth = 240,
            NorthLabel = "北",
            ElementOrder = ["map", "legend", "title", "north", "scale", "custom-smoke-text", "custom-smoke-marker"],
            CustomElements =
            [
                new LayoutCustomElementV1
                {
                    Id = "custom-smoke-text",
                    Kind = "Text",
                    Name = "说明文字",
                    Text = "规划范围",
                    FontSize = 20,
                    Color = "#334455",
                    Bounds = new LayoutElementBoundsV1 { X = 120, Y = 80, Width = 220, Height = 48 }
                },
                new LayoutCustomElementV1
                {
                    Id = "custom-smoke-marker",
                    Kind = "Marker",
                    Name = "重点标记",
                    MarkerShape = "Diamond",
                    MarkerSize = 42,
                    Color = "#E84A5F",
                    Bounds = new LayoutElementBoundsV1 { X = 420, Y = 240, Width = 64, Height = 64 }
                }
            ],
            ElementGroups =
            [
                new LayoutElementGroupV1
                {
                    Id = "smoke-group",
                    Name = "标注组",
                    ElementIds = ["legend", "title"]
                }
            ],
            HasMapSnapshot = true,
            ScaleDenominator = 50000,
            MapFrame = new LayoutElementBoundsV1 { X = 40, Y = 100, Width = 900, Height = 520 },
            LegendItems =
            [
                new LayoutLegendItemV1 { Name = "道路", Color = "#E84A5F" },
                new LayoutLegendItemV1 { Name = "水系", Color = "#2F80ED" }
            ]
        };

        // The first Save creates the V1 mirror and, with no V2 active, migrates the document to
        // V2.
        store.Save(document);
        var bytesV1 = File.ReadAllBytes(store.DocumentPath);
        var digestV1 = SHA256.HashData(bytesV1);
        // The checks below expect the V2 round trip to add exactly one 'scale-text' element with
        // the text '1 : —', turning two custom elements into three. They also expect the group ids
        // to be reordered to title then legend.
        var loaded = store.Load();
        if (loaded.PageSize != "A3" ||
            loaded.Orientation != "Landscape" ||
            loaded.Title != "布局 smoke" ||
            loaded.LegendItems.Count != 2 ||
            loaded.ScaleDenominator != 50000 ||
            loaded.MapFit != "Fit" ||
            Math.Abs(loaded.TitleFontSize - 32) > 0.01 ||
            loaded.LegendTitle != "专题图例" ||
            Math.Abs(loaded.ScaleBarWidth - 240) > 0.01 ||
            loaded.NorthLabel != "北" ||
            loaded.ElementOrder.Count(id => id == "scale-text") != 1 ||
            loaded.CustomElements.Count != 3 ||
            loaded.CustomElements.Single(item => item.Id == "custom-smoke-text").Text != "规划范围" ||
            loaded.CustomElements.Single(item => item.Id == "custom-smoke-marker").MarkerShape != "Diamond" ||
            Math.Abs(loaded.CustomElements.Single(item => item.Id == "custom-smoke-marker").MarkerSize - 42) > 0.01 ||
            loaded.CustomElements.Single(item => item.Id == "scale-text").Text != "1 : —" ||
            loaded.ElementGroups.Count != 1 ||
            !loaded.ElementGroups[0].ElementIds.SequenceEqual(["title", "legend"], StringComparer.Ordinal))
        {
            return false;
        }

        // 后续保存不改写 V1 镜像；V2 当前文件损坏时从备份恢复。
        document.Title = "布局 backup";
        // The two saves should leave 'backup' in the V2 .bak and 'current' in the V2 file, while
        // the V1 mirror keeps its first hash.
        store.Save(document);
        document.Title = "布局 current";
        store.Save(document);
        if (!digestV1.SequenceEqual(SHA256.HashData(File.ReadAllBytes(store.DocumentPath))))
            return false;
        var digestBackupV1 = File.ReadAllBytes(store.V2DocumentPath + ".bak");
        // The broken current V2 makes TryLoadV2 fail, so Load must take the backup and write it
        // back as the current file.
        File.WriteAllText(store.V2DocumentPath, "{broken");
        var recoveredFromBackup = store.Load();
        if (recoveredFromBackup.Title != "布局 backup" ||
            !SHA256.HashData(digestBackupV1).SequenceEqual(SHA256.HashData(File.ReadAllBytes(store.V2DocumentPath))) ||
            !digestV1.SequenceEqual(SHA256.HashData(File.ReadAllBytes(store.DocumentPath))))
        {
            return false;
        }
        // 从 .bak 恢复后必须仍能正常保存当前副本。
        recoveredFromBackup.Title = "布局 recovered-save";
        // Recovery from .bak does not set the block flag, so a normal Save must still succeed.
        store.Save(recoveredFromBackup);
        if (store.Load().Title != "布局 recovered-save")
            return false;

        // A uniform 16×16 BGRA image: 1024 bytes with a stride of 16×4 = 64, the smallest size
        // that passes validation.
        var snapshot = new byte[MinimumSnapshotDimension * MinimumSnapshotDimension * 4];
        for (var index = 0; index < snapshot.Length; index += 4)
        {
            snapshot[index] = 0xED;
            snapshot[index + 1] = 0x80;
            snapshot[index + 2] = 0x2F;
            snapshot[index + 3] = 0xFF;
        }
        var bitmap = BitmapSource.Create(MinimumSnapshotDimension, MinimumSnapshotDimension, 96, 96, PixelFormats.Bgra32, null, snapshot, MinimumSnapshotDimension * 4);
        // SaveSnapshot writes render-cache.png without changing the V2 document, and LoadSnapshot
        // must return the same 16×16 size.
        store.SaveSnapshot(bitmap);
        var restoredSnapshot = store.LoadSnapshot();
        if (restoredSnapshot?.PixelWidth != MinimumSnapshotDimension ||
            restoredSnapshot.PixelHeight != MinimumSnapshotDimension ||
            !string.Equals(Path.GetFileName(store.SnapshotPath), SnapshotFileName, StringComparison.Ordinal))
        {
            return false;
        }
        // A separate folder keeps the rejected image away from the main store's files.
        var invalidStore = new LayoutDocumentStore(Path.Combine(root, "invalid-snapshot"));
        var tinyBitmap = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0xED, 0x80, 0x2F, 0xFF }, 4);
        var rejectedTiny = false;
        try
        {
            invalidStore.SaveSnapshot(tinyBitmap);
        }
        catch (InvalidDataException)
        {
            rejectedTiny = true;
        }
        // 合法文件头也必须解码为满足最小尺寸的单帧 PNG；创建路径使用同一校验规则。
        var tinyEncoder = new PngBitmapEncoder();
        tinyEncoder.Frames.Add(BitmapFrame.Create(tinyBitmap));
        using (var malformed = new MemoryStream())
        {
            tinyEncoder.Save(malformed);
            // Written straight to render-cache.png, bypassing SaveSnapshot's check; LoadSnapshot
            // must still return null for it.
            AtomicFileWriter.Write(invalidStore.SnapshotPath, malformed.ToArray(), backupCurrent: false);
        }
        if (!rejectedTiny || invalidStore.LoadSnapshot() != null)
            return false;
        // Two data sources under one base folder get different hashed sub-folders, and each Load
        // must return its own title.
        var storeA = ForDataSource(Path.Combine(root, "a.mdb"), Path.Combine(root, "isolated"));
        var storeB = ForDataSource(Path.Combine(root, "b.mdb"), Path.Combine(root, "isolated"));
        storeA.Save(new LayoutDocumentV1 { Title = "数据源 A" });
        storeB.Save(new LayoutDocumentV1 { Title = "数据源 B" });
        return storeA.DocumentPath != storeB.DocumentPath &&
               storeA.Load().Title == "数据源 A" &&
               storeB.Load().Title == "数据源 B";
    }

    /// <summary>
    /// Checks V1→V2 migration, projection back to V1, and merging of V1 edits against a fixed V1
    /// fixture. It then repeats the on-disk cases: first migration, backup-only migration,
    /// future-version and corrupt files, and synchronized snapshots.
    /// </summary>
    internal static bool RunMigrationSmoke(string root)
    {
        // The pixel bounds in this fixture are the reference that later projections must reproduce
        // within 0.25 px.
        var legacyJson = """
        {
          "SchemaVersion": 1,
          "SourceIdentity": "fixture-source",
          "SourcePath": "H:\\fixture\\sample.gdb",
          "PageSize": "A4",
          "Orientation": "Portrait",
          "Title": "冻结标题",
          "ScaleBarWidth": 180,
          "ScaleDenominator": 50000,
          "MapFrame": { "X": 31.5, "Y": 87.25, "Width": 620.75, "Height": 780.5 },
          "TitleElement": { "X": 50, "Y": 22, "Width": 560, "Height": 48 },
          "LegendElement": { "X": 62, "Y": 820, "Width": 210, "Height": 120 },
          "ScaleElement": { "X": 300, "Y": 900, "Width": 250, "Height": 44 },
          "NorthArrowElement": { "X": 650, "Y": 70, "Width": 70, "Height": 90 },
          "LegendItems": [
            { "Name": "道路", "Color": "#E84A5F" },
            { "Name": "水系", "Color": "#2F80ED" },
            { "Name": "范围", "Color": "#39A96B" }
          ],
          "ElementOrder": ["map", "title", "legend", "scale", "north", "fixture-marker"],
          "CustomElements": [
            {
              "Id": "fixture-marker",
              "Kind": "Marker",
              "Name": "超框标记",
              "Visible": true,
              "Bounds": { "X": 600, "Y": 500, "Width": 32, "Height": 32 },
              "MarkerShape": "Diamond",
              "MarkerSize": 120,
              "Color": "#E84A5F"
            }
          ],
          "ElementGroups": [
            { "Id": "fixture-group", "Name": "标题图例", "ElementIds": ["title", "legend"] }
          ],
          "MapReference": {
            "MapDocumentId": "fixture-map",
            "PrimarySourceReferenceId": "fixture-source",
            "Layers": [
              { "SourceReferenceId": "fixture-source", "StableLayerId": "roads", "LayerName": "道路" },
              { "SourceReferenceId": "fixture-source", "StableLayerId": "water", "LayerName": "水系" },
              { "SourceReferenceId": "fixture-source", "StableLayerId": "area", "LayerName": "范围" }
            ]
          }
        }
        """;
        // The fixture is validated and serialized once, so the next check can tell whether FromV1
        // changed its input.
        var frozen = JsonSerializer.Deserialize<LayoutDocumentV1>(legacyJson, s_jsonOptions)?.Validate()
            ?? throw new InvalidDataException("V1 冻结 fixture 无法读取。");
        var frozenBytes = JsonSerializer.SerializeToUtf8Bytes(frozen, s_jsonOptions);
        var migrated = LayoutDocumentV2Migration.FromV1(frozen);
        if (!frozenBytes.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(frozen, s_jsonOptions)))
            return false;
        var mapV2 = migrated.Elements.Single(item => item.Id == "map");
        var legendV2 = migrated.Elements.Single(item => item.Id == "legend");
        var scaleV2 = migrated.Elements.Single(item => item.Id == "scale");
        var markerV2 = migrated.Elements.Single(item => item.Id == "fixture-marker");
        var groupV2 = migrated.Groups.Single();
        // These are V2-only edits that the V1 shape cannot express; merging V1 edits later must
        // keep them.
        mapV2.Transform.RotationDegrees = 17;
        mapV2.Appearance.CornerRadiusMm = 2.5;
        mapV2.Name = "主地图";
        mapV2.Map.ManualScaleDenominator = 100000;
        migrated.Elements.Single(item => item.Id == "title").Name = "主标题";
        migrated.Elements.Single(item => item.Id == "legend").Name = "专题图例";
        migrated.Elements.Single(item => item.Id == "scale").Name = "主比例尺";
        migrated.Elements.Single(item => item.Id == "north").Name = "主指北针";
        legendV2.Legend.Items[1].Visible = false;
        legendV2.Legend.Items[1].NameOverride = "隐藏水系";
        groupV2.Visible = false;
        groupV2.Locked = true;
        groupV2.Opacity = 0.35;
        // Scale length and marker size are captured here, so the merge can be shown to leave them
        // unchanged.
        var totalScaleLength = scaleV2.ScaleBar.TotalLengthMm;
        var markerMmBeforeMm = markerV2.Marker.SymbolSizeMm;
        migrated.Validate();
        // 固定值锁定 A4 页面像素到毫米转换后的确定性结果。
        const double ExpectedMapXMm = 8.331234256926953;
        const double ExpectedMapYMm = 23.075022261798754;
        // The title check converts pixels to points at 96 DPI: for example, 32 px × 72 / 96 = 24
        // pt.
        if (Math.Abs(mapV2.BoundsMm.X - ExpectedMapXMm) > 1e-9 ||
            Math.Abs(mapV2.BoundsMm.Y - ExpectedMapYMm) > 1e-9 ||
            Math.Abs(migrated.Elements.Single(item => item.Id == "title").Text.FontSizePt -
                     frozen.TitleFontSize * 72 / 96) > 1e-9)
        {
            return false;
        }

        // 旧面板改标题和反转图例顺序都不得清除 V2 的原生状态，合并也不得修改输入。
        var migratedSnapshot = JsonSerializer.SerializeToUtf8Bytes(migrated, s_jsonOptions);
        var projected = LayoutDocumentV2Migration.ToV1(migrated);
        projected.Title = "旧面板修改标题";
        // After the reversal, water stays at index 1, so its hidden state and name override must
        // still be at index 1 after the merge, with the order area, water, roads.
        projected.LegendItems.Reverse();
        var projectedBytes = JsonSerializer.SerializeToUtf8Bytes(projected, s_jsonOptions);
        var merged = LayoutDocumentV2Migration.MergeLegacyEdits(migrated, projected);
        var afterSnapshot = JsonSerializer.SerializeToUtf8Bytes(migrated, s_jsonOptions);
        if (!migratedSnapshot.SequenceEqual(afterSnapshot) ||
            !projectedBytes.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(projected, s_jsonOptions)))
        {
            return false;
        }
        var mergedLegend = merged.Elements.Single(item => item.Id == "legend");
        var mergedScale = merged.Elements.Single(item => item.Id == "scale");
        var mergedMarker = merged.Elements.Single(item => item.Id == "fixture-marker");
        var mergedGroup = merged.Groups.Single();
        if (mergedLegend.Legend.Items.Count != 3 ||
            mergedLegend.Legend.Items[1].Visible ||
            mergedLegend.Legend.Items[1].NameOverride != "隐藏水系" ||
            !mergedLegend.Legend.Items.Select(item => item.StableLayerId).SequenceEqual(["area", "water", "roads"], StringComparer.Ordinal) ||
            mergedLegend.Legend.Items.Any(item => item.SourceReferenceId != "fixture-source") ||
            Math.Abs(mergedScale.ScaleBar.TotalLengthMm - totalScaleLength) > 0.0001 ||
            Math.Abs(mergedMarker.Marker.SymbolSizeMm - markerMmBeforeMm) > 0.0001 ||
            mergedGroup.Visible ||
            !mergedGroup.Locked ||
            Math.Abs(mergedGroup.Opacity - 0.35) > 0.0001)
        {
            return false;
        }
        var mergedMap = merged.Elements.Single(item => item.Id == "map");
        if (Math.Abs(mergedMap.Transform.RotationDegrees - 17) > 0.0001 ||
            Math.Abs(mergedMap.Appearance.CornerRadiusMm - 2.5) > 0.0001 ||
            mergedMap.Name != "主地图" ||
            mergedMap.Map.ManualScaleDenominator != 100000 ||
            !merged.Elements
                .Where(item => item.Id is "title" or "legend" or "scale" or "north")
                .Select(item => item.Name)
                .SequenceEqual(["主标题", "专题图例", "主比例尺", "主指北针"], StringComparer.Ordinal))
        {
            return false;
        }

        // 投影和合并结果必须是独立深拷贝，修改它们不得影响原 V2。
        projected.MapReference!.MapDocumentId = "mutated-projection";
        if (migrated.MapReference!.MapDocumentId == "mutated-projection") return false;
        merged.MapReference!.MapDocumentId = "mutated-merge";
        if (migrated.MapReference!.MapDocumentId == "mutated-merge") return false;

        // 合并结果投影回 V1 时，各元素边界、比例尺与标记尺寸须与冻结 fixture 一致。
        var merged2 = LayoutDocumentV2Migration.ToV1(merged);
        if (Math.Abs(merged2.MapFrame.X - frozen.MapFrame.X) > 0.25 ||
            Math.Abs(merged2.MapFrame.Y - frozen.MapFrame.Y) > 0.25 ||
            Math.Abs(merged2.MapFrame.Width - frozen.MapFrame.Width) > 0.25 ||
            Math.Abs(merged2.MapFrame.Height - frozen.MapFrame.Height) > 0.25 ||
            Math.Abs(merged2.TitleElement.X - frozen.TitleElement.X) > 0.25 ||
            Math.Abs(merged2.TitleElement.Y - frozen.TitleElement.Y) > 0.25 ||
            Math.Abs(merged2.TitleElement.Width - frozen.TitleElement.Width) > 0.25 ||
            Math.Abs(merged2.TitleElement.Height - frozen.TitleElement.Height) > 0.25 ||
            Math.Abs(merged2.LegendElement.X - frozen.LegendElement.X) > 0.25 ||
            Math.Abs(merged2.LegendElement.Y - frozen.LegendElement.Y) > 0.25 ||
            Math.Abs(merged2.LegendElement.Width - frozen.LegendElement.Width) > 0.25 ||
            Math.Abs(merged2.LegendElement.Height - frozen.LegendElement.Height) > 0.25 ||
            Math.Abs(merged2.NorthArrowElement.X - frozen.NorthArrowElement.X) > 0.25 ||
            Math.Abs(merged2.NorthArrowElement.Y - frozen.NorthArrowElement.Y) > 0.25 ||
            Math.Abs(merged2.NorthArrowElement.Width - frozen.NorthArrowElement.Width) > 0.25 ||
            Math.Abs(merged2.NorthArrowElement.Height - frozen.NorthArrowElement.Height) > 0.25)
        {
            return false;
        }
        var scaleText = merged2.CustomElements.Single(item => item.Id == "scale-text");
        // Projection splits the 44 px scale element: the bar gets less height, and the
        // 'scale-text' element takes the rest, with their sum within 0.5 px. The ratio text on the
        // V2 scale bar is then expected to be off.
        if (Math.Abs(merged2.ScaleElement.X - frozen.ScaleElement.X) > 0.25 ||
            Math.Abs(merged2.ScaleElement.Y - frozen.ScaleElement.Y) > 0.25 ||
            Math.Abs(merged2.ScaleElement.Width - frozen.ScaleElement.Width) > 0.25 ||
            merged2.ScaleElement.Height >= frozen.ScaleElement.Height ||
            Math.Abs(merged2.ScaleElement.Height + scaleText.Bounds.Height - frozen.ScaleElement.Height) > 0.5 ||
            Math.Abs(merged2.ScaleBarWidth - frozen.ScaleBarWidth) > 0.25 ||
            Math.Abs(merged2.CustomElements.Single(item => item.Id == "fixture-marker").MarkerSize -
                     frozen.CustomElements.Single().MarkerSize) > 0.25 ||
            merged2.CustomElements.Count(item => item.Id == "scale-text") != 1 ||
            scaleText.Text != "1 : —" ||
            merged.Elements.Single(item => item.Id == "scale").ScaleBar.ShowRatioText)
        {
            return false;
        }

        // 旧面板修改比例尺外框与条宽时，只更新外框宽度，V2 比例尺总长保持不变。
        var legacyForScaleEdit = LayoutDocumentV2Migration.ToV1(migrated);
        legacyForScaleEdit.ScaleElement.Width = 310;
        legacyForScaleEdit.ScaleBarWidth = 135;
        var scaleEditedV2 = LayoutDocumentV2Migration.MergeLegacyEdits(migrated, legacyForScaleEdit);
        var editedScale = scaleEditedV2.Elements.Single(item => item.Id == "scale");
        // Only the frame width follows the edit to 310 px; the 135 px bar width must not change
        // TotalLengthMm.
        if (Math.Abs(editedScale.BoundsMm.Width - 81.98992443324937) > 1e-9 ||
            Math.Abs(editedScale.ScaleBar.TotalLengthMm - migrated.Elements.Single(item => item.Id == "scale").ScaleBar.TotalLengthMm) > 1e-9)
        {
            return false;
        }

        // 旧面板替换图例列表时，按图层引用顺序投影并采用新颜色。
        var legacyForWeightProjection = LayoutDocumentV2Migration.ToV1(migrated);
        legacyForWeightProjection.LegendItems =
        [
            new LayoutLegendItemV1 { Name = "道路", Color = "#111111" },
            new LayoutLegendItemV1 { Name = "范围", Color = "#222222" },
            new LayoutLegendItemV1 { Name = "新增图层", Color = "#333333" }
        ];
        legacyForWeightProjection.MapReference!.Layers =
        [
            new LayoutMapLayerReferenceV1
            {
                SourceReferenceId = "fixture-source",
                StableLayerId = "roads",
                LayerName = "道路"
            },
            new LayoutMapLayerReferenceV1
            {
                SourceReferenceId = "fixture-source",
                StableLayerId = "area",
                LayerName = "范围"
            },
            new LayoutMapLayerReferenceV1
            {
                SourceReferenceId = "fixture-source",
                StableLayerId = "new-layer",
                LayerName = "新增图层"
            }
        ];
        // The result must follow the new layer list order and take each V1 colour into
        // CachedColor, including the colour for the newly added layer.
        var listProjectionV2 = LayoutDocumentV2Migration.MergeLegacyEdits(migrated, legacyForWeightProjection);
        var listProjectionItems = listProjectionV2.Elements.Single(item => item.Id == "legend").Legend.Items.ToArray();
        if (!listProjectionItems.Select(item => item.StableLayerId).SequenceEqual(["roads", "area", "new-layer"], StringComparer.Ordinal) ||
            listProjectionItems[0].CachedColor != "#111111" ||
            listProjectionItems[1].CachedColor != "#222222" ||
            listProjectionItems[2].CachedColor != "#333333")
        {
            return false;
        }

        // 图例项丢失引用后按名称重新关联，并保留名称覆盖与可见性。
        var explicitMigrated = LayoutDocumentV2Migration.FromV1(frozen);
        var explicitRoads = explicitMigrated.Elements.Single(item => item.Id == "legend").Legend.Items
            .Single(item => item.CachedName == "道路");
        explicitRoads.SourceReferenceId = string.Empty;
        explicitRoads.StableLayerId = string.Empty;
        explicitRoads.NameOverride = "主干路";
        explicitRoads.Visible = false;
        var explicitProjected = LayoutDocumentV2Migration.ToV1(explicitMigrated);
        explicitProjected.LegendItems[0].Name = "道路";
        // Relinking goes by cached name: the item whose references were cleared must get back
        // 'roads' and 'fixture-source' and keep its override and hidden state.
        var explicitMerged = LayoutDocumentV2Migration.MergeLegacyEdits(explicitMigrated, explicitProjected);
        var preservedRoads = explicitMerged.Elements.Single(item => item.Id == "legend").Legend.Items
            .Single(item => item.StableLayerId == "roads");
        if (preservedRoads.SourceReferenceId != "fixture-source" ||
            preservedRoads.CachedName != "道路" ||
            preservedRoads.NameOverride != "主干路" ||
            preservedRoads.Visible)
        {
            return false;
        }

        // 迁移得到的标题默认为自定义单行文本；V2 的文字来源与排版属性不得被 V1 镜像往返覆盖。
        var authoritativeV2 = LayoutDocumentV2Migration.FromV1(frozen);
        var authoritativeTitle = authoritativeV2.Elements.Single(item => item.Id == "title").Text;
        var authoritativeMarker = authoritativeV2.Elements.Single(item => item.Id == "fixture-marker");
        if (authoritativeTitle.ContentSource != "Custom" ||
            authoritativeTitle.AutoUpdateSource ||
            authoritativeTitle.AutoHeight ||
            authoritativeTitle.Wrap ||
            authoritativeTitle.MaxLines != 1 ||
            authoritativeTitle.Overflow != "Ellipsis" ||
            authoritativeMarker.Kind != "Marker")
        {
            return false;
        }
        var preservedText = LayoutDocumentV2Migration.FromV1(frozen);
        var preservedTitle = preservedText.Elements.Single(item => item.Id == "title").Text;
        preservedTitle.Content = "用户自定义原文";
        preservedTitle.ResolvedContent = "道路";
        preservedTitle.ContentSource = "LayerName";
        preservedTitle.AutoUpdateSource = true;
        preservedTitle.SourceReferenceId = "fixture-source";
        preservedTitle.SourceStableLayerId = "roads";
        preservedTitle.AutoHeight = true;
        preservedTitle.CharacterSpacingPt = 2.5;
        preservedTitle.LineSpacing = 1.8;
        preservedTitle.Wrap = true;
        preservedTitle.MaxLines = 3;
        preservedTitle.Overflow = "Ellipsis";
        preservedText.Validate();
        var projectedTextWithOldPanelContent = LayoutDocumentV2Migration.ToV1(preservedText);
        if (projectedTextWithOldPanelContent.Title != "道路") return false;
        projectedTextWithOldPanelContent.Title = "旧面板不得污染";
        // A hundred merge and projection passes with a changed V1 title must leave every V2 text
        // property as it was set, so an old-panel title cannot replace a layer-sourced title.
        for (var pass = 0; pass < 100; pass++)
        {
            preservedText = LayoutDocumentV2Migration.MergeLegacyEdits(preservedText, projectedTextWithOldPanelContent);
            projectedTextWithOldPanelContent = LayoutDocumentV2Migration.ToV1(preservedText);
        }
        var retainedTitle = preservedText.Elements.Single(item => item.Id == "title").Text;
        if (retainedTitle.Content != "用户自定义原文" ||
            retainedTitle.ResolvedContent != "道路" ||
            retainedTitle.ContentSource != "LayerName" ||
            !retainedTitle.AutoUpdateSource ||
            retainedTitle.SourceReferenceId != "fixture-source" ||
            retainedTitle.SourceStableLayerId != "roads" ||
            !retainedTitle.AutoHeight ||
            Math.Abs(retainedTitle.CharacterSpacingPt - 2.5) > 1e-9 ||
            Math.Abs(retainedTitle.LineSpacing - 1.8) > 1e-9 ||
            !retainedTitle.Wrap ||
            retainedTitle.MaxLines != 3 ||
            retainedTitle.Overflow != "Ellipsis")
        {
            return false;
        }

        // 旧版无证据的普通文字不得获得误导性的自动数据源或建立空绑定。
        var ordinaryTextV2 = LayoutDocumentV2Migration.FromV1(frozen);
        var ordinaryText = new LayoutElementV2
        {
            Id = "ordinary-text-source-guard",
            Kind = "Text",
            Name = "普通文字",
            BoundsMm = new LayoutBoundsMmV2 { X = 10, Y = 10, Width = 40, Height = 10 },
            Text = new LayoutTextPropertiesV2
            {
                Content = "普通文字",
                ResolvedContent = "错误动态内容",
                ContentSource = "DatabaseName",
                AutoUpdateSource = true,
                SourceReferenceId = "unexpected",
                SourceStableLayerId = "unexpected"
            }
        };
        ordinaryTextV2.Elements.Add(ordinaryText);
        // Validate is expected to reset a plain text element that claims a database source to
        // custom content and clear all of its bindings.
        ordinaryTextV2.Validate();
        if (ordinaryText.Text.ContentSource != "Custom" ||
            ordinaryText.Text.AutoUpdateSource ||
            ordinaryText.Text.ResolvedContent.Length != 0 ||
            ordinaryText.Text.SourceReferenceId.Length != 0 ||
            ordinaryText.Text.SourceStableLayerId.Length != 0)
        {
            return false;
        }

        // V1 与 V2 反复往返后，地图框不得漂移。
        const int MinimumExactRadiusChecks = 100;
        var exactLegacy = JsonSerializer.Deserialize<LayoutDocumentV1>(frozenBytes, s_jsonOptions)!.Validate();
        for (var pass = 0; pass < MinimumExactRadiusChecks; pass++)
        {
            // Each pass is a full V1→V2→V1 round trip. After 100 passes the frame must stay within
            // 0.01 px, which rules out rounding that accumulates.
            exactLegacy = LayoutDocumentV2Migration.ToV1(LayoutDocumentV2Migration.FromV1(exactLegacy));
        }
        if (Math.Abs(exactLegacy.MapFrame.X - frozen.MapFrame.X) > 0.01 ||
            Math.Abs(exactLegacy.MapFrame.Y - frozen.MapFrame.Y) > 0.01 ||
            Math.Abs(exactLegacy.MapFrame.Width - frozen.MapFrame.Width) > 0.01 ||
            Math.Abs(exactLegacy.MapFrame.Height - frozen.MapFrame.Height) > 0.01)
        {
            return false;
        }

        // A3 横向按 1587×1123 像素页面投影为 420×297 毫米。
        var legacyA3 = JsonSerializer.Deserialize<LayoutDocumentV1>(frozenBytes, s_jsonOptions)!.Validate();
        legacyA3.PageSize = "A3";
        legacyA3.Orientation = "Landscape";
        var projectedMap = LayoutDocumentV2Migration.FromV1(legacyA3).Elements.Single(item => item.Id == "map");
        // For the fixture frame at X 31.5 and Y 87.25, this expects about 8.3365 mm and 23.0750
        // mm.
        var expectedA3X = legacyA3.MapFrame.X * 420.0 / 1587.0;
        var expectedA3Y = legacyA3.MapFrame.Y * 297.0 / 1123.0;
        if (Math.Abs(projectedMap.BoundsMm.X - expectedA3X) > 1e-9 || Math.Abs(projectedMap.BoundsMm.Y - expectedA3Y) > 1e-9)
            return false;

        // formal V1 数据首次打开时先进入统一迁移，并同时保留可回滚 V1 投影。
        var formalRoot = Path.Combine(root, "formal-v1-migration");
        Directory.CreateDirectory(formalRoot);
        var legacyPath = Path.Combine(formalRoot, DocumentFileName);
        // The raw string literal carries the source file's own newlines. Normalizing to '\n' keeps
        // the bytes and their digest the same whatever newline the source uses.
        var legacyBytes = Encoding.UTF8.GetBytes(legacyJson.Replace("\r\n", "\n", StringComparison.Ordinal));
        File.WriteAllBytes(legacyPath, legacyBytes);
        var legacyDigest = SHA256.HashData(legacyBytes);
        var formalStore = new LayoutDocumentStore(formalRoot);
        var formalLegacy = formalStore.Load();
        // Load must migrate without touching the V1 bytes and must leave a schema-2 V2 file on
        // disk.
        if (formalLegacy.Title != "冻结标题" ||
            !File.Exists(formalStore.V2DocumentPath) ||
            !legacyDigest.SequenceEqual(SHA256.HashData(File.ReadAllBytes(legacyPath))) ||
            !TryLoadV2(formalStore.V2DocumentPath, out var migratedV2) ||
            migratedV2!.SchemaVersion != 2)
            return false;
        var v2BytesAfterFirstMigration = File.ReadAllBytes(formalStore.V2DocumentPath);
        // A second store on the same folder loads the V2 directly, so the V2 bytes must not
        // change.
        var secondStore = new LayoutDocumentStore(formalRoot);
        secondStore.Load();
        if (!v2BytesAfterFirstMigration.SequenceEqual(File.ReadAllBytes(secondStore.V2DocumentPath)))
            return false;

        // 只有 V1 备份时从备份迁移到 V2，备份保持不变且不另写 V1 当前文件。
        var rollbackRoot = Path.Combine(root, "formal-v1-backup-migration");
        Directory.CreateDirectory(rollbackRoot);
        var rollbackV1 = Path.Combine(rollbackRoot, DocumentFileName + ".bak");
        File.WriteAllBytes(rollbackV1, legacyBytes);
        var rollbackStore = new LayoutDocumentStore(rollbackRoot);
        // With only the V1 backup present, Load takes its last migration branch, and no current V1
        // file may appear.
        if (rollbackStore.Load().Title != "冻结标题" ||
            !File.Exists(rollbackStore.V2DocumentPath) ||
            !legacyDigest.SequenceEqual(SHA256.HashData(File.ReadAllBytes(rollbackV1))) ||
            File.Exists(rollbackStore.DocumentPath))
            return false;

        // V2 当前文件为未来版本时必须停在恢复态，禁止覆盖保存，且不得改写当前文件或备份。
        var futureRoot = Path.Combine(root, "future-version");
        Directory.CreateDirectory(futureRoot);
        // The current V2 claims schema 3, which Load detects before trying any V2 file. The backup
        // is a valid V2 but must stay unused and unchanged.
        File.WriteAllText(Path.Combine(futureRoot, V2DocumentFileName), "{\"SchemaVersion\":3,\"Elements\":[]}");
        var futurePath = Path.Combine(futureRoot, V2DocumentFileName);
        var futureBefore = SHA256.HashData(File.ReadAllBytes(futurePath));
        File.WriteAllBytes(futurePath + ".bak", JsonSerializer.SerializeToUtf8Bytes(migrated, s_jsonOptions));
        var futureBackupBefore = SHA256.HashData(File.ReadAllBytes(futurePath + ".bak"));
        var futureStore = new LayoutDocumentStore(futureRoot);
        futureStore.Load();
        var rejectedFutureSave = false;
        if (!futureStore.IsV2RecoveryBlocked ||
            !futureBefore.SequenceEqual(SHA256.HashData(File.ReadAllBytes(futurePath))) ||
            !futureBackupBefore.SequenceEqual(SHA256.HashData(File.ReadAllBytes(futurePath + ".bak"))))
            return false;
        // While the store is blocked, Save must throw InvalidDataException.
        try { futureStore.Save(frozen); }
        catch (InvalidDataException) { rejectedFutureSave = true; }
        if (!rejectedFutureSave ||
            !futureBefore.SequenceEqual(SHA256.HashData(File.ReadAllBytes(futurePath))) ||
            !futureBackupBefore.SequenceEqual(SHA256.HashData(File.ReadAllBytes(futurePath + ".bak"))))
            return false;

        // 当前文件损坏、备份为未来版本时同样停在恢复态，且不得改写任一文件。
        var corruptRoot = Path.Combine(root, "corrupt-current-future-backup");
        Directory.CreateDirectory(corruptRoot);
        var corruptPath = Path.Combine(corruptRoot, V2DocumentFileName);
        // The broken current file reads as version null, so the future-version branch is skipped.
        // Both V2 reads then fail, and the existence check blocks writes.
        File.WriteAllText(corruptPath, "{broken");
        File.WriteAllText(corruptPath + ".bak", "{\"SchemaVersion\":3}");
        var corruptBefore = SHA256.HashData(File.ReadAllBytes(corruptPath));
        var corruptBackupBefore = SHA256.HashData(File.ReadAllBytes(corruptPath + ".bak"));
        var corruptStore = new LayoutDocumentStore(corruptRoot);
        corruptStore.Load();
        if (!corruptStore.IsV2RecoveryBlocked ||
            !corruptBefore.SequenceEqual(SHA256.HashData(File.ReadAllBytes(corruptPath))) ||
            !corruptBackupBefore.SequenceEqual(SHA256.HashData(File.ReadAllBytes(corruptPath + ".bak"))))
            return false;

        // 地图快照与 V2 的同步发布。
        if (!RunSynchronizedSnapshotSmoke(Path.Combine(root, "synchronized-snapshot")))
            return false;
        return true;
    }

    /// <summary>
    /// Simulates interrupted publishes by writing the marker and a new PNG without updating V2.
    /// Each reopened store must still return the image whose hash V2 names; the test re-encodes the
    /// returned frame and compares hashes.
    /// </summary>
    private static bool RunSynchronizedSnapshotSmoke(string root)
    {
        Directory.CreateDirectory(root);
        var store = new LayoutDocumentStore(root);
        var document = LayoutDocumentV2Migration.FromV1(new LayoutDocumentV1
        {
            HasMapSnapshot = true,
            Title = "同步事务"
        });
        // 先发布 V2 身份文件，再走真实像素发布路径。
        store.Save(document);
        var firstBitmap = CreateSolidBitmap(16, 16, 32);
        // The first real publish must leave render-cache.png hashing to the recorded
        // SnapshotSha256.
        store.SaveSynchronized(document, firstBitmap);
        var firstActive = store.GetActiveV2()!;
        var firstHash = firstActive.MapReference.SnapshotSha256;
        if (firstHash.Length != 64 ||
            !string.Equals(
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(store.SnapshotPath))),
                firstHash,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 模拟 render-cache.png 已原子发布但 V2 尚未指向它：读取方仍应消费旧 V2 身份文件。
        var newBytes = EncodeAndValidateSnapshot(CreateSolidBitmap(16, 16, 224));
        var newHash = Convert.ToHexString(SHA256.HashData(newBytes));
        AtomicFileWriter.Write(
            store.PendingSyncPath,
            Encoding.ASCII.GetBytes(newHash + "|" + firstHash),
            backupCurrent: false);
        AtomicFileWriter.Write(store.SnapshotPath, newBytes);
        // A new store rereads everything from disk. LoadSnapshot must skip the new file named in
        // the marker and return the earlier image from another candidate path.
        var reopened = new LayoutDocumentStore(root);
        reopened.Load();
        var restored = reopened.LoadSnapshot();
        if (restored == null ||
            !string.Equals(
                Convert.ToHexString(SHA256.HashData(EncodeAndValidateSnapshot(restored))),
                firstHash,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 再次模拟未完成的同步，读取方仍应恢复 V2 指向的快照。
        var auxiliaryBytes = EncodeAndValidateSnapshot(CreateSolidBitmap(16, 16, 208));
        var auxiliaryHash = Convert.ToHexString(SHA256.HashData(auxiliaryBytes));
        AtomicFileWriter.Write(
            reopened.PendingSyncPath,
            Encoding.ASCII.GetBytes(auxiliaryHash + "|" + firstHash),
            backupCurrent: false);
        AtomicFileWriter.Write(reopened.SnapshotPath, auxiliaryBytes);
        var auxiliaryReopened = new LayoutDocumentStore(root);
        auxiliaryReopened.Load();
        var auxiliaryRestored = auxiliaryReopened.LoadSnapshot();
        if (auxiliaryRestored == null ||
            !string.Equals(
                Convert.ToHexString(SHA256.HashData(EncodeAndValidateSnapshot(auxiliaryRestored))),
                firstHash,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // V2 指向的新快照损坏时，回退到 V2 备份及其对应的快照。
        var currentV2 = auxiliaryReopened.GetActiveV2()!;
        var replacementBitmap = CreateSolidBitmap(16, 16, 160);
        // A third image is published, then render-cache.png is broken so the current V2's hash
        // cannot be found. Load must fall back to the V2 backup, whose hash is firstHash.
        auxiliaryReopened.SaveSynchronized(currentV2, replacementBitmap);
        File.WriteAllText(auxiliaryReopened.SnapshotPath, "{broken");
        var fallbackStore = new LayoutDocumentStore(root);
        var fallbackLoaded = fallbackStore.Load();
        var fallbackSnapshot = fallbackStore.LoadSnapshot();
        var fallbackActive = fallbackStore.GetActiveV2();
        return fallbackLoaded.HasMapSnapshot &&
               fallbackSnapshot != null &&
               fallbackActive?.MapReference.SnapshotSha256 == firstHash &&
               string.Equals(
                   Convert.ToHexString(SHA256.HashData(EncodeAndValidateSnapshot(fallbackSnapshot))),
                   firstHash,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds an opaque grey BGRA image with every colour channel set to value and a stride of
    /// width × 4; for example, 16×16 needs 1024 bytes. Different values give different PNG bytes
    /// and hashes for the snapshot tests.
    /// </summary>
    private static BitmapSource CreateSolidBitmap(int width, int height, byte value)
    {
        var bytes = new byte[width * height * 4];
        for (var index = 0; index < bytes.Length; index += 4)
        {
            bytes[index] = value;
            bytes[index + 1] = value;
            bytes[index + 2] = value;
            bytes[index + 3] = 255;
        }
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bytes, width * 4);
    }
}
