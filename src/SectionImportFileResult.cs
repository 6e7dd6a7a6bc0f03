namespace GardeVo.NexGen.Import;

/// <summary>
///     Result of processing an individual file, aka, an export section.
/// </summary>
public sealed record SectionImportFileResult
{
    /// <summary>
    ///     Normalized section key.
    /// </summary>
    public required string Section { get; init; }

    /// <summary>
    ///     Number of records that are successfully mapped to entity instances.
    /// </summary>
    public required int Count { get; init; }

    /// <summary>
    ///     Error message, if there was an error processing the file.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    ///     Total number of line items observed in the input (regardless of how many were mapped).
    /// </summary>
    public int LineItemCount { get; init; }
}
