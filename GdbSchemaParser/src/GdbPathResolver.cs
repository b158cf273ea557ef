/*
 * Turns a user-supplied path into the geodatabase folder that actually holds the tables, for the
 * case where one .gdb folder sits inside another. A folder counts as a geodatabase when it
 * directly holds .gdbtable or .gdbtablx files, or a file named gdb. Only an existing folder ending
 * in .gdb that does not pass this test is searched, breadth-first, for nested .gdb folders. Any
 * path that cannot be resolved is returned rather than raising an error.
 */
namespace GdbSchemaParser;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Single source of truth for resolving the actual .gdb directory from a user-supplied
/// source GDB path. Some datasets place one .gdb inside another. Resolve once and
/// propagate to every strict layer.
/// </summary>
internal static class GdbPathResolver
{
    /// <summary>
    /// Returns the path of the .gdb that actually contains the layer tables.
    /// If <paramref name="path"/> already points at a recognizable .gdb, it is returned
    /// normalized. For an unrecognized .gdb folder, an unambiguous nested .gdb up to two
    /// levels deep is returned; all other layouts are returned normalized.
    /// </summary>
    public static string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;

        string full;
        // A blank path or one that Path.GetFullPath rejects is returned as given, unnormalized.
        try { full = Path.GetFullPath(path); }
        catch { return path; }

        if (!Directory.Exists(full)) return full; // caller surfaces the missing-folder error
        if (IsLikelyFileGdb(full)) return full;
        if (!full.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)) return full;

        // For example, an empty D:\a.gdb that contains a recognizable D:\a.gdb\b.gdb resolves to
        // the inner folder. If nothing qualifies, the outer full path is returned.
        return FindNestedGdb(full, maxDepth: 2) ?? full;
    }

    private static string? FindNestedGdb(string root, int maxDepth)
    {
        var gdbDirs = EnumerateGdbDirectories(root, maxDepth).ToList();
        if (gdbDirs.Count == 0) return null;

        // Unambiguous only: a sole candidate with recognizable FileGDB contents wins; otherwise
        // a single nested .gdb is selected. Multiple candidates are never guessed.
        var withContents = gdbDirs.Where(IsLikelyFileGdb).ToList();
        if (withContents.Count == 1) return withContents[0];
        return gdbDirs.Count == 1 ? gdbDirs[0] : null;
    }

    private static IEnumerable<string> EnumerateGdbDirectories(string root, int maxDepth)
    {
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
            var (current, depth) = queue.Dequeue();
            // The root is depth 0, so with maxDepth 2 only folders one or two levels below it are
            // yielded. Folders at depth 2 are queued but never listed.
            if (depth >= maxDepth) continue;
            IEnumerable<string> children;
            try { children = Directory.EnumerateDirectories(current); }
            catch { continue; }
            foreach (var child in children)
            {
                if (child.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)) yield return child;
                // A .gdb folder is also descended into, so any .gdb folders inside it are found as
                // well.
                queue.Enqueue((child, depth + 1));
            }
        }
    }

    private static bool IsLikelyFileGdb(string path)
    {
        try
        {
            return Directory.EnumerateFiles(path, "*.gdbtable").Any()
                || Directory.EnumerateFiles(path, "*.gdbtablx").Any()
                || Directory.EnumerateFiles(path, "gdb").Any();
        }
        catch { return false; }
    }

}
