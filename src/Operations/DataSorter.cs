/*
 * Sorts a stream of rows using an external merge sort. Rows are buffered until their estimated
 * size passes the memory limit, then sorted and spilled to a file run. If nothing was spilled, the
 * sorted buffer is yielded directly. Otherwise, file runs are merged in batches until they fit one
 * final merge with the remaining buffer. Stable sorting and source-index tie-breaks keep rows that
 * compare equal in input order.
 */
using System.Runtime.CompilerServices;

namespace OrchardCore.DataSources.Operations;

public static class DataSorter
{
    /// <summary>
    /// The final merge also counts the in-memory run, so at most 63 file runs reach it.
    /// </summary>
    private const int MaxRunsPerMerge = 64;

    public static IComparer<object?[]> CreateComparer(IReadOnlyList<(int Index, bool Descending)> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Snapshotting the keys means later changes to the caller's list do not alter the
        // comparer.
        var copy = keys.ToArray();
        return Comparer<object?[]>.Create((left, right) =>
        {
            foreach (var (index, descending) in copy)
            {
                // Keys are compared in order, and the first difference decides the result.
                var result = DataValues.Compare(Value(left, index), Value(right, index));
                if (result != 0)
                {
                    // A descending key flips the sign, so a result of 1 becomes -1.
                    return descending ? -result : result;
                }
            }

            // When every key is equal, Merge falls back to the source index.
            return 0;
        });
    }

    public static async IAsyncEnumerable<object?[]> SortAsync(
        IAsyncEnumerable<object?[]> rows,
        IComparer<object?[]> comparer,
        DataSpillOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(comparer);
        ArgumentNullException.ThrowIfNull(options);

        var runs = new List<DataRowFile>();
        var merged = new List<DataRowFile>();
        try
        {
            var current = new List<object?[]>();
            // This holds the estimated size of the rows in the current buffer, not an exact byte
            // count.
            var bytes = 0L;

            await foreach (var row in rows.WithCancellation(cancellationToken))
            {
                current.Add(row);
                bytes += DataRowSize.Estimate(row);
                // The limit is checked after adding a row, so a run can exceed it by one row. With
                // a limit of 100 and rows estimated at 40 each, the third row (120) triggers a
                // spill of three rows.
                if (bytes > options.MemoryLimit)
                {
                    runs.Add(WriteRun(Sort(current, comparer), options));
                    current = [];
                    bytes = 0;
                }
            }

            // The last partial buffer is never written to disk and becomes the final merge source.
            var memoryRun = Sort(current, comparer);
            if (runs.Count == 0)
            {
                foreach (var row in memoryRun)
                {
                    yield return row;
                }

                yield break;
            }

            // Reduces file runs in groups of 64 until they and the in-memory run fit one final
            // merge; 129 runs become 2 merged files plus 1 leftover single, so the final merge
            // takes 4 sources.
            while (runs.Count + 1 > MaxRunsPerMerge)
            {
                merged = new List<DataRowFile>();
                for (var index = 0; index < runs.Count; index += MaxRunsPerMerge)
                {
                    var batch = runs.GetRange(index, Math.Min(MaxRunsPerMerge, runs.Count - index));
                    // A lone trailing run is carried forward without being copied.
                    if (batch.Count == 1)
                    {
                        merged.Add(batch[0]);
                        continue;
                    }

                    var output = DataRowFile.Create(options.TemporaryDirectory);
                    // The output is tracked before it is written, so the finally block disposes it
                    // if the merge fails.
                    merged.Add(output);
                    foreach (var row in Merge(batch.Select(run => run.Read()).ToList(), comparer, cancellationToken))
                    {
                        output.Write(row);
                    }

                    foreach (var run in batch)
                    {
                        run.Dispose();
                    }
                }

                runs = merged;
            }

            // The in-memory run holds the newest rows, so it goes last and gets the highest index.
            // Equal rows from file runs then come out first.
            var sources = runs.Select(run => run.Read()).Append(memoryRun).ToList();
            foreach (var row in Merge(sources, comparer, cancellationToken))
            {
                yield return row;
            }
        }
        finally
        {
            // Runs here, and the files of a merge round still in progress, are disposed on
            // completion, exception, or early abandonment of the enumeration.
            foreach (var run in runs.Union(merged))
            {
                run.Dispose();
            }
        }
    }

    /// <summary>
    /// Order is a stable sort, and lists of zero or one rows are returned unchanged.
    /// </summary>
    private static List<object?[]> Sort(List<object?[]> rows, IComparer<object?[]> comparer)
        => rows.Count < 2 ? rows : rows.Order(comparer).ToList();

    private static DataRowFile WriteRun(List<object?[]> rows, DataSpillOptions options)
    {
        var run = DataRowFile.Create(options.TemporaryDirectory);
        foreach (var row in rows)
        {
            run.Write(row);
        }

        return run;
    }

    private static IEnumerable<object?[]> Merge(
        List<IEnumerable<object?[]>> sources,
        IComparer<object?[]> comparer,
        CancellationToken cancellationToken)
    {
        var enumerators = new List<IEnumerator<object?[]>>(sources.Count);
        // Queue elements are source indices, prioritised by their current row and then by index.
        var queue = new PriorityQueue<int, (object?[] Row, int Source)>(
            Comparer<(object?[] Row, int Source)>.Create((left, right) =>
            {
                var result = comparer.Compare(left.Row, right.Row);
                return result == 0 ? left.Source.CompareTo(right.Source) : result;
            }));

        try
        {
            for (var index = 0; index < sources.Count; index++)
            {
                var enumerator = sources[index].GetEnumerator();
                enumerators.Add(enumerator);
                // Empty sources are never enqueued.
                if (enumerator.MoveNext())
                {
                    queue.Enqueue(index, (enumerator.Current, index));
                }
            }

            var count = 0;
            while (queue.TryDequeue(out var source, out var item))
            {
                // Cancellation is checked every 4096 rows, at rows 4096, 8192 and so on.
                if (++count % 4096 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                yield return item.Row;
                var enumerator = enumerators[source];
                // Only the source just yielded is refilled, so the queue holds at most one row per
                // source.
                if (enumerator.MoveNext())
                {
                    queue.Enqueue(source, (enumerator.Current, source));
                }
            }
        }
        finally
        {
            // This also runs when the caller stops enumerating early.
            foreach (var enumerator in enumerators)
            {
                enumerator.Dispose();
            }
        }
    }

    private static object? Value(object?[] row, int index)
        => index < 0 || index >= row.Length ? null : row[index];
}
