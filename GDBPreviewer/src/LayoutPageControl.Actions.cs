/*
 * Spaces three or more selection units evenly along one axis. The first and last units in sort
 * order stay where they are, and the others move so that every gap between neighbours is equal.
 * Ties in position are broken by the first element's id, compared ordinally, so the order is
 * repeatable.
 */
namespace GdbSchemaParser;

public sealed partial class LayoutPageControl
{
    private static void DistributeSelectedUnits(List<List<LayoutElementV2>> units, bool horizontal)
    {
        if (units.Count < 3)
        {
            return;
        }
        var ordered = horizontal
            ? units.OrderBy(unit => GetUnitBounds(unit).Left).ThenBy(unit => unit[0].Id, StringComparer.Ordinal).ToList()
            : units.OrderBy(unit => GetUnitBounds(unit).Top).ThenBy(unit => unit[0].Id, StringComparer.Ordinal).ToList();
        var start = horizontal ? GetUnitBounds(ordered[0]).Left : GetUnitBounds(ordered[0]).Top;
        var end = horizontal ? GetUnitBounds(ordered[^1]).Right : GetUnitBounds(ordered[^1]).Bottom;
        var totalSize = ordered.Sum(unit => horizontal ? GetUnitBounds(unit).Width : GetUnitBounds(unit).Height);
        // Example: start 0, end 100 and sizes 10, 20 and 10 give a gap of (100 - 0 - 40) / 2 = 30,
        // so the units land at 0, 40 and 90.
        var gap = (end - start - totalSize) / (ordered.Count - 1);
        var cursor = start;
        foreach (var unit in ordered)
        {
            var unitBounds = GetUnitBounds(unit);
            if (horizontal)
            {
                TranslateUnit(unit, cursor - unitBounds.Left, 0);
                cursor += unitBounds.Width + gap;
            }
            else
            {
                TranslateUnit(unit, 0, cursor - unitBounds.Top);
                cursor += unitBounds.Height + gap;
            }
        }
    }
}
