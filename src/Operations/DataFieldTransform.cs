namespace OrchardCore.DataSources.Operations;

/// <summary>
/// A transform of a field's values: a text operation, rounding, or a date truncated or split into
/// a part, as <see cref="DataFieldTransforms"/> applies them.
/// </summary>
public enum DataFieldTransform
{
    None,
    Upper,
    Lower,
    Trim,
    Length,
    Round,
    Year,
    Quarter,
    Month,
    Week,
    Day,
    DayOfWeek,
    Hour,
    MonthOfYear,
}
