using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Tests;

/// <summary>
/// A folder of one test's own for the spilled files, deleted with the test.
/// </summary>
internal sealed class TemporaryFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OrchardCore.DataSources.Tests", Guid.NewGuid().ToString("n"));

    /// <summary>
    /// The spill files are created in the folder, and the folder only when the first one is.
    /// </summary>
    public bool HasSpilled => Directory.Exists(Path);

    public DataSpillOptions Options(long memoryLimit) => new(Path, memoryLimit);

    public void Dispose()
    {
        if (Directory.Exists(Path))
        {
            Directory.Delete(Path, recursive: true);
        }
    }
}
