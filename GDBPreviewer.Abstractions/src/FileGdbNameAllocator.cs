/*
 * Turns requested object names into file geodatabase names. Normalize makes a single name valid:
 * characters that are not letters, digits or underscores become underscores, a blank or
 * all-underscore name becomes Object, a leading digit or the reserved prefix gdb_ gets an underscore
 * prefix, as the file geodatabase writer does, and the result is
 * cut to 160 characters. Allocate handles objects in input order and claims names without regard
 * to case.
 */
namespace GDBPreviewer.Abstractions;

public static class FileGdbNameAllocator
{
    private const int MaximumNameLength = 160;

    public static IReadOnlyDictionary<string, string> Allocate(
        IEnumerable<(string StableId, string RequestedName)> objects)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in objects)
        {
            var normalized = Normalize(item.RequestedName);
            var candidate = normalized;
            var collisionIndex = 2;
            // Example: the requests Roads, roads and ROADS become Roads, roads_2 and ROADS_3.
            // ROADS_2 is taken because roads_2 was already claimed and claims ignore case. The
            // base name is shortened so that name plus suffix stays within 160 characters.
            while (!claimed.Add(candidate))
            {
                var suffix = "_" + collisionIndex++;
                candidate = Truncate(normalized, MaximumNameLength - suffix.Length) + suffix;
            }

            result.Add(item.StableId, candidate);
        }

        return result;
    }

    public static string Normalize(string? requestedName)
    {
        var value = (requestedName ?? string.Empty).Trim();
        if (value.Length == 0) value = "Object";
        value = new string(value.Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray());
        if (value.All(ch => ch == '_')) value = "Object";
        if (!char.IsLetter(value[0]) && value[0] != '_' || value.StartsWith("gdb_", StringComparison.Ordinal)) value = "_" + value;
        return Truncate(value, MaximumNameLength);
    }

    private static string Truncate(string value, int length)
        => value.Length <= length ? value : value[..length];
}
