/*
 * Lists every symbol a renderer holds, so that symbol selection, editing and schema promotion walk
 * all renderer types through one place.
 */
namespace GdbSchemaParser;

/// <summary>Single-place symbol selection/editing traversal for the renderer families.</summary>
internal static class PrestyleSymbolTraversal
{
    /// <summary>
    /// Optional other and default symbols are included only when present; a renderer that matches
    /// no arm yields an empty sequence, so callers see no symbols for it.
    /// </summary>
    internal static IEnumerable<SymbolDefinition> Enumerate(PrestyleRendererDefinition renderer) => renderer switch
    {
        SingleSymbolRendererDefinition single => new[] { single.Symbol },
        UniqueValueRendererDefinition unique => unique.Items.Select(item => item.Symbol)
            .Concat(unique.OtherSymbol is not null ? new[] { unique.OtherSymbol } : Array.Empty<SymbolDefinition>()),
        ClassifiedRendererDefinition classified => classified.Classes.Select(item => item.Symbol),
        BivariateColorRendererDefinition bivariate => bivariate.Symbols,
        UnclassedColorRendererDefinition unclassed => new[] { unclassed.BaseSymbol },
        ProportionalSymbolRendererDefinition proportional => new[] { proportional.BaseSymbol },
        DictionaryRendererDefinition dictionary => dictionary.Rules.Select(rule => rule.Symbol)
            .Concat(dictionary.DefaultSymbol is not null ? new[] { dictionary.DefaultSymbol } : Array.Empty<SymbolDefinition>()),
        _ => Array.Empty<SymbolDefinition>(),
    };

    /// <summary>
    /// Upgrades each listed symbol in place to the current schema; a null renderer is ignored.
    /// </summary>
    internal static void Promote(PrestyleRendererDefinition renderer)
    {
        if (renderer is null) return;
        foreach (SymbolDefinition symbol in Enumerate(renderer))
            symbol.PromoteToCurrentSchema();
    }
}
