/*
 * Reads and writes .prestyle documents. The shared options name properties in camelCase, write
 * enums as camelCase strings, indent the output and refuse properties no type declares. Writing
 * validates first, so an invalid document never reaches a file. Reading first upgrades older
 * layouts through PrestyleJsonMigration, then binds the document, promotes every symbol to the
 * current schema and validates it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GdbSchemaParser;

internal static class PrestyleSerializer
{
    /// <summary>
    /// Also used for assignments, defaults and saved colours. Out-of-order metadata lets the
    /// rendererType and layerType discriminators stand anywhere in their objects.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        WriteIndented = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowOutOfOrderMetadataProperties = true
    };

    internal static byte[] Serialize(PrestyleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.SerializeToUtf8Bytes(document.Validate(), Options);
    }

    /// <summary>
    /// Malformed JSON and unknown properties throw JsonException; a document that binds but breaks
    /// a rule throws InvalidDataException.
    /// </summary>
    internal static PrestyleDocument Deserialize(ReadOnlySpan<byte> json)
    {
        byte[] upgraded = PrestyleJsonMigration.UpgradePortableDocument(json);
        PrestyleDocument document = JsonSerializer.Deserialize<PrestyleDocument>(upgraded, Options)
            ?? throw new InvalidDataException(".prestyle 内容为空。");
        PrestyleSymbolTraversal.Promote(document.Renderer);
        return document.Validate();
    }

    internal static PrestyleDocument Load(string path) => Deserialize(File.ReadAllBytes(path));

    internal static void Save(string path, PrestyleDocument document) => AtomicFileWriter.Write(path, Serialize(document));
}
