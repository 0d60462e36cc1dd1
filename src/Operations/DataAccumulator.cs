namespace OrchardCore.DataSources.Operations;

/// <summary>
/// Computes one aggregate over the values it is given, keeping its state in a
/// <see cref="DataPartialAggregate"/>, so that partial results of different parts of a source can
/// be added to it as values.
/// </summary>
public sealed class DataAccumulator
{
    private readonly DataAggregate _function;
    private readonly DataPartialAggregate _state = new();

    /// <summary>
    /// An accumulator of the given aggregate, holding no value yet.
    /// </summary>
    public DataAccumulator(DataAggregate function)
    {
        _function = function;
    }

    /// <summary>
    /// Takes a value into account, or merges a <see cref="DataPartialAggregate"/>. Empty values are
    /// skipped, and so are values SUM and AVERAGE can't read as numbers.
    /// </summary>
    /// <returns>By how many bytes the values held grew, which may be 0 or negative.</returns>
    public long Add(object value)
    {
        var before = DataRowSize.Estimate(_state);

        if (value is DataPartialAggregate partial)
        {
            _state.Count += partial.Count;
            AddToSum(partial.Sum);
            KeepMin(partial.Min);
            KeepMax(partial.Max);
        }
        else if (!DataValues.IsEmpty(value))
        {
            switch (_function)
            {
                case DataAggregate.Count:
                    _state.Count++;
                    break;
                case DataAggregate.Sum or DataAggregate.Average:
                    if (AddToSum(value))
                    {
                        _state.Count++;
                    }
                    break;
                case DataAggregate.Min:
                    KeepMin(value);
                    _state.Count++;
                    break;
                case DataAggregate.Max:
                    KeepMax(value);
                    _state.Count++;
                    break;
            }
        }

        return DataRowSize.Estimate(_state) - before;
    }

    /// <summary>
    /// The aggregate of the values taken into account: COUNT gives a <see cref="long"/>, and the
    /// others null when no value was taken.
    /// </summary>
    public object Result() => _function switch
    {
        DataAggregate.Count => _state.Count,
        DataAggregate.Sum => _state.Sum,
        DataAggregate.Average => _state.Count == 0 || _state.Sum is not decimal sum ? null : sum / _state.Count,
        DataAggregate.Min => _state.Min,
        DataAggregate.Max => _state.Max,
        _ => null,
    };

    private bool AddToSum(object value)
    {
        if (DataValues.Coerce(value, DataFieldType.Number) is not decimal number)
        {
            return false;
        }

        _state.Sum = _state.Sum is decimal sum ? sum + number : number;
        return true;
    }

    private void KeepMin(object value)
    {
        if (value is not null && (_state.Min is null || DataValues.Compare(value, _state.Min) < 0))
        {
            _state.Min = value;
        }
    }

    private void KeepMax(object value)
    {
        if (value is not null && (_state.Max is null || DataValues.Compare(value, _state.Max) > 0))
        {
            _state.Max = value;
        }
    }
}
