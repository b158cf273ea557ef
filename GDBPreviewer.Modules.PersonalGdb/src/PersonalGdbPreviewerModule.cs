/*
 * Accepts existing .mdb files after path resolution and opens them through the shared native
 * gateway, tagged with the personal geodatabase kind.
 */
using System;
using System.IO;
using GDBPreviewer.Abstractions;
using GdbSchemaParser;

namespace GDBPreviewer.Modules.PersonalGdb;

public sealed class PersonalGdbPreviewerModule : IPreviewerModule
{
    public string Id => "personal-gdb-mdb";
    public string DisplayName => "Personal Geodatabase";
    public PreviewerDataSourceKind Kind => PreviewerDataSourceKind.PersonalGdbMdb;
    public bool CanOpen(string path)
    {
        var resolved = GdbPathResolver.Resolve(path);
        return File.Exists(resolved) && resolved.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passes the path as given, not the resolved form that CanOpen checked.
    /// </summary>
    public IDataSourceSession Open(string path) => NativeDataSourceGateway.Open(path, Kind);
}
