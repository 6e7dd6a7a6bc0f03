namespace GardeVo.NexGen.Import;

/// <summary>
///     A section,in discovered sections in a NexGen XML file.
/// </summary>
/// <param name="Name">Data section name.</param>
/// <param name="RecordTag">
///     Name of the child tag identiyfing records in the file, e.g., for
///     <c>PatientMaster</c> it's in <c>PatientMast</c>.
/// </param>
/// <param name="Count">Number of records for this section in the file.</param>
/// <param name="IsKnown">True when the section is one we map.</param>
public sealed record XmlScanSection(
    string Name,
    string RecordTag,
    int Count,
    bool IsKnown);
