/*
 * Trims a proposed layout name and accepts it only if it is 1 to 80 characters long and is neither
 * of the two reserved default names, compared case-insensitively in the current culture.
 */
using System;

namespace GdbSchemaParser;

/// <summary>
/// 布局名称输入校验规则。
/// </summary>
internal static class LayoutNameRules
{
    internal const int MaximumLength = 80;

    internal static bool TryNormalize(string value, out string normalized)
    {
        // A null input becomes empty and is rejected. The normalized name is set even when the
        // name fails.
        normalized = value?.Trim() ?? string.Empty;
        return normalized.Length > 0
               && normalized.Length <= MaximumLength
               && !string.Equals(normalized, "新布局", StringComparison.CurrentCultureIgnoreCase)
               && !string.Equals(normalized, "未保存布局", StringComparison.CurrentCultureIgnoreCase);
    }
}
