namespace GdbSchemaParser;

/// <summary>
/// Represents one immutable decoded double-precision point.
/// </summary>
/// <param name="x">The decoded x ordinate.</param>
/// <param name="y">The decoded y ordinate.</param>
internal readonly struct PointF(double x, double y)
{
    /// <summary>Gets the immutable decoded x ordinate value.</summary>
    public readonly double X = x;

    /// <summary>Gets the immutable decoded y ordinate value.</summary>
    public readonly double Y = y;
}
