/*
 * Computes grouped aggregates over an async row stream while keeping an estimated memory budget.
 * Each pass builds groups in first-seen order until the estimate exceeds the limit. After that,
 * rows for new keys are spilled to a buffer, and rows for existing keys keep accumulating. When a
 * pass ends it emits its groups, and the spilled rows are replayed as the next pass's source. A
 * key is never split across passes, because no groups are created once spilling starts, so each
 * group is emitted exactly once.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace OrchardCore.DataSources.Operations;

/// <summary>
/// A negative FieldIndex feeds the accumulator the constant true instead of a row value.
/// </summary>
public sealed record DataMeasure(DataAggregate Function, int FieldIndex);

public static class DataAggregator
{
    /// <summary>
    /// Fixed byte estimates added to the running memory total for each new group and for each of
    /// its measures.
    /// </summary>
    private const int GroupOverhead = 96;
    private const int MeasureOverhead = 64;

    public static async IAsyncEnumerable<object[]> AggregateAsync(
        IAsyncEnumerable<object[]> rows,
        IReadOnlyList<int> groupIndexes,
        IReadOnlyList<DataMeasure> measures,
        DataSpillOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(groupIndexes);
        ArgumentNullException.ThrowIfNull(measures);
        ArgumentNullException.ThrowIfNull(options);

        var source = rows;
        DataRowBuffer buffer = null;
        DataRowBuffer nextBuffer = null;

        try
        {
            // Tracked across all passes, so replaying an empty spill buffer does not trigger the
            // empty-global-aggregate row.
            var sawAnyRow = false;

            while (true)
            {
                // Restart one bounded aggregation pass on a spilled source.
                var groups = new Dictionary<string, Group>(StringComparer.Ordinal);
                var orderedGroups = new List<Group>();
                var memory = 0L;
                nextBuffer = null;
                var enumerator = source.WithCancellation(cancellationToken).GetAsyncEnumerator();
                Exception enumerationException = null;

                try
                {
                    while (await enumerator.MoveNextAsync())
                    {
                        var row = enumerator.Current;
                        sawAnyRow = true;
                        // Keys are built case-sensitively to match the ordinal dictionary
                        // comparer.
                        var key = DataKeys.Build(row, groupIndexes, ignoreCase: false);

                        if (!groups.TryGetValue(key, out var state))
                        {
                            // Once spilling has begun, no new groups are created, so every row of
                            // an unseen key waits for a later pass.
                            if (nextBuffer is not null)
                            {
                                nextBuffer.Add(row);
                                continue;
                            }

                            // Group indexes past the end of a short row yield null.
                            var values = groupIndexes.Select(index => index < row.Length ? row[index] : null).ToArray();
                            state = new Group(values, measures.Select(measure => new DataAccumulator(measure.Function)).ToArray());
                            groups[key] = state;
                            orderedGroups.Add(state);
                            // Key characters count as two bytes each. For example, a 10-character
                            // key with one measure adds 96 + 20 + the value estimate + 64.
                            memory += GroupOverhead + 2L * key.Length + DataRowSize.Estimate(values) + MeasureOverhead * measures.Count;
                        }

                        for (var index = 0; index < measures.Count; index++)
                        {
                            var fieldIndex = measures[index].FieldIndex;
                            var value = fieldIndex < 0 ? true : fieldIndex < row.Length ? row[fieldIndex] : null;
                            // The accumulator's Add return value is added to the estimate.
                            memory += state.Accumulators[index].Add(value);
                        }

                        if (nextBuffer is null && memory > options.MemoryLimit)
                        {
                            nextBuffer = new DataRowBuffer(options);
                        }
                    }
                }
                catch (Exception exception)
                {
                    enumerationException = exception;
                }

                // The enumerator is disposed before any failure is rethrown, and the rethrow keeps
                // the original stack trace.
                await enumerator.DisposeAsync();
                if (enumerationException is not null)
                {
                    ExceptionDispatchInfo.Capture(enumerationException).Throw();
                }

                // A global aggregation still emits one row for empty input; grouped empty input emits no rows.
                if (!sawAnyRow && groupIndexes.Count == 0)
                {
                    orderedGroups.Add(new Group([], measures.Select(measure => new DataAccumulator(measure.Function)).ToArray()));
                }

                foreach (var group in orderedGroups)
                {
                    // Each output row is the group values followed by one result per measure, in
                    // measure order.
                    yield return [.. group.Values, .. group.Accumulators.Select(accumulator => accumulator.Result())];
                }

                // The source buffer of the finished pass is no longer needed once its groups are
                // emitted.
                buffer?.Dispose();
                buffer = nextBuffer;

                // An empty spilled partition contributes no groups after global-aggregate emptiness is handled.
                if (buffer is null)
                {
                    break;
                }

                // The next pass aggregates only the rows spilled during this one.
                source = DataAsyncRows.From(buffer.Read(), cancellationToken);
            }
        }
        finally
        {
            // The pass's own buffer is released too when the pass stops or fails before it
            // becomes the next source; disposing it twice is harmless.
            buffer?.Dispose();
            nextBuffer?.Dispose();
        }
    }

    private sealed record Group(object[] Values, DataAccumulator[] Accumulators);
}
