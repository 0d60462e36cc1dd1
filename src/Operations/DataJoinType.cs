namespace OrchardCore.DataSources.Operations;

/// <summary>
/// Which rows a join keeps besides the matching pairs: Left keeps the unmatched left rows, Right
/// the unmatched right rows, Full both and Inner neither.
/// </summary>
public enum DataJoinType
{
    Inner,
    Left,
    Right,
    Full,
}
