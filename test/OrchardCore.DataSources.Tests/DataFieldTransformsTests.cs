/*
 * Fixes what DataFieldTransforms does: which input types each transform supports, the type it
 * reports for its result, supported or not, and the values Apply gives. The values are compared
 * through DataValues.ToText, so a date, a long or a decimal is checked by its invariant text.
 */
using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

public sealed class DataFieldTransformsTests
{
    /// <summary>
    /// None keeps the input type, and Round turns a Number into an Integer. Unsupported pairs still
    /// report a result type, such as Integer for Year over text.
    /// </summary>
    [Theory]
    [InlineData(DataFieldTransform.None, DataFieldType.Boolean, true, DataFieldType.Boolean)]
    [InlineData(DataFieldTransform.Upper, DataFieldType.Text, true, DataFieldType.Text)]
    [InlineData(DataFieldTransform.Length, DataFieldType.Integer, false, DataFieldType.Integer)]
    [InlineData(DataFieldTransform.Round, DataFieldType.Number, true, DataFieldType.Integer)]
    [InlineData(DataFieldTransform.Round, DataFieldType.Date, false, DataFieldType.Integer)]
    [InlineData(DataFieldTransform.Month, DataFieldType.DateTime, true, DataFieldType.Date)]
    [InlineData(DataFieldTransform.Year, DataFieldType.Text, false, DataFieldType.Integer)]
    [InlineData(DataFieldTransform.Hour, DataFieldType.Date, false, DataFieldType.DateTime)]
    [InlineData(DataFieldTransform.Hour, DataFieldType.DateTime, true, DataFieldType.DateTime)]
    public void TellsWhatEachKindOfTransformTakesAndGives(DataFieldTransform transform, DataFieldType type, bool supported, DataFieldType result)
    {
        Assert.Equal(supported, DataFieldTransforms.Supports(transform, type));
        Assert.Equal(result, DataFieldTransforms.GetResultType(transform, type));
    }

    /// <summary>
    /// Round moves halves away from zero, so 2.5 gives 3 and -2.5 gives -3, and Length counts the
    /// spaces. Month, Week, Day and Hour cut a date back to the start of the period, with weeks
    /// starting on Monday. DayOfWeek counts Monday as 1 and Sunday as 7. Null and input that can't
    /// be read give null.
    /// </summary>
    [Theory]
    [InlineData(DataFieldTransform.Upper, " ab ", " AB ")]
    [InlineData(DataFieldTransform.Lower, "AB", "ab")]
    [InlineData(DataFieldTransform.Trim, " ab ", "ab")]
    [InlineData(DataFieldTransform.Length, " ab ", "4")]
    [InlineData(DataFieldTransform.Round, "2.5", "3")]
    [InlineData(DataFieldTransform.Round, -2.5, "-3")]
    [InlineData(DataFieldTransform.Round, "x", null)]
    [InlineData(DataFieldTransform.Year, "2026-03-15T10:30:00", "2026")]
    [InlineData(DataFieldTransform.Quarter, "2026-03-15T10:30:00", "1")]
    [InlineData(DataFieldTransform.Month, "2026-03-15T10:30:00", "2026-03-01")]
    [InlineData(DataFieldTransform.Week, "2026-03-15T10:30:00", "2026-03-09")]
    [InlineData(DataFieldTransform.Day, "2026-03-15T10:30:00", "2026-03-15")]
    [InlineData(DataFieldTransform.DayOfWeek, "2026-03-15T10:30:00", "7")]
    [InlineData(DataFieldTransform.DayOfWeek, "2026-03-16", "1")]
    [InlineData(DataFieldTransform.Hour, "2026-03-15T10:30:00", "2026-03-15T10:00:00")]
    [InlineData(DataFieldTransform.MonthOfYear, "2026-03-15T10:30:00", "3")]
    [InlineData(DataFieldTransform.Year, "not a date", null)]
    [InlineData(DataFieldTransform.Upper, null, null)]
    public void AppliesTransforms(DataFieldTransform transform, object? value, string? expected)
    {
        // 2026-03-15 is a Sunday, the last day of the week that starts on Monday 2026-03-09.
        Assert.Equal(expected, DataValues.ToText(DataFieldTransforms.Apply(transform, value)));
    }
}
