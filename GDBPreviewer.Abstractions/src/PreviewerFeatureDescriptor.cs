/*
 * Immutable record describing an optional previewer feature: its origin, category, version,
 * default enablement and dependency list.
 */
using System.Collections.Generic;

namespace GDBPreviewer.Abstractions;

public sealed record PreviewerFeatureDescriptor
{
    /// <summary>
    /// Parameters map to differently named properties: isEnabledByDefault sets DefaultEnabled and
    /// requiredFeatures sets Dependencies. Omitted arguments give version "1.0.0" and an
    /// enabled-by-default feature. No argument is validated, so null strings are stored as passed.
    /// </summary>
    public PreviewerFeatureDescriptor(
        string id,
        string displayName,
        string description,
        PreviewerFeatureOrigin origin,
        PreviewerFeatureCategory category,
        string version = "1.0.0",
        bool isEnabledByDefault = true,
        IReadOnlyList<string>? requiredFeatures = null)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        Origin = origin;
        Category = category;
        Version = version;
        DefaultEnabled = isEnabledByDefault;
        // A null dependency list becomes an empty collection, so code that reads Dependencies
        // after construction can enumerate it without a null check.
        Dependencies = requiredFeatures ?? [];
    }

    /// <summary>
    /// Init accessors let with-expressions copy a descriptor and replace any value without running
    /// the constructor, including its null-to-empty handling of Dependencies.
    /// </summary>
    public string Id { get; init; }
    public string DisplayName { get; init; }
    public string Description { get; init; }
    public PreviewerFeatureOrigin Origin { get; init; }
    public PreviewerFeatureCategory Category { get; init; }
    public string Version { get; init; }
    public bool DefaultEnabled { get; init; }
    public IReadOnlyList<string> Dependencies { get; init; }
}
