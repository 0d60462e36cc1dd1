/*
 * Checks DataValues.Coerce, which turns a value into a field type or gives null when it does not
 * fit, DataValues.Compare, and the equality of DataKeys.Build results; coerced values are compared
 * through DataValues.ToText.
 */
using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

public sealed class DataValuesTests
{
    [Theory]
    [InlineData(12, DataFieldType.Text, typeof(string), "12")]
    [InlineData(3.0d, DataFieldType.Integer, typeof(long), "3")]
    [InlineData(2.5d, DataFieldType.Integer, null, null)]
    [InlineData(1e20d, DataFieldType.Integer, null, null)]
    [InlineData("42", DataFieldType.Integer, typeof(long), "42")]
    [InlineData(7, DataFieldType.Number, typeof(decimal), "7")]
    [InlineData("1.5e2", DataFieldType.Number, typeof(decimal), "150")]
    [InlineData(double.NaN, DataFieldType.Number, null, null)]
    [InlineData("TRUE", DataFieldType.Boolean, typeof(bool), "true")]
    [InlineData("yes", DataFieldType.Boolean, null, null)]
    [InlineData("2026-03-15T10:30:00", DataFieldType.Date, typeof(DateTime), "2026-03-15")]
    [InlineData("2026-03-15T10:30:00", DataFieldType.DateTime, typeof(DateTime), "2026-03-15T10:30:00")]
    [InlineData("soon", DataFieldType.DateTime, null, null)]
    public void CoercesOrGivesNull(object value, DataFieldType type, Type? expectedType, string? expected)
    {
        // Values that do not convert give null, not an error: 2.5 is not whole and 1e20 is past
        // the long range, so both give null for Integer.
        var coerced = DataValues.Coerce(value, type);

        Assert.Equal(expectedType, coerced?.GetType());
        // Date and DateTime both yield a DateTime, but the Date text drops the time of day.
        Assert.Equal(expected, DataValues.ToText(coerced));
    }

    [Theory]
    [InlineData(null, 1, -1)]
    [InlineData(null, null, 0)]
    [InlineData(1, 1.0d, 0)]
    [InlineData(2L, 10.5d, -1)]
    [InlineData("B", "a", -1)]
    [InlineData(true, false, 1)]
    [InlineData("10", 9, -1)]
    public void ComparesNullFirstNumbersByValueAndTextOrdinally(object? left, object? right, int sign)
    {
        Assert.Equal(sign, Math.Sign(DataValues.Compare(left, right)));
        // Swapping sides must flip the sign. "B" ranks before "a" because ordinal order compares
        // code units, and "10" ranks below 9, so that text is not read as a number.
        Assert.Equal(-sign, Math.Sign(DataValues.Compare(right, left)));
    }

    [Fact]
    public void KeysKeepTypesAndFieldsApart()
    {
        // Keys tell text "1" from number 1 and "ab","c" from "a","bc", yet treat 1 and 1.0m as one
        // key.
        Assert.NotEqual(DataKeys.Build(["1"], [0], false), DataKeys.Build([1], [0], false));
        Assert.NotEqual(DataKeys.Build(["ab", "c"], [0, 1], false), DataKeys.Build(["a", "bc"], [0, 1], false));
        Assert.Equal(DataKeys.Build([1], [0], false), DataKeys.Build([1.0m], [0], false));
    }
}
