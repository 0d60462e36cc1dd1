using System.Runtime.CompilerServices;

namespace OrchardCore.DataSources.Operations;

/// <summary>
/// Adapts a synchronous row stream to the asynchronous contract, yielding
/// periodically so cancellation and host threads are not starved.
/// </summary>
internal static class DataAsyncRows
{
    public static async IAsyncEnumerable<object[]> From(
        IEnumerable<object[]> rows,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var count = 0;
        foreach (var row in rows)
        {
            // Cancellation is checked and control yielded only every 4096 rows, so a cancelled
            // token can let up to 4095 more rows through.
            if (++count % 4096 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
            }

            yield return row;
        }
    }
}
