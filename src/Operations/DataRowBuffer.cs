namespace OrchardCore.DataSources.Operations
{
    /// <summary>
    /// Buffers the rows of a source so that it can be walked several times (self joins, conversions
    /// to tables...). The buffer starts in memory and is spilled to a temporary file as soon as its
    /// estimated size goes beyond the memory limit.
    /// </summary>
    public sealed class DataRowBuffer : IDisposable
    {
        private readonly DataSpillOptions _options;
        private List<object[]> _rows = [];
        private long _size;
        private DataRowFile _file;

        public DataRowBuffer(DataSpillOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            _options = options;
        }

        /// <summary>
        /// The number of rows buffered so far.
        /// </summary>
        public long Count { get; private set; }

        /// <summary>
        /// Indicates whether the rows have been spilled on a temporary file.
        /// </summary>
        public bool IsSpilled => _file is not null;

        /// <summary>
        /// The rows, when they are still held in memory. Unlike <see cref="Read" />, the result must
        /// not be modified nor stored: it is internal so that the joins can pick the smallest
        /// collection to build their lookup collections.
        /// </summary>
        internal IReadOnlyList<object[]> InMemoryRows => _file is null ? _rows : null;

        public void Add(object[] row)
        {
            Count++;

            if (_file is not null)
            {
                _file.Write(row);
                return;
            }

            _rows.Add(row);
            _size += DataRowSize.Estimate(row);

            // Once the estimate crosses the limit, every buffered row is copied to the file and
            // the list is dropped; after that, rows only ever go to the file.
            if (_size > _options.MemoryLimit)
            {
                _file = DataRowFile.Create(_options.TemporaryDirectory);

                foreach (var buffered in _rows)
                {
                    _file.Write(buffered);
                }

                // The list becomes null here, so InMemoryRows reports null for a spilled buffer.
                _rows = null;
                _size = 0;
            }
        }

        /// <summary>
        /// Either the file is read back from the start or the live list is returned, so every call
        /// walks all rows added so far.
        /// </summary>
        public IEnumerable<object[]> Read() => _file?.Read() ?? _rows;

        public void Dispose()
        {
            _file?.Dispose();
            _file = null;
            _rows = null;
        }
    }
}
