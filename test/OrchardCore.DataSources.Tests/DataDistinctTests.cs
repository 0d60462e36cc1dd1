using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

public sealed class DataDistinctTests : IDisposable
{
    private readonly TemporaryFolder _folder = new();

    [Theory]
    [InlineData(false, 40)]
    [InlineData(true, 20)]
    public async Task KeepsTheFirstRowOfEachKeyOverSpillPasses(bool ignoreCase, int keys)
    {
        // Twenty letters, first in lower case, then in upper case, then in lower case again.
        var rows = Enumerable.Range(0, 60)
            .Select(index => new object[] { index / 20 == 1 ? ((char)('A' + index % 20)).ToString() : ((char)('a' + index % 20)).ToString(), index })
            .ToArray();

        var distinct = await DataDistinct.DistinctAsync(rows.ToAsyncEnumerable(), [0], ignoreCase, _folder.Options(256)).ToListAsync();

        Assert.True(_folder.HasSpilled);
        Assert.Equal(Enumerable.Range(0, keys), distinct.Select(row => (int)row[1]).Order());
    }

    [Fact]
    public async Task FailingDuringASpillingPassReleasesTheSpillFile()
    {
        // With a one-byte limit, the first key opens the buffer and the next keys spill to a file.
        object[][] rows = [["a"], ["b"], ["c"], ["d"]];
        var failing = rows.Select(row => row[0] is "d" ? throw new IOException("The source failed.") : row).ToAsyncEnumerable();

        var distinct = DataDistinct.DistinctAsync(failing, [0], false, _folder.Options(1)).GetAsyncEnumerator();
        Assert.True(await distinct.MoveNextAsync());
        await Assert.ThrowsAsync<IOException>(async () => await distinct.MoveNextAsync());

        Assert.True(_folder.HasSpilled);
        Assert.Empty(Directory.GetFiles(_folder.Path));
        GC.KeepAlive(distinct);
    }

    public void Dispose() => _folder.Dispose();
}
