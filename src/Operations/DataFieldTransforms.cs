namespace OrchardCore.DataSources.Operations;

/// <summary>
/// Resolves and applies the field transforms applicable to a given value type.
/// </summary>
public static class DataFieldTransforms
{
    /// <summary>
    /// Whether a transform can be applied to values of the given type.
    /// </summary>
    public static bool Supports(DataFieldTransform transform, DataFieldType type)
        => transform switch
        {
            DataFieldTransform.None => true,
            DataFieldTransform.Upper or DataFieldTransform.Lower or DataFieldTransform.Trim or DataFieldTransform.Length
                => type is DataFieldType.Text,
            DataFieldTransform.Hour
                => type is DataFieldType.DateTime,
            DataFieldTransform.Round
                => DataValues.IsNumeric(type),
            _
                => DataValues.IsTemporal(type),
        };

    /// <summary>
    /// The type produced by applying a transform to a value of the given type.
    /// </summary>
    public static DataFieldType GetResultType(DataFieldTransform transform, DataFieldType type)
        => transform switch
        {
            DataFieldTransform.None => type,
            DataFieldTransform.Upper or DataFieldTransform.Lower or DataFieldTransform.Trim => DataFieldType.Text,
            DataFieldTransform.Length or DataFieldTransform.Year or DataFieldTransform.Quarter
                or DataFieldTransform.DayOfWeek or DataFieldTransform.MonthOfYear or DataFieldTransform.Round
                => DataFieldType.Integer,
            DataFieldTransform.Month or DataFieldTransform.Week or DataFieldTransform.Day
                => DataFieldType.Date,
            DataFieldTransform.Hour => DataFieldType.DateTime,
            _ => type,
        };

    /// <summary>
    /// Applies a transform to a value. Date and time values are truncated or
    /// split into parts for grouping; weeks start on Monday.
    /// </summary>
    public static object Apply(DataFieldTransform transform, object value)
    {
        // Null passes through unchanged for every transform, and None returns the value as given.
        if (transform == DataFieldTransform.None || value == null)
        {
            return value;
        }

        switch (transform)
        {
            case DataFieldTransform.Upper:
                return DataValues.ToText(value)?.ToUpperInvariant();
            case DataFieldTransform.Lower:
                return DataValues.ToText(value)?.ToLowerInvariant();
            case DataFieldTransform.Trim:
                return DataValues.ToText(value)?.Trim();
            case DataFieldTransform.Length:
                {
                    var text = DataValues.ToText(value);
                    return text == null ? null : (long)text.Length;
                }
            case DataFieldTransform.Round:
                {
                    // Values that cannot be read as a decimal yield null rather than throwing.
                    if (DataValues.Coerce(value, DataFieldType.Number) is not decimal number)
                    {
                        return null;
                    }

                    // Round halves away from zero.
                    return (long)Math.Round(number, MidpointRounding.AwayFromZero);
                }
        }

        // Every transform not handled above is a date part, so the value must coerce to a DateTime
        // or the result is null.
        if (DataValues.Coerce(value, DataFieldType.DateTime) is not DateTime instant)
        {
            return null;
        }

        return transform switch
        {
            DataFieldTransform.Year => (long)instant.Year,
            DataFieldTransform.Quarter => (long)((instant.Month - 1) / 3 + 1),
            DataFieldTransform.Month => new DateTime(instant.Year, instant.Month, 1, 0, 0, 0, instant.Kind),
            DataFieldTransform.Week => instant.Date.AddDays(-(((int)instant.DayOfWeek + 6) % 7)),
            DataFieldTransform.Day => instant.Date,
            DataFieldTransform.DayOfWeek => instant.DayOfWeek == DayOfWeek.Sunday ? 7L : (long)instant.DayOfWeek,
            DataFieldTransform.Hour => new DateTime(
                instant.Year, instant.Month, instant.Day, instant.Hour, 0, 0, instant.Kind),
            DataFieldTransform.MonthOfYear => (long)instant.Month,
            _ => null,
        };
    }
}
