/*
 * Resolves the preview cache folders under the configured cache root and computes the data source
 * fingerprint that cache keys and layout source references compare.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GdbSchemaParser;

internal static class PreviewCacheManager
{
    /// <summary>
    /// Environment variable through which the native renderer receives its cache folder.
    /// </summary>
    private const string NativeCacheRootVariable = "GDBPREVIEW_CACHE_ROOT";

    internal static string GetRoot() =>
        StoragePathManager.ResolveCacheRoot(AppSettings.Current.PreviewCacheDirectory);

    internal static string GetNativeCacheRoot() => Path.Combine(GetRoot(), "geometry-cache");

    internal static string GetAnnotationLabelCacheRoot() => Path.Combine(GetRoot(), "annotation-label-cache");

    /// <summary>
    /// Uppercase hex SHA-256 over the relative name, length and last write time of every file of
    /// the source: all files under a folder source, or the files sharing a file source's base name
    /// (a shapefile's .shp, .dbf, .shx, ...). The path itself is not part of it, so a moved copy
    /// keeps its fingerprint. Returns "" when the source is missing or cannot be read.
    /// </summary>
    internal static string GetDataSourceFingerprint(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            var fullPath = Path.GetFullPath(path.Trim())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var entries = new List<string>();
            if (Directory.Exists(fullPath))
            {
                foreach (var file in Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories)
                             .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var info = new FileInfo(file);
                    entries.Add($"{Path.GetRelativePath(fullPath, file)}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
                }
            }
            else if (File.Exists(fullPath))
            {
                var directory = Path.GetDirectoryName(fullPath) ?? string.Empty;
                var baseName = Path.GetFileNameWithoutExtension(fullPath);
                foreach (var file in Directory.GetFiles(directory, baseName + ".*")
                             .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var info = new FileInfo(file);
                    entries.Add($"{Path.GetFileName(file)}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
                }
            }

            if (entries.Count == 0)
                return string.Empty;

            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", entries))));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Publishes the native cache folder to this process's environment, where the native renderer
    /// reads it; called again after the settings change.
    /// </summary>
    internal static void ApplyToProcessEnvironment()
    {
        try
        {
            Environment.SetEnvironmentVariable(NativeCacheRootVariable, GetNativeCacheRoot());
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("预览缓存目录无法传给本机渲染器：" + ex.Message);
        }
    }
}
