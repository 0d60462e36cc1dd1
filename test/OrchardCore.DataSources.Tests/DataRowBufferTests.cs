/*
 * Checks that DataRowBuffer returns its rows unchanged, value and runtime type alike, whether it
 * kept them in memory or spilled them to a file, and that DataRowQueue hands chunks back first in,
 * first out. Each test uses its own TemporaryFolder, deleted in Dispose.
 */
using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

public sealed class DataRowBufferTests : IDisposable
{
    private readonly TemporaryFolder _folder = new();

    [Theory]
    [InlineData(64, true)]
    [InlineData(1024 * 1024, false)]
    public void GivesBackEveryValueFromMemoryOrFromItsFile(long limit, bool spilled)
    {
        object[] values =
        [
            null, "text", 1L, 2, 3.5m, 4.5d, true, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2)), Guid.NewGuid(), TimeSpan.FromMinutes(90),
            6.5f, (short)7, (byte)8,
        ];
        using var buffer = new DataRowBuffer(_folder.Options(limit));

        buffer.Add(values);
        // A second row holds one DataPartialAggregate object, whose Count, Sum, Min and Max must
        // all survive a spill.
        buffer.Add([new DataPartialAggregate { Count = 2, Sum = 3m, Min = "a", Max = "b" }]);

        Assert.Equal(spilled, buffer.IsSpilled);
        // The rows are read twice, as the callers that walk a buffer several times do.
        for (var pass = 0; pass < 2; pass++)
        {
            var rows = buffer.Read().ToList();
            Assert.Equal(values, rows[0]);
            // Each value must come back with its own runtime type, so an int stays an int and a
            // float stays a float.
            Assert.Equal(values.Select(value => value?.GetType()), rows[0].Select(value => value?.GetType()));
            var aggregate = Assert.IsType<DataPartialAggregate>(Assert.Single(rows[1]));
            Assert.Equal((2L, 3m, "a", "b"), (aggregate.Count, aggregate.Sum, aggregate.Min, aggregate.Max));
        }
    }

    [Fact]
    public void QueueGivesItsChunksBackInOrderAlsoAfterItEmptied()
    {
        using var queue = new DataRowQueue(_folder.Path);

        queue.Enqueue([[1L], [2L]]);
        queue.Enqueue([[3L]]);
        Assert.True(queue.TryDequeue(out var first));
        // An empty chunk still counts as one chunk and dequeues as an empty list, as third shows.
        queue.Enqueue([]);
        Assert.True(queue.TryDequeue(out var second));
        Assert.True(queue.TryDequeue(out var third));
        Assert.False(queue.TryDequeue(out _));
        // After TryDequeue returned false, the emptied queue still accepts and returns new chunks.
        queue.Enqueue([["again"]]);
        Assert.True(queue.TryDequeue(out var fourth));

        Assert.Equal([[1L], [2L]], first);
        Assert.Equal([[3L]], second);
        Assert.Empty(third);
        Assert.Equal([["again"]], fourth);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void SpillOptionsRefuseAZeroLimit()
    {
        // DataSpillOptions throws for a zero memory limit.
        Assert.Throws<ArgumentOutOfRangeException>(() => _folder.Options(0));
    }

    public void Dispose() => _folder.Dispose();
}
