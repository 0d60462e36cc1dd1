namespace OrchardCore.DataSources.Expressions;

/// <summary>
/// Offers functions to expressions. Besides the built-in provider, the library's caller hands in
/// the providers of its features.
/// </summary>
public interface IExpressionFunctionProvider
{
    /// <summary>
    /// The functions this provider offers.
    /// </summary>
    IEnumerable<ExpressionFunction> GetFunctions();
}
