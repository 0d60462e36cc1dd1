using System.Globalization;
using System.Text;

namespace OrchardCore.DataSources.Operations
{
    /// <summary>
    /// Converts key columns into strings suitable for comparison inside <see cref="HashSet{T}"/> and
    /// dictionaries. A null key field is kept around as "\0" so that it can still participate in joins
    /// when requested.
    /// </summary>
    public static class DataKeys
    {
        /// <summary>
        /// The unit separator keeps adjacent fields apart, so ("ab","c") and ("a","bc") give
        /// different keys.
        /// </summary>
        private const char Separator = '\x1f';

        /// <summary>
        /// Builds a comparable key for the given row, on the given column positions.
        /// </summary>
        public static string Build(object[] row, IReadOnlyList<int> indexes, bool ignoreCase)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(indexes);

            var builder = new StringBuilder();

            for (var i = 0; i < indexes.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(Separator);
                }

                var index = indexes[i];
                // A key position past the end of a short row is treated as a null field instead of
                // throwing.
                builder.Append(ToKey(index < row.Length ? row[index] : null, ignoreCase));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Indicates whether any of the key columns holds an empty value. Such rows never join,
        /// as per SQL semantics where a null key is not equal to anything.
        /// </summary>
        public static bool HasEmptyKey(object[] row, IReadOnlyList<int> indexes) =>
            indexes.Any(index => index >= row.Length || DataValues.IsEmpty(row[index]));

        /// <summary>
        /// The type prefixes keep the text "1" and the number 1 from producing the same key.
        /// </summary>
        private static string ToKey(object value, bool ignoreCase) => value switch
        {
            null => "\0",
            string text => "s:" + (ignoreCase ? text.ToUpperInvariant() : text),
            bool boolean => boolean ? "b:1" : "b:0",
            DateTime dateTime => "d:" + dateTime.Ticks.ToString(CultureInfo.InvariantCulture),
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal =>
                "n:" + (DataValues.Coerce(value, DataFieldType.Number) is decimal number
                    ? number.ToString("G29", CultureInfo.InvariantCulture)
                    : DataValues.ToText(value)),
            _ => "s:" + (ignoreCase ? DataValues.ToText(value)?.ToUpperInvariant() : DataValues.ToText(value)),
        };
    }
}
