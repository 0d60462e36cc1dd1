using System.Globalization;

namespace OrchardCore.DataSources.Files;

/// <summary>
/// The rules shared by the file formats for naming, typing and writing the values of fields.
/// </summary>
public static class DataFileValues
{
    /// <summary>
    /// Names each column: a blank name becomes "Column" and its position, so the third is
    /// "Column3", and a name already taken, ignoring case, becomes "Name (2)", "Name (3)" and so on.
    /// </summary>
    public static IReadOnlyList<string> UniqueNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);

        var unique = new List<string>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in names)
        {
            var baseName = string.IsNullOrWhiteSpace(name)
                ? "Column" + (unique.Count + 1).ToString(CultureInfo.InvariantCulture)
                : name.Trim();

            var candidate = baseName;
            var suffix = 2;

            while (!used.Add(candidate))
            {
                candidate = baseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
                suffix++;
            }

            unique.Add(candidate);
        }

        return unique;
    }

    /// <summary>
    /// The type of a column, from the types of its values: integers mixed with numbers are
    /// numbers, dates mixed with dates and times are dates and times, and any other mix is text.
    /// </summary>
    public static DataFieldType InferType(IEnumerable<DataFieldType> types)
    {
        ArgumentNullException.ThrowIfNull(types);

        var distinct = types.ToHashSet();

        if (distinct.Count == 1)
        {
            return distinct.First();
        }

        if (distinct.SetEquals([DataFieldType.Integer, DataFieldType.Number]))
        {
            return DataFieldType.Number;
        }

        if (distinct.SetEquals([DataFieldType.Date, DataFieldType.DateTime]))
        {
            return DataFieldType.DateTime;
        }

        return DataFieldType.Text;
    }

    /// <summary>
    /// The value as the text of a cell: a date of a date field without its time of day.
    /// </summary>
    public static string ToText(object value, DataFieldType type)
        => DataValues.ToText(type == DataFieldType.Date && value is DateTime date ? date.Date : value);
}
