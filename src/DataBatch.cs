namespace OrchardCore.DataSources;

/// <summary>
/// A batch of rows, each holding one value per field, in the order of the fields.
/// </summary>
public sealed record DataBatch(IReadOnlyList<DataField> Fields, IReadOnlyList<object[]> Rows);
