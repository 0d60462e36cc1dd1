/*
 * Checks how ExpressionFunctionCatalog gathers functions from providers: lookups ignore case, a
 * provider's function can take over a built-in name, and an invalid function makes the Functions
 * list throw. Scalar builds a one-argument text function and Provider serves a fixed set.
 */
using OrchardCore.DataSources.Expressions;

namespace OrchardCore.DataSources.Tests;

public sealed class ExpressionFunctionCatalogTests
{
    [Fact]
    public void BuiltInFindsFunctionsWhateverTheirCaseAndTheyCompute()
    {
        var upper = ExpressionFunctionCatalog.BuiltIn.Find("upper");
        var sum = ExpressionFunctionCatalog.BuiltIn.Find("Sum");

        Assert.Equal("ABC", upper.Invoke(["abc"]));
        Assert.Equal(DataFieldType.Text, upper.ReturnType([DataFieldType.Text]));
        Assert.True(sum.IsAggregate);
        // The sum skips null and the text "x", adding 1 and 2.5 to give 3.5.
        Assert.Equal(3.5m, sum.Aggregate([1L, null, 2.5m, "x"]));
        Assert.Null(ExpressionFunctionCatalog.BuiltIn.Find("missing"));
    }

    [Fact]
    public void AProvidersFunctionReplacesTheBuiltInOneOfTheSameName()
    {
        var own = Scalar("Upper");
        // With this provider listed ahead of the built-ins, Find returns the very instance given
        // and Functions holds just one upper, in any case.
        var catalog = new ExpressionFunctionCatalog([new Provider(own), new BuiltInExpressionFunctionProvider()]);

        Assert.Same(own, catalog.Find("UPPER"));
        Assert.Single(catalog.Functions, function => string.Equals(function.Name, "upper", StringComparison.OrdinalIgnoreCase));
    }

    [Theory]
    [InlineData("keyword")]
    [InlineData("leading digit")]
    [InlineData("null function")]
    [InlineData("no implementation")]
    public void AnInvalidFunctionFailsEveryRead(string fault)
    {
        var function = fault switch
        {
            "keyword" => Scalar("NULL"),
            "leading digit" => Scalar("1st"),
            "null function" => null,
            _ => new ExpressionFunction { Name = "Lazy", ReturnType = _ => DataFieldType.Text },
        };
        // A null function reaches the catalog as one null element: function is typed as a single
        // ExpressionFunction, so params wraps it in an array.
        var catalog = new ExpressionFunctionCatalog([new BuiltInExpressionFunctionProvider(), new Provider(function)]);

        Assert.Throws<InvalidOperationException>(() => catalog.Functions);
        // Reading twice shows the failure repeats instead of leaving a partly built list for later
        // reads.
        Assert.Throws<InvalidOperationException>(() => catalog.Functions);
    }

    private static ExpressionFunction Scalar(string name) => new()
    {
        Name = name,
        Category = "Test",
        ReturnType = _ => DataFieldType.Text,
        MinArguments = 1,
        MaxArguments = 1,
        Invoke = arguments => arguments[0],
    };

    private sealed class Provider(params ExpressionFunction[] functions) : IExpressionFunctionProvider
    {
        public IEnumerable<ExpressionFunction> GetFunctions() => functions;
    }
}
