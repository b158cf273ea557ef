/*
 * Turns field names, aliases, raw values and type names into display text for column headers, cell
 * previews and tooltips. A blank name falls back to "Field" and a blank alias falls back to the
 * name. Headers and tooltips show both name and alias only when the two differ, ignoring case.
 */
using System;

namespace GdbSchemaParser
{
    internal static class FieldDisplayService
    {
        public const string NullDisplayText = "（空）";
        public const int LongTextPreviewLength = 240;

        public static string GetHeader(string? name, string? alias, bool showName, bool showAlias)
        {
            string normalizedName = string.IsNullOrWhiteSpace(name) ? "Field" : name.Trim();
            string normalizedAlias = string.IsNullOrWhiteSpace(alias) ? normalizedName : alias.Trim();

            // When both are requested and they match ignoring case, only the name is shown: name
            // "AREA" with alias "Area" gives "AREA", while alias "Area km2" gives "AREA (Area
            // km2)".
            if (showName && showAlias)
            {
                return string.Equals(normalizedName, normalizedAlias, StringComparison.OrdinalIgnoreCase)
                    ? normalizedName
                    : $"{normalizedName} ({normalizedAlias})";
            }

            // With only one flag set, or neither, the alias is used only when showAlias is true,
            // so passing neither flag yields the name.
            return showAlias ? normalizedAlias : normalizedName;
        }

        public static string FormatValuePreview(string? value, int maxLength = LongTextPreviewLength)
        {
            if (value == null)
            {
                return NullDisplayText;
            }

            // An empty string is displayed exactly like null, using NullDisplayText.
            string preview = value.Length == 0 ? NullDisplayText : value;
            // A zero or negative maxLength turns truncation off. With the default of 240, a
            // 300-character value keeps its first 240 characters, drops trailing whitespace and
            // gets "..." appended.
            if (maxLength <= 0 || preview.Length <= maxLength)
            {
                return preview;
            }

            return preview.Substring(0, maxLength).TrimEnd() + "...";
        }

        public static string BuildFieldToolTip(string? name, string? alias, string? typeName = null)
        {
            string normalizedName = string.IsNullOrWhiteSpace(name) ? "Field" : name.Trim();
            string normalizedAlias = string.IsNullOrWhiteSpace(alias) ? normalizedName : alias.Trim();
            // Name and alias go on separate lines, and a trimmed type name, when given, is added
            // on a further line.
            string tooltip = string.Equals(normalizedName, normalizedAlias, StringComparison.OrdinalIgnoreCase)
                ? normalizedName
                : normalizedName + "\n" + normalizedAlias;
            if (!string.IsNullOrWhiteSpace(typeName))
            {
                tooltip += "\n" + typeName.Trim();
            }

            return tooltip;
        }
    }
}
