#pragma warning disable
using System;
using System.Collections.Generic;

namespace GdbSchemaParser;

/// <summary>
/// Provides the built-in north arrow SVG catalog keyed by ID.
/// The catalog is built once when the type is first used.
/// </summary>
internal static class NorthArrowSvgCatalogGenerated
{
    /// <summary>
    /// Gets the complete immutable internal SVG catalog keyed by built-in ID.
    /// </summary>
    internal static IReadOnlyDictionary<string, NorthArrowSvgDefinition> Definitions { get; } = new Dictionary<string, NorthArrowSvgDefinition>(StringComparer.Ordinal)
    {
        ["Classic"] = new("Classic", [new NorthArrowSvgPathDefinition("M 0.5,0.08 L 0.64,0.55 L 0.5,0.48 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.08 L 0.36,0.55 L 0.5,0.48 Z", NorthArrowFillRole.Secondary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.48 L 0.5,0.9", NorthArrowFillRole.None, 1, 0.8)]),
        ["Simple"] = new("Simple", [new NorthArrowSvgPathDefinition("M 0.24,0.68 L 0.5,0.12 L 0.76,0.68 M 0.5,0.12 L 0.5,0.88", NorthArrowFillRole.None, 1.15, 0.9)]),
        ["Triangle"] = new("Triangle", [new NorthArrowSvgPathDefinition("M 0.5,0.1 L 0.82,0.82 L 0.5,0.68 L 0.18,0.82 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.36 L 0.64,0.67 L 0.5,0.61 L 0.36,0.67 Z", NorthArrowFillRole.Secondary, 0.65, 0)]),
        ["SolidBasic"] = new("SolidBasic", [new NorthArrowSvgPathDefinition("M 0.5,0.1 L 0.76,0.82 L 0.5,0.68 L 0.24,0.82 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["SolidBasicN"] = new("SolidBasicN", [new NorthArrowSvgPathDefinition("M 0.34,0.24 L 0.34,0.05 L 0.66,0.24 L 0.66,0.05", NorthArrowFillRole.None, 1.05, 0.9), new NorthArrowSvgPathDefinition("M 0.5,0.3 L 0.74,0.92 L 0.5,0.8 L 0.26,0.92 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["OutlineBasic"] = new("OutlineBasic", [new NorthArrowSvgPathDefinition("M 0.5,0.1 L 0.76,0.82 L 0.5,0.68 L 0.24,0.82 Z", NorthArrowFillRole.None, 1.1, 0.9)]),
        ["OutlineBasicN"] = new("OutlineBasicN", [new NorthArrowSvgPathDefinition("M 0.34,0.24 L 0.34,0.05 L 0.66,0.24 L 0.66,0.05", NorthArrowFillRole.None, 1.05, 0.9), new NorthArrowSvgPathDefinition("M 0.5,0.3 L 0.74,0.92 L 0.5,0.8 L 0.26,0.92 Z", NorthArrowFillRole.None, 1.1, 0.9)]),
        ["ProjectedBasic"] = new("ProjectedBasic", [new NorthArrowSvgPathDefinition("M 0.57,0.17 L 0.8,0.84 L 0.57,0.72 L 0.34,0.84 Z", NorthArrowFillRole.Secondary, 1, 0), new NorthArrowSvgPathDefinition("M 0.45,0.08 L 0.68,0.75 L 0.45,0.63 L 0.22,0.75 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["ProjectedBasicN"] = new("ProjectedBasicN", [new NorthArrowSvgPathDefinition("M 0.34,0.24 L 0.34,0.05 L 0.66,0.24 L 0.66,0.05", NorthArrowFillRole.None, 1.05, 0.9), new NorthArrowSvgPathDefinition("M 0.56,0.38 L 0.78,0.94 L 0.56,0.84 L 0.35,0.94 Z", NorthArrowFillRole.Secondary, 1, 0), new NorthArrowSvgPathDefinition("M 0.45,0.29 L 0.66,0.85 L 0.45,0.75 L 0.24,0.85 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["LineBasic"] = new("LineBasic", [new NorthArrowSvgPathDefinition("M 0.31,0.34 L 0.5,0.1 L 0.69,0.34 M 0.5,0.1 L 0.5,0.9", NorthArrowFillRole.None, 1.15, 0.9)]),
        ["LineBasicN"] = new("LineBasicN", [new NorthArrowSvgPathDefinition("M 0.34,0.24 L 0.34,0.05 L 0.66,0.24 L 0.66,0.05", NorthArrowFillRole.None, 1.05, 0.9), new NorthArrowSvgPathDefinition("M 0.32,0.52 L 0.5,0.29 L 0.68,0.52 M 0.5,0.29 L 0.5,0.92", NorthArrowFillRole.None, 1.15, 0.9)]),
        ["SplitNeedle"] = new("SplitNeedle", [new NorthArrowSvgPathDefinition("M 0.5,0.08 L 0.64,0.5 L 0.5,0.44 L 0.36,0.5 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.92 L 0.36,0.5 L 0.5,0.56 L 0.64,0.5 Z", NorthArrowFillRole.Secondary, 1, 0)]),
        ["Kite"] = new("Kite", [new NorthArrowSvgPathDefinition("M 0.5,0.08 L 0.73,0.48 L 0.5,0.58 L 0.27,0.48 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.92 L 0.27,0.48 L 0.5,0.58 L 0.73,0.48 Z", NorthArrowFillRole.Secondary, 1, 0)]),
        ["Chevron"] = new("Chevron", [new NorthArrowSvgPathDefinition("M 0.22,0.5 L 0.5,0.14 L 0.78,0.5", NorthArrowFillRole.None, 1.2, 0.9), new NorthArrowSvgPathDefinition("M 0.3,0.78 L 0.5,0.52 L 0.7,0.78", NorthArrowFillRole.None, 1, 0.8)]),
        ["TwinWing"] = new("TwinWing", [new NorthArrowSvgPathDefinition("M 0.5,0.1 L 0.47,0.64 L 0.2,0.82 L 0.36,0.4 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.1 L 0.53,0.64 L 0.8,0.82 L 0.64,0.4 Z", NorthArrowFillRole.Secondary, 1, 0)]),
        ["Faceted"] = new("Faceted", [new NorthArrowSvgPathDefinition("M 0.5,0.08 L 0.72,0.48 L 0.5,0.9 L 0.5,0.57 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.08 L 0.5,0.57 L 0.5,0.9 L 0.28,0.48 Z", NorthArrowFillRole.Secondary, 1, 0)]),
        ["Compass"] = new("Compass", [new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.39, 0.39, NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgPathDefinition("M 0.5,0.14 L 0.61,0.51 L 0.5,0.45 L 0.39,0.51 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.86 L 0.39,0.49 L 0.5,0.55 L 0.61,0.49 Z", NorthArrowFillRole.Secondary, 1, 0), new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.035, 0.035, NorthArrowFillRole.Primary, 1, 0)]),
        ["Orbit"] = new("Orbit", [new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.39, 0.39, NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgPathDefinition("M 0.5,0.11 L 0.5,0.2 M 0.5,0.8 L 0.5,0.89 M 0.11,0.5 L 0.2,0.5 M 0.8,0.5 L 0.89,0.5", NorthArrowFillRole.None, 0.75, 0.55), new NorthArrowSvgPathDefinition("M 0.5,0.15 L 0.6,0.54 L 0.5,0.48 L 0.4,0.54 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["FourPoint"] = new("FourPoint", [new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.39, 0.39, NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgPathDefinition("M 0.5,0.15 L 0.57,0.43 L 0.85,0.5 L 0.57,0.57 L 0.5,0.85 L 0.43,0.57 L 0.15,0.5 L 0.43,0.43 Z", NorthArrowFillRole.Secondary, 0.7, 0), new NorthArrowSvgPathDefinition("M 0.5,0.15 L 0.59,0.5 L 0.5,0.45 L 0.41,0.5 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["EightPoint"] = new("EightPoint", [new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.39, 0.39, NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgPathDefinition("M 0.5,0.11 L 0.5,0.19 M 0.5,0.81 L 0.5,0.89 M 0.11,0.5 L 0.19,0.5 M 0.81,0.5 L 0.89,0.5 M 0.22,0.22 L 0.28,0.28 M 0.72,0.72 L 0.78,0.78 M 0.78,0.22 L 0.72,0.28 M 0.28,0.72 L 0.22,0.78", NorthArrowFillRole.None, 0.7, 0.55), new NorthArrowSvgPathDefinition("M 0.5,0.14 L 0.58,0.48 L 0.5,0.43 L 0.42,0.48 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["RingNeedle"] = new("RingNeedle", [new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.39, 0.39, NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgPathDefinition("M 0.5,0.14 L 0.6,0.5 L 0.5,0.45 L 0.4,0.5 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgPathDefinition("M 0.5,0.86 L 0.43,0.5 L 0.5,0.55 L 0.57,0.5 Z", NorthArrowFillRole.Secondary, 1, 0)]),
        ["Polar"] = new("Polar", [new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.39, 0.39, NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgPathDefinition("M 0.5,0.13 L 0.5,0.87 M 0.13,0.5 L 0.87,0.5", NorthArrowFillRole.None, 0.75, 0.55), new NorthArrowSvgPathDefinition("M 0.5,0.13 L 0.59,0.47 L 0.5,0.42 L 0.41,0.47 Z", NorthArrowFillRole.Primary, 1, 0), new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.035, 0.035, NorthArrowFillRole.Secondary, 0.7, 0)]),
        ["Halo"] = new("Halo", [new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.4, 0.4, NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgEllipseDefinition(0.5, 0.5, 0.3, 0.3, NorthArrowFillRole.None, 0.65, 0.5), new NorthArrowSvgPathDefinition("M 0.5,0.18 L 0.5,0.82", NorthArrowFillRole.None, 1, 0.8), new NorthArrowSvgPathDefinition("M 0.5,0.12 L 0.59,0.4 L 0.5,0.36 L 0.41,0.4 Z", NorthArrowFillRole.Primary, 1, 0)]),
        ["Crown"] = new("Crown", [new NorthArrowSvgPathDefinition("M 0.24,0.7 L 0.5,0.14 L 0.76,0.7", NorthArrowFillRole.None, 1.05, 0.85), new NorthArrowSvgPathDefinition("M 0.5,0.14 L 0.5,0.88", NorthArrowFillRole.None, 1, 0.8)]),
        ["Meridian"] = new("Meridian", [new NorthArrowSvgPathDefinition("M 0.34,0.34 L 0.5,0.12 L 0.66,0.34 M 0.5,0.12 L 0.5,0.88", NorthArrowFillRole.None, 1.05, 0.85), new NorthArrowSvgPathDefinition("M 0.3,0.55 L 0.7,0.55 M 0.36,0.7 L 0.64,0.7", NorthArrowFillRole.None, 1, 0.8)]),
        ["Beacon"] = new("Beacon", [new NorthArrowSvgPathDefinition("M 0.34,0.34 L 0.5,0.12 L 0.66,0.34 M 0.5,0.12 L 0.5,0.88", NorthArrowFillRole.None, 1.05, 0.85), new NorthArrowSvgEllipseDefinition(0.5, 0.62, 0.055, 0.055, NorthArrowFillRole.Primary, 0.75, 0)])
    };

}
