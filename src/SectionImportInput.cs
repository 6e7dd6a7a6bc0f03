namespace GardeVo.NexGen.Import;

/// <summary>
///     Represents the input information for a section import, likely from an XML file or other
///     source.
/// </summary>
/// <param name="FileName">The name of the file from which the section is being imported.</param>
/// <param name="OpenRead">A function that returns a stream for reading the file's content.</param>
public sealed record SectionImportInput(
    string FileName,
    Func<Stream> OpenRead)
{
    /// <summary>
    ///     Creates a new <see cref="SectionImportInput" /> from a file name and its text content. The file
    ///     content is encoded to UTF-8.
    /// </summary>
    /// <param name="fileName">The name of the file.</param>
    /// <param name="content">The text content of the file.</param>
    /// <returns>
    ///     A <see cref="SectionImportInput" /> instance ready for import from the provided text.
    /// </returns>
    public static SectionImportInput FromText(
        string fileName,
        string content)
    {
        // Each OpenRead call encodes the text again into a new stream, so the input can be read
        // more than once and each caller can dispose its own stream. GetBytes writes no byte-order
        // mark.
        return new SectionImportInput(
            fileName,
            () => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)));
    }
}
