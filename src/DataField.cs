namespace OrchardCore.DataSources;

/// <summary>
/// A field of a row stream: its values stand at the same position in every row.
/// </summary>
/// <param name="Description">Null where the source has none, as for a field read from a file.</param>
public sealed record DataField(string Name, string DisplayName, DataFieldType Type, string Description);
