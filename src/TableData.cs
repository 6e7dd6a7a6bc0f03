namespace GardeVo.NexGen.Core;

/// <summary>
///     One section's table: its columns, its rows keyed by column name, and the columns that hold PII.
/// </summary>
public sealed record TableData
{
    /// <summary>
    ///     Column names in display order.
    /// </summary>
    public required IReadOnlyList<string> Headers { get; init; }

    /// <summary>
    ///     Rows, each a map from column name to value.
    /// </summary>
    public required IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; }

    /// <summary>
    ///     Columns whose values are personal data.
    /// </summary>
    public required IReadOnlyList<string> PiiColumns { get; init; }

    /// <summary>
    ///     Number of rows.
    /// </summary>
    public int RowCount => Rows.Count;
}
