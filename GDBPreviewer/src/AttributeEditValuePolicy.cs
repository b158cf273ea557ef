/*
 * Decides which attribute fields a user may edit and turns typed text into a stored value or an
 * error message. IsEditable gates the edit, TryNormalize checks the text, and ToAttributeValue
 * wraps the result. TryNormalize tests the raw input against the schema's length limit and coded
 * values first. It then branches on the field's value kind, and the nullable, numeric and date
 * kinds share TryHandleEmpty for blank input.
 */
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser;

internal static class AttributeEditValuePolicy
{
    /// <summary>
    /// Schema flags come first: read-only, system and Guid fields are never editable. Names are
    /// compared with underscores removed and case ignored, so "SHAPE_Area" becomes "SHAPEArea" and
    /// matches ShapeArea. A null name is treated as empty and stays editable unless the schema
    /// flags block it.
    /// </summary>
    internal static bool IsEditable(FieldDescriptor field)
    {
        string normalizedName = (field.Name ?? string.Empty).Replace("_", "");
        if (field.Schema?.IsReadOnly == true || field.Schema?.IsSystem == true
            || field.Schema?.ValueKind == AttributeValueKind.Guid
            || normalizedName.Equals("FID", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("OBJECTID", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("ShapeArea", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("ShapeLength", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("Shape", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    internal static bool TryNormalize(FieldDescriptor field, string input, out string? value, out string? error)
    {
        value = null;
        error = null;
        string trimmed = input.Trim();
        FieldSchemaDescriptor? schema = field.Schema;
        // The length limit and the coded-value check use the untrimmed input, so surrounding
        // spaces count toward the limit and must match the code text exactly.
        if (schema?.MaximumLength is { } maxLength && input.Length > maxLength)
        {
            error = $"最多允许 {maxLength:N0} 个字符。";
            return false;
        }
        // This applies only when the domain lists at least one code, and it is checked before the
        // kind switch, so it holds for every kind.
        if (schema?.Domain?.Kind == FieldDomainKind.CodedValues
            && schema.Domain.CodedValues is { Count: > 0 } codes
            && !codes.Any(code => string.Equals(code.Value.CanonicalValue ?? string.Empty, input, StringComparison.Ordinal)))
        {
            error = "不属于字段允许值。";
            return false;
        }

        // A missing schema falls back to String, which accepts any text unchanged.
        AttributeValueKind kind = schema?.ValueKind ?? AttributeValueKind.String;
        switch (kind)
        {
            case AttributeValueKind.Int64:
                // Blank text returns here: it succeeds with a null value when the field is
                // nullable, and fails otherwise.
                if (TryHandleEmpty(schema, trimmed, out value, out error))
                {
                    return error == null;
                }
                if (!long.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    error = "需要整数。";
                    return false;
                }
                // The trimmed text is stored as typed and not reformatted, so "+42" is kept as
                // "+42".
                value = trimmed;
                return true;
            case AttributeValueKind.Float64:
            case AttributeValueKind.Decimal:
                if (TryHandleEmpty(schema, trimmed, out value, out error))
                {
                    return error == null;
                }
                // Thousands separators are allowed, so "1,234.5" passes and is kept as "1,234.5".
                if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    error = "需要数值。";
                    return false;
                }
                value = trimmed;
                return true;
            case AttributeValueKind.DateTime:
                if (TryHandleEmpty(schema, trimmed, out value, out error))
                {
                    return error == null;
                }
                // Invariant culture is tried first, then the current culture, and the text is kept
                // as typed in either case.
                if (!DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
                    && !DateTime.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out _))
                {
                    error = "需要合法日期/时间。";
                    return false;
                }
                value = trimmed;
                return true;
            // Blank text has no null path here, so it is always rejected. "TRUE" and "Yes"
            // normalize to "1".
            case AttributeValueKind.Boolean:
                if (trimmed == "1" || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    value = "1"; return true;
                }
                if (trimmed == "0" || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase))
                {
                    value = "0"; return true;
                }
                error = "需要布尔值（0/1 或 true/false）。";
                return false;
            case AttributeValueKind.Guid:
                if (!Guid.TryParse(trimmed, out Guid guid))
                {
                    error = "需要合法 GUID。";
                    return false;
                }
                // Any accepted GUID form, braced or not, is rewritten in the hyphenated "D" form.
                value = guid.ToString("D");
                return true;
            case AttributeValueKind.String:
            default:
                // The untrimmed input is returned, so string values keep their leading and
                // trailing spaces.
                value = input;
                return true;
        }
    }

    internal static AttributeValueDescriptor ToAttributeValue(FieldDescriptor field, string? value)
    {
        AttributeValueKind kind = field.Schema?.ValueKind ?? AttributeValueKind.String;
        // A null value becomes the Null kind whatever the field's declared kind.
        return value is null
            ? new AttributeValueDescriptor(AttributeValueKind.Null, null)
            : new AttributeValueDescriptor(kind, value);
    }

    /// <summary>
    /// Returns true whenever the trimmed text is empty, which tells the caller to stop. The caller
    /// then reads success from whether an error was set.
    /// </summary>
    private static bool TryHandleEmpty(FieldSchemaDescriptor? schema, string trimmed, out string? value, out string? error)
    {
        value = null;
        error = null;
        if (trimmed.Length > 0)
        {
            return false;
        }
        if (schema?.IsNullable == false)
        {
            error = "不允许 NULL。";
        }
        return true;
    }
}
