/*
 * Reads subtype information from definition XML. Element local names are matched without regard to
 * case, so XML namespaces make no difference. HasArcGisSubtypes requires a non-empty
 * SubtypeFieldName and at least one Subtype element. ExtractArcGisSubtypes runs that check first,
 * then turns each Subtype that sits under a Subtypes ancestor into a descriptor with a key, a
 * display name, a code and its raw XML.
 */
using System.Xml.Linq;

namespace GDBPreviewer.Abstractions;

public static class GeodatabaseSemanticRules
{
    public static bool HasArcGisSubtypes(string? definitionXml)
    {
        if (string.IsNullOrWhiteSpace(definitionXml)) return false;
        try
        {
            var document = XDocument.Parse(definitionXml);
            var subtypeField = document.Descendants()
                .FirstOrDefault(x => x.Name.LocalName.Equals("SubtypeFieldName", StringComparison.OrdinalIgnoreCase))
                ?.Value?.Trim();
            return !string.IsNullOrEmpty(subtypeField) &&
                document.Descendants().Any(x => x.Name.LocalName.Equals("Subtype", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Text that cannot be parsed as XML falls back to a plain substring check for both
            // markers.
            return definitionXml.Contains("SubtypeFieldName", StringComparison.OrdinalIgnoreCase) &&
                definitionXml.Contains("<Subtype", StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed record ArcGisSubtypeDescriptor(
        string StableKey,
        string Name,
        string Code,
        string DefinitionXml);

    public static IReadOnlyList<ArcGisSubtypeDescriptor> ExtractArcGisSubtypes(string? definitionXml)
    {
        if (!HasArcGisSubtypes(definitionXml)) return Array.Empty<ArcGisSubtypeDescriptor>();
        try
        {
            return XDocument.Parse(definitionXml!)
                .Descendants()
                .Where(x => x.Name.LocalName.Equals("Subtype", StringComparison.OrdinalIgnoreCase)
                    && x.Ancestors().Any(a => a.Name.LocalName.Equals("Subtypes", StringComparison.OrdinalIgnoreCase)))
                .ToArray()
                .Select((node, index) =>
                {
                    var code = ChildValue(node, "SubtypeCode");
                    var name = ChildValue(node, "SubtypeName");
                    if (name.Length == 0) name = ChildValue(node, "Name");
                    // The name is taken from SubtypeName, then Name, then a label built from the
                    // code, then a label built from the position counted from 1. The key is code-
                    // plus the code, or index- plus the zero-based position when there is no code.
                    if (name.Length == 0) name = code.Length == 0 ? $"子类型 {index + 1}" : "子类型 " + code;
                    return new ArcGisSubtypeDescriptor(
                        code.Length == 0 ? "index-" + index : "code-" + code,
                        name,
                        code,
                        node.ToString(SaveOptions.DisableFormatting));
                })
                .ToArray();
        }
        catch
        {
            // Reached when the text passes the substring check but does not parse as XML. The
            // caller gets one placeholder entry that holds the trimmed raw text.
            return new[] { new ArcGisSubtypeDescriptor("unparsed", "无法解析的子类型定义", string.Empty, definitionXml!.Trim()) };
        }
    }

    private static string ChildValue(XElement node, string localName)
        => node.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty;
}
