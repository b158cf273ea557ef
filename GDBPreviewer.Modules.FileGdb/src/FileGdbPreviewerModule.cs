/*
 * Decides whether a path is a file geodatabase folder and opens it as a session. Open first
 * ensures the FileGDB.Core assembly is loaded, then wraps the resolved folder and a native gateway
 * opened on the raw path.
 */
using System.Runtime.Loader;
using GDBPreviewer.Abstractions;

namespace GDBPreviewer.Modules.FileGdb;

public sealed class FileGdbPreviewerModule : IPreviewerModule
{
    public string Id => "file-gdb";

    public string DisplayName => "File Geodatabase";

    public PreviewerDataSourceKind Kind => PreviewerDataSourceKind.FileGdb;

    public bool CanOpen(string path)
    {
        // The resolved path must be an existing directory, but the .gdb suffix is checked on the
        // path as given.
        return !string.IsNullOrWhiteSpace(path) &&
            Directory.Exists(GdbSchemaParser.GdbPathResolver.Resolve(path)) &&
            path.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
    }

    public IDataSourceSession Open(string path)
    {
        EnsureFileGdbCoreLoaded();
        return new FileGdbDataSourceSession(
            GdbSchemaParser.GdbPathResolver.Resolve(path),
            GdbSchemaParser.NativeDataSourceGateway.Open(path, Kind));
    }

    private static void EnsureFileGdbCoreLoaded()
    {
        // Assemblies are matched by simple name, ignoring case, so later opens skip loading.
        if (AppDomain.CurrentDomain.GetAssemblies()
            .Any(assembly => string.Equals(assembly.GetName().Name, "FileGDB.Core", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var assemblyPath = Path.Combine(AppContext.BaseDirectory, "FileGDB.Core.dll");
        if (!File.Exists(assemblyPath))
        {
            // The exception's FileName carries the expected path under the application base
            // directory.
            throw new FileNotFoundException("缺少 FileGDB 模块运行时：FileGDB.Core.dll。", assemblyPath);
        }

        AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(assemblyPath));
    }
}
