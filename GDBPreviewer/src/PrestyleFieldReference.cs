/*
 * Describes a field that a style reads together with the data type it expects, and checks and
 * hashes that reference.
 */
using System.IO;
using System.Security.Cryptography;

namespace GdbSchemaParser;

internal sealed class PrestyleFieldReference
{
    public string Name { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public PrestyleFieldType ExpectedType { get; set; }

    internal void Validate(string path, PrestyleFieldType? requiredType = null)
    {
        PrestyleValidation.Text(Name, path + ".name", minimum: 1);
        // A reference declared Any satisfies every required type; with no required type, only the
        // name is checked.
        if (requiredType.HasValue && ExpectedType != requiredType.Value && ExpectedType != PrestyleFieldType.Any)
            throw new InvalidDataException($"{path} 必须引用{requiredType}字段。");
    }

    /// <summary>
    /// The name is trimmed before hashing, so surrounding spaces do not change a fingerprint.
    /// </summary>
    internal void AppendCanonical(PrestyleCanonicalBuilder builder)
        => builder.Add(Name.Trim()).Add(ExpectedType);
}
