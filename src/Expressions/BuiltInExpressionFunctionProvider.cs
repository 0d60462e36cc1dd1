/*
 * Turns each field transform but None, and each aggregate, into a one-argument ExpressionFunction
 * named by its enum member in upper case, so MonthOfYear becomes MONTHOFYEAR. Scalar functions
 * hand their argument to DataFieldTransforms.Apply and take their result type from GetResultType.
 * Aggregate functions feed the values to a DataAccumulator and return its Result. The functions
 * are built lazily, each time GetFunctions is enumerated.
 */
using OrchardCore.DataSources.Operations;

namespace OrchardCore.DataSources.Expressions;

/// <summary>
/// Offers the operations the library has as functions: a scalar function for each field transform,
/// such as UPPER or YEAR, and an aggregate function for each aggregate, such as SUM.
/// </summary>
public sealed class BuiltInExpressionFunctionProvider : IExpressionFunctionProvider
{
    /// <inheritdoc />
    public IEnumerable<ExpressionFunction> GetFunctions()
    {
        // A transform is listed under Text when it supports text input, Round under Number, and
        // all others under Date.
        foreach (var transform in Enum.GetValues<DataFieldTransform>().Where(transform => transform != DataFieldTransform.None))
        {
            yield return new ExpressionFunction
            {
                Name = transform.ToString().ToUpperInvariant(),
                Category = DataFieldTransforms.Supports(transform, DataFieldType.Text)
                    ? "Text"
                    : transform == DataFieldTransform.Round ? "Number" : "Date",
                ReturnType = types => DataFieldTransforms.GetResultType(transform, types[0]),
                MinArguments = 1,
                MaxArguments = 1,
                Invoke = arguments => DataFieldTransforms.Apply(transform, arguments[0]),
            };
        }

        foreach (var aggregate in Enum.GetValues<DataAggregate>())
        {
            // Each iteration of a foreach has its own variable, so every lambda keeps its own
            // aggregate.
            yield return new ExpressionFunction
            {
                Name = aggregate.ToString().ToUpperInvariant(),
                Category = "Aggregate",
                ReturnType = types => aggregate switch
                {
                    DataAggregate.Count => DataFieldType.Integer,
                    DataAggregate.Sum or DataAggregate.Average => DataFieldType.Number,
                    _ => types[0],
                },
                MinArguments = 1,
                MaxArguments = 1,
                IsAggregate = true,
                Aggregate = values =>
                {
                    // A new accumulator on each call keeps separate calls from sharing any state.
                    var accumulator = new DataAccumulator(aggregate);
                    foreach (var value in values)
                    {
                        accumulator.Add(value);
                    }

                    return accumulator.Result();
                },
            };
        }
    }
}
