/*
 * Immutable records for a layer's bounding box and a single field edit.
 */
namespace GDBPreviewer.Abstractions;

public readonly record struct LayerExtent(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// False on NaN, infinity or inverted bounds; a single-point box still passes.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(MinX) &&
        double.IsFinite(MinY) &&
        double.IsFinite(MaxX) &&
        double.IsFinite(MaxY) &&
        MaxX >= MinX &&
        MaxY >= MinY;
}

public sealed record FieldEditDescriptor(string FieldName, string Value);
