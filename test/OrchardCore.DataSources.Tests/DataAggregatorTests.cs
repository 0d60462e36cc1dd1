/*
 * Checks DataAggregator.AggregateAsync against results worked out with LINQ. The memory limits are
 * tiny so that the work spills to files in a TemporaryFolder. Two tests check that no spill file
 * is left once the enumeration is stopped or fails. The shared measures apply each aggregate to
 * column 1 and add a Count over column -1, which the expected rows show counts every row of a
 * group, nulls included.
 */
using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

public sealed class DataAggregatorTests : IDisposable
{
    private static readonly DataMeasure[] _measures =
    [
        new(DataAggregate.Count, -1),
        new(DataAggregate.Count, 1),
        new(DataAggregate.Sum, 1),
        new(DataAggregate.Average, 1),
        new(DataAggregate.Min, 1),
        new(DataAggregate.Max, 1),
    ];

    private readonly TemporaryFolder _folder = new();

    [Fact]
    public async Task AggregatesEachGroupOverSpillPasses()
    {
        // Every fifth value is missing and the groups differ only by case.
        var rows = Enumerable.Range(0, 100)
            .Select(index => new object[] { index % 2 == 0 ? "g" + index % 3 : "G" + index % 3, index % 5 == 0 ? null : (long)index })
            .ToArray();

        // The keys keep their case, so "g0" and "G0" are separate groups: six groups in all, fed
        // by 100 rows.
        var groups = await DataAggregator.AggregateAsync(rows.ToAsyncEnumerable(), [0], _measures, _folder.Options(512)).ToListAsync();

        Assert.True(_folder.HasSpilled);
        // Both sides are sorted ordinally because the aggregator's order isn't part of what is
        // checked; Sum and Average come out as decimals.
        var expected = rows.GroupBy(row => (string)row[0]).OrderBy(group => group.Key, StringComparer.Ordinal).Select(group =>
        {
            var values = group.Select(row => row[1]).OfType<long>().ToList();
            return new object[] { group.Key, (long)group.Count(), (long)values.Count, (decimal)values.Sum(), (decimal)values.Sum() / values.Count, values.Min(), values.Max() };
        });
        Assert.Equal(expected, groups.OrderBy(row => (string)row[0], StringComparer.Ordinal));
    }

    [Fact]
    public async Task NoRowsGiveOneGlobalRowAndNoGroups()
    {
        var empty = Array.Empty<object[]>().ToAsyncEnumerable();

        // With no key columns, even an empty source gives one row: the counts are 0 and the other
        // aggregates null. With a key column it gives no row at all.
        var global = await DataAggregator.AggregateAsync(empty, [], _measures, _folder.Options(512)).ToListAsync();
        var grouped = await DataAggregator.AggregateAsync(empty, [0], _measures, _folder.Options(512)).ToListAsync();

        Assert.Equal([0L, 0L, null, null, null, null], Assert.Single(global));
        Assert.Empty(grouped);
    }

    [Fact]
    public async Task PartialAggregatesMerge()
    {
        object[][] rows =
        [
            [null, new DataPartialAggregate { Count = 2, Sum = 3m, Min = 1L, Max = 2L }],
            [null, new DataPartialAggregate { Count = 1, Sum = 5m, Min = 5L, Max = 5L }],
        ];

        // The Count over column -1 is dropped. The partials merge as Count 2+1=3, Sum 3+5=8,
        // Average 8/3, Min 1 and Max 5.
        var merged = await DataAggregator.AggregateAsync(rows.ToAsyncEnumerable(), [], _measures[1..], _folder.Options(512)).ToListAsync();

        Assert.Equal([3L, 8m, 8m / 3, 1L, 5L], Assert.Single(merged));
    }

    [Fact]
    public async Task StoppingOrFailingDuringASpillingPassReleasesTheSpillFile()
    {
        // With a one-byte limit, the first group opens the buffer and the next keys spill to a file.
        object[][] rows = [["a", 1L], ["b", 2L], ["c", 3L], ["d", 4L]];
        var failing = rows.Select(row => row[0] is "d" ? throw new IOException("The source failed.") : row).ToAsyncEnumerable();

        // Reads the first group and then disposes the enumerator while the other keys are still to
        // come.
        var stopped = DataAggregator.AggregateAsync(rows.ToAsyncEnumerable(), [0], _measures, _folder.Options(1)).GetAsyncEnumerator();
        Assert.True(await stopped.MoveNextAsync());
        await stopped.DisposeAsync();
        var failed = DataAggregator.AggregateAsync(failing, [0], _measures, _folder.Options(1)).GetAsyncEnumerator();
        await Assert.ThrowsAsync<IOException>(async () => await failed.MoveNextAsync());

        Assert.True(_folder.HasSpilled);
        Assert.Empty(Directory.GetFiles(_folder.Path));
        // Keeping both enumerators alive means any deletion of the spill files came from disposal
        // or the failure path, not from a finalizer.
        GC.KeepAlive(stopped);
        GC.KeepAlive(failed);
    }

    public void Dispose() => _folder.Dispose();
}
