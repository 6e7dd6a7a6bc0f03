/*
 * Tests XmlSectionImportService on one XML file per section. Each file gives one result per
 * section it yields, and files of the same section merge into one table. Contact names are
 * resolved across files whatever order the files come in. A cancelled token stops the import.
 */
using GardeVo.NexGen.Import;

namespace GardeVo.NexGen.Tests;

public class XmlSectionImportServiceTests
{
    [Fact]
    public async Task ImportAsync_MergesSectionFilesAndNamesContactsAcrossThem()
    {
        // Contacts.xml comes after both invoice files, yet both invoices get ContactName, so the
        // lookup is not limited to files read earlier.
        var result = await new XmlSectionImportService().ImportAsync(
        [
            SectionImportInput.FromText("invoices-part1.xml",
                "<Invoices><Invoice><Id>i1</Id><ContactID>c1</ContactID><Total>10</Total></Invoice></Invoices>"),
            SectionImportInput.FromText("invoices-part2.xml",
                "<Invoices><Invoice><Id>i2</Id><ContactID>c1</ContactID><Reference>R2</Reference></Invoice></Invoices>"),
            SectionImportInput.FromText("Contacts.xml",
                "<Contacts><Contact><Id>c1</Id><Name>Alice</Name></Contact></Contacts>"),
            SectionImportInput.FromText("journals.xml",
                "<Journals><Journal><Id>j1</Id><JournalLines><JournalLine><JournalLineID>l1</JournalLineID></JournalLine></JournalLines></Journal></Journals>"),
            SectionImportInput.FromText("payments.xml", "<Payments></Payments>"),
        ]);

        // The journals file gives two entries, Journals and JournalLines; the empty payments file
        // reports an error and adds no table.
        Assert.Equal(
            [("Invoices", 1, null), ("Invoices", 1, null), ("Contacts", 1, null), ("Journals", 1, null),
             ("JournalLines", 1, null), ("Payments", 0, "No records found in XML")],
            result.Results.Select(file => (file.Section, file.Count, file.Error)));
        var invoices = result.Data.Tables["Invoices"];
        // Merged headers are the union in first-seen order, and a column missing from a file's
        // rows reads as an empty string, as with the Reference of i1 and the Total of i2.
        Assert.Equal(["Id", "Total", "ContactID", "Reference", "ContactName"], invoices.Headers);
        Assert.Equal(
            [("i1", "10", "", "Alice"), ("i2", "", "R2", "Alice")],
            invoices.Rows.Select(row => (row["Id"], row["Total"], row["Reference"], row["ContactName"])));
        Assert.Equal(["Contacts", "Invoices", "JournalLines", "Journals"], result.Data.Tables.Keys.Order());
    }

    [Fact]
    public async Task ImportAsync_StopsWhenCancelled()
    {
        using var cancellation = new CancellationTokenSource();
        // The token is already cancelled before the call, so the import must throw
        // OperationCanceledException or a subclass of it.
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new XmlSectionImportService().ImportAsync(
            [SectionImportInput.FromText("Contacts.xml", "<Contacts><Contact><Id>c1</Id></Contact></Contacts>")],
            cancellation.Token));
    }
}
