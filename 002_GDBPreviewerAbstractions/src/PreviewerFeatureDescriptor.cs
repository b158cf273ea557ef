/*
 * Immutable record describing an optional previewer feature: its origin, category, version,
 * default enablement and dependency list.
 */
using System.Collections.Generic;

namespace GDBPreviewer.Abstractions;

public sealed record PreviewerFeatureDescriptor(
    string Id,
    string DisplayName,
    string Description,
    PreviewerFeatureOrigin Origin,
    PreviewerFeatureCategory Category,
    string Version,
    bool DefaultEnabled,
    IReadOnlyList<string> Dependencies);
