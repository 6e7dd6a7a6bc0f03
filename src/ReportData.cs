namespace GardeVo.NexGen.Core;

/// <summary>
///     Imported tables keyed by section name.
/// </summary>
public sealed record ReportData
{
    /// <summary>
    ///     One table per section.
    /// </summary>
    public required IReadOnlyDictionary<string, TableData> Tables { get; init; }
}
