namespace GardeVo.NexGen.Import;

/// <summary>
///     Represents the result of a section import operation.
/// </summary>
public sealed record SectionImportResult
{
    /// <summary>
    ///     Gets the imported report data.
    /// </summary>
    public required GardeVo.NexGen.Core.ReportData Data { get; init; }

    /// <summary>
    ///     Represents the results of the section import operation.
    /// </summary>
    public required System.Collections.Generic.IReadOnlyList<SectionImportFileResult> Results { get; init; }
}
