namespace OrchardCore.DataSources.Expressions;

/// <summary>
/// A function an expression can call: a scalar one computes a value from its arguments, an
/// aggregate one computes a value from its argument's values over the rows.
/// </summary>
public sealed class ExpressionFunction
{
    /// <summary>
    /// The name expressions call the function by, such as UPPER.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// The group the function is listed in, such as Text or Date.
    /// </summary>
    public string Category { get; init; }

    /// <summary>
    /// The type of the result, from the types of the arguments.
    /// </summary>
    public Func<IReadOnlyList<DataFieldType>, DataFieldType> ReturnType { get; init; }

    /// <summary>
    /// The fewest arguments the function takes.
    /// </summary>
    public int MinArguments { get; init; }

    /// <summary>
    /// The most arguments the function takes.
    /// </summary>
    public int MaxArguments { get; init; }

    /// <summary>
    /// Whether the function is an aggregate, computed by <see cref="Aggregate"/> rather than
    /// <see cref="Invoke"/>.
    /// </summary>
    public bool IsAggregate { get; init; }

    /// <summary>
    /// Computes a scalar function's result from its arguments.
    /// </summary>
    public Func<IReadOnlyList<object>, object> Invoke { get; init; }

    /// <summary>
    /// Computes an aggregate function's result from its argument's values over the rows.
    /// </summary>
    public Func<IEnumerable<object>, object> Aggregate { get; init; }
}
