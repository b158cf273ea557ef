/*
 * Keeps one settings object for the whole process, loaded on first use from a JSON file under the
 * configuration root, checked and corrected, and written back atomically. Loading reads the raw
 * JSON once to find old fields and plaintext keys, then deserializes the file and migrates the
 * view mode and schema version. It passes every value through Sanitized, then takes keys from the
 * separate secret store or moves plaintext keys into it and rewrites the file without them. Saving
 * writes the secret store first and the JSON second, and restores the old secret file if the JSON
 * write fails. Static fields record how the last load and save went, and every save runs under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GdbSchemaParser;

public sealed class AppSettings
{
    /// <summary>
    /// Every write stamps this number on the file. Files with no version, or a version below 8, get
    /// the symbology migration flag, and files with a higher version are brought back down to it by
    /// Sanitized.
    /// </summary>
    private const int CurrentSettingsSchemaVersion = 10;
    /// <summary>
    /// The cap is applied after pinned entries are sorted first, so unpinned entries are trimmed
    /// before pinned ones. For example, 12 unique paths with 2 pinned keep both pinned entries plus
    /// the 8 most recent others.
    /// </summary>
    private const int MaxRecentDataSourceCount = 10;
    /// <summary>
    /// Guards the lazy creation of Current and every save, so two saves never write the settings
    /// and secret files at the same time.
    /// </summary>
    private static readonly object s_lock = new();
    private static AppSettings? s_current;
    /// <summary>
    /// These fields hold the outcome of the last load or save and are exposed through the read-only
    /// properties below. A successful save also clears the load error state.
    /// </summary>
    private static bool s_lastLoadUsedDefaultsDueToError;
    private static string s_lastLoadErrorMessage = "";
    private static bool s_lastSaveSucceeded = true;
    private static string s_lastSaveErrorMessage = "";
    private static string s_lastSecretStoreErrorMessage = "";

    public int SettingsSchemaVersion { get; set; } = CurrentSettingsSchemaVersion;
    /// <summary>
    /// These are the allowed values of MainSpatialViewMode. MainPreviewOpen is the older boolean
    /// and is recomputed from the mode whenever settings are sanitized.
    /// </summary>
    public const string MainSpatialViewClosed = "closed";
    public const string MainSpatialViewPreview = "preview";
    public const string MainSpatialViewLayout = "layout";
    public string MainSpatialViewMode { get; set; } = MainSpatialViewClosed;
    public bool MainPreviewOpen { get; set; }
    public double MainWindowWidth { get; set; } = 600;
    public double MainWindowHeight { get; set; } = 900;
    public bool AttrPreviewOpen { get; set; }
    /// <summary>
    /// The saved left and top are meant to be used only when this is true. Sanitized clears it if
    /// either coordinate is NaN or infinite.
    /// </summary>
    public bool MainWindowPlacementSaved { get; set; }
    public double MainWindowLeft { get; set; }
    public double MainWindowTop { get; set; }
    public double AttrWindowWidth { get; set; } = 600;
    public double AttrWindowHeight { get; set; } = 580;
    /// <summary>
    /// Accepts auto, always or off, and anything else reads back as auto. Sanitized clamps the
    /// threshold to 1,000 to 10,000,000 rows and the page size to 500 to 100,000.
    /// </summary>
    public string AttributeTablePagingMode { get; set; } = "auto";
    public int AttributeTablePagedThreshold { get; set; } = 250_000;
    public int AttributeTablePageSize { get; set; } = 10_000;
    public bool AttributeTableShowFieldNames { get; set; } = true;
    public bool AttributeTableShowAliases { get; set; } = true;
    public bool ShowThousandsSeparators { get; set; } = true;
    public string FeatureClassNameDisplayMode { get; set; } = "name";
    public string TableNameDisplayMode { get; set; } = "name";

    public bool BasemapEnabled { get; set; } = true;
    public string BasemapLayerKind { get; set; } = "tianditu-vector";
    public string BasemapLabelLayerKind { get; set; } = "tianditu-vector";
    public bool BasemapShowLabels { get; set; } = true;
    public string BasemapUrlTemplate { get; set; } = "";
    public string BasemapLabelUrlTemplate { get; set; } = "";
    /// <summary>
    /// Keys and the header value are never written to the JSON file; they are kept in the secret
    /// store beside it. BasemapApiKey is only read from old files, and Sanitized always empties it
    /// after copying it into the custom key.
    /// </summary>
    [JsonIgnore]
    public string BasemapApiKey { get; set; } = "";
    [JsonIgnore]
    public string BasemapCustomApiKey { get; set; } = "";
    public bool BasemapUseCustomApiKey { get; set; }
    public int BasemapRequestTimeoutSeconds { get; set; } = 5;
    public bool BasemapAutoFallback { get; set; } = true;
    /// <summary>
    /// Min and max zoom are each kept within 0 to 24, and max is raised to min when it is lower.
    /// For example, min 12 with max 8 ends as 12 to 12.
    /// </summary>
    public int BasemapMinZoom { get; set; }
    public string BasemapLastDiagnostic { get; set; } = "";
    public string BasemapHeaderName { get; set; } = "";
    [JsonIgnore]
    public string BasemapHeaderValue { get; set; } = "";
    public string BasemapAttribution { get; set; } = "";
    public double BasemapOpacity { get; set; } = 0.85;
    public int BasemapMaxZoom { get; set; } = 19;
    public double FeatureLayerOpacity { get; set; } = 1.0;
    public bool DataSourceCheckboxSelectsAllPreviewLayers { get; set; } = true;
    public string SpatialPreviewWheelDirection { get; set; } = "normal";
    public string SpatialPreviewZoomSpeed { get; set; } = "standard";
    public string SpatialPreviewPanMode { get; set; } = "middle";
    public string SpatialPreviewMultiSelectModifier { get; set; } = "shift";
    public string SpatialPreviewClickBehavior { get; set; } = "select-properties";

    public string DefaultExportDirectory { get; set; } = "";
    public bool DiagnosticLoggingEnabled { get; set; }
    public bool PerformanceLoggingEnabled { get; set; }
    public string ConfigurationDirectory { get; set; } = "";
    public string PreviewCacheDirectory { get; set; } = "";
    public bool CreateRenderCacheAfterDisplay { get; set; }
    public string LogDirectory { get; set; } = "";
    public string SymbologyDirectory { get; set; } = "";
    /// <summary>
    /// Pinned entries come before the rest and newer entries before older ones. After each change
    /// the list is de-duplicated by resolved path, case-insensitively, and capped at ten.
    /// </summary>
    public List<RecentDataSourceEntry> RecentDataSources { get; set; } = new();
    /// <summary>
    /// Load sets this for files with no schema version or a version below 8, and it triggers the
    /// legacy symbology storage migration in Load.
    /// </summary>
    [JsonIgnore]
    internal bool NeedsUnifiedSymbologyMigration { get; set; }

    /// <summary>
    /// Keys compare case-insensitively. When settings are sanitized, blank keys are dropped and the
    /// remaining keys are trimmed.
    /// </summary>
    public Dictionary<string, bool> ExtensionFeatureEnabledOverrides { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads only once: the check without the lock keeps later reads cheap, and the locked ??= lets
    /// only one thread run Load when several threads arrive at the start.
    /// </summary>
    public static AppSettings Current
    {
        get
        {
            if (s_current is not null)
                return s_current;

            lock (s_lock)
                s_current ??= Load();

            return s_current;
        }
    }

    public static bool LastLoadUsedDefaultsDueToError => s_lastLoadUsedDefaultsDueToError;
    public static string LastLoadErrorMessage => s_lastLoadErrorMessage;
    public static bool LastSaveSucceeded => s_lastSaveSucceeded;
    public static string LastSaveErrorMessage => s_lastSaveErrorMessage;
    public static string LastSecretStoreErrorMessage => s_lastSecretStoreErrorMessage;
    public static string SettingsFilePath => SettingsPath;
    /// <summary>
    /// The secret file always sits in the same directory as the settings file it belongs to.
    /// </summary>
    internal static string SecureSettingsFilePath => GetSecretStorePath(SettingsPath);
    public static string SettingsDirectory => StoragePathManager.ConfigurationRoot;
    /// <summary>
    /// Reads s_current directly instead of Current, so asking for the log directory never triggers
    /// a load and returns empty before one has happened.
    /// </summary>
    internal static string ConfiguredLogDirectoryForRuntime => s_current?.LogDirectory ?? string.Empty;

    private static string SettingsPath =>
        Path.Combine(SettingsDirectory, "settings.json");

    private static AppSettings Load()
    {
        // A configured root that differs from the default but has no settings file is treated as
        // unavailable. The default settings are then flagged as an error, and the directory is
        // written into ConfigurationDirectory. Paths are compared fully resolved, without trailing
        // separators and ignoring case.
        var hadCustomRootDuringLoad = !string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(SettingsDirectory)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(StoragePathManager.DefaultConfigurationRoot)),
            StringComparison.OrdinalIgnoreCase)
            && !File.Exists(SettingsPath);
        var settings = LoadFromPathCore(
            SettingsPath,
            out var usedDefaultsDueToError,
            out var errorMessage,
            out var secretStoreErrorMessage);
        if (hadCustomRootDuringLoad)
        {
            usedDefaultsDueToError = true;
            errorMessage = "自定义配置目录当前不可用。";
            settings.ConfigurationDirectory = SettingsDirectory;
        }

        // The legacy symbology migration runs for old files and whenever a symbology directory is
        // set. Its result is discarded here.
        if (settings.NeedsUnifiedSymbologyMigration || !string.IsNullOrWhiteSpace(settings.SymbologyDirectory))
        {
            _ = StoragePathManager.TryMigrateLegacySymbologyStorage(settings, out _);
        }

        s_lastLoadUsedDefaultsDueToError = usedDefaultsDueToError;
        s_lastLoadErrorMessage = errorMessage;
        s_lastSecretStoreErrorMessage = secretStoreErrorMessage;
        // Secret store problems do not count as a load error. They only go to the runtime health
        // log and to LastSecretStoreErrorMessage.
        if (!string.IsNullOrWhiteSpace(secretStoreErrorMessage))
            DiagnosticsLog.RuntimeHealth("安全设置加载或迁移未完成：" + secretStoreErrorMessage);

        return settings;
    }

    /// <summary>
    /// Uses the same load path for any file, but leaves the cached instance, the status fields and
    /// the symbology migration untouched.
    /// </summary>
    internal static AppSettings LoadFromPathForSmoke(
        string path,
        out bool usedDefaultsDueToError,
        out string errorMessage)
    {
        return LoadFromPathCore(path, out usedDefaultsDueToError, out errorMessage, out _);
    }

    /// <summary>
    /// A missing file, a blank file or JSON that deserializes to null gives fresh defaults with no
    /// error. Any exception that is not handled inside, including invalid JSON, gives defaults with
    /// usedDefaultsDueToError set to true and the exception message.
    /// </summary>
    private static AppSettings LoadFromPathCore(
        string path,
        out bool usedDefaultsDueToError,
        out string errorMessage,
        out string secretStoreErrorMessage)
    {
        usedDefaultsDueToError = false;
        errorMessage = "";
        secretStoreErrorMessage = "";

        try
        {
            if (!File.Exists(path))
                return new AppSettings();

            var json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
                return new AppSettings();

            var hasSchemaVersion = false;
            var hasLegacySecrets = false;
            var legacyCustomApiKey = string.Empty;
            var legacyHeaderValue = string.Empty;
            var legacyApiKey = string.Empty;
            var hasMainSpatialViewMode = false;
            // The raw document is read first because the typed model cannot tell a missing
            // property from a default value. Also, the three key properties are JsonIgnore, so
            // deserialization drops them.
            using (var legacyDocument = JsonDocument.Parse(json))
            {
                hasSchemaVersion = legacyDocument.RootElement.ValueKind == JsonValueKind.Object
                    && legacyDocument.RootElement.TryGetProperty("SettingsSchemaVersion", out _);
                hasLegacySecrets =
                    legacyDocument.RootElement.ValueKind == JsonValueKind.Object
                    && (legacyDocument.RootElement.TryGetProperty("BasemapApiKey", out _)
                        || legacyDocument.RootElement.TryGetProperty("BasemapCustomApiKey", out _)
                        || legacyDocument.RootElement.TryGetProperty("BasemapHeaderValue", out _));
                hasMainSpatialViewMode = legacyDocument.RootElement.ValueKind == JsonValueKind.Object
                    && legacyDocument.RootElement.TryGetProperty("MainSpatialViewMode", out _);
                legacyCustomApiKey = ReadLegacyString(legacyDocument.RootElement, "BasemapCustomApiKey");
                legacyHeaderValue = ReadLegacyString(legacyDocument.RootElement, "BasemapHeaderValue");
                legacyApiKey = ReadLegacyString(legacyDocument.RootElement, "BasemapApiKey");
            }

            var settings = JsonSerializer.Deserialize<AppSettings>(json);
            if (settings is null)
                return new AppSettings();

            // Files written before the mode string existed take it from the old boolean: true
            // becomes preview and false becomes closed.
            if (!hasMainSpatialViewMode)
            {
                settings.MainSpatialViewMode = settings.MainPreviewOpen
                    ? MainSpatialViewPreview
                    : MainSpatialViewClosed;
            }

            // This must be computed before the version is overwritten below and by Sanitized,
            // since both set it to the current number.
            settings.NeedsUnifiedSymbologyMigration =
                !hasSchemaVersion || settings.SettingsSchemaVersion < 8;
            // A file with no version is treated as the oldest layout, so render cache creation is
            // switched off even if the file stored true.
            if (!hasSchemaVersion)
            {
                settings.CreateRenderCacheAfterDisplay = false;
                settings.SettingsSchemaVersion = CurrentSettingsSchemaVersion;
            }

            // A non-empty old general key becomes the custom key, and custom key use is switched
            // on. This happens only when no custom key was stored and the value is not the one
            // excluded literal.
            if (string.IsNullOrWhiteSpace(legacyCustomApiKey)
                && !string.IsNullOrWhiteSpace(legacyApiKey)
                && !string.Equals(legacyApiKey, "YOUR_DEFAULT_BASEMAP_API_KEY", StringComparison.Ordinal))
            {
                legacyCustomApiKey = legacyApiKey;
                settings.BasemapUseCustomApiKey = true;
            }

            // Sanitized corrects values in place and returns the same instance.
            settings = settings.Sanitized();

            var secretStorePath = GetSecretStorePath(path);
            // Keys already in the secret store take priority over any plaintext still in the JSON.
            var loadedSecrets = AppSecretStore.TryLoad(
                secretStorePath,
                out var storedSecrets,
                out var hasStoredSecrets,
                out var loadSecretError);
            if (loadedSecrets && hasStoredSecrets)
            {
                settings.BasemapCustomApiKey = storedSecrets.BasemapCustomApiKey;
                settings.BasemapHeaderValue = storedSecrets.BasemapHeaderValue;
                // If the file still has the old key fields, rewriting it removes them because
                // those properties are not serialized. If the rewrite fails, the loaded settings
                // are kept and only a message is recorded.
                if (hasLegacySecrets)
                {
                    try
                    {
                        PersistSettingsToPath(path, settings);
                    }
                    catch (Exception ex)
                    {
                        secretStoreErrorMessage = "安全设置可用，但旧配置中的敏感字段未能清理：" + ex.Message;
                    }
                }

                TryScrubLegacySettingsBackup(path, settings, ref secretStoreErrorMessage);
                return settings;
            }

            // Reached when the store is missing, empty or unreadable. The old plaintext values
            // become the live keys so the basemap still has them.
            var hasLegacyPlaintextSecrets =
                !string.IsNullOrEmpty(legacyCustomApiKey)
                || !string.IsNullOrEmpty(legacyHeaderValue);
            settings.BasemapCustomApiKey = legacyCustomApiKey;
            settings.BasemapHeaderValue = legacyHeaderValue;

            // A failed store read is reported even though the old values are used.
            if (!loadedSecrets)
                secretStoreErrorMessage = loadSecretError;

            // The keys go into the secret store first, and only then is the JSON rewritten without
            // them. If the store save fails, the plaintext file is left as it is, so the keys are
            // not lost.
            if (hasLegacyPlaintextSecrets)
            {
                if (AppSecretStore.TrySave(
                    secretStorePath,
                    new AppSecretValues(legacyCustomApiKey, legacyHeaderValue),
                    out var saveSecretError))
                {
                    try
                    {
                        PersistSettingsToPath(path, settings);
                        TryScrubLegacySettingsBackup(path, settings, ref secretStoreErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        secretStoreErrorMessage =
                            "安全设置已迁移，但旧配置中的敏感字段未能清理：" + ex.Message;
                    }
                }
                else
                {
                    secretStoreErrorMessage = saveSecretError;
                }
            }
            else if (hasLegacySecrets)
            {
                try
                {
                    PersistSettingsToPath(path, settings);
                    TryScrubLegacySettingsBackup(path, settings, ref secretStoreErrorMessage);
                }
                catch (Exception ex)
                {
                    secretStoreErrorMessage = "旧配置字段未能清理：" + ex.Message;
                }
            }

            // Also reached when nothing needed migrating, so a backup that still has old key
            // fields is rewritten even if the main file was already free of them.
            TryScrubLegacySettingsBackup(path, settings, ref secretStoreErrorMessage);
            return settings;
        }
        catch (Exception ex)
        {
            usedDefaultsDueToError = true;
            errorMessage = ex.Message;
            return new AppSettings();
        }
    }

    /// <summary>
    /// Returns empty for a root that is not an object, a missing property, or a value that is not a
    /// string, such as null or a number.
    /// </summary>
    private static string ReadLegacyString(JsonElement root, string propertyName)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;
    }

    /// <summary>
    /// Brings every field back into its accepted range or set of values, then returns this same
    /// instance after changing it. Sizes, opacities, zooms and the timeout go back to their
    /// defaults when out of range, while the paging numbers are clamped to the nearest limit.
    /// </summary>
    private AppSettings Sanitized()
    {
        // Versions below 2 also lose render cache creation. Older and newer versions both end at
        // the current number.
        if (SettingsSchemaVersion < CurrentSettingsSchemaVersion)
        {
            if (SettingsSchemaVersion < 2)
                CreateRenderCacheAfterDisplay = false;
            SettingsSchemaVersion = CurrentSettingsSchemaVersion;
        }
        else if (SettingsSchemaVersion > CurrentSettingsSchemaVersion)
        {
            SettingsSchemaVersion = CurrentSettingsSchemaVersion;
        }

        // Out-of-range sizes go back to the default, not to the nearest limit: a width of 10000
        // becomes 600, and so does a width of 100.
        if (MainWindowWidth is < 320 or > 8000)
            MainWindowWidth = 600;
        if (MainWindowHeight is < 240 or > 8000)
            MainWindowHeight = 900;
        // The mode is normalized first and the boolean is then recomputed from it, so the two
        // always agree. Layout mode also counts as open.
        MainSpatialViewMode = NormalizeMainSpatialViewMode(
            MainSpatialViewMode, MainPreviewOpen);
        MainPreviewOpen = !string.Equals(
            MainSpatialViewMode,
            MainSpatialViewClosed,
            StringComparison.Ordinal);
        if (!double.IsFinite(MainWindowLeft) || !double.IsFinite(MainWindowTop))
            MainWindowPlacementSaved = false;
        if (AttrWindowWidth is < 320 or > 8000)
            AttrWindowWidth = 600;
        if (AttrWindowHeight is < 240 or > 8000)
            AttrWindowHeight = 580;
        AttributeTablePagingMode = NormalizeAttributeTablePagingMode(AttributeTablePagingMode);
        AttributeTablePagedThreshold = Math.Clamp(
            AttributeTablePagedThreshold, 1000, 10_000_000);
        AttributeTablePageSize = Math.Clamp(AttributeTablePageSize, 500, 100_000);
        // At least one kind of column header must show, so turning both off brings back field
        // names.
        if (!AttributeTableShowFieldNames && !AttributeTableShowAliases)
            AttributeTableShowFieldNames = true;
        FeatureClassNameDisplayMode = LayerDisplayNamePolicy.NormalizeFeatureClassMode(
            FeatureClassNameDisplayMode);
        TableNameDisplayMode = LayerDisplayNamePolicy.NormalizeTableMode(TableNameDisplayMode);
        if (BasemapOpacity is < 0.05 or > 1.0)
            BasemapOpacity = 0.85;
        if (BasemapMinZoom is < 0 or > 24)
            BasemapMinZoom = 0;
        if (BasemapMaxZoom is < 0 or > 24)
            BasemapMaxZoom = 19;
        if (BasemapMaxZoom < BasemapMinZoom)
            BasemapMaxZoom = BasemapMinZoom;
        BasemapLayerKind ??= "tianditu-vector";
        BasemapLabelLayerKind ??= BasemapLayerKind;
        BasemapUrlTemplate ??= "";
        BasemapLabelUrlTemplate ??= "";
        BasemapApiKey ??= "";
        BasemapCustomApiKey ??= "";
        // Applies the same promotion as during load to a general key still held in memory. After
        // this the general key is always cleared.
        if (!string.IsNullOrWhiteSpace(BasemapApiKey)
            && !string.Equals(BasemapApiKey, "YOUR_DEFAULT_BASEMAP_API_KEY", StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(BasemapCustomApiKey))
        {
            BasemapCustomApiKey = BasemapApiKey;
            BasemapUseCustomApiKey = true;
        }

        BasemapApiKey = "";
        BasemapLastDiagnostic ??= "";
        // A timeout outside 2 to 30 seconds resets to 5, so both 60 and 1 become 5.
        if (BasemapRequestTimeoutSeconds is < 2 or > 30)
            BasemapRequestTimeoutSeconds = 5;
        BasemapHeaderName ??= "";
        BasemapHeaderValue ??= "";
        BasemapAttribution ??= "";
        if (FeatureLayerOpacity is < 0.05 or > 1.0)
            FeatureLayerOpacity = 1.0;
        // Each interaction option is compared after trimming and lowercasing, and any unknown text
        // falls back to the first listed value.
        SpatialPreviewWheelDirection = NormalizeOption(
            SpatialPreviewWheelDirection,
            "normal", "reverse");
        SpatialPreviewZoomSpeed = NormalizeOption(
            SpatialPreviewZoomSpeed,
            "standard", "slow", "fast");
        SpatialPreviewPanMode = NormalizeOption(
            SpatialPreviewPanMode,
            "middle", "space-left");
        SpatialPreviewMultiSelectModifier = NormalizeOption(
            SpatialPreviewMultiSelectModifier,
            "shift", "control");
        SpatialPreviewClickBehavior = NormalizeOption(
            SpatialPreviewClickBehavior,
            "select-properties", "select-only");
        DefaultExportDirectory ??= "";
        // An export directory that no longer exists is cleared, so this check reads the file
        // system each time settings are sanitized.
        if (!string.IsNullOrWhiteSpace(DefaultExportDirectory)
            && !Directory.Exists(DefaultExportDirectory))
        {
            DefaultExportDirectory = "";
        }
        ConfigurationDirectory =
            StoragePathManager.NormalizeConfiguredRoot(ConfigurationDirectory);
        PreviewCacheDirectory =
            StoragePathManager.NormalizeConfiguredRoot(PreviewCacheDirectory);
        LogDirectory = StoragePathManager.NormalizeConfiguredRoot(LogDirectory);
        SymbologyDirectory = StoragePathManager.NormalizeConfiguredRoot(SymbologyDirectory);

        // Rebuilds the recent list and the override dictionary, so values loaded from JSON as null
        // become empty collections.
        RecentDataSources = SanitizeRecentDataSources(RecentDataSources);
        ExtensionFeatureEnabledOverrides ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        ExtensionFeatureEnabledOverrides = new Dictionary<string, bool>(
            ExtensionFeatureEnabledOverrides.Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
                .Select(kv => new KeyValuePair<string, bool>(kv.Key.Trim(), kv.Value)),
            StringComparer.OrdinalIgnoreCase);
        return this;
    }

    /// <summary>
    /// Keeps the mode string and the older boolean in step. isLayoutMode has no effect when the
    /// view is closed.
    /// </summary>
    internal void SetMainSpatialViewState(bool isOpen, bool isLayoutMode)
    {
        MainSpatialViewMode = !isOpen
            ? MainSpatialViewClosed
            : isLayoutMode ? MainSpatialViewLayout : MainSpatialViewPreview;
        MainPreviewOpen = isOpen;
    }

    /// <summary>
    /// Ignores case and surrounding spaces, so " Layout " becomes layout. An unknown or null value
    /// falls back to the old boolean.
    /// </summary>
    private static string NormalizeMainSpatialViewMode(string? value, bool legacyPreviewOpen)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            MainSpatialViewClosed => MainSpatialViewClosed,
            MainSpatialViewPreview => MainSpatialViewPreview,
            MainSpatialViewLayout => MainSpatialViewLayout,
            _ => legacyPreviewOpen ? MainSpatialViewPreview : MainSpatialViewClosed,
        };
    }

    /// <summary>
    /// Returns the lowercase option that matches, or the fallback, so null, empty and unknown input
    /// all give the fallback.
    /// </summary>
    private static string NormalizeOption(
        string? value,
        string fallback,
        params string[] alternatives)
    {
        value = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (string.Equals(value, fallback, StringComparison.Ordinal))
            return fallback;

        foreach (var alternative in alternatives)
        {
            if (string.Equals(value, alternative, StringComparison.Ordinal))
                return alternative;
        }

        return fallback;
    }

    /// <summary>
    /// Removes any entry for the same path and inserts an entry rebuilt from the path, keeping its
    /// pin state, then sorts, trims and saves at once. Paths are matched after resolution and
    /// compared ignoring case, so different spellings of one database count as one entry.
    /// </summary>
    public void RememberRecentDataSource(string path)
    {
        path = NormalizeRecentPath(path);
        if (string.IsNullOrWhiteSpace(path))
            return;

        RecentDataSources ??= new List<RecentDataSourceEntry>();
        var wasPinned = RecentDataSources.Any(entry =>
            string.Equals(NormalizeRecentPath(entry.Path), path, StringComparison.OrdinalIgnoreCase)
            && entry.IsPinned);
        RecentDataSources.RemoveAll(entry =>
            string.Equals(NormalizeRecentPath(entry.Path), path, StringComparison.OrdinalIgnoreCase));

        var entry = RecentDataSourceEntry.FromPath(path);
        entry.IsPinned = wasPinned;
        RecentDataSources.Insert(0, entry);
        // Inserting at index 0 does not fix the final position: the sort puts pinned entries
        // first, so a new unpinned path lands after all pinned ones.
        RecentDataSources = SanitizeRecentDataSources(RecentDataSources);
        Save();
    }

    /// <summary>
    /// Returns the new pin state, or false when the path is blank or not in the list. The change is
    /// saved at once.
    /// </summary>
    public bool ToggleRecentDataSourcePin(string path)
    {
        path = NormalizeRecentPath(path);
        if (string.IsNullOrWhiteSpace(path))
            return false;

        RecentDataSources ??= new List<RecentDataSourceEntry>();
        var entry = RecentDataSources.FirstOrDefault(candidate =>
            string.Equals(NormalizeRecentPath(candidate.Path), path, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return false;

        entry.IsPinned = !entry.IsPinned;
        RecentDataSources = SanitizeRecentDataSources(RecentDataSources);
        Save();
        return entry.IsPinned;
    }

    /// <summary>
    /// Removes every entry that resolves to the same path, and saves only when something was
    /// removed.
    /// </summary>
    public bool RemoveRecentDataSource(string path)
    {
        path = NormalizeRecentPath(path);
        if (string.IsNullOrWhiteSpace(path) || RecentDataSources is null)
            return false;

        var removed = RecentDataSources.RemoveAll(entry =>
            string.Equals(NormalizeRecentPath(entry.Path), path, StringComparison.OrdinalIgnoreCase));
        if (removed > 0)
            Save();
        return removed > 0;
    }

    public void ClearRecentDataSources()
    {
        RecentDataSources = new List<RecentDataSourceEntry>();
        Save();
    }

    /// <summary>
    /// Rebuilds each entry from its resolved path and keeps only the first entry for each path,
    /// with its pin flag and its timestamp converted to UTC. An entry with a default timestamp
    /// takes the one the rebuilt entry has. The result lists pinned entries first, each group
    /// sorted newest first, and keeps only the first ten.
    /// </summary>
    private static List<RecentDataSourceEntry> SanitizeRecentDataSources(
        IEnumerable<RecentDataSourceEntry>? entries)
    {
        var sanitized = new List<RecentDataSourceEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries ?? Enumerable.Empty<RecentDataSourceEntry>())
        {
            var path = NormalizeRecentPath(entry.Path);
            if (string.IsNullOrWhiteSpace(path) || !seen.Add(path))
                continue;

            var normalized = RecentDataSourceEntry.FromPath(path);
            normalized.LastOpenedUtc = entry.LastOpenedUtc == default
                ? normalized.LastOpenedUtc
                : entry.LastOpenedUtc.ToUniversalTime();
            normalized.IsPinned = entry.IsPinned;
            sanitized.Add(normalized);
        }

        return sanitized
            .OrderByDescending(entry => entry.IsPinned)
            .ThenByDescending(entry => entry.LastOpenedUtc)
            .Take(MaxRecentDataSourceCount)
            .ToList();
    }

    /// <summary>
    /// If resolution fails, the trimmed input is used instead, so a path that cannot be resolved is
    /// still remembered as typed.
    /// </summary>
    private static string NormalizeRecentPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        try { return GdbPathResolver.Resolve(path.Trim()); }
        catch { return path.Trim(); }
    }

    private static string NormalizeAttributeTablePagingMode(string? mode)
    {
        mode = (mode ?? "").Trim().ToLowerInvariant();
        return mode switch
        {
            "always" => "always",
            "off" => "off",
            _ => "auto",
        };
    }

    /// <summary>
    /// Replaces the cached instance with defaults and saves it, which also rewrites the secret
    /// store with the default key values.
    /// </summary>
    public static void ResetToDefaults()
    {
        lock (s_lock)
        {
            s_current = new AppSettings();
            s_lastLoadUsedDefaultsDueToError = false;
            s_lastLoadErrorMessage = "";
            s_lastSecretStoreErrorMessage = "";
            s_current.Save();
        }
    }

    /// <summary>
    /// Failures are not thrown; they appear in LastSaveSucceeded, LastSaveErrorMessage and the
    /// runtime health log.
    /// </summary>
    public void Save()
    {
        lock (s_lock)
        {
            _ = TrySaveToPaths(SettingsPath, GetSecretStorePath(SettingsPath), reportFailure: true, out _);
        }
    }

    /// <summary>
    /// Saves to any path without logging, but still updates the shared status fields.
    /// </summary>
    internal bool SaveToPathForSmoke(string path, out string errorMessage)
    {
        lock (s_lock)
        {
            return TrySaveToPaths(
                path,
                GetSecretStorePath(path),
                reportFailure: false,
                out errorMessage);
        }
    }

    /// <summary>
    /// The secret store is written first, and if that fails the JSON is not touched. If the JSON
    /// write then fails, the secret file is put back to its earlier state so the two files never
    /// mix old and new values.
    /// </summary>
    private bool TrySaveToPaths(
        string path,
        string secretPath,
        bool reportFailure,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        // Recorded before the write, because afterwards the file always exists and the rollback
        // could no longer tell whether to delete it.
        var previousSecretFileExisted = File.Exists(secretPath);
        if (!AppSecretStore.TrySave(
            secretPath,
            new AppSecretValues(BasemapCustomApiKey, BasemapHeaderValue),
            out var secretError))
        {
            errorMessage = secretError;
            s_lastSaveSucceeded = false;
            s_lastSaveErrorMessage = errorMessage;
            s_lastSecretStoreErrorMessage = errorMessage;
            if (reportFailure)
                DiagnosticsLog.RuntimeHealth("安全设置保存失败：" + errorMessage);
            return false;
        }

        try
        {
            PersistSettingsToPath(path, this);
            // A successful save also clears the load error flags, since the file on disk now
            // matches the settings in memory.
            s_lastLoadUsedDefaultsDueToError = false;
            s_lastLoadErrorMessage = "";
            s_lastSaveSucceeded = true;
            s_lastSaveErrorMessage = "";
            s_lastSecretStoreErrorMessage = "";
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            if (!TryRollbackSecretStore(secretPath, previousSecretFileExisted, out var rollbackError))
                errorMessage += "；安全设置回滚失败：" + rollbackError;
            s_lastSaveSucceeded = false;
            s_lastSaveErrorMessage = errorMessage;
            s_lastSecretStoreErrorMessage = rollbackError;
            if (reportFailure)
                DiagnosticsLog.RuntimeHealth("设置保存失败：" + errorMessage);
            return false;
        }
    }

    /// <summary>
    /// Undoes a secret write: the file is deleted if none existed before, and otherwise the .bak
    /// file beside it is copied back. A missing backup counts as a failure. The bytes read from the
    /// backup are zeroed at the end, whatever the outcome.
    /// </summary>
    private static bool TryRollbackSecretStore(
        string secretPath,
        bool previouslyExisted,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        byte[]? oldSecretBytes = null;
        try
        {
            if (!previouslyExisted)
            {
                if (File.Exists(secretPath))
                    File.Delete(secretPath);
                return true;
            }

            var backupPath = secretPath + ".bak";
            if (!File.Exists(backupPath))
                throw new IOException("安全设置备份不存在。");

            oldSecretBytes = File.ReadAllBytes(backupPath);
            AtomicFileWriter.Write(secretPath, oldSecretBytes);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (oldSecretBytes is not null)
                CryptographicOperations.ZeroMemory(oldSecretBytes);
        }
    }

    /// <summary>
    /// This overload keeps a backup of the previous file.
    /// </summary>
    private static void PersistSettingsToPath(string path, AppSettings settings)
    {
        PersistSettingsToPath(path, settings, preserveBackup: true);
    }

    private static void PersistSettingsToPath(
        string path,
        AppSettings settings,
        bool preserveBackup)
    {
        // Stamps the current version on the object passed in, so the caller's instance changes
        // too.
        settings.SettingsSchemaVersion = CurrentSettingsSchemaVersion;
        var options = new JsonSerializerOptions { WriteIndented = true };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, options);
        try
        {
            AtomicFileWriter.Write(path, bytes, preserveBackup);
        }
        finally
        {
            // The serialized buffer is wiped in finally, whether or not the write succeeded.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Rewrites the backup only when its text contains one of the old key property names, and
    /// writes it from the current settings without keeping a backup of the backup. Failures are
    /// added to errorMessage with a separator instead of being thrown.
    /// </summary>
    private static void TryScrubLegacySettingsBackup(
        string settingsPath,
        AppSettings settings,
        ref string errorMessage)
    {
        var backupPath = settingsPath + ".bak";
        try
        {
            if (!File.Exists(backupPath))
                return;

            var backupJson = File.ReadAllText(backupPath, Encoding.UTF8);
            if (backupJson.Contains("\"BasemapApiKey\"", StringComparison.Ordinal)
                || backupJson.Contains("\"BasemapCustomApiKey\"", StringComparison.Ordinal)
                || backupJson.Contains("\"BasemapHeaderValue\"", StringComparison.Ordinal))
            {
                PersistSettingsToPath(backupPath, settings, preserveBackup: false);
            }
        }
        catch (Exception ex)
        {
            var message = "旧配置备份中的敏感字段未能清理：" + ex.Message;
            errorMessage = string.IsNullOrWhiteSpace(errorMessage) ? message : errorMessage + "；" + message;
        }
    }

    /// <summary>
    /// Throws when the full path has no directory part. Inside the load path this surfaces as a
    /// load error with default settings.
    /// </summary>
    private static string GetSecretStorePath(string settingsPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(settingsPath));
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("设置文件缺少有效目录。");
        return Path.Combine(directory, "settings.secrets.dat");
    }
}
