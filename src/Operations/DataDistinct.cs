using System.Runtime.CompilerServices;

namespace OrchardCore.DataSources.Operations;

/// <summary>
/// Deduplicates an input by the given key columns. Once the seen-key memory
/// exceeds the configured limit, rows with new keys are put in a spill buffer
/// and deduplicated in a later pass.
/// </summary>
public static class DataDistinct
{
    // Approximate per-entry overhead of the HashSet slot and string header,
    // added to the key's own character data when accounting memory.
    private const int KeyOverhead = 64;

    public static async IAsyncEnumerable<object[]> DistinctAsync(
        IAsyncEnumerable<object[]> rows,
        IReadOnlyList<int> keyIndexes,
        bool ignoreCase,
        DataSpillOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(keyIndexes);
        ArgumentNullException.ThrowIfNull(options);

        var source = rows;
        DataRowBuffer buffer = null;
        DataRowBuffer nextBuffer = null;

        try
        {
            while (true)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var memory = 0L;
                nextBuffer = null;

                // Each pass starts with an empty key set and memory count, so later passes are
                // bounded by the same limit.
                await foreach (var row in source.WithCancellation(cancellationToken))
                {
                    var key = DataKeys.Build(row, keyIndexes, ignoreCase);

                    // A repeat never gets copied into a spill.
                    if (seen.Contains(key))
                    {
                        continue;
                    }

                    if (nextBuffer == null)
                    {
                        seen.Add(key);
                        // Keys are counted at two bytes per character plus the fixed overhead; a
                        // 10-character key costs 84.
                        memory += KeyOverhead + (2L * key.Length);

                        // The row whose key crosses the limit is still recorded and yielded; only
                        // later new keys are buffered.
                        if (memory > options.MemoryLimit)
                        {
                            // From here on, rows with keys not seen yet are
                            // buffered for the next pass.
                            nextBuffer = new DataRowBuffer(options);
                        }

                        yield return row;
                    }
                    else
                    {
                        // Spilled keys are not added to the set, so repeats among them are removed
                        // in the next pass.
                        nextBuffer.Add(row);
                    }
                }

                // The previous buffer is released only after its pass has been fully read, since
                // that pass's source reads from it.
                buffer?.Dispose();
                buffer = nextBuffer;

                if (nextBuffer == null)
                {
                    break;
                }

                // The next pass deduplicates the rows held in the spill buffer.
                source = DataAsyncRows.From(nextBuffer.Read(), cancellationToken);
            }
        }
        finally
        {
            // Also runs when the consumer stops enumerating early or the pass fails, releasing the
            // buffer still held and the one the current pass fills.
            buffer?.Dispose();
            nextBuffer?.Dispose();
        }
    }
}
