namespace GardeVo.NexGen.Import;

/// <summary>
///     One record as it was read in one snapshot.
/// </summary>
public sealed record RecordVersion
{
    /// <summary>
    ///     Snapshot the record was read in.
    /// </summary>
    public required string Snapshot { get; init; }

    /// <summary>
    ///     The raw row as read in that snapshot.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Data { get; init; }

    /// <summary>
    ///     "base", "new", "modified" or "unchanged".
    /// </summary>
    public required string ChangeType { get; init; }

    /// <summary>
    ///     Columns whose values differ from the stored record; empty unless modified.
    /// </summary>
    public required IReadOnlyList<string> ChangedFields { get; init; }
}
