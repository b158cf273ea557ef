/*
 * Holds the serializable style document and does two jobs with it: Validate checks the format
 * marker, schema version, name and renderer against the geometry, and the fingerprint methods hash
 * a canonical text form with SHA-256. Every fingerprint validates first, so an invalid document
 * throws instead of producing a hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace GdbSchemaParser;

/// <summary>Versioned, application-owned symbology document.</summary>
internal sealed class PrestyleDocument
{
    internal const string FileExtension = ".prestyle";
    internal const string FileDialogFilter = "GDB Previewer 样式 (*.prestyle)|*.prestyle";

    public string Format { get; set; } = "gdbpreviewer.symbology";
    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SymbolGeometryKind Geometry { get; set; }
    public PrestyleRendererDefinition Renderer { get; set; } = new SingleSymbolRendererDefinition();

    internal PrestyleDocument Validate()
    {
        if (!string.Equals(Format, "gdbpreviewer.symbology", StringComparison.Ordinal))
            throw new InvalidDataException("不是有效的 .prestyle 文件。");
        if (SchemaVersion != 1)
            throw new InvalidDataException($"不支持的 .prestyle 版本：{SchemaVersion}。");
        // Name may be empty (minimum 0); the library shows blank-named styles by their file name.
        PrestyleValidation.Text(Name, nameof(Name), minimum: 0);
        (Renderer ?? throw new InvalidDataException("renderer 不能为空。")).Validate(Geometry);
        return this;
    }

    /// <summary>
    /// Fingerprint is an alias for the whole-document scope.
    /// </summary>
    internal string Fingerprint() => DocumentFingerprint();

    internal string RenderFingerprint() => ComputeFingerprint(PrestyleFingerprintScope.Render);

    internal string LegendFingerprint() => ComputeFingerprint(PrestyleFingerprintScope.Legend);

    internal string DocumentFingerprint() => ComputeFingerprint(PrestyleFingerprintScope.Document);

    private string ComputeFingerprint(PrestyleFingerprintScope scope)
    {
        Validate();
        PrestyleCanonicalBuilder builder = new(scope);
        // Format and Name are not fed into the hash; among the three fingerprints, only the scope
        // given to the builder differs here.
        builder.Add("prestyle").Add(SchemaVersion).Add(Geometry);
        Renderer.AppendCanonical(builder);
        // The result is 64 lowercase hex characters, which the library store cuts to 12 for file
        // names.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }
}
