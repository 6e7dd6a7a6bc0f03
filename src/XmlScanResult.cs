namespace GardeVo.NexGen.Import;

/// <summary>
///     Results of scanning an available NexGen XML file.
/// </summary>
/// <param name="IsValidXml">True when the XML well-formed.</param>
/// <param name="ErrorMessage">Error when <see cref="IsValidXml" /> is false.</param>
/// <param name="Diagnostic">Diagnostic from the XML parser if error, else empty.</param>
/// <param name="RootTag">
///     Name of the root tag, or <see langword="null" /> if not determined because the XML was
///     invalid.
/// </param>
/// <param name="Sections">Scanned sections in file order.</param>
/// <param name="MissingSections">Known sections expected but not found in the file.</param>
/// <param name="TotalRecords">Total across all sections.</param>
/// <param name="HasAttachments">
///     Whether the file holds an <c>Attachment</c> element; false when the scan found no
///     sections.
/// </param>
/// <param name="Partial">
///     Scan only processed part of the file.
/// </param>
public sealed record XmlScanResult(
    bool IsValidXml,
    string? ErrorMessage,
    string? Diagnostic,
    string? RootTag,
    IReadOnlyList<XmlScanSection> Sections,
    IReadOnlyList<string> MissingSections,
    int TotalRecords,
    bool HasAttachments,
    bool Partial = false);
