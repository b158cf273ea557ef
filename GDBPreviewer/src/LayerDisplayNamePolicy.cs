/*
 * Turns a layer's stored name and alias into the label shown in the tree, using the display mode
 * chosen in settings. Feature classes can show the name, the alias, or one inside brackets after
 * the other; tables (NonSpatial) can only show the name or the alias. Format does the trimming and
 * picks the mode, and Apply reads the name and alias off a tree node and writes the result back
 * into its label and search fields. RunContractSmoke runs both against a private AppSettings and
 * returns false if any expected label differs.
 */
namespace GdbSchemaParser;

internal static class LayerDisplayNamePolicy
{
    /// <summary>
    /// Modes are compared with ordinal, case-sensitive ==, so a stored value such as "Alias-First"
    /// is not recognised and falls back to NameOnly.
    /// </summary>
    internal const string NameOnly = "name";
    internal const string AliasFirst = "alias-first";
    internal const string NameThenAlias = "name-alias";
    internal const string AliasThenName = "alias-name";

    internal static string NormalizeFeatureClassMode(string? mode)
        => mode == AliasFirst || mode == NameThenAlias || mode == AliasThenName ? mode : NameOnly;

    /// <summary>
    /// Tables only accept AliasFirst, so a table set to NameThenAlias or AliasThenName is shown by
    /// its plain name.
    /// </summary>
    internal static string NormalizeTableMode(string? mode)
        => mode == AliasFirst ? AliasFirst : NameOnly;

    internal static string Format(
        string? name,
        string? alias,
        GDBPreviewer.Abstractions.PreviewerGeometryKind geometryKind,
        AppSettings? settings = null)
    {
        var normalizedName = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        // A blank alias falls back to the name, so a layer without an alias shows its name in
        // every mode.
        var normalizedAlias = string.IsNullOrWhiteSpace(alias) ? normalizedName : alias.Trim();
        // Equal ignoring case returns the name without reading settings, which avoids labels like
        // "Roads[roads]"; name "Roads" with alias " roads " gives "Roads".
        if (string.Equals(normalizedName, normalizedAlias, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedName;
        }

        // AppSettings.Current is only read when the caller passed no settings and the name and
        // alias actually differ.
        settings ??= AppSettings.Current;
        var mode = geometryKind == GDBPreviewer.Abstractions.PreviewerGeometryKind.NonSpatial
            ? NormalizeTableMode(settings.TableNameDisplayMode)
            : NormalizeFeatureClassMode(settings.FeatureClassNameDisplayMode);
        // With name "RoadCenterline" and alias "道路中心线", NameThenAlias gives
        // "RoadCenterline[道路中心线]" and AliasThenName gives "道路中心线[RoadCenterline]".
        return mode switch
        {
            AliasFirst => normalizedAlias,
            NameThenAlias => $"{normalizedName}[{normalizedAlias}]",
            AliasThenName => $"{normalizedAlias}[{normalizedName}]",
            _ => normalizedName
        };
    }

    internal static void Apply(GdbTreeNode node, AppSettings? settings = null)
    {
        // Containers, record-count rows (keys ending ":count") and nodes without a source layer
        // keep their own text, such as "[打开属性表] - 共12条记录".
        if (node.IsContainer ||
            node.Key.EndsWith(":count", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(node.SourceLayerName)) return;
        if (node.PreviewGeometryKind == GDBPreviewer.Abstractions.PreviewerGeometryKind.WebLayer) return;

        var name = node.SourceLayerName;
        // The alias comes from the catalog display name first, then the metadata display name, and
        // otherwise the name itself.
        var alias = node.LayerCatalog?.DisplayName ?? node.LayerMetadata?.DisplayName ?? name;
        var displayName = Format(name, alias, node.PreviewGeometryKind, settings);
        node.Name = displayName;
        node.DisplayText = displayName;
        // Blank entries are dropped and case-insensitive duplicates keep only their first
        // occurrence, so a name-only label does not repeat the name.
        node.SearchText = string.Join(" ",
            new[] { name, alias, displayName, node.LayerCatalog?.CatalogPath }
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The settings object is changed step by step, so each check depends on the mode assignments
    /// above it and the order matters.
    /// </summary>
    internal static bool RunContractSmoke()
    {
        var settings = new AppSettings();
        var nameOnly = Format("RoadCenterline", "道路中心线",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polyline, settings) == "RoadCenterline" &&
            Format("RoadCenterline", "道路中心线",
                GDBPreviewer.Abstractions.PreviewerGeometryKind.NonSpatial, settings) == "RoadCenterline";
        settings.FeatureClassNameDisplayMode = AliasFirst;
        var aliasFirst = Format("RoadCenterline", "道路中心线",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polyline, settings) == "道路中心线";
        settings.FeatureClassNameDisplayMode = NameThenAlias;
        var nameThenAlias = Format("RoadCenterline", "道路中心线",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polyline, settings) == "RoadCenterline[道路中心线]";
        settings.FeatureClassNameDisplayMode = AliasThenName;
        var aliasThenName = Format("RoadCenterline", "道路中心线",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polyline, settings) == "道路中心线[RoadCenterline]";
        settings.TableNameDisplayMode = AliasFirst;
        var tableAlias = Format("RoadCenterline", "道路中心线",
            GDBPreviewer.Abstractions.PreviewerGeometryKind.NonSpatial, settings) == "道路中心线";
        // The feature-class mode is AliasThenName at this point, and an empty alias must still
        // give the plain name.
        var fallbackAndNormalize = Format("RoadCenterline", string.Empty,
            GDBPreviewer.Abstractions.PreviewerGeometryKind.Polyline, settings) == "RoadCenterline" &&
            NormalizeFeatureClassMode("invalid") == NameOnly &&
            NormalizeTableMode("invalid") == NameOnly;
        var container = new GdbTreeNode
        {
            Key = "layer:0:count",
            Name = "打开属性表",
            DisplayText = "[打开属性表] - 共12条记录",
            SourceLayerName = "RoadCenterline",
            PreviewGeometryKind = GDBPreviewer.Abstractions.PreviewerGeometryKind.Polyline
        };
        Apply(container, settings);
        var containerPreserved = container.Name == "打开属性表" &&
            container.DisplayText == "[打开属性表] - 共12条记录";
        return nameOnly && aliasFirst && nameThenAlias && aliasThenName &&
            tableAlias && fallbackAndNormalize && containerPreserved;
    }
}
