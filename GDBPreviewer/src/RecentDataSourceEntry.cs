/*
 * One entry of the home page's recent data source list, stored in settings.json with default
 * property names.
 */
using System.IO;

namespace GdbSchemaParser;

public sealed class RecentDataSourceEntry
{
    public string Path { get; set; } = "";

    /// <summary>
    /// The file or folder name shown in the list.
    /// </summary>
    public string Name { get; set; } = "";

    public bool IsPinned { get; set; }

    public DateTime LastOpenedUtc { get; set; }

    /// <summary>
    /// Example: "D:\data\roads.gdb\" gives Name "roads.gdb". The pin flag starts off.
    /// </summary>
    public static RecentDataSourceEntry FromPath(string path)
    {
        path ??= string.Empty;
        var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var name = System.IO.Path.GetFileName(trimmed);
        return new RecentDataSourceEntry
        {
            Path = path,
            Name = string.IsNullOrEmpty(name) ? path : name,
            LastOpenedUtc = DateTime.UtcNow
        };
    }
}
