/*
 * Checks the join of two async row streams keyed on their first value, running each case under
 * both limits in _limits so the merge and hash joins must give the same rows in the same order.
 * The Join helper flattens each joined row to "value|value|value|value" text, so whole results
 * compare as string arrays.
 */
using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

public sealed class DataJoinTests : IDisposable
{
    // 64 bytes spill the right side at its first row, so the merge join runs; 1 MiB holds it for
    // the hash join.
    private static readonly long[] _limits = [64, 1024 * 1024];

    private readonly TemporaryFolder _folder = new();

    [Theory]
    [InlineData(DataJoinType.Inner, "a|1|a|x a|1|a|z c|4|c|y a|5|a|x a|5|a|z")]
    [InlineData(DataJoinType.Left, "a|1|a|x a|1|a|z b|2|~|~ ~|3|~|~ c|4|c|y a|5|a|x a|5|a|z |6|~|~")]
    [InlineData(DataJoinType.Right, "a|1|a|x a|1|a|z c|4|c|y a|5|a|x a|5|a|z ~|~|d|w ~|~||v ~|~|~|u")]
    [InlineData(DataJoinType.Full, "a|1|a|x a|1|a|z b|2|~|~ ~|3|~|~ c|4|c|y a|5|a|x a|5|a|z |6|~|~ ~|~|d|w ~|~||v ~|~|~|u")]
    public async Task HashAndMergeJoinsGiveTheSameRowsInTheSameOrder(DataJoinType joinType, string expected)
    {
        // The empty and null keys match nothing, not even each other.
        object[][] left = [["a", 1], ["b", 2], [null, 3], ["c", 4], ["a", 5], ["", 6]];
        object[][] right = [["a", "x"], ["c", "y"], ["a", "z"], ["d", "w"], ["", "v"], [null, "u"]];

        foreach (var limit in _limits)
        {
            // Each left row keeps its place and lists its matches in right-side order, so left
            // "a"/1 gives the "x" row, then the "z" row; unmatched right rows come after all left
            // rows, in right order.
            Assert.Equal(expected.Split(' '), await Join(left, right, joinType, ignoreCase: false, limit));
        }

        // The folder exists only once a spill file was made, so this shows the 64-byte pass did
        // spill.
        Assert.True(_folder.HasSpilled);
    }

    [Theory]
    [InlineData(true, "A|1|a|x")]
    [InlineData(false, "")]
    public async Task KeysIgnoreCaseOnlyWhenAsked(bool ignoreCase, string expected)
    {
        foreach (var limit in _limits)
        {
            var joined = await Join([["A", 1]], [["a", "x"]], DataJoinType.Inner, ignoreCase, limit);

            // With ignoreCase on, "A" matches "a" and both values stay as written; with it off the
            // inner join is empty and joining no strings gives "".
            Assert.Equal(expected, string.Join(' ', joined));
        }
    }

    [Fact]
    public async Task RefusesUnequalKeyCounts()
    {
        var rows = Array.Empty<object[]>().ToAsyncEnumerable();

        // JoinAsync and the enumeration both sit inside the lambda, so the one-key left against
        // the two-key right is caught whether it throws at the call or on the first read.
        await Assert.ThrowsAsync<ArgumentException>(async () =>
            await DataJoin.JoinAsync(rows, rows, 2, 2, [0], [0, 1], DataJoinType.Inner, false, _folder.Options(64)).ToListAsync());
    }

    private async Task<IEnumerable<string>> Join(object[][] left, object[][] right, DataJoinType joinType, bool ignoreCase, long limit)
    {
        var rows = await DataJoin.JoinAsync(
            left.ToAsyncEnumerable(), right.ToAsyncEnumerable(), 2, 2, [0], [0], joinType, ignoreCase, _folder.Options(limit)).ToListAsync();

        // Nulls print as "~" so they stay distinct from the empty key, which prints as nothing.
        return rows.Select(row => string.Join('|', row.Select(value => DataValues.ToText(value) ?? "~")));
    }

    public void Dispose() => _folder.Dispose();
}
