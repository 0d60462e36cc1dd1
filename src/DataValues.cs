using System.Globalization;

namespace OrchardCore.DataSources;

/// <summary>
/// Converts, compares and formats the values of rows, always with the invariant culture.
/// </summary>
public static class DataValues
{
    /// <summary>
    /// The value as text: a date without a time of day as 2024-01-31, a date and time as
    /// 2024-01-31T13:45:00, a boolean as true or false; null for null.
    /// </summary>
    public static string ToText(object value) => value switch
    {
        null => null,
        string text => text,
        DateTime date => date.TimeOfDay == TimeSpan.Zero
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        bool boolean => boolean ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>
    /// The value as the given type: a <see cref="long"/>, a <see cref="decimal"/>, a <see cref="bool"/>,
    /// a <see cref="DateTime"/> or text; null when it can't be read as one, so "abc" as an integer
    /// is null.
    /// </summary>
    public static object Coerce(object value, DataFieldType type) => type switch
    {
        DataFieldType.Text => ToText(value),
        DataFieldType.Integer => ToInteger(value),
        DataFieldType.Number => ToNumber(value),
        DataFieldType.Boolean => value switch
        {
            bool boolean => boolean,
            string text when bool.TryParse(text, out var boolean) => boolean,
            _ => null,
        },
        DataFieldType.Date => ToDateTime(value) is DateTime date ? date.Date : null,
        DataFieldType.DateTime => ToDateTime(value),
        _ => null,
    };

    /// <summary>
    /// Whether the values of the type are numbers.
    /// </summary>
    public static bool IsNumeric(DataFieldType type) => type is DataFieldType.Integer or DataFieldType.Number;

    /// <summary>
    /// Whether the values of the type are dates.
    /// </summary>
    public static bool IsTemporal(DataFieldType type) => type is DataFieldType.Date or DataFieldType.DateTime;

    /// <summary>
    /// Whether the value is missing: null, <see cref="DBNull"/> or the empty string.
    /// </summary>
    public static bool IsEmpty(object value) => value is null or DBNull or "";

    /// <summary>
    /// Orders two values: null first, numbers by value whatever their types, strings ordinally,
    /// other values of one type by their own order, and the rest by their text.
    /// </summary>
    public static int Compare(object left, object right)
    {
        if (left is null || right is null)
        {
            return left is null ? right is null ? 0 : -1 : 1;
        }

        if (IsNumber(left) && IsNumber(right))
        {
            // Decimal keeps large longs exact; a double beyond its range is compared as a double.
            return ToNumber(left) is decimal leftNumber && ToNumber(right) is decimal rightNumber
                ? leftNumber.CompareTo(rightNumber)
                : Convert.ToDouble(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(right, CultureInfo.InvariantCulture));
        }

        if (left is string leftText && right is string rightText)
        {
            return string.CompareOrdinal(leftText, rightText);
        }

        if (left.GetType() == right.GetType() && left is IComparable comparable)
        {
            return comparable.CompareTo(right);
        }

        return string.CompareOrdinal(ToText(left), ToText(right));
    }

    private static bool IsNumber(object value)
        => value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    // A number or text counts only when it is whole and within the range of a long, so 2.5 and
    // "2.5" give null.
    private static object ToInteger(object value)
        => ToNumber(value) is decimal number && decimal.Truncate(number) == number
            && number >= long.MinValue && number <= long.MaxValue
                ? (long)number
                : null;

    private static object ToNumber(object value)
    {
        switch (value)
        {
            case decimal number:
                return number;
            case double or float:
                var real = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // NaN, the infinities and values past the range of a decimal can't be held by one;
                // NaN fails every comparison.
                return Math.Abs(real) < (double)decimal.MaxValue ? (decimal)real : null;
            case string text:
                return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }

        return IsNumber(value) ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : null;
    }

    private static object ToDateTime(object value) => value switch
    {
        DateTime date => date,
        DateTimeOffset offset => offset.DateTime,
        string text when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) => date,
        _ => null,
    };
}
