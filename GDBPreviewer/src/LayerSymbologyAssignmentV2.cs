/*
 * Stores one display-style assignment per map layer as a JSON file whose name is derived from the
 * layer identity, and keeps validated in-memory copies of them. Load checks the memory copy first,
 * then the primary file, then its ".bak" sibling. It upgrades older layouts into the current
 * document, rewrites the primary file when it had to migrate or recover, and reports exactly one
 * status. Save validates and writes the file, then refreshes the memory copy. Every copy that
 * enters or leaves the store is a clone, so callers never share instances with the cache.
 */
using System.IO;
using System.Text.Json;

namespace GdbSchemaParser;

internal sealed class LayerSymbologyAssignmentV2
{
    internal const string FormatId = "gdbpreviewer.symbology.assignment";
    internal const int CurrentSchemaVersion = 1;
    public string Format { get; set; } = FormatId;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string LayerIdentity { get; set; } = string.Empty;
    public string LayerName { get; set; } = string.Empty;
    public SymbolGeometryKind Geometry { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public PrestyleRendererDefinition Renderer { get; set; } = new SingleSymbolRendererDefinition();
    /// <summary>
    /// Returns the same instance so callers can chain it, as Serialize does. It throws
    /// InvalidDataException on the first broken rule, and the renderer is checked against this
    /// document's geometry.
    /// </summary>
    internal LayerSymbologyAssignmentV2 Validate()
    {
        if (!string.Equals(Format, FormatId, StringComparison.Ordinal))
            throw new InvalidDataException($"不支持的图层符号系统格式：{Format}。");
        if (SchemaVersion != CurrentSchemaVersion)
            throw new InvalidDataException($"不支持的图层符号系统版本：{SchemaVersion}。");
        // The 8192-character cap matches ValidateIdentity in the store, so an identity accepted at
        // lookup is also accepted here.
        if (string.IsNullOrWhiteSpace(LayerIdentity) || LayerIdentity.Length > 8192)
            throw new InvalidDataException("图层标识无效。");
        // A null LayerName passes, because a null length compared with 512 is false.
        if (LayerName?.Length > 512)
            throw new InvalidDataException("图层名称过长。");
        (Renderer ?? throw new InvalidDataException("图层渲染器不能为空。")).Validate(Geometry);
        return this;
    }
    /// <summary>
    /// Only Geometry and Renderer feed the fingerprint, so two assignments that differ only in
    /// name, identity or time fingerprint equally.
    /// </summary>
    internal string RendererFingerprint()
        => new PrestyleDocument { Geometry = Geometry, Renderer = Renderer }.Fingerprint();
    /// <summary>
    /// Deep copy by a JSON round trip, which validates on both legs. Cloning an invalid assignment
    /// therefore throws instead of copying it.
    /// </summary>
    internal LayerSymbologyAssignmentV2 Clone()
        => SymbologyAssignmentSerializer.Deserialize(SymbologyAssignmentSerializer.Serialize(this));
}

internal readonly record struct SymbologyAssignmentLoadResult(
    SymbologyAssignmentLoadStatus Status,
    LayerSymbologyAssignmentV2? Assignment,
    string? Detail)
{
    /// <summary>
    /// True whenever Status carried a document, including both backup-recovery statuses.
    /// </summary>
    internal bool HasAssignment => Assignment != null;
}

internal readonly record struct SymbologyAssignmentStatistics(
    string Root,
    int AssignmentCount,
    int BackupCount,
    long TotalBytes);

internal static class SymbologyAssignmentSerializer
{
    /// <summary>
    /// Validation runs before serialization, so an invalid assignment can never reach disk through
    /// this path.
    /// </summary>
    internal static byte[] Serialize(LayerSymbologyAssignmentV2 assignment)
        => JsonSerializer.SerializeToUtf8Bytes(assignment.Validate(), PrestyleSerializer.Options);
    internal static LayerSymbologyAssignmentV2 Deserialize(ReadOnlySpan<byte> json)
        => DeserializeUnchecked(json).Validate();
    /// <summary>
    /// Used for migrated bytes whose checks run later in CheckIdentityAndGeometry. It still throws
    /// when the JSON is a literal null.
    /// </summary>
    internal static LayerSymbologyAssignmentV2 DeserializeUnchecked(ReadOnlySpan<byte> json)
        => JsonSerializer.Deserialize<LayerSymbologyAssignmentV2>(json, PrestyleSerializer.Options)
            ?? throw new InvalidDataException("图层符号系统设置为空。");
}

internal sealed class SymbologyAssignmentStoreV2
{
    private readonly object _gate = new();
    private readonly string _assignmentRoot;
    /// <summary>
    /// Keyed by CacheKey, so one identity can hold a separate snapshot per geometry. Lookups are
    /// ordinal and case-sensitive.
    /// </summary>
    private readonly Dictionary<string, LayerSymbologyAssignmentV2> _snapshots = new(StringComparer.Ordinal);

    internal SymbologyAssignmentStoreV2(string symbologyRoot)
    {
        if (string.IsNullOrWhiteSpace(symbologyRoot))
            throw new ArgumentException("存储根目录不能为空。", nameof(symbologyRoot));
        // The root is made absolute once here, so a relative path is resolved against the current
        // directory at construction time.
        _assignmentRoot = Path.Combine(Path.GetFullPath(symbologyRoot), "assignments");
    }

    internal string AssignmentRoot => _assignmentRoot;

    /// <summary>
    /// Reads the directory without taking _gate. A file that vanishes or is locked between
    /// enumeration and FileInfo is still counted, but adds no bytes.
    /// </summary>
    internal SymbologyAssignmentStatistics GetStatistics()
    {
        if (!Directory.Exists(_assignmentRoot))
            return new SymbologyAssignmentStatistics(_assignmentRoot, 0, 0, 0);
        var assignments = 0;
        var backups = 0;
        var total = 0L;
        foreach (var path in Directory.EnumerateFiles(_assignmentRoot, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            var isAssignment = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            // "abc.json.bak" ends with ".bak", not ".json", so each file falls into exactly one of
            // the two counts.
            var isBackup = name.EndsWith(".json.bak", StringComparison.OrdinalIgnoreCase);
            if (!isAssignment && !isBackup) continue;
            if (isAssignment) assignments++; else backups++;
            try { total += new FileInfo(path).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return new SymbologyAssignmentStatistics(_assignmentRoot, assignments, backups, total);
    }

    /// <summary>
    /// Drops the memory snapshots first, then deletes only ".json" and ".json.bak" files and leaves
    /// other files alone. Delete failures propagate, and the snapshots stay cleared.
    /// </summary>
    internal void Clear()
    {
        lock (_gate)
        {
            _snapshots.Clear();
            if (!Directory.Exists(_assignmentRoot)) return;
            foreach (var path in Directory.EnumerateFiles(_assignmentRoot, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(path);
                if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".json.bak", StringComparison.OrdinalIgnoreCase)) continue;
                // Clearing attributes lets File.Delete remove files marked read-only.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
    }

    internal SymbologyAssignmentLoadResult Load(
        string identity,
        SymbolGeometryKind expectedGeometry,
        bool bypassMemorySnapshot = false)
    {
        ValidateIdentity(identity);
        var cacheKey = CacheKey(identity, expectedGeometry);
        lock (_gate)
        {
            // A cache hit returns a clone, so the caller can edit its result without changing the
            // stored snapshot.
            if (!bypassMemorySnapshot
                && _snapshots.TryGetValue(cacheKey, out var snapshot))
                return new SymbologyAssignmentLoadResult(
                    SymbologyAssignmentLoadStatus.Loaded,
                    snapshot.Clone(),
                    Detail: null);
        }
        // Disk reads and rewrites happen outside _gate, so two loaders of the same layer may both
        // read and both rewrite.
        var path = AssignmentPath(identity);
        var primary = ReadFile(path, identity, expectedGeometry);
        if (primary.Assignment != null)
        {
            var loaded = primary.Assignment;
            // A migrated primary is rewritten in the current format, so the next uncached load
            // takes the version-1 fast path.
            if (primary.WasMigrated)
                AtomicFileWriter.Write(path, SymbologyAssignmentSerializer.Serialize(loaded));
            Remember(cacheKey, loaded);
            return new SymbologyAssignmentLoadResult(
                primary.WasMigrated
                    ? SymbologyAssignmentLoadStatus.LoadedAfterMigration
                    : SymbologyAssignmentLoadStatus.Loaded,
                loaded.Clone(),
                primary.Detail);
        }
        var backup = ReadFile(path + ".bak", identity, expectedGeometry);
        if (backup.Assignment != null)
        {
            var recovered = backup.Assignment;
            // A damaged primary file is rebuilt from the recovered backup; an incompatible one, such
            // as a newer assignment saved with another geometry, is kept. The detail falls back to
            // the primary's failure message so the reason for recovery is kept.
            if (!primary.Incompatible)
                AtomicFileWriter.Write(path, SymbologyAssignmentSerializer.Serialize(recovered), backupCurrent: false);
            Remember(cacheKey, recovered);
            return new SymbologyAssignmentLoadResult(
                backup.WasMigrated
                    ? SymbologyAssignmentLoadStatus.RecoveredFromBackupAfterMigration
                    : SymbologyAssignmentLoadStatus.RecoveredFromBackup,
                recovered.Clone(),
                backup.Detail ?? primary.Detail);
        }
        // Missing is reported only when neither file exists. Any file that exists but failed
        // produces a failure status below.
        if (!primary.Exists && !backup.Exists)
            return new SymbologyAssignmentLoadResult(
                SymbologyAssignmentLoadStatus.Missing,
                Assignment: null,
                Detail: null);
        // Incompatible wins if either attempt was marked so. Example: the primary has broken JSON
        // and the backup holds another geometry; the status is IncompatibleVersion, with the
        // primary's parse message as detail.
        return new SymbologyAssignmentLoadResult(
            primary.Incompatible || backup.Incompatible
                ? SymbologyAssignmentLoadStatus.IncompatibleVersion
                : SymbologyAssignmentLoadStatus.Corrupt,
            Assignment: null,
            Detail: primary.Detail ?? backup.Detail);
    }

    internal LayerSymbologyAssignmentV2 Save(LayerSymbologyAssignmentV2 assignment)
    {
        if (assignment == null)
            throw new ArgumentNullException(nameof(assignment));
        // Working on a clone keeps the caller's object unchanged, including its UpdatedAt.
        var next = assignment.Clone();
        next.UpdatedAt = DateTimeOffset.UtcNow;
        next.Validate();
        AtomicFileWriter.Write(AssignmentPath(next.LayerIdentity), SymbologyAssignmentSerializer.Serialize(next));
        // The cache key uses the saved geometry. A snapshot stored under another geometry for the
        // same identity stays until Invalidate removes it.
        Remember(CacheKey(next.LayerIdentity, next.Geometry), next);
        return next.Clone();
    }

    internal void Invalidate(string identity)
    {
        // Matching on identity plus the separator removes every geometry variant of this layer,
        // but not an identity that merely starts with it. Files on disk are untouched.
        lock (_gate)
            foreach (var key in _snapshots.Keys
                .Where(key => key.StartsWith(identity + '\u001F', StringComparison.Ordinal))
                .ToArray())
                _snapshots.Remove(key);
    }

    internal string GetAssignmentPath(string identity)
    {
        ValidateIdentity(identity);
        return AssignmentPath(identity);
    }

    private void Remember(string cacheKey, LayerSymbologyAssignmentV2 assignment)
    {
        lock (_gate)
            _snapshots[cacheKey] = assignment.Clone();
    }

    /// <summary>
    /// Turns one file into a ReadAttempt rather than throwing for bad content. Only a missing file
    /// counts as not existing.
    /// </summary>
    private ReadAttempt ReadFile(string path, string identity, SymbolGeometryKind expectedGeometry)
    {
        if (!File.Exists(path))
            return ReadAttempt.NotFound;
        try
        {
            var bytes = File.ReadAllBytes(path);
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // The property name is matched case-sensitively. A missing or non-integer
            // schemaVersion is corrupt, even before the format is checked.
            if (!root.TryGetProperty("schemaVersion", out var schemaElement)
                || !schemaElement.TryGetInt32(out var version))
                return ReadAttempt.Corrupt("缺少有效的 schemaVersion。");
            var hasFormat = root.TryGetProperty("format", out var formatElement);
            var currentFormat = hasFormat
                && string.Equals(formatElement.GetString(), LayerSymbologyAssignmentV2.FormatId, StringComparison.Ordinal);
            if (currentFormat && version == 1)
                return CheckIdentityAndGeometry(
                    SymbologyAssignmentSerializer.Deserialize(bytes),
                    identity,
                    expectedGeometry,
                    wasMigrated: false);
            // Any foreign format string is incompatible, whatever its version.
            if (hasFormat && !currentFormat)
                return ReadAttempt.IncompatibleVersion($"不支持的 assignment 格式：{formatElement.GetString()}。");
            // Versions 2 to 4 go through migration whether the format is absent or current.
            // Validation happens in CheckIdentityAndGeometry.
            if (version is >= 2 and <= 4)
                return CheckIdentityAndGeometry(
                    SymbologyAssignmentSerializer.DeserializeUnchecked(
                        PrestyleJsonMigration.UpgradeAssignment(
                            bytes,
                            LayerSymbologyAssignmentV2.FormatId,
                            LayerSymbologyAssignmentV2.CurrentSchemaVersion)),
                    identity,
                    expectedGeometry,
                    wasMigrated: true);
            // Reached only when no format property exists. The old single symbol becomes a
            // single-symbol renderer, and the geometry comes from that symbol.
            if (version == 1)
            {
                var legacy = JsonSerializer.Deserialize<LegacyLayerSymbolAssignmentV1>(bytes, s_legacyJson);
                // A null legacy document, or a symbol that is not a JSON object, counts as
                // corrupt.
                if (legacy?.Symbol.ValueKind != JsonValueKind.Object)
                    return ReadAttempt.Corrupt("旧版图层符号系统设置为空。");
                var symbol = PrestyleJsonMigration
                    .UpgradeLegacySymbol(System.Text.Json.Nodes.JsonNode.Parse(legacy.Symbol.GetRawText()) as System.Text.Json.Nodes.JsonObject
                        ?? throw new InvalidDataException("旧版图层符号系统设置为空。"))
                    .Normalize();
                var upgraded = new LayerSymbologyAssignmentV2
                {
                    LayerIdentity = legacy.LayerIdentity,
                    LayerName = legacy.LayerName,
                    UpdatedAt = legacy.UpdatedAt,
                    Geometry = symbol.Geometry,
                    Renderer = new SingleSymbolRendererDefinition { Symbol = symbol }
                };
                return CheckIdentityAndGeometry(upgraded, identity, expectedGeometry, wasMigrated: true);
            }
            // Examples are versions 0, 5 or negative ones without a newer handler.
            return ReadAttempt.IncompatibleVersion($"不支持的 assignment 版本：{version}。");
        }
        catch (JsonException ex)
        {
            // Parse, validation and I/O failures all become Corrupt, which lets Load fall through
            // to the backup.
            return ReadAttempt.Corrupt(ex.Message);
        }
        catch (InvalidDataException ex)
        {
            return ReadAttempt.Corrupt(ex.Message);
        }
        catch (IOException ex)
        {
            return ReadAttempt.Corrupt(ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return ReadAttempt.Corrupt(ex.Message);
        }
    }

    private static ReadAttempt CheckIdentityAndGeometry(
        LayerSymbologyAssignmentV2 assignment,
        string identity,
        SymbolGeometryKind expectedGeometry,
        bool wasMigrated)
    {
        // Throws InvalidDataException, which ReadFile catches and reports as Corrupt.
        assignment.Validate();
        // The file name is a hash of the identity, so a stored identity that differs means the
        // content does not belong at this path.
        if (!string.Equals(assignment.LayerIdentity, identity, StringComparison.Ordinal))
            return ReadAttempt.IncompatibleVersion("图层标识与存储路径不一致。");
        if (assignment.Geometry != expectedGeometry)
            return ReadAttempt.IncompatibleVersion("符号几何类型与图层不一致。");
        return new ReadAttempt(true, assignment, wasMigrated, false, null);
    }

    /// <summary>
    /// UTF-8 bytes of the identity are hashed with SHA-256 into 64 lowercase hex characters.
    /// Geometry is not part of the name, so each identity has one file whatever the geometry.
    /// </summary>
    private string AssignmentPath(string identity)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(identity);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        return Path.Combine(_assignmentRoot, hash + ".json");
    }
    /// <summary>
    /// The U+001F separator keeps "ab"+"c" distinct from "a"+"bc"-style collisions between identity
    /// and geometry.
    /// </summary>
    private static string CacheKey(string identity, SymbolGeometryKind geometry)
        => identity + '\u001F' + geometry;
    private static void ValidateIdentity(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity) || identity.Length > 8192)
            throw new ArgumentException("图层标识无效。", nameof(identity));
    }
    /// <summary>
    /// Shape of version-1 files that have no format field. Symbol stays raw JSON until migration
    /// parses it.
    /// </summary>
    private sealed class LegacyLayerSymbolAssignmentV1
    {
        public int SchemaVersion { get; set; } = 1;
        public string LayerIdentity { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
        public JsonElement Symbol { get; set; }
    }
    /// <summary>
    /// Legacy files match property names case-insensitively, and enums are accepted as camelCase
    /// strings or as integers.
    /// </summary>
    private static readonly JsonSerializerOptions s_legacyJson = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, true) }
    };
    /// <summary>
    /// Exists separates missing from unreadable. Incompatible picks between the two failure
    /// statuses in Load.
    /// </summary>
    private readonly record struct ReadAttempt(
        bool Exists,
        LayerSymbologyAssignmentV2? Assignment,
        bool WasMigrated,
        bool Incompatible,
        string? Detail)
    {
        internal static ReadAttempt NotFound => new(false, null, false, false, null);
        internal static ReadAttempt Corrupt(string detail) => new(true, null, false, false, detail);
        internal static ReadAttempt IncompatibleVersion(string detail) => new(true, null, false, true, detail);
    }
}
