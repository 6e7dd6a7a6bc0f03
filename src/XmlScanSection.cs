namespace GardeVo.NexGen.Import;

/// <summary>
///     A section discovered in a NexGen XML file.
/// </summary>
/// <param name="Name">Data section name.</param>
/// <param name="RecordTag">
///     Name of the child tag identifying records in the file, e.g., for
///     <c>Invoices</c> it's <c>Invoice</c>.
/// </param>
/// <param name="Count">Number of records for this section in the file.</param>
/// <param name="IsKnown">True when the section is one we map.</param>
public sealed record XmlScanSection(
    string Name,
    string RecordTag,
    int Count,
    bool IsKnown);
