/*
 * Checks DataSorter.SortAsync with comparers built from (column, flag) pairs, once within memory
 * and once with a 256-byte limit that forces spilled runs to be merged.
 */
using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

public sealed class DataSorterTests : IDisposable
{
    private readonly TemporaryFolder _folder = new();

    [Fact]
    public async Task SortsOnAscendingAndDescendingKeysWithNullsFirst()
    {
        object[][] rows = [[2L, "a"], [1L, "a"], [null, "b"], [1.0m, "c"]];
        // The flag marks descending: column 0 ascending puts null first, then 1.0m and 1L tie by
        // value, and column 1 descending puts "c" before "a".
        var comparer = DataSorter.CreateComparer([(0, false), (1, true)]);

        var sorted = await DataSorter.SortAsync(rows.ToAsyncEnumerable(), comparer, _folder.Options(1024 * 1024)).ToListAsync();

        Assert.Equal([rows[2], rows[3], rows[1], rows[0]], sorted);
        Assert.False(_folder.HasSpilled);
    }

    [Fact]
    public async Task SpilledRunsMergeInTheOrderOfAStableSortInMemory()
    {
        // Some rows a run and hundreds of rows make more runs than one merge takes at once.
        var rows = Enumerable.Range(0, 400).Select(index => new object[] { (long)(index * 7 % 13), index }).ToArray();
        var comparer = DataSorter.CreateComparer([(0, true)]);

        var sorted = await DataSorter.SortAsync(rows.ToAsyncEnumerable(), comparer, _folder.Options(256)).ToListAsync();

        Assert.True(_folder.HasSpilled);
        // OrderByDescending is stable, so rows with equal keys must come out in input order.
        Assert.Equal(rows.OrderByDescending(row => (long)row[0]), sorted);
    }

    public void Dispose() => _folder.Dispose();
}
