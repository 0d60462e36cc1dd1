namespace OrchardCore.DataSources.Operations
{
    /// <summary>
    /// Gives a rough idea of the memory used by a row, used only to know when buffering should spill.
    /// The figures are rounded by excess on purpose: it is better to spill a little early than late.
    /// </summary>
    internal static class DataRowSize
    {
        private const int ObjectHeader = 24;
        private const int Reference = 8;

        public static long Estimate(object[] row)
        {
            if (row is null)
            {
                return 0;
            }

            // For example, a row of 3 ints is estimated at 24 + 3 × 8 + 3 × 32 = 144 bytes.
            var size = ObjectHeader + (long)Reference * row.Length;

            foreach (var value in row)
            {
                size += Estimate(value);
            }

            return size;
        }

        public static long Estimate(object value) => value switch
        {
            null => 0,
            string text => ObjectHeader + 2L * text.Length,
            decimal or Guid or DateTimeOffset => 40,
            DataPartialAggregate aggregate => 56 + Estimate(aggregate.Sum) + Estimate(aggregate.Min) + Estimate(aggregate.Max),
            _ => 32,
        };
    }
}
