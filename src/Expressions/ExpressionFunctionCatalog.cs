namespace OrchardCore.DataSources.Expressions;

/// <summary>
/// The set of functions an expression can call, exposed by each feature's
/// <see cref="IExpressionFunctionProvider"/>. Built once, the first time it is read; invalid
/// names or missing implementations are rejected there, at once rather than
/// surfacing as an execution-time miss.
/// </summary>
public sealed class ExpressionFunctionCatalog : IExpressionFunctionCatalog
{
    /// <summary>Words an expression can't use as a function name, unless the built-in provider offers them.</summary>
    private static readonly HashSet<string> _keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "AND", "OR", "NOT", "TRUE", "FALSE", "NULL",
    };

    private readonly Lazy<Catalog> _catalog;

    /// <summary>
    /// The functions the built-in provider offers.
    /// </summary>
    public static ExpressionFunctionCatalog BuiltIn { get; } = new(new[] { new BuiltInExpressionFunctionProvider() });

    /// <summary>
    /// The catalog offered by the given providers.
    /// </summary>
    /// <param name="providers">The features that offer functions.</param>
    public ExpressionFunctionCatalog(IEnumerable<IExpressionFunctionProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Build runs on first read, so a provider that throws or offers an invalid function fails
        // the first Functions or Find call, not the constructor, and Lazy caches that exception
        // for later reads.
        _catalog = new Lazy<Catalog>(() => Build(providers));
    }

    /// <inheritdoc />
    public IReadOnlyList<ExpressionFunction> Functions => _catalog.Value.Functions;

    /// <inheritdoc />
    public ExpressionFunction? Find(string name)
        => string.IsNullOrEmpty(name) ? null : _catalog.Value.ByName.GetValueOrDefault(name);

    private static Catalog Build(IEnumerable<IExpressionFunctionProvider> providers)
    {
        var byName = new Dictionary<string, ExpressionFunction>(StringComparer.OrdinalIgnoreCase);

        // The built-in provider goes first, so a function of the same name from another provider
        // replaces it. Only the built-in provider may use a keyword as a function name.
        foreach (var provider in providers.OrderBy(static provider => provider is not BuiltInExpressionFunctionProvider ? 1 : 0))
        {
            // A provider that returns null offers no functions rather than failing.
            foreach (var function in provider.GetFunctions() ?? [])
            {
                Validate(function, provider);
                // Names differ only by case still collide, since the dictionary ignores case;
                // "sum" from a later provider replaces "SUM".
                byName[function.Name] = function;
            }
        }

        // Ordinal sorting puts upper-case letters before lower-case, so category "Zeta" lists
        // before "alpha".
        var functions = byName.Values
            .OrderBy(static function => function.Category, StringComparer.Ordinal)
            .ThenBy(static function => function.Name, StringComparer.Ordinal)
            .ToArray();

        return new Catalog(functions, byName);
    }

    private static void Validate(ExpressionFunction function, IExpressionFunctionProvider provider)
    {
        var type = provider.GetType().FullName;

        if (function is null)
        {
            throw new InvalidOperationException($"The expression function provider '{type}' returned a null function.");
        }

        if (!IsValidName(function.Name, allowKeywords: provider is BuiltInExpressionFunctionProvider))
        {
            throw new InvalidOperationException(
                $"The expression function provider '{type}' offers a function named '{function.Name}'. " +
                "A function name starts with a letter or an underscore, holds only letters, digits and underscores, and can't be AND, OR, NOT, TRUE, FALSE or NULL.");
        }

        if (function.ReturnType is null)
        {
            throw new InvalidOperationException(
                $"The expression function '{function.Name}' of '{type}' has no return type.");
        }

        // An aggregate function is checked only for Aggregate and a scalar one only for Invoke;
        // the other delegate may be null either way.
        if (function.IsAggregate ? function.Aggregate is null : function.Invoke is null)
        {
            throw new InvalidOperationException(
                $"The expression function '{function.Name}' of '{type}' has no implementation.");
        }

        // Zero is a valid minimum; MaxArguments equal to MinArguments fixes the count, e.g. 2 and
        // 2.
        if (function.MinArguments < 0 || function.MaxArguments < function.MinArguments)
        {
            throw new InvalidOperationException(
                $"The expression function '{function.Name}' of '{type}' has an invalid number of arguments.");
        }
    }

    private static bool IsValidName(string name, bool allowKeywords)
    {
        // A name is null, empty, a keyword for a non-built-in provider, or starts with a digit;
        // "1x" fails here.
        if (string.IsNullOrEmpty(name) ||
            !allowKeywords && _keywords.Contains(name) ||
            !char.IsLetter(name[0]) && name[0] != '_')
        {
            return false;
        }

        foreach (var character in name)
        {
            // char.IsLetter accepts any Unicode letter, so names like "größe" pass.
            if (!char.IsLetterOrDigit(character) && character != '_')
            {
                return false;
            }
        }

        return true;
    }

    private sealed record Catalog(
        IReadOnlyList<ExpressionFunction> Functions,
        Dictionary<string, ExpressionFunction> ByName);
}
