/*
 * Keeps a folder of .prestyle documents under a "library" subfolder of the given root and turns
 * each file into an entry that carries either the loaded document or a status and message saying
 * why it cannot be used. Enumerate and Get both go through ReadEntry, which does not throw for
 * access, I/O, invalid-data or JSON failures. Save, Import, Replace and Rename all write through
 * PrestyleSerializer and then read the file back, so a write only succeeds if the file loads as
 * Ready. Every caller-supplied path must lie inside the library folder and have the document
 * extension before it is read, overwritten or deleted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GdbSchemaParser;

/// <summary>Application-owned symbology library entry.</summary>
internal sealed record PrestyleLibraryEntry(
    string Path,
    string Name,
    SymbolGeometryKind? Geometry,
    string RendererType,
    string? Fingerprint,
    PrestyleLibraryEntryStatus Status,
    string? Detail,
    PrestyleDocument? Document)
{
    /// <summary>
    /// An entry counts as usable only when it loaded cleanly; Save's duplicate check and Rename
    /// both rely on this, so failed entries are never matched or edited.
    /// </summary>
    internal bool IsReady => Status == PrestyleLibraryEntryStatus.Ready && Document is not null;
}

/// <summary>
/// AlreadyExisted is true when Save found a Ready entry with the same document fingerprint and
/// wrote nothing; Entry is then that existing file.
/// </summary>
internal readonly record struct PrestyleLibrarySaveResult(
    PrestyleLibraryEntry Entry,
    bool AlreadyExisted);

internal sealed class PrestyleLibraryStore
{
    private readonly string _libraryRoot;

    internal PrestyleLibraryStore(string symbologyRoot)
    {
        if (string.IsNullOrWhiteSpace(symbologyRoot))
            throw new ArgumentException("存储根目录不能为空。", nameof(symbologyRoot));
        // All library files live one level below the given root, e.g. root C:\data\symbology gives
        // C:\data\symbology\library; a relative root is resolved against the current directory
        // once, here.
        _libraryRoot = Path.Combine(Path.GetFullPath(symbologyRoot), "library");
    }

    internal string LibraryRoot => _libraryRoot;

    internal IReadOnlyList<PrestyleLibraryEntry> Enumerate()
    {
        // A library that was never written to is simply empty rather than an error; Save creates
        // the folder on first use.
        if (!Directory.Exists(_libraryRoot))
            return Array.Empty<PrestyleLibraryEntry>();
        string[] paths;
        try
        {
            // Only top-level files with the document extension are listed, sorted ordinally and
            // case-insensitively so the order is stable across calls.
            paths = Directory.EnumerateFiles(_libraryRoot, "*" + PrestyleDocument.FileExtension, SearchOption.TopDirectoryOnly)
                .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When the folder itself cannot be listed, the caller gets one Unreadable entry for
            // the folder carrying the exception message, instead of an exception.
            return new[]
            {
                new PrestyleLibraryEntry(
                    _libraryRoot,
                    "样式库",
                    null,
                    string.Empty,
                    null,
                    PrestyleLibraryEntryStatus.Unreadable,
                    ex.Message,
                    null)
            };
        }

        List<PrestyleLibraryEntry> entries = new(paths.Length);
        foreach (string path in paths)
            entries.Add(ReadEntry(path));
        return entries;
    }

    internal PrestyleLibraryEntry Get(string path)
    {
        // Rejects paths outside the library before anything is read.
        string fullPath = RequireContainedPrestylePath(path);
        return ReadEntry(fullPath);
    }

    internal PrestyleLibrarySaveResult Import(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("导入路径不能为空。", nameof(sourcePath));
        PrestyleDocument document = PrestyleSerializer.Load(Path.GetFullPath(sourcePath));
        return Save(document);
    }

    internal PrestyleLibrarySaveResult Save(PrestyleDocument document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        document.Validate();
        // The fingerprint covers schema version, geometry and renderer but not the document name,
        // so two styles that differ only in name count as the same and the second save returns the
        // first entry.
        string fingerprint = document.DocumentFingerprint();
        // Each duplicate check reloads every file in the library; unreadable or invalid files are
        // skipped because they are not Ready and their Fingerprint is null.
        foreach (PrestyleLibraryEntry existing in Enumerate())
        {
            if (existing.IsReady && string.Equals(existing.Fingerprint, fingerprint, StringComparison.Ordinal))
                return new PrestyleLibrarySaveResult(existing, AlreadyExisted: true);
        }

        Directory.CreateDirectory(_libraryRoot);
        string slug = SafeSlug(document.Name);
        // File names join a cleaned name with the first 12 hex digits of the fingerprint, e.g.
        // "Roads/Main" becomes Roads_Main-<12 hex>.prestyle; if that name is taken, -2, -3 and so
        // on are tried until a free name is found.
        string baseName = slug + "-" + fingerprint[..12];
        string destination = Path.Combine(_libraryRoot, baseName + PrestyleDocument.FileExtension);
        int suffix = 2;
        while (File.Exists(destination))
            destination = Path.Combine(_libraryRoot, $"{baseName}-{suffix++}{PrestyleDocument.FileExtension}");

        PrestyleSerializer.Save(destination, document);
        // Reading the file back confirms it round-trips; otherwise its detail message is thrown.
        PrestyleLibraryEntry saved = ReadEntry(destination);
        if (!saved.IsReady)
            throw new InvalidDataException(saved.Detail ?? "样式库写入后校验失败。");
        return new PrestyleLibrarySaveResult(saved, AlreadyExisted: false);
    }

    internal PrestyleLibraryEntry Replace(string path, PrestyleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        string fullPath = RequireContainedPrestylePath(path);
        document.Validate();
        // Overwrites the existing file in place, keeping its file name even when the document name
        // has changed.
        PrestyleSerializer.Save(fullPath, document);
        PrestyleLibraryEntry saved = ReadEntry(fullPath);
        if (!saved.IsReady)
            throw new InvalidDataException(saved.Detail ?? "样式库写入后校验失败。");
        return saved;
    }

    internal PrestyleLibraryEntry Rename(string path, string name)
    {
        // A null name is treated as empty and the trimmed length must be 1 to 256, so
        // whitespace-only names are rejected.
        string safeName = (name ?? string.Empty).Trim();
        if (safeName.Length is < 1 or > 256)
            throw new InvalidDataException("样式名称必须为 1 到 256 个字符。");
        PrestyleLibraryEntry current = Get(path);
        if (!current.IsReady || current.Document is null) throw new InvalidDataException(current.Detail ?? "样式不可编辑。");
        // Round-tripping through the serializer gives an independent copy, so setting Name does
        // not alter the Document held by the entry returned from Get.
        PrestyleDocument document = PrestyleSerializer.Deserialize(PrestyleSerializer.Serialize(current.Document));
        document.Name = safeName;
        // The file is never moved: the slug in its name stays from the original save, and the
        // fingerprint is unchanged because Name is not part of it.
        return Replace(path, document);
    }

    internal void Delete(string path)
    {
        string fullPath = RequireContainedPrestylePath(path);
        // Deleting a missing file does nothing.
        if (!File.Exists(fullPath)) return;
        // Clearing attributes first lets a read-only file be deleted, since File.Delete refuses
        // read-only files.
        File.SetAttributes(fullPath, FileAttributes.Normal);
        File.Delete(fullPath);
    }

    private PrestyleLibraryEntry ReadEntry(string path)
    {
        // The file name without extension is shown when the document cannot be loaded or has a
        // blank name.
        string fallbackName = Path.GetFileNameWithoutExtension(path);
        try
        {
            PrestyleDocument document = PrestyleSerializer.Load(path);
            string rendererType = DescribeRenderer(document.Renderer);
            return new PrestyleLibraryEntry(
                path,
                string.IsNullOrWhiteSpace(document.Name) ? fallbackName : document.Name,
                document.Geometry,
                rendererType,
                document.DocumentFingerprint(),
                PrestyleLibraryEntryStatus.Ready,
                null,
                document);
        }
        catch (UnauthorizedAccessException ex)
        {
            return new PrestyleLibraryEntry(path, fallbackName, null, string.Empty, null, PrestyleLibraryEntryStatus.Unreadable, ex.Message, null);
        }
        catch (IOException ex)
        {
            return new PrestyleLibraryEntry(path, fallbackName, null, string.Empty, null, PrestyleLibraryEntryStatus.Unreadable, ex.Message, null);
        }
        catch (InvalidDataException ex)
        {
            // Failures are split by message text: a message containing either marker, like those
            // thrown by PrestyleDocument.Validate for a wrong format or a schema version other
            // than 1, becomes Incompatible; any other InvalidDataException becomes Corrupt.
            PrestyleLibraryEntryStatus status =
                ex.Message.Contains("版本", StringComparison.Ordinal) ||
                ex.Message.Contains("不是有效", StringComparison.Ordinal)
                    ? PrestyleLibraryEntryStatus.Incompatible
                    : PrestyleLibraryEntryStatus.Corrupt;
            return new PrestyleLibraryEntry(path, fallbackName, null, string.Empty, null, status, ex.Message, null);
        }
        catch (JsonException ex)
        {
            return new PrestyleLibraryEntry(path, fallbackName, null, string.Empty, null, PrestyleLibraryEntryStatus.Corrupt, ex.Message, null);
        }
    }

    /// <summary>
    /// Maps each renderer type to its display label; types not listed fall back to the class name.
    /// </summary>
    internal static string DescribeRenderer(PrestyleRendererDefinition renderer) => renderer switch
    {
        SingleSymbolRendererDefinition => "单一符号",
        UniqueValueRendererDefinition => "唯一值",
        GraduatedColorRendererDefinition => "分级色彩",
        BivariateColorRendererDefinition => "二元色彩",
        UnclassedColorRendererDefinition => "未分类色彩",
        GraduatedSymbolRendererDefinition => "分级符号",
        ProportionalSymbolRendererDefinition => "比例符号",
        ChartRendererDefinition => "图表",
        DictionaryRendererDefinition => "字典",
        _ => renderer.GetType().Name,
    };

    private string RequireContainedPrestylePath(string path)
    {
        string fullPath = Path.GetFullPath(path);
        // The trailing separator keeps a sibling folder such as library2 from passing the prefix
        // test for library; the comparison ignores case, as Windows paths do.
        string basePath = Path.GetFullPath(_libraryRoot).TrimEnd(Path.DirectorySeparatorChar) +
                          Path.DirectorySeparatorChar;
        // GetFullPath has already resolved ".." segments, so library\..\x.prestyle fails the
        // prefix test.
        if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(fullPath), PrestyleDocument.FileExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("样式文件不在库目录中。");
        }

        return fullPath;
    }

    /// <summary>
    /// Produces a file-name-safe stem: invalid file-name and control characters become underscores,
    /// trailing spaces and dots are removed, and an empty result falls back to "style".
    /// </summary>
    private static string SafeSlug(string name)
    {
        StringBuilder builder = new();
        string source = (name ?? string.Empty).Trim();
        foreach (char ch in source)
        {
            if (Path.GetInvalidFileNameChars().Contains(ch) || char.IsControl(ch))
                builder.Append('_');
            else
                builder.Append(ch);
            // The cap is checked after each append, so the slug holds at most 80 characters before
            // trimming.
            if (builder.Length >= 80)
                break;
        }

        string slug = builder.ToString().Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(slug) ? "style" : slug;
    }
}
