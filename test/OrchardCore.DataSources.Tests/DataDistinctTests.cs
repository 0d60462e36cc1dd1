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

    public void Dispose() => _folder.Dispose();
}
