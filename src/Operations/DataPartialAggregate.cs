namespace OrchardCore.DataSources.Operations
{
    /// <summary>
    /// An intermediate aggregation result. Holds enough information to build the final value,
    /// and to merge the partial results produced over the different parts of a source.
    /// </summary>
    public sealed class DataPartialAggregate
    {
        /// <summary>
        /// The number of values taken into account.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// The sum of the typed values taken into account.
        /// </summary>
        public object Sum { get; set; }

        /// <summary>
        /// The smallest typed value taken into account.
        /// </summary>
        public object Min { get; set; }

        /// <summary>
        /// The greatest typed value taken into account.
        /// </summary>
        public object Max { get; set; }
    }
}
