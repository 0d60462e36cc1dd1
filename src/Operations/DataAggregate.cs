namespace OrchardCore.DataSources.Operations;

/// <summary>
/// An aggregate function computed over the values of a field.
/// </summary>
public enum DataAggregate
{
    Count,
    Sum,
    Average,
    Min,
    Max,
}
