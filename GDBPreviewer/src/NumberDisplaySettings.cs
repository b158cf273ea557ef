/*
 * Rebuilds the process culture from a snapshot taken before any change, so turning thousands
 * separators off and on again switches cleanly between grouped and plain digits. Apply installs
 * the culture, FormatInteger reads it for "N0" output, and RunFormattingContractSmoke checks the
 * same grouping rule on private en-US copies without touching process state.
 */
using System.Globalization;

namespace GdbSchemaParser;

/// <summary>
/// Applies the number-display preference to numeric formatting through the process culture.
/// </summary>
internal static class NumberDisplaySettings
{
    /// <summary>
    /// Always cloned rather than altered, so every Apply starts from the original grouping.
    /// </summary>
    private static readonly CultureInfo s_baseCulture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Applies the effective preference used for formatting numeric values.
    /// </summary>
    /// <param name="showThousandsSeparators">True keeps grouped display; false suppresses separators.</param>
    internal static void Apply(bool showThousandsSeparators)
    {
        // The clone is writable even when the source culture is read-only.
        CultureInfo culture = (CultureInfo)s_baseCulture.Clone();
        if (!showThousandsSeparators)
        {
            NumberFormatInfo numberFormat = (NumberFormatInfo)culture.NumberFormat.Clone();
            // A group size of 0 turns off grouping, so "N0" prints 1234567 as "1234567".
            numberFormat.NumberGroupSizes = [0];
            culture.NumberFormat = numberFormat;
        }

        // The default and current thread cultures share the same policy; CurrentUICulture
        // is left unchanged because this setting affects numbers only.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        // DefaultThreadCurrentCulture covers threads started later, while CurrentCulture changes
        // the calling thread now.
        CultureInfo.CurrentCulture = culture;
    }

    /// <summary>
    /// Formats an integer for display.
    /// </summary>
    /// <param name="value">The integer value.</param>
    /// <returns>A decimal representation using the current number preference.</returns>
    internal static string FormatInteger(long value)
        => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Checks that the preference toggles digit grouping for a sample value.
    /// </summary>
    /// <returns>True when both formatting expectations pass.</returns>
    internal static bool RunFormattingContractSmoke()
    {
        // With en-US, grouping on gives "1,234,567" and grouping off gives "1234567".
        string enabled = FormatIntegerForCulture(1234567, true, CultureInfo.GetCultureInfo("en-US"));
        string disabled = FormatIntegerForCulture(1234567, false, CultureInfo.GetCultureInfo("en-US"));
        return enabled == "1,234,567" && disabled == "1234567";
    }

    /// <summary>
    /// Formats an integer with a copy of the given culture without changing process state.
    /// </summary>
    /// <param name="value">Integer value to format.</param>
    /// <param name="showThousandsSeparators">Effective preference under test.</param>
    /// <param name="sourceCulture">Source culture to copy.</param>
    /// <returns>The effective decimal display text.</returns>
    private static string FormatIntegerForCulture(long value, bool showThousandsSeparators, CultureInfo sourceCulture)
    {
        // GetCultureInfo returns a cached read-only culture, so it is copied before its group
        // sizes are set.
        CultureInfo culture = (CultureInfo)sourceCulture.Clone();
        if (!showThousandsSeparators)
        {
            culture.NumberFormat.NumberGroupSizes = [0];
        }

        return value.ToString("N0", culture);
    }
}
