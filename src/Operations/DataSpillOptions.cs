/*
 * Carries the directory for spill files and the buffered-size threshold that triggers a spill,
 * both validated on construction.
 */
namespace OrchardCore.DataSources.Operations;

public sealed class DataSpillOptions
{
    /// <summary>
    /// This is 32 MiB, or 33,554,432 bytes.
    /// </summary>
    public const long DefaultMemoryLimit = 32L * 1024 * 1024;

    public DataSpillOptions(string temporaryDirectory, long memoryLimit = DefaultMemoryLimit)
    {
        ArgumentException.ThrowIfNullOrEmpty(temporaryDirectory);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(memoryLimit);

        TemporaryDirectory = temporaryDirectory;
        MemoryLimit = memoryLimit;
    }

    public string TemporaryDirectory { get; }

    public long MemoryLimit { get; }
}
