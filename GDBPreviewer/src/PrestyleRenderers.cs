/*
 * Defines the renderer family stored in a document: in JSON the rendererType property selects the
 * concrete class, and each class validates its symbols against the document geometry and writes
 * its canonical form for fingerprinting.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GdbSchemaParser;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "rendererType")]
[JsonDerivedType(typeof(SingleSymbolRendererDefinition), "singleSymbol")]
[JsonDerivedType(typeof(UniqueValueRendererDefinition), "uniqueValue")]
[JsonDerivedType(typeof(GraduatedColorRendererDefinition), "graduatedColor")]
[JsonDerivedType(typeof(BivariateColorRendererDefinition), "bivariateColor")]
[JsonDerivedType(typeof(UnclassedColorRendererDefinition), "unclassedColor")]
[JsonDerivedType(typeof(GraduatedSymbolRendererDefinition), "graduatedSymbol")]
[JsonDerivedType(typeof(ProportionalSymbolRendererDefinition), "proportionalSymbol")]
[JsonDerivedType(typeof(ChartRendererDefinition), "chart")]
[JsonDerivedType(typeof(DictionaryRendererDefinition), "dictionary")]
internal abstract class PrestyleRendererDefinition
{
    internal abstract void Validate(SymbolGeometryKind geometry);
    internal abstract void AppendCanonical(PrestyleCanonicalBuilder builder);
}

internal sealed class SingleSymbolRendererDefinition : PrestyleRendererDefinition
{
    /// <summary>
    /// A new renderer defaults to a point symbol; Validate checks it against the document's actual
    /// geometry, so a line or polygon document has to supply a matching symbol.
    /// </summary>
    public SymbolDefinition Symbol { get; set; } = SymbolDefinition.CreateDefault(SymbolGeometryKind.Point);
    internal override void Validate(SymbolGeometryKind geometry)
        => PrestyleValidation.Symbol(Symbol, geometry, "symbol");
    /// <summary>
    /// The leading type tag keeps renderers of different kinds with similar contents from producing
    /// the same canonical text.
    /// </summary>
    internal override void AppendCanonical(PrestyleCanonicalBuilder builder)
        => builder.Add("singleSymbol").AddSymbol(Symbol);
}
