/*
 * Tests how BatchXmlImportService merges dated XML backups of one Contacts section. Snapshots are
 * ordered by the date read from each file name, not by the order the files are given. Each record
 * ends as one cumulative row, plus a timeline of its versions kept per key. The theory checks
 * which date forms in a file name are accepted.
 */
using GardeVo.NexGen.Import;

namespace GardeVo.NexGen.Tests;

public class BatchXmlImportServiceTests
{
    /// <summary>
    /// Wraps the given contact elements in a Backup root holding one Contacts section, so each test
    /// input fits on one line.
    /// </summary>
    private static BatchXmlInput Backup(string fileName, params string[] contacts) =>
        BatchXmlInput.FromText(fileName, $"<Backup><Contacts>{string.Concat(contacts)}</Contacts></Backup>");

    [Fact]
    public async Task ImportAsync_MergesBackupsInDateOrderWithATimeline()
    {
        // The files are given out of date order and use both the dashed and the compact date form,
        // so the expected Snapshots order shows that sorting uses the parsed date.
        var result = await new BatchXmlImportService().ImportAsync(
        [
            Backup("acme_2024-02-15.xml",
                "<Contact><Id>c1</Id><Name>Alice</Name></Contact>",
                "<Contact><Id>c2</Id><Name>Robert</Name></Contact>",
                "<Contact><Id>c3</Id><Name>Carol</Name></Contact>"),
            Backup("acme_20240301.xml",
                "<Contact><Id>c1</Id><Name>Alice</Name></Contact>",
                "<Contact><Id>c2</Id><Name>Robert</Name><EmailAddress>r@x.com</EmailAddress></Contact>"),
            Backup("acme_2024-01-15.xml",
                "<Contact><Id>c1</Id><Name>Alice</Name><Phone>555</Phone></Contact>",
                "<Contact><Id>c2</Id><Name>Bob</Name></Contact>"),
        ]);

        Assert.Equal(["2024-01-15", "2024-02-15", "2024-03-01"], result.Snapshots);
        var contacts = result.Data.Tables["Contacts"];
        // The four bookkeeping columns come first, then data columns in first-seen order: Phone
        // comes from the earliest snapshot and EmailAddress from the latest.
        Assert.Equal(["_snapshot", "_firstSeen", "_changeType", "_versions", "Id", "Name", "Phone", "EmailAddress"], contacts.Headers);
        // Trace for c2: Name changes in the second snapshot and EmailAddress appears in the third,
        // so its row shows the latest values, first seen 2024-01-15, modified, 3 versions; c3
        // appears only in the middle snapshot, so it is new.
        Assert.Equal(
            [
                ("c1", "Alice", "", "2024-01-15", "2024-01-15", "base", "1"),
                ("c2", "Robert", "r@x.com", "2024-03-01", "2024-01-15", "modified", "3"),
                ("c3", "Carol", "", "2024-02-15", "2024-02-15", "new", "1"),
            ],
            contacts.Rows.Select(row => (row["Id"], row["Name"], row["EmailAddress"],
                row["_snapshot"], row["_firstSeen"], row["_changeType"], row["_versions"])));
        // c1 has no Phone in the later snapshots, yet its row keeps 555, so a missing element does
        // not blank a value read earlier.
        Assert.Equal("555", contacts.Rows[0]["Phone"]);

        // Timeline keys join the key column and its value, as in Id:c1.
        var timeline = result.Timeline["Contacts"];
        // c1 losing Phone in the later snapshots still counts as unchanged.
        Assert.Equal(["base", "unchanged", "unchanged"], timeline["Id:c1"].Select(version => version.ChangeType));
        var bob = timeline["Id:c2"];
        Assert.Equal(["2024-01-15", "2024-02-15", "2024-03-01"], bob.Select(version => version.Snapshot));
        Assert.Equal(["base", "modified", "modified"], bob.Select(version => version.ChangeType));
        // ChangedFields names only the columns that differ from the record stored at that step, so
        // each modified version lists one field.
        Assert.Equal([[], ["Name"], ["EmailAddress"]], bob.Select(version => version.ChangedFields));
        Assert.Equal("Bob", bob[0].Data["Name"]);
        Assert.Equal("new", timeline["Id:c3"].Single().ChangeType);
    }

    /// <summary>
    /// The dashes of a time part come back as colons (10-30-00 gives 10:30:00), a space before the
    /// date is accepted, and a name with no date gives null.
    /// </summary>
    [Theory]
    [InlineData("acme_2024-01-05T10-30-00.xml", "2024-01-05 10:30:00")]
    [InlineData("acme 2024-01-05.xml", "2024-01-05")]
    [InlineData("acme_20240105.xml", "2024-01-05")]
    [InlineData("acme.xml", null)]
    public void ExtractTimestampFromFilename_ReadsEachDateForm(string fileName, string? expected)
    {
        Assert.Equal(expected, BatchXmlImportService.ExtractTimestampFromFilename(fileName));
    }
}
