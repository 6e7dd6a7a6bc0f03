namespace GardeVo.NexGen.Import;

/// <summary>
///     Represents the result of merging several dated XML backups.
/// </summary>
public sealed record BatchImportResult
{
    /// <summary>
    ///     Gets the cumulative tables, one row per record across all snapshots.
    /// </summary>
    public required GardeVo.NexGen.Core.ReportData Data { get; init; }

    /// <summary>
    ///     Snapshot names in the order the files were merged.
    /// </summary>
    public required IReadOnlyList<string> Snapshots { get; init; }

    /// <summary>
    ///     Versions of every record, keyed by section and then by record key.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<RecordVersion>>> Timeline { get; init; }
}
