/*
 * Records requesting that ordered source roots be collected into a destination.
 */
using System.Collections.Generic;

namespace GDBPreviewer.Abstractions;

public sealed record GatherRootDescriptor(string SourcePath, int StableOrder);

/// <summary>
/// ConfirmedSkipStableIds defaults to null.
/// </summary>
public sealed record GatherRequestDescriptor(
    IReadOnlyList<GatherRootDescriptor> Roots,
    string DestinationPath,
    IReadOnlySet<string>? ConfirmedSkipStableIds = null);
