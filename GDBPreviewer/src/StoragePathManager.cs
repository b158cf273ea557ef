/*
 * Moves the configuration, cache, log and symbology storage roots to new folders and keeps track
 * of where configuration lives. Apply checks the requested roots against each other and against
 * the current ones, copies only known files and folders, and saves settings and symbology defaults
 * at the new locations. It then writes the locator file in the default configuration folder,
 * updates the cached root, and makes a best-effort cleanup of the old data. The locator file is
 * the only fixed place, so the moved configuration root can be found again on the next start. One
 * lock serializes lazy reads of that root with Apply, and TryMigrateLegacySymbologyStorage moves a
 * separately configured symbology folder into the cache.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GdbSchemaParser;

/// <summary>
/// Raw folder texts as the user entered them; an empty or blank value means the default for that
/// category.
/// </summary>
internal readonly record struct StoragePathChange(
    string ConfigurationDirectory,
    string CacheDirectory,
    string LogDirectory);

internal static class StoragePathManager
{
    /// <summary>
    /// Guards s_configurationRoot. Apply holds it for the whole migration, and ConfigurationRoot
    /// takes it again from inside ApplyCore, which works because C# locks are reentrant on the same
    /// thread.
    /// </summary>
    private static readonly object s_gate = new();
    private const string LocatorFileName = "storage-location.json";
    /// <summary>
    /// Null until the first read of ConfigurationRoot, then set again only after a successful Apply
    /// has written the locator.
    /// </summary>
    private static string? s_configurationRoot;

    internal static string DefaultConfigurationRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GDB Previewer");

    internal static string DefaultCacheRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GDB Previewer", "cache");

    /// <summary>
    /// Always under the default configuration root, never the moved one, so a moved root can be
    /// found without already knowing it.
    /// </summary>
    internal static string LocatorPath =>
        Path.Combine(DefaultConfigurationRoot, LocatorFileName);

    internal static string ConfigurationRoot
    {
        get
        {
            lock (s_gate)
            {
                // The first caller reads the locator from disk. Later callers get the cached value
                // until Apply replaces it.
                return s_configurationRoot ??= ReadConfigurationRoot();
            }
        }
    }

    /// <summary>
    /// Example: "  %TEMP%\gdb " is trimmed, has the variable expanded and becomes an absolute path.
    /// Blank input, or input that expansion or GetFullPath rejects, gives an empty string, which
    /// the Resolve methods treat as use the default.
    /// </summary>
    internal static string NormalizeConfiguredRoot(string? configured)
    {
        configured = (configured ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(configured))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));
        }
        catch
        {
            return string.Empty;
        }
    }

    internal static string ResolveConfigurationRoot(string? configured)
    {
        return Resolve(configured, DefaultConfigurationRoot);
    }

    internal static string ResolveCacheRoot(string? configured)
    {
        return Resolve(configured, DefaultCacheRoot);
    }

    /// <summary>
    /// When configurationRoot is omitted, the default is logs under the current ConfigurationRoot.
    /// ApplyCore passes the requested one, so an empty log setting with configuration set to
    /// D:\GdbCfg resolves to D:\GdbCfg\logs.
    /// </summary>
    internal static string ResolveLogRoot(string? configured, string? configurationRoot = null)
    {
        return Resolve(configured, Path.Combine(configurationRoot ?? ConfigurationRoot, "logs"));
    }

    internal static string ResolveSymbologyRoot(
        string? configured,
        string? configurationRoot = null)
    {
        return Resolve(configured, Path.Combine(configurationRoot ?? ConfigurationRoot, "symbology"));
    }

    /// <summary>
    /// Symbology in the unified layout always sits in a symbology subfolder of the cache root,
    /// whatever SymbologyDirectory says.
    /// </summary>
    internal static string ResolveUnifiedSymbologyRoot(string? configuredCacheRoot)
    {
        return Path.Combine(ResolveCacheRoot(configuredCacheRoot), "symbology");
    }

    /// <summary>
    /// Returns false with a message instead of throwing for storage problems. A null settings
    /// object still throws.
    /// </summary>
    internal static bool Apply(
        AppSettings settings,
        StoragePathChange requested,
        SymbologyDefaultsDocument symbologyDefaults,
        out string errorMessage)
    {
        lock (s_gate)
        {
            return ApplyCore(settings, requested, symbologyDefaults, out errorMessage);
        }
    }

    private static bool ApplyCore(
        AppSettings settings,
        StoragePathChange requested,
        SymbologyDefaultsDocument symbologyDefaults,
        out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(settings);
        errorMessage = string.Empty;

        // Snapshots the roots in use now; these are the copy sources and the folders cleaned up
        // later.
        var previousConfigurationRoot = ConfigurationRoot;
        var previousCacheRoot = PreviewCacheManager.GetRoot();
        var previousLogRoot = DiagnosticsLog.LogDirectory;
        var previousSymbologyRoot = SymbologyPaths.Root;
        // Unlike NormalizeConfiguredRoot, non-empty input that cannot be resolved throws here, so
        // a mistyped path fails the apply rather than quietly falling back to the default.
        var rawRequestedConfigurationRoot = NormalizeRequestedRoot(requested.ConfigurationDirectory, "配置");
        var rawRequestedCacheRoot = NormalizeRequestedRoot(requested.CacheDirectory, "缓存");
        var rawRequestedLogRoot = NormalizeRequestedRoot(requested.LogDirectory, "日志");
        var requestedConfigurationRoot = ResolveConfigurationRoot(rawRequestedConfigurationRoot);
        var requestedCacheRoot = ResolveCacheRoot(rawRequestedCacheRoot);
        var requestedLogRoot = ResolveLogRoot(rawRequestedLogRoot, requestedConfigurationRoot);
        // The symbology target is derived from the new cache root, and SymbologyDirectory is
        // cleared below to match.
        var requestedSymbologyRoot = Path.Combine(requestedCacheRoot, "symbology");
        var previousRawSettingsConfigurationRoot = settings.ConfigurationDirectory;
        var previousRawCacheRoot = settings.PreviewCacheDirectory;
        var previousRawLogRoot = settings.LogDirectory;
        var previousRawSymbologyRoot = settings.SymbologyDirectory;
        var previousSymbologyDefaults = SymbologyDefaults.Snapshot();
        var symbologySemanticChanged = false;

        try
        {
            // All checks run before any file is copied, so a rejected request leaves disk and
            // settings untouched.
            ValidateMigrationPair(previousCacheRoot, requestedCacheRoot, "缓存");
            ValidateMigrationPair(previousLogRoot, requestedLogRoot, "日志");
            ValidateMigrationPair(previousSymbologyRoot, requestedSymbologyRoot, "图层符号");
            ValidateTargetSeparation(requestedConfigurationRoot, requestedCacheRoot, requestedLogRoot);
            ValidateCrossMigrationSafety(
                [previousCacheRoot, previousLogRoot],
                [requestedCacheRoot, requestedLogRoot]);
            ValidateConfigurationTargetSafety(
                requestedConfigurationRoot,
                [previousCacheRoot, previousLogRoot, previousSymbologyRoot],
                [requestedCacheRoot, requestedLogRoot, requestedSymbologyRoot]);
            ValidateUserStorageRoot(requestedConfigurationRoot, "配置");
            ValidateUserStorageRoot(requestedCacheRoot, "缓存");
            ValidateUserStorageRoot(requestedLogRoot, "日志");
            ValidateUserStorageRoot(requestedSymbologyRoot, "图层符号");
            // Copies never delete. The old data stays in place until every write below has
            // succeeded.
            CopyCacheData(previousCacheRoot, requestedCacheRoot);
            CopyLogData(previousLogRoot, requestedLogRoot);
            CopySymbologyData(previousSymbologyRoot, requestedSymbologyRoot);
            // Legend files from the old symbology folder go to legend-cache under the new cache
            // root.
            CopyDirectory(
                Path.Combine(previousSymbologyRoot, "legend"),
                Path.Combine(requestedCacheRoot, "legend-cache"));
            CopyDirectory(
                Path.Combine(previousConfigurationRoot, "layouts"),
                Path.Combine(requestedConfigurationRoot, "layouts"));
            // Journals move from the configuration root to the log root. The check skips the copy
            // when both resolve to the same folder.
            var previousJournalRoot = Path.Combine(previousConfigurationRoot, "journals");
            var requestedJournalRoot = Path.Combine(requestedLogRoot, "journals");
            if (!PathsEqual(previousJournalRoot, requestedJournalRoot))
            {
                CopyDirectory(previousJournalRoot, requestedJournalRoot);
            }

            // Stores the normalized texts, which stay empty for defaults, rather than the resolved
            // paths, so defaults keep following the configuration root.
            settings.ConfigurationDirectory = rawRequestedConfigurationRoot;
            settings.PreviewCacheDirectory = rawRequestedCacheRoot;
            settings.LogDirectory = rawRequestedLogRoot;
            settings.SymbologyDirectory = string.Empty;
            var settingsPath = Path.Combine(requestedConfigurationRoot, "settings.json");
            // The settings are written to the new root before the locator changes. A failed save
            // is turned into an exception so the rollback below runs with the save's own message.
            if (!settings.SaveToPathForSmoke(settingsPath, out errorMessage))
            {
                throw new IOException(errorMessage);
            }

            new SymbologyDefaultsStore(requestedSymbologyRoot).Save(symbologyDefaults);
            // From here the defaults file on disk may hold the new content, which the rollback
            // needs to know.
            symbologySemanticChanged = true;
            PreserveConfigurationBackups(previousConfigurationRoot, requestedConfigurationRoot);
            // Runs the log and journal copy again after the saves. A file already at the target
            // passes only if its content matches the source, otherwise an exception starts the
            // rollback.
            CopyLogData(previousLogRoot, requestedLogRoot);
            CopyDirectory(
                Path.Combine(previousConfigurationRoot, "journals"),
                Path.Combine(requestedLogRoot, "journals"));

            // The commit point: the locator is written first and the in-memory root is updated
            // after it. If the write fails, the next start still finds the old root.
            WriteLocator(requestedConfigurationRoot);
            s_configurationRoot = requestedConfigurationRoot;
            SymbologyDefaults.ApplyPersisted(symbologyDefaults);
            // These steps log their own failures instead of throwing, so once the locator is
            // written the result stays true.
            DeleteOldCacheData(previousCacheRoot, requestedCacheRoot);
            DeleteOldLogData(previousLogRoot, requestedLogRoot);
            DeleteOldSymbologyData(previousSymbologyRoot, requestedSymbologyRoot);
            DeleteOldConfigurationFiles(previousConfigurationRoot, requestedConfigurationRoot);
            return true;
        }
        catch (Exception exception)
        {
            // Only when the symbology root did not move did the save above overwrite the original
            // defaults file, so only then is the snapshot written back. A failure here is
            // swallowed so the first error is the one reported.
            if (symbologySemanticChanged && PathsEqual(previousSymbologyRoot, requestedSymbologyRoot))
            {
                try
                {
                    new SymbologyDefaultsStore(previousSymbologyRoot)
                        .Save(previousSymbologyDefaults);
                }
                catch
                {
                }
            }

            // Rollback restores only the in-memory settings fields and, as above, the defaults
            // file. Files already copied into the new folders stay there.
            settings.ConfigurationDirectory = previousRawSettingsConfigurationRoot;
            settings.PreviewCacheDirectory = previousRawCacheRoot;
            settings.LogDirectory = previousRawLogRoot;
            settings.SymbologyDirectory = previousRawSymbologyRoot;
            // Prefers the message set by the settings save, if there is one.
            errorMessage = string.IsNullOrWhiteSpace(errorMessage) ? exception.Message : errorMessage;
            return false;
        }
    }

    /// <summary>
    /// Creates real files under root and runs a directory copy, a cache copy and cleanup, a
    /// drive-root check and a legacy symbology migration. Returns true only when every result
    /// checks out, including that unrelated cache files and the legacy source files are still
    /// there.
    /// </summary>
    internal static bool RunMigrationSmoke(string root)
    {
        var sourceRoot = Path.Combine(root, "source");
        var targetRoot = Path.Combine(root, "target");
        Directory.CreateDirectory(Path.Combine(sourceRoot, "nested"));
        File.WriteAllText(Path.Combine(sourceRoot, "nested", "sample.bin"), "storage-migration");
        CopyDirectory(sourceRoot, targetRoot);

        var cacheRoot = Path.Combine(root, "cache-source");
        var targetCacheRoot = Path.Combine(root, "cache-target");
        Directory.CreateDirectory(Path.Combine(cacheRoot, "geometry-cache"));
        File.WriteAllText(Path.Combine(cacheRoot, "geometry-cache", "known.gpf"), "known-cache");
        File.WriteAllText(Path.Combine(cacheRoot, "unrelated.txt"), "must-stay");
        CopyCacheData(cacheRoot, targetCacheRoot);
        DeleteOldCacheData(cacheRoot, targetCacheRoot);
        var driveRootRejected = false;
        try
        {
            ValidateUserStorageRoot(
                Path.GetPathRoot(Path.GetFullPath(root)),
                "smoke");
        }
        catch (IOException)
        {
            driveRootRejected = true;
        }

        var legacySymbologyRoot = Path.Combine(root, "legacy-symbology");
        var unifiedCacheRoot = Path.Combine(root, "unified-cache");
        Directory.CreateDirectory(Path.Combine(legacySymbologyRoot, "assignments"));
        File.WriteAllText(Path.Combine(legacySymbologyRoot, "assignments", "sample.json"), "symbol-assignment");
        var settings = new AppSettings
        {
            PreviewCacheDirectory = unifiedCacheRoot,
            SymbologyDirectory = legacySymbologyRoot
        };
        // Settings point the legacy folder and the cache at paths under root, so the migration
        // stays inside the test folder.
        var symbologyMigrated = TryMigrateLegacySymbologyStorage(settings, out _);

        return File.ReadAllText(Path.Combine(targetRoot, "nested", "sample.bin")) == "storage-migration"
            && File.ReadAllText(Path.Combine(targetCacheRoot, "geometry-cache", "known.gpf")) == "known-cache"
            && File.Exists(Path.Combine(cacheRoot, "unrelated.txt"))
            && !Directory.Exists(Path.Combine(cacheRoot, "geometry-cache"))
            && symbologyMigrated
            && string.IsNullOrWhiteSpace(settings.SymbologyDirectory)
            && File.ReadAllText(Path.Combine(unifiedCacheRoot, "symbology", "assignments", "sample.json")) == "symbol-assignment"
            && File.Exists(Path.Combine(legacySymbologyRoot, "assignments", "sample.json"))
            && driveRootRejected;
    }

    /// <summary>
    /// Source is the configured or default legacy symbology folder, and the target is symbology
    /// under the cache root. Data is copied only when the two differ and the source has known
    /// symbology content. The source is never deleted.
    /// </summary>
    internal static bool TryMigrateLegacySymbologyStorage(
        AppSettings settings,
        out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(settings);
        errorMessage = string.Empty;
        var source = ResolveSymbologyRoot(settings.SymbologyDirectory);
        var target = ResolveUnifiedSymbologyRoot(settings.PreviewCacheDirectory);
        try
        {
            if (!PathsEqual(source, target) && HasSymbologyData(source))
            {
                ValidateMigrationPair(source, target, "图层符号");
                ValidateUserStorageRoot(target, "图层符号");
                CopySymbologyData(source, target);
            }

            settings.SymbologyDirectory = string.Empty;
            settings.NeedsUnifiedSymbologyMigration = false;
            return true;
        }
        catch (Exception exception)
        {
            // Keep using the legacy folder, as an absolute path, if the copy or target validation
            // failed.
            settings.SymbologyDirectory = source;
            // The error message is returned for the caller to show.
            errorMessage = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// True when any of the four known top-level files exists, or when assignments or library holds
    /// at least one entry. A missing folder or one with only other files gives false.
    /// </summary>
    private static bool HasSymbologyData(string root)
    {
        if (!Directory.Exists(root))
        {
            return false;
        }

        if (Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)
            .Any(static path => Path.GetFileName(path) is "defaults.json" or "defaults.json.bak"
                or "colors.json" or "colors.json.bak"))
        {
            return true;
        }

        return new[] { "assignments", "library" }
            .Any(name => Directory.Exists(Path.Combine(root, name))
                && Directory.EnumerateFileSystemEntries(Path.Combine(root, name)).Any());
    }

    internal static void ValidateUserStorageRoot(string path, string category)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root = Path.GetPathRoot(full);
        if (!string.IsNullOrWhiteSpace(root) && PathsEqual(full, root))
        {
            throw new IOException(category + "路径不能使用磁盘根目录。");
        }

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile)
            && (PathsEqual(full, profile) || IsNested(profile, full)))
        {
            throw new IOException(category + "路径范围过大。");
        }

        foreach (var unsafeRoot in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            AppContext.BaseDirectory
        }.Where(static root => !string.IsNullOrWhiteSpace(root)))
        {
            if (PathsEqual(full, unsafeRoot) || IsNested(unsafeRoot, full) || IsNested(full, unsafeRoot))
            {
                throw new IOException(category + "路径范围过大或包含程序目录。");
            }
        }
    }

    /// <summary>
    /// Whatever NormalizeConfiguredRoot returns empty for falls back to the default, made absolute.
    /// </summary>
    private static string Resolve(string? configured, string fallback)
    {
        var normalized = NormalizeConfiguredRoot(configured);
        return string.IsNullOrWhiteSpace(normalized) ? Path.GetFullPath(fallback) : normalized;
    }

    private static string NormalizeRequestedRoot(string? configured, string category)
    {
        var trimmed = (configured ?? string.Empty).Trim();
        var normalized = NormalizeConfiguredRoot(trimmed);
        if (!string.IsNullOrWhiteSpace(trimmed) && string.IsNullOrWhiteSpace(normalized))
        {
            throw new IOException(category + "路径无效。");
        }

        return normalized;
    }

    /// <summary>
    /// Order: the main locator, then its backup, then the default root. A readable backup is also
    /// copied over the main locator so the next start can use it.
    /// </summary>
    private static string ReadConfigurationRoot()
    {
        if (TryReadConfigurationRoot(LocatorPath, out var root))
        {
            return root;
        }

        var backupPath = LocatorPath + ".bak";
        if (TryReadConfigurationRoot(backupPath, out root))
        {
            try
            {
                AtomicFileWriter.Write(LocatorPath, File.ReadAllBytes(backupPath), false);
            }
            catch
            {
                // The valid backup remains usable for this process.
            }

            return root;
        }

        return DefaultConfigurationRoot;
    }

    /// <summary>
    /// A missing file or unreadable JSON gives false. A document that parses with an empty or null
    /// root gives true and the default root.
    /// </summary>
    private static bool TryReadConfigurationRoot(string path, out string root)
    {
        root = DefaultConfigurationRoot;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var document = JsonSerializer.Deserialize<StorageLocationDocument>(File.ReadAllText(path));
            root = ResolveConfigurationRoot(document?.ConfigurationRoot);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteLocator(string configurationRoot)
    {
        // The default root is stored as an empty string, which TryReadConfigurationRoot resolves
        // back to the default.
        var storedRoot = PathsEqual(configurationRoot, DefaultConfigurationRoot)
            ? string.Empty
            : configurationRoot;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new StorageLocationDocument { ConfigurationRoot = storedRoot },
            new JsonSerializerOptions { WriteIndented = true });
        AtomicFileWriter.Write(LocatorPath, bytes);
    }

    /// <summary>
    /// The same folder counts as no move. Otherwise neither folder may contain the other, since a
    /// copy would land inside the source or a cleanup would delete the target.
    /// </summary>
    private static void ValidateMigrationPair(string source, string target, string category)
    {
        if (PathsEqual(source, target))
        {
            return;
        }

        if (IsNested(target, source) || IsNested(source, target))
        {
            throw new IOException(category + "路径不能与原路径互相包含。");
        }
    }

    /// <summary>
    /// Copies only files, so empty subfolders are not created. A file already at the target must
    /// match the source byte for byte or the copy throws, naming the relative path. Each copy is
    /// then checked by length. A missing source or an identical path does nothing.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        if (PathsEqual(source, target) || !Directory.Exists(source))
        {
            return;
        }

        // The file list is read in full before any copy begins.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToArray())
        {
            var relative = Path.GetRelativePath(source, file);
            var destination = Path.Combine(target, relative);
            var destinationDirectory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            if (File.Exists(destination) && !FilesEqual(file, destination))
            {
                throw new IOException("目标目录存在同名文件：" + relative);
            }

            File.Copy(file, destination, overwrite: true);

            if (new FileInfo(file).Length != new FileInfo(destination).Length)
            {
                throw new IOException("文件迁移校验失败：" + relative);
            }
        }
    }

    /// <summary>
    /// Deletion errors are written to the diagnostics log and never thrown.
    /// </summary>
    private static void TryDeleteKnownDirectory(string source, string target)
    {
        if (PathsEqual(source, target) || !Directory.Exists(source))
        {
            return;
        }

        try
        {
            Directory.Delete(source, recursive: true);
        }
        catch (Exception exception)
        {
            DiagnosticsLog.RuntimeHealth(
                "旧存储目录清理失败：path=" + source + ", error=" + exception.Message);
        }
    }

    /// <summary>
    /// Only these three named subfolders move. Other content of the old cache root, such as
    /// unrelated.txt in the smoke test, is left where it is.
    /// </summary>
    private static void CopyCacheData(string sourceRoot, string targetRoot)
    {
        foreach (var name in new[] { "geometry-cache", "annotation-label-cache", "legend-cache" })
        {
            CopyDirectory(Path.Combine(sourceRoot, name), Path.Combine(targetRoot, name));
        }
    }

    /// <summary>
    /// Copies diagnostics.log and any file whose name starts with diagnostics.log., such as
    /// diagnostics.log.1, plus the journals folder.
    /// </summary>
    private static void CopyLogData(string sourceRoot, string targetRoot)
    {
        CopyTopLevelFiles(
            sourceRoot,
            targetRoot,
            static name => name.Equals("diagnostics.log", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("diagnostics.log.", StringComparison.OrdinalIgnoreCase));
        CopyDirectory(Path.Combine(sourceRoot, "journals"), Path.Combine(targetRoot, "journals"));
    }

    private static void CopySymbologyData(string sourceRoot, string targetRoot)
    {
        CopyTopLevelFiles(
            sourceRoot,
            targetRoot,
            static name => name.Equals("defaults.json", StringComparison.OrdinalIgnoreCase)
                || name.Equals("defaults.json.bak", StringComparison.OrdinalIgnoreCase)
                || name.Equals("colors.json", StringComparison.OrdinalIgnoreCase)
                || name.Equals("colors.json.bak", StringComparison.OrdinalIgnoreCase));
        foreach (var name in new[] { "assignments", "library" })
        {
            CopyDirectory(Path.Combine(sourceRoot, name), Path.Combine(targetRoot, name));
        }
    }

    /// <summary>
    /// The target folder is created only when at least one matching file exists. Unlike
    /// CopyDirectory, no length check follows the copy.
    /// </summary>
    private static void CopyTopLevelFiles(string sourceRoot, string targetRoot, Func<string, bool> predicate)
    {
        if (PathsEqual(sourceRoot, targetRoot) || !Directory.Exists(sourceRoot))
        {
            return;
        }

        foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.TopDirectoryOnly)
            .Where(path => predicate(Path.GetFileName(path))))
        {
            Directory.CreateDirectory(targetRoot);
            var target = Path.Combine(targetRoot, Path.GetFileName(source));
            if (File.Exists(target) && !FilesEqual(source, target))
            {
                throw new IOException("目标目录存在同名文件：" + Path.GetFileName(source));
            }

            File.Copy(source, target, overwrite: true);
        }
    }

    private static void DeleteOldCacheData(string sourceRoot, string targetRoot)
    {
        if (PathsEqual(sourceRoot, targetRoot))
        {
            return;
        }

        foreach (var name in new[] { "geometry-cache", "annotation-label-cache", "legend-cache" })
        {
            TryDeleteKnownDirectory(Path.Combine(sourceRoot, name), Path.Combine(targetRoot, name));
        }
    }

    private static void DeleteOldLogData(string sourceRoot, string targetRoot)
    {
        if (PathsEqual(sourceRoot, targetRoot))
        {
            return;
        }

        DeleteTopLevelFiles(
            sourceRoot,
            static name => name.Equals("diagnostics.log", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("diagnostics.log.", StringComparison.OrdinalIgnoreCase));
        TryDeleteKnownDirectory(
            Path.Combine(sourceRoot, "journals"),
            Path.Combine(targetRoot, "journals"));
    }

    private static void DeleteOldSymbologyData(string sourceRoot, string targetRoot)
    {
        if (PathsEqual(sourceRoot, targetRoot))
        {
            return;
        }

        DeleteTopLevelFiles(
            sourceRoot,
            static name => name.Equals("defaults.json", StringComparison.OrdinalIgnoreCase)
                || name.Equals("defaults.json.bak", StringComparison.OrdinalIgnoreCase)
                || name.Equals("colors.json", StringComparison.OrdinalIgnoreCase)
                || name.Equals("colors.json.bak", StringComparison.OrdinalIgnoreCase));
        foreach (var name in new[] { "assignments", "library", "legend" })
        {
            TryDeleteKnownDirectory(Path.Combine(sourceRoot, name), Path.Combine(targetRoot, name));
        }
    }

    /// <summary>
    /// Attributes are reset to Normal first so that read-only files can be deleted too. Each
    /// failure is logged and the loop goes on.
    /// </summary>
    private static void DeleteTopLevelFiles(string root, Func<string, bool> predicate)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)
            .Where(path => predicate(Path.GetFileName(path))))
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (Exception exception)
            {
                DiagnosticsLog.RuntimeHealth(
                    "旧存储文件清理失败：file=" + path + ", error=" + exception.Message);
            }
        }
    }

    /// <summary>
    /// Deletes only the four named settings files and layouts. Any other file in the old
    /// configuration root stays.
    /// </summary>
    private static void DeleteOldConfigurationFiles(string sourceRoot, string targetRoot)
    {
        if (PathsEqual(sourceRoot, targetRoot))
        {
            return;
        }

        foreach (var fileName in new[]
        {
            "settings.json",
            "settings.json.bak",
            "settings.secrets.dat",
            "settings.secrets.dat.bak"
        })
        {
            try
            {
                var path = Path.Combine(sourceRoot, fileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                DiagnosticsLog.RuntimeHealth(
                    "旧配置文件清理失败：file=" + fileName + ", error=" + exception.Message);
            }
        }

        TryDeleteKnownDirectory(Path.Combine(sourceRoot, "layouts"), Path.Combine(targetRoot, "layouts"));
    }

    /// <summary>
    /// An old settings.json.bak goes to the new root under its own name if that name is free,
    /// otherwise as settings.migration.bak. The secrets backup is handled the same way. A differing
    /// file already at the chosen name throws.
    /// </summary>
    private static void PreserveConfigurationBackups(string sourceRoot, string targetRoot)
    {
        if (PathsEqual(sourceRoot, targetRoot))
        {
            return;
        }

        foreach (var (sourceName, targetName) in new[]
        {
            ("settings.json.bak", "settings.migration.bak"),
            ("settings.secrets.dat.bak", "settings.secrets.migration.bak")
        })
        {
            var source = Path.Combine(sourceRoot, sourceName);
            if (!File.Exists(source))
            {
                continue;
            }

            var destination = Path.Combine(targetRoot, sourceName);
            var copyDestination = File.Exists(destination)
                ? Path.Combine(targetRoot, targetName)
                : destination;
            // A same-named migration backup must not be silently discarded.
            if (File.Exists(copyDestination) && !FilesEqual(source, copyDestination))
            {
                throw new IOException("目标目录存在同名配置备份：" + Path.GetFileName(copyDestination));
            }

            Directory.CreateDirectory(targetRoot);
            File.Copy(source, copyDestination, overwrite: true);
        }
    }

    /// <summary>
    /// Compares absolute paths without a trailing separator, ignoring case, so C:\Cache\ equals
    /// c:\cache.
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for a strict descendant. Appending the separator keeps C:\data2 from counting as
    /// inside C:\data.
    /// </summary>
    private static bool IsNested(string candidate, string parent)
    {
        var fullCandidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        var fullParent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        return fullCandidate.StartsWith(fullParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cache and log must not be the same folder or contain one another. The configuration root
    /// must only differ from each of them, so it may still contain either or sit inside one.
    /// </summary>
    private static void ValidateTargetSeparation(
        string configurationRoot,
        string cacheRoot,
        string logRoot)
    {
        ValidateSeparate(cacheRoot, logRoot, "缓存路径", "日志路径");
        if (PathsEqual(configurationRoot, cacheRoot) || PathsEqual(configurationRoot, logRoot))
        {
            throw new IOException("缓存和日志目录不能与配置目录相同。");
        }
    }

    private static void ValidateSeparate(string left, string right, string leftName, string rightName)
    {
        if (PathsEqual(left, right) || IsNested(left, right) || IsNested(right, left))
        {
            throw new IOException(leftName + "与" + rightName + "不能相同或互相包含。");
        }
    }

    /// <summary>
    /// Lists are paired by index. For each category that moves, its old root may not equal or nest
    /// with another category's new root. Example: old cache A and old log B, requested as cache B
    /// and log A, throws on the first pair.
    /// </summary>
    private static void ValidateCrossMigrationSafety(
        IReadOnlyList<string> sources,
        IReadOnlyList<string> targets)
    {
        for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            if (PathsEqual(sources[sourceIndex], targets[sourceIndex]))
            {
                continue;
            }

            for (var targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                if (sourceIndex == targetIndex)
                {
                    continue;
                }

                if (PathsEqual(sources[sourceIndex], targets[targetIndex])
                    || IsNested(sources[sourceIndex], targets[targetIndex])
                    || IsNested(targets[targetIndex], sources[sourceIndex]))
                {
                    throw new IOException("不能交换或交叉嵌套不同类别的存储路径。");
                }
            }
        }
    }

    /// <summary>
    /// For each category that moves, the new configuration root may not equal, contain or sit
    /// inside that category's old root, since the old root's known contents are cleaned up after
    /// the move.
    /// </summary>
    private static void ValidateConfigurationTargetSafety(
        string configurationTarget,
        IReadOnlyList<string> categorySources,
        IReadOnlyList<string> categoryTargets)
    {
        for (var index = 0; index < categorySources.Count; index++)
        {
            if (PathsEqual(categorySources[index], categoryTargets[index]))
            {
                continue;
            }

            if (PathsEqual(configurationTarget, categorySources[index])
                || IsNested(configurationTarget, categorySources[index])
                || IsNested(categorySources[index], configurationTarget))
            {
                throw new IOException("配置路径不能与正在迁移的旧存储路径重叠。");
            }
        }
    }

    /// <summary>
    /// Compares lengths first and hashes both files with SHA-256 only when the lengths match.
    /// </summary>
    private static bool FilesEqual(string left, string right)
    {
        var leftInfo = new FileInfo(left);
        var rightInfo = new FileInfo(right);
        if (leftInfo.Length != rightInfo.Length)
        {
            return false;
        }

        using var leftStream = File.OpenRead(left);
        using var rightStream = File.OpenRead(right);
        var leftHash = SHA256.HashData(leftStream);
        var rightHash = SHA256.HashData(rightStream);
        return leftHash.AsSpan().SequenceEqual(rightHash);
    }

    /// <summary>
    /// JSON form of the locator file. An empty ConfigurationRoot means the default root.
    /// </summary>
    private sealed class StorageLocationDocument
    {
        public string ConfigurationRoot { get; set; } = string.Empty;
    }
}
