using System.Runtime.CompilerServices;

namespace OrchardCore.DataSources.Operations;

public static class DataJoin
{
    // For every left row, every right row that agrees with it on the key forms one output row.
    // An empty key joins nothing.
    // There are two joins, chosen here in the one place, because they are not interchangeable:
    //
    //     Hash join   when the right side fits inside what we are prepared to hold anyway.
    //                 No sort at all, no second pass, and the output keeps the left's own
    //                 order - a report already in the order it was asked for is not
    //                 re-shuffled by a join that never asked to be.
    //     Merge join  once it does not, and then both sides are sorted rather than held
    //                 up front.
    //
    // The right side is read into a buffer first. If it stayed in memory the hash join runs;
    // otherwise the merge join reads it back from wherever it spilled to.
    public static async IAsyncEnumerable<object[]> JoinAsync(
        IAsyncEnumerable<object[]> left,
        IAsyncEnumerable<object[]> right,
        int leftWidth,
        int rightWidth,
        IReadOnlyList<int> leftKeys,
        IReadOnlyList<int> rightKeys,
        DataJoinType joinType,
        bool ignoreCase,
        DataSpillOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        ArgumentNullException.ThrowIfNull(leftKeys);
        ArgumentNullException.ThrowIfNull(rightKeys);
        ArgumentNullException.ThrowIfNull(options);

        // Keys are paired by position, so the i-th left key column is compared with the i-th right
        // key column.
        if (leftKeys.Count != rightKeys.Count)
        {
            throw new ArgumentException("A join needs as many left keys as right keys.", nameof(rightKeys));
        }

        var shape = new Shape(
            leftWidth,
            rightWidth,
            leftKeys,
            rightKeys,
            ignoreCase,
            KeepLeft: joinType is DataJoinType.Left or DataJoinType.Full,
            KeepRight: joinType is DataJoinType.Right or DataJoinType.Full);

        using var buffer = new DataRowBuffer(options);

        // The whole right side is read before the left side is touched. Which join runs cannot be
        // known until the right side is exhausted.
        await foreach (var row in right.WithCancellation(cancellationToken))
        {
            buffer.Add(row);
        }

        // InMemoryRows is non-null only when the right side stayed within the buffer's budget.
        // Otherwise the merge join reads back the spilled buffer.
        var joined = buffer.InMemoryRows is { } inMemory
            ? HashJoinAsync(left, inMemory, shape, cancellationToken)
            : MergeJoinAsync(left, buffer, shape, options, cancellationToken);

        await foreach (var row in joined.WithCancellation(cancellationToken))
        {
            yield return row;
        }
    }

    // The hash join. The right side is folded into a dictionary once, under its own key, and
    // the left side goes past it exactly once, in its own order, waiting for nothing.
    //
    // Nothing is iterated twice. Matched right rows are marked as they are found because the
    // full join still has outer rows to emit, but those are indexes into the right rows the
    // join already holds - no one has read the right side a second time.
    //
    // Within one key the right rows are kept in the order they arrived in. The dictionary
    // compares keys ordinally, as the merge join does, so the two agree on which rows match.
    private static async IAsyncEnumerable<object[]> HashJoinAsync(
        IAsyncEnumerable<object[]> left,
        IReadOnlyList<object[]> right,
        Shape shape,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Keys arrive already case-folded by DataKeys.Build when IgnoreCase is set, so the ordinal
        // comparer matches the merge join's ordinal comparisons.
        var index = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var i = 0; i < right.Count; i++)
        {
            // Right rows with an empty key are left out of the index, so they never match. A full
            // or right join still emits them as unmatched at the end.
            if (DataKeys.HasEmptyKey(right[i], shape.RightKeys))
            {
                continue;
            }

            var key = DataKeys.Build(right[i], shape.RightKeys, shape.IgnoreCase);
            if (!index.TryGetValue(key, out var matches))
            {
                matches = [];
                index[key] = matches;
            }
            matches.Add(i);
        }

        // Only an outer join emits the right rows that nothing matched, which is what this is
        // for; the rest never need to know which right rows have been paired up.
        var matched = shape.KeepRight ? new bool[right.Count] : null;

        await foreach (var leftRow in left.WithCancellation(cancellationToken))
        {
            var anyMatch = false;
            // An empty left key skips the lookup, so the row falls through to the unmatched path
            // and appears only in a left or full join.
            if (!DataKeys.HasEmptyKey(leftRow, shape.LeftKeys) &&
                index.TryGetValue(DataKeys.Build(leftRow, shape.LeftKeys, shape.IgnoreCase), out var found))
            {
                foreach (var matchIndex in found)
                {
                    // The right rows are read in their original order, so the output keeps it
                    // within each left row too.
                    if (matched is not null)
                    {
                        matched[matchIndex] = true;
                    }

                    anyMatch = true;
                    yield return shape.Combine(leftRow, right[matchIndex]);
                }
            }

            if (!anyMatch && shape.KeepLeft)
            {
                yield return shape.Combine(leftRow, null);
            }
        }

        if (matched is not null)
        {
            // Unmatched right rows come after all left-driven output, in right arrival order. This
            // is the same place the merge join's MaxValue ordinal puts them.
            for (var rightIndex = 0; rightIndex < right.Count; rightIndex++)
            {
                if (!matched[rightIndex])
                {
                    yield return shape.Combine(null, right[rightIndex]);
                }
            }
        }
    }

    // Both sides are tagged with their keys and sorted on them, merged, and the result is
    // sorted back into the order the rows came in, with the tags taken off again.
    private static async IAsyncEnumerable<object[]> MergeJoinAsync(
        IAsyncEnumerable<object[]> left,
        DataRowBuffer right,
        Shape shape,
        DataSpillOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Tagged rows sort by key and then by arrival ordinal, so rows sharing a key stay in
        // arrival order. The casts assume every row went through Tag.
        var tagComparer = Comparer<object[]>.Create((x, y) =>
        {
            var key = string.CompareOrdinal((string)x[0], (string)y[0]);
            return key != 0 ? key : ((long)x[1]).CompareTo((long)y[1]);
        });

        var sortedRight = DataSorter.SortAsync(
            Tag(DataAsyncRows.From(right.Read(), cancellationToken), shape.RightKeys, shape.IgnoreCase, cancellationToken),
            tagComparer,
            options,
            cancellationToken);

        var sortedLeft = DataSorter.SortAsync(
            Tag(left, shape.LeftKeys, shape.IgnoreCase, cancellationToken),
            tagComparer,
            options,
            cancellationToken);

        var merged = MergeAsync(sortedLeft, sortedRight, shape, options, cancellationToken);

        // The reorder comparer sorts on the left ordinal first and the right ordinal second, which
        // restores the left's arrival order and, within each left row, the right side's arrival
        // order, just as the hash join emits them.
        var reorder = Comparer<object[]>.Create((x, y) =>
        {
            var input = ((long)x[0]).CompareTo((long)y[0]);
            return input != 0 ? input : ((long)x[1]).CompareTo((long)y[1]);
        });

        await foreach (var row in DataSorter.SortAsync(merged, reorder, options, cancellationToken))
        {
            // This drops the two ordinals that Untag put in front, leaving LeftWidth + RightWidth
            // values.
            yield return row[2..];
        }
    }

    // Both sides come through already sorted on their tags. Two readers, one step each, and
    // nothing below row-sized is held at a time - not the sides themselves, which stay wherever
    // the sorts left them.
    //
    // A run of right rows sharing a key is read into a buffer as it goes, so one that swallowed
    // the lot spills the way any other does.
    private static async IAsyncEnumerable<object[]> MergeAsync(
        IAsyncEnumerable<object[]> sortedLeft,
        IAsyncEnumerable<object[]> sortedRight,
        Shape shape,
        DataSpillOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var leftEnumerator = sortedLeft.GetAsyncEnumerator(cancellationToken);
        await using var rightEnumerator = sortedRight.GetAsyncEnumerator(cancellationToken);

        var hasLeft = await leftEnumerator.MoveNextAsync();
        var hasRight = await rightEnumerator.MoveNextAsync();

        while (hasLeft || hasRight)
        {
            var leftKey = hasLeft ? (string)leftEnumerator.Current[0] : null;
            var rightKey = hasRight ? (string)rightEnumerator.Current[0] : null;

            // The tag comparer sorts null keys ahead of every real key (string.CompareOrdinal puts
            // null first), so empty-key rows reach the front of each side and are dealt with here
            // before any key comparison. They never match anything, even each other.
            if (hasLeft && leftKey is null)
            {
                if (shape.KeepLeft)
                {
                    yield return Untag(leftEnumerator.Current, null, shape);
                }

                hasLeft = await leftEnumerator.MoveNextAsync();
                continue;
            }

            if (hasRight && rightKey is null)
            {
                if (shape.KeepRight)
                {
                    yield return Untag(null, rightEnumerator.Current, shape);
                }

                hasRight = await rightEnumerator.MoveNextAsync();
                continue;
            }

            // A side that has run out compares as the greater, so the loop drains whatever remains
            // of the other side as unmatched rows until both are spent.
            var compare = !hasLeft ? 1 : !hasRight ? -1 : string.CompareOrdinal(leftKey, rightKey);

            if (compare < 0)
            {
                if (shape.KeepLeft)
                {
                    yield return Untag(leftEnumerator.Current, null, shape);
                }

                hasLeft = await leftEnumerator.MoveNextAsync();
                continue;
            }

            if (compare > 0)
            {
                if (shape.KeepRight)
                {
                    yield return Untag(null, rightEnumerator.Current, shape);
                }

                hasRight = await rightEnumerator.MoveNextAsync();
                continue;
            }

            // The two keys agree, so every left row they cover is paired with every right row,
            // and the right group is still wanted by each of those left rows in turn.
            //
            // So the whole group is read once. It is buffered - in memory up to the caller's
            // budget, on disk the same way everything else spills to - and read again for each
            // left row.
            var group = new DataRowBuffer(options);
            // If the consumer stops mid-group, the finally still disposes the group buffer, so
            // anything it spilled is released.
            try
            {
                // The right group is collected before any left row in it is read. That is why the
                // right side must be fully buffered here while the left side can stream.
                while (hasRight && string.Equals((string)rightEnumerator.Current[0], leftKey, StringComparison.Ordinal))
                {
                    group.Add(rightEnumerator.Current);
                    hasRight = await rightEnumerator.MoveNextAsync();
                }

                while (hasLeft && string.Equals((string)leftEnumerator.Current[0], leftKey, StringComparison.Ordinal))
                {
                    // The group is read again for each left row sharing the key, so a key repeated
                    // n times on the left and m times on the right yields n×m rows.
                    foreach (var rightRow in group.Read())
                    {
                        yield return Untag(leftEnumerator.Current, rightRow, shape);
                    }

                    hasLeft = await leftEnumerator.MoveNextAsync();
                }
            }
            finally
            {
                group.Dispose();
            }
        }
    }

    // Every row becomes [key, ordinal, ...row]. The ordinals are what let the merge join put
    // its output back in the order the rows came in. A row with an empty key is tagged with a
    // null key so the merge can tell it apart.
    private static async IAsyncEnumerable<object[]> Tag(
        IAsyncEnumerable<object[]> rows,
        IReadOnlyList<int> keys,
        bool ignoreCase,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The ordinal is a long so that it can order spilled inputs larger than int.MaxValue rows.
        var ordinal = 0L;
        await foreach (var row in rows.WithCancellation(cancellationToken))
        {
            yield return
            [
                DataKeys.HasEmptyKey(row, keys) ? null : DataKeys.Build(row, keys, ignoreCase),
                ordinal++,
                .. row,
            ];
        }
    }

    // Takes the tags off both sides, combines them, and puts the two ordinals in front so the
    // output can be sorted back into order.
    private static object[] Untag(object[]? taggedLeft, object[]? taggedRight, Shape shape)
    {
        var values = shape.Combine(
            taggedLeft?[2..],
            taggedRight?[2..]
        );

        // An unmatched side's ordinal is MaxValue or -1, so an outer row never comes out in the
        // middle of the left's own rows.
        return [taggedLeft is null ? long.MaxValue : (long)taggedLeft[1], taggedRight is null ? -1L : (long)taggedRight[1], .. values];
    }

    // What both joins have to agree on to land the same row: how wide each side is, which of
    // its values form the key, whether ignoring case counts, and who is left over when one
    // side has no match. Keeping it in one place is what stops the two joins drifting apart on
    // any of it.
    //
    // Ignoring case is folded into the key when it is built, so both joins can compare keys
    // ordinally.
    private sealed record Shape(int LeftWidth, int RightWidth, IReadOnlyList<int> LeftKeys, IReadOnlyList<int> RightKeys, bool IgnoreCase, bool KeepLeft, bool KeepRight)
    {
        public object[] Combine(object[]? left, object[]? right)
        {
            // A missing side leaves its columns null. A row shorter than its declared width is
            // padded with nulls, and a longer one is cut to that width.
            var combined = new object[LeftWidth + RightWidth];
            if (left is not null)
            {
                Array.Copy(left, combined, Math.Min(left.Length, LeftWidth));
            }

            if (right is not null)
            {
                Array.Copy(right, 0, combined, LeftWidth, Math.Min(right.Length, RightWidth));
            }

            return combined;
        }
    }
}
