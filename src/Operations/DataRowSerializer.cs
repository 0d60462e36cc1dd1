/*
 * Encodes rows for the temporary files of DataRowFile and DataRowQueue: a row is an Int32 length,
 * -1 standing for a null row, followed by each value as a one-byte type tag and its payload. Write
 * and Read must stay symmetric, tag for tag and field for field, because Read has no other way to
 * find where a value ends.
 */
namespace OrchardCore.DataSources.Operations
{
    /// <summary>
    /// Reads and writes rows compactly, avoiding the overhead of a serializer on large sets.
    /// Only the value types produced by the sources and the transformations are accepted.
    /// </summary>
    internal static class DataRowSerializer
    {
        /// <summary>
        /// The tag values are written into the files, so each must stay unique and match between
        /// WriteValue and ReadValue.
        /// </summary>
        private const byte Null = 0;
        private const byte Text = 1;
        private const byte Int64 = 2;
        private const byte Int32 = 3;
        private const byte Decimal = 4;
        private const byte Double = 5;
        private const byte Boolean = 6;
        private const byte DateTimeValue = 7;
        private const byte DateTimeOffsetValue = 8;
        private const byte GuidValue = 9;
        private const byte TimeSpanValue = 10;
        private const byte Single = 11;
        private const byte Int16 = 12;
        private const byte Byte = 13;
        private const byte PartialAggregate = 14;

        public static void Write(BinaryWriter writer, object[] row)
        {
            if (row is null)
            {
                // Negative lengths are reserved for a null row; Read returns null for any of them.
                writer.Write(-1);
                return;
            }

            writer.Write(row.Length);

            foreach (var value in row)
            {
                WriteValue(writer, value);
            }
        }

        public static object[] Read(BinaryReader reader)
        {
            var length = reader.ReadInt32();

            if (length < 0)
            {
                return null;
            }

            var row = new object[length];

            for (var i = 0; i < length; i++)
            {
                row[i] = ReadValue(reader);
            }

            return row;
        }

        private static void WriteValue(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null:
                    writer.Write(Null);
                    break;
                case string text:
                    writer.Write(Text);
                    // BinaryWriter prefixes the UTF-8 bytes with their length, which ReadString
                    // uses to know where the text ends.
                    writer.Write(text);
                    break;
                case long int64:
                    writer.Write(Int64);
                    writer.Write(int64);
                    break;
                case int int32:
                    writer.Write(Int32);
                    writer.Write(int32);
                    break;
                case decimal number:
                    writer.Write(Decimal);
                    writer.Write(number);
                    break;
                case double real:
                    writer.Write(Double);
                    writer.Write(real);
                    break;
                case bool boolean:
                    writer.Write(Boolean);
                    writer.Write(boolean);
                    break;
                case DateTime date:
                    writer.Write(DateTimeValue);
                    // ToBinary encodes the Kind together with the ticks, and FromBinary decodes
                    // both.
                    writer.Write(date.ToBinary());
                    break;
                case DateTimeOffset date:
                    writer.Write(DateTimeOffsetValue);
                    // Ticks are those of the clock time at the offset; writing the offset too lets
                    // the reader rebuild the same value.
                    writer.Write(date.Ticks);
                    writer.Write(date.Offset.Ticks);
                    break;
                case Guid guid:
                    writer.Write(GuidValue);
                    // ToByteArray yields 16 bytes, the count ReadValue reads back.
                    writer.Write(guid.ToByteArray());
                    break;
                case TimeSpan time:
                    writer.Write(TimeSpanValue);
                    writer.Write(time.Ticks);
                    break;
                case float single:
                    writer.Write(Single);
                    writer.Write(single);
                    break;
                case short int16:
                    writer.Write(Int16);
                    writer.Write(int16);
                    break;
                case byte byteValue:
                    writer.Write(Byte);
                    writer.Write(byteValue);
                    break;
                case DataPartialAggregate aggregate:
                    writer.Write(PartialAggregate);
                    writer.Write(aggregate.Count);
                    // Sum, Min and Max are written recursively with their own tags, so each can be
                    // null or any supported type.
                    WriteValue(writer, aggregate.Sum);
                    WriteValue(writer, aggregate.Min);
                    WriteValue(writer, aggregate.Max);
                    break;
                default:
                    // Types not listed, such as uint, ulong or char, are stored as their text and
                    // read back as strings, so their type is not kept; a null text becomes an
                    // empty string.
                    writer.Write(Text);
                    writer.Write(DataValues.ToText(value) ?? string.Empty);
                    break;
            }
        }

        /// <summary>
        /// C# evaluates arguments and initializers left to right, so the DateTimeOffset ticks are
        /// read before the offset, and an aggregate's Count, Sum, Min and Max in the order
        /// WriteValue wrote them; an unknown tag means the stream is out of step and throws
        /// InvalidDataException.
        /// </summary>
        private static object ReadValue(BinaryReader reader) => reader.ReadByte() switch
        {
            Null => null,
            Text => reader.ReadString(),
            Int64 => reader.ReadInt64(),
            Int32 => reader.ReadInt32(),
            Decimal => reader.ReadDecimal(),
            Double => reader.ReadDouble(),
            Boolean => reader.ReadBoolean(),
            DateTimeValue => DateTime.FromBinary(reader.ReadInt64()),
            DateTimeOffsetValue => new DateTimeOffset(reader.ReadInt64(), new TimeSpan(reader.ReadInt64())),
            GuidValue => new Guid(reader.ReadBytes(16)),
            TimeSpanValue => new TimeSpan(reader.ReadInt64()),
            Single => reader.ReadSingle(),
            Int16 => reader.ReadInt16(),
            Byte => reader.ReadByte(),
            PartialAggregate => new DataPartialAggregate
            {
                Count = reader.ReadInt64(),
                Sum = ReadValue(reader),
                Min = ReadValue(reader),
                Max = ReadValue(reader),
            },
            var unknown => throw new InvalidDataException($"The temporary file of rows holds an unknown value type {unknown}."),
        };
    }
}
