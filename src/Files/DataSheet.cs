namespace OrchardCore.DataSources.Files;

/// <summary>
/// A sheet to write: its name, its fields and its rows.
/// </summary>
public sealed record DataSheet(string Name, IReadOnlyList<DataField> Fields, IAsyncEnumerable<DataBatch> Batches);
