namespace OrchardCore.DataSources.Expressions;

/// <summary>
/// The functions an expression can call.
/// </summary>
public interface IExpressionFunctionCatalog
{
    /// <summary>
    /// Every function, by category and then by name.
    /// </summary>
    IReadOnlyList<ExpressionFunction> Functions { get; }

    /// <summary>
    /// The function of the given name, whatever its case, or null when there is none.
    /// </summary>
    ExpressionFunction? Find(string name);
}
