/*
 * Keeps up to 24 distinct saved colours in a versioned JSON document, newest first. Save and
 * Remove reload the list from disk, edit it and rewrite the whole document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GdbSchemaParser;

internal sealed class SymbologySavedColorStore
{
    private readonly string _path;
    internal SymbologySavedColorStore(string root) => _path = System.IO.Path.Combine(System.IO.Path.GetFullPath(root), "colors.json");
/// <summary>
/// Reads the .bak copy only when the main file is missing or unreadable; if both fail, returns an
/// empty list.
/// </summary>
internal IReadOnlyList<string> Load() => TryLoad(_path) ?? TryLoad(_path + ".bak") ?? Array.Empty<string>();
    private static IReadOnlyList<string>? TryLoad(string path)
    {
try
        {
if (!File.Exists(path)) return null;
var document = System.Text.Json.JsonSerializer.Deserialize<SavedColorDocument>(File.ReadAllBytes(path), PrestyleSerializer.Options);
// A document with any other schema version, or no colour list, counts as unreadable.
if (document?.SchemaVersion != 1 || document.Colors is null) return null;
            // Duplicates are removed after normalising, so the first, newest entry of each
            // normalised value is kept.
            return document.Colors.Select(SymbologyColorDialog.NormalizeRgba).Distinct(StringComparer.Ordinal).Take(24).ToArray();
}
catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { return null; }
}

internal void Save(string rgba)
    {
var color = SymbologyColorDialog.NormalizeRgba(rgba);
var colors = Load().Where(value => !string.Equals(value, color, StringComparison.Ordinal)).ToList();
// Re-saving an existing colour moves it to the front instead of duplicating it.
colors.Insert(0, color);
        Write(colors.Take(24));
    }

internal void Remove(string rgba)
    {
var color = SymbologyColorDialog.NormalizeRgba(rgba);
Write(Load().Where(value => !string.Equals(value, color, StringComparison.Ordinal)));
}

private void Write(IEnumerable<string> colors)
    {
var document = new SavedColorDocument { Colors = colors.ToList() };
AtomicFileWriter.Write(_path, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(document, PrestyleSerializer.Options));
}

private sealed class SavedColorDocument
    {
public int SchemaVersion { get; set; } = 1;
        public List<string> Colors { get; set; } = new();
    }
}
