/*
 * Keeps one JSON record per geographic data source in a "source-references" folder under the
 * layouts root, and names each file by a validated hex reference ID. Lookups by path read every
 * stored record and compare normalized paths. Lookups by ID read one file and fall back to a
 * ".bak" copy. Every resolve path runs Check, which tests existence, probes readability, takes a
 * fingerprint and sets a status, and can then save the record. The baseline fingerprint is filled
 * from the first fingerprint found and is only compared after that, so a later change shows as
 * Mismatch. TryRelink moves a record only to a source whose fingerprint matches that baseline.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Markup;

namespace GdbSchemaParser
{
internal sealed class LayoutSourceReferenceStore
{
    private const string ReferenceDirectoryName = "source-references";

    /// <summary>
    /// Enums are written as their names rather than numbers, so values such as Status read as text
    /// in the stored files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _root;

    internal LayoutSourceReferenceStore(string layoutsRoot)
    {
        // The full path is fixed when the store is built, so a relative layoutsRoot is tied to the
        // working directory at that moment.
        _root = Path.Combine(Path.GetFullPath(layoutsRoot), ReferenceDirectoryName);
    }

    internal LayoutSourceReferenceV1 ResolveOrCreate(string sourcePath, string preferredReferenceId)
    {
        string normalized = NormalizePath(sourcePath);
        // Records are matched by stored path, not by ID. When a record already exists for the
        // path, it is used and preferredReferenceId is ignored. Each call reads every record file
        // in the folder.
        LayoutSourceReferenceV1 existing = List().FirstOrDefault(reference => PathsEqual(reference.LastKnownPath, normalized));
        if (existing != null) return Check(existing, persist: true);

        LayoutSourceReferenceV1 reference = new LayoutSourceReferenceV1
        {
            SourceReferenceId = NormalizeReferenceId(preferredReferenceId),
            LastKnownPath = normalized,
            SourceKind = GetSourceKind(normalized)
        };
        reference = Check(reference, persist: true);
        // Check never sets the baseline, so a new record takes the fingerprint just found as its
        // baseline. If the source was missing or unreadable, both stay empty and the record is
        // saved with no baseline.
        if (string.IsNullOrWhiteSpace(reference.BaselineFingerprint)) reference.BaselineFingerprint = reference.LastResolvedFingerprint;
        // Check already saved the record, and this second write stores the baseline set just
        // above.
        Save(reference);
        return reference;
    }

    /// <summary>
    /// Uses the same lookup as ResolveOrCreate, and a matched record is still rechecked and saved.
    /// An unknown path gives a checked record that is never written to disk.
    /// </summary>
    internal LayoutSourceReferenceV1 ResolveExistingOrTransient(string sourcePath, string preferredReferenceId)
    {
        string normalized = NormalizePath(sourcePath);
        LayoutSourceReferenceV1 existing = List().FirstOrDefault(reference => PathsEqual(reference.LastKnownPath, normalized));
        if (existing != null) return Check(existing, persist: true);

        LayoutSourceReferenceV1 reference = new LayoutSourceReferenceV1
        {
            SourceReferenceId = NormalizeReferenceId(preferredReferenceId),
            LastKnownPath = normalized,
            SourceKind = GetSourceKind(normalized)
        };
        reference = Check(reference, persist: false);
        if (string.IsNullOrWhiteSpace(reference.BaselineFingerprint)) reference.BaselineFingerprint = reference.LastResolvedFingerprint;
        return reference;
    }

    /// <summary>
    /// Stores a record made elsewhere, such as an unsaved one from ResolveExistingOrTransient, and
    /// fills an empty baseline first.
    /// </summary>
    internal LayoutSourceReferenceV1 Persist(LayoutSourceReferenceV1 reference)
    {
        if (string.IsNullOrWhiteSpace(reference.BaselineFingerprint)) reference.BaselineFingerprint = reference.LastResolvedFingerprint;
        Save(reference);
        return reference;
    }

    internal LayoutSourceReferenceV1 Ensure(LayoutRecordInfoV1 record)
    {
        // Prefers SourceReferenceId and falls back to SourceIdentity. Either value must pass
        // NormalizeReferenceId, or this throws before any file is touched.
        string id = string.IsNullOrWhiteSpace(record.SourceReferenceId) ? record.SourceIdentity : record.SourceReferenceId;
        id = NormalizeReferenceId(id);
        LayoutSourceReferenceV1 existing = Load(id);
        // A stored record comes back as it was saved, with no fresh Check, so its Status can be
        // old.
        if (existing != null) return existing;

        LayoutSourceReferenceV1 reference = new LayoutSourceReferenceV1
        {
            SourceReferenceId = id,
            LastKnownPath = NormalizePath(record.SourcePath),
            SourceKind = GetSourceKind(NormalizePath(record.SourcePath))
        };
        reference = Check(reference, persist: true);
        if (string.IsNullOrWhiteSpace(reference.BaselineFingerprint)) reference.BaselineFingerprint = reference.LastResolvedFingerprint;
        Save(reference);
        return reference;
    }

    internal LayoutSourceReferenceV1 Check(LayoutSourceReferenceV1 reference)
    {
        return Check(reference, persist: true);
    }

    private LayoutSourceReferenceV1 Check(LayoutSourceReferenceV1 reference, bool persist)
    {
        reference.SchemaVersion = 1;
        reference.SourceReferenceId = NormalizeReferenceId(reference.SourceReferenceId);
        reference.LastCheckedUtc = DateTimeOffset.UtcNow;
        string path = reference.LastKnownPath;
        // A missing source returns early, and both fingerprints keep their earlier values.
        if (!SourceExists(path, reference.SourceKind))
        {
            reference.Status = LayoutSourceStatus.Missing;
            if (persist) Save(reference);
            return reference;
        }

        try
        {
            ProbeReadable(path, reference.SourceKind);
            string fingerprint = PreviewCacheManager.GetDataSourceFingerprint(path);
            // An empty fingerprint gives Unavailable and leaves the earlier
            // LastResolvedFingerprint in place.
            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                reference.Status = LayoutSourceStatus.Unavailable;
            }
            else
            {
                reference.LastResolvedFingerprint = fingerprint;
                // With baseline "A", fingerprint "A" gives Resolved and "B" gives Mismatch. The
                // comparison is ordinal and so case-sensitive. An empty baseline accepts any
                // fingerprint.
                reference.Status = string.IsNullOrWhiteSpace(reference.BaselineFingerprint) ||
                                   string.Equals(reference.BaselineFingerprint, fingerprint, StringComparison.Ordinal)
                    ? LayoutSourceStatus.Resolved : LayoutSourceStatus.Mismatch;
            }
        }
        catch (UnauthorizedAccessException)
        {
            reference.Status = LayoutSourceStatus.AccessDenied;
        }
        catch (IOException)
        {
            reference.Status = LayoutSourceStatus.Unavailable;
        }

        if (persist) Save(reference);
        return reference;
    }

    internal bool TryRelink(LayoutSourceReferenceV1 reference, string candidatePath, out LayoutSourceStatus failureStatus)
    {
        string normalized = NormalizePath(candidatePath);
        // This default covers the early return when the fingerprint comes back empty.
        failureStatus = LayoutSourceStatus.Unavailable;
        string kind = GetSourceKind(normalized);
        // The candidate must be the same kind as the stored record, so a Shapefile record cannot
        // move to a .gdb folder. A kind mismatch and an absent source both report Missing.
        if (!string.Equals(kind, reference.SourceKind, StringComparison.OrdinalIgnoreCase) ||
            !SourceExists(normalized, kind))
        {
            failureStatus = LayoutSourceStatus.Missing;
            return false;
        }

        try
        {
            ProbeReadable(normalized, kind);
            string fingerprint = PreviewCacheManager.GetDataSourceFingerprint(normalized);
            if (string.IsNullOrWhiteSpace(fingerprint)) return false;
            // On a mismatch the record is left untouched, so its old path and status stay as they
            // were.
            if (!string.IsNullOrWhiteSpace(reference.BaselineFingerprint) &&
                !string.Equals(reference.BaselineFingerprint, fingerprint, StringComparison.Ordinal))
            {
                failureStatus = LayoutSourceStatus.Mismatch;
                return false;
            }

            // The record changes only after every check has passed, and then it is saved once.
            reference.LastKnownPath = normalized;
            reference.LastResolvedFingerprint = fingerprint;
            if (string.IsNullOrWhiteSpace(reference.BaselineFingerprint)) reference.BaselineFingerprint = fingerprint;
            reference.Status = LayoutSourceStatus.Resolved;
            reference.LastCheckedUtc = DateTimeOffset.UtcNow;
            Save(reference);
            failureStatus = LayoutSourceStatus.Resolved;
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            failureStatus = LayoutSourceStatus.AccessDenied;
            return false;
        }
        catch (IOException)
        {
            failureStatus = LayoutSourceStatus.Unavailable;
            return false;
        }
    }

    internal LayoutSourceReferenceV1 Load(string sourceReferenceId)
    {
        string path = GetPath(sourceReferenceId);
        // If the main file is absent or cannot be parsed, the ".bak" copy next to it is tried.
        return TryRead(path) ?? TryRead(path + ".bak");
    }

    private IReadOnlyList<LayoutSourceReferenceV1> List()
    {
        if (!Directory.Exists(_root)) return Array.Empty<LayoutSourceReferenceV1>();
        // Only the top folder is searched. Files that fail to read are dropped without notice.
        return Directory.EnumerateFiles(_root, "*.json", SearchOption.TopDirectoryOnly)
            .Where(path => !path.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            .Select(TryRead).Where(reference => reference != null).Cast<LayoutSourceReferenceV1>().ToList();
    }

    private void Save(LayoutSourceReferenceV1 reference)
    {
        Directory.CreateDirectory(_root);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reference, JsonOptions);
        // The file name comes from the normalized ID, so a record's ID and its file name always
        // agree. An invalid ID throws before anything is written.
        AtomicFileWriter.Write(GetPath(reference.SourceReferenceId), bytes);
    }

    private string GetPath(string sourceReferenceId)
    {
        return Path.Combine(_root, NormalizeReferenceId(sourceReferenceId) + ".json");
    }

    private static LayoutSourceReferenceV1 TryRead(string path)
    {
        try
        {
            // Every failure, including malformed JSON, gives null, and the callers treat null as
            // no record.
            return File.Exists(path) ? JsonSerializer.Deserialize<LayoutSourceReferenceV1>(File.ReadAllBytes(path), JsonOptions) : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool SourceExists(string path, string kind)
    {
        // A file geodatabase is a folder, and every other kind, Unknown included, is checked as a
        // single file.
        return string.Equals(kind, "FileGdb", StringComparison.Ordinal) ? Directory.Exists(path) : File.Exists(path);
    }

    private static void ProbeReadable(string path, string kind)
    {
        if (string.Equals(kind, "FileGdb", StringComparison.Ordinal))
        {
            // Reading one entry forces a real directory listing, which raises the access or IO
            // exceptions that callers map to statuses. The entry itself is thrown away.
            Directory.EnumerateFileSystemEntries(path).Take(1).ToArray();
            return;
        }

        // The share flags let other processes keep writing to or deleting the file while the probe
        // has it open. Opening the file and reading its Length is enough to raise the exceptions
        // the callers turn into statuses.
        using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            _ = stream.Length;
        }
    }

    internal static string GetSourceKind(string path)
    {
        string extension = Path.GetExtension(path);
        // Extensions match case-insensitively, so "City.GDB" gives FileGdb.
        if (extension.Equals(".gdb", StringComparison.OrdinalIgnoreCase)) return "FileGdb";
        if (extension.Equals(".mdb", StringComparison.OrdinalIgnoreCase)) return "PersonalGdb";
        if (extension.Equals(".shp", StringComparison.OrdinalIgnoreCase)) return "Shapefile";
        return "Unknown";
    }

    internal static string NormalizePath(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)) return string.Empty;
        // A path such as "c:\data\roads.shp\" becomes "C:\DATA\ROADS.SHP". The upper-casing makes
        // stored paths compare the same whatever case the caller used.
        return Path.GetFullPath(sourcePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
    }

    internal static bool PathsEqual(string left, string right)
    {
        // A blank path on either side never matches, so two empty paths are not treated as equal.
        return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
               string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
    }

    internal static string NormalizeReferenceId(string value)
    {
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // The ID must be 24 to 64 hex characters after it is trimmed and lower-cased. A
        // 32-character GUID without hyphens passes, one with hyphens fails, and null becomes empty
        // and throws.
        if (normalized.Length < 24 || normalized.Length > 64 || normalized.AsSpan().IndexOfAnyExcept("0123456789abcdef") >= 0)
            throw new InvalidDataException("数据源引用 ID 无效。");
        return normalized;
    }
}
}
