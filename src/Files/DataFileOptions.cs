namespace OrchardCore.DataSources.Files;

/// <summary>
/// How a file is read or written.
/// </summary>
public sealed class DataFileOptions
{
    /// <summary>
    /// The sheet to read or write. When null, the first sheet is read and "Sheet1" is written.
    /// </summary>
    public string SheetName { get; set; }

    /// <summary>
    /// How many rows a batch read from the file holds at most.
    /// </summary>
    public int BatchSize { get; set; } = 1000;

    /// <summary>
    /// Whether the first row holds the names of the fields.
    /// </summary>
    public bool HasHeaderRow { get; set; } = true;

    /// <summary>
    /// Whether the header row holds the display names of the fields rather than their names.
    /// </summary>
    public bool UseDisplayNames { get; set; }
}
