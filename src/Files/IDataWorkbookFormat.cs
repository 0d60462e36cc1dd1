namespace OrchardCore.DataSources.Files;

/// <summary>
/// A file format that holds one or several sheets of typed rows.
/// </summary>
public interface IDataWorkbookFormat
{
    /// <summary>
    /// Writes the rows as a single sheet and returns how many rows were written.
    /// </summary>
    Task<long> WriteAsync(
        Stream stream,
        IReadOnlyList<DataField> fields,
        IAsyncEnumerable<DataBatch> batches,
        DataFileOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes each sheet in turn and returns how many rows each one holds, in the order of the sheets.
    /// </summary>
    Task<IReadOnlyList<long>> WriteSheetsAsync(
        Stream stream,
        IReadOnlyList<DataSheet> sheets,
        DataFileOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the rows of one sheet, in batches, with the field types inferred from the values.
    /// </summary>
    IAsyncEnumerable<DataBatch> ReadAsync(
        Stream stream,
        DataFileOptions options,
        CancellationToken cancellationToken = default);
}
