namespace OrchardCore.DataSources;

/// <summary>
/// The type of the values of a field.
/// </summary>
public enum DataFieldType
{
    Text,
    Integer,
    Number,
    Boolean,
    Date,
    DateTime,
}
