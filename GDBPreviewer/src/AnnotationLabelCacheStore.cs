/*
 * Disk store for annotation label caches (*.alc). A file holds a small magic header, the metadata
 * as UTF-8 JSON and a binary label payload whose length and SHA-256 are recorded in the metadata.
 * Write and Read are the only parties that know the layout. Read validates the stored metadata
 * against the key the caller expects and throws when the file is missing, damaged or built for
 * another key; callers catch and treat that as a cache miss.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static GdbSchemaParser.GdbSpatialPreviewControl;

namespace GdbSchemaParser;

/// <summary>
/// Static and stateless: the constants below are stamped into every file Write produces and
/// compared again when a file is validated, so the same constants serve both sides.
/// </summary>
internal static class AnnotationLabelCacheStore
{
    /// <summary>
    /// ReadHeader compares these four raw bytes first, so a file in any other format is rejected
    /// before its JSON is parsed.
    /// </summary>
    private static readonly byte[] Magic = "GALC"u8.ToArray();
    /// <summary>
    /// ValidateMetadata checks this and the format version before any key field, so raising either
    /// turns every existing file into a miss reported as a version mismatch.
    /// </summary>
    private const int CacheSchemaVersion = 1;
    private const int AppCacheFormatVersion = 1;
    /// <summary>
    /// Recorded in the metadata, but ValidateMetadata does not compare it, so changing only this
    /// string does not invalidate existing files.
    /// </summary>
    private const string CacheGeneratorVersion = "gdbpreviewer-annotation-label-cache-1";
    // The policy versions a writer of this build produces; BuildAnnotationLabelCacheExpectedKey
    // asks for the same strings, so a policy change on either side turns old files into misses.
    private const string LabelDisplayDtoVersion = "label-dto-v1";
    private const string LabelStylePolicyVersion = "annotation-style-policy-v1";
    private const string CollisionBudgetPolicyVersion = "annotation-collision-budget-v2";

    public static void Write(string path, AnnotationLabelCacheWriteInput input)
    {
        // The payload is encoded first because its byte length and SHA-256 hex go into the
        // metadata that precedes it in the file.
        var payload = EncodeLabels(input.Labels);
        var metadata = new AnnotationLabelCacheMetadata(
            CacheSchemaVersion,
            AppCacheFormatVersion,
            CacheGeneratorVersion,
            input.DatasourceIdentity,
            input.DatasourceFingerprint,
            input.SamplePath,
            input.LayerName,
            input.LayerIndex,
            input.LayerFeatureCount,
            input.LayerMinX,
            input.LayerMinY,
            input.LayerMaxX,
            input.LayerMaxY,
            input.AnnotationFieldSchemaFingerprint,
            input.SpatialReferenceIdentity,
            input.ScaleDenominator,
            input.ViewportMinX,
            input.ViewportMinY,
            input.ViewportMaxX,
            input.ViewportMaxY,
            LabelDisplayDtoVersion,
            LabelStylePolicyVersion,
            CollisionBudgetPolicyVersion,
            input.ReadRowCount,
            input.SkippedWkb,
            input.SourceReadElapsedMilliseconds,
            input.Labels.Count,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            payload.Length,
            Convert.ToHexString(SHA256.HashData(payload)));
        // BinaryWriter writes this length as a four-byte Int32 prefix. Example: a 500-byte header
        // puts the payload at offset 4 + 4 + 500 = 508.
        var header = JsonSerializer.SerializeToUtf8Bytes(metadata);

        using var file = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed. Closing the block
        // before ToArray makes sure every byte has been flushed into it.
        using (var writer = new BinaryWriter(file, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(header.Length);
            writer.Write(header);
            writer.Write(payload);
        }
        // The finished bytes replace the file in one move, so a reader sees either the old cache
        // or the new one. No .bak copy is kept for caches.
        AtomicFileWriter.Write(path, file.ToArray(), backupCurrent: false);
    }

    /// <summary>
    /// Reads only the header; the payload is neither read nor checked.
    /// </summary>
    public static AnnotationLabelCacheMetadata ReadMetadata(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        return ReadHeader(reader);
    }

    /// <summary>
    /// Steps run from cheapest to most costly: magic and header, key comparison, payload length and
    /// trailing bytes, checksum, decoding, then label count. A file built for another key is
    /// rejected before its payload is read or hashed.
    /// </summary>
    public static AnnotationLabelCacheReadResult Read(string path, AnnotationLabelCacheExpectedKey key)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        var metadata = ReadHeader(reader);
        if (!ValidateMetadata(metadata, key, out var reason))
            throw new InvalidDataException("Annotation label cache does not match: " + reason);
        // ReadBytes returns fewer bytes at the end of the stream, so the length comparison catches
        // a truncated file, and the position check catches extra bytes after the payload.
        var payload = reader.ReadBytes((int)metadata.PayloadByteLength);
        if (payload.Length != metadata.PayloadByteLength || stream.Position != stream.Length)
            throw new InvalidDataException("Annotation label cache payload length does not match.");
        // The comparison ignores case, so hex digits stored in either case are accepted.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(payload)), metadata.PayloadChecksum, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Annotation label cache payload checksum does not match.");
        var labels = DecodeLabels(payload);
        if (labels.Count != metadata.LabelCount)
            throw new InvalidDataException("Annotation label cache label count does not match.");
        return new AnnotationLabelCacheReadResult(metadata, labels);
    }

    /// <summary>
    /// Reports only the first mismatch, in the fixed order below. Extents and viewport use
    /// double.Equals, which is exact, so 100.0 against 100.0000001 is a mismatch, while NaN matches
    /// NaN.
    /// </summary>
    public static bool ValidateMetadata(AnnotationLabelCacheMetadata m, AnnotationLabelCacheExpectedKey key, out string reason)
    {
        reason =
            m.CacheSchemaVersion != CacheSchemaVersion ? "cache schema version" :
            m.AppCacheFormatVersion != AppCacheFormatVersion ? "cache format version" :
            !string.Equals(m.DatasourceIdentity, key.DatasourceIdentity, StringComparison.Ordinal) ? "datasource identity" :
            !string.Equals(m.DatasourceFingerprint, key.DatasourceFingerprint, StringComparison.Ordinal) ? "datasource fingerprint" :
            !string.Equals(m.LayerName, key.LayerName, StringComparison.Ordinal) ? "layer name" :
            m.LayerIndex != key.LayerIndex ? "layer index" :
            m.LayerFeatureCount != key.LayerFeatureCount ? "layer feature count" :
            !m.LayerMinX.Equals(key.LayerMinX) || !m.LayerMinY.Equals(key.LayerMinY)
                || !m.LayerMaxX.Equals(key.LayerMaxX) || !m.LayerMaxY.Equals(key.LayerMaxY) ? "layer extent" :
            !string.Equals(m.AnnotationFieldSchemaFingerprint, key.AnnotationFieldSchemaFingerprint, StringComparison.Ordinal) ? "annotation field schema" :
            !string.Equals(m.SpatialReferenceIdentity, key.SpatialReferenceIdentity, StringComparison.Ordinal) ? "spatial reference" :
            !string.Equals(m.LabelDisplayDtoVersion, key.LabelDisplayDtoVersion, StringComparison.Ordinal) ? "label DTO version" :
            !string.Equals(m.LabelStylePolicyVersion, key.LabelStylePolicyVersion, StringComparison.Ordinal) ? "label style policy version" :
            !string.Equals(m.CollisionBudgetPolicyVersion, key.CollisionBudgetPolicyVersion, StringComparison.Ordinal) ? "collision budget policy version" :
            m.ScaleDenominator != key.ScaleDenominator ? "scale denominator" :
            !m.ViewportMinX.Equals(key.ViewportMinX) || !m.ViewportMinY.Equals(key.ViewportMinY)
                || !m.ViewportMaxX.Equals(key.ViewportMaxX) || !m.ViewportMaxY.Equals(key.ViewportMaxY) ? "viewport" :
            string.Empty;
        // An empty reason is the only way the chain ends without a mismatch, so an empty reason
        // means the key matches.
        return reason.Length == 0;
    }

    /// <summary>
    /// The length must be positive and no larger than the bytes left. Example: in a 600-byte file,
    /// after the 8 bytes already read, a length of 700 exceeds the 592 remaining and is reported as
    /// damaged. A JSON body of null deserializes to null and is reported as empty.
    /// </summary>
    private static AnnotationLabelCacheMetadata ReadHeader(BinaryReader reader)
    {
        var magic = reader.ReadBytes(Magic.Length);
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Not an annotation label cache file.");
        var length = reader.ReadInt32();
        if (length <= 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Annotation label cache header is damaged.");
        return JsonSerializer.Deserialize<AnnotationLabelCacheMetadata>(reader.ReadBytes(length))
            ?? throw new InvalidDataException("Annotation label cache header is empty.");
    }

    /// <summary>
    /// Writes the count, then each label's fields in a fixed order that DecodeLabels must read back
    /// in the same order. Strings are length-prefixed UTF-8, and null text or font names are stored
    /// as empty, so they come back as empty rather than null.
    /// </summary>
    private static byte[] EncodeLabels(IReadOnlyList<AnnotationDisplayCacheInputLabel> labels)
    {
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(labels.Count);
            foreach (var label in labels)
            {
                writer.Write(label.X);
                writer.Write(label.Y);
                writer.Write(label.Text ?? string.Empty);
                writer.Write(label.Oid);
                writer.Write(label.Angle);
                writer.Write(label.FontSize);
                writer.Write(label.FontName ?? string.Empty);
                writer.Write(label.AnnotationClassId);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Any read past the end is turned into InvalidDataException, so Read's callers see one
    /// exception type for every kind of damage.
    /// </summary>
    private static IReadOnlyList<AnnotationDisplayCacheInputLabel> DecodeLabels(byte[] payload)
    {
        try
        {
            using var reader = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
            var count = reader.ReadInt32();
            if (count < 0)
                throw new InvalidDataException("Annotation label cache label count is negative.");
            // Capping the initial capacity at 65536 keeps a huge count from a damaged payload from
            // preallocating memory. The list still grows if more labels are really present.
            var labels = new List<AnnotationDisplayCacheInputLabel>(Math.Min(count, 1 << 16));
            for (var i = 0; i < count; i++)
            {
                // C# evaluates arguments left to right, so these reads follow the write order: X,
                // Y, Text, Oid, Angle, FontSize, FontName, AnnotationClassId.
                labels.Add(new AnnotationDisplayCacheInputLabel(
                    reader.ReadDouble(),
                    reader.ReadDouble(),
                    reader.ReadString(),
                    reader.ReadInt64(),
                    reader.ReadDouble(),
                    reader.ReadDouble(),
                    reader.ReadString(),
                    reader.ReadInt32()));
            }
            return labels;
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("Annotation label cache payload is truncated.", ex);
        }
    }
}
